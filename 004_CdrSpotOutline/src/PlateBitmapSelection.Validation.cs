/*
 * Walks the stored path down from Root to check that the selected shape still sits at the same
 * place, then checks that it still yields a fillable closed region, throwing
 * InvalidOperationException if either check fails.
 */
using System;
using System.Drawing.Imaging;

namespace CdrSpotOutline
{
    public sealed partial class PlateBitmapSelection
    {
        internal void Validate(PlateSettings settings)
        {
            object node = Root;
            // Each step's bool chooses the PowerClip contents over the ordinary child shapes, and
            // its int is the item index at that level.
            foreach (Tuple<bool, int> level in path)
            {
                PlateObjects.ValidateAncestor(node, settings, level.Item1);
                node = level.Item1 ? ((dynamic)node).PowerClip.Shapes.Item(level.Item2) : ((dynamic)node).Shapes.Item(level.Item2);
            }
            // Comparing StaticID catches a different shape now sitting at the same index.
            if ((int)((dynamic)node).StaticID != (int)((dynamic)Shape).StaticID)
                throw new InvalidOperationException("原稿结构已变化，请重新读取选区。");
            // These counts only satisfy the ref parameters and are not used afterwards.
            int expectedHoles = 0, expectedHolePoints = 0;
            if (!PlateObjects.Validate(Shape, settings, ref expectedHoles, ref expectedHolePoints))
                throw new InvalidOperationException("所选路径没有可填充的封闭区域。请先在原稿闭合路径，再重新读取选区。");
        }
    }
}
