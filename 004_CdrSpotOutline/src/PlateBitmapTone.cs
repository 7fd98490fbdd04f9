/*
 * Stretches the gray levels of the opaque pixels of a bitmap to the full 0–255 range in place, and
 * blanks out transparent pixels. A first pass finds the lowest and highest level among pixels with
 * nonzero alpha. A second pass rescales each of those pixels and sets every transparent one to 0.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Forms;
using CorelApplication = Corel.Interop.VGCore.Application;
using Microsoft.Web.WebView2.Core;
using Drawing = System.Drawing;
using WinFormsPanel = System.Windows.Forms.Panel;
using Orientation = System.Windows.Controls.Orientation;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using WpfBorder = System.Windows.Controls.Border;
using DrawingRectangle = System.Drawing.Rectangle;
using ToolTip = System.Windows.Controls.ToolTip;
using ToolTipService = System.Windows.Controls.ToolTipService;

namespace CdrSpotOutline
{
    internal static class PlateBitmapTone
    {
        internal static void Normalize(byte[] levels, byte[] alpha, bool inverse)
        {
            // The two arrays are read index by index, so a length mismatch is rejected before
            // anything is written.
            if (levels.Length != alpha.Length)
            {
                throw new ArgumentException("位图灰度与透明度尺寸不一致。");
            }
            var min = 255;
            var max = 0;
            for (var i = 0; i < levels.Length; i++)
            {
                // PlateOperation.Pulse(false) is called once every 65536 pixels in each pass,
                // starting at index 0.
                if (i % 65536 == 0)
                {
                    PlateOperation.Pulse(false);
                }
                if (alpha[i] != 0)
                {
                    min = Math.Min(min, levels[i]);
                    max = Math.Max(max, levels[i]);
                }
            }
            // If no pixel is opaque, min stays 255 and max stays 0, so range is negative, but the
            // second pass then writes only zeros.
            var range = max - min;
            for (var i = 0; i < levels.Length; i++)
            {
                if (i % 65536 == 0)
                {
                    PlateOperation.Pulse(false);
                }
                if (alpha[i] == 0)
                {
                    levels[i] = 0;
                    continue;
                }
                // Rounded linear stretch. For example, with min 50 and max 150, a level of 100
                // gives (50*255+50)/100 = 128. If every opaque pixel has the same level, range is
                // 0 and the level is kept.
                var value = range > 0 ? ((levels[i] - min) * 255 + range / 2) / range : levels[i];
                // When inverse is false the stretched value is flipped, so 128 becomes 127; when
                // inverse is true it is stored as is.
                levels[i] = inverse ? (byte)value : (byte)(255 - value);
            }
        }
    }
}
