/*
 * Custom-painted pill switch that shows the light or dark theme and flips it. A click or
 * Space/Enter only calls ThemeManager.Toggle. The control reads the new IsDark in its
 * ThemeManager.Changed handler and then starts a timer that moves _progress toward 0 for light or
 * 1 for dark. OnPaint draws the track, a faded icon on the free side, the knob at a position
 * interpolated from _progress, and the other icon on the knob. The static event subscription is
 * removed in Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MathFunctionPlotter.Ui
{
    public class ThemeToggle : Control
    {
        private const int KnobInset = 3;

        /// <summary>
        /// Knob position from 0 (left, light) to 1 (right, dark); _isDark is the side it moves
        /// toward.
        /// </summary>
        private float _progress;
        private bool _isDark;
        private bool _hover;
        private readonly Timer _anim;

        public ThemeToggle()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(64, 32);
            Cursor = Cursors.Hand;
            TabStop = true;

            _isDark = ThemeManager.Current.IsDark;
            // Starts already at the current theme's end, so no animation runs on first display.
            _progress = _isDark ? 1f : 0f;

            // 16 ms per tick, about 60 frames per second.
            _anim = new Timer { Interval = 16 };
            _anim.Tick += OnAnimTick;

            // A static event keeps this control referenced until Dispose removes the handler.
            ThemeManager.Changed += OnThemeChanged;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ThemeManager.Changed -= OnThemeChanged;
                _anim.Stop();
                _anim.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            _isDark = ThemeManager.Current.IsDark;
            _anim.Start();
            Invalidate();
        }

        private void OnAnimTick(object sender, EventArgs e)
        {
            float target = _isDark ? 1f : 0f;
            // Moves 0.16 per tick. Going from 0 to 1 passes 0.16, 0.32 … 0.96 in six ticks, then
            // snaps to 1 on the seventh, because 0.04 ≤ 0.16, and stops the timer.
            float step = 0.16f;
            float diff = target - _progress;
            if (Math.Abs(diff) <= step)
            {
                _progress = target;
                _anim.Stop();
            }
            else
            {
                _progress += Math.Sign(diff) * step;
            }
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            ThemeManager.Toggle();
        }

        // Enter is claimed as an input key, so it reaches OnKeyDown rather than the form's accept
        // button while the toggle has the focus.
        protected override bool IsInputKey(Keys keyData)
        {
            return keyData == Keys.Return || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                ThemeManager.Toggle();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            // The base call comes after Handled is set, so KeyDown subscribers still run and can
            // see that the key was used.
            base.OnKeyDown(e);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme theme = ThemeManager.Current;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // One pixel is taken off so the anti-aliased edge stays inside the client area. A
            // zero-sized control paints nothing.
            Rectangle r = new Rectangle(0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
            if (r.Width <= 0 || r.Height <= 0) return;

            // Half the height, capped at half the shorter side, which gives round ends.
            int radius = Math.Min(CornerRadiusFor(r), Math.Min(r.Width, r.Height) / 2);

            Color track = _hover ? theme.TrackHover : theme.Track;
            using (GraphicsPath trackPath = RoundedPanel.RoundedRect(r, radius))
            using (SolidBrush brush = new SolidBrush(track))
            {
                g.FillPath(brush, trackPath);
            }

            // At the default 64×32 size the knob is 26 wide and travel is 64-26-6 = 32, so left
            // runs from 3 at progress 0 to 35 at 1.
            int knobDiameter = Height - (KnobInset * 2);
            int travel = Width - knobDiameter - (KnobInset * 2);
            int left = KnobInset + (int) Math.Round(_progress * travel);
            Rectangle knobRect = new Rectangle(left, KnobInset, knobDiameter, knobDiameter);
            PointF knobCenter = new PointF(knobRect.X + knobRect.Width / 2f,
                                           knobRect.Y + knobRect.Height / 2f);

            float iconRadius = knobDiameter * 0.34f;
            // The icons swap halfway. Below 0.5 the knob is on the left with the sun and a faded
            // moon shows on the right of the track; from 0.5 on, a faded sun shows on the left and
            // the knob carries the moon.
            bool iconsBehindKnob = (_progress < 0.5f);
            PointF trackCenter = iconsBehindKnob
                ? new PointF(Width - KnobInset - (knobDiameter / 2f), Height / 2f)
                : new PointF(KnobInset + (knobDiameter / 2f), Height / 2f);
            Color iconColor = iconsBehindKnob ? WithAlpha(theme.Moon, 150) : WithAlpha(theme.Sun, 150);

            if (iconsBehindKnob)
            {
                // The moon's bite is painted in the track colour, so the crescent only looks right
                // on a background of that colour.
                DrawMoon(g, trackCenter, iconRadius, iconColor, track);
            }
            else
            {
                DrawSun(g, trackCenter, iconRadius, iconColor);
            }

            using (GraphicsPath knobPath = RoundedPanel.RoundedRect(knobRect, radius))
            using (SolidBrush knobBrush = new SolidBrush(theme.Knob))
            {
                g.FillPath(knobBrush, knobPath);
            }

            if (iconsBehindKnob)
            {
                DrawSun(g, knobCenter, iconRadius, theme.Sun);
            }
            else
            {
                DrawMoon(g, knobCenter, iconRadius, theme.Moon, theme.Knob);
            }

            // Dotted outline one pixel in, drawn only while focused and when Windows asks for
            // focus cues.
            if (Focused && ShowFocusCues)
            {
                Rectangle focus = new Rectangle(1, 1, Math.Max(0, Width - 3), Math.Max(0, Height - 3));
                using (GraphicsPath path = RoundedPanel.RoundedRect(focus, Math.Max(1, radius - 2)))
                using (Pen pen = new Pen(Color.FromArgb(160, theme.Accent)) { DashStyle = DashStyle.Dot })
                {
                    g.DrawPath(pen, path);
                }
            }
        }

        private static int CornerRadiusFor(Rectangle rect)
        {
            return rect.Height / 2;
        }

        private static Color WithAlpha(Color color, int alpha)
        {
            return Color.FromArgb(alpha, color.R, color.G, color.B);
        }

        private static void DrawSun(Graphics g, PointF center, float radius, Color color)
        {
            using (SolidBrush brush = new SolidBrush(color))
            using (Pen pen = new Pen(color, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                // A solid core of half the radius, plus eight rays at 45° steps running from 0.72
                // of the radius to its edge.
                float core = radius * 0.50f;
                g.FillEllipse(brush, center.X - core, center.Y - core, core * 2, core * 2);
                for (int i = 0; i < 8; i++)
                {
                    double angle = i * Math.PI / 4;
                    float x1 = center.X + (float) (Math.Cos(angle) * radius * 0.72f);
                    float y1 = center.Y + (float) (Math.Sin(angle) * radius * 0.72f);
                    float x2 = center.X + (float) (Math.Cos(angle) * radius);
                    float y2 = center.Y + (float) (Math.Sin(angle) * radius);
                    g.DrawLine(pen, x1, y1, x2, y2);
                }
            }
        }

        private static void DrawMoon(Graphics g, PointF center, float radius, Color color, Color knockout)
        {
            using (SolidBrush body = new SolidBrush(color))
            using (SolidBrush cut = new SolidBrush(knockout))
            {
                // The crescent is a full disc with a second disc painted over it, shifted right by
                // half the radius and up by 0.35 of it. Nothing is clipped, so knockout must match
                // whatever lies under the moon.
                g.FillEllipse(body, center.X - radius, center.Y - radius, radius * 2, radius * 2);
                float shift = radius * 0.50f;
                g.FillEllipse(cut,
                              center.X - radius + shift,
                              center.Y - radius - shift * 0.7f,
                              radius * 2, radius * 2);
            }
        }
    }
}
