/*
 * Checks one shape before plate separation, throwing InvalidOperationException with a user-facing
 * message for anything it cannot separate, counting vector and bitmap shapes through the ref
 * counters, and returning whether the shape yields plate output. When descend is set, type 7
 * children and power-clip contents go back through Validate, and their results are OR-ed into the
 * parent's.
 */
using Corel.Interop.VGCore;
using System;
using System.Windows;
using System.Windows.Forms;

namespace CdrSpotOutline
{
    internal static partial class PlateObjects
    {
        private static bool ValidateCore(object value, PlateSettings settings, ref int vectors, ref int bitmaps,
            bool descend, bool clipAncestor)
        {
            PlateOperation.Object(value);
            dynamic shape = value;
            int type = (int)shape.Type;
            bool changed = false;
            // Effects are indexed from 1, and the first effect that is not type 9 on a shape with
            // nonzero transparency type throws.
            for (int effectIndex = 1; effectIndex <= (int)shape.Effects.Count; effectIndex++)
            {
                if ((int)shape.Effects.Item(effectIndex).Type == 9 && (int)shape.Transparency.Type != 0)
                    continue;
                throw new InvalidOperationException("选区含交互式效果，请先在副本中拆分效果后分版。");
            }
            if ((bool)shape.Locked)
                throw new InvalidOperationException("请先解锁需要分版的对象。");
            dynamic powerClip = shape.PowerClip;
            // A nonzero white offset rejects any power-clip shape before its type is examined.
            if (settings.White && settings.WhiteOffsetMm != 0 && powerClip != null)
                throw new InvalidOperationException("容器裁剪对象请使用 0 mm 边缘调整；可提取内容后分别设置边缘。");
            if (type == 7)
            {
                // Type 7 adds nothing itself, so without descend it returns false.
                if (descend)
                    foreach (object child in Children(shape.Shapes))
                        changed = Validate(child, settings, ref vectors, ref bitmaps) || changed;
            }
            else if (type == 5)
            {
                bitmaps++;
                changed = true;
                // Called only with the bitmap's pixel size and 1, and its return value is
                // discarded.
                BitmapSize.BufferLength((int)shape.Bitmap.SizeWidth, (int)shape.Bitmap.SizeHeight, 1);
                if (settings.White && settings.WhiteOffsetMm != 0
                    && !NativeBitmapMask.CanRead(value, PlateMode.Opacity))
                    throw new InvalidOperationException("旋转、裁剪或带对象透明效果的图片请使用 0 mm 边缘调整。");
            }
            else if (type == 1 || type == 2 || type == 3 || type == 4 || type == 6)
            {
                vectors++;
                // Under a clip ancestor the fill is forced to 0, so it is neither read nor
                // rejected.
                int fillType = clipAncestor ? 0 : (int)shape.Fill.Type;
                bool uniformFill = !clipAncestor && fillType == 0 && CanFillClosedPath(value);
                changed = (fillType != 0 || (int)shape.Outline.Type != 0) || uniformFill;
                if (fillType != 0 && fillType != 1 && fillType != 2)
                    throw new InvalidOperationException("矢量分版支持均匀填充、渐变填充和轮廓；请先整理图样、纹理或网格填充。");
                // Example: fill type 2 with an outline and a nonzero offset throws, because
                // uniformFill is false whenever the fill type is not 0.
                if (settings.White && settings.WhiteOffsetMm != 0
                    && ((fillType != 1 && !uniformFill)
                        && (fillType != 0 || (int)shape.Outline.Type == 0)
                        || (int)shape.Transparency.Type != 0))
                    throw new InvalidOperationException("文字与曲线边缘调整支持均匀填充和描边；渐变或透明效果对象请使用 0 mm。");
            }
            else
            {
                throw new InvalidOperationException("选区包含暂不支持的对象类型（"
                    + type + "），请将该对象整理为曲线或位图后分版。");
            }
            if (descend && powerClip != null)
                foreach (object child in Children(powerClip.Shapes))
                    changed = Validate(child, settings, ref vectors, ref bitmaps) || changed;
            // These transparency checks apply to every accepted type and run after the children,
            // so a child's error is reported first.
            if ((int)shape.Transparency.Type > 2)
                throw new InvalidOperationException("请将图样或纹理透明效果整理为均匀透明或渐变透明后分版。");
            if (settings.Mode == PlateMode.Solid && (int)shape.Transparency.Type == 2)
                throw new InvalidOperationException("渐变透明对象请使用“保留透明度生成”以保留矢量透明边缘。");
            return changed;
        }
    }
}
