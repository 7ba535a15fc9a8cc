using UnityEngine;

namespace BelvoTo.ContentSystem.Drawing
{
    /// <summary>
    /// A flat surface a pen draws on: the XY plane of its transform, Size wide and high about its
    /// position.
    /// </summary>
    public class Projection2DSurface : DrawingSurface
    {
        public Vector2 Size = Vector2.one;

        /// <summary>
        /// The point's foot on the surface, when the point is within maxDistance of its plane and
        /// over the surface grown by padding on every side.
        /// </summary>
        public bool Project(Vector3 point, float maxDistance, float padding, out Vector3 projected)
        {
            var local = transform.InverseTransformPoint(point);
            var scale = transform.lossyScale;
            projected = transform.TransformPoint(new Vector3(local.x, local.y, 0));
            return Mathf.Abs(local.z * scale.z) <= maxDistance
                && Mathf.Abs(local.x * scale.x) <= Size.x * Mathf.Abs(scale.x) / 2 + padding
                && Mathf.Abs(local.y * scale.y) <= Size.y * Mathf.Abs(scale.y) / 2 + padding;
        }
    }
}
