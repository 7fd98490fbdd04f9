/*
 * Lays out a block's output string as individually placed glyphs and replays them into a WPF
 * DrawingContext. Create splits the text into text elements and measures each as its own
 * FormattedText. It places them either in top-to-bottom columns that step leftwards or in
 * left-to-right rows that wrap at the block width. It stores each origin and the block's
 * WidthScale, and Draw paints every glyph translated to its origin and stretched horizontally by
 * that scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CdrSpotOutline
{
    sealed class ImageTextLayout
    {
        /// <summary>
        /// One measured text element and the point, in layout units, where Draw puts its top-left.
        /// </summary>
        sealed class Glyph { public FormattedText Text; public Point Origin; }
        readonly List<Glyph> glyphs = new List<Glyph>();
        /// <summary>
        /// Horizontal stretch applied at draw time; Create copies it from the block style once
        /// layout is done.
        /// </summary>
        double scale = 1;
        /// <summary>
        /// Lowest extent reached by any glyph's ink, or by a font-size box for glyphs without ink,
        /// measured from the first line's top.
        /// </summary>
        public double Height { get; private set; }
        /// <summary>
        /// Builds a single-run FormattedText in the block's render font, bold and italic flags and
        /// pixel size, black at one pixel per dip; Draw replaces the brush later.
        /// </summary>
        static FormattedText GlyphText(ImageTextBlock b, string value)
        {
            var typeface = new Typeface(new FontFamily(b.Style.RenderFont),
                b.Style.Italic ? FontStyles.Italic : FontStyles.Normal,
                b.Style.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            return new FormattedText(value, CultureInfo.GetCultureInfo("zh-CN"),
                FlowDirection.LeftToRight, typeface, b.Style.FontPixels, Brushes.Black, 1.0);
        }

        /// <summary>
        /// Splits into text elements rather than chars, so a surrogate pair or combining sequence
        /// is measured and placed as one glyph; empty text gives an empty array.
        /// </summary>
        static string[] Elements(string text)
        {
            var elements = new List<string>();
            var enumerator = StringInfo.GetTextElementEnumerator(text);
            while (enumerator.MoveNext()) elements.Add(enumerator.GetTextElement());
            return elements.ToArray();
        }

        internal static double AutomaticVerticalSpacing(ImageTextBlock b)
        {
            // Estimate the spacing of the source columns from the measured height of
            // each vertical line compared with the advance of its glyphs.
            var samples = new List<double>();
            foreach (var r in b.Lines.Where(r => r.Vertical))
            {
                var glyphs = Elements(r.Original ?? "").Select(v => GlyphText(b, v)).ToArray();
                // A line with fewer than two elements has no gap to measure and adds no sample.
                if (glyphs.Length < 2) continue;
                // The span runs from the first glyph's top to the last glyph's ink bottom: every
                // glyph but the last adds its advance, the last only its ink height. Example:
                // three glyphs of advance 20 and final ink 18 give 58, so a 70-pixel line yields
                // (70 - 58) / 2 = 6 per gap.
                double advance = glyphs.Take(glyphs.Length - 1)
                    .Sum(f => f.WidthIncludingTrailingWhitespace) +
                    glyphs.Last().BuildGeometry(new Point()).Bounds.Height;
                var item = r.InkBounds.IsEmpty ? r.Bounds : r.InkBounds;
                // With no samples the median is 0; the result is then held between -0.2 and 1.0
                // font sizes.
                samples.Add((item.Height - advance) / (glyphs.Length - 1));
            }
            // Clamp the estimate relative to the font size.
            return Math.Max(-b.Style.FontPixels * .2,
                Math.Min(b.Style.FontPixels, ImageTextParagraphs.Median(samples)));
        }

        public static ImageTextLayout Create(ImageTextBlock b)
        {
            var layout = new ImageTextLayout();
            double font = b.Style.FontPixels;
            double x = 0, y = 0; double firstInkTop = double.NaN;
            // An explicit spacing wins; otherwise vertical blocks estimate it from the source
            // lines and horizontal blocks use none.
            double spacing = b.CharacterSpacingPixels ?? (b.Vertical ? AutomaticVerticalSpacing(b) : 0);
            var textUnits = Elements(b.OutputText);
            int verticalLine = 0;
            foreach (var character in textUnits)
            {
                if (character == "\r" || character == "\n")
                {
                    // A line break starts a new column at the top in vertical mode, or returns to
                    // the left edge one LineHeight lower in horizontal mode.
                    if (b.Vertical) { verticalLine++; x = 0; y = 0; }
                    else { x = 0; y += b.LineHeight; }
                    continue;
                }
                if (character == "\t")
                {
                    // x is kept in unscaled units and multiplied by WidthScale only when stored,
                    // so the gap (or half a font size) is divided by it here.
                    x += (b.LabelGapPixels ?? font * .5) / b.Style.WidthScale; continue;
                }
                var text = GlyphText(b, character);
                var ink = text.BuildGeometry(new Point()).Bounds;
                double advance = text.WidthIncludingTrailingWhitespace;
                if (b.Vertical)
                {
                    // The first column's centre is offset right by half the total advance of all
                    // CR breaks in Text, and each later column moves one LineHeight left. Example:
                    // width 100, two CRs, LineHeight 30 puts column 0 at 80 and column 1 at 50.
                    double centerX = (b.Bounds.Width + b.Text.Count(c => c == '\r') * b.LineHeight) / 2 -
                        verticalLine * b.LineHeight;
                    double left = ink.IsEmpty ? 0 : ink.Left;
                    double inkHeight = ink.IsEmpty ? font : ink.Height;
                    // The ink box, or the advance box when there is no ink, is centred on the
                    // column after width scaling, and the origin is lifted by the ink top so
                    // visible ink starts at y.
                    layout.glyphs.Add(new Glyph {
                        Text = text,
                        Origin = new Point(centerX - (ink.IsEmpty ? advance : ink.Width) * b.Style.WidthScale / 2 - left * b.Style.WidthScale,
                            y - (ink.IsEmpty ? 0 : ink.Top))
                    });
                    layout.Height = Math.Max(layout.Height, y + inkHeight);
                    // Step down by advance plus spacing, but at least a fifth of the font size, so
                    // even a large negative spacing still moves on.
                    y += Math.Max(font * .2, advance + spacing);
                    continue;
                }
                // Wrap before a glyph that would pass the block width in unscaled units; the x > 0
                // test lets a row's first glyph stay even when it alone is too wide.
                if (x > 0 && x + advance > b.Bounds.Width / b.Style.WidthScale)
                {
                    x = 0;
                    // Wrapped rows move down by at least one font size even when LineHeight is
                    // smaller.
                    y += Math.Max(font, b.LineHeight);
                }
                // Align rows/lines by their glyph ink tops, not by advance-box tops.
                if (double.IsNaN(firstInkTop) && !ink.IsEmpty) firstInkTop = ink.Top;
                layout.glyphs.Add(new Glyph {
                    Text = text,
                    Origin = new Point(x * b.Style.WidthScale, y - (double.IsNaN(firstInkTop) ? 0 : firstInkTop))
                });
                layout.Height = Math.Max(layout.Height, y + (ink.IsEmpty ? font : ink.Height));
                // The horizontal step has a floor of 5% of the font size, and spacing is divided
                // by WidthScale like the tab gap.
                x += Math.Max(font * .05, advance + spacing / b.Style.WidthScale);
            }
            layout.scale = b.Style.WidthScale;
            return layout;
        }

        /// <summary>
        /// Each glyph gets a translation then a horizontal scale, so it is stretched about its own
        /// origin; the two pops restore the context for the next glyph. SetForegroundBrush changes
        /// the stored FormattedText, so the last brush stays on it.
        /// </summary>
        public void Draw(DrawingContext dc, Brush brush)
        {
            foreach (var glyph in glyphs)
            {
                glyph.Text.SetForegroundBrush(brush);
                dc.PushTransform(new TranslateTransform(glyph.Origin.X, glyph.Origin.Y));
                dc.PushTransform(new ScaleTransform(scale, 1));
                dc.DrawText(glyph.Text, new Point());
                dc.Pop(); dc.Pop();
            }
        }
    }
}
