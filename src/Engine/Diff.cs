/*
 * Builds symbolic derivatives of expression trees by recursive rules per node kind. Derivative
 * applies DOf once per requested order and simplifies after each pass. DOf dispatches sums,
 * products, powers and function calls to the helper for that node kind. Function calls and
 * two-argument forms are rewritten into power or product trees, or expanded by the chain rule,
 * using the E builders. Digamma is the numeric helper that the evaluator uses for the digamma
 * calls these rules produce.
 */
using System;

namespace MathFunctionPlotter.Engine
{
    /// <summary>
    /// Symbolic differentiation d/dv of an expression tree. Each order is
    /// simplified before the next one is taken.
    /// </summary>
    public static class Diff
    {
        /// <summary>
        /// Order 0 returns e itself, untouched and unsimplified. Order 2 differentiates, simplifies
        /// that result, then differentiates and simplifies again.
        /// </summary>
        public static Expr Derivative(Expr e, string variable, int order)
        {
            // A negative order is rejected here, because the loop would otherwise run zero times
            // and quietly return e.
            if (order < 0) throw new ArgumentException("order");
            Expr cur = e;
            for (int i = 0; i < order; i++)
                cur = Simp.Simplify(DOf(cur, variable));
            return cur;
        }

        /// <summary>
        /// The variable match ignores case, so "X" and "x" count as the same variable. Any other
        /// variable, and any node kind not listed here, differentiates to zero.
        /// </summary>
        private static Expr DOf(Expr e, string v)
        {
            if (e is NumExpr) return NumExpr.Zero;
            if (e is VarExpr ve)
                return string.Equals(ve.Name, v, StringComparison.OrdinalIgnoreCase)
                    ? (Expr)NumExpr.One : NumExpr.Zero;
            if (e is AddExpr add)
            {
                // By linearity, the derivative of a sum is the sum of the term derivatives, built
                // in the same term order.
                var terms = new Expr[add.Terms.Length];
                for (int i = 0; i < terms.Length; i++) terms[i] = DOf(add.Terms[i], v);
                return E.Add(terms);
            }
            if (e is MulExpr mul) return DiffProduct(mul, v);           // general product rule
            if (e is PowExpr pow) return DiffPower(pow, v);
            if (e is CallExpr call) return DiffCall(call, v);
            return NumExpr.Zero;
        }

        /// <summary>
        /// Each of the n terms copies the whole factor list and swaps one factor for its
        /// derivative. For example, x·sin x gives (1·sin x) + (x·(cos x·1)).
        /// </summary>
        private static Expr DiffProduct(MulExpr mul, string v)
        {
            // d(f1..fn) = sum_i f1..(f_i')..fn
            var factors = mul.Factors;
            var terms = new Expr[factors.Length];
            for (int i = 0; i < factors.Length; i++)
            {
                var prod = new Expr[factors.Length];
                // The copy keeps mul.Factors unchanged, since prod[i] is overwritten on the next
                // line.
                Array.Copy(factors, prod, factors.Length);
                prod[i] = DOf(prod[i], v);
                terms[i] = E.Mul(prod);
            }
            return E.Add(terms);
        }

        /// <summary>
        /// A NumExpr whose display text is "e" is taken as Euler's number, so the ln e factor can
        /// be left out.
        /// </summary>
        private static bool IsE(Expr e) { return e is NumExpr n && n.Display == "e"; }

        private static Expr DiffPower(PowExpr pow, string v)
        {
            Expr b = pow.Base, x = pow.Exponent;
            // The case is chosen by which side depends on v. If neither side does, the power is
            // constant and its derivative is zero.
            bool baseVar = b.DependsOn(v), expVar = x.DependsOn(v);
            if (!baseVar && !expVar) return NumExpr.Zero;
            if (!expVar)
            {   // d(b^c) = c · b^(c-1) · b'
                var db = DOf(b, v);
                // For x^3 the result is the product 3 · x^(3−1, simplified) · 1.
                var newExp = Simp.Simplify(E.Sub(x, NumExpr.One));
                return E.Mul(new[] { x, E.Pow(b, newExp), db });
            }
            // Here only the exponent varies. For example, 2^x gives 2^x · ln 2 · 1.
            if (!baseVar)
            {   // c^u = c^u · ln c · u'
                var du = DOf(x, v);
                if (IsE(b)) return E.Mul(new[] { pow, du });     // e^u · u'
                return E.Mul(new[] { pow, E.Call("ln", new Expr[] { b }), du });
            }
            // general: u^w · (w' ln u + w·u'/u)
            var duu = DOf(b, v); var dw = DOf(x, v);
            if (IsE(b)) return E.Mul(new[] { pow, dw }); // e^w : w' e^w
            // For x^x, t1 is 1·ln x and t2 is x·1·x^-1, and the result is x^x·(t1+t2).
            var t1 = E.Mul(new[] { dw, E.Call("ln", new Expr[] { b }) });
            var t2 = E.Mul(new[] { x, duu, E.Pow(b, NumExpr.NegOne) });
            return E.Mul(new[] { pow, E.Add(new[] { t1, t2 }) });
        }

