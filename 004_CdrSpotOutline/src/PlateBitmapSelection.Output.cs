/*
 * Reduces a copied shape tree to the selected shape, and narrows a selection's root. KeepOnly
 * follows path through groups and PowerClips, deleting siblings at each level, while OutputScope
 * skips leading plain group levels.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    public sealed partial class PlateBitmapSelection
    {
        internal void KeepOnly(dynamic copy)
        {
            foreach (Tuple<bool, int> step in path)
            {
                dynamic parent = step.Item1 ? copy.PowerClip.Shapes : copy.Shapes;
                dynamic child = parent.Item(step.Item2);
                // Siblings are collected before any are deleted, since deleting during the 1-based
                // index loop would shift the later indices.
                List<object> others = new List<object>();
                int count = (int)parent.Count;
                for (int i = 1; i <= count; i++)
                {
                    PlateOperation.Pulse(false);
                    if (i != step.Item2)
                        others.Add(parent.Item(i));
                }
                foreach (object item in others)
                {
                    PlateOperation.Object(item);
                    ((dynamic)item).Delete();
                }
                // On a PowerClip step, the container's own fill and outline are cleared.
                if (step.Item1)
                {
                    copy.Fill.ApplyNoFill();
                    copy.Outline.Type = 0;
                }
                copy = child;
            }
            if ((int)copy.Type != (int)Shape.Type)
                throw new InvalidOperationException("原稿结构已变化，请重新读取选区并选择对象。");
        }

        internal PlateBitmapSelection OutputScope()
        {
            dynamic current = Root;
            dynamic result = Root;
            int offset = 0;
            foreach (Tuple<bool, int> step in path)
            {
                if (step.Item1)
                    break;
                // Descent stops at a PowerClip step or at a level with transparency or effects,
                // keeping that level in scope.
                if ((int)current.Transparency.Type != 0 || (int)current.Effects.Count != 0)
                    break;
                result = result.Shapes.Item(step.Item2);
                current = result;
                offset++;
            }
            // offset counts the levels consumed, so the new path holds only the steps below
            // result.
            return new PlateBitmapSelection(result, Shape, path.GetRange(offset, path.Count - offset));
        }
    }
}
