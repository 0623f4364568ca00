/*
 * An attribute that can be applied once per module, is not inherited, and stores the single
 * integer passed to its constructor as Version.
 */
namespace System.Runtime.CompilerServices
{
    /// <summary>RefSafetyRules attribute</summary>
    [global::System.AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        /// <summary>Initialize RefSafetyRulesAttribute</summary>
        public RefSafetyRulesAttribute(int a)
        {
            this.Version = a;
        }
    }
}
