using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine.Scripting;

namespace SODPerformance
{
    internal static class CpuPlacement
    {
        // Keeps the game on the AMD 3D V-Cache chiplet.
        //
        // Windows reports those cores with a larger L3 cache than the others. So read every L3 domain, find the larger
        // one, and if the machine has one, pin the process to it. Without V-Cache there is no such odd one out and nothing
        // happens, so this is safe anywhere. On a machine with V-Cache on every chiplet it does nothing either, because then
        // all L3 domains are the same size.
        private const int RelationCache = 2;

        [DllImport("kernel32.dll", EntryPoint = "GetLogicalProcessorInformationEx", SetLastError = true)]
        private static extern bool GetLogicalProcessorInformationEx(int relationshipType, IntPtr buffer, ref uint returnedLength);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcessorNumber")]
        private static extern uint GetCurrentProcessorNumber();

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", EntryPoint = "GetProcessAffinityMask", SetLastError = true)]
        private static extern bool GetProcessAffinityMask(IntPtr process, out nuint processMask, out nuint systemMask);

        [DllImport("kernel32.dll", EntryPoint = "SetProcessAffinityMask", SetLastError = true)]
        private static extern bool SetProcessAffinityMask(IntPtr process, nuint mask);

        internal static string Layout = "not detected yet";
        internal static string Status = "-";
        internal static bool Detected;
        internal static bool HasVCache;
        internal static bool Applied;
        internal static bool Broken;
        internal static ulong VCacheMask;
        internal static ulong OriginalMask;
        internal static int Switches;
        private static long unpinnedSamplesAtStart;
        private const long SettleSeconds = 120;

        // How often the frame landed on a V-Cache CPU, with the placement on and off.
        internal static readonly long[] Frames = new long[2];
        internal static readonly long[] FramesOnVCache = new long[2];

        // Runs once a second. Cheap: one affinity set per switch, one query to read the CPU number per second.
        internal static void Tick(bool optimizationsOn)
        {
            if (Broken)
                return;
            try
            {
                if (!Detected)
                    Detect();
                if (HasVCache)
                {
                    // Count where the work ran, with the placement on and while it is off.
                    uint cpu = GetCurrentProcessorNumber();
                    // Column 1 is pinned and column 0 unpinned; Percent takes the same index.
                    int column = Applied ? 1 : 0;
                    Frames[column]++;
                    // A shift count of 64 or more wraps modulo 64 in C#, so CPU numbers above 63
                    // would test the wrong bit; they are counted as not on V-Cache instead.
                    if (cpu < 64 && ((VCacheMask >> (int)cpu) & 1UL) != 0)
                        FramesOnVCache[column]++;

                    // Count the samples taken while the process is not pinned; the placement waits for these.
                    if (!Applied)
                        unpinnedSamplesAtStart++;
                }

                // Pin only after the game has run on every core for a while, so startup can spread and settle first.
                bool pin = optimizationsOn && HasVCache && PerfConfig.PreferVCacheCores.Value
                    && unpinnedSamplesAtStart >= SettleSeconds;
                // Apply runs only on a change, so the steady state makes no affinity call. Once
                // the unpinned count reaches SettleSeconds it never drops, so after the first 120
                // one-second ticks, turning optimizations off and on again re-pins on the very
                // next tick.
                if (pin != Applied)
                    Apply(pin);
            }
            catch (Exception e)
            {
                // Any exception disables placement for the rest of the run, so a failing call is
                // reported once rather than every second.
                Broken = true;
                Status = "error: " + e.GetType().Name;
                Runner.ReportError("cpu-placement", e);
            }
        }

