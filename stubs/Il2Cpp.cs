// Stand-in for the Il2CppInterop runtime and Il2CppSystem: objects with a native block whose
// first word is their class pointer, field offsets answered from each class's own field table,
// wrappers that are views of the object already at a pointer, and the collections the game uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    /// <summary>Names the fields of a stand-in class that live in its native block, in order.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal sealed class NativeFieldsAttribute : Attribute
    {
        internal readonly string[] Names;
        internal NativeFieldsAttribute(params string[] names) { Names = names; }
    }

    /// <summary>The native heap of this stand-in runtime: classes, objects and their blocks.</summary>
    internal static class NativeHeap
    {
        internal const int HeaderSize = 16; // class pointer, monitor

        internal sealed class ClassInfo
        {
            public Type Type;
            public IntPtr Ptr;
            public IntPtr Parent;
            public int Size;
            public bool Injected;
            public readonly Dictionary<string, IntPtr> Fields = new Dictionary<string, IntPtr>();
            public readonly List<IntPtr> Methods = new List<IntPtr>();
            public bool MethodsBuilt;
        }

        private static readonly object gate = new object();
        private static readonly Dictionary<Type, ClassInfo> byType = new Dictionary<Type, ClassInfo>();
        internal static readonly Dictionary<IntPtr, ClassInfo> ByPtr = new Dictionary<IntPtr, ClassInfo>();
        internal static readonly Dictionary<IntPtr, int> FieldOffsets = new Dictionary<IntPtr, int>();
        private static readonly Dictionary<IntPtr, Il2CppObjectBase> objects = new Dictionary<IntPtr, Il2CppObjectBase>();

        internal static unsafe IntPtr Alloc(int bytes) => (IntPtr)NativeMemory.AllocZeroed((nuint)bytes);

        internal static ClassInfo ClassOf(Type t)
        {
            lock (gate)
            {
                if (byType.TryGetValue(t, out var info)) return info;
                info = new ClassInfo { Type = t, Ptr = Alloc(64), Size = HeaderSize };
                var parent = t.BaseType;
                if (parent != null && typeof(Il2CppObjectBase).IsAssignableFrom(parent))
                {
                    var p = ClassOf(parent);
                    info.Parent = p.Ptr;
                    info.Size = p.Size;
                }
                var declared = t.IsGenericType ? t.GetGenericTypeDefinition() : t;
                var attr = declared.GetCustomAttribute<NativeFieldsAttribute>(false);
                if (attr != null)
                    foreach (var name in attr.Names)
                    {
                        var handle = Alloc(16);
                        FieldOffsets[handle] = info.Size;
                        info.Fields[name] = handle;
                        info.Size += 8;
                    }
                byType[t] = info;
                ByPtr[info.Ptr] = info;
                return info;
            }
        }

        /// <summary>The offset of a field of t or of one of its parents.</summary>
        internal static int Offset(Type t, string field)
        {
            for (var c = ClassOf(t); c != null; c = c.Parent == IntPtr.Zero ? null : ByPtr[c.Parent])
                if (c.Fields.TryGetValue(field, out var h)) return FieldOffsets[h];
            throw new MissingFieldException(t.Name, field);
        }

        /// <summary>A new zeroed block for an object of type t, with its class pointer in the first word.</summary>
        internal static unsafe IntPtr NewBlock(Type t)
        {
            var info = ClassOf(t);
            var p = Alloc(info.Size);
            *(IntPtr*)p = info.Ptr;
            return p;
        }

        /// <summary>The object that owns the block at p; the given one when the block has none yet.</summary>
        internal static Il2CppObjectBase Adopt(IntPtr p, Il2CppObjectBase candidate)
        {
            lock (gate)
            {
                if (objects.TryGetValue(p, out var owner)) return owner;
                objects[p] = candidate;
                return candidate;
            }
        }

        internal static Il2CppObjectBase At(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            lock (gate) return objects.TryGetValue(p, out var o) ? o : null;
        }

        internal static List<ClassInfo> Classes()
        {
            lock (gate) return new List<ClassInfo>(byType.Values);
        }
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr = NativeHeap.ClassOf(typeof(T)).Ptr;
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }

    /// <summary>The runtime's exported functions that the plug-in calls.</summary>
    public static unsafe class IL2CPP
    {
        private static readonly IntPtr domain = NativeHeap.Alloc(16);
        private static readonly IntPtr assembly = NativeHeap.Alloc(16);
        private static readonly IntPtr image = NativeHeap.Alloc(16);
        private static readonly IntPtr* assemblies = MakeAssemblies();

        private static IntPtr* MakeAssemblies()
        {
            var a = (IntPtr*)NativeHeap.Alloc(8);
            a[0] = assembly;
            return a;
        }

        public static IntPtr il2cpp_class_get_parent(IntPtr klass) =>
            NativeHeap.ByPtr.TryGetValue(klass, out var c) ? c.Parent : IntPtr.Zero;

        public static IntPtr il2cpp_class_get_field_from_name(IntPtr klass, string name) =>
            NativeHeap.ByPtr.TryGetValue(klass, out var c) && c.Fields.TryGetValue(name, out var f) ? f : IntPtr.Zero;

        public static uint il2cpp_field_get_offset(IntPtr field) =>
            NativeHeap.FieldOffsets.TryGetValue(field, out var o) ? (uint)o : 0;

        /// <summary>
        /// The maxGenerations argument is ignored in this stub, and the managed collector runs in
        /// place of the IL2CPP one.
        /// </summary>
        public static void il2cpp_gc_collect(int maxGenerations) => GC.Collect();

        public static IntPtr il2cpp_domain_get() => domain;

        /// <summary>
        /// The stub reports one assembly whatever domain is passed, where the runtime lists every
        /// loaded assembly.
        /// </summary>
        public static IntPtr* il2cpp_domain_get_assemblies(IntPtr d, ref uint size)
        {
            size = 1;
            return assemblies;
        }

        public static IntPtr il2cpp_assembly_get_image(IntPtr a) => a == assembly ? image : IntPtr.Zero;

        public static string il2cpp_image_get_name_(IntPtr i) => i == image ? "Assembly-CSharp.dll" : null;

        // The game's classes are the stand-in assembly's classes in the global namespace.
        private static List<NativeHeap.ClassInfo> GameClasses()
        {
            var r = new List<NativeHeap.ClassInfo>();
            foreach (var t in typeof(IL2CPP).Assembly.GetTypes())
                if (t.Namespace == null && typeof(Il2CppObjectBase).IsAssignableFrom(t) && !t.IsGenericTypeDefinition)
                    r.Add(NativeHeap.ClassOf(t));
            return r;
        }

        public static uint il2cpp_image_get_class_count(IntPtr i) => i == image ? (uint)GameClasses().Count : 0;

        public static IntPtr il2cpp_image_get_class(IntPtr i, uint index)
        {
            var all = GameClasses();
            return i == image && index < all.Count ? all[(int)index].Ptr : IntPtr.Zero;
        }

        // Each method is a block whose first word is its code address.
        private static List<IntPtr> MethodsOf(IntPtr klass)
        {
            if (!NativeHeap.ByPtr.TryGetValue(klass, out var c)) return new List<IntPtr>();
            lock (c)
            {
                if (!c.MethodsBuilt)
                {
                    foreach (var m in c.Type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        if (m.IsAbstract || m.ContainsGenericParameters) continue;
                        var block = NativeHeap.Alloc(16 + IntPtr.Size);
                        *(IntPtr*)block = m.MethodHandle.GetFunctionPointer();
                        *(IntPtr*)(block + 8) = (IntPtr)GCHandle.Alloc(m);
                        c.Methods.Add(block);
                    }
                    c.MethodsBuilt = true;
                }
                return c.Methods;
            }
        }

        /// <summary>
        /// The stub treats iter as a plain index. Each block it returns holds a managed function
        /// pointer and a handle to a MethodInfo, not a native method structure.
        /// </summary>
        public static IntPtr il2cpp_class_get_methods(IntPtr klass, ref IntPtr iter)
        {
            var ms = MethodsOf(klass);
            int next = (int)iter;
            if (next >= ms.Count) return IntPtr.Zero;
            iter = (IntPtr)(next + 1);
            return ms[next];
        }

        public static IntPtr il2cpp_class_get_method_from_name(IntPtr klass, string name, int argsCount)
        {
            foreach (var block in MethodsOf(klass))
            {
                var m = (MethodInfo)GCHandle.FromIntPtr(*(IntPtr*)(block + 8)).Target;
                if (m.Name == name && (argsCount < 0 || m.GetParameters().Length == argsCount)) return block;
            }
            return IntPtr.Zero;
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>
        /// The stub only marks the class as injected and builds no native class, unlike
        /// Il2CppInterop's injector.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => NativeHeap.ClassOf(typeof(T)).Injected = true;

        /// <summary>Types from outside the runtime's own assemblies exist in IL2CPP only once registered.</summary>
        internal static bool IsKnown(Type t) => t.Assembly == typeof(ClassInjector).Assembly || NativeHeap.ClassOf(t).Injected;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        /// <summary>The object's native block.</summary>
        public IntPtr Pointer { get; }

        /// <summary>The object that owns the block: this one, or the one this wrapper is a view of.</summary>
        protected internal Il2CppObjectBase Original { get; }

        protected Il2CppObjectBase()
        {
            Pointer = NativeHeap.NewBlock(GetType());
            Original = NativeHeap.Adopt(Pointer, this);
        }

        /// <summary>Wraps the object already at that pointer.</summary>
        protected Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
            Original = NativeHeap.Adopt(pointer, this);
        }

        /// <summary>
        /// The stub gives back the owning object only when that object already is a T, whereas
        /// Il2CppInterop checks the native class and makes a new T wrapper over the same pointer.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => Original as T;

        protected static int FieldOffset<T>(string name) => NativeHeap.Offset(typeof(T), name);

        protected unsafe int GetInt(int offset) => *(int*)(Pointer + offset);
        protected unsafe void SetInt(int offset, int value) => *(int*)(Pointer + offset) = value;
        protected unsafe IntPtr GetPtr(int offset) => *(IntPtr*)(Pointer + offset);
        protected unsafe void SetPtr(int offset, IntPtr value) => *(IntPtr*)(Pointer + offset) = value;
        protected T GetRef<T>(int offset) where T : Il2CppObjectBase => NativeHeap.At(GetPtr(offset))?.Original as T;
        protected void SetRef(int offset, Il2CppObjectBase value) => SetPtr(offset, value?.Pointer ?? IntPtr.Zero);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> : IEnumerable<T> where T : Il2CppObjectBase
    {
        private readonly T[] items;
        /// <summary>
        /// The stub keeps the caller's managed array rather than copying it into a native array,
        /// and it has no indexer setter, unlike Il2CppInterop's array.
        /// </summary>
        public Il2CppReferenceArray(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int i] => items[i];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Type
    {
        internal readonly System.Type Managed;
        internal Type(System.Type managed) { Managed = managed; }
        public override string ToString() => Managed.Name;
    }

    public static class GC
    {
        public static int CollectionCount(int generation) => System.GC.CollectionCount(generation);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    using Il2CppInterop.Runtime;

    /// <summary>Objects are equal when they share a native block, as in the native collections.</summary>
    internal sealed class PointerComparer<T> : IEqualityComparer<T>
    {
        internal static readonly PointerComparer<T> Instance = new PointerComparer<T>();
        public bool Equals(T a, T b) =>
            a is Il2CppObjectBase x && b is Il2CppObjectBase y ? x.Pointer == y.Pointer : EqualityComparer<T>.Default.Equals(a, b);
        public int GetHashCode(T o) => o is Il2CppObjectBase x ? x.Pointer.GetHashCode() : o == null ? 0 : EqualityComparer<T>.Default.GetHashCode(o);
    }

    /// <summary>
    /// A list whose native block holds _items and _size; for object elements, _items is a native
    /// array whose element i sits at _items + 32 + 8*i and holds the element's pointer.
    /// </summary>
    [NativeFields("_items", "_size")]
    public class List<T> : Object, IEnumerable<T>
    {
        private const int ArrayHeader = 32;
        /// <summary>
        /// Only lists of object elements get a native _items array here. For value elements _items
        /// stays zero and only _size is written, unlike the runtime list, which always has a
        /// backing array.
        /// </summary>
        private static readonly bool objects = typeof(Il2CppObjectBase).IsAssignableFrom(typeof(T));
        private static readonly int itemsAt = FieldOffset<List<T>>("_items");
        private static readonly int sizeAt = FieldOffset<List<T>>("_size");
        private readonly System.Collections.Generic.List<T> items = new System.Collections.Generic.List<T>();
        private int capacity;

        public List() { }

        public int Count => items.Count;

        public T this[int i]
        {
            get => items[i];
            set { items[i] = value; WriteSlot(i); }
        }

        public void Add(T item)
        {
            items.Add(item);
            if (objects && items.Count > capacity) Grow();
            WriteSlot(items.Count - 1);
            SetInt(sizeAt, items.Count);
        }

        public void Insert(int index, T item)
        {
            items.Insert(index, item);
            if (objects && items.Count > capacity) Grow();
            Rewrite(index);
        }

        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
            Rewrite(index);
        }

        public bool Remove(T item)
        {
            int i = IndexOf(item);
            if (i < 0) return false;
            RemoveAt(i);
            return true;
        }

        public int IndexOf(T item)
        {
            for (int i = 0; i < items.Count; i++)
                if (PointerComparer<T>.Instance.Equals(items[i], item)) return i;
            return -1;
        }

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void Clear()
        {
            items.Clear();
            Rewrite(0);
        }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        private unsafe void Grow()
        {
            int cap = Math.Max(4, capacity * 2);
            while (cap < items.Count) cap *= 2;
            var fresh = NativeHeap.Alloc(ArrayHeader + 8 * cap);
            var old = GetPtr(itemsAt);
            if (old != IntPtr.Zero)
            {
                Buffer.MemoryCopy((void*)(old + ArrayHeader), (void*)(fresh + ArrayHeader), 8L * cap, 8L * capacity);
                NativeMemory.Free((void*)old);
            }
            capacity = cap;
            SetPtr(itemsAt, fresh);
        }

        private unsafe void WriteSlot(int i)
        {
            if (!objects) return;
            var arr = GetPtr(itemsAt);
            *(IntPtr*)(arr + ArrayHeader + 8 * i) = items[i] is Il2CppObjectBase o ? o.Pointer : IntPtr.Zero;
        }

        // Writes the slots from index on and clears the one past the end, as the managed list moved them.
        private unsafe void Rewrite(int from)
        {
            if (objects && capacity > 0)
            {
                for (int i = from; i < items.Count; i++) WriteSlot(i);
                if (items.Count < capacity) *(IntPtr*)(GetPtr(itemsAt) + ArrayHeader + 8 * items.Count) = IntPtr.Zero;
            }
            SetInt(sizeAt, items.Count);
        }
    }

    public class HashSet<T> : Object, IEnumerable<T>
    {
        /// <summary>
        /// The contents live only in managed memory. The class names no native fields, so its block
        /// is just the header and native readers see none of the elements, unlike the runtime set.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<T> set = new System.Collections.Generic.HashSet<T>(PointerComparer<T>.Instance);
        public HashSet() { }
        public int Count => set.Count;
        public bool Add(T item) => set.Add(item);
        public bool Remove(T item) => set.Remove(item);
        public bool Contains(T item) => set.Contains(item);
        public void Clear() => set.Clear();
        public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => set.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// The entries live only in managed memory. The block holds no buckets or entries, unlike
        /// the runtime dictionary.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> map =
            new System.Collections.Generic.Dictionary<TKey, TValue>(PointerComparer<TKey>.Instance);
        public Dictionary() { }
        public int Count => map.Count;
        public TValue this[TKey key] { get => map[key]; set => map[key] = value; }
        public void Add(TKey key, TValue value) => map.Add(key, value);
        public bool ContainsKey(TKey key) => map.ContainsKey(key);
        public void Clear() => map.Clear();
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => map.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => map.GetEnumerator();
    }
}
