/*
 * Rewrites an expression tree bottom-up into a simplified form and keeps an exact rational value
 * next to each folded double where it can. Simplify turns null into zero and hands everything else
 * to Core, which picks a rewrite by node type. Each rewrite first runs Core on its children, then
 * rebuilds the node, and runs Core again on any new sum, product or power it makes. That is how
 * distribution, merged exponents and added coefficients end up fully simplified. The only shared
 * state is the static Trace sink, which is read, never written.
 */
using System;
using System.Collections.Generic;

namespace MathFunctionPlotter.Engine
{
    /// <summary>
    /// Canonical simplification for the expression tree. Simp() hoists nested sums and
    /// products into their parent, folds plain numeric terms and factors (keeping an exact
    /// rational value where possible), merges sum terms that share a body by adding their
    /// coefficients, merges factors that share a base by adding exponents, distributes a
    /// product over a sum factor, and folds powers and calls with numeric arguments.
    /// </summary>
    public static class Simp
    {
        /// <summary>Optional trace sink; null in production.</summary>
        public static Action<string> Trace;
        /// <summary>
        /// Trace is copied to a local first, so if it is set to null between the check and the
        /// call, the call can't throw.
        /// </summary>
        private static void T(string message) { var t = Trace; if (t != null) t(message); }
        /// <summary>Simplify to a cleaned-up, canonically ordered tree.</summary>
        public static Expr Simplify(Expr e)
        {
            // A null tree gives zero rather than an exception.
            return e == null ? NumExpr.Zero : Core(e);
        }

        /// <summary>A number with no display form attached, i.e. a bare numeric value.
        /// Numbers that carry a display form are never merged arithmetically, so that
        /// form survives every rewrite.</summary>
        private static bool IsPlainNumber(Expr e)
        {
            NumExpr n = e as NumExpr;
            return n != null && n.Display == null;
        }

        /// <summary>
        /// The test is on the numeric value with a 1e-15 tolerance, so it also holds for numbers
        /// that carry a display form. Non-numbers are never zero here.
        /// </summary>
        private static bool IsZeroValue(Expr e)
        {
            NumExpr n = e as NumExpr;
            return n != null && Math.Abs(n.Value) < 1e-15;
        }

        /// <summary>
        /// Numbers and variables come back as the same instance. A node type not matched below is
        /// returned unchanged, and its children are not simplified.
        /// </summary>
        private static Expr Core(Expr e)
        {
            NumExpr n = e as NumExpr;
            if (n != null) return n;
            VarExpr v = e as VarExpr;
            if (v != null) return v;
            AddExpr add = e as AddExpr;
            if (add != null) return SimplifyAdd(add);
            MulExpr mul = e as MulExpr;
            if (mul != null) return SimplifyMul(mul);
            PowExpr pow = e as PowExpr;
            if (pow != null) return SimplifyPow(pow);
            CallExpr call = e as CallExpr;
            if (call != null) return SimplifyCall(call);
            return e;
        }

