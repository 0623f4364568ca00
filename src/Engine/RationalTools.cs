using System;
using System.Collections.Generic;

namespace MathFunctionPlotter.Engine
{
    /// <summary>
    /// Polynomial factoring and partial-fraction decomposition for the body of a ratio.
    /// Polynomials are double arrays of coefficients, LOW to HIGH degree.
    ///
    /// The denominator is split into linear factors at its rational roots; whatever remains
    /// is kept whole as one more factor. Each factor power then gets a block of unknown
    /// numerator coefficients: a factor of degree d raised to k contributes the terms
    /// x^0 .. x^(d-1) over factor^k. The unknowns are solved by Gaussian elimination on the
    /// multiplied-out identity  p(x) = sum A_c(x) * (q / factor^k).
    /// </summary>
    public static class RationalTools
    {
        /// <summary>Optional trace sink; null in production.</summary>
        public static Action<string> Trace;

        private static void T(string message) { var t = Trace; if (t != null) t(message); }

        /// <summary>
        /// Factor a denominator (LOW-to-HIGH coefficients) into factor-power pieces:
        ///   - each rational root c gives the linear piece [-c, 1] (the factor x-c) with its
        ///     multiplicity
        ///   - a leftover of degree one or more is kept whole as a final piece
        /// </summary>
        public static bool TryFactor(double[] q, out List<DenominatorPiece> pieces)
        {
            pieces = new List<DenominatorPiece>();
            // A constant or empty denominator has nothing to factor, so no pieces are produced.
            if (Poly.Deg(q) < 1) return false;
            // Work on a copy so the caller's array is never changed by the repeated division.
            double[] rest = (double[])q.Clone();
            int guard = 0;

            // The guard caps the loop at 24 roots, so a root found by tolerance that divides with
            // a near-zero remainder cannot spin forever.
            while (Poly.Deg(rest) >= 1 && guard++ < 24)
            {
                double[] lin; double[] er; double[] rr;
                if (!TryRationalRoot(rest, out double c)) break;
                lin = new[] { -c, 1.0 };
                // A root accepted only within tolerance may still leave a remainder; then
                // factoring stops and the rest is kept whole.
                if (!Poly.Divide(rest, lin, out er, out rr) || !Poly.IsZero(rr)) break;
                int p = 1;
                double[] reduced = er;
                // Multiplicity is found by dividing the current rest by (x-c)^(p+1); p stops at
                // the first power that leaves a remainder, capped at 12.
                for (; p < 12; p++)
                {
                    double[] eN, rN;
                    if (!Poly.Divide(rest, Poly.Power(lin, p + 1), out eN, out rN)
                     || !Poly.IsZero(rN)) break;
                    reduced = eN;
                }
                pieces.Add(new DenominatorPiece(lin, p));
                // The rest becomes the quotient by the highest power of (x-c) that divides, so the
                // same root is not found again.
                rest = reduced;
            }
            if (Poly.Deg(rest) >= 1)
            {
                int pr = 1;
                // The leftover's multiplicity is tested against the original q, not the reduced
                // rest, with a cap of 8.
                for (; pr < 8; pr++)
                {
                    double[] eN, rN;
                    if (!Poly.Divide(q, Poly.Power(rest, pr + 1), out eN, out rN)
                     || !Poly.IsZero(rN)) break;
                }
                pieces.Add(new DenominatorPiece(rest, pr));
            }
            return pieces.Count > 0;
        }

        /// <summary>Rational root test on integer-scaled coefficients; false when no rational root is found.</summary>
        private static bool TryRationalRoot(double[] poly, out double root)
        {
            root = 0;
            int deg = Poly.Deg(poly);
            if (deg < 1) return false;
            if (deg == 1)
            {
                // -c0 / c1
                if (Math.Abs(poly[1]) < 1e-14) return false;
                // For c0 + c1 x the root is -c0/c1; for 2 + 4x that gives -0.5.
                root = -poly[0] / poly[1];
                return true;
            }
            long[] scaled;
            if (!TryScaleToLongs(poly, out scaled)) return false;
            // Degenerate: trailing number is zero means x is a root
            if (scaled[0] == 0) { root = 0; return true; }
            List<long> divsA = Divisors(Math.Abs(scaled[0]));
            List<long> divsB = Divisors(Math.Abs(scaled[deg]));
            if (divsA.Count == 0 || divsB.Count == 0) return false;
            // Scale tolerance by the magnitude of the coefficients to absorb float and
            // imprecise-constant error
            double maxCoef = 1.0;
            for (int i = 1; i <= deg; i++) { if (scaled[i] != 0) maxCoef = Math.Max(maxCoef, Math.Abs((double)scaled[i])); }
            // The tolerance grows with the largest scaled coefficient; with coefficients up to
            // 1000 a candidate passes when |p(r)| <= 1e-6.
            double absTol = 1e-009 * maxCoef;
            foreach (long a in divsA)
            {
                foreach (long b in divsB)
                {
                    if (b == 0) continue;
                    foreach (long sign in new long[] { 1, -1 })
                    {
                        // Candidates are ±a/b, with a dividing the constant term and b the leading
                        // term, after both are scaled to integers.
                        double r = (sign * a) / (double)b;
                        // Evaluate the polynomial at r using the original floating coefficients
                        double value = 0.0, power = 1.0;
                        // Evaluation uses the unscaled coefficients; scaling by a common
                        // denominator only multiplies p(r) by that factor.
                        for (int i = 0; i <= deg; i++) { value += poly[i] * power; power *= r; }
                        if (Math.Abs(value) <= absTol) { root = r; return true; }
                    }
                }
            }
            return false;
        }

