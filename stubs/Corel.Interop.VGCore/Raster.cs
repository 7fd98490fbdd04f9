// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// A plain System.Drawing raster of shapes for ExportBitmap (uniform fills, outlines, text, bitmaps,
// PowerClip contents clipped to their container); not the host's renderer.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Corel.Interop.VGCore
{
    internal static class Raster
    {
        internal static System.Drawing.Bitmap Draw(List<Shape> shapes, Box area, int width, int height, bool antialias, bool transparent)
        {
            var bitmap = new System.Drawing.Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(transparent ? System.Drawing.Color.Transparent : System.Drawing.Color.White);
                g.SmoothingMode = antialias ? SmoothingMode.AntiAlias : SmoothingMode.None;
                g.TextRenderingHint = antialias ? System.Drawing.Text.TextRenderingHint.AntiAlias : System.Drawing.Text.TextRenderingHint.SingleBitPerPixel;
                // millimetres on the page -> pixels, y up
                g.Transform = new System.Drawing.Drawing2D.Matrix((float)(width / area.W), 0, 0, (float)(-height / area.H), (float)(-area.L * width / area.W), (float)(area.T * height / area.H));
                foreach (var s in Enumerable.Reverse(shapes)) DrawShape(g, s);
            }
            return bitmap;
        }

        internal static GraphicsPath PathOf(IEnumerable<PathData> paths)
        {
            var gp = new GraphicsPath(FillMode.Alternate);
            foreach (var p in paths)
            {
                if (p.Nodes.Count == 0) continue;
                gp.StartFigure();
                for (int i = 0; i < p.Segs.Count; i++)
                {
                    Pt a = p.Nodes[i], b = p.SegEnd(i); var s = p.Segs[i];
                    if (s.Curve) gp.AddBezier(F(a), F(s.C1), F(s.C2), F(b)); else gp.AddLine(F(a), F(b));
                }
                if (p.Closed) gp.CloseFigure();
            }
            return gp;
        }

        static PointF F(Pt p) => new PointF((float)p.X, (float)p.Y);

        /// <summary>
        /// Every transparency type other than none is drawn as one uniform alpha taken from the
        /// Uniform percentage. CorelDRAW draws fountain, pattern and texture transparencies as
        /// such.
        /// </summary>
        static System.Drawing.Color WithTransparency(Shape s, System.Drawing.Color c) =>
            s.D.Transparency.Type == cdrTransparencyType.cdrNoTransparency ? c : System.Drawing.Color.FromArgb((int)Math.Round(255 * (100 - s.D.Transparency.Uniform) / 100.0), c);

        static void DrawShape(Graphics g, Shape s)
        {
            var d = s.D;
            if (!d.Visible) return;
            if (d.Kind == cdrShapeType.cdrGroupShape || d.Kind == cdrShapeType.cdrSymbolShape) { foreach (var c in Enumerable.Reverse(d.Children)) DrawShape(g, c); return; }
            using (var path = PathOf(d.Paths))
            {
                if (d.Kind == cdrShapeType.cdrBitmapShape && d.Bitmap != null && d.Paths.Count == 1 && d.Paths[0].Nodes.Count == 4)
                {
                    // nodes: lower-left, lower-right, upper-right, upper-left; the image's top-left goes to upper-left
                    // The image's own matrix joins the world transform (libgdiplus ignores it for DrawImage with points).
                    var n = d.Paths[0].Nodes; var state = g.Save();
                    using (var image = d.Bitmap.ToDrawing()) { g.MultiplyTransform(new System.Drawing.Drawing2D.Matrix(new RectangleF(0, 0, image.Width, image.Height), new[] { F(n[3]), F(n[2]), F(n[0]) })); g.DrawImage(image, 0, 0, image.Width, image.Height); }
                    g.Restore(state);
                }
                else if (d.Kind == cdrShapeType.cdrTextShape && d.Text != null)
                {
                    // Text is filled only with the shape's own fill. CorelDRAW also shows fills
                    // set on single characters, and those are ignored here.
                    if (d.Fill.Type != cdrFillType.cdrNoFill)
                        using (var outlines = PathOf(TextLayout.Outlines(s))) using (var brush = new SolidBrush(WithTransparency(s, d.Fill.Color.ToRgb()))) g.FillPath(brush, outlines);
                }
                else
                {
                    if (d.Fill.Type == cdrFillType.cdrUniformFill) using (var brush = new SolidBrush(WithTransparency(s, d.Fill.Color.ToRgb()))) g.FillPath(brush, path);
                    else if (d.Fill.Type == cdrFillType.cdrFountainFill && d.Fill.Fountain.Count > 1)
                    {
                        // Every fountain fill becomes a horizontal linear blend across the shape's
                        // box, from the first stop's colour to the last. Middle stops, stop
                        // opacity, the fountain's type and its angle are not used, whereas
                        // CorelDRAW also renders radial, conical and square fountains through
                        // every stop. Fill types other than uniform and fountain, such as pattern
                        // or texture, leave the shape unfilled here.
                        var b = s.BoxMm();
                        using (var brush = new LinearGradientBrush(new PointF((float)b.L, 0), new PointF((float)b.R + 1e-3f, 0), WithTransparency(s, d.Fill.Fountain[0].Color.ToRgb()), WithTransparency(s, d.Fill.Fountain.Last().Color.ToRgb())))
                            g.FillPath(brush, path);
                    }
                }
                if (d.Clip.Count > 0)
                {
                    var state = g.Save();
                    g.SetClip(path, CombineMode.Intersect);
                    foreach (var c in Enumerable.Reverse(d.Clip)) DrawShape(g, c);
                    g.Restore(state);
                }
                // Outlines are drawn as solid lines whose join is round or miter only. Dashes,
                // arrowheads, line caps, other join kinds and behind-fill are not applied, though
                // CorelDRAW draws all of them.
                if (d.Outline.Type == cdrOutlineType.cdrOutline && d.Outline.WidthMm > 0 && d.Kind != cdrShapeType.cdrBitmapShape)
                    using (var pen = new Pen(WithTransparency(s, d.Outline.Color.ToRgb()), (float)d.Outline.WidthMm)) { pen.LineJoin = d.Outline.LineJoin == cdrOutlineLineJoin.cdrOutlineRoundLineJoin ? LineJoin.Round : LineJoin.Miter; g.DrawPath(pen, path); }
            }
        }

        /// <summary>Plain SVG of the shapes' paths (fills and outlines) in the export area.</summary>
        internal static string Svg(List<Shape> shapes, Box area, int width, int height)
        {
            string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
            string X(double x) => N((x - area.L) * width / area.W);
            string Y(double y) => N((area.T - y) * height / area.H);
            string Hex(ColorData c) { var r = c.ToRgb(); return "#" + r.R.ToString("x2") + r.G.ToString("x2") + r.B.ToString("x2"); }
            var sb = new StringBuilder();
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"" + width + "\" height=\"" + height + "\" viewBox=\"0 0 " + width + " " + height + "\">");
            void Add(Shape s)
            {
                if (!s.D.Visible) return;
                foreach (var c in Enumerable.Reverse(s.D.Children)) Add(c);
                if (s.D.Paths.Count == 0 || s.D.Kind == cdrShapeType.cdrGroupShape) return;
                var dpath = new StringBuilder();
                foreach (var p in s.D.Paths)
                {
                    if (p.Nodes.Count == 0) continue;
                    dpath.Append("M" + X(p.Nodes[0].X) + " " + Y(p.Nodes[0].Y));
                    for (int i = 0; i < p.Segs.Count; i++)
                    {
                        var seg = p.Segs[i]; var e = p.SegEnd(i);
                        dpath.Append(seg.Curve ? " C" + X(seg.C1.X) + " " + Y(seg.C1.Y) + " " + X(seg.C2.X) + " " + Y(seg.C2.Y) + " " + X(e.X) + " " + Y(e.Y) : " L" + X(e.X) + " " + Y(e.Y));
                    }
                    if (p.Closed) dpath.Append(" Z");
                }
                // Any fill that is not uniform, fountain fills included, is written as fill none,
                // and transparency is left out. CorelDRAW's own SVG export writes gradients and
                // opacity.
                string fill = s.D.Fill.Type == cdrFillType.cdrUniformFill ? Hex(s.D.Fill.Color) : "none";
                string stroke = s.D.Outline.Type == cdrOutlineType.cdrOutline ? Hex(s.D.Outline.Color) : "none";
                sb.Append("<path d=\"" + dpath + "\" fill=\"" + fill + "\" fill-rule=\"evenodd\" stroke=\"" + stroke + "\" stroke-width=\"" + N(s.D.Outline.WidthMm * width / area.W) + "\"/>");
            }
            foreach (var s in Enumerable.Reverse(shapes)) Add(s);
            sb.Append("</svg>");
            return sb.ToString();
        }

        /// <summary>A bitmap shape of the image file, 1 pixel = 1/resolution inch, lower-left at the page origin.</summary>
        internal static Shape ImportImage(Layer layer, string file)
        {
            var data = Tiff.Read(file);
            if (data == null) using (var img = new System.Drawing.Bitmap(file)) data = BitmapData.From(img);
            if (data.ResolutionX <= 1) data.ResolutionX = 96;
            if (data.ResolutionY <= 1) data.ResolutionY = 96;
            var s = new Shape(layer.Doc, cdrShapeType.cdrBitmapShape);
            s.D.Bitmap = data;
            s.D.Fill.Type = cdrFillType.cdrNoFill; s.D.Outline.Type = cdrOutlineType.cdrNoOutline;
            s.D.Paths.Add(PathData.Rectangle(0, 0, data.Pixels.Width * 25.4 / data.ResolutionX, data.Pixels.Height * 25.4 / data.ResolutionY));
            return layer.Add(s);
        }
    }

    /// <summary>Reads uncompressed single-image TIFF files (grey, RGB or CMYK, 8 bits, optional extra alpha
    /// sample), which keep CMYK values that System.Drawing would turn into RGB. Other files: null.</summary>
    internal static class Tiff
    {
        /// <summary>Uncompressed CMYK TIFF (one strip, 8 bits per sample) of the raster, each pixel converted from RGB over white.</summary>
        internal static void WriteCmyk(string file, System.Drawing.Bitmap bitmap)
        {
            int w = bitmap.Width, h = bitmap.Height;
            var pixels = PixelData.Blank(w, h, cdrImageType.cdrCMYKColorImage);
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                var c = bitmap.GetPixel(x, y); double a = c.A / 255.0;
                pixels.Set(y * w + x, System.Drawing.Color.FromArgb((int)Math.Round(c.R * a + 255 * (1 - a)), (int)Math.Round(c.G * a + 255 * (1 - a)), (int)Math.Round(c.B * a + 255 * (1 - a))));
            }
            const int entries = 10; uint bitsOffset = 8 + 2 + 12 * entries + 4, dataOffset = bitsOffset + 8;
            using (var o = new System.IO.BinaryWriter(System.IO.File.Create(file)))
            {
                o.Write((byte)0x49); o.Write((byte)0x49); o.Write((ushort)42); o.Write(8u); o.Write((ushort)entries);
                void E(ushort tag, ushort type, uint n, uint v) { o.Write(tag); o.Write(type); o.Write(n); o.Write(v); }
                E(256, 4, 1, (uint)w); E(257, 4, 1, (uint)h); E(258, 3, 4, bitsOffset); E(259, 3, 1, 1); E(262, 3, 1, 5);
                E(273, 4, 1, dataOffset); E(277, 3, 1, 4); E(278, 4, 1, (uint)h); E(279, 4, 1, (uint)pixels.Bytes.Length); E(284, 3, 1, 1);
                o.Write(0u);
                for (int i = 0; i < 4; i++) o.Write((ushort)8);
                o.Write(pixels.Bytes);
            }
        }

        internal static BitmapData Read(string file)
        {
            var b = System.IO.File.ReadAllBytes(file);
            if (b.Length < 8 || !(b[0] == 0x49 && b[1] == 0x49 && b[2] == 42 && b[3] == 0)) return null;
            uint U32(long o) => BitConverter.ToUInt32(b, (int)o);
            ushort U16(long o) => BitConverter.ToUInt16(b, (int)o);
            long ifd = U32(4); int count = U16(ifd);
            var tags = new Dictionary<int, uint[]>();
            for (int i = 0; i < count; i++)
            {
                long e = ifd + 2 + i * 12; int tag = U16(e), type = U16(e + 2); uint n = U32(e + 4);
                int size = type == 3 ? 2 : type == 4 ? 4 : type == 5 ? 8 : 1;
                long at = n * size > 4 ? U32(e + 8) : e + 8;
                tags[tag] = Enumerable.Range(0, (int)n).Select(k => type == 3 ? U16(at + k * 2) : type == 4 ? U32(at + k * 4) : type == 5 ? U32(at + k * 8) / Math.Max(1u, U32(at + k * 8 + 4)) : (uint)b[at + k]).ToArray();
            }
            uint Tag(int t, uint d) => tags.TryGetValue(t, out var v) && v.Length > 0 ? v[0] : d;
            if (Tag(259, 1) != 1 || Tag(284, 1) != 1 || (tags.ContainsKey(258) && tags[258].Any(v => v != 8))) return null;
            int w = (int)Tag(256, 0), h = (int)Tag(257, 0), samples = (int)Tag(277, 1), photometric = (int)Tag(262, 1);
            var mode = photometric == 5 ? cdrImageType.cdrCMYKColorImage : photometric == 2 ? cdrImageType.cdrRGBColorImage : photometric <= 1 ? cdrImageType.cdrGrayscaleImage : (cdrImageType)0;
            if (mode == 0) return null;
            int colour = PixelData.BytesPerPixel(mode);
            if (samples < colour || samples > colour + 1) return null;
            var offsets = tags[273]; var raw = new byte[w * h * samples]; int pos = 0;
            foreach (var (off, len) in offsets.Zip(tags[279], (o, l) => (o, l))) { int n = (int)Math.Min(len, raw.Length - pos); Buffer.BlockCopy(b, (int)off, raw, pos, n); pos += n; }
            var pixels = PixelData.Blank(w, h, mode);
            var alpha = samples > colour ? PixelData.Blank(w, h, cdrImageType.cdrGrayscaleImage) : null;
            for (int i = 0; i < w * h; i++)
            {
                if (mode == cdrImageType.cdrRGBColorImage) { pixels.Bytes[i * 3] = raw[i * samples + 2]; pixels.Bytes[i * 3 + 1] = raw[i * samples + 1]; pixels.Bytes[i * 3 + 2] = raw[i * samples]; }
                else for (int c = 0; c < colour; c++) pixels.Bytes[i * colour + c] = mode == cdrImageType.cdrGrayscaleImage && photometric == 0 ? (byte)(255 - raw[i * samples]) : raw[i * samples + c];
                if (alpha != null) alpha.Bytes[i] = raw[i * samples + colour];
            }
            int dpiX = (int)Tag(282, 72), dpiY = (int)Tag(283, 72);
            return new BitmapData { Pixels = pixels, Alpha = alpha, ResolutionX = dpiX, ResolutionY = dpiY };
        }
    }

    internal static class PathOps
    {
        static double SignedArea(List<Pt> f)
        {
            double a = 0;
            for (int i = 0, j = f.Count - 1; i < f.Count; j = i++) a += (f[j].X + f[i].X) * (f[j].Y - f[i].Y);
            return -a / 2;   // positive for counter-clockwise
        }

        static List<Pt> Distinct(List<Pt> f, bool closed)
        {
            var r = new List<Pt>();
            foreach (var p in f) if (r.Count == 0 || Math.Abs(r[r.Count - 1].X - p.X) + Math.Abs(r[r.Count - 1].Y - p.Y) > 1e-9) r.Add(p);
            if (closed && r.Count > 1 && Math.Abs(r[0].X - r[r.Count - 1].X) + Math.Abs(r[0].Y - r[r.Count - 1].Y) <= 1e-9) r.RemoveAt(r.Count - 1);
            return r;
        }

        /// <summary>The points moved by d to the left of the direction of travel; corners get a miter, or a bevel when the miter is long.</summary>
        static List<Pt> OffsetLine(List<Pt> p, double d, bool closed)
        {
            var result = new List<Pt>(); int n = p.Count;
            Pt Normal(Pt a, Pt b) { double dx = b.X - a.X, dy = b.Y - a.Y, l = Math.Sqrt(dx * dx + dy * dy); return new Pt(-dy / l, dx / l); }
            for (int i = 0; i < n; i++)
            {
                bool hasIn = closed || i > 0, hasOut = closed || i < n - 1;
                Pt n1 = hasIn ? Normal(p[(i - 1 + n) % n], p[i]) : default(Pt), n2 = hasOut ? Normal(p[i], p[(i + 1) % n]) : default(Pt);
                if (!hasIn) { result.Add(new Pt(p[i].X + n2.X * d, p[i].Y + n2.Y * d)); continue; }
                if (!hasOut) { result.Add(new Pt(p[i].X + n1.X * d, p[i].Y + n1.Y * d)); continue; }
                double mx = n1.X + n2.X, my = n1.Y + n2.Y, ml = Math.Sqrt(mx * mx + my * my);
                double cos = ml / 2;
                if (ml < 1e-9 || cos < 0.25) { result.Add(new Pt(p[i].X + n1.X * d, p[i].Y + n1.Y * d)); result.Add(new Pt(p[i].X + n2.X * d, p[i].Y + n2.Y * d)); }
                else result.Add(new Pt(p[i].X + mx / ml * d / cos, p[i].Y + my / ml * d / cos));
            }
            return result;
        }

        static PathData Polygon(List<Pt> pts)
        {
            var p = new PathData(); p.Nodes.AddRange(pts);
            for (int i = 0; i < pts.Count; i++) p.Segs.Add(new SegData());
            p.Closed = true;
            return p;
        }

        /// <summary>The area a pen of the given width covers along the paths (millimetres): a ring for closed paths, a band with square ends for open ones.</summary>
        internal static List<PathData> Stroke(IEnumerable<PathData> paths, double width, bool round)
        {
            var result = new List<PathData>();
            foreach (var path in paths)
            {
                var f = Distinct(path.Flatten(), path.Closed);
                if (f.Count < 2) continue;
                if (path.Closed && f.Count > 2) { result.Add(Polygon(OffsetLine(f, width / 2, true))); result.Add(Polygon(OffsetLine(f, -width / 2, true))); }
                else { var left = OffsetLine(f, width / 2, false); var right = OffsetLine(f, -width / 2, false); right.Reverse(); result.Add(Polygon(left.Concat(right).ToList())); }
            }
            return result;
        }

        /// <summary>Closed subpaths moved outward (or inward) by the distance; holes move the other way.
        /// A subpath that closes up completely is left out.</summary>
        internal static List<PathData> Contour(List<PathData> paths, double distance, bool outward)
        {
            var closed = paths.Where(p => p.Closed && p.Nodes.Count > 1).ToList();
            var result = new List<PathData>();
            foreach (var p in closed)
            {
                var f = Distinct(p.Flatten(), true);
                if (f.Count < 3) continue;
                bool hole = closed.Any(o => o != p && Inside(o, p.Nodes[0]));
                double grow = outward != hole ? distance : -distance;
                double area = SignedArea(f);
                var moved = OffsetLine(f, area > 0 ? -grow : grow, true);
                double after = SignedArea(moved);
                if (grow < 0 && (Math.Sign(after) != Math.Sign(area) || Math.Abs(after) >= Math.Abs(area))) continue;
                result.Add(Polygon(moved));
            }
            return result;
        }

        static bool Inside(PathData path, Pt p)
        {
            var pts = path.Flatten(); bool inside = false;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                if ((pts[i].Y > p.Y) != (pts[j].Y > p.Y) && p.X < (pts[j].X - pts[i].X) * (p.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X) inside = !inside;
            return inside;
        }

        /// <summary>Weld: one curve in the target's place holding the outlines of all the shapes, less every subpath
        /// that lies inside the filled area of another of the shapes (so overlapping parts join into one outline).</summary>
        internal static Shape Weld(ShapeRange source, Shape target, bool leaveSource, bool leaveTarget)
        {
            // This differs from CorelDRAW's weld, which traces the true outline of the union. Here
            // each subpath is kept whole unless every one of its flattened points lies inside the
            // closed area of another part. So subpaths that only partly overlap stay as they are,
            // crossing one another, and kept curves are not flattened.
            var parts = source.items.Concat(new[] { target }).Distinct().ToList();
            var areas = parts.Select(s => s.AllPaths().Where(p => p.Closed).Select(p => p.Flatten()).ToList()).ToList();
            var paths = new List<PathData>();
            for (int i = 0; i < parts.Count; i++)
                foreach (var p in parts[i].AllPaths())
                {
                    var pts = p.Flatten();
                    bool covered = Enumerable.Range(0, parts.Count).Any(j => j != i && areas[j].Count > 0 && pts.All(pt => EvenOdd(areas[j], pt)));
                    if (!covered) paths.Add(p.Clone());
                }
            var result = leaveTarget ? target.Duplicate() : target;
            result.D.Children.Clear();
            result.D.Kind = cdrShapeType.cdrCurveShape; result.D.Paths = paths; result.D.Text = null;
            foreach (var s in parts) if (s != target && !leaveSource && s.Alive) s.Delete();
            result.Doc.Changed();
            return result;
        }

        static bool EvenOdd(List<List<Pt>> polygons, Pt p)
        {
            bool inside = false;
            foreach (var pts in polygons)
                for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                    if ((pts[i].Y > p.Y) != (pts[j].Y > p.Y) && p.X < (pts[j].X - pts[i].X) * (p.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X) inside = !inside;
            return inside;
        }
    }
}
