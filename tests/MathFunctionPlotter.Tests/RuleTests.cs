using System.Collections.Generic;
using MathFunctionPlotter.Engine;
using Xunit;

namespace MathFunctionPlotter.Tests
{
    public class RuleTests
    {
        private static string Simplified(string formula)
        {
            return Fmt.Text(Simp.Simplify(Parser.Parse(formula)));
        }

        [Fact]
        public void SimplifierMergesFoldsAndDistributes()
        {
            Assert.Equal("5*x", Simplified("2x + 3x"));
            Assert.Equal("x^5", Simplified("x^2*x^3"));
            Assert.Equal("0", Simplified("x - x"));
            Assert.Equal("3/4", Simplified("1/2 + 1/4"));
            Assert.Equal("2 + 2*x", Simplified("2*(x + 1)"));
            Assert.Equal("|x|", Simplified("sqrt(x^2)"));
            Assert.Equal("|x|", Simplified("(x^2)^(1/2)"));
            Assert.Equal("2*pi", Simplified("pi + pi"));
        }

        [Fact]
        public void RationalsStayReducedAndRefuseOverflow()
        {
            Rational r = new Rational(6, -4);
            Assert.Equal(-3, r.N);
            Assert.Equal(2, r.D);
            Rational eighth;
            Assert.True(Rational.TryFromDouble(0.125, out eighth));
            Assert.Equal("1/8", eighth.ToString());
            Rational sum;
            Assert.True(new Rational(1, 3).TryAdd(new Rational(1, 6), out sum));
            Assert.Equal("1/2", sum.ToString());
            Rational big;
            Assert.False(new Rational(long.MaxValue, 1).TryMul(new Rational(long.MaxValue, 1), out big));
            Assert.False(new Rational(0, 1).TryPow(-1, out big));
        }

        [Fact]
        public void PartialFractionsSplitLinearAndQuadraticFactors()
        {
            // 1/(x^2 - 1) = (1/2)/(x - 1) - (1/2)/(x + 1)
            List<PartialFractionTerm> terms;
            Assert.True(RationalTools.TryDecompose(new double[] { 1 }, new double[] { -1, 0, 1 }, out terms));
            Assert.Equal(2, terms.Count);
            foreach (PartialFractionTerm t in terms)
                Assert.Equal(t.Factor[0] < 0 ? 0.5 : -0.5, t.Coefficient, 9);

            // x^2 + 1 has no rational root and stays whole as one quadratic factor.
            Assert.True(RationalTools.TryDecompose(new double[] { 1 }, new double[] { 0, 1, 0, 1 }, out terms));
            Assert.Contains(terms, t => t.Factor.Length == 3);
        }
    }
}
