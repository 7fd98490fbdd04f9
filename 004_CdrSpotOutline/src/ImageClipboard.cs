/*
 * Reads an image from the clipboard, trying the "PNG" stream format before the Bitmap format, and
 * retries while the clipboard is locked. Clipboard access failures arrive as ExternalException.
 * ReadAsync makes up to 21 attempts, 100 ms apart, and freezes the result so that other threads
 * can use it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CdrSpotOutline
{
    public static class ImageClipboard
    {
        public static Task<BitmapSource> ReadAsync(CancellationToken token)
        {
            return ReadAsync(token, ReadOnce);
        }

        /// <summary>
        /// The read delegate can be swapped in. A null result means no data and is returned without
        /// a retry. After the 21st failure (attempt 20) the loop ends and InvalidOperationException
        /// is thrown. Cancellation is checked before each attempt and during each delay.
        /// </summary>
        internal static async Task<BitmapSource> ReadAsync(CancellationToken token, Func<BitmapSource> read)
        {
            for (int attempt = 0; attempt <= 20; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    BitmapSource image = read();
                    if (image != null)
                    {
                        image.Freeze();
                    }
                    return image;
                }
                catch (ExternalException)
                {
                    if (attempt == 20)
                    {
                        break;
                    }
                    await Task.Delay(100, token);
                }
            }
            throw new InvalidOperationException("剪贴板正在被占用，请稍后重试或导入图片。");
        }

        static BitmapSource ReadOnce()
        {
            IDataObject data = Clipboard.GetDataObject();
            if (data == null)
            {
                return null;
            }
            // WPF 的 Bitmap 格式常约为 96 DPI，但其像素仍偏亮；PNG 是应用写入的原 RGB 真值。
            if (data.GetDataPresent("PNG") && data.GetData("PNG") is Stream source)
            {
                // The stream is rewound so decoding starts at its first byte. OnLoad reads the
                // whole stream at once, so the frame does not depend on the stream afterwards.
                if (source.CanSeek)
                {
                    source.Position = 0;
                }
                return BitmapDecoder.Create(
                    source,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad).Frames[0];
            }
            return data.GetData(DataFormats.Bitmap) as BitmapSource;
        }
    }
}
