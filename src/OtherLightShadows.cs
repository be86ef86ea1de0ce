using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SODPerformance;

// Lights that no LightController owns are never given fade distances by the game. While
// optimisations are on and OtherLightShadowDistance is above 0, each such shadow-casting,
// non-directional light has its HDRP shadow fade distance lowered to that value; lights already
// within it are left alone. With the setting off, every light gets its original distance back.
// The scene is scanned every 20 seconds, or at once when the setting changes.
internal static class OtherLightShadows
{
    sealed class Entry
    {
        public HDAdditionalLightData Hd;
        public float Original;
        /// <summary>
        /// -1 makes the first scan write the target, unless the target is within 0.01 of -1.
        /// </summary>
        public float Applied = -1;
        public string Group;
    }

    /// <summary>
    /// Keyed by the Light's native pointer.
    /// </summary>
    static readonly Dictionary<nint, Entry> tracked = new Dictionary<nint, Entry>();
    static float nextScan;
    static bool appliedOn;
    static float appliedCap = -1;

    internal static int Tracked, Capped;       // lights tracked, and of those the ones lowered to the cap
    internal static double LastScanMs;

    internal static void Tick(bool optimizationsOn, float now)
    {
        float want = PerfConfig.OtherLightShadowDistance.Value;
        bool wantOn = optimizationsOn && want > 0;
        // A scan runs only after 20 seconds, on an on/off change, or when the cap moves by 0.001
        // or more.
        if (now < nextScan && wantOn == appliedOn && Math.Abs(want - appliedCap) < 0.001f) return;
        nextScan = now + 20f;
        appliedOn = wantOn;
        appliedCap = want;
        Scan(wantOn, want);
    }

    static void Scan(bool want, float cap)
    {
        var sw = Stopwatch.GetTimestamp();
        try
        {
            // Lights owned by a LightController get their fade distances from the game,
            // through ShadowTuning's refresh, so they are left out here.
            var covered = new HashSet<nint>();
            // Without includeInactive, both searches skip inactive objects.
            var lcs = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LightController>());
            if (lcs != null)
                for (int i = 0; i < lcs.Length; i++)
                {
                    var lc = lcs[i]?.TryCast<LightController>();
                    var l = lc?.lightComponent;
                    if (l != null) covered.Add(l.Pointer);
                }

            var ls = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Light>());
            int capped = 0;
            if (ls != null)
                for (int i = 0; i < ls.Length; i++)
                {
                    try
                    {
                        var l = ls[i]?.TryCast<Light>();
                        if (l == null) continue;
                        var p = l.Pointer;
                        if (covered.Contains(p)) continue;

                        Entry e;
                        // An entry whose HDAdditionalLightData is gone is dropped, so a light now
                        // at that pointer is taken fresh.
                        if (tracked.TryGetValue(p, out e) && e.Hd == null) { tracked.Remove(p); e = null; }
                        if (e == null)
                        {
                            // Directional lights, and lights that cast no shadows, are left alone.
                            if (l.type == LightType.Directional || l.shadows == LightShadows.None) continue;
                            var hd = l.GetComponent<HDAdditionalLightData>();
                            if (hd == null) continue;
                            string parent = l.transform.parent != null ? l.transform.parent.name : "-";
                            e = new Entry
                            {
                                Hd = hd,
                                Original = hd.shadowFadeDistance,
                                Group = $"{l.type} '{Clean(l.gameObject.name)}' under '{Clean(parent)}'",
                            };
                            tracked[p] = e;
                        }

                        // Never raised, only lowered to the cap.
                        float target = want ? Math.Min(e.Original, cap) : e.Original;
                        // Written only when the target moves by more than 0.01 from the last
                        // write.
                        if (Math.Abs(e.Applied - target) > 0.01f) { e.Hd.shadowFadeDistance = target; e.Applied = target; }
                        if (want && e.Original > cap) capped++;
                    }
                    catch (Exception e) { Runner.ReportError("other-light", e); }
                }
            // Includes entries for lights not found in this scan.
            Tracked = tracked.Count;
            Capped = capped;
        }
        catch (Exception e) { Runner.ReportError("other-light-shadows", e); }
        LastScanMs = (Stopwatch.GetTimestamp() - sw) * 1000.0 / Stopwatch.Frequency;
    }

    // Unity names an instantiated prefab "name(Clone)", cut at the bracket.
    internal static string Clean(string n)
    {
        if (string.IsNullOrEmpty(n)) return "?";
        int b = n.IndexOf('(');
        // "Lamp(Clone)" becomes "Lamp". A name starting with '(' is kept whole.
        return (b > 0 ? n.Substring(0, b) : n).Trim();
    }

    internal static IEnumerable<(string name, int count, float avgFade)> Groups()
    {
        // Largest groups first. The average is over the original distances, not the applied ones.
        foreach (var g in tracked.Values.GroupBy(e => e.Group).OrderByDescending(g => g.Count()))
            yield return (g.Key, g.Count(), g.Average(e => e.Original));
    }
}
