/*
 * Holds the fixed vocabulary of the formula language. Constants maps a constant's name to its
 * value and an optional display name. FnTable keeps each function name with inclusive
 * argument-count bounds and a category. FnTable fills its dictionary once, and both lookups ignore
 * case, so callers can pass a name exactly as typed.
 */
using System;
using System.Collections.Generic;

namespace MathFunctionPlotter.Engine
{
    // Recognised constants. "e" is always Euler's number.
    public static class Constants
    {
        public static bool TryGetValue(string name, out double value, out string display)
        {
            // Every out parameter must be set on each path, so display starts as null and stays
            // null for infinity and for unknown names; value becomes 0 on failure.
            display = null;
            // Lower-casing first makes PI and Pi match pi, and Π match π.
            switch (name.ToLowerInvariant())
            {
                case "pi": case "π": value = Math.PI;              display = "pi"; return true;
                case "e":            value = Math.E;               display = "e";  return true;
                case "tau":          value = 2.0 * Math.PI;        display = "tau"; return true;
                // Both spellings give positive infinity with no display name.
                case "infinity":  case "inf": value = double.PositiveInfinity; return true;
                default: value = 0; return false;
            }
        }
    }

    // A function name with its allowed argument count and category.
    public sealed class FnInfo
    {
        public readonly string Name;
        /// <summary>
        /// Inclusive bounds on how many arguments a call may take: log allows 1 or 2, and min and
        /// max allow 2 to 32.
        /// </summary>
        public readonly int MinArgs, MaxArgs;
        public readonly FnCat Cat;
        public FnInfo(string name, int minArgs, int maxArgs, FnCat cat)
        {
            Name = name; MinArgs = minArgs; MaxArgs = maxArgs; Cat = cat;
        }
    }

    // The full list of functions the language recognises. Names are case-insensitive.
    public static class FnTable
    {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so SIN and Sin find the entry registered as sin,
        /// whose Name keeps the lower-case spelling.
        /// </summary>
        private static readonly Dictionary<string, FnInfo> Map =
            new Dictionary<string, FnInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs once before the first use of FnTable, so the map is full before any lookup.
        /// </summary>
        static FnTable()
        {
            Register("sin",   1, 1, FnCat.Trig);   Register("cos",   1, 1, FnCat.Trig);
            Register("tan",   1, 1, FnCat.Trig);   Register("cot",   1, 1, FnCat.Trig);
            Register("sec",   1, 1, FnCat.Trig);   Register("csc",   1, 1, FnCat.Trig);
            Register("asin",  1, 1, FnCat.ATrig);  Register("acos",  1, 1, FnCat.ATrig);
            Register("atan",  1, 1, FnCat.ATrig);  Register("acot",  1, 1, FnCat.ATrig);
            Register("asec",  1, 1, FnCat.ATrig);  Register("acsc",  1, 1, FnCat.ATrig);
            Register("sinh",  1, 1, FnCat.Hyp);    Register("cosh",  1, 1, FnCat.Hyp);
            Register("tanh",  1, 1, FnCat.Hyp);    Register("asinh", 1, 1, FnCat.AHyp);
            Register("acosh", 1, 1, FnCat.AHyp);   Register("atanh", 1, 1, FnCat.AHyp);
            Register("exp",   1, 1, FnCat.Exp);    Register("ln",    1, 1, FnCat.Log);
            Register("log",   1, 2, FnCat.Log);    Register("log10", 1, 1, FnCat.Log);
            Register("log2",  1, 1, FnCat.Log);
            Register("sqrt",  1, 1, FnCat.Alg);    Register("root",  2, 2, FnCat.Alg);
            Register("pow",   2, 2, FnCat.Alg);
            Register("abs",   1, 1, FnCat.Abs);
            Register("floor", 1, 1, FnCat.Step);   Register("ceil",  1, 1, FnCat.Step);
            // ceiling and sgn are second spellings of ceil and sign; each has its own entry and
            // its own Name.
            Register("ceiling", 1, 1, FnCat.Step); Register("round", 1, 1, FnCat.Step);
            Register("trunc", 1, 1, FnCat.Step);   Register("sign",  1, 1, FnCat.Step);
            Register("sgn",   1, 1, FnCat.Step);
            Register("min",   2, 32, FnCat.Nondiff); Register("max", 2, 32, FnCat.Nondiff);
            Register("factorial", 1, 1, FnCat.Ext);
            Register("gamma",     1, 1, FnCat.Ext);
            Register("digamma",   1, 1, FnCat.Ext);
            // "sign" already registered; kept here so the file reads as a list.
            Register("sign", 1, 1, FnCat.Step);
        }

        private static void Register(string name, int min, int max, FnCat cat)
        {
            // Indexer assignment replaces an existing entry instead of throwing, so a name
            // registered twice keeps the last FnInfo.
            Map[name] = new FnInfo(name, min, max, cat);
        }

        public static bool TryGet(string name, out FnInfo info)
        {
            return Map.TryGetValue(name, out info);
        }

        // Is this name any kind of function? Used only to phrase a clearer
        // error when a function name is used without parentheses.
        public static bool IsFunction(string name)
        {
            FnInfo info;
            return Map.TryGetValue(name, out info);
        }
    }
}