        /// <summary>
        /// Hoisting one level is enough, because Core has already flattened any inner sum. For
        /// example, a+(b+c) gets the terms b and c from the simplified inner sum.
        /// </summary>
        private static Expr SimplifyAdd(AddExpr add)
        {
            // Hoist nested sums and simplify each term
            List<Expr> flat = new List<Expr>(add.Terms.Length);
            foreach (Expr t in add.Terms)
            {
                Expr c = Core(t);
                AddExpr inner = c as AddExpr;
                if (inner != null) flat.AddRange(inner.Terms);
                else flat.Add(c);
            }

            // hasPlain is tracked apart from the total, because plain numbers may sum to exactly
            // zero. Then no constant is emitted, but an otherwise empty sum still becomes zero.
            double flatConstant = 0.0;
            bool hasPlain = false;
            // Merge likes by EXACT key, not by numeric value: two terms are the same only when
            // their keys match, so numbers with a display form never collapse into one term
            // with a wrong coefficient.
            Dictionary<string, int> termCount = new Dictionary<string, int>(StringComparer.Ordinal);
            List<Expr> termOrder = new List<Expr>();
        // Coefficients are keyed by the body's Key. groupOrder keeps first-seen order, so the
        // output terms follow the order in which bodies first appear, not dictionary order.
        Dictionary<string, Expr> groupCoef = new Dictionary<string, Expr>(StringComparer.Ordinal);
        List<string> groupOrder = new List<string>();
        Dictionary<string, Expr> groupBody = new Dictionary<string, Expr>(StringComparer.Ordinal);

            foreach (Expr t in flat)
            {
                NumExpr num = t as NumExpr;
                if (num != null && num.Display == null)
                {
                    flatConstant += num.Value;
                    hasPlain = true;
                    if (Trace != null) T("  flat: plain " + Fmt.Text(t));
                }
                else if (num != null)
                {
                    // already has a display form: keep whole
                    int cnt;
                    // Repeats of the same display number are counted by Key. Two copies become
                    // count 2 times that number at the emit step below.
                    if (termCount.TryGetValue(num.Key, out cnt)) { termCount[num.Key] = cnt + 1; }
                    else
                    {
                        termCount[num.Key] = 1;
                        termOrder.Add(num);
                    }
                }
                else
                {
                    Expr coefE, body;
                    // Example: 3*x gives coefficient 3 and body x, and a bare x gives coefficient
                    // 1 and body x. So 3*x + x shares the key of x, and its coefficient becomes
                    // Core(3+1) = 4, which is attached back as 4*x.
                    SplitCoefficient(t, out coefE, out body);
                    if (Trace != null) T("  flat: group term=" + Fmt.Text(t) + " coeff=" + Fmt.Text(coefE) + " body=" + Fmt.Text(body));
                    string key = body.Key;
                    Expr prev;
                    if (groupCoef.TryGetValue(key, out prev))
                    {
                        // The coefficients are added as expressions and simplified again, so exact
                        // rational values carry through the merge.
                        groupCoef[key] = Core(E.Add(prev, coefE));
                    }
                    else
                    {
                        groupCoef[key] = coefE;
                        groupOrder.Add(key);
                        groupBody[key] = body;
                    }
                }
            }

            List<Expr> keep = new List<Expr>();
            if (hasPlain)
            {
                // A constant within 1e-15 of zero is dropped. For example, 2 + (-2) + x gives just
                // x. Its exact value comes from the same plain numbers that were summed as
                // doubles.
                if (Math.Abs(flatConstant) > 1e-15)
                    keep.Add(new NumExpr(flatConstant, TryExactSum(flat)));
                else if (groupOrder.Count == 0 && termOrder.Count == 0)
                    keep.Add(NumExpr.Zero);
            }
            foreach (Expr tk in termOrder)
            {
                int cnt = termCount[tk.Key];
                if (cnt > 1)
                    keep.Add(E.Mul(new NumExpr(cnt, new Rational(cnt, 1)), tk));
                else
                    keep.Add(tk);
            }
            foreach (string key in groupOrder)
            {
                Expr coef = groupCoef[key];
                Expr body = groupBody[key];
                // A body whose coefficients cancel is dropped. For example, coefficients 1 and -1
                // on the same body sum to 0, so that term vanishes.
                if (IsZeroValue(coef)) continue;
                keep.Add(AttachCoefficient(coef, body));
            }

            // Every term cancelled, so the sum is zero. Below this, a single survivor is returned
            // unwrapped rather than as a one-term sum.
            if (keep.Count == 0) return NumExpr.Zero;
            if (Trace != null) { for (int ki = 0; ki < keep.Count; ki++) T("  term[" + ki + "] = " + Fmt.Text(keep[ki]) + "   key=" + keep[ki].Key); }
            if (keep.Count == 1) { if (Trace != null) T("  add: one term -> " + Fmt.Text(keep[0])); return keep[0]; }
            Expr sum = new AddExpr(keep.ToArray());
            if (Trace != null) T("  add: " + Fmt.Text(sum) + "   key=" + sum.Key);
            return sum;
        }