        private static bool TryScaleToLongs(double[] poly, out long[] scaled)
        {
            scaled = null;
            Rational[] rats = new Rational[poly.Length];
            long den = 1;
            for (int i = 0; i < poly.Length; i++)
            {
                if (!Rational.TryFromDouble(poly[i], out rats[i])) return false;
                if (rats[i] == null) return false;
            }
            for (int i = 0; i < rats.Length; i++)
            {
                long d = rats[i].D;
                if (d != 1)
                {
                    long g = Gcd(den, d);
                    // Least common multiple of the denominators; for 1/2, 1/3 and 1/4 it grows 2,
                    // 6, 12.
                    long next = den / g * d;
                    // The common denominator is capped at one million; larger or overflowing
                    // values make scaling fail and no rational root is tried.
                    if (next <= 0 || next > 1000000L) return false;
                    den = next;
                }
            }
            scaled = new long[rats.Length];
            for (int i = 0; i < rats.Length; i++)
            {
                long n = rats[i].N * (den / rats[i].D);
                // Scaled coefficients must stay within about ±2^62.
                if (n > 4611686018427387903L || n < -4611686018427387904L) return false;
                scaled[i] = n;
            }
            return true;
        }

        private static long Gcd(long a, long b)
        {
            a = Math.Abs(a); b = Math.Abs(b);
            while (b != 0) { long t = a % b; a = b; b = t; }
            // A gcd of zero only arises when both inputs are zero; 1 is returned so callers can
            // divide by it.
            return a == 0 ? 1 : a;
        }

        private static List<long> Divisors(long n)
        {
            List<long> list = new List<long>();
            if (n == 0) return list;
            // Trial division up to sqrt(n) lists each divisor pair once; the list stops growing at
            // about 512 entries for highly composite numbers.
            for (long i = 1; i * i <= n && list.Count < 512; i++)
                if (n % i == 0) { list.Add(i); if (i != n / i) list.Add(n / i); }
            list.Sort();
            return list;
        }

        // --- decomposition ---

        /// <summary>
        /// Split numerator/denominator into partial-fraction terms. Returns false when the
        /// denominator cannot be factored, a factor has degree above two, or the linear
        /// system is singular.
        /// </summary>
        public static bool TryDecompose(double[] p, double[] q, out List<PartialFractionTerm> terms)
        {
            terms = null;
            List<DenominatorPiece> pieces;
            if (!TryFactor(q, out pieces)) { T("pf: TryFactor failed"); return false; }
            // Poly.Length above three means degree above two; only linear and quadratic factors
            // get a numerator block here.
            foreach (DenominatorPiece pc in pieces) if (pc.Poly.Length > 3) { T("pf: factor too complex (degree " + (pc.Poly.Length - 1) + ")"); return false; }
            int n = Poly.Deg(q);
            if (n < 1) return false;

            // Columns of the identity
            // p = sum_k sum_c basis(factor^(k-1) * (shifted numerator basis))
            List<Column> cols = new List<Column>();
            foreach (DenominatorPiece pc in pieces)
            {
                for (int k = 1; k <= pc.Power; k++)
                {
                    // q / factor^k, divided exactly
                    double[] qdk, rdk;
                    double[] facK = Poly.Power(pc.Poly, k);
                    if (!Poly.Divide(q, facK, out qdk, out rdk) || !Poly.IsZero(rdk)) { T("pf: divisor does not divide evenly"); return false; }
                    // A factor of degree d gets numerators x^0 .. x^(d-1), one column each, so a
                    // quadratic gives two unknowns per power.
                    for (int shift = 0; shift < Poly.Deg(pc.Poly); shift++)
                    {
                        double[] basis = Shift(qdk, shift);
                        cols.Add(new Column(basis, pc, k, shift));
                    }
                }
            }
            // Total unknowns must equal deg q so the square system matches the n equations in
            // coefficients x^0 .. x^(n-1).
            if (cols.Count != n) { T("pf: column count " + cols.Count + " != equations " + n); return false; }

            // Build the system matrix, length n (0..n-1)
            double[][] A = new double[n][];
            for (int i = 0; i < n; i++) A[i] = new double[cols.Count];
            for (int c = 0; c < cols.Count; c++)
            {
                double[] basis = cols[c].Basis;
                // Columns shorter than n are zero-padded; row i holds the x^i coefficient of each
                // basis product.
                for (int i = 0; i < n; i++) A[i][c] = i < basis.Length ? basis[i] : 0;
            }
            double[] rhs = new double[n];
            // Only p's first n coefficients enter the right side, so p is expected to have degree
            // below deg q.
            for (int i = 0; i < n; i++) rhs[i] = i < p.Length ? p[i] : 0;

            double[] sol;
            if (!Solve(A, rhs, out sol)) { T("pf: linear system is singular or unsolvable"); return false; }

            terms = new List<PartialFractionTerm>();
            for (int c = 0; c < cols.Count; c++)
            {
                double coef = sol[c];
                // Near-zero coefficients are dropped, so a factor power can vanish from the
                // result.
                if (Math.Abs(coef) < 1e-12) continue;
                terms.Add(new PartialFractionTerm(coef, NumeratorPower(cols[c].NumDegree),
                    cols[c].Piece.Poly, cols[c].Power));
            }
            return true;
        }

