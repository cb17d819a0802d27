// Stand-in for Il2CppInterop, the bridge through which the mod sees the game's IL2CPP objects: the
// native pointer of each object, and the arrays that the engine hands back.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer;

        /// <summary>Unique to each object and the same for its whole life.</summary>
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref _nextPointer));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A read-only array of engine objects.</summary>
    public class Il2CppArrayBase<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items)
        {
            _items = items;
        }

        public int Length => _items.Length;

        public T this[int index] => _items[index];

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?._items;
    }
}
