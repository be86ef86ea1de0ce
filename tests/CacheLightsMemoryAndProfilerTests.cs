using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SODPerformance;
using StandInHost;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Scripting;
using Xunit;

namespace SODPerformance.Tests;

public class CacheLightsMemoryAndProfilerTests
{
    // A load of a city saves its trees to disk, and the next load of that city uses them instead of calculating.
    [Fact]
    public void RoomCacheOfOneLoadIsUsedByTheNext()
    {
        World.Start();
        // The second argument bounds how long Until keeps running frames. Within passes a huge
        // bound and relies on its own clock instead.
        Assert.True(World.Until(() => CullingCache.Count > 0, 600), "no culling tree was captured");
        // The cache file's name combines the city name with CullingCache.Key, so a different key
        // looks for a different file.
        string file = Path.Combine(World.Root, "BepInEx", "cache", "SODPerformance", $"culling-Test_City-{CullingCache.Key}.bin");
        // The file is polled for up to 3 s of real time rather than expected to exist at once.
        Assert.True(Within(3f, () => File.Exists(file)), file);
        // A second load of the same city must read the saved trees. Loaded, then Hits plus
        // Prefilled, must be non-zero, and the self-check must find no difference.
        World.NewGame();
        World.Frames(5);
        Assert.True(CullingCache.Loaded > 0);
        Assert.True(CullingCache.Hits + CullingCache.Prefilled > 0);
        Assert.True(CullingCache.SelfCheckOk > 0);
        Assert.Equal(0, CullingCache.SelfCheckBad);
        string report = World.Report();
        // Here [1-9]\d* rejects a report that says 0 rooms were loaded from disk.
        Assert.Matches(@"Room visibility cache \(on, city key \w+\): \d+ rooms cached \([1-9]\d* loaded from disk", report);
        Assert.Matches(@"self-check after apply: [1-9]\d* identical, 0 different", report);
    }

    // Rooms' lights and cameras get their breakers from the index, and the report counts them.
    [Fact]
    public void BreakerIndexAnswersTheRoomsLookups()
    {
        World.Start();
        Assert.True(BreakerLookup.Installed);
        // Waits up to the Until bound of 1200 for the first answered lookup, since rooms ask for
        // breakers only while the game runs.
        Assert.True(World.Until(() => BreakerLookup.Answered > 0, 1200));
        // The report must show non-zero answers and index rebuilds, and an append count that
        // starts with a non-zero digit.
        Assert.Matches(@"Breaker lookup index: on, answered [1-9]\d*, .* index rebuilds [1-9]\d* .*, appends [1-9]", World.Report());
    }

    // The index answers exactly the breakers the game's own search finds (the address's own, else its floor's).
    [Fact]
    public void BreakerIndexAgreesWithTheGamesSearch()
    {
        World.Start();
        var addresses = CityData.Instance.gameLocationDirectory.OfType<NewAddress>().ToList();
        Assert.NotEmpty(addresses);
        IntPtr[] indexed = null;
        // Each pass makes three getter calls per address. The pass succeeds only if Answered grew
        // by exactly that many, for example 30 for 10 addresses. Passes are retried for up to 3 s.
        Assert.True(Within(3f, () =>
        {
            long before = BreakerLookup.Answered;
            indexed = Breakers(addresses);
            return BreakerLookup.Answered - before == indexed.Length;
        }), "the index did not answer every lookup");
        // No getter may come back empty. Breakers records a null result as IntPtr.Zero.
        Assert.DoesNotContain(IntPtr.Zero, indexed);
        try
        {
            // With the index switched off and one frame to apply it, the game's own search must
            // give the same pointers in the same order. Answered must stay unchanged, which shows
            // the index took no part in the second pass.
            PerfConfig.FastBreakerLookup.Value = false;
            World.Frames(1);
            Assert.False(BreakerLookup.EnabledNow);
            long answered = BreakerLookup.Answered;
            Assert.Equal(indexed, Breakers(addresses));
            Assert.Equal(answered, BreakerLookup.Answered);
        }
        finally
        {
            // Switches the index back on for the tests that follow.
            PerfConfig.FastBreakerLookup.Value = true;
            World.Frames(1);
        }
    }

