/*
 * Builds and draws an on-screen statistics panel with Unity's immediate-mode GUI. Rebuild reads
 * many static counters from other classes, formats them as rich text in a shared StringBuilder,
 * and caches the resulting string and its line count in static fields. Draw, called during GUI
 * events, only paints that cached text, so the panel shows whatever the last Rebuild produced.
 * When the panel is hidden, Draw instead paints a one-line notice until a deadline. Both label
 * styles are created lazily on the first repaint that needs them, because GUI.skin is only usable
 * inside GUI code.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace SODPerformance
{
    internal static class Overlay
    {
        /// <summary>
        /// Style for the full panel; it stays null until the first visible repaint creates it.
        /// </summary>
        private static GUIStyle style;
        private static GUIStyle toastStyle;
        /// <summary>
        /// Cached output of Rebuild. The defaults of "" and 1 let Draw run before any Rebuild,
        /// giving an empty box 1*17+14 = 31 px tall.
        /// </summary>
        private static string text = "";
        private static int lineCount = 1;

        /// <summary>
        /// One builder is reused and cleared on every Rebuild. It starts with room for 2048
        /// characters and grows if a rebuild needs more.
        /// </summary>
        private static readonly StringBuilder sb = new StringBuilder(2048);

        /// <summary>
        /// Each section ends its own lines with '\n'. Conditional sections are left out entirely,
        /// so the number of lines varies from call to call.
        /// </summary>
        internal static void Rebuild()
        {
            sb.Clear();
            string state = Runner.OptimizationsOn ? "<color=#7CFC00>ON</color>" : "<color=#FF6060>OFF</color>";
            sb.Append("<b>SOD Performance ").Append(Plugin.Version).Append("</b>   optimizations ").Append(state);
            if (Runner.AutoAB)
            {
                // The remaining A/B time is clamped at zero so an overdue switch reads 0, and the
                // "0" format rounds it to whole seconds.
                sb.Append(" <color=#AAAAAA>(auto A/B, switch in ")
                  .Append(Math.Max(0f, Runner.ABRemaining).ToString("0"))
                  .Append(" s)</color>");
            }
            if (Runner.FastForwardNow)
            {
                sb.Append(" <color=#FFD060>fast-forward: not measured</color>");
            }
            sb.Append("   <color=#AAAAAA>")
              .Append(PerfConfig.OverlayKey.Value).Append(" hide · ")
              .Append(PerfConfig.ReportKey.Value).Append(" report · ")
              .Append(PerfConfig.ToggleKey.Value).Append(" A/B</color>\n");

            // avgMs is read once and reused at the end for the share-of-frame figure. FPS is
            // 1000/avgMs, so 16.7 ms gives 59.9; a zero average prints "-" instead of dividing by
            // zero.
            float avgMs = FrameStats.AvgMs;
            // The 1% low converts the 99th-percentile frame time to fps; for example 25 ms gives
            // 40 fps. It has the same zero guard.
            sb.Append("FPS <b>").Append(avgMs > 0f ? (1000f / avgMs).ToString("0.0") : "-")
              .Append("</b>   ").Append(avgMs.ToString("0.0")).Append(" ms avg   1% low ")
              .Append(FrameStats.P99Ms > 0f ? (1000f / FrameStats.P99Ms).ToString("0") : "-")
              .Append(" fps   worst ").Append(FrameStats.WorstWindowMs.ToString("0"))
              .Append(" ms  <color=#AAAAAA>(last ~10 s)</color>\n");
            sb.Append("Frame: scripts ").Append(Phases.WindowAvg[Phases.Scripts].ToString("0.0"))
              .Append(" · render ").Append(Phases.WindowAvg[Phases.Render].ToString("0.0"))
              .Append(" · physics ").Append(Phases.WindowAvg[Phases.Physics].ToString("0.0"))
              .Append(" · wait ").Append(Phases.WindowAvg[Phases.Wait].ToString("0.0")).Append(" ms\n");

            // Stutter counts are indexed by optimization state: slot 0 is shown as OFF and slot 1
            // as ON.
            sb.Append("GC ").Append(GcStats.PerMinute).Append("/min · heap ")
              .Append(GcStats.HeapUsedMb).Append('/').Append(GcStats.HeapSizeMb)
              .Append(" MB · incremental ").Append(GcStats.Incremental ? "yes" : "no")
              .Append("   Stutters >").Append(PerfConfig.SpikeThresholdMs.Value.ToString("0")).Append(" ms: OFF ")
              .Append(Spikes.SesCount[0]).Append(" / ON ").Append(Spikes.SesCount[1]);
            // The last stutter cause is appended only when it is non-empty.
            if (Spikes.LastCause.Length > 0)
            {
                sb.Append("  <color=#AAAAAA>last: ").Append(Spikes.LastCause).Append("</color>");
            }
            sb.Append('\n');

            // The CPU line appears only on machines where V-Cache was detected.
            if (CpuPlacement.HasVCache)
            {
                sb.Append("CPU: ").Append(CpuPlacement.Applied ? "<color=#7CFC00>on V-Cache cores</color>" : "all cores")
                  .Append(" <color=#AAAAAA>(main thread on V-Cache: before ")
                  .Append(CpuPlacement.Percent(0)).Append(")</color>\n");
            }

            sb.Append("Room cache: ").Append(CullingCache.Enabled ? CullingCache.Status : "off");
            // A negative load time hides the "last load" part.
            if (LoadProfiler.LastLoadSeconds >= 0)
            {
                sb.Append("  ·  last load ").Append(LoadProfiler.LastLoadSeconds.ToString("0")).Append(" s");
            }
            sb.Append('\n');

            // The AI, lights and shadow block needs a loaded city; until then a single waiting
            // line takes its place.
            if (GameProbe.HasCity)
            {
                sb.Append("AI budget <b>").Append(AiGovernor.Applied).Append("</b> / vanilla ")
                  .Append(AiGovernor.Vanilla).Append("  ·  ran ").Append(GameProbe.Executed)
                  .Append("/frame  ·  queue ").Append(GameProbe.Backlog).Append("  ·  time x")
                  .Append(GameProbe.TimeMult.ToString("0.#")).Append('\n');
                sb.Append("   tiers vH/H/M/L/vL ")
                  .Append(GameProbe.VeryHigh).Append('/').Append(GameProbe.High).Append('/')
                  .Append(GameProbe.Medium).Append('/').Append(GameProbe.Low).Append('/')
                  .Append(GameProbe.VeryLow).Append("  ·  citizens ").Append(GameProbe.Citizens)
                  .Append("  ·  visible ").Append(GameProbe.VisibleHumans).Append('\n');
                if (AiTimeBudget.Installed)
                {
                    sb.Append("   AI time budget ")
                      .Append(PerfConfig.AiFrameBudgetMs.Value.ToString("0.#")).Append(" ms: ")
                      .Append(AiTimeBudget.Status).Append(", cut short ").Append(Runner.CutsPerSecond).Append("x last second\n");
                }
                if (MovementStagger.Installed)
                {
                    sb.Append("   far-citizen movement stagger: ")
                      .Append(MovementStagger.EnabledNow ? "on" : "off").Append(", ")
                      .Append(MovementStagger.UpdatesLastSecond).Append(" moves/s, slowest tick ")
                      .Append(MovementStagger.MaxMsLastSecond.ToString("0.0")).Append(" ms\n");
                }
                sb.Append("   other lights: ").Append(OtherLightShadows.Capped).Append('/')
                  .Append(OtherLightShadows.Tracked).Append(" shadows capped at ")
                  .Append(PerfConfig.OtherLightShadowDistance.Value.ToString("0")).Append(" m · trash cleanups ")
                  .Append(TrashTrickle.Calls).Append('\n');
                sb.Append("   shadows: fade x").Append(GameProbe.ShadowFadeMult.ToString("0.##"))
                  .Append(" (game ").Append(ShadowTuning.GameMult.ToString("0.##"))
                  .Append(") · queue ").Append(GameProbe.ShadowQueue)
                  .Append(" · updates/frame max ").Append(GameProbe.MaxShadowUpdates).Append('\n');

                // AiPerTickMs is in milliseconds, and multiplying by 1000 gives microseconds, so
                // 0.045 becomes 45 µs. A negative value skips the line.
                double perTick = Profiler.AiPerTickMs;
                if (perTick >= 0) sb.Append("   one AI decision ≈ ").Append((perTick * 1000.0).ToString("0")).Append(" µs\n");
                sb.Append("   <color=#AAAAAA>governor (").Append(PerfConfig.AiMode.Value).Append(", target ")
                  .Append(PerfConfig.TargetFps.Value).Append(" fps): ").Append(AiGovernor.Reason).Append("</color>\n");
                if (GameProbe.LightsTracked > 0)
                {
                    sb.Append("Lights tracked ").Append(GameProbe.LightsTracked).Append("  unculled ")
                      .Append(GameProbe.LightsNotCulled).Append("  culled ").Append(GameProbe.LightsCulled)
                      .Append("  checks/frame ").Append(GameProbe.LightChecks).Append('\n');
                }
            }
            else
            {
                sb.Append("<color=#AAAAAA>Waiting for a city to load...</color>\n");
            }

            if (Profiler.Installed)
            {
                sb.Append("<b>Script time</b> <color=#AAAAAA>ms/frame avg · worst · calls</color>\n");
                // Only the nine sections with the highest average time are listed, slowest first.
                foreach (Profiler.Section section in Profiler.Active.OrderByDescending(x => x.AvgMs).Take(9))
                {
                    // At 2.0 ms or more the entry is red, at 0.75 ms or more it is yellow, and
                    // otherwise it is white; an average of 1.2 ms is therefore yellow.
                    string color = section.AvgMs >= 2.0 ? "#FF8080" : section.AvgMs >= 0.75 ? "#FFD060" : "#FFFFFF";
                    sb.Append("  <color=").Append(color).Append('>').Append(section.Label.Trim()).Append("</color>  ")
                      .Append(section.AvgMs.ToString("0.00")).Append(" · ")
                      .Append(section.MaxMs.ToString("0.0")).Append(" · ")
                      .Append(section.CallsPerFrame.ToString("0.#")).Append('\n');
                }
                // Sections flagged Nested are left out of the total, although they can still
                // appear in the list above.
                double scriptTotal = Profiler.Active.Where(x => !x.Nested).Sum(x => x.AvgMs);
                sb.Append("Profiled total ").Append(scriptTotal.ToString("0.0")).Append(" ms");
                // The share is total divided by frame time; for example 5.0 / 20.0 * 100 prints
                // 25%. It is omitted when avgMs is zero.
                if (avgMs > 0) sb.Append(" = ").Append((scriptTotal / avgMs * 100.0).ToString("0")).Append("% of frame");
                sb.Append('\n');
            }

            if (!string.IsNullOrEmpty(Runner.LastReportPath))
            {
                sb.Append("<color=#AAAAAA>Report: ").Append(Runner.LastReportPath).Append("</color>\n");
            }

            // The trailing newline is trimmed so the line count matches the visible lines: eight
            // '\n' characters mean nine lines.
            text = sb.ToString().TrimEnd('\n');
            lineCount = text.Count(c => c == '\n') + 1;
        }

        internal static void Draw()
        {
            Event ev = Event.current;
            // Only Repaint events draw, which skips the layout and input passes of OnGUI.
            if (ev == null || ev.type != EventType.Repaint) return;
            if (!Runner.OverlayVisible)
            {
                // Real time is used so the notice's expiry is unaffected by Time.timeScale.
                if (Time.realtimeSinceStartup < Runner.ToastUntil) DrawToast();
                return;
            }
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13,
                    richText = true,
                    wordWrap = false
                };
                style.normal.textColor = Color.white;
            }
            // The height allows 17 px per line plus 14 px padding, so nine lines give 167 px.
            DrawBox(lineCount * 17f + 14f);
        }

        private static void DrawToast()
        {
            if (toastStyle == null)
            {
                toastStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13,
                    richText = true,
                    wordWrap = false
                };
                toastStyle.normal.textColor = Color.white;
            }
            // The notice is rebuilt on every repaint while it shows, so it always reflects the
            // current key bindings.
            var note = $"<b>SOD Performance {Plugin.Version}</b> active  <color=#AAAAAA>{PerfConfig.OverlayKey.Value} stats · {PerfConfig.ReportKey.Value} report</color>";
            var rect = new Rect(8f, 8f, 420f, 28f);
            // The box is drawn twice so the skin's semi-transparent background stacks into a
            // darker backdrop.
            GUI.Box(rect, "");
            GUI.Box(rect, "");
            GUI.Label(new Rect(16f, 12f, 410f, 22f), note, toastStyle);
        }

        private static void DrawBox(float h)
        {
            // The panel has a fixed 500 px width at the top-left corner. Wrapping is off, so
            // overlong lines are clipped rather than adding height.
            var rect = new Rect(8f, 8f, 500f, h);
            GUI.Box(rect, "");
            GUI.Box(rect, "");
            // The label is inset 8 px right and 5 px down inside the box, and its 488 px width
            // keeps the text within the box's edge.
            GUI.Label(new Rect(16f, 13f, 488f, h), text, style);
        }
    }
}
