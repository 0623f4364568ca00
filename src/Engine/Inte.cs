/*
 * Computes a symbolic antiderivative of an expression tree with respect to a named variable,
 * throwing NotElementaryException when no strategy succeeds. Integrate starts Go with a fresh
 * Chain. Go simplifies the integrand, splits sums and constant factors, and rewrites odd
 * sine/cosine powers and products of sums. It then tries the table, rational, substitution,
 * by-parts and product-to-sum strategies in that order, each recursing into Go at depth plus one.
 * Each non-sum integrand is pushed onto the Chain and popped in a finally block, so the chain
 * holds exactly the integrals in progress; substitution reads it, and by-parts records u·v there
 * for TrySolveCycle.
 */
using System;
using System.Collections.Generic;

namespace MathFunctionPlotter.Engine
{
    /// <summary>
    /// Symbolic indefinite integration.  It works through the classic methods —
    /// linearity, the standard table, rational functions (polynomial division and
    /// partial fractions), occurrence-based substitution, integration by parts
    /// (including by-parts chains that come back to the original integral) and
    /// product-to-sum for sine/cosine products — and it gives up by throwing
    /// NotElementaryException whenever no closed form is found.
    /// </summary>
    public static class Inte
    {
        /// <summary>
        /// Variable name that TrySubstitute integrates over and that IntegrateOverU writes its
        /// powers and logarithms in; Replace later swaps every occurrence back, so an input
        /// variable with this same name would be swapped too.
        /// </summary>
        const string U = "__u";
        /// <summary>
        /// Go rejects a call whose depth exceeds this, so at most 25 nested levels (depth 0 through
        /// 24) run; every recursive Go call, including each sum term, adds exactly one.
        /// </summary>
        const int MaxDepth = 24;

        // An optional trace sink.  When set, the solver reports every integrand it
        // works on and the reason a strategy was rejected.
        public static Action<string> Trace;

        /// <summary>
        /// Sends a message to Trace when a sink is set; some callers test Trace first so their
        /// Fmt.Text formatting is skipped when no sink is set.
        /// </summary>
        static void T(string message)
        {
            // Reading the static field once means a sink cleared by another thread between the
            // null test and the call is still invoked through the local copy instead of throwing.
            Action<string> trace = Trace;
            if (trace != null) trace(message);
        }

        /// <summary>
        /// The integrands currently being solved, innermost last.  Each level records
        /// the structural key of its integrand and the product u*v of the by-parts
        /// move taken there, or the constant a coefficient split took outside.  A
        /// recursion that comes back to a recorded key is solving an ancestor
        /// integral again; instead of recursing, TrySolveCycle
        /// solves for that integral algebraically from the recorded products.
        /// </summary>
        sealed class Chain
        {
            /// <summary>
            /// Three parallel lists indexed by level, outermost integrand at index 0; Push and Pop
            /// always change all three together, so an index valid for one list is valid for the
            /// others.
            /// </summary>
            readonly List<string> _keys = new List<string>();
            readonly List<Expr> _products = new List<Expr>();
            readonly List<Expr> _scales = new List<Expr>();

            public int Count { get { return _keys.Count; } }
            /// <summary>
            /// New levels start with no product and no scale; a level that neither splits off
            /// constants nor takes a by-parts step keeps both null, which TrySolveCycle treats as a
            /// break in the chain.
            /// </summary>
            public void Push(string key) { _keys.Add(key); _products.Add(null); _scales.Add(null); }
            public void Pop() { _keys.RemoveAt(_keys.Count - 1); _products.RemoveAt(_products.Count - 1); _scales.RemoveAt(_scales.Count - 1); }
            /// <summary>
            /// Both setters overwrite the topmost entry, the level whose Go call is running now, so
            /// they only make sense between that level's Push and Pop.
            /// </summary>
            public void SetProduct(Expr product) { _products[_products.Count - 1] = product; }
            public void SetScale(Expr scale) { _scales[_scales.Count - 1] = scale; }
            public Expr ProductAt(int index) { return _products[index]; }
            public Expr ScaleAt(int index) { return _scales[index]; }
            public bool ContainsKey(string key) { return _keys.Contains(key); }
            /// <summary>
            /// List.IndexOf returns the first match, so when a key appears at several levels the
            /// outermost one is used.
            /// </summary>
            public int IndexOfKey(string key) { return _keys.IndexOf(key); }
        }

        /// <summary>
        /// Each call gets its own Chain, so no integration state survives between calls; only the
        /// static Trace sink is shared. Depth starts at 0, the result is simplified once more, and
        /// no constant of integration is added.
        /// </summary>
        public static Expr Integrate(Expr e, string variable)
        {
            Chain chain = new Chain();
            return Simp.Simplify(Go(e, variable, 0, chain));
        }

        /// <summary>
        /// Returns the antiderivative of one integrand or throws NotElementaryException. The first
        /// step that yields a result ends the call; the two rewrites restart Go on the new form
        /// instead of going on to the strategies.
        /// </summary>
        static Expr Go(Expr e, string v, int depth, Chain chain)
        {
            if (depth > MaxDepth) throw new NotElementaryException("The expression nests too deeply to integrate.");
            // All structural tests below, and the key pushed onto the chain, use this simplified
            // form.
            Expr f = Simp.Simplify(e);
            // An integrand free of the variable is a constant: ∫5 dv gives 5·v. This runs before
            // the push, so constants never become chain levels.
            if (!f.DependsOn(v)) return E.Mul(f, new VarExpr(v));

            // Linearity: each term is integrated on its own and the results added; one failing
            // term throws out of the whole sum. Sums are never pushed, so a cycle walk never sees
            // a sum level.
            AddExpr sum = f as AddExpr;
            if (sum != null)
            {
                Expr[] parts = new Expr[sum.Terms.Length];
                for (int i = 0; i < parts.Length; i++) parts[i] = Go(sum.Terms[i], v, depth + 1, chain);
                return E.Add(parts);
            }

            // Everything past this point is solving THIS integrand, so it joins the
            // chain that TrySolveCycle checks: a later level that returns to the same
            // structure has found the cycle of a repeating by-parts move and can
            // solve through it instead of failing.
            chain.Push(f.Key);
            // Indentation is two spaces per depth, capped at 40 spaces from depth 20 on.
            if (Trace != null) T(new string(' ', Math.Min(depth, 20) * 2) + "[d" + depth + "] " + Fmt.Text(f));

            // The finally block pops this level whether a strategy returns or throws, so
            // strategies that catch a failed recursion leave no stale chain entries.
            try
            {
                // Coefficient split: every factor of this product that doesn't touch v
                // moves outside the integral, and only the part that depends on v is
                // integrated.
                MulExpr product = f as MulExpr;
                if (product != null)
                {
                    List<Expr> constants = new List<Expr>();
                    List<Expr> dependent = new List<Expr>();
                    foreach (Expr factor in product.Factors)
                    {
                        if (factor.DependsOn(v)) dependent.Add(factor); else constants.Add(factor);
                    }
                    // For 3·x·sin(x) the constants are [3] and the dependent part is x·sin(x);
                    // both lists must be non-empty, so an all-dependent product falls through to
                    // the rewrites.
                    if (constants.Count > 0 && dependent.Count > 0)
                    {
                        Expr rest = dependent.Count == 1 ? dependent[0] : new MulExpr(dependent.ToArray());
                        Expr scale = E.Mul(constants.ToArray());
                        // The recorded scale lets a by-parts cycle passing through this level
                        // account for the factor taken outside.
                        chain.SetScale(scale);
                        return E.Mul(scale, Go(rest, v, depth + 1, chain));
                    }
                }

                // Odd powers of sin/cos are rewritten as one factor times a power of
                // (1 - cofunction^2); then a product containing a sum is multiplied out.
                Expr reduced = ReduceOddTrigPower(f);
                // Example: sin(x)^3 becomes sin(x)·(1 − cos(x)^2), which the distribution step can
                // then multiply out into a sum.
                if (!reduced.SameAs(f)) return Go(reduced, v, depth + 1, chain);
                Expr distributed = DistributeProducts(f);
                // A product with a sum among its factors is split into one product per term of
                // that sum, so the recursive call meets a sum and integrates term by term.
                if (!distributed.SameAs(f)) return Go(distributed, v, depth + 1, chain);

                // Strategies are tried in this fixed order; a false result hands over to the next
                // one.
                Expr solved;
                if (TryTable(f, v, out solved)) return solved;
                if (TryRational(f, v, depth, chain, out solved)) return solved;
                if (TrySubstitute(f, v, depth, chain, out solved)) return solved;
                if (TryByParts(f, v, depth, chain, out solved)) return solved;
                if (TryTrigProduct(f, v, depth, chain, out solved)) return solved;

                throw new NotElementaryException("No closed form was found with the available strategies (standard tables, substitution, integration by parts, rational functions). Note that some integrals truly have no elementary form at all — for example sin(x^2), e^(-x^2), 1/ln(x).");
            }
            finally
            {
                chain.Pop();
            }
        }