        private static void Apply(bool pin)
        {
            ulong mask = pin ? VCacheMask : OriginalMask;
            // An empty mask is never passed to SetProcessAffinityMask; Broken stops Tick from
            // trying again.
            if (mask == 0)
            {
                Broken = true;
                Status = "no usable mask";
                return;
            }
            if (!SetProcessAffinityMask(GetCurrentProcess(), (nuint)mask))
            {
                // Do not keep retrying: it costs a syscall every second and indicates it will not go. Report once.
                Broken = true;
                Status = "could not set affinity (error " + Marshal.GetLastWin32Error() + ")";
                Plugin.L.LogWarning("CPU: " + Status);
                return;
            }
            Applied = pin;
            Switches++;
            Status = pin
                ? "game kept on V-Cache cores " + MaskToText(mask)
                : "normal (all cores " + MaskToText(mask) + ")";
            Plugin.L.LogInfo("CPU: " + Status);
        }

        private static void Detect()
        {
            // Set before any check so a failed or non-Windows detection is not retried every
            // second; Layout keeps the reason.
            Detected = true;
            if (!OperatingSystem.IsWindows())
            {
                Layout = "not Windows";
                return;
            }
            if (!GetProcessAffinityMask(GetCurrentProcess(), out UIntPtr proc, out _))
            {
                Layout = "affinity query failed (error " + Marshal.GetLastWin32Error() + ")";
                return;
            }
            // Kept so Apply(false) restores exactly the affinity the process started with.
            OriginalMask = (ulong)proc;

            uint len = 0;
            GetLogicalProcessorInformationEx(RelationCache, IntPtr.Zero, ref len);
            // The first call passes no buffer and only reports the size needed; the 1 MiB cap
            // bounds the allocation if that size is implausible.
            if (len == 0 || len > 1 << 20)
            {
                Layout = "cache query failed";
                return;
            }
            // The finally frees this unmanaged buffer on every path, including the early return
            // after a failed second call.
            IntPtr buf = Marshal.AllocHGlobal((int)len);
            try
            {
                if (!GetLogicalProcessorInformationEx(RelationCache, buf, ref len))
                {
                    Layout = "cache query failed (error " + Marshal.GetLastWin32Error() + ")";
                    return;
                }
                var bytes = new byte[len];
                Marshal.Copy(buf, bytes, 0, (int)len);
                var l3 = ParseL3(bytes, (int)len);
                Decide(l3, OriginalMask, out VCacheMask, out HasVCache, out Layout);
            }
            finally { Marshal.FreeHGlobal(buf); }
            Plugin.L.LogInfo("CPU: " + Layout);
        }

        internal struct L3 { public ulong Mask; public int Group; public uint Bytes; }

        // Walk the SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX records. Each record is an 8-byte header followed by its payload;
        // a cache payload is a CACHE_RELATIONSHIP whose level, size, affinity mask and group we need.
        internal static List<L3> ParseL3(byte[] b, int len)
        {
            var r = new List<L3>();
            int p = 0;
            while (p + 8 <= len)
            {
                int relation = BitConverter.ToInt32(b, p);
                int size = BitConverter.ToInt32(b, p + 4);
                // A zero or negative size would loop forever and a size past len would read beyond
                // the copy, so either ends the walk and keeps what was parsed so far.
                if (size <= 0 || p + size > len)
                    break;
                // 50 bytes is the least a record needs to hold the two-byte Group field read at
                // p+48.
                if (relation == RelationCache && size >= 50)
                {
                    // CACHE_RELATIONSHIP starts right after the header: Level at p+8, CacheSize at p+12, then Type,
                    // reserved bytes and GroupCount, and the GROUP_AFFINITY with its Mask at p+40 and Group at p+48.
                    byte level = b[p + 8];
                    uint size32 = BitConverter.ToUInt32(b, p + 12);
                    ulong mask = BitConverter.ToUInt64(b, p + 40);
                    int group = BitConverter.ToUInt16(b, p + 48);
                    if (level == 3)
                        r.Add(new L3 { Mask = mask, Group = group, Bytes = size32 });
                }
                p += size;
            }
            return r;
        }