        /// <summary>
        /// Exact sum of every plain NumExpr in the flat list using Rational.
        /// Returns null when any plain number has no exact value or the exact sum fails.
        /// </summary>
        private static Rational TryExactSum(List<Expr> flat)
        {
            // A null start means that no plain number has been seen yet. Display numbers are
            // skipped, just as they are in the double sum, so both values describe the same terms.
            Rational sum = null;
            foreach (Expr f in flat)
            {
                NumExpr n = f as NumExpr;
                if (n == null || n.Display != null) continue;
                if (n.Exact == null) return null;
                if (sum == null) sum = n.Exact;
                else
                {
                    Rational r;
                    if (!sum.TryAdd(n.Exact, out r)) return null;
                    sum = r;
                }
            }
            return sum;
        }

        /// <summary>Split a sum term into the numeric coefficient and the remaining product body.</summary>
        private static void SplitCoefficient(Expr t, out Expr coeff, out Expr body)
        {
            // Only the first plain numeric factor is taken as the coefficient. Any later plain
            // numbers stay in the body.
            MulExpr mul = t as MulExpr;
            if (mul != null)
            {
                for (int i = 0; i < mul.Factors.Length; i++)
                {
                    NumExpr n = mul.Factors[i] as NumExpr;
                    if (n != null && n.Display == null)
                    {
                        List<Expr> rest = new List<Expr>();
                        for (int j = 0; j < mul.Factors.Length; j++) if (j != i) rest.Add(mul.Factors[j]);
                        coeff = n;
                        // With the coefficient removed, one remaining factor is unwrapped, so 3*x
                        // gets the same key, x, as a bare x does.
                        body = rest.Count == 0 ? NumExpr.One : (rest.Count == 1 ? rest[0] : new MulExpr(rest.ToArray()));
                        return;
                    }
                }
            }
            NumExpr direct = t as NumExpr;
            if (direct != null) { coeff = direct; body = NumExpr.One; return; }
            // Anything that isn't a product or a number has coefficient one and is its own body.
            coeff = NumExpr.One;
            body = t;
        }

        /// <summary>
        /// Put a coefficient back onto its body. A coefficient of one returns the body alone,
        /// zero returns zero; a numeric body is placed before the coefficient.
        /// </summary>
        private static Expr AttachCoefficient(Expr coeff, Expr body)
        {
            // Both checks use a 1e-15 tolerance. A coefficient that isn't a number is always
            // multiplied on.
            NumExpr n = coeff as NumExpr;
            if (n != null)
            {
                if (Math.Abs(n.Value - 1.0) < 1e-15) return body;
                if (Math.Abs(n.Value) < 1e-15) return NumExpr.Zero;
            }
            return (body is NumExpr) ? E.Mul(body, coeff) : E.Mul(coeff, body);
        }

