/*
 * Drives the running game through World, Engine and Host to check the plugin's keys, its AI budget
 * modes, the far-movement stagger, the room hide/show deferral, the room content loader and the
 * sound occlusion deferral. Each check looks only at the plugin's static counters, the drawn GUI
 * text and World.Report. Each fact starts with World.Start and changes settings only through Set,
 * so Dispose can undo them. Time moves only through Engine.Frame, World.Frames and World.Until.
 * xUnit builds a new instance for every fact, so the undo list and the saved overlay and toast
 * values belong to one fact only.
 */
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using StandInHost;
using UnityEngine;
using UnityEngine.Scripting;
using Xunit;

namespace SODPerformance.Tests;

// Dispose is each test's finally: it puts back the settings changed through Set and
// the runner flags, and leaves the optimizations ON with the game playing and awake.
public class KeysAiAndRoomsTests : IDisposable
{
    /// <summary>
    /// Restore actions in the order the settings were changed.
    /// </summary>
    private readonly List<Action> undo = new();
    /// <summary>
    /// Captured when the instance is built, before the fact body runs, so Dispose can put back the
    /// overlay flag and toast deadline the fact started with.
    /// </summary>
    private readonly bool overlayWas = Runner.OverlayVisible;
    private readonly float toastWas = Runner.ToastUntil;

    /// <summary>
    /// Reads the old value before writing the new one, and the closure keeps that old value.
    /// Calling Set twice on one entry records two restores.
    /// </summary>
    private void Set<T>(ConfigEntry<T> entry, T value)
    {
        var old = entry.Value;
        undo.Add(() => entry.Value = old);
        entry.Value = value;
    }

    public void Dispose()
    {
        // Runs the restores newest first, so an entry set twice ends at the value it had before
        // its first Set, not at the middle value.
        for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
        Runner.AutoAB = false;
        Runner.OptimizationsOn = true;
        Runner.OverlayVisible = overlayWas;
        Runner.ToastUntil = toastWas;
        // Escape is pressed only when play is false, and the sleep key only while sleeping. This
        // leaves the next fact with a playing, awake game whatever this one left behind.
        var sd = SessionData.Instance;
        if (sd != null && !sd.play) World.Press(KeyCode.Escape);
        if (sd != null && sd.Sleeping) World.Press(InputController.SleepKey);
        Engine.Frame();
    }

    private const int Lots = 20000; // frames; a bound only, conditions end the waits

    private static CitizenBehaviour Cb => CitizenBehaviour.Instance;
    /// <summary>
    /// Strips anything between angle brackets from the drawn lines, so "&lt;b&gt;FPS&lt;/b&gt; 60"
    /// is matched as "FPS 60" and rich-text tags never split a Contains check.
    /// </summary>
    private static string Drawn => Regex.Replace(string.Join("\n", GUI.Drawing), "<[^>]+>", "");
    /// <summary>
    /// Parses the first capture group of the first match. With no match the group value is empty,
    /// so long.Parse throws and the fact fails instead of reading a zero.
    /// </summary>
    private static long Num(string text, string pattern) => long.Parse(Regex.Match(text, pattern).Groups[1].Value);

    // F8 shows the panel with every block, F8 hides it; the toast shows only while hidden and in time.
    [Fact]
    public void OverlayKeyShowsAndHidesThePanelAndTheToastShowsWhileHidden()
    {
        World.Start();
        Runner.OverlayVisible = false;
        // The deadline is a minute ahead, so the toast is always still in time until the fact
        // moves it to 0 at the end.
        Runner.ToastUntil = Time.realtimeSinceStartup + 60f;
        World.Press(PerfConfig.OverlayKey.Value);
        Assert.True(Runner.OverlayVisible);
        string[] parts = { "FPS ", "ms avg", "Frame: scripts", "GC ", "AI budget", "tiers vH/H/M/L/vL", "shadows: fade x", "Lights tracked", "Script time" };
        // The panel text can take several frames to fill, so this waits until every block label is
        // present. On failure the message shows the whole text.
        Assert.True(World.Until(() => parts.All(Host.OverlayText().Contains), Lots), Host.OverlayText());
        // While the panel is shown, the toast is not drawn even though its deadline has not
        // passed.
        Assert.DoesNotContain("1.0.0 active", Drawn);

        World.Press(PerfConfig.OverlayKey.Value);
        Assert.False(Runner.OverlayVisible);
        Assert.Contains("SOD Performance 1.0.0 active", Drawn);
        Assert.DoesNotContain("Frame: scripts", Drawn);
        // With the panel hidden and the deadline in the past, neither condition for drawing holds,
        // so the next frame draws nothing at all.
        Runner.ToastUntil = 0f;
        Engine.Frame();
        Assert.Empty(GUI.Drawing);
    }