        /// <summary>
        /// Solving through the cycle.  Standing on the by-parts tail w, look for a
        /// summand c·(ancestor) with c a plain number and the ancestor on the chain.
        /// The by-parts products from that ancestor down to this level, with
        /// alternating signs and scaled by the constants split off between them, give
        /// K; the ancestor integral I then satisfies I·(1 − p·c) = K + p·∫rest, where
        /// p is the factor the alternation and the constants leave on it.  The result
        /// at this level is u*v − c·I − ∫rest.
        /// </summary>
        static bool TrySolveCycle(Chain chain, Expr w, Expr productAtThisLevel,
            int depth, string v, out Expr solved)
        {
            solved = null;
            if (chain.Count == 0) return false;

            List<Expr> summands = new List<Expr>();
            AddExpr asSum = w as AddExpr;
            // The by-parts tail is examined summand by summand: a sum contributes its terms,
            // anything else counts as one summand.
            if (asSum != null) summands.AddRange(asSum.Terms); else summands.Add(w);

            int pos = -1;
            double c = 0;
            // The first summand whose body, once its numeric coefficient is split off, has the key
            // of some chain level marks the repeated integral, and c is that coefficient.
            for (int i = 0; i < summands.Count; i++)
            {
                Expr coeff;
                Expr body;
                SplitCoeff(summands[i], out coeff, out body);
                NumExpr coeffNum = coeff as NumExpr;
                if (coeffNum != null && chain.IndexOfKey(body.Key) >= 0)
                {
                    pos = i;
                    c = coeffNum.Value;
                    break;
                }
            }
            if (pos < 0) return false;

            Expr theCoeff;
            Expr cycleBody;
            SplitCoeff(summands[pos], out theCoeff, out cycleBody);
            // anc is the outermost level holding that key, and top is the current level, whose
            // by-parts step produced w.
            int anc = chain.IndexOfKey(cycleBody.Key);
            if (anc < 0) return false;

            int top = chain.Count - 1;
            Expr kOriginal = null;
            double sign = 1;
            // The walk runs from the ancestor down to the current level with alternating signs,
            // and a coefficient split multiplies every level below it by its constant. Every
            // other level in between must already have recorded its u*v; a level without one
            // breaks the chain and rejects the cycle.
            for (int i = anc; i <= top; i++)
            {
                double scale;
                if (chain.ScaleAt(i) != null)
                {
                    // A scale level does not flip the sign; it multiplies the running sign by its
                    // constant, so every product recorded below it enters K scaled by that
                    // constant. A constant that is not numeric rejects the cycle.
                    if (!chain.ScaleAt(i).IsNumeric(out scale)) return false;
                    sign *= scale;
                    continue;
                }
                Expr product = chain.ProductAt(i);
                if (product == null) return false;
                // For ∫e^x·sin x the walk meets level 0 with product sin(x)·e^x at sign +1 and
                // level 1 with cos(x)·e^x at sign −1, so K = e^x·sin x − e^x·cos x and sign ends
                // at +1.
                Expr contribution = E.Mul(new NumExpr(sign), product);
                kOriginal = kOriginal == null ? contribution : E.Add(kOriginal, contribution);
                sign = -sign;
            }
            // A walk over scale levels alone records no product, so there is nothing to solve for.
            if (kOriginal == null) return false;

            Expr rest = null;
            // Summands other than the repeated one form rest, which is integrated on its own; rest
            // stays null when the tail is just c·(ancestor).
            if (summands.Count > 1)
            {
                List<Expr> rem = new List<Expr>();
                for (int i = 0; i < summands.Count; i++)
                {
                    if (i != pos) rem.Add(summands[i]);
                }
                rest = Simp.Simplify(rem.Count == 1 ? rem[0] : new AddExpr(rem.ToArray()));
            }
            Expr restIntegral = NumExpr.Zero;
            if (rest != null && !ZeroExpr(rest))
            {
                // rest is integrated under the current chain; if it has no closed form the cycle
                // is rejected and TryByParts goes on with its own checks.
                try { restIntegral = Go(rest, v, depth + 1, chain); }
                catch (NotElementaryException) { return false; }
            }

            // Each by-parts level between the ancestor and this one flips the sign once, so with
            // an even number of levels and no constants the ancestor returns with sign +1, and
            // with an odd number it returns with sign −1. With one level (top == anc), p = −1;
            // for ∫e^x·sin x this gives I·(1 + c) with c = −1 after two levels. For ∫e^(2x)·sin x
            // the split-off 1/2 between the two levels gives p = 1/2 and c = −1/2.
            double preservation = sign;
            // Continuing ∫e^x·sin x: sign is +1 and c = −1, so the denominator is 1 − (1)(−1) = 2
            // and the ancestor is K/2 = e^x·(sin x − cos x)/2.
            double denominator = 1 - preservation * c;
            if (Math.Abs(denominator) < 1e-9 || double.IsNaN(denominator) || double.IsInfinity(denominator)) return false;

            Expr signedRest = Simp.Simplify(E.Mul(new NumExpr(preservation), restIntegral));

            // numerator is K plus p times the integral of rest; scaled is then the ancestor
            // integral I.
            Expr numerator = ZeroExpr(signedRest) ? kOriginal : Simp.Simplify(E.Add(kOriginal, signedRest));
            Expr scaled = Simp.Simplify(E.Mul(numerator, new NumExpr(1.0 / denominator)));
            solved = E.Sub(productAtThisLevel, E.Mul(new NumExpr(c), scaled));
            solved = Simp.Simplify(ZeroExpr(restIntegral) ? solved : E.Sub(solved, restIntegral));
            return true;
        }

        /// <summary>
        /// Only a numeric node within 1e-15 of zero counts; any non-numeric expression is treated
        /// as non-zero even if it would evaluate to zero.
        /// </summary>
        static bool ZeroExpr(Expr e)
        {
            NumExpr n = e as NumExpr;
            return n != null && Math.Abs(n.Value) < 1e-15;
        }

