/*
 * Holds one recognized text block, with its source lines, a single style region, bounds and layout
 * options, and measures and draws it with WPF. Plain horizontal blocks are drawn as one
 * FormattedText stretched horizontally by WidthScale. Vertical text, character spacing or a label
 * gap routes both measuring and drawing through ImageTextLayout. Measure recomputes FrameHeight
 * along the same path Draw takes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using CorelDRAW = Corel.Interop.VGCore.Application;
using Shape = Corel.Interop.VGCore.Shape;
using Shapes = Corel.Interop.VGCore.Shapes;

namespace CdrSpotOutline
{
    public sealed class ImageTextBlock
    {
        /// <summary>
        /// Text and Vertical are stored on Style, not on the block.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N"); public List<ImageTextRegion> Lines { get; set; } = new List<ImageTextRegion>(); public ImageTextRegion Style { get; set; } = new ImageTextRegion(); public bool Included { get; set; } = true; public bool UseSourceLayout { get; set; } = true; public bool Vertical { get { return Style.Vertical; } } public double? CharacterSpacingPixels { get; set; } public double? LabelGapPixels { get; set; }
        public string Text { get { return Style.Text; } set { Style.Text = value; } } public string? Original { get; set; } public Rect Bounds { get; set; } public double LineHeight { get; set; } public double FrameHeight { get; set; } public double Angle { get; set; } public Point Anchor { get; set; }
        /// <summary>
        /// Turns CRLF and LF into CR, so "a\r\nb\nc" becomes "a\rb\rc"; null gives "".
        /// </summary>
        public static string Normalize(string text) { return (text ?? "").Replace("\r\n", "\r").Replace('\n', '\r'); }
        /// <summary>
        /// With a label gap on horizontal text, blanks after a leading 【label】 of 1 to 24
        /// characters become one tab, so "【名称】  值" becomes "【名称】\t值"; a label with nothing after it
        /// is left alone.
        /// </summary>
        public string OutputText { get { return LabelGapPixels == null || Vertical ? Normalize(Text) : Regex.Replace(Normalize(Text), @"(^|\r)(【[^】\r]{1,24}】)[\p{Zs}\t]*(?=[^\r\n\s])", "$1$2\t"); } }
        public bool CustomLayout { get { return Vertical || CharacterSpacingPixels != null || LabelGapPixels != null; } }
        /// <summary>
        /// Lines and FontCandidates become new lists that share their elements, and Style is a new
        /// region copying the listed fields.
        /// </summary>
        public ImageTextBlock Clone() { return new ImageTextBlock { Id = Id, Lines = Lines.ToList(), Original = Original, Bounds = Bounds, LineHeight = LineHeight, FrameHeight = FrameHeight, Angle = Angle, Anchor = Anchor, Included = Included, CharacterSpacingPixels = CharacterSpacingPixels, LabelGapPixels = LabelGapPixels, UseSourceLayout = UseSourceLayout, Style = new ImageTextRegion { Id = Style.Id, Original = Style.Original, Text = Style.Text, FontFamily = Style.FontFamily, FontSource = Style.FontSource, FontPixels = Style.FontPixels, WidthScale = Style.WidthScale, Bold = Style.Bold, Italic = Style.Italic, ColorHex = Style.ColorHex, StyleRevision = Style.StyleRevision, FontCandidates = Style.FontCandidates.ToList(), FontStatus = Style.FontStatus, Vertical = Style.Vertical } }; }
        /// <summary>
        /// Wraps at Bounds.Width divided by WidthScale because Draw stretches the text by
        /// WidthScale afterwards.
        /// </summary>
        internal FormattedText Format(Brush brush)
        {
            var face = new Typeface(new FontFamily(Style.RenderFont), Style.Italic ? FontStyles.Italic : FontStyles.Normal, Style.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            var formatted = new FormattedText(Text.Replace("\r", "\n"), CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight, face, Style.FontPixels, brush, 1);
            // A single unedited line in source layout widens to its own width plus 0.1 so it never
            // wraps; line height is at least the font size.
            var width = Bounds.Width / Style.WidthScale; if (Lines.Count == 1 && UseSourceLayout && Text == Original) width = Math.Max(width, formatted.WidthIncludingTrailingWhitespace + .1); formatted.MaxTextWidth = Math.Max(1, width); formatted.LineHeight = Math.Max(Style.FontPixels, LineHeight); formatted.Trimming = TextTrimming.None; return formatted;
        }
        /// <summary>
        /// Takes the larger of source height plus 0.4 font size and laid-out height plus 0.3; with
        /// height 20, font 10 and laid-out 30, max(24, 33) gives 33.
        /// </summary>
        public void Measure() { var height = CustomLayout ? ImageTextLayout.Create(this).Height : Format(Brushes.Black).Height; FrameHeight = Math.Max(Bounds.Height + Style.FontPixels * .4, height + Style.FontPixels * .3); }
        public void Draw(DrawingContext dc, Brush brush)
        {
            if (CustomLayout) { ImageTextLayout.Create(this).Draw(dc, brush); return; }
            // Offsets by the negative ink top-left so the visible glyphs start at the origin.
            var formatted = Format(brush); var visual = formatted.BuildGeometry(default(Point)).Bounds; dc.PushTransform(new ScaleTransform(Style.WidthScale, 1)); dc.DrawText(formatted, new Point(-visual.Left, -visual.Top)); dc.Pop();
        }
    }
}
