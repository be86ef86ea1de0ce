/*
 * Reads the game's singletons into static fields for the log and the debug window, and watches for
 * a session change. Sample copies tier list sizes, queue and shadow counters, citizen and light
 * counts and the time speed. A singleton that is null leaves its fields at their last values,
 * except HasCity and Citizens. CheckSession compares the CitizenBehaviour pointer with the last
 * one seen and, when it differs, has the other components drop their per-session state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SODPerformance;

// Readings of the game's own state, gathered for the log and the debug window.
internal static class GameProbe
{
    internal static bool HasCity;
    internal static int VeryHigh, High, Medium, Low, VeryLow;
    internal static int Queue, Backlog, Executed;
    internal static int VisibleHumans, Citizens;
    internal static int LightsTracked, LightsCulled, LightsNotCulled, LightChecks;
    internal static int ShadowQueue;          // CitizenBehaviour.lightUpdateQueue.Count
    internal static int LastShadowsUpdated;   // Game.lastShadowsUpdatedCount
    internal static int MaxShadowUpdates;
    internal static float ShadowFadeMult;

    /// <summary>
    /// Starts at zero, so the first call that finds a CitizenBehaviour counts as a change and runs
    /// the resets.
    /// </summary>
    static nint lastCitizenBehaviour = IntPtr.Zero;

    internal static bool IsPlaying()
    {
        var sd = SessionData.Instance;
        return sd != null && sd.play;
    }

    internal static float TimeMultiplierNow()
    {
        var sd = SessionData.Instance;
        // With no session data this returns 1, so a caller that multiplies by it gets its value
        // unchanged.
        return sd != null ? sd.currentTimeMultiplier : 1f;
    }

    internal static float TimeMult = 1f;
    internal static string TimeSpeed = "-";

    // A new CitizenBehaviour instance means a new session, so the per-session state starts over.
    internal static void CheckSession()
    {
        var cb = CitizenBehaviour.Instance;
        // A missing instance maps to zero, so going from a city to none also counts as a change
        // and runs the resets.
        var p = cb == null ? IntPtr.Zero : cb.Pointer;
        if (p != lastCitizenBehaviour)
        {
            lastCitizenBehaviour = p;
            AiGovernor.ResetForNewSession();
            RoomHideDefer.Reset();
            BreakerLookup.Reset();
            LightBudget.ResetForNewSession();
            ShadowTuning.ResetForNewSession();
        }
    }

    internal static void Sample()
    {
        // An exception stops the sample where it happened, so every field after that point keeps
        // its previous value.
        try
        {
            var cb = CitizenBehaviour.Instance;
            HasCity = cb != null;
            if (HasCity)
            {
                VeryHigh = Count(cb.veryHighTickRate);
                High = Count(cb.highTickRate);
                Medium = Count(cb.mediumTickRate);
                Low = Count(cb.lowTickRate);
                VeryLow = Count(cb.veryLowTickRate);
                Queue = Count(cb.updateList);
                Backlog = cb.aiTickBacklog;
                Executed = cb.executionsThisFrame;
                VisibleHumans = cb.visibleHumans;
                ShadowQueue = Count(cb.lightUpdateQueue);
            }

            var g = Game.Instance;
            if (g != null)
            {
                LastShadowsUpdated = g.lastShadowsUpdatedCount;
                MaxShadowUpdates = g.maxUpdateDynamicShadowsPerFrame;
                ShadowFadeMult = g.shadowFadeDistanceMultiplier;
            }

            var cd = CityData.Instance;
            // Unlike the other readings, the citizen count drops to 0 when there is no city data.
            Citizens = cd != null ? Count(cd.citizenDirectory) : 0;

            var lcc = LightCullingController.Instance;
            if (lcc != null)
            {
                LightsTracked = Count(lcc.lightsToCheck);
                LightsCulled = Count(lcc.culledLights);
                LightsNotCulled = Count(lcc.notCulled);
                LightChecks = lcc.lightsToCheckPerFrame;
            }

            var sd = SessionData.Instance;
            if (sd != null)
            {
                TimeMult = sd.currentTimeMultiplier;
                TimeSpeed = sd.currentTimeSpeed.ToString();
            }
        }
        catch (Exception e) { Runner.ReportError("sample", e); }
    }

    /// <summary>
    /// A null list counts as empty, so a missing list reads as 0 rather than throwing.
    /// </summary>
    static int Count<T>(Il2CppSystem.Collections.Generic.List<T> list) => list != null ? list.Count : 0;
}
