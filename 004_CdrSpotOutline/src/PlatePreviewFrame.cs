/*
 * Defines a mutable holder for a rectangle's position and size plus an outside-page flag, with no
 * logic or validation.
 */
using System.Windows;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Wpf;
using System.Drawing.Imaging;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;
using System.Net.Http;
using System.Xml.Linq;

namespace CdrSpotOutline
{
    public sealed class PlatePreviewFrame
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
        /// <summary>
        /// Stored separately; nothing here computes it from the bounds.
        /// </summary>
        public bool OutsidePage;
    }
}
