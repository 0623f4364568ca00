using System.Collections.Generic;

namespace MathFunctionPlotter
{
    /// <summary>
    /// Simple model for an equation preset including a range and step.
    /// </summary>
    public sealed class EquationPreset
    {
        /// <summary>
        /// Values stay as unparsed strings, so nothing here checks they are numeric or ordered.
        /// </summary>
        public string Equation { get; set; }
        public string XMin { get; set; }
        public string XMax { get; set; }
        public string Step { get; set; }

        public EquationPreset() { }

        public EquationPreset(string equation, string xMin, string xMax, string step)
        {
            Equation = equation;
            XMin = xMin;
            XMax = xMax;
            Step = step;
        }
    }

    /// <summary>
    /// A very small library that stores equation presets.
    /// </summary>
    public static class PresetLibrary
    {
        /// <summary>
        /// Shared by the whole application and not synchronized; the readonly field fixes the list
        /// instance, but entries can still be added, removed or changed by any caller.
        /// </summary>
        public static readonly List<EquationPreset> Items = new List<EquationPreset>();
    }
}
