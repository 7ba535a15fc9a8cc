// Stand-in for UnityEngine's RenderTexture, Texture2D, ImageConversion and SystemInfo: RGBA bytes,
// rows bottom-up as in Unity, black and opaque when new, whatever the format asked for; JPEG coding is StbImageWriteSharp's, decoding StbImageSharp's.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine {
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, BGRA32 = 20 }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    /// <summary>No GPU sets limits here: every format is supported.</summary>
    public static class SystemInfo {
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;

        public static bool SupportsBlendingOnRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public class RenderTexture : Texture {
        TextureDimension _dimension;
        internal byte[][] _faces;

        public RenderTexture(int width, int height, int depth) {
            this.width = width;
            this.height = height;
            graphicsFormat = GraphicsFormat.R8G8B8A8_SRGB;
            dimension = TextureDimension.Tex2D;
        }

        /// <summary>The pixels are 4 bytes each whatever the format and colour space; only graphicsFormat tells.</summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(width, height, depth) {
            bool linear = readWrite == RenderTextureReadWrite.Linear;
            graphicsFormat = format == RenderTextureFormat.BGRA32
                ? linear ? GraphicsFormat.B8G8R8A8_UNorm : GraphicsFormat.B8G8R8A8_SRGB
                : linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
        }

        /// <summary>Cube gives six faces (+X, -X, +Y, -Y, +Z, -Z); setting it clears the pixels.</summary>
        public TextureDimension dimension {
            get => _dimension;
            set {
                _dimension = value;
                _faces = Enumerable.Range(0, value == TextureDimension.Cube ? 6 : 1).Select(_ => Blank(width, height)).ToArray();
            }
        }

        public static RenderTexture active { get; set; }

        /// <summary>Blanks the pixels, as Unity frees them and recreates them blank on next use.</summary>
        public void Release() => dimension = _dimension;

        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);

        public static void ReleaseTemporary(RenderTexture rt) => DestroyImmediate(rt);

        /// <summary>Longitude along x (the middle looks down +Z), latitude along y.</summary>
        public void ConvertToEquirect(RenderTexture equirect, Camera.MonoOrStereoscopicEye eye = Camera.MonoOrStereoscopicEye.Mono) {
            if (_dimension != TextureDimension.Cube) {
                throw new ArgumentException("ConvertToEquirect needs a cubemap RenderTexture.");
            }
            for (int i = 0; i < equirect.width * equirect.height; i++) {
                double lat = (i / equirect.width + 0.5) / equirect.height * Math.PI - Math.PI / 2;
                double lon = (i % equirect.width + 0.5) / equirect.width * 2 * Math.PI - Math.PI;
                double x = Math.Cos(lat) * Math.Sin(lon), y = Math.Sin(lat), z = Math.Cos(lat) * Math.Cos(lon);
                double ax = Math.Abs(x), ay = Math.Abs(y), az = Math.Abs(z);
                // The face, and where on it across and down, as in the cube map convention.
                var (face, s, t) = ax >= ay && ax >= az ? (x > 0 ? 0 : 1, -z / x, -y / ax)
                    : ay >= az ? (y > 0 ? 2 : 3, x / ay, z / y) : (z > 0 ? 4 : 5, x / z, -y / az);
                int fx = Math.Min((int)((s + 1) / 2 * width), width - 1), fy = Math.Min((int)((1 - t) / 2 * height), height - 1);
                Array.Copy(_faces[face], (fy * width + fx) * 4, equirect._faces[0], i * 4, 4);
            }
        }

        internal static byte[] Blank(int width, int height) => Clear(new byte[width * height * 4], default);

        /// <summary>Fills with the colour, opaque.</summary>
        internal static byte[] Clear(byte[] pixels, Color c) {
            byte[] rgba = { Byte(c.r), Byte(c.g), Byte(c.b), 255 };
            for (int i = 0; i < pixels.Length; i++) {
                pixels[i] = rgba[i & 3];
            }
            return pixels;
        }

        static byte Byte(float value) => (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255);
    }

    public class Texture2D : Texture {
        internal byte[] _pixels;

        public Texture2D(int width, int height) {
            this.width = width;
            this.height = height;
            format = TextureFormat.RGBA32;
            graphicsFormat = GraphicsFormat.R8G8B8A8_SRGB;
            _pixels = RenderTexture.Blank(width, height);
        }

        /// <summary>Every format keeps 4 bytes a pixel in the order given: BGRA32 bytes are not reordered.</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) {
            format = textureFormat;
            graphicsFormat = textureFormat == TextureFormat.BGRA32 ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.R8G8B8A8_SRGB;
        }

        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags) : this(width, height) {
            graphicsFormat = format;
            this.format = format is GraphicsFormat.B8G8R8A8_SRGB or GraphicsFormat.B8G8R8A8_UNorm ? TextureFormat.BGRA32 : TextureFormat.RGBA32;
        }

        public TextureFormat format { get; }

        /// <summary>Does nothing: there is no GPU copy to update.</summary>
        public void Apply() { }

        /// <summary>Copies the bytes in; there must be exactly width * height * 4.</summary>
        public void LoadRawTextureData(byte[] data) {
            if (data.Length != _pixels.Length) {
                throw new ArgumentException($"LoadRawTextureData needs {_pixels.Length} bytes for {width}x{height}, got {data.Length}.");
            }
            Array.Copy(data, _pixels, data.Length);
        }

        /// <summary>For byte, the texture's own bytes (writes change it, as in Unity); other types get a copy.</summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct =>
            new NativeArray<T>((object)_pixels as T[] ?? MemoryMarshal.Cast<byte, T>(_pixels).ToArray());

        /// <summary>Copies that rectangle of RenderTexture.active to (destX, destY), skipping pixels
        /// outside either texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY) {
            var rt = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++) {
                for (int x = 0; x < (int)source.width; x++) {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height && dx >= 0 && dy >= 0 && dx < width && dy < height) {
                        Array.Copy(rt._faces[0], (sy * rt.width + sx) * 4, _pixels, (dy * width + dx) * 4, 4);
                    }
                }
            }
        }
    }

    /// <summary>Image files' rows go top-down, so rows are flipped both ways.</summary>
    public static class ImageConversion {
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75) {
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(Flip(tex._pixels, tex.width), tex.width, tex.height,
                StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
            return stream.ToArray();
        }

        /// <summary>PNG or JPEG; the texture takes the image's size. False, texture unchanged, on bad data.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) {
            try {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                (tex.width, tex.height, tex._pixels) = (image.Width, image.Height, Flip(image.Data, image.Width));
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        static byte[] Flip(byte[] pixels, int width) {
            var flipped = new byte[pixels.Length];
            for (int row = width * 4, y = 0; y < pixels.Length / row; y++) {
                Array.Copy(pixels, y * row, flipped, pixels.Length - (y + 1) * row, row);
            }
            return flipped;
        }
    }
}