        // The V-Cache chiplet has the larger L3. Only act when the machine has clearly different sizes, all in the first
        // processor group, and the ones we would keep the game on are among the allowed set.
        internal static void Decide(List<L3> l3, ulong allowed, out ulong vcache, out bool has, out string layout)
        {
            vcache = 0;
            has = false;
            var sb = new StringBuilder();
            foreach (var d in l3)
                sb.Append($"L3 {d.Bytes / (1024 * 1024)} MB on CPUs {MaskToText(d.Mask)}{(d.Group != 0 ? $" (group {d.Group})" : "")}; ");
            // A single L3 domain has nothing to compare against.
            if (l3.Count < 2)
            {
                layout = sb.Append("one L3 domain: nothing to do").ToString();
                return;
            }
            if (l3.Exists(c => c.Group != 0))
            {
                // A process mask covers one group only, so a machine like that is left alone rather than guessed at.
                layout = sb.Append("more than one processor group: left alone").ToString();
                return;
            }
            uint big = 0, small = uint.MaxValue;
            foreach (var d in l3)
            {
                if (d.Bytes > big)
                    big = d.Bytes;
                if (d.Bytes < small)
                    small = d.Bytes;
            }
            // small*3UL widens to ulong so the product cannot overflow; a domain counts as V-Cache
            // only at 1.5 times the smallest, e.g. 96 MB against 32 MB passes (96 >= 48) while 36
            // MB against 32 MB does not.
            if (small == 0 || big < small * 3UL / 2)
            {
                layout = sb.Append("all L3 domains are the same size: nothing to do").ToString();
                return;
            }
            foreach (var d in l3)
                if (d.Bytes == big)
                    vcache |= d.Mask;
            // Intersecting with the original mask means pinning can only narrow the CPUs the
            // process was already allowed, never add one.
            vcache &= allowed;
            has = vcache != 0;
            layout = sb.Append(has ? "V-Cache cores: " + MaskToText(vcache) : "V-Cache cores not in the allowed set").ToString();
        }

        /// <summary>
        /// Prints set bits as ranges, e.g. 0x000F00FF gives "0-7,16-19"; an empty mask gives
        /// "none".
        /// </summary>
        internal static string MaskToText(ulong mask)
        {
            var sb = new StringBuilder();
            int cpu = 0;
            while (cpu < 64)
            {
                if (((mask >> cpu) & 1UL) == 0)
                {
                    cpu++;
                    continue;
                }
                int end = cpu;
                while (end + 1 < 64 && ((mask >> (end + 1)) & 1UL) != 0)
                    end++;
                if (sb.Length > 0)
                    sb.Append(',');
                sb.Append(cpu == end ? $"{cpu}" : $"{cpu}-{end}");
                cpu = end + 1;
            }
            return sb.Length > 0 ? sb.ToString() : "none";
        }

        /// <summary>
        /// e.g. 300 of 400 samples on V-Cache gives "75% of 400 frames"; with no samples it shows
        /// "-".
        /// </summary>
        internal static string Percent(int i) => Frames[i] > 0
            ? $"{100.0 * FramesOnVCache[i] / Frames[i]:0}% of {Frames[i]} frames"
            : "-";
    }

    internal static class Phases
    {
        // Splits each frame into phases from timestamps taken at Update, the first LateUpdate, the first repaint and the
        // first FixedUpdate that follows it.
        internal const int Wait = 0, Physics = 1, Scripts = 2, Render = 3, Count = 4;
        internal static readonly string[] Names = new[]
        {
            "wait (GPU/present/cap)", "physics + early update", "scripts + animation", "render (main thread)"
        };

        private static readonly double TicksToMs = 1000.0 / Stopwatch.Frequency;
        private static long tUpdate, tLate, tRepaint, tFirstFixed;
        private static bool haveFixed, haveLate, haveRepaint, haveUpdate;
        internal static int FixedSteps;
        internal static readonly double[] Last = new double[Count];
        private static readonly double[] win = new double[Count];
        internal static readonly double[] WindowAvg = new double[Count];
        internal static readonly double[][] Ses = { new double[Count], new double[Count] };
        internal static readonly long[] SesFrames = new long[2];
        internal static readonly long[] SesFixedSteps = new long[2];
        internal static double LastFrameMs;
        internal static int LastFixedSteps;
        private static long winFrames;