        // c * body: the first plain numeric factor of a product is the coefficient;
        // a term without one has coefficient 1, and a bare number has body 1.
        static void SplitCoeff(Expr term, out Expr coeff, out Expr body)
        {
            // For 3·x·sin(x) the coefficient is 3 and the body x·sin(x). Only the first plain
            // number is taken, so 2·x·3 splits into 2 and x·3.
            MulExpr m = term as MulExpr;
            if (m != null)
            {
                for (int i = 0; i < m.Factors.Length; i++)
                {
                    NumExpr n = m.Factors[i] as NumExpr;
                    // A number carrying a Display value is not taken as the coefficient and stays
                    // in the body.
                    if (n != null && n.Display == null)
                    {
                        List<Expr> rest = new List<Expr>();
                        for (int j = 0; j < m.Factors.Length; j++) if (j != i) rest.Add(m.Factors[j]);
                        coeff = n;
                        // Removing the only factor leaves body 1; removing one of two leaves the
                        // other factor on its own, not a one-factor product.
                        body = rest.Count == 0 ? NumExpr.One : (rest.Count == 1 ? rest[0] : new MulExpr(rest.ToArray()));
                        return;
                    }
                }
                coeff = NumExpr.One;
                body = term;
                return;
            }
            NumExpr num = term as NumExpr;
            if (num != null) { coeff = num; body = NumExpr.One; return; }
            coeff = NumExpr.One;
            body = term;
        }

        /// <summary>
        /// sqrt(a) becomes a^0.5 and sqrt(a)^p becomes a^(p/2), so sqrt(x)^3 gives x^(3/2) for the
        /// power rules in TryTablePow; anything else comes back unchanged.
        /// </summary>
        static Expr UnwrapSqrt(Expr e)
        {
            CallExpr c = e as CallExpr;
            if (c != null && c.Name.Equals("sqrt", StringComparison.OrdinalIgnoreCase) && c.Args.Length == 1)
                return E.Pow(c.Args[0], new NumExpr(0.5));
            PowExpr p = e as PowExpr;
            if (p != null)
            {
                CallExpr bc = p.Base as CallExpr;
                if (bc != null && bc.Name.Equals("sqrt", StringComparison.OrdinalIgnoreCase) && bc.Args.Length == 1)
                {
                    Expr half = RationalExpr.ToExpr(new Rational(1, 2));
                    return E.Pow(bc.Args[0], Simp.Simplify(E.Mul(p.Exponent, half)));
                }
            }
            return e;
        }

        /// <summary>
        /// Rewrites sin(a)^n and cos(a)^n as one factor times (1 − cofunction(a)^2)^((n−1)/2):
        /// cos(x)^5 becomes cos(x)·(1 − sin(x)^2)^2. It descends only through sums and products,
        /// never into function arguments.
        /// </summary>
        static Expr ReduceOddTrigPower(Expr e)
        {
            PowExpr p = e as PowExpr;
            if (p != null)
            {
                CallExpr bc = p.Base as CallExpr;
                if (bc != null && bc.Args.Length == 1)
                {
                    string name = bc.Name.ToLowerInvariant();
                    double power;
                    // The exponent must be numeric, at least 3, whole to within 1e-12 and odd, so
                    // sin(x)^2, sin(x)^(−3) and sin(x)^2.5 are left alone.
                    if ((name == "sin" || name == "cos") && p.Exponent.IsNumeric(out power)
                        && power >= 3 && System.Math.Abs(power - System.Math.Floor(power)) < 1e-12 && System.Math.Abs(power % 2 - 1) < 1e-12)
                    {
                        string cofunction = name == "sin" ? "cos" : "sin";
                        Expr arg = bc.Args[0];
                        Expr supplement = Simp.Simplify(E.Sub(NumExpr.One, E.Pow(E.Call(cofunction, arg), NumExpr.Two)));
                        Expr remainder = new NumExpr((power - 1) / 2);
                        return Simp.Simplify(E.Mul(E.Call(bc.Name, arg), E.Pow(supplement, remainder)));
                    }
                }
            }

            // Sums and products are rebuilt even when nothing changed; Go compares the result with
            // SameAs to decide whether a rewrite happened.
            AddExpr sum = e as AddExpr;
            if (sum != null)
            {
                Expr[] terms = new Expr[sum.Terms.Length];
                for (int i = 0; i < terms.Length; i++) terms[i] = ReduceOddTrigPower(sum.Terms[i]);
                return new AddExpr(terms);
            }
            MulExpr product = e as MulExpr;
            if (product != null)
            {
                Expr[] factors = new Expr[product.Factors.Length];
                for (int i = 0; i < factors.Length; i++) factors[i] = ReduceOddTrigPower(product.Factors[i]);
                return new MulExpr(factors);
            }
            return e;
        }

        /// <summary>
        /// Counts one node per sum, product, power and call plus one per leaf: x^2 + 1 has 5. It is
        /// the size measure for candidate order and for the size guards in substitution, by-parts
        /// and trig products.
        /// </summary>
        static int NodeCount(Expr e)
        {
            AddExpr sum = e as AddExpr;
            if (sum != null)
            {
                int count = 1;
                foreach (Expr t in sum.Terms) count += NodeCount(t);
                return count;
            }
            MulExpr product = e as MulExpr;
            if (product != null)
            {
                int count = 1;
                foreach (Expr f in product.Factors) count += NodeCount(f);
                return count;
            }
            PowExpr power = e as PowExpr;
            if (power != null) return 1 + NodeCount(power.Base) + NodeCount(power.Exponent);
            CallExpr call = e as CallExpr;
            if (call != null)
            {
                int count = 1;
                foreach (Expr a in call.Args) count += NodeCount(a);
                return count;
            }
            return 1;
        }

        // Replaces every exact occurrence of `from` with `to`, descending through
        // every node type.  Exact equality only — this is a back-substitution of
        // a name that appears verbatim (the __u of a substitution or of an affine
        // partial fraction), never a structural match.
        static Expr Replace(Expr e, Expr from, Expr to)
        {
            // The whole node is tested before its children, so the inside of a replaced match is
            // not searched.
            if (e.SameAs(from)) return to;
            AddExpr add = e as AddExpr;
            if (add != null)
            {
                Expr[] terms = new Expr[add.Terms.Length];
                for (int i = 0; i < terms.Length; i++) terms[i] = Replace(add.Terms[i], from, to);
                return new AddExpr(terms);
            }
            MulExpr mul = e as MulExpr;
            if (mul != null)
            {
                Expr[] factors = new Expr[mul.Factors.Length];
                for (int i = 0; i < factors.Length; i++) factors[i] = Replace(mul.Factors[i], from, to);
                return new MulExpr(factors);
            }
            PowExpr pow = e as PowExpr;
            if (pow != null) return new PowExpr(Replace(pow.Base, from, to), Replace(pow.Exponent, from, to));
            CallExpr call = e as CallExpr;
            if (call != null)
            {
                Expr[] args = new Expr[call.Args.Length];
                for (int i = 0; i < args.Length; i++) args[i] = Replace(call.Args[i], from, to);
                return new CallExpr(call.Name, args);
            }
            return e;
        }

        /// <summary>
        /// Collects, in pre-order, every subtree except the root, bare numbers and bare variables;
        /// a subtree that occurs twice is added twice. For x·cos(x^2) it yields cos(x^2) and x^2.
        /// </summary>
        static void CollectCandidates(Expr e, Expr root, List<Expr> into)
        {
            if (!e.SameAs(root) && !(e is NumExpr) && !(e is VarExpr)) into.Add(e);
            AddExpr add = e as AddExpr;
            if (add != null) { foreach (Expr t in add.Terms) CollectCandidates(t, root, into); return; }
            MulExpr mul = e as MulExpr;
            if (mul != null) { foreach (Expr f in mul.Factors) CollectCandidates(f, root, into); return; }
            PowExpr pow = e as PowExpr;
            if (pow != null) { CollectCandidates(pow.Base, root, into); CollectCandidates(pow.Exponent, root, into); return; }
            CallExpr call = e as CallExpr;
            if (call != null) { foreach (Expr a in call.Args) CollectCandidates(a, root, into); }
        }

