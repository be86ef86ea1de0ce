using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SODPerformance
{
    // Times the city load: how long each loading stage takes, recorded from the
    // CityConstructor.SetLoadingText prefix and by polling the load state.
    internal static class LoadProfiler
    {
        internal static double LastLoadSeconds = -1;
        internal static string LastLoadKind = "";
        internal static int MainThreadId;
        internal static bool Loading;
        internal static int LoadsThisGame;
        private static long loadStart;
        [ThreadStatic]
        private static long tStart;   // outermost generation span on this thread
        [ThreadStatic]
        private static int tDepth;

        internal static bool OnMainThread
            => Environment.CurrentManagedThreadId == MainThreadId;

        // Time (seconds from the start of the load) at which each loading state began,
        // recorded whenever the state changes.
        internal static readonly System.Collections.Generic.List<(double start, string text)> Timeline = new System.Collections.Generic.List<(double, string)>();
        internal static readonly System.Collections.Generic.List<(double start, string text)> LastTimeline = new System.Collections.Generic.List<(double, string)>();

        // How much of the load the culling tree generation took: on the main thread
        // (SOD had to wait for it) and on the worker threads.
        internal static readonly long[] GenMainCount = new long[2];   // [0] during the load, [1] at other times
        internal static readonly long[] GenWorkerCount = new long[2];
        internal static readonly long[] GenMainTicks = new long[2];
        internal static readonly long[] GenWorkerTicks = new long[2];
        internal static readonly long[] GenMainMaxTicks = new long[2];

        internal static void Install(Harmony harmony)
        {
            TryPatch(harmony, typeof(CityConstructor), nameof(CityConstructor.SetLoadingText), nameof(SetLoadingTextPrefix), null);
            foreach (string m in new[] { nameof(CityConstructor.StartLoading), nameof(CityConstructor.LoadSaveGame), nameof(CityConstructor.LoadCityStartNewGame), nameof(CityConstructor.GenerateNewCity) })
            {
                TryPatch(harmony, typeof(CityConstructor), m, nameof(LoadStartPrefix), null);
            }
        }

        internal static void TryPatch(Harmony harmony, Type type, string method, string prefix, string postfix, Type hookType = null, int priority = -1)
        {
            try
            {
                // If there are overloads, only the first non-generic one with this name is
                // patched.
                var m = AccessTools.GetDeclaredMethods(type).FirstOrDefault(x => x.Name == method && !x.IsGenericMethodDefinition);
                if (m == null)
                {
                    Plugin.L.LogWarning($"Load profiler: {type.Name}.{method} not found.");
                    return;
                }
                hookType ??= typeof(LoadProfiler);
                var pre = prefix != null ? new HarmonyMethod(AccessTools.Method(hookType, prefix)) : null;
                var post = postfix != null ? new HarmonyMethod(AccessTools.Method(hookType, postfix)) : null;
                // A negative priority leaves Harmony's default priority in place.
                if (priority >= 0)
                {
                    if (pre != null) pre.priority = priority;
                    if (post != null) post.priority = priority;
                }
                harmony.Patch(m, prefix: pre, postfix: post);
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"Could not hook {type.Name}.{method}: {e.GetType().Name}: {e.Message}");
            }
        }

        // Start of a load (menu buttons, new or saved game, or the first SetLoadingText).
        // The culling tree generation counters and the session stats are reset here,
        // so they cover the whole load.
        private static void Begin(string kind)
        {
            // Several hooks call Begin for one load, including every SetLoadingText. Only the
            // first call resets, and the rest are ignored until Tick sees play begin.
            if (Loading) return;
            Loading = true;
            ++LoadsThisGame;
            for (int i = 0; i < 2; ++i)
            {
                GenMainCount[i] = GenWorkerCount[i] = GenMainTicks[i] = GenWorkerTicks[i] = GenMainMaxTicks[i] = 0;
            }
            // A failing reset is ignored so that the load is still timed.
            try { Runner.ResetSessionStats(); } catch { }
            CullingCache.ForgetCity();
            LastLoadKind = kind;
            loadStart = Stopwatch.GetTimestamp();
            Timeline.Clear();
            // Clearing this makes the next poll treat the current state as new, so the timeline
            // gets a fresh first entry.
            lastState = null;
        }

        // How long each loading state lasts, how many frames it took and its longest frame.
        private static string lastState;
        private static int stateFrames;
        private static double stateWorstMs;
        private static double stateStart;

        private static void PollState()
        {
            try
            {
                var cc = CityConstructor.Instance;
                if (cc == null) return;
                string st = cc.loadState.ToString();
                double now = Elapsed();
                // Unscaled time keeps a changed time scale from shrinking or stretching frame
                // lengths.
                double dtMs = Time.unscaledDeltaTime * 1000.0;
                if (st != lastState)
                {
                    CloseState(now);
                    lastState = st;
                    // The frame that showed the change is not counted, so frames and worst frame
                    // cover only the later frames of the state.
                    stateFrames = 0; stateWorstMs = 0; stateStart = now;
                    // The 400-entry cap bounds the list if states keep flipping. Past it, states
                    // are still tracked but no longer listed.
                    if (Timeline.Count < 400) Timeline.Add((now, st));
                }
                else
                {
                    ++stateFrames;
                    if (dtMs > stateWorstMs) stateWorstMs = dtMs;
                }
            }
            catch { }
        }

        // End the current loading state's timing entry: total time, frame count, worst frame.
        private static void CloseState(double now)
        {
            if (lastState == null || Timeline.Count == 0) return;
            int i = Timeline.Count - 1;
            // This rewrites only the last entry, and only while it still holds the raw state name.
            // Once it is formatted, the text no longer matches, so closing it twice does nothing.
            if (Timeline[i].text != lastState) return;
            Timeline[i] = (Timeline[i].start, $"{lastState,-28} {now - stateStart,6:0.0} s, {stateFrames} frames, longest frame {stateWorstMs:0} ms");
        }

        public static void LoadStartPrefix()
        {
            Begin("load");
        }

        // The loading text changes at each step of a load, so this also starts the
        // timing and records the current load state.
        public static void SetLoadingTextPrefix(CityConstructor __instance)
        {
            try
            {
                Begin("load");
                // A new state goes through the poll, so the previous one is closed and the new one listed once.
                if (__instance != null && __instance.loadState.ToString() != lastState)
                    PollState();
            }
            catch { }
        }

        internal static double Elapsed()
            => (Stopwatch.GetTimestamp() - loadStart) / (double)Stopwatch.Frequency;

        // While loading, poll the load state; once playing, record and log the load time.
        internal static void Tick(bool playing)
        {
            if (Loading && !playing) PollState();
            if (Loading && playing)
            {
                // The total is taken once and reused, so the last state ends at the same moment as
                // the whole load.
                LastLoadSeconds = Elapsed();
                CloseState(LastLoadSeconds);
                Runner.ToastUntil = Time.realtimeSinceStartup + 12f;
                Loading = false;
                // The finished load is copied because Timeline is cleared at the next Begin.
                LastTimeline.Clear();
                LastTimeline.AddRange(Timeline);
                Plugin.L.LogInfo($"City load took {LastLoadSeconds:0.0} s (culling trees generated during load: main thread {GenMainCount[0]} in {GenMainTicks[0] / (double)Stopwatch.Frequency:0.0} s, worker threads {GenWorkerCount[0]}; from cache {CullingCache.HitsDuringLoad}).");
            }
        }

        // One culling tree generation (the outermost one; regenerating pulls in the
        // neighbouring segments too, so generations can nest).
        internal static void GenBegin()
        {
            // tStart and tDepth are per thread, so each thread times only its own outermost span,
            // and nested begins on the same thread keep the first start time.
            if (tDepth++ == 0) tStart = Stopwatch.GetTimestamp();
        }
        internal static void GenEnd()
        {
            // Only the outermost GenEnd records a span. Resetting to zero keeps an unmatched extra
            // GenEnd from leaving the depth negative.
            if (--tDepth > 0) return;
            tDepth = 0;
            long dt = Stopwatch.GetTimestamp() - tStart;
            // A span counts as a load span if loading is still under way when it ends, not when it
            // began.
            int i = Loading ? 0 : 1;
            if (OnMainThread)
            {
                Interlocked.Increment(ref GenMainCount[i]);
                Interlocked.Add(ref GenMainTicks[i], dt);
                // main-thread generations are serial, so the slowest one is just a compare
                if (dt > GenMainMaxTicks[i]) GenMainMaxTicks[i] = dt;
            }
            else
            {
                // Many worker threads add to the same slots at once, so these updates must be
                // atomic or counts would be lost.
                Interlocked.Increment(ref GenWorkerCount[i]);
                Interlocked.Add(ref GenWorkerTicks[i], dt);
            }
        }
    }
}
