/*
 * Flattens a CorelDRAW shape collection into one list, sorted by layer and stacking position, with
 * plain groups replaced recursively by their members.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Corel.Interop.VGCore;
using CorelDRAW = Corel.Interop.VGCore.Application;

namespace CdrSpotOutline
{
    public sealed partial class PlateRaster : IDisposable
    {
        private static List<object> PaintOrder(dynamic selected)
        {
            dynamic shapes = selected;
            List<Tuple<int, int, object>> drawn =
                new List<Tuple<int, int, object>>();
            // The shape collection is indexed from 1, so the loop runs from 1 to Count inclusive.
            for (int i = 1, n = (int)shapes.Count; i <= n; i++)
            {
                PlateOperation.Pulse(false);
                dynamic s = shapes.Item(i);
                drawn.Add(Tuple.Create((int)s.Layer.Index, (int)s.ZOrder, (object)s));
            }

            // Sorts by layer index descending, then ZOrder descending; for example, entries (layer
            // 2, z 1), (layer 1, z 3) and (layer 2, z 4) come out as (2, 4), (2, 1), (1, 3).
            drawn.Sort((a, b) => a.Item1 == b.Item1
                ? b.Item2.CompareTo(a.Item2)
                : b.Item1.CompareTo(a.Item1));

            List<object> ordered = new List<object>();
            foreach (Tuple<int, int, object> d in drawn)
            {
                dynamic s = d.Item3;

                // A plain group (no transparency, effects or clipping) is replaced by
                // its members in their own paint order.
                bool plainGroup = (int)s.Type == (int)cdrShapeType.cdrGroupShape &&
                    (int)s.Transparency.Type == (int)cdrTransparencyType.cdrNoTransparency &&
                    (int)s.Effects.Count == 0;

                if (plainGroup && s.PowerClip == null)
                {
                    // The recursive call sorts the group's members among themselves and splices
                    // them in where the group stood, so nested plain groups are flattened too.
                    foreach (object e in PaintOrder(s.Shapes.All))
                        ordered.Add(e);
                }
                else
                    ordered.Add(s);
            }
            return ordered;
        }
    }
}
