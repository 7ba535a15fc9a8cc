// Stand-in for UnityEngine's Bounds, LayerMask, Physics.Raycast and RaycastHit. Layers are numbers
// 0..31 named by a small table (Unity's built-in ones and the program's); a ray hits the box colliders
// of active objects whose layer the mask holds, each box taken in its transform's space.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public struct Bounds {
        public Bounds(Vector3 center, Vector3 size) {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size / 2;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point) => Encapsulate(new Bounds(point, Vector3.zero));

        /// <summary>Grows to hold other too.</summary>
        public void Encapsulate(Bounds other) {
            Vector3 a = min, b = max, c = other.min, d = other.max;
            var lo = new Vector3(Math.Min(a.x, c.x), Math.Min(a.y, c.y), Math.Min(a.z, c.z));
            var hi = new Vector3(Math.Max(b.x, d.x), Math.Max(b.y, d.y), Math.Max(b.z, d.z));
            center = (lo + hi) / 2;
            size = hi - lo;
        }
    }

    public struct LayerMask {
        static readonly Dictionary<string, int> _layers = new Dictionary<string, int> {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
            ["TeleportSurface"] = 8, ["Drawing"] = 9
        };

        public int value { get; set; }

        /// <summary>-1 for a name the table lacks.</summary>
        public static int NameToLayer(string layerName) => _layers.TryGetValue(layerName, out int layer) ? layer : -1;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public static class Physics {
        /// <summary>The nearest box collider the ray enters within maxDistance; a ray starting inside a box
        /// does not hit it, as in Unity.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) {
            hitInfo = default;
            var dir = direction.normalized;
            float nearest = maxDistance;
            foreach (var box in UnityHost.FindObjectsOfType<BoxCollider>()) {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) {
                    continue;
                }
                // In the box's space the ray stays straight and t still counts world units along dir.
                var t = box.transform;
                Vector3 o = t.InverseTransformPoint(origin) - box.center, d = t.InverseTransformVector(dir);
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                var normal = Vector3.zero;
                for (int axis = 0; axis < 3; axis++) {
                    float oa = Get(o, axis), da = Get(d, axis), half = Get(box.size, axis) / 2;
                    if (Math.Abs(da) < 1e-9f) {
                        if (Math.Abs(oa) > half) {
                            enter = float.PositiveInfinity;
                        }
                        continue;
                    }
                    float t1 = (-half - oa) / da, t2 = (half - oa) / da;
                    if (Math.Min(t1, t2) > enter) {
                        enter = Math.Min(t1, t2);
                        normal = Vector3.zero;
                        Set(ref normal, axis, da > 0 ? -1 : 1);
                    }
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter >= 0 && enter <= exit && enter <= nearest) {
                    nearest = enter;
                    hitInfo = new RaycastHit {
                        point = origin + dir * enter, normal = (t.rotation * normal).normalized, distance = enter, collider = box
                    };
                }
            }
            return hitInfo.collider != null;
        }

        static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        static void Set(ref Vector3 v, int axis, float value) {
            if (axis == 0) {
                v.x = value;
            }
            else if (axis == 1) {
                v.y = value;
            }
            else {
                v.z = value;
            }
        }
    }
}