    // F7 writes a stamped report with every section filled; AutoReportSeconds rewrites report-latest.txt once per second of play.
    [Fact]
    public void ReportKeyWritesEverySectionAndAutoReportRewritesLatest()
    {
        World.Start();
        World.Press(PerfConfig.ReportKey.Value);
        // The path is relative to World.Root and ends in a stamp of eight digits, a dash and six
        // digits.
        Assert.Matches(@"^BepInEx/SODPerformance/report-\d{8}-\d{6}\.txt$", Runner.LastReportPath);
        string text = File.ReadAllText(Path.Combine(World.Root, Runner.LastReportPath));
        string[] sections = { "System", "Mod settings", "What the fixes did", "CPU placement", "Loading", "Game state", "Frame times while playing",
            "Where the frame time goes", "Garbage collector", "Where the main thread's time goes", "Slow seconds", "Stutters", "Script cost per frame", "Scene object counts" };
        foreach (var s in sections)
            Assert.Matches(@"(?m)^## " + Regex.Escape(s) + @".*\n *\S", text.Replace("\r", ""));
        Assert.DoesNotContain("(failed:", text);

        string latest = Path.Combine(World.Root, "BepInEx", "SODPerformance", "report-latest.txt");
        // Deleting the file first means its reappearance proves a new write and not one left from
        // before.
        File.Delete(latest);
        Set(PerfConfig.AutoReportSeconds, 1);
        Assert.True(World.Until(() => File.Exists(latest), Lots));
        // The time of the first automatic write is taken, then the file is deleted again to time
        // the second write.
        float first = Time.realtimeSinceStartup;
        File.Delete(latest);
        Assert.True(World.Until(() => File.Exists(latest), Lots));
        // With AutoReportSeconds at 1, two writes must lie at least 0.8 s apart; the 0.2 s slack
        // allows for frame timing.
        Assert.True(Time.realtimeSinceStartup - first >= 0.8f);
        Assert.Contains("(auto)", File.ReadAllText(latest));
        Assert.Equal("BepInEx/SODPerformance/report-latest.txt", Runner.LastReportPath);
    }

    /// <summary>
    /// The five game values the plugin changes, read as one tuple, so the ON and OFF states are
    /// each checked in a single Equal.
    /// </summary>
    private static (int ai, float fade, int lights, ulong gc, StackTraceLogType log) GameValues() =>
        (Cb.AITicksPerFrame, Game.Instance.shadowFadeDistanceMultiplier, LightCullingController.Instance.lightsToCheckPerFrame,
         GarbageCollector.incrementalTimeSliceNanoseconds, Application.GetStackTraceLogType(LogType.Log));

    // F10 puts every game value back while OFF and applies the settings again when ON.
    [Fact]
    public void ToggleKeyRestoresTheGamesValuesAndReappliesThem()
    {
        World.Start();
        Set(PerfConfig.AiMode, AiBudgetMode.Fixed);
        Set(PerfConfig.FixedBudget, 10);
        Set(PerfConfig.ShadowDistanceScale, 0.5f);
        Set(PerfConfig.LightChecksPerFrame, 25);
        Set(PerfConfig.GcSliceMs, 5f);
        Set(PerfConfig.StripLogStackTraces, true);
        // Expected while ON, taken from the settings above: GcSliceMs of 5 ms appears as 5,000,000
        // ns.
        var on = (10, 0.5f, 25, 5_000_000UL, StackTraceLogType.None);
        // Expected while OFF: the game's own 20 ticks, 1x fade, 10 light checks, 3,000,000 ns and
        // ScriptOnly stack traces.
        var off = (20, 1f, 10, 3_000_000UL, StackTraceLogType.ScriptOnly);
        // Changed settings reach the game on the next frame, so one frame runs before the first
        // check.
        Engine.Frame();
        Assert.Equal(on, GameValues());
        World.Press(PerfConfig.ToggleKey.Value);
        Assert.False(Runner.OptimizationsOn);
        Assert.Equal(off, GameValues());
        World.Press(PerfConfig.ToggleKey.Value);
        Assert.True(Runner.OptimizationsOn);
        Assert.Equal(on, GameValues());
    }

