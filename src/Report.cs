/*
 * Builds a plain-text performance report from counters that the mod's other classes keep in static
 * fields, and writes it to a folder under the BepInEx root. Write chooses the file name, calls
 * Build and records where the report went on Runner. Build appends titled sections in a fixed
 * order through Section, which catches each section's exception so that one failing probe does not
 * lose the rest of the report. Most tables have two columns, index 0 (optimizations OFF) and index
 * 1 (ON). Manual reports also run scene-wide object scans that automatic reports skip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SODPerformance
{
    /// <summary>
    /// Holds no state of its own: each value is read from other classes at the moment Build runs,
    /// so a report is a snapshot of those counters at that moment.
    /// </summary>
    internal static class Report
    {
        /// <summary>
        /// A manual call writes a new file named with a timestamp to the second. An automatic call
        /// always overwrites report-latest.txt, so only the newest automatic report is kept.
        /// </summary>
        internal static void Write(bool manual)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so calling it
                // before every write is harmless.
                string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "SODPerformance");
                Directory.CreateDirectory(dir);
                string file = manual ? $"report-{DateTime.Now:yyyyMMdd-HHmmss}.txt" : "report-latest.txt";
                string path = Path.Combine(dir, file);
                // Build runs inside this try, so an exception from building the text or from the
                // file write goes to Runner.ReportError, and in that case LastReportPath keeps its
                // previous value.
                File.WriteAllText(path, Build(manual));
                // Stores a relative path with forward slashes, not the absolute path that was
                // written, and only after the write has succeeded.
                Runner.LastReportPath = "BepInEx/SODPerformance/" + file;
                // Only manual reports are logged, so automatic reports that repeat do not fill the
                // log.
                if (manual) Plugin.L.LogInfo($"Report written: {path}");
            }
            catch (Exception ex) { Runner.ReportError("report", ex); }
        }

        private static string Build(bool manual)
        {
            // Starts with 8 KB of capacity to cut down on regrowth while the sections are
            // appended; the builder still grows past that if needed.
            var sb = new StringBuilder(8 * 1024);
            sb.AppendLine($"{Plugin.Name} {Plugin.Version} report — {DateTime.Now:yyyy-MM-dd HH:mm:ss} ({(manual ? "manual" : "auto")})");
            // A rule of 78 '=' characters separates the header from the first section.
            sb.AppendLine(new string('=', 78));

            // Shown only from the second city load onward; a value of 1 or less adds no note.
            if (LoadProfiler.LoadsThisGame > 1)
                sb.AppendLine("NOTE: city load #" + LoadProfiler.LoadsThisGame + " since the game started. Statistics cover this city only, but the game keeps memory "
                    + "from earlier cities (bigger heap, longer GC pauses, slower loading). Restart the game before loading another city for a clean test.\n");

            // Hardware, screen and Unity timing settings, all read at build time and not stored
            // anywhere.
            Section(sb, "System", () =>
            {
                sb.AppendLine($"CPU      {SystemInfo.processorType} ({SystemInfo.processorCount} threads, {SystemInfo.processorFrequency} MHz)");
                sb.AppendLine($"RAM      {SystemInfo.systemMemorySize} MB");
                sb.AppendLine($"GPU      {SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsMemorySize} MB, {SystemInfo.graphicsDeviceType})");
                sb.AppendLine($"Screen   {Screen.width}x{Screen.height} {Screen.fullScreenMode}, vSync {QualitySettings.vSyncCount}, targetFrameRate {Application.targetFrameRate}");
                sb.AppendLine($"Unity    {Application.unityVersion}, game {Application.version}, quality level {QualitySettings.GetQualityLevel()}");
                // The "0.####" format prints at most four decimals, so a fixedDeltaTime of 0.02
                // prints as 0.02.
                sb.AppendLine($"Time     fixedDeltaTime {Time.fixedDeltaTime:0.####} s, maximumDeltaTime {Time.maximumDeltaTime:0.###} s");
            });

            // Echoes the current config values next to the runtime state, so a report can be read
            // without the config file.
            Section(sb, "Mod settings", () =>
            {
                sb.AppendLine($"Optimizations now {(Runner.OptimizationsOn ? "ON" : "OFF")}; AI mode {PerfConfig.AiMode.Value}, target {PerfConfig.TargetFps.Value} fps, " +
                              $"budget {PerfConfig.MinBudgetPercent.Value}-{PerfConfig.MaxBudgetPercent.Value}% of vanilla, fixed {PerfConfig.FixedBudget.Value}, max AI delay {PerfConfig.MaxAiDelaySeconds.Value} s");
                sb.AppendLine($"Strip log stack traces {PerfConfig.StripLogStackTraces.Value}, strip error stack traces {PerfConfig.StripErrorStackTraces.Value}, light checks override {PerfConfig.LightChecksPerFrame.Value}");
                sb.AppendLine($"Profiler {(Profiler.Installed ? "on" : "off")}, per-instance hooks {PerfConfig.ProfilePerInstanceUpdates.Value}, AI spike catcher {PerfConfig.CatchAiSpikes.Value} (>{PerfConfig.AiSpikeMs.Value} ms), spike threshold {PerfConfig.SpikeThresholdMs.Value} ms");
                sb.AppendLine($"Auto A/B {(Runner.AutoAB ? "running" : "off")} (every {PerfConfig.AutoABSeconds.Value} s), switches so far {Runner.ABSwitches}");
            });

            // Counters from each optimization; fields in this section are printed exactly as the
            // owning classes hold them.
            Section(sb, "What the fixes did", () =>
            {
                // Converts the total ms spent in ON frames to minutes, e.g. 120000 ms gives 2.0
                // min; 30 early stops then print as 15.0/min. With no ON time the rate prints as
                // 0.
                double onMin = FrameStats.SumMs[1] / 60000.0;
                // When AiTimeBudget is not installed the budget text becomes "not installed", but
                // the cut count is still printed.
                sb.AppendLine($"AI time budget: {(AiTimeBudget.Installed ? PerfConfig.AiFrameBudgetMs.Value + " ms/frame" : "not installed")}; " +
                              $"frames where it stopped the AI queue early: {AiTimeBudget.SesCuts[1]} ({(onMin > 0 ? AiTimeBudget.SesCuts[1] / onMin : 0):0.0}/min while ON)");
                sb.AppendLine($"Shadow distance: game multiplier {ShadowTuning.GameMult:0.###}, applied now {ShadowTuning.AppliedMult:0.###} (scale {PerfConfig.ShadowDistanceScale.Value} when ON); " +
                              $"last light refresh {ShadowTuning.LastRefreshCount} lights in {ShadowTuning.LastRefreshMs:0.0} ms");
                sb.AppendLine($"Shadow updates per frame: game {ShadowTuning.GameMaxUpdates}, applied now {ShadowTuning.AppliedMaxUpdates} (override {PerfConfig.MaxShadowUpdatesPerFrame.Value})");
                sb.AppendLine($"Movement stagger: {(MovementStagger.Installed ? "installed" : "not installed")}; last second {MovementStagger.UpdatesLastSecond} staggered citizen updates in " +
                              $"{MovementStagger.TicksLastSecond} ticks, slowest tick {MovementStagger.MaxMsLastSecond:0.0} ms");
                sb.AppendLine($"Other lights' shadow cap {PerfConfig.OtherLightShadowDistance.Value} m: tracking {OtherLightShadows.Tracked} shadow-casting lights, {OtherLightShadows.Capped} capped now; " +
                              $"last scan {OtherLightShadows.LastScanMs:0.0} ms");
                sb.AppendLine($"Trash trickle: {TrashTrickle.Calls} small cleanups, {TrashTrickle.TotalRemoved} items removed, last {TrashTrickle.LastMs:0.0} ms, worst {TrashTrickle.WorstMs:0.0} ms");
                // Both slice values are divided by 1000 and printed in µs, next to the configured
                // value in ms.
                sb.AppendLine($"Incremental GC slice: game {GcTuning.Original / 1000} µs, now {GcStats.SliceNs / 1000} µs (setting {PerfConfig.GcSliceMs.Value} ms when ON)");
                // FastForwardSeconds is divided by 60 to print minutes, e.g. 90 s prints as 1.5
                // min.
                sb.AppendLine($"Fast-forward (sleep/wait) excluded from all statistics: {Runner.FastForwardSeconds / 60.0:0.0} min, {Runner.FastForwardFrames} frames");
                sb.AppendLine($"Sound occlusion moved off room-change frames: {(SoundOcclusionDefer.Installed ? "installed" : "not installed")}, " +
                              $"deferred {SoundOcclusionDefer.Deferred}x, run later {SoundOcclusionDefer.RunLater}x (last {SoundOcclusionDefer.LastMs:0.0} ms, worst {SoundOcclusionDefer.WorstMs:0.0} ms)");
                // Three states: "not installed", installed with DeferRoomHiding on, or installed
                // with it off, which this line labels as measuring only.
                sb.AppendLine($"Room hiding spread over frames: {(RoomHideDefer.Installed ? (PerfConfig.DeferRoomHiding.Value ? "on" : "off (measuring only)") : "not installed")}, " +
                              $"deferred {RoomHideDefer.Deferred}, hidden later {RoomHideDefer.HiddenLater}, visible again before hiding {RoomHideDefer.Cancelled}, " +
                              $"queue now {RoomHideDefer.QueueNow} (max {RoomHideDefer.QueueMax}), slowest hiding frame {RoomHideDefer.WorstFrameMs:0.0} ms");
                sb.AppendLine($"Far-room showing spread over frames (> {PerfConfig.ShowNearDistance.Value:0} m): {(PerfConfig.SpreadFarRoomShowing.Value ? "on" : "off")}, deferred {RoomHideDefer.ShowDeferred}, " +
                              $"shown later {RoomHideDefer.ShownLater}, no longer needed {RoomHideDefer.ShowCancelled}, shown at the {PerfConfig.ShowMaxDelayMs.Value:0} ms limit {RoomHideDefer.ShowForcedLate}, " +
                              $"longest wait {RoomHideDefer.MaxShowDelayMs:0} ms, queue max {RoomHideDefer.ShowQueueMax}, slowest showing frame {RoomHideDefer.WorstShowFrameMs:0.0} ms");
                sb.AppendLine($"Room contents loaded nearest-first in small steps: {(PerfConfig.SmoothRoomContentLoading.Value ? "on" : "off")} ({RoomContentLoader.Status}); " +
                              $"rooms {RoomContentLoader.RoomsLoaded}, furniture clusters {RoomContentLoader.ClustersLoaded}, " +
                              $"total {RoomContentLoader.TotalMs / 1000.0:0.0} s; slowest cluster {RoomContentLoader.WorstClusterMs:0.0} ms, slowest room finish {RoomContentLoader.WorstFinishMs:0.0} ms, slowest frame {RoomContentLoader.WorstFrameMs:0.0} ms, queue max {RoomContentLoader.QueueMax}");
                sb.AppendLine($"Fast preset compare (SoCustomComparison.Equals): {FastPresetCompare.Status}, {FastPresetCompare.Calls} comparisons so far");
                sb.AppendLine($"Breaker lookup index: {(BreakerLookup.Installed ? (BreakerLookup.Broken ? "off after an error" : "on") : "not installed")}, answered {BreakerLookup.Answered}, no breaker {BreakerLookup.NotFound}, handed back to the game {BreakerLookup.HandedBack}, " +
                              $"index rebuilds {BreakerLookup.Rebuilds} (last {BreakerLookup.LastRebuildMs:0.0} ms), appends {BreakerLookup.Appends}");
                // Here index 1 is the show calls and index 0 the hide calls, not OFF and ON.
                // Totals are in ms and are divided by 1000 to print seconds.
                sb.AppendLine($"NewRoom.SetVisible time: show {RoomHideDefer.SetVisibleMs[1] / 1000.0:0.0} s in {RoomHideDefer.SetVisibleCalls[1]} calls (worst {RoomHideDefer.WorstShowMs:0} ms), " +
                              $"hide {RoomHideDefer.SetVisibleMs[0] / 1000.0:0.0} s in {RoomHideDefer.SetVisibleCalls[0]} calls (worst {RoomHideDefer.WorstHideMs:0} ms)");
                // The line is left out entirely when no collections were counted.
                if (QuietGc.Collections > 0)
                    sb.AppendLine($"GC while paused/fast-forwarding: {QuietGc.Collections} collections (last {QuietGc.LastMs:0} ms, worst {QuietGc.WorstMs:0} ms)");
            });

            Section(sb, "CPU placement", () =>
            {
                sb.AppendLine($"Layout: {CpuPlacement.Layout}");
                sb.AppendLine($"Setting PreferVCacheCores {PerfConfig.PreferVCacheCores.Value}; now: {CpuPlacement.Status}; switches {CpuPlacement.Switches}");
                // The two percentage lines appear only when a V-Cache layout was detected.
                // Percent(0) is the unpinned share and Percent(1) the pinned share; these indices
                // mean pinning, not OFF and ON.
                if (CpuPlacement.HasVCache)
                {
                    sb.AppendLine($"Main thread on V-Cache cores while NOT pinned (Windows' choice; start-up + OFF periods): {CpuPlacement.Percent(0)}");
                    sb.AppendLine($"Main thread on V-Cache cores while pinned: {CpuPlacement.Percent(1)}");
                }
            });

            Section(sb, "Loading", () =>
            {
                // A non-negative LastLoadSeconds means a finished load. Otherwise it reports a
                // load still running or, failing that, that none was measured.
                sb.AppendLine(LoadProfiler.LastLoadSeconds >= 0
                    ? $"Last city load: {LoadProfiler.LastLoadSeconds:0.0} s (from the first loading-screen text until playable)"
                    : LoadProfiler.Loading ? $"Loading in progress: {LoadProfiler.Elapsed():0.0} s so far" : "No load measured yet in this game session.");

                // Index 0 counts calculations made during load and index 1 those made during play.
                // Ticks times TicksToMs gives ms, and the further division by 1000 gives seconds.
                sb.AppendLine($"Room visibility trees calculated by the game  during load: main thread {LoadProfiler.GenMainCount[0]} ({LoadProfiler.GenMainTicks[0] * Profiler.TicksToMs / 1000.0:0.0} s, slowest {LoadProfiler.GenMainMaxTicks[0] * Profiler.TicksToMs:0} ms), worker threads {LoadProfiler.GenWorkerCount[0]} ({LoadProfiler.GenWorkerTicks[0] * Profiler.TicksToMs / 1000.0:0.0} s CPU)");
                sb.AppendLine($"                                               during play: main thread {LoadProfiler.GenMainCount[1]} ({LoadProfiler.GenMainTicks[1] * Profiler.TicksToMs / 1000.0:0.0} s, slowest {LoadProfiler.GenMainMaxTicks[1] * Profiler.TicksToMs:0} ms), worker threads {LoadProfiler.GenWorkerCount[1]} ({LoadProfiler.GenWorkerTicks[1] * Profiler.TicksToMs / 1000.0:0.0} s CPU)");

                sb.AppendLine($"Room visibility cache ({(CullingCache.Enabled ? "on" : "off")}, city key {CullingCache.Key}): {CullingCache.Count} rooms cached ({CullingCache.Loaded} loaded from disk, {CullingCache.Captured} captured this session)");
                sb.AppendLine($"  used instead of calculating: {CullingCache.Hits} (during load {CullingCache.HitsDuringLoad}), pre-filled {CullingCache.Prefilled}, misses {CullingCache.Misses}, "
                    + $"skipped (room not found) {CullingCache.NotReady}, room map {CullingCache.IdMapSize} (resolved outside roomDictionary {CullingCache.ResolvedViaMap}), errors {CullingCache.ApplyErrors}/{CullingCache.CaptureErrors}");
                // Both cache hits and pre-filled rooms count as applied. The average is guarded so
                // that zero applications prints 0 instead of dividing by zero.
                int applied = CullingCache.Hits + CullingCache.Prefilled;
                sb.AppendLine($"  average apply {(applied > 0 ? CullingCache.ApplyTicks * Profiler.TicksToMs / applied : 0):0.00} ms per room; self-check after apply: {CullingCache.SelfCheckOk} identical, {CullingCache.SelfCheckBad} different; saved {CullingCache.Saves}x (last {CullingCache.LastSaveMs:0} ms)");

                // Prefers the timeline of the last finished load; before any load has finished it
                // shows the timeline being recorded now.
                var rows = LoadProfiler.LastLoadSeconds >= 0 ? LoadProfiler.LastTimeline : LoadProfiler.Timeline;
                if (rows.Count > 0)
                {
                    sb.AppendLine("Loading steps (CityConstructor.loadState; start time, step, duration, frames, longest frame):");
                    // Up to 60 rows print in full. Past that, only the first and last 30 print,
                    // e.g. 100 rows show 0–29 and 70–99 and then the note "(40 lines in the middle
                    // not shown)".
                    foreach (var r in rows.Count <= 60 ? rows : rows.Take(30).Concat(rows.Skip(rows.Count - 30)))
                        sb.AppendLine($"  {r.start,7:0.0}  {Trunc(r.text.Replace('\n', ' '), 110)}");
                    if (rows.Count > 60) sb.AppendLine($"  ({rows.Count - 60} lines in the middle not shown)");
                }
            });

            Section(sb, "Game state (latest sample)", () =>
            {
                sb.AppendLine($"Citizens {GameProbe.Citizens}, visible {GameProbe.VisibleHumans}, time speed {GameProbe.TimeSpeed} (x{GameProbe.TimeMult:0.##})");
                sb.AppendLine($"AI tiers  veryHigh {GameProbe.VeryHigh}, high {GameProbe.High}, medium {GameProbe.Medium}, low {GameProbe.Low}, veryLow {GameProbe.VeryLow}");
                sb.AppendLine($"AI budget applied {AiGovernor.Applied} (vanilla {AiGovernor.Vanilla}), ran {GameProbe.Executed} last frame, queue {GameProbe.Queue}, backlog {GameProbe.Backlog}");
                sb.AppendLine($"Governor: {AiGovernor.Reason}; estimated AI queue delay {AiGovernor.AiDelaySeconds:0.00} s; one AI decision {(Profiler.AiPerTickMs >= 0 ? (Profiler.AiPerTickMs * 1000).ToString("0") + " µs" : "n/a")}");
                // The pathfinder line is skipped when PathFinder.Instance is null.
                var pf = PathFinder.Instance;
                if (pf != null)
                {
                    sb.AppendLine($"Pathfinder: {pf.totalPathCalls} path calls, room routes calculated {pf.calculatedRoomRoutes}, reused from cache {pf.returnedCachedRoomRoutes}, internal routes calculated {pf.calculatedInternalRoutes}");
                }
                var gp = GameplayControls.Instance;
                if (gp != null)
                {
                    sb.AppendLine($"GameplayControls: routineUpdateFrequency {gp.routineUpdateFrequency} s, gameWorldUpdateFrequency {gp.gameWorldUpdateFrequency} s (both divided by game speed)");
                }
                sb.AppendLine($"Lights tracked {GameProbe.LightsTracked}, unculled {GameProbe.LightsNotCulled}, culled {GameProbe.LightsCulled}, checks/frame {GameProbe.LightChecks}");
                sb.AppendLine($"Shadow map queue {GameProbe.ShadowQueue}, shadows updated last frame {GameProbe.LastShadowsUpdated}, max per frame {GameProbe.MaxShadowUpdates}, shadow fade multiplier {GameProbe.ShadowFadeMult:0.###}");
                // Game.Instance can be null, and then the render settings line is left out.
                var game = Game.Instance;
                if (game != null)
                {
                    sb.Append("Game render settings:");
                    // Each name is looked up by reflection. A name with no matching public
                    // property is skipped silently, and a getter that throws prints "name=?" so
                    // that the remaining settings still appear.
                    foreach (var name in RenderSettingNames)
                    {
                        try
                        {
                            var p = typeof(Game).GetProperty(name);
                            if (p != null) sb.Append($" {name}={p.GetValue(game)}");
                        }
                        catch { sb.Append($" {name}=?"); }
                    }
                    // Ends the single line that the loop built with Append.
                    sb.AppendLine();
                }
            });

            Section(sb, "Frame times while playing (A/B)", () =>
            {
                sb.AppendLine("                     optimizations OFF     optimizations ON");
                Row(sb, "frames", FrameStats.Frames[0].ToString(), FrameStats.Frames[1].ToString());
                // Fps takes the average frame time and converts it, e.g. an average of 16.67 ms
                // prints as 60.0. A state with no frames prints "-".
                Row(sb, "avg fps", Fps(FrameStats.AvgFor(0)), Fps(FrameStats.AvgFor(1)));
                Row(sb, "avg frame ms", Ms(FrameStats.AvgFor(0)), Ms(FrameStats.AvgFor(1)));
                Row(sb, "median ms", Ms(FrameStats.Percentile(0, 0.50)), Ms(FrameStats.Percentile(1, 0.50)));
                Row(sb, "95th pct ms", Ms(FrameStats.Percentile(0, 0.95)), Ms(FrameStats.Percentile(1, 0.95)));
                // The 99th percentile frame time is what the label calls the 1% low.
                Row(sb, "99th pct ms (1% low)", Ms(FrameStats.Percentile(0, 0.99)), Ms(FrameStats.Percentile(1, 0.99)));
                Row(sb, "worst ms", Ms(FrameStats.WorstMs[0]), Ms(FrameStats.WorstMs[1]));
                sb.AppendLine("Note: compare only runs in similar places (same district, time of day, weather).");
            });

            Section(sb, "Where the frame time goes (avg ms per frame while playing)", () =>
            {
                sb.AppendLine("                          optimizations OFF     optimizations ON");
                // Their order matches the wait/physics/scripts/render legend below.
                for (int i = 0; i < Phases.Count; i++)
                    Row(sb, Phases.Names[i], Ms(Phases.SesAvg(0, i)), Ms(Phases.SesAvg(1, i)));
                // Fixed physics steps divided by frames, e.g. 300 steps over 200 frames gives
                // 1.50. A state with no frames prints "-" so there is no division by zero.
                Row(sb, "physics steps / frame",
                    Phases.SesFrames[0] == 0 ? "-" : ((double)Phases.SesFixedSteps[0] / Phases.SesFrames[0]).ToString("0.00"),
                    Phases.SesFrames[1] == 0 ? "-" : ((double)Phases.SesFixedSteps[1] / Phases.SesFrames[1]).ToString("0.00"));
                sb.AppendLine("wait = present/GPU sync/frame cap; physics = FixedUpdate steps; scripts = Update scripts + animation;");
                sb.AppendLine("render = LateUpdate scripts + HDRP rendering on the main thread. Borders are approximate (script order).");
            });

            Section(sb, "Garbage collector (game heap)", () =>
            {
                // Minutes of OFF and ON play, used to turn the collection counts into rates; a
                // state with no time prints "-".
                double offMin = FrameStats.SumMs[0] / 60000.0, onMin = FrameStats.SumMs[1] / 60000.0;
                Row(sb, "collections", GcStats.SesCollections[0].ToString(), GcStats.SesCollections[1].ToString());
                Row(sb, "per minute", offMin > 0 ? (GcStats.SesCollections[0] / offMin).ToString("0.0") : "-", onMin > 0 ? (GcStats.SesCollections[1] / onMin).ToString("0.0") : "-");
                sb.AppendLine($"Heap used {GcStats.HeapUsedMb} MB of {GcStats.HeapSizeMb} MB; mode {GcStats.Mode}; incremental {GcStats.Incremental} (slice {GcStats.SliceNs / 1000} µs)");
                // A negative UsedAfterGcMb means no collection has been measured yet, and it
                // prints as "-".
                sb.AppendLine($"Allocation rate while playing: {QuietGc.Rate}; heap used right after the last collection: {(QuietGc.UsedAfterGcMb >= 0 ? QuietGc.UsedAfterGcMb + " MB" : "-")}");
            });

            // Sampler writes the whole body of this section itself. An exception it throws is
            // still caught by Section.
            Section(sb, "Where the main thread's time goes (sampling profiler)", () => Sampler.AppendReport(sb));

            Section(sb, "Slow seconds (seconds that averaged under 45 fps; latest 40)", () =>
            {
                sb.AppendLine($"{SlowSeconds.Total} slow seconds this session. Columns: fps, wait/physics/scripts/render ms per frame, AI veryHigh tier count, visible citizens, top costs (ms per frame).");
                // Phase values are read by named index, so the column order printed here does not
                // depend on how the Phases array is laid out.
                foreach (var e in SlowSeconds.Recent)
                    sb.AppendLine($"  {e.Time:HH:mm:ss} {e.Fps,5:0.0} fps | {e.Phases[Phases.Wait]:0} / {e.Phases[Phases.Physics]:0} / {e.Phases[Phases.Scripts]:0} / {e.Phases[Phases.Render]:0} | vH {e.VeryHigh}, vis {e.Visible} | {e.Top}");
            });

            Section(sb, $"Stutters (frames over {PerfConfig.SpikeThresholdMs.Value:0} ms)", () =>
            {
                double offMin = FrameStats.SumMs[0] / 60000.0, onMin = FrameStats.SumMs[1] / 60000.0;
                Row(sb, "count", Spikes.SesCount[0].ToString(), Spikes.SesCount[1].ToString());
                Row(sb, "per minute", offMin > 0 ? (Spikes.SesCount[0] / offMin).ToString("0.0") : "-", onMin > 0 ? (Spikes.SesCount[1] / onMin).ToString("0.0") : "-");
                sb.AppendLine();
                sb.AppendLine($"{"cause",-40} {"OFF n",6} {"avg ms",7}   {"ON n",6} {"avg ms",7}");
                // Takes every cause seen in either state, once each, and sorts them by their OFF
                // and ON counts added together, so the most frequent causes come first.
                foreach (var cause in Spikes.ByCause[0].Keys.Union(Spikes.ByCause[1].Keys).OrderByDescending(k =>
                    (Spikes.ByCause[0].TryGetValue(k, out var a) ? a.count : 0) + (Spikes.ByCause[1].TryGetValue(k, out var b) ? b.count : 0)))
                {
                    Spikes.ByCause[0].TryGetValue(cause, out var a);
                    Spikes.ByCause[1].TryGetValue(cause, out var b);
                    // The count > 0 checks keep a state that never saw this cause from dividing by
                    // zero; it prints 0 instead.
                    sb.AppendLine($"{cause,-40} {a.count,6} {(a.count > 0 ? a.totalMs / a.count : 0),7:0}   {b.count,6} {(b.count > 0 ? b.totalMs / b.count : 0),7:0}");
                }
                sb.AppendLine();
                sb.AppendLine("Most recent stutters (wait / physics / scripts / render in ms):");
                // Reverses Recent and then takes 40, so the last 40 entries of Recent print from
                // the last one backward.
                foreach (var s in Spikes.Recent.AsEnumerable().Reverse().Take(40))
                    sb.AppendLine("  " + Spikes.Describe(s));
            });

            // Each table is left out entirely when its catcher has recorded nothing.
            SpikeTable(sb, AiSpikes.Tick, "Slow AI decisions (one NewAIController.AITick)");
            SpikeTable(sb, AiSpikes.Move, "Slow movement updates (one NewAIController.FrequentUpdate)");

            // The per-script table exists only while the profiler hooks are installed.
            if (Profiler.Installed)
            {
                Section(sb, "Script cost per frame while playing (avg ms / worst ms / calls per frame)", () =>
                {
                    sb.AppendLine($"{"system",-30} {"target",-44} {"OFF avg",8} {"worst",7} {"calls",6}   {"ON avg",8} {"worst",7} {"calls",6}");
                    // Rows are sorted by the larger of their OFF and ON averages, so a script that
                    // is costly in only one state still ranks high.
                    foreach (var s in Profiler.Active.OrderByDescending(x => Math.Max(Avg(x, 0), Avg(x, 1))))
                    {
                        sb.AppendLine($"{s.Label,-30} {s.Target,-44} {Avg(s, 0),8:0.000} {Worst(s, 0),7:0.0} {Calls(s, 0),6:0.#}   {Avg(s, 1),8:0.000} {Worst(s, 1),7:0.0} {Calls(s, 1),6:0.#}");
                    }
                    // Nested sections are left out of the totals because their time is already
                    // included in the section that calls them.
                    double offTotal = Profiler.Active.Where(x => !x.Nested).Sum(x => Avg(x, 0));
                    double onTotal = Profiler.Active.Where(x => !x.Nested).Sum(x => Avg(x, 1));
                    sb.AppendLine($"{"profiled total (top-level)",-75} {offTotal,8:0.000} {"",14}   {onTotal,8:0.000}");
                    sb.AppendLine("Indented rows run inside another row and are not added to the total.");
                    // Only the first SectionCount slots are examined. Null slots are ignored, and
                    // sections that failed to install are listed by target.
                    var skipped = Profiler.Sections.Take(Profiler.SectionCount).Where(x => x != null && !x.Installed).Select(x => x.Target).ToList();
                    if (skipped.Count > 0) sb.AppendLine("Not hooked: " + string.Join(", ", skipped));
                });
            }

            // These scans walk every object of a type in the scene, so they run only in manual
            // reports and not in the repeated automatic ones.
            if (manual)
                Section(sb, "Scene object counts (manual reports only)", () =>
                {
                    CountLights(sb);
                    sb.AppendLine($"LightController          {Count<LightController>()}");
                    sb.AppendLine($"InteractableController   {Count<InteractableController>()}");
                    sb.AppendLine($"NewAIController          {Count<NewAIController>()}");
                    sb.AppendLine($"SpeechController         {Count<SpeechController>()}");
                    sb.AppendLine($"NeonSignController       {Count<NeonSignController>()}");
                    sb.AppendLine($"SecuritySystem           {Count<SecuritySystem>()}");
                    CountRigidbodies(sb);
                    CountShadowModes(sb);
                    LightOwners(sb);
                    sb.AppendLine("Non-LightController shadow lights by group (count, average original shadow fade distance m):");
                    // Lists at most the first 12 groups in the order OtherLightShadows.Groups
                    // returns them.
                    foreach (var g in OtherLightShadows.Groups().Take(12))
                        sb.AppendLine($"  {Trunc(g.name, 70),-70} {g.count,5} {g.avgFade,10:0}");
                    var gcc = GeometryCullingController.Instance;
                    if (gcc != null)
                        sb.AppendLine($"Room culling: backgroundCachingEnabled {gcc.backgroundCachingEnabled}, rooms calculated {gcc.roomsCalculated}, to calculate {(gcc.toCalculateList != null ? gcc.toCalculateList.Count : -1)}, async active {gcc.asyncCullingTreeActive}");
                    sb.AppendLine("Object/room streaming (ObjectPoolingController): " + StreamingProbe.Describe());
                    CountRenderers(sb);
                });

            return sb.ToString();
        }

        /// <summary>
        /// Prints nothing, not even a heading, when the catcher has no spikes. The title shows the
        /// current AiSpikeMs threshold.
        /// </summary>
        private static void SpikeTable(StringBuilder sb, SpikeCatcher c, string title)
        {
            if (c.Total == 0) return;
            Section(sb, $"{title} over {PerfConfig.AiSpikeMs.Value:0} ms, by goal / action", () =>
            {
                // Contexts are listed by their count, highest first, on a single line.
                sb.AppendLine($"{c.Total} recorded; where they ran: " + string.Join(", ", c.ByContext.OrderByDescending(k => k.Value).Select(k => $"{k.Key} {k.Value}")));
                sb.AppendLine($"{"goal / action",-60} {"count",6} {"worst ms",9} {"avg ms",7}");
                // Keeps the 25 actions with the most total time. The average is total ms divided
                // by that action's count.
                foreach (var t in c.ByAction.OrderByDescending(k => k.Value.totalMs).Take(25))
                    sb.AppendLine($"{Trunc(t.Key, 60),-60} {t.Value.count,6} {t.Value.worst,9:0.0} {t.Value.totalMs / t.Value.count,7:0.0}");
            });
        }

        /// <summary>
        /// Counts the LightControllers that use shadows, groups them by the shadow update mode of
        /// their HDRP light data, and counts how many lie within their own fade distance of the
        /// main camera.
        /// </summary>
        private static void CountShadowModes(StringBuilder sb)
        {
            // With Il2CppInterop the array holds base Object wrappers, so each element needs
            // TryCast before LightController members can be used.
            var arr = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LightController>());
            if (arr == null) return;
            var modes = new Dictionary<string, int>();
            int casters = 0, withinFade = 0;
            var cam = Camera.main;
            var camPos = cam != null ? cam.transform.position : Vector3.zero;
            for (int i = 0; i < arr.Length; i++)
            {
                var lc = arr[i]?.TryCast<LightController>();
                if (lc == null || !lc.useShadows) continue;
                // Casters are counted before the null check on the HDRP data, so the mode counts
                // can add up to fewer than the number of casters.
                casters++;
                var d = lc.hdrpLightData;
                if (d == null) continue;
                string key = d.shadowUpdateMode.ToString();
                modes.TryGetValue(key, out int n);
                modes[key] = n + 1;
                // Counted only when a main camera exists. Without one, withinFade stays 0 even
                // though camPos falls back to the origin.
                if (cam != null && Vector3.Distance(camPos, lc.transform.position) <= d.shadowFadeDistance) withinFade++;
            }
            sb.AppendLine($"LightControllers with shadows {casters}; within their shadow fade distance of the camera: {withinFade}; update modes: " + string.Join(", ", modes.Select(k => $"{k.Key} {k.Value}")));
        }

        // Every active light in the scene grouped by owner (game LightControllers in one group, other lights
        // by type and object name): how many cast shadows, how many are within shadow range, how many update every frame.
        private static void LightOwners(StringBuilder sb)
        {
            // Stores the native pointers of the Light components that LightControllers own. The
            // later scan compares by Pointer, because two managed wrappers around the same native
            // light are different objects.
            var gameLights = new HashSet<nint>();
            var lightControllers = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LightController>());
            if (lightControllers != null)
                for (int i = 0; i < lightControllers.Length; i++)
                {
                    var lc = lightControllers[i]?.TryCast<LightController>();
                    if (lc != null && lc.lightComponent != null) gameLights.Add(lc.lightComponent.Pointer);
                }

            var cam = Camera.main;
            var camPos = cam != null ? cam.transform.position : Vector3.zero;
            var byOwner = new Dictionary<string, int[]>();   // total, with shadows, within shadow range, every-frame mode

            var all = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<UnityEngine.Light>());
            if (all == null) return;
            for (int i = 0; i < all.Length; i++)
            {
                var light = all[i]?.TryCast<UnityEngine.Light>();
                // Lights that are disabled or on inactive objects are skipped, so the totals here
                // count active lights only.
                if (light == null || !light.isActiveAndEnabled) continue;
                string owner;
                if (gameLights.Contains(light.Pointer)) owner = "LightController";
                else
                {
                    // Cuts the name at the first '(', e.g. "Lamp (3)" becomes "Lamp", so clones
                    // share one group. A name that starts with '(' is kept whole because paren
                    // must be greater than 0.
                    string n = light.gameObject.name ?? "?";
                    int paren = n.IndexOf('(');
                    if (paren > 0) n = n.Substring(0, paren);
                    owner = light.type + " '" + n.Trim() + "'";
                }
                // Creates the four counters the first time an owner is seen; counts points at the
                // array stored in the dictionary, so the increments below update it.
                if (!byOwner.TryGetValue(owner, out var counts)) byOwner[owner] = counts = new int[4];
                counts[0]++;
                if (light.shadows != LightShadows.None)
                {
                    counts[1]++;
                    var d = light.GetComponent<HDAdditionalLightData>();
                    // A shadow light without HDAdditionalLightData has already been counted as
                    // total and shadowed, but it skips the range and every-frame counts.
                    if (d == null) continue;
                    if (cam != null && Vector3.Distance(camPos, light.transform.position) <= d.shadowFadeDistance) counts[2]++;
                    if (d.shadowUpdateMode == ShadowUpdateMode.EveryFrame) counts[3]++;
                }
            }
            sb.AppendLine($"{"active lights by owner",-50} {"total",6} {"shadows",8} {"in shadow range",16} {"every-frame",12}");
            // Sorted by shadow-casting count, with ties broken by total, and cut to 15 owners.
            foreach (var r in byOwner.OrderByDescending(k => k.Value[1]).ThenByDescending(k => k.Value[0]).Take(15))
                sb.AppendLine($"{Trunc(r.Key, 50),-50} {r.Value[0],6} {r.Value[1],8} {r.Value[2],16} {r.Value[3],12}");
        }

        /// <summary>
        /// Property names on Game that the game state section reads by reflection; any name not
        /// found is left out of the report.
        /// </summary>
        private static readonly string[] RenderSettingNames = {
            "lightFadeDistanceMultiplier", "shadowFadeDistanceMultiplier", "sunShadowUpdateFrequency",
            "overrideLightControllerShadowMode", "shadowModeOverride", "dynamicShadowUpdateFrames",
            "maxUpdateDynamicShadowsPerFrame", "enableCustomLightCulling", "noShadowsWhenPlayerIsInDifferentGoundmapLocation",
            "shadowsOnCitizenLOD", "flickeringLights", "roomWallShadowMode", "roomFloorShadowMode", "roomCeilingShadowMode", "airDuctShadowMode"
        };

        /// <summary>
        /// Runs the same enabled, visible and shadow-casting tally for both renderer types through
        /// one local generic function.
        /// </summary>
        private static void CountRenderers(StringBuilder sb)
        {
            void count<T>(string label) where T : UnityEngine.Renderer
            {
                var arr = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<T>());
                // total counts every renderer returned, while the other three counts include only
                // enabled ones.
                int total = arr == null ? 0 : arr.Length, enabled = 0, vis = 0, cast = 0;
                if (arr != null)
                    for (int i = 0; i < arr.Length; i++)
                    {
                        var r = arr[i]?.TryCast<T>();
                        if (r == null || !r.enabled) continue;
                        enabled++;
                        // isVisible is true when any camera rendered the renderer, which the label
                        // calls last frame.
                        if (r.isVisible) vis++;
                        if (r.shadowCastingMode != ShadowCastingMode.Off) cast++;
                    }
                sb.AppendLine($"{label,-24} {total} (enabled {enabled}, visible to a camera last frame {vis}, cast shadows {cast})");
            }
            count<UnityEngine.MeshRenderer>("MeshRenderers");
            count<UnityEngine.SkinnedMeshRenderer>("SkinnedMeshRenderers");
        }

        /// <summary>
        /// Every section starts with a blank line and a "## " heading. If body throws, whatever it
        /// had appended stays and the error type and message follow, then the report goes on with
        /// the next section.
        /// </summary>
        private static void Section(StringBuilder sb, string title, Action body)
        {
            sb.AppendLine();
            sb.AppendLine("## " + title);
            try { body(); }
            catch (Exception ex) { sb.AppendLine($"(failed: {ex.GetType().Name}: {ex.Message})"); }
        }

        private static void Row(StringBuilder sb, string name, string off, string on)
        {
            // Name is left-aligned in 24 columns and the OFF and ON values are right-aligned in 16
            // and 20, so each value lines up under the header lines written above the rows.
            sb.AppendLine($"{name,-24} {off,16} {on,20}");
        }

        /// <summary>
        /// Keeps n - 1 characters and adds an ellipsis, so the result is exactly n characters long,
        /// e.g. Trunc("abcdefg", 5) gives "abcd…".
        /// </summary>
        private static string Trunc(string s, int n) => s.Length <= n ? s : s.Substring(0, n - 1) + "…";

        /// <summary>
        /// Zero or negative values print as "-", so a state with no data is not shown as 0.00 ms.
        /// </summary>
        private static string Ms(double v) => v > 0 ? v.ToString("0.00") : "-";
        /// <summary>
        /// Converts a frame time in ms to fps, e.g. 20 ms gives 50.0; non-positive input prints
        /// "-".
        /// </summary>
        private static string Fps(double ms) => ms > 0 ? (1000.0 / ms).ToString("0.0") : "-";

        /// <summary>
        /// Total ticks for the state, converted to ms and divided by the frames played in that
        /// state, gives ms per frame. A state with no frames gives 0.
        /// </summary>
        private static double Avg(Profiler.Section s, int state)
            => Profiler.SesFrames[state] == 0 ? 0 : s.SesTicks[state] * Profiler.TicksToMs / Profiler.SesFrames[state];

        /// <summary>
        /// The largest per-frame tick total for the state, converted to ms.
        /// </summary>
        private static double Worst(Profiler.Section s, int state) => s.SesMaxFrame[state] * Profiler.TicksToMs;

        /// <summary>
        /// Average number of calls per frame; a state with no frames gives 0.
        /// </summary>
        private static double Calls(Profiler.Section s, int state)
            => Profiler.SesFrames[state] == 0 ? 0 : (double)s.SesCalls[state] / Profiler.SesFrames[state];

        /// <summary>
        /// Counts the objects that FindObjectsOfType returns; Unity leaves out objects on inactive
        /// GameObjects. A null array counts as 0.
        /// </summary>
        private static int Count<T>() where T : UnityEngine.Object
        {
            var arr = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<T>());
            return arr == null ? 0 : arr.Length;
        }

        /// <summary>
        /// total includes disabled lights, while active and casting count only lights that are
        /// active and enabled.
        /// </summary>
        private static void CountLights(StringBuilder sb)
        {
            var arr = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<UnityEngine.Light>());
            int total = arr == null ? 0 : arr.Length;
            int active = 0, casting = 0;
            if (arr != null)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    var l = arr[i]?.TryCast<UnityEngine.Light>();
                    if (l == null || !l.isActiveAndEnabled) continue;
                    active++;
                    if (l.shadows != LightShadows.None) casting++;
                }
            }
            sb.AppendLine($"Unity lights             {total} (active {active}, casting shadows {casting})");
        }

        /// <summary>
        /// A rigidbody is counted as awake when IsSleeping returns false; elements that fail the
        /// cast are skipped but still count in total.
        /// </summary>
        private static void CountRigidbodies(StringBuilder sb)
        {
            var arr = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<UnityEngine.Rigidbody>());
            int total = arr == null ? 0 : arr.Length, awake = 0;
            if (arr != null)
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    var r = arr[i]?.TryCast<UnityEngine.Rigidbody>();
                    if (r != null && !r.IsSleeping()) awake++;
                }
            }
            sb.AppendLine($"Rigidbodies              {total} (awake {awake})");
        }
    }
}
