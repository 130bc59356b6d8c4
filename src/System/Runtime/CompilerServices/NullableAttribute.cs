/*
 * Two internal attributes that carry nullability flags: NullableAttribute holds a byte array of
 * flags, and NullableContextAttribute holds a single byte. Each may appear at most once on a
 * target and is not inherited by derived types.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte value)
        {
            // A single value is wrapped in a one-element array, so readers always see
            // NullableFlags as an array.
            NullableFlags = new byte[] { value };
        }

        // Flag per item
        public NullableAttribute(byte[] value)
        {
            // The caller's array is stored by reference, not copied.
            NullableFlags = value;
        }
    }

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte value)
        {
            Flag = value;
        }
    }
}
