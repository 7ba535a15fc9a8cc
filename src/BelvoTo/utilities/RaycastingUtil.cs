using UnityEngine;

namespace BelvoTo.utilities
{
    public static class RaycastingUtil
    {
        /// <summary>
        /// Casts down from startHeight above the reference point through each surface it hits,
        /// continuing passThrough below it, to the lowest surface within maxDistance. lowestPoint is
        /// that hit raised by heightOffset; false when nothing is below.
        /// </summary>
        public static bool RaycastToLowestPoint(Vector3 reference, out Vector3 lowestPoint, float startHeight, float passThrough,
            float maxDistance, float heightOffset)
        {
            bool found = false;
            lowestPoint = reference;
            var origin = reference + Vector3.up * startHeight;
            float left = maxDistance;
            while (left > 0 && Physics.Raycast(origin, Vector3.down, out RaycastHit hit, left, ~0))
            {
                found = true;
                lowestPoint = hit.point + Vector3.up * heightOffset;
                origin = hit.point + Vector3.down * passThrough;
                left -= hit.distance + passThrough;
            }
            return found;
        }
    }
}
