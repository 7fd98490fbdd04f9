/*
 * Turns a bitmap shape into a single-ink plate: its coverage mask becomes the transparency channel
 * and its colour becomes either a flat fill of the ink or per-pixel tones in one CMYK channel.
 * Convert collects coverage (and optional tones) as top-down byte buffers, may grow or shrink the
 * mask via PlateMask.Offset, then writes the buffers back tile by tile through WriteGray and
 * WriteChannel. When growing needs a larger canvas, ReplaceExpanded rebuilds the image through a
 * temporary PNG import, and Convert then resizes and shifts the shape so the original pixels stay
 * in place.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace CdrSpotOutline
{
    internal static class BitmapPlate
    {
        /// <summary>
        /// Pixel size, position and real-unit size are read before any ConvertTo call, because
        /// later steps rebuild the image and compare against these values.
        /// </summary>
        public static void Convert(dynamic application, dynamic value, dynamic ink, PlateMode mode, double offsetMm)
        {
            int width = (int)value.Bitmap.SizeWidth;
            int height = (int)value.Bitmap.SizeHeight;
            double left = (double)value.LeftX;
            double bottom = (double)value.BottomY;
            double widthRealUnits = (double)value.SizeWidth;
            double heightRealUnits = (double)value.SizeHeight;
            dynamic coverageImage = (bool)value.Bitmap.Transparent ? value.Bitmap.ImageAlpha.GetCopy() : null;
            byte[] tones = null;

            // Tones are read only for an ink with nonzero cyan or magenta; other inks always get a
            // flat fill.
            bool noColorInk = (int)ink.CMYKCyan == 0 && (int)ink.CMYKMagenta == 0;
            if (!noColorInk && (mode == PlateMode.Grayscale || mode == PlateMode.InverseGrayscale))
            {
                value.Bitmap.ConvertTo(2);
                tones = NativeBitmapMask.ReadAlpha(value.Bitmap.Image.GetCopy());
                // Grayscale mode inverts the read values, so 0 becomes 255; InverseGrayscale keeps
                // them as read.
                if (mode == PlateMode.Grayscale)
                    for (int index = 0; index < tones.Length; index++) tones[index] = (byte)(255 - tones[index]);
            }
            value.Bitmap.ConvertTo(5);
            dynamic converted = value.Bitmap.Image.GetCopy();

            // Without a transparency channel, the mask is a same-sized copy filled with gray 255,
            // which counts every pixel as covered.
            if (coverageImage == null)
            {
                value.Bitmap.ConvertTo(2);
                coverageImage = value.Bitmap.Image.GetCopy();
                coverageImage.FillArea(0, 0, width, height, application.CreateGrayColor(255));
                value.Bitmap.ConvertTo(5);
            }

            byte[] pixels = NativeBitmapMask.ReadAlpha(coverageImage);
            // Solid mode turns any partial coverage into full coverage, so 1 becomes 255.
            if (mode == PlateMode.Solid)
            {
                for (int index = 0; index < pixels.Length; index++) if (pixels[index] > 0) pixels[index] = 255;
            }

            int padding = 0;
            int expansion = 0;
            if (offsetMm != 0)
            {
                double widthMm = (double)application.ConvertUnits(widthRealUnits, (int)application.ActiveDocument.Unit, 3);
                double heightMm = (double)application.ConvertUnits(heightRealUnits, (int)application.ActiveDocument.Unit, 3);
                double pixelWidthMm = widthMm / width;
                double pixelHeightMm = heightMm / height;
                const double ratioTolerance = 0.001d;
                // Pixels must be square within 0.1%, because one pixel distance (pixelWidthMm) is
                // used for both axes.
                if (Math.Abs(pixelWidthMm - pixelHeightMm) > Math.Max(pixelWidthMm, pixelHeightMm) * ratioTolerance)
                    throw new InvalidOperationException("该图片横纵像素比例不同，请使用 0 mm 边缘调整。");
                // For example, a 0.5 mm offset on 0.1 mm pixels passes 5 pixels to
                // BitmapSize.Radius.
                expansion = BitmapSize.Radius(Math.Abs(offsetMm) / pixelWidthMm, MidpointRounding.AwayFromZero);
                // Only a positive offset (growing) gets padding; shrinking stays inside the
                // original canvas.
                padding = offsetMm > 0 ? expansion : 0;
                int paddedWidth = BitmapSize.Padded(width, padding);
                int paddedHeight = BitmapSize.Padded(height, padding);
                int paddedLength = BitmapSize.BufferLength(paddedWidth, paddedHeight, 1);
                // Tones are merged into the mask with rounding, e.g. 255*128 gives (32640+127)/255
                // = 128, and then dropped, so an offset plate always gets a flat ink fill.
                if (tones != null)
                    for (int index = 0; index < pixels.Length; index++) pixels[index] = (byte)((pixels[index] * tones[index] + 127) / 255);
                tones = null;
                if (padding > 0)
                {
                    var padded = new byte[paddedLength];
                    // Each source row goes padding rows down and padding columns right, leaving a
                    // blank border for the mask to grow into.
                    for (int row = 0; row < height; row++) Buffer.BlockCopy(pixels, row * width, padded, (row + padding) * paddedWidth + padding, width);
                    pixels = padded;
                }
                pixels = PlateMask.Offset(pixels, paddedWidth, paddedHeight, expansion, offsetMm > 0);
                if (!Array.Exists(pixels, b => b > 0)) throw new InvalidOperationException("边缘调整后白墨区域为空，请减少内缩量。");
                // A padded buffer no longer fits the shape's bitmap, so it is replaced as a whole
                // and the shape is enlarged and moved left and down by padding pixels in real
                // units.
                if (padding > 0)
                {
                    ReplaceExpanded(application, value, ink, pixels, paddedWidth, paddedHeight);
                    value.SetSize(widthRealUnits * paddedWidth / width, heightRealUnits * paddedHeight / height);
                    value.LeftX = left - padding * widthRealUnits / width;
                    value.BottomY = bottom - padding * heightRealUnits / height;
                    return;
                }
            }

            // This path runs with no offset or with a shrinking offset, where the buffer keeps the
            // original pixel size.
            WriteGray(coverageImage, pixels);
            if (tones == null)
            {
                converted.FillArea(0, 0, width, height, ink);
            }
            else
            {
                bool cyanInk = (int)ink.CMYKCyan > 0;
                int strength = cyanInk ? (int)ink.CMYKCyan : (int)ink.CMYKMagenta;
                // Tones are scaled by the ink percentage, e.g. tone 200 at strength 60 gives
                // (12000+50)/100 = 120.
                if (strength != 100) for (int index = 0; index < tones.Length; index++) tones[index] = (byte)((tones[index] * strength + 50) / 100);
                WriteChannel(converted, tones, cyanInk ? 0 : 1);
            }
            value.Bitmap.SetImageData(converted, coverageImage);

            // After SetImageData, the pixel size is checked again so a changed bitmap is reported
            // as an error.
            if ((int)value.Bitmap.SizeWidth != width || (int)value.Bitmap.SizeHeight != height) throw new InvalidOperationException("分版图片像素尺寸校验失败。");
        }

        /// <summary>
        /// Copies a top-down buffer of one byte per pixel into each tile. Tile rows count up from
        /// the tile's Bottom, so tile row r reads image row height-1-bottom-r; with height 100 and
        /// bottom 0, row 0 reads row 99.
        /// </summary>
        internal static void WriteGray(dynamic imageObject, byte[] topDown)
        {
            int width = (int)imageObject.Width;
            int height = (int)imageObject.Height;
            for (int tile = 1; tile <= (int)imageObject.Tiles.Count; tile++)
            {
                var subImage = imageObject.Tiles.Item(tile);
                int left = (int)subImage.Left;
                int bottom = (int)subImage.Bottom;
                int tileWidth = (int)subImage.Width;
                int tileHeight = (int)subImage.Height;
                int stride = (int)subImage.BytesPerLine;
                // The existing tile data is reused, so stride padding bytes past tileWidth keep
                // their values.
                var pixels = (byte[])subImage.PixelData;
                for (int row = 0; row < tileHeight; row++)
                {
                    Buffer.BlockCopy(topDown, (height - 1 - bottom - row) * width + left, pixels, row * stride, tileWidth);
                }
                subImage.PixelData = pixels;
            }
        }
        /// <summary>
        /// Writes tones into one byte of each 4-byte pixel. The buffer starts zeroed, so the other
        /// three channels end up 0.
        /// </summary>
        private static void WriteChannel(dynamic imageObject, byte[] tones, int channel)
        {
            int width = (int)imageObject.Width;
            int height = (int)imageObject.Height;
            for (int tile = 1; tile <= (int)imageObject.Tiles.Count; tile++)
            {
                var subImage = imageObject.Tiles.Item(tile);
                if ((int)subImage.BytesPerPixel != 4) throw new InvalidOperationException("位图 CMYK 像素格式校验失败。");
                int left = (int)subImage.Left;
                int bottom = (int)subImage.Bottom;
                int tileWidth = (int)subImage.Width;
                int tileHeight = (int)subImage.Height;
                int stride = (int)subImage.BytesPerLine;
                var pixels = new byte[(int)subImage.BytesPerTile];
                for (int row = 0; row < tileHeight; row++)
                {
                    for (int column = 0; column < tileWidth; column++) pixels[row * stride + column * 4 + channel] = tones[(height - 1 - bottom - row) * width + left + column];
                }
                subImage.PixelData = pixels;
            }
        }

        /// <summary>
        /// Builds the enlarged image from scratch, because the shape's own bitmap keeps its
        /// original pixel size. The PNG holds the coverage only as alpha with zero colour bytes;
        /// after import, that alpha is reused and the colour is filled with the ink.
        /// </summary>
        private static void ReplaceExpanded(dynamic application, dynamic value, dynamic ink, byte[] coverage, int width, int height)
        {
            string temporaryPath = Path.Combine(Path.GetTempPath(), "CdrPlate-" + Guid.NewGuid().ToString("N") + ".png");
            dynamic replacement = null;
            try
            {
                using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        // One row buffer is reused for every row; only alpha bytes are written, so
                        // the colour bytes stay zero. Copying row by row respects the bitmap's
                        // Stride.
                        byte[] pixels = new byte[width * 4];
                        for (int row = 0; row < height; row++)
                        {
                            for (int column = 0; column < width; column++) pixels[column * 4 + 3] = coverage[row * width + column];
                            Marshal.Copy(pixels, 0, IntPtr.Add(data.Scan0, row * data.Stride), pixels.Length);
                        }
                    }
                    finally { bitmap.UnlockBits(data); }
                    bitmap.Save(temporaryPath, ImageFormat.Png);
                }
                dynamic layer = value.Layer;
                layer.Import(temporaryPath, 802, application.CreateStructImportOptions());
                // The shape at index 1 of the layer is taken as the freshly imported one.
                replacement = layer.Shapes.Item(1);
                replacement.Bitmap.ConvertTo(5);
                dynamic image = replacement.Bitmap.Image.GetCopy();
                dynamic imageAlpha = replacement.Bitmap.ImageAlpha.GetCopy();
                image.FillArea(0, 0, width, height, ink);
                value.Bitmap.SetImageData(image, imageAlpha);
            }
            finally
            {
                // The imported helper shape and the temporary file are removed even if import or
                // copying fails.
                if (replacement != null) replacement.Delete();
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }
}