    // Fade multiplier scaled with lights refreshed, shadow updates overridden, other lights capped; OFF puts the game's values back.
    [Fact]
    public void ShadowsAreTunedWhileOnAndRestoredWhenOff()
    {
        World.Start();
        var game = Game.Instance;
        var others = OtherLights().ToList();
        var sun = Of<Light>().Single(l => l.type == LightType.Directional).GetComponent<HDAdditionalLightData>();
        Assert.NotEmpty(others);
        // Before any change, the game's multiplier is 0.5 and the game allows 4 dynamic shadow
        // updates per frame.
        Assert.Equal(0.5f, game.shadowFadeDistanceMultiplier, 3);
        Assert.Equal(4, game.maxUpdateDynamicShadowsPerFrame);
        try
        {
            PerfConfig.ShadowDistanceScale.Value = 0.25f;
            PerfConfig.MaxShadowUpdatesPerFrame.Value = 2;
            PerfConfig.OtherLightShadowDistance.Value = 20f;
            World.Frames(1);
            Assert.Equal(0.25f, game.shadowFadeDistanceMultiplier, 3);
            // Each LightController's fade distance follows the multiplier: 30 × 0.25 = 7.5 here,
            // and 30 × 1 = 30 once optimizations are off.
            Assert.All(Of<LightController>(), lc => Assert.Equal(7.5f, lc.hdrpLightData.shadowFadeDistance, 2));
            Assert.Equal(2, game.maxUpdateDynamicShadowsPerFrame);
            Assert.All(others, hd => Assert.Equal(20f, hd.shadowFadeDistance));
            // The directional light is never capped and keeps its 10000 default.
            Assert.Equal(10000f, sun.shadowFadeDistance);
            // Every shadow-casting light outside a LightController must be capped, and the tracked
            // count must be at least the capped count.
            Assert.True(OtherLightShadows.Capped >= others.Count && OtherLightShadows.Tracked >= OtherLightShadows.Capped);

            // With optimizations off, the game's multiplier of 1 and limit of 4 come back, and the
            // capped lights return to 10000.
            SetOptimizations(false);
            Assert.Equal(1f, game.shadowFadeDistanceMultiplier, 3);
            Assert.All(Of<LightController>(), lc => Assert.Equal(30f, lc.hdrpLightData.shadowFadeDistance, 2));
            Assert.Equal(4, game.maxUpdateDynamicShadowsPerFrame);
            Assert.All(others, hd => Assert.Equal(10000f, hd.shadowFadeDistance));
        }
        finally
        {
            // Puts back the values the other tests expect: a scale of 0.5, -1 for the shadow
            // update limit, and a cap of 25.
            PerfConfig.ShadowDistanceScale.Value = 0.5f;
            PerfConfig.MaxShadowUpdatesPerFrame.Value = -1;
            PerfConfig.OtherLightShadowDistance.Value = 25f;
            SetOptimizations(true);
        }
    }

    // The cap only lowers: a light already nearer keeps its distance, a light without shadows is left alone.
    [Fact]
    public void OtherLightCapOnlyLowersShadowCasters()
    {
        World.Start();
        // With a cap of 24, a lamp already at 10 keeps 10. A lamp that casts no shadows keeps
        // 10000 even though that is above the cap.
        var near = Lamp(LightShadows.Soft, 10f);
        var plain = Lamp(LightShadows.None, 10000f);
        try
        {
            PerfConfig.OtherLightShadowDistance.Value = 24f;
            World.Frames(1);
            Assert.Equal(10f, near.shadowFadeDistance);
            Assert.Equal(10000f, plain.shadowFadeDistance);
        }
        finally
        {
            PerfConfig.OtherLightShadowDistance.Value = 25f;
            // The lamps are destroyed so that OtherLights in later tests does not find them.
            UnityEngine.Object.Destroy(near.gameObject);
            UnityEngine.Object.Destroy(plain.gameObject);
            World.Frames(1);
        }
    }

