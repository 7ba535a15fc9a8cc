/*
 * Converts strings to GZip-compressed UTF-8 bytes and back; Decompress reverses Compress.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// Text to GZip bytes and back, UTF-8.
    /// </summary>
    public static class CompressionUtil
    {
        public static byte[] Compress(string text)
        {
            using var output = new MemoryStream();
            // The GZip stream is closed before ToArray so that its final block and trailer are in
            // the output.
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }

        public static string Decompress(byte[] bytes)
        {
            // Disposing the reader also closes the GZip and memory streams. Bytes that are not
            // GZip data make the read throw.
            using var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
