/*
 * Immutable complex number with static arithmetic and elementary functions. Log uses Atan2 for the
 * principal argument, and Pow, Sqrt and the inverse trigonometric functions are all built on Exp
 * and Log. The exponential, trigonometric and hyperbolic functions fall back to real Math calls
 * when the imaginary part is under 1e-15, so real inputs give results with a zero imaginary part.
 */
using System;

namespace MathFunctionPlotter.Engine
{
    public struct Cx
    {
        public readonly double Re;
        public readonly double Im;

        public Cx(double re, double im) { Re = re; Im = im; }

        /// <summary>
        /// The tolerance grows with the real part: for Re = 1000, any |Im| up to about 1.001e-9
        /// still counts as real.
        /// </summary>
        public bool IsReal { get { return Math.Abs(Im) <= 1e-12 * (1.0 + Math.Abs(Re)); } }
        public bool IsFinite { get { return !double.IsNaN(Re) && !double.IsNaN(Im) && !double.IsInfinity(Re) && !double.IsInfinity(Im); } }
        public double Magnitude { get { return Math.Sqrt(Re * Re + Im * Im); } }

        public static readonly Cx Zero = new Cx(0, 0);
        public static readonly Cx One = new Cx(1, 0);
        public static readonly Cx ImaginaryUnit = new Cx(0, 1);

        public static Cx Real(double v) { return new Cx(v, 0.0); }

        public static Cx Add(Cx a, Cx b) { return new Cx(a.Re + b.Re, a.Im + b.Im); }
        public static Cx Sub(Cx a, Cx b) { return new Cx(a.Re - b.Re, a.Im - b.Im); }
        public static Cx Mul(Cx a, Cx b) { return new Cx(a.Re * b.Re - a.Im * b.Im, a.Re * b.Im + a.Im * b.Re); }

        public static Cx Div(Cx a, Cx b)
        {
            double denom = b.Re * b.Re + b.Im * b.Im;
            // A zero, NaN or infinite denominator gives NaN in both parts instead of infinities.
            if (denom == 0.0 || double.IsNaN(denom) || double.IsInfinity(denom))
                return new Cx(double.NaN, double.NaN);
            return new Cx((a.Re * b.Re + a.Im * b.Im) / denom, (a.Im * b.Re - a.Re * b.Im) / denom);
        }

        public static Cx Neg(Cx a) { return new Cx(-a.Re, -a.Im); }

        public static Cx Exp(Cx a)
        {
            if (Math.Abs(a.Im) < 1e-15) return Real(Math.Exp(a.Re));
            double r = Math.Exp(a.Re);
            return new Cx(r * Math.Cos(a.Im), r * Math.Sin(a.Im));
        }

        public static Cx Log(Cx a)
        {
            // ln 0 is taken as -∞ with a zero imaginary part. Otherwise the argument comes from
            // Atan2 and lies in (-π, π].
            if (a.Re == 0.0 && a.Im == 0.0) return new Cx(double.NegativeInfinity, 0.0);
            return new Cx(Math.Log(a.Magnitude), Math.Atan2(a.Im, a.Re));
        }

        public static Cx Pow(Cx a, Cx b)
        {
            // 0^b is zero only for a real, positive b. Zero to the power 0 or to a negative or
            // complex power gives NaN.
            if (a.Re == 0.0 && a.Im == 0.0)
            {
                if (b.Re > 0.0 && Math.Abs(b.Im) < 1e-15) return Zero;
                return new Cx(double.NaN, double.NaN);
            }
            return Exp(Mul(b, Log(a)));
        }

        public static Cx Sqrt(Cx a)
        {
            // Negative or complex inputs take the principal root through Pow. sqrt(-4) =
            // exp(0.5·(ln 4 + iπ)), which is about 2i, with a tiny real part left over from
            // cos(π/2).
            if (Math.Abs(a.Im) < 1e-15 && a.Re >= 0.0) return Real(Math.Sqrt(a.Re));
            return Pow(a, Real(0.5));
        }

        public static Cx Sin(Cx a)
        {
            if (Math.Abs(a.Im) < 1e-15) return Real(Math.Sin(a.Re));
            return new Cx(Math.Sin(a.Re) * Math.Cosh(a.Im), Math.Cos(a.Re) * Math.Sinh(a.Im));
        }

        public static Cx Cos(Cx a)
        {
            if (Math.Abs(a.Im) < 1e-15) return Real(Math.Cos(a.Re));
            return new Cx(Math.Cos(a.Re) * Math.Cosh(a.Im), -Math.Sin(a.Re) * Math.Sinh(a.Im));
        }

        public static Cx Tan(Cx a) { return Div(Sin(a), Cos(a)); }

        public static Cx Sinh(Cx a)
        {
            if (Math.Abs(a.Im) < 1e-15) return Real(Math.Sinh(a.Re));
            return new Cx(Math.Sinh(a.Re) * Math.Cos(a.Im), Math.Cosh(a.Re) * Math.Sin(a.Im));
        }

        public static Cx Cosh(Cx a)
        {
            if (Math.Abs(a.Im) < 1e-15) return Real(Math.Cosh(a.Re));
            return new Cx(Math.Cosh(a.Re) * Math.Cos(a.Im), Math.Sinh(a.Re) * Math.Sin(a.Im));
        }

        public static Cx Tanh(Cx a) { return Div(Sinh(a), Cosh(a)); }

        public static Cx Abs(Cx a) { return Real(a.Magnitude); }

        public static Cx Asin(Cx a)
        {
            // asin z = -i·ln(iz + √(1-z²)), on the principal branches of Sqrt and Log.
            Cx iz = Mul(ImaginaryUnit, a);
            Cx root = Sqrt(Sub(One, Mul(a, a)));
            Cx log = Log(Add(iz, root));
            return Mul(Neg(ImaginaryUnit), log);
        }

        public static Cx Acos(Cx a)
        {
            return Sub(Real(Math.PI / 2.0), Asin(a));
        }

        public static Cx Atan(Cx a)
        {
            // atan z = (i/2)·(ln(1-iz) - ln(1+iz)).
            Cx iz = Mul(ImaginaryUnit, a);
            Cx num = Sub(Log(Sub(One, iz)), Log(Add(One, iz)));
            return Mul(Mul(ImaginaryUnit, Real(0.5)), num);
        }
    }
}
