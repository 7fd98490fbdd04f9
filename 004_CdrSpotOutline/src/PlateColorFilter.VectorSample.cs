/*
 * Finds the frontmost shape under point (x, y) in a selection and samples its colour, descending
 * into child shapes and PowerClip contents before handing the chosen shape to SampleShape.
 */
using System;
using CorelDRAW = Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    public static partial class PlateColorFilter
    {
        internal static PlateColorSample SampleVector(dynamic selected, double x, double y)
        {
            dynamic first = null;
            int count = (int)selected.Count;
            for (int i = 1; i <= count; i++)
            {
                dynamic s = selected.Item(i);
                if ((int)s.IsOnShape(x, y, -1) == 0) continue;
                // Keeps a hit only if it lies in front of the earlier hit, so stacking order, not
                // selection order, decides.
                if (first == null || (bool)s.OrderIsInFrontOf(first)) first = s;
            }
            if (first == null) return null;
            if ((int)first.Type == 7)
                return SampleVector(first.Shapes.All, x, y);
            if ((int)first.Type == 5) return null;
            if (first.PowerClip != null)
            {
                dynamic clip = first.PowerClip.Shapes;
                // The clip is searched only if the point lands on a clipped shape; otherwise the
                // container itself is sampled.
                for (int i = 1; i <= (int)clip.Count; i++)
                {
                    if ((int)clip.Item(i).IsOnShape(x, y, -1) != 0)
                        return SampleVector(clip.All, x, y);
                }
            }
            return SampleShape(first, x, y);
        }
    }
}
