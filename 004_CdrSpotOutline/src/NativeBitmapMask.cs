/*
 * Builds a one-byte-per-pixel mask for a bitmap shape reached through late-bound COM objects. Read
 * sizes a padded buffer, takes the alpha channel from ReadAlpha, or full opacity when the bitmap
 * is not transparent, and writes it into the buffer offset by the padding. In Solid mode any
 * nonzero alpha becomes 255. ReadAlpha retries ReadAlphaCore after one specific COM error, and
 * ReadAlphaCore stitches the image's tiles into a single top-down buffer. CanRead reports whether
 * a shape meets the conditions Read is used under.
 */
#nullable disable
using System;
using System.Threading;

namespace CdrSpotOutline;

public static class NativeBitmapMask
{
    public static byte[] ReadAlpha(object imageObject)
    {
        // Attempts 0 and 1 may retry after that error code with a 50 ms pause; on attempt 2 the
        // filter fails and the exception propagates, so there are at most three calls.
        for (var attempt = 0; ; attempt++)
        {
            try { return ReadAlphaCore(imageObject); }
            catch (System.Runtime.InteropServices.COMException ex)
                when (attempt < 2 && ex.ErrorCode == unchecked((int)0x80010105))
            { Thread.Sleep(50); }
        }
    }

    private static byte[] ReadAlphaCore(object imageObject)
    {
        dynamic image = imageObject;
        int width = (int)image.Width, height = (int)image.Height;
        int length = BitmapSize.BufferLength(width, height, 1);
        if ((int)image.Type != 2)
            throw new InvalidOperationException("原图透明通道格式暂不支持直接读取。");
        var output = new byte[length];
        dynamic tiles = image.Tiles;
        for (int index = 1; index <= (int)tiles.Count; index++)
        {
            dynamic tile = tiles[index];
            int left = (int)tile.Left, bottom = (int)tile.Bottom;
            int tileWidth = (int)tile.Width, tileHeight = (int)tile.Height;
            int bytesPerLine = (int)tile.BytesPerLine;
            // Each tile must lie inside the image and have a stride at least as wide as the tile,
            // so every row copy stays within one output row.
            if ((int)tile.BytesPerPixel != 1
                || left < 0 || bottom < 0
                || left + tileWidth > width || bottom + tileHeight > height
                || bytesPerLine < tileWidth)
            { throw new InvalidOperationException("原图透明通道区块校验失败。"); }
            var tilePixels = (byte[])tile.PixelData;
            // The last line needs only tileWidth bytes, not a full stride: with height 3, stride 8
            // and width 5 the minimum is 21 bytes.
            if (tilePixels.Length < (tileHeight - 1) * bytesPerLine + tileWidth)
            { throw new InvalidOperationException("原图透明通道数据长度无效。"); }
            for (int line = 0; line < tileHeight; line++)
            {
                PlateOperation.Pulse(false);
                Buffer.BlockCopy(
                    tilePixels, line * bytesPerLine,
                    output, (height - 1 - bottom - line) * width + left, tileWidth);
            }
        }
        return output;
    }

    public static bool CanRead(object shapeObject, PlateMode mode)
    {
        dynamic shape = shapeObject;
        if (mode != PlateMode.Outline && mode != PlateMode.Solid) return false;
        if ((int)shape.Type != 5) return false;
        if ((bool)shape.Bitmap.Cropped || (bool)shape.Bitmap.CropEnvelopeModified)
            return false;
        return !(bool)shape.TransformationMatrix.IsSkewedOrRotatedOrMirrored
               && (int)shape.Transparency.Type == 0
               && (int)shape.Outline.Type == 0;
    }

    public static byte[] Read(
        object shapeObject,
        PlateMode mode,
        int padding,
        out int width,
        out int height)
    {
        dynamic shape = shapeObject;
        int imageWidth = (int)shape.Bitmap.SizeWidth;
        int imageHeight = (int)shape.Bitmap.SizeHeight;
        width = BitmapSize.Padded(imageWidth, padding);
        height = BitmapSize.Padded(imageHeight, padding);
        int length = BitmapSize.BufferLength(width, height, 1);
        byte[] alpha;
        if ((bool)shape.Bitmap.Transparent)
        {
            dynamic image = shape.Bitmap.ImageAlpha;
            if ((int)image.Width != imageWidth || (int)image.Height != imageHeight)
                throw new InvalidOperationException("原图透明通道尺寸不一致。");
            alpha = ReadAlpha(image);
        }
        else
        {
            // A non-transparent bitmap counts as fully opaque.
            alpha = new byte[imageWidth * imageHeight];
            for (int index = 0; index < alpha.Length; index++) alpha[index] = 255;
        }
        var mask = new byte[length];
        for (int row = 0; row < imageHeight; row++)
        for (int column = 0; column < imageWidth; column++)
        {
            byte value = alpha[row * imageWidth + column];
            // Each pixel is shifted by padding in both row and column: with padding 2, source
            // pixel (0,0) lands at row 2, column 2.
            mask[(row + padding) * width + column + padding] =
                mode == PlateMode.Solid && value > 0 ? (byte)255 : value;
        }
        return mask;
    }
}
