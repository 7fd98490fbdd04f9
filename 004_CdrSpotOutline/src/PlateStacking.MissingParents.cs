/*
 * Ungroups plain groups whose own source id is missing from sources while every child's id is
 * present, lifting those children into the parent; group and PowerClip contents are processed
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    internal sealed partial class PlateStacking
    {

        private void NormalizeMissingParents(dynamic shapes)
        {
            foreach (object item in PlateShapeTree.Items(shapes))
            {
                dynamic shape = item;
                // Recursing before the ungroup test below handles inner groups bottom-up.
                if ((int)shape.Type == (int)cdrShapeType.cdrGroupShape)
                    NormalizeMissingParents(shape.Shapes);
                if (shape.PowerClip != null)
                    NormalizeMissingParents(shape.PowerClip.Shapes);

                // All returns true for no children, so an empty qualifying group is also
                // ungrouped.
                if (SourceId(item, out int id) && !sources.ContainsKey(id) &&
                    (int)shape.Type == (int)cdrShapeType.cdrGroupShape &&
                    (int)shape.Transparency.Type == (int)cdrTransparencyType.cdrNoTransparency &&
                    (int)shape.Effects.Count == 0 &&
                    shape.PowerClip == null && PlateShapeTree.Children(item).All(child =>
                        SourceId(child, out int childId) && sources.ContainsKey(childId)))
                {
                    shape.Ungroup();
                }
            }
        }
    }
}
