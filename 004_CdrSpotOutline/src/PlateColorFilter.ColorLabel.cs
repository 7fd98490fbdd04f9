/*
 * Builds display text for a dynamic color: its CMYK values, its spot name and tint, or otherwise
 * its RGB values.
 */
using System.Windows;
using System.Windows.Controls;

namespace CdrSpotOutline
{
    public static partial class PlateColorFilter
    {
        static string Label(dynamic s)
        {
            if (s.IsCMYK) return "C" + s.CMYKCyan + " M" + s.CMYKMagenta + " Y" + s.CMYKYellow + " K" + s.CMYKBlack;
            if (s.IsSpot) return (string)s.SpotColorName + " " + s.Tint + "%";
            // Converts the object from GetCopy rather than s before reading the RGB channels.
            var rgb = s.GetCopy(); rgb.ConvertToRGB();
            return "RGB " + rgb.RGBRed + ", " + rgb.RGBGreen + ", " + rgb.RGBBlue;
        }
    }
}
