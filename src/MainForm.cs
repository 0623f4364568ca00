using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using MathFunctionPlotter.Engine;
using MathFunctionPlotter.Ui;

namespace MathFunctionPlotter
{
    public class MainForm : Form
    {
        private const int PlotMargin = 8;

        // The imaginary part of a complex formula is drawn in this colour, the real part in the
        // theme's accent.
        private static readonly Color ImaginaryColor = Color.FromArgb(234, 88, 12);

        private readonly FlowLayoutPanel _inputs;
        private readonly TextBox _equation, _xMin, _xMax, _step;
        private readonly ComboBox _angleMode, _presets;
        private readonly NumericUpDown _order;
        private readonly TextBox _result;
        private readonly Label _status;
        private readonly PlotArea _plot;

        // What the last Plot drew. Explicit and complex formulas keep their samples in _xs and
        // _ys (and the imaginary parts in _ims), with NaN where a curve breaks; an implicit
        // equation keeps its segments.
        private ParseOutcome _parsed;
        private double _plotXMin, _plotXMax, _plotStep, _plotYMin, _plotYMax;
        private double[] _xs, _ys, _ims;
        private List<Segment> _segments;

        public MainForm()
        {
            Text = "Math Function Plotter";
            ClientSize = new Size(1000, 700);
            MinimumSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterScreen;

            ThemeToggle toggle = new ThemeToggle { Name = "themeToggle", Anchor = AnchorStyles.Top | AnchorStyles.Right };
            toggle.Location = new Point(ClientSize.Width - toggle.Width - 10, 8);

            // The inputs wrap onto more rows when the window is narrow; the right padding keeps
            // them clear of the toggle.
            _inputs = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(4, 4, toggle.Width + 20, 4)
            };
            _equation = AddInput("f(x) =", new TextBox { Name = "equationBox", Text = "sin(x)", Width = 220 });
            _xMin = AddInput("XMin", new TextBox { Name = "xMinBox", Text = "-10", Width = 60 });
            _xMax = AddInput("XMax", new TextBox { Name = "xMaxBox", Text = "10", Width = 60 });
            _step = AddInput("Step", new TextBox { Name = "stepBox", Text = "0.1", Width = 60 });
            _angleMode = AddInput("Angles", new ComboBox { Name = "angleModeBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 });
            _angleMode.Items.Add(AngleMode.Radian);
            _angleMode.Items.Add(AngleMode.Degree);
            _angleMode.SelectedIndex = 0;
            Button plotButton = AddInput(null, new Button { Name = "plotButton", Text = "Plot", AutoSize = true });
            plotButton.Click += (s, e) => Plot();
            // Enter in the equation box, or in any other field, plots.
            AcceptButton = plotButton;

            _order = AddInput("Order", new NumericUpDown { Name = "orderBox", Minimum = 1, Maximum = 8, Value = 1, Width = 45 });
            Button derivative = AddInput(null, new Button { Name = "derivativeButton", Text = "Derivative", AutoSize = true });
            derivative.Click += (s, e) => ShowCalculus(Cas.Derivative(_equation.Text, Mode, (int) _order.Value));
            Button antiderivative = AddInput(null, new Button { Name = "antiderivativeButton", Text = "Antiderivative", AutoSize = true });
            antiderivative.Click += (s, e) => ShowCalculus(Cas.Antiderivative(_equation.Text, Mode, (int) _order.Value));
            _result = AddInput(null, new TextBox { Name = "resultBox", ReadOnly = true, Width = 320 });

            Button savePreset = AddInput(null, new Button { Name = "savePresetButton", Text = "Save preset", AutoSize = true });
            savePreset.Click += (s, e) => SavePreset();
            _presets = AddInput("Presets", new ComboBox { Name = "presetBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 });
            // The drop-down lists PresetLibrary.Items in order, so an index picks the same preset
            // in both.
            foreach (EquationPreset preset in PresetLibrary.Items) _presets.Items.Add(Describe(preset));
            _presets.SelectedIndexChanged += (s, e) => LoadPreset();

            _status = new Label { Name = "statusLabel", Dock = DockStyle.Top, Height = 24, Padding = new Padding(8, 4, 8, 0), AutoEllipsis = true };

            _plot = new PlotArea { Name = "plotArea", Dock = DockStyle.Fill };
            _plot.Paint += OnPlotPaint;
            _plot.MouseMove += OnPlotMouseMove;

            // The toggle, added first, stays in front of the inputs. Docked controls are laid out
            // from the last added to the first, so the plot fills what the inputs and the status
            // line leave.
            Controls.Add(toggle);
            Controls.Add(_plot);
            Controls.Add(_status);
            Controls.Add(_inputs);

            ApplyTheme();
            ThemeManager.Changed += OnThemeChanged;
            Plot();
        }

        protected override void Dispose(bool disposing)
        {
            // ThemeManager.Changed is static and would keep a closed window alive.
            if (disposing) ThemeManager.Changed -= OnThemeChanged;
            base.Dispose(disposing);
        }

        private T AddInput<T>(string caption, T control) where T : Control
        {
            if (caption != null)
                _inputs.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(8, 7, 0, 0) });
            _inputs.Controls.Add(control);
            return control;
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
            foreach (Control c in _inputs.Controls)
            {
                c.BackColor = theme.Background;
                c.ForeColor = theme.Foreground;
            }
            _plot.Invalidate();
        }

        private AngleMode Mode
        {
            get { return (AngleMode) _angleMode.SelectedItem; }
        }

        private static bool TryReadNumber(TextBox box, out double value)
        {
            return double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                   && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static string Number(double value)
        {
            return value.ToString("G5", CultureInfo.InvariantCulture);
        }

        private void ShowCalculus(CalculusOutcome outcome)
        {
            _result.Text = outcome.Error ?? outcome.Formula;
        }

        private static string Describe(EquationPreset preset)
        {
            return preset.Equation + "   [" + preset.XMin + ", " + preset.XMax + "] step " + preset.Step;
        }

        private void SavePreset()
        {
            EquationPreset preset = new EquationPreset(_equation.Text, _xMin.Text, _xMax.Text, _step.Text);
            PresetLibrary.Items.Add(preset);
            _presets.Items.Add(Describe(preset));
        }

        private void LoadPreset()
        {
            if (_presets.SelectedIndex < 0) return;
            EquationPreset preset = PresetLibrary.Items[_presets.SelectedIndex];
            _equation.Text = preset.Equation;
            _xMin.Text = preset.XMin;
            _xMax.Text = preset.XMax;
            _step.Text = preset.Step;
            Plot();
        }

        private void Plot()
        {
            // The preset model keeps these fields as unchecked strings, so the window checks them.
            double xMin, xMax, step;
            if (!TryReadNumber(_xMin, out xMin)) { _status.Text = "XMin must be a number."; return; }
            if (!TryReadNumber(_xMax, out xMax)) { _status.Text = "XMax must be a number."; return; }
            if (!TryReadNumber(_step, out step)) { _status.Text = "Step must be a number."; return; }
            if (xMin >= xMax) { _status.Text = "XMin must be less than XMax."; return; }
            if (step <= 0) { _status.Text = "Step must be greater than 0."; return; }

            ParseOutcome parsed = Cas.Parse(_equation.Text, Mode);
            if (parsed.Error != null) { _status.Text = parsed.Error; return; }

            _parsed = parsed;
            _plotXMin = xMin;
            _plotXMax = xMax;
            _plotStep = step;
            _xs = _ys = _ims = null;
            _segments = null;

            if (parsed.UsesY)
            {
                _plotYMin = xMin;
                _plotYMax = xMax;
                _segments = Implicit.Trace(parsed.FnXY, xMin, xMax, Implicit.SampleCount(xMin, xMax, step),
                                           xMin, xMax, (xMax - xMin) / 10);
                _status.Text = "Implicit equation: " + _segments.Count + " segments.";
            }
            else
            {
                int steps = (int) Math.Ceiling((xMax - xMin) / step);
                _xs = new double[steps + 1];
                _ys = new double[steps + 1];
                if (parsed.UsesI) _ims = new double[steps + 1];
                for (int k = 0; k <= steps; k++)
                {
                    double x = k == steps ? xMax : xMin + k * step;
                    _xs[k] = x;
                    if (parsed.UsesI)
                    {
                        // A sample that does not evaluate breaks both curves.
                        Cx value;
                        bool ok = ComplexFold.Evaluate(parsed.Tree, x, out value);
                        _ys[k] = ok ? value.Re : double.NaN;
                        _ims[k] = ok ? value.Im : double.NaN;
                    }
                    else
                    {
                        _ys[k] = parsed.Fn(x);
                    }
                }
                FitYRange();
                _status.Text = parsed.UsesI
                    ? "Real part (Re) and imaginary part (Im) of the formula."
                    : "Integral from " + Number(xMin) + " to " + Number(xMax) + ": "
                      + Number(Cas.NumericIntegral(parsed.Fn, xMin, xMax, steps));
            }
            _plot.Invalidate();
        }

        private void FitYRange()
        {
            double low = double.PositiveInfinity, high = double.NegativeInfinity;
            foreach (double[] values in new[] { _ys, _ims })
            {
                if (values == null) continue;
                foreach (double v in values)
                {
                    if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                    low = Math.Min(low, v);
                    high = Math.Max(high, v);
                }
            }
            if (low > high) { low = -1; high = 1; }
            // A constant formula, or any flat curve, gets its value plus and minus one.
            if (high - low < 1e-12) { low -= 1; high += 1; }
            double margin = (high - low) * 0.05;
            _plotYMin = low - margin;
            _plotYMax = high + margin;
        }

        private Rectangle PlotBounds
        {
            get
            {
                Rectangle r = _plot.ClientRectangle;
                r.Inflate(-PlotMargin, -PlotMargin);
                return r;
            }
        }

        private PointF ToScreen(Rectangle area, double x, double y)
        {
            return new PointF((float) (area.Left + (x - _plotXMin) / (_plotXMax - _plotXMin) * area.Width),
                              (float) (area.Bottom - (y - _plotYMin) / (_plotYMax - _plotYMin) * area.Height));
        }

        private void OnPlotPaint(object sender, PaintEventArgs e)
        {
            Theme theme = ThemeManager.Current;
            Graphics g = e.Graphics;
            g.Clear(theme.Background);
            Rectangle area = PlotBounds;
            if (_parsed == null || area.Width <= 0 || area.Height <= 0) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            DrawGrid(g, area, theme);

            if (_segments != null)
            {
                using (Pen pen = new Pen(theme.Accent, 2f))
                {
                    foreach (Segment s in _segments)
                        g.DrawLine(pen, ToScreen(area, s.X0, s.Y0), ToScreen(area, s.X1, s.Y1));
                }
                return;
            }

            DrawCurve(g, area, theme.Accent, _ys);
            if (_ims != null)
            {
                DrawCurve(g, area, ImaginaryColor, _ims);
                DrawLegend(g, area, theme);
            }
        }

        private void DrawGrid(Graphics g, Rectangle area, Theme theme)
        {
            using (Pen grid = new Pen(Color.FromArgb(32, theme.Foreground)))
            using (Pen axis = new Pen(Color.FromArgb(150, theme.Foreground), 1.2f))
            using (SolidBrush label = new SolidBrush(Color.FromArgb(170, theme.Foreground)))
            {
                double xStep = NiceStep(_plotXMax - _plotXMin);
                for (double k = Math.Ceiling(_plotXMin / xStep); k * xStep <= _plotXMax; k++)
                {
                    float sx = ToScreen(area, k * xStep, 0).X;
                    g.DrawLine(grid, sx, area.Top, sx, area.Bottom);
                    g.DrawString(Number(k * xStep), Font, label, sx + 2, area.Bottom - Font.Height);
                }
                double yStep = NiceStep(_plotYMax - _plotYMin);
                for (double k = Math.Ceiling(_plotYMin / yStep); k * yStep <= _plotYMax; k++)
                {
                    float sy = ToScreen(area, 0, k * yStep).Y;
                    g.DrawLine(grid, area.Left, sy, area.Right, sy);
                    if (k != 0) g.DrawString(Number(k * yStep), Font, label, area.Left + 2, sy - Font.Height);
                }

                PointF origin = ToScreen(area, 0, 0);
                if (_plotXMin <= 0 && _plotXMax >= 0) g.DrawLine(axis, origin.X, area.Top, origin.X, area.Bottom);
                if (_plotYMin <= 0 && _plotYMax >= 0) g.DrawLine(axis, area.Left, origin.Y, area.Right, origin.Y);
            }
        }

        // A step of 1, 2 or 5 times a power of ten that gives about eight grid lines over span.
        private static double NiceStep(double span)
        {
            double raw = span / 8;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double norm = raw / magnitude;
            return (norm < 1.5 ? 1 : norm < 3.5 ? 2 : norm < 7.5 ? 5 : 10) * magnitude;
        }

        private void DrawCurve(Graphics g, Rectangle area, Color color, double[] values)
        {
            using (Pen pen = new Pen(color, 2f) { LineJoin = LineJoin.Round })
            {
                List<PointF> run = new List<PointF>();
                for (int k = 0; k <= values.Length; k++)
                {
                    // A non-finite value, and the end of the samples, close the current polyline.
                    if (k < values.Length && !double.IsNaN(values[k]) && !double.IsInfinity(values[k]))
                    {
                        run.Add(ToScreen(area, _xs[k], values[k]));
                        continue;
                    }
                    if (run.Count > 1) g.DrawLines(pen, run.ToArray());
                    run.Clear();
                }
            }
        }

        private void DrawLegend(Graphics g, Rectangle area, Theme theme)
        {
            using (SolidBrush text = new SolidBrush(theme.Foreground))
            {
                string[] names = { "Re", "Im" };
                Color[] colors = { theme.Accent, ImaginaryColor };
                for (int i = 0; i < names.Length; i++)
                {
                    float y = area.Top + 8 + i * (Font.Height + 4);
                    using (Pen pen = new Pen(colors[i], 3f))
                        g.DrawLine(pen, area.Right - 60, y + Font.Height / 2f, area.Right - 36, y + Font.Height / 2f);
                    g.DrawString(names[i], Font, text, area.Right - 32, y);
                }
            }
        }

        private void OnPlotMouseMove(object sender, MouseEventArgs e)
        {
            // The readout follows the mouse over the plot of an explicit formula only.
            if (_parsed == null || _parsed.UsesY || _parsed.UsesI) return;
            Rectangle area = PlotBounds;
            if (area.Width <= 0) return;
            double x = _plotXMin + (e.X - area.Left) * (_plotXMax - _plotXMin) / area.Width;
            if (x < _plotXMin || x > _plotXMax) return;
            double slope = Cas.NumericDerivative(_parsed.Fn, x, _plotStep * 1e-3);
            _status.Text = "x = " + Number(x) + "    f(x) = " + Number(_parsed.Fn(x)) + "    f'(x) ≈ " + Number(slope);
        }

        private sealed class PlotArea : Control
        {
            public PlotArea()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                         | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
        }
    }
}
