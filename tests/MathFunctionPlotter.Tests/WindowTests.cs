using System;
using System.Windows.Forms;
using MathFunctionPlotter.Ui;
using Xunit;

// The window tests share the static theme and one display, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MathFunctionPlotter.Tests
{
    public class WindowTests
    {
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T) form.Controls.Find(name, true)[0];
        }

        private static string Plot(Form form, string equation, string xMin, string xMax, string step)
        {
            Find<TextBox>(form, "equationBox").Text = equation;
            Find<TextBox>(form, "xMinBox").Text = xMin;
            Find<TextBox>(form, "xMaxBox").Text = xMax;
            Find<TextBox>(form, "stepBox").Text = step;
            Find<Button>(form, "plotButton").PerformClick();
            return Find<Label>(form, "statusLabel").Text;
        }

        [Theory]
        [InlineData("x^2", "0", "2", "0.1", "Integral from 0 to 2: 2.6667")]
        [InlineData("", "0", "2", "0.1", "The formula is empty.")]
        [InlineData("x^2", "2", "2", "0.1", "XMin must be less than XMax.")]
        [InlineData("x^2", "0", "2", "0", "Step must be greater than 0.")]
        [InlineData("x^2", "0", "two", "0.1", "XMax must be a number.")]
        public void PlotShowsTheIntegralOrWhatIsWrong(string equation, string xMin, string xMax, string step, string status)
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Assert.Equal(status, Plot(form, equation, xMin, xMax, step));
            }
        }

        [Theory]
        [InlineData("derivativeButton", "x^3", 2, "6*x")]
        [InlineData("antiderivativeButton", "sin(x^2)", 1, "No closed form was found")]
        public void CalculusButtonsShowFormulaOrError(string button, string equation, int order, string result)
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Find<TextBox>(form, "equationBox").Text = equation;
                Find<NumericUpDown>(form, "orderBox").Value = order;
                Find<Button>(form, button).PerformClick();
                Assert.StartsWith(result, Find<TextBox>(form, "resultBox").Text);
            }
        }

        [Fact]
        public void ChosenPresetRestoresItsFieldsAndPlots()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Plot(form, "x^2", "0", "2", "0.1");
                Find<Button>(form, "savePresetButton").PerformClick();
                Plot(form, "x", "-1", "1", "0.5");

                ComboBox presets = Find<ComboBox>(form, "presetBox");
                presets.SelectedIndex = presets.Items.Count - 1;
                Assert.Equal("x^2", Find<TextBox>(form, "equationBox").Text);
                Assert.Equal("0", Find<TextBox>(form, "xMinBox").Text);
                Assert.Equal("2", Find<TextBox>(form, "xMaxBox").Text);
                Assert.Equal("0.1", Find<TextBox>(form, "stepBox").Text);
                Assert.Equal("Integral from 0 to 2: 2.6667", Find<Label>(form, "statusLabel").Text);
            }
        }

        [Fact]
        public void ToggleSwitchesThemeAndTheWindowFollows()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                // Enter on the focused toggle is left to the toggle rather than taken by the Plot button.
                ThemeToggle toggle = Find<ThemeToggle>(form, "themeToggle");
                toggle.Focus();
                Message enter = Message.Create(toggle.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr) Keys.Return, IntPtr.Zero);
                Assert.False(toggle.PreProcessMessage(ref enter));

                bool wasDark = ThemeManager.Current.IsDark;
                int raised = 0;
                EventHandler count = (s, e) => raised++;
                ThemeManager.Changed += count;
                try
                {
                    ThemeManager.Toggle();
                    Assert.NotEqual(wasDark, ThemeManager.Current.IsDark);
                    Assert.Equal(1, raised);
                    Assert.Equal(ThemeManager.Current.Background, form.BackColor);
                }
                finally
                {
                    ThemeManager.Changed -= count;
                    ThemeManager.Toggle();
                }
                Assert.Equal(ThemeManager.Current.Background, form.BackColor);
            }
        }
    }
}
