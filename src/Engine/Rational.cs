/*
 * Exact fractions of two longs, reduced on construction with the sign carried by the numerator,
 * plus checked arithmetic. Each Try method forms the raw numerator and denominator in decimal,
 * reduces them by their common divisor and returns false when the decimal work overflows or the
 * reduced parts do not fit in long. TryFromDouble recovers a fraction from a double's round-trip
 * text, which is how NumExpr derives its exact form.
 */
using System;
using System.Globalization;

namespace MathFunctionPlotter.Engine
{
    /// <summary>
    /// Exact rational number: an immutable long numerator over a positive denominator,
    /// always reduced. Integers have denominator 1. Used to keep constants exact all the
    /// way up to the final printing.
    /// </summary>
    public sealed class Rational : IEquatable<Rational>
    {
        public readonly long N;
        public readonly long D;   // always > 0, gcd(|N|, D) == 1

        public Rational(long n, long d)
        {
            if (d == 0) throw new DivideByZeroException("rational with zero denominator");
            // Moves the sign to the numerator and divides out the gcd, so Rational(4, -6) becomes
            // -2/3 and Rational(0, 5) becomes 0/1.
            if (d < 0) { n = -n; d = -d; }
            long g = Gcd(Math.Abs(n), d);
            if (g > 1) { n /= g; d /= g; }
            N = n; D = d;
        }

        public double Value { get { return (double)N / D; } }
        public bool IsInteger { get { return D == 1; } }

        private static long Gcd(long a, long b)
        {
            while (b != 0) { long t = a % b; a = b; b = t; }
            return a == 0 ? 1 : a;
        }

        /// <summary>
        /// Recover an exact rational from a parsed double literal. Only values written with
        /// a short decimal expansion (<= 12 fractional digits) are accepted; 0.1 -> 1/10.
        /// </summary>
        public static bool TryFromDouble(double v, out Rational r)
        {
            r = null;
            if (double.IsNaN(v) || double.IsInfinity(v)) return false;
            // Works from the round-trip text, so 0.25 gives 25/100 reduced to 1/4. Exponent text
            // such as 1E-05 has no dot and fails the integer parse, so it returns false.
            string s = v.ToString("R", CultureInfo.InvariantCulture);
            int dot = s.IndexOf('.');
            if (dot < 0)
            {
                long whole;
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole)) { r = new Rational(whole, 1); return true; }
                return false;
            }
            int frac = s.Length - dot - 1;
            if (frac > 12) return false;
            double scale = Math.Pow(10.0, frac);
            long num = (long)Math.Round(v * scale, MidpointRounding.AwayFromZero);
            if (Math.Abs(v * scale - num) > 1e-6) return false;
            r = new Rational(num, (long)scale);
            return true;
        }

        // Arithmetic goes through decimal, then reduces. Anything that overflows or does not
        // fit back into long comes back false.
        public bool TryAdd(Rational o, out Rational r) { return TryCombine(this, o, true, out r); }
        public bool TrySub(Rational o, out Rational r) { return TryCombine(this, o, false, out r); }

        public bool TryMul(Rational o, out Rational r)
        {
            r = null;
            try
            {
                // A long times a long can exceed decimal's range of about 7.9e28; the
                // OverflowException thrown then becomes false.
                decimal n = (decimal)N * o.N;
                decimal d = (decimal)D * o.D;
                return FromDecimal(n, d, out r);
            }
            catch (OverflowException) { return false; }
        }

        public bool TryDiv(Rational o, out Rational r)
        {
            r = null;
            // Dividing by zero gives false instead of throwing.
            if (o.N == 0) return false;
            try
            {
                decimal n = (decimal)N * o.D;
                decimal d = (decimal)D * o.N;
                return FromDecimal(n, d, out r);
            }
            catch (OverflowException) { return false; }
        }

        private static bool TryCombine(Rational a, Rational b, bool add, out Rational r)
        {
            r = null;
            try
            {
                // Cross-multiplies before any reduction: 1/6 + 1/4 forms 10/24, which FromDecimal
                // reduces to 5/12.
                decimal n = add ? (decimal)a.N * b.D + (decimal)b.N * a.D
                                : (decimal)a.N * b.D - (decimal)b.N * a.D;
                decimal d = (decimal)a.D * b.D;
                return FromDecimal(n, d, out r);
            }
            catch (OverflowException) { return false; }
        }

        private static bool FromDecimal(decimal n, decimal d, out Rational r)
        {
            r = null;
            if (d == decimal.Zero) return false;
            decimal g = GcdDecimal(Math.Abs(n), Math.Abs(d));
            n /= g; d /= g;
            // A negative d, which TryDiv by a negative value can produce, passes this check and
            // gets normalised by the constructor.
            if (n > new decimal(long.MaxValue) || n < new decimal(long.MinValue) || d > new decimal(long.MaxValue)) return false;
            r = new Rational((long)n, (long)d);
            return true;
        }

        private static decimal GcdDecimal(decimal a, decimal b)
        {
            // A non-integral part makes the gcd 1, so no reduction is attempted.
            if ((a != Math.Floor(a)) || (b != Math.Floor(b))) return decimal.One;
            while (b != decimal.Zero) { decimal t = a % b; a = b; b = t; }
            return a == decimal.Zero ? decimal.One : a;
        }

        /// <summary>Integer power, repeated multiplication with overflow -> false.</summary>
        public bool TryPow(long e, out Rational r)
        {
            r = null;
            if (e == 0) { r = new Rational(1, 1); return true; }
            bool neg = e < 0;
            ulong ee = (ulong)Math.Abs(e);
            // Exponents beyond 40 in magnitude are refused; smaller ones are built by repeated
            // multiplication in decimal.
            if (ee > 40) return false;
            try
            {
                decimal n = decimal.One, d = decimal.One;
                for (ulong i = 0; i < ee; i++) { n *= N; d *= D; }
                if (neg)
                {
                    if (n == decimal.Zero) return false;
                    // A negative exponent inverts the result: (-2/3)^-1 swaps to 3/(-2) and comes
                    // back as -3/2. A zero base has no inverse and gives false.
                    decimal t = n; n = d; d = t;
                }
                return FromDecimal(n, d, out r);
            }
            catch (OverflowException) { return false; }
        }

        public bool Equals(Rational other) { return other != null && other.N == N && other.D == D; }
        public override bool Equals(object obj) { return Equals(obj as Rational); }
        /// <summary>
        /// Equal values hash alike because both parts are always stored reduced.
        /// </summary>
        public override int GetHashCode() { return N.GetHashCode() * 397 ^ D.GetHashCode(); }
        public override string ToString() { return D == 1 ? N.ToString(CultureInfo.InvariantCulture) : N + "/" + D; }
    }
}
