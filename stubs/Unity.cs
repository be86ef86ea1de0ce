// Stand-in for UnityEngine (with Rendering, HighDefinition, Scripting and Profiling): the types
// and members the plug-in and the stand-in game call, and a plain engine: live objects, a frame
// loop calling FixedUpdate, Update, LateUpdate and OnGUI (Layout, then Repaint), the keyboard,
// and GUI remembering what it drew. Heap and collection figures come from the .NET runtime.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Imitates UnityEngine as a small in-process engine: creating an Object marks it alive and
    /// registers it, attaching a Behaviour that has FixedUpdate, Update, LateUpdate or OnGUI
    /// enrolls it, and Engine.Frame calls those methods, with all engine state held in static
    /// collections under one lock.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum EventType { Layout = 8, Repaint = 7 }
    public enum KeyCode { None = 0, Escape = 27, Space = 32, Z = 122, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    /// <summary>Empty: named by the plug-in's using alias only.</summary>
    public static class Debug { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Application
    {
        private static readonly Dictionary<LogType, StackTraceLogType> stackTraces = new Dictionary<LogType, StackTraceLogType>();
        public static string version => "1.0-stand-in";
        public static string unityVersion => "2021.3-stand-in";
        /// <summary>
        /// Only stored here, because the frame loop never waits; Unity paces frames to this rate.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        public static StackTraceLogType GetStackTraceLogType(LogType type) =>
            stackTraces.TryGetValue(type, out var t) ? t : StackTraceLogType.ScriptOnly;
        public static void SetStackTraceLogType(LogType type, StackTraceLogType stackTraceType) => stackTraces[type] = stackTraceType;
    }

    public static class SystemInfo
    {
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture + " CPU";
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// Fixed at 0 here, whereas Unity reports the processor's frequency in MHz.
        /// </summary>
        public static int processorFrequency => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string graphicsDeviceName => "none (no renderer in the stand-in engine)";
        /// <summary>
        /// Fixed at 0 here, whereas Unity reports the graphics device's memory in MB.
        /// </summary>
        public static int graphicsMemorySize => 0;
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height are fixed at 1920 by 1080 here, whereas Unity gives the current
        /// resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static FullScreenMode fullScreenMode => FullScreenMode.Windowed;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        /// <summary>
        /// Always 0 here, whereas Unity returns the index of the quality level in use.
        /// </summary>
        public static int GetQualityLevel() => 0;
    }

    [NativeFields("m_CachedPtr")]
    public class Object : Il2CppSystem.Object
    {
        private static readonly int cachedPtrAt = FieldOffset<Object>("m_CachedPtr");
        private string objectName;

        public Object() { Engine.Register(this); }

        public Object(IntPtr pointer) : base(pointer)
        {
            if (Original == this) Engine.Register(this);
        }

        internal bool Alive => GetPtr(cachedPtrAt) != IntPtr.Zero;
        internal void SetAlive(bool alive) => SetPtr(cachedPtrAt, alive ? Pointer + 8 : IntPtr.Zero);

        public virtual string name
        {
            get => ((Object)Original).objectName;
            set => ((Object)Original).objectName = value;
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Records any object's pointer without a check; Unity keeps only root GameObjects, and
        /// components on them, across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => Engine.Persistent.Add(target.Pointer);

        /// <summary>
        /// Takes effect at once here; Unity destroys the object only after the current Update loop,
        /// so it stays usable until then.
        /// </summary>
        public static void Destroy(Object obj) => Engine.Unregister(obj.Original as Object);

        /// <summary>Live objects of the type; without includeInactive, only those on active GameObjects.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type, bool includeInactive = false) =>
            new Il2CppReferenceArray<Object>(Engine.Live(type.Managed, includeInactive));
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag; Unity also calls OnEnable or OnDisable on the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component
        {
            if (!ClassInjector.IsKnown(typeof(T)))
                throw new InvalidOperationException($"Type {typeof(T).FullName} is not registered in IL2CPP");
            T c;
            if (typeof(T).Assembly == typeof(GameObject).Assembly) c = (T)Activator.CreateInstance(typeof(T), true);
            else c = (T)Activator.CreateInstance(typeof(T), Il2CppInterop.Runtime.NativeHeap.NewBlock(typeof(T)));
            c.Attach(this);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in Components)
                if (c is T t) return t;
            return null;
        }
    }

    public class Component : Object
    {
        private GameObject owner;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        internal void Attach(GameObject go)
        {
            owner = go;
            go.Components.Add(this);
            // Only the four callbacks that Find looks up ever run here; Awake, OnEnable and Start,
            // which Unity calls on an added behaviour, are never called.
            Engine.Started(this);
        }

        public GameObject gameObject => ((Component)Original).owner;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        /// <summary>
        /// A plain property here: setting it moves nothing and position ignores it, whereas in
        /// Unity position is in world space and follows the parent.
        /// </summary>
        public Transform parent { get; set; }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled
        {
            get => ((Behaviour)Original).isEnabled;
            set => ((Behaviour)Original).isEnabled = value;
        }

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Engine.MainCamera();
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public LightShadows shadows { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>No camera renders here: a renderer counts as seen while it is enabled on an active object.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class Rigidbody : Component
    {
        public bool sleeping { get; set; }
        public bool IsSleeping() => sleeping;
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        private static readonly GUISkin defaultSkin = new GUISkin();
        internal static readonly List<string> Drawing = new List<string>();

        /// <summary>The labels of the last frame that drew any.</summary>
        public static IReadOnlyList<string> LastDrawn { get; internal set; } = Array.Empty<string>();

        public static GUISkin skin
        {
            get
            {
                if (Event.current == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
                return defaultSkin;
            }
        }

        public static void Box(Rect position, string text) => Draw(text);
        public static void Label(Rect position, string text, GUIStyle style) => Draw(text);

        private static void Draw(string text)
        {
            if (Event.current == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
            if (Event.current.type == EventType.Repaint && !string.IsNullOrEmpty(text)) Drawing.Add(text);
        }
    }

    /// <summary>
    /// The stand-in engine: the live objects and the frame loop. The host presses keys and runs
    /// frames; everything else happens in the behaviours' own callbacks.
    /// </summary>
    public static class Engine
    {
        private sealed class Callbacks
        {
            public Action<object> FixedUpdate, Update, LateUpdate, OnGUI;
        }

        private static readonly object gate = new object();
        private static readonly List<Object> live = new List<Object>();
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Camera> cameras = new List<Camera>();
        private static readonly Dictionary<System.Type, Callbacks> callbacks = new Dictionary<System.Type, Callbacks>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static float lastFrame = -1, fixedTime;
        internal static readonly HashSet<IntPtr> Persistent = new HashSet<IntPtr>();

        /// <summary>Exceptions that escaped a callback; the engine logs them and goes on, as Unity does.</summary>
        public static event Action<string> ErrorLogged;

        internal static void Register(Object o)
        {
            o.SetAlive(true);
            lock (gate)
            {
                live.Add(o);
                if (o is Camera c) cameras.Add(c);
            }
        }

        internal static void Unregister(Object o)
        {
            if (o == null) return;
            o.SetAlive(false);
            lock (gate)
            {
                live.Remove(o);
                if (o is Camera cam) cameras.Remove(cam);
                if (o is Behaviour b) behaviours.Remove(b);
                if (o is GameObject go)
                    foreach (var c in go.Components.ToArray()) Unregister(c);
            }
        }

        internal static void Started(Component c)
        {
            if (c is not Behaviour b) return;
            var t = b.GetType();
            lock (gate)
            {
                if (!callbacks.TryGetValue(t, out var cb)) callbacks[t] = cb = Find(t);
                if (cb.FixedUpdate != null || cb.Update != null || cb.LateUpdate != null || cb.OnGUI != null)
                    behaviours.Add(b);
            }
        }

        private static Callbacks Find(System.Type t)
        {
            Action<object> get(string name)
            {
                for (var c = t; c != null && c != typeof(MonoBehaviour); c = c.BaseType)
                {
                    var m = c.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                    if (m != null) return o => m.Invoke(o, null);
                }
                return null;
            }
            return new Callbacks { FixedUpdate = get("FixedUpdate"), Update = get("Update"), LateUpdate = get("LateUpdate"), OnGUI = get("OnGUI") };
        }

        internal static Object[] Live(System.Type type, bool includeInactive)
        {
            lock (gate)
                return live.Where(o => type.IsInstanceOfType(o) && (includeInactive || Active(o))).ToArray();
        }

        // Kept apart from the live objects, as Unity does, so finding the main camera is cheap.
        internal static Camera MainCamera()
        {
            // Tags are ignored here, so the first enabled camera on an active object is main;
            // Unity picks the first enabled camera tagged MainCamera.
            lock (gate) return cameras.FirstOrDefault(c => c.enabled && Active(c));
        }

        private static bool Active(Object o) => o switch
        {
            GameObject go => go.activeInHierarchy,
            Component c => c.gameObject != null && c.gameObject.activeInHierarchy,
            _ => true,
        };

        /// <summary>Loading a scene destroys every GameObject not kept with DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (var go in Live(typeof(GameObject), true))
                if (!Persistent.Contains(go.Pointer)) Unregister(go);
        }

        /// <summary>The key counts as pressed during the next frame.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);

        /// <summary>Runs one frame: fixed steps for the time passed, Update, LateUpdate, then OnGUI.</summary>
        public static void Frame()
        {
            float now = Time.realtimeSinceStartup;
            float dt = lastFrame < 0 ? 1f / 60f : now - lastFrame;
            lastFrame = now;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = Math.Min(dt, Time.maximumDeltaTime);
            Time.frameCount++;
            Input.Down.Clear();
            Input.Down.UnionWith(pressed);
            pressed.Clear();

            fixedTime += Time.deltaTime;
            while (fixedTime >= Time.fixedDeltaTime)
            {
                fixedTime -= Time.fixedDeltaTime;
                Run(c => c.FixedUpdate);
            }
            Run(c => c.Update);
            Run(c => c.LateUpdate);

            GUI.Drawing.Clear();
            Event.current = new Event { type = EventType.Layout };
            Run(c => c.OnGUI);
            Event.current = new Event { type = EventType.Repaint };
            Run(c => c.OnGUI);
            Event.current = null;
            if (GUI.Drawing.Count > 0) GUI.LastDrawn = GUI.Drawing.ToArray();
        }

        private static void Run(Func<Callbacks, Action<object>> pick)
        {
            Behaviour[] now;
            lock (gate) now = behaviours.ToArray();
            foreach (var b in now)
            {
                var call = pick(callbacks[b.GetType()]);
                if (call == null || !b.isActiveAndEnabled) continue;
                try { call(b); }
                catch (TargetInvocationException e)
                {
                    ErrorLogged?.Invoke($"{b.GetType().Name}: {e.InnerException}");
                }
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, Vulkan = 21 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum ShadowUpdateMode { EveryFrame = 0, OnEnable = 1, OnDemand = 2 }

    public sealed class HDAdditionalLightData : MonoBehaviour
    {
        /// <summary>HDRP's default: shadows never fade.</summary>
        public float shadowFadeDistance { get; set; } = 10000f;
        public ShadowUpdateMode shadowUpdateMode { get; set; } = ShadowUpdateMode.EveryFrame;
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled = 0, Enabled = 1, Manual = 2 }
        /// <summary>
        /// Fixed values here, and GCMode has no setter; in Unity these follow the player settings,
        /// and GCMode can be set.
        /// </summary>
        public static bool isIncremental => true;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3_000_000;
        public static Mode GCMode => Mode.Enabled;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() => System.GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => System.GC.GetGCMemoryInfo().TotalCommittedBytes;
    }
}
