/*
 * Stand-in for Il2CppInterop's array wrappers: plain managed arrays behind the Il2Cpp array types
 * that the mod's Unity calls take and return.
 */
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract class Il2CppArrayBase<T> : IEnumerable<T>
{
    protected readonly T[] items;
    protected Il2CppArrayBase(T[] items) => this.items = items;
    public int Length => items.Length;
    public T this[int index] { get => items[index]; set => items[index] = value; }
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items;
}

public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
{
    public Il2CppReferenceArray(long size) : base(new T[size]) { }
    public Il2CppReferenceArray(T[] items) : base(items) { }
    public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
}

// struct rather than unmanaged: the stub RaycastHit holds its Collider as a reference.
public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
{
    public Il2CppStructArray(long size) : base(new T[size]) { }
    public Il2CppStructArray(T[] items) : base(items) { }
    public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
}
