/*
 * Collects the text shapes of a document's selection through late-bound calls and reads a story's
 * baseline extents. SelectedText walks the selection and passes each item to CollectText, which
 * recurses into groups, keeps each StaticID once, and throws on other shapes.
 */
using System;
using System.Collections.Generic;

namespace CdrSpotOutline.TextRecovery
{
    internal sealed partial class CdrHost
    {
        static List<Baseline> Baselines(dynamic story)
        {
            var result = new List<Baseline>();
            foreach (dynamic line in story.Baselines.SubPaths)
            {
                double left, top, width, height;
                line.GetBoundingBox(out left, out top, out width, out height);
                // Right is left plus width and Y is the box top, e.g. left 10, width 30 gives
                // Right 40.
                result.Add(new Baseline { Left = left, Right = left + width, Y = top });
            }
            return result;
        }
        static void CollectText(dynamic shape, List<dynamic> output)
        {
            // A hidden or locked shape, even inside a group, aborts the whole collection.
            if (!(bool)shape.Visible || (bool)shape.Locked)
            {
                throw new Exception("选区含隐藏或锁定对象，请先解锁。");
            }
            int type = (int)shape.Type;
            if (type == Config.GroupShape)
            {
                if (shape.PowerClip != null)
                {
                    throw new Exception("请只选择可编辑文本框，不能包含图框精确剪裁。");
                }
                foreach (dynamic child in shape.Shapes) CollectText(child, output);
            }
            else if (type == Config.TextShape)
            {
                foreach (dynamic result in output)
                {
                    // A linear StaticID scan stops a shape reached twice from being added twice.
                    if ((int)result.StaticID == (int)shape.StaticID) return;
                }
                output.Add(shape);
            }
            else
            {
                throw new Exception("请只选择可编辑文本框，不能包含转曲路径、图片或其他对象。");
            }
        }
        static List<dynamic> SelectedText(dynamic doc, string empty)
        {
            dynamic selection = doc.SelectionRange;
            int count = (int)selection.Count;
            // An empty selection throws with the caller's message.
            if (count == 0) throw new Exception(empty);
            var result = new List<dynamic>();
            // Selection items are indexed from 1 to Count inclusive.
            for (int index = 1; index <= count; index++) CollectText(selection.Item(index), result);
            return result;
        }
    }
}
