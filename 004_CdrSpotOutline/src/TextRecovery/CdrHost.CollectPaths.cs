/*
 * Recursively walks a CorelDRAW shape and its groups, adding each path shape that has a fill or
 * outline to the output list as a Leaf. Each Leaf holds the shape's box and one box per subpath. A
 * hidden, locked, text, non-path or PowerClip shape anywhere in the tree throws and ends the whole
 * collection.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace CdrSpotOutline.TextRecovery
{
    internal sealed partial class CdrHost
    {
        private static void CollectPaths(dynamic shape, List<Leaf> output)
        {
            // This runs before the group test, so a hidden or locked child inside a group also
            // rejects the selection.
            if (!(bool)shape.Visible || (bool)shape.Locked)
                throw new Exception("选区含隐藏或锁定对象，请只选中需要恢复的转曲文字。");

            int type = (int)shape.Type;
            if (type == (int)cdrShapeType.cdrGroupShape)
            {
                foreach (dynamic child in shape.Shapes)
                    CollectPaths(child, output);
                // The group itself never becomes a Leaf; only its descendants do.
                return;
            }
            if (type == (int)cdrShapeType.cdrTextShape)
                throw new Exception("选区含可编辑文字，请只选择转曲文字。");
            if (Array.IndexOf(Config.PathShapes, type) < 0)
                throw new Exception("请只选择转曲文字路径；选区不能包含图片、特效或其他对象。");
            if (shape.PowerClip != null)
                throw new Exception("请先取消图框精确剪裁（PowerClip）后只选择文字。");
            // A shape with neither fill nor outline is skipped silently rather than rejected.
            if ((int)shape.Fill.Type == (int)cdrFillType.cdrNoFill &&
                (int)shape.Outline.Type == (int)cdrOutlineType.cdrNoOutline)
                return;

            var leaf = new Leaf
            {
                Shape = shape,
                Box = (double[])Box(shape)
            };

            // 曲线对象按子路径分别记录外接框。
            if (type == (int)cdrShapeType.cdrCurveShape)
            {
                try
                {
                    foreach (dynamic subPath in shape.Curve.SubPaths)
                    {
                        double l, ti, w, h;
                        subPath.GetBoundingBox(out l, out ti, out w, out h);
                        // Each origin-plus-size box becomes {left, y+height, right, y}; for
                        // example l=10, ti=20, w=5, h=3 gives {10, 23, 15, 20}.
                        leaf.Parts.Add(new[] { l, ti + h, l + w, ti });
                    }
                }
                catch (Exception) { /* 子路径不可读时退回完整外接框 */ }
            }
            // Non-curve shapes, or curves whose subpaths could not be read, get the whole-shape
            // box, so Parts is never empty.
            if (leaf.Parts.Count == 0) leaf.Parts.Add(leaf.Box);
            output.Add(leaf);
        }
    }
}
