/*
 * Renders an expression tree as infix text. Text starts a recursive Write that compares each
 * node's binding level with the level its context needs and adds parentheses only when the node
 * binds more loosely. Sums print negative-headed terms as subtraction. Products put a numeric
 * coefficient in front and move a fractional coefficient's denominator to the end. Factorial, abs
 * and two-argument log get their own notation.
 */
using System;
using System.Globalization;
using System.Text;

namespace MathFunctionPlotter.Engine
{
    /// <summary>Canonical textual rendering of an expression tree, with minimal parenthesisation.</summary>
    public static class Fmt
    {
        // Grouping levels for parenthesisation: top-level omits parens, then sums, products, powers, atoms bind tightest.
        private const int Top = 0, AddLevel = 1, MulLevel = 2, PowLevel = 3, AtomLevel = 4;

        public static string Text(Expr e)
        {
            if (e == null) return string.Empty;
            var sb = new StringBuilder();
            Write(sb, e, Top);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, Expr e, int parentLevel)
        {
            // A sum inside a product gives 2*(x + 1), while a product inside a sum stays bare.
            bool paren = Level(e) < parentLevel;
            if (paren) sb.Append('(');
            WriteInner(sb, e);
            if (paren) sb.Append(')');
        }

        private static int Level(Expr e)
        {
            if (e is AddExpr) return AddLevel;
            if (e is MulExpr) return MulLevel;
            if (e is PowExpr) return PowLevel;
            // A number that prints as a fraction, such as 1/2 or the degree factor pi/180, binds
            // like a product, so as a base it reads (pi/180)^-1 and not pi/(180^-1).
            var num = e as NumExpr;
            if (num != null)
            {
                var text = new StringBuilder();
                WriteNumber(text, num);
                if (text.ToString().IndexOf('/') >= 0) return MulLevel;
            }
            return AtomLevel;
        }

        private static void WriteInner(StringBuilder sb, Expr e)
        {
            var num = e as NumExpr;
            if (num != null) { WriteNumber(sb, num); return; }

            var v = e as VarExpr;
            if (v != null) { sb.Append(v.Name); return; }

            var a = e as AddExpr;
            if (a != null)
            {
                for (int i = 0; i < a.Terms.Length; i++)
                {
                    // The first term gets a bare '-' rather than ' - ', so A(M(-1,x), y) prints -x
                    // + y.
                    if (i == 0) WriteLeadingNegative(sb, a.Terms[i]);
                    else
                    {
                        Expr inner;
                        if (IsNegativeTerm(a.Terms[i], out inner)) { sb.Append(" - "); Write(sb, inner, MulLevel); }
                        else { sb.Append(" + "); Write(sb, a.Terms[i], MulLevel); }
                    }
                }
                return;
            }

            var m = e as MulExpr;
            if (m != null) { WriteMul(sb, m); return; }

            var p = e as PowExpr;
            if (p != null)
            {
                // The base is written at AtomLevel, so a sum, product, power or fraction-like
                // number as base is parenthesised: (x + 1)^2, (x^2)^3.
                Write(sb, p.Base, AtomLevel);
                sb.Append('^');
                var exAtom = p.Exponent as NumExpr;
                // A non-integer exact exponent is wrapped once and written at Top, giving x^(1/2).
                // Other exponents use AtomLevel, so x^(n + 1) gets parentheses and -1 prints as
                // x^-1.
                if (exAtom != null && exAtom.Exact != null && exAtom.Exact.D != 1) { sb.Append('('); Write(sb, p.Exponent, Top); sb.Append(')'); }
                else Write(sb, p.Exponent, AtomLevel);
                return;
            }

            var c = e as CallExpr;
            if (c != null) { WriteCall(sb, c); return; }

            sb.Append(e.ToString());
        }

        private static void WriteLeadingNegative(StringBuilder sb, Expr term)
        {
            Expr inner;
            if (IsNegativeTerm(term, out inner)) { sb.Append('-'); Write(sb, inner, MulLevel); }
            else Write(sb, term, MulLevel);
        }

        private static bool IsNegativeTerm(Expr term, out Expr inner)
        {
            inner = null;
            var m = term as MulExpr;
            if (m == null || m.Factors.Length == 0) return false;
            var head = m.Factors[0] as NumExpr;
            // Only a product whose first factor is a negative number counts; a bare negative
            // number term prints with its own sign instead.
            if (head == null || head.Value >= 0) return false;
            if (m.Factors.Length == 1)
            {
                inner = new NumExpr(-head.Value, NegExact(head), null);
                return true;
            }
            var ff = new Expr[m.Factors.Length - 1];
            System.Array.Copy(m.Factors, 1, ff, 0, ff.Length);
            Expr rest = ff.Length == 1 ? ff[0] : new MulExpr(ff);
            double mag = -head.Value;
            // A -1 head is dropped, so -1*x yields x. Any other head is replaced by its magnitude,
            // so -3*x*y yields 3*x*y and the caller writes the minus.
            inner = head.Value == -1d ? rest : E.Mul(new NumExpr(mag, NegExact(head), null), rest);
            return true;
        }

        private static Rational NegExact(NumExpr head) { return head.Exact == null ? null : new Rational(-head.Exact.N, head.Exact.D); }

