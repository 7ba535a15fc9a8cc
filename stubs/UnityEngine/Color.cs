// Stand-in for UnityEngine.Color: an RGBA colour of floats.
using System.Globalization;

namespace UnityEngine {
    /// <summary>
    /// HSVToRGB picks its case from the whole part of H times 6: H 0.5, S 1, V 1 gives case 3, cyan
    /// (0, 1, 1).
    /// </summary>
    public struct Color {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f) {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color clear => new Color(0, 0, 0, 0);
        public static Color white => new Color(1, 1, 1, 1);
        public static Color red => new Color(1, 0, 0, 1);
        public static Color blue => new Color(0, 0, 1, 1);
        public static Color cyan => new Color(0, 1, 1, 1);

        /// <summary>Hue, saturation and value in 0..1 to an opaque colour.</summary>
        public static Color HSVToRGB(float H, float S, float V) {
            float h = H * 6f, f = h - (int)h;
            float p = V * (1 - S), q = V * (1 - S * f), t = V * (1 - S * (1 - f));
            return (int)h switch {
                0 => new Color(V, t, p), 1 => new Color(q, V, p), 2 => new Color(p, V, t),
                3 => new Color(p, q, V), 4 => new Color(t, p, V), _ => new Color(V, p, q)
            };
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }
}
