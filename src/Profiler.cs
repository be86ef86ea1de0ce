/*
 * Times selected game methods by patching each one with a prefix and postfix pair, then rolls the
 * raw stopwatch ticks up three levels: the frame in progress, a display window, and a measurement
 * session kept separately for two states. A section's id is its index in Sections, start and
 * depth, and also the number in the names of its ProfilerHooks stubs, so ids are handed out
 * strictly in registration order. At runtime Begin and End fill the frame counters. EndFrame must
 * run once per frame to move those into the window and session totals, and CloseWindow turns the
 * window totals into per-frame averages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SODPerformance
{
    // =====================================================================
    // Profiling - hooks the game's time-consuming methods with timers,
    // adds up each frame per section, and hands the totals to the current
    // window and, while a measurement session runs, to the session too.
    // =====================================================================
    internal static class Profiler
    {
        /// <summary>
        /// Holds three groups of counters with different lifetimes: the frame fields are cleared by
        /// EndFrame, the window fields by CloseWindow, and the session arrays only by ResetSession.
        /// </summary>
        internal sealed class Section
        {
            /// <summary>
            /// Always equals the section's index in Sections and the number in its PreN/PostN stub
            /// names.
            /// </summary>
            public int Id;
            public string Label;
            /// <summary>
            /// Holds "Type.Method" for hooked sections and "(mod)" for manual ones.
            /// </summary>
            public string Target;
            /// <summary>
            /// Set only after Harmony.Patch returns without throwing, or at creation for manual
            /// sections. Active and AiPerTickMs skip sections where it is false, but EndFrame and
            /// CloseWindow still process them.
            /// </summary>
            public bool Installed;
            public bool Nested;        // hooked inside another hooked method - overlaps its parent's time
            public bool PerInstance;   // instance method called once per game object

            public long FrameTicks;    // accumulated during the frame in progress (closed by EndFrame)
            /// <summary>
            /// Counts every End call, including inner recursive ones, while FrameTicks only grows
            /// when the outermost call returns.
            /// </summary>
            public int FrameCalls;

            public long WinTicks;      // the current window
            public long WinCalls;
            /// <summary>
            /// The largest single-frame tick total in this window, kept in ticks and converted to
            /// ms only in CloseWindow.
            /// </summary>
            public long WinMaxFrame;
            /// <summary>
            /// Written only by CloseWindow, so these three values stay fixed between window closes.
            /// </summary>
            public double AvgMs;       // result of the last closed window
            public double MaxMs;
            public double CallsPerFrame;

            /// <summary>
            /// The index is the state passed to EndFrame, so only 0 and 1 are valid; any other
            /// value throws.
            /// </summary>
            public readonly long[] SesTicks = new long[2];   // the measurement session, indexed by state
            public readonly long[] SesCalls = new long[2];
            public readonly long[] SesMaxFrame = new long[2];
        }

        /// <summary>
        /// With a stopwatch frequency of 10,000,000 Hz, one tick is 0.0001 ms.
        /// </summary>
        internal static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;
        /// <summary>
        /// Sized to the number of stub pairs, so a section id can never exceed the available hooks;
        /// entries at or beyond SectionCount stay null.
        /// </summary>
        internal static readonly Section[] Sections = new Section[ProfilerHooks.Count];
        internal static int SectionCount;
        internal static bool Installed;
        /// <summary>
        /// Stay -1 until Install assigns them; AiPerTickMs returns -1 while AiTickId is unset.
        /// </summary>
        internal static int AiTickId = -1;
        internal static int ModRoomContentsId = -1;
        internal static int ModRoomVisibilityId = -1;

        /// <summary>
        /// start[id] holds the timestamp of the outermost open call, and depth[id] counts how
        /// deeply that method is currently nested within itself.
        /// </summary>
        private static readonly long[] start = new long[ProfilerHooks.Count];
        private static readonly int[] depth = new int[ProfilerHooks.Count];

        internal static void Begin(int id)
        {
            // The game can also call it from non-main threads: the counters are not
            // thread-safe, so only the main thread is measured.
            if (Environment.CurrentManagedThreadId != LoadProfiler.MainThreadId) return;
            // Only the outermost call starts the timer. For a method that calls itself once, depth
            // goes 0→1 (timer starts), then 1→2; the two Ends take it 2→1 and 1→0, so the ticks
            // are added once and FrameCalls ends at 2.
            if (depth[id]++ == 0) start[id] = Stopwatch.GetTimestamp();
        }

        internal static void End(int id)
        {
            // Skips under the same thread condition as Begin, so depth stays balanced across each
            // Begin/End pair.
            if (Environment.CurrentManagedThreadId != LoadProfiler.MainThreadId) return;
            var s = Sections[id];
            if (s == null) return;
            s.FrameCalls++;
            // The ticks are added only when depth returns to zero. An End with no matching Begin
            // would push depth below zero, so it is clamped back to 0; that keeps the next Begin
            // starting the timer.
            if (--depth[id] == 0)
            {
                s.FrameTicks += Stopwatch.GetTimestamp() - start[id];
            }
            else if (depth[id] < 0) depth[id] = 0;
        }

        // The time the method has taken so far in the frame in progress
        internal static long FrameTicksOf(int id)
        {
            // Includes only completed outermost calls, not one still running, and returns 0 for a
            // slot with no section.
            return Sections[id]?.FrameTicks ?? 0;
        }

        // A section without a hook, for the mod's own systems to time themselves;
        // -1 when no slot is free
        internal static int AddManual(string label, bool nested = false)
        {
            // Takes the next free slot, sharing its numbering with hooked sections. Installed is
            // set without any patch, so the section shows in Active, and its PreN/PostN stubs are
            // never used. Callers must check for -1, because Begin(-1) would index outside the
            // arrays.
            int id = SectionCount;
            if (id >= ProfilerHooks.Count) return -1;
            Sections[id] = new Section { Id = id, Label = label, Target = "(mod)", Nested = nested, Installed = true };
            SectionCount++;
            return id;
        }

        /// <summary>
        /// The order of the Add calls fixes the section ids and the display order. Sections added
        /// later are the first to be dropped once all slots are taken.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony, bool perInstance)
        {
            // Scheduler first: its frame total covers the AI work below it.
            Add(harmony, "AI scheduler",                  typeof(CitizenBehaviour),            "Update");
            // Hooked inside the scheduler - its ms are included in it; the per-tick cost is AiPerTickMs
            AiTickId = Add(harmony, "  AI decisions (AITick)", typeof(NewAIController), "AITick", nested: true);
            Add(harmony, "AI movement/anim",              typeof(CitizenBehaviour),            "LateUpdate");
            Add(harmony, "AI routine queue",              typeof(CitizenBehaviour),            "RoutineCheck");
            Add(harmony, "World sim (GameWorldCheck)",    typeof(CitizenBehaviour),            "GameWorldCheck");
            Add(harmony, "Murder controller",             typeof(MurderController),            "Update");
            Add(harmony, "Light culling",                 typeof(LightCullingController),      "Update");
            Add(harmony, "Geometry culling",              typeof(GeometryCullingController),   "Update");
            Add(harmony, "  Room culling rebuild", typeof(GeometryCullingController), "UpdateCullingForRoom", nested: true);
            Add(harmony, "Session/time/weather",          typeof(SessionData),                 "Update");
            Add(harmony, "Player",                        typeof(Player),                      "Update");
            Add(harmony, "Player (late)",                 typeof(Player),                      "LateUpdate");
            Add(harmony, "Camera (late)",                 typeof(CameraController),            "LateUpdate");
            Add(harmony, "Input",                         typeof(InputController),             "Update");
            Add(harmony, "Interaction",                   typeof(InteractionController),       "Update");
            Add(harmony, "Interface/HUD",                 typeof(InterfaceController),         "Update");
            Add(harmony, "First-person items",            typeof(FirstPersonItemController),   "Update");
            Add(harmony, "Status effects",                typeof(StatusController),            "Update");
            Add(harmony, "Game messages",                 typeof(GameMessageController),        "Update");
            Add(harmony, "Map",                           typeof(MapController),               "Update");
            Add(harmony, "Case board",                    typeof(CasePanelController),         "Update");
            Add(harmony, "City streaming",                typeof(CityConstructor),             "Update");
            Add(harmony, "Mesh pooling",                  typeof(MeshPoolingController),       "Update");
            Add(harmony, "Music",                         typeof(MusicController),               "Update");
            Add(harmony, "Player apartment",              typeof(PlayerApartmentController),   "Update");
            // Scheduled events
            Add(harmony, "  weather change",              typeof(SessionData),  "ExecuteWeatherChange",       nested: true);
            Add(harmony, "  wetness change",              typeof(SessionData),  "ExecuteWetnessChange",       nested: true);
            Add(harmony, "  wind change",                 typeof(SessionData),  "ExecuteWindChange",          nested: true);
            Add(harmony, "  scene visuals (time of day)", typeof(SessionData),  "SetSceneVisuals",            nested: true);
            Add(harmony, "  skybox gradient",             typeof(SessionData),  "UpdateSkyboxGraidentTargets", nested: true);
            Add(harmony, "  physics sync",                typeof(SessionData),  "ExecuteSyncPhysics",         nested: true);
            Add(harmony, "  scene profile",               typeof(SessionData),  "SetSceneProfile",            nested: true);
            Add(harmony, "  hourly citizen update",       typeof(CitizenBehaviour), "OnHourChange",           nested: true);
            Add(harmony, "  daily citizen update",        typeof(CitizenBehaviour), "OnDayChange",            nested: true);
            Add(harmony, "  light level loop",            typeof(CitizenBehaviour), "LightLevelLoop",         nested: true);
            Add(harmony, "  player culling",              typeof(Player),          "UpdateCulling",           nested: true);
            Add(harmony, "  hourly: company open hours",  typeof(Company),         "UpdateOpenHoursBasedOnStaff", nested: true);
            Add(harmony, "  hourly: trash cleanup",       typeof(CleanupController), "TrashUpdate",           nested: true);
            Add(harmony, "  sound occlusion (room change/hourly)", typeof(AudioController), "UpdateAllLoopingSoundOcclusion", nested: true);
            // The room change chain: culling generation -> apply -> visibility -> 3D mesh loading.
            Add(harmony, "  room: dynamic culling",       typeof(GeometryCullingController), "GenerateDynamicCulling",     nested: true);
            Add(harmony, "  room: show/hide rooms",       typeof(GeometryCullingController), "ExecuteCurrentCullingTree",  nested: true);
            Add(harmony, "  room: set visible",           typeof(NewRoom),         "SetVisible",              nested: true);
            Add(harmony, "  room: build geometry",        typeof(GenerationController), "LoadGeometryRoom",   nested: true);
            Add(harmony, "  room: load contents",         typeof(NewRoom),         "LoadRoomStuff",           nested: true);
            Add(harmony, "  room: static batching",       typeof(NewRoom),         "ExecuteStaticBatching",   nested: true);
            // Object streaming and the loading work that runs inside it
            Add(harmony, "  load furniture",              typeof(FurnitureClusterLocation), "LoadFurnitureToWorld",   nested: true);
            Add(harmony, "  load object",                 typeof(Interactable),             "LoadInteractableToWorld", nested: true);
            Add(harmony, "  unload object",               typeof(Interactable),             "UnloadInteractable",      nested: true);
            Add(harmony, "Object streaming (late)",       typeof(ObjectPoolingController),  "LateUpdate");
            Add(harmony, "  spawn objects (gradual)",     typeof(ObjectPoolingController),  "ExecuteInteractableCheckingPool", nested: true);
            Add(harmony, "  furniture range checks",      typeof(ObjectPoolingController),  "ExecuteFurnitureCheckingPool",    nested: true);
            // Routines and paths
            Add(harmony, "  AI goal tick",                typeof(NewAIGoal),               "AITick",  nested: true);
            Add(harmony, "  AI pathfinding",              typeof(PathFinder),              "GetPath", nested: true);
            // The mod's own costs, kept apart from the game's own work; the
            // systems time themselves under these ids
            ModRoomContentsId = AddManual("Mod: room contents loader");
            ModRoomVisibilityId = AddManual("Mod: room show/hide spreading");
            // The setting is read only here, at install time.
            if (PerfConfig.CatchMovementSpikes.Value)
                Add(harmony, "  AI movement per citizen", typeof(NewAIController), "FrequentUpdate", nested: true);
            if (perInstance)
            {
                // Per-object methods come last, so when slots run out these are the ones skipped.
                Add(harmony, "[obj] Lights",            typeof(LightController),       "Update",      perInstanceMethod: true);
                Add(harmony, "[obj] Interactables",     typeof(InteractableController),"Update",      perInstanceMethod: true);
                Add(harmony, "[obj] Speech",            typeof(SpeechController),      "Update",      perInstanceMethod: true);
                Add(harmony, "[obj] Speech bubbles",    typeof(SpeechBubbleController),"Update",      perInstanceMethod: true);
                Add(harmony, "[obj] Neon signs",        typeof(NeonSignController),    "Update",      perInstanceMethod: true);
                Add(harmony, "[obj] Security systems",  typeof(SecuritySystem),        "Update",      perInstanceMethod: true);
            }
            // Manual sections count as installed, so Installed and n include them. For example, 2
            // manual sections plus 0 successful hooks still gives Installed = true and n = 2.
            Installed = Sections.Take(SectionCount).Any(s => s != null && s.Installed);
            int n = Sections.Take(SectionCount).Count(s => s != null && s.Installed);
            Plugin.L.LogInfo($"Profiler: {n}/{SectionCount} sections hooked.");
        }

        private static int Add(HarmonyLib.Harmony harmony, string label, Type type, string method, bool nested = false, bool perInstanceMethod = false)
        {
            // The slot is claimed before the method lookup, so a missing or failed target still
            // uses up an id. This keeps every later id matched to its own stub name.
            int id = SectionCount;
            if (id >= ProfilerHooks.Count)
            {
                Plugin.L.LogWarning($"Profiler: no free hook slot for {type.Name}.{method}");
                return -1;
            }
            var s = new Section { Id = id, Label = label, Target = type.Name + "." + method, Nested = nested, PerInstance = perInstanceMethod };
            Sections[id] = s;
            SectionCount++;
            try
            {
                var m = FindMethod(type, method);
                if (m == null)
                {
                    Plugin.L.LogWarning($"Profiler: {type.Name}.{method} not found in interop assembly; skipped.");
                    return id;
                }
                // The stubs are looked up by name using the id, so this only works for ids below
                // ProfilerHooks.Count; larger ids were already rejected above.
                var pre = new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(ProfilerHooks), "Pre" + id));
                var post = new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(ProfilerHooks), "Post" + id));
                harmony.Patch(m, prefix: pre, postfix: post);
                s.Installed = true;
            }
            catch (Exception e) { Plugin.L.LogWarning($"Profiler: could not hook {type.Name}.{method}: {e.GetType().Name}: {e.Message}"); }
            // Returns the id even for a skipped or failed hook; that section then has Installed
            // left false.
            return id;
        }

        private static System.Reflection.MethodInfo FindMethod(Type type, string name)
        {
            // Looks only at methods declared on the type itself and ignores generic definitions.
            // For example, a type with instance Update() and Update(float) plus a static Update()
            // yields the parameterless instance Update().
            var cands = HarmonyLib.AccessTools.GetDeclaredMethods(type).Where(m => m.Name == name && !m.IsGenericMethodDefinition).ToList();
            if (cands.Count > 1)
            {
                // Instance overloads are preferred, and static ones are kept only when no instance
                // overload exists.
                if (cands.Any(m => !m.IsStatic)) cands = cands.Where(m => !m.IsStatic).ToList();
            }
            if (cands.Count == 0) return null;
            if (cands.Count == 1) return cands[0];
            // With several candidates left, the parameterless one wins; if none is parameterless,
            // the first in declaration-lookup order is used.
            return cands.FirstOrDefault(m => m.GetParameters().Length == 0) ?? cands[0];
        }

        // Closes a frame: every section's time measured during the frame goes to the window
        // and, as long as the measurement session is running, to the session too. main thread work only.
        internal static void EndFrame(bool measuring, int state)
        {
            for (int i = 0; i < SectionCount; i++)
            {
                var s = Sections[i];
                if (s == null) continue;
                long t = s.FrameTicks;
                s.WinTicks += t;
                s.WinCalls += s.FrameCalls;
                if (t > s.WinMaxFrame) s.WinMaxFrame = t;
                if (measuring)
                {
                    // state selects which session bucket receives this frame; only 0 or 1 fit the
                    // two-element arrays.
                    s.SesTicks[state] += t;
                    s.SesCalls[state] += s.FrameCalls;
                    if (t > s.SesMaxFrame[state]) s.SesMaxFrame[state] = t;
                }
                s.FrameTicks = 0;
                s.FrameCalls = 0;
                // Resetting depth starts each frame with no open timers. A call still running at
                // this point adds no ticks when it ends, because its End drives depth negative and
                // is clamped.
                depth[i] = 0;
            }
            // Counts every closed frame, whether or not a session is measuring.
            winFrames++;
            if (measuring) SesFrames[state]++;
        }

        /// <summary>
        /// Counts frames since the last CloseWindow and serves as the divisor for the window
        /// averages.
        /// </summary>
        private static long winFrames;

        // Closing the window computes the section averages per frame.
        internal static void CloseWindow()
        {
            // If no frame closed since the last window, every WinTicks is still 0. Dividing by 1
            // then gives averages of 0 instead of dividing by zero.
            long frames = Math.Max(1, winFrames);
            for (int i = 0; i < SectionCount; i++)
            {
                var s = Sections[i];
                if (s == null) continue;
                // Example at 10,000,000 Hz: WinTicks 3,000,000 over 60 frames gives 3,000,000 ×
                // 0.0001 / 60 = 5 ms per frame.
                s.AvgMs = s.WinTicks * TicksToMs / frames;
                s.MaxMs = s.WinMaxFrame * TicksToMs;
                s.CallsPerFrame = (double)s.WinCalls / frames;
                s.WinTicks = 0;
                s.WinCalls = 0;
                s.WinMaxFrame = 0;
            }
            winFrames = 0;
        }

        /// <summary>
        /// Frames counted per state while measuring, so that session ticks in each bucket can be
        /// divided by their own frame count.
        /// </summary>
        internal static readonly long[] SesFrames = new long[2];

        /// <summary>
        /// Clears only the session counters; window and frame values are left running.
        /// </summary>
        internal static void ResetSession()
        {
            SesFrames[0] = SesFrames[1] = 0;
            for (int i = 0; i < SectionCount; i++)
            {
                var s = Sections[i];
                if (s == null) continue;
                s.SesTicks[0] = s.SesTicks[1] = 0;
                s.SesCalls[0] = s.SesCalls[1] = 0;
                s.SesMaxFrame[0] = s.SesMaxFrame[1] = 0;
            }
        }

        /// <summary>
        /// Evaluated lazily, so each enumeration reflects the sections and Installed flags at that
        /// moment.
        /// </summary>
        internal static IEnumerable<Section> Active => Sections.Take(SectionCount).Where(s => s != null && s.Installed);

        // The AI tick cost measured in the last window, per AI tick -
        // -1 when there is nothing to divide by (nobody in range / AI idle)
        internal static double AiPerTickMs
        {
            get
            {
                if (AiTickId < 0) return -1;
                var s = Sections[AiTickId];
                // Fewer than 0.5 ticks per frame, for example 30 AITick calls over 100 frames
                // (0.3), counts as idle and gives -1.
                if (s == null || !s.Installed || s.CallsPerFrame < 0.5) return -1;
                // Example: AvgMs 4.0 with CallsPerFrame 20 gives 0.2 ms per AI tick.
                return s.AvgMs / s.CallsPerFrame;
            }
        }
    }
}