        internal static void ResetSession()
        {
            for (int i = 0; i < 2; i++)
            {
                Array.Clear(Ses[i], 0, Ses[i].Length);
                SesFrames[i] = 0;
                SesFixedSteps[i] = 0;
            }
        }

        internal static void OnFixedUpdate()
        {
            if (!haveFixed)
            {
                tFirstFixed = Stopwatch.GetTimestamp();
                haveFixed = true;
            }
            FixedSteps++;
        }

        internal static void OnLateUpdate()
        {
            if (!haveLate)
            {
                tLate = Stopwatch.GetTimestamp();
                haveLate = true;
            }
        }

        internal static void OnRepaint()
        {
            if (!haveRepaint) { tRepaint = Stopwatch.GetTimestamp(); haveRepaint = true; }
        }

        /// <summary>
        /// Closes the previous frame: Update to LateUpdate is scripts, LateUpdate to repaint is
        /// render, repaint to the first FixedUpdate after it is wait, and that FixedUpdate to this
        /// Update is physics. Returns false on the first call or when no LateUpdate was seen, and
        /// then nothing is recorded.
        /// </summary>
        internal static bool OnUpdate(bool measuring, int state)
        {
            long now = Stopwatch.GetTimestamp();
            bool complete = false;
            if (haveUpdate && haveLate)
            {
                long a = tLate;
                // Without a repaint the render phase is zero.
                long b = haveRepaint ? tRepaint : a;
                // A fixed step timed before the repaint does not start a physics phase; with none
                // after it physics is zero and the rest of the frame counts as wait.
                long c = haveFixed && tFirstFixed > b ? tFirstFixed : now;
                // Math.Max keeps each phase non-negative; when the timestamps are in order the
                // four phases add up to LastFrameMs.
                Last[Scripts] = Math.Max(0, a - tUpdate) * TicksToMs;
                Last[Render] = Math.Max(0, b - a) * TicksToMs;
                Last[Wait] = Math.Max(0, c - b) * TicksToMs;
                Last[Physics] = Math.Max(0, now - c) * TicksToMs;
                LastFrameMs = (now - tUpdate) * TicksToMs;
                LastFixedSteps = FixedSteps;
                for (int i = 0; i < Count; i++)
                    win[i] += Last[i];
                winFrames++;
                if (measuring)
                {
                    for (int i = 0; i < Count; i++)
                        Ses[state][i] += Last[i];
                    SesFrames[state]++;
                    // FixedSteps holds the steps since the previous Update, so this sums steps
                    // over measured frames.
                    SesFixedSteps[state] += FixedSteps;
                }
                complete = true;
            }
            // The flags reset here, so each timestamp is the first of its kind after this Update.
            tUpdate = now;
            haveUpdate = true;
            haveFixed = haveRepaint = haveLate = false;
            FixedSteps = 0;
            return complete;
        }

        internal static void CloseWindow()
        {
            // With no complete frames the previous averages are kept.
            if (winFrames == 0)
                return;
            for (int i = 0; i < Count; i++)
            {
                WindowAvg[i] = win[i] / winFrames;
                win[i] = 0;
            }
            winFrames = 0;
        }

        /// <summary>
        /// Returns 0 instead of dividing by zero when a state has no measured frames.
        /// </summary>
        internal static double SesAvg(int state, int phase) =>
            SesFrames[state] > 0 ? Ses[state][phase] / SesFrames[state] : 0;
    }

    /// <summary>
    /// Per-frame collection counts, a rolling one-minute count and per-state session totals; Broken
    /// stops counting after the first error.
    /// </summary>
    internal static class GcStats
    {
        internal static int CollectionsThisFrame;
        private static readonly Queue<float> recent = new Queue<float>();
        internal static readonly long[] SesCollections = new long[2];
        internal static int LastCount = -1;

