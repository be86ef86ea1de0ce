/*
 * Suppresses AudioController.UpdateAllLoopingSoundOcclusion while
 * GeometryCullingController.UpdateCullingForRoom is running on the main thread, then replays it
 * once from Tick. The cull prefix and postfix keep a nesting count. The occlusion prefix records
 * one pending request however many calls it skips. Tick runs the pending update on a later frame,
 * with running set so its own call passes the prefix.
 */
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SODPerformance
{
    /// <summary>
    /// Defers the looping-sound occlusion update requested during a room's culling update, and runs it
    /// from Update instead, at most once a frame.
    /// </summary>
    internal static class SoundOcclusionDefer
    {
        internal static bool Installed;
        internal static bool EnabledNow;
        internal static int Deferred;
        internal static int RunLater;
        internal static double LastMs;
        internal static double WorstMs;

        // Counting, not a simple flag: culling updates can nest.
        private static int cullDepth;
        /// <summary>
        /// One flag covers all skipped calls: several deferrals lead to a single replay, while
        /// Deferred counts each one.
        /// </summary>
        private static bool pending;
        private static bool running;
        /// <summary>
        /// Frame of the latest deferral. Each later deferral moves it forward.
        /// </summary>
        private static int pendingFrame;

        internal static void Install(Harmony harmony)
        {
            try
            {
                MethodInfo cull = AccessTools.Method(typeof(GeometryCullingController), "UpdateCullingForRoom");
                MethodInfo occlusion = AccessTools.Method(typeof(AudioController), "UpdateAllLoopingSoundOcclusion");
                if (cull == null || occlusion == null)
                {
                    Plugin.L.LogWarning("Sound occlusion deferral: methods not found.");
                    return;
                }
                // Priority 800 so these prefixes run early.
                harmony.Patch(cull,
                              prefix: new HarmonyMethod(typeof(SoundOcclusionDefer), nameof(CullPrefix)) { priority = 800 },
                              postfix: new HarmonyMethod(typeof(SoundOcclusionDefer), nameof(CullPostfix)) { priority = 0 });
                harmony.Patch(occlusion, prefix: new HarmonyMethod(typeof(SoundOcclusionDefer), nameof(OcclusionPrefix)) { priority = 800 });
                Installed = true;
                Plugin.L.LogInfo("Sound occlusion deferral installed.");
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"Sound occlusion deferral not installed: {e.GetType().Name}: {e.Message}");
            }
        }

        private static bool Main => Environment.CurrentManagedThreadId == LoadProfiler.MainThreadId;

        public static void CullPrefix()
        {
            if (Main)
                cullDepth++;
        }

        public static void CullPostfix()
        {
            if (Main && cullDepth > 0)
                cullDepth--;
        }

        /// <summary>False while inside a culling update, so the occlusion update is deferred to Update.</summary>
        public static bool OcclusionPrefix()
        {
            // Calls pass through when disabled, outside a culling update, off the main thread, or
            // while Tick itself is replaying.
            if (!EnabledNow || running || cullDepth == 0 || !Main)
                return true;
            pending = true;
            pendingFrame = Time.frameCount;
            Deferred++;
            return false;
        }

        internal static void Tick()
        {
            // Example: a request deferred on frame 100 is replayed at the first Tick on frame 101
            // or later. Once disabled, a leftover request runs on the next Tick whatever the
            // frame.
            if (!pending || cullDepth > 0)
                return;
            // While enabled, run it on a later frame than the one that deferred it.
            if (Time.frameCount <= pendingFrame && EnabledNow)
                return;
            // Cleared before the call, so a request is not retried after an exception or when no
            // AudioController exists.
            pending = false;
            try
            {
                AudioController ac = AudioController.Instance;
                if (ac == null)
                    return;
                // Set just before the call so OcclusionPrefix lets it through. The finally block
                // clears it on every exit.
                running = true;
                long t = Stopwatch.GetTimestamp();
                ac.UpdateAllLoopingSoundOcclusion();
                LastMs = (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
                if (LastMs > WorstMs)
                    WorstMs = LastMs;
                RunLater++;
            }
            catch (Exception e)
            {
                Runner.ReportError("sound-occlusion", e);
            }
            finally
            {
                running = false;
            }
        }
    }
}
