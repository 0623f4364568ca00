namespace MathFunctionPlotter.Engine
{
    // Turns an exact rational into a numeric leaf of the expression tree.
    internal static class RationalExpr
    {
        /// <summary>
        /// The numeric value comes from r.Value and the rational itself is kept as the exact part.
        /// No display name is set.
        /// </summary>
        public static Expr ToExpr(this Rational r)
        {
            return new NumExpr(r.Value, r, null);
        }
    }
}
