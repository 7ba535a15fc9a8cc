// Stand-in for UnityEngine.Transform: position, rotation and scale in a parent hierarchy, with the
// local-to-world maps worked through each parent. Enumerating it gives its direct children.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
    public class Transform : Component, IEnumerable {
        readonly List<Transform> _children = new List<Transform>();
        Quaternion _localRotation = Quaternion.identity;

        internal Transform() { }

        Transform _parent;

        /// <summary>Setting it keeps the world pose, as SetParent(value) does.</summary>
        public Transform parent {
            get => _parent;
            set => SetParent(value);
        }

        public virtual Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion localRotation {
            get => _localRotation;
            set => _localRotation = Quaternion.Normalize(value);
        }

        public Vector3 position {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * Quaternion.Normalize(value);
        }

        /// <summary>Approximate under rotated parents, as in Unity.</summary>
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>Turns forward at the target, up towards world up; a null target does nothing.</summary>
        public void LookAt(Transform target) {
            if (target != null) {
                LookAt(target.position);
            }
        }

        /// <summary>Left as it is when the point is at the position.</summary>
        public void LookAt(Vector3 worldPosition) {
            if (worldPosition != position) {
                rotation = Quaternion.LookRotation(worldPosition - position, Vector3.up);
            }
        }

        public Vector3 TransformPoint(Vector3 point) => position + TransformVector(point);

        public Vector3 InverseTransformPoint(Vector3 point) => InverseTransformVector(point - position);

        /// <summary>Scale and rotation of this transform and its parents, without translation.</summary>
        public Vector3 TransformVector(Vector3 vector) {
            var v = localRotation * Vector3.Scale(localScale, vector);
            return parent == null ? v : parent.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector) {
            var v = Quaternion.Inverse(localRotation) * (parent == null ? vector : parent.InverseTransformVector(vector));
            return InverseScale(v, localScale);
        }

        /// <summary>With worldPositionStays, the world pose and scale are kept; otherwise the local ones.</summary>
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true) {
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays) {
                position = pos;
                rotation = rot;
                localScale = newParent == null ? scale : InverseScale(scale, newParent.lossyScale);
            }
            UnityHost.RefreshActive(this);
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        /// <summary>True for the transform itself and its descendants.</summary>
        public bool IsChildOf(Transform parent) {
            for (var t = this; t != null; t = t.parent) {
                if (t == parent) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The direct child of that name; null when none.</summary>
        public Transform Find(string name) => _children.Find(child => child.name == name);

        /// <summary>A root's index is among the scene's roots.</summary>
        public int GetSiblingIndex() => parent != null ? parent._children.IndexOf(this) : UnityHost.Roots().IndexOf(gameObject);

        /// <summary>Puts replacement in this transform's place: same parent, sibling index, children and local pose.</summary>
        internal void ReplaceWith(Transform replacement) {
            replacement._parent = _parent;
            if (parent != null) {
                parent._children[parent._children.IndexOf(this)] = replacement;
            }
            foreach (var child in _children) {
                child._parent = replacement;
            }
            replacement._children.AddRange(_children);
            _children.Clear();
            _parent = null;
            replacement.localPosition = localPosition;
            replacement.localRotation = localRotation;
            replacement.localScale = localScale;
        }

        static Vector3 InverseScale(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);

        public IEnumerator GetEnumerator() => _children.GetEnumerator();
    }
}
