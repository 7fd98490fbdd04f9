/*
 * Gives callers a shorter entry point that forwards its arguments to ConvertCore and supplies the
 * last three values itself.
 */
using System;
using System.Runtime.CompilerServices;

namespace CdrSpotOutline
{
    internal static partial class PlateObjects
    {
        /// <summary>
        /// Callers who omit sample, gradientMode and minimum pass null, null and 0 to ConvertCore
        /// for them.
        /// </summary>
        public static void Convert(object application, object value, object ink, string name, PlateMode mode, double offsetMm, PlateColorSample sample = null, PlateMode? gradientMode = null, int minimum = 0)
        {
            ConvertCore(application, value, ink, name, mode, offsetMm, sample, gradientMode, minimum, null, null, 0);
        }
    }
}
