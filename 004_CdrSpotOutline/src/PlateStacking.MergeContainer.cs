/*
 * Merges one CorelDRAW container shape into another, either two groups or, when a PowerClip or
 * saved paint is involved, into the destination's PowerClip. Saved paint bits first copy fill and
 * outline. Source children are paired with destination children by their output link and merged
 * recursively. Unpaired children are moved into the destination.
 */
using System;
using ParametricDieline;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
namespace CdrSpotOutline
{
    internal sealed partial class PlateStacking
    {
        /// <summary>
        /// Returns false unless both are groups or a clip or saved paint is involved.
        /// </summary>
        private static bool MergeContainer(object source, object destination, bool legacy = false)
        {
            dynamic sourceShape = source;
            dynamic destinationShape = destination;
            bool bothGroups = (int)sourceShape.Type == (int)cdrShapeType.cdrGroupShape &&
            (int)destinationShape.Type == (int)cdrShapeType.cdrGroupShape;
            string sourcePaint = DielineInterop.Property(source, "CdrSpotOutline.Paint.1");
            // Only checked when the shapes are not both groups; a saved paint property alone is
            // enough to count as clipped.
            bool clipped = !bothGroups && (sourceShape.PowerClip != null || destinationShape.PowerClip != null || sourcePaint != null);
            if (!bothGroups && !clipped) return false;
            // Bit 1 copies the fill and bit 2 the outline, so "3" copies both; in legacy mode each
            // copies only onto a destination that has none.
            if (clipped && int.TryParse(sourcePaint, out int sourceState))
            {
                if ((sourceState & 1) != 0)
                {
                    if (!legacy || (int)destinationShape.Fill.Type == (int)cdrFillType.cdrNoFill) {
                        destinationShape.Fill.CopyAssign(sourceShape.Fill);
                    }
                }
                if ((sourceState & 2) != 0)
                {
                    if (!legacy || (int)destinationShape.Outline.Type == (int)cdrOutlineType.cdrNoOutline) {
                        destinationShape.Outline.CopyAssign(sourceShape.Outline);
                    }
                }
            }
            // Takes a snapshot because moving items out changes the source's child collection
            // during the loop.
            foreach (object item in new List<object>(PlateShapeTree.Children(source)))
            {
                object match = null;
                var itemLink = PlateOutputLink.Read(item);
                foreach (object peer in PlateShapeTree.Children(destination))
                {
                    // An item without a link never matches, so it is always moved.
                    if (itemLink != null && PlateOutputLink.Read(peer) == itemLink) {
                        match = peer;
                        break;
                    }
                }
                // With a match, legacy mode leaves the item in place even when its recursive merge
                // fails; otherwise a failed merge moves it.
                if (match == null || !(MergeContainer(item, match, legacy) || legacy))
                {
                    dynamic shape = item;
                    if (clipped && (destinationShape.PowerClip == null || (int)destinationShape.PowerClip.Shapes.Count == 0))
                    {
                        // The item must leave its current PowerClip before it can join another.
                        if (shape.PowerClipParent != null)
                        {
                            shape.RemoveFromContainer();
                        }
                        shape.AddToPowerClip(destinationShape, 0);
                    }
                    else
                    {
                        if (!clipped && (int)destinationShape.Shapes.Count <= 0)
                        {
                            // Items moved earlier in the loop stay moved when this returns false.
                            return false;
                        }
                        // Item(1) is the first shape in the collection; the moved item is placed
                        // in front of it.
                        dynamic anchor = clipped ? destinationShape.PowerClip.Shapes.Item(1) : destinationShape.Shapes.Item(1);
                        if (!(bool)shape.TreeNode.MoveBefore(anchor.TreeNode))
                        {
                            throw new InvalidOperationException("无法合并原稿对应群组。");
                        }
                    }
                }
            }
            return true;
        }
    }
}
