/*
 * Rewrites the source links on picked output shapes so that each level of the output carries the
 * key of the matching source shape, then ungroups the plain wrappers on those levels. Untagged
 * type-7 shapes and powerclips are searched recursively through NormalizePickedNode.
 */
using System;
using System.Collections.Generic;

namespace CdrSpotOutline
{
    internal sealed partial class PlateStacking
    {
        void NormalizePicked(object shapes)
        {
            foreach (var item in PlateShapeTree.Items(shapes))
            {
                var tag = PlateOutputLink.Read(item);
                // The tag has the form "<StaticID>/pick:<id>". For example, "12/pick:5" gives
                // index 2, the stop prefix "12" and the sources key 5.
                var index = tag == null ? -1 : tag.IndexOf("/pick:", StringComparison.Ordinal);
                if (index < 0) { NormalizePickedNode(item); continue; }
                int id;
                object entry;
                if (!int.TryParse(tag.Substring(index + 6), out id) || !sources.TryGetValue(id, out entry))
                    throw new InvalidOperationException("点选输出的原稿关联不可用，请恢复原稿后生成。");
                var path = new List<object>();
                // Climbs from the source entry until a shape's StaticID equals the prefix. If none
                // matches, the path runs to the root.
                for (dynamic cur = entry; cur != null; cur = PlateShapeTree.Parent(cur))
                {
                    path.Add(cur);
                    if (cur.StaticID.ToString() == tag.Substring(0, index)) break;
                }
                // After reversing, path[0] lines up with the item itself and the last entry with
                // the deepest output level.
                path.Reverse();
                object cursor = item;
                var nodes = new List<object>();
                for (int i = 0; i < path.Count; i++)
                {
                    PlateOutputLink.Write(cursor, PlateOutputLink.SourceKey(path[i], null, null));
                    if (i == path.Count - 1) break;
                    var kids = new List<object>(PlateShapeTree.Children(cursor));
                    // Each level above the last must wrap exactly one child so that the output
                    // mirrors the path.
                    if (kids.Count != 1)
                        throw new InvalidOperationException("历史点选输出结构已变化，请撤销手工结构修改后重试。");
                    dynamic node = cursor;
                    // Only type-7 nodes with no transparency, effects or powerclip are queued for
                    // ungrouping.
                    if (node.Type == 7 && node.Transparency.Type == 0 && node.Effects.Count == 0 &&
                        node.PowerClip == null)
                        nodes.Add(cursor);
                    cursor = kids[0];
                }
                // Ungrouping starts only after the walk has finished, working from the innermost
                // node outward.
                for (int i = nodes.Count - 1; i >= 0; i--)
                    ((dynamic)nodes[i]).Ungroup();
            }
        }
        void NormalizePickedNode(dynamic value)
        {
            if (value.Type == 7) NormalizePicked(value.Shapes);
            if (value.PowerClip != null) NormalizePicked(value.PowerClip.Shapes);
        }
    }
}
