// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Text layout of the stand-in: sizes and line breaks measured with System.Drawing, outlines for
// ConvertToCurves from GraphicsPath.AddString. Not the host's text engine.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Corel.Interop.VGCore
{
    internal static class TextLayout
    {
        const double MmPerPoint = 25.4 / 72;
        static readonly object Gate = new object();
        static Graphics measure;

        internal static System.Drawing.Font FontOf(CharFormat f) =>
            new System.Drawing.Font(string.IsNullOrEmpty(f.Font) ? "Arial" : f.Font, Math.Max(0.1f, f.Size), (f.Bold ? FontStyle.Bold : 0) | (f.Italic ? FontStyle.Italic : 0) | (f.Underline ? FontStyle.Underline : 0) | (f.Strikethru ? FontStyle.Strikeout : 0), GraphicsUnit.Point);

        /// <summary>Width of text in millimetres with the given format.</summary>
        internal static double WidthMm(string text, CharFormat f)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            lock (Gate)
            {
                if (measure == null) { measure = Graphics.FromImage(new System.Drawing.Bitmap(1, 1)); measure.PageUnit = GraphicsUnit.Point; }
                using (var font = FontOf(f))
                {
                    var size = measure.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
                    return (size.Width + f.CharSpacing / 100.0 * f.Size * 0.25 * text.Length) * MmPerPoint;
                }
            }
        }

        /// <summary>Line pitch: the spacing in points for point spacing, else a percentage of 1.2 × the character height.</summary>
        internal static double LineHeightMm(CharFormat f) => f.LineSpacingType == cdrLineSpacingType.cdrPointLineSpacing ? f.LineSpacing * MmPerPoint : f.Size * 1.2 * MmPerPoint * f.LineSpacing / 100.0;

        /// <summary>Lines (start, end) and the block size; paragraph text wraps at its frame width.</summary>
        internal static (List<(int, int)> lines, double widthMm, double heightMm, bool overflow) Measure(Shape shape)
        {
            var d = shape.D.Text; var text = d.Text;
            var lines = new List<(int, int)>();
            var box = shape.BoxMm();
            double frame = d.Artistic ? double.MaxValue : Math.Max(0, box.W - d.At(0).LeftIndent - d.At(0).RightIndent);
            int start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && text[i] != '\r' && text[i] != '\n') continue;
                int lineStart = start;
                if (!d.Artistic)
                {
                    double w = 0;
                    for (int k = start; k < i; k++)
                    {
                        double cw = WidthMm(text[k].ToString(), d.At(k));
                        // Breaks at whichever character first crosses the frame, in the middle of
                        // a word too, unlike CorelDRAW paragraph text, which wraps at word
                        // boundaries. A line always keeps at least one character, because of the k
                        // > lineStart test, even when that character is wider than the frame.
                        if (w + cw > frame && k > lineStart) { lines.Add((lineStart, k)); lineStart = k; w = 0; }
                        w += cw;
                    }
                }
                lines.Add((lineStart, i));
                start = i + 1;
            }
            double width = lines.Count == 0 ? 0 : lines.Max(l => WidthMm(text.Substring(l.Item1, l.Item2 - l.Item1), d.At(l.Item1)));
            double height = lines.Sum(l => LineHeightMm(d.At(l.Item1)));
            return (lines, width, height, !d.Artistic && height > box.H + 1e-6);
        }

        static Shape NewText(Layer layer, string text, string font, float size, bool bold, bool italic, cdrAlignment alignment)
        {
            var s = new Shape(layer.Doc, cdrShapeType.cdrTextShape);
            var format = new CharFormat { Font = string.IsNullOrEmpty(font) ? "Arial" : font, Size = size > 0 ? size : 24, Bold = bold, Italic = italic, Alignment = alignment == cdrAlignment.cdrNoAlignment || alignment == cdrAlignment.cdrMixedAlignment ? cdrAlignment.cdrLeftAlignment : alignment };
            s.D.Text = new TextData { Text = text ?? "", Default = format, Chars = (text ?? "").Select(_ => format.Clone()).ToList() };
            s.D.Fill.Type = cdrFillType.cdrUniformFill; s.D.Outline.Type = cdrOutlineType.cdrNoOutline;
            return s;
        }

        internal static Shape CreateArtistic(Layer layer, double left, double bottom, string text, string font, float size, bool bold, bool italic, cdrAlignment alignment)
        {
            var s = NewText(layer, text, font, size, bold, italic, alignment);
            var m = Measure(s);
            s.D.Paths.Add(PathData.Rectangle(layer.Doc.XToMm(left), layer.Doc.YToMm(bottom), m.widthMm, m.heightMm));
            return s;
        }

        internal static Shape CreateParagraph(Layer layer, double left, double top, double right, double bottom, string text, string font, float size, bool bold, bool italic, cdrAlignment alignment)
        {
            var s = NewText(layer, text, font, size, bold, italic, alignment);
            s.D.Text.Artistic = false;
            var doc = layer.Doc;
            double l = doc.XToMm(Math.Min(left, right)), b = doc.YToMm(Math.Min(top, bottom));
            s.D.Paths.Add(PathData.Rectangle(l, b, doc.ToMm(Math.Abs(right - left)), doc.ToMm(Math.Abs(top - bottom))));
            return s;
        }

        /// <summary>Artistic text takes the size of its lines again, keeping its lower-left corner.</summary>
        internal static void Relayout(Shape shape)
        {
            if (shape.D.Text != null && shape.D.Text.Artistic)
            {
                var box = shape.BoxMm(); var m = Measure(shape);
                shape.D.Paths = new List<PathData> { PathData.Rectangle(box.IsEmpty ? 0 : box.L, box.IsEmpty ? 0 : box.B, m.widthMm, m.heightMm) };
            }
            shape.Doc.Changed();
        }

        static double LineX(Shape shape, CharFormat f, Box box, double lineWidth) =>
            f.Alignment == cdrAlignment.cdrRightAlignment ? box.R - lineWidth : f.Alignment == cdrAlignment.cdrCenterAlignment ? (box.L + box.R - lineWidth) / 2 : box.L;

        internal static List<PathData> Baselines(Shape shape, int start, int end)
        {
            var d = shape.D.Text; var box = shape.BoxMm(); var m = Measure(shape);
            var result = new List<PathData>();
            double y = box.T;
            foreach (var (s, e) in m.lines)
            {
                var f = d.At(s); double h = LineHeightMm(f); y -= h;
                int a = Math.Max(s, start), b = Math.Min(e, end);
                if (b <= a && !(start == end && start >= s && start <= e)) continue;
                double x = LineX(shape, f, box, WidthMm(d.Text.Substring(s, e - s), f));
                double left = x + WidthMm(d.Text.Substring(s, a - s), f), right = x + WidthMm(d.Text.Substring(s, b - s), f);
                double baseline = y + h - f.Size * MmPerPoint;
                var p = new PathData(); p.Nodes.Add(new Pt(left, baseline)); p.Nodes.Add(new Pt(right, baseline)); p.Segs.Add(new SegData());
                result.Add(p);
            }
            return result;
        }

        /// <summary>Texts joined into the first (in range order, one paragraph each), its top-left corner kept; the others are deleted.</summary>
        internal static Shape Combine(List<Shape> texts)
        {
            var target = texts[0]; var d = target.D.Text;
            var top = target.BoxMm(); 
            foreach (var other in texts.Skip(1))
            {
                var o = other.D.Text;
                d.Chars.Add(d.At(d.Text.Length - 1).Clone()); d.Text += "\r";
                d.Text += o.Text; d.Chars.AddRange(o.Text.Select((_, i) => o.At(i).Clone()));
                if (other.Alive) other.Delete();
            }
            d.Artistic = true;
            Relayout(target);
            var now = target.BoxMm();
            target.TransformMm(Matrix.Translate(top.L - now.L, top.T - now.T));
            return target;
        }

        /// <summary>Artistic text broken apart: into its lines, a single line into its words, a single word into its characters;
        /// each piece stays where it was laid out.</summary>
        internal static List<Shape> BreakApart(Shape shape)
        {
            var d = shape.D.Text; var box = shape.BoxMm(); var m = Measure(shape);
            var pieces = new List<(int s, int e, double left, double top)>();
            double y = box.T;
            var lines = m.lines.Where(l => l.Item2 > l.Item1).ToList();
            foreach (var (s, e) in m.lines)
            {
                var f = d.At(s); double h = LineHeightMm(f);
                if (e > s)
                {
                    double x = LineX(shape, f, box, WidthMm(d.Text.Substring(s, e - s), f));
                    if (lines.Count > 1) pieces.Add((s, e, x, y));
                    else
                    {
                        var words = new List<(int, int)>(); int at = s;
                        for (int i = s; i <= e; i++) if (i == e || d.Text[i] == ' ') { if (i > at) words.Add((at, i)); at = i + 1; }
                        if (words.Count == 1) { words.Clear(); for (int i = s; i < e; i++) if (!char.IsWhiteSpace(d.Text[i])) words.Add((i, i + 1)); }
                        foreach (var (a, b) in words) pieces.Add((a, b, x + WidthMm(d.Text.Substring(s, a - s), f), y));
                    }
                }
                y -= h;
            }
            if (pieces.Count <= 1) return new List<Shape> { shape };
            var list = shape.Siblings; int index = list.IndexOf(shape);
            var result = new List<Shape>();
            foreach (var (a, b, left, top) in pieces)
            {
                var piece = shape.Clone(shape.Doc);
                piece.D.Text = new TextData { Artistic = true, Text = d.Text.Substring(a, b - a), Chars = Enumerable.Range(a, b - a).Select(i => d.At(i).Clone()).ToList(), Default = d.At(a).Clone(), Tabs = d.Tabs.ToList() };
                piece.D.Paths = new List<PathData> { PathData.Rectangle(left, top - 1, 1, 1) };
                var pm = Measure(piece);
                piece.D.Paths = new List<PathData> { PathData.Rectangle(left, top - pm.heightMm, pm.widthMm, pm.heightMm) };
                piece.D.Parent = shape.D.Parent; piece.D.InClip = shape.D.InClip;
                result.Add(piece);
            }
            list.InsertRange(index, result);
            shape.Detach(); shape.Doc.selection.Remove(shape);
            return result;
        }

        /// <summary>Glyph outlines of the text, placed in the text's box (millimetres).</summary>
        internal static List<PathData> Outlines(Shape shape)
        {
            var d = shape.D.Text; var box = shape.BoxMm(); var m = Measure(shape);
            var result = new List<PathData>();
            double y = box.T;
            foreach (var (s, e) in m.lines)
            {
                var f = d.At(s); y -= LineHeightMm(f);
                if (e <= s) continue;
                string line = d.Text.Substring(s, e - s);
                double lineWidth = WidthMm(line, f);
                double x = LineX(shape, f, box, lineWidth);
                using (var path = new GraphicsPath())
                using (var family = FontOf(f))
                {
                    path.AddString(line, family.FontFamily, (int)family.Style, f.Size, PointF.Empty, StringFormat.GenericTypographic);
                    if (path.PointCount == 0) continue;
                    var pts = path.PathPoints; var types = path.PathTypes;
                    double top = y + LineHeightMm(f);
                    Pt P(int i) => new Pt(x + pts[i].X * MmPerPoint, top - pts[i].Y * MmPerPoint);
                    PathData current = null;
                    for (int i = 0; i < pts.Length; i++)
                    {
                        int type = types[i] & 0x07;
                        if (type == 0) { current = new PathData(); current.Nodes.Add(P(i)); result.Add(current); }
                        else if (type == 1) { current.Nodes.Add(P(i)); current.Segs.Add(new SegData()); }
                        else if (type == 3 && i + 2 < pts.Length) { current.Segs.Add(new SegData { Curve = true, C1 = P(i), C2 = P(i + 1) }); current.Nodes.Add(P(i + 2)); i += 2; }
                        if ((types[i] & 0x80) != 0 && current != null) current.SetClosed(true);
                    }
                }
            }
            return result;
        }
    }
}
