using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>Embedded attribute</summary>
    [global::System.AttributeUsage(
        AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate,
        AllowMultiple = false, Inherited = false)]
    internal sealed class EmbeddedAttribute : Attribute { }
}