    // Auto A/B switches by itself until F10 stops it, both columns fill, and fast-forward is not measured.
    [Fact]
    public void AutoABSwitchesFillsBothColumnsAndFastForwardIsLeftOut()
    {
        World.Start();
        Set(PerfConfig.AutoABSeconds, 1);
        Runner.AutoAB = true;
        // Only 0.3 s is left before the first switch, so it comes sooner than a full AutoABSeconds
        // period would allow.
        Runner.ABRemaining = 0.3f;
        int switches = Runner.ABSwitches;
        // Frame counts of the two A/B columns, index 0 and index 1, taken before switching so
        // growth in both can be checked at the end.
        long off0 = FrameStats.Frames[0], on0 = FrameStats.Frames[1];
        Assert.True(World.Until(() => Runner.ABSwitches > switches, Lots));
        Assert.False(Runner.OptimizationsOn);
        // Thirty frames are spent in the switched state, so that column gets frames too.
        World.Frames(30);
        // The log count is taken first, so exactly one new "auto A/B stopped" line can be required
        // after the press.
        int stopped = World.LogCount(@"Optimizations ON \(auto A/B stopped\)\.");
        World.Press(PerfConfig.ToggleKey.Value);
        Assert.Equal(stopped + 1, World.LogCount(@"Optimizations ON \(auto A/B stopped\)\."));
        Assert.False(Runner.AutoAB);
        Assert.True(Runner.OptimizationsOn);
        Assert.True(FrameStats.Frames[0] > off0 && FrameStats.Frames[1] > on0);

        World.Press(InputController.SleepKey);
        // Sleeping must put the runner into fast-forward within 10 frames.
        Assert.True(World.Until(() => Runner.FastForwardNow, 10));
        Engine.Frame();
        // One frame is run before the snapshot, so the column counts are read while fast-forward
        // is already in effect.
        long measured = FrameStats.Frames[0] + FrameStats.Frames[1], ff = Runner.FastForwardFrames;
        World.Frames(30);
        // Thirty frames of fast-forward leave both columns unchanged, while the fast-forward
        // counter must grow by at least 25 of those frames.
        Assert.Equal(measured, FrameStats.Frames[0] + FrameStats.Frames[1]);
        Assert.True(Runner.FastForwardFrames >= ff + 25);
        World.Press(InputController.SleepKey);
        // The second press wakes the player again.
        Assert.False(SessionData.Instance.Sleeping);
    }

    // Each BudgetMode sets the game's AITicksPerFrame, and the report states the applied budget.
    [Fact]
    public void BudgetModesSetTheGamesAiTicksPerFrame()
    {
        World.Start();
        Set(PerfConfig.AiMode, AiBudgetMode.Fixed);
        Set(PerfConfig.FixedBudget, 7);
        Engine.Frame();
        Assert.Equal(7, Cb.AITicksPerFrame);
        // The report gives both the applied budget and the game's own 20.
        Assert.Contains("AI budget applied 7 (vanilla 20)", World.Report());
        Set(PerfConfig.AiMode, AiBudgetMode.Vanilla);
        Engine.Frame();
        Assert.Equal(20, Cb.AITicksPerFrame);
        Set(PerfConfig.AiMode, AiBudgetMode.Adaptive);
        // 40% to 60% of the vanilla 20 is 8 to 12 ticks, and every one of the 20 adaptive frames
        // must stay within that range.
        Set(PerfConfig.MinBudgetPercent, 40);
        Set(PerfConfig.MaxBudgetPercent, 60);
        for (int i = 0; i < 20; i++)
        {
            Engine.Frame();
            Assert.InRange(Cb.AITicksPerFrame, 8, 12);
        }
    }

