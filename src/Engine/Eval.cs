/*
 * Turns an expression tree into a nested delegate that evaluates it at a given x. Compiler walks
 * the tree once, reads constant values at build time, and wraps each child's delegate in its
 * parent's. For sums and products it uses fixed-arity closures for small counts. Compile2 passes
 * in a reader for y that looks at a one-element array, and the returned delegate writes y into
 * that array before each evaluation. Unknown variables, node kinds and function names compile to
 * delegates that return NaN rather than throwing. Gamma and digamma calls go through Special.Gamma
 * and Diff.Digamma.
 */
using System;

namespace MathFunctionPlotter.Engine
{
    /// <summary>
    /// Expression evaluator. Compiles an Expr tree ONCE into a closure tree
    /// (delegates) so per-call evaluation has no tree walking or string work.
    /// Sums and products are flattened into multi-arg closures for shorter
    /// dispatch chains.
    /// </summary>
    public static class Eval
    {
        /// <summary>
        /// With no y reader, any y in the tree evaluates to NaN.
        /// </summary>
        public static Func<double, double> Compile(Expr e)
        {
            return Compiler.Build(e, null);
        }

        /// <summary>Two-variable form: y is read from a mutable cell you set.</summary>
        public static Func<double, double, double> Compile2(Expr e)
        {
            // This one-element array is the only link between the y argument and the compiled
            // tree. Every call of the returned delegate reuses the same cell.
            double[] yBox = new double[1];
            Func<double, double> inner = Compiler.Build(e, () => yBox[0]);
            // The y value must be stored before inner runs, because the y closures read the cell
            // when they are called.
            return (x, y) => { yBox[0] = y; return inner(x); };
        }

        /// <summary>Evaluate an expression at x (compiles per call).</summary>
        public static double EvalAt(Expr e, double x)
        {
            // The tree is rebuilt and thrown away on every call, so code that evaluates many
            // points should hold the delegate from Compile instead.
            return Compiler.Build(e, null)(x);
        }

        private sealed class Compiler
        {
            /// <summary>
            /// This is null for one-variable compiles. A y node captures it once, at build time.
            /// </summary>
            private readonly Func<double> yProvider;
            public Compiler(Func<double> yProvider) { this.yProvider = yProvider; }

            public static Func<double, double> Build(Expr e, Func<double> yReader)
            {
                // BuildObject returns object, so the result is cast back to the delegate type
                // here. Every branch it takes produces a Func<double, double>.
                var compiler = new Compiler(yReader);
                return (Func<double, double>)compiler.BuildObject(e);
            }

            /// <summary>Recursive builder. Returns Func{double,double}.</summary>
            private object BuildObject(Expr e)
            {
                // The value is copied into a local, so the closure does not keep the node and
                // reads no tree at run time.
                if (e is NumExpr n) { double v = n.Value; return (Func<double, double>)(x => v); }
                if (e is VarExpr ve)
                {
                    // The variable names match without regard to case, in the same way as in Diff.
                    if (ve.Name.Equals("x", StringComparison.OrdinalIgnoreCase))
                        return (Func<double, double>)(x => x);
                    if (ve.Name.Equals("y", StringComparison.OrdinalIgnoreCase))
                    {
                        var reader = yProvider;
                        if (reader != null) return (Func<double, double>)(x => reader());
                        return (Func<double, double>)(x => double.NaN);
                    }
                    // Any variable other than x or y evaluates to NaN.
                    return (Func<double, double>)(x => double.NaN);
                }
                if (e is AddExpr a) return CompileAdd(a);
                if (e is MulExpr m) return CompileMul(m);
                if (e is PowExpr p)
                {
                    var b = BuildFunc(p.Base);
                    var x = BuildFunc(p.Exponent);
                    // This path is taken only for an exact fractional exponent whose denominator
                    // is odd, where a negative base still has a real root.
                    if (p.Exponent is NumExpr ne && ne.Exact != null && ne.Exact.D != 1
                        && Math.Abs(ne.Exact.D % 2) == 1)
                    {
                        long numN = ne.Exact.N; long numD = ne.Exact.D;
                        return (Func<double, double>)(arg =>
                        {
                            double bv = b(arg);
                            if (bv >= 0) return Math.Pow(bv, x(arg));
                            // For a negative base with exponent N/D, the code computes |b|^(N/D)
                            // and negates it when N is odd. For x^(1/3) at −8 this gives −2. For
                            // x^(2/3) at −8 it gives 4.
                            double r = Math.Pow(-bv, (double)numN / numD);
                            return (numN % 2 == 0) ? r : -r;
                        });
                    }
                    // Other exponents use Math.Pow directly, which returns NaN for a negative base
                    // with a non-integer exponent.
                    return (Func<double, double>)(arg => Math.Pow(b(arg), x(arg)));
                }
                if (e is CallExpr c) return CompileCall(c);
                return (Func<double, double>)(_ => double.NaN);
            }

            private Func<double, double> BuildFunc(Expr e) => (Func<double, double>)BuildObject(e);

