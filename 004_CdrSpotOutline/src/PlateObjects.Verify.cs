/*
 * Walks a CorelDRAW shape tree through late-bound calls, recursing into group members and
 * PowerClip contents, and throws InvalidOperationException at the first failing check. Bitmaps
 * must be CMYK in both mode and image type. Uniform fills, each fountain stop and outlines of
 * non-group shapes go through CheckColor, with name passed down unchanged.
 */
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    static partial class PlateObjects
    {
        public static void Verify(object value, string name)
        {
            // This runs on every value, including each child reached by recursion.
            PlateOperation.Object(value);
            // 将传入对象作为 dynamic 使用并进行内部校验
            dynamic shape = value;
            if ((int)shape.Type == (int)cdrShapeType.cdrGroupShape)
            {
                foreach (object child in Children(shape.Shapes))
                {
                    Verify(child, name);
                }
            }
            else if ((int)shape.Type == (int)cdrShapeType.cdrBitmapShape)
            {
                if ((int)shape.Bitmap.Mode != (int)cdrImageType.cdrCMYKColorImage
                    || (int)shape.Bitmap.Image.Type != (int)cdrImageType.cdrCMYKColorImage)
                {
                    throw new System.InvalidOperationException("位图 CMYK 通道校验失败。");
                }
            }
            else
            {
                if ((int)shape.Fill.Type == (int)cdrFillType.cdrUniformFill)
                {
                    try
                    {
                        CheckColor(shape.Fill.UniformColor, name);
                    }
                    catch (System.Exception e)
                    {
                        // Only uniform-fill failures are rewrapped with the shape's name and type;
                        // fountain and outline failures propagate unchanged.
                        throw new System.InvalidOperationException("对象 " + shape.Name + "（类型 " + shape.Type + "）：" + e.Message, e);
                    }
                }
                if ((int)shape.Fill.Type == (int)cdrFillType.cdrFountainFill)
                {
                    int i = 0;
                    // Stops are fetched by Item(i) for i from 0 to Count minus one.
                    while (i < (int)shape.Fill.Fountain.Colors.Count)
                    {
                        CheckColor(shape.Fill.Fountain.Colors.Item(i).Color, name);
                        i += 1;
                    }
                }
            }
            // Groups skip this outline check; their members are checked during recursion.
            if ((int)shape.Type != (int)cdrShapeType.cdrGroupShape)
            {
                if ((int)shape.Outline.Type != (int)cdrOutlineType.cdrNoOutline)
                {
                    CheckColor(shape.Outline.Color, name);
                }
            }
            // PowerClip contents are verified for any shape type, after its own checks.
            dynamic powerClip = shape.PowerClip;
            if (powerClip != null)
            {
                foreach (object child in Children(powerClip.Shapes))
                {
                    Verify(child, name);
                }
            }
        }
    }
}