    // Over budget the scheduler stops early, the game's limit is back after it, and the report counts the cut frames.
    [Fact]
    public void AiTimeBudgetCutsTheQueueAndPutsTheLimitBack()
    {
        World.Start();
        Set(PerfConfig.AiMode, AiBudgetMode.Vanilla);
        // A budget of 0.001 ms is exceeded by almost any AI work. Vanilla mode keeps the game's
        // limit at 20, so any shortfall below 20 comes from the time budget alone.
        Set(PerfConfig.AiFrameBudgetMs, 0.001f);
        Engine.Frame();
        // OnHourChange is called before the frames so the following frames have AI work; the
        // checks below need more than one tick queued.
        Cb.OnHourChange();
        // Index 1 of SesCuts is the counter read here; the fast-forward fact reads index 1 as the
        // ON count and index 0 as the OFF count.
        long cuts = AiTimeBudget.SesCuts[1];
        for (int i = 0; i < 5; i++)
        {
            Engine.Frame();
            // Fewer executions than the limit means the queue stopped early. The limit reads 20
            // again after the frame, so the cut did not lower the game's own value.
            Assert.True(Cb.executionsThisFrame < Cb.AITicksPerFrame);
            Assert.Equal(20, Cb.AITicksPerFrame);
        }
        // At least one cut for each of the five frames.
        Assert.True(AiTimeBudget.SesCuts[1] >= cuts + 5);
        Assert.True(Num(World.Report(), @"stopped the AI queue early: (\d+)") >= cuts + 5);
    }

    // Far citizens move through the stagger, not the game's bulk ticks; switched off, the game's bulk ticks return.
    [Fact]
    public void FarMovementIsStaggeredAndTheGameMovesThemWhenOff()
    {
        World.Start();
        Set(PerfConfig.StaggerFarMovement, true);
        Cb.RoutineCheck();
        Engine.Frame();
        // 11 x 17 = 187 is a fixed start. The wait below needs the counter past 187, which shows
        // the game's own counter moved during the wait.
        Cb.frequentTickCounter = 11 * 17;
        long bulk = Cb.FrequentUpdatesRun, staggered = 0, last = MovementStagger.WindowUpdates;
        // Adds the growth of WindowUpdates since the last call. If the counter went down, its
        // window was reset, so its new value counts in full: last 40 and now 5 adds 5. It returns
        // done unchanged so it can sit inside a World.Until condition.
        bool Moved(bool done)
        {
            long now = MovementStagger.WindowUpdates;
            staggered += now >= last ? now - last : now;
            last = now;
            return done;
        }
        Assert.True(World.Until(() => Moved(staggered > 0 && MovementStagger.UpdatesLastSecond > 0 && Cb.frequentTickCounter > 11 * 17), Lots));
        // The game's bulk frequent updates did not run while staggering was on.
        Assert.Equal(bulk, Cb.FrequentUpdatesRun);
        Assert.True(Num(World.Report(), @"last second (\d+) staggered citizen updates") > 0);

        Set(PerfConfig.StaggerFarMovement, false);
        Engine.Frame();
        // The setting took effect on that frame, so the stagger reports itself off before the
        // counting starts again.
        Assert.False(MovementStagger.EnabledNow);
        Cb.frequentTickCounter = 11 * 17;
        bulk = Cb.FrequentUpdatesRun;
        // This call only brings last up to date; staggered is then zeroed, so only updates after
        // this point count.
        Moved(false);
        staggered = 0;
        Assert.True(World.Until(() => Moved(Cb.FrequentUpdatesRun > bulk), Lots));
        // Once the game's bulk update has run, no staggered update may have happened.
        Assert.Equal(0, staggered);
    }

    /// <summary>
    /// The first room of street i in the city's street directory.
    /// </summary>
    private static NewRoom Street(int i) => CityData.Instance.streetDirectory[i].rooms[0];

