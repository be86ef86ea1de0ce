using System;

namespace SODPerformance;

// Frame-time statistics. A ring of the most recent frames gives a live mean, 99th percentile and
// worst frame for the overlay; while measuring, every frame also goes into a histogram kept
// separately for each optimisation state, from which percentiles for that state are read.
internal static class FrameStats
{
    const int RingSize = 600;       // about 10 seconds at 60 fps
    const float BinMs = 0.25f;      // width of one histogram bin
    /// <summary>
    /// 2000 bins of 0.25 ms make 500 ms.
    /// </summary>
    const int Bins = 2000;          // 0-500 ms, the last bin also takes everything above

    static readonly float[] ring = new float[RingSize];
    static readonly float[] sortBuf = new float[RingSize];
    /// <summary>
    /// state must be 0 or 1.
    /// </summary>
    static readonly int[][] hist = { new int[Bins], new int[Bins] };   // by OptState
    static int ringCount, ringPos;

    // Per optimisation state.
    internal static readonly long[] Frames = new long[2];
    internal static readonly double[] SumMs = new double[2];
    internal static readonly float[] WorstMs = new float[2];

    internal static float AvgMs;                       // over the last RingSize frames
    internal static float P99Ms;                       // over the last RingSize frames
    internal static float WorstWindowMs;               // over the last RingSize frames

    internal static void ResetSession()
    {
        for (int s = 0; s < 2; s++)
        {
            Frames[s] = 0;
            SumMs[s] = 0;
            WorstMs[s] = 0;
            Array.Clear(hist[s], 0, hist[s].Length);
        }
    }

    internal static void Add(float ms, bool measuring, int state)
    {
        // Zero, negative and NaN times go into neither the ring nor the histogram.
        if (ms <= 0 || float.IsNaN(ms)) return;

        ring[ringPos] = ms;
        ringPos = (ringPos + 1) % RingSize;
        if (ringCount < RingSize) ringCount++;

        if (!measuring) return;

        Frames[state]++;
        SumMs[state] += ms;
        if (ms > WorstMs[state]) WorstMs[state] = ms;
        // A 16.7 ms frame lands in bin 66, which covers 16.5 to 16.75 ms.
        int bin = (int)(ms / BinMs);
        if (bin >= Bins) bin = Bins - 1;
        hist[state][bin]++;
    }

    // One copy and sort of the ring per call.
    internal static void ComputeWindow()
    {
        if (ringCount == 0) return;
        double sum = 0;
        float worst = 0;
        // The ring fills from index 0 before it wraps, so the first ringCount slots are always
        // filled.
        for (int i = 0; i < ringCount; i++)
        {
            float v = ring[i];
            sortBuf[i] = v;
            sum += v;
            if (v > worst) worst = v;
        }
        Array.Sort(sortBuf, 0, ringCount);
        AvgMs = (float)(sum / ringCount);
        // With 600 frames, this reads index 594. With 50 frames, 49.5 truncates to 49, the worst
        // frame.
        P99Ms = sortBuf[Math.Min(ringCount - 1, (int)(ringCount * 0.99f))];
        WorstWindowMs = worst;
    }

    internal static float Percentile(int state, double p)
    {
        long n = Frames[state];
        if (n == 0) return 0;
        // For example, n = 1000 and p = 0.99 give target 990, and the bin in which the running
        // count reaches 990 is returned.
        long target = (long)Math.Ceiling(n * p);
        long seen = 0;
        var h = hist[state];
        for (int i = 0; i < Bins; i++)
        {
            seen += h[i];
            // This returns the bin's midpoint, so the result is within 0.125 ms of the bin's
            // frames.
            if (seen >= target) return (i + 0.5f) * BinMs;
        }
        return Bins * BinMs;
    }

    internal static double AvgFor(int state) => Frames[state] == 0 ? 0 : SumMs[state] / Frames[state];
}