        /// <summary>
        /// All plain numbers are folded into one double constant. Powers of the same base are
        /// merged, and the first sum factor found is distributed over the rest.
        /// </summary>
        private static Expr SimplifyMul(MulExpr mul)
        {
            // Hoist nested products, merge numeric factors
            List<Expr> flat = new List<Expr>(mul.Factors.Length);
            foreach (Expr f0 in mul.Factors)
            {
                Expr f = Core(f0);
                MulExpr inner = f as MulExpr;
                if (inner != null) flat.AddRange(inner.Factors);
                else flat.Add(f);
            }

            double constant = 1.0;
            bool hasPlain = false;
            List<Expr> others = new List<Expr>(flat.Count);
            foreach (Expr f in flat)
            {
                if (IsPlainNumber(f)) { constant *= ((NumExpr)f).Value; hasPlain = true; }
                else others.Add(f);
            }

            // A NaN or infinite plain factor replaces the whole product, whatever other factors
            // there are.
            if (double.IsNaN(constant) || double.IsInfinity(constant))
                return new NumExpr(constant);
            // Zero times anything else is zero. A lone zero falls through to the all-numbers
            // return below, which keeps its exact value.
            if (constant == 0.0 && others.Count > 0) return NumExpr.Zero;

            // Merge factors that share a canonical base by adding exponents (x*x -> x^2,
            // e^x*e^x -> e^(2x)); remaining factors keep a stable order.
            Dictionary<string, Expr> baseExp = new Dictionary<string, Expr>(StringComparer.Ordinal);
            List<string> baseOrder = new List<string>();
            Dictionary<string, Expr> baseValue = new Dictionary<string, Expr>(StringComparer.Ordinal);
            List<Expr> groupedOthers = new List<Expr>(others.Count);
            foreach (Expr f in others)
            {
                Expr b, ex;
                // AsPower accepts every non-number, so only display numbers land in groupedOthers
                // here. Example: x*x gives exponent Core(1+1) = 2 under the key of x, which
                // becomes x^2.
                if (AsPower(f, out b, out ex))
                {
                    string key = b.Key;
                    Expr prev;
                    if (baseExp.TryGetValue(key, out prev)) { baseExp[key] = Core(E.Add(prev, ex)); }
                    else { baseExp[key] = ex; baseOrder.Add(key); baseValue[key] = b; }
                }
                else
                {
                    groupedOthers.Add(f);
                }
            }

            foreach (string key in baseOrder)
            {
                Expr exponent = Core(baseExp[key]);
                // A base whose exponents cancel, such as x^2*x^-2, is dropped. An exponent of one
                // gives the bare base.
                if (IsZeroValue(exponent)) continue;
                NumExpr exN = exponent as NumExpr;
                if (exN != null && Math.Abs(exN.Value - 1.0) < 1e-15) groupedOthers.Add(baseValue[key]);
                else groupedOthers.Add(E.Pow(baseValue[key], exponent));
            }

            // Nothing but a number is left. For example, 3*x*x^-1 gives 3, with its exact value
            // taken from the plain factors.
            if (groupedOthers.Count == 0)
                return new NumExpr(constant, hasPlain ? TryExactProduct(flat) : null);

            List<Expr> final = new List<Expr>();
            // A constant of one is left out, so 2*0.5*x gives x. The order is the constant, then
            // display numbers, then the merged bases in first-seen order.
            if (hasPlain && Math.Abs(constant - 1.0) > 1e-15)
                final.Add(new NumExpr(constant, TryExactProduct(flat)));
            final.AddRange(groupedOthers);

            // Only the first sum factor is distributed. Each new product goes back through Core,
            // so any further sum factors are distributed there. Example: 2*(x+1) gives Core(2*x +
            // 2*1), which is 2*x + 2.
            for (int i = 0; i < final.Count; i++)
            {
                AddExpr addFactor = final[i] as AddExpr;
                if (addFactor != null)
                {
                    List<Expr> restF = new List<Expr>();
                    for (int j = 0; j < final.Count; j++) if (j != i) restF.Add(final[j]);
                    Expr restExpr = restF.Count == 0 ? NumExpr.One : (restF.Count == 1 ? restF[0] : new MulExpr(restF.ToArray()));
                    Expr[] distribTerms = new Expr[addFactor.Terms.Length];
                    for (int ti = 0; ti < addFactor.Terms.Length; ti++)
                        distribTerms[ti] = Core(E.Mul(restExpr, addFactor.Terms[ti]));
                    return Core(E.Add(distribTerms));
                }
            }

            if (final.Count == 1) return final[0];
            return new MulExpr(final.ToArray());
        }

        /// <summary>
        /// This works like TryExactSum but multiplies, over the same plain numbers that were folded
        /// into the double constant.
        /// </summary>
        private static Rational TryExactProduct(List<Expr> flat)
        {
            Rational rep = null;
            foreach (Expr f in flat)
            {
                NumExpr n = f as NumExpr;
                if (n == null || n.Display != null) continue;
                if (n.Exact == null) return null;
                if (rep == null) rep = n.Exact;
                else
                {
                    Rational r;
                    if (!rep.TryMul(n.Exact, out r)) return null;
                    rep = r;
                }
            }
            return rep;
        }

