/*
 * Supports the browser preview protocol by sizing capture grids, validating captured image
 * headers, encoding coverage bytes and producing content hashes and JSON responses. CaptureGrid
 * and PngDimensions enforce the same limits, MaximumGridEdge per side and MaximumGridPixels in
 * total, so a captured image can be checked against the budget it was planned under. Digest,
 * PayloadIdentity and SourceRevision combine into one SHA-256 revision string that changes
 * whenever any input that affects the preview changes. SerializeResponse wraps a result in an
 * id/result/error envelope and falls back to an error envelope when the payload is too large.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline
{
    [SuppressMessage("Usage", "CA1051:Do not declare visible instance fields", Justification = "These transient browser protocol records deliberately match JavaScript property names.")]
    internal static class Preview3DTransport
    {
        internal const int MaximumGridEdge = 6144;
        /// <summary>
        /// Equal to 4096 × 4096.
        /// </summary>
        internal const int MaximumGridPixels = 16777216;
        internal static int[] CaptureGrid(double width, double height, string quality)
        {
            if (double.IsNaN(width) || double.IsNaN(height) || double.IsInfinity(width) || double.IsInfinity(height) || width <= 0 || height <= 0) throw new InvalidDataException("工艺页展开范围无效。");
            // Quality sets the edge and dpi caps: "fast" uses 2048/127, "ultra" uses 6144/508, and
            // any other value uses 4096/254.
            var maximumEdge = quality == "fast" ? 2048 : quality == "ultra" ? MaximumGridEdge : 4096;
            var maximumDpi = quality == "fast" ? 127 : quality == "ultra" ? 508 : 254;
            var memoryDpi = Math.Sqrt(MaximumGridPixels / (width * height)) * 25.4;
            // The starting dpi is the smallest of the edge, memory and quality caps, never below
            // 1. For 300 × 200 mm at default quality, the edge cap is 4096·25.4/300 ≈ 346, the
            // memory cap is √(16777216/60000)·25.4 ≈ 424 and the quality cap is 254, so dpi is 254
            // and the grid is 3000 × 2000.
            for (var dpi = (int)Math.Max(1, Math.Min(maximumDpi, Math.Floor(Math.Min(maximumEdge * 25.4 / Math.Max(width, height), memoryDpi)))); dpi >= 1; dpi--)
            {
                // Adding 0.5 rounds half up, and 1e-7 absorbs floating error just below .5.
                // Because rounding can push a side over its cap, the loop steps dpi down until
                // both sides and the area fit.
                var gridWidth = Math.Max(1, Math.Floor(width * dpi / 25.4 + 0.5 + 1.0E-07));
                var gridHeight = Math.Max(1, Math.Floor(height * dpi / 25.4 + 0.5 + 1.0E-07));
                if (gridWidth <= maximumEdge && gridHeight <= maximumEdge && gridWidth * gridHeight <= MaximumGridPixels) return new[] { dpi, (int)gridWidth, (int)gridHeight };
            }
            throw new InvalidDataException("工艺页展开范围超过采集预算。");
        }
        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "The immediately preceding length check and span comparison validate this parameter.")]
        internal static int[] PngDimensions(byte[] bytes)
        {
            var signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };
            // At least 33 bytes are required, and the first 16 bytes must equal the fixed table.
            if (bytes == null || bytes.Length < 33 || !bytes.Take(signature.Length).SequenceEqual(signature)) throw new InvalidDataException("预览图稿 PNG 头部无效，请重新采集。");
            var dimensions = new int[2];
            for (var axis = 0; axis < 2; axis++)
            {
                var offset = 16 + axis * 4;
                // Reads a big-endian 32-bit value at offset 16 and then at offset 20. It is
                // assembled in a long so values of 2^31 and above cannot turn negative before the
                // range check.
                var value = ((long)bytes[offset] << 24) | ((long)bytes[offset + 1] << 16) | ((long)bytes[offset + 2] << 8) | bytes[offset + 3];
                if (value < 1 || value > MaximumGridEdge) throw new InvalidDataException("预览图稿尺寸超出采集范围，请重新采集。");
                dimensions[axis] = (int)value;
            }
            if ((long)dimensions[0] * dimensions[1] > MaximumGridPixels) throw new InvalidDataException("预览图稿超过共同网格预算，请降低分辨率。");
            return dimensions;
        }
        internal sealed class Coverage
        {
            public string Encoding;
            public string Data;
        }
        internal static Coverage EncodeCoverage(byte[] pixels)
        {
            using (var output = new MemoryStream())
            {
                // leaveOpen keeps output usable after the gzip stream is disposed, and disposal
                // flushes the final compressed bytes.
                using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true)) gzip.Write(pixels, 0, pixels.Length);
                // Compressed data is sent only if it is actually smaller. The Encoding tag tells
                // the receiver which form Data holds.
                var compressed = output.Length < pixels.Length;
                return new Coverage { Encoding = compressed ? "base64-gzip-u8" : "base64-u8", Data = Convert.ToBase64String(compressed ? output.ToArray() : pixels) };
            }
        }
        private static string Digest(object value)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 160 };
            // Produces a 64-character lowercase hex SHA-256 of the JSON text, so equal
            // serializations always give equal digests.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(serializer.Serialize(value)))).Replace("-", "").ToLowerInvariant();
        }
        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "A null value deliberately means the optional payload is absent.")]
        private static object PayloadIdentity(object value)
        {
            if (value == null) return null;
            // Non-dictionary payloads are reduced to a name-to-value map of their public
            // properties.
            var values = value as Dictionary<string, object> ?? value.GetType().GetProperties().ToDictionary(property => property.Name, property => property.GetValue(value));
            var map = values;
            if (!map.ContainsKey("sha256")) return value;
            // For payloads that carry their own sha256, bulky "data" is dropped and the remaining
            // keys are sorted ordinally. The identity then rests on the hash and metadata;
            // payloads without sha256 are returned and hashed whole.
            return map.Where(pair => pair.Key != "data").OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value);
        }
        internal static string SourceRevision(string session, string instanceToken, string geometryHash, string artworkHash, double[] placement, Dictionary<string, object> plates, object artworkInk, object artworkCmyk = null)
        {
            // Plates are ordered by role before hashing, so dictionary insertion order does not
            // affect the revision. A null plates map hashes as null.
            var plateItems = plates == null ? null : plates.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => new { role = pair.Key, sha256 = Digest(PayloadIdentity(pair.Value)) }).ToArray();
            // Null artworkInk or artworkCmyk still yields a digest of the serialized null, so a
            // present and an absent payload give different revisions.
            return Digest(new { session, instanceToken, geometryHash, artworkHash, placement, plates = plateItems, artworkInk = Digest(PayloadIdentity(artworkInk)), artworkCmyk = Digest(PayloadIdentity(artworkCmyk)) });
        }
        internal static string SerializeResponse(int id, object result, string error)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 384 * 1024 * 1024, RecursionLimit = 160 };
            // If serialization fails with InvalidOperationException, such as exceeding
            // MaxJsonLength, the same id is answered with a null result and a capacity error.
            try { return serializer.Serialize(new { id, result, error }); }
            catch (InvalidOperationException) { return serializer.Serialize(new { id, result = (object)null, error = "3D 图稿与工艺数据超出传输容量，请减少本次工艺页后重试。" }); }
        }
    }
}
