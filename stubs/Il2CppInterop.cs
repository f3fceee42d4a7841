// Stand-in for the IL2CPP interop runtime (Il2CppInterop): every wrapped object gets a unique
// native pointer in a registry, and class pointers are handed out per managed type.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next = 0x10000;
        internal static readonly SortedDictionary<IntPtr, Il2CppObjectBase> Registry = new SortedDictionary<IntPtr, Il2CppObjectBase>();

        public IntPtr Pointer { get; }
        public bool WasCollected => !Registry.ContainsKey(Pointer);

        public Il2CppObjectBase()
        {
            Pointer = new IntPtr(_next += 16);
            Registry[Pointer] = this;
        }

        /// <summary>
        /// Both methods are purely managed here: TryCast is a plain as-cast and GetIl2CppType gives
        /// a System.Type. Il2CppInterop's TryCast checks the native class and creates a new wrapper
        /// of T, and its GetIl2CppType returns an Il2CppSystem.Type.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public Type GetIl2CppType() => GetType();
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : Il2CppObjectBase
    {
        readonly T[] _items;
        public Il2CppReferenceArray(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new Il2CppReferenceArray<T>(items);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        static readonly Dictionary<Type, IntPtr> _classes = new Dictionary<Type, IntPtr>();

        internal static IntPtr ClassOf(Type t)
        {
            if (!_classes.TryGetValue(t, out var p)) _classes[t] = p = new IntPtr(0x7000000 + _classes.Count * 8 + 8);
            return p;
        }

        public static IntPtr il2cpp_object_get_class(IntPtr obj)
            => Il2CppObjectBase.Registry.TryGetValue(obj, out var o) ? ClassOf(o.GetType()) : IntPtr.Zero;
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr => IL2CPP.ClassOf(typeof(T));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