        private static void WriteNumber(StringBuilder sb, NumExpr num)
        {
            // Display text comes before the exact and floating forms, so a number built with text
            // such as pi prints that text.
            if (num.Display != null) { sb.Append(num.Display); return; }
            if (num.Exact != null)
            {
                sb.Append(num.Exact.N.ToString(CultureInfo.InvariantCulture));
                if (num.Exact.D != 1)
                {
                    sb.Append('/');
                    sb.Append(num.Exact.D.ToString(CultureInfo.InvariantCulture));
                }
                return;
            }
            if (double.IsNegativeInfinity(num.Value)) { sb.Append("-inf"); return; }
            if (double.IsPositiveInfinity(num.Value)) { sb.Append("inf"); return; }
            if (double.IsNaN(num.Value)) { sb.Append("NaN"); return; }
            string t = num.Value.ToString("R", CultureInfo.InvariantCulture);
            // Floating values that print like integers get a trailing .0: a 7 with no Exact prints
            // 7.0.
            if (t.IndexOf('.') < 0 && t.IndexOf('E') < 0 && !t.Contains("Infinity")) t += ".0";
            sb.Append(t);
        }

        private static void WriteMul(StringBuilder sb, MulExpr mul)
        {
            if (mul.Factors.Length == 0) { sb.Append('1'); return; }
            int start = 0;
            bool neg = false;
            long num = 1, den = 1;
            bool exact = false;
            string fresh = null;
            // Only a numeric head without display text becomes the coefficient; a displayed head
            // stays among the ordinary factors.
            var head = mul.Factors[0] as NumExpr;
            if (head != null && head.Display == null)
            {
                start = 1;
                neg = head.Value < 0;
                if (head.Exact != null) { num = Math.Abs(head.Exact.N); den = head.Exact.D; exact = true; }
                else fresh = FormatDouble(Math.Abs(head.Value));
                // A product with only a numeric factor prints as that number, e.g. M(1/2) gives
                // 1/2.
                if (mul.Factors.Length == 1) { WriteNumber(sb, head); return; }
            }
            if (neg) sb.Append('-');
            // showFraction is false for an exact 1 or -1, so M(-1, x) prints -x with no 1. An
            // inexact coefficient prints through FormatDouble, followed by '*'.
            bool showFraction = exact && (num != 1 || den != 1);
            // The denominator moves to the end: M(2/3, x, y) prints 2*x*y/3, and M(-1/2, x) prints
            // -x/2.
            if (showFraction && den != 1)
            {
                if (num != 1) { sb.Append(num); sb.Append('*'); }
                WriteFactors(sb, mul, start, false);
                sb.Append('/');
                sb.Append(den);
            }
            else if (showFraction) { sb.Append(num); WriteFactors(sb, mul, start, true); }
            else if (fresh != null) { sb.Append(fresh); WriteFactors(sb, mul, start, true); }
            else WriteFactors(sb, mul, start, false);
        }

        private static void WriteFactors(StringBuilder sb, MulExpr mul, int start, bool leadingStar)
        {
            for (int i = start; i < mul.Factors.Length; i++)
            {
                if (i > start || leadingStar) sb.Append('*');
                var f = mul.Factors[i];
                // Factors that bind more loosely than a product, which means sums, are
                // parenthesised: M(2, A(x, 1)) prints 2*(x + 1).
                if (Level(f) < MulLevel)
                {
                    sb.Append('(');
                    WriteInner(sb, f);
                    sb.Append(')');
                }
                else Write(sb, f, MulLevel);
            }
        }

        private static string FormatDouble(double v)
        {
            string s = v.ToString("R", CultureInfo.InvariantCulture);
            if (s.IndexOf('.') < 0 && s.IndexOf('E') < 0) s += ".0";
            return s;
        }

        private static void WriteCall(StringBuilder sb, CallExpr call)
        {
            if (call.Name.Equals("factorial", StringComparison.OrdinalIgnoreCase))
            {
                // AtomLevel + 1 is above every level that Level returns, so the argument is always
                // parenthesised: factorial(n) prints (n)!.
                Write(sb, call.Args[0], AtomLevel + 1);
                sb.Append('!');
                return;
            }
            // One-argument abs prints between bars as |x|; other argument counts fall through to
            // the general call form.
            if (call.Name.Equals("abs", StringComparison.OrdinalIgnoreCase) && call.Args.Length == 1)
            {
                sb.Append('|');
                Write(sb, call.Args[0], Top);
                sb.Append('|');
                return;
            }
            if (call.Name.Equals("log", StringComparison.OrdinalIgnoreCase) && call.Args.Length == 2)
            {
                // A two-argument log writes Args[1] after log_ as the base and then still lists
                // both arguments in the parentheses.
                sb.Append("log_");
                Write(sb, call.Args[1], Top);
            }
            else
            {
                // Other names are lower-cased, so SIN(x) prints sin(x).
                sb.Append(call.Name.ToLowerInvariant());
            }
            sb.Append('(');
            for (int i = 0; i < call.Args.Length; i++) { if (i > 0) sb.Append(", "); Write(sb, call.Args[i], Top); }
            sb.Append(')');
        }
    }
}
