// Stand-in for UnityEngine's Graphics and texture formats: copies between the pixel bytes Texture2D and
// RenderTexture hold (see Pixels.cs); the formats only label them.
using System;

namespace UnityEngine {
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }

    public static class Graphics {
        /// <summary>Scales the source into dest, nearest pixel, and makes dest the active render target, as in
        /// Unity; a source without pixels leaves dest as it is.</summary>
        public static void Blit(Texture source, RenderTexture dest) {
            var from = Pixels(source);
            if (from != null) {
                for (int y = 0; y < dest.height; y++) {
                    for (int x = 0; x < dest.width; x++) {
                        int sx = (2 * x + 1) * source.width / (2 * dest.width), sy = (2 * y + 1) * source.height / (2 * dest.height);
                        Array.Copy(from, (sy * source.width + sx) * 4, dest._faces[0], (y * dest.width + x) * 4, 4);
                    }
                }
            }
            RenderTexture.active = dest;
        }

        /// <summary>Sets RenderTexture.active, which ReadPixels reads; null unsets it.</summary>
        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;

        /// <summary>The sizes must match; nothing is copied when either holds no pixels.</summary>
        public static void CopyTexture(Texture src, Texture dst) {
            if (src.width != dst.width || src.height != dst.height) {
                throw new ArgumentException($"CopyTexture needs equal sizes: {src.width}x{src.height} vs {dst.width}x{dst.height}.");
            }
            byte[] from = Pixels(src), to = Pixels(dst);
            if (from != null && to != null) {
                Array.Copy(from, to, from.Length);
            }
        }

        static byte[] Pixels(Texture texture) => texture switch {
            Texture2D t => t._pixels,
            RenderTexture rt => rt._faces[0],
            _ => null
        };
    }
}

namespace UnityEngine.Experimental.Rendering {
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 4, R8G8B8A8_SRGB = 8, B8G8R8A8_UNorm = 52, B8G8R8A8_SRGB = 56 }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1 }
}
