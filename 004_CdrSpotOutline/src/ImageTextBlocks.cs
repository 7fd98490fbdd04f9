/*
 * Turns recognized text lines from an image into editable text blocks and keeps those blocks
 * consistent as they are edited. Build groups lines into paragraphs, greedily joins vertically
 * adjacent compatible paragraphs, and passes each group to Create, which computes rotated bounds,
 * joined text, line spacing and a starting style. ApplyMatchedFonts then gives unedited blocks
 * that look alike one shared font face. Merge and Split rebuild blocks from user selections and
 * raise StyleRevision, so a later ApplyMatchedFonts call leaves those blocks alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace CdrSpotOutline
{
    public static class ImageTextBlocks
    {
        /// <summary>
        /// Chooses a highlight color from six candidates. Candidates closer than 120 in RGB
        /// distance to the ink are dropped, and the rest are ranked by WCAG contrast against the
        /// background, capped at 4.5. For example, #0066FF on white has contrast of about 4.8,
        /// which is capped to 4.5 and scores 4.5 × 1.5 + 0.3 = 7.05. No other candidate can exceed
        /// 6.75, so the first candidate wins whenever its contrast is at least 4.3.
        /// </summary>
        private static string ReviewColor(ImageTextRegion source)
        {
            // A missing ink color counts as black and a missing background counts as white.
            var ink = (Color)ColorConverter.ConvertFromString(source.ColorHex ?? "#000000");
            var background = (Color)ColorConverter.ConvertFromString(source.BackgroundHex ?? "#FFFFFF");
            Func<byte, double> linear = x => x / 255.0 <= 0.04045 ? x / 255.0 / 12.92 : Math.Pow((x / 255.0 + 0.055) / 1.055, 2.4);
            Func<Color, double> light = c => 0.2126 * linear(c.R) + 0.7152 * linear(c.G) + 0.0722 * linear(c.B);
            Func<Color, double> distance = c => Math.Sqrt(Math.Pow(c.R - ink.R, 2) + Math.Pow(c.G - ink.G, 2) + Math.Pow(c.B - ink.B, 2));
            Func<Color, double> contrast = c => (Math.Max(light(c), light(background)) + 0.05) / (Math.Min(light(c), light(background)) + 0.05);
            return new[]
            {
                "#0066FF",
                "#D00080",
                "#008060",
                "#FF7A00",
                "#00D9FF",
                "#FFE000"
            }.Select((hex, i) => new { hex, color = (Color)ColorConverter.ConvertFromString(hex), i })
                .Where(c => distance(c.color) >= 120)
                .OrderByDescending(c => Math.Min(contrast(c.color), 4.5) * 1.5 + (c.i == 0 ? 0.3 : 0))
                .First()
                .hex;
        }

        /// <summary>
        /// Returns the median line height, counting only lines with at least four letters, or the
        /// first line if none qualify, so rows must not be empty. A horizontal line's height is the
        /// length of its corner 0 to corner 3 edge, which in Create's corner order is the left
        /// side. A vertical line uses its bounds width instead.
        /// </summary>
        private static double Height(IEnumerable<ImageTextRegion> rows)
        {
            return ImageTextParagraphs.Median((rows.Where(r => ImageTextParagraphs.LetterCount(r) >= 4).DefaultIfEmpty(rows.First()))
                .Select(r => r.Vertical ? r.Bounds.Width : (r.Polygon[3] - r.Polygon[0]).Length));
        }
        /// <summary>
        /// Returns Rect.Empty when there are no rows.
        /// </summary>
        private static Rect Union(IEnumerable<ImageTextRegion> rows)
        {
            var bounds = Rect.Empty;
            foreach (var row in rows) bounds.Union(row.Bounds);
            return bounds;
        }
        public static List<ImageTextBlock> Build(IList<ImageTextRegion> rows)
        {
            // Assign is called before ParagraphId is read for the grouping below.
            ImageTextParagraphs.Assign(rows);
            var paragraphs = rows.GroupBy(r => r.ParagraphId)
                .Select(g => g.OrderBy(r => r.Bounds.Top).ToList())
                .OrderBy(g => g[0].Bounds.Top)
                .ThenBy(g => g[0].Bounds.Left);
            // Each group starts as a paragraph's own line list, and later paragraphs are appended
            // to that list, so the group's union and height grow as it absorbs more lines.
            var groups = new List<List<ImageTextRegion>>();
            foreach (var lines in paragraphs)
            {
                var nextFirstLine = lines[0];
                var nextBounds = Union(lines);
                var nextHeight = Height(lines);
                // A paragraph joins an existing group only if both are horizontal and it is not a
                // note line. The two angles must be within 3° of each other and the new angle
                // under 8°. The group must not be a short single-line label. The vertical gap must
                // fall between -0.2 and 1.25 times the group's height, line heights must be within
                // a 1.55 ratio, and horizontal overlap must cover at least 60% of the narrower
                // width. Left edges must lie within 8 heights, and both or neither must contain
                // CJK ideographs. With a group height of 20, for example, the gap must be between
                // -4 and 25.
                var group = groups.Where(g =>
                {
                    var bounds = Union(g);
                    var height = Height(g);
                    var gap = nextBounds.Top - bounds.Bottom;
                    var overlap = Math.Min(nextBounds.Right, bounds.Right) - Math.Max(nextBounds.Left, bounds.Left);
                    var nextProperCjk = (nextFirstLine.Original ?? "").Any(c => c >= 0x3400 && c <= 0x9FFF);
                    var groupProperCjk = (g[0].Original ?? "").Any(c => c >= 0x3400 && c <= 0x9FFF);
                    var compactProperLabel = g.Count == 1 && ImageTextParagraphs.LetterCount(g[0]) < 10 && bounds.Width < nextBounds.Width * 0.55
                        && !(g[0].Original ?? "").StartsWith("【", StringComparison.Ordinal);
                    return !nextFirstLine.Vertical && !g[0].Vertical && !Note.IsMatch(nextFirstLine.Original ?? "") && Math.Abs(nextFirstLine.Angle - g[0].Angle) < 3 && Math.Abs(nextFirstLine.Angle) < 8
                        && !compactProperLabel
                        && gap >= -height * 0.2 && gap <= height * 1.25
                        && Math.Max(nextHeight, height) <= Math.Min(nextHeight, height) * 1.55 && overlap >= Math.Min(nextBounds.Width, bounds.Width) * 0.6
                        && Math.Abs(nextBounds.Left - bounds.Left) <= height * 8 && nextProperCjk == groupProperCjk;
                }).OrderBy(g => nextBounds.Top - Union(g).Bottom).FirstOrDefault();
                if (group == null) groups.Add(lines);
                else group.AddRange(lines);
            }
            return groups.Select(Create).ToList();
        }
        /// <summary>
        /// Inserts an en space after the first "】" when the recognized word after it starts more
        /// than 0.35 × the line height away, so the visual gap is kept in the text. With a line
        /// height of 40, the gap must exceed 14 pixels. The check only runs when Words and
        /// WordBounds line up index for index.
        /// </summary>
        internal static string LayoutText(ImageTextRegion line)
        {
            var source = line.Text.Trim();
            int split = source.IndexOf('\u3011');
            if (split >= 0 && split + 1 < source.Length && !char.IsWhiteSpace(source[split + 1])
                && line.Words.Length == line.WordBounds.Length)
            {
                int wordIndex = Array.IndexOf(line.Words, "】");
                if (wordIndex >= 0 && wordIndex + 1 < line.WordBounds.Length
                    && line.WordBounds[wordIndex + 1].Left - line.WordBounds[wordIndex].Right > line.Bounds.Height * .35)
                    source = source.Insert(split + 1, "\u2002");
            }
            return source;
        }
        /// <summary>
        /// Lines are concatenated with no separator, except that one space goes between two ASCII
        /// letters or digits. So "hello" + "world" becomes "hello world", while CJK text or "end."
        /// + "Next" is joined directly.
        /// </summary>
        private static string JoinLines(IEnumerable<ImageTextRegion> lines)
        {
            var text = new StringBuilder();
            foreach (var line in lines)
            {
                var next = LayoutText(line);
                if (text.Length > 0 && next.Length > 0 && text[text.Length - 1] < 128 && next[0] < 128
                    && char.IsLetterOrDigit(text[text.Length - 1]) && char.IsLetterOrDigit(next[0])) text.Append(' ');
                text.Append(next);
            }
            return text.ToString();
        }
        /// <summary>
        /// Expresses every corner in a frame rotated by the first line's angle (u = x·cos + y·sin,
        /// v = -x·sin + y·cos) and takes the min and max there. The minimum corner is then rotated
        /// back to image coordinates as the anchor. At 0° this reduces to the plain bounding box,
        /// with the anchor at (min x, min y).
        /// </summary>
        private static ImageTextBlock Create(List<ImageTextRegion> lines)
        {
            var first = lines[0];
            var angle = first.Angle; var radians = angle * Math.PI / 180;
            var cos = Math.Cos(radians); var sin = Math.Sin(radians);
            // Vertical lines that have ink bounds use those four corners in place of their
            // polygon.
            var points = lines.SelectMany(r => r.Vertical && !r.InkBounds.IsEmpty
                ? new[] { r.InkBounds.TopLeft, r.InkBounds.TopRight, r.InkBounds.BottomRight, r.InkBounds.BottomLeft }
                : r.Polygon).ToArray();
            double left = points.Min(p => p.X * cos + p.Y * sin), top = points.Min(p => -p.X * sin + p.Y * cos);
            double width = points.Max(p => p.X * cos + p.Y * sin) - left;
            double height = points.Max(p => -p.X * sin + p.Y * cos) - top;
            var anchor = new Point(left * cos - top * sin, left * sin + top * cos);
            // Lines of one paragraph are joined by JoinLines, and paragraphs are separated by "\r"
            // in order of first appearance.
            var text = string.Join("\r", lines.GroupBy(r => r.ParagraphId).Select(JoinLines));
            // Line spacing is the median gap between consecutive sorted line tops, ignoring gaps
            // under 0.6 × height such as lines sitting side by side. When that median is not
            // positive, LineHeight falls back to 1.3 × height.
            var rowStarts = lines.Select(r => -r.Polygon[0].X * sin + r.Polygon[0].Y * cos).OrderBy(v => v).ToArray();
            double spacing = ImageTextParagraphs.Median(rowStarts.Skip(1).Select((v, i) => v - rowStarts[i])
                .Where(v => v > Height(lines) * .6));
            var block = new ImageTextBlock
            {
                Original = text,
                Lines = lines,
                Bounds = new Rect(anchor, new Size(width, height)),
                Anchor = anchor,
                Angle = angle,
                Included = lines.Any(r => r.Score >= .8),
                LineHeight = spacing > 0 ? spacing : Height(lines) * 1.3,
                Style = new ImageTextRegion
                {
                    Original = text,
                    Text = text,
                    FontPixels = ImageTextParagraphs.Median(lines.Select(r => r.FontPixels)),
                    ColorHex = ReviewColor(first),
                    Vertical = first.Vertical
                }
            };
            block.Style.Id = block.Id;
            // Measure runs after Style and Id are both set.
            block.Measure();
            return block;
        }

        /// <summary>
        /// Only blocks with StyleRevision 0 and at least one font candidate are considered, so
        /// Merge and Split results and edited blocks are skipped. FontCandidates[0] is treated as
        /// each block's best match.
        /// </summary>
        public static void ApplyMatchedFonts(IEnumerable<ImageTextBlock> blocks)
        {
            var auto = blocks.Where(b =>
                b.Style.StyleRevision == 0 && b.Style.FontCandidates.Count > 0).ToArray();
            var groups = new List<List<ImageTextBlock>>();
            foreach (var block in auto)
            {
                // A block joins the first group with the same orientation, median heights within
                // 10%, and the same first-line color. For every member, the block and that member
                // must also share a face that is within 0.025 of each one's own best similarity.
                var group = groups.FirstOrDefault(g => block.Vertical == g[0].Vertical
                    && Math.Abs(Height(block.Lines) / Height(g[0].Lines) - 1) < .1
                    && block.Lines[0].ColorHex == g[0].Lines[0].ColorHex
                    && g.All(other => other.Style.FontCandidates.Any(c => block.Style.FontCandidates.Any(d => SameFace(c, d)
                        && c.Similarity >= other.Style.FontCandidates[0].Similarity - .025
                        && d.Similarity >= block.Style.FontCandidates[0].Similarity - .025))));
                if (group == null) groups.Add(new List<ImageTextBlock> { block });
                else group.Add(block);
            }
            foreach (var group in groups)
            {
                // The shared face is taken from the first member's candidates. Every member must
                // hold it within 0.025 of its best, and the face with the highest average
                // similarity is chosen. If there is none, each block keeps its own top candidate.
                var shared = group[0].Style.FontCandidates
                    .Where(c => group.All(b => b.Style.FontCandidates.Any(d => SameFace(c, d)
                        && d.Similarity >= b.Style.FontCandidates[0].Similarity - .025)))
                    .OrderByDescending(c => group.Average(b => b.Style.FontCandidates.First(d => SameFace(c, d)).Similarity))
                    .FirstOrDefault();
                foreach (var block in group)
                {
                    var candidate = shared == null ? block.Style.FontCandidates[0] : block.Style.FontCandidates.First(d => SameFace(shared, d));
                    // With a shared face, all members get the median of their pixel sizes for that
                    // face, so they render at one size.
                    var fontPixels = shared == null ? candidate.FontPixels : ImageTextParagraphs.Median(group.Select(item =>
                        item.Style.FontCandidates.First(d => SameFace(shared, d)).FontPixels));
                    block.Style.FontFamily = candidate.Family;
                    block.Style.FontSource = candidate.FontSource;
                    block.Style.FontPixels = fontPixels;
                    block.Style.Bold = candidate.Bold;
                    block.Style.Italic = candidate.Italic;
                    // WidthScale is adjusted for the size change. For example, a 20 px match with
                    // scale 1.0 set to a median of 22 px becomes 20/22 ≈ 0.909, which keeps the
                    // matched width.
                    block.Style.WidthScale = candidate.WidthScale * candidate.FontPixels / fontPixels;
                    block.Measure();
                }
            }
        }
        /// <summary>
        /// Similarity and pixel size are ignored, so candidates of the same face at different sizes
        /// compare equal.
        /// </summary>
        private static bool SameFace(FontMatchCandidate a, FontMatchCandidate b)
        {
            return a.Family == b.Family && a.FontSource == b.FontSource && a.Bold == b.Bold && a.Italic == b.Italic;
        }

        /// <summary>
        /// Requires at least two blocks with the same orientation and angles within 3°, and
        /// otherwise throws InvalidOperationException with a user-facing message. Vertical blocks
        /// are reordered right to left by anchor X.
        /// </summary>
        public static ImageTextBlock Merge(IEnumerable<ImageTextBlock> blocks)
        {
            var ordered = blocks.OrderBy(b => b.Bounds.Top).ThenBy(b => b.Bounds.Left).ToArray();
            if (ordered.Length < 2) throw new InvalidOperationException("请在左侧按住 Ctrl 选择两个以上文本框。");
            if (ordered.Any(b => b.Vertical != ordered[0].Vertical || Math.Abs(b.Angle - ordered[0].Angle) > 3))
                throw new InvalidOperationException("请选择方向相同的文本框进行合并。");
            if (ordered[0].Vertical) ordered = ordered.OrderByDescending(b => b.Anchor.X).ToArray();
            // Create recomputes geometry from all the lines, but its text and style are then
            // replaced. The text comes from the blocks' current Text, and the style is a copy of
            // the first block's.
            var block = Create(ordered.SelectMany(b => b.Lines).ToList());
            var style = ordered[0].Clone().Style;
            block.Text = string.Join("\r", ordered.Select(b => b.Text));
            block.Original = block.Text;
            style.Text = block.Text; style.Original = block.Original; style.Id = block.Id;
            // Raising StyleRevision keeps ApplyMatchedFonts from overwriting the merged style.
            style.StyleRevision++; block.Style = style;
            block.CharacterSpacingPixels = ordered[0].CharacterSpacingPixels;
            block.LabelGapPixels = ordered[0].LabelGapPixels;
            // For vertical text, the column pitch is the horizontal distance between the first two
            // anchors.
            if (block.Vertical) block.LineHeight = Math.Abs(ordered[0].Anchor.X - ordered[1].Anchor.X);
            block.Measure();
            return block;
        }
        /// <summary>
        /// The caret must fall strictly inside the text, and both halves must keep text after
        /// trimming, or InvalidOperationException is thrown. Both halves get fresh 32-hex-digit
        /// ids.
        /// </summary>
        public static ImageTextBlock[] Split(ImageTextBlock block, int caret)
        {
            if (caret <= 0 || caret >= block.Text.Length) throw new InvalidOperationException("请将编辑光标放在需要拆分的位置。");
            var first = block.Clone(); var second = block.Clone();
            first.Id = Guid.NewGuid().ToString("N"); second.Id = Guid.NewGuid().ToString("N");
            first.Text = block.Text.Substring(0, caret).TrimEnd();
            second.Text = block.Text.Substring(caret).TrimStart();
            if (first.Text.Length == 0 || second.Text.Length == 0) throw new InvalidOperationException("拆分后每个文本框都需要有文字。");
            first.Original = first.Text; second.Original = second.Text;
            first.Style.Id = first.Id; second.Style.Id = second.Id;
            first.Style.Original = first.Text; second.Style.Original = second.Text;
            // The first half's height is capped at 80% of the frame, so the second half keeps at
            // least 20% of it.
            double firstLength = Math.Min(block.FrameHeight * .8, first.CustomLayout ? ImageTextLayout.Create(first).Height : first.Format(Brushes.Black).Height);
            double radians = block.Angle * Math.PI / 180;
            // The second anchor moves along the block's rotated downward axis (-sin, cos). At 0°
            // it lands at (x, y + firstLength).
            second.Anchor = new Point(block.Anchor.X - firstLength * Math.Sin(radians), block.Anchor.Y + firstLength * Math.Cos(radians));
            first.Bounds = new Rect(first.Anchor, new Size(block.Bounds.Width, Math.Max(first.LineHeight, firstLength)));
            second.Bounds = new Rect(second.Anchor, new Size(block.Bounds.Width, Math.Max(second.LineHeight, block.FrameHeight - firstLength)));
            first.Style.StyleRevision++; second.Style.StyleRevision++;
            first.Measure(); second.Measure();
            return new[] { first, second };
        }
        /// <summary>
        /// Matches a line that starts, after optional whitespace, with 备注, 附注 or 注 followed by a
        /// full-width or ASCII colon. Build never merges such a line into a preceding group.
        /// </summary>
        static readonly Regex Note = new Regex(@"^\s*(?:备注|附注|注)[：:]", RegexOptions.Compiled);
    }
}
