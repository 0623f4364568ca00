/*
 * Treats polynomials as arrays of double coefficients with the constant term first, so [1, 0, 3]
 * is 1 + 3x^2. TryCoeffs walks an expression tree through List-based helpers. It accepts numbers,
 * the chosen variable, sums, products and small non-negative integer powers, and gives up on
 * anything else. The array helpers multiply, raise, long-divide, test for zero and trim, and
 * ToExpr turns coefficients back into a tree.
 */
using System;
using System.Collections.Generic;

namespace MathFunctionPlotter.Engine
{
    // Dense polynomial coefficients, lowest power first.
    public static class Poly
    {
        /// <summary>
        /// Degree cap used only by TryCoeffs; exceeding it makes the expression count as
        /// non-polynomial.
        /// </summary>
        private const int MaxDegree = 24;

        /// <summary>
        /// Returns false with c null when any part of e is not a polynomial in v. A tree of sums,
        /// products and powers equal to 3x^2 - x gives [0, -1, 3].
        /// </summary>
        public static bool TryCoeffs(Expr e, string v, out double[] c)
        {
            c = null;
            List<double> coeffs = Build(e, v, 0);
            if (coeffs == null) return false;
            c = coeffs.ToArray();
            return true;
        }

        public static int Degree(double[] c)
        {
            return c.Length - 1;
        }

        private static List<double> Build(Expr e, string v, int guard)
        {
            // Gives up once nesting passes 64 levels.
            if (guard > 64) return null;

            NumExpr num = e as NumExpr;
            if (num != null) return Single(num.Value);

            VarExpr variable = e as VarExpr;
            if (variable != null)
            {
                // Any other variable, compared without case, means e is not a polynomial in v
                // alone.
                if (!string.Equals(variable.Name, v, StringComparison.OrdinalIgnoreCase)) return null;
                return new List<double> { 0, 1 };
            }

            AddExpr add = e as AddExpr;
            if (add != null)
            {
                // Terms are summed one by one with AddInto; a sum with no terms stays an empty
                // list.
                List<double> sum = new List<double>();
                foreach (Expr term in add.Terms)
                {
                    List<double> part = Build(term, v, guard + 1);
                    if (part == null) return null;
                    sum = AddInto(sum, part);
                }
                return sum;
            }

            MulExpr mul = e as MulExpr;
            if (mul != null)
            {
                List<double> product = new List<double> { 1 };
                foreach (Expr factor in mul.Factors)
                {
                    List<double> part = Build(factor, v, guard + 1);
                    if (part == null) return null;
                    product = MulInto(product, part);
                    if (product == null) return null;
                }
                return product;
            }

            PowExpr pow = e as PowExpr;
            if (pow != null)
            {
                double exponent;
                // Only numeric exponents that are non-negative, within 1e-12 of an integer and at
                // most 24 qualify; x^0.5 or x^-1 fails.
                if (!pow.Exponent.IsNumeric(out exponent) || exponent < 0 ||
                    Math.Abs(exponent - Math.Floor(exponent)) > 1e-12 || exponent > MaxDegree)
                    return null;
                List<double> baseCoeffs = Build(pow.Base, v, guard + 1);
                if (baseCoeffs == null) return null;
                List<double> result = new List<double> { 1 };
                // The (int) cast truncates, so 3 plus a rounding error under 1e-12 still counts as
                // 3. The base must be a polynomial in v even when the exponent is 0.
                for (int i = 0; i < (int)exponent; i++)
                {
                    result = MulInto(result, baseCoeffs);
                    if (result == null) return null;
                }
                return result;
            }

            return null;
        }

        private static List<double> Single(double value)
        {
            return new List<double> { value };
        }

        private static List<double> AddInto(List<double> a, List<double> b)
        {
            // The loop runs to the capacity, which is the longer length, padding with zeros: [1,
            // 2] plus [0, 0, 3] gives [1, 2, 3].
            List<double> sum = new List<double>(Math.Max(a.Count, b.Count));
            for (int i = 0; i < sum.Capacity; i++)
            {
                double x = i < a.Count ? a[i] : 0;
                double y = i < b.Count ? b[i] : 0;
                sum.Add(x + y);
            }
            return Trim(sum);
        }

        private static List<double> MulInto(List<double> a, List<double> b)
        {
            // a.Count + b.Count - 2 is the product's degree; above MaxDegree the result is null.
            if (a.Count + b.Count - 2 > MaxDegree) return null;
            double[] product = new double[a.Count + b.Count - 1];
            for (int i = 0; i < a.Count; i++)
            {
                if (Math.Abs(a[i]) < 1e-300) continue;
                for (int j = 0; j < b.Count; j++)
                    product[i + j] += a[i] * b[j];
            }
            return Trim(new List<double>(product));
        }

