/*
 * Replaces the game's per-frame room content loading with a time-budgeted loader. Each Tick sets
 * the pooling controller's roomsLoadedPerFrame to zero and copies the game's queue. It then
 * repeatedly takes the room nearest the main camera, loads its furniture clusters one by one, then
 * the room itself, and removes the room from the game's queue. Release restores the saved
 * per-frame count when the loader is off, when the game's gradual loading is off, or after an
 * error, which also sets Broken.
 */
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SODPerformance
{
    /// <summary>
    /// Takes over the game's queue of rooms waiting for their content. Each frame it loads as much as
    /// fits a time budget, one furniture cluster at a time, nearest room first. When it is off or the
    /// game does not load rooms gradually, the queue is handed back to the game.
    /// </summary>
    internal static class RoomContentLoader
    {
        internal static string Status = "-";
        internal static bool EnabledNow;
        internal static bool Broken;
        internal static long RoomsLoaded;
        internal static long ClustersLoaded;
        internal static double WorstClusterMs;
        internal static double WorstFrameMs;
        internal static double WorstFinishMs;
        internal static double TotalMs;
        internal static int QueueMax;

        /// <summary>
        /// True while this loader holds the game's per-frame room count at zero. Release only acts
        /// while it is set.
        /// </summary>
        private static bool holding;
        /// <summary>
        /// Native pointer of the last pooling controller seen, compared each tick to detect a
        /// replaced instance.
        /// </summary>
        private static IntPtr controllerPtr = IntPtr.Zero;
        /// <summary>
        /// The game's roomsLoadedPerFrame from before it was set to zero, which Release restores.
        /// It is -1 until first captured.
        /// </summary>
        private static int originalPerFrame = -1;
        /// <summary>
        /// Scratch copy of the game's queue. It is reused each frame and cleared afterwards, so it
        /// holds no rooms between frames.
        /// </summary>
        private static readonly List<NewRoom> queued = new();

        internal static void Tick()
        {
            ObjectPoolingController pool = null;
            try
            {
                pool = ObjectPoolingController.Instance;
                if (pool == null)
                {
                    holding = false;
                    controllerPtr = IntPtr.Zero;
                    return;
                }
                if (pool.Pointer != controllerPtr)
                {
                    // A new instance (another city, save load or new game) starts from a clean slate.
                    controllerPtr = pool.Pointer;
                    holding = false;
                    originalPerFrame = pool.roomsLoadedPerFrame;
                }

                if (!EnabledNow || Broken || !pool.allowGradualRoomLoading)
                {
                    // Off, or the game chose to load this city itself: hand the queue back untouched.
                    Release(pool);
                    Status = EnabledNow ? "game loads rooms itself (gradual loading off)" : "off";
                    return;
                }
                if (!holding)
                {
                    // Captured once per hold, so the zero written below is never saved as the
                    // original.
                    originalPerFrame = pool.roomsLoadedPerFrame;
                    holding = true;
                }

                // The game's own per-frame room loading is stopped; this loader works the queue instead.
                pool.roomsLoadedPerFrame = 0;

                // The game's queue is a hash set. It is copied so rooms can be picked by index and
                // dropped from the copy while the original is edited.
                Il2CppSystem.Collections.Generic.HashSet<NewRoom> queue = pool.roomStuffQueuedToLoad;
                if (queue == null || queue.Count == 0)
                {
                    Status = "idle";
                    return;
                }

                queued.Clear();
                foreach (NewRoom room in queue)
                    queued.Add(room);
                if (queued.Count > QueueMax)
                    QueueMax = queued.Count;

                // Without a camera, no ordering is done and rooms are taken in the copy's order.
                Vector3 cam = Vector3.zero;
                bool haveCam = false;
                try
                {
                    Camera c = Camera.main;
                    if (c != null)
                    {
                        cam = c.transform.position;
                        haveCam = true;
                    }
                }
                catch
                {
                }

                // A larger budget when the queue is backing up. Work stops at the budget either way.
                double budget = Math.Max(1, queued.Count > 40 ? PerfConfig.ContentBudgetBusyMs.Value : PerfConfig.ContentBudgetMs.Value);
                // Example: a 2 ms budget with a Stopwatch frequency of 10,000,000 ticks per second
                // puts the deadline 20,000 ticks after start. Math.Max above keeps the budget at 1
                // ms or more.
                long start = Stopwatch.GetTimestamp();
                long deadline = start + (long)(budget * Stopwatch.Frequency / 1000.0);
                int done = 0;

                // The done == 0 term lets work go on until at least one cluster or room has been
                // handled, however small the budget.
                while (queued.Count > 0 && (done == 0 || Stopwatch.GetTimestamp() < deadline))
                {
                    // The room nearest the camera first; a destroyed room is taken at once and dropped.
                    int pick = 0;
                    if (haveCam)
                    {
                        float best = float.MaxValue;
                        for (int i = 0; i < queued.Count; i++)
                        {
                            NewRoom r = queued[i];
                            if (r == null)
                            {
                                pick = i;
                                best = -1f;
                                break;
                            }
                            Vector3 at = r.middleRoomPosition;
                            // A zero middle position is treated as unset, and the room's world
                            // position is used instead.
                            if (at == Vector3.zero)
                                at = r.worldPos;
                            float d = (at - cam).sqrMagnitude;
                            if (d < best)
                            {
                                best = d;
                                pick = i;
                            }
                        }
                    }
                    NewRoom room = queued[pick];
                    queued.RemoveAt(pick);
                    if (room == null)
                        continue;

                    bool complete = true;
                    Il2CppSystem.Collections.Generic.List<FurnitureClusterLocation> fc = room.furniture;
                    if (fc != null)
                    {
                        for (int i = 0; i < fc.Count; i++)
                        {
                            FurnitureClusterLocation c = fc[i];
                            // Clusters already loaded, on this frame or an earlier one, are
                            // skipped, so a room interrupted midway resumes where it stopped.
                            if (c == null || c.loadedGeometry)
                                continue;
                            // The budget is checked before each further cluster, not inside one,
                            // so a single slow cluster can overrun it. WorstClusterMs records the
                            // slowest.
                            if (done > 0 && Stopwatch.GetTimestamp() >= deadline)
                            {
                                complete = false;
                                break;
                            }
                            long t = Stopwatch.GetTimestamp();
                            c.LoadFurnitureToWorld(false);
                            double ms = (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
                            if (ms > WorstClusterMs)
                                WorstClusterMs = ms;
                            ClustersLoaded++;
                            done++;
                        }
                    }
                    // Stopping here, whether midway through a room or after its last cluster,
                    // leaves the room in the game's queue. It is copied again next frame and
                    // finished then.
                    if (!complete || done > 0 && Stopwatch.GetTimestamp() >= deadline)
                        break;

                    long f = Stopwatch.GetTimestamp();
                    // The room's own content loads only once all its clusters are in. The game's
                    // queue entry is removed afterwards.
                    room.LoadRoomStuff(false);
                    double fms = (Stopwatch.GetTimestamp() - f) * 1000.0 / Stopwatch.Frequency;
                    if (fms > WorstFinishMs)
                        WorstFinishMs = fms;
                    if (queue.Contains(room))
                        queue.Remove(room);
                    RoomsLoaded++;
                    done++;
                }

                double total = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                TotalMs += total;
                if (total > WorstFrameMs)
                    WorstFrameMs = total;
                Status = $"queue {queue.Count}";
                queued.Clear();
            }
            catch (Exception e)
            {
                // A game-code failure is disabled for the session and handed back to the game loop.
                Broken = true;
                Status = "error: handed back to the game";
                try
                {
                    // Release restores the per-frame count so the game's own loop takes the queue
                    // again. A failure inside it is ignored, so the original error still gets
                    // reported.
                    if (pool != null)
                        Release(pool);
                }
                catch
                {
                }
                Runner.ReportError("room-content-loader", e);
            }
        }

        private static void Release(ObjectPoolingController p)
        {
            if (!holding)
                return;
            holding = false;
            if (originalPerFrame > 0)
                p.roomsLoadedPerFrame = originalPerFrame;
        }
    }
}