    // Hides and far shows of a room change are deferred, then all carried out: the rooms end as the game's tree wants.
    [Fact]
    public void RoomHidesAndFarShowsAreSpreadAndAllCarriedOut()
    {
        World.Start();
        // Dispose presses Escape again whenever play is left false.
        World.Press(KeyCode.Escape);
        long hid = RoomHideDefer.Deferred, hidLater = RoomHideDefer.HiddenLater, shown = RoomHideDefer.ShowDeferred, shownLater = RoomHideDefer.ShownLater;
        // Rooms are sorted by x, so the first and the last lie far apart, and moving between them
        // changes many rooms' visibility at once.
        var rooms = CityData.Instance.roomDictionary.Select(kv => kv.Value).OrderBy(r => r.middleRoomPosition.x).ToList();
        Player.Instance.EnterRoom(rooms[0], false);
        World.Frames(20);
        Player.Instance.EnterRoom(rooms[^1], false);
        World.Frames(20);
        Assert.True(RoomHideDefer.Deferred > hid && RoomHideDefer.HiddenLater > hidLater);
        Assert.True(RoomHideDefer.ShowDeferred > shown && RoomHideDefer.ShownLater > shownLater);
        // Twenty frames after the last move, nothing is left in the queue: every deferred hide and
        // show was carried out.
        Assert.Equal(0, RoomHideDefer.QueueNow);

        var all = CityData.Instance.roomDirectory;
        var visible = Enumerable.Range(0, all.Count).Select(i => all[i].isVisible).ToList();
        // The game's own culling tree is run again. Visibility equal to what the deferral left
        // shows the deferred end state matches the game's.
        GeometryCullingController.Instance.ExecuteCurrentCullingTree(true);
        Assert.Equal(visible, Enumerable.Range(0, all.Count).Select(i => all[i].isVisible).ToList());
        string report = World.Report();
        // The report prints the exact counter values.
        Assert.Contains($"deferred {RoomHideDefer.Deferred}, hidden later {RoomHideDefer.HiddenLater},", report);
        Assert.Contains($"deferred {RoomHideDefer.ShowDeferred}, shown later {RoomHideDefer.ShownLater},", report);
    }

    /// <summary>
    /// The first room with a positive size whose contents are not loaded and which is not visible,
    /// or null when every room fails one of these.
    /// </summary>
    private static NewRoom Unloaded()
    {
        var rooms = CityData.Instance.roomDirectory;
        return Enumerable.Range(0, rooms.Count).Select(i => rooms[i]).FirstOrDefault(r => r.Size.x > 0 && !r.ContentsLoaded && !r.isVisible);
    }

    // The loader loads a shown room's contents while holding the game's queue, and hands it back when turned off.
    [Fact]
    public void RoomContentsAreLoadedByTheLoaderAndHandedBackWhenOff()
    {
        World.Start();
        // A fresh game is started only when the current city has no such room left.
        if (Unloaded() == null) World.NewGame();
        var room = Unloaded();
        var pool = ObjectPoolingController.Instance;
        long loaded = RoomContentLoader.RoomsLoaded, clusters = RoomContentLoader.ClustersLoaded;
        World.Press(KeyCode.Escape);
        Player.Instance.EnterRoom(room, false);
        Assert.True(World.Until(() => room.ContentsLoaded, 100));
        // Every furniture cluster of the room counts as loaded, so the cluster count rises by at
        // least the room's furniture count.
        Assert.True(RoomContentLoader.RoomsLoaded > loaded && RoomContentLoader.ClustersLoaded >= clusters + room.furniture.Count);
        // While the loader holds the game's queue, the game's per-frame room count stays at 0.
        // Turning the loader off puts 1 back on the next frame.
        Assert.Equal(0, pool.roomsLoadedPerFrame);
        Set(PerfConfig.SmoothRoomContentLoading, false);
        Engine.Frame();
        Assert.Equal(1, pool.roomsLoadedPerFrame);
    }

