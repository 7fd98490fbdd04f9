/*
 * Moves hand-added members out of an old plate tree into its replacement, keeping them beside the
 * same linked siblings. PreserveManual indexes the replacement's linked nodes by name, then walks
 * the old tree recursively. RemoveEmptyGroups deletes a Type 7 node whose Tree holds only Type 7
 * nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CdrSpotOutline
{
    internal sealed partial class PlateStacking
    {
        private static void PreserveManual(object oldObject, object replacement)
        {
            // Maps each link name to its replacement node; if two nodes share a name, the later
            // one in Tree order wins.
            var targets = new Dictionary<string, object>();
            foreach (var item in Tree(replacement))
            {
                var name = PlateOutputLink.Read(item);
                if (name != null)
                {
                    targets[name] = item;
                }
            }
            // Declared as null first so the lambda can call itself recursively.
            Action<object> visit = null;
            visit = value =>
            {
                // Copying the children into a list keeps the indices stable while members are
                // moved out of this parent during the loop.
                var members = new List<object>(PlateShapeTree.Children(value));
                for (var position = 0; position < members.Count; position++)
                {
                    var manual = members[position];
                    // Linked members are descended into rather than moved, and anything with a
                    // category is skipped, so only unlinked, uncategorised nodes count as manual.
                    if (PlateOutputLink.Read(manual) != null)
                    {
                        visit(manual);
                        continue;
                    }
                    if (PlateOutputLink.Category(manual) != null)
                    {
                        continue;
                    }
                    var ownerName = PlateOutputLink.Read(value);
                    object owner;
                    // Manual content under a parent with no counterpart in the replacement has
                    // nowhere to go, so the whole operation stops.
                    if (ownerName == null || !targets.TryGetValue(ownerName, out owner))
                    {
                        throw new InvalidOperationException("已有分版包含手工成员，请将手工内容移到独立图层后更新该范围。");
                    }
                    // 按原树中的相邻分版定位，后续重叠形状的前后关系比包围盒几何更真实。
                    dynamic manualNode = manual;
                    object anchor = null;
                    var moveBefore = true;
                    // The nearest later linked sibling with a counterpart wins, and the member
                    // moves before it; for members [A, m, B], m goes before B's counterpart.
                    for (var index = position + 1; index < members.Count; index++)
                    {
                        var anchorName = PlateOutputLink.Read(members[index]);
                        if (anchorName != null && targets.TryGetValue(anchorName, out anchor))
                        {
                            break;
                        }
                    }
                    // With no later anchor, the nearest earlier one is used instead, and the
                    // member moves after it.
                    if (anchor == null)
                    {
                        moveBefore = false;
                        for (var index = position - 1; index >= 0; index--)
                        {
                            var anchorName = PlateOutputLink.Read(members[index]);
                            if (anchorName != null && targets.TryGetValue(anchorName, out anchor))
                            {
                                break;
                            }
                        }
                    }
                    if (anchor != null)
                    {
                        var ok = (bool)(moveBefore
                            ? manualNode.TreeNode.MoveBefore(((dynamic)anchor).TreeNode)
                            : manualNode.TreeNode.MoveAfter(((dynamic)anchor).TreeNode));
                        if (!ok)
                        {
                            throw new InvalidOperationException("无法保留分版中的手工成员，请撤销后重试。");
                        }
                    }
                    else
                    {
                        // With no anchor on either side, the member goes into the owner's
                        // counterpart; the flag is true unless the owner has Type 7.
                        MoveInto(manual, owner, (int)((dynamic)owner).Type != 7);
                    }
                }
            };
            visit(oldObject);
        }
        private static bool RemoveEmptyGroups(object value)
        {
            // Only Type 7 nodes can be removed, and a tree holding any other type is kept.
            if ((int)((dynamic)value).Type != 7)
            {
                return false;
            }
            if (Tree(value).Any(item => (int)((dynamic)item).Type != 7))
            {
                return false;
            }
            ((dynamic)value).Delete();
            // True tells the caller that the node was deleted.
            return true;
        }
    }
}