            private Func<double, double> CompileAdd(AddExpr add)
            {
                // A single term returns its own delegate, with no wrapper around it.
                if (add.Terms.Length == 1) return BuildFunc(add.Terms[0]);
                var parts = new Func<double, double>[add.Terms.Length];
                for (int i = 0; i < parts.Length; i++) parts[i] = BuildFunc(add.Terms[i]);
                // Counts 2 to 4 get unrolled closures. Larger counts use a loop over the array,
                // and so does an empty sum, which evaluates to 0.
                switch (parts.Length)
                {
                    case 2:
                        { var a = parts[0]; var b = parts[1]; return (Func<double, double>)delegate(double x) { return a(x) + b(x); }; }
                    case 3:
                        { var a = parts[0]; var b = parts[1]; var c = parts[2];
                          return (Func<double, double>)delegate(double x) { return a(x) + b(x) + c(x); }; }
                    case 4:
                        { var a = parts[0]; var b = parts[1]; var c = parts[2]; var d = parts[3];
                          return (Func<double, double>)delegate(double x) { return a(x) + b(x) + c(x) + d(x); }; }
                    default:
                        return (Func<double, double>)delegate(double x)
                        {
                            double s = 0.0;
                            for (int i = 0; i < parts.Length; i++) s += parts[i](x);
                            return s;
                        };
                }
            }

            private Func<double, double> CompileMul(MulExpr mul)
            {
                // A product with one factor returns that factor's delegate. An empty factor list
                // falls to the loop below and evaluates to 1.
                if (mul.Factors.Length == 1) return BuildFunc(mul.Factors[0]);
                var parts = new Func<double, double>[mul.Factors.Length];
                for (int i = 0; i < parts.Length; i++) parts[i] = BuildFunc(mul.Factors[i]);
                switch (parts.Length)
                {
                    case 2:
                        { var a = parts[0]; var b = parts[1]; return (Func<double, double>)delegate(double x) { return a(x) * b(x); }; }
                    case 3:
                        { var a = parts[0]; var b = parts[1]; var c = parts[2];
                          return (Func<double, double>)delegate(double x) { return a(x) * b(x) * c(x); }; }
                    default:
                        return (Func<double, double>)delegate(double x)
                        {
                            double s = 1.0;
                            for (int i = 0; i < parts.Length; i++) s *= parts[i](x);
                            return s;
                        };
                }
            }