        private static Expr DiffCall(CallExpr call, string v)
        {
            string fn = call.Name.ToLowerInvariant();
            // The lookup uses the original name, and the rules below match the lower-cased name. A
            // name missing from FnTable differentiates to zero rather than failing.
            if (!FnTable.TryGet(call.Name, out var info)) return NumExpr.Zero;
            // Calls in the Step category have a zero derivative.
            if (info.Cat == FnCat.Step) return NumExpr.Zero;
            if (info.Cat == FnCat.Nondiff)
                throw new ParseException("'" + fn + "' is not differentiable in closed form.");

            // Two-argument calls are rewritten as power or product trees and passed back through
            // DOf, so the power, product and chain rules handle them.
            if (call.Args.Length == 2)
            {
                if (fn == "pow") return DOf(E.Pow(call.Args[0], call.Args[1]), v);
                if (fn == "root")
                {   // root(n, x) = x^(1/n)
                    var idx = call.Args[0]; var val = call.Args[1];
                    // The root index n becomes the exponent n^-1, simplified before the power is
                    // built.
                    return DOf(E.Pow(val, Simp.Simplify(E.Pow(idx, NumExpr.NegOne))), v);
                }
                if (fn == "log")
                { // log(a, b) = ln a / ln b
                    return DOf(E.Mul(new[] { E.Call("ln", new[] { call.Args[0] }),
                        Simp.Simplify(E.Pow(E.Call("ln", new[] { call.Args[1] }), NumExpr.NegOne)) }), v);
                }
                // Any other two-argument name has no rewrite and is rejected.
                throw new ParseException("'" + fn + "' cannot be differentiated in this form.");
            }
            if (call.Args.Length != 1)
                throw new ParseException("'" + fn + "' cannot be differentiated in this form.");

            // u′ is computed once and used as the chain-rule factor in every case below.
            var u = call.Args[0]; var du = DOf(u, v);
            switch (fn)
            {
                case "sin": return E.Mul(new[] { E.Call("cos", new[] { u }), du });
                case "cos": return E.Neg(E.Mul(new[] { E.Call("sin", new[] { u }), du }));
                case "tan": return E.Mul(new[] { E.Add(new[] { NumExpr.One, E.Pow(E.Call("tan", new[] { u }), NumExpr.Two) }), du });
                case "cot": return E.Neg(E.Mul(new[] { E.Add(new[] { NumExpr.One, E.Pow(E.Call("cot", new[] { u }), NumExpr.Two) }), du }));
                case "sec": return E.Mul(new[] { E.Call("sec", new[] { u }), E.Call("tan", new[] { u }), du });
                case "csc": return E.Neg(E.Mul(new[] { E.Call("csc", new[] { u }), E.Call("cot", new[] { u }), du }));
                case "asin": return E.Mul(new[] { du, E.Pow(E.Sub(NumExpr.One, E.Pow(u, NumExpr.Two)), new NumExpr(-0.5)) });
                case "acos": return E.Neg(E.Mul(new[] { du, E.Pow(E.Sub(NumExpr.One, E.Pow(u, NumExpr.Two)), new NumExpr(-0.5)) }));
                case "atan": return E.Mul(new[] { du, E.Pow(E.Add(new[] { NumExpr.One, E.Pow(u, NumExpr.Two) }), NumExpr.NegOne) });
                case "acot": return E.Neg(E.Mul(new[] { du, E.Pow(E.Add(new[] { NumExpr.One, E.Pow(u, NumExpr.Two) }), NumExpr.NegOne) }));
                // Written as u'·|u|^-1·(u²-1)^-1/2, that is u'/(|u|·sqrt(u²-1)).
                case "asec": return E.Mul(new[] { du, E.Pow(E.Call("abs", new[] { u }), NumExpr.NegOne), E.Pow(E.Sub(E.Pow(u, NumExpr.Two), NumExpr.One), new NumExpr(-0.5)) });
                case "acsc": return E.Neg(E.Mul(new[] { du, E.Pow(E.Call("abs", new[] { u }), NumExpr.NegOne), E.Pow(E.Sub(E.Pow(u, NumExpr.Two), NumExpr.One), new NumExpr(-0.5)) }));
                case "sinh": return E.Mul(new[] { E.Call("cosh", new[] { u }), du });
                case "cosh": return E.Mul(new[] { E.Call("sinh", new[] { u }), du });
                case "tanh": return E.Mul(new[] { E.Sub(NumExpr.One, E.Pow(E.Call("tanh", new[] { u }), NumExpr.Two)), du });
                case "asinh": return E.Mul(new[] { du, E.Pow(E.Add(new[] { E.Pow(u, NumExpr.Two), NumExpr.One }), new NumExpr(-0.5)) });
                case "acosh": return E.Mul(new[] { du, E.Pow(E.Sub(E.Pow(u, NumExpr.Two), NumExpr.One), new NumExpr(-0.5)) });
                case "atanh": return E.Mul(new[] { du, E.Pow(E.Sub(NumExpr.One, E.Pow(u, NumExpr.Two)), NumExpr.NegOne) });
                case "exp": return E.Mul(new[] { E.Call("exp", new[] { u }), du });
                // A one-argument log is treated as the natural log, the same way the evaluator
                // computes it with Math.Log.
                case "ln": return E.Mul(new[] { du, E.Pow(u, NumExpr.NegOne) });
                case "log": return E.Mul(new[] { du, E.Pow(u, NumExpr.NegOne) });
                // The derivative of log10 u is u′ divided by (u · ln 10).
                case "log10": return E.Mul(new[] { du, E.Pow(E.Mul(new[] { u, E.Call("ln", new[] { new NumExpr(10.0, null, "10") }) }), NumExpr.NegOne) });
                case "log2": return E.Mul(new[] { du, E.Pow(E.Mul(new[] { u, E.Call("ln", new[] { NumExpr.Two }) }), NumExpr.NegOne) });
                // The result is u′ · ½ · u^-½, which equals u′/(2√u).
                case "sqrt": return E.Mul(new[] { du, new NumExpr(0.5), E.Pow(u, new NumExpr(-0.5)) });
                // This is sign(u)·u′. The evaluator returns NaN for sign(NaN) and returns 0 for
                // sign(0).
                case "abs": return E.Mul(new[] { E.Call("sign", new[] { u }), du });
                // The rule d/du Γ(u+1) = ψ(u+1)·Γ(u+1) holds because factorial(u) is evaluated as
                // Γ(u+1).
                case "factorial": return E.Mul(new[] { E.Call("digamma", new Expr[] { E.Add(new Expr[] { u, NumExpr.One }) }), E.Call("factorial", new[] { u }), du });
                case "gamma": return E.Mul(new[] { E.Call("digamma", new[] { u }), E.Call("gamma", new[] { u }), du });
                // Any single-argument name that passed the FnTable checks but has no rule here is
                // rejected.
                default: throw new ParseException("Cannot differentiate '" + fn + "' symbolically.");
            }
        }

        /// <summary>Digamma via recurrence + asymptotic series.</summary>
        public static double Digamma(double x)
        {
            double r = 0.0;
            // The recurrence ψ(x) = ψ(x+1) − 1/x shifts x up to at least 6, where the series is
            // accurate. For x = 1 it subtracts 1/1 through 1/5 and ends at x = 6. An input of x =
            // 0 subtracts 1/0, which gives negative infinity.
            while (x < 6.0) { r -= 1.0 / x; x += 1.0; }
            double inv = 1.0 / x, inv2 = inv * inv;
            r += Math.Log(x) - 0.5 * inv;
            // After the shift, the series is ln x − 1/(2x) − 1/(12x²) + 1/(120x⁴) − 1/(252x⁶),
            // with the last three terms nested in powers of 1/x².
            r -= inv2 * (1.0 / 12.0 - inv2 * (1.0 / 120.0 - inv2 * (1.0 / 252.0)));
            return r;
        }
    }
}
