/*
 * Turns a formula string plus an angle mode into a simplified expression tree and compiled
 * delegates, and memoizes the result per mode and text in a shared dictionary guarded by a lock.
 * Problems come back in the outcome's Error field; exceptions never leave Parse. Derivative and
 * Antiderivative first go through Parse and then apply Diff or Inte one order at a time,
 * simplifying after each step, before formatting the result as text. NumericDerivative and
 * NumericIntegral stand apart and work on any delegate.
 */
using System;
using System.Collections.Generic;

namespace MathFunctionPlotter.Engine
{
    /// <summary>
    /// Result of Cas.Parse. Tree, delegates and flags are copied in before Error is decided, so
    /// they are filled even when Error reports an unsupported variable or a y-with-i conflict. They
    /// are left unset only when parsing threw.
    /// </summary>
    public sealed class ParseOutcome
    {
        public Expr Tree;
        public Func<double, double> Fn;
        public Func<double, double, double> FnXY;
        public string Error;
        public bool UsesY;
        public bool UsesI;
        public bool IsConstant;
        public string UnsupportedName;
        public bool Ok { get { return Error == null; } }
    }

    /// <summary>
    /// Result of Derivative or Antiderivative; Formula holds the formatted text only when Error
    /// stays null.
    /// </summary>
    public sealed class CalculusOutcome
    {
        public string Formula;
        public string Error;
        public bool Ok { get { return Error == null; } }
    }

    public static class Cas
    {
        /// <summary>
        /// Shared by all callers and read and written only under Gate. Entries are removed only by
        /// ClearCache. Formulas with an unsupported variable are cached too, and their message is
        /// rebuilt on every hit. Formulas whose parse threw are never cached.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> Cache =
            new Dictionary<string, CacheEntry>(StringComparer.Ordinal);
        private static readonly object Gate = new object();

        private sealed class CacheEntry
        {
            public Expr Tree;
            public Func<double, double> Fn;
            public Func<double, double, double> FnXY;
            public bool UsesY;
            public bool UsesI;
            public bool IsConstant;
            public string UnsupportedName;
        }

        private const string ComplexImplicitMessage =
            "An implicit equation (one containing y) cannot also use the imaginary unit i.";

        /// <summary>
        /// Puts the mode's numeric value in front of the text, so one formula read in two angle
        /// modes is cached twice; a mode with value 1 and "sin(x)" gives "1|sin(x)".
        /// </summary>
        private static string KeyOf(string formula, AngleMode mode)
        {
            return ((int) mode) + "|" + formula;
        }

        public static ParseOutcome Parse(string formula, AngleMode mode)
        {
            ParseOutcome outcome = new ParseOutcome();
            string key = KeyOf(formula, mode);

            // Only the lookup holds the lock; parsing runs outside it. Two threads parsing the
            // same new formula both do the work, and the later store replaces the earlier entry.
            lock (Gate)
            {
                CacheEntry cached;
                if (Cache.TryGetValue(key, out cached))
                {
                    outcome.Tree = cached.Tree;
                    outcome.Fn = cached.Fn;
                    outcome.FnXY = cached.FnXY;
                    outcome.UsesY = cached.UsesY;
                    outcome.UsesI = cached.UsesI;
                    outcome.IsConstant = cached.IsConstant;
                    outcome.UnsupportedName = cached.UnsupportedName;
                    // Rebuilds the error from the cached flags, with the same precedence as a
                    // fresh parse: an unsupported name wins over the y-with-i conflict.
                    if (outcome.UnsupportedName != null)
                    {
                        outcome.Error = UnsupportedMessage(outcome.UnsupportedName);
                    }
                    else if (outcome.UsesY && outcome.UsesI)
                    {
                        outcome.Error = ComplexImplicitMessage;
                    }
                    return outcome;
                }
            }

            try
            {
                // The order is parse, apply the angle mode, fold the i-only constants, then
                // simplify. All variable flags below are taken from the final tree.
                Expr parsed = Parser.Parse(formula);
                Expr applied = Parser.ApplyAngleMode(parsed, mode);
                Expr folded = ComplexFold.Fold(applied);
                Expr tree = Simp.Simplify(folded);

                string unsupported = FirstUnsupportedVariable(tree);
                bool usesY = Variables.Of(tree).Contains("y");
                bool usesI = tree.DependsOn("i");
                // Constant means the tree depends on none of x, y or i.
                bool isConstant = !tree.DependsOn("x") && !usesY && !usesI;

                CacheEntry entry = new CacheEntry
                {
                    Tree = tree,
                    Fn = Eval.Compile(tree),
                    FnXY = usesY ? Eval.Compile2(tree) : null,
                    UsesY = usesY,
                    UsesI = usesI,
                    IsConstant = isConstant,
                    UnsupportedName = unsupported
                };

                lock (Gate)
                {
                    Cache[key] = entry;
                }

                outcome.Tree = entry.Tree;
                outcome.Fn = entry.Fn;
                outcome.FnXY = entry.FnXY;
                outcome.UsesY = entry.UsesY;
                outcome.UsesI = entry.UsesI;
                outcome.IsConstant = entry.IsConstant;
                outcome.UnsupportedName = entry.UnsupportedName;

                if (unsupported != null)
                {
                    outcome.Error = UnsupportedMessage(unsupported);
                }
                else if (usesY && usesI)
                {
                    outcome.Error = ComplexImplicitMessage;
                }
            }
            catch (ParseException ex)
            {
                // Parser messages are shown unchanged; any other exception is prefixed so the user
                // sees that reading the formula failed.
                outcome.Error = ex.Message;
            }
            catch (Exception ex)
            {
                outcome.Error = "Cannot read the formula: " + ex.Message;
            }

            return outcome;
        }