    // LightChecksPerFrame overrides the game's 10 (-1 leaves it), stack traces stripped while on (errors only when asked), restored when off.
    [Fact]
    public void LightChecksAndStackTracesFollowSettings()
    {
        World.Start();
        var lcc = LightCullingController.Instance;
        // The error setting is saved before the test changes it. Log and Warning are already None
        // while optimizations are on.
        var errors = Application.GetStackTraceLogType(LogType.Error);
        Assert.NotEqual(StackTraceLogType.None, errors);
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Log));
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Warning));
        Assert.Equal(10, lcc.lightsToCheckPerFrame);
        try
        {
            PerfConfig.LightChecksPerFrame.Value = 25;
            PerfConfig.StripErrorStackTraces.Value = true;
            World.Frames(1);
            // A setting of 25 replaces the game's 10 checks per frame.
            Assert.Equal(25, lcc.lightsToCheckPerFrame);
            Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Error));
            Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Exception));

            PerfConfig.StripErrorStackTraces.Value = false;
            World.Frames(1);
            // Turning stripping off puts back exactly the error setting saved at the start.
            Assert.Equal(errors, Application.GetStackTraceLogType(LogType.Error));

            SetOptimizations(false);
            Assert.Equal(10, lcc.lightsToCheckPerFrame);
            // With optimizations off, Log and Warning return to ScriptOnly, the default this host
            // reports for a type nobody has set.
            Assert.Equal(StackTraceLogType.ScriptOnly, Application.GetStackTraceLogType(LogType.Log));
            Assert.Equal(StackTraceLogType.ScriptOnly, Application.GetStackTraceLogType(LogType.Warning));
            SetOptimizations(true);
            // A value of -1 leaves the game's own 10 in place.
            PerfConfig.LightChecksPerFrame.Value = -1;
            World.Frames(1);
            Assert.Equal(10, lcc.lightsToCheckPerFrame);
        }
        finally
        {
            PerfConfig.LightChecksPerFrame.Value = -1;
            PerfConfig.StripErrorStackTraces.Value = false;
            SetOptimizations(true);
        }
    }

    // GcSliceMs sets the incremental slice and 0 puts back the game's; a value someone else sets becomes the one to restore.
    [Fact]
    public void GcSliceIsSetAndRestored()
    {
        World.Start();
        // The starting slice is 3,000,000 ns, which is 3 ms.
        Assert.Equal(3_000_000UL, GarbageCollector.incrementalTimeSliceNanoseconds);
        try
        {
            PerfConfig.GcSliceMs.Value = 5f;
            World.Frames(1);
            // 5 ms is applied as 5,000,000 ns.
            Assert.Equal(5_000_000UL, GarbageCollector.incrementalTimeSliceNanoseconds);
            // Another party sets 7 ms. The plug-in puts its 5 ms back on the next frame but keeps
            // 7 ms as the value to restore, so setting the option to 0 gives 7,000,000.
            GarbageCollector.incrementalTimeSliceNanoseconds = 7_000_000;
            World.Frames(1);
            Assert.Equal(5_000_000UL, GarbageCollector.incrementalTimeSliceNanoseconds);
            PerfConfig.GcSliceMs.Value = 0f;
            World.Frames(1);
            Assert.Equal(7_000_000UL, GarbageCollector.incrementalTimeSliceNanoseconds);
        }
        finally
        {
            PerfConfig.GcSliceMs.Value = 0f;
            World.Frames(1);
            // The 3 ms default is written back directly, because switching the option off would
            // restore the 7 ms recorded above.
            GarbageCollector.incrementalTimeSliceNanoseconds = 3_000_000;
            World.Frames(1);
        }
    }

    // CollectWhilePaused collects once a pause, only after 0.75 s, and not again however long the pause lasts.
    [Fact]
    public void QuietGcCollectsOncePerPause()
    {
        World.Start();
        int before = QuietGc.Collections;
        PerfConfig.QuietGc.Value = true;
        try
        {
            // Escape pauses the game, so play must be false immediately afterwards.
            World.Press(KeyCode.Escape);
            Assert.False(SessionData.Instance.play);
            float paused = Time.realtimeSinceStartup;
            Assert.True(Within(3f, () => QuietGc.Collections > before));
            // The first collection must come no sooner than 0.75 s after the pause. The bound of
            // 0.74 leaves room for float rounding of the clock.
            Assert.True(Time.realtimeSinceStartup - paused >= 0.74f);
            // A condition that is always false simply keeps frames running for 0.6 s more. No
            // second collection may happen during that time.
            Within(0.6f, () => false);
            Assert.Equal(before + 1, QuietGc.Collections);
        }
        finally
        {
            PerfConfig.QuietGc.Value = false;
            // Escape is pressed again only if the game is still paused, to leave it running.
            if (!SessionData.Instance.play) World.Press(KeyCode.Escape);
        }
    }

    // TrashTrickle runs the game's cleanup once the trash is more than 10 over the game's limit of 250.
    [Fact]
    public void TrashTrickleCleansUpOverTheLimit()
    {
        World.Start();
        int before = TrashTrickle.Calls;
        var trash = CleanupController.Instance.trash;
        PerfConfig.TrashTrickle.Value = true;
        try
        {
            // The trash list is topped up on every poll until a cleanup call is seen, for up to 11
            // s.
            Assert.True(Within(11f, () =>
            {
                if (TrashTrickle.Calls > before) return true;
                while (trash.Count <= 260) trash.Add(Interactable.Create("Trash"));
                return false;
            }));
            Assert.True(TrashTrickle.LastRemoved >= 11);
        }
        finally
        {
            PerfConfig.TrashTrickle.Value = false;
        }
    }

    // Off Windows the CPU placement reports why and never touches the process.
    [Fact]
    public void CpuPlacementSaysNotWindows()
    {
        World.Start();
        // Detection runs a little after start, so it is polled for up to 2 s before the report is
        // read.
        Assert.True(Within(2f, () => CpuPlacement.Detected));
        Assert.Contains("Layout: not Windows", World.Report());
        Assert.False(CpuPlacement.Applied);
        Assert.Equal(0, CpuPlacement.Switches);
    }

    // The profiler times the game's sections and lists them in the overlay and the report.
    [Fact]
    public void ProfilerTimesSectionsForOverlayAndReport()
    {
        World.Start();
        Assert.True(Profiler.Installed);
        // Single requires exactly one section labelled AI scheduler, and its target must be
        // CitizenBehaviour.Update.
        var ai = Profiler.Active.Single(s => s.Label == "AI scheduler");
        Assert.Equal("CitizenBehaviour.Update", ai.Target);
        Assert.True(Within(2f, () => ai.AvgMs > 0 && ai.CallsPerFrame > 0));
        bool visible = Runner.OverlayVisible;
        // The overlay key toggles visibility. It is pressed only when the overlay is hidden, and
        // finally presses it again only if the state still differs, so the test leaves visibility
        // as it found it.
        if (!visible) World.Press(PerfConfig.OverlayKey.Value);
        try
        {
            string overlay = Host.OverlayText();
            Assert.Contains("Script time", overlay);
            // The overlay must list at least the costliest section by AvgMs.
            Assert.Contains(Profiler.Active.OrderByDescending(s => s.AvgMs).First().Label.Trim(), overlay);
        }
        finally
        {
            if (Runner.OverlayVisible != visible) World.Press(PerfConfig.OverlayKey.Value);
        }
        // The report row has the label, the target, an average with three decimals, one figure
        // with one decimal and an integer.
        Assert.Matches(@"## Script cost per frame[^\n]*\n(.*\n)*AI scheduler +CitizenBehaviour\.Update +\d+\.\d{3} +\d+\.\d +\d", World.Report());
    }

    // Frames over SpikeThresholdMs are counted as stutters by cause, and the report's table lists each cause.
    [Fact]
    public void StuttersAreCountedByCause()
    {
        World.Start();
        // Index 1 of both SesCount and ByCause is the one read throughout this test.
        long before = Spikes.SesCount[1];
        float threshold = PerfConfig.SpikeThresholdMs.Value;
        try
        {
            // A threshold of 0.001 ms makes every frame a stutter, so 20 frames add at least 20.
            // The report prints that threshold as 0 ms.
            PerfConfig.SpikeThresholdMs.Value = 0.001f;
            World.Frames(20);
            Assert.True(Spikes.SesCount[1] >= before + 20);
            // The per-cause counts must add up to the overall count, so no stutter goes uncounted
            // or counted twice.
            Assert.Equal(Spikes.SesCount[1], Spikes.ByCause[1].Values.Sum(v => (long)v.count));
            var causes = Spikes.ByCause[1].ToDictionary(k => k.Key, k => k.Value.count);
            string report = World.Report();
            Assert.Contains("## Stutters (frames over 0 ms)", report);
            foreach (var (cause, n) in causes)
                Assert.Matches($@"(?m)^{Regex.Escape(cause)} +\d+ +\d+ +{n} +\d+", report);
        }
        finally
        {
            PerfConfig.SpikeThresholdMs.Value = threshold;
        }
    }

    // With AiSpikeMs 0 every AI decision is caught, and the report lists them by goal / action.
    [Fact]
    public void SlowAiDecisionsAreListedByGoalAndAction()
    {
        World.Start();
        long before = AiSpikes.Tick.Total, decisions = Decisions();
        float old = PerfConfig.AiSpikeMs.Value;
        try
        {
            PerfConfig.AiSpikeMs.Value = 0f;
            // OnHourChange is called directly, and then the test waits for at least 100 more
            // decisions.
            CitizenBehaviour.Instance.OnHourChange();
            Assert.True(World.Until(() => Decisions() >= decisions + 100, 600));
            // With a threshold of 0, every new decision must be caught exactly once, and the
            // per-action counts must add up to the total.
            Assert.Equal(Decisions() - decisions, AiSpikes.Tick.Total - before);
            Assert.Equal(AiSpikes.Tick.Total, AiSpikes.Tick.ByAction.Values.Sum(v => (long)v.count));
            Assert.True(AiSpikes.Tick.ByContext.ContainsKey("AI queue"));
            string report = World.Report();
            Assert.Contains("## Slow AI decisions (one NewAIController.AITick) over 0 ms, by goal / action", report);
            Assert.Matches(@"\n(Go to work|Go home|Eat out|Investigate noise) / (Walk|Use door|Sit) +\d+ +\d+\.\d +\d+\.\d", report);
        }
        finally
        {
            PerfConfig.AiSpikeMs.Value = old;
        }
    }

    // A whole second under 45 fps is recorded as a slow second and listed in the report.
    [Fact]
    public void SlowSecondIsRecorded()
    {
        World.Start();
        long before = SlowSeconds.Total;
        ClassInjector.RegisterTypeInIl2Cpp<Sleeper>();
        var go = new GameObject("Sleeper");
        try
        {
            // Each frame now takes at least 30 ms, which is about 33 fps at most, below 45, so a
            // whole second counts as slow.
            go.AddComponent<Sleeper>();
            Assert.True(World.Until(() => SlowSeconds.Total > before, 120));
        }
        finally
        {
            // Destroying the object stops the 30 ms sleeps.
            UnityEngine.Object.Destroy(go);
        }
        string report = World.Report();
        Assert.Matches(@"[1-9]\d* slow seconds this session", report);
        // A slow second is listed with an hh:mm:ss time and its fps to one decimal place.
        Assert.Matches(@"\d\d:\d\d:\d\d +\d+\.\d fps \|", report);
    }

    // The city load is timed in the log, and the report's timeline lists the load steps in order.
    [Fact]
    public void LoadIsTimedStepByStep()
    {
        World.Start();
        Assert.True(World.Until(() => World.LogCount(@"City load took \d+\.\d s") >= 1, 10));
        string report = World.Report();
        Assert.Matches(@"Last city load: \d+\.\d s", report);
        // Captures the step name from each timeline row. The names must appear in exactly this
        // order, with none missing or extra.
        var steps = Regex.Matches(report, @"(?m)^ +\d+\.\d +(\w+) +\d+\.\d s, \d+ frames, longest frame \d+ ms").Select(m => m.Groups[1].Value);
        Assert.Equal(new[] { "generateStreets", "generateBuildings", "generateRooms", "generateCitizens", "connectRooms", "setupBreakers", "calculateCulling", "prepareScene" }, steps);
    }

    // Off Windows the sampling profiler stays off, logs why once, and the report says why.
    [Fact]
    public void SamplingProfilerSaysWhyItIsOff()
    {
        World.Start();
        // The setting is on, yet the profiler must not run. The reason must be logged exactly once
        // and must follow the section heading in the report.
        Assert.True(PerfConfig.SamplingProfiler.Value);
        Assert.False(Sampler.Running);
        Assert.Equal(1, World.LogCount("Sampling profiler off: not Windows"));
        Assert.Matches(@"## Where the main thread's time goes \(sampling profiler\)\r?\nSampling profiler off: not Windows", World.Report());
    }

    // Off Windows the fast preset compare stays off, logs why once, and the report shows it with 0 comparisons.
    [Fact]
    public void FastPresetCompareSaysWhyItIsOff()
    {
        World.Start();
        // Status carries the reason, nothing is installed, the reason is logged once, and the
        // report shows 0 comparisons.
        Assert.Equal("off: not Windows", FastPresetCompare.Status);
        Assert.False(FastPresetCompare.Installed);
        Assert.Equal(1, World.LogCount("Fast preset compare off: not Windows"));
        Assert.Contains("Fast preset compare (SoCustomComparison.Equals): off: not Windows, 0 comparisons so far", World.Report());
    }

    public sealed class Sleeper : MonoBehaviour
    {
        public Sleeper(IntPtr pointer) : base(pointer) { }
        public void Update() => Thread.Sleep(30);
    }

    private static bool Within(float seconds, Func<bool> condition)
    {
        // Polls once per frame until the condition holds or the real-time deadline passes. It
        // returns the condition's last result, so a timeout returns false. The huge Until bound
        // leaves the deadline to end the wait.
        float end = Time.realtimeSinceStartup + seconds;
        bool met = false;
        World.Until(() => (met = condition()) || Time.realtimeSinceStartup > end, 10_000_000);
        return met;
    }

    /// <summary>
    /// Adds up every citizen's AI decision count, widened to long before summing.
    /// </summary>
    private static long Decisions() => CityData.Instance.citizenDirectory.Sum(c => (long)c.ai.Decisions);

    private static void SetOptimizations(bool on)
    {
        // The toggle key flips all optimizations at once, so it is pressed only when the current
        // state differs. One frame is then run so the change takes effect.
        if (Runner.OptimizationsOn != on) World.Press(PerfConfig.ToggleKey.Value);
        World.Frames(1);
    }

    /// <summary>
    /// Includes inactive objects unless told otherwise, and casts each one found to T.
    /// </summary>
    private static IEnumerable<T> Of<T>(bool inactive = true) where T : UnityEngine.Object =>
        UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<T>(), inactive).Select(o => o.TryCast<T>());

    private static IEnumerable<HDAdditionalLightData> OtherLights()
    {
        // Lights owned by a LightController are excluded by pointer. What remains is active,
        // non-directional shadow casters, the ones the cap applies to.
        var owned = Of<LightController>().Select(lc => lc.lightComponent.Pointer).ToHashSet();
        return Of<Light>(false).Where(l => !owned.Contains(l.Pointer) && l.type != LightType.Directional && l.shadows != LightShadows.None)
            .Select(l => l.GetComponent<HDAdditionalLightData>());
    }

    /// <summary>
    /// Builds an active spot light with the given shadow mode and fade distance, so the cap can be
    /// checked against known starting values.
    /// </summary>
    private static HDAdditionalLightData Lamp(LightShadows shadows, float fade)
    {
        var go = new GameObject("Test lamp");
        var light = go.AddComponent<Light>();
        light.type = LightType.Spot;
        light.shadows = shadows;
        var hd = go.AddComponent<HDAdditionalLightData>();
        hd.shadowFadeDistance = fade;
        return hd;
    }

    // Each address's three breakers as the getters answer them, with the address's and its floor's caches cleared first.
    private static IntPtr[] Breakers(List<NewAddress> addresses)
    {
        var found = new List<IntPtr>();
        foreach (var a in addresses)
        {
            // Clearing the cached breakers on both the address and its floor forces each getter to
            // look them up again instead of returning a stored result.
            a.breakerSecurity = a.breakerDoors = a.breakerLights = null;
            a.floor.breakerSecurity = a.floor.breakerDoors = a.floor.breakerLights = null;
            // A missing breaker is stored as IntPtr.Zero, so the two passes can be compared as
            // plain arrays.
            found.Add(a.GetBreakerSecurity()?.Pointer ?? IntPtr.Zero);
            found.Add(a.GetBreakerDoors()?.Pointer ?? IntPtr.Zero);
            found.Add(a.GetBreakerLights()?.Pointer ?? IntPtr.Zero);
        }
        return found.ToArray();
    }
}
