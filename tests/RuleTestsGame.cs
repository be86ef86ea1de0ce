/*
 * Calls the plugin's parts directly instead of through frames: AiGovernor.Tick with chosen times,
 * MovementStagger's prefix and postfix, RoomHideDefer's tree brackets, RoomContentLoader.Tick, the
 * breaker lookup through GetBreakerLights, and the culling cache through new games. Private static
 * fields are read and written by reflection through Get and Set. Harmony prefixes installed by
 * Hook count calls or add delay, and are removed when the using scope ends. Each fact saves the
 * settings and game fields it touches and puts them back in finally.
 */
using System.Reflection;
using HarmonyLib;
using SODPerformance;
using StandInHost;
using UnityEngine;
using Xunit;

namespace SODPerformance.Tests;

public class RuleTestsGame
{
    // Adaptive AI budget: -1 just over target, -2 far over, +1 under, within [floor, ceiling]; a long queue or fast-forward gives vanilla.
    [Fact]
    public void AdaptiveGovernorStepsClampsProtectsAiAndYieldsToFastForward()
    {
        World.Start();
        var cb = CitizenBehaviour.Instance;
        var sd = SessionData.Instance;
        var sec = Profiler.Sections[Profiler.AiTickId];
        var (mode, fps, min, max, backlog, mult, calls) = (PerfConfig.AiMode.Value, PerfConfig.TargetFps.Value,
            PerfConfig.MinBudgetPercent.Value, PerfConfig.MaxBudgetPercent.Value, cb.aiTickBacklog, sd.currentTimeMultiplier, sec.CallsPerFrame);
        // emaMs and nextAdjust are private to AiGovernor. emaMs is saved so the finally block can
        // restore it.
        var ema = Get<float>(typeof(AiGovernor), "emaMs");
        // Starting at least 1 s after both the current time and nextAdjust makes the first Step's
        // final call come after nextAdjust.
        float t = Math.Max(Time.realtimeSinceStartup, Get<float>(typeof(AiGovernor), "nextAdjust")) + 1f;
        // Step makes 60 calls at time t with the given frame time, then one more 0.3 s later. t
        // only grows, so each Step gets later times than the one before, and the asserts expect
        // one adjustment per Step.
        int Step(float ms)
        {
            for (int i = 0; i < 60; i++) AiGovernor.Tick(true, ms, t);
            AiGovernor.Tick(true, ms, t += 0.3f);
            return AiGovernor.Applied;
        }
        try
        {
            PerfConfig.AiMode.Value = AiBudgetMode.Adaptive;
            PerfConfig.TargetFps.Value = 60;
            PerfConfig.MinBudgetPercent.Value = 40;
            PerfConfig.MaxBudgetPercent.Value = 150;
            sec.CallsPerFrame = 0;
            cb.aiTickBacklog = 0;
            // With vanilla 20, the floor is round(8) = 8 and the ceiling is round(30) = 30.
            int v = AiGovernor.Vanilla, floor = (int)Math.Round(v * 0.4), ceiling = (int)Math.Round(v * 1.5);
            Assert.Equal(20, v);

            // At 1 ms against 60 FPS (about 16.7 ms), each Step adds 1 until the ceiling of 30
            // holds it there.
            var up = Enumerable.Range(0, 30).Select(_ => Step(1f)).ToList();
            Assert.All(up.Zip(up.Skip(1)), p => Assert.Equal(Math.Min(ceiling, p.First + 1), p.Second));
            Assert.Equal(ceiling, up[^1]);
            // 20 ms is just over target, so the budget goes from 30 to 29.
            Assert.Equal(ceiling - 1, Step(20f));
            // 100 ms is far over target, so the budget goes from 29 to 27.
            Assert.Equal(ceiling - 3, Step(100f));
            // Starting from 27, steps of -2 give 25, 23, ... 9, and the next one stops at the
            // floor of 8 instead of 7.
            var down = Enumerable.Range(0, 15).Select(_ => Step(100f)).Prepend(ceiling - 3).ToList();
            Assert.All(down.Zip(down.Skip(1)), p => Assert.Equal(Math.Max(floor, p.First - 2), p.Second));
            Assert.Equal(floor, cb.AITicksPerFrame);

            // A huge backlog forces vanilla 20 even at 100 ms. Once it is cleared, the next step
            // goes down by 2 from 20 to 18.
            cb.aiTickBacklog = 100000;
            Assert.Equal(v, Step(100f));
            Assert.Contains("protecting AI", AiGovernor.Reason);
            cb.aiTickBacklog = 0;
            Assert.Equal(v - 2, Step(100f));

            // The sleep multiplier means fast-forward, which overrides the 100 ms measurement with
            // vanilla and gives its own reason text.
            sd.currentTimeMultiplier = SessionData.SleepMultiplier;
            Assert.Equal(v, Step(100f));
            Assert.Equal(v, cb.AITicksPerFrame);
            Assert.Equal("fast-forward: vanilla", AiGovernor.Reason);
        }
        finally
        {
            (PerfConfig.AiMode.Value, PerfConfig.TargetFps.Value) = (mode, fps);
            (PerfConfig.MinBudgetPercent.Value, PerfConfig.MaxBudgetPercent.Value) = (min, max);
            (cb.aiTickBacklog, sd.currentTimeMultiplier, sec.CallsPerFrame) = (backlog, mult, calls);
            Set(typeof(AiGovernor), "emaMs", ema);
            Set(typeof(AiGovernor), "nextAdjust", 0f);
            World.Frames(1);
        }
    }

