using System;
using MathFunctionPlotter.Ui;
using Xunit;

// The window tests share the static theme and one display, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MathFunctionPlotter.Tests
{
    public class WindowTests
    {
        [Fact]
        public void ToggleSwitchesThemeAndTheWindowFollows()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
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
