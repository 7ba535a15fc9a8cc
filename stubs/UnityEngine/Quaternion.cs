// Stand-in for UnityEngine.Quaternion: rotations with Unity's conventions (Euler order Z, X, Y;
// LookRotation with Z forward and Y up).
using System;
using System.Linq;

namespace UnityEngine {
    public struct Quaternion {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w) {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v) {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        /// <summary>The angle in degrees between two rotations.</summary>
        public static float Angle(Quaternion a, Quaternion b) {
            float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return dot > 0.999999f ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        /// <summary>Turns from towards to by at most maxDegreesDelta, along the shorter arc.</summary>
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta) {
            float angle = Angle(from, to);
            if (angle <= maxDegreesDelta || angle == 0f) {
                return to;
            }
            // Slerp by the fraction of the angle, with to on from's side of the sphere.
            float t = maxDegreesDelta / angle, half = angle * 0.5f * Mathf.Deg2Rad, sign = Dot(from, to) < 0 ? -1f : 1f;
            float a = (float)(Math.Sin((1 - t) * half) / Math.Sin(half)), b = sign * (float)(Math.Sin(t * half) / Math.Sin(half));
            return Normalize(new Quaternion(a * from.x + b * to.x, a * from.y + b * to.y, a * from.z + b * to.z, a * from.w + b * to.w));
        }

        public static Quaternion Normalize(Quaternion q) {
            float m = (float)Math.Sqrt(Dot(q, q));
            return m < 1e-6f ? identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        static Quaternion AxisAngle(Vector3 axis, float degrees) {
            float half = degrees * Mathf.Deg2Rad * 0.5f;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        /// <summary>Rotates z degrees about Z, then x about X, then y about Y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AxisAngle(Vector3.up, y) * AxisAngle(Vector3.right, x) * AxisAngle(Vector3.forward, z);

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        /// <summary>Each angle in 0..360, read back in the order Euler builds.</summary>
        public Vector3 eulerAngles {
            get {
                var q = Normalize(this);
                var right = q * Vector3.right;
                var up = q * Vector3.up;
                var fwd = q * Vector3.forward;
                // Rows of the rotation matrix: m12 = -sin(x), m02/m22 give y, m10/m11 give z.
                float sx = Math.Clamp(-fwd.y, -1f, 1f);
                float ex = (float)Math.Asin(sx);
                float ey, ez;
                if (Math.Abs(sx) < 0.9999f) {
                    ey = (float)Math.Atan2(fwd.x, fwd.z);
                    ez = (float)Math.Atan2(right.y, up.y);
                }
                else {
                    ey = (float)Math.Atan2(-right.z, right.x);
                    ez = 0f;
                }
                return new Vector3(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
            }
        }

        static float Wrap(float degrees) {
            float d = degrees % 360f;
            return d < 0f ? d + 360f : Math.Abs(d);
        }

        /// <summary>Z along forward and Y as near to up as possible. A zero forward logs and gives identity,
        /// as in Unity; an up parallel to forward falls back to the shortest turn from Z.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards = default) {
            upwards = upwards == Vector3.zero ? Vector3.up : upwards;
            var f = forward.normalized;
            if (f.sqrMagnitude == 0f) {
                Debug.Log("Look rotation viewing vector is zero");
                return identity;
            }
            var r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude == 0f) {
                var axis = Vector3.Cross(Vector3.forward, f);
                return axis.sqrMagnitude > 1e-10f
                    ? AxisAngle(axis.normalized, (float)Math.Acos(Math.Clamp(f.z, -1f, 1f)) * Mathf.Rad2Deg)
                    : f.z > 0 ? identity : new Quaternion(0, 1, 0, 0);
            }
            var u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f) {
            float trace = r.x + u.y + f.z;
            Quaternion q;
            if (trace > 0f) {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            else if (r.x > u.y && r.x > f.z) {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                q = new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            else if (u.y > f.z) {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                q = new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            else {
                float s = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
                q = new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
            }
            return Normalize(q);
        }

        public override string ToString() =>
            "(" + string.Join(", ", new[] { x, y, z, w }.Select(c => c.ToString("F5", System.Globalization.CultureInfo.InvariantCulture))) + ")";
    }
}