        private static List<double> Trim(List<double> c)
        {
            // Drops trailing coefficients below 1e-14 but keeps the first, so a zero polynomial
            // becomes [0]; an empty list stays empty.
            int last = c.Count - 1;
            while (last > 0 && Math.Abs(c[last]) < 1e-14) last--;
            c.RemoveRange(last + 1, c.Count - last - 1);
            return c;
        }

        /// <summary>
        /// Skips coefficients below 1e-15. All zeros give NumExpr.Zero, and a lone term is returned
        /// without an AddExpr.
        /// </summary>
        public static Expr ToExpr(double[] c, Expr x)
        {
            List<Expr> terms = new List<Expr>();
            for (int i = 0; i < c.Length; i++)
            {
                if (Math.Abs(c[i]) < 1e-15) continue;
                Expr coeff = new NumExpr(c[i], null, null);
                if (i == 0)
                    terms.Add(coeff);
                else if (i == 1)
                    terms.Add(E.Mul(new Expr[] { coeff, x }));
                else
                    terms.Add(E.Mul(new Expr[] { coeff, E.Pow(x, new NumExpr(i, null, null)) }));
            }
            if (terms.Count == 0) return NumExpr.Zero;
            if (terms.Count == 1) return terms[0];
            return new AddExpr(terms.ToArray());
        }

        public static int Deg(double[] c)
        {
            return c.Length - 1;
        }

        /// <summary>
        /// Convolution with no degree cap, trimmed at 1e-12: [1, 1] times [-1, 1] gives [-1, 0, 1].
        /// </summary>
        public static double[] Multiply(double[] a, double[] b)
        {
            double[] product = new double[a.Length + b.Length - 1];
            for (int i = 0; i < a.Length; i++)
            {
                if (Math.Abs(a[i]) < 1e-300) continue;
                for (int j = 0; j < b.Length; j++)
                    product[i + j] += a[i] * b[j];
            }
            return Trim(product);
        }

        /// <summary>
        /// Repeated Multiply starting from [1]; n of 0 or less returns [1].
        /// </summary>
        public static double[] Power(double[] a, int n)
        {
            double[] result = new double[] { 1 };
            for (int i = 0; i < n; i++)
                result = Multiply(result, a);
            return result;
        }

        // Long division; false when the divisor is empty or its leading
        // coefficient is zero.
        public static bool Divide(double[] num, double[] den, out double[] quotient, out double[] remainder)
        {
            quotient = null;
            remainder = null;
            // An empty divisor has Deg -1. A lower-degree dividend gives quotient [0] and a copy
            // of itself as remainder.
            if (Deg(den) < 0) return false;
            if (Deg(num) < Deg(den))
            {
                quotient = new double[1];
                remainder = (double[])num.Clone();
                return true;
            }

            double[] q = new double[Deg(num) - Deg(den) + 1];
            double[] r = (double[])num.Clone();
            int top = Deg(num);
            double lead = den[Deg(den)];
            if (Math.Abs(lead) < 1e-300) return false;

            // Each pass cancels the top remaining term. Dividing [-1, 0, 1] by [-1, 1], the first
            // pass sets q[1] = 1 and leaves r = [-1, 1, 0]. The second sets q[0] = 1 and leaves
            // zeros, so the quotient is [1, 1] and the remainder is [0].
            while (top >= Deg(den))
            {
                double factor = r[top] / lead;
                int shift = top - Deg(den);
                q[shift] = factor;
                for (int i = 0; i <= Deg(den); i++)
                    r[shift + i] -= factor * den[i];
                // Zeroing r[top] exactly stops rounding residue from keeping top in place.
                r[top] = 0;
                while (top >= 0 && Math.Abs(r[top]) < 1e-12) top--;
            }

            quotient = Trim(q);
            remainder = Trim(r);
            return true;
        }

        public static bool IsZero(double[] c)
        {
            // Null and empty arrays count as zero, as does any array whose entries all lie within
            // 1e-12 of zero.
            if (c == null || c.Length == 0) return true;
            for (int i = 0; i < c.Length; i++)
                if (Math.Abs(c[i]) > 1e-12) return false;
            return true;
        }

        public static double[] Trim(double[] c)
        {
            // Returns a new array holding at least one coefficient and leaves the input unchanged.
            int last = c.Length - 1;
            while (last > 0 && Math.Abs(c[last]) < 1e-12) last--;
            double[] trimmed = new double[last + 1];
            Array.Copy(c, trimmed, trimmed.Length);
            return trimmed;
        }
    }

    // One factor of a denominator, raised to a power.
    public sealed class DenominatorPiece
    {
        public readonly double[] Poly;
        public readonly int Power;

        public DenominatorPiece(double[] poly, int power)
        {
            this.Poly = poly;
            Power = power;
        }
    }
}
