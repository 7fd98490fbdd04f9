/*
 * Works out which shape in a selection lies under a point, and separately finds the areas of every
 * shape that uses a given colour. Shapes are late-bound objects read through `dynamic`. Pick reads
 * the top-level shapes once, then tries candidates from front to back. It descends lazily into
 * nested `Shapes` collections and clip contents. It returns either a `PlateBitmapSelection` built
 * from the root shape, the hit shape and its path, or a colour sampled at the point.
 * `MatchingBounds` walks the whole tree once into a snapshot of colour copies and boxes, then
 * answers later queries from that snapshot and from a cache of up to 32 results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CdrSpotOutline
{
    internal sealed class PlatePreviewPicker
    {
        /// <summary>
        /// A shape, its clip object, its 1-based position in its parent collection, its type code
        /// and its box, all read once so later hit tests don't call the shape again.
        /// </summary>
        private sealed class Node
        {
            internal object Shape;
            internal object Clip;
            internal int Index;
            internal int Type;
            internal double Left;
            internal double Bottom;
            internal double Right;
            internal double Top;
            internal List<Node> Children;
            /// <summary>
            /// Remembers the result of each stacking comparison with another node, from both sides,
            /// so each pair calls `OrderIsInFrontOf` at most once.
            /// </summary>
            internal readonly Dictionary<Node, int> Order = new Dictionary<Node, int>();
        }
        /// <summary>
        /// Copies of a shape's fill and outline colours, with its box stored as left, bottom,
        /// width, height.
        /// </summary>
        private sealed class Match
        {
            internal object Fill;
            internal object Outline;
            internal double[] Bounds;
        }
        private readonly object selection;
        /// <summary>
        /// Read from `selection` on the first `Pick` call and kept afterwards.
        /// </summary>
        private List<Node> roots;
        /// <summary>
        /// Built on the first `MatchingBounds` call that misses the cache, and never rebuilt.
        /// </summary>
        private List<Match> matches;
        private readonly List<Tuple<PlateColorSample, List<double[]>>> cached = new List<Tuple<PlateColorSample, List<double[]>>>();
        internal PlatePreviewPicker(object range)
        {
            this.selection = range;
        }
        /// <summary>
        /// Shape collections are indexed from 1, so `Index` matches the number `Item` accepts.
        /// Width and height become edges: left 10 and width 5 give Right 15.
        /// </summary>
        private static List<Node> Read(dynamic rangeObject)
        {
            int count = (int)rangeObject.Count;
            List<Node> nodes = new List<Node>(count);
            for (int number = 1; number <= count; number++)
            {
                dynamic shape = rangeObject.Item(number);
                Double left, bottom, width, height;
                shape.GetBoundingBox(out left, out bottom, out width, out height, true);
                nodes.Add(new Node
                {
                    Shape = shape,
                    Index = number,
                    Type = (int)shape.Type,
                    Clip = shape.PowerClip,
                    Left = left,
                    Bottom = bottom,
                    Right = left + width,
                    Top = bottom + height
                });
            }
            return nodes;
        }
        private static List<Node> Candidates(List<Node> nodes, double x, double y)
        {
            List<Node> result = nodes.FindAll(delegate(Node node)
            {
                // A box with no width or height can't exclude the point, so it stays a candidate
                // and `Hit` checks it with `IsOnShape` instead.
                return node.Right <= node.Left || node.Top <= node.Bottom
                    || (x >= node.Left && x <= node.Right && y >= node.Bottom && y <= node.Top);
            });
            result.Sort(delegate(Node left, Node right)
            {
                if (ReferenceEquals(left, right)) return 0;
                int order;
                if (!left.Order.TryGetValue(right, out order))
                {
                    // -1 when left is in front, so the sorted list starts with the frontmost
                    // shape. Storing the negated value for the reverse pair keeps the comparer
                    // consistent during `Sort`.
                    order = (bool)((dynamic)left.Shape).OrderIsInFrontOf(right.Shape) ? -1 : 1;
                    left.Order[right] = order;
                    right.Order[left] = -order;
                }
                return order;
            });
            return result;
        }
        private static List<Node> Children(Node node)
        {
            if (node.Children == null)
                node.Children = Read(node.Clip == null ? ((dynamic)node.Shape).Shapes : ((dynamic)node.Clip).Shapes);
            return node.Children;
        }
        /// <summary>
        /// On success exactly one of `picked` or `color` is set; if no candidate is hit, it throws
        /// instead.
        /// </summary>
        internal void Pick(double x, double y,
            out PlateBitmapSelection picked, out PlateColorSample color,
            bool singleObject = false)
        {
            if (roots == null) roots = Read(selection);
            picked = null;
            color = null;
            foreach (Node node in Candidates(roots, x, y))
            {
                if (Hit(node, node, x, y, new List<Tuple<bool, int>>(),
                        out picked, out color, singleObject))
                    return;
            }
            throw new InvalidOperationException("请点击选区中的位图、矢量填充或轮廓。");
        }
        internal void PickGroup(double x, double y,
            out PlateBitmapSelection picked)
        {
            PlateColorSample color;
            Pick(x, y, out picked, out color, true);
            // Passing `singleObject` as true makes sure `picked` is set, so `Container()` can be
            // called on it.
            picked = picked.Container();
        }
        /// <summary>
        /// Recursive test. `root` stays the top-level node throughout, while `path` collects the
        /// steps from `root` down to `node`.
        /// </summary>
        private static bool Hit(Node root, Node node, double x, double y,
            List<Tuple<bool, int>> path,
            out PlateBitmapSelection picked, out PlateColorSample color,
            bool singleObject)
        {
            picked = null;
            color = null;
            if (node.Right > node.Left && node.Top > node.Bottom)
            {
                if (x < node.Left || x > node.Right || y < node.Bottom || y > node.Top)
                    return false;
            }
            dynamic shape = node.Shape;
            if (node.Type == 7 || node.Clip != null)
            {
                // A clip only contains what lies inside its owner shape, so a point outside the
                // owner rules out every child.
                if (node.Clip != null &&
                    (int)shape.IsOnShape(x, y, -1) == 0) return false;
                foreach (Node child in Candidates(Children(node), x, y))
                {
                    List<Tuple<bool, int>> childPath = new List<Tuple<bool, int>>(path);
                    // Each step records whether it went through clip contents, plus the child's
                    // 1-based index, so the hit shape can be reached again from the root.
                    childPath.Add(Tuple.Create(node.Clip != null, child.Index));
                    if (Hit(root, child, x, y, childPath, out picked, out color, singleObject))
                        return true;
                }
                // A container without a clip is never a target itself. A clip owner is tested on
                // its own shape only when its fill type or outline type is non-zero.
                if (node.Clip == null ||
                    ((int)shape.Fill.Type == 0 &&
                     (int)shape.Outline.Type == 0))
                    return false;
            }
            if ((int)shape.IsOnShape(x, y, -1) == 0) return false;
            // Type 5 shapes, fill type 2 and group picks become selections; any other hit shape is
            // sampled for colour at the point.
            if (singleObject || node.Type == 5 ||
                (int)shape.Fill.Type == 2)
            {
                picked = new PlateBitmapSelection(root.Shape, node.Shape, path);
            }
            else
            {
                color = PlateColorFilter.SampleShape(node.Shape, x, y);
            }
            return true;
        }
        internal List<double[]> MatchingBounds(PlateColorSample sample)
        {
            foreach (Tuple<PlateColorSample, List<double[]>> item in cached)
            {
                // Cached results are matched with the sample colour's `IsSame` and return the same
                // list instance as before.
                if ((bool)((dynamic)item.Item1.Color).IsSame(sample.Color)) return item.Item2;
            }
            if (matches == null)
            {
                List<Match> snapshot = new List<Match>();
                Action<dynamic, double[]> visit = null;
                visit = delegate(dynamic value, double[] clipBounds)
                {
                    int type = (int)value.Type;
                    if (type == 7)
                    {
                        dynamic children = value.Shapes;
                        for (int count = (int)children.Count, number = 1; number <= count; number++)
                            visit(children.Item(number), clipBounds);
                        return;
                    }
                    if (type == 5) return;
                    Double left = value.LeftX;
                    Double bottom = value.BottomY;
                    Double right = value.RightX;
                    Double top = value.TopY;
                    int outlineType = (int)value.Outline.Type;
                    int fillType = (int)value.Fill.Type;
                    // The box grows by half the outline width on each side: left 10, right 20 and
                    // width 2 give 9 to 21.
                    if (outlineType != 0)
                    {
                        Double halfWidth = value.Outline.Width / 2d;
                        left -= halfWidth;
                        bottom -= halfWidth;
                        right += halfWidth;
                        top += halfWidth;
                    }
                    if (clipBounds != null)
                    {
                        // The box is intersected with the enclosing clip area, so content hidden
                        // by the clip is not counted.
                        left = Math.Max(left, clipBounds[0]);
                        bottom = Math.Max(bottom, clipBounds[1]);
                        right = Math.Min(right, clipBounds[2]);
                        top = Math.Min(top, clipBounds[3]);
                    }
                    // Only fill type 1 or a non-zero outline type is recorded, and only when the
                    // clipped box is not empty.
                    if ((fillType == 1 || outlineType != 0) && right >= left && top >= bottom)
                    {
                        snapshot.Add(new Match
                        {
                            Fill = fillType == 1 ? value.Fill.UniformColor.GetCopy() : null,
                            Outline = outlineType == 0 ? null : value.Outline.Color.GetCopy(),
                            Bounds = new double[] { left, bottom, right - left, top - bottom }
                        });
                    }
                    dynamic powerClip = value.PowerClip;
                    if (powerClip != null)
                    {
                        double[] childClipBounds = new double[4];
                        // The raw shape edges are intersected with the box already widened and
                        // clipped. This limits nested content to the owner's own extents inside
                        // any outer clip.
                        childClipBounds[0] = Math.Max(left, (double)value.LeftX);
                        childClipBounds[1] = Math.Max(bottom, (double)value.BottomY);
                        childClipBounds[2] = Math.Min(right, (double)value.RightX);
                        childClipBounds[3] = Math.Min(top, (double)value.TopY);
                        dynamic children = powerClip.Shapes;
                        for (int count = (int)children.Count, number = 1; number <= count; number++)
                            visit(children.Item(number), childClipBounds);
                    }
                };
                // The tree is walked from `selection` directly, apart from the `Node` tree used by
                // `Pick`.
                dynamic shapes = selection;
                for (int count = (int)shapes.Count, number = 1; number <= count; number++)
                    visit(shapes.Item(number), null);
                matches = snapshot;
            }
            List<double[]> result = new List<double[]>();
            foreach (Match match in matches)
            {
                if ((match.Fill != null && (bool)((dynamic)match.Fill).IsSame(sample.Color)) ||
                    (match.Outline != null && (bool)((dynamic)match.Outline).IsSame(sample.Color)))
                    result.Add(match.Bounds);
            }
            // Oldest entry first: at 32 entries the earliest is dropped before adding a new one.
            if (cached.Count == 32)
                cached.RemoveAt(0);
            cached.Add(Tuple.Create(sample, result));
            return result;
        }
    }
}
