// Stand-in for Il2CppInterop and Il2CppSystem: type registration (a no-op here), delegate conversion, struct arrays, ArraySegment.
using System;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>
        /// Empty body: unlike Il2CppInterop, which registers the managed type with the IL2CPP
        /// runtime, this does nothing.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Rebinds the delegate to the target delegate type.</summary>
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] _a;
        public Il2CppStructArray(T[] a) { _a = a ?? Array.Empty<T>(); }
        public Il2CppStructArray(long size) { _a = new T[size]; }
        public int Length => _a.Length;
        public T this[int i] { get => _a[i]; set => _a[i] = value; }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
        public static implicit operator T[](Il2CppStructArray<T> a) => a?._a;
    }
}

namespace Il2CppSystem
{
    public struct ArraySegment<T>
    {
        public T[] Array { get; }
        public int Offset { get; }
        public int Count { get; }
        public ArraySegment(T[] array, int offset, int count) { Array = array; Offset = offset; Count = count; }
    }
}
