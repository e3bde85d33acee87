/*
 * Stand-in for Il2CppInterop's object base and the Il2CppSystem types the mod touches. Here every
 * object is a plain managed one, so casts are managed casts; a cast to an interface proxy class
 * (such as IGrippable) wraps the object as the real interop does with a pointer.
 */
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase
        {
            if (this is T same) return same;
            // Interface proxies are built around the object they stand for.
            if (typeof(T).GetConstructor(new[] { typeof(Il2CppObjectBase) }) is { } proxy) return (T)proxy.Invoke(new object[] { this });
            throw new InvalidCastException($"{GetType().Name} is not {typeof(T).Name}");
        }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    public sealed class Nullable<T> : Object where T : struct
    {
        public Nullable() { }
        public Nullable(T value) { Value = value; HasValue = true; }
        public bool HasValue { get; }
        public T Value { get; }
    }
}
