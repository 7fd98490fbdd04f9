/*
 * Groups OCR regions into paragraphs and gives each group one font size. Assign visits regions top
 * to bottom, then left to right, and appends each to the existing group it continues with the
 * smallest distance, as judged by Continues in the group's rotated frame, or starts a new group.
 * Every region then gets its group's first Id as ParagraphId, and regions with StyleRevision 0
 * take the group's median font size; Members reads that id back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace CdrSpotOutline
{
    public static class ImageTextParagraphs
    {
        /// <summary>
        /// Lines matching a section start never continue a paragraph: an opening bracket before a
        /// non-digit, 2 to 10 ideographs before a closing bracket, up to three digits or ideograph
        /// numerals followed by a list mark, or a fixed label followed by a colon.
        /// </summary>
        static readonly Regex SectionStart = new Regex(@"^\s*(?:[【\[](?=[^\d\s])|[\u3400-\u9fff]{2,10}】|\d{1,3}[、.．）)]|[一二三四五六七八九十]+[、．]|备注[：:])", RegexOptions.Compiled);
        internal static int LetterCount(ImageTextRegion r) => (r.Original ?? "").Count(char.IsLetterOrDigit);
        /// <summary>
        /// Averages the two middle sorted values, so {1, 3, 8, 9} gives 5.5 and an empty set gives
        /// 0.
        /// </summary>
        internal static double Median(IEnumerable<double> values) { var v = values.OrderBy(x => x).ToArray(); return v.Length == 0 ? 0 : (v[(v.Length - 1) / 2] + v[v.Length / 2]) / 2.0; }
        /// <summary>
        /// Rotates the polygon, or the bounds corners, by minus angle and returns the axis-aligned
        /// box in that frame, so lines tilted by angle lie flat.
        /// </summary>
        static Rect Project(ImageTextRegion r, double angle) { var rad = angle * Math.PI / 180.0; double c = Math.Cos(rad), s = Math.Sin(rad); var poly = r.Polygon ?? new[] { r.Bounds.TopLeft, r.Bounds.TopRight, r.Bounds.BottomRight, r.Bounds.BottomLeft }; var xs = poly.Select(p => p.X * c + p.Y * s).ToArray(); var ys = poly.Select(p => -p.X * s + p.Y * c).ToArray(); return new Rect(new Point(xs.Min(), ys.Min()), new Point(xs.Max(), ys.Max())); }

        static bool HasCjk(ImageTextRegion r) => (r.Original ?? "").Any(c => c >= 0x3400 && c <= 0x9fff);
        static bool Continues(List<ImageTextRegion> group, ImageTextRegion next, out double distance)
        {
            var first = group[0]; var prev = group[group.Count - 1]; distance = double.MaxValue;
            // Vertical regions, angle differences above 3 degrees and section starts never join a
            // group.
            if (first.Vertical || next.Vertical || Math.Abs(first.Angle - next.Angle) > 3 || SectionStart.IsMatch(next.Original ?? "")) return false;
            var a = Project(prev, first.Angle); var b = Project(next, first.Angle); var start = Project(first, first.Angle);
            // Line height is the median projected height of members with at least four letters, or
            // of the first region when none qualify.
            double lineHeight = Median(group.Where(r => LetterCount(r) >= 4).DefaultIfEmpty(first).Select(r => Project(r, first.Angle).Height));
            double gap = b.Top - a.Bottom;
            double allowedGap = lineHeight * 0.95;
            // The next line may overlap the previous bottom by a fifth of a line and sit at most
            // 0.95 lines below it.
            if (lineHeight < 1 || gap < -lineHeight * 0.2 || gap > allowedGap) return false;
            // Heights may differ by 1.6 times for lines of three letters or fewer and 1.23 times
            // otherwise, rising to at least 1.4 for a short narrow line after the group's first.
            double sizeLimit = LetterCount(next) <= 3 ? 1.6 : 1.23;
            if (group.Count > 1 && LetterCount(next) <= 10 && b.Width < start.Width * 0.5) sizeLimit = Math.Max(sizeLimit, 1.4);
            if (b.Height / lineHeight > sizeLimit || lineHeight / b.Height > sizeLimit) return false;
            if (HasCjk(first) != HasCjk(next) && LetterCount(next) > 3) return false;
            double overlap = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
            double ownSpan = Math.Min(a.Width, b.Width);
            // Horizontal overlap with the previous line must cover half of the narrower one.
            if (overlap < ownSpan * .5) return false;
            double left = Math.Abs(b.Left - start.Left);
            bool heading = (first.Original ?? "").TrimStart().StartsWith("【", StringComparison.Ordinal) && b.Left > start.Left;
            // An indent from the first line beyond 2.5 lines, or 8 under an indented bracket
            // heading, rejects only if the line also shifts 1.5 lines from the previous one.
            if (left > lineHeight * (heading ? 8 : 2.5) && Math.Abs(b.Left - a.Left) > lineHeight * 1.5) return false;
            if (group.Count == 1 && a.Width < b.Width * .55 && LetterCount(first) < 10) return false;
            // Lower is closer: the vertical gap plus 5% of the left shift.
            distance = gap + Math.Abs(b.Left - a.Left) * .05;
            return true;
        }

        public static void Assign(IList<ImageTextRegion> regions)
        {
            var groups = new List<List<ImageTextRegion>>();
            foreach (var r in regions.OrderBy(r => r.Bounds.Top).ThenBy(r => r.Bounds.Left))
            {
                List<ImageTextRegion> best = null; double bestDistance = double.MaxValue;
                foreach (var group in groups)
                {
                    if (Continues(group, r, out var d) && d < bestDistance) { best = group; bestDistance = d; }
                }
                if (best == null) { best = new List<ImageTextRegion>(); groups.Add(best); }
                best.Add(r);
            }
            foreach (var group in groups)
            {
                // Median over members with at least four letters, falling back to the first
                // region's size.
                double font = Median(group.Where(r => LetterCount(r) >= 4).DefaultIfEmpty(group[0]).Select(r => r.FontPixels));
                foreach (var r in group) { r.ParagraphId = group[0].Id; if (r.StyleRevision == 0) r.FontPixels = font; }
            }
        }

        public static List<ImageTextRegion> Members(ImageTextSession session, ImageTextRegion region) =>
            string.IsNullOrEmpty(region.ParagraphId) ? new List<ImageTextRegion> { region }
                : session.Regions.Where(r => r.ParagraphId == region.ParagraphId).ToList();
    }
}
