using System;

namespace MathFunctionPlotter.Ui
{
    /// <summary>
    /// Holds the theme in force for the whole program, light at start, and tells every
    /// subscriber when it switches.
    /// </summary>
    public static class ThemeManager
    {
        public static Theme Current { get; private set; } = Theme.Light;

        public static event EventHandler Changed;

        public static void Toggle()
        {
            Current = Current.IsDark ? Theme.Light : Theme.Dark;
            EventHandler handler = Changed;
            if (handler != null) handler(null, EventArgs.Empty);
        }
    }
}
