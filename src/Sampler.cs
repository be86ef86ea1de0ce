using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SODPerformance;

// The sampling profiler lives in the native helper: it samples the main thread's call stack on
// its own thread and keeps the counts. This side gives it the main thread and the interval, and
// copies its summary into the report.
internal static class Sampler
{
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadId();

    internal static bool Running;
    internal static string Status = "not started";

    // The OS id of the game's main thread; 0 until captured (and off Windows).
    private static uint mainThreadId;
    private static unsafe delegate* unmanaged[Cdecl]<byte*, int, int> pReport;

    /// <summary>Must run on the game's main thread.</summary>
    internal static void CaptureMainThread()
    {
        if (OperatingSystem.IsWindows()) mainThreadId = GetCurrentThreadId();
    }

    internal static unsafe void Start()
    {
        try
        {
            if (!Native.Load()) { Off(Native.Error); return; }
            if (mainThreadId == 0) { Off("main thread not captured"); return; }
            var start = (delegate* unmanaged[Cdecl]<uint, int, int>)Native.Export(NativeExports.SamplerStart);
            var report = (delegate* unmanaged[Cdecl]<byte*, int, int>)Native.Export(NativeExports.SamplerReport);
            int interval = Math.Max(250, PerfConfig.SamplingIntervalUs.Value);
            int rc = start(mainThreadId, interval);
            if (rc != 0) { Off("helper refused (code " + rc + ")"); return; }
            pReport = report;
            Running = true;
            Status = "sampling the main thread every " + interval + " µs";
            Plugin.L.LogInfo("Sampling profiler: " + Status + ".");
        }
        catch (Exception e) { Off(e.GetType().Name + ": " + e.Message); }
    }

    private static void Off(string reason)
    {
        Status = "off: " + reason;
        Plugin.L.LogInfo("Sampling profiler " + Status);
    }

    internal static unsafe void AppendReport(StringBuilder sb)
    {
        if (!Running)
        {
            sb.AppendLine(PerfConfig.SamplingProfiler.Value
                ? "Sampling profiler " + Status
                : "Sampling profiler off (setting Profiler.SamplingProfiler is false; needs Windows and sodsampler.native).");
            return;
        }
        // The first call asks for the length, the second copies the text.
        int n = pReport(null, 0);
        if (n <= 0) { sb.AppendLine("No samples yet."); return; }
        var buf = new byte[n];
        fixed (byte* p = buf) n = Math.Min(n, pReport(p, n));
        sb.AppendLine(Encoding.UTF8.GetString(buf, 0, Math.Max(0, n)).TrimEnd());
    }
}
