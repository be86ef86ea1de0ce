using System;
using System.Diagnostics;

namespace SODPerformance;

// Calls CleanupController.TrashUpdate from here once the trash list is more than ten items over
// the game's limit of 250, at most once every ten seconds while playing, and records what each
// call cost and removed. The removing itself is the game's own code.
internal static class TrashTrickle
{
    const int GameLimit = 250;
    static float next;

    internal static int Calls, LastRemoved, TotalRemoved;
    internal static double LastMs, WorstMs;

    internal static void Tick(bool optimizationsOn, bool playing, float now)
    {
        if (!optimizationsOn || !playing || !PerfConfig.TrashTrickle.Value || now < next) return;
        // Set before the list is checked, so a list under the limit is also looked at only every
        // ten seconds.
        next = now + 10f;   // at most once every ten seconds
        try
        {
            var c = CleanupController.Instance;
            var trash = c?.trash;
            // Only once the list is more than ten over the game's limit.
            if (trash == null || trash.Count <= GameLimit + 10) return;
            var sw = Stopwatch.GetTimestamp();
            c.TrashUpdate();
            LastMs = (Stopwatch.GetTimestamp() - sw) * 1000.0 / Stopwatch.Frequency;
            if (LastMs > WorstMs) WorstMs = LastMs;
            Calls++;
            LastRemoved = c.trashRemovedLastUpdate;
            TotalRemoved += Math.Max(0, LastRemoved);  // negative values are not counted
        }
        catch (Exception e) { Runner.ReportError("trash-trickle", e); }
    }
}