    // Stagger: the real counter advances (1500 -> 1) only with LateUpdate's; 17 ticks move each far Medium citizen once, 11 each far Low one.
    [Fact]
    public void StaggerAdvancesTheRealCounterAndMovesEachFarCitizenOncePerCycle()
    {
        World.Start();
        var cb = CitizenBehaviour.Instance;
        var dir = CityData.Instance.citizenDirectory;
        // A citizen counts for a tier when it is not visible, its AI is enabled and it ticks at
        // that tier.
        bool Eligible(Citizen c, NewAIController.AITickRate tier) => !c.visible && c.ai.enabled && c.ai.tickRate == tier;
        cb.RoutineCheck();
        Assert.Contains(dir, c => Eligible(c, NewAIController.AITickRate.Medium));
        int original = cb.frequentTickCounter;
        // Records every FrequentUpdate call as the controller's pointer and tier. The using
        // removes the patch when the method ends.
        using var hook = new Hook(AccessTools.Method(typeof(NewAIController), nameof(NewAIController.FrequentUpdate)), nameof(CountMove));
        try
        {
            Moves.Clear();
            // Without an advance between prefix and postfix, the counter stays at 1500 and nobody
            // moves. With an advance, it reads 1 afterwards, not 1501.
            cb.frequentTickCounter = 1500;
            StaggerTick(cb, false);
            Assert.Equal(1500, cb.frequentTickCounter);
            Assert.Empty(Moves);
            StaggerTick(cb, true);
            Assert.Equal(1, cb.frequentTickCounter);

            for (int k = 0; k < 17; k++)
            {
                Moves.Clear();
                StaggerTick(cb, true);
                Assert.Equal(2 + k, cb.frequentTickCounter);
                // Over ticks 2 to 18, every Medium move is tallied, and Low moves only in the
                // first 11 ticks. A citizen moved twice in its window, or not at all, breaks the
                // exactly-once check below.
                foreach (var m in Moves) Tally[m] = Tally.GetValueOrDefault(m) + (k < 11 || m.tier == NewAIController.AITickRate.Medium ? 1 : 0);
            }
            foreach (var tier in new[] { NewAIController.AITickRate.Medium, NewAIController.AITickRate.Low })
                foreach (var c in dir)
                    Assert.Equal(Eligible(c, tier) ? 1 : 0, Tally.GetValueOrDefault((c.ai.Pointer, tier)));
        }
        finally
        {
            cb.frequentTickCounter = original;
            Moves.Clear();
            Tally.Clear();
        }
    }

