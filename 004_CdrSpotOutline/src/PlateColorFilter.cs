/*
 * Tests whether a late-bound shape matches a plate colour sample, first by its uniform fill, then
 * by its outline colour.
 */
using System;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    public static partial class PlateColorFilter
    {
        internal static bool MatchesBody(object value, PlateColorSample sample)
        {
            dynamic o = value;
            bool bodyMatch;
            if ((int)o.Type != (int)cdrShapeType.cdrBitmapShape)
            {
                bodyMatch = (int)o.Fill.Type == (int)cdrFillType.cdrUniformFill &&
                    SameColor(o.Fill.UniformColor, sample);
            }
            else
            {
                // Bitmaps skip the fill test and match only a sample whose Color is null.
                bodyMatch = sample.Color == null;
            }
            if (bodyMatch) return true;
            // When the body fails, the outline is tried instead, unless the shape has no outline.
            if ((int)o.Outline.Type != (int)cdrOutlineType.cdrNoOutline) return SameColor(o.Outline.Color, sample);
            return false;
        }
    }
}
