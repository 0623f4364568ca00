/*
 * Finds subtrees whose only variable is i, evaluates them in complex arithmetic, and replaces each
 * one with a plain number when the value is finite and real. Every other subtree is rebuilt around
 * folded children. Evaluate uses the same recursive evaluator with x bound to a real value, so
 * expressions that keep i can still be computed point by point. TryEval and TryEvalCall map each
 * node kind and function name to a Cx operation, and they return false instead of throwing for any
 * variable, function or value they cannot handle.
 */
using System;

namespace MathFunctionPlotter.Engine
{
    public static class ComplexFold
    {
        public static Expr Fold(Expr e)
        {
            // Null and i-free trees come back as the same instance.
            if (e == null || !e.DependsOn("i")) return e;
            return Rewrite(e);
        }

        public static bool Evaluate(Expr e, double x, out Cx value)
        {
            return TryEval(e, x, out value);
        }

        private static Expr Rewrite(Expr e)
        {
            if (!e.DependsOn("i")) return e;

            // True when every variable in the subtree is i, whatever its case. Such a subtree can
            // be evaluated without any x value.
            bool onlyIVar = true;
            foreach (string v in Variables.Of(e))
            {
                if (!v.Equals("i", StringComparison.OrdinalIgnoreCase)) { onlyIVar = false; break; }
            }
            if (onlyIVar)
            {
                Cx whole;
                // i·i evaluates to -1+0i, which is real, so it becomes the number -1. Plain i or
                // 2+i is not real and stays as written. A non-finite value, such as a division by
                // zero, also leaves the subtree unfolded.
                if (TryEval(e, 0.0, out whole) && whole.IsFinite && whole.IsReal)
                    return new NumExpr(whole.Re, null, null);
                return e;
            }

            // For mixed subtrees, only sums, products, powers and calls are searched further. So x
            // + i·i becomes x + (-1), while any other node kind is returned with its children
            // untouched.
            AddExpr ae = e as AddExpr;
            if (ae != null)
            {
                Expr[] terms = new Expr[ae.Terms.Length];
                for (int i = 0; i < terms.Length; i++) terms[i] = Rewrite(ae.Terms[i]);
                return new AddExpr(terms);
            }

            MulExpr me = e as MulExpr;
            if (me != null)
            {
                Expr[] factors = new Expr[me.Factors.Length];
                for (int i = 0; i < factors.Length; i++) factors[i] = Rewrite(me.Factors[i]);
                return new MulExpr(factors);
            }

            PowExpr pe = e as PowExpr;
            if (pe != null)
            {
                return new PowExpr(Rewrite(pe.Base), Rewrite(pe.Exponent));
            }

            CallExpr ce = e as CallExpr;
            if (ce != null)
            {
                Expr[] args = new Expr[ce.Args.Length];
                for (int i = 0; i < args.Length; i++) args[i] = Rewrite(ce.Args[i]);
                return new CallExpr(ce.Name, args);
            }

            return e;
        }

        private static bool TryEval(Expr e, double x, out Cx value)
        {
            // Starts at zero, so every failing path leaves value as zero.
            value = Cx.Zero;
            NumExpr n = e as NumExpr;
            if (n != null)
            {
                // A NaN or infinite literal makes the whole evaluation fail rather than spread.
                if (double.IsNaN(n.Value) || double.IsInfinity(n.Value)) return false;
                value = Cx.Real(n.Value);
                return true;
            }
            VarExpr v = e as VarExpr;
            if (v != null)
            {
                if (v.Name.Equals("i", StringComparison.OrdinalIgnoreCase)) { value = Cx.ImaginaryUnit; return true; }
                if (v.Name.Equals("x", StringComparison.OrdinalIgnoreCase)) { value = Cx.Real(x); return true; }
                // Any variable other than i and x, such as y, cannot be evaluated here.
                return false;
            }
            AddExpr ae = e as AddExpr;
            if (ae != null)
            {
                Cx sum = Cx.Zero;
                foreach (Expr t in ae.Terms)
                {
                    Cx part;
                    if (!TryEval(t, x, out part)) return false;
                    sum = Cx.Add(sum, part);
                }
                value = sum;
                return true;
            }
            MulExpr me = e as MulExpr;
            if (me != null)
            {
                Cx prod = Cx.One;
                foreach (Expr f in me.Factors)
                {
                    Cx part;
                    if (!TryEval(f, x, out part)) return false;
                    prod = Cx.Mul(prod, part);
                }
                value = prod;
                return true;
            }
            PowExpr pw = e as PowExpr;
            if (pw != null)
            {
                Cx b, x2;
                if (!TryEval(pw.Base, x, out b) || !TryEval(pw.Exponent, x, out x2)) return false;
                value = Cx.Pow(b, x2);
                return true;
            }
            CallExpr call = e as CallExpr;
            // Node kinds not matched above fail through the null check.
            return call != null && TryEvalCall(call, x, out value);
        }

