/*
 * Maps a source color onto a copy of an ink whose cyan or magenta channel marks a plate, scaling
 * that channel by the source's gray level or by a given coverage fraction.
 */
using System;

namespace CdrSpotOutline
{
    internal static partial class PlateObjects
    {
        private static int GrayLevel(dynamic source)
        {
            dynamic copy = source.GetCopy();
            copy.ConvertToGray();
            return (int)copy.Gray;
        }

        private static dynamic MapColor(dynamic source, dynamic ink, PlateMode mode, int minimum = 0, double? coverage = null)
        {
            dynamic output = ink.GetCopy();
            // An ink with neither cyan nor magenta has no depth to scale, so its copy is returned
            // as is.
            if ((int)output.CMYKCyan == 0 && (int)output.CMYKMagenta == 0)
            {
                return output;
            }

            int percent = 100;
            bool negative;
            int depth;
            if (coverage == null)
            {
                if (mode == PlateMode.Grayscale || mode == PlateMode.InverseGrayscale)
                {
                    int gray = GrayLevel(source);
                    // Grayscale makes darker sources take more ink: gray 0 gives 255, so percent
                    // is 100.
                    int ink_value = mode == PlateMode.Grayscale ? 255 - gray : gray;
                    percent = (int)Math.Round(ink_value * 100.0 / 255.0, MidpointRounding.AwayFromZero);
                }
            }

            negative = (int)output.CMYKCyan > 0;
            depth = negative ? (int)output.CMYKCyan : (int)output.CMYKMagenta;
            // Percent scales between minimum and depth; the +50 rounds the integer division, so 50
            // percent of depth 80 with minimum 0 gives 4050/100 = 40.
            percent = coverage == null
                ? minimum + (percent * (depth - minimum) + 50) / 100
                : minimum + (int)Math.Round(coverage.Value * (depth - minimum), MidpointRounding.AwayFromZero);
            // Cyan carries the value when it was nonzero, otherwise magenta.
            output.CMYKAssign(negative ? percent : 0, negative ? 0 : percent, 0, 0);
            return output;
        }
    }
}
