/*
 * Defines the node kinds of an expression tree and gives each a structural string key. Equality,
 * hashing and memoisation all rest on that key. Each node builds its key from its children's keys,
 * so two trees are equal exactly when their kinds, child order and leaf keys match; nothing is
 * rewritten algebraically here. DependsOn walks the same structure to report whether a variable
 * name occurs below a node. Number leaves also hand out their double value through IsNumeric,
 * which every other node kind answers with false.
 */
using System;
using System.Globalization;
using System.Text;

namespace MathFunctionPlotter.Engine
{
    /// <summary>
    /// Immutable symbolic expression tree. Every node knows how to express itself as a
    /// canonical key, and numeric leaves carry an optional exact rational.
    /// </summary>
    public abstract class Expr
    {
        /// <summary>
        /// Cache for Key, filled by BuildKey on the first read and reused afterwards, so a child
        /// array edited after that read would leave the cached key out of date.
        /// </summary>
        private string _key;

        /// <summary>
        /// Must differ for structurally different nodes, because Equals and GetHashCode depend on
        /// it alone.
        /// </summary>
        protected abstract string BuildKey();

        /// <summary>
        /// Implementations recurse into every child and compare names case-insensitively at VarExpr
        /// leaves.
        /// </summary>
        public abstract bool DependsOn(string variable);

        /// <summary>Canonical string form, suitable for memoisation.</summary>
        public string Key { get { return _key ?? (_key = BuildKey()); } }

        /// <summary>
        /// Equality is structural through Key, not by reference, and order counts: x+y and y+x key
        /// as A(v:x|v:y) and A(v:y|v:x), so they are unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var o = obj as Expr;
            return o != null && o.Key == Key;
        }
        public override int GetHashCode() { return Key.GetHashCode(); }
        public bool SameAs(Expr other) { return other != null && other.Key == Key; }

        /// <summary>True when this is a numeric leaf constant with no further structure.</summary>
        public virtual bool IsNumeric(out double value) { value = 0; return false; }

