/*
 * Relays Unity's frame callbacks to the mod: FixedUpdate and LateUpdate go to Phases, Update to
 * Runner.Tick, and OnGUI to Phases.OnRepaint and Overlay.Draw. Exceptions from update and GUI work
 * are caught and passed to Runner.ReportError with a tag.
 */
using UnityEngine;

namespace SODPerformance
{
    /// <summary>
    /// Hooks the mod into the game's frame: physics, update, late update and drawing of the overlay.
    /// </summary>
    public class PerfRunner : MonoBehaviour
    {
        public PerfRunner(IntPtr ptr) : base(ptr)
        {
        }

        public void FixedUpdate()
        {
            Phases.OnFixedUpdate();
        }

        public void Update()
        {
            try
            {
                Runner.Tick();
            }
            catch (Exception e)
            {
                Runner.ReportError("update", e);
            }
        }

        public void LateUpdate()
        {
            Phases.OnLateUpdate();
        }

        public void OnGUI()
        {
            try
            {
                Event current = Event.current;
                // OnGUI runs once per IMGUI event, several times a frame. The repaint hook is
                // limited to Repaint events, while Overlay.Draw gets every event.
                if (current != null && current.type == EventType.Repaint)
                    Phases.OnRepaint();
                Overlay.Draw();
            }
            catch (Exception e)
            {
                Runner.ReportError("overlay", e);
            }
        }
    }
}
