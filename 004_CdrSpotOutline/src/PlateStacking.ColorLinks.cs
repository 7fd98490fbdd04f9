/*
 * Rewrites every output-link tag that carries a color segment to its "/all" form, then flattens
 * plain groups that held such tags and passes the set of rewritten tags to MergeLegacyColors.
 */
using System;
using ParametricDieline;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    internal sealed partial class PlateStacking
    {
        private static void NormalizeColors(object shapes)
        {
            var generated = new System.Collections.Generic.List<object>();
            var colors = new System.Collections.Generic.HashSet<string>();
            foreach (var item in PlateShapeTree.Items(shapes))
            {
                foreach (var shape in Tree(item))
                {
                    var tag = PlateOutputLink.Read(shape);
                    dynamic target = shape;
                    var recolored = tag != null && tag.Contains("/color:");
                    if (recolored)
                    {
                        // The text before the first slash is kept, so "a/color:x" becomes "a/all";
                        // the HashSet drops duplicate results.
                        var normalized = tag.Split('/')[0] + "/all";
                        PlateOutputLink.Write(shape, normalized);
                        colors.Add(normalized);
                        // Paint.1 is written only when absent, so a value recorded earlier is not
                        // overwritten.
                        if ((int)target.Type != (int)cdrShapeType.cdrGroupShape && DielineInterop.Property(shape, "CdrSpotOutline.Paint.1") == null)
                        {
                            var fill = (int)target.Fill.Type != (int)cdrFillType.cdrNoFill;
                            var outline = (int)target.Outline.Type != (int)cdrOutlineType.cdrNoOutline;
                            // Bit 1 marks a fill and bit 2 an outline, so a shape with both stores
                            // "3".
                            target.Properties["CdrSpotOutline.Paint.1", 0] = ((fill ? 1 : 0) | (outline ? 2 : 0)).ToString();
                        }
                    }

                    if (recolored && (int)target.Type == (int)cdrShapeType.cdrGroupShape && (int)target.Transparency.Type == (int)cdrTransparencyType.cdrNoTransparency && (int)target.Effects.Count == 0 && target.PowerClip == null)
                    {
                        generated.Add(shape);
                    }
                }
            }

            // Ungrouping waits until the walk is finished, so the tree is not changed while it is
            // being enumerated.
            foreach (dynamic group in generated)
            {
                if ((int)group.Shapes.Count > 0)
                {
                    group.Ungroup();
                }
                else
                {
                    group.Delete();
                }
            }

            // MergeLegacyColors runs only if at least one tag was rewritten.
            if (colors.Count > 0)
            {
                MergeLegacyColors(shapes, colors);
            }
        }
    }
}
