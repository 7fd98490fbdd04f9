/*
 * Walks the selected shapes recursively and returns a box for each shape whose uniform fill or
 * outline color matches the sample. Each box is widened by half the outline width, clipped to the
 * enclosing PowerClip boxes, and stored as left, bottom, width, height.
 */
using System;
using System.Collections.Generic;

namespace CdrSpotOutline
{
    public static partial class PlateColorFilter
    {
        internal static List<double[]> MatchingBounds(dynamic selected, PlateColorSample sample)
        {
            List<double[]> matches = new List<double[]>();
            // The delegate is declared before it is assigned so the lambda can call itself.
            Action<dynamic, double[]> visit = null;
            visit = (shape, clipBounds) =>
            {
                PlateOperation.Object(shape);
                int type = (int)shape.Type;
                if (type == 7)
                {
                    // The type 7 shape is not tested itself; its children inherit the same clip
                    // box, starting from index 1.
                    for (int i = 1; i <= shape.Shapes.Count; i++) visit(shape.Shapes[i], clipBounds);
                    return;
                }
                if (type == 5) return;
                // bottom holds BottomY and top holds TopY, so each pair runs from low to high y;
                // the clamps and the empty-box test below depend on that order.
                double left = shape.LeftX, bottom = shape.BottomY, right = shape.RightX, top = shape.TopY;
                if ((int)shape.Outline.Type != 0)
                {
                    double halfWidth = (double)shape.Outline.Width / 2.0;
                    // For example, an outline of width 0.2 widens every side by 0.1.
                    left -= halfWidth; bottom -= halfWidth; right += halfWidth; top += halfWidth;
                }
                if (clipBounds != null)
                {
                    left = Math.Max(left, clipBounds[0]);
                    bottom = Math.Max(bottom, clipBounds[1]);
                    right = Math.Min(right, clipBounds[2]);
                    top = Math.Min(top, clipBounds[3]);
                }
                bool matched =
                    (int)shape.Fill.Type == 1 && SameColor(shape.Fill.UniformColor, sample) ||
                    (int)shape.Outline.Type != 0 && SameColor(shape.Outline.Color, sample);
                // A box that clipping has emptied is dropped even when the color matches.
                if (matched && right >= left && top >= bottom) matches.Add(new[] { left, bottom, right - left, top - bottom });
                if (shape.PowerClip != null)
                {
                    // Contents are clipped to the container's bounds without its outline widening,
                    // intersected with any outer clip.
                    double[] box = { Math.Max(left, (double)shape.LeftX), Math.Max(bottom, (double)shape.BottomY),
                        Math.Min(right, (double)shape.RightX), Math.Min(top, (double)shape.TopY) };
                    for (int i = 1; i <= shape.PowerClip.Shapes.Count; i++) visit(shape.PowerClip.Shapes[i], box);
                }
            };
            // Top-level shapes start with no clip box.
            for (int i = 1; i <= selected.Count; i++) visit(selected[i], null);
            return matches;
        }
    }
}
