/*
 * Holds a grayscale glyph image as a row-major byte array in which 255 is blank paper and lower
 * values are ink, and provides the steps to build, crop, resample and compare such masks. Masks
 * are made from bitmaps, cropped to their ink with Tight and scaled to a fixed size with
 * Normalize. Before that, wide blank gaps can be squeezed out, or a line of ideographs can be cut
 * into single-character masks. Similarity and ShapeSimilarity then score two masks of equal size.
 * ShapeSimilarity relies on a per-instance distance map that is computed once and cached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace CdrSpotOutline.TextRecovery
{
    // 灰度掩膜（255 空白 → 0 墨芯）及相似度
    internal sealed class GlyphMask
    {
        /// <summary>
        /// Pixels below this value count as ink in every ink test; values from 170 to 255 count as
        /// blank.
        /// </summary>
        public const int InkThreshold = 170;

        public readonly int W;
        public readonly int H;
        /// <summary>
        /// Row-major, indexed as y * W + x; the array passed to the constructor is stored as is,
        /// not copied.
        /// </summary>
        public readonly byte[] Pixels;

        /// <summary>
        /// Filled on the first Distances call and reused afterwards, so it reflects Pixels as they
        /// were at that moment.
        /// </summary>
        private float[] distanceCache;

        public GlyphMask(int w, int h, byte[] pixels)
        {
            if (w < 1 || h < 1 || pixels == null || pixels.Length != w * h)
                throw new ArgumentException("掩膜尺寸不符。");
            W = w;
            H = h;
            Pixels = pixels;
        }

        // 铺白底转为 24bpp 后取 RGB 均值作灰度
        public static GlyphMask FromBitmap(Bitmap source)
        {
            // Drawing onto a white 24bpp canvas turns transparent areas into blank paper and gives
            // a fixed three-bytes-per-pixel layout for the loop below.
            using (var flat = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(flat))
                {
                    g.Clear(Color.White);
                    g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height),
                        0, 0, source.Width, source.Height, GraphicsUnit.Pixel);
                }
                var data = flat.LockBits(new Rectangle(0, 0, flat.Width, flat.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    // Stride may be padded past Width * 3, and Math.Abs covers bottom-up bitmaps
                    // whose stride is negative.
                    var row = new byte[Math.Abs(data.Stride)];
                    var pixels = new byte[flat.Width * flat.Height];
                    for (int y = 0; y < flat.Height; ++y)
                    {
                        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                        int o = y * flat.Width;
                        for (int x = 0; x < flat.Width; ++x)
                            pixels[o + x] = (byte)((row[x * 3] + row[x * 3 + 1] + row[x * 3 + 2]) / 3);
                    }
                    return new GlyphMask(flat.Width, flat.Height, pixels);
                }
                finally
                {
                    flat.UnlockBits(data);
                }
            }
        }

        public Bitmap ToBitmap()
        {
            var bmp = new Bitmap(W, H, PixelFormat.Format24bppRgb);
            var data = bmp.LockBits(new Rectangle(0, 0, W, H),
                ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                // The row buffer spans the full stride, so any padding bytes past W * 3 are
                // written as zeros.
                var row = new byte[Math.Abs(data.Stride)];
                for (int y = 0; y < H; ++y)
                {
                    for (int x = 0; x < W; ++x)
                    {
                        byte v = Pixels[y * W + x];
                        row[x * 3] = v;
                        row[x * 3 + 1] = v;
                        row[x * 3 + 2] = v;
                    }
                    Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
            return bmp;
        }

        public string ToPngBase64()
        {
            using (var bmp = ToBitmap())
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // 最小外接矩形（墨芯 < 阈值）；空白返回 null
        public int[] Tight()
        {
            // Starting from an inverted box means a mask without ink leaves maxX < minX and
            // returns null.
            int minX = W, maxX = -1, minY = H, maxY = -1;
            for (int y = 0; y < H; ++y)
            {
                int o = y * W;
                for (int x = 0; x < W; ++x)
                {
                    if (Pixels[o + x] >= InkThreshold)
                        continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            if (maxX < minX || maxY < minY)
                return null;
            // The result is {x, y, width, height}; e.g. ink only in columns 3..5 of row 2 gives
            // {3, 2, 3, 1}.
            return new[] { minX, minY, maxX - minX + 1, maxY - minY + 1 };
        }

        // 取 rect 窗口归一化到 w×h（box/面积加权采样，降采样抗锯齿保留）
        public GlyphMask Normalize(int[] rect, int w, int h)
        {
            var result = new byte[w * h];
            // Each output pixel covers a scaleX by scaleY window of source pixels; e.g. a 64-wide
            // rect mapped to w = 32 gives scaleX 2, so output column 0 averages source columns
            // rect[0] and rect[0]+1 at full weight.
            double scaleX = (double)rect[2] / w;
            double scaleY = (double)rect[3] / h;
            for (int y = 0; y < h; ++y)
            {
                double sy0 = rect[1] + y * scaleY;
                double sy1 = sy0 + scaleY;
                int syFrom = (int)Math.Floor(sy0);
                // Ceiling minus one is the last source row the window touches; the guard keeps at
                // least one row when scaling up.
                int syTo = (int)Math.Ceiling(sy1) - 1;
                if (syTo < syFrom) syTo = syFrom;
                for (int x = 0; x < w; ++x)
                {
                    double sx0 = rect[0] + x * scaleX;
                    double sx1 = sx0 + scaleX;
                    int sxFrom = (int)Math.Floor(sx0);
                    int sxTo = (int)Math.Ceiling(sx1) - 1;
                    if (sxTo < sxFrom) sxTo = sxFrom;
                    double sum = 0, weight = 0;
                    for (int j = syFrom; j <= syTo; ++j)
                    {
                        // This is the overlap of the window with source row j, so partial rows
                        // count in proportion; e.g. when upscaling with scale 0.5, the window
                        // 0.5..1.0 takes half weight from row 0.
                        double oy = Math.Min(sy1, j + 1) - Math.Max(sy0, j);
                        if (oy <= 0) continue;
                        // Indices outside the mask are clamped to the nearest edge, so a rect
                        // reaching past the border repeats the edge pixels.
                        int rowOffset = Clamp(j, H) * W;
                        for (int i = sxFrom; i <= sxTo; ++i)
                        {
                            double ox = Math.Min(sx1, i + 1) - Math.Max(sx0, i);
                            if (ox <= 0) continue;
                            double a = ox * oy;
                            sum += Pixels[rowOffset + Clamp(i, W)] * a;
                            weight += a;
                        }
                    }
                    // Weight stays zero only when the window has no area, as with a zero-sized
                    // rect; such pixels become blank.
                    result[y * w + x] = weight > 0 ? (byte)Math.Round(sum / weight) : (byte)255;
                }
            }
            return new GlyphMask(w, h, result);
        }

        private static int Clamp(int v, int max)
        {
            return v < 0 ? 0 : (v > max - 1 ? max - 1 : v);
        }

        // 压缩过宽的空白列（连续空白列至多保留 H*6%）；无可压缩时返回自身
        public GlyphMask CompactSpacing()
        {
            // For H = 48 the limit is Math.Round(2.88) = 3, so at most three consecutive blank
            // columns survive anywhere, including at the left edge.
            int gapLimit = Math.Max(1, (int)Math.Round(H * 0.06));
            var keep = new List<int>();
            int inkGap = 0;
            for (int x = 0; x < W; ++x)
            {
                bool ink = false;
                for (int y = 0; y < H && !ink; ++y)
                    ink = Pixels[y * W + x] < InkThreshold;
                // inkGap counts blank columns since the last ink column; only the first gapLimit
                // columns of each blank run are kept.
                inkGap = ink ? 0 : inkGap + 1;
                if (inkGap <= gapLimit)
                    keep.Add(x);
            }
            // When no column was dropped, this same instance is returned rather than a copy.
            if (keep.Count == W)
                return this;
            var result = new byte[keep.Count * H];
            for (int y = 0; y < H; ++y)
                for (int i = 0; i < keep.Count; ++i)
                    result[y * keep.Count + i] = Pixels[y * W + keep[i]];
            return new GlyphMask(keep.Count, H, result);
        }

        // 在近似等距位置附近取墨迹最少的列作字间空隙，切成 count 块并各自归一化到 32×48；切不开返回 null
        public GlyphMask[] SplitIdeographs(int count)
        {
            // Requires 2 to 40 pieces and at least 4 columns per piece.
            if (count < 2 || count > 40 || W < count * 4)
                return null;
            int[] ink = new int[W];
            for (int x = 0; x < W; ++x)
            {
                int n = 0;
                for (int y = 0; y < H; ++y)
                    if (Pixels[y * W + x] < InkThreshold)
                        ++n;
                ink[x] = n;
            }
            var cuts = new int[count + 1];
            cuts[count] = W;
            // Cuts start at column 0 (cuts[0] stays 0) and end at W; interior cut k is searched
            // for around k * pitch.
            double pitch = (double)W / count;
            for (int k = 1; k < count; ++k)
            {
                double at = k * pitch;
                double best = double.MaxValue;
                int bestAt = -1;
                // The window reaches 27% of the pitch on either side of the expected position and
                // starts at least 2 columns after the previous cut, which also keeps x - 1 inside
                // the array; e.g. W = 200 and count = 4 give pitch 50, and the first cut is
                // searched over x = 36..62.
                int from = Math.Max(cuts[k - 1] + 2, (int)(at - pitch * 0.27));
                int to = Math.Min(W - 1, (int)(at + pitch * 0.27));
                for (int x = from; x < to; ++x)
                {
                    // The score is the ink in the column pair at the cut plus 0.035 per column of
                    // distance from the expected position, so near-ties go to the gap closest to
                    // even spacing.
                    double score = ink[x] + ink[x - 1] + Math.Abs(x - at) * 0.035;
                    if (score < best)
                    {
                        best = score;
                        bestAt = x;
                    }
                }
                // If there is no candidate, or the chosen pair carries more than 24% of H in ink,
                // the line cannot be split cleanly and the whole split fails.
                if (bestAt < 0 || ink[bestAt] + ink[bestAt - 1] > H * 0.24)
                    return null;
                cuts[k] = bestAt;
            }
            var result = new GlyphMask[count];
            for (int k = 0; k < count; ++k)
            {
                int x0 = cuts[k];
                int x1 = cuts[k + 1] - 1;
                // Finds the vertical ink extent within the piece first, then the horizontal extent
                // within those rows only; together they form the crop passed to Normalize.
                int vTop = H;
                int vBottom = -1;
                for (int y = 0; y < H; ++y)
                    for (int x = x0; x <= x1; ++x)
                        if (Pixels[y * W + x] < InkThreshold)
                        {
                            if (y < vTop) vTop = y;
                            if (y > vBottom) vBottom = y;
                        }
                // A piece with no ink fails the whole split.
                if (vBottom < vTop)
                    return null;
                int hLeft = x1;
                int hRight = x0;
                for (int x = x0; x <= x1; ++x)
                    for (int y = vTop; y <= vBottom; ++y)
                        if (Pixels[y * W + x] < InkThreshold)
                        {
                            if (x < hLeft) hLeft = x;
                            if (x > hRight) hRight = x;
                        }
                result[k] = Normalize(new[] { hLeft, vTop, hRight - hLeft + 1, vBottom - vTop + 1 }, 32, 48);
            }
            return result;
        }

        // 墨量加权杰卡德（交集取较小墨量，并集 = 两者之和 - 交集），
        // 在 ±1px 平移范围内取最大值
        public static double Similarity(GlyphMask a, GlyphMask b)
        {
            if (a.W != b.W || a.H != b.H)
                throw new ArgumentException("掩膜尺寸不一致。");
            // Ink is 255 minus the pixel value, so blank counts 0 and full ink counts 255; totA
            // covers all of a, while totB is summed only over the overlap for each shift.
            long totA = 0;
            foreach (byte v in a.Pixels)
                totA += 255 - v;
            double best = 0;
            for (int dy = -1; dy <= 1; ++dy)
            {
                for (int dx = -1; dx <= 1; ++dx)
                {
                    long inter = 0, totB = 0;
                    // These bounds limit the scan to the pixels of a whose shifted partner lies
                    // inside b.
                    int x0 = Math.Max(0, -dx), x1 = Math.Min(a.W, a.W - dx);
                    int y0 = Math.Max(0, -dy), y1 = Math.Min(a.H, a.H - dy);
                    for (int y = y0; y < y1; ++y)
                    {
                        int i = y * a.W + x0;
                        int j = (y + dy) * b.W + x0 + dx;
                        for (int x = x0; x < x1; ++x, ++i, ++j)
                        {
                            int ia = 255 - a.Pixels[i];
                            int ib = 255 - b.Pixels[j];
                            inter += ia < ib ? ia : ib;
                            totB += ib;
                        }
                    }
                    // Union is zero only when neither overlap holds any ink; that shift is
                    // skipped, so two blank masks score 0.
                    long union = totA + totB - inter;
                    if (union > 0)
                        best = Math.Max(best, (double)inter / union);
                }
            }
            return best;
        }

        // 形态相似：各自墨迹按到对方墨迹的距离衰减（3px 内线性）计分，
        // 按墨迹量平衡后与 Similarity 加权合成
        public static double ShapeSimilarity(GlyphMask a, GlyphMask b)
        {
            // Throws like Similarity when the sizes differ; each mask's distance map is computed
            // once and then cached.
            double mutual = Similarity(a, b);
            float[] da = a.Distances();
            float[] db = b.Distances();
            double inA = 0, inB = 0, interAB = 0, unionAB = 0;
            for (int i = 0; i < a.Pixels.Length; ++i)
            {
                double va = (255 - a.Pixels[i]) / 255.0;
                double vb = (255 - b.Pixels[i]) / 255.0;
                inA += va;
                inB += vb;
                // Ink in a counts in full where b has ink, half at distance 1.5 and nothing from 3
                // pixels away; unionAB does the same for b's ink measured against a.
                interAB += va * Math.Max(0f, 1f - db[i] / 3f);
                unionAB += vb * Math.Max(0f, 1f - da[i] / 3f);
            }
            // A mask with no ink scores 0, whatever mutual was.
            if (inA <= 0 || inB <= 0)
                return 0;
            // Balance damps the shape term when the ink amounts differ; e.g. inA 100 and inB 400
            // give sqrt(0.25) = 0.5. The result is at most 0.8 + 0.1 * 2 = 1.0.
            double balance = Math.Sqrt(Math.Min(inA, inB) / Math.Max(inA, inB));
            return 0.8 * mutual + 0.1 * (interAB / inA + unionAB / inB) * balance;
        }

        // 倒角距离变换（8-邻域，对角 1.414，两趟扫描）：各像素到最近墨迹像素的近似距离
        private float[] Distances()
        {
            if (distanceCache != null)
                return distanceCache;
            var distances = new float[Pixels.Length];
            for (int i = 0; i < distances.Length; ++i)
                distances[i] = Pixels[i] >= InkThreshold ? 1000f : 0f;
            // The forward pass takes the left, top, top-left and top-right neighbours; the
            // backward pass below covers the other four, so every pixel sees paths from all
            // directions.
            for (int y = 0; y < H; ++y)
            {
                for (int x = 0; x < W; ++x)
                {
                    int i = y * W + x;
                    if (x > 0)
                        distances[i] = Math.Min(distances[i], distances[i - 1] + 1f);
                    if (y > 0)
                    {
                        distances[i] = Math.Min(distances[i], distances[i - W] + 1f);
                        if (x > 0)
                            distances[i] = Math.Min(distances[i], distances[i - W - 1] + 1.414f);
                        if (x + 1 < W)
                            distances[i] = Math.Min(distances[i], distances[i - W + 1] + 1.414f);
                    }
                }
            }
            for (int y = H - 1; y >= 0; --y)
            {
                for (int x = W - 1; x >= 0; --x)
                {
                    int i = y * W + x;
                    if (x + 1 < W)
                        distances[i] = Math.Min(distances[i], distances[i + 1] + 1f);
                    if (y + 1 < H)
                    {
                        distances[i] = Math.Min(distances[i], distances[i + W] + 1f);
                        if (x > 0)
                            distances[i] = Math.Min(distances[i], distances[i + W - 1] + 1.414f);
                        if (x + 1 < W)
                            distances[i] = Math.Min(distances[i], distances[i + W + 1] + 1.414f);
                    }
                }
            }
            return distanceCache = distances;
        }
    }
}
