/*
 * Builds a short Chinese status label for the selected shape, reading its properties late-bound;
 * checks the container, gradient and bitmap flags in that order, so the first true flag decides
 * the label, and falls back to the shape's name.
 */
using System;

namespace CdrSpotOutline
{
    public sealed partial class PlateBitmapSelection
    {
        public string Label
        {
            get
            {
                // Members resolve at runtime, so a missing property throws instead of failing to
                // compile.
                dynamic shape = Shape;
                if (IsContainer)
                {
                    // Type 7 adds a child count; a non-blank name is appended after " · ".
                    return ((int)shape.Type == 7
                            ? "已选群组 · " + shape.Shapes.Count + " 个对象"
                            : "已选 PowerClip 容器")
                        + (string.IsNullOrWhiteSpace((string)shape.Name)
                            ? ""
                            : " · " + shape.Name);
                }
                if (IsGradient)
                {
                    return "已选渐变曲线 · " + shape.Fill.Fountain.Colors.Count + " 个色标";
                }
                if (IsBitmap)
                {
                    return "已选位图 · " + shape.Bitmap.SizeWidth + " × " +
                        shape.Bitmap.SizeHeight + " px";
                }
                // A blank or whitespace name falls back to a generic vector-object label.
                return "已选对象 · " + (string.IsNullOrWhiteSpace((string)shape.Name)
                    ? "矢量对象"
                    : (string)shape.Name);
            }
        }
    }
}
