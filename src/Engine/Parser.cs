/*
 * Turns formula text into an expression tree in two passes. Tokenize splits the text into number,
 * name and one-character operator tokens, closed by an end token. A private ParserState then walks
 * that list by recursive descent, with one method per precedence level from equation down to
 * primary. Names resolve through FnTable and Constants to calls, numeric leaves or lower-cased
 * variables, and syntax errors are reported as ParseException. ApplyAngleMode is a separate step
 * on a finished tree, where DegRewrite wraps circular functions and their inverses in degree
 * conversion factors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MathFunctionPlotter.Engine
{
    public sealed class ParseException : Exception
    {
        public ParseException(string message) : base(message)
        {
        }
    }

    // One lexical token: "num", "id", "op" or "end".
    public sealed class Token
    {
        public readonly string Kind;
        public readonly string Text;
        /// <summary>
        /// Value is only filled in for num tokens and is 0 for every other kind.
        /// </summary>
        public readonly double Value;

        public Token(string kind, string text, double value)
        {
            Kind = kind; Text = text; Value = value;
        }

        public override string ToString()
        {
            return Kind + ":" + Text;
        }
    }

    public static class Parser
    {
        private static bool IsDigit(char ch)
        {
            return ch >= '0' && ch <= '9';
        }

        /// <summary>
        /// Scans left to right with index i; each branch leaves i just past what it consumed, and
        /// whitespace only separates tokens.
        /// </summary>
        public static List<Token> Tokenize(string input)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            int length = input.Length;
            while (i < length)
            {
                char ch = input[i];
                if (char.IsWhiteSpace(ch))
                {
                    i++;
                }
                else if (IsDigit(ch) || ch == '.')
                {
                    // A number may start with '.', as in .5; a lone '.' reaches TryParse as the
                    // text "." and is rejected there.
                    int start = i;
                    while (i < length && IsDigit(input[i])) i++;
                    if (i < length && input[i] == '.')
                    {
                        i++;
                        while (i < length && IsDigit(input[i])) i++;
                    }
                    // An exponent only counts when digits follow it; otherwise
                    // the 'e' is left to be read as a name (2e means 2*e).
                    if (i < length && (input[i] == 'e' || input[i] == 'E'))
                    {
                        // k probes ahead without moving i, so 2.5E-3 reads as 0.0025, while in 2e+
                        // only the 2 is taken.
                        int k = i + 1;
                        if (k < length && (input[k] == '+' || input[k] == '-')) k++;
                        int digits = 0;
                        while (k < length && IsDigit(input[k])) { k++; digits++; }
                        if (digits > 0) i = k;
                    }
                    string text = input.Substring(start, i - start);
                    double value;
                    // InvariantCulture keeps '.' as the decimal point whatever the machine's
                    // culture.
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                        throw new ParseException("Cannot read the number '" + text + "'.");
                    tokens.Add(new Token("num", text, value));
                }
                else if (char.IsLetter(ch) || ch == '_' || ch > 127)
                {
                    // Names take letters, digits, '_' and any character above 127, so x2 and log10
                    // are single names and π is a name. Digits can only continue a name, never
                    // start one.
                    int start = i;
                    while (i < length && (char.IsLetterOrDigit(input[i]) || input[i] == '_' || input[i] > 127)) i++;
                    tokens.Add(new Token("id", input.Substring(start, i - start), 0));
                }
                else if ("+-*/^!(),|=".IndexOf(ch) >= 0)
                {
                    // Every operator token is a single character, so ** arrives as two separate *
                    // tokens.
                    tokens.Add(new Token("op", ch.ToString(), 0));
                    i++;
                }
                else
                {
                    throw new ParseException("Unexpected character '" + ch + "'.");
                }
            }
            // The end token lets the parser read Current without bounds checks. No rule advances
            // past it, because tokens are only consumed after a num, id or matching op check.
            tokens.Add(new Token("end", "", 0));
            return tokens;
        }

        public static Expr Parse(string input)
        {
            // Null, empty or blank input is rejected before tokenizing.
            if (string.IsNullOrWhiteSpace(input))
                throw new ParseException("The formula is empty.");
            ParserState state = new ParserState(Tokenize(input));
            Expr result = state.ParseTop();
            // Tokens left over mean the grammar stopped early, as with a stray ')'. Pos counts
            // tokens from 1, not characters.
            if (state.Current.Kind != "end")
                throw new ParseException("Unexpected '" + state.Current.Text + "' near position " + state.Pos + ".");
            return result;
        }

        public static Expr ApplyAngleMode(Expr e, AngleMode mode)
        {
            // Radian trees are returned as they are, not copied.
            if (mode == AngleMode.Radian) return e;
            return DegRewrite.Rewrite(e);
        }

        private sealed class ParserState
        {
            private readonly List<Token> _tok;
            /// <summary>
            /// Index of the current token; it only ever moves forward.
            /// </summary>
            private int _i;

            public ParserState(List<Token> tok)
            {
                _tok = tok;
                _i = 0;
            }

            public Token Current
            {
                get { return _tok[_i]; }
            }

            public int Pos
            {
                get { return _i + 1; }
            }

            private void Advance()
            {
                _i++;
            }

            private bool IsOp(string op)
            {
                Token tok = Current;
                return tok.Kind == "op" && tok.Text == op;
            }

            // "lhs = rhs" becomes lhs - rhs.
            public Expr ParseTop()
            {
                // Both sides are parsed with ParseAddSub, so '=' is only recognised at top level;
                // inside parentheses or arguments it leads to an error.
                Expr left = ParseAddSub();
                if (IsOp("="))
                {
                    Advance();
                    Expr right = ParseAddSub();
                    if (IsOp("="))
                        throw new ParseException("Only one '=' is allowed in a formula.");
                    // x^2 = 4 becomes x^2 - 4, whose zeros are the solutions.
                    left = E.Sub(left, right);
                }
                return left;
            }

            private void Expect(string op)
            {
                if (!IsOp(op))
                    throw new ParseException("Expected '" + op + "' but found " +
                        (Current.Kind == "end" ? "end of formula" : "'" + Current.Text + "'") + ".");
                Advance();
            }

            public Expr ParseAddSub()
            {
                Expr left = ParseMulDiv();
                // The loop makes + and - left-associative: a - b + c builds (a - b) + c.
                while (IsOp("+") || IsOp("-"))
                {
                    bool plus = Current.Text == "+";
                    Advance();
                    Expr right = ParseMulDiv();
                    left = plus ? E.Add(new Expr[] { left, right }) : E.Sub(left, right);
                }
                return left;
            }

            // Also handles implicit multiplication such as 2x or 3(x+1).
            public Expr ParseMulDiv()
            {
                Expr left = ParseUnary();
                while (true)
                {
                    if (IsOp("*"))
                    {
                        Advance();
                        left = E.Mul(new Expr[] { left, ParseUnary() });
                    }
                    else if (IsOp("/"))
                    {
                        Advance();
                        // Division becomes multiplication by the divisor raised to -1, so a/b/c
                        // builds (a * b^-1) * c^-1.
                        left = E.Mul(new Expr[] { left, E.Pow(ParseUnary(), NumExpr.NegOne) });
                    }
                    else if (StartsPrimary())
                    {
                        // Implicit products share the precedence of * and /, so 1/2x reads as
                        // (1/2)*x and x(x+1) as x*(x+1). A '-' or '|' never starts one, so 2 -3 is
                        // a subtraction and 2|x| stops before the bar.
                        left = E.Mul(new Expr[] { left, ParseUnary() });
                    }
                    else
                    {
                        break;
                    }
                }
                return left;
            }

            private bool StartsPrimary()
            {
                Token tok = Current;
                if (tok.Kind == "num" || tok.Kind == "id") return true;
                return tok.Kind == "op" && tok.Text == "(";
            }

            public Expr ParseUnary()
            {
                // The sign is applied outside ParsePower, so -x^2 is -(x^2) and --x is -(-x).
                if (IsOp("-"))
                {
                    Advance();
                    return E.Neg(ParseUnary());
                }
                if (IsOp("+"))
                {
                    // A leading + is dropped without creating a node.
                    Advance();
                    return ParseUnary();
                }
                return ParsePower();
            }

            // Right-associative; the exponent may carry its own sign.
            private Expr ParsePower()
            {
                Expr baseExpr = ParsePostfix();
                if (IsOp("^"))
                {
                    Advance();
                    // Reading the exponent through ParseUnary allows 2^-1 and makes ^
                    // right-associative: 2^3^2 is 2^(3^2) = 512.
                    Expr exponent = ParseUnary();
                    return E.Pow(baseExpr, exponent);
                }
                return baseExpr;
            }

            private Expr ParsePostfix()
            {
                Expr operand = ParsePrimary();
                // Postfix ! binds tighter than ^ and can repeat: x!! is factorial(factorial(x)),
                // and 2^3! is 2^6.
                while (IsOp("!"))
                {
                    Advance();
                    operand = E.Call("factorial", new Expr[] { operand });
                }
                return operand;
            }

            private Expr ParsePrimary()
            {
                Token tok = Current;
                if (tok.Kind == "num")
                {
                    Advance();
                    // Number leaves carry no exact rational and no display name.
                    return new NumExpr(tok.Value, null, null);
                }
                if (tok.Kind == "op" && tok.Text == "(")
                {
                    Advance();
                    // Parentheses return the inner tree itself; no node records the grouping.
                    Expr inner = ParseAddSub();
                    Expect(")");
                    return inner;
                }
                if (tok.Kind == "op" && tok.Text == "|")
                {
                    Advance();
                    // Between bars ParseAddSub stops at the closing '|', because a bar never
                    // begins an implicit product, so |x - 1| becomes abs(x - 1).
                    Expr inner = ParseAddSub();
                    Expect("|");
                    return E.Call("abs", new Expr[] { inner });
                }
                if (tok.Kind == "id")
                {
                    string name = tok.Text;
                    Advance();
                    // Empty parentheses after a name, as in pi(), are dropped.
                    if (IsOp("(") && NextIs(")"))
                    {
                        // Because this runs before the function lookup, sin() ends in the
                        // needs-parentheses error below rather than an argument-count error.
                        Advance();
                        Advance();
                    }
                    if (IsOp("("))
                    {
                        FnInfo fn;
                        // Arguments are read with ParseAddSub, separated by commas, and the count
                        // is checked only after ')'. For example, log(x, 2, 3) fails with 'log'
                        // takes 1 to 2 arguments but got 3.
                        if (FnTable.TryGet(name, out fn))
                        {
                            Advance();
                            List<Expr> args = new List<Expr>();
                            if (!IsOp(")"))
                            {
                                args.Add(ParseAddSub());
                                while (IsOp(","))
                                {
                                    Advance();
                                    args.Add(ParseAddSub());
                                }
                            }
                            Expect(")");
                            if (args.Count < fn.MinArgs || args.Count > fn.MaxArgs)
                                throw new ParseException("'" + fn.Name + "' takes " + ArityText(fn) + " but got " + args.Count + ".");
                            // The call stores the registered spelling from FnInfo, so SIN(x)
                            // yields a call named sin.
                            return new CallExpr(fn.Name, args.ToArray());
                        }
                        double constValue;
                        string constDisplay;
                        if (Constants.TryGetValue(name, out constValue, out constDisplay))
                            throw new ParseException("'" + name + "' is a constant, not a function.");
                        // Unknown names of one or two characters fall through to become a
                        // variable, which ParseMulDiv then multiplies by the parenthesised group,
                        // so ab(2) means ab*2.
                        if (name.Length > 2)
                            throw new ParseException("Unknown function '" + name + "'.");
                    }
                    double value;
                    string display;
                    if (Constants.TryGetValue(name, out value, out display))
                    {
                        Rational exact = display == null ? null : new Rational(display == "pi" || display == "tau" ? 0 : 1, 1L);
                        if (display == "pi") return new NumExpr(value, null, "pi");
                        if (display == "tau") return new NumExpr(value, null, "tau");
                        if (display == "e") return new NumExpr(value, null, "e");
                        // Only infinity and inf reach this line. Their display is null, so exact
                        // is null too and the leaf holds just the value.
                        return new NumExpr(value, exact, display);
                    }
                    if (FnTable.IsFunction(name))
                        throw new ParseException("'" + name + "' needs parentheses, for example " + name + "(x).");
                    // Variables are lower-cased, so X and x are the same variable.
                    return new VarExpr(name.ToLowerInvariant());
                }
                // Reached when an operator or a call leaves nothing to read, as in 2+.
                if (tok.Kind == "end")
                    throw new ParseException("The formula ends too early.");
                throw new ParseException("Unexpected '" + tok.Text + "'.");
            }

            private bool NextIs(string op)
            {
                // When Current is the end token there is no next token to look at.
                if (_i + 1 >= _tok.Count) return false;
                Token next = _tok[_i + 1];
                return next.Kind == "op" && next.Text == op;
            }

            private static string ArityText(FnInfo fn)
            {
                // Produces 1 argument, 2 arguments, or a range such as 2 to 32 arguments for the
                // error messages.
                if (fn.MinArgs == fn.MaxArgs)
                    return fn.MinArgs == 1
                        ? "1 argument"
                        : fn.MinArgs.ToString(CultureInfo.InvariantCulture) + " arguments";
                return fn.MinArgs + " to " + fn.MaxArgs + " arguments";
            }
        }
    }

    // Rewrites a tree for degree mode: circular functions take degrees and
    // their inverses return degrees.
    internal static class DegRewrite
    {
        /// <summary>
        /// Conversion factors labelled pi/180 and 180/pi; every rewrite reuses these same two
        /// leaves.
        /// </summary>
        private static readonly NumExpr RadPerDeg = new NumExpr(0.017453292519943295, null, "pi/180");
        private static readonly NumExpr DegPerRad = new NumExpr(57.29577951308232, null, "180/pi");

        private static bool IsCircular(string name)
        {
            string n = name.ToLowerInvariant();
            return n == "sin" || n == "cos" || n == "tan" || n == "cot" || n == "sec" || n == "csc";
        }

        private static bool IsInverseCircular(string name)
        {
            string n = name.ToLowerInvariant();
            return n == "asin" || n == "acos" || n == "atan" || n == "acot" || n == "asec" || n == "acsc";
        }

        /// <summary>
        /// Rebuilds the tree bottom-up: children are rewritten first. Then a circular call gets its
        /// argument scaled by RadPerDeg, and an inverse call gets its result scaled by DegPerRad.
        /// For example, sin(90) becomes sin(90 * pi/180), which evaluates to 1. Hyperbolic
        /// functions are left alone, and sums, products and powers are rebuilt through their
        /// constructors rather than the E helpers.
        /// </summary>
        public static Expr Rewrite(Expr e)
        {
            if (e is NumExpr) return e;
            if (e is VarExpr) return e;

            AddExpr add = e as AddExpr;
            if (add != null)
            {
                Expr[] terms = new Expr[add.Terms.Length];
                for (int i = 0; i < terms.Length; i++) terms[i] = Rewrite(add.Terms[i]);
                return new AddExpr(terms);
            }

            MulExpr mul = e as MulExpr;
            if (mul != null)
            {
                Expr[] factors = new Expr[mul.Factors.Length];
                for (int i = 0; i < factors.Length; i++) factors[i] = Rewrite(mul.Factors[i]);
                return new MulExpr(factors);
            }

            PowExpr pow = e as PowExpr;
            if (pow != null)
                return new PowExpr(Rewrite(pow.Base), Rewrite(pow.Exponent));

            CallExpr call = e as CallExpr;
            if (call != null)
            {
                Expr[] args = new Expr[call.Args.Length];
                for (int i = 0; i < args.Length; i++) args[i] = Rewrite(call.Args[i]);
                // Because arguments are converted first, sin(asin(x)) becomes sin((asin(x) *
                // 180/pi) * pi/180), and the two factors cancel.
                if (IsCircular(call.Name) && args.Length == 1)
                    return new CallExpr(call.Name, new Expr[] { E.Mul(new Expr[] { args[0], RadPerDeg }) });
                if (IsInverseCircular(call.Name) && args.Length == 1)
                    return E.Mul(new Expr[] { new CallExpr(call.Name, args), DegPerRad });
                return new CallExpr(call.Name, args);
            }

            return e;
        }
    }
}
