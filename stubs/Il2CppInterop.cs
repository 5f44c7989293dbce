// Stand-in for Il2CppInterop's runtime, which wraps the game's native objects for .NET code: here every object is a
// plain .NET one, and its Pointer a number that no other object has (as a native object's address is).
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _objects;

        public Il2CppObjectBase() => Pointer = (IntPtr)Interlocked.Increment(ref _objects);

        public IntPtr Pointer { get; }

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] _items;

        public Il2CppStructArray(long size) => _items = new T[size];

        public int Length => _items.Length;

        public Span<T> AsSpan() => _items;
    }

    public sealed class Il2CppReferenceArray<T> where T : Il2CppObjectBase
    {
        private readonly T[] _items;

        public Il2CppReferenceArray(T[] arr) => _items = arr;

        public int Length => _items.Length;

        public T this[int index] => _items[index];
    }
}
