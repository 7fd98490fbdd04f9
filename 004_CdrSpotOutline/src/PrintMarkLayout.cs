/*
 * Builds a printer's mark sheet in millimetres: corner crop lines, CMYK colour-bar patches and
 * short guide ticks, with the top edge at Y = 0 and the sheet running into negative Y.
 * AroundSelection takes a selection box and pads it by the margin and gripper. It shifts the given
 * paths so the padded top-left becomes the origin, then hands everything to Create. Create checks
 * the size, places the fixed corner lines and patch rows, then asks PrintMarkAxes for axis
 * positions in the paths. It adds a guide tick for each position that falls inside the margins and
 * is clear of the existing marks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CdrSpotOutline
{
    /// <summary>
    /// A point in millimetres; p[0] is X and p[1] is Y, so axis code can pick either by index.
    /// </summary>
    public readonly struct PrintMarkPoint
    {
        public readonly double X, Y;
        public PrintMarkPoint(double x, double y) { X = x; Y = y; }
        public double this[int axis] => axis == 0 ? X : Y;
    }

    /// <summary>
    /// A line (two points) or a cubic curve (start, two control points, end).
    /// </summary>
    public sealed class PrintMarkSegment
    {
        public bool Curved { get; }
        public PrintMarkPoint[] Points { get; }
        public PrintMarkSegment(bool curved, PrintMarkPoint[] points) { Curved = curved; Points = points; }
    }

    public sealed class PrintMarkPath
    {
        public List<PrintMarkSegment> Segments { get; } = new List<PrintMarkSegment>();
    }

    public readonly struct PrintMarkBox
    {
        public readonly double Left, Bottom, Right, Top;
        public double Width => Right - Left;
        public double Height => Top - Bottom;
        public PrintMarkBox(double left, double bottom, double right, double top)
        {
            Left = left; Bottom = bottom; Right = right; Top = top;
        }
        /// <summary>
        /// True when the boxes overlap or lie within gap of each other on both axes; a box ending
        /// at Right 10 is near one starting at Left 10.5 with gap 0.75.
        /// </summary>
        internal bool Near(PrintMarkBox other, double gap) =>
            !(Right + gap < other.Left || Left - gap > other.Right ||
              Top + gap < other.Bottom || Bottom - gap > other.Top);
        /// <summary>
        /// Throws on an empty sequence, because Min and Max need at least one point; the array
        /// keeps the source from being enumerated four times.
        /// </summary>
        internal static PrintMarkBox Of(IEnumerable<PrintMarkPoint> points)
        {
            var items = points.ToArray();
            return new PrintMarkBox(items.Min(p => p.X), items.Min(p => p.Y), items.Max(p => p.X), items.Max(p => p.Y));
        }
    }

    public sealed class PrintMarkLine
    {
        public PrintMarkPoint Start { get; }
        public PrintMarkPoint End { get; }
        public string Kind { get; }
        public bool IsGuide => Kind == "GT" || Kind == "GL";
        public PrintMarkBox Bounds => PrintMarkBox.Of(new[] { Start, End });
        internal PrintMarkLine(double x1, double y1, double x2, double y2, string kind)
        { Start = new PrintMarkPoint(x1, y1); End = new PrintMarkPoint(x2, y2); Kind = kind; }
    }

    public sealed class PrintMarkPatch
    {
        public PrintMarkBox Bounds { get; }
        public int Channel { get; }
        public int Tone { get; }
        public string Kind { get; }
        /// <summary>
        /// Builds a fresh array on each call, holding Tone in the Channel slot and zero elsewhere;
        /// Channel must be 0 to 3, which holds for every patch Create makes.
        /// </summary>
        public int[] Cmyk { get { var cmyk = new int[4]; cmyk[Channel] = Tone; return cmyk; } }
        /// <summary>
        /// Every patch is a 3 mm square whose lower-left corner is (x, y).
        /// </summary>
        internal PrintMarkPatch(double x, double y, int channel, int tone, string kind)
        { Bounds = new PrintMarkBox(x, y, x + 3, y + 3); Channel = channel; Tone = tone; Kind = kind; }
    }

    public sealed class PrintMarkLayout
    {
        public const double MarginMm = 6, GripperMm = 8, StrokeMm = 0.1;
        public double Width { get; private set; }
        public double Height { get; private set; }
        /// <summary>
        /// Page position of the layout's (0, 0), set only by AroundSelection; a layout from Create
        /// alone leaves both at zero.
        /// </summary>
        public double OriginX { get; private set; }
        public double OriginY { get; private set; }
        public List<PrintMarkLine> Lines { get; } = new List<PrintMarkLine>();
        public List<PrintMarkPatch> Patches { get; } = new List<PrintMarkPatch>();

        internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        public static PrintMarkLayout AroundSelection(PrintMarkBox bounds, IEnumerable<PrintMarkPath> paths)
        {
            if (!Finite(bounds.Left) || !Finite(bounds.Bottom) || !Finite(bounds.Right) || !Finite(bounds.Top) ||
                bounds.Width <= 0 || bounds.Height <= 0)
                throw new InvalidOperationException("请选择有完整宽高的刀版或整版刀线。");
            // Padded top-left corner; subtracting it from every point puts the selection's
            // top-left at (6, -6) in layout space.
            var left = bounds.Left - MarginMm;
            var top = bounds.Top + MarginMm;
            // Builds new paths and segments, so the caller's paths keep their coordinates.
            var translated = new List<PrintMarkPath>();
            foreach (var path in paths)
            {
                var copy = new PrintMarkPath();
                foreach (var segment in path.Segments)
                    copy.Segments.Add(new PrintMarkSegment(segment.Curved,
                        segment.Points.Select(p => new PrintMarkPoint(p.X - left, p.Y - top)).ToArray()));
                translated.Add(copy);
            }
            // A 100 x 50 selection gives a 112 x 70 layout: 6 mm of margin on each side plus 8 mm
            // of gripper.
            var layout = Create(bounds.Width + MarginMm * 2, bounds.Height + MarginMm * 2 + GripperMm, translated);
            layout.OriginX = left;
            layout.OriginY = top;
            return layout;
        }

        public static PrintMarkLayout Create(double width, double height, IEnumerable<PrintMarkPath> paths = null)
        {
            if (!Finite(width) || !Finite(height) || width <= MarginMm * 2 || height <= MarginMm * 2 + GripperMm ||
                width > 10000 || height > 10000)
                throw new InvalidOperationException("角线范围需要有效的整版尺寸，最大支持 10000 mm。");
            var layout = new PrintMarkLayout { Width = width, Height = height };
            // Bottom edge of the mark area, with the gripper strip below it; height 70 gives -62.
            var bottom = -height + GripperMm;
            // Each row gives x1, y1, x2, y2 of one arm and is mirrored per corner by the sign
            // pair, so TL gets 6 mm bars at y -3 and x 3, plus two 3 mm end ticks.
            double[,] arms = { { 0, 3, 6, 3 }, { 3, 0, 3, 6 }, { 0, 6, 3, 6 }, { 6, 0, 6, 3 } };
            foreach (var c in new[] {
                (0.0, 0.0, 1.0, -1.0, "TL"), (width, 0.0, -1.0, -1.0, "TR"),
                (0.0, bottom, 1.0, 1.0, "BL"), (width, bottom, -1.0, 1.0, "BR") })
                for (var i = 0; i < 4; ++i)
                    layout.Lines.Add(new PrintMarkLine(c.Item1 + c.Item3 * arms[i, 0], c.Item2 + c.Item4 * arms[i, 1],
                        c.Item1 + c.Item3 * arms[i, 2], c.Item2 + c.Item4 * arms[i, 3], c.Item5));
            // Four full-tone patches, one per channel, spanning x 10 to 25 just under the top
            // edge; narrow sheets get none.
            if (width >= 32)
                for (var i = 0; i < 4; ++i)
                    layout.Patches.Add(new PrintMarkPatch(10 + i * 4, -3, i, 100, "solid"));
            // Top ramp of up to 40 patches in four runs of ten, each run on one channel with tone
            // stepping from 10 to 100; it stops once a patch would come within 7 mm of the right
            // edge.
            for (var i = 0; i < 40 && 31 + 6.7962936111111 + i * 3 + 3 <= width - 7; ++i)
                layout.Patches.Add(new PrintMarkPatch(37.7962936111111 + i * 3, -3, i / 10, 10 * (i % 10 + 1), "top"));
            // Fills the bottom row from x 7 to width - 7: width 50 gives (50 - 14) / 3 = 12
            // patches, and the 1e-8 keeps an exact quotient from flooring one short; the channel
            // cycles every 40 patches.
            for (var i = 0; i < Math.Floor((width - 14) / 3 + 1e-8); ++i)
                layout.Patches.Add(new PrintMarkPatch(7 + i * 3, bottom, i / 10 % 4, 10 * (i % 10 + 1), "bottom"));
            var offsets = new List<double>();
            // One right-edge column starts 10 mm below the top once the usable height reaches 140,
            // and a second starts 130 mm above the bottom from 260; each runs 40 patches (120 mm)
            // downward.
            if (height - GripperMm >= 140) offsets.Add(-10);
            if (height - GripperMm >= 260) offsets.Add(bottom + 130);
            foreach (var y in offsets)
                for (var i = 0; i < 40; ++i)
                    layout.Patches.Add(new PrintMarkPatch(width - 3, y - (i + 1) * 3, i / 10, 10 * (i % 10 + 1), "right"));
            // Snapshot of the existing mark boxes; guide ticks added below are not added to it, so
            // each tick is checked only against corner lines and patches.
            var marks = layout.Lines.Select(line => line.Bounds).Concat(layout.Patches.Select(p => p.Bounds)).ToList();
            // Paths with no segments are dropped first; Item1 of 0 gives a vertical tick at X =
            // Item2, and any other value gives a horizontal tick at Y = Item2.
            foreach (var axis in PrintMarkAxes.Detect((paths ?? Array.Empty<PrintMarkPath>()).Where(p => p.Segments.Count > 0).ToList()))
            {
                PrintMarkLine line;
                if (axis.Item1 == 0)
                {
                    // Keeps only positions inside the margins, allowing 0.001 mm of rounding.
                    if (axis.Item2 < MarginMm - 1e-3 || axis.Item2 > width - MarginMm + 1e-3) continue;
                    line = new PrintMarkLine(axis.Item2, 0, axis.Item2, -3, "GT");
                }
                else
                {
                    if (axis.Item2 < bottom + MarginMm - 1e-3 || axis.Item2 > -MarginMm + 1e-3) continue;
                    line = new PrintMarkLine(0, axis.Item2, 3, axis.Item2, "GL");
                }
                // A tick within 0.75 mm of any mark is dropped.
                if (!marks.Any(box => line.Bounds.Near(box, .75))) layout.Lines.Add(line);
            }
            return layout;
        }
    }
}