        // Heap figures, refreshed by Sample().
        internal static long HeapUsedMb;
        internal static long HeapSizeMb;
        internal static bool Incremental;
        internal static ulong SliceNs;
        internal static string Mode = "?";
        internal static bool Broken;

        internal static void ResetSession() => SesCollections[0] = SesCollections[1] = 0;

        internal static int PerMinute => recent.Count;

        internal static void PerFrame(bool measuring, int state, float now)
        {
            if (Broken)
                return;
            try
            {
                int n = Il2CppSystem.GC.CollectionCount(0);
                // LastCount starts at -1 so the first frame counts nothing instead of every
                // collection since startup; Math.Max keeps a counter that goes backward from
                // giving a negative count.
                CollectionsThisFrame = LastCount < 0 ? 0 : Math.Max(0, n - LastCount);
                LastCount = n;
                for (int i = 0; i < CollectionsThisFrame; i++)
                    recent.Enqueue(now);
                if (CollectionsThisFrame > 0 && measuring)
                    SesCollections[state] += CollectionsThisFrame;
                // Pruning only looks at the head of the queue, so it relies on now never
                // decreasing; PerMinute is then the collections within 60 of the current now.
                while (recent.Count > 0 && now - recent.Peek() > 60f)
                    recent.Dequeue();
            }
            catch (Exception e)
            {
                Broken = true;
                Runner.ReportError("gc-count", e);
            }
        }

        internal static void Sample()
        {
            try
            {
                // Integer division truncates to whole MiB, e.g. 1,572,864 bytes shows as 1.
                HeapUsedMb = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() / (1024 * 1024);
                HeapSizeMb = UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong() / (1024 * 1024);
                Incremental = GarbageCollector.isIncremental;
                Mode = GarbageCollector.GCMode.ToString();
                SliceNs = GarbageCollector.incrementalTimeSliceNanoseconds;
            }
            catch (Exception e)
            {
                Runner.ReportError("gc-sample", e);
            }
        }
    }

    // Keeps an explanation for every frame that blows the spike threshold, not just a count.
    // A 300 ms freeze and a 12 ms hitch are different problems with different fixes. This turns a dump from
    // "how many" into "what caused it".
    internal static class Spikes
    {
        internal sealed class Spike
        {
            public DateTime Time;
            public int State;
            public double FrameMs;
            public double[] Phases = new double[SODPerformance.Phases.Count];
            public int FixedSteps;
            public int GcCollections;
            public string Cause;
            public List<(string Name, double Ms)> TopSections = new List<(string, double)>();

            // Slow AI calls seen this frame, taken from AiSpikes.TakeFrame() in Check().
            public List<string> SlowAi = new List<string>();
        }

        internal static readonly List<Spike> Recent = new List<Spike>();
        private const int Keep = 300;
        internal static readonly long[] SesCount = new long[2];
        internal static readonly Dictionary<string, (int count, double totalMs)>[] ByCause =
            { new Dictionary<string, (int, double)>(), new Dictionary<string, (int, double)>() };
        internal static string LastCause = "";

        internal static void ResetSession()
        {
            Recent.Clear();
            SesCount[0] = SesCount[1] = 0;
            ByCause[0].Clear();
            ByCause[1].Clear();
            LastCause = "";
        }