        /// <summary>Decompose f into base^exponent; a bare f gets exponent 1.</summary>
        private static bool AsPower(Expr f, out Expr baseExpr, out Expr exponent)
        {
            // Numbers return false, so they never merge as bases. Plain numbers were already
            // folded, and display numbers stay as they are.
            PowExpr p = f as PowExpr;
            if (p != null)
            {
                baseExpr = p.Base;
                exponent = p.Exponent;
                return true;
            }
            if (!(f is NumExpr))
            {
                baseExpr = f;
                exponent = NumExpr.One;
                return true;
            }
            baseExpr = null;
            exponent = null;
            return false;
        }

        private static Expr SimplifyPow(PowExpr pow)
        {
            Expr b = Core(pow.Base);
            Expr e = Core(pow.Exponent);

            // Power of a product distributes: (a·b)^n = a^n·b^n
            MulExpr mulB = b as MulExpr;
            // Distribution needs a plain numeric exponent. Example: (2*x)^2 gives Core(2^2 * x^2),
            // which is 4*x^2.
            if (mulB != null && IsPlainNumber(e))
            {
                Expr[] parts = new Expr[mulB.Factors.Length];
                for (int i = 0; i < parts.Length; i++) parts[i] = Core(E.Pow(mulB.Factors[i], e));
                return Core(E.Mul(parts));
            }

            double bv = 0.0, ev = 0.0;
            bool bNum = IsPlainNumber(b) && b.IsNumeric(out bv);
            bool eNum = IsPlainNumber(e) && e.IsNumeric(out ev);

            // Both operands are plain numbers. Zero to a negative power gives positive infinity.
            // An integer exponent of magnitude up to 40 keeps an exact result when TryPow
            // succeeds, so (1/2)^3 gives exactly 1/8. Any other case falls back to Math.Pow.
            if (bNum && eNum)
            {
                if (bv == 0 && ev < 0) return new NumExpr(double.PositiveInfinity);
                NumExpr bn = b as NumExpr, en = e as NumExpr;
                Rational powExact;
                if (bn != null && bn.Exact != null && en != null && en.Exact != null
                    && en.Exact.IsInteger && Math.Abs(ev) <= 40.0
                    && bn.Exact.TryPow((long)ev, out powExact))
                    return new NumExpr(powExact.Value, powExact);
                return new NumExpr(Math.Pow(bv, ev));
            }

            if (eNum)
            {
                // This applies to any base, so x^0 gives 1 and x^1 gives x.
                if (Math.Abs(ev) < 1e-15) return NumExpr.One;
                if (Math.Abs(ev - 1.0) < 1e-15) return b;
                PowExpr inner = b as PowExpr;
                // (a^m)^n becomes a^(m*n) only when neither exponent contains x. An even m hides
                // the sign of a, so (x^2)^(1/2) becomes |x|, while (x^2)^2 stays x^4.
                double m;
                // Example: for (x^2)^(1/2), m = 2 is even and 2*0.5 = 1 is odd, which gives
                // abs(x)^Core(2*0.5). The exponent is 1, so the result is abs(x). For (x^3)^(1/3),
                // m is odd, which gives x.
                if (inner != null && !inner.Exponent.DependsOn("x") && !e.DependsOn("x"))
                    return Core(E.Pow(inner.Exponent.IsNumeric(out m) && m % 2 == 0 && m * ev % 2 != 0
                        ? E.Call("abs", inner.Base) : inner.Base, E.Mul(inner.Exponent, e)));
            }
            if (bNum)
            {
                // ev is still 0 when the exponent isn't a plain number, so 0^y with a symbolic y
                // is kept as a power rather than folded to zero.
                if (Math.Abs(bv - 1.0) < 1e-15) return NumExpr.One;
                if (bv == 0 && ev > 0) return NumExpr.Zero;
            }
            return new PowExpr(b, e);
        }

