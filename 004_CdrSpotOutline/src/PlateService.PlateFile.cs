/*
 * Declares two private nested data holders for PlateService: a class wrapping one mutable Changed
 * flag, and a class of public fields describing one plate. Neither has any behavior of its own.
 */
namespace CdrSpotOutline
{
    public static partial class PlateService
    {
        private sealed class Mutation { public bool Changed; }
        private sealed class PlateFile
        {
            public string Path;
            public PlateRaster Raster;
            /// <summary>
            /// Member access on this dynamic field is resolved only at run time, so the compiler
            /// does not check it.
            /// </summary>
            public dynamic VectorRange;
            public PlateMode Mode;
            /// <summary>
            /// Unlike Mode, this field is nullable and can hold no value.
            /// </summary>
            public PlateMode? GradientMode;
            public int Minimum;
            public int BitmapMinimum;
            public double Offset;
            public PlateColorSample Sample;
            public PlateBitmapSelection BitmapSelection;
            public int Percent;
            public double X, Y, W, H;
        }
    }
}