        // Called once per rendered frame, right after the phase pair completes.
        internal static void Check(bool measuring, int state)
        {
            double ms = Phases.LastFrameMs;
            // The AI lines are cleared on quiet frames too, so a later spike lists only its own
            // frame's slow calls.
            if (!measuring || ms < PerfConfig.SpikeThresholdMs.Value)
            {
                AiSpikes.ClearFrame();
                return;
            }

            var s = new Spike
            {
                Time = DateTime.Now,
                State = state,
                FrameMs = ms,
                FixedSteps = Phases.LastFixedSteps,
                GcCollections = GcStats.CollectionsThisFrame
            };
            Array.Copy(Phases.Last, s.Phases, Phases.Count);

            // What the profiler says ran this frame. A non-nested section dominating is a script, and the label is
            // the system that registered it; that is far more specific than "scripts ran long".
            double topLevelMs = 0, nestedMs = 0;
            string topLevelName = null, nestedName = null;
            if (Profiler.Installed)
            {
                foreach (var sec in Profiler.Active)
                {
                    double f = Profiler.FrameTicksOf(sec.Id) * Profiler.TicksToMs;
                    if (f >= 1.0)
                        s.TopSections.Add((sec.Label.Trim(), f));
                    if (!sec.Nested && f > topLevelMs) { topLevelMs = f; topLevelName = sec.Label.Trim(); }
                    if (sec.Nested && f > nestedMs) { nestedMs = f; nestedName = sec.Label.Trim(); }
                }
                // Only sections of at least 1 ms were kept; of those the four largest are shown.
                s.TopSections = s.TopSections.OrderByDescending(x => x.Ms).Take(4).ToList();
            }

            // What the AI spike catchers recorded this frame.
            s.SlowAi.AddRange(AiSpikes.TakeFrame());

            // Decide the cause. Order matters: a collection explains everything else that follows it, and an unprofiled
            // phase only explains something when nothing else is loaded.
            if (s.GcCollections > 0)
                s.Cause = "garbage collection (GC)";
            else if (topLevelName != null && topLevelMs >= ms * 0.4)
                s.Cause = "script: " + topLevelName;
            else if (nestedName != null && nestedMs >= ms * 0.4)
                s.Cause = "script: " + nestedName;
            else if (s.FixedSteps >= 4 && s.Phases[Phases.Physics] >= ms * 0.4)
                s.Cause = "physics catch-up";
            else
            {
                // Fallback to the largest phase; the comparison is strict, so a tie goes to the
                // lower index and Wait wins ties.
                int worst = 0;
                for (int i = 1; i < Phases.Count; i++)
                    if (s.Phases[i] > s.Phases[worst])
                        worst = i;
                s.Cause = worst == Phases.Render ? "rendering"
                    : worst == Phases.Scripts ? "unprofiled scripts/animation"
                    : worst == Phases.Wait ? "wait (GPU/present/loading)"
                    : "physics";
            }

            LastCause = s.Cause;
            SesCount[state]++;
            var dict = ByCause[state];
            dict.TryGetValue(s.Cause, out var cur);
            dict[s.Cause] = (cur.count + 1, cur.totalMs + ms);

            Recent.Add(s);
            // The oldest entry is dropped past 300, so Recent holds the latest 300 spikes of the
            // session.
            if (Recent.Count > Keep)
                Recent.RemoveAt(0);
        }

        internal static string Describe(Spike s)
        {
            var sb = new StringBuilder();
            sb.Append($"{s.Time:HH:mm:ss} {(s.State == StateOn ? "ON " : "OFF")} {s.FrameMs,6:0} ms  {s.Cause}");
            sb.Append($"  | wait {s.Phases[Phases.Wait]:0} phys {s.Phases[Phases.Physics]:0} ({s.FixedSteps} steps) scripts {s.Phases[Phases.Scripts]:0} render {s.Phases[Phases.Render]:0}");
            if (s.GcCollections > 0)
                sb.Append($" | GC x{s.GcCollections}");
            if (s.TopSections.Count > 0)
                sb.Append(" | " + string.Join(", ", s.TopSections.Select(x => $"{x.Name} {x.Ms:0}")));
            foreach (var ai in s.SlowAi)
                sb.Append("\n            " + ai);
            return sb.ToString();
        }

        private const int StateOn = 1;
    }

    // Catches an individual AI decision or movement call that takes long enough to be worth a line, and names the
    // citizen it was running for and what it was trying to do. The flat profiler sections say the AI cost this much;
    // this says WHICH citizen was slow and on which goal and action.
    internal sealed class SpikeCatcher
    {
        internal readonly string Name;
        /// <summary>
        /// Start times for up to 16 nested calls; deeper calls still move depth so their Post calls
        /// stay paired, but they are not timed.
        /// </summary>
        private readonly long[] starts = new long[16];
        private int depth;

