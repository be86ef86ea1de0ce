using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace SODPerformance
{
    /// <summary>
    /// Hostless core. Whichever host calls in first claims the process; later callers find
    /// the claim already made and return.
    /// </summary>
    public static class Mod
    {
        // Stored as AppDomain data so every loaded copy of this assembly sees the same claim.
        private const string ClaimKey = "com.selrilin.sod.performance.running";

        private static readonly object claimLock = new object();

        /// <summary>The host that claimed the process, or empty when none has.</summary>
        public static string RunningHost =>
            System.AppDomain.CurrentDomain.GetData(ClaimKey) as string ?? "";

        /// <returns>true for the host that gets to run; false means something else got here first.</returns>
        public static bool TryClaim(string host)
        {
            // The read and the write share one lock, so two callers in this copy cannot both find
            // no claim and both take it.
            lock (claimLock)
            {
                // Any string counts as a claim, whichever host wrote it.
                if (System.AppDomain.CurrentDomain.GetData(ClaimKey) is string) return false;
                // The value names the winning host and the path of the claiming copy, and
                // RunningHost reports it.
                System.AppDomain.CurrentDomain.SetData(ClaimKey, host + ": " + typeof(Mod).Assembly.Location);
                return true;
            }
        }

        /// <param name="harmony">Optional Harmony instance; a new one is created when null.</param>
        public static void Start(ManualLogSource log, ConfigFile config, string host, Harmony harmony = null)
        {
            // The log and config are set before any install below, because the installs read
            // PerfConfig and log through Plugin.L.
            Plugin.L = log;
            Plugin.Host = host;
            PerfConfig.Bind(config);
            // Start must run on the game's main thread. The breaker lookup compares against this
            // id to decide whether its fast path may run.
            LoadProfiler.MainThreadId = System.Environment.CurrentManagedThreadId;
            Sampler.CaptureMainThread();

            harmony ??= new Harmony("com.selrilin.sod.performance");
            Plugin.Harmony = harmony;

            LoadProfiler.Install(harmony);
            // Config values are read only here, so switching one on later does not install its
            // patch.
            if (PerfConfig.CullingCache.Value) CullingCache.Install(harmony);
            if (PerfConfig.DeferSoundOcclusion.Value) SoundOcclusionDefer.Install(harmony);
            if (PerfConfig.FastPresetCompareOn.Value) FastPresetCompare.Install();
            if (PerfConfig.FastBreakerLookup.Value) BreakerLookup.Install(harmony);
            RoomHideDefer.Install(harmony);
            if (PerfConfig.AiFrameBudgetMs.Value > 0) AiTimeBudget.Install(harmony);
            if (PerfConfig.StaggerFarMovement.Value) MovementStagger.Install(harmony);

            if (PerfConfig.ProfilerEnabled.Value)
            {
                Profiler.Install(harmony, PerfConfig.ProfilePerInstanceUpdates.Value);
                if (PerfConfig.CatchAiSpikes.Value)
                    AiSpikes.Install(harmony, PerfConfig.CatchMovementSpikes.Value);
            }
            if (PerfConfig.SamplingProfiler.Value) Sampler.Start();

            // This must run before CreateRunner, whose AddComponent needs PerfRunner known to
            // IL2CPP.
            ClassInjector.RegisterTypeInIl2Cpp<PerfRunner>();
            log.LogInfo($"{Plugin.Name} {Plugin.Version} loaded as {host}. Optimizations " +
                        $"{(PerfConfig.OptimizationsEnabled.Value ? "ON" : "OFF")}. Keys: " +
                        $"{PerfConfig.OverlayKey.Value}=overlay, {PerfConfig.ReportKey.Value}=report, " +
                        $"{PerfConfig.ToggleKey.Value}=optimizations on/off.");
        }

        /// <summary>Creates the persistent object that carries the runner behaviour.</summary>
        public static void CreateRunner()
        {
            var go = new GameObject("SODPerformance");
            Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave; // nothing in a scene-hierarchy dump to wonder about
            go.AddComponent<PerfRunner>();
        }
    }

    /// <summary>Field offsets looked up by name, walking up the class hierarchy.</summary>
    internal static class Il2CppFields
    {
        /// <summary>
        /// Returns -1 for a zero class or when no class in the chain has the field. The most
        /// derived match wins.
        /// </summary>
        internal static int Offset(System.IntPtr klass, string field)
        {
            if (klass == System.IntPtr.Zero) return -1;
            for (var c = klass; c != System.IntPtr.Zero;
                 c = Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_parent(c))
            {
                var f = Il2CppInterop.Runtime.IL2CPP.il2cpp_class_get_field_from_name(c, field);
                if (f != System.IntPtr.Zero)
                    return (int)Il2CppInterop.Runtime.IL2CPP.il2cpp_field_get_offset(f);
            }
            return -1;
        }
    }

    /// <summary>
    /// Loads the native sampler library from the plugin's own folder by absolute path.
    /// </summary>
    internal static class Native
    {
        internal static System.IntPtr Lib;
        internal static string Error = "";

        internal static bool Load()
        {
            // Loads once, and later calls reuse the handle. Error keeps the text of the last
            // failure.
            if (Lib != System.IntPtr.Zero) return true;
            try
            {
                if (!System.OperatingSystem.IsWindows()) { Error = "not Windows"; return false; }
                var path = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(typeof(Native).Assembly.Location) ?? "",
                    "sodsampler.native");
                if (!System.IO.File.Exists(path))
                {
                    Error = "sodsampler.native missing next to SODPerformance.dll";
                    return false;
                }
                Lib = System.Runtime.InteropServices.NativeLibrary.Load(path);
                return true;
            }
            catch (System.Exception ex) { Error = ex.GetType().Name + ": " + ex.Message; return false; }
        }

        /// <summary>
        /// Only valid after Load returned true. GetExport throws when the name is not exported.
        /// </summary>
        internal static System.IntPtr Export(string name) =>
            System.Runtime.InteropServices.NativeLibrary.GetExport(Lib, name);
    }

    /// <summary>
    /// The exports of sodsampler.native that the plug-in calls, all cdecl. Install returns 0 on
    /// success; the report export copies up to the given size of UTF-8 text and returns the full
    /// length.
    /// </summary>
    internal static class NativeExports
    {
        internal const string CompareInstall = "sod_compare_install";   // int (void* code)
        internal const string CompareCalls = "sod_compare_calls";       // long long ()
        internal const string SamplerStart = "sod_sampler_start";       // int (uint threadId, int intervalUs)
        internal const string SamplerReport = "sod_sampler_report";     // int (byte* buffer, int size)
    }
}
