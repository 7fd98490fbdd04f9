/*
 * Rasterises a whole string in a given font face into a normalised GlyphMask. Render creates a
 * 256-pixel GDI font and checks, through CdrFonts.PostScript, that the selected font matches the
 * expected name. It also checks that every character has a glyph, then takes the outline from
 * GdiOutline.Read. The outline is stretched to fill a canvas, filled with anti-aliasing, and
 * finally cropped and resampled to w by h. A name mismatch, a missing glyph or an empty outline
 * returns null.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace CdrSpotOutline.TextRecovery
{
    internal static class GlyphRender
    {
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetGlyphIndicesW(IntPtr hdc, string text, int length, ushort[] glyphs, uint flags);
        private const uint GGI_MARK_NONEXISTING_GLYPHS = 1;

        // 用指定字体把整串文字光栅化为掩膜；字体 PostScript 名不符或缺字形时返回 null。
        public static GlyphMask Render(CdrFace face, string expectedName, string text, int w, int h, float tracking,
            bool compactSpacing = false)
        {
            // Masks smaller than 8 pixels on a side are refused, as is empty text.
            if (w < 8 || h < 8 || string.IsNullOrEmpty(text))
                return null;
            GraphicsPath path;
            // The 1 by 1 bitmap only supplies a device context for GDI; the outline is measured in
            // the logical units of the 256-pixel font.
            using (var ruler = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(ruler))
            using (var font = new Font(face.Family, 256f,
                face.Italic ? FontStyle.Italic : FontStyle.Regular, GraphicsUnit.Pixel))
            {
                var hfont = font.ToHfont();
                var dc = g.GetHdc();
                IntPtr old = IntPtr.Zero;
                try
                {
                    old = SelectObject(dc, hfont);
                    if (!string.Equals(CdrFonts.PostScript(dc), expectedName, StringComparison.Ordinal))
                        return null;
                    var glyphs = new ushort[text.Length];
                    // With the mark flag, GDI writes 0xFFFF for characters the font lacks, and
                    // uint.MaxValue signals that the call itself failed.
                    if (GetGlyphIndicesW(dc, text, text.Length, glyphs, GGI_MARK_NONEXISTING_GLYPHS) == uint.MaxValue
                        || glyphs.Any(x => x == 0xFFFF))
                        return null;
                    // em is the 256-pixel font size, so tracking is converted into the same units
                    // as the glyph advances.
                    path = GdiOutline.Read(dc, glyphs, tracking, 256f);
                }
                finally
                {
                    // The original object is selected back before the HFONT is deleted, so the DC
                    // no longer uses the font when DeleteObject runs.
                    if (old != IntPtr.Zero)
                        SelectObject(dc, old);
                    g.ReleaseHdc(dc);
                    DeleteObject(hfont);
                }
            }
            if (path == null)
                return null;
            using (path)
            {
                var bounds = path.GetBounds();   // 逻辑单位
                if (bounds.Width <= 0f || bounds.Height <= 0f)
                    return null;
                // 小尺寸时 3 倍超采样
                int mul = w * h <= 200000 ? 3 : 1;
                // In compact mode the canvas width follows the outline's aspect ratio at the
                // target height; e.g. bounds of 1000 by 250 with h = 48 and mul 3 give
                // ceil(1000*48*3/250) = 576. Otherwise the width is w * mul and the text is
                // stretched to fit it.
                int cw = compactSpacing
                    ? Math.Max(8, (int)Math.Ceiling((double)(bounds.Width * h * mul / bounds.Height)))
                    : w * mul;
                int ch = h * mul;
                using (var canvas = new Bitmap(cw, ch, PixelFormat.Format24bppRgb))
                {
                    GlyphMask raw;
                    using (var g = Graphics.FromImage(canvas))
                    {
                        // Maps the outline bounds onto the whole canvas, moving the bounds'
                        // top-left corner to (0,0) and scaling each axis independently.
                        using (var m = new Matrix(cw / bounds.Width, 0, 0, ch / bounds.Height,
                            -bounds.X * cw / bounds.Width, -bounds.Y * ch / bounds.Height))
                            path.Transform(m);
                        g.Clear(Color.White);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.FillPath(Brushes.Black, path);
                    }
                    raw = GlyphMask.FromBitmap(canvas);
                    if (compactSpacing)
                        raw = raw.CompactSpacing();
                    var rect = raw.Tight();
                    // Normalize box-averages the supersampled canvas down to w by h over the ink
                    // bounds.
                    return rect == null ? null : raw.Normalize(rect, w, h);
                }
            }
        }
    }
}