    // Room hiding: a deferred hide cancelled by a show leaves the room visible; an overdue far show goes before a fresh nearer one, counted forced.
    [Fact]
    public void CancelledHideKeepsTheRoomAndOverdueFarShowGoesFirst()
    {
        World.Start();
        var (near, maxDelay, budget) = (PerfConfig.ShowNearDistance.Value, PerfConfig.ShowMaxDelayMs.Value, PerfConfig.ShowBudgetMs.Value);
        var (on, showOn) = (RoomHideDefer.EnabledNow, RoomHideDefer.ShowEnabledNow);
        // Turning both off and ticking first clears anything pending, so the counters below change
        // only because of this fact.
        RoomHideDefer.EnabledNow = RoomHideDefer.ShowEnabledNow = false;
        RoomHideDefer.Tick();
        RoomHideDefer.EnabledNow = RoomHideDefer.ShowEnabledNow = true;
        var here = Player.Instance.currentRoom;
        var cam = Camera.main.transform.position;
        // With a near distance of 1, every room more than 2 units from the camera is a far show.
        PerfConfig.ShowNearDistance.Value = 1;
        // The two farthest hidden rooms with size. far[0] is the farther one.
        var far = Rooms().Where(r => !r.isVisible && r.Size.x > 0 && Vector3.Distance(r.middleRoomPosition, cam) > 2)
            .OrderByDescending(r => Vector3.Distance(r.middleRoomPosition, cam)).Take(2).ToList();
        Assert.Equal(2, far.Count);
        // Slows every SetVisible by SlowMs, so each carried-out show costs real time against the
        // show budget.
        using var hook = new Hook(AccessTools.Method(typeof(NewRoom), nameof(NewRoom.SetVisible)), nameof(SlowPrefix));
        try
        {
            long deferred = RoomHideDefer.Deferred, cancelled = RoomHideDefer.Cancelled, hidden = RoomHideDefer.HiddenLater;
            // A hide requested inside a tree run is deferred, so the room is still visible right
            // after it.
            InTree(() => here.SetVisible(false, false, false, false));
            Assert.True(here.isVisible);
            Assert.Equal(deferred + 1, RoomHideDefer.Deferred);
            // A show for the same room in a later tree run cancels the pending hide, so the Tick
            // counts one cancel and no hide.
            InTree(() => here.SetVisible(true, false, false, false));
            RoomHideDefer.Tick();
            Assert.Equal(cancelled + 1, RoomHideDefer.Cancelled);
            Assert.Equal(hidden, RoomHideDefer.HiddenLater);
            Assert.True(here.isVisible);

            // Shows may wait at most 50 ms, and each Tick may spend 1 ms on them.
            PerfConfig.ShowMaxDelayMs.Value = 50;
            PerfConfig.ShowBudgetMs.Value = 1;
            long forced = RoomHideDefer.ShowForcedLate, shown = RoomHideDefer.ShownLater;
            InTree(() => far[0].SetVisible(true, false, false, false));
            // Sleeping 80 ms makes far[0]'s show overdue before the fresh, nearer far[1] is
            // requested.
            Thread.Sleep(80);
            InTree(() => far[1].SetVisible(true, false, false, false));
            Assert.False(far[0].isVisible || far[1].isVisible);
            // Each SetVisible now takes 4 ms, more than the 1 ms budget, so one Tick carries out
            // only one show.
            SlowMs = 4;
            RoomHideDefer.Tick();
            // The overdue far[0] goes first although it is farther, and it is counted as forced.
            // far[1] waits for the next Tick and is not forced.
            Assert.True(far[0].isVisible);
            Assert.False(far[1].isVisible);
            Assert.Equal(forced + 1, RoomHideDefer.ShowForcedLate);
            RoomHideDefer.Tick();
            Assert.True(far[1].isVisible);
            Assert.Equal(forced + 1, RoomHideDefer.ShowForcedLate);
            Assert.Equal(shown + 2, RoomHideDefer.ShownLater);
        }
        finally
        {
            SlowMs = 0;
            (PerfConfig.ShowNearDistance.Value, PerfConfig.ShowMaxDelayMs.Value, PerfConfig.ShowBudgetMs.Value) = (near, maxDelay, budget);
            // Deferral is switched off and ticked, so nothing stays queued, before the two far
            // rooms are hidden again directly.
            RoomHideDefer.EnabledNow = RoomHideDefer.ShowEnabledNow = false;
            RoomHideDefer.Tick();
            foreach (var r in far) r.SetVisible(false, false, false, false);
            (RoomHideDefer.EnabledNow, RoomHideDefer.ShowEnabledNow) = (on, showOn);
        }
    }