        private static string UnsupportedMessage(string name)
        {
            return "The formula uses '" + name + "'. Only x, y (for implicit equations) and i can be plotted.";
        }

        /// <summary>
        /// Walks Variables.Of in its own order and returns the first name that is not x, y or i,
        /// ignoring case. Returns null when none is found.
        /// </summary>
        private static string FirstUnsupportedVariable(Expr tree)
        {
            foreach (string name in Variables.Of(tree))
            {
                if (!name.Equals("x", StringComparison.OrdinalIgnoreCase) &&
                    !name.Equals("y", StringComparison.OrdinalIgnoreCase) &&
                    !name.Equals("i", StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }
            return null;
        }

        public static void ClearCache()
        {
            lock (Gate)
            {
                Cache.Clear();
            }
        }

        public static CalculusOutcome Derivative(string formula, AngleMode mode, int order)
        {
            return Run(formula, mode, order, derivative: true);
        }

        public static CalculusOutcome Antiderivative(string formula, AngleMode mode, int order)
        {
            return Run(formula, mode, order, derivative: false);
        }

        private static CalculusOutcome Run(string formula, AngleMode mode, int order, bool derivative)
        {
            CalculusOutcome outcome = new CalculusOutcome();
            // The order is checked before any parsing, so 0 or 9 fails at once.
            if (order < 1 || order > 8)
            {
                outcome.Error = "Order must be between 1 and 8.";
                return outcome;
            }

            // Any Parse error ends the call, including an unsupported variable or a formula that
            // uses both y and i.
            ParseOutcome parsed = Parse(formula, mode);
            if (parsed.Error != null)
            {
                outcome.Error = parsed.Error;
                return outcome;
            }

            try
            {
                Expr result = parsed.Tree;
                // Each pass takes one derivative or one antiderivative with respect to x and then
                // simplifies, so the tree stays small between passes; order 3 means three passes.
                for (int step = 0; step < order; step++)
                {
                    result = derivative
                        ? Diff.Derivative(result, "x", 1)
                        : Inte.Integrate(result, "x");
                    result = Simp.Simplify(result);
                }
                outcome.Formula = Fmt.Text(result);
            }
            catch (NotElementaryException ex)
            {
                outcome.Error = ex.Message;
            }
            catch (ParseException ex)
            {
                outcome.Error = ex.Message;
            }
            catch (Exception ex)
            {
                outcome.Error = "Could not compute: " + ex.Message;
            }

            return outcome;
        }

        public static double NumericDerivative(Func<double, double> f, double x, double h)
        {
            // Central difference. With f(x)=x², x=1 and h=0.1 it gives (1.21-0.81)/0.2 = 2.
            return (f(x + h) - f(x - h)) / (2.0 * h);
        }

        /// <summary>
        /// Composite Simpson's rule. Endpoints weigh 1 and inner points alternate 4 (odd i) and 2
        /// (even i), all times h/3. With f(x)=x² on [0,2] and 2 intervals: h=1, sum=0+4+4·1=8,
        /// result 8/3, which is exact.
        /// </summary>
        public static double NumericIntegral(Func<double, double> f, double a, double b, int intervals)
        {
            // Simpson needs an even interval count, so an odd count is raised by one; 5 becomes 6.
            if (intervals % 2 != 0) intervals++;
            double hStep = (b - a) / intervals;
            double sum = f(a) + f(b);
            for (int i = 1; i < intervals; i++)
            {
                double v = f(a + i * hStep);
                sum += (i % 2 == 0) ? 2.0 * v : 4.0 * v;
            }
            return sum * hStep / 3.0;
        }
    }
}
