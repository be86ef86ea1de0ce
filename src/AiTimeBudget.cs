using System;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SODPerformance;

// Times the AI ticks that run while CitizenBehaviour.Update schedules them, against the
// configured per-frame budget. When the scheduler finishes, CitizenBehaviour.AITicksPerFrame
// is put back to the game's own value if it was changed during the frame, so anything reading
// the field afterwards sees no difference from the game running without the plugin.
internal static class AiTimeBudget
{
    // True only while CitizenBehaviour.Update runs, i.e. while the scheduler is ticking AI.
    internal static bool InScheduler;
    // True only while CitizenBehaviour.LateUpdate's body runs.
    internal static bool InLateUpdate;

    /// <summary>
    /// Copied into the per-frame state only when the scheduler starts, so changing it mid-frame
    /// takes effect from the next CitizenBehaviour.Update.
    /// </summary>
    internal static bool EnabledNow;

    static bool active;          // the budget applies to this frame
    static bool cut;             // we changed the limit and must restore it
    static int restore;
    static CitizenBehaviour cb;
    static long tickStart;       // timestamp of the outermost AiTick of the current tick
    static int depth;            // ticks can run inside ticks, so count rather than flag
    static double spentMs;       // time spent in ticks, this frame
    internal static double LastSpentMs;   // what the last scheduler run cost in total, for the overlay

    internal static long WindowCuts;           // frames cut short, since the last report
    internal static readonly long[] SesCuts = new long[2]; // per session

    internal static bool Installed;
    internal static string Status = "";

    internal static void Install(Harmony harmony)
    {
        try
        {
            // First throws when a method is not found; the catch below leaves the plugin running
            // without the budget.
            var update = AccessTools.GetDeclaredMethods(typeof(CitizenBehaviour))
                .First(m => m.Name == "Update" && m.GetParameters().Length == 0);
            var late = AccessTools.GetDeclaredMethods(typeof(CitizenBehaviour))
                .First(m => m.Name == "LateUpdate" && m.GetParameters().Length == 0);
            var tick = AccessTools.GetDeclaredMethods(typeof(NewAIController))
                .First(m => m.Name == "AITick" && !m.IsStatic);

            // If a later Patch throws, the earlier patches stay applied but Installed stays false.
            harmony.Patch(update, prefix: H("SchedPrefix"), postfix: H("SchedPostfix"));
            harmony.Patch(late, prefix: H("LatePrefix"), postfix: H("LatePostfix"));
            harmony.Patch(tick, prefix: H("TickPrefix"), postfix: H("TickPostfix"));
            Installed = true;
            Plugin.L.LogInfo($"AI time budget installed ({PerfConfig.AiFrameBudgetMs.Value} ms per frame).");
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"AI time budget not installed: {e.GetType().Name}: {e.Message}");
        }
    }

    static HarmonyMethod H(string name) => new HarmonyMethod(AccessTools.Method(typeof(AiTimeBudget), name));

    public static void SchedPrefix(CitizenBehaviour __instance)
    {
        InScheduler = true;
        // Every scheduler run starts from zero, so no frame inherits nesting, time or a pending
        // restore from the one before.
        depth = 0;
        spentMs = 0;
        cut = false;
        active = EnabledNow;
        // The instance is kept only while the budget applies, and the postfix restores the limit
        // only through it.
        cb = active ? __instance : null;
    }

    public static void SchedPostfix()
    {
        // Put the limit back whether or not the tick in progress finished on its own,
        // so anything reading the value afterwards never sees a number that is not the game's own.
        if (cut && cb != null)
        {
            try { cb.AITicksPerFrame = restore; }
            catch (Exception e) { Runner.ReportError("ai-budget-restore", e); }
        }
        LastSpentMs = spentMs;
        InScheduler = false;
        active = false;
        cut = false;
        cb = null;
        depth = 0;
    }

    // Ticks can nest, so only the outermost AITick inside the scheduler is timed.
    public static void TickPrefix()
    {
        // AITick calls outside the scheduler are neither timed nor counted in depth.
        if (!InScheduler) return;
        // Post-increment: only the step from depth 0 to 1 takes a timestamp, so nested calls at
        // depth 1 and above leave tickStart alone.
        if (depth++ == 0)
            tickStart = Stopwatch.GetTimestamp();
    }

    // What Status says; constants, so a tick allocates nothing.
    const string StatusOff = "off this frame";
    const string StatusWithin = "within budget";
    const string StatusCut = "stopped the AI queue early";

    public static void TickPostfix()
    {
        // Only the outermost tick started inside the scheduler ends a timed span.
        if (!InScheduler || depth == 0) return;
        if (--depth > 0) return;
        spentMs += (Stopwatch.GetTimestamp() - tickStart) * 1000.0 / Stopwatch.Frequency;
        if (!active || cb == null) { Status = StatusOff; return; }
        if (cut) return;
        if (spentMs < PerfConfig.AiFrameBudgetMs.Value) { Status = StatusWithin; return; }
        try
        {
            // The scheduler runs while executionsThisFrame < AITicksPerFrame and counts this
            // decision after it returns, so a limit of the decisions run before this one stops it
            // after this one; never below 1. When this was the last one anyway, nothing is cut.
            int before = cb.executionsThisFrame;
            int current = cb.AITicksPerFrame;
            if (before + 1 >= current) { Status = StatusWithin; return; }
            int limit = Math.Max(1, before);
            restore = current;
            cb.AITicksPerFrame = limit;
            cut = true;
            WindowCuts++;
            SesCuts[Runner.OptimizationsOn ? 1 : 0]++;
            Status = StatusCut;
        }
        catch (Exception e) { Runner.ReportError("ai-budget-cut", e); }
    }

    public static void LatePrefix() => InLateUpdate = true;
    public static void LatePostfix() => InLateUpdate = false;

    // A session can end with the scheduler stopped, so neither flag can be left set.
    internal static void FrameReset()
    {
        InScheduler = false;
        InLateUpdate = false;
        active = false;
        cut = false;
        cb = null;
        depth = 0;
    }
}
