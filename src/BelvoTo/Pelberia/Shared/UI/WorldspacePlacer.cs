using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Utilities;
using UnityEngine;

namespace BelvoTo.Pelberia.Shared.UI
{
    /// <summary>
    /// Places content beside other content in world space.
    /// </summary>
    public static class WorldspacePlacer
    {
        /// <summary>
        /// A viewer is pulled along its forward, the way its face points; parallelUp, its up, runs
        /// along its face.
        /// </summary>
        public static void GetDuplicateSpawnDirections(Transform viewer, out Vector3 directionAndDistance, out Vector3 parallelUp)
        {
            directionAndDistance = viewer.forward;
            parallelUp = viewer.up;
        }

        /// <summary>
        /// True when another viewer of the space stands where the offset leads (nearer than half the
        /// offset's length); allowedOffset then goes on along the offset, a whole offset at a time, to
        /// the first free place.
        /// </summary>
        public static bool GetOffsetAllowedPosition(IContentViewer viewer, Vector3 position, Quaternion rotation, Vector3 offset,
            out Vector3 allowedOffset)
        {
            var others = MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.GetComponentsInChildren<ViewerRoot>()
                .Where(other => !ReferenceEquals(other, viewer)).ToList();
            var free = offset;
            while (others.Any(other => Vector3.Distance(other.transform.position, position + free) < offset.magnitude / 2))
            {
                free += offset;
            }
            allowedOffset = free;
            return free != offset;
        }
    }
}
