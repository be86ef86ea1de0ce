/*
 * Intercepts NewRoom.SetVisible through Harmony. On the main thread, during a non-immediate
 * GeometryCullingController.ExecuteCurrentCullingTree, it queues unforced hides of visible rooms.
 * When show deferral is on, it also queues shows of invisible rooms beyond the near distance,
 * instead of running either. Tick runs outside a tree execution and replays queued shows first,
 * overdue then nearest, and then queued hides in request order, each within a time budget. A later
 * opposite request for the same room cancels the queued one. The prefix and postfix also time
 * every SetVisible that runs.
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
    /// Postpones room hides, and optionally the showing of far rooms, decided while the culling tree
    /// is executed, and carries them out later within a per-frame time budget, nearest shows first.
    /// </summary>
    internal static class RoomHideDefer
    {
        /// <summary>Time spent inside the game's SetVisible, by what it was called with. Nested calls are not double-counted.</summary>
        internal static readonly double[] SetVisibleMs = new double[2];
        /// <summary>
        /// Both arrays use index 0 for hides and 1 for shows, and count only outermost calls that
        /// actually ran.
        /// </summary>
        internal static readonly long[] SetVisibleCalls = new long[2];

        internal static bool Installed;
        internal static bool EnabledNow;
        internal static long Deferred;      // hide deferrals
        internal static long HiddenLater;
        internal static long Cancelled;
        internal static double LastFrameMs;
        internal static double WorstFrameMs;

        /// <summary>Hide queue depth and the worst single show and hide. Diagnostics only.</summary>
        internal static int QueueNow;
        internal static int QueueMax;
        internal static double WorstShowMs;
        internal static double WorstHideMs;

        /// <summary>Show deferral.</summary>
        internal static bool ShowEnabledNow;
        internal static long ShowDeferred;
        internal static long ShownLater;
        internal static long ShowCancelled;
        internal static long ShowForcedLate;
        internal static double WorstShowFrameMs;
        internal static double MaxShowDelayMs;
        internal static int ShowQueueMax;

        /// <summary>
        /// Deferred hides keyed by the room's native pointer. A repeated hide replaces the entry.
        /// </summary>
        private static readonly Dictionary<IntPtr, Pending> pending = new();
        /// <summary>
        /// Keys in the order their hides were first deferred. Keys whose entry was cancelled stay
        /// here and are skipped by Tick.
        /// </summary>
        private static readonly List<IntPtr> order = new();
        /// <summary>
        /// Deferred shows keyed by native pointer. Only the first request for a room is kept, so
        /// its wait counts from then.
        /// </summary>
        private static readonly Dictionary<IntPtr, Pending> pendingShow = new();
        private static readonly List<Pending> showBatch = new();

        private static Vector3 viewPos;
        private static bool viewPosOk;
        /// <summary>
        /// Nesting depth of ExecuteCurrentCullingTree. Deferral happens only while it is above
        /// zero, and Tick waits until it is back at zero.
        /// </summary>
        private static int execDepth;
        private static int visDepth;
        /// <summary>
        /// First argument of the latest tree execution. While it is true, nothing new is deferred,
        /// though cancellations still happen.
        /// </summary>
        private static bool execImmediate;
        /// <summary>
        /// Set while Tick replays queued calls, so those calls pass through VisPrefix without being
        /// queued again.
        /// </summary>
        private static bool processing;
        private static long visStart;
        private static bool visShow;

        internal static void Install(Harmony harmony)
        {
            try
            {
                MethodInfo exec = AccessTools.Method(typeof(GeometryCullingController), "ExecuteCurrentCullingTree");
                MethodInfo setVisible = AccessTools.Method(typeof(NewRoom), "SetVisible");
                if (exec == null || setVisible == null)
                {
                    Plugin.L.LogWarning("Room hide deferral: methods not found.");
                    return;
                }
                // Priority 800 so these prefixes run early.
                harmony.Patch(exec,
                              prefix: new HarmonyMethod(typeof(RoomHideDefer), nameof(ExecPrefix)) { priority = 800 },
                              postfix: new HarmonyMethod(typeof(RoomHideDefer), nameof(ExecPostfix)) { priority = 0 });
                // The postfixes get priority 0, Harmony's lowest, so they run after other
                // postfixes on the same method.
                harmony.Patch(setVisible,
                              prefix: new HarmonyMethod(typeof(RoomHideDefer), nameof(VisPrefix)) { priority = 800 },
                              postfix: new HarmonyMethod(typeof(RoomHideDefer), nameof(VisPostfix)) { priority = 0 });
                Installed = true;
                Plugin.L.LogInfo("Room hide deferral installed.");
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"Room hide deferral not installed: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Calls from any other thread skip all bookkeeping and run unchanged.
        /// </summary>
        private static bool Main => Environment.CurrentManagedThreadId == LoadProfiler.MainThreadId;

        public static void ExecPrefix(bool __0)
        {
            if (!Main)
                return;
            execDepth++;
            execImmediate = __0;
            viewPosOk = false;
            try
            {
                Camera cam = Camera.main;
                if (cam != null)
                {
                    viewPos = cam.transform.position;
                    viewPosOk = true;
                }
            }
            catch
            {
            }
        }

        private static float DistanceTo(NewRoom room)
        {
            // Returns 0 when there is no camera or no known room position, so such shows are not
            // deferred unless ShowNearDistance is negative.
            if (!viewPosOk)
                return 0f;
            Vector3 at = room.middleRoomPosition;
            if (at == Vector3.zero)
                at = room.worldPos;
            if (at == Vector3.zero)
                return 0f;
            return Vector3.Distance(at, viewPos);
        }

        public static void ExecPostfix()
        {
            if (Main && execDepth > 0)
                execDepth--;
        }

        /// <summary>False when the visibility change is deferred to Tick.</summary>
        public static bool VisPrefix(NewRoom __instance, bool __0, bool __1, bool __2, bool __3)
        {
            if (!Main)
                return true;
            bool proceed = true;
            try
            {
                if (EnabledNow && !processing && __instance != null)
                {
                    IntPtr key = __instance.Pointer;
                    // __0 is the requested visibility and __1 the force flag. A show that cancels
                    // a deferred hide still runs, even though the room was never hidden.
                    if (__0)
                    {
                        // The game wants the room shown. Either cancel a deferred hide, or postpone the
                        // show of a room beyond the near distance.
                        if (pending.Remove(key))
                            Cancelled++;
                        else if (ShowEnabledNow && execDepth > 0 && !execImmediate && !__1 && !__instance.isVisible)
                        {
                            float dist = DistanceTo(__instance);
                            if (dist > PerfConfig.ShowNearDistance.Value)
                            {
                                // A repeated show for an already queued room is counted in
                                // ShowDeferred and skipped, but the stored entry and its timestamp
                                // are kept.
                                if (!pendingShow.ContainsKey(key))
                                {
                                    pendingShow[key] = new Pending
                                    {
                                        Room = __instance, Key = key, Force = __1,
                                        Immediate = __2, ImmediateStuff = __3,
                                        Since = Time.realtimeSinceStartup, Dist = dist,
                                    };
                                }
                                ShowDeferred++;
                                proceed = false;
                            }
                        }
                    }
                    else if (pendingShow.Remove(key))
                    {
                        // The game hides a room whose show is still deferred: the deferred show is dropped.
                        ShowCancelled++;
                    }
                    else if (execDepth > 0 && !execImmediate && !__1 && __instance.isVisible)
                    {
                        // Only a currently visible room is queued. Its key enters order once,
                        // while a repeated hide overwrites the stored arguments and refreshes
                        // Since, unlike a show.
                        if (!pending.ContainsKey(key))
                            order.Add(key);
                        pending[key] = new Pending
                        {
                            Room = __instance, Force = __1, Immediate = __2,
                            ImmediateStuff = __3, Since = Time.realtimeSinceStartup,
                        };
                        Deferred++;
                        proceed = false;
                    }
                }
            }
            catch
            {
            }
            // Recorded for the postfix of this same call, which Harmony runs even when the prefix
            // returns false.
            lastSkipped = !proceed;
            if (proceed)
            {
                // Only the outermost call opens the timing interval. visShow records that call's
                // direction.
                if (visDepth++ == 0)
                {
                    visStart = Stopwatch.GetTimestamp();
                    visShow = __0;
                }
            }
            return proceed;
        }

        // The postfix runs even when the original is skipped, so a skipped call must not close an
        // interval opened by an outer call.
        private static bool lastSkipped;

        public static void VisPostfix()
        {
            if (!Main)
                return;
            // Example: an outer show runs and opens the interval at depth 1. A hide nested inside
            // it is deferred, and that hide's postfix only clears lastSkipped. The outer postfix
            // later brings the depth to 0 and adds the whole time to SetVisibleMs[1].
            if (lastSkipped)
            {
                lastSkipped = false;
                return;
            }
            if (visDepth == 0)
                return;
            if (--visDepth == 0)
            {
                double ms = (Stopwatch.GetTimestamp() - visStart) * 1000.0 / Stopwatch.Frequency;
                int b = visShow ? 1 : 0;
                SetVisibleMs[b] += ms;
                SetVisibleCalls[b]++;
                if (visShow)
                {
                    if (ms > WorstShowMs)
                        WorstShowMs = ms;
                }
                else if (ms > WorstHideMs)
                    WorstHideMs = ms;
            }
        }

        internal static void Tick()
        {
            TickShows();
            QueueNow = pending.Count;
            if (QueueNow > QueueMax)
                QueueMax = QueueNow;
            if (order.Count == 0 && pending.Count == 0)
                return;
            if (execDepth > 0)
                return;
            double budget = Math.Max(0.5, PerfConfig.HideBudgetMs.Value);
            // When disabled, or with a large backlog, the queue is worked through at once.
            if (!EnabledNow || pending.Count > 400)
                budget = 1000.0;
            long start = Stopwatch.GetTimestamp();
            long deadline = start + (long)(budget * Stopwatch.Frequency / 1000.0);
            int done = 0;
            processing = true;
            try
            {
                int t = 0;
                // The done == 0 term keeps the loop going until one hide has been carried out. t
                // also advances past cancelled keys without counting them.
                while (t < order.Count && (done == 0 || Stopwatch.GetTimestamp() < deadline))
                {
                    IntPtr key = order[t++];
                    if (!pending.TryGetValue(key, out Pending p))
                        continue;
                    pending.Remove(key);
                    NewRoom room = p.Room;
                    // A room already hidden by other means needs no replay and is dropped.
                    if (room == null || !room.isVisible)
                        continue;
                    // The hide the game asked for, with its original arguments.
                    room.SetVisible(false, p.Force, p.Immediate, p.ImmediateStuff);
                    HiddenLater++;
                    done++;
                }
                // Only keys that were reached are removed, and the rest keep their order for the
                // next call. Once pending is empty, any leftover cancelled keys are cleared too.
                order.RemoveRange(0, t);
                if (pending.Count == 0)
                    order.Clear();
            }
            catch (Exception e)
            {
                // On failure, the remaining hides are dropped and those rooms are left visible.
                pending.Clear();
                order.Clear();
                Runner.ReportError("room-hide", e);
            }
            finally
            {
                processing = false;
            }
            if (done > 0)
            {
                LastFrameMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                if (LastFrameMs > WorstFrameMs)
                    WorstFrameMs = LastFrameMs;
            }
        }

        /// <summary>Same throttling for show deferral, with a distance-ordered batch and a hard time cap.</summary>
        private static void TickShows()
        {
            if (pendingShow.Count == 0 || execDepth > 0)
                return;
            if (pendingShow.Count > ShowQueueMax)
                ShowQueueMax = pendingShow.Count;
            float now = Time.realtimeSinceStartup;
            // Example: a ShowMaxDelayMs of 200 gives a maximum delay of 0.2 seconds, with a floor
            // of 0.05 seconds.
            float maxDelay = Math.Max(0.05f, PerfConfig.ShowMaxDelayMs.Value / 1000f);
            double budget = Math.Max(1.0, PerfConfig.ShowBudgetMs.Value);
            // Unthrottled when show deferral is off, so the remaining shows all run now.
            bool unthrottled = !ShowEnabledNow;

            showBatch.Clear();
            foreach (var kv in pendingShow)
                showBatch.Add(kv.Value);
            // Overdue entries, held at least maxDelay, sort first. Within each group, the nearest
            // room comes first.
            showBatch.Sort((a, b) =>
            {
                bool fa = now - a.Since >= maxDelay;
                bool fb = now - b.Since >= maxDelay;
                if (fa != fb)
                    return fa ? -1 : 1;
                return a.Dist.CompareTo(b.Dist);
            });

            long start = Stopwatch.GetTimestamp();
            long deadline = start + (long)(budget * Stopwatch.Frequency / 1000.0);
            // A room held past the maximum delay may use up to three times the budget.
            long hardDeadline = start + (long)(budget * 3.0 * Stopwatch.Frequency / 1000.0);
            int done = 0;
            processing = true;
            try
            {
                foreach (Pending p in showBatch)
                {
                    bool forced = now - p.Since >= maxDelay;
                    long at = Stopwatch.GetTimestamp();
                    // Past the deadline the loop continues rather than breaks: skipped entries
                    // stay in pendingShow, and overdue entries, sorted first, have until the hard
                    // deadline. The first show of a pass always runs.
                    if (!unthrottled && done > 0 && at >= (forced ? hardDeadline : deadline))
                        continue;
                    NewRoom room = p.Room;
                    // The entry leaves the queue before the checks, so a room that is destroyed or
                    // already shown is simply dropped.
                    pendingShow.Remove(p.Key);
                    if (room == null || room.isVisible)
                        continue;
                    double heldMs = (now - p.Since) * 1000.0;
                    if (heldMs > MaxShowDelayMs)
                        MaxShowDelayMs = heldMs;
                    if (forced)
                        ShowForcedLate++;
                    room.SetVisible(true, p.Force, p.Immediate, p.ImmediateStuff);
                    ShownLater++;
                    done++;
                }
            }
            catch (Exception e)
            {
                // Never leave a room unshown because deferral is broken: flush everything, unthrottled.
                foreach (var kv in pendingShow)
                {
                    try
                    {
                        if (kv.Value.Room != null && !kv.Value.Room.isVisible)
                            kv.Value.Room.SetVisible(true, kv.Value.Force, kv.Value.Immediate, kv.Value.ImmediateStuff);
                    }
                    catch
                    {
                    }
                }
                pendingShow.Clear();
                Runner.ReportError("room-show", e);
            }
            finally
            {
                processing = false;
            }
            showBatch.Clear();
            if (done > 0)
            {
                double frameMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                if (frameMs > WorstShowFrameMs)
                    WorstShowFrameMs = frameMs;
            }
        }

        /// <summary>
        /// Drops all queued hides and shows without running them. Counters and timings are kept.
        /// </summary>
        internal static void Reset()
        {
            pending.Clear();
            order.Clear();
            pendingShow.Clear();
        }

        /// <summary>
        /// Arguments of one deferred SetVisible call. Key and Dist are filled only for shows, and
        /// Since is the realtime of the request.
        /// </summary>
        private struct Pending
        {
            public NewRoom Room;
            public IntPtr Key;
            public bool Force;
            public bool Immediate;
            public bool ImmediateStuff;
            public float Since;
            public float Dist;
        }
    }
}