        /// <summary>
        /// Accepts null and reports false with value 0 instead of throwing.
        /// </summary>
        public static bool IsNumeric(Expr e, out double value)
        {
            if (e == null) { value = 0; return false; }
            return e.IsNumeric(out value);
        }
    }

    /// <summary>Numeric leaf holding a floating-point value; may also carry its exact rational form and original display text.</summary>
    public sealed class NumExpr : Expr
    {
        public readonly double Value;
        public readonly Rational Exact;  // null when the literal has no closed decimal expansion
        public readonly string Display; // original literal text for number-like atoms (sets etc.)

        public static readonly NumExpr Zero   = new NumExpr(0.0, new Rational(0, 1), null);
        public static readonly NumExpr One    = new NumExpr(1.0, new Rational(1, 1), null);
        public static readonly NumExpr NegOne = new NumExpr(-1.0, new Rational(-1, 1), null);
        public static readonly NumExpr Two    = new NumExpr(2.0, new Rational(2, 1), null);

        /// <summary>
        /// Tries to recover an exact rational, so new NumExpr(2.5) gets Exact 5/2 and key n:5/2. A
        /// value that TryFromDouble rejects keeps Exact null and is keyed by its double text.
        /// </summary>
        public NumExpr(double value)
        {
            Value = value;
            Rational r; if (Rational.TryFromDouble(value, out r)) Exact = r;
        }

        public NumExpr(double value, Rational exact) : this(value, exact, null) { }

        public NumExpr(double value, Rational exact, string display)
        {
            Value = value;
            Display = display;
            // A supplied exact value wins. Otherwise one is derived only when there is no display
            // text, so a displayed atom without an exact form is keyed by its double value;
            // Display itself never enters the key.
            if (exact != null) Exact = exact;
            else
            {
                Rational r; if (display == null && Rational.TryFromDouble(value, out r)) Exact = r;
            }
        }

        protected override string BuildKey()
        {
            // Exact numbers key by their reduced fraction, so 0.5 and 1/2 share n:1/2. Other
            // numbers use round-trip formatting with the invariant culture, so the key does not
            // change with locale.
            if (Exact != null) return "n:" + Exact.ToString();
            return "f:" + Value.ToString("R", CultureInfo.InvariantCulture);
        }
        public override bool DependsOn(string variable) { return false; }
        public override bool IsNumeric(out double value) { value = Value; return true; }
    }

    /// <summary>Symbolic variable leaf (e.g. x, y, a); names compare case-insensitively.</summary>
    public sealed class VarExpr : Expr
    {
        public readonly string Name;
        public VarExpr(string name) { Name = name; }
        /// <summary>
        /// The key keeps the name's case, so X and x are unequal nodes even though DependsOn treats
        /// them as one variable.
        /// </summary>
        protected override string BuildKey() { return "v:" + Name; }
        public override bool DependsOn(string variable)
        {
            return string.Equals(Name, variable, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Sum node: Terms[0] + Terms[1] + ... + Terms[n].</summary>
    public sealed class AddExpr : Expr
    {
        public readonly Expr[] Terms;
        public AddExpr(Expr[] terms) { Terms = terms; }

        protected override string BuildKey()
        {
            // Keys of terms are joined by '|' inside A(...): 2 + x gives A(n:2|v:x).
            var sb = new StringBuilder("A(");
            for (int i = 0; i < Terms.Length; i++)
            {
                if (i > 0) sb.Append('|');
                sb.Append(Terms[i].Key);
            }
            return sb.Append(')').ToString();
        }
        public override bool DependsOn(string variable)
        {
            for (int i = 0; i < Terms.Length; i++) if (Terms[i].DependsOn(variable)) return true;
            return false;
        }
    }

    /// <summary>Product node: Factors[0] * Factors[1] * ...</summary>
    public sealed class MulExpr : Expr
    {
        public readonly Expr[] Factors;
        public MulExpr(Expr[] factors) { Factors = factors; }

        protected override string BuildKey()
        {
            // Same scheme with '*' inside M(...): 3*x gives M(n:3*v:x).
            var sb = new StringBuilder("M(");
            for (int i = 0; i < Factors.Length; i++)
            {
                if (i > 0) sb.Append('*');
                sb.Append(Factors[i].Key);
            }
            return sb.Append(')').ToString();
        }
        public override bool DependsOn(string variable)
        {
            for (int i = 0; i < Factors.Length; i++) if (Factors[i].DependsOn(variable)) return true;
            return false;
        }
    }

    /// <summary>Power node: Base^Exponent (exponent may be symbolic).</summary>
    public sealed class PowExpr : Expr
    {
        public readonly Expr Base, Exponent;
        public PowExpr(Expr b, Expr e) { Base = b; Exponent = e; }
        /// <summary>
        /// x^2 keys as P(v:x,n:2).
        /// </summary>
        protected override string BuildKey() { return "P(" + Base.Key + "," + Exponent.Key + ")"; }
        public override bool DependsOn(string variable) { return Base.DependsOn(variable) || Exponent.DependsOn(variable); }
    }

    /// <summary>Function-call node; Args hold the call operands.</summary>
    public sealed class CallExpr : Expr
    {
        public readonly string Name;
        public readonly Expr[] Args;
        public CallExpr(string name, Expr[] args) { Name = name; Args = args; }

        protected override string BuildKey()
        {
            // The name is kept verbatim, so sin and SIN calls get different keys; sin(x) keys as
            // C(sin,v:x).
            var sb = new StringBuilder("C(").Append(Name);
            for (int i = 0; i < Args.Length; i++) sb.Append(',').Append(Args[i].Key);
            return sb.Append(')').ToString();
        }
        public override bool DependsOn(string variable)
        {
            for (int i = 0; i < Args.Length; i++) if (Args[i].DependsOn(variable)) return true;
            return false;
        }
    }
}
