/*
 * Builds expression nodes through factories that flatten one level of nested sums and products and
 * collapse empty or one-element lists, and collects the variable names an expression mentions.
 * Negation and subtraction become products with a negative numeric head, which Fmt later prints as
 * a minus sign.
 */
using System;
using System.Collections.Generic;

namespace MathFunctionPlotter.Engine
{
    /// Factories that keep the tree canonical: nested + and * are flattened.
    public static class E
    {
        /// <summary>
        /// Only direct AddExpr arguments are spliced in, one level deep. Terms keep their order,
        /// and like terms and constants are not combined, so Add(x, Add(2, y)) gives A(x|2|y). No
        /// arguments give 0; one argument comes back unchanged.
        /// </summary>
        public static Expr Add(params Expr[] terms)
        {
            var flat = new List<Expr>(terms.Length);
            foreach (var t in terms)
            {
                var a = t as AddExpr;
                if (a != null) flat.AddRange(a.Terms); else flat.Add(t);
            }
            if (flat.Count == 0) return NumExpr.Zero;
            if (flat.Count == 1) return flat[0];
            return new AddExpr(flat.ToArray());
        }

        public static Expr Mul(params Expr[] factors)
        {
            var flat = new List<Expr>(factors.Length);
            foreach (var f in factors)
            {
                var m = f as MulExpr;
                if (m != null) flat.AddRange(m.Factors); else flat.Add(f);
            }
            if (flat.Count == 0) return NumExpr.One;
            if (flat.Count == 1) return flat[0];
            return new MulExpr(flat.ToArray());
        }

        public static Expr Pow(Expr b, Expr e) { return new PowExpr(b, e); }
        public static Expr Call(string name, params Expr[] args) { return new CallExpr(name, args); }

        public static Expr Neg(Expr x)
        {
            var m = x as MulExpr;
            if (m != null)
            {
                // A leading numeric coefficient is negated in place, so -(3*x) becomes -3*x rather
                // than -1*3*x. One with display text, such as pi, keeps it under a -1 factor.
                var nm = m.Factors[0] as NumExpr;
                if (nm != null && nm.Display == null)
                {
                    var newF = new Expr[m.Factors.Length];
                    Array.Copy(m.Factors, newF, newF.Length);
                    // Because the head is negated in place, Neg(Neg(x)) turns M(-1, x) into M(1,
                    // x) rather than x; Fmt prints that as x.
                    newF[0] = new NumExpr(-nm.Value, Negate(nm.Exact), null);
                    return new MulExpr(newF);
                }
                var newF2 = new Expr[m.Factors.Length + 1];
                newF2[0] = NumExpr.NegOne;
                Array.Copy(m.Factors, 0, newF2, 1, m.Factors.Length);
                return new MulExpr(newF2);
            }
            var num = x as NumExpr;
            if (num != null)
            {
                // A displayed number keeps its text and is wrapped as -1 times itself. A plain
                // number is negated directly, together with its exact rational.
                if (num.Display != null) return new MulExpr(new Expr[] { NumExpr.NegOne, num });
                return new NumExpr(-num.Value, Negate(num.Exact), null);
            }
            return new MulExpr(new Expr[] { NumExpr.NegOne, x });
        }

        private static Rational Negate(Rational r) { return r == null ? null : new Rational(-r.N, r.D); }

        /// <summary>
        /// Subtraction is addition of the negation, so Sub(a, 3*x) gives A(a|-3*x), flattened like
        /// any sum.
        /// </summary>
        public static Expr Sub(Expr a, Expr b) { return Add(a, Neg(b)); }
    }

    public static class Variables
    {
        public static HashSet<string> Of(Expr e)
        {
            // The set ignores case, so x and X count once, and it keeps the spelling met first
            // during the walk.
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Walk(e, found);
            return found;
        }

        private static void Walk(Expr e, HashSet<string> found)
        {
            if (e == null) return;

            var v = e as VarExpr;
            if (v != null) { found.Add(v.Name); return; }

            var a = e as AddExpr;
            if (a != null) { foreach (var t in a.Terms) Walk(t, found); return; }

            var m = e as MulExpr;
            if (m != null) { foreach (var f in m.Factors) Walk(f, found); return; }

            var p = e as PowExpr;
            if (p != null) { Walk(p.Base, found); Walk(p.Exponent, found); return; }

            // Numbers add nothing; calls contribute only the variables in their arguments, never
            // their own names.
            var c = e as CallExpr;
            if (c != null) { foreach (var f in c.Args) Walk(f, found); }
        }
    }
}
