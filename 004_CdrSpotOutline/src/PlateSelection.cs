/*
 * Classifies a CorelDRAW shape range into a combination of vector, bitmap and gradient flags, and
 * selects the shapes on the active page whose color matches that of a single selected shape. Kinds
 * and ShapeKinds call each other, descending into nested Shapes collections and PowerClip
 * contents. CanSelectSame gates SelectSame, and both use ReferenceColor, which returns null for
 * any shape that cannot take part. SelectSame walks the page's layers through PlateShapeTree and
 * collects matches into a new shape range.
 */
using System;
using System.Drawing;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CorelNet=Corel.Interop.VGCore;
using Microsoft.Web.WebView2.Wpf;

namespace CdrSpotOutline
{
    /// <summary>选区内容分类(矢量 / 位图 / 渐变)与同色对象选择。</summary>
    public static class PlateSelection
    {
        /// <summary>
        /// ORs together the flags of items 1 to Count, since the range uses one-based indexing; an
        /// empty range returns None.
        /// </summary>
        public static PlateSelectionKinds Kinds(dynamic range)
        {
            PlateSelectionKinds values = PlateSelectionKinds.None;
            for (int index = 1; index <= (int)(range.Count); index++)
            {
                values |= ShapeKinds(range[index]);
                // Stops early once all three flags are set, because further shapes cannot add
                // anything.
                if (values == (PlateSelectionKinds.Vector | PlateSelectionKinds.Bitmap | PlateSelectionKinds.Gradient)) break;
            }
            return values;
        }

        internal static PlateSelectionKinds ShapeKinds(dynamic value)
        {
            PlateSelectionKinds kinds;
            // Type 7 recurses into the shape's own Shapes collection and type 5 counts as Bitmap;
            // any other type is Gradient when its fill type is 2 and Vector otherwise.
            switch ((int)(value.Type))
            {
                case 7: kinds = Kinds((dynamic)value.Shapes); break;
                case 5: kinds = PlateSelectionKinds.Bitmap; break;
                default: kinds = (int)(value.Fill.Type) == 2 ? PlateSelectionKinds.Gradient : PlateSelectionKinds.Vector; break;
            }
            // Flags from PowerClip contents are merged in, so a bitmap clipped inside a
            // plain-filled shape yields Vector | Bitmap.
            if (value.PowerClip != null) kinds |= (PlateSelectionKinds)Kinds(value.PowerClip.Shapes);
            return kinds;
        }

        public static bool CanSelectSame(dynamic application)
        {
            // The checks run left to right, so the selection is never read when there is no
            // application or no open document.
            if (application == null || (int)(application.Documents.Count) == 0 || (int)(application.ActiveSelectionRange.Count) != 1) return false;
            return ReferenceColor(application.ActiveSelectionRange[1]) != null;
        }

        private static dynamic ReferenceColor(dynamic value)
        {
            // Only unlocked shapes of types 1 to 4 go on to the color checks; a locked shape of
            // those types returns null.
            switch ((int)(value.Type))
            {
                case 1:
                case 2:
                case 3:
                case 4:
                    if ((bool)(value.Locked)) return null;
                    break;
                default:
                    // Other shape types must not participate in same-color selection.
                    return null;
            }

            // Fill type 1 yields its uniform color, while fill type 0 with an outline type other
            // than 0 yields the outline color; any other combination yields null.
            if ((int)(value.Fill.Type) == 1) return value.Fill.UniformColor;
            return (int)(value.Fill.Type) == 0 && (int)(value.Outline.Type) != 0 ? value.Outline.Color : null;
        }

        public static int SelectSame(dynamic application)
        {
            if (!CanSelectSame(application)) throw new InvalidOperationException("请先选择一条均匀填充或仅含轮廓的曲线。");
            dynamic reference = ReferenceColor(application.ActiveSelectionRange[1]);
            dynamic result = application.CreateShapeRange();
            dynamic page = application.ActiveDocument.ActivePage;
            // Adds a shape only if it is unlocked, visible, on the active page, and has a
            // ReferenceColor that IsSame as the reference; the visitor returns true for every
            // shape.
            Func<dynamic, bool> add = delegate(dynamic value)
            {
                if (!(bool)(value.Locked) && (bool)(value.Visible) && (int)(value.Page.Index) == (int)(page.Index))
                {
                    dynamic color = ReferenceColor(value);
                    if (color != null && (bool)(color.IsSame(reference))) result.Add(value);
                }
                return true;
            };
            for (int layerIndex = 1; layerIndex <= (int)(page.Layers.Count); layerIndex++)
            {
                dynamic layer = page.Layers[layerIndex];
                // Layers that are locked or hidden are skipped entirely.
                if ((bool)(layer.Editable) && (bool)(layer.Visible))
                {
                    foreach (dynamic shape in PlateShapeTree.Items(layer.Shapes)) PlateShapeTree.Visit(shape, add);
                }
            }
            // The selection changes only when there is at least one match; with zero matches it is
            // left as it was and 0 is returned.
            if ((int)(result.Count) > 0) result.CreateSelection();
            return (int)(result.Count);
        }
    }
}
