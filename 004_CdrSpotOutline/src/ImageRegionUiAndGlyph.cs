/*
 * Draws a region's recognised text as a WPF element and holds plain data for font-matching results
 * and measured text raster metrics. ImageTextGlyph reads the region's font, style, size, colour
 * and width scale at render time, then draws the text's ink box flush left and vertically centred
 * within the given line height. FontMatchCandidate and FontRaster are property bags; the candidate
 * also builds its own list label.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CdrSpotOutline
{
    internal sealed class ImageTextGlyph : FrameworkElement
    {
        private readonly ImageTextRegion region;
        private readonly double lineHeight;

        public ImageTextGlyph(ImageTextRegion region, double lineHeight)
        {
            this.region = region;
            this.lineHeight = lineHeight;
            // Turning off hit testing lets mouse input pass through the glyph to whatever lies
            // beneath it.
            this.IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Null or empty text renders nothing.
            if (string.IsNullOrEmpty(region.Text))
            {
                return;
            }
            var typeface = new Typeface(
                new FontFamily(region.FontFamily),
                region.Italic ? FontStyles.Italic : FontStyles.Normal,
                region.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);
            var formatted = new FormattedText(region.Text, CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight, typeface, region.FontPixels, (Brush)new BrushConverter().ConvertFromString(region.ColorHex), 1.0);
            // These are the ink bounds of the drawn outlines, not the layout box, so offsets align
            // visible strokes.
            var bounds = formatted.BuildGeometry(new Point(0, 0)).Bounds;
            // The scale is about the origin, so the horizontal offset is stretched too; Pop
            // restores the context.
            dc.PushTransform(new ScaleTransform(region.WidthScale, 1));
            // For example, with lineHeight 40, ink height 20 and ink top 10, y is 0, so the ink
            // spans 10 to 30, centred.
            dc.DrawText(formatted, new Point(-bounds.Left, (lineHeight - bounds.Height) / 2 - bounds.Top));
            dc.Pop();
        }
    }

    public sealed class FontMatchCandidate
    {
        public string Family { get; set; }
        public string FontSource { get; set; }
        public bool RequiresInstallation { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public double Similarity { get; set; }
        public double FontPixels { get; set; }
        public double WidthScale { get; set; }

        public override string ToString()
        {
            // P0 shows Similarity as a whole percentage, so 0.873 displays as about 87 percent.
            return Family + (Bold ? " · 粗体" : "") + (Italic ? " · 斜体" : "") + "  相似度 " + Similarity.ToString("P0")
                + (RequiresInstallation ? " · CDR 待安装" : "");
        }
    }

    public sealed class FontRaster
    {
        public byte[] Shape { get; set; }
        public double Aspect { get; set; }
        public double InkHeight { get; set; }
        public double InkWidth { get; set; }
        public double InkLeft { get; set; }
        public double InkTop { get; set; }
        public double InkDensity { get; set; }
        public string ColorHex { get; set; }
        public string BackgroundHex { get; set; }
    }
}