        // Multiplies out the first sum (of two to eight terms) found among the
        // factors of a product; otherwise descends into sums, powers and calls.
        static Expr DistributeProducts(Expr e)
        {
            MulExpr product = e as MulExpr;
            if (product != null)
            {
                for (int i = 0; i < product.Factors.Length; i++)
                {
                    AddExpr factor = product.Factors[i] as AddExpr;
                    // Only sums of two to eight terms that are direct factors qualify, which
                    // bounds how many parts one step produces.
                    if (factor != null && factor.Terms.Length > 1 && factor.Terms.Length <= 8)
                    {
                        Expr[] parts = new Expr[factor.Terms.Length];
                        for (int k = 0; k < factor.Terms.Length; k++)
                        {
                            Expr[] rest = new Expr[product.Factors.Length];
                            for (int j = 0; j < product.Factors.Length; j++)
                                rest[j] = j == i ? factor.Terms[k] : product.Factors[j];
                            // For (x + 1)·(x + 2) the first sum gives x·(x + 2) and 1·(x + 2),
                            // each simplified; the other sum can be expanded when Go revisits each
                            // part.
                            parts[k] = Simp.Simplify(E.Mul(rest));
                        }
                        return E.Add(parts);
                    }
                }
            }
            // A product without a qualifying sum factor passes the loop and every type test below,
            // so it is returned unchanged without looking inside its factors.
            AddExpr sum = e as AddExpr;
            if (sum != null)
            {
                Expr[] terms = new Expr[sum.Terms.Length];
                for (int i = 0; i < terms.Length; i++) terms[i] = DistributeProducts(sum.Terms[i]);
                return new AddExpr(terms);
            }
            PowExpr pow = e as PowExpr;
            if (pow != null) return new PowExpr(DistributeProducts(pow.Base), DistributeProducts(pow.Exponent));
            CallExpr call = e as CallExpr;
            if (call != null)
            {
                Expr[] args = new Expr[call.Args.Length];
                for (int i = 0; i < args.Length; i++) args[i] = DistributeProducts(call.Args[i]);
                return new CallExpr(call.Name, args);
            }
            return e;
        }

        // --- the standard table -------------------------------------------------

        // Constants, the variable itself, powers (sqrt read as the power 1/2) and
        // single-argument functions of the variable.
        static bool TryTable(Expr e, string v, out Expr result)
        {
            result = null;

            NumExpr num = e as NumExpr;
            // A bare number n gives n·v; this runs before sqrt is unwrapped.
            if (num != null) { result = E.Mul(num, new VarExpr(v)); return true; }
            e = UnwrapSqrt(e);
            VarExpr var = e as VarExpr;
            if (var != null && string.Equals(var.Name, v, StringComparison.OrdinalIgnoreCase))
            {
                // ∫v dv = v^2/2; here the variable name is matched without regard to case.
                result = E.Mul(RationalExpr.ToExpr(new Rational(1, 2)), E.Pow(var, NumExpr.Two));
                return true;
            }

            PowExpr pow = e as PowExpr;
            if (pow != null) return TryTablePow(pow, v, out result);
            CallExpr call = e as CallExpr;
            // Other node types, such as products, have no table entry.
            return call != null && TryTableCall(call, v, out result);
        }

        static bool TryTablePow(PowExpr pow, string v, out Expr result)
        {
            result = null;
            Expr b = pow.Base;
            Expr ex = pow.Exponent;
            double c;
            double d;

            // c = −1 gives ln|v|; any other numeric c gives v^(c+1)·(c+1)^(−1), so x^3 becomes
            // x^4/4 and x^(−2) becomes −x^(−1).
            if (b.SameAs(new VarExpr(v)) && !ex.DependsOn(v) && ex.IsNumeric(out c))
            {
                if (Math.Abs(c + 1) < 1e-12) result = E.Call("ln", E.Call("abs", b));
                else { Expr n = Simp.Simplify(E.Add(ex, NumExpr.One)); result = E.Mul(E.Pow(b, n), Simp.Simplify(E.Pow(n, NumExpr.NegOne))); }
                return true;
            }
            // a^x — base free of the variable, exponent exactly the variable
            double baseVal;
            // The base must be a positive number other than 1, so ∫2^x gives 2^x/ln 2; for base 1,
            // ln b would be zero.
            if (!b.DependsOn(v) && ex.SameAs(new VarExpr(v)) && b.IsNumeric(out baseVal) && baseVal > 0 && Math.Abs(baseVal - 1) > 1e-15)
            {
                result = E.Mul(E.Pow(b, ex), Simp.Simplify(E.Pow(E.Call("ln", b), NumExpr.NegOne)));
                return true;
            }
            // From here on the exponent has to be a plain number.
            if (ex.DependsOn(v) || !ex.IsNumeric(out d)) return false;

            if (Math.Abs(d - 2) < 1e-12 && TryTrigSquare(b, v, out result)) return true;

            // powers -1, -1/2 and 1/2 of a polynomial of degree up to two
            double[] poly;
            // Coefficient arrays run from the constant term up, so a length of at most 3 means
            // degree at most two.
            if (Poly.TryCoeffs(b, v, out poly) && poly.Length <= 3)
            {
                if (Math.Abs(d + 1) < 1e-12 && TryInvQuadratic(poly, v, out result)) return true;
                if (Math.Abs(d + 0.5) < 1e-12 && TryInvSurdQuadratic(poly, v, out result)) return true;
                // The 1/2 power needs a three-entry array; a linear base such as (x + 1)^(1/2) is
                // left to the later strategies.
                if (Math.Abs(d - 0.5) < 1e-12 && poly.Length >= 3 && TrySurdQuadratic(poly, v, out result)) return true;
            }
            return false;
        }

        // Squares of trig functions of the variable itself: ∫ sec² = tan,
        // ∫ csc² = −cot, ∫ tan² = tan − x, ∫ sin² = x/2 − sin(2x)/4,
        // ∫ cos² = x/2 + sin(2x)/4.
        static bool TryTrigSquare(Expr basis, string v, out Expr result)
        {
            result = null;
            CallExpr call = basis as CallExpr;
            // Only an argument that is exactly the variable matches, so sin(2x)^2 is not handled
            // here.
            if (call == null || call.Args.Length != 1 || !call.Args[0].SameAs(new VarExpr(v))) return false;
            Expr x = new VarExpr(v);
            Expr half = RationalExpr.ToExpr(new Rational(1, 2));
            Expr quarter = RationalExpr.ToExpr(new Rational(1, 4));
            switch (call.Name.ToLowerInvariant())
            {
                case "sec": result = E.Call("tan", x); return true;
                case "csc": result = E.Neg(E.Call("cot", x)); return true;
                case "tan": result = E.Sub(E.Call("tan", x), x); return true;
                // Uses sin² = (1 − cos 2x)/2 and cos² = (1 + cos 2x)/2, integrated term by term.
                case "sin": result = E.Sub(E.Mul(half, x), E.Mul(quarter, E.Call("sin", E.Mul(NumExpr.Two, x)))); return true;
                case "cos": result = E.Add(E.Mul(half, x), E.Mul(quarter, E.Call("sin", E.Mul(NumExpr.Two, x)))); return true;
                default: return false;
            }
        }

