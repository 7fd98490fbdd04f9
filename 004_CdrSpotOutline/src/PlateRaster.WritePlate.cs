/*
 * Turns a CorelDRAW selection into single-ink TIFF plates. CaptureParts builds a composite raster
 * whose Parts list holds one capture per bitmap shape and per run of vector shapes, in paint
 * order. Sample maps a click to a colour, trying vector ranges first, then parts from the top of
 * the stack down, then this raster's own BGRA pixels. WritePlate turns the pixels into alpha and
 * ink-amount planes, grows or shrinks them by a millimetre offset, and writes a five-channel
 * CMYK-plus-alpha TIFF into the raster's private directory. Dispose deletes that directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    public sealed partial class PlateRaster : IDisposable
    {
        /// <summary>
        /// Consecutive non-bitmap shapes are batched into one capture, and each bitmap shape gets
        /// its own capture, so Parts keeps paint order. For example, vector, vector, bitmap, vector
        /// gives three parts.
        /// </summary>
        private static PlateRaster CaptureParts(dynamic application, int vectorDpi, dynamic selected, bool vectorPreview)
        {
            dynamic original = application.ActiveDocument.ActivePage;
            PlateRaster group = null;
            try
            {
                group = vectorPreview ? Capture(application, vectorDpi, false, true, true) : CaptureMetadata(application);
                group.Deferred = false;
                group.Parts = new List<PlateRaster>();
                List<dynamic> ordered = PaintOrder(selected);
                // Each part joins the group and then stores its pixels.
                Action<PlateRaster> add = delegate(PlateRaster part) { group.Parts.Add(part); part.StorePixels(); };
                dynamic vectors = application.CreateShapeRange();
                Action flushVectors = delegate()
                {
                    if ((int)vectors.Count == 0) return;
                    vectors.CreateSelection();
                    add(Capture(application, vectorDpi, false, false, vectorPreview));
                    // A fresh range is needed because the old one has been captured. Without it,
                    // those shapes would be captured again with the next batch.
                    vectors = application.CreateShapeRange();
                };
                foreach (dynamic shape in ordered)
                {
                    PlateOperation.Object(shape);
                    if ((int)shape.Type == (int)cdrShapeType.cdrBitmapShape)
                    {
                        // Pending vectors are flushed before the bitmap so that stacking order is
                        // kept.
                        flushVectors();
                        shape.CreateSelection();
                        add(Capture(application, vectorDpi, false, false, true));
                    }
                    else vectors.Add(shape);
                }
                flushVectors();
                return group;
            }
            catch
            {
                // Parts that were already captured are released with the group, so a failed
                // capture leaves no temporary files behind.
                if (group != null)
                    group.Dispose();
                throw;
            }
            finally
            {
                // The finally block restores the page and the user's selection even on failure,
                // because each capture changed the active selection.
                original.Activate();
                selected.CreateSelection();
            }
        }

        /// <summary>
        /// x and y are pixel indices. Their pixel centre is mapped to document units with Y
        /// flipped, since row 0 is the top. With Width 50, PixelWidth 100 and x 0, the point is X +
        /// 0.25.
        /// </summary>
        public PlateColorSample Sample(int x, int y)
        {
            if (VectorRange != null)
            {
                PlateColorSample sample = PlateColorFilter.SampleVector(VectorRange, X + (x + .5) * Width / PixelWidth, Y + Height - (y + .5) * Height / PixelHeight);
                if (sample != null)
                    return sample;
            }
            if (Parts != null)
            {
                double testX = X + (x + .5) * Width / PixelWidth, testY = Y + Height - (y + 0.5) * Height / PixelHeight;
                // Parts are walked from last to first, so the shape painted on top answers first.
                for (int i = Parts.Count - 1; i >= 0; i--)
                {
                    PlateRaster part = Parts[i];
                    if (part.VectorRange != null)
                    {
                        PlateColorSample sample = PlateColorFilter.SampleVector(part.VectorRange, testX, testY);
                        if (sample != null)
                            return sample;
                        // A vector part that gives no sample is skipped rather than tested as
                        // pixels.
                        continue;
                    }
                    int partX = (int)Math.Floor((testX - part.X) * part.PixelWidth / part.Width),
                        partY = (int)Math.Floor((part.Y + part.Height - testY) * part.PixelHeight / part.Height);
                    if (partX >= 0 && partY >= 0 && partX < part.PixelWidth && partY < part.PixelHeight)
                    {
                        // If this call had to load the pixels, they are released in the finally
                        // block, so an unloaded part does not stay in memory.
                        bool partLoaded = part.LoadPixels();
                        try
                        {
                            // Only a part with non-zero alpha at that pixel answers. Otherwise the
                            // search goes on to the parts beneath it.
                            if (part.Pixels[(partY * part.PixelWidth + partX) * 4 + 3] > 0)
                                return part.Sample(partX, partY);
                        }
                        finally
                        {
                            if (partLoaded)
                                part.Pixels = null;
                        }
                    }
                }
                throw new InvalidOperationException("这里是透明区域，请点击有颜色的位置。");
            }
            bool loaded = LoadPixels();
            try
            {
                // Out-of-range indices are clamped to the nearest edge pixel.
                x = Math.Max(0, Math.Min(PixelWidth - 1, x));
                y = Math.Max(0, Math.Min(PixelHeight - 1, y));
                int offset = (y * PixelWidth + x) * 4;
                if (Pixels[offset + 3] == 0)
                    throw new InvalidOperationException("这里是透明区域，请点击有颜色的位置。");
                // Pixels are stored in BGRA order. Pixel therefore keeps B, G, R, while the label
                // reads them back as #RRGGBB.
                return new PlateColorSample
                {
                    ImageType = (int)cdrImageType.cdrRGBColorImage,
                    Pixel = new byte[] { Pixels[offset], Pixels[offset + 1], Pixels[offset + 2] },
                    Label = string.Format("#{0:X2}{1:X2}{2:X2}", Pixels[offset + 2], Pixels[offset + 1], Pixels[offset])
                };
            }
            finally
            {
                if (loaded)
                    Pixels = null;
            }
        }

        public string WritePlate(PlateMode mode, double offsetMm, PlateColorSample sample, bool cyan, int percent, out double left, out double bottom, out double width, out double height, bool allowEmpty = false, bool black = false, int minimum = 0)
        {
            bool loaded = LoadPixels();
            try
            {
                return WritePlateCore(mode, offsetMm, sample, cyan, percent, out left, out bottom, out width, out height, allowEmpty, black, minimum);
            }
            finally
            {
                if (loaded)
                    Pixels = null;
            }
        }

        /// <summary>
        /// Bounds come back in document units, and a null return means the result was empty while
        /// allowEmpty was set.
        /// </summary>
        private string WritePlateCore(PlateMode mode, double offsetMm, PlateColorSample sample, bool cyan, int percent, out double left, out double bottom, out double width, out double height, bool allowEmpty, bool black, int minimum)
        {
            left = X; bottom = Y; width = Width; height = Height;
            // The offset is converted from millimetres to pixels per axis. Values within 1e-9 of a
            // whole number are snapped, so floating-point error does not add a fractional edge.
            double pixelWidth = Width / PixelWidth, pixelHeight = Height / PixelHeight,
                ox = Math.Abs(offsetMm) * UnitsPerMm / pixelWidth, oy = Math.Abs(offsetMm) * UnitsPerMm / pixelHeight;
            if (Math.Abs(ox - Math.Round(ox)) < .000000001)
                ox = Math.Round(ox);
            if (Math.Abs(oy - Math.Round(oy)) < .000000001)
                oy = Math.Round(oy);
            // Padding is added only for a positive offset, which grows the shape. It shifts the
            // image by growX and growY inside the larger buffer.
            int growX = BitmapSize.Radius(Math.Ceiling(ox)), growY = BitmapSize.Radius(Math.Ceiling(oy)),
                shiftX = offsetMm > 0 ? growX : 0, shiftY = offsetMm > 0 ? growY : 0,
                w = BitmapSize.Padded(PixelWidth, shiftX), h = BitmapSize.Padded(PixelHeight, shiftY),
                size = BitmapSize.BufferLength(w, h);
            BitmapSize.TiffBytes(w, h);
            byte[] alpha = new byte[size], shade = new byte[size];
            bool any = false;
            bool inkAmount = mode == PlateMode.Grayscale || mode == PlateMode.InverseGrayscale;
            for (int y = 0; y < PixelHeight; y++)
                for (int x = 0; x < PixelWidth; x++)
                {
                    if (x == 0)
                        PlateOperation.Pulse(false);
                    // source indexes the BGRA pixel, and index points into the padded single-byte
                    // planes.
                    int source = (y * PixelWidth + x) * 4, index = (y + shiftY) * w + x + shiftX, covered = Pixels[source + 3];
                    // With a sample, only pixels whose RGB matches exactly stay covered. A non-RGB
                    // sample clears everything.
                    if (sample != null && (sample.Pixel == null || sample.ImageType != (int)cdrImageType.cdrRGBColorImage ||
                        Pixels[source] != sample.Pixel[0] || Pixels[source + 1] != sample.Pixel[1] || Pixels[source + 2] != sample.Pixel[2]))
                        covered = 0;
                    if (mode == PlateMode.Solid && covered > 0)
                        covered = 255;
                    // This is integer luma with weights 299, 587 and 114 and rounding. For pure
                    // red (R 255) it gives (76245 + 500) / 1000 = 76.
                    int shadeValue = (299 * Pixels[source + 2] + 587 * Pixels[source + 1] + 114 * Pixels[source] + 500) / 1000;
                    alpha[index] = (byte)covered;
                    shade[index] = (byte)(inkAmount ? shadeValue : covered);
                    any |= covered > 0;
                }
            if (!any)
            {
                if (allowEmpty)
                    return null;
                throw new InvalidOperationException("选区中没有可生成的颜色区域，请重新选择取色位置。");
            }
            if (inkAmount)
                PlateBitmapTone.Normalize(shade, alpha, mode == PlateMode.InverseGrayscale);
            // With no offset, grayscale shade is left unmultiplied and written in straight mode.
            // In every other case it is premultiplied by alpha so that the offset filter blends
            // ink and coverage together.
            bool plainGrayscale = inkAmount && ox == 0 && oy == 0;
            if (inkAmount && !plainGrayscale)
                for (int i = 0; i < size; i++)
                {
                    if (i % 65536 == 0)
                        PlateOperation.Pulse(false);
                    // The multiply is rounded: shade 200 with alpha 128 gives (25600 + 127) / 255
                    // = 100.
                    shade[i] = (byte)((shade[i] * alpha[i] + 127) / 255);
                }
            if (ox > 0 || oy > 0)
            {
                // Both planes get the same offset so they stay aligned. The sign of the offset
                // decides between growing and shrinking.
                alpha = PlateMask.OffsetFractional(alpha, w, h, ox, oy, offsetMm > 0);
                shade = PlateMask.OffsetFractional(shade, w, h, ox, oy, offsetMm > 0);
            }
            // Coverage is checked again because shrinking can remove every pixel.
            any = false;
            foreach (byte value in alpha)
                if (value > 0)
                {
                    any = true;
                    break;
                }
            if (!any)
            {
                if (allowEmpty)
                    return null;
                throw new InvalidOperationException("内缩后没有剩余区域，请减小内缩量。");
            }
            // The bounds move outward by the padding, so the plate still sits over the source.
            left = X - shiftX * pixelWidth; bottom = Y - shiftY * pixelHeight;
            width = w * pixelWidth; height = h * pixelHeight;
            string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tif");
            // A minimum ink level applies only in the grayscale modes.
            WriteTiff(path, w, h, alpha, shade, cyan, percent, Dpi, black, inkAmount ? minimum : 0, plainGrayscale);
            return path;
        }

        /// <summary>
        /// In the output TIFF, every pixel carries five 8-bit samples (C, M, Y, K, alpha). Only one
        /// ink channel is ever filled. coverage must be premultiplied unless straight is set.
        /// </summary>
        public static void WriteTiff(string path, int w, int h, byte[] alpha, byte[] coverage, bool cyan, int percent, int dpi, bool black = false, int minimum = 0, bool straight = false)
        {
            if (minimum < 0 || minimum > percent || percent > 100)
                throw new ArgumentException("位图墨量范围须为 0 至 100%，最低墨量不大于最高墨量。");
            // 146 is 8 header bytes, plus 2 for the entry count, 132 for 11 twelve-byte entries
            // and 4 for the next-IFD link. After that come five BitsPerSample shorts, so pixel
            // data starts at 156.
            const uint bitsOffset = 8 + 2 + 12 * 11 + 4, dataOffset = bitsOffset + 2 * 5;
            uint strip = BitmapSize.TiffBytes(w, h);
            int pixels = BitmapSize.BufferLength(w, h);
            if (alpha == null || coverage == null || alpha.Length != pixels || coverage.Length != pixels)
                throw new InvalidOperationException("分版透明度与墨量数据的像素尺寸不一致。");
            using (BinaryWriter output = new BinaryWriter(File.Create(path)))
            {
                // The header is little-endian "II", magic 42, with the first IFD at offset 8
                // holding 11 entries. Tags must stay in ascending order.
                output.Write((byte)0x49); output.Write((byte)0x49); output.Write((ushort)42); output.Write((uint)8); output.Write((ushort)11);
                Action<ushort, ushort, uint, uint> write = delegate(ushort id, ushort type, uint n, uint value)
                {
                    output.Write(id); output.Write(type); output.Write(n); output.Write(value);
                };
                write(256, 4, 1, (uint)w);
                write(257, 4, 1, (uint)h);
                write(258, 3, 5, bitsOffset);
                write(259, 3, 1, 1);
                // Photometric 5 is separated (CMYK), with no compression. The image is one chunky
                // strip with one unassociated extra sample (tag 338 value 2) for alpha.
                write(262, 3, 1, 5);
                write(273, 4, 1, dataOffset);
                write(277, 3, 1, 5);
                write(278, 4, 1, (uint)h);
                write(279, 4, 1, strip);
                write(284, 3, 1, 1);
                write(338, 3, 1, 2);
                // A zero next-IFD offset makes this the only image.
                output.Write(0u);
                for (int i = 0; i < 5; i++) output.Write((ushort)8);
                byte[] row = new byte[w * 5];
                for (int y = 0; y < h; y++)
                {
                    PlateOperation.Pulse(false);
                    Array.Clear(row, 0, row.Length);
                    for (int x = 0; x < w; x++)
                    {
                        int index = y * w + x;
                        // Black, cyan or magenta gets the ink. The value maps coverage into
                        // minimum..percent. In straight mode, coverage 0 with minimum 20 gives
                        // (5100 + 50) / 100 = 51. Otherwise the value is un-premultiplied by
                        // alpha: coverage 100, alpha 128, percent 100 gives 2556400 / 12800 = 199,
                        // capped at 255.
                        row[x * 5 + (black ? 3 : cyan ? 0 : 1)] = alpha[index] == 0 ? (byte)0 : straight ? (byte)(
                            ((coverage[index] * (percent - minimum)) + 255 * minimum + 50) / 100) :
                            (byte)Math.Min(255L, (((long)coverage[index] * 255 * (percent - minimum)) + ((long)alpha[index] * 255 * minimum) + alpha[index] * 50) / (alpha[index] * 100));
                        row[x * 5 + 4] = alpha[index];
                    }
                    output.Write(row);
                }
            }
        }

        public void Dispose()
        {
            if (Parts != null)
                foreach (PlateRaster part in Parts)
                    part.Dispose();
            Pixels = null;
            // Errors while deleting the temporary directory are ignored, so Dispose does not
            // throw.
            if (directory != null) try { Directory.Delete(directory, true); } catch { }
        }
    }
}