        /// <summary>
        /// The name is lowercased only for matching. The rebuilt call keeps the original spelling.
        /// allNum needs at least one argument, and every argument must be a plain number.
        /// </summary>
        private static Expr SimplifyCall(CallExpr call)
        {
            Expr[] args = new Expr[call.Args.Length];
            for (int i = 0; i < args.Length; i++) args[i] = Core(call.Args[i]);
            string name = call.Name.ToLowerInvariant();
            bool allNum = args.Length > 0;
            double v0 = 0.0;
            for (int i = 0; i < args.Length; i++)
            {
                double dummy;
                if (!IsPlainNumber(args[i]) || !args[i].IsNumeric(out dummy)) { allNum = false; break; }
            }

            if (allNum && args[0].IsNumeric(out v0))
            {
                // At zero, each name listed gives 0 and cos, sec, exp and cosh give 1. sgn of zero
                // returns here as 0. Other names fall through.
                if (Math.Abs(v0) < 1e-15)
                {
                    switch (name)
                    {
                        case "sin": case "tan": case "sgn": case "sinh": case "sign": case "tanh": case "asin": case "atan": case "sqrt": case "ceil": case "asinh":
                        case "floor": case "trunc": case "round": case "ceiling": return NumExpr.Zero;
                        case "cos": case "sec": case "exp": case "cosh": return NumExpr.One;
                    }
                }
                if (Math.Abs(v0 - 1.0) < 1e-15)
                {
                    if (name == "ln" || name == "log") return NumExpr.Zero;
                }
                // Only these functions are folded for any numeric value, and a call such as sin(1)
                // stays symbolic. round uses away-from-zero, so round(2.5) is 3 and round(-2.5) is
                // -3.
                switch (name)
                {
                    case "abs": return new NumExpr(Math.Abs(v0));
                    case "sgn": case "sign": return new NumExpr(double.IsNaN(v0) ? double.NaN : Math.Sign(v0));
                    case "floor": return new NumExpr(Math.Floor(v0));
                    case "ceil": case "ceiling": return new NumExpr(Math.Ceiling(v0));
                    case "trunc": return new NumExpr(Math.Truncate(v0));
                    case "round": return new NumExpr(Math.Round(v0, MidpointRounding.AwayFromZero));
                }
            }

            // ln(b^y) becomes y only when b is a plain number within 1e-12 of e. ln of the number
            // displayed as e gives 1.
            if (name == "ln" && args.Length == 1)
            {
                PowExpr lp = args[0] as PowExpr;
                if (lp != null && IsPlainNumber(lp.Base) && lp.Base.IsNumeric(out v0) && Math.Abs(v0 - Math.E) < 1e-12)
                    return Core(lp.Exponent);
                NumExpr ln1 = args[0] as NumExpr;
                if (ln1 != null && ln1.Display == "e") return NumExpr.One;
            }
            if (name == "exp" && args.Length == 1)
            {
                NumExpr en1 = args[0] as NumExpr;
                // The power built here does not go back through Core.
                if (en1 != null && en1.Display == "e") return E.Pow(new NumExpr(Math.E, null, "e"), en1);
            }
            if (name == "sqrt" && args.Length == 1)
            {
                PowExpr sp = args[0] as PowExpr;
                // sqrt(a^2) becomes abs(a), so the sign hidden by the square is kept.
                if (sp != null && IsPlainNumber(sp.Exponent) && sp.Exponent.IsNumeric(out v0) && Math.Abs(v0 - 2.0) < 1e-12)
                    return Core(E.Call("abs", sp.Base));
            }
            double fv;
            // Only whole numbers from 0 to 170 are folded, since 171! overflows a double. For
            // example, factorial(5) multiplies 2 through 5 to get 120, and factorial(0) skips the
            // loop and gives 1.
            if (name == "factorial" && args.Length == 1 && IsPlainNumber(args[0]) && args[0].IsNumeric(out fv)
                && fv >= 0 && fv <= 170 && Math.Abs(fv - Math.Floor(fv)) < 1e-12)
            {
                double r = 1;
                for (int i = 2; i <= (int)fv; i++) r *= i;
                return new NumExpr(r);
            }

            // Any call that wasn't folded is rebuilt from its simplified arguments.
            return new CallExpr(call.Name, args);
        }
    }
}
