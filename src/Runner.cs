using System;
using System.Collections.Generic;
using UnityEngine;

namespace SODPerformance;

// Drives everything once a frame from PerfRunner.Update: the keys, the frame statistics, the
// master switch handed to every optimization, their ticks, the once-a-second windows, and the
// automatic report and A/B timers, which count seconds of play.
internal static class Runner
{
    internal static bool OptimizationsOn;
    internal static bool OverlayVisible;
    internal static float ToastUntil;          // Time.realtimeSinceStartup until which the toast shows
    internal static string LastReportPath = "";
    internal static bool AutoAB;
    internal static float ABRemaining;         // seconds of play until the next automatic switch
    internal static int ABSwitches;
    internal static bool FastForwardNow;
    internal static double FastForwardSeconds; // per session, left out of the statistics
    internal static long FastForwardFrames;
    internal static bool MeasuringNow;         // playing and not fast-forwarding
    internal static long CutsPerSecond;        // AI time budget cuts in the last second

    static bool started;
    static float nextSecond;
    static float sinceAutoReport;              // seconds of play since the last automatic report

    // Failures logged per place before that place goes quiet.
    const int ErrorsLogged = 3;
    static readonly Dictionary<string, int> errors = new Dictionary<string, int>();

    internal static void Tick()
    {
        float now = Time.realtimeSinceStartup;
        if (!started) Start(now);
        Keys();

        bool playing = GameProbe.IsPlaying();
        FastForwardNow = playing && GameProbe.TimeMultiplierNow() > 1.01f;
        MeasuringNow = playing && !FastForwardNow;
        int state = OptimizationsOn ? 1 : 0;
        float ms = 0f;
        if (Phases.OnUpdate(MeasuringNow, state))
        {
            ms = (float)Phases.LastFrameMs;
            FrameStats.Add(ms, MeasuringNow, state);
            SlowSeconds.AddFrame(ms, MeasuringNow);
            GcStats.PerFrame(MeasuringNow, state, now);
            // Reads the profiler's and the GC's figures of this frame, so it runs after
            // GcStats.PerFrame and before EndFrame clears them.
            Spikes.Check(MeasuringNow, state);
            Profiler.EndFrame(MeasuringNow, state);
            if (FastForwardNow)
            {
                FastForwardFrames++;
                FastForwardSeconds += ms / 1000.0;
            }
            if (playing) PlayTimers(ms / 1000f);
        }

        GameProbe.CheckSession();
        bool on = OptimizationsOn;
        AiTimeBudget.EnabledNow = on && PerfConfig.AiFrameBudgetMs.Value > 0 && !FastForwardNow;
        MovementStagger.EnabledNow = on && PerfConfig.StaggerFarMovement.Value;
        SoundOcclusionDefer.EnabledNow = on && PerfConfig.DeferSoundOcclusion.Value;
        RoomHideDefer.EnabledNow = on && PerfConfig.DeferRoomHiding.Value;
        RoomHideDefer.ShowEnabledNow = on && PerfConfig.SpreadFarRoomShowing.Value;
        RoomContentLoader.EnabledNow = on && PerfConfig.SmoothRoomContentLoading.Value;
        BreakerLookup.EnabledNow = on && PerfConfig.FastBreakerLookup.Value;
        AiTimeBudget.FrameReset();

        AiGovernor.Tick(on, ms, now);
        LightBudget.Tick(on);
        LogTweaks.Tick(on);
        ShadowTuning.Tick(on);
        OtherLightShadows.Tick(on, now);
        GcTuning.Tick(on);
        TrashTrickle.Tick(on, playing, now);
        QuietGc.Tick(on, GameProbe.HasCity, playing, FastForwardNow, now);
        CullingCache.Tick(on, playing, now);
        LoadProfiler.Tick(playing);
        SoundOcclusionDefer.Tick();

        // The mod's own per-frame work, timed under its own profiler sections.
        int visId = Profiler.Installed ? Profiler.ModRoomVisibilityId : -1;
        if (visId >= 0) Profiler.Begin(visId);
        try { RoomHideDefer.Tick(); }
        finally { if (visId >= 0) Profiler.End(visId); }
        int contentsId = Profiler.Installed ? Profiler.ModRoomContentsId : -1;
        if (contentsId >= 0) Profiler.Begin(contentsId);
        try { RoomContentLoader.Tick(); }
        finally { if (contentsId >= 0) Profiler.End(contentsId); }

        if (now >= nextSecond)
        {
            // From now rather than from the last deadline, so a long freeze closes one window.
            nextSecond = now + 1f;
            FrameStats.ComputeWindow();
            Phases.CloseWindow();
            Profiler.CloseWindow();
            MovementStagger.CloseWindow();
            CutsPerSecond = AiTimeBudget.WindowCuts;
            AiTimeBudget.WindowCuts = 0;
            GameProbe.Sample();
            GcStats.Sample();
            QuietGc.Sample(MeasuringNow, now);
            SlowSeconds.CloseSecond();
            CpuPlacement.Tick(OptimizationsOn);
            Overlay.Rebuild();
        }
    }

