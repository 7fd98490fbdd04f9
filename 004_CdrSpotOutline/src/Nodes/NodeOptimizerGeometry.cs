/*
 * Simplifies outline node data, where each entry holds five values: x, y, a type code in [2] and
 * flags in [4]. Entries split into paths wherever the type code is 0. For each path, Reduce first
 * fixes anchor nodes. It then runs a stack-driven split-at-farthest-point pass between
 * neighbouring anchors, removing only runs of line nodes (type 1) that stay within the tolerance
 * and do not cross the rest of the path. The resulting NodePlan shares node arrays with the input,
 * and lists removed nodes by 1-based numbers counted across all paths, skipping control points
 * (type 3).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CdrSpotOutline.Nodes {
public sealed class NodePlan {
    public Double[][] Before { get; internal set; }
    public Double[][] After { get; internal set; }
    public Int32[] Removed { get; internal set; }
    public Int32 BeforeCount { get; internal set; }
    public Int32 AfterCount => BeforeCount - Removed.Length;
    public Double MaximumDeviation { get; internal set; }
}

public static class NodeOptimizerGeometry {
    public static NodePlan Reduce(Double[][] input, Double tolerance, Boolean protectCorners, CancellationToken cancellation = default(CancellationToken)) {
        // NaN would pass both range comparisons, which is why it needs its own check; the accepted
        // range is 0.0001 to 1 inclusive.
        if (Double.IsNaN(tolerance) || Double.IsInfinity(tolerance) || tolerance < 0.0001 || tolerance > 1) throw new ArgumentOutOfRangeException("tolerance", "轮廓误差需为 0.0001–1 mm。");
        var keep = Enumerable.Repeat(true, input.Length).ToArray();
        // indices gives each entry its 1-based node number, or 0 for control points and for the
        // final entry of a closed path; points counts the numbered nodes.
        var indices = new Int32[input.Length]; var points = 0; Double maximum = 0;
        for (var start = 0; start < input.Length;) {
            cancellation.ThrowIfCancellationRequested();
            // A path runs up to, but not including, the next entry whose type code is 0; bit 8 of
            // the flags on its first entry marks it closed.
            var end = start + 1; while (end < input.Length && input[end][2] != 0) end++;
            var closed = (((Int32)input[start][4]) & 8) != 0;
            for (var i = start; i < end; i++) {
                if (input[i].Length != 5 || input[i].Any(Double.IsNaN) || input[i].Any(Double.IsInfinity)) throw new ArgumentException("曲线数据无效。");
                if (input[i][2] != 3 && (!closed || i != end - 1)) indices[i] = ++points;
            }
            var anchors = new SortedSet<Int32> { start, end - 1 };
            // Closed paths of three entries or fewer keep every node.
            if (closed && end - start <= 3) for (var i = start; i < end; i++) anchors.Add(i);
            for (var i = start; i < end; i++) {
                // Curve ends (2) and control points (3) pin the two entries before and one after
                // them, so the removal pass never spans a curve or the nodes joining it.
                if (input[i][2] == 3 || input[i][2] == 2) for (var j = Math.Max(start, i - 2); j <= Math.Min(end - 1, i + 1); j++) anchors.Add(j);
                // A corner is a line node between two line segments whose direction turns by more
                // than 60 degrees.
                if (protectCorners && i > start && i < end - 1 && input[i][2] == 1 && input[i + 1][2] == 1 && Sharp(input[i - 1], input[i], input[i + 1])) anchors.Add(i);
            }
            // 闭合路径另取离起点最远的节点及离该弦最远的节点作为锚点。
            if (closed && end - start > 3) {
                var first = start + 1; var firstDistance = -1.0;
                for (var i = start + 1; i < end - 1; i++) if (input[i][2] != 3d) {
                    var d = SquareDistance(input[start], input[i]); if (d > firstDistance) { firstDistance = d; first = i; }
                }
                anchors.Add(first);
                var second = -1; var secondDistance = -1.0;
                for (var i = start + 1; i < end - 1; i++) if (input[i][2] != 3d && i != first) {
                    var d = Distance(input[i], input[start], input[first]); if (d > secondDistance) { secondDistance = d; second = i; }
                }
                if (second >= 0) anchors.Add(second);
            }
            var pathMaximum = 0.0; var ordered = anchors.ToArray(); var stack = new Stack<Tuple<Int32, Int32>>();
            for (var i = 1; i < ordered.Length; i++) stack.Push(Tuple.Create(ordered[i - 1], ordered[i]));
            while (stack.Count > 0) {
                cancellation.ThrowIfCancellationRequested(); var segment = stack.Pop(); var first = segment.Item1; var last = segment.Item2;
                // Neighbouring indices have no node between them to remove.
                if (last - first < 2) continue;
                var worst = -1.0; var index = first + 1; var lineOnly = true;
                for (var i = first + 1; i <= last; i++) {
                    // A single non-line entry marks the whole segment lineOnly = false, and such a
                    // segment is left untouched and never split.
                    if (input[i][2] != 1) { lineOnly = false; break; }
                    if (i == last) continue;
                    var d = Distance(input[i], input[first], input[last]); if (d > worst) { worst = d; index = i; }
                }
                // Within tolerance and not crossing the path, the interior nodes go; otherwise the
                // segment is split at its farthest node and both halves are retried.
                if (lineOnly && worst <= tolerance && !CrossesPath(input, start, end, first, last)) { for (var i = first + 1; i < last; i++) keep[i] = false; pathMaximum = Math.Max(pathMaximum, worst); }
                else if (lineOnly) { stack.Push(Tuple.Create(first, index)); stack.Push(Tuple.Create(index, last)); }
            }
            // 闭合路径删点后绕向改变则放弃该路径的删点。
            if (closed && Math.Sign(Area(input, start, end, null)) != Math.Sign(Area(input, start, end, keep))) { for (var i = start; i < end; i++) keep[i] = true; }
            else maximum = Math.Max(maximum, pathMaximum);
            start = end;
        }
        // Removed nodes map to their node numbers; a 0 would mean a control point or closing entry
        // was removed, which the guard rejects.
        var removed = Enumerable.Range(0, input.Length).Where(i => !keep[i]).Select(i => indices[i]).ToArray();
        if (removed.Any(i => i <= 0)) throw new InvalidOperationException("曲线节点映射无效。");
        return new NodePlan { Before = input, After = input.Where((_, i) => keep[i]).ToArray(), Removed = removed, BeforeCount = points, MaximumDeviation = maximum };
    }

    /// <summary>
    /// Distance from p to segment a–b, with the projection clamped to the segment; for p=(1,1),
    /// a=(0,0), b=(2,0): t=2/4=0.5, giving distance 1. A zero-length segment measures to a.
    /// </summary>
    public static Double Distance(Double[] p, Double[] a, Double[] b) {
        var dx = b[0] - a[0]; var dy = b[1] - a[1]; var square = dx * dx + dy * dy;
        var t = square == 0 ? 0 : Math.Max(0, Math.Min(1, ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / square));
        return Math.Sqrt(Math.Pow(p[0] - a[0] - t * dx, 2) + Math.Pow(p[1] - a[1] - t * dy, 2));
    }
    private static Double SquareDistance(Double[] a, Double[] b) { return Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2); }
    /// <summary>
    /// Sharp when the cosine of the turn is below 0.5; a right angle gives 0, so it counts.
    /// Zero-length legs are never sharp.
    /// </summary>
    private static Boolean Sharp(Double[] a, Double[] b, Double[] c) {
        var v1 = new[] { b[0] - a[0], b[1] - a[1] }; var v2 = new[] { c[0] - b[0], c[1] - b[1] };
        var length = Math.Sqrt((v1[0] * v1[0] + v1[1] * v1[1]) * (v2[0] * v2[0] + v2[1] * v2[1]));
        return length > 1e-16 && (v1[0] * v2[0] + v1[1] * v2[1]) / length < 0.5;
    }
    /// <summary>
    /// Shoelace sum over non-control nodes (optionally only kept ones) with no closing term back to
    /// start; Reduce compares only its sign.
    /// </summary>
    private static Double Area(Double[][] p, Int32 start, Int32 end, Boolean[] keep) {
        Double value = 0; Int32 previous = start;
        for (var i = start + 1; i < end; i++) if (p[i][2] != 3 && (keep == null || keep[i])) { value += p[previous][0] * p[i][1] - p[i][0] * p[previous][1]; previous = i; }
        return value;
    }
    private static Double Cross(Double[] a, Double[] b, Double[] c) { return (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]); }
    /// <summary>
    /// True when the chord a–b strictly crosses a line edge (i-1, i) outside the chord's span.
    /// Edges touching a or b give a zero cross product and never count, and curve edges are
    /// skipped.
    /// </summary>
    private static Boolean CrossesPath(Double[][] p, Int32 start, Int32 end, Int32 a, Int32 b) {
        for (var i = start + 1; i < end; i++) if (i <= a || i > b) {
            var c = p[i][2] == 1 && p[i - 1][2] != 3 ? Cross(p[a], p[b], p[i - 1]) * Cross(p[a], p[b], p[i]) : 1;
            var d = p[i][2] == 1 && p[i - 1][2] != 3 ? Cross(p[i - 1], p[i], p[a]) * Cross(p[i - 1], p[i], p[b]) : 1;
            if (c < -1e-20 && d < -1e-20) return true;
        }
        return false;
    }
}
}
