using System;
using System.Collections.Generic;
using MathFunctionPlotter.Engine;
using Xunit;

namespace MathFunctionPlotter.Tests
{
    public class EngineTests
    {
        [Fact]
        public void ExplicitFormulaEvaluates()
        {
            ParseOutcome parsed = Cas.Parse("2x^2 - 3", AngleMode.Radian);
            Assert.True(parsed.Ok);
            Assert.False(parsed.UsesY || parsed.UsesI || parsed.IsConstant);
            Assert.Equal(15.0, parsed.Fn(3), 12);
            Assert.True(double.IsNaN(Cas.Parse("sign(ln(x))", AngleMode.Radian).Fn(-1)));
        }

        [Fact]
        public void ImplicitCircleIsTracedOnTheCircle()
        {
            ParseOutcome parsed = Cas.Parse("x^2 + y^2 = 4", AngleMode.Radian);
            Assert.True(parsed.UsesY);
            List<Segment> segments = Implicit.Trace(parsed.FnXY, -3, 3, Implicit.SampleCount(-3, 3, 0.1), -3, 3, 0.6);
            Assert.NotEmpty(segments);
            foreach (Segment s in segments)
            {
                Assert.Equal(4.0, s.X0 * s.X0 + s.Y0 * s.Y0, 6);
                Assert.Equal(4.0, s.X1 * s.X1 + s.Y1 * s.Y1, 6);
            }
        }

        [Fact]
        public void FormulaWithIEvaluatesToAComplexNumber()
        {
            ParseOutcome parsed = Cas.Parse("e^(i*x)", AngleMode.Radian);
            Assert.True(parsed.Ok && parsed.UsesI);
            Cx value;
            Assert.True(ComplexFold.Evaluate(parsed.Tree, 2, out value));
            Assert.Equal(Math.Cos(2), value.Re, 12);
            Assert.Equal(Math.Sin(2), value.Im, 12);
        }

        [Fact]
        public void DegreeModeReadsAnglesInDegrees()
        {
            Assert.Equal(1.0, Cas.Parse("sin(x)", AngleMode.Degree).Fn(90), 12);
            Assert.Equal(45.0, Cas.Parse("atan(x)", AngleMode.Degree).Fn(1), 12);
        }

        [Fact]
        public void DerivativeOfTheGivenOrder()
        {
            Assert.Equal("6*x", Cas.Derivative("x^3", AngleMode.Radian, 2).Formula);
        }

        [Fact]
        public void AntiderivativeOrReportsNoClosedForm()
        {
            Assert.Equal("x*e^x - e^x", Cas.Antiderivative("x*e^x", AngleMode.Radian, 1).Formula);
            Assert.Equal("2*sin(x)*e^(2*x)/5 - cos(x)*e^(2*x)/5", Cas.Antiderivative("e^(2x)*sin(x)", AngleMode.Radian, 1).Formula);
            CalculusOutcome none = Cas.Antiderivative("sin(x^2)", AngleMode.Radian, 1);
            Assert.Null(none.Formula);
            Assert.StartsWith("No closed form was found", none.Error);
        }

        [Fact]
        public void OrderOutsideOneToEightIsRefused()
        {
            Assert.Equal("Order must be between 1 and 8.", Cas.Derivative("x", AngleMode.Radian, 0).Error);
            Assert.Equal("Order must be between 1 and 8.", Cas.Antiderivative("x", AngleMode.Radian, 9).Error);
            Assert.Equal("x^9/362880", Cas.Antiderivative("x", AngleMode.Radian, 8).Formula);
        }

        [Fact]
        public void NumericIntegralAndDerivative()
        {
            // Three intervals are raised to four, as Simpson's rule needs.
            Assert.Equal(8.0 / 3.0, Cas.NumericIntegral(x => x * x, 0, 2, 3), 12);
            Assert.Equal(2.0, Cas.NumericDerivative(x => x * x, 1, 0.1), 12);
        }

        [Theory]
        [InlineData("", "The formula is empty.")]
        [InlineData("foo(x)", "Unknown function 'foo'.")]
        [InlineData("a*x", "The formula uses 'a'. Only x, y (for implicit equations) and i can be plotted.")]
        [InlineData("y = i*x", "An implicit equation (one containing y) cannot also use the imaginary unit i.")]
        [InlineData("(x", "Expected ')' but found end of formula.")]
        public void ParseErrorsAreReported(string formula, string message)
        {
            // The second parse comes from the cache, which must report the same error.
            Assert.Equal(message, Cas.Parse(formula, AngleMode.Radian).Error);
            Assert.Equal(message, Cas.Parse(formula, AngleMode.Radian).Error);
        }

        [Fact]
        public void ExpOfEIsEToTheE()
        {
            Assert.Equal(Math.Pow(Math.E, Math.E), Cas.Parse("exp(e)", AngleMode.Radian).Fn(0), 12);
        }

        [Theory]
        [InlineData("asec(x+1)")]
        [InlineData("acsc(x+1)")]
        public void InverseSecantDerivativesMatchCentralDifference(string formula)
        {
            Func<double, double> f = Cas.Parse(formula, AngleMode.Radian).Fn;
            string derivative = Cas.Derivative(formula, AngleMode.Radian, 1).Formula;
            double symbolic = Cas.Parse(derivative, AngleMode.Radian).Fn(1.3);
            Assert.Equal(Cas.NumericDerivative(f, 1.3, 1e-5), symbolic, 6);
        }

        [Fact]
        public void FractionBaseIsBracketed()
        {
            Assert.Equal("(pi/180)^-1*sin(pi/180*x)", Cas.Antiderivative("cos(x)", AngleMode.Degree, 1).Formula);
            Assert.Equal("(1/2)^x", Fmt.Text(Cas.Parse("(1/2)^x", AngleMode.Radian).Tree));
        }
    }
}
