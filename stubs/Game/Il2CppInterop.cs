/*
 * Stand-in for Il2CppInterop and the Il2Cpp list: every object gets its own native pointer, a
 * wrapper made from a pointer stands for the object behind it, and TryCast finds that object.
 */
namespace Il2CppInterop.Runtime
{
    /// <summary>The objects behind the native pointers handed out so far.</summary>
    public static class Il2CppObjectPool
    {
        private static readonly Dictionary<IntPtr, WeakReference<object>> Objects = new();
        private static long _next = 0x10000;

        /// <summary>A new pointer for a new object.</summary>
        public static IntPtr Register(object owner)
        {
            var pointer = new IntPtr(Interlocked.Add(ref _next, 16));
            lock (Objects) Objects[pointer] = new WeakReference<object>(owner);
            return pointer;
        }

        public static object? Get(IntPtr pointer)
        {
            lock (Objects) return Objects.TryGetValue(pointer, out var weak) && weak.TryGetTarget(out var o) ? o : null;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        protected Il2CppObjectBase() => Pointer = Runtime.Il2CppObjectPool.Register(this);

        /// <summary>Wraps the object that already lives behind this pointer.</summary>
        protected Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        public IntPtr Pointer { get; protected set; }

        /// <summary>The object behind this pointer when it is a T, else null.</summary>
        public T? TryCast<T>() where T : class => Runtime.Il2CppObjectPool.Get(Pointer) as T;

        /// <summary>A copy of the object gets its own pointer.</summary>
        protected void Renew() => Pointer = Runtime.Il2CppObjectPool.Register(this);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public bool Remove(T item) => _items.Remove(item);
    }
}
