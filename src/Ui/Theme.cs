using System.Drawing;

namespace MathFunctionPlotter.Ui
{
    /// <summary>
    /// One look of the program: the window's own background, text and accent colours, and the
    /// colours ThemeToggle paints its track, knob and icons with.
    /// </summary>
    public sealed class Theme
    {
        public static readonly Theme Light = new Theme
        {
            IsDark = false,
            Background = Color.FromArgb(246, 247, 250),
            Foreground = Color.FromArgb(32, 36, 44),
            Accent = Color.FromArgb(37, 99, 235),
            Track = Color.FromArgb(214, 219, 228),
            TrackHover = Color.FromArgb(198, 205, 217),
            Knob = Color.White,
            Sun = Color.FromArgb(245, 158, 11),
            Moon = Color.FromArgb(100, 116, 139)
        };

        public static readonly Theme Dark = new Theme
        {
            IsDark = true,
            Background = Color.FromArgb(24, 27, 34),
            Foreground = Color.FromArgb(226, 230, 238),
            Accent = Color.FromArgb(96, 165, 250),
            Track = Color.FromArgb(55, 61, 74),
            TrackHover = Color.FromArgb(70, 77, 92),
            Knob = Color.FromArgb(30, 34, 43),
            Sun = Color.FromArgb(251, 191, 36),
            Moon = Color.FromArgb(203, 213, 225)
        };

        public bool IsDark { get; private set; }
        public Color Background { get; private set; }
        public Color Foreground { get; private set; }
        public Color Accent { get; private set; }
        public Color Track { get; private set; }
        public Color TrackHover { get; private set; }
        public Color Knob { get; private set; }
        public Color Sun { get; private set; }
        public Color Moon { get; private set; }
    }
}
