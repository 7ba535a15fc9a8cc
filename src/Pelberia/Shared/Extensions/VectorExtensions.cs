/*
 * Vector3 helpers: an extension that clamps each axis separately, and a plain static method that
 * gives the largest absolute component.
 */
using System;
using UnityEngine;

namespace Pelberia.Shared.Extensions
{
    public static class VectorExtensions
    {
        /// <summary>
        /// Each component clamped between those of min and max.
        /// </summary>
        public static Vector3 Clamp(this Vector3 vector, Vector3 min, Vector3 max)
        {
            return new Vector3(Mathf.Clamp(vector.x, min.x, max.x), Mathf.Clamp(vector.y, min.y, max.y), Mathf.Clamp(vector.z, min.z, max.z));
        }

        public static float MaxComponentAbsolute(Vector3 vector)
        {
            // For example, (-3, 2, 1) gives 3, since the sign is dropped.
            return Math.Max(Math.Abs(vector.x), Math.Max(Math.Abs(vector.y), Math.Abs(vector.z)));
        }
    }
}