    // Content loader: off or gradual loading off hands back the game's roomsLoadedPerFrame; over budget an unfinished room resumes, no cluster twice.
    [Fact]
    public void ContentLoaderHandsBackAndResumesUnfinishedRooms()
    {
        World.Start();
        // A room with at least two clusters, none of them loaded, and not already queued, so its
        // loading can be paused part way through.
        NewRoom Unloaded() => Rooms().FirstOrDefault(r => r.furniture.Count >= 2 && !r.ContentsLoaded
            && !ObjectPoolingController.Instance.roomStuffQueuedToLoad.Contains(r) && r.furniture.All(c => !c.loadedGeometry));
        if (Unloaded() == null) NewGameThen(() => { });
        var room = Unloaded();
        var pool = ObjectPoolingController.Instance;
        var queue = pool.roomStuffQueuedToLoad;
        Assert.NotNull(room);
        // The queue is emptied apart from the chosen room; the stash goes back in finally.
        var stash = queue.ToList();
        foreach (var r in stash) queue.Remove(r);
        queue.Add(room);
        int clusters = room.furniture.Count;
        float budget = PerfConfig.ContentBudgetMs.Value;
        // A budget of 0 lets each Tick do exactly one step: one cluster, or finishing one room.
        PerfConfig.ContentBudgetMs.Value = 0;
        // Counts every cluster load, and sleeps 2 ms on clusters whose geometry is not loaded yet,
        // so each real load takes time.
        using var hook = new Hook(AccessTools.Method(typeof(FurnitureClusterLocation), nameof(FurnitureClusterLocation.LoadFurnitureToWorld)), nameof(SlowCluster));
        try
        {
            Assert.Equal(0, pool.roomsLoadedPerFrame);
            // With gradual loading off, Tick hands the game its count of 1 and loads nothing.
            pool.allowGradualRoomLoading = false;
            RoomContentLoader.Tick();
            Assert.Equal(1, pool.roomsLoadedPerFrame);
            Assert.Equal(0, ClusterCalls);

            // The game's count is set to 3 to see which value is handed back later. With gradual
            // loading on, the loader takes over the queue and loads one cluster.
            pool.roomsLoadedPerFrame = 3;
            pool.allowGradualRoomLoading = true;
            long c0 = RoomContentLoader.ClustersLoaded, r0 = RoomContentLoader.RoomsLoaded;
            RoomContentLoader.Tick();
            Assert.Equal(0, pool.roomsLoadedPerFrame);
            Assert.Equal(c0 + 1, RoomContentLoader.ClustersLoaded);

            // Disabled, the loader puts back the 3 it took over, loads nothing more, and leaves
            // the half-loaded room in the queue.
            RoomContentLoader.EnabledNow = false;
            RoomContentLoader.Tick();
            Assert.Equal(3, pool.roomsLoadedPerFrame);
            Assert.Equal(c0 + 1, RoomContentLoader.ClustersLoaded);
            Assert.True(queue.Contains(room));

            RoomContentLoader.EnabledNow = true;
            // After resuming, each Tick adds exactly one to clusters plus rooms, either a cluster
            // or the room's completion. Ten ticks are only an upper bound.
            for (int i = 0; i < 10 && queue.Contains(room); i++)
            {
                long before = RoomContentLoader.ClustersLoaded + RoomContentLoader.RoomsLoaded;
                RoomContentLoader.Tick();
                Assert.Equal(before + 1, RoomContentLoader.ClustersLoaded + RoomContentLoader.RoomsLoaded);
            }
            Assert.False(queue.Contains(room));
            Assert.True(room.ContentsLoaded);
            Assert.Equal(c0 + clusters, RoomContentLoader.ClustersLoaded);
            Assert.Equal(r0 + 1, RoomContentLoader.RoomsLoaded);
            // The calls equal the cluster count, so the cluster loaded before the pause was not
            // loaded a second time.
            Assert.Equal(clusters, ClusterCalls);
        }
        finally
        {
            ClusterCalls = 0;
            PerfConfig.ContentBudgetMs.Value = budget;
            // Disabling and ticking hands the queue back first, so the game's count and gradual
            // flag are set on a queue the loader no longer holds.
            RoomContentLoader.EnabledNow = false;
            RoomContentLoader.Tick();
            pool.roomsLoadedPerFrame = 1;
            pool.allowGradualRoomLoading = true;
            RoomContentLoader.EnabledNow = true;
            foreach (var r in stash) queue.Add(r);
            World.Frames(1);
        }
    }

