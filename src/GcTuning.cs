using System;
using UnityEngine.Scripting;

namespace SODPerformance;

// Sets the incremental garbage collector's time slice from the GcSliceMs setting while
// optimisations are on, and puts back the value it found otherwise. The game's value is
// captured at run time rather than written down here.
internal static class GcTuning
{
    static ulong original;
    static bool captured;
    static ulong applied;

    internal static void Tick(bool optimizationsOn)
    {
        try
        {
            // Only the incremental collector has a time slice.
            if (!GarbageCollector.isIncremental) return;

            var live = GarbageCollector.incrementalTimeSliceNanoseconds;
            // Someone else, or a mod, changed it: that is the new value to come back to, not the
            // stale one to fight with.
            if (!captured || live != applied) { original = live; captured = true; }

            float ms = PerfConfig.GcSliceMs.Value;
            // For example, 2.5 ms becomes 2,500,000 ns. A setting of 0 or below restores the
            // captured value.
            ulong want = optimizationsOn && ms > 0 ? (ulong)(ms * 1_000_000f) : original;
            if (live != want) GarbageCollector.incrementalTimeSliceNanoseconds = want;
            applied = want;
        }
        catch (Exception e) { Runner.ReportError("gc-slice", e); }
    }

    internal static ulong Original => original;
}
