/*
 * Declares an attribute that holds a byte array of flags. It cannot repeat on one target and is
 * not inherited.
 */
namespace System.Runtime.CompilerServices;

[global::System.AttributeUsage(
    global::System.AttributeTargets.Class | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Parameter | global::System.AttributeTargets.ReturnValue | global::System.AttributeTargets.GenericParameter,
    AllowMultiple = false,
    Inherited = false)]
internal sealed class NullableAttribute : global::System.Attribute
{
    public readonly byte[] NullableFlags;

    /// <summary>
    /// A single byte is wrapped in a one-element array, while an array argument is stored as the
    /// same array.
    /// </summary>
    public NullableAttribute(byte a) => NullableFlags = new byte[] { a };
    public NullableAttribute(byte[] a) => NullableFlags = a;
}
