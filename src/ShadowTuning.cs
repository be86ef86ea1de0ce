using System;
using System.Diagnostics;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SODPerformance;

// Two shadow tweaks, each with its own setting.
//
//  1. ShadowDistanceScale. Game.shadowFadeDistanceMultiplier is scaled by the setting, clamped
//     to 0.1 .. 1.0, so 1.0 is the game's own value. Whenever the game changes the multiplier
//     itself, that becomes the new base, and the lights re-take their fade distances through
//     LightController.UpdateFadeDistances.
//
//  2. MaxShadowUpdatesPerFrame. Game.maxUpdateDynamicShadowsPerFrame is set to the setting while
//     optimisations are on; a negative setting keeps the game's own value.
//
//  With optimisations off, both go back to the values the game last set.
internal static class ShadowTuning
{
    /// <summary>
    /// -1 and int.MinValue mean nothing has been applied yet, so the first Tick takes the live
    /// values as the game's own.
    /// </summary>
    static float gameMult = -1, appliedMult = -1;
    static int gameMaxUpdates = int.MinValue, appliedMaxUpdates = int.MinValue;

    // What the refresh itself cost, for the log and the debug window.
    internal static int LastRefreshCount;
    internal static double LastRefreshMs;

    internal static float GameMult => gameMult;
    internal static float AppliedMult => appliedMult;
    internal static int GameMaxUpdates => gameMaxUpdates;
    internal static int AppliedMaxUpdates => appliedMaxUpdates;

    internal static void Tick(bool optimizationsOn)
    {
        var g = Game.Instance;
        if (g == null) return;

        var liveMult = g.shadowFadeDistanceMultiplier;
        // Any gap over 0.0001 from what was last written counts as the game's change. For example,
        // the game sets 2.0 and scale 0.5 writes 1.0; reading 1.0 next frame keeps gameMult at
        // 2.0.
        if (appliedMult < 0 || Math.Abs(liveMult - appliedMult) > 0.0001f) gameMult = liveMult;  // the game's own change

        float scale = optimizationsOn
            ? Math.Max(0.10f, Math.Min(1.0f, PerfConfig.ShadowDistanceScale.Value))
            : 1.0f;
        float wantMult = gameMult * scale;
        // The refresh searches every LightController, so it runs only when the value actually has
        // to change.
        if (Math.Abs(liveMult - wantMult) > 0.0001f)
        {
            g.shadowFadeDistanceMultiplier = wantMult;
            RefreshLights();
        }
        // Recorded even when nothing was written, so next frame compares against it.
        appliedMult = wantMult;

        var liveUpdates = g.maxUpdateDynamicShadowsPerFrame;
        if (appliedMaxUpdates == int.MinValue || liveUpdates != appliedMaxUpdates) gameMaxUpdates = liveUpdates;

        int cap = PerfConfig.MaxShadowUpdatesPerFrame.Value;
        // A cap of 0 is applied as zero updates per frame; only a negative cap keeps the game's
        // value.
        int wantUpdates = optimizationsOn && cap >= 0 ? cap : gameMaxUpdates;
        if (liveUpdates != wantUpdates) g.maxUpdateDynamicShadowsPerFrame = wantUpdates;
        appliedMaxUpdates = wantUpdates;
    }

    // Lights take the multiplier when their fade distances are updated, so every set-up
    // LightController is asked to update them again.
    static void RefreshLights()
    {
        var sw = Stopwatch.GetTimestamp();
        int done = 0;
        try
        {
            // true includes inactive objects, so their fade distances are also up to date when
            // they are enabled.
            var all = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LightController>(), true);
            if (all != null)
                for (int i = 0; i < all.Length; i++)
                {
                    var lc = all[i]?.TryCast<LightController>();
                    if (lc == null || !lc.isSetup) continue;
                    lc.UpdateFadeDistances();
                    done++;
                }
        }
        catch (Exception e) { Runner.ReportError("shadow-refresh", e); }
        LastRefreshCount = done;
        LastRefreshMs = (Stopwatch.GetTimestamp() - sw) * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// After this, the next Tick takes whatever the game holds as its own values again.
    /// </summary>
    internal static void ResetForNewSession()
    {
        gameMult = appliedMult = -1;
        gameMaxUpdates = appliedMaxUpdates = int.MinValue;
    }
}