    static void Start(float now)
    {
        started = true;
        OptimizationsOn = PerfConfig.OptimizationsEnabled.Value;
        OverlayVisible = PerfConfig.OverlayOnStart.Value;
        ToastUntil = now + 12f;
        AutoAB = PerfConfig.AutoABSeconds.Value > 0;
        ABRemaining = PerfConfig.AutoABSeconds.Value;
        nextSecond = now + 1f;
        if (AutoAB) Plugin.L.LogInfo($"Auto A/B: optimizations switch ON/OFF every {PerfConfig.AutoABSeconds.Value} s of play ({PerfConfig.ToggleKey.Value} stops it).");
        Overlay.Rebuild();
    }

    static void Keys()
    {
        if (Input.GetKeyDown(PerfConfig.OverlayKey.Value))
        {
            OverlayVisible = !OverlayVisible;
            Overlay.Rebuild();
        }
        if (Input.GetKeyDown(PerfConfig.ReportKey.Value)) Report.Write(true);
        if (Input.GetKeyDown(PerfConfig.ToggleKey.Value))
        {
            OptimizationsOn = !OptimizationsOn;
            bool stopped = AutoAB;
            AutoAB = false;
            Plugin.L.LogInfo($"Optimizations {(OptimizationsOn ? "ON" : "OFF")}{(stopped ? " (auto A/B stopped)" : "")}.");
        }
    }

    // dt is the completed frame's length in seconds; called only for frames while playing.
    static void PlayTimers(float dt)
    {
        int every = PerfConfig.AutoReportSeconds.Value;
        if (every > 0 && (sinceAutoReport += dt) >= every)
        {
            sinceAutoReport = 0f;
            Report.Write(false);
        }
        if (AutoAB && (ABRemaining -= dt) <= 0f)
        {
            OptimizationsOn = !OptimizationsOn;
            ABSwitches++;
            ABRemaining = Math.Max(1, PerfConfig.AutoABSeconds.Value);
            Plugin.L.LogInfo($"Auto A/B: optimizations {(OptimizationsOn ? "ON" : "OFF")} for the next {ABRemaining:0} s of play.");
        }
    }

    /// <summary>
    /// Logs the first few failures of each place, then one line saying the rest are not logged,
    /// then nothing.
    /// </summary>
    internal static void ReportError(string where, Exception e)
    {
        try
        {
            int n;
            lock (errors)
            {
                errors.TryGetValue(where, out n);
                if (n > ErrorsLogged) return;
                errors[where] = ++n;
            }
            if (n <= ErrorsLogged) Plugin.L?.LogError($"[{where}] {e}");
            else Plugin.L?.LogError($"[{where}] failed again; further failures here are not logged.");
        }
        catch
        {
            // Reporting must never throw into the caller.
        }
    }

    // Every per-session figure starts over (a new city load).
    internal static void ResetSessionStats()
    {
        FrameStats.ResetSession();
        Phases.ResetSession();
        Profiler.ResetSession();
        GcStats.ResetSession();
        Spikes.ResetSession();
        SlowSeconds.ResetSession();
        AiSpikes.Tick.ResetSession();
        AiSpikes.Move.ResetSession();
        AiTimeBudget.SesCuts[0] = AiTimeBudget.SesCuts[1] = 0;
        FastForwardSeconds = 0;
        FastForwardFrames = 0;
        ABSwitches = 0;
    }
}