    // Culling cache: the file saved as a load begins reads back whole, the applied trees equal the game's own, the self-check agrees.
    [Fact]
    public void CullingCacheFileRoundTripsToTheSameTrees()
    {
        World.Start();
        Assert.True(World.Until(() => CullingCache.Count > 0, 300));
        string file = CacheFile();
        var before = Trees();
        int written = -1;
        // The cache save begun by the new game has finished before the callback, so the count read
        // from its header is what was written.
        NewGameThen(() => written = Header(file).count);
        Assert.True(World.Until(() => CullingCache.Prefilled + CullingCache.Hits > 0, 300));
        Assert.True(written > 0);
        // Everything written was read back: Loaded equals the header's count.
        Assert.Equal(written, CullingCache.Loaded);
        Assert.True(CullingCache.SelfCheckOk > 0);
        Assert.Equal(0, CullingCache.SelfCheckBad);
        var after = Trees();
        // Only rooms present in both cities are compared; each tree must match in its text form.
        var common = before.Keys.Intersect(after.Keys).ToList();
        Assert.NotEmpty(common);
        Assert.All(common, id => Assert.Equal(before[id], after[id]));
    }

    // Culling cache: a file under another key is ignored and replaced at the next save; a truncated one is discarded with a warning.
    [Fact]
    public void CullingCacheIgnoresAnotherKeyAndDiscardsATruncatedFile()
    {
        World.Start();
        Assert.True(World.Until(() => CullingCache.Count > 0, 300));
        string file = CacheFile(), key = CullingCache.Key;
        byte[] good = null;
        try
        {
            NewGameThen(() =>
            {
                good = File.ReadAllBytes(file);
                var bad = (byte[])good.Clone();
                // For a key shorter than 128 bytes, BinaryReader's length prefix is the single
                // byte at offset 8, so byte 9 is the key's first byte. Flipping one bit gives a
                // file stored under another key.
                bad[9] ^= 1;
                File.WriteAllBytes(file, bad);
            });
            // The file under another key is not loaded. The wait that follows lets the next save
            // replace it.
            Assert.Equal(0, CullingCache.Loaded);
            Assert.True(World.Until(() => CullingCache.Count > 0, 300));

            int warnings = World.LogCount("Culling cache file unreadable");
            NewGameThen(() =>
            {
                // The replaced file carries the current key again.
                Assert.Equal(key, Header(file).key);
                var bytes = File.ReadAllBytes(file);
                // Cutting the file in half leaves a header that promises more entries than the
                // file holds.
                File.WriteAllBytes(file, bytes[..(bytes.Length / 2)]);
            });
            Assert.Equal(0, CullingCache.Loaded);
            Assert.Equal(warnings + 1, World.LogCount("Culling cache file unreadable"));
        }
        finally
        {
            // The saved good bytes are put back through one more new game.
            if (good != null) NewGameThen(() => File.WriteAllBytes(file, good));
        }
    }

