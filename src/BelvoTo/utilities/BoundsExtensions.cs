using UnityEngine;

namespace BelvoTo.utilities
{
    public static class BoundsExtensions
    {
        /// <summary>
        /// The world box around the colliders under the object; zero-sized when there are none.
        /// </summary>
        public static Bounds GetMaxBounds(this GameObject gameObject)
        {
            var colliders = gameObject.GetComponentsInChildren<Collider>();
            if (colliders.Length == 0)
            {
                return new Bounds(gameObject.transform.position, Vector3.zero);
            }
            var bounds = colliders[0].bounds;
            foreach (var collider in colliders)
            {
                bounds.Encapsulate(collider.bounds);
            }
            return bounds;
        }
    }
}