        static bool TryTableCall(CallExpr call, string v, out Expr result)
        {
            result = null;
            // Names are matched case-insensitively, and log is integrated as the natural
            // logarithm.
            if (call.Args.Length != 1) return false;
            // non-affine arguments (x^2, 2x) go through occurrence substitution first
            if (!call.Args[0].SameAs(new VarExpr(v))) return false;
            Expr x = new VarExpr(v);
            Expr m1 = NumExpr.NegOne;
            Expr one = NumExpr.One;
            switch (call.Name.ToLowerInvariant())
            {
                case "sin": result = E.Neg(E.Call("cos", x)); return true;
                case "cos": result = E.Call("sin", x); return true;
                case "tan": result = E.Neg(E.Call("ln", E.Call("abs", E.Call("cos", x)))); return true;
                case "cot": result = E.Call("ln", E.Call("abs", E.Call("sin", x))); return true;
                case "sec": result = E.Call("ln", E.Call("abs", E.Add(E.Call("sec", x), E.Call("tan", x)))); return true;
                case "csc": result = E.Neg(E.Call("ln", E.Call("abs", E.Add(E.Call("csc", x), E.Call("cot", x))))); return true;
                case "sinh": result = E.Call("cosh", x); return true;
                case "cosh": result = E.Call("sinh", x); return true;
                case "tanh": result = E.Call("ln", E.Call("abs", E.Call("cosh", x))); return true;
                case "exp": result = E.Call("exp", x); return true;
                // ∫ln x = x·ln x − x, the by-parts result written out.
                case "log": case "ln": result = E.Sub(E.Mul(x, E.Call("ln", x)), x); return true;
                // log10 x = ln x / ln 10, so the integral is x·log10 x − x/ln 10.
                case "log10": result = E.Sub(E.Mul(x, E.Call("log10", x)), E.Mul(x, E.Pow(E.Call("ln", new NumExpr(10)), m1))); return true;
                case "sqrt": result = E.Mul(RationalExpr.ToExpr(new Rational(2, 3)), E.Pow(x, RationalExpr.ToExpr(new Rational(3, 2)))); return true;
                case "asin": result = E.Add(E.Mul(x, E.Call("asin", x)), E.Call("sqrt", E.Sub(one, E.Pow(x, NumExpr.Two)))); return true;
                case "acos": result = E.Sub(E.Mul(x, E.Call("acos", x)), E.Call("sqrt", E.Sub(one, E.Pow(x, NumExpr.Two)))); return true;
                case "atan": result = E.Sub(E.Mul(x, E.Call("atan", x)), E.Mul(RationalExpr.ToExpr(new Rational(1, 2)), E.Call("ln", E.Add(one, E.Pow(x, NumExpr.Two))))); return true;
                default: return false;
            }
        }

        // 1/(c0 + c1*x + c2*x^2), degree 1 or 2
        static bool TryInvQuadratic(double[] c, string v, out Expr result)
        {
            result = null;
            Expr x = new VarExpr(v);
            if (c.Length < 3)
            {
                // A two-entry array is the linear case, so 1/(3 + 2x) gives (1/2)·ln|3 + 2x|; a
                // constant array fails.
                if (c.Length == 2 && Math.Abs(c[1]) > 1e-15)
                {
                    Expr line = Simp.Simplify(E.Add(new NumExpr(c[0]), E.Mul(new NumExpr(c[1]), x)));
                    result = E.Mul(Simp.Simplify(E.Pow(new NumExpr(c[1]), NumExpr.NegOne)), E.Call("ln", E.Call("abs", line)));
                    return true;
                }
                return false;
            }
            double a = c[2];
            double b = c[1];
            double cc = c[0];
            // disc = 4ac − b^2 and u = 2ax + b come from completing the square: 4a·(ax^2 + bx + c)
            // = u^2 + disc.
            double disc = 4 * a * cc - b * b;
            Expr u = Simp.Simplify(E.Add(E.Mul(new NumExpr(2 * a), x), new NumExpr(b)));
            // A three-entry array with a zero leading coefficient fails here, even though the
            // linear form would apply.
            if (Math.Abs(a) < 1e-15) return false;
            if (Math.Abs(disc) < 1e-12)
            {
                // Repeated root: x^2 + 2x + 1 has disc 0 and u = 2x + 2, giving −2/(2x + 2) =
                // −1/(x + 1).
                result = E.Neg(E.Mul(RationalExpr.ToExpr(new Rational(2, 1)), E.Pow(u, NumExpr.NegOne)));
                return true;
            }
            if (disc > 0)
            {
                Expr arg = E.Mul(u, Simp.Simplify(E.Pow(new NumExpr(disc), new NumExpr(-0.5))));
                // x^2 + 1 has disc 4 and u = 2x, giving (2/2)·atan(2x/2) = atan x.
                result = E.Mul(new NumExpr(2 / Math.Sqrt(disc)), E.Call("atan", arg));
                return true;
            }
            // disc < 0: 1/sqrt(-disc) * ln|(u - sqrt(-disc)) / (u + sqrt(-disc))|
            double rootNeg = Math.Sqrt(-disc);
            Expr srn = new NumExpr(rootNeg);
            Expr num2 = E.Sub(u, srn);
            Expr den2 = E.Add(u, srn);
            // x^2 − 1 has disc −4, so the root is 2 and the result is (1/2)·ln|(2x − 2)/(2x + 2)|,
            // equal to (1/2)·ln|(x − 1)/(x + 1)|.
            result = E.Mul(Simp.Simplify(E.Pow(srn, NumExpr.NegOne)),
                E.Call("ln", E.Call("abs", E.Mul(num2, E.Pow(den2, NumExpr.NegOne)))));
            return true;
        }

        // (a+bx+cx^2)^(-1/2)
        static bool TryInvSurdQuadratic(double[] c, string v, out Expr result)
        {
            result = null;
            // Only degree-two arrays are handled; u and disc are the completed-square values used
            // in TryInvQuadratic.
            if (c.Length < 3) return false;
            double a = c[2];
            double b = c[1];
            double cc = c[0];
            double disc = 4 * a * cc - b * b;
            Expr x = new VarExpr(v);
            Expr u = Simp.Simplify(E.Add(E.Mul(new NumExpr(2 * a), x), new NumExpr(b)));
            if (Math.Abs(a) < 1e-15) return false;
            if (a > 0)
            {
                Expr prefix = Simp.Simplify(E.Pow(new NumExpr(a), new NumExpr(-0.5)));
                if (disc > 1e-12)
                {
                    Expr w = E.Mul(u, Simp.Simplify(E.Pow(new NumExpr(disc), new NumExpr(-0.5))));
                    // For x^2 + 1, a = 1 and disc = 4, so the result is asinh(2x/2) = asinh x.
                    result = E.Mul(prefix, E.Call("asinh", w));
                    return true;
                }
                // disc <= 0: the logarithmic form ln|u + 2*sqrt(a)*sqrt(poly)|
                Expr argument = E.Add(u, E.Mul(new NumExpr(2 * Math.Sqrt(a)), E.Call("sqrt", Poly.ToExpr(c, x))));
                // For x^2 − 1, disc = −4 and the result is ln|2x + 2·sqrt(x^2 − 1)|, a constant
                // away from ln|x + sqrt(x^2 − 1)|.
                result = E.Mul(prefix, E.Call("ln", E.Call("abs", argument)));
                return true;
            }
            // a<0: need b^2+4a c0 = -disc > 0
            double posQ = b * b - 4 * a * cc;
            // With a negative leading coefficient the root is real only between two roots of the
            // quadratic, which needs b^2 − 4ac > 0.
            if (posQ <= 1e-12) return false;
            Expr prefixNeg = Simp.Simplify(E.Pow(new NumExpr(-a), new NumExpr(-0.5)));
            Expr w2 = E.Mul(u, Simp.Simplify(E.Pow(new NumExpr(posQ), new NumExpr(-0.5))));
            // For 1 − x^2, a = −1, posQ = 4 and u = −2x, giving −asin(−x) = asin x.
            result = E.Neg(E.Mul(prefixNeg, E.Call("asin", w2)));
            return true;
        }