    // Breaker index: removal rebuilds (no stale answer), growth appends, a second removal within 2 s is handed back; answers match the game's.
    [Fact]
    public void BreakerIndexAppendsRebuildsAtMostEveryTwoSecondsAndAnswersAsTheGame()
    {
        World.Start();
        // The first location that is an address with a floor.
        var address = CityData.Instance.gameLocationDirectory.Select(l => l.TryCast<NewAddress>()).First(a => a != null && a.floor != null);
        var gone = DeleteOldestTrash();
        long rebuilds = BreakerLookup.Rebuilds;
        // Pushing the last rebuild 100 s into the past makes the next removal allowed to rebuild
        // at once.
        Set(typeof(BreakerLookup), "lastFullRebuild", -100f);
        long handed = BreakerLookup.HandedBack;
        // The game's answer is taken with the index off and compared by pointer with the indexed
        // answer. The index must rebuild once and hand nothing back.
        Assert.Equal(Ptr(GameAnswer(address, gone.id)), Ptr(Ask(address, gone.id)));
        Assert.Equal((rebuilds + 1, handed), (BreakerLookup.Rebuilds, BreakerLookup.HandedBack));

        var added = Interactable.Create("Breaker box (lights)");
        long appends = BreakerLookup.Appends, answered = BreakerLookup.Answered;
        rebuilds = BreakerLookup.Rebuilds;
        // A breaker created after the index was built is found by appending it, without a rebuild.
        Assert.Equal(added.Pointer, Ptr(Ask(address, added.id)));
        Assert.Equal(appends + 1, BreakerLookup.Appends);
        Assert.Equal(answered + 1, BreakerLookup.Answered);

        // A second removal soon after the rebuild is handed back to the game's own search instead
        // of rebuilding, and the answer still matches the game's.
        DeleteOldestTrash();
        handed = BreakerLookup.HandedBack;
        Assert.Equal(Ptr(GameAnswer(address, added.id)), Ptr(Ask(address, added.id)));
        Assert.Equal(handed + 1, BreakerLookup.HandedBack);
        Assert.Equal(rebuilds, BreakerLookup.Rebuilds);
    }

