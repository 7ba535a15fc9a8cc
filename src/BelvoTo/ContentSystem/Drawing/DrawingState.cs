using System.Collections.Generic;
using System.Linq;
using BelvoTo.DrawingSynchronization;
using BelvoTo.DrawingSystem;
using UnityEngine;

namespace BelvoTo.ContentSystem.Drawing
{
    /// <summary>
    /// The strokes of a drawing viewer, and the revision that counts their changes. Strokes taken
    /// from a saved state are drawn under the viewer.
    /// </summary>
    public class DrawingState : MonoBehaviour
    {
        private List<DrawingItem> _items = new List<DrawingItem>();
        private readonly List<GameObject> _drawn = new List<GameObject>();

        public DisplayColorModifier displayColorModifier;
        public long Revision { get; private set; }
        public IReadOnlyList<DrawingItem> Items => _items;

        public void AddItem(DrawingItem item)
        {
            _items.Add(item);
            Revision++;
        }

        /// <summary>
        /// The colour a stroke is shown in.
        /// </summary>
        public Color DisplayColor(DrawingItem item)
        {
            return displayColorModifier != null ? displayColorModifier.Modify(item.Color) : item.Color;
        }

        public byte[] GetStateAsBytes()
        {
            return SavedDrawingState.Serialize(_items, Revision);
        }

        /// <summary>
        /// Takes the saved strokes in place of these, at the saved revision.
        /// </summary>
        public void SetState(SavedDrawingState state)
        {
            _items = state.GetState().ToList();
            Revision = state.Revision;
            _drawn.ForEach(Destroy);
            _drawn.Clear();
            foreach (var item in _items)
            {
                var material = new Material(Shader.Find("Lit"));
                material.SetColor("_BaseColor", DisplayColor(item));
                var stroke = new PointExtruder(transform, ExtrudeShape.GetShape(item.Circle ? DrawShapeType.Circle : DrawShapeType.Flat, item.Thickness), material);
                stroke.AddPoints(item.Points.Select((point, i) => new OrientedPoint(transform.TransformPoint(point), transform.rotation * item.Rotations[i])));
                _drawn.Add(stroke.GameObject);
            }
        }
    }
}
