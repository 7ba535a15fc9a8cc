using UnityEngine;

namespace BelvoTo.DrawingSystem
{
    /// <summary>
    /// A point of a stroke, turned to face along the stroke.
    /// </summary>
    public struct OrientedPoint
    {
        public Vector3 Position;
        public Quaternion Rotation;

        public OrientedPoint(Vector3 position, Quaternion rotation)
        {
            Position = position;
            Rotation = rotation;
        }

        /// <summary>
        /// A point given relative to this one, in world space.
        /// </summary>
        public Vector3 LocalToWorld(Vector3 point)
        {
            return Position + Rotation * point;
        }
    }
}
