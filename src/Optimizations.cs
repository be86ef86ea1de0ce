/*
 * Saves CPU in the running game in three ways: a native redirect of one comparison method, Harmony
 * prefixes that answer breaker lookups from an id index, and per-frame governors for AI ticks,
 * light checks and log stack traces. FastPresetCompare and BreakerLookup are set up once through
 * Install, and each leaves the game's code untouched when a precondition fails. The breaker
 * prefixes read object fields through raw offsets resolved by name, act only on the thread
 * recorded as main, and return true to let the original method run whenever anything is
 * unavailable or throws. Each governor's Tick gets the optimizations switch on every call,
 * remembers the first value it sees as the vanilla one, and writes a game setting only when the
 * wanted value differs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SODPerformance
{
    /// <summary>
    /// Redirects SoCustomComparison.Equals to a comparison in sodsampler.native, once, through
    /// Install.
    /// </summary>
    internal static class FastPresetCompare
    {
        /// <summary>
        /// Reads "off" before Install runs, then either "on" or "off: " followed by the reason.
        /// </summary>
        internal static string Status = "off";
        internal static bool Installed;

        /// <summary>
        /// Stays null until an install succeeds, so Calls never reaches into the native library for
        /// a failed or skipped install.
        /// </summary>
        private static unsafe delegate* unmanaged[Cdecl]<long> pCalls;

        /// <summary>Comparisons the helper has answered; 0 while it is not installed.</summary>
        internal static unsafe long Calls => pCalls != null ? pCalls() : 0;

        /// <summary>
        /// Hands the code address of SoCustomComparison.Equals to the native helper, which
        /// redirects it to its own comparison. Anything that does not fit leaves the game's code
        /// alone and keeps the reason in Status.
        /// </summary>
        internal static unsafe void Install()
        {
            try
            {
                // Native.Load returns true at once when the library is already loaded, so a second
                // Install reuses it.
                if (!Native.Load()) { Off(Native.Error); return; }
                var klass = Il2CppClassPointerStore<SoCustomComparison>.NativeClassPtr;
                // Only an Equals taking exactly one parameter matches; a zero class pointer
                // short-circuits to zero, so both cases share the "not found" path.
                var method = klass == IntPtr.Zero ? IntPtr.Zero : IL2CPP.il2cpp_class_get_method_from_name(klass, "Equals", 1);
                if (method == IntPtr.Zero) { Off("SoCustomComparison.Equals not found"); return; }
                // The pointer read at offset 0 of the IL2CPP MethodInfo is the code address that
                // gets counted and handed to the helper.
                var code = System.Runtime.InteropServices.Marshal.ReadIntPtr(method);
                // Code shared with other methods (identical bodies folded together) would change
                // them too.
                int sharing = CountMethodsAt(code);
                // A count of 2 means a folded twin would be redirected too. A count of 0, as for a
                // method outside Assembly-CSharp, is refused as well.
                if (sharing != 1) { Off($"code shared by {sharing} methods"); return; }
                var install = (delegate* unmanaged[Cdecl]<IntPtr, int>)Native.Export(NativeExports.CompareInstall);
                var calls = (delegate* unmanaged[Cdecl]<long>)Native.Export(NativeExports.CompareCalls);
                // Following the export contract, 0 means the redirect is in place; any other value
                // leaves the game's code as it was.
                int rc = install(code);
                if (rc != 0) { Off("helper refused (code " + rc + ")"); return; }
                pCalls = calls;
                Installed = true;
                Status = "on";
                Plugin.L.LogInfo("Fast preset compare installed.");
            }
            catch (Exception e) { Off(e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// Records and logs why the redirect is off; Installed stays false and pCalls stays null.
        /// </summary>
        private static void Off(string reason)
        {
            Status = "off: " + reason;
            Plugin.L.LogInfo("Fast preset compare " + Status);
        }

        // Counts the methods in Assembly-CSharp whose code address (MethodInfo +0) equals the given one.
        private static unsafe int CountMethodsAt(IntPtr code)
        {
            int n = 0;
            var domain = IL2CPP.il2cpp_domain_get();
            uint count = 0;
            // count is filled through the ref parameter with the number of entries in the returned
            // array.
            var assemblies = IL2CPP.il2cpp_domain_get_assemblies(domain, ref count);
            for (uint i = 0; i < count; i++)
            {
                var image = IL2CPP.il2cpp_assembly_get_image(assemblies[i]);
                // Methods in other images are never counted, so sharing with them goes undetected.
                if (IL2CPP.il2cpp_image_get_name_(image) != "Assembly-CSharp.dll") continue;
                uint classCount = IL2CPP.il2cpp_image_get_class_count(image);
                for (uint c = 0; c < classCount; c++)
                {
                    var klass = IL2CPP.il2cpp_image_get_class(image, c);
                    if (klass == IntPtr.Zero) continue;
                    IntPtr it = IntPtr.Zero;
                    IntPtr method;
                    // it is an opaque cursor: it starts at zero and advances on each call, and the
                    // loop ends when no method is returned.
                    while ((method = IL2CPP.il2cpp_class_get_methods(klass, ref it)) != IntPtr.Zero)
                        if (System.Runtime.InteropServices.Marshal.ReadIntPtr(method) == code) n++;
                }
            }
            return n;
        }
    }


    // =====================================================================
    // Breaker lookup by id.
    //
    // NewAddress/NewFloor.GetBreaker* are answered from an index of breaker id to the
    // Interactable, built from the city's interactable directory. A directory that only
    // grows is indexed from where it left off; any other change triggers a full rebuild,
    // at most once every two seconds. Each entry is checked against the object's cached
    // native pointer and its id before use, and the first match for an id is kept. On
    // anything unexpected the prefix hands control back and the original search runs.
    // =====================================================================
    internal static class BreakerLookup
    {
        /// <summary>
        /// Maps a breaker id to the object pointer plus the object's first pointer-sized word as it
        /// was at indexing time; Valid compares that word again before the entry is used.
        /// </summary>
        private static readonly Dictionary<int, (nint ptr, nint cached)> index = new Dictionary<int, (nint, nint)>();
        internal static bool Installed;
        /// <summary>
        /// The prefixes pass straight through unless this is true.
        /// </summary>
        internal static bool EnabledNow;
        /// <summary>
        /// Set on any exception in a prefix or when the List layout cannot be resolved; Reset does
        /// not clear it, so lookups stay off for the rest of the process.
        /// </summary>
        internal static bool Broken;
        internal static long Answered;
        /// <summary>
        /// Counts lookups answered with null while the index was current, with no search by the
        /// original.
        /// </summary>
        internal static long NotFound;
        internal static long Rebuilds;
        internal static long Appends;
        /// <summary>
        /// Counts lookups that fell back to the original search because the index was not current.
        /// </summary>
        internal static long HandedBack;
        internal static double LastRebuildMs;

        /// <summary>
        /// Each offset is -1 until ResolveOffsets finds it, and stays -1 when the field is missing.
        /// </summary>
        private static int AddrFloor = -1, InteractableId = -1, UnityCachedPtr = -1;
        /// <summary>
        /// Indexed by kind: 0 security, 1 doors, 2 lights, in the same order as the names in
        /// ResolveOffsets.
        /// </summary>
        private static readonly int[] AddrId = new int[3], AddrCache = new int[3];
        private static readonly int[] FloorId = new int[3], FloorCache = new int[3];
        /// <summary>
        /// indexedList, indexedSize and lastIndexedItem record which list, how many entries, and
        /// which last element the index covers, so Sync can tell pure growth from any other change.
        /// </summary>
        private static nint indexedList;
        private static int indexedSize;
        private static nint lastIndexedItem;
        private static nint listPtr;
        /// <summary>
        /// Resolved lazily from the class of the first directory list Sync sees, then reused.
        /// </summary>
        private static int ListItems = -1, ListSize = -1;
        /// <summary>
        /// Element i of the item array is read at ArrayData + i * 8; for i = 3 that is byte 56.
        /// </summary>
        private const int ArrayData = 32;
        /// <summary>
        /// True only after Sync has matched the index to the list; a miss while it is false goes
        /// back to the original search instead of answering null.
        /// </summary>
        private static bool indexCurrent;
        internal static string OffsetStatus = "-";
        /// <summary>
        /// Starting at -100 lets the first full rebuild pass the two-second throttle at any time of
        /// day.
        /// </summary>
        private static float lastFullRebuild = -100f;

        private static bool ResolveOffsets()
        {
            var address = Il2CppClassPointerStore<NewAddress>.NativeClassPtr;
            var floor = Il2CppClassPointerStore<NewFloor>.NativeClassPtr;
            var interactable = Il2CppClassPointerStore<Interactable>.NativeClassPtr;
            var unityObject = Il2CppClassPointerStore<UnityEngine.Object>.NativeClassPtr;
            string[] names = { "Security", "Doors", "Lights" };

            AddrFloor = Il2CppFields.Offset(address, "floor");
            InteractableId = Il2CppFields.Offset(interactable, "id");
            UnityCachedPtr = Il2CppFields.Offset(unityObject, "m_CachedPtr");
            // Both -1 (not found) and 0 count as failure.
            bool ok = AddrFloor > 0 && InteractableId > 0 && UnityCachedPtr > 0;
            for (int k = 0; k < 3; k++)
            {
                AddrId[k] = Il2CppFields.Offset(address, "breaker" + names[k] + "ID");
                AddrCache[k] = Il2CppFields.Offset(address, "breaker" + names[k]);
                FloorId[k] = Il2CppFields.Offset(floor, "breaker" + names[k] + "ID");
                FloorCache[k] = Il2CppFields.Offset(floor, "breaker" + names[k]);
                // All twelve breaker fields, four per kind, must resolve or nothing is patched.
                ok = ok && AddrId[k] > 0 && AddrCache[k] > 0 && FloorId[k] > 0 && FloorCache[k] > 0;
            }
            OffsetStatus = ok
                ? $"fields found (address floor 0x{AddrFloor:X}, security id 0x{AddrId[0]:X}, cache 0x{AddrCache[0]:X})"
                : "a field was not found (game changed?)";
            return ok;
        }

        internal static void Install(Harmony harmony)
        {
            try
            {
                if (!ResolveOffsets())
                {
                    Plugin.L.LogWarning("Breaker lookup not installed: " + OffsetStatus);
                    return;
                }
                // A missing method throws from Patch and skips the remaining patches; patches
                // already applied stay, but Installed stays false.
                Patch(harmony, typeof(NewAddress), nameof(NewAddress.GetBreakerSecurity), nameof(AddrSecurity));
                Patch(harmony, typeof(NewAddress), nameof(NewAddress.GetBreakerDoors), nameof(AddrDoors));
                Patch(harmony, typeof(NewAddress), nameof(NewAddress.GetBreakerLights), nameof(AddrLights));
                Patch(harmony, typeof(NewFloor), nameof(NewFloor.GetBreakerSecurity), nameof(FloorSecurity));
                Patch(harmony, typeof(NewFloor), nameof(NewFloor.GetBreakerDoors), nameof(FloorDoors));
                Patch(harmony, typeof(NewFloor), nameof(NewFloor.GetBreakerLights), nameof(FloorLights));
                Installed = true;
                Plugin.L.LogInfo("Breaker lookup index installed.");
            }
            catch (Exception ex)
            {
                Plugin.L.LogWarning("Breaker lookup not installed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void Patch(Harmony harmony, Type t, string method, string prefix)
        {
            var original = AccessTools.Method(t, method);
            if (original == null) throw new MissingMethodException(t.Name, method);
            // Priority.First puts this prefix ahead of other prefixes; returning false skips the
            // original and any later prefixes.
            harmony.Patch(original,
                prefix: new HarmonyMethod(typeof(BreakerLookup), prefix) { priority = Priority.First });
        }

        /// <summary>
        /// Each wrapper only fixes the kind; returning true lets the game's own method run.
        /// </summary>
        public static bool AddrSecurity(NewAddress __instance, ref Interactable __result) => Address(__instance, ref __result, 0);
        public static bool AddrDoors(NewAddress __instance, ref Interactable __result) => Address(__instance, ref __result, 1);
        public static bool AddrLights(NewAddress __instance, ref Interactable __result) => Address(__instance, ref __result, 2);
        public static bool FloorSecurity(NewFloor __instance, ref Interactable __result) => Floor(__instance, ref __result, 0);
        public static bool FloorDoors(NewFloor __instance, ref Interactable __result) => Floor(__instance, ref __result, 1);
        public static bool FloorLights(NewFloor __instance, ref Interactable __result) => Floor(__instance, ref __result, 2);

        /// <summary>
        /// The index and counters are plain statics, so calls from any other thread pass through to
        /// the original.
        /// </summary>
        private static bool Main => Environment.CurrentManagedThreadId == LoadProfiler.MainThreadId;

        private static unsafe bool Address(NewAddress inst, ref Interactable result, int kind)
        {
            if (!EnabledNow || Broken || !Main || inst == null) return true;
            try
            {
                byte* self = (byte*)inst.Pointer;
                // A non-zero backing field means the breaker is already resolved, so the original
                // just returns it.
                if (*(nint*)(self + AddrCache[kind]) != IntPtr.Zero) return true; // already resolved, original returns it
                if (!Ready()) return true;
                nint found = Lookup(*(int*)(self + AddrId[kind]));
                if (found != IntPtr.Zero)
                {
                    var it = new Interactable(found);
                    // Writing the result into the address's own field makes the next call take the
                    // cached shortcut above.
                    SetAddr(inst, kind, it);
                    result = it;
                    Answered++;
                    return false;
                }
                if (!indexCurrent) { HandedBack++; return true; }
                // A miss with a current index falls back to the address's floor; a null floor, or
                // one whose m_CachedPtr is zero (its native object is gone), yields null without
                // running the original.
                byte* fl = (byte*)(*(nint*)(self + AddrFloor));
                if (fl == null || *(nint*)(fl + UnityCachedPtr) == IntPtr.Zero) { result = null; NotFound++; return false; }
                return FloorCore(new NewFloor((IntPtr)fl), fl, ref result, kind);
            }
            catch (Exception ex)
            {
                // A single failure disables every breaker prefix for good and reports the error.
                Broken = true;
                Runner.ReportError("breaker-lookup", ex);
                return true;
            }
        }

        private static unsafe bool Floor(NewFloor inst, ref Interactable result, int kind)
        {
            if (!EnabledNow || Broken || !Main || inst == null) return true;
            try
            {
                byte* self = (byte*)inst.Pointer;
                if (*(nint*)(self + FloorCache[kind]) != IntPtr.Zero) return true;
                if (!Ready()) return true;
                return FloorCore(inst, self, ref result, kind);
            }
            catch (Exception ex)
            {
                Broken = true;
                Runner.ReportError("breaker-lookup", ex);
                return true;
            }
        }

        private static unsafe bool FloorCore(NewFloor floor, byte* f, ref Interactable result, int kind)
        {
            // The Address path reaches here without checking the floor's cache, so it is checked
            // first.
            nint cached = *(nint*)(f + FloorCache[kind]);
            if (cached != IntPtr.Zero) { result = new Interactable(cached); Answered++; return false; }
            nint found = Lookup(*(int*)(f + FloorId[kind]));
            if (found != IntPtr.Zero)
            {
                var it = new Interactable(found);
                SetFloor(floor, kind, it);
                result = it;
                Answered++;
                return false;
            }
            if (!indexCurrent)
            {
                HandedBack++;
                return true;
            }
            // The index is current and holds no valid entry for this id, so null is returned and
            // the original search is skipped.
            result = null;
            NotFound++;
            return false;
        }

        private static void SetAddr(NewAddress a, int kind, Interactable v)
        {
            if (kind == 0) a.breakerSecurity = v; else if (kind == 1) a.breakerDoors = v; else a.breakerLights = v;
        }
        private static void SetFloor(NewFloor f, int kind, Interactable v)
        {
            if (kind == 0) f.breakerSecurity = v; else if (kind == 1) f.breakerDoors = v; else f.breakerLights = v;
        }

        // false while the directory is unavailable, so the original runs.
        private static bool Ready()
        {
            // Ready must run before Lookup, because Sync reads the directory through the listPtr
            // that Ready records.
            var list = CityData.Instance?.interactableDirectory;
            if (list == null) return false;
            listPtr = list.Pointer;
            return true;
        }

        private static nint Lookup(int id)
        {
            Sync();
            if (!indexCurrent) return IntPtr.Zero;
            // Valid rejects entries whose memory now holds a different object or a different id.
            if (index.TryGetValue(id, out var hit) && Valid(hit, id)) return hit.ptr;
            return IntPtr.Zero;
        }

        private static unsafe bool Valid((nint ptr, nint cached) e, int id)
        {
            return e.ptr != IntPtr.Zero
                && *(nint*)e.ptr == e.cached
                && *(int*)((byte*)e.ptr + InteractableId) == id;
        }

        private static unsafe void Sync()
        {
            // Cleared first, so every early return leaves the index marked stale and lookups are
            // handed back.
            indexCurrent = false;
            byte* list = (byte*)listPtr;
            if (ListItems < 0)
            {
                nint klass = *(nint*)list;
                ListItems = Il2CppFields.Offset(klass, "_items");
                ListSize = Il2CppFields.Offset(klass, "_size");
                if (ListItems <= 0 || ListSize <= 0)
                {
                    Broken = true;
                    Plugin.L.LogWarning("Breaker lookup off: List<T> layout not found.");
                    return;
                }
            }
            byte* arr = (byte*)(*(nint*)(list + ListItems));
            int size = *(int*)(list + ListSize);
            if (arr == null) return;

            // Example: 100 items were indexed with X last; if the list now has 105 items and slot
            // 99 still holds X, only slots 100 to 104 are added. Any other slot-99 value, a
            // smaller size or another list forces a full rebuild.
            bool grew = listPtr == indexedList && size >= indexedSize
                && (indexedSize == 0 || *(nint*)(arr + ArrayData + (long)(indexedSize - 1) * 8) == lastIndexedItem);
            // The same size with the same last item counts as unchanged, so no work is done.
            if (grew && size == indexedSize) { indexCurrent = true; return; }

            float now = UnityEngine.Time.realtimeSinceStartup;
            if (!grew)
            {
                // Example: after a rebuild at 10.0 s, a change at 11.5 s hands lookups back; the
                // first lookup at 12.0 s or later rebuilds.
                if (now - lastFullRebuild < 2f) return; // keep the indexed prefix and hand this lookup back
                lastFullRebuild = now;
            }
            int from = 0;
            var sw = Stopwatch.StartNew();
            if (grew) { from = indexedSize; Appends++; }
            else { index.Clear(); Rebuilds++; }
            for (int i = from; i < size; i++)
            {
                // Null slots are skipped.
                nint item = *(nint*)(arr + ArrayData + (long)i * 8);
                if (item == IntPtr.Zero) continue;
                int id = *(int*)((byte*)item + InteractableId);
                // When two items share an id, the first one indexed wins.
                if (!index.ContainsKey(id)) index[id] = (item, *(nint*)item);
            }
            indexedList = listPtr;
            indexedSize = size;
            lastIndexedItem = size > 0 ? *(nint*)(arr + ArrayData + (long)(size - 1) * 8) : IntPtr.Zero;
            // Only full rebuilds are timed; appends leave LastRebuildMs as it was.
            if (!grew) LastRebuildMs = sw.Elapsed.TotalMilliseconds;
            indexCurrent = true;
        }

        /// <summary>
        /// Clearing indexedList makes the next Sync do a full rebuild, but that rebuild still waits
        /// out the two-second throttle, because lastFullRebuild is kept.
        /// </summary>
        internal static void Reset()
        {
            indexCurrent = false;
            index.Clear();
            indexedList = IntPtr.Zero;
            indexedSize = 0;
            lastIndexedItem = IntPtr.Zero;
        }
    }

    internal static class AiGovernor
    {
        /// <summary>
        /// The first AITicksPerFrame seen after a reset; -1 until then.
        /// </summary>
        internal static int Vanilla = -1;
        internal static int Applied = -1;
        internal static string Reason = "waiting for city";
        private static int adaptive = -1;
        private static float emaMs = 16.7f;
        private static float nextAdjust;
        /// <summary>
        /// Estimated seconds the AI backlog needs to drain at the current rate.
        /// </summary>
        internal static float AiDelaySeconds;

        internal static void Tick(bool optimizationsOn, float frameMs, float now)
        {
            var cb = CitizenBehaviour.Instance;
            if (cb == null) { Reason = "waiting for city"; return; }

            int current = cb.AITicksPerFrame;
            if (Vanilla < 0)
            {
                // Falls back to 20 when the game reports zero or less.
                Vanilla = current > 0 ? current : 20;
                adaptive = Vanilla;
                Plugin.L.LogInfo($"AI governor: vanilla AITicksPerFrame = {Vanilla}.");
            }
            // Smoothing example: an average of 16.7 ms and a 30 ms frame give 16.7 × 0.9 + 30 ×
            // 0.1 = 18.03 ms; frame times of 0 or less, or 1000 ms or more, are ignored.
            if (frameMs > 0 && frameMs < 1000) emaMs = emaMs * 0.9f + frameMs * 0.1f;

            // Backlog divided by the effective tick rate, scaled by the smoothed frame time.
            float timeMult = Math.Max(0.01f, SessionData.Instance != null ? SessionData.Instance.currentTimeMultiplier : 1f);
            float ticksPerSecond = Math.Max(1f, current * timeMult);
            // Example: a backlog of 400, 20 ticks per frame and a multiplier of 1 give 400 / 20 =
            // 20 frames, and 20 × 16.7 / 1000 ≈ 0.33 s.
            AiDelaySeconds = cb.aiTickBacklog / ticksPerSecond * emaMs / 1000f;

            // Starting from Vanilla means that optimizations off and mode Vanilla both put the
            // vanilla value back.
            int desired = Vanilla;
            if (!optimizationsOn)
            {
                Reason = "optimizations off";
            }
            else
            {
                var sd = SessionData.Instance;
                bool fastForwarding = PerfConfig.VanillaWhileFastForwarding.Value
                                      && sd != null && sd.currentTimeMultiplier > 1.01f;
                switch (PerfConfig.AiMode.Value)
                {
                    case AiBudgetMode.Vanilla:
                        Reason = "mode Vanilla"; break;
                    case AiBudgetMode.Fixed:
                        desired = Math.Max(1, PerfConfig.FixedBudget.Value); Reason = "mode Fixed"; break;
                    default:
                        // Resetting adaptive means adaptive control starts again from vanilla once
                        // fast-forward ends.
                        if (fastForwarding) { adaptive = Vanilla; Reason = "fast-forward: vanilla"; }
                        else desired = AdaptiveStep(cb, now);
                        break;
                }
            }

            // The game value is written only when it differs from the wanted one.
            if (desired != current) cb.AITicksPerFrame = desired;
            Applied = desired;
        }

        private static int AdaptiveStep(CitizenBehaviour cb, float now)
        {
            // Example: Vanilla 20, minimum 25 % and maximum 100 % give a floor of 5 and a ceiling
            // of 20; the ceiling never drops below the floor.
            int floor = Math.Max(1, (int)Math.Round(Vanilla * PerfConfig.MinBudgetPercent.Value / 100f));
            int ceiling = Math.Max(floor, (int)Math.Round(Vanilla * PerfConfig.MaxBudgetPercent.Value / 100f));
            int minAi = floor;
            bool protectAi = AiDelaySeconds > PerfConfig.MaxAiDelaySeconds.Value;
            // While the AI queue is too long, the minimum rises to Vanilla, kept inside floor and
            // ceiling. This holds on every call, not only on adjustment ticks.
            if (protectAi) minAi = Math.Min(ceiling, Math.Max(floor, Vanilla));

            if (now >= nextAdjust)
            {
                // The budget is stepped at most every 0.25 s; in between, only the clamp at the
                // end applies.
                nextAdjust = now + 0.25f;
                // The target is never below 20 fps. Example: 60 fps gives 16.67 ms, so the budget
                // drops above about 17.17 ms and rises below about 15.33 ms.
                float targetMs = 1000f / Math.Max(20, PerfConfig.TargetFps.Value);
                double aiPerTick = Profiler.AiPerTickMs;
                // A negative per-tick cost counts as unknown and never as cheap; cheap AI always
                // pushes the budget up.
                bool cheapMainThreadAi = aiPerTick >= 0d && aiPerTick * Vanilla < 0.5d;

                if (emaMs > targetMs * 1.03f && !cheapMainThreadAi)
                {
                    // The budget steps down by 2 when frames take more than 1.5 times the target.
                    adaptive -= emaMs > targetMs * 1.5f ? 2 : 1;
                    Reason = "below target fps: saving CPU";
                }
                else if (emaMs < targetMs * 0.92f || cheapMainThreadAi)
                {
                    adaptive += 1;
                    Reason = cheapMainThreadAi ? "AI is cheap here: restoring" : "fps headroom: restoring";
                }
                else Reason = "holding";

                if (protectAi)
                    Reason = $"AI queue {AiDelaySeconds:0.0} s > {PerfConfig.MaxAiDelaySeconds.Value:0.#} s: protecting AI";
            }
            adaptive = Math.Max(minAi, Math.Min(ceiling, adaptive));
            return adaptive;
        }

        /// <summary>
        /// AITicksPerFrame is not restored here; the next Tick takes whatever value the game then
        /// has as the new Vanilla.
        /// </summary>
        internal static void ResetForNewSession()
        {
            Vanilla = -1;
            Applied = -1;
            adaptive = -1;
        }
    }

    internal static class LightBudget
    {
        internal static int Vanilla = -1;

        internal static void Tick(bool optimizationsOn)
        {
            var lc = LightCullingController.Instance;
            if (lc == null) return;
            int current = lc.lightsToCheckPerFrame;
            // Falls back to 10 when the game reports zero or less.
            if (Vanilla < 0) Vanilla = current > 0 ? current : 10;

            int desired = PerfConfig.LightChecksPerFrame.Value;
            // A configured value below 1, or optimizations off, means the vanilla value is used.
            int target = (optimizationsOn && desired >= 1) ? desired : Vanilla;
            if (target != current) lc.lightsToCheckPerFrame = target;
        }

        internal static void ResetForNewSession()
        {
            Vanilla = -1;
        }
    }

    internal static class LogTweaks
    {
        private static readonly LogType[] Types = { LogType.Log, LogType.Warning, LogType.Assert, LogType.Error, LogType.Exception };
        /// <summary>
        /// Captured on the first change, before anything is altered, so restoring always uses the
        /// game's own settings.
        /// </summary>
        private static StackTraceLogType[] original;
        private static int appliedKey = -1;

        internal static void Tick(bool optimizationsOn)
        {
            bool strip = optimizationsOn && PerfConfig.StripLogStackTraces.Value;
            bool stripErrors = optimizationsOn && PerfConfig.StripErrorStackTraces.Value;
            // The two flags make a key from 0 to 3; appliedKey starts at -1, so the first Tick
            // always applies. Example: strip on and errors off give 1.
            int key = (strip ? 1 : 0) | (stripErrors ? 2 : 0);
            if (key == appliedKey) return;

            if (original == null)
            {
                original = new StackTraceLogType[Types.Length];
                for (int i = 0; i < Types.Length; i++) original[i] = Application.GetStackTraceLogType(Types[i]);
            }
            for (int i = 0; i < Types.Length; i++)
            {
                // Error and Exception follow stripErrors; Log, Warning and Assert follow strip.
                bool on = (Types[i] == LogType.Error || Types[i] == LogType.Exception) ? stripErrors : strip;
                Application.SetStackTraceLogType(Types[i], on ? StackTraceLogType.None : original[i]);
            }
            appliedKey = key;
        }
    }
}