        // sqrt(c0 + c1*x + c2*x^2) by completing the square: u*sqrt(poly)/(4a) plus
        // a multiple of the inverse-surd integral.
        static bool TrySurdQuadratic(double[] c, string v, out Expr result)
        {
            result = null;
            double a = c[2];
            double b = c[1];
            double cc = c[0];
            Expr x = new VarExpr(v);
            Expr surd = Poly.ToExpr(c, x);
            Expr s = E.Call("sqrt", surd);
            Expr u = Simp.Simplify(E.Add(E.Mul(new NumExpr(2 * a), x), new NumExpr(b)));
            double disc = 4 * a * cc - b * b;
            if (Math.Abs(a) < 1e-15) return false;

            // TryTablePow calls this only with a three-entry array; the extra term reuses the
            // asinh, logarithm or asin form of the inverse-surd integral.
            Expr primary = E.Mul(E.Mul(u, s), Simp.Simplify(E.Pow(new NumExpr(4 * a), NumExpr.NegOne)));
            if (a > 0)
            {
                Expr log;
                if (disc > 1e-12)
                {
                    Expr arg = E.Mul(u, Simp.Simplify(E.Pow(new NumExpr(disc), new NumExpr(-0.5))));
                    log = E.Call("asinh", arg);
                }
                else
                    log = E.Call("ln", E.Call("abs", E.Add(u, E.Mul(new NumExpr(2 * Math.Sqrt(a)), s))));
                // For x^2 + 1: u = 2x and disc = 4, so primary is x·sqrt(x^2 + 1)/2 and the extra
                // term is (4/8)·asinh x.
                result = E.Add(primary, E.Mul(new NumExpr(disc / (8 * a * Math.Sqrt(a))), log));
                return true;
            }
            // a<0, need b^2+4a c0 > 0
            double posQ = b * b - 4 * a * cc;
            if (posQ <= 1e-12) return false;
            Expr asn = E.Call("asin", E.Mul(u, Simp.Simplify(E.Pow(new NumExpr(posQ), new NumExpr(-0.5)))));
            // For 1 − x^2: disc = −4 and u = −2x, so primary is x·sqrt(1 − x^2)/2, and −4/8 times
            // asin(−x) adds asin(x)/2.
            result = E.Add(primary, E.Mul(new NumExpr(disc / (-8 * a * Math.Sqrt(-a))), asn));
            return true;
        }

        // --- rational functions -------------------------------------------------

        sealed class DenFactor
        {
            /// <summary>
            /// Coefficients of one denominator polynomial, constant term first, and the positive
            /// power it is raised to.
            /// </summary>
            public readonly double[] Poly;
            public readonly int Power;
            public DenFactor(double[] poly, int power) { Poly = poly; Power = power; }
        }

        // A product of polynomials and integer powers of polynomials.  Improper
        // fractions are divided first; a single affine denominator power is
        // integrated directly, anything else goes through partial fractions.
        static bool TryRational(Expr e, string v, int depth, Chain chain, out Expr result)
        {
            result = null;
            // numerator starts as the polynomial 1 and each factor is folded in; one factor that
            // is neither a polynomial nor an integer power of one rejects the whole product.
            double[] numerator = { 1 };
            List<DenFactor> denominators = new List<DenFactor>();
            List<Expr> factors = new List<Expr>();
            MulExpr product = e as MulExpr;
            if (product != null) factors.AddRange(product.Factors); else factors.Add(e);

            foreach (Expr factor in factors)
            {
                PowExpr pow = factor as PowExpr;
                if (pow != null)
                {
                    double exponent;
                    // Exponents must be numeric and integer to within 1e-9, so x^(1/2) fails here.
                    if (!pow.Exponent.IsNumeric(out exponent) || Math.Abs(exponent - Math.Round(exponent)) > 1e-9) return false;
                    int n = (int)Math.Round(exponent);
                    double[] basePoly;
                    if (!Poly.TryCoeffs(pow.Base, v, out basePoly)) return false;
                    // Negative powers stay separate denominator factors so a single affine base
                    // stays visible; non-negative powers are multiplied into the numerator.
                    if (n < 0) denominators.Add(new DenFactor(basePoly, -n));
                    else numerator = Poly.Multiply(numerator, Poly.Power(basePoly, n));
                }
                else
                {
                    double[] poly;
                    if (!Poly.TryCoeffs(factor, v, out poly)) return false;
                    numerator = Poly.Multiply(numerator, poly);
                }
            }
            denominators.RemoveAll(f => f.Power == 0);
            // Without any negative power there is no fraction, so this strategy does not apply.
            if (denominators.Count == 0) return false;

            double[] denominator = { 1 };
            foreach (DenFactor piece in denominators) denominator = Poly.Multiply(denominator, Poly.Power(piece.Poly, piece.Power));
            // A denominator of degree zero, such as a constant to a negative power, is not a real
            // fraction.
            if (Poly.Deg(denominator) < 1) return false;

            if (Poly.Deg(numerator) < Poly.Deg(denominator))
            {
                // A proper fraction with one denominator factor tries the affine route first; a
                // quadratic factor, several factors or a failed affine try go to partial fractions
                // on the expanded denominator.
                if (denominators.Count == 1 && AffineIntegral(numerator, denominators[0].Poly, denominators[0].Power, v, out result)) return true;
                return TryPartialFractions(numerator, denominator, v, out result);
            }

            double[] quotient;
            double[] remainder;
            // Improper case: for x^2/(x + 1) the quotient is x − 1 and the remainder 1.
            if (!Poly.Divide(numerator, denominator, out quotient, out remainder)) return false;
            Expr polyPart = IntegratePolynomial(quotient, v);
            if (Poly.IsZero(remainder)) { result = polyPart; return true; }

            // The remainder goes back over the original factors and through a fresh Go; in the
            // example 1/(x + 1) gives ln|x + 1|, so the total is x^2/2 − x + ln|x + 1|.
            Expr proper = Poly.ToExpr(remainder, new VarExpr(v));
            foreach (DenFactor piece in denominators)
                proper = E.Mul(proper, E.Pow(Poly.ToExpr(piece.Poly, new VarExpr(v)), new NumExpr(-piece.Power)));
            proper = Simp.Simplify(proper);
            Expr properIntegral;
            // If the proper part has no closed form, the rational strategy as a whole reports
            // false.
            try { properIntegral = Go(proper, v, depth + 1, chain); }
            catch (NotElementaryException) { return false; }
            result = Simp.Simplify(E.Add(polyPart, properIntegral));
            return true;
        }

        // ∫ P(x) / (b0 + b1*x)^k dx: P is rewritten in powers of u = b0 + b1*x,
        // integrated term by term in u, and u is substituted back.
        static bool AffineIntegral(double[] remainder, double[] basis, int power, string v, out Expr result)
        {
            result = null;
            // remainder holds numerator coefficients, constant first; basis must be a genuine
            // linear polynomial.
            if (basis.Length != 2 || Math.Abs(basis[1]) < 1e-15) return false;
            double shift = basis[0];
            double slope = basis[1];
            double[] inU = new double[remainder.Length];
            for (int i = 0; i < remainder.Length; i++)
            {
                double coefficient = remainder[i];
                if (Math.Abs(coefficient) < 1e-15) continue;
                // x^i = ((u - shift) / slope)^i, expanded binomially
                double scaled = coefficient * Math.Pow(slope, -i);
                double binomial = 1;
                for (int j = 0; j <= i; j++)
                {
                    // binomial runs through C(i, j), and each j adds scaled·C(i, j)·(−shift)^(i−j)
                    // to the u^j coefficient. For x/(x + 1)^2 (shift 1, slope 1) this gives inU =
                    // [−1, 1], that is x = u − 1.
                    inU[j] += scaled * binomial * Math.Pow(-shift, i - j);
                    binomial = binomial * (i - j) / (j + 1);
                }
            }
            // dx = du/slope, so every coefficient is divided by the slope once.
            for (int j = 0; j < inU.Length; j++) inU[j] /= slope;
            // Continuing, IntegrateOverU([−1, 1], 2) gives u^(−1) + ln|u|, and u = x + 1 turns
            // that into 1/(x + 1) + ln|x + 1|.
            Expr integral = IntegrateOverU(inU, power);
            Expr line = Simp.Simplify(E.Add(new NumExpr(shift), E.Mul(new NumExpr(slope), new VarExpr(v))));
            result = Simp.Simplify(Replace(integral, new VarExpr(U), line));
            return true;
        }