        // The slow calls from the current rendered frame, cleared once Check() has attributed them.
        internal readonly List<string> Frame = new List<string>();

        // Totals for the session, by goal/action, kept across frames.
        internal readonly Dictionary<string, (int count, double worst, double totalMs)> ByAction
            = new Dictionary<string, (int, double, double)>();
        internal readonly Dictionary<string, int> ByContext = new Dictionary<string, int>();
        internal long Total;

        internal SpikeCatcher(string name) { Name = name; }

        internal void ResetSession()
        {
            Frame.Clear();
            ByAction.Clear();
            ByContext.Clear();
            Total = 0;
        }

        // Prefix: records the start time for this nesting level.
        internal void Pre()
        {
            if (depth < starts.Length)
                starts[depth] = Stopwatch.GetTimestamp();
            depth++;
        }

        // Postfix: times the call that is ending; `ai` is the controller it ran on.
        internal void Post(NewAIController ai)
        {
            depth--;
            if (depth < 0)
            {
                // Defensive: a Reset() during a call leaves the depth short, and it must never go negative.
                depth = 0;
                return;
            }
            if (depth >= starts.Length)
                return;
            // Pre and Post pair last-in first-out, so the call ending now is the one that started
            // at this depth.
            double ms = (Stopwatch.GetTimestamp() - starts[depth]) * 1000.0 / Stopwatch.Frequency;
            // Below the threshold or while not measuring, a call costs only the two timestamps.
            if (ms < PerfConfig.AiSpikeMs.Value || !Runner.MeasuringNow)
                return;
            // Record reads game objects; an exception there is reported and does not escape into
            // the patched game method.
            try { Record(ai, ms); }
            catch (Exception e) { Runner.ReportError("spike-" + Name, e); }
        }

        private void Record(NewAIController ai, double ms)
        {
            string person = "?", goal = "-", act = "-", tier = "?";
            if (ai != null)
            {
                var h = ai.human;
                if (h != null)
                    person = h.citizenName ?? "?";
                var g = ai.currentGoal;
                if (g != null)
                    goal = g.name ?? "-";
                var a = ai.currentAction;
                if (a != null)
                    act = a.name ?? "-";
                tier = ai.tickRate.ToString();
            }
            string where = AiTimeBudget.InScheduler ? "AI queue" : AiTimeBudget.InLateUpdate ? "movement" : "other";

            Total++;
            string key = goal + " / " + act;
            ByAction.TryGetValue(key, out var cur);
            // e.g. two calls of 12 and 30 ms on one goal and action give (2, 30, 42).
            ByAction[key] = (cur.count + 1, Math.Max(cur.worst, ms), cur.totalMs + ms);
            ByContext.TryGetValue(where, out var count);
            ByContext[where] = count + 1;

            // At most eight lines per frame; Total, ByAction and ByContext still count every slow
            // call.
            if (Frame.Count < 8)
                Frame.Add($"{Name} {ms:0.0} ms  {person}  goal '{goal}'  action '{act}'  tier {tier}  via {where}");
        }

        // Clears the frame's lines and the nesting depth.
        internal void Reset()
        {
            Frame.Clear();
            depth = 0;
        }
    }

    internal static class AiSpikes
    {
        internal static readonly SpikeCatcher Tick = new SpikeCatcher("slow decision");
        internal static readonly SpikeCatcher Move = new SpikeCatcher("slow movement");

        // The movement hook is optional so it can be left off on its own. Each hook is patched by name, and a
        // failure is logged and leaves the game untouched.
        internal static void Install(HarmonyLib.Harmony harmony, bool movement)
        {
            Patch(harmony, "AITick", nameof(TickPre), nameof(TickPost));
            if (movement)
                Patch(harmony, "FrequentUpdate", nameof(MovePre), nameof(MovePost));
        }

