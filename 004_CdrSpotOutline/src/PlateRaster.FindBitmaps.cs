using System;
using System.Drawing.Imaging;
using VGCore = Corel.Interop.VGCore;

namespace CdrSpotOutline {
    public sealed partial class PlateRaster : IDisposable {
        // Collects every bitmap in the range, descending into each group's shapes.
        private static dynamic FindBitmaps(dynamic source) {
            dynamic r = source.FindAnyOfType((int)VGCore.cdrShapeType.cdrBitmapShape);
            dynamic groups = source.FindAnyOfType((int)VGCore.cdrShapeType.cdrGroupShape);
            int groupCount = (int)groups.Count;                            // COM collection -> int (explicit conversion)
            // COM collection indices start at 1, so Count is inclusive.
            for (int i = 1; i <= groupCount; i++) {
                // Pulsing once per group keeps the host responsive.
                PlateOperation.Pulse(false);
                // Recursion reaches groups nested inside groups.
                r.AddRange(FindBitmaps(groups.Item(i).Shapes.All));
            }
            return r;
        }
    }
}
