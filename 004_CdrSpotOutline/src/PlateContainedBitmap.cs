/*
 * Turns a bitmap shape's pixels into a single-ink CMYK plate and writes the result back into the
 * same shape. It builds a one-byte-per-pixel mask from the photo alpha or from full opacity, then
 * optionally narrows it to one exact sampled colour or reads grey levels from the colour tiles.
 * The mask and levels go to a temporary TIFF, which is imported onto the shape's layer. Its image
 * and alpha are copied into the original bitmap, and the imported shape and file are then removed.
 */
using System;
using System.IO;

namespace CdrSpotOutline
{
    internal static class PlateContainedBitmap
    {
        /// <summary>
        /// Returns false when no pixel remains visible; in that case nothing is imported, though
        /// the bitmap may already have been converted by ConvertTo. Returns true only after the
        /// replaced bitmap passes the size and mode checks.
        /// </summary>
        public static bool Convert(dynamic application, dynamic value, dynamic ink, PlateMode mode, PlateColorSample sample, int minimum = 0)
        {
            int width = (int)value.Bitmap.SizeWidth;
            int height = (int)value.Bitmap.SizeHeight;
            int buffer = BitmapSize.BufferLength(width, height, 1);
            uint tiffSize = BitmapSize.TiffBytes(width, height);
            bool usePhotoAlpha = (bool)value.Bitmap.Transparent;
            // Without photo transparency, every pixel starts fully opaque, so only the sample or
            // the mode can clear it.
            byte[] alpha = usePhotoAlpha
                ? NativeBitmapMask.ReadAlpha(value.Bitmap.ImageAlpha.Bitmap.GetCopy())
                : new byte[width * height];
            if (!usePhotoAlpha)
            {
                for (int index = 0; index < alpha.Length; index++)
                {
                    if (index % 65536 == 0)
                        PlateOperation.Pulse(false);
                    alpha[index] = 255;
                }
            }
            byte[] pixels = new byte[buffer];
            bool gray = mode == PlateMode.Grayscale || mode == PlateMode.InverseGrayscale;
            bool any = false;
            if (gray || sample != null)
            {
                value.Bitmap.ConvertTo(4);
                dynamic copy = value.Bitmap.Image.GetCopy();
                dynamic tiles = copy.Tiles;
                // The tile collection is indexed from 1.
                for (int tileIndex = 1; tileIndex <= (int)tiles.Count; tileIndex++)
                {
                    dynamic tile = tiles.Item(tileIndex);
                    int left = (int)tile.Left;
                    int bottom = (int)tile.Bottom;
                    int tileWidth = (int)tile.Width;
                    int tileHeight = (int)tile.Height;
                    int stride = (int)tile.BytesPerLine;
                    int bytesPerPixel = (int)tile.BytesPerPixel;
                    // Rejects any tile that is not 3 bytes per pixel, lies outside the image or
                    // has a stride shorter than a row, so that later writes to alpha and pixels
                    // stay in range.
                    if (bytesPerPixel != 3 || left < 0 || bottom < 0 || left + tileWidth > width || bottom + tileHeight > height || stride < tileWidth * bytesPerPixel)
                        throw new InvalidOperationException("图片颜色区块格式校验失败。");
                    byte[] data = (byte[])tile.PixelData;
                    // The last row only needs tileWidth * bytesPerPixel bytes, not a full stride.
                    if (data.Length < (tileHeight - 1) * stride + tileWidth * bytesPerPixel)
                        throw new InvalidOperationException("图片颜色区块长度校验失败。");
                    for (int row = 0; row < tileHeight; row++)
                    {
                        for (int column = 0; column < tileWidth; column++)
                        {
                            if (column == 0)
                                PlateOperation.Pulse(false);
                            int source = row * stride + column * bytesPerPixel;
                            // Tile rows count up from the bottom and the buffer counts down from
                            // the top. For example, with height 10, bottom 0 and row 0, the pixel
                            // lands in buffer row 9.
                            int destination = (height - 1 - bottom - row) * width + left + column;
                            // Any pixel whose three bytes differ from the sample is cleared. A
                            // sample with no pixel or another image type clears every pixel, so
                            // the method returns false.
                            if (sample != null && (sample.Pixel == null || sample.ImageType != 4 || data[source] != sample.Pixel[0] || data[source + 1] != sample.Pixel[1] || data[source + 2] != sample.Pixel[2]))
                                alpha[destination] = 0;
                            if (mode == PlateMode.Solid && alpha[destination] > 0)
                                alpha[destination] = 255;
                            // Rounded luminance, with the third byte weighted as red. For example,
                            // bytes 0, 0, 255 give (299*255 + 500) / 1000 = 76.
                            int level = (299 * data[source + 2] + 587 * data[source + 1] + 114 * data[source] + 500) / 1000;
                            // Outside grey modes, the stored value is the mask itself.
                            pixels[destination] = (byte)(gray ? level : alpha[destination]);
                            any |= alpha[destination] > 0;
                        }
                    }
                }
            }
            else
            {
                for (int index = 0; index < alpha.Length; index++)
                {
                    if (index % 65536 == 0)
                        PlateOperation.Pulse(false);
                    if (mode == PlateMode.Solid && alpha[index] > 0)
                        alpha[index] = 255;
                    pixels[index] = alpha[index];
                    any |= alpha[index] > 0;
                }
            }
            if (!any)
                return false;
            if (gray)
                PlateBitmapTone.Normalize(pixels, alpha, mode == PlateMode.InverseGrayscale);
            // percent takes black if present, else cyan if present, else magenta.
            bool black = (int)ink.CMYKBlack > 0;
            bool cyan = (int)ink.CMYKCyan > 0;
            int percent = !black ? (!cyan ? (int)ink.CMYKMagenta : (int)ink.CMYKCyan) : (int)ink.CMYKBlack;
            string tiffPath = Path.Combine(Path.GetTempPath(), "CdrPlate-" + Guid.NewGuid().ToString("N") + ".tif");
            dynamic image = null;
            try
            {
                // The minimum is passed only for grey modes; otherwise it is 0.
                PlateRaster.WriteTiff(tiffPath, width, height, alpha, pixels, cyan, percent, 600, black, gray ? minimum : 0, gray);
                dynamic layer = value.Layer;
                dynamic options = application.CreateStructImportOptions();
                layer.Import(tiffPath, 0, options);
                image = layer.Shapes.Item(1);
                if ((int)image.Type != 5 || (int)image.Bitmap.Mode != 5)
                    throw new InvalidOperationException("CMYK 分版导入失败。");
                // Replaces the original bitmap's data instead of keeping the imported shape.
                value.Bitmap.SetImageData(image.Bitmap.Image.GetCopy(), image.Bitmap.ImageAlpha.Bitmap.GetCopy());
                if ((int)value.Bitmap.SizeWidth != width || (int)value.Bitmap.SizeHeight != height || (int)value.Bitmap.Mode != 5)
                    throw new InvalidOperationException("容器图片的像素尺寸或 CMYK 通道校验失败。");
                return true;
            }
            finally
            {
                // Runs on success and on every exception, so the temporary shape and TIFF never
                // remain.
                if (image != null) image.Delete();
                if (File.Exists(tiffPath)) File.Delete(tiffPath);
            }
        }
    }
}
