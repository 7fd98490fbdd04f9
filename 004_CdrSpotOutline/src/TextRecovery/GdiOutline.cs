/*
 * Turns a run of glyph indices into a GraphicsPath by having GDI record the drawing of that text
 * as a path on a device context that already has the target font selected. Read can first widen
 * the per-glyph advances for tracking. It then opens a path bracket, draws the glyphs at the
 * origin with baseline alignment, reads the recorded points and type bytes back with GetPath, and
 * discards the DC path. Finally it replays those points as lines and cubic Béziers. A failing GDI
 * call, an out-of-range point count or an unexpected point type yields null instead of a partial
 * outline.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace CdrSpotOutline.TextRecovery
{
    internal static class GdiOutline
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        private const uint TA_LEFT = 0x0000;
        private const uint TA_BASELINE = 0x0018;
        private const int TRANSPARENT = 1;
        private const uint ETO_GLYPH_INDEX = 0x0010;
        /// <summary>
        /// Point type codes as GetPath reports them; the low bit is the close-figure flag, so the
        /// loop masks each type with 0x06 before comparing.
        /// </summary>
        private const byte PT_MOVETO = 6;      // PT_MOVETO | PT_CLOSEFIGURE == 7
        private const byte PT_LINETO = 2;
        private const byte PT_BEZIERTO = 4;    // PT_BEZIERTO | PT_CLOSEFIGURE == 5
        private const byte PT_CLOSEFIGURE = 1;

        [DllImport("gdi32.dll")] private static extern bool BeginPath(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern bool EndPath(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern bool AbortPath(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern uint SetTextAlign(IntPtr hdc, uint align);
        [DllImport("gdi32.dll")] private static extern int SetBkMode(IntPtr hdc, int mode);
        [DllImport("gdi32.dll")] private static extern int GetPath(IntPtr hdc, [Out] POINT[] points, [Out] byte[] types, int count);
        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern bool GetCharWidthI(IntPtr hdc, uint first, uint count, [In] ushort[] glyphs, [Out] int[] widths);
        [DllImport("gdi32.dll", ExactSpelling = true)]
        private static extern bool ExtTextOutW(IntPtr hdc, int x, int y, uint options, IntPtr rect,
            [In] ushort[] glyphs, uint count, [In] int[] advances);

        // 必须在已选入目标字体的 DC 上调用；返回以基线为原点的字形轮廓（逻辑单位）。
        // tracking: 字间距（em 比例），附加在每个非末尾字形的步进上。
        public static GraphicsPath Read(IntPtr hdc, ushort[] glyphs, float tracking, float em)
        {
            int[] advances = null;
            // Custom advances are built only when tracking is non-zero; otherwise advances stays
            // null and ExtTextOutW spaces glyphs by their own widths.
            if (Math.Abs(tracking) > 1e-5f && glyphs.Length > 0)
            {
                advances = new int[glyphs.Length];
                if (!GetCharWidthI(hdc, 0, (uint)glyphs.Length, glyphs, advances))
                    return null;
                // The last glyph keeps its natural width, so tracking only adds space between
                // glyphs; e.g. tracking 0.1 at em 256 adds Math.Round(25.6) = 26 units to each
                // earlier advance.
                for (int i = 0; i < advances.Length - 1; ++i)
                    advances[i] += (int)Math.Round(tracking * em);
            }
            // Baseline alignment puts the baseline at the drawing origin (0,0), which becomes the
            // origin of the returned outline.
            SetTextAlign(hdc, TA_BASELINE);
            SetBkMode(hdc, TRANSPARENT);
            if (!BeginPath(hdc))
                return null;
            bool ok = ExtTextOutW(hdc, 0, 0, ETO_GLYPH_INDEX, IntPtr.Zero, glyphs, (uint)glyphs.Length, advances);
            if (!ok || !EndPath(hdc))
            {
                AbortPath(hdc);
                return null;
            }
            // A call with null buffers and a zero count returns the number of recorded points;
            // counts above 500000 are refused before any allocation.
            int n = GetPath(hdc, null, null, 0);
            if (n < 1 || n > 500000)
            {
                AbortPath(hdc);
                return null;
            }
            var points = new POINT[n];
            var types = new byte[n];
            if (GetPath(hdc, points, types, n) != n)
            {
                AbortPath(hdc);
                return null;
            }
            // The points have been copied out by this point, so the DC path is discarded and the
            // DC is left with no open path.
            AbortPath(hdc);

            var path = new GraphicsPath(FillMode.Winding);
            var current = new PointF(0, 0);
            for (int i = 0; i < n; ++i)
            {
                var p = new PointF(points[i].X, points[i].Y);
                // Masking with 0x06 drops the close-figure bit, so a closing segment is still
                // recognised as a line or a Bézier.
                byte t = (byte)(types[i] & 0x06);
                if (t == PT_MOVETO)
                {
                    path.StartFigure();
                    current = p;
                }
                else if (t == PT_LINETO)
                {
                    path.AddLine(current, p);
                    current = p;
                }
                else if (t == PT_BEZIERTO && i + 2 < n
                         && (types[i + 1] & 0x06) == PT_BEZIERTO
                         && (types[i + 2] & 0x06) == PT_BEZIERTO)
                {
                    var c2 = new PointF(points[i + 1].X, points[i + 1].Y);
                    var end = new PointF(points[i + 2].X, points[i + 2].Y);
                    path.AddBezier(current, p, c2, end);
                    // Skipping the two consumed points leaves i on the segment's end point, whose
                    // type byte carries the close flag tested below.
                    i += 2;
                    current = end;
                }
                else
                {
                    path.Dispose();
                    return null;
                }
                if ((types[i] & PT_CLOSEFIGURE) != 0)
                    path.CloseFigure();
            }
            if (path.PointCount == 0)
            {
                path.Dispose();
                return null;
            }
            return path;
        }
    }
}
