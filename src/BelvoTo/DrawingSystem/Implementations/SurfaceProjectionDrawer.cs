using System;
using System.Collections.Generic;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Drawing;
using UnityEngine;

namespace BelvoTo.DrawingSystem.Implementations
{
    /// <summary>
    /// Draws strokes where a tracer meets a 2D surface: while tracing, each tick lays the tracer's
    /// projection onto the nearest surface as a point of the current stroke.
    /// </summary>
    public class SurfaceProjectionDrawer
    {
        private const float SurfaceDistanceThreshold = 0.02f;
        private const float SurfacePadding = 0.05f;
        private const float SurfaceReach = 0.1f;
        private const float SurfaceOffset = 0.001f;

        protected Transform _tracer;
        protected GameObject _drawingIndicator;

        private readonly float _distanceThreshold;
        private readonly float _colliderThreshold;
        private readonly bool _reparentOnStopTrace;
        private readonly Transform _parentAnchor;
        private ExtrudeShape _shape;
        private Material _material;
        private PointExtruder _extruder;
        private Vector3? _strokeStart;
        private GameObject _drawingContainer;
        private Projection2DSurface _currentSurface;
        private Projection2DSurface _lastSurface;

        public SurfaceProjectionDrawer(Transform tracer, ExtrudeShape shape, float distanceThresholdInMeters, float colliderThreshold, Material material = null, bool reparentOnStopTrace = false, Material indicatorLineMaterial = null, Transform parentAnchor = null)
        {
            _tracer = tracer;
            _shape = shape;
            _distanceThreshold = distanceThresholdInMeters;
            _colliderThreshold = colliderThreshold;
            _material = material;
            _reparentOnStopTrace = reparentOnStopTrace;
            _parentAnchor = parentAnchor;
            _drawingIndicator = CreateDrawingIndicator(tracer, shape, material, indicatorLineMaterial);
        }

        public event Action<List<OrientedPoint>> OnPointsAdded;
        public event Action<PointExtruder> OnNewExtruderCreated;

        public bool IsTracing { get; private set; }

        protected virtual bool _addCollider => false;
        protected virtual int _colliderLayer => 0;

        /// <summary>
        /// The material of the current and next strokes.
        /// </summary>
        public void SetMaterial(Material material)
        {
            _material = material;
            _extruder?.SetMaterial(material);
        }

        /// <summary>
        /// Ends the current stroke; the next ones take this shape and material.
        /// </summary>
        public void SetShapeAndMaterial(ExtrudeShape shape, Material material)
        {
            StartNewExtruder();
            _shape = shape;
            _material = material;
        }

        /// <summary>
        /// Whether the position is over a surface that takes drawings, near enough to draw on it. The
        /// surface is the nearest one the position is over within reach, drawn on or not; null when
        /// there is none.
        /// </summary>
        public bool IsPositionValid(Vector3 position, out Projection2DSurface surface, bool usePadding)
        {
            var padding = usePadding ? SurfacePadding : 0f;
            if (FindSurface(position, padding, SurfaceDistanceThreshold, out surface, out _))
            {
                return TakesDrawings(surface);
            }
            FindSurface(position, padding, SurfaceReach, out surface, out _);
            return false;
        }

        /// <summary>
        /// Ends the current stroke, so the next point starts another.
        /// </summary>
        public void StartNewExtruder()
        {
            _extruder = null;
            _strokeStart = null;
        }

        /// <summary>
        /// The object holding the strokes drawn since the last reparent.
        /// </summary>
        public GameObject GetDrawingContainer()
        {
            if (_drawingContainer == null)
            {
                _drawingContainer = new GameObject("Drawing");
                _drawingContainer.transform.SetParent(_parentAnchor, false);
            }
            return _drawingContainer;
        }

        /// <summary>
        /// Moves the container under parent, where it stays; later strokes go to a new container.
        /// </summary>
        public void ReparentDrawingToSpecific(Transform parent, GameObject container)
        {
            if (container == null)
            {
                return;
            }
            container.transform.SetParent(parent, true);
            if (container == _drawingContainer)
            {
                _drawingContainer = null;
            }
        }

