/*
 * Decides whether a color matches a sample, comparing against the sample's color when set and
 * otherwise against its pixel channels after RGB conversion.
 */
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    public static partial class PlateColorFilter
    {
        private static bool SameColor(dynamic value, PlateColorSample sample)
        {
            dynamic color = value;
            if (sample.Color != null)
            {
                return (bool)color.IsSame(sample.Color);
            }

            // A sample with neither a color nor a pixel matches nothing.
            if (sample.Pixel == null)
            {
                return false;
            }

            dynamic rgb = color.GetCopy();
            rgb.ConvertToRGB();
            // Pixel is read with blue, green and red at indices 0, 1 and 2.
            return (int)rgb.RGBBlue == sample.Pixel[0]
                && (int)rgb.RGBGreen == sample.Pixel[1]
                && (int)rgb.RGBRed == sample.Pixel[2];
        }
    }
}
