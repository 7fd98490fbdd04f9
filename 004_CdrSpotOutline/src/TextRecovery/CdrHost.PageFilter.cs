/*
 * Filters one page's shapes into a caller-supplied list, skipping hidden, locked, guide, desktop
 * or off-page shapes. In overlay mode it keeps only shapes that HasBitmap accepts; otherwise it
 * keeps curve-only shapes smaller than half the page, dropping plain curves with eight or fewer
 * nodes. An exception on a shape skips just that shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using CorelDRAW = Corel.Interop.VGCore.Application;

namespace CdrSpotOutline.TextRecovery;

internal sealed partial class CdrHost
{
    private static void CollectPage(dynamic page, bool overlay, List<dynamic> output)
    {
        dynamic pageBox = Box(page);
        // Box arrays are ordered left, top, right, bottom, so width is [2]-[0] and height [1]-[3].
        double pageArea = (pageBox[2] - pageBox[0]) * (pageBox[1] - pageBox[3]);
        foreach (dynamic shape in page.Shapes)
        {
            try
            {
                if (!(bool)shape.Visible || (bool)shape.Locked)
                {
                    continue;
                }
                if (!(bool)shape.Layer.Visible || !(bool)shape.Layer.Editable)
                {
                    continue;
                }
                if ((bool)shape.Layer.IsGuidesLayer || (bool)shape.Layer.IsDesktopLayer)
                {
                    continue;
                }
                double[] box = Box(shape);
                double centerX = (box[0] + box[2]) / 2.0;
                double centerY = (box[1] + box[3]) / 2.0;
                // A shape counts as on the page by its center alone, so a shape half outside the
                // page still passes.
                if (centerX < pageBox[0] || centerX > pageBox[2] || centerY > pageBox[1] || centerY < pageBox[3])
                {
                    continue;
                }
                if (overlay)
                {
                    if (HasBitmap(shape))
                    {
                        output.Add(shape);
                    }
                    continue;
                }
                if (!OnlyCurves(shape))
                {
                    continue;
                }
                // Example: on a 100 by 100 page, a 70 by 72 shape (area 5040) reaches the 5000
                // limit and is dropped.
                if ((box[2] - box[0]) * (box[1] - box[3]) >= pageArea * 0.5)
                {
                    continue;
                }
                if ((int)shape.Type == (int)cdrShapeType.cdrCurveShape)
                {
                    try
                    {
                        // If reading the node count throws, the shape is still added.
                        if ((int)shape.Curve.Nodes.Count <= 8)
                        {
                            continue;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                output.Add(shape);
            }
            catch (Exception)
            {
            }
        }
    }
}
