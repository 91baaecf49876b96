/*
 * Stand-in for Il2CppInterop, which wraps the game's IL2CPP objects for managed plug-ins. Every
 * object has a native Pointer (here a number unique to the object), casts go through TryCast,
 * and Il2Cpp arrays and lists wrap managed ones.
 */
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer = 0x10000;

        public Il2CppObjectBase()
            : this(NewPointer())
        {
        }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
        }

        public IntPtr Pointer { get; }

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;

        /// <summary>The IL2CPP type; the managed type answers for it here.</summary>
        public Type GetIl2CppType() => GetType();

        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _lastPointer, 16));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items)
        {
            Items = items;
        }

        internal T[] Items { get; }

        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class HideFromIl2CppAttribute : Attribute
    {
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item) => _items.Add(item);
    }
}
