/*
 * Finds the frontmost bitmap under a point in a shape range and measures how much of it is
 * visible. TryPick visits the range's top-level shapes front to back and calls Find on each with
 * an empty index path, stopping at the first child where Find sets done. GetVisibleBounds replays
 * the stored path from Root and shrinks the shape's box by every container the path enters through
 * its PowerClip.
 */
using System;
using System.Collections.Generic;

namespace CdrSpotOutline
{
    /// <summary>点击预览中的图片后，定位到实际选中的那一层（可能埋在组和裁剪里）。</summary>
    public sealed partial class PlateBitmapSelection
    {
        // (是不是裁剪内容, 第几个 Shape)。从外往里记住下标，
        // 之后重新取一遍这条路径，得到的就是同一个对象。
        private readonly List<Tuple<bool, int>> path;

        /// <summary>选中图片的可见边界：被外层裁剪框截掉的部分不算在内。</summary>
        public void GetVisibleBounds(out double left, out double bottom, out double width, out double height)
        {
            dynamic shape = Shape;
            dynamic container = Root;
            left = (double)shape.LeftX;
            bottom = (double)shape.BottomY;
            double r = (double)shape.RightX, t = (double)shape.TopY;
            // Each step first clips against the current container when that step enters its
            // PowerClip contents, then moves into the child. This way every clip frame on the way
            // down limits the result.
            for (int i = 0; i < path.Count; i++)
            {
                var item = path[i];
                if (item.Item1)
                {
                    left = Math.Max(left, (double)container.LeftX);
                    bottom = Math.Max(bottom, (double)container.BottomY);
                    r = Math.Min(r, (double)container.RightX);
                    t = Math.Min(t, (double)container.TopY);
                }
                container = item.Item1 ? container.PowerClip.Shapes.Item(item.Item2) : container.Shapes.Item(item.Item2);
            }
            // If the clip frames miss the shape, right ends up left of left and the width is
            // clamped to zero. For example, a shape spanning 0 to 10 inside a frame spanning 5 to
            // 8 gives left 5 and width 3.
            width = Math.Max(0d, r - left);
            height = Math.Max(0d, t - bottom);
        }

        /// <summary>找出点中处最上面的位图；没有找到就报错。</summary>
        public static PlateBitmapSelection Pick(object range, double x, double y)
        {
            var hit = TryPick(range, x, y);
            if (hit != null) return hit;
            throw new InvalidOperationException("这里没有可选的位图，请点击预览中的图片区域。");
        }

        public static PlateBitmapSelection TryPick(object range, double x, double y, bool gradient = false)
        {
            dynamic shapes = range;
            foreach (int i in Ordered(range))
            {
                var child = shapes.Item(i);
                bool done;
                // Each top-level child is passed as both the root and the current shape with a new
                // path. Once done is set, its result is returned and the later children are not
                // searched.
                PlateBitmapSelection hit = Find(child, child, x, y, new List<Tuple<bool, int>>(), out done, gradient);
                if (done) return hit;
            }
            return null;
        }

        private static List<int> Ordered(object value)
        {
            dynamic shapes = value;
            var result = new List<int>();
            // Indices start at 1 to match the collection's Item.
            for (int i = 1; i <= (int)shapes.Count; i++) result.Add(i);
            // Shapes in front sort first, so the hit test tries the topmost shapes before the ones
            // behind them.
            result.Sort(delegate(int a, int b)
            {
                if (a == b) return 0;
                return (bool)shapes.Item(a).OrderIsInFrontOf(shapes.Item(b)) ? -1 : 1;
            });
            return result;
        }
    }

}
