/*
 * Reads one pixel's raw channel bytes from a tiled bitmap. PixelAt finds the tile holding the
 * point, computes the offset into that tile's pixel data, and copies as many bytes as Bytes gives
 * for the bitmap type; Apply forwards to ApplySelected with a null last argument.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Resources;
using System.Windows.Threading;
using Corel.Interop.VGCore;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ParametricDieline;
using System.Windows.Controls;

namespace CdrSpotOutline
{
    public static partial class PlateColorFilter
    {
        static byte[] PixelAt(dynamic value, int x, int y)
        {
            // An unsupported type throws here, before any tile is read.
            var bytes = Bytes((int)value.Type);
            // Tiles are indexed from 1.
            for (var index = 1; index <= (int)value.Tiles.Count; index++) {
                var tile = value.Tiles.Item(index);
                // Bounds are half-open: Left 100 and Width 50 take x from 100 to 149.
                if (x < (int)tile.Left || y < (int)tile.Bottom || x >= (int)tile.Left + (int)tile.Width || y >= (int)tile.Bottom + (int)tile.Height) continue;
                byte[] data = (byte[])tile.PixelData;
                // With BytesPerLine 300 and BytesPerPixel 3, a point 2 rows and 3 columns into the
                // tile gives 2*300+3*3 = 609.
                var start = (y - (int)tile.Bottom) * (int)tile.BytesPerLine + (x - (int)tile.Left) * (int)tile.BytesPerPixel;
                var pixel = new byte[bytes];
                Buffer.BlockCopy(data, start, pixel, 0, bytes);
                return pixel;
            }
            // Reached only when no tile contains the point.
            throw new InvalidOperationException("读取取色像素失败。");
        }
        /// <summary>
        /// Type 4 gives 3 bytes, 5 gives 4 and 2 gives 1; any other type throws.
        /// </summary>
        static int Bytes(int type) { if (type == 4) return 3; if (type == 5) return 4; if (type == 2) return 1; throw new InvalidOperationException("按颜色分版支持 RGB、CMYK 和灰度位图，请先转换图片颜色模式。"); }
        internal static bool Apply(dynamic application,dynamic value,PlateColorSample sample) { return ApplySelected(application,value,sample,null); }
    }
}