        static bool TryPartialFractions(double[] num, double[] den, string v, out Expr result)
        {
            // A failed decomposition, an empty term list or any term that cannot be integrated
            // makes the whole attempt fail.
            result = null;
            List<PartialFractionTerm> terms;
            if (!RationalTools.TryDecompose(num, den, out terms))
            {
                if (Trace != null) T("      pf: decomposition failed for " + Fmt.Text(Poly.ToExpr(den, new VarExpr(v))));
                return false;
            }
            if (terms.Count == 0)
            {
                T("      pf: decomposition produced no terms");
                return false;
            }
            List<Expr> pieces = new List<Expr>();
            foreach (PartialFractionTerm term in terms)
            {
                Expr integral;
                if (!IntegratePartialTerm(term, v, out integral))
                {
                    if (Trace != null) T("      pf: cannot integrate factor " + Fmt.Text(Poly.ToExpr(term.Factor, new VarExpr(v))) + " power " + term.Power);
                    return false;
                }
                // Each term's integral is scaled by that term's Coefficient.
                pieces.Add(Simp.Simplify(E.Mul(new NumExpr(term.Coefficient), integral)));
            }
            result = pieces.Count == 1 ? pieces[0] : Simp.Simplify(new AddExpr(pieces.ToArray()));
            return true;
        }

        static bool IntegratePartialTerm(PartialFractionTerm term, string v, out Expr result)
        {
            result = null;
            if (term.Factor.Length == 2) return AffineIntegral(term.Numerator, term.Factor, term.Power, v, out result);
            // Linear factors of any power go to AffineIntegral; a quadratic factor is handled only
            // to the first power.
            return term.Factor.Length == 3 && term.Power == 1 && QuadraticPiece(term.Numerator, term.Factor, v, out result);
        }

        // (n0 + n1*x) / (q0 + q1*x + q2*x^2): a logarithm for the part proportional
        // to the derivative of the quadratic, plus a multiple of 1/quadratic.
        static bool QuadraticPiece(double[] numerator, double[] quad, string v, out Expr result)
        {
            result = null;
            // Splits n1·x + n0 into (n1/2a)·(2ax + b) plus (n0 − n1·b/2a): the first part is a
            // multiple of the quadratic's derivative and gives a logarithm, the second a multiple
            // of 1/quadratic.
            if (quad.Length != 3 || Math.Abs(quad[2]) < 1e-15) return false;
            double a = quad[2];
            double b = quad[1];
            double constant = numerator.Length != 0 ? numerator[0] : 0;
            double linear = numerator.Length > 1 ? numerator[1] : 0;
            Expr inverse;
            // The inverse integral is required up front, so the piece fails whenever
            // TryInvQuadratic does, even if its coefficient turns out zero.
            if (!TryInvQuadratic(quad, v, out inverse)) return false;

            Expr logPart = null;
            Expr inversePart = null;
            double logCoefficient = linear / (2 * a);
            if (Math.Abs(logCoefficient) > 1e-14)
            {
                Expr q = Poly.ToExpr(quad, new VarExpr(v));
                logPart = E.Mul(new NumExpr(logCoefficient), E.Call("ln", E.Call("abs", q)));
            }
            // For (x + 3)/(x^2 + 1), a = 1 and b = 0, so the log coefficient is 1/2 and the
            // inverse one 3, giving (1/2)·ln|x^2 + 1| + 3·atan x.
            double inverseCoefficient = constant - linear * b / (2 * a);
            if (Math.Abs(inverseCoefficient) > 1e-14)
                inversePart = E.Mul(new NumExpr(inverseCoefficient), inverse);

            // Coefficients within 1e-14 of zero are dropped; if both are, the piece integrates to
            // 0.
            if (logPart == null && inversePart == null) { result = NumExpr.Zero; return true; }
            if (logPart == null) { result = inversePart; return true; }
            if (inversePart == null) { result = logPart; return true; }
            result = Simp.Simplify(E.Add(logPart, inversePart));
            return true;
        }

        // ∫ (sum of c_i * u^i) / u^k du in the substitution variable
        static Expr IntegrateOverU(double[] coefficients, int k)
        {
            List<Expr> terms = new List<Expr>();
            for (int i = 0; i < coefficients.Length; i++)
            {
                if (Math.Abs(coefficients[i]) < 1e-15) continue;
                Expr coefficient = new NumExpr(coefficients[i]);
                // coefficients[i] multiplies u^i, so each term integrates u^(i − k); the exponent
                // i + 1 − k is zero exactly when i = k − 1, which gives a logarithm. Results are
                // in U.
                int exponent = i + 1 - k;
                if (exponent == 0)
                    terms.Add(E.Mul(coefficient, E.Call("ln", E.Call("abs", new VarExpr(U)))));
                else
                {
                    Expr power = E.Pow(new VarExpr(U), new NumExpr(exponent));
                    terms.Add(E.Mul(coefficient, power, new NumExpr(1.0 / exponent)));
                }
            }
            // An all-zero array integrates to 0.
            if (terms.Count == 0) return NumExpr.Zero;
            return terms.Count == 1 ? terms[0] : new AddExpr(terms.ToArray());
        }

        static Expr IntegratePolynomial(double[] coefficients, string v)
        {
            List<Expr> terms = new List<Expr>();
            Expr x = new VarExpr(v);
            for (int i = 0; i < coefficients.Length; i++)
            {
                double coefficient = coefficients[i];
                if (Math.Abs(coefficient) < 1e-15) continue;
                // Term i becomes c_i·x^(i+1)/(i+1); the quotient [−1, 1] gives −x + x^2/2.
                terms.Add(E.Mul(new NumExpr(coefficient), new NumExpr(1.0 / (i + 1)), E.Pow(x, new NumExpr(i + 1))));
            }
            if (terms.Count == 0) return NumExpr.Zero;
            return Simp.Simplify(new AddExpr(terms.ToArray()));
        }

        // --- substitution, by parts, trig products -------------------------------

        static bool TrySubstitute(Expr e, string v, int depth, Chain chain, out Expr result)
        {
            result = null;
            List<Expr> cands = new List<Expr>();
            // For each candidate u(x) the integrand is divided by du/dx; it is accepted only if
            // the rest can be written purely in u, showing the shape f(u)·u′.
            CollectCandidates(e, e, cands);
            // Smaller candidates come first: for x·cos(x^2), x^2 (3 nodes) precedes cos(x^2) (4
            // nodes).
            cands.Sort(CompareBySize);
            foreach (Expr candidate in cands)
            {
                if (!candidate.DependsOn(v)) continue;
                Expr dudx = Simp.Simplify(Diff.Derivative(candidate, v, 1));
                if (dudx.SameAs(NumExpr.Zero)) continue;
                // Continuing: du/dx = 2x, and once Simplify cancels x the quotient is cos(x^2)/2.
                Expr quotient = Simp.Simplify(E.Mul(e, E.Pow(dudx, NumExpr.NegOne)));
                // Every exact occurrence of the candidate becomes U, giving cos(U)/2 in the
                // example.
                Expr inU = Replace(quotient, candidate, new VarExpr(U));
                if (inU.DependsOn(v)) continue;                 // candidate occurs somewhere else too
                if (chain.ContainsKey(inU.Key)) continue;       // would walk back to an ancestor
                if (NodeCount(inU) > NodeCount(e) + 2) continue; // quotient is bigger than the original
                Expr inner;
                // The rewritten integral is solved in U; a failure moves on to the next candidate.
                try { inner = Go(inU, U, depth + 1, chain); }
                catch (NotElementaryException) { continue; }
                // Back-substitution: sin(U)/2 becomes sin(x^2)/2.
                result = Replace(inner, new VarExpr(U), candidate);
                return true;
            }
            return false;
        }

