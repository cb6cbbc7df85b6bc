/*
 * Declares the nullable-annotation attribute classes inside this assembly, in the namespaces where
 * the C# compiler looks for them by name. NullableContextAttribute keeps one flag for a whole
 * scope. NullableAttribute keeps a flag array.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public NullableContextAttribute(byte flag)
        {
            Flag = flag;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        public NullableAttribute(byte flag)
        {
            // Wraps the single flag in a one-element array, so both constructors fill
            // NullableFlags the same way.
            NullableFlags = new byte[]{flag};
        }

        public NullableAttribute(byte[] flags)
        {
            NullableFlags = flags;
        }
    }
}

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Has no members and holds no state.
    /// </summary>
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}
