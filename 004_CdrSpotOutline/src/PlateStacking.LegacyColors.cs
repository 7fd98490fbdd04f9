using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    // The legacy builder occasionally produced two containers with the same
    // job/color key. These are merged into the first one that was found.
    internal sealed partial class PlateStacking
    {
        private static void MergeLegacyColors(dynamic shapes, HashSet<string> keys)
        {
            // Kept per call, so containers merge only with others in the same shape collection,
            // never across nesting levels.
            var retained = new Dictionary<string, dynamic>();
            foreach (var shape in PlateShapeTree.Items(shapes))
            {
                string name = PlateOutputLink.Read(shape);
                if (name == null || !keys.Contains(name))
                    continue;
                // If the merge fails, this shape replaces the retained one for its key, and later
                // duplicates merge into it.
                if (retained.TryGetValue(name, out dynamic first) &&
                    MergeContainer(shape, first, true))
                {
                    // Deleted only after a successful merge, so a failed merge removes nothing.
                    shape.Delete();
                }
                else
                {
                    retained[name] = shape;
                }
            }

            // The same defect can also appear inside groups and PowerClip contents.
            foreach (var shape in PlateShapeTree.Items(shapes))
            {
                if ((int)shape.Type == (int)cdrShapeType.cdrGroupShape)
                    MergeLegacyColors(shape.Shapes, keys);
                if (shape.PowerClip != null)
                    MergeLegacyColors(shape.PowerClip.Shapes, keys);
            }
        }

        /// <summary>
        /// Pre-order: the value itself comes before its descendants.
        /// </summary>
        private static IEnumerable<dynamic> Tree(dynamic value)
        {
            yield return value;
            foreach (var child in PlateShapeTree.Children(value))
            {
                foreach (var descendant in Tree(child))
                    yield return descendant;
            }
        }
    }
}