        private static bool TryEvalCall(CallExpr call, double x, out Cx value)
        {
            value = Cx.Zero;
            string name = call.Name.ToLowerInvariant();

            // Two-argument functions evaluate both arguments first. root(n, v) is v^(1/n), so
            // root(3, 8) = 2 on the principal branch. log(a, b) is ln a / ln b, so log(8, 2) = 3
            // with the base second.
            if (call.Args.Length == 2)
            {
                Cx a, b;
                if (!TryEval(call.Args[0], x, out a) || !TryEval(call.Args[1], x, out b)) return false;
                switch (name)
                {
                    case "pow": value = Cx.Pow(a, b); return true;
                    case "root": value = Cx.Pow(b, Cx.Div(Cx.One, a)); return true;
                    case "log": value = Cx.Div(Cx.Log(a), Cx.Log(b)); return true;
                    case "min":
                    case "max":
                        // min and max accept only finite real arguments; see TryRealPair.
                        if (!TryRealPair(name, a, b, out value)) return false;
                        return true;
                    default: return false;
                }
            }

            // Calls with no arguments or more than two cannot be evaluated.
            if (call.Args.Length != 1) return false;
            Cx u;
            if (!TryEval(call.Args[0], x, out u)) return false;

            switch (name)
            {
                case "sin": value = Cx.Sin(u); return true;
                case "cos": value = Cx.Cos(u); return true;
                case "tan": value = Cx.Tan(u); return true;
                // Reciprocals go through Cx.Div. When the denominator is zero this still returns
                // true, with NaN parts, so cot(0) evaluates but is not folded because it is not
                // finite.
                case "cot": value = Cx.Div(Cx.One, Cx.Tan(u)); return true;
                case "sec": value = Cx.Div(Cx.One, Cx.Cos(u)); return true;
                case "csc": value = Cx.Div(Cx.One, Cx.Sin(u)); return true;
                case "exp": value = Cx.Exp(u); return true;
                case "ln": value = Cx.Log(u); return true;
                // One-argument log is the natural log, the same as ln. log10 and log2 divide by
                // the real ln 10 and ln 2.
                case "log": value = Cx.Log(u); return true;
                case "log10": value = Cx.Div(Cx.Log(u), Cx.Real(Math.Log(10.0))); return true;
                case "log2": value = Cx.Div(Cx.Log(u), Cx.Real(Math.Log(2.0))); return true;
                case "sqrt": value = Cx.Sqrt(u); return true;
                case "abs": value = Cx.Abs(u); return true;
                case "sinh": value = Cx.Sinh(u); return true;
                case "cosh": value = Cx.Cosh(u); return true;
                case "tanh": value = Cx.Tanh(u); return true;
                case "asin": value = Cx.Asin(u); return true;
                case "acos": value = Cx.Acos(u); return true;
                case "atan": value = Cx.Atan(u); return true;
                // Inverse cotangent is π/2 minus arctangent.
                case "acot":
                    value = Cx.Sub(Cx.Real(Math.PI / 2.0), Cx.Atan(u));
                    return true;
                case "asec": value = Cx.Acos(Cx.Div(Cx.One, u)); return true;
                case "acsc": value = Cx.Asin(Cx.Div(Cx.One, u)); return true;
                // The inverse hyperbolics use their logarithmic forms: asinh u = ln(u+√(u²+1)),
                // acosh u = ln(u+√(u²-1)), atanh u = ½·ln((1+u)/(1-u)).
                case "asinh":
                    value = Cx.Log(Cx.Add(u, Cx.Sqrt(Cx.Add(Cx.Mul(u, u), Cx.One))));
                    return true;
                case "acosh":
                    value = Cx.Log(Cx.Add(u, Cx.Sqrt(Cx.Sub(Cx.Mul(u, u), Cx.One))));
                    return true;
                case "atanh":
                    value = Cx.Mul(Cx.Real(0.5), Cx.Log(Cx.Div(Cx.Add(Cx.One, u), Cx.Sub(Cx.One, u))));
                    return true;
                default:
                    // The remaining functions are real-only, so an argument with a non-negligible
                    // imaginary part, or a non-finite one, fails.
                    if (!u.IsReal || !u.IsFinite) return false;
                    double v = u.Re;
                    switch (name)
                    {
                        case "floor": value = Cx.Real(Math.Floor(v)); return true;
                        case "ceil":
                        case "ceiling": value = Cx.Real(Math.Ceiling(v)); return true;
                        case "trunc": value = Cx.Real(Math.Truncate(v)); return true;
                        case "round":
                            // Halves round away from zero: 2.5 gives 3 and -2.5 gives -3.
                            value = Cx.Real(Math.Round(v, MidpointRounding.AwayFromZero));
                            return true;
                        case "sign":
                        case "sgn": value = Cx.Real(Math.Sign(v)); return true;
                        // factorial(v) is Gamma(v+1), so non-integer arguments are accepted;
                        // factorial(3) = Gamma(4) = 6.
                        case "factorial": value = Cx.Real(Special.Gamma(v + 1.0)); return true;
                        case "gamma": value = Cx.Real(Special.Gamma(v)); return true;
                        case "digamma": value = Cx.Real(Diff.Digamma(v)); return true;
                        default: return false;
                    }
            }
        }

        private static bool TryRealPair(string name, Cx a, Cx b, out Cx value)
        {
            value = Cx.Zero;
            if (!a.IsReal || !b.IsReal || !a.IsFinite || !b.IsFinite) return false;
            value = Cx.Real(name == "min" ? Math.Min(a.Re, b.Re) : Math.Max(a.Re, b.Re));
            return true;
        }
    }
}
