using System.Collections.Generic;
using System.Linq;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.DrawingSystem;
using Pelberia.PelberiaAppState;
using Pelberia.StateManager;
using UnityEngine;

namespace BelvoTo.DrawingSynchronization
{
    /// <summary>
    /// A pen: builds the drawer at its tip, draws while active, colours the strokes, the pen and the
    /// tip's indicator, and hands each finished stroke to the drawing it ended up in.
    /// </summary>
    public abstract class BaseSynchronizedDrawer : MonoBehaviour
    {
        [SerializeField] private Transform _tracer;
        [SerializeField] private float _thickness = 0.005f;
        [SerializeField] private float _distanceThresholdInMeters = 0.01f;
        [SerializeField] private float _colliderThreshold = 0.05f;
        [SerializeField] private Material _material2D;
        [SerializeField] private Material _material3D;
        [SerializeField] private Material _indicatorLineMaterial;
        [SerializeField] private Color _color = Color.red;

        protected PelberiaHybridProjectionDrawer _drawer;
        private readonly List<PointExtruder> _strokes = new List<PointExtruder>();

        public bool IsActive { get; private set; }

        /// <summary>
        /// Where free strokes are kept.
        /// </summary>
        protected virtual Transform ParentAnchor => null;

        protected virtual void Start()
        {
            _drawer = new PelberiaHybridProjectionDrawer(_tracer, ExtrudeShape.GetShape(DrawShapeType.Flat, _thickness), _distanceThresholdInMeters,
                _colliderThreshold, _material2D, true, _indicatorLineMaterial, _material3D, ParentAnchor);
            // 3D strokes need a tracked pen; a desktop draws on 2D viewers only.
            _drawer.SetAllow3D(PelberiaStateManager.GetSingleton<PlatformState>().IsVR.Value);
            _drawer.SetMaterial(_material2D, _material3D);
            _drawer.OnNewExtruderCreated += _strokes.Add;
            SetColor(_color);
        }

        protected virtual void Update()
        {
            if (IsActive)
            {
                _drawer.Tick();
            }
        }

        public virtual void Activate()
        {
            IsActive = true;
            _drawer.StartTracing();
            _drawer.SetDrawingIndicatorTracing(true);
        }

        public virtual void Deactivate()
        {
            IsActive = false;
            _drawer.StopTracing();
            _drawer.SetDrawingIndicatorTracing(false);
            foreach (var stroke in _strokes.Where(stroke => stroke.GameObject != null && stroke.Points.Count > 0))
            {
                var state = stroke.GameObject.GetComponentInParent<DrawingState>();
                state?.AddItem(new DrawingItem
                {
                    Points = stroke.Points.Select(point => state.transform.InverseTransformPoint(point.Position)).ToList(),
                    Rotations = stroke.Points.Select(point => Quaternion.Inverse(state.transform.rotation) * point.Rotation).ToList(),
                    Circle = stroke.Shape.Type == DrawShapeType.Circle,
                    Thickness = stroke.Shape.Thickness,
                    Color = _color
                });
            }
            _strokes.Clear();
        }

        public void SetColor(Color color)
        {
            _color = color;
            UpdateColors(color, color);
        }

        /// <summary>
        /// The next strokes' materials and the tip's indicator take the final colour; the materials
        /// are copies, so finished strokes keep the colour they were drawn in.
        /// </summary>
        protected virtual void UpdateColors(Color originalColor, Color finalColor)
        {
            _material2D = _material2D == null ? null : new Material(_material2D);
            _material3D = _material3D == null ? null : new Material(_material3D);
            foreach (var material in new[] { _material2D, _material3D })
            {
                material?.SetColor("_BaseColor", finalColor);
            }
            _drawer.SetMaterial(_material2D, _material3D);
            _drawer.SetDrawingIndicatorColor(finalColor);
        }
    }
}
