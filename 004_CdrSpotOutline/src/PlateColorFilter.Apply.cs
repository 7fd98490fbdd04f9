/*
 * Strips a selected shape tree down to the parts painted in a sampled color. Groups and PowerClip
 * contents are walked recursively. Each other shape loses any fill or outline that does not match
 * the sample, is deleted when neither it nor its clipped contents matched, and adds its StaticID
 * to the caller's set when it matched and can take a closed-path fill. The boolean result travels
 * back up so each parent learns whether anything beneath it survived.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    public static partial class PlateColorFilter
    {
        internal static bool ApplySelected(object application, object value, PlateColorSample sample, ISet<int> fillPaths) {
            PlateOperation.Object(value);
            dynamic node = value;
            var changed = false;
            if ((int)node.Type == (int)cdrShapeType.cdrGroupShape) {
                // Children are copied out first because a recursive call may delete a child, which
                // would shift the 1-based Shapes indexes mid-loop.
                var children = new List<dynamic>();
                for (var index = 1; index <= (int)node.Shapes.Count; index++) {
                    children.Add(node.Shapes.Item(index));
                }
                foreach (var child in children) {
                    if (ApplySelected(application, child, sample, fillPaths)) changed = true;
                }
                return changed;
            }
            // The shape's own match starts the result; matching PowerClip contents can still set
            // it later.
            changed = MatchesBody(value, sample);
            if (changed && fillPaths != null && PlateObjects.CanFillClosedPath(value)) {
                fillPaths.Add((int)node.StaticID);
            }

            if (node.PowerClip != null) {
                int fillFlag = (int)node.Fill.Type == (int)cdrFillType.cdrUniformFill && SameColor(node.Fill.UniformColor, sample) ? 1 : 0;
                int outlineFlag = (int)node.Outline.Type != (int)cdrOutlineType.cdrNoOutline && SameColor(node.Outline.Color, sample) ? 2 : 0;
                // Bit 1 marks a matching uniform fill and bit 2 a matching visible outline, so a
                // matching fill with a differently colored outline stores "1", and both matching
                // store "3".
                node.Properties["CdrSpotOutline.Paint.1", 0] = (fillFlag | outlineFlag).ToString();
            }
            // Bitmaps keep their fill.
            if ((int)node.Type != (int)cdrShapeType.cdrBitmapShape) {
                if (!((int)node.Fill.Type == (int)cdrFillType.cdrUniformFill && SameColor(node.Fill.UniformColor, sample))) {
                    node.Fill.ApplyNoFill();
                }
            }
            if ((int)node.Type != (int)cdrShapeType.cdrGroupShape) {
                if ((int)node.Outline.Type != (int)cdrOutlineType.cdrNoOutline && !SameColor(node.Outline.Color, sample)) {
                    node.Outline.Type = (int)cdrOutlineType.cdrNoOutline;
                }
            }
            var clip = node.PowerClip;
            if (clip != null) {
                // Copied first for the same reason as group children, since recursion may delete
                // clipped shapes.
                var clipChildren = new List<dynamic>();
                for (var index = 1; index <= (int)clip.Shapes.Count; index++) {
                    clipChildren.Add(clip.Shapes.Item(index));
                }
                foreach (var child in clipChildren) {
                    if (ApplySelected(application, child, sample, fillPaths)) changed = true;
                }
            }
            // Removed only when neither the shape itself nor any clipped content matched the
            // sample.
            if (!changed) {
                node.Delete();
            }
            return changed;
        }
    }
}
