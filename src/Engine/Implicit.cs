/*
 * Approximates the curve g(x, y) = 0 as line segments. Solve scans a single vertical column at a
 * fixed x for roots in y. Trace calls Solve at evenly spaced x columns and joins each root to the
 * nearest root in the previous column when the two lie within a tolerance. SampleCount turns a
 * requested x step into a bounded column count for Trace.
 */
using System;
using System.Collections.Generic;
using MathFunctionPlotter.Engine;

namespace MathFunctionPlotter.Engine
{
    /// <summary>Line segment of a traced curve, from (X0, Y0) to (X1, Y1).</summary>
    public struct Segment
    {
        public readonly double X0, Y0, X1, Y1;
        public Segment(double x0, double y0, double x1, double y1)
        {
            X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
        }
    }

    /// <summary>
    /// Marching decomposition of the zero set {(x, y) : g(x, y) = 0} into line segments.
    /// </summary>
    public static class Implicit
    {
        /// <summary>
        /// YScanSteps fixes each column at 700 intervals whatever the y range; MaxXSamples caps
        /// SampleCount.
        /// </summary>
        private const int MaxXSamples = 1000, YScanSteps = 700;

        public static List<double> Solve(Func<double, double, double> g, double x, double yLow, double yHigh)
        {
            var roots = new List<double>();
            // An empty, reversed or NaN range gives no roots; a column from -1 to 1 is scanned in
            // steps of 2/700.
            if (double.IsNaN(yLow) || double.IsNaN(yHigh) || !(yHigh > yLow)) return roots;

            double step = (yHigh - yLow) / YScanSteps;
            double y0 = yLow;
            double f0 = Safe(g, x, y0);
            double bestAbs = double.PositiveInfinity, bestY = double.NaN, scale = 0;

            if (f0 == 0) roots.Add(y0);
            if (!double.IsNaN(f0) && !double.IsInfinity(f0))
            {
                bestAbs = Math.Abs(f0); bestY = y0; scale = bestAbs;
            }

            double f1 = double.NaN;
            for (int i = 1; i <= YScanSteps; i++)
            {
                // The last row uses yHigh itself, so accumulated rounding cannot leave the top of
                // the range unsampled.
                double y1 = (i == YScanSteps) ? yHigh : yLow + i * step;
                f1 = Safe(g, x, y1);
                // A non-finite row is skipped but becomes the new f0, so no sign change is paired
                // across it; a pole such as 1/y breaks the column instead of yielding a root.
                if (double.IsNaN(f1) || double.IsInfinity(f1)) { y0 = y1; f0 = f1; continue; }
                double a1 = Math.Abs(f1);
                if (a1 < bestAbs) { bestAbs = a1; bestY = y1; }
                if (a1 > scale) scale = a1;
                if (f1 == 0) roots.Add(y1);
                else if (!double.IsNaN(f0) && !double.IsInfinity(f0))
                {
                    // Only a strict sign change triggers bisection; a row that is exactly zero was
                    // recorded above and does not pair with its neighbour.
                    if (f0 < 0 && f1 > 0 || f0 > 0 && f1 < 0) roots.Add(Bisect(g, x, y0, y1, f0, f1));
                }
                y0 = y1; f0 = f1;
            }

            // No sign change anywhere: the curve grazes a single sample row. Report that
            // row as a root, but only when it is unusually close to zero relative to the
            // rest of the column.
            if (roots.Count == 0 && scale > 0 && bestAbs <= 1e-7 * scale) roots.Add(bestY);

            roots.Sort();
            // Roots closer than a billionth of the range, 2e-9 for a range of 2, count as one.
            // Scanning backward keeps the indices still to be visited valid after RemoveAt.
            double minGap = (yHigh - yLow) * 1e-9;
            for (int i = roots.Count - 1; i > 0; i--)
            {
                if (roots[i] - roots[i - 1] <= minGap) roots.RemoveAt(i);
            }
            return roots;
        }