        private static double[] NumeratorPower(int t) { double[] res = new double[t + 1]; res[t] = 1.0; return res; }

        private static double[] Shift(double[] poly, int by)
        {
            if (by == 0) return (double[])poly.Clone();
            double[] res = new double[poly.Length + by];
            Array.Copy(poly, 0, res, by, poly.Length);
            return res;
        }

        /// <summary>Gaussian elimination with partial pivoting on a small system; false when singular.</summary>
        public static bool Solve(double[][] a, double[] b, out double[] x)
        {
            x = null;
            int n = b.Length;
            if (n == 0) return false;
            for (int i = 0; i < n; i++)
            {
                int pivot = i;
                for (int j = i + 1; j < n; j++)
                    if (Math.Abs(a[j][i]) > Math.Abs(a[pivot][i])) pivot = j;
                // Partial pivoting picks the largest entry in the column; a pivot below 1e-13 or
                // NaN is treated as singular.
                if (double.IsNaN(a[pivot][i]) || Math.Abs(a[pivot][i]) < 1e-13) return false;
                // Rows of a and entries of b are swapped in place, so callers' arrays are
                // modified.
                if (pivot != i) { double[] tr = a[pivot]; a[pivot] = a[i]; a[i] = tr; double tb = b[pivot]; b[pivot] = b[i]; b[i] = tb; }
                for (int j = i + 1; j < n; j++)
                {
                    double f = a[j][i] / a[i][i];
                    // Skipping a near-zero multiplier leaves that row unchanged.
                    if (Math.Abs(f) < 1e-16) continue;
                    for (int k = i; k < n; k++) a[j][k] -= f * a[i][k];
                    b[j] -= f * b[i];
                }
            }
            x = new double[n];
            for (int i = n - 1; i >= 0; i--)
            {
                double r = b[i];
                for (int j = i + 1; j < n; j++) r -= a[i][j] * x[j];
                double p = a[i][i];
                if (Math.Abs(p) < 1e-13) { x = null; return false; }
                x[i] = r / p;
                // Back substitution fails on a non-finite result rather than returning NaN or
                // infinity.
                if (double.IsNaN(x[i]) || double.IsInfinity(x[i])) { x = null; return false; }
            }
            return true;
        }

        // --- internals ---

        private sealed class Column
        {
            public readonly double[] Basis;
            public readonly DenominatorPiece Piece;
            public readonly int Power;
            public readonly int NumDegree;
            public Column(double[] basis, DenominatorPiece piece, int power, int numDegree)
            { Basis = basis; Piece = piece; Power = power; NumDegree = numDegree; }
        }
    }

    /// <summary>One partial-fraction piece: coefficient times numerator over factor^power.</summary>
    public sealed class PartialFractionTerm
    {
        /// <summary>Coefficient of the term.</summary>
        public readonly double Coefficient;
        /// <summary>Numerator polynomial, LOW-to-HIGH coefficients.</summary>
        public readonly double[] Numerator;
        /// <summary>Denominator factor polynomial, LOW-to-HIGH coefficients.</summary>
        public readonly double[] Factor;
        /// <summary>Power of the denominator factor, 1 for simple fractions.</summary>
        public readonly int Power;
        public PartialFractionTerm(double coefficient, double[] numerator, double[] factor, int power)
        { Coefficient = coefficient; Numerator = numerator; Factor = factor; Power = power; }
    }
}