        private static void Patch(HarmonyLib.Harmony harmony, string method, string pre, string post)
        {
            try
            {
                // The first instance method with this name is patched; Harmony passes the patched
                // object to the postfix through the __instance parameter.
                var target = HarmonyLib.AccessTools.GetDeclaredMethods(typeof(NewAIController))
                    .FirstOrDefault(m => m.Name == method && !m.IsStatic);
                if (target == null)
                {
                    Plugin.L.LogWarning($"Spike catcher: {method} not found.");
                    return;
                }
                harmony.Patch(target,
                    prefix: new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(AiSpikes), pre)),
                    postfix: new HarmonyLib.HarmonyMethod(HarmonyLib.AccessTools.Method(typeof(AiSpikes), post)));
                Plugin.L.LogInfo($"Spike catcher installed on NewAIController.{method}.");
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"Spike catcher not installed on {method}: {e.GetType().Name}: {e.Message}");
            }
        }

        public static void TickPre() { Tick.Pre(); }

        public static void TickPost(NewAIController __instance) { Tick.Post(__instance); }

        public static void MovePre() { Move.Pre(); }

        public static void MovePost(NewAIController __instance) { Move.Post(__instance); }

        // Handed to the spike being recorded and then cleared, so a quiet frame does not carry the previous spike's autopsy.
        internal static List<string> TakeFrame()
        {
            // Copied before Reset so the returned list survives the clearing.
            var r = new List<string>(Tick.Frame);
            r.AddRange(Move.Frame);
            Tick.Reset();
            Move.Reset();
            return r;
        }

        internal static void ClearFrame()
        {
            Tick.Reset();
            Move.Reset();
        }
    }

    // One row per slow second, with what the frame spent its time on. A spike row answers one bad frame;
    // this answers the other case, where the FPS counter drops for a second and then recovers, which is
    // how the 1% low breaks while the game still looks fine.
    internal static class SlowSeconds
    {
        internal static long Total;

        internal sealed class Entry
        {
            public DateTime Time;
            public double Fps;
            public double[] Phases = new double[SODPerformance.Phases.Count];
            public int VeryHigh;
            public int Visible;
            public string Top = "";
        }

        // Oldest first; the last 40 slow seconds.
        internal static readonly List<Entry> Recent = new List<Entry>();

        private static double secMs;
        private static int secFrames, secMeasured;

        internal static void ResetSession()
        {
            Recent.Clear();
            Total = 0;
        }

        internal static void AddFrame(float frameMs, bool measuring)
        {
            secMs += frameMs;
            secFrames++;
            if (measuring)
                secMeasured++;
        }

        internal static void CloseSecond()
        {
            try
            {
                if (secFrames == 0)
                    return;
                // e.g. 25 frames totalling 1000 ms average 40 ms, which is 25 fps and a slow
                // second.
                double fps = 1000.0 / (secMs / secFrames);

                // MEASURED frames only: a second spanning a switch between ON and OFF would mix two states, so only
                // whole seconds inside one state count. Slower than 45 fps counts as a slow second.
                if (secMeasured == secFrames && fps < 45)
                {
                    Total++;
                    var e = new Entry
                    {
                        Time = DateTime.Now,
                        Fps = fps,
                        VeryHigh = GameProbe.VeryHigh,
                        Visible = GameProbe.VisibleHumans
                    };
                    for (int i = 0; i < Phases.Count; i++)
                        e.Phases[i] = Phases.WindowAvg[i];
                    // Only sections averaging at least 0.5 ms, the five largest.
                    var list = Profiler.Active.Where(x => x.AvgMs >= 0.5).OrderByDescending(x => x.AvgMs).Take(5);
                    e.Top = string.Join(", ", list.Select(x => $"{x.Label.Trim()} {x.AvgMs:0.0}"));
                    Recent.Add(e);
                    // The oldest row is dropped past 40.
                    if (Recent.Count > 40)
                        Recent.RemoveAt(0);
                }
            }
            catch
            {
                return; // observation only
            }
            finally
            {
                // The counters are emptied on every path, including the early return and a caught
                // exception, so each second starts from zero.
                secMs = 0;
                secFrames = 0;
                secMeasured = 0;
            }
        }
    }
}