        public static List<Segment> Trace(Func<double, double, double> g, double xLow, double xHigh, int xSamples, double yLow, double yHigh, double tolerance)
        {
            var segments = new List<Segment>();
            if (xSamples < 2 || !(xHigh > xLow)) return segments;

            double spacing = (xHigh - xLow) / (xSamples - 1);
            List<double> left = null;           // roots at the previous column, sorted
            double leftX = xLow;

            for (int c = 0; c < xSamples; c++)
            {
                double xc = (c == xSamples - 1) ? xHigh : xLow + c * spacing;
                var right = Solve(g, xc, yLow, yHigh);
                if (left != null && left.Count > 0)
                {
                    // used marks the left roots some right root already chose, so the second pass
                    // only extends the left roots left unchosen.
                    var used = new bool[left.Count];
                    foreach (double r in right)
                    {
                        // Best partner: the closest root on the left
                        int best = -1;
                        double bestDr = double.MaxValue;
                        for (int i = 0; i < left.Count; i++)
                        {
                            double dr = Math.Abs(r - left[i]);
                            if (dr < bestDr) { bestDr = dr; best = i; }
                        }
                        // Several right roots may choose the same left root, so a branch that
                        // splits between columns still connects to where it came from.
                        if (best >= 0 && bestDr <= tolerance)
                        {
                            used[best] = true;
                            segments.Add(new Segment(leftX, left[best], xc, r));
                        }
                    }
                    for (int i = 0; i < left.Count; i++)
                    {
                        if (used[i]) continue;
                        int best = -1;
                        double bestDr = double.MaxValue;
                        for (int j = 0; j < right.Count; j++)
                        {
                            double dr = Math.Abs(right[j] - left[i]);
                            if (dr < bestDr) { bestDr = dr; best = j; }
                        }
                        if (best >= 0 && bestDr <= tolerance)
                            segments.Add(new Segment(leftX, left[i], xc, right[best]));
                    }
                }
                // The current roots become the previous column even when empty, so a column with
                // no roots ends every branch.
                left = right;
                leftX = xc;
            }
            return segments;
        }

        public static int SampleCount(double xLow, double xHigh, double requestedStep)
        {
            if (!(xHigh > xLow) || double.IsNaN(requestedStep) || requestedStep <= 0) return 2;
            // Range 0 to 10 with step 0.5 gives ceil(20) + 1 = 21 columns; the result is held
            // between 2 and 1000.
            int samples = (int)Math.Ceiling((xHigh - xLow) / requestedStep) + 1;
            if (samples < 2) samples = 2;
            return Math.Min(MaxXSamples, samples);
        }

        /// <summary>Evaluates and maps NaN to NaN so rows with undefined function values are skipped rather than treated as sign-change candidates.</summary>
        private static double Safe(Func<double, double, double> g, double x, double y)
        {
            double v = g(x, y);
            return double.IsNaN(v) ? double.NaN : v;
        }

        /// <summary>Brackets a refined root between two sampled rows; returns on convergence or when endpoints fail to shrink near zero.</summary>
        private static double Bisect(Func<double, double, double> g, double x, double a, double b, double fa, double fb)
        {
            for (int i = 0; i < 80; i++)
            {
                // Stops once the bracket is about 1e-12 of the endpoints' magnitude wide, or after
                // 80 halvings.
                if (Math.Abs(b - a) <= 1e-12 * (1 + Math.Max(Math.Abs(a), Math.Abs(b)))) break;
                double mid = 0.5 * (a + b);
                double fm = Safe(g, x, mid);
                if (double.IsNaN(fm) || double.IsInfinity(fm)) break;
                if (fm == 0) return mid;
                // Keeps the half whose endpoints still differ in sign.
                if ((fa < 0) == (fm < 0)) { a = mid; fa = fm; }
                else { b = mid; fb = fm; }
            }
            return 0.5 * (a + b);
        }
    }
}