        /// <summary>
        /// While tracing, extends the stroke to the tracer once it has moved far enough, or ends it
        /// when the tracer is off every surface.
        /// </summary>
        public void Tick()
        {
            if (!IsTracing)
            {
                return;
            }
            _currentSurface = null;
            if (!ValidatePosition(_tracer.position, out var current))
            {
                StartNewExtruder();
                return;
            }
            if (_strokeStart == null)
            {
                _strokeStart = current;
                return;
            }
            var from = _extruder == null ? _strokeStart.Value : _extruder.Points[_extruder.Points.Count - 1].Position;
            if (Vector3.Distance(from, current) < _distanceThreshold)
            {
                return;
            }
            var rotation = GetPointRotation(current - from);
            var points = new List<OrientedPoint>();
            if (_extruder == null)
            {
                // The stroke's first point waits for the second, so both face along the stroke.
                _extruder = new PointExtruder(GetDrawingContainer().transform, _shape, _material, _addCollider, _colliderLayer, _colliderThreshold);
                OnNewExtruderCreated?.Invoke(_extruder);
                if (_currentSurface != null)
                {
                    Reparent(_currentSurface);
                }
                points.Add(new OrientedPoint(from, rotation));
            }
            points.Add(new OrientedPoint(current, rotation));
            _lastSurface = _currentSurface;
            _extruder.AddPoints(points);
            OnPointsAdded?.Invoke(points);
        }

        public void StartTracing()
        {
            IsTracing = true;
        }

        /// <summary>
        /// Ends tracing and the current stroke.
        /// </summary>
        public void StopTracing()
        {
            IsTracing = false;
            StartNewExtruder();
            if (_reparentOnStopTrace)
            {
                Reparent(_lastSurface);
            }
            OnStopTracing();
        }

        /// <summary>
        /// Tints the drawing indicator.
        /// </summary>
        public virtual void SetDrawingIndicatorColor(Color color)
        {
            var renderer = _drawingIndicator == null ? null : _drawingIndicator.GetComponent<MeshRenderer>();
            if (renderer != null && renderer.sharedMaterial != null)
            {
                renderer.material.SetColor("_BaseColor", color);
            }
        }

        /// <summary>
        /// A marker at the tracer's tip, as wide as the stroke.
        /// </summary>
        protected virtual GameObject CreateDrawingIndicator(Transform tracer, ExtrudeShape shape, Material pointMaterial, Material lineMaterial)
        {
            var indicator = new GameObject("Drawing Indicator", typeof(MeshRenderer));
            indicator.transform.SetParent(tracer, false);
            indicator.transform.localScale = Vector3.one * shape.Thickness;
            indicator.GetComponent<MeshRenderer>().sharedMaterial = pointMaterial;
            _drawingIndicator = indicator;
            return indicator;
        }

        protected virtual void ClearDrawingIndicator()
        {
            if (_drawingIndicator != null)
            {
                UnityEngine.Object.Destroy(_drawingIndicator);
            }
            _drawingIndicator = null;
        }

        /// <summary>
        /// Whether the position may be drawn at; the point to draw, just above the surface under it.
        /// </summary>
        protected virtual bool ValidatePosition(Vector3 position, out Vector3 currentPosition)
        {
            currentPosition = position;
            if (!FindSurface(position, 0f, SurfaceDistanceThreshold, out var surface, out var projected) || !TakesDrawings(surface))
            {
                return false;
            }
            _currentSurface = surface;
            currentPosition = projected - surface.transform.forward * SurfaceOffset;
            return true;
        }

        /// <summary>
        /// A point's rotation facing along direction, lying flat on the current surface if any.
        /// </summary>
        protected virtual Quaternion GetPointRotation(Vector3 direction)
        {
            if (direction == Vector3.zero)
            {
                return Quaternion.identity;
            }
            return _currentSurface != null
                ? Quaternion.LookRotation(direction, _currentSurface.transform.forward)
                : Quaternion.LookRotation(direction);
        }

        /// <summary>
        /// Keeps the drawing with the surface it was drawn on.
        /// </summary>
        protected virtual void Reparent(Projection2DSurface newParentSurface)
        {
            if (newParentSurface != null && newParentSurface.DrawingOwner != null)
            {
                ReparentDrawingToSpecific(newParentSurface.DrawingOwner, GetDrawingContainer());
            }
        }

        /// <summary>
        /// Runs when tracing stops.
        /// </summary>
        protected virtual void OnStopTracing()
        {
        }

        /// <summary>
        /// IoT dashboards, 3D models and portals take no drawings.
        /// </summary>
        private static bool TakesDrawings(Projection2DSurface surface)
        {
            var viewer = DrawingPenTip.GetSurfaceViewer(surface);
            return viewer == null || (viewer.MediaType != ContentType.IOT && viewer.MediaType != ContentType.UNITY_MODEL && viewer.MediaType != ContentType.GOOGLE_MAP_TILE);
        }

        private bool FindSurface(Vector3 position, float padding, float distance, out Projection2DSurface surface, out Vector3 projected)
        {
            surface = null;
            projected = position;
            var nearest = float.MaxValue;
            foreach (var candidate in UnityEngine.Object.FindObjectsOfType<Projection2DSurface>())
            {
                if (candidate.Project(position, distance, padding, out var point) && Vector3.Distance(position, point) < nearest)
                {
                    nearest = Vector3.Distance(position, point);
                    surface = candidate;
                    projected = point;
                }
            }
            return surface != null;
        }
    }
}
