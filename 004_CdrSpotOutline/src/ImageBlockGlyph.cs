/*
 * Draws an ImageTextBlock's text as a WPF element that ignores hit testing, using a brush parsed
 * from the block style's color string; nothing is drawn when the text is empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CdrSpotOutline
{
    sealed class ImageBlockGlyph : FrameworkElement
    {
        private readonly ImageTextBlock block;
        public ImageBlockGlyph(ImageTextBlock block) { this.block = block; IsHitTestVisible = false; }
        protected override void OnRender(DrawingContext dc)
        {
            if (string.IsNullOrEmpty(block.Text)) return;
            block.Draw(dc, (Brush)new BrushConverter().ConvertFromString(block.Style.ColorHex));
        }
    }
}
