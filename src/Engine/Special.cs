using System;

namespace MathFunctionPlotter.Engine
{
    /// <summary>
    /// Special-function evaluations: real gamma via the Lanczos
    /// approximation with reflection.
    /// </summary>
    public static class Special
    {
        // Lanczos g=7 coefficients.
        private static readonly double[] Lanczos = new double[]
        {
            676.5203681218851, -1259.1392167224028, 771.3234287776531,
            -176.6150291621406, 12.507343278686905, -0.13857109526572012,
            9.984369578019572e-6, 1.5056327351493116e-7
        };

        /// <summary>Real gamma function (reflection + Lanczos).</summary>
        public static double Gamma(double z)
        {
            // Reflection Γ(z)Γ(1−z) = π/sin(πz) keeps Lanczos on z ≥ 0.5. At nonpositive integers
            // sin is nearly 0, so the result is very large or infinite, not NaN.
            if (z < 0.5)
                return Math.PI / (Math.Sin(Math.PI * z) * Gamma(1.0 - z));
            z -= 1.0;
            double a = 0.99999999999980993;
            for (int i = 0; i < Lanczos.Length; i++) a += Lanczos[i] / (z + i + 1);
            // t = z + g + 0.5 with g = 7, since the table holds eight coefficients.
            double t = z + Lanczos.Length - 0.5;
            return Math.Sqrt(2.0 * Math.PI) * Math.Pow(t, z + 0.5) * Math.Exp(-t) * a;
        }
    }
}
