/*
 * Holds one color sample. The color, as an untyped object, and its label can be read from outside
 * the assembly but set only within it. An image type and raw pixel bytes stay internal.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Forms;
using CorelApplication = Corel.Interop.VGCore.Application;
using Microsoft.Web.WebView2.Core;
using Drawing = System.Drawing;
using WinFormsPanel = System.Windows.Forms.Panel;
using Orientation = System.Windows.Controls.Orientation;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using WpfBorder = System.Windows.Controls.Border;
using DrawingRectangle = System.Drawing.Rectangle;
using ToolTip = System.Windows.Controls.ToolTip;
using ToolTipService = System.Windows.Controls.ToolTipService;

namespace CdrSpotOutline
{
    public sealed class PlateColorSample
    {
        /// <summary>
        /// Typed as object, so callers must cast it to whatever type was stored.
        /// </summary>
        public object Color { get; internal set; }
        public string Label { get; internal set; }
        /// <summary>
        /// This is -1 until code in the assembly assigns a value.
        /// </summary>
        internal int ImageType = -1;
        /// <summary>
        /// This is null until assigned.
        /// </summary>
        internal byte[] Pixel;

        public PlateColorSample()
        {
        }
    }
}