            private Func<double, double> CompileCall(CallExpr call)
            {
                string fn = call.Name.ToLowerInvariant();
                // These two-argument forms read exactly Args[0] and Args[1]. For root, the first
                // argument is the index n.
                if (fn == "pow" || fn == "root")
                {
                    var a = BuildFunc(call.Args[0]);
                    var b = BuildFunc(call.Args[1]);
                    if (fn == "pow") return (Func<double, double>)(x => Math.Pow(a(x), b(x)));
                    // NthRoot gives real odd roots of negative values, where Math.Pow would return
                    // NaN.
                    return (Func<double, double>)(x => NthRoot(a(x), b(x)));
                }
                if (fn == "min" || fn == "max")
                {
                    var ps = new Func<double, double>[call.Args.Length];
                    for (int i = 0; i < ps.Length; i++) ps[i] = BuildFunc(call.Args[i]);
                    bool wantMin = fn == "min";
                    return (Func<double, double>)(x =>
                    {
                        // The running value starts from the first argument and folds in the rest.
                        // Math.Min and Math.Max pass a NaN argument through to the result.
                        double r = ps[0](x);
                        for (int i = 1; i < ps.Length; i++)
                        {
                            double v = ps[i](x);
                            r = wantMin ? Math.Min(r, v) : Math.Max(r, v);
                        }
                        return r;
                    });
                }
                // A two-argument log(a, b) is ln a divided by ln b, the same rewrite that Diff
                // differentiates.
                if (fn == "log" && call.Args.Length == 2)
                {
                    var a = BuildFunc(call.Args[0]); var b = BuildFunc(call.Args[1]);
                    return (Func<double, double>)(x => Math.Log(a(x)) / Math.Log(b(x)));
                }
                // factorial is defined as Γ(x+1), so it also covers non-integer arguments. For
                // example, factorial(3) calls Gamma(4).
                if (fn == "factorial")
                {
                    var a = BuildFunc(call.Args[0]);
                    return (Func<double, double>)(x => Special.Gamma(a(x) + 1.0));
                }
                if (fn == "gamma")
                {
                    var a = BuildFunc(call.Args[0]);
                    return (Func<double, double>)(x => Special.Gamma(a(x)));
                }
                if (fn == "digamma")
                {
                    var a = BuildFunc(call.Args[0]);
                    return (Func<double, double>)(x => Diff.Digamma(a(x)));
                }
                // Every name below takes exactly one argument. Any other argument count evaluates
                // to NaN.
                if (call.Args.Length != 1)
                    return (Func<double, double>)(x => double.NaN);

                var u = BuildFunc(call.Args[0]);
                switch (fn)
                {
                    case "sin":  return (Func<double, double>)(x => Math.Sin(u(x)));
                    case "cos":  return (Func<double, double>)(x => Math.Cos(u(x)));
                    case "tan":  return (Func<double, double>)(x => Math.Tan(u(x)));
                    case "cot":  return (Func<double, double>)(x => 1.0 / Math.Tan(u(x)));
                    case "sec":  return (Func<double, double>)(x => 1.0 / Math.Cos(u(x)));
                    case "csc":  return (Func<double, double>)(x => 1.0 / Math.Sin(u(x)));
                    case "asin":  return (Func<double, double>)(x => Math.Asin(u(x)));
                    case "acos":  return (Func<double, double>)(x => Math.Acos(u(x)));
                    case "atan":  return (Func<double, double>)(x => Math.Atan(u(x)));
                    // acot is computed as π/2 − atan u, which gives values between 0 and π.
                    case "acot":  return (Func<double, double>)(x => Math.PI / 2 - Math.Atan(u(x)));
                    // asec and acsc are computed through the reciprocal: asec u = acos(1/u) and
                    // acsc u = asin(1/u).
                    case "asec":  return (Func<double, double>)(x => Math.Acos(1.0 / u(x)));
                    case "acsc":  return (Func<double, double>)(x => Math.Asin(1.0 / u(x)));
                    case "sinh":  return (Func<double, double>)(x => Math.Sinh(u(x)));
                    case "cosh":  return (Func<double, double>)(x => Math.Cosh(u(x)));
                    case "tanh":  return (Func<double, double>)(x => Math.Tanh(u(x)));
                    case "asinh": return (Func<double, double>)(x => Asinh(u(x)));
                    case "acosh": return (Func<double, double>)(x => Acosh(u(x)));
                    case "atanh": return (Func<double, double>)(x => Atanh(u(x)));
                    case "exp":   return (Func<double, double>)(x => Math.Exp(u(x)));
                    case "ln":    return (Func<double, double>)(x => Math.Log(u(x)));
                    case "log":   return (Func<double, double>)(x => Math.Log(u(x)));
                    case "log10": return (Func<double, double>)(x => Math.Log10(u(x)));
                    // This is the natural log of u divided by ln 2, computed through the Math.Log
                    // overload that takes a base.
                    case "log2":  return (Func<double, double>)(x => Math.Log(u(x), 2));
                    case "sqrt":  return (Func<double, double>)(x => Math.Sqrt(u(x)));
                    case "abs":   return (Func<double, double>)(x => Math.Abs(u(x)));
                    case "floor": return (Func<double, double>)(x => Math.Floor(u(x)));
                    case "ceil":case "ceiling": return (Func<double, double>)(x => Math.Ceiling(u(x)));
                    // Halves round away from zero, so 2.5 becomes 3 and −2.5 becomes −3, where
                    // Math.Round's default would give 2 and −2.
                    case "round": return (Func<double, double>)(x => Math.Round(u(x), MidpointRounding.AwayFromZero));
                    case "trunc": return (Func<double, double>)(x => Math.Truncate(u(x)));
                    case "sgn":
                    // Math.Sign throws ArithmeticException for NaN input, so NaN passes through.
                    case "sign":  return (Func<double, double>)(x => { double s = u(x); return double.IsNaN(s) ? double.NaN : Math.Sign(s); });
                    // Names with no case here evaluate to NaN at every x.
                    default:      return (Func<double, double>)(x => double.NaN);
                }
            }

            // ---- hyperbolic helpers ----------------------------------------
            private static double Asinh(double v) { return v < 0 ? -Asinh(-v) : Math.Log(v + Math.Sqrt(v * v + 1)); }
            /// <summary>
            /// Asinh is odd, so a negative v is mirrored to −Asinh(−v). This keeps the log argument
            /// v + √(v²+1) away from cancellation for large negative v.
            /// </summary>
            private static double Acosh(double v) { return v < 1.0 ? double.NaN : Math.Log(v + Math.Sqrt(v * v - 1)); }
            /// <summary>
            /// acosh is real only when v ≥ 1. atanh returns NaN for |v| ≥ 1, which includes ±1,
            /// where the true value is infinite.
            /// </summary>
            private static double Atanh(double v) { return Math.Abs(v) >= 1.0 ? double.NaN : 0.5 * Math.Log((1 + v) / (1 - v)); }

            private static double NthRoot(double n, double value)
            {
                // A zero or NaN index and a NaN value all give NaN.
                if (n == 0 || double.IsNaN(n) || double.IsNaN(value)) return double.NaN;
                if (value > 0) return Math.Pow(value, 1.0 / n);
                // A positive value takes the plain power, and a zero value returns 0 for any index
                // that passed the check above.
                if (value == 0) return 0.0;
                // A negative value needs an odd integer index, allowing a tolerance of 1e-9.
                // NthRoot(3, −8) gives −2, and NthRoot(2, −4) gives NaN.
                if (Math.Abs(Math.Abs(n) % 2 - 1) > 1e-9) return double.NaN;
                return -Math.Pow(Math.Abs(value), 1.0 / n);
            }
        }
    }
}
