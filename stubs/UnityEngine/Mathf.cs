// Stand-in for UnityEngine.Mathf: the float helpers the program calls.
using System;

namespace UnityEngine {
    public static class Mathf {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        /// <summary>Where value lies between a and b, clamped to 0..1; 0 when a equals b.</summary>
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        /// <summary>Rounds halves to even, as Unity's Math.Round does.</summary>
        public static float Round(float f) => (float)Math.Round(f);
    }
}