        static int CompareBySize(Expr a, Expr b) { return NodeCount(a).CompareTo(NodeCount(b)); }

        /// <summary>
        /// The lowest positive rank is differentiated in by-parts: logarithms 1, inverse trig 2,
        /// constant-exponent powers and the bare variable 3, trig and hyperbolic 4, exp or a number
        /// to a variable exponent 5, other calls or variable exponents 6. Numbers, sums and
        /// products get 0 and are never chosen.
        /// </summary>
        static int LiateRank(Expr f, string v)
        {
            CallExpr c = f as CallExpr;
            if (c != null)
            {
                switch (c.Name.ToLowerInvariant())
                {
                    case "ln": case "log": case "log10": case "log2": return 1;
                    case "asin": case "acos": case "acot": case "atan": case "asec": case "acsc": return 2;
                    case "cos": case "cot": case "sin": case "tan": case "sec": case "csc": case "cosh": case "sinh": case "tanh": return 4;
                    case "exp": return 5;
                    default: return 6;
                }
            }
            PowExpr p = f as PowExpr;
            if (p != null)
            {
                if (p.Base is NumExpr && p.Exponent.DependsOn(v)) return 5;
                if (p.Exponent.DependsOn(v)) return 6;
                return 3;
            }
            if (f is VarExpr) return 3;
            return 0;
        }

        static bool TryByParts(Expr e, string v, int depth, Chain chain, out Expr result)
        {
            result = null;
            List<Expr> factors = new List<Expr>();
            MulExpr product = e as MulExpr;
            if (product != null) factors.AddRange(product.Factors); else factors.Add(e);

            // Only a strictly smaller rank replaces the best, so ties keep the earliest factor.
            int best = int.MaxValue;
            int bestIndex = -1;
            for (int i = 0; i < factors.Count; i++)
            {
                int rank = LiateRank(factors[i], v);
                if (rank > 0 && rank < best)
                {
                    best = rank;
                    bestIndex = i;
                }
            }
            if (bestIndex < 0) { T("      byparts-reject: no LIATE candidate in " + Fmt.Text(e)); return false; }

            Expr fFactor = factors[bestIndex];
            Expr gFactor;
            // A single factor is paired with dv = 1, so v is the variable itself.
            if (factors.Count == 1) gFactor = NumExpr.One;
            else
            {
                List<Expr> rest = new List<Expr>();
                for (int i = 0; i < factors.Count; i++) if (i != bestIndex) rest.Add(factors[i]);
                gFactor = rest.Count == 1 ? rest[0] : (Expr)new MulExpr(rest.ToArray());
            }

            Expr hIntegral;
            // v is found by a recursive Go; if dv has no closed form the strategy fails before
            // differentiating anything.
            try { hIntegral = Go(gFactor, v, depth + 1, chain); }
            catch (NotElementaryException) { T("      byparts-reject: dv not integrable -> " + Fmt.Text(gFactor)); return false; }
            Expr dfdx = Simp.Simplify(Diff.Derivative(fFactor, v, 1));
            // The tail v·du is what remains; for x·e^x, u = x, v = e^x, du = 1 and the tail is
            // e^x.
            Expr tail = Simp.Simplify(E.Mul(hIntegral, dfdx));

            // u*v, the whole product this level started from: a recursion that
            // comes back to this same structure has found the cycle, and
            // TrySolveCycle solves ∫w = u*v − ∫v*du for the repeated integral.
            chain.SetProduct(E.Mul(fFactor, hIntegral));
            Expr product0 = E.Mul(fFactor, hIntegral);
            Expr solved;
            // The cycle check runs before the size guard, so a repeating move is closed even when
            // its tail is large.
            if (TrySolveCycle(chain, tail, product0, depth, v, out solved))
            {
                result = solved;
                return true;
            }
            // Size guard: when the untaken branch is structurally much bigger than the
            // original, recursing into it is almost certainly a wasted trip to the
            // depth limit rather than a useful step.
            if (NodeCount(tail) > NodeCount(e) * 2 + 6) { T("      byparts-reject: size guard on " + Fmt.Text(tail)); return false; }

            Expr tailIntegral;
            try { tailIntegral = Go(tail, v, depth + 1, chain); }
            catch (NotElementaryException) { T("      byparts-reject: tail not integrable -> " + Fmt.Text(tail)); return false; }

            // ∫u·dv = u·v − ∫v·du; for x·e^x this is x·e^x − e^x.
            result = Simp.Simplify(E.Sub(E.Mul(fFactor, hIntegral), tailIntegral));
            return true;
        }

        static bool TryTrigProduct(Expr e, string v, int depth, Chain chain, out Expr result)
        {
            result = null;
            MulExpr product = e as MulExpr;
            if (product == null) return false;

            List<Expr> trigs = new List<Expr>();
            // Every variable-dependent factor must be a sin or cos call, and exactly two are
            // needed; x or any power ends the attempt.
            foreach (Expr f in product.Factors)
            {
                if (!f.DependsOn(v)) continue;
                CallExpr c = f as CallExpr;
                if (c == null) return false;
                string name = c.Name.ToLowerInvariant();
                if (name != "sin" && name != "cos") return false;
                trigs.Add(c);
            }
            if (trigs.Count != 2) return false;
            CallExpr first = (CallExpr)trigs[0];
            CallExpr second = (CallExpr)trigs[1];
            string n1 = first.Name.ToLowerInvariant();
            string n2 = second.Name.ToLowerInvariant();
            // Each call's first argument is used, in product order; sin(3x)·cos(x) becomes
            // (1/2)·(sin(3x + x) + sin(3x − x)).
            Expr a = first.Args[0];
            Expr b = second.Args[0];
            Expr sum = E.Add(a, b);
            Expr dif = E.Sub(a, b);
            Expr half = RationalExpr.ToExpr(new Rational(1, 2));
            Expr converted;
            if (n1 == "sin" && n2 == "cos")
                converted = E.Mul(half, E.Add(E.Call("sin", sum), E.Call("sin", dif)));
            else if (n1 == "cos" && n2 == "sin")
                converted = E.Mul(half, E.Add(E.Call("sin", sum), E.Neg(E.Call("sin", dif))));
            else if (n1 == "cos" && n2 == "cos")
                converted = E.Mul(half, E.Add(E.Call("cos", dif), E.Call("cos", sum)));
            else if (n1 == "sin" && n2 == "sin")
                converted = E.Mul(half, E.Sub(E.Call("cos", dif), E.Call("cos", sum)));
            else return false;
            List<Expr> rest = new List<Expr>();
            // Numeric factors are carried over onto the converted sum.
            foreach (Expr f in product.Factors) if (f is NumExpr) rest.Add(f);
            Expr candidate = rest.Count > 0 ? E.Mul(E.Mul(rest.ToArray()), converted) : converted;
            // This recursion is not wrapped in a catch, so a failure here surfaces as the
            // NotElementaryException of the recursive call.
            Expr integral = Go(candidate, v, depth + 1, chain);
            // The product-to-sum identity turns the product into two single trig
            // terms; a result far bigger than the input is not counted as progress.
            if (NodeCount(integral) > NodeCount(e) * 4 + 8) return false;
            result = integral;
            return true;
        }
    }
}