    // Shadows: the game's own 2.0 / 6 become the base: scale x 2.0 and the cap while on, 2.0 and 6 (not 1.0 and 4) when off.
    [Fact]
    public void ShadowTuningTakesTheGamesOwnChangeAsItsBase()
    {
        World.Start();
        var g = Game.Instance;
        var (scale, cap) = (PerfConfig.ShadowDistanceScale.Value, PerfConfig.MaxShadowUpdatesPerFrame.Value);
        var (mult, updates) = (ShadowTuning.GameMult, ShadowTuning.GameMaxUpdates);
        var light = LightCullingController.Instance.lightsToCheck[0];
        try
        {
            PerfConfig.ShadowDistanceScale.Value = 0.5f;
            PerfConfig.MaxShadowUpdatesPerFrame.Value = 1;
            World.Frames(1);
            // The game changes its own values after the plugin applied its settings.
            g.shadowFadeDistanceMultiplier = 2f;
            g.maxUpdateDynamicShadowsPerFrame = 6;
            World.Frames(2);
            // After two frames, 2.0 and 6 have become the base: the applied fade is 2.0 x 0.5 =
            // 1.0, the cap stays 1, and ShadowTuning reports 2.0 and 6 as the game's values.
            Assert.Equal((1f, 2f, 1, 6), (g.shadowFadeDistanceMultiplier, ShadowTuning.GameMult, g.maxUpdateDynamicShadowsPerFrame, ShadowTuning.GameMaxUpdates));
            Assert.Equal(LightController.BaseShadowFade * 1f, light.hdrpLightData.shadowFadeDistance, 3);

            Runner.OptimizationsOn = false;
            World.Frames(1);
            // OFF restores the game's 2.0 and 6, and the light's fade follows at twice the base.
            Assert.Equal((2f, 6), (g.shadowFadeDistanceMultiplier, g.maxUpdateDynamicShadowsPerFrame));
            Assert.Equal(LightController.BaseShadowFade * 2f, light.hdrpLightData.shadowFadeDistance, 3);
            Runner.OptimizationsOn = true;
            World.Frames(1);
            Assert.Equal((1f, 1), (g.shadowFadeDistanceMultiplier, g.maxUpdateDynamicShadowsPerFrame));
        }
        finally
        {
            Runner.OptimizationsOn = true;
            (PerfConfig.ShadowDistanceScale.Value, PerfConfig.MaxShadowUpdatesPerFrame.Value) = (scale, cap);
            (g.shadowFadeDistanceMultiplier, g.maxUpdateDynamicShadowsPerFrame) = (mult, updates);
            // The base ShadowTuning took from the game is cleared, after the game's own values
            // have been put back.
            ShadowTuning.ResetForNewSession();
            World.Frames(1);
        }
    }

    private static List<NewRoom> Rooms() => CityData.Instance.roomDirectory.ToList();

    /// <summary>
    /// Calls the stagger's prefix and postfix as if around one game update. advance stands for the
    /// counter's increment between them.
    /// </summary>
    private static void StaggerTick(CitizenBehaviour cb, bool advance)
    {
        MovementStagger.Prefix(cb);
        if (advance) cb.frequentTickCounter++;
        MovementStagger.Postfix();
    }

    /// <summary>
    /// Brackets the calls like a culling-tree run. The finally makes sure the postfix always runs,
    /// so a failing call cannot leave RoomHideDefer inside a tree.
    /// </summary>
    private static void InTree(Action gameCalls)
    {
        RoomHideDefer.ExecPrefix(false);
        try { gameCalls(); }
        finally { RoomHideDefer.ExecPostfix(); }
    }

    /// <summary>
    /// Sets the id and clears the cached reference, so GetBreakerLights has to look the id up. The
    /// address's own id and reference are restored afterwards.
    /// </summary>
    private static Interactable Ask(NewAddress a, int id)
    {
        var (oldId, oldRef) = (a.breakerLightsID, a.breakerLights);
        (a.breakerLightsID, a.breakerLights) = (id, null);
        try { return a.GetBreakerLights(); }
        finally { (a.breakerLightsID, a.breakerLights) = (oldId, oldRef); }
    }

    /// <summary>
    /// The same lookup with the index turned off, so the game's own search answers. The index is
    /// turned back on even if the lookup throws.
    /// </summary>
    private static Interactable GameAnswer(NewAddress a, int id)
    {
        BreakerLookup.EnabledNow = false;
        try { return Ask(a, id); }
        finally { BreakerLookup.EnabledNow = true; }
    }

    /// <summary>
    /// Deletes the first trash item and drops it from the list; the removal is what the breaker
    /// index must notice.
    /// </summary>
    private static Interactable DeleteOldestTrash()
    {
        var trash = CleanupController.Instance.trash;
        var it = trash[0];
        it.Delete();
        trash.RemoveAt(0);
        return it;
    }

    /// <summary>
    /// Compares game objects by native pointer; null becomes IntPtr.Zero, so two missing answers
    /// are equal.
    /// </summary>
    private static IntPtr Ptr(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase o) => o?.Pointer ?? IntPtr.Zero;

