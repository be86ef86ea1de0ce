using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SODPerformance;

// While CitizenBehaviour.LateUpdate runs, its frequentTickCounter is swapped for a stand-in value
// that keeps the real one's last digit but is a multiple of neither 11 nor 17. Afterwards the real
// counter is put back, advanced the way LateUpdate advanced the stand-in, and the FrequentUpdates
// for the two tiers are run here instead, one slice of the citizen directory per frame, so the
// work is spread over frames rather than falling due all at once.
internal static class MovementStagger
{
    // Whether the stagger applies to the next LateUpdate.
    internal static bool EnabledNow;
    internal static bool Installed;

    static bool active;
    static int realCounter, fakeCounter;     // what the stagger read, and gave LateUpdate
    static CitizenBehaviour cb;

    // What the current window actually did, and the last complete one, for the overlay.
    internal static long WindowUpdates;      // FrequentUpdates run, summed over the window
    internal static long WindowTicks;        // frames that ran slices
    internal static double WindowMaxMs;      // the most any one frame spent
    internal static long UpdatesLastSecond, TicksLastSecond;  // the most recent complete window
    internal static double MaxMsLastSecond;

    internal static void Install(Harmony harmony)
    {
        try
        {
            var late = AccessTools.GetDeclaredMethods(typeof(CitizenBehaviour))
                .First(m => m.Name == "LateUpdate" && m.GetParameters().Length == 0);
            // Priority 800 is above Harmony's default of 400, so this prefix and postfix run
            // before default-priority patches on LateUpdate.
            harmony.Patch(late,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(MovementStagger), nameof(Prefix))) { priority = 800 },
                postfix: new HarmonyMethod(AccessTools.Method(typeof(MovementStagger), nameof(Postfix))) { priority = 800 });
            Installed = true;
            Plugin.L.LogInfo("Movement stagger installed.");
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"Movement stagger not installed: {e.GetType().Name}: {e.Message}");
        }
    }

    public static void Prefix(CitizenBehaviour __instance)
    {
        // Cleared first, so a skipped or failed prefix never lets the postfix write the counter.
        active = false;
        if (!EnabledNow || __instance == null) return;
        try
        {
            cb = __instance;
            realCounter = cb.frequentTickCounter;
            fakeCounter = FakeFor(realCounter);
            cb.frequentTickCounter = fakeCounter;
            active = true;
        }
        catch (Exception e) { Runner.ReportError("stagger-pre", e); }
    }

    public static void Postfix()
    {
        if (!active) return;
        active = false;
        try
        {
            // LateUpdate advanced the stand-in by one as usual: advance the real counter the same
            // way, wrapping after 1500, and run this frame's slices here. Otherwise leave it as it was.
            bool untouched = cb.frequentTickCounter == fakeCounter + 1;
            int next = untouched ? realCounter + 1 >= 1501 ? 1 : realCounter + 1 : realCounter;
            cb.frequentTickCounter = next;
            // The slices get the value from before the increment.
            if (untouched) RunSlices(realCounter);
        }
        catch (Exception e) { Runner.ReportError("stagger-post", e); }
        finally { cb = null; }
    }

    // A value with the same last digit as the real counter that is a multiple of neither 11 nor 17.
    internal static int FakeFor(int real)
    {
        // Keeps the digit non-negative. For -7, C# gives -7 % 10 = -7, then +10 and % 10 give 3.
        int mod = ((real % 10) + 10) % 10;
        for (int i = 1; i < 140; i++)
        {
            int v = mod + 10 * i;
            // For a digit of 1, 11 is rejected and 21 is returned.
            if (v % 11 != 0 && v % 17 != 0) return v;
        }
        return 13; // unreachable: these values cannot all be multiples of 11 or 17
    }

    static void RunSlices(int phase)
    {
        var t0 = Stopwatch.GetTimestamp();
        int ran = 0;
        var citizens = CityData.Instance?.citizenDirectory;
        // With no directory, this frame adds nothing to the window figures.
        if (citizens == null) return;
        int n = citizens.Count;
        ran += Slice(citizens, n, phase, 17, NewAIController.AITickRate.Medium);
        ran += Slice(citizens, n, phase, 11, NewAIController.AITickRate.Low);
        double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        WindowUpdates += ran; WindowTicks++;
        if (ms > WindowMaxMs) WindowMaxMs = ms;
    }

    // Every period-th citizen, offset by the phase, that is not visible and whose AI is enabled
    // and at this tier, gets its FrequentUpdate.
    static int Slice(Il2CppSystem.Collections.Generic.List<Citizen> list, int n, int phase,
        int period, NewAIController.AITickRate tier)
    {
        int ran = 0;
        // The start index goes down by one as the phase goes up. Phase 33 with period 17 starts at
        // 1, and phase 34 starts at 0. Over 17 consecutive phases, every index is visited once.
        for (int i = (-phase % period + period) % period; i < n; i += period)
        {
            var c = list[i];
            // Visible citizens are skipped.
            if (c == null || c.visible) continue;
            var ai = c.ai;
            if (ai == null || !ai.enabled || ai.tickRate != tier) continue;
            ai.FrequentUpdate();
            ran++;
        }
        return ran;
    }

    // Keeps the last window's figures for the overlay and clears them for the next.
    internal static void CloseWindow()
    {
        UpdatesLastSecond = WindowUpdates; TicksLastSecond = WindowTicks; MaxMsLastSecond = WindowMaxMs;
        WindowUpdates = WindowTicks = 0; WindowMaxMs = 0;
    }
}
