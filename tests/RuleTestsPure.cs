/*
 * Tests the plugin's pure rules through its static classes, after World.Start has set up the
 * shared test world. The areas covered are settings-file binding and migration, the frame ring and
 * histogram, the MovementStagger counter, L3 record parsing and choice, spike cause order,
 * profiler nesting and the load timeline. The classes under test keep static state, so each test
 * resets it in a finally block. After any test that binds a temporary file, PerfConfig is bound
 * back to World.Plugin.Config so later tests read the plugin's own settings. Small helpers build
 * the inputs (config text, byte records, phase times) and return the result of one call.
 */
using BepInEx.Configuration;
using SODPerformance;
using UnityEngine;
using Xunit;

namespace SODPerformance.Tests;

public class RuleTestsPure
{
    // Binds PerfConfig to a fresh .cfg holding the given text; returns the file's text after the bind.
    private static string BindFile(string text)
    {
        // The GUID in "N" form (32 hex digits, no dashes) gives every bind its own file, so a file
        // left over from an earlier bind can never be picked up.
        string path = Path.Combine(World.Root, "old-" + Guid.NewGuid().ToString("N") + ".cfg");
        File.WriteAllText(path, text);
        try
        {
            // The text is read after Bind, so the returned string only shows migrated or clamped
            // values if Bind writes them to the file; the finally deletes the file even when Bind
            // throws.
            PerfConfig.Bind(new ConfigFile(path, false));
            return File.ReadAllText(path);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// The values are ones an old file could hold: some are old defaults that migrations move, and
    /// some are out of range, such as TargetFps 1000 and MinBudgetPercent 0, which the tests expect
    /// read back as 360 and 5. The extra text lands inside [General].
    /// </summary>
    private static string OldFile(int version, string extra = "") =>
        $"[General]\nConfigVersion = {version}\nReportKey = F9\nOverlayOnStart = true\n{extra}\n" +
        "[AI]\nTargetFps = 1000\nMinBudgetPercent = 0\nBudgetMode = Adaptive\nFixedBudget = 25\n\n" +
        "[Memory]\nIncrementalGcSliceMs = 6\nTrashTrickle = true\nCollectWhilePaused = true\n\n" +
        "[Rooms]\nContentBudgetMs = 6\nContentBudgetBusyMs = 10\n\n" +
        "[Profiler]\nAutoABSeconds = 30\nEnabled = true\nCatchAiSpikes = true\nCatchMovementSpikes = true\nSamplingProfiler = true\nAutoReportSeconds = 60\n";

    // An old file's edited values are read, kept in range, migrated to version 9 and written back.
    [Fact]
    public void OldSettingsFileIsReadClampedMigratedAndWrittenBack()
    {
        World.Start();
        try
        {
            string text = BindFile(OldFile(5));
            // The file says F9, yet F7 comes back; the migration test shows this move happens at
            // every version, not only below a step.
            Assert.Equal(KeyCode.F7, PerfConfig.ReportKey.Value);
            // IncrementalGcSliceMs = 6 in the file becomes 0, while FixedBudget = 25 (next
            // asserts) stays as written.
            Assert.Equal(0f, PerfConfig.GcSliceMs.Value);
            Assert.Equal(0, PerfConfig.AutoABSeconds.Value);
            Assert.False(PerfConfig.ProfilerEnabled.Value);
            Assert.Equal(25, PerfConfig.FixedBudget.Value);
            Assert.Equal(360, PerfConfig.TargetFps.Value);
            Assert.Equal(9, PerfConfig.ConfigVersion.Value);
            // Wrapping each line in "\n" demands a whole line, so a value like "TargetFps = 3600"
            // could not pass for 360.
            foreach (var line in new[] { "ConfigVersion = 9", "ReportKey = F7", "IncrementalGcSliceMs = 0", "AutoABSeconds = 0", "Enabled = false", "FixedBudget = 25", "TargetFps = 360" })
                Assert.Contains("\n" + line + "\n", text);
        }
        finally { PerfConfig.Bind(World.Plugin.Config); }
    }

    // Each ConfigVersion step changes only its own settings; ranges clamp; F9 and 6 move at any version.
    [Fact]
    public void MigrationStepsApplyOnlyBelowTheirVersionAndRangesClamp()
    {
        World.Start();
        try
        {
            // Each pass binds the same text with only ConfigVersion changed, so a flip between v
            // and v+1 comes from the migration step alone. For example, v = 7 keeps AutoABSeconds
            // 30 and turns QuietGc on, but SamplingProfiler ends false and ContentBudgetMs 4 even
            // though the file says true and 6.
            for (int v = 5; v <= 9; v++)
            {
                BindFile(OldFile(v));
                Assert.Equal(v >= 6, PerfConfig.AutoABSeconds.Value == 30);
                Assert.Equal(v >= 6, PerfConfig.OverlayOnStart.Value);
                Assert.Equal(v >= 6, PerfConfig.TrashTrickle.Value);
                Assert.Equal(v >= 6, PerfConfig.CatchMovementSpikes.Value);
                // The file says Adaptive, yet below 6 the mode is reset to Vanilla, so the file's
                // value is overridden rather than kept.
                Assert.Equal(v >= 6 ? AiBudgetMode.Adaptive : AiBudgetMode.Vanilla, PerfConfig.AiMode.Value);
                // QuietGc is not in the text at all, so only the bind decides it; files below 7
                // end up with it off.
                Assert.Equal(v >= 7, PerfConfig.QuietGc.Value);
                Assert.Equal(v >= 8, PerfConfig.SamplingProfiler.Value);
                Assert.Equal(v >= 8 ? 6f : 4f, PerfConfig.ContentBudgetMs.Value);
                Assert.Equal(v >= 8 ? 10f : 6f, PerfConfig.ContentBudgetBusyMs.Value);
                Assert.Equal(v >= 9, PerfConfig.ProfilerEnabled.Value);
                Assert.Equal(v >= 9, PerfConfig.CatchAiSpikes.Value);
                Assert.Equal(v >= 9 ? 60 : 0, PerfConfig.AutoReportSeconds.Value);
                // Whatever the starting version, the bind leaves ConfigVersion at 9, so a second
                // bind would run no steps again.
                Assert.Equal(9, PerfConfig.ConfigVersion.Value);
                Assert.Equal(KeyCode.F7, PerfConfig.ReportKey.Value);
                Assert.Equal(0f, PerfConfig.GcSliceMs.Value);
                Assert.Equal(360, PerfConfig.TargetFps.Value);
                Assert.Equal(5, PerfConfig.MinBudgetPercent.Value);
            }
            // Only the old defaults move: other values of the same settings stay.
            BindFile(OldFile(5).Replace("AutoABSeconds = 30", "AutoABSeconds = 45").Replace("ContentBudgetMs = 6", "ContentBudgetMs = 7")
                .Replace("AutoReportSeconds = 60", "AutoReportSeconds = 120").Replace("IncrementalGcSliceMs = 6", "IncrementalGcSliceMs = 5"));
            // With version 5, 45 is not the old value 30, so the step leaves it; the same holds
            // for 7, 120 and 5 against 6, 60 and 6.
            Assert.Equal(45, PerfConfig.AutoABSeconds.Value);
            Assert.Equal(7f, PerfConfig.ContentBudgetMs.Value);
            Assert.Equal(120, PerfConfig.AutoReportSeconds.Value);
            Assert.Equal(5f, PerfConfig.GcSliceMs.Value);
        }
        finally { PerfConfig.Bind(World.Plugin.Config); }
    }

    private static void Fill(int n, float ms)
    {
        // Every frame is measured and in state 1, so Fill only feeds the state-1 figures and the
        // ring.
        for (int i = 0; i < n; i++) FrameStats.Add(ms, true, 1);
    }

    // The ring window: average, P99 at index 594 of 600, worst, and the oldest frames dropped on wrap.
    [Fact]
    public void FrameWindowWrapsAndReadsP99FromTheSortedRing()
    {
        World.Start();
        FrameStats.ResetSession();
        try
        {
            // 1206 valid frames pass through a 600-slot ring. The 100 ms frames are all
            // overwritten, leaving 594 frames of 10 ms and 6 of 50 ms.
            Fill(600, 100f);
            Fill(600, 10f);
            Fill(6, 50f);
            // Zero, NaN and negative times are rejected. The average below uses only the 600 valid
            // frames, and Frames[1] stays 600 + 600 + 6 = 1206.
            FrameStats.Add(0f, true, 1);
            FrameStats.Add(float.NaN, true, 1);
            FrameStats.Add(-3f, true, 1);
            FrameStats.ComputeWindow();
            // Sorted, the ring holds 594 tens at indices 0 to 593, then fifties at 594 to 599, so
            // P99 at index 594 is 50. The average is (5940 + 300) / 600 = 10.4.
            Assert.Equal(50f, FrameStats.WorstWindowMs);
            Assert.Equal(50f, FrameStats.P99Ms);
            Assert.Equal((594 * 10f + 6 * 50f) / 600f, FrameStats.AvgMs, 3);
            Assert.Equal(1206, FrameStats.Frames[1]);
        }
        finally { FrameStats.ResetSession(); }
    }

    // Histogram percentiles: bin midpoints, the running count reaching the target, the top bin, per state, measuring only.
    [Fact]
    public void PercentilesComeFromBinMidpointsPerStateWhileMeasuring()
    {
        World.Start();
        FrameStats.ResetSession();
        try
        {
            // With no frames, Percentile returns 0 rather than dividing by an empty count.
            Assert.Equal(0f, FrameStats.Percentile(1, 0.99));
            FrameStats.Add(10f, true, 1);
            FrameStats.Add(16.7f, true, 1);
            // Percentiles return bin midpoints, not raw times. 10 falls in a bin read as 10.125,
            // and with 2 frames the 0.5 target is reached at that first bin.
            Assert.Equal(10.125f, FrameStats.Percentile(1, 0.5));
            Assert.Equal(16.625f, FrameStats.Percentile(1, 1.0));
            FrameStats.Add(900f, true, 1);
            // 900 is past the last bin, so it is counted in the top bin with midpoint 499.875.
            // WorstMs and AvgFor still use the raw 900.
            Assert.Equal(499.875f, FrameStats.Percentile(1, 1.0));
            Assert.Equal(900f, FrameStats.WorstMs[1]);
            Assert.Equal((10 + 16.7 + 900) / 3, FrameStats.AvgFor(1), 3);

            // A frame with measuring false is dropped, and zero or NaN in state 0 count nothing,
            // so both Frames stay as asserted.
            FrameStats.Add(40f, false, 1);
            FrameStats.Add(0f, true, 0);
            FrameStats.Add(float.NaN, true, 0);
            Assert.Equal(3, FrameStats.Frames[1]);
            Assert.Equal(0, FrameStats.Frames[0]);
            FrameStats.Add(30f, true, 0);
            // State 0 has its own histogram: its single 30 ms frame gives 30.125, untouched by
            // state 1's frames.
            Assert.Equal(30.125f, FrameStats.Percentile(0, 0.99));
            Assert.Equal(3, FrameStats.Frames[1]);
        }
        finally { FrameStats.ResetSession(); }
    }

    // The stand-in counter keeps the last digit and is never due for the 11 or 17 tiers, for any input.
    [Fact]
    public void FakeCounterKeepsTheDigitAndIsNeverAMultipleOf11Or17()
    {
        World.Start();
        // The range crosses zero and 1500, and the int extremes check that no overflow breaks the
        // rules.
        var inputs = Enumerable.Range(-1600, 3200).Concat(new[] { int.MinValue, int.MaxValue });
        foreach (int real in inputs)
        {
            int v = MovementStagger.FakeFor(real);
            // ((real % 10) + 10) % 10 turns C#'s signed remainder into a digit 0 to 9; for real =
            // -13 it gives -3 + 10 = 7, so the result must end in 7.
            Assert.Equal(((real % 10) + 10) % 10, v % 10);
            Assert.True(v % 11 != 0 && v % 17 != 0 && v > 0 && v < 1500, $"{real} -> {v}");
        }
    }

    /// <summary>
    /// Lays out one record as the tests feed ParseL3. The relation int sits at 0 and the size int
    /// at 4; when they fit the given size, the level byte goes at 8, the byte count at 12, the mask
    /// at 40 and the group at 48. The array is never shorter than 8, so even size 0 has a header.
    /// </summary>
    private static byte[] Rec(int relation, int size, byte level = 3, uint bytes = 0, ulong mask = 0, ushort group = 0)
    {
        var b = new byte[Math.Max(size, 8)];
        BitConverter.GetBytes(relation).CopyTo(b, 0);
        BitConverter.GetBytes(size).CopyTo(b, 4);
        if (size > 8) b[8] = level;
        if (size >= 16) BitConverter.GetBytes(bytes).CopyTo(b, 12);
        if (size >= 48) BitConverter.GetBytes(mask).CopyTo(b, 40);
        if (size >= 50) BitConverter.GetBytes(group).CopyTo(b, 48);
        return b;
    }

    private const uint MB = 1024 * 1024;

    // The record walk: L3 fields at their offsets, other relations/levels/short records skipped, zero or truncated sizes stop.
    [Fact]
    public void ParseL3ReadsOnlyWholeL3CacheRecords()
    {
        World.Start();
        // Only the first and fifth records qualify. The second has relation 0 and the third has
        // level 2. The fourth is size 48, too short to hold the group field. The sixth is cut off
        // by the length passed below.
        var buf = new[]
        {
            Rec(2, 56, 3, 32 * MB, 0xFF00FF00UL),
            Rec(0, 56, 3, 64 * MB, 0xFFUL),
            Rec(2, 56, 2, 1 * MB, 0x3UL),
            Rec(2, 48, 3, 16 * MB, 0x1UL),
            Rec(2, 56, 3, 96 * MB, 0x00FF00FFUL, 1),
            Rec(2, 64, 3, 8 * MB, 0x8000000000000000UL),
        }.SelectMany(x => x).ToArray();
        // Passing one byte less than the buffer makes the last record run past the end, so the
        // walk must drop it rather than read beyond.
        var l3 = CpuPlacement.ParseL3(buf, buf.Length - 1);
        Assert.Equal(new[] { (0xFF00FF00UL, 0, 32 * MB), (0x00FF00FFUL, 1, 96 * MB) }, l3.Select(d => (d.Mask, d.Group, d.Bytes)));

        // A size-0 record would never advance the walk. It runs on a background thread with a 2 s
        // join so an endless loop fails the test instead of hanging it, and the record after it is
        // never reached.
        var stopped = Rec(2, 56, 3, 32 * MB, 1).Concat(Rec(2, 0)).Concat(Rec(2, 56, 3, 96 * MB, 2)).ToArray();
        List<CpuPlacement.L3> got = null;
        var walk = new Thread(() => got = CpuPlacement.ParseL3(stopped, stopped.Length)) { IsBackground = true };
        walk.Start();
        Assert.True(walk.Join(2000), "a zero-size record must end the walk");
        Assert.Equal(new[] { 1UL }, got.Select(d => d.Mask));
    }

    private static CpuPlacement.L3 D(uint mb, ulong mask, int group = 0) => new CpuPlacement.L3 { Bytes = mb * MB, Mask = mask, Group = group };

    private static (ulong mask, bool has, string layout) Decide(ulong allowed, params CpuPlacement.L3[] l3)
    {
        CpuPlacement.Decide(l3.ToList(), allowed, out var mask, out var has, out var layout);
        return (mask, has, layout);
    }

    // V-Cache is chosen only among two or more first-group domains at least 1.5x the smallest, within the allowed set.
    [Fact]
    public void DecidePicksTheLargerL3OnlyWhenItIsClearAndAllowed()
    {
        World.Start();
        // In the layout text, a covers CPUs 0-7,16-23 and b covers 8-15,24-31.
        const ulong a = 0x00FF00FF, b = 0xFF00FF00, all = ulong.MaxValue;
        Assert.EndsWith("one L3 domain: nothing to do", Decide(all, D(96, a)).layout);
        var grp = Decide(all, D(96, a), D(32, b, 1));
        Assert.False(grp.has);
        Assert.EndsWith("(group 1); more than one processor group: left alone", grp.layout);
        Assert.EndsWith("all L3 domains are the same size: nothing to do", Decide(all, D(32, a), D(32, b)).layout);
        // 47 / 32 is about 1.47, under 1.5, so no choice is made. The next case shows a zero-size
        // domain also blocks a choice.
        Assert.False(Decide(all, D(47, a), D(32, b)).has);
        Assert.False(Decide(all, D(96, a), D(0, b)).has);

        // 48 / 32 is exactly 1.5, so the cutoff is inclusive, and the larger domain a is picked
        // even though it is listed second.
        var found = Decide(all, D(32, b), D(48, a));
        Assert.Equal((a, true), (found.mask, found.has));
        Assert.Equal("L3 32 MB on CPUs 8-15,24-31; L3 48 MB on CPUs 0-7,16-23; V-Cache cores: 0-7,16-23", found.layout);
        // The largest domain a is 3x the smallest; masked with the allowed 0xFF0F, only CPUs 0-3
        // remain, giving 0xF.
        var narrowed = Decide(0xFF0F, D(96, a), D(32, b), D(64, 0xF00));
        Assert.Equal((0xFUL, true), (narrowed.mask, narrowed.has));
        // The allowed set is b, which shares no CPU with a, so the mask comes back 0 and has is
        // false.
        var outside = Decide(b, D(96, a), D(32, b));
        Assert.Equal((0UL, false), (outside.mask, outside.has));
        Assert.EndsWith("V-Cache cores not in the allowed set", outside.layout);
    }

    // Masks print as comma-separated ranges, "none" when empty, up to bit 63.
    [Fact]
    public void MaskToTextPrintsRanges()
    {
        World.Start();
        Assert.Equal("none", CpuPlacement.MaskToText(0));
        Assert.Equal("0-7,16-19", CpuPlacement.MaskToText(0x000F00FF));
        // Single bits print alone, and bit 63 is reached without a signed shift going wrong.
        Assert.Equal("0,2,63", CpuPlacement.MaskToText(0x8000000000000005));
        Assert.Equal("0-63", CpuPlacement.MaskToText(ulong.MaxValue));
    }

    private static string Spike(double wait, double phys, double scripts, double render, int steps = 0, int gc = 0,
        double top = 0, double nested = 0, bool measuring = true, double frameMs = 100, int state = 1)
    {
        // Sets one finished frame's phase times, fixed steps and GC count, which Spikes.Check
        // reads as the frame to judge.
        Phases.LastFrameMs = frameMs;
        Phases.Last[Phases.Wait] = wait;
        Phases.Last[Phases.Physics] = phys;
        Phases.Last[Phases.Scripts] = scripts;
        Phases.Last[Phases.Render] = render;
        Phases.LastFixedSteps = steps;
        GcStats.CollectionsThisFrame = gc;
        foreach (var s in Profiler.Active) s.FrameTicks = 0;
        // Only the first non-nested and first nested sections get time, after all are cleared.
        // Ceiling keeps the ticks, read back as milliseconds, at or above the asked value.
        Profiler.Active.First(s => !s.Nested).FrameTicks = (long)Math.Ceiling(top / Profiler.TicksToMs);
        Profiler.Active.First(s => s.Nested).FrameTicks = (long)Math.Ceiling(nested / Profiler.TicksToMs);
        // Clearing LastCause first means an empty return shows Check recorded nothing for this
        // frame.
        Spikes.LastCause = "";
        Spikes.Check(measuring, state);
        return Spikes.LastCause;
    }

    // Stutter causes in order: GC, non-nested section, nested section, physics catch-up, then the largest phase (ties to wait).
    [Fact]
    public void SpikeCauseFollowsTheRuleOrder()
    {
        World.Start();
        Assert.True(Profiler.Installed);
        float threshold = PerfConfig.SpikeThresholdMs.Value;
        string top = "script: " + Profiler.Active.First(s => !s.Nested).Label.Trim();
        string nested = "script: " + Profiler.Active.First(s => s.Nested).Label.Trim();
        Spikes.ResetSession();
        try
        {
            PerfConfig.SpikeThresholdMs.Value = 100f;
            // A 99.9 ms frame under the 100 ms threshold, or a frame while not measuring, records
            // no spike and adds nothing to SesCount.
            Assert.Equal("", Spike(0, 90, 0, 0, frameMs: 99.9));
            Assert.Equal("", Spike(0, 90, 0, 0, measuring: false));
            Assert.Equal(0, Spikes.SesCount[1] + Spikes.SesCount[0]);

            // GC wins even when both sections hold 90 ms of a 100 ms frame.
            Assert.Equal("garbage collection (GC)", Spike(10, 10, 70, 10, steps: 5, gc: 1, top: 90, nested: 90));
            // A non-nested section of 40 ms wins over a nested one of 90 ms.
            Assert.Equal(top, Spike(10, 10, 70, 10, steps: 5, top: 40, nested: 90));
            // At 39 ms the non-nested section no longer counts, so the 40 ms nested one is named.
            Assert.Equal(nested, Spike(10, 40, 40, 10, steps: 5, top: 39, nested: 40));
            // Physics 40 with 4 steps is catch-up. With 3 steps, or with physics 39 at 9 steps,
            // the frame falls to the largest-phase rule, where physics still leads.
            Assert.Equal("physics catch-up", Spike(30, 40, 20, 10, steps: 4, top: 39, nested: 39));
            Assert.Equal("physics", Spike(30, 40, 20, 10, steps: 3));
            Assert.Equal("physics", Spike(30, 39, 20, 10, steps: 9));
            Assert.Equal("unprofiled scripts/animation", Spike(20, 20, 50, 10));
            Assert.Equal("rendering", Spike(20, 20, 10, 50, state: 0));
            // Wait and render tie at 40 and wait is named.
            Assert.Equal("wait (GPU/present/loading)", Spike(40, 10, 10, 40));

            // Eight of the spikes above were in state 1 and one in state 0. Each physics spike had
            // a 100 ms frame, so ByCause holds 2 and 200.
            Assert.Equal((8, 1), (Spikes.SesCount[1], Spikes.SesCount[0]));
            Assert.Equal((2, 200.0), Spikes.ByCause[1]["physics"]);
            Assert.Equal((1, 100.0), Spikes.ByCause[1]["garbage collection (GC)"]);
            Assert.Equal(new[] { "rendering" }, Spikes.ByCause[0].Keys);
        }
        finally
        {
            // Put back the threshold, GC count, section ticks and spike tallies so other tests see
            // none of these frames.
            PerfConfig.SpikeThresholdMs.Value = threshold;
            GcStats.CollectionsThisFrame = 0;
            foreach (var s in Profiler.Active) s.FrameTicks = 0;
            Spikes.ResetSession();
        }
    }

    // Re-entrant Begin/End is one span with every call counted; stray Ends, open calls and other threads leave timing intact.
    [Fact]
    public void ProfilerNestingStaysBalancedAndSlotsRunOut()
    {
        World.Start();
        int id = Profiler.ModRoomContentsId, count = Profiler.SectionCount;
        var s = Profiler.Sections[id];
        // Depth is tracked for the main thread only, so the test must itself run on LoadProfiler's
        // main thread.
        Assert.Equal(LoadProfiler.MainThreadId, Environment.CurrentManagedThreadId);
        try
        {
            s.FrameTicks = 0; s.FrameCalls = 0;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Profiler.Begin(id);
            Thread.Sleep(5);
            Profiler.Begin(id);
            Profiler.End(id);
            // The inner End closes a nested call and adds no time. The outer End then adds the
            // whole span, at least the 5 ms sleep and at most the stopwatch's time.
            Assert.Equal(0, s.FrameTicks);
            Profiler.End(id);
            Assert.InRange(s.FrameTicks * Profiler.TicksToMs, 5, watch.Elapsed.TotalMilliseconds);
            Assert.Equal(2, s.FrameCalls);

            // Two Ends with no open Begin; Timed then shows a fresh Begin/End still times, so
            // depth stayed at zero or above.
            Profiler.End(id);
            Profiler.End(id);
            Assert.True(Timed(id) > 0, "a stray End must not leave the depth negative");

            // Begin and End on other threads are counted in FrameCalls but must not open or close
            // the main thread's span.
            var other = new Thread(() => Profiler.Begin(id));
            other.Start(); other.Join();
            other = new Thread(() => Profiler.End(id));
            other.Start(); other.Join();
            Assert.Equal(5, s.FrameCalls);
            Assert.True(Timed(id) > 0, "another thread's Begin must not touch the main thread's depth");

            Profiler.Begin(id);
            // EndFrame closes the frame while a call is still open; Timed then proves depth was
            // reset.
            Profiler.EndFrame(false, 1);
            Assert.True(Timed(id) > 0, "EndFrame must reset an open call's depth");

            // AddManual hands out the free slots in order up to ProfilerHooks.Count and returns -1
            // once they are full.
            for (int i = count; i < ProfilerHooks.Count; i++) Assert.Equal(i, Profiler.AddManual("extra"));
            Assert.Equal(-1, Profiler.AddManual("one too many"));
            Assert.Equal(ProfilerHooks.Count, Profiler.SectionCount);
        }
        finally
        {
            // Clear the added slots and restore the count so later tests see the built-in sections
            // only.
            for (int i = count; i < ProfilerHooks.Count; i++) Profiler.Sections[i] = null;
            Profiler.SectionCount = count;
            s.FrameTicks = 0; s.FrameCalls = 0;
        }
    }

    /// <summary>
    /// Returns the ticks added by one fresh Begin, 1 ms sleep and End. The result is only above
    /// zero if depth was zero before the call, so the End closed the span.
    /// </summary>
    private static long Timed(int id)
    {
        var s = Profiler.Sections[id];
        long before = s.FrameTicks;
        Profiler.Begin(id);
        Thread.Sleep(1);
        Profiler.End(id);
        return s.FrameTicks - before;
    }

    // A real load's timeline lists every load state once, in order, each closed with its time, frames and longest frame,
    // also when the loading text changes as a state begins, before the next poll sees that state.
    [Fact]
    public void LoadTimelineListsEachStateOnceClosed()
    {
        World.Start();
        Assert.True(World.Until(() => !LoadProfiler.Loading, 10));
        // Starts a real city build, whose load states the poll below walks through until done.
        var cc = CityConstructor.NewGame(World.City, World.Seed, 120, 40);
        Assert.True(World.Until(() =>
        {
            // Setting the text on every poll while not done changes the loading text as each state
            // begins, before the profiler's next poll sees that state.
            if (cc.loadState != CityConstructor.LoadState.done) cc.SetLoadingText("Loading: " + cc.loadState);
            return cc.loadState == CityConstructor.LoadState.done;
        }, 200));
        Assert.True(World.Until(() => !LoadProfiler.Loading, 10));
        // none and done are not timeline rows, so every other state must appear exactly once and
        // in enum order.
        var states = Enum.GetNames<CityConstructor.LoadState>().Where(n => n != "none" && n != "done").ToArray();
        var rows = LoadProfiler.LastTimeline.ToList();
        Assert.Equal(states, rows.Select(r => r.text.Split(' ')[0]));
        foreach (var r in rows)
            Assert.Matches(@"^[a-zA-Z]+ +\d+\.\d s, \d+ frames, longest frame \d+ ms$", r.text);
        Assert.Equal(rows.Select(r => r.start).OrderBy(t => t), rows.Select(r => r.start));
    }
}
