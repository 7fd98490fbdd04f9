/*
 * Turns an image file into a padded mask with one byte per pixel, grows or shrinks a mask by
 * elliptical radii, and writes a mask back out as an 8-bit gray BMP. ReadCoverage produces the
 * 0–255 coverage array. Offset takes a running maximum (expand) or minimum (shrink) over an
 * ellipse, and OffsetFractional blends two or four integer Offset results to get fractional radii.
 * Long loops call PlateOperation.Pulse regularly.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CdrSpotOutline
{
    public static class PlateMask
    {
        /// <summary>
        /// true selects Area, which is raw alpha; false selects Grayscale, where darkness is
        /// weighted by alpha.
        /// </summary>
        public static byte[] ReadOpacity(string file, bool useOpacity, int padding, out int width, out int height)
        {
            return ReadCoverage(file, useOpacity ? PlateMode.Area : PlateMode.Grayscale, padding, out width,
                                out height);
        }

        public static byte[] ReadCoverage(string file, PlateMode mode, int padding, out int width, out int height)
        {
            if (!Enum.IsDefined(typeof(PlateMode), mode)) throw new ArgumentException("请选择有效的生成方式。");
            using (Bitmap source = new Bitmap(file))
            using (Bitmap bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    // SourceCopy writes source pixels, including their alpha, straight into the
                    // ARGB copy instead of blending them over it.
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height), 0, 0,
                                       source.Width, source.Height, GraphicsUnit.Pixel);
                }
                // Image pixel (x, y) is stored shifted by padding on both axes; mask cells that
                // are not written stay 0.
                width = BitmapSize.Padded(bitmap.Width, padding);
                height = BitmapSize.Padded(bitmap.Height, padding);
                byte[] opacity = new byte[BitmapSize.BufferLength(width, height, 1)];
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                                  ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    byte[] row = new byte[bitmap.Width * 4];
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        PlateOperation.Pulse(false);
                        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            int pixel = x * 4;
                            byte alpha = row[pixel + 3];
                            // Alpha values of 1 and 0 both count as fully transparent.
                            if (alpha <= 1) alpha = 0;
                            int value;
                            if (mode == PlateMode.Grayscale || mode == PlateMode.InverseGrayscale)
                            {
                                // Rows are in BGRA byte order, so this is 0.299R + 0.587G +
                                // 0.114B, rounded. Worked example: black (0,0,0) at alpha 128
                                // under Grayscale gives (255*128+127)/255 = 128; white gives 0.
                                int luminance = (299 * row[pixel + 2] + 587 * row[pixel + 1] +
                                                 114 * row[pixel] + 500) / 1000;
                                value = ((mode == PlateMode.InverseGrayscale ? luminance : 255 - luminance) *
                                         alpha + 127) / 255;
                            }
                            else
                                value = mode == PlateMode.Area ? alpha : alpha > 0 ? 255 : 0;
                            opacity[(y + padding) * width + x + padding] = (byte)value;
                        }
                    }
                }
                finally { bitmap.UnlockBits(data); }
                return opacity;
            }
        }

        public static byte[] OffsetFractional(byte[] source, int width, int height, double radiusX,
                                              double radiusY, bool expand)
        {
            if (radiusX < 0 || radiusY < 0)
                throw new ArgumentOutOfRangeException("radius", "像素边缘半径须为非负数。");
            BitmapSize.Radius(Math.Ceiling(radiusX), MidpointRounding.ToEven);
            BitmapSize.Radius(Math.Ceiling(radiusY), MidpointRounding.ToEven);
            // Radii within 1e-9 of a whole number are snapped, so fx or fy becomes 0 and the extra
            // Offset passes are skipped.
            if (Math.Abs(radiusX - Math.Round(radiusX)) < 1e-9) radiusX = Math.Round(radiusX);
            if (Math.Abs(radiusY - Math.Round(radiusY)) < 1e-9) radiusY = Math.Round(radiusY);
            int x = (int)Math.Floor(radiusX);
            int y = (int)Math.Floor(radiusY);
            double fx = radiusX - x;
            double fy = radiusY - y;
            // Returns the horizontally interpolated result for one vertical radius. Worked
            // example: radiusX 2.5 gives x=2 and fx=0.5, so the results of Offset(2, ry) and
            // Offset(3, ry) are averaged.
            Func<int, byte[]> columns = delegate(int ry)
            {
                byte[] low = Offset(source, width, height, x, ry, expand);
                if (fx > 0)
                {
                    byte[] high = Offset(source, width, height, x + 1, ry, expand);
                    Blend(low, high, fx);
                }
                return low;
            };
            byte[] result = columns(y);
            // A fractional vertical radius blends in a second column pass at y+1, so up to four
            // Offset calls are made in total.
            if (fy > 0) Blend(result, columns(y + 1), fy);
            return result;
        }

        /// <summary>
        /// Interpolates in place into low. Worked example: low 100, high 200, fraction 0.25 gives
        /// 125.
        /// </summary>
        private static void Blend(byte[] low, byte[] high, double fraction)
        {
            for (int i = 0; i < low.Length; i++)
            {
                if (i % 65536 == 0) PlateOperation.Pulse(false);
                low[i] = (byte)Math.Round(low[i] + (high[i] - low[i]) * fraction, MidpointRounding.AwayFromZero);
            }
        }

        public static byte[] Offset(byte[] source, int width, int height, int radius, bool expand)
        {
            return Offset(source, width, height, radius, radius, expand);
        }

        /// <summary>
        /// Dilates (expand: maximum) or erodes (minimum) with an ellipse of radiusX by radiusY;
        /// pixels outside the image count as 0. For each vertical shift dy, a sliding-window
        /// extreme over the shifted source row is merged into result.
        /// </summary>
        public static byte[] Offset(byte[] source, int width, int height, int radiusX, int radiusY, bool expand)
        {
            // A zero radius returns a copy, so the caller always gets a fresh array it can change.
            if (radiusX == 0 && radiusY == 0) return (byte[])source.Clone();
            // Caps the work at width*height*(2*radiusY+1) row samples. The product is computed in
            // double so it cannot overflow int.
            if ((double)width * height * (2 * radiusY + 1) > 500000000)
                throw new InvalidOperationException("当前尺寸和边缘调整量计算较大，请分区生成或减少内缩/外扩量。");
            byte[] result = new byte[source.Length];
            // Erosion starts from 255 so minimums can only lower it; dilation starts from the
            // zeros of the new array.
            if (!expand)
                for (int index = 0; index < result.Length; index++) result[index] = 255;
            // Head and tail reset for each row, and at most width+2*half ≤ width+2*radiusX indices
            // are pushed per row.
            int[] deque = new int[width + 2 * radiusX + 1];
            for (int dy = -radiusY; dy <= radiusY; dy++)
            {
                // Half-width of the ellipse at this dy. Worked example: radiusX 4, radiusY 2, dy 1
                // gives floor(4*sqrt(0.75)) = 3.
                int half = radiusY == 0 ? radiusX : (int)Math.Floor(radiusX *
                              Math.Sqrt(Math.Max(0,
                              1 - (double)dy * dy / ((double)radiusY * radiusY))));
                for (int y = 0; y < height; y++)
                {
                    PlateOperation.Pulse(false);
                    int sourceY = y + dy;
                    int row = y * width;
                    if (sourceY < 0 || sourceY >= height)
                    {
                        // A shifted row that falls off the image contributes only zeros, which
                        // clears an eroded row and leaves a dilated row unchanged.
                        if (!expand) Array.Clear(result, row, width);
                        continue;
                    }
                    int head = 0, tail = 0;
                    int inputRow = sourceY * width;
                    for (int sample = -half; sample < width + half; sample++)
                    {
                        byte incoming = sample < 0 || sample >= width ? (byte)0 : source[inputRow + sample];
                        while (tail > head)
                        {
                            int previous = deque[tail - 1];
                            byte previousValue = previous < 0 || previous >= width ? (byte)0 : source[inputRow + previous];
                            // Keeps deque values strictly decreasing (expand) or increasing
                            // (shrink); equal values drop the older index, so the head always
                            // holds the window's extreme.
                            if (expand ? previousValue > incoming : previousValue < incoming) break;
                            tail--;
                        }
                        deque[tail++] = sample;
                        // Output is centred: its window spans samples output-half to output+half,
                        // and older indices are dropped from the head.
                        int output = sample - half;
                        while (tail > head && deque[head] < sample - 2 * half) head++;
                        if (output < 0 || output >= width) continue;
                        int chosen = deque[head];
                        byte value = chosen < 0 || chosen >= width ? (byte)0 : source[inputRow + chosen];
                        if (expand ? value > result[row + output] : value < result[row + output])
                            result[row + output] = value;
                    }
                }
            }
            return result;
        }

        public static void SaveGray(byte[] opacity, int width, int height, string path)
        {
            using (Bitmap image = new Bitmap(width, height, PixelFormat.Format8bppIndexed))
            {
                ColorPalette palette = image.Palette;
                for (int i = 0; i < 256; i++) palette.Entries[i] = Color.FromArgb(i, i, i);
                image.Palette = palette;
                BitmapData data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly,
                                                 PixelFormat.Format8bppIndexed);
                try
                {
                    byte[] row = new byte[width];
                    for (int y = 0; y < height; y++)
                    {
                        // Values are inverted, so full coverage 255 is stored as black and 0 as
                        // white in the gray palette.
                        for (int x = 0; x < width; x++) row[x] = (byte)(255 - opacity[y * width + x]);
                        // Each row is copied at its stride offset, because the bitmap stride can
                        // exceed width.
                        Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), width);
                    }
                }
                finally { image.UnlockBits(data); }
                image.Save(path, ImageFormat.Bmp);
            }
        }
    }
}
