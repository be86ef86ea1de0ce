/*
 * Builds a one-line text summary of the ObjectPoolingController's spawning, pooling, range-check
 * and room-loading fields.
 */
using Il2CppInterop.Runtime;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace SODPerformance
{
    /// <summary>
    /// Describes the game's own object-spawning and room-loading settings. It only reads them.
    /// </summary>
    internal static class StreamingProbe
    {
        /// <summary>
        /// Returns a fixed message when no controller instance exists, and only the exception's
        /// type name on any exception, so callers always get a string.
        /// </summary>
        internal static string Describe()
        {
            try
            {
                ObjectPoolingController p = ObjectPoolingController.Instance;
                if (p == null)
                    return "ObjectPoolingController not found";
                // "queued now" reports roomStuffToLoad, a different field from the
                // roomStuffQueuedToLoad set that RoomContentLoader works on.
                return $"gradual object spawning {p.useGradualSpawning} (new {p.loadNewObjectPerFrame}/frame, pooled {p.loadPooledObjectPerFrame}/frame), " +
                       $"pooling {p.usePooling} (cache {p.maximumInteractablePoolCache}, pooled now {p.interactablesCurrentlyPooled}), " +
                       $"range checks {p.useRange} ({p.maximumRangeCheckingPerFrame}/frame), " +
                       $"gradual room loading {p.allowGradualRoomLoading} ({p.roomsLoadedPerFrame} room/frame, queued now {p.roomStuffToLoad}), " +
                       $"room cache limit {p.roomCacheLimit} ({p.maxRoomCache}), objects waiting to spawn {p.interactablesToLoadCount}";
            }
            catch (Exception e)
            {
                return "unavailable: " + e.GetType().Name;
            }
        }
    }
}