    /// <summary>
    /// Waits for any load to end and starts a new game. It then waits up to 5 s for the cache save
    /// to finish before running the callback, so the callback sees the file as saved. The city
    /// loads after that.
    /// </summary>
    private static void NewGameThen(Action beforeCityLoads)
    {
        Assert.True(World.Until(() => !LoadProfiler.Loading, 100));
        CityConstructor.NewGame(World.City, World.Seed, 120, 40);
        Assert.True(SpinWait.SpinUntil(() => !Get<bool>(typeof(CullingCache), "saving"), 5000));
        beforeCityLoads();
        Assert.True(Host.RunUntilPlaying(200), "the city did not load");
    }

    private static string CacheFile() =>
        Path.Combine(BepInEx.Paths.CachePath, "SODPerformance", "culling-Test_City-" + CullingCache.Key + ".bin");

    /// <summary>
    /// Reads the first int, which must equal a fixed constant, skips the next int, then returns the
    /// key string and the entry count that follow.
    /// </summary>
    private static (string key, int count) Header(string file)
    {
        // The file is closed when the method returns, so the callback may overwrite it afterwards.
        using var br = new BinaryReader(File.OpenRead(file));
        Assert.Equal(0x43444F53, br.ReadInt32());
        br.ReadInt32();
        return (br.ReadString(), br.ReadInt32());
    }

    /// <summary>
    /// One string per room with a finished cull: the sorted tree entries with their required open
    /// doors, then the non-audio-occluded room ids, then the door check set. Sorting makes equal
    /// trees give equal strings whatever their order.
    /// </summary>
    private static Dictionary<int, string> Trees() => Rooms().Where(r => r.completedTreeCull).ToDictionary(r => r.roomID, r =>
        string.Join(";", r.cullingTree.Select(kv => kv.Key.roomID + ":" + string.Join("|", kv.Value.Select(e => string.Join(",", e.requiredOpenDoors)))).OrderBy(s => s))
        + "/" + string.Join(",", r.nonAudioOccludedRooms.Select(o => o.roomID).OrderBy(i => i))
        + "/" + string.Join(",", r.doorCheckSet.OrderBy(i => i)));

    /// <summary>
    /// Reads and writes private static fields, which throws if the name is not found.
    /// </summary>
    private static T Get<T>(Type t, string name) => (T)t.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
    private static void Set(Type t, string name, object value) => t.GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);

    private static readonly List<(IntPtr ptr, NewAIController.AITickRate tier)> Moves = new();
    private static readonly Dictionary<(IntPtr, NewAIController.AITickRate), int> Tally = new();
    /// <summary>
    /// SlowMs is read by the SetVisible prefix, and ClusterCalls is raised by the cluster prefix;
    /// both are static because Harmony calls the prefixes statically.
    /// </summary>
    private static int SlowMs, ClusterCalls;

    public static void CountMove(NewAIController __instance) => Moves.Add((__instance.Pointer, __instance.tickRate));
    public static void SlowPrefix() { if (SlowMs > 0) Thread.Sleep(SlowMs); }
    public static void SlowCluster(FurnitureClusterLocation __instance)
    {
        ClusterCalls++;
        // Only clusters without loaded geometry are slowed; calls on loaded ones are still
        // counted.
        if (!__instance.loadedGeometry) Thread.Sleep(2);
    }

    private sealed class Hook : IDisposable
    {
        private const string Id = "tests.rule-tests-game";
        /// <summary>
        /// Each Hook patches one method under a fixed Harmony id.
        /// </summary>
        public Hook(MethodBase target, string prefix) =>
            new Harmony(Id).Patch(target, prefix: new HarmonyMethod(typeof(RuleTestsGame), prefix));
        /// <summary>
        /// UnpatchAll with this id removes every patch made under it, so a hook never stays in
        /// place for the next fact.
        /// </summary>
        public void Dispose() => new Harmony(Id).UnpatchAll(Id);
    }
}
