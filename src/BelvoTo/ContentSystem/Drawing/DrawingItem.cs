using System.Collections.Generic;
using System.Linq;
using BelvoTo.UnityUtil;
using UnityEngine;

namespace BelvoTo.ContentSystem.Drawing
{
    /// <summary>
    /// One stroke: its points with their orientation, its cross-section and its colour.
    /// </summary>
    public class DrawingItem
    {
        /// <summary>
        /// Version 1 strokes kept no rotations; they are drawn flat, facing forward.
        /// </summary>
        public const int CurrentVersion = 2;

        public int Version = CurrentVersion;
        public List<Vector3> Points = new List<Vector3>();
        public List<Quaternion> Rotations = new List<Quaternion>();
        public bool Circle;
        public float Thickness = 0.005f;
        public Color Color = Color.white;

        public byte[] Serialize()
        {
            return JsonHelper.ToJsonBytes(this);
        }

        /// <summary>
        /// A stroke of an older version is brought up to date; needMigrate tells so.
        /// </summary>
        public static DrawingItem Deserialize(byte[] bytes, out bool needMigrate)
        {
            var item = JsonHelper.FromJsonBytes<DrawingItem>(bytes);
            needMigrate = item.Version < CurrentVersion;
            if (needMigrate)
            {
                item.Rotations = item.Points.Select(_ => Quaternion.identity).ToList();
                item.Version = CurrentVersion;
            }
            return item;
        }
    }
}
