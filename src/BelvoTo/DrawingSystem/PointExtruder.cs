/*
 * One drawn stroke. AddPoints appends one vertex ring per point, built from the shape's outline in
 * the point's frame, and links each new ring to the previous one with two triangles per outline
 * edge. The summed distance between points is the stroke length. Once that length reaches the
 * threshold, UpdateCollider adds a BoxCollider, and every later call refits it to the mesh bounds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.DrawingSystem
{
    /// <summary>
    /// One stroke: its points, and the mesh extruded along them with a shape.
    /// </summary>
    public class PointExtruder
    {
        /// <summary>
        /// The mesh is shared with the MeshFilter, so rewriting it updates the drawn stroke
        /// directly.
        /// </summary>
        private readonly Mesh _mesh = new Mesh { name = "Stroke" };
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<int> _indices = new List<int>();
        private readonly MeshRenderer _renderer;
        private readonly bool _addCollider;
        private readonly int _colliderLayer;
        private readonly float _colliderThreshold;
        private BoxCollider _collider;
        private float _length;

        public PointExtruder(Transform parent, ExtrudeShape shape, Material material, bool addCollider = false, int colliderLayer = 0, float colliderThreshold = 0)
        {
            Shape = shape;
            _addCollider = addCollider;
            _colliderLayer = colliderLayer;
            _colliderThreshold = colliderThreshold;
            GameObject = new GameObject("Stroke", typeof(MeshFilter), typeof(MeshRenderer));
            GameObject.transform.SetParent(parent, false);
            GameObject.GetComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = GameObject.GetComponent<MeshRenderer>();
            SetMaterial(material);
        }

        public GameObject GameObject { get; }
        public ExtrudeShape Shape { get; }
        public List<OrientedPoint> Points { get; } = new List<OrientedPoint>();

        public void SetMaterial(Material material)
        {
            _renderer.sharedMaterial = material;
        }

        /// <summary>
        /// Extends the stroke through the points, in world space.
        /// </summary>
        public void AddPoints(IEnumerable<OrientedPoint> points)
        {
            var transform = GameObject.transform;
            var outline = Shape.Outline;
            // A closed outline has one edge per corner, the last wrapping to the first. An open
            // outline has one edge fewer. For example, 4 closed corners give 4 edges and 8
            // triangles per segment.
            var edges = Shape.IsClosed ? outline.Length : outline.Length - 1;
            foreach (var point in points)
            {
                if (Points.Count > 0)
                {
                    // The length grows by the distance from the last stored point, and the
                    // collider threshold is measured against it.
                    _length += Vector3.Distance(Points[Points.Count - 1].Position, point.Position);
                    // Joins the previous ring to this one with two triangles per outline edge.
                    int previous = _vertices.Count - outline.Length, current = _vertices.Count;
                    // Each point adds exactly outline.Length vertices, so the previous ring starts
                    // that many before the end. With a 4-corner outline after 2 points, previous
                    // is 4 and current is 8.
                    for (int i = 0; i < edges; i++)
                    {
                        // The modulo wraps the last closed edge back to corner 0. For an open
                        // outline the loop stops before reaching the wrap.
                        int next = (i + 1) % outline.Length;
                        _indices.AddRange(new[] { previous + i, current + i, current + next });
                        _indices.AddRange(new[] { previous + i, current + next, previous + next });
                    }
                }
                Points.Add(point);
                foreach (var corner in outline)
                {
                    // Corners are placed in world space by the point, then taken into this
                    // object's local space, so the mesh sits correctly under any parent transform.
                    _vertices.Add(transform.InverseTransformPoint(point.LocalToWorld(corner)));
                }
            }
            _mesh.vertices = _vertices.ToArray();
            // Setting indices with bounds calculation refreshes mesh.bounds, which UpdateCollider
            // reads next.
            _mesh.SetIndices(_indices, MeshTopology.Triangles, 0, true);
            UpdateCollider();
        }

        private void UpdateCollider()
        {
            // Nothing happens when colliders are off, or when no collider exists yet and the
            // length is below the threshold. With a threshold of 0, the first call creates it.
            if (!_addCollider || (_collider == null && _length < _colliderThreshold))
            {
                return;
            }
            if (_collider == null)
            {
                _collider = GameObject.AddComponent<BoxCollider>();
                // A negative layer leaves the object's layer unchanged. The default of 0 sets
                // layer 0.
                if (_colliderLayer >= 0)
                {
                    GameObject.layer = _colliderLayer;
                }
            }
            _collider.center = _mesh.bounds.center;
            _collider.size = _mesh.bounds.size;
        }
    }
}
