// Stand-in for UnityEngine.Vector2: a 2D vector, converting to and from Vector3 as in Unity.
using System;
using System.Globalization;
using System.Linq;

namespace UnityEngine {
    public struct Vector2 : IEquatable<Vector2> {
        public float x;
        public float y;

        public Vector2(float x, float y) {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);

        /// <summary>Approximate, as in Unity: equal when closer than 1e-5.</summary>
        public static bool operator ==(Vector2 a, Vector2 b) => (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        public bool Equals(Vector2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        /// <summary>
        /// Hashes differ from Unity's shift-and-XOR mix and, through HashCode.Combine, between
        /// runs; equal vectors still hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y);

        public override string ToString() => ToString("F2");

        public string ToString(string format) =>
            "(" + string.Join(", ", new[] { x, y }.Select(c => c.ToString(format, CultureInfo.InvariantCulture))) + ")";
    }
}
