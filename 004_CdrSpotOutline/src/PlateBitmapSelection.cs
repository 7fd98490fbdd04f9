/*
 * Wraps a shape reached from a root object, keeping both and the route to it, and classifies it as
 * bitmap, container (group or PowerClip holder) or fountain-filled shape, with its kinds computed
 * once on demand.
 */
using Corel.Interop.VGCore;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CdrSpotOutline
{
    public sealed partial class PlateBitmapSelection
    {
        private PlateSelectionKinds? kinds;

        public dynamic Root { get; private set; }
        public dynamic Shape { get; private set; }
        internal PlateBitmapSelection(dynamic root, dynamic shape, List<Tuple<bool, int>> route) { Root = root; Shape = shape; path = route; }
        public bool IsBitmap => (int)Shape.Type == (int)cdrShapeType.cdrBitmapShape;
        public bool IsContainer => (int)Shape.Type == (int)cdrShapeType.cdrGroupShape || (Shape.PowerClip != null);
        /// <summary>
        /// The first read asks PlateSelection.ShapeKinds and stores the answer in kinds, so later
        /// reads reuse it.
        /// </summary>
        public PlateSelectionKinds Kinds { get { return (kinds ?? (kinds = PlateSelection.ShapeKinds(Shape))).Value; } }
        /// <summary>
        /// Fill is read last, so groups, PowerClip holders and bitmaps never reach it.
        /// </summary>
        public bool IsGradient => !IsContainer
                               && !IsBitmap
                               && (int)Shape.Fill.Type == (int)cdrFillType.cdrFountainFill;
    }
}
