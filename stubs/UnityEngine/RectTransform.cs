// Stand-in for UnityEngine.RectTransform and RectTransformUtility: a UI transform placed by anchors
// in its parent's rect. The anchored position and local z are what it keeps; localPosition is worked
// out from them, so changing anchors, pivot or size moves the object, as Unity's scripting API does.
namespace UnityEngine {
    public sealed class RectTransform : Transform {
        float _z;

        internal RectTransform() { }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }

        public Vector3 anchoredPosition3D {
            get => new Vector3(anchoredPosition.x, anchoredPosition.y, _z);
            set {
                anchoredPosition = value;
                _z = value.z;
            }
        }

        /// <summary>The lower-left corner's offset from its anchor; setting it keeps the upper-right corner.</summary>
        public Vector2 offsetMin {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Scale(offset, Vector2.one - pivot);
            }
        }

        /// <summary>The upper-right corner's offset from its anchor; setting it keeps the lower-left corner.</summary>
        public Vector2 offsetMax {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Scale(offset, pivot);
            }
        }

        /// <summary>In local space, around the pivot. A parent that is no RectTransform counts as a zero rect.</summary>
        public Rect rect {
            get {
                var p = ParentRect;
                float width = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        public override Vector3 localPosition {
            get {
                var anchor = AnchorReference;
                return new Vector3(anchor.x + anchoredPosition.x, anchor.y + anchoredPosition.y, _z);
            }
            set {
                var anchor = AnchorReference;
                anchoredPosition = new Vector2(value.x - anchor.x, value.y - anchor.y);
                _z = value.z;
            }
        }

        static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        Rect ParentRect => parent is RectTransform p ? p.rect : default;

        /// <summary>Where in the parent's rect the anchored position is measured from.</summary>
        Vector2 AnchorReference {
            get {
                var p = ParentRect;
                return new Vector2(
                    p.x + p.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    p.y + p.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCorners) {
            var r = rect;
            fourCorners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCorners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCorners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCorners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }

    public static class RectTransformUtility {
        /// <summary>No camera renders here, so the screen point is taken as a world point and brought onto
        /// the rect's plane in its local space.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) {
            var local = rect.InverseTransformPoint(screenPoint);
            var r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }
    }
}