    // Occlusion asked for inside a room change runs on the next frame instead; switched off, it runs in place.
    [Fact]
    public void SoundOcclusionIsDeferredOutOfRoomChanges()
    {
        World.Start();
        World.Press(KeyCode.Escape);
        var audio = AudioController.Instance;
        int updates = audio.Updates, deferred = SoundOcclusionDefer.Deferred, later = SoundOcclusionDefer.RunLater;
        Player.Instance.EnterRoom(Street(1), false);
        // Entering a room defers the occlusion: Updates is unchanged and Deferred rises by one.
        Assert.Equal((updates, deferred + 1), (audio.Updates, SoundOcclusionDefer.Deferred));
        Engine.Frame();
        // The next frame runs the deferred update once.
        Assert.Equal((updates + 1, later + 1), (audio.Updates, SoundOcclusionDefer.RunLater));

        Set(PerfConfig.DeferSoundOcclusion, false);
        // One frame is run so the setting takes effect before the next room change.
        Engine.Frame();
        Player.Instance.EnterRoom(Street(0), false);
        // Updates rises a second time during the room change itself, and Deferred stays where the
        // first change left it.
        Assert.Equal((updates + 2, deferred + 1), (audio.Updates, SoundOcclusionDefer.Deferred));
    }

    // The AI time budget never cuts while fast-forwarding or while the optimizations are OFF.
    [Fact]
    public void AiTimeBudgetStaysOffWhileFastForwardingAndWhileOff()
    {
        World.Start();
        Set(PerfConfig.AiMode, AiBudgetMode.Vanilla);
        Set(PerfConfig.AiFrameBudgetMs, 0.001f);
        // The sleep key puts the game into fast-forward before the hour change gives the AI work.
        World.Press(InputController.SleepKey);
        Engine.Frame();
        long cutsOn = AiTimeBudget.SesCuts[1], cutsOff = AiTimeBudget.SesCuts[0];
        Cb.OnHourChange();
        Engine.Frame();
        Assert.True(Runner.FastForwardNow);
        // All 20 ticks of the game's limit ran, so the 0.001 ms budget did not cut while
        // fast-forwarding.
        Assert.Equal(20, Cb.executionsThisFrame);
        World.Press(InputController.SleepKey);
        // Wakes first, then turns the optimizations OFF, so the second hour change runs in the
        // plain OFF state.
        World.Press(PerfConfig.ToggleKey.Value);
        Cb.OnHourChange();
        Engine.Frame();
        Assert.Equal(20, Cb.executionsThisFrame);
        // Neither cut counter moved in either state.
        Assert.Equal((cutsOn, cutsOff), (AiTimeBudget.SesCuts[1], AiTimeBudget.SesCuts[0]));
    }

    // A failure in the game's loading code turns the loader off and hands the queue back to the game.
    [Fact]
    public void ContentLoaderFailureHandsTheQueueBackToTheGame()
    {
        World.Start();
        var pool = ObjectPoolingController.Instance;
        Engine.Frame();
        Assert.Equal(0, pool.roomsLoadedPerFrame);
        // A room at the camera holding one empty cluster location is put in the game's queue, so
        // the loader has to call the game's loading code on it.
        var bad = new GameObject("Broken room").AddComponent<NewRoom>();
        bad.middleRoomPosition = Camera.main.transform.position;
        bad.furniture.Add(new FurnitureClusterLocation());
        pool.roomStuffQueuedToLoad.Add(bad);
        try
        {
            // Tick is called directly, so the failure happens inside this try.
            RoomContentLoader.Tick();
            Assert.True(RoomContentLoader.Broken);
            Assert.Equal(1, pool.roomsLoadedPerFrame);
        }
        finally
        {
            // The broken room is removed and destroyed, and the flag is cleared, even if an
            // assertion above fails; otherwise later frames would meet it again.
            pool.roomStuffQueuedToLoad.Remove(bad);
            UnityEngine.Object.Destroy(bad.gameObject);
            RoomContentLoader.Broken = false;
        }
        // With the flag cleared, the next frame has the loader take the queue again and set the
        // game's count back to 0.
        Engine.Frame();
        Assert.Equal(0, pool.roomsLoadedPerFrame);
    }
}
