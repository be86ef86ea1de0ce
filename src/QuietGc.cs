/*
 * Forces IL2CPP heap collections while gameplay is stopped, and measures the allocation rate. With
 * a city loaded and the feature on, Tick collects once per pause after 0.75 seconds paused, and
 * every 20 seconds while fast-forwarding. Sample reads heap megabytes and the gen-0 collection
 * count. It sums growth only across intervals without a collection, and Rate divides those sums.
 */
using System.Diagnostics;
using Il2CppInterop.Runtime;
using UnityEngine.Profiling;

namespace SODPerformance
{
    /// <summary>
    /// Collects the managed heap once the game has been paused for a moment, and periodically while
    /// fast-forwarding, so collections land while the world is not moving. Also samples heap use to
    /// estimate the allocation rate.
    /// </summary>
    internal static class QuietGc
    {
        internal static int Collections;
        internal static double LastMs;
        internal static double WorstMs;
        internal static long UsedAfterGcMb = -1L;
        internal static double AllocMbMeasured;
        internal static double AllocSeconds;

        private static bool doneThisPause;
        private static float pausedSince = -1f;
        /// <summary>
        /// Starts far in the past, so the first fast-forward tick collects at once.
        /// </summary>
        private static float lastQuietGc = -100f;
        private static long lastUsed = -1L;
        private static int lastCount = -1;
        private static float lastSampleAt;

        internal static void Tick(bool optimizationsOn, bool hasCity, bool playing, bool fastForward, float now)
        {
            // Any disabling condition also forgets the pause start, so a later pause times its
            // 0.75 seconds afresh.
            if (!optimizationsOn || !PerfConfig.QuietGc.Value || !hasCity || GcStats.Broken)
            {
                pausedSince = -1f;
                return;
            }
            if (!playing)
            {
                if (pausedSince < 0f)
                    pausedSince = now;
                // Example: paused at now = 10, the collection happens on the first tick at or
                // after 10.75. doneThisPause then blocks a second one until play resumes.
                if (!doneThisPause && now - pausedSince >= 0.75f)
                {
                    doneThisPause = true;
                    Collect(now);
                }
            }
            else
            {
                pausedSince = -1f;
                doneThisPause = false;
                // Fast-forwarding allocates far more than the pause allowance covers.
                if (fastForward && now - lastQuietGc >= 20f)
                    Collect(now);
            }
        }

        private static void Collect(float now)
        {
            try
            {
                // Stamped before collecting, so a failed attempt also waits 20 seconds before the
                // next fast-forward collection.
                lastQuietGc = now;
                long t = Stopwatch.GetTimestamp();
                IL2CPP.il2cpp_gc_collect(0);
                LastMs = (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
                if (LastMs > WorstMs)
                    WorstMs = LastMs;
                Collections++;
            }
            catch (Exception e)
            {
                Runner.ReportError("quiet-gc", e);
            }
        }

        internal static void Sample(bool measuring, float now)
        {
            try
            {
                // Integer division gives whole megabytes, so growth under 1 MB between two samples
                // reads as zero.
                long used = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() / (1024L * 1024L);
                int count = Il2CppSystem.GC.CollectionCount(0);
                if (lastCount >= 0 && count != lastCount)
                    UsedAfterGcMb = used;
                // Only intervals that contain no collection, so the drop after a collection is not counted.
                if (measuring && lastUsed >= 0 && count == lastCount && used >= lastUsed)
                {
                    // Example: 300 MB then 304 MB with an unchanged collection count adds 4 MB and
                    // the seconds between the two samples.
                    AllocMbMeasured += used - lastUsed;
                    AllocSeconds += now - lastSampleAt;
                }
                lastUsed = used;
                lastCount = count;
                lastSampleAt = now;
            }
            catch
            {
            }
        }

        internal static string Rate => AllocSeconds >= 5 ? $"{AllocMbMeasured / AllocSeconds:0.0} MB/s" : "-";
    }
}
