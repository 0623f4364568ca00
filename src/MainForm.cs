using System;
using System.Drawing;
using System.Windows.Forms;
using MathFunctionPlotter.Ui;

namespace MathFunctionPlotter
{
    public class MainForm : Form
    {
        private readonly ThemeToggle _toggle;

        public MainForm()
        {
            Text = "Math Function Plotter";
            ClientSize = new Size(1000, 700);
            MinimumSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterScreen;

            _toggle = new ThemeToggle { Name = "themeToggle", Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _toggle.Location = new Point(ClientSize.Width - _toggle.Width - 10, 8);
            Controls.Add(_toggle);

            ApplyTheme();
            ThemeManager.Changed += OnThemeChanged;
        }

        protected override void Dispose(bool disposing)
        {
            // ThemeManager.Changed is static and would keep a closed window alive.
            if (disposing) ThemeManager.Changed -= OnThemeChanged;
            base.Dispose(disposing);
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            ApplyTheme();
        }

        private void ApplyTheme()
        {
            Theme theme = ThemeManager.Current;
            BackColor = theme.Background;
            ForeColor = theme.Foreground;
        }
    }
}
