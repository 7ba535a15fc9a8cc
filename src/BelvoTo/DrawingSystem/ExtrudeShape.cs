using System;
using UnityEngine;

namespace BelvoTo.DrawingSystem
{
    /// <summary>
    /// The cross-section a stroke is extruded with: a flat ribbon or a round tube.
    /// </summary>
    public class ExtrudeShape
    {
        private const int CircleSegments = 8;

        private ExtrudeShape(DrawShapeType type, float thickness, Vector2[] outline)
        {
            Type = type;
            Thickness = thickness;
            Outline = outline;
        }

        public DrawShapeType Type { get; }
        public float Thickness { get; }

        /// <summary>
        /// The outline's points across the stroke, x sideways and y up from the stroke's line.
        /// </summary>
        public Vector2[] Outline { get; }

        /// <summary>
        /// Whether the last point of the outline joins back to the first.
        /// </summary>
        public bool IsClosed => Type == DrawShapeType.Circle;

        /// <summary>
        /// A shape of that type, thickness wide.
        /// </summary>
        public static ExtrudeShape GetShape(DrawShapeType type, float thickness)
        {
            var radius = thickness / 2;
            if (type == DrawShapeType.Flat)
            {
                return new ExtrudeShape(type, thickness, new[] { new Vector2(-radius, 0), new Vector2(radius, 0) });
            }
            var outline = new Vector2[CircleSegments];
            for (int i = 0; i < CircleSegments; i++)
            {
                var angle = 2 * Math.PI * i / CircleSegments;
                outline[i] = new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
            }
            return new ExtrudeShape(type, thickness, outline);
        }
    }
}
