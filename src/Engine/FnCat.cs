namespace MathFunctionPlotter.Engine
{
    /// <summary>
    /// Radian is the first member and so the default value.
    /// </summary>
    public enum AngleMode { Radian, Degree }

    /// <summary>
    /// Grouping of builtin functions by mathematical family.
    /// </summary>
    public enum FnCat
    {
        Trig,
        ATrig,
        Hyp,
        AHyp,
        Exp,
        Log,
        Alg,
        Abs,
        Step,
        Ext,
        /// <summary>
        /// The trailing comma is allowed; new members added at the end keep earlier numeric values.
        /// </summary>
        Nondiff,
    }
}
