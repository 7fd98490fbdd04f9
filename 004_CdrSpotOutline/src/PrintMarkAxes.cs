/*
 * Infers stable axis lines from cut-line paths when the artwork has no guides. Detect joins paths
 * whose endpoints meet into components with a union-find, collects long axis-aligned straight
 * segments as runs and merges touching collinear ones. It then keeps runs with at least two
 * branching junctions and branch support on both sides. A surviving run must also sit in a
 * component box of at least 30 by 30, not be mostly shadowed by other boxes, and cover 40% of its
 * box. Near-equal positions collapse to one (axis index, fixed coordinate) pair per cluster.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace CdrSpotOutline {
    /// <summary>资料没有拉规时，根据刀线推断稳定轴线（长线段或与长线段贯通的线段端点）。</summary>
    internal static class PrintMarkAxes {
        /// <summary>
        /// Distance within which two endpoints count as joined or a point counts as lying on a run.
        /// It is below one grid cell, so a 3 by 3 cell search in Detect finds every endpoint in
        /// range.
        /// </summary>
        private const double Tolerance = 0.65;

        internal static List<Tuple<int, double>> Detect(List<PrintMarkPath> paths) {
            var clock = Stopwatch.StartNew();
            // Checked once per segment and once per strong run; after 20 seconds Detect aborts
            // with an exception asking for a smaller selection instead of returning partial axes.
            Action ensureTime = delegate {
                if (clock.Elapsed.TotalSeconds > 20) {
                    throw new InvalidOperationException("刀线结构较复杂，请按版缩小选区后添加角线。");
                }
            };
            // Union-find over path indices, not segments, so every join below marks whole paths as
            // one component.
            var connected = new Connected(paths.Count);
            var segments = new List<Tuple<int, PrintMarkSegment>>();
            var runs = new List<Run>();
            // Endpoints bucketed by the floored integer cell of their coordinates, each tagged
            // with its path index.
            var ends = new Dictionary<Tuple<int, int>, List<Tuple<PrintMarkPoint, int>>>();
            for (int i = 0; i < paths.Count; i++) {
                foreach (var segment in paths[i].Segments) {
                    ensureTime();
                    segments.Add(Tuple.Create(i, segment));
                    var points = segment.Points;
                    foreach (var p in new[] { points[0], points[points.Length - 1] }) {
                        var key = Tuple.Create((int)Math.Floor(p.X), (int)Math.Floor(p.Y));
                        // Each endpoint is tested against the endpoints already stored in its own
                        // cell and the eight surrounding cells before it is added, so every pair
                        // within tolerance is compared once.
                        for (int cellX = key.Item1 - 1; cellX <= key.Item1 + 1; cellX++) {
                            for (int cellY = key.Item2 - 1; cellY <= key.Item2 + 1; cellY++) {
                                List<Tuple<PrintMarkPoint, int>> neighbors;
                                if (!ends.TryGetValue(Tuple.Create(cellX, cellY), out neighbors)) {
                                    continue;
                                }
                                foreach (var other in neighbors) {
                                    if (Math.Sqrt(Math.Pow(p.X - other.Item1.X, 2) + Math.Pow(p.Y - other.Item1.Y, 2)) <= Tolerance) {
                                        connected.Union(i, other.Item2);
                                    }
                                }
                            }
                        }
                        List<Tuple<PrintMarkPoint, int>> bucket;
                        if (!ends.TryGetValue(key, out bucket)) {
                            ends[key] = bucket = new List<Tuple<PrintMarkPoint, int>>();
                        }
                        bucket.Add(Tuple.Create(p, i));
                    }
                    if (!segment.Curved) {
                        for (int axis = 0; axis < 2; axis++) {
                            // A straight segment becomes a run for coordinate index axis when its
                            // first two points differ by under 0.02 in that coordinate and span at
                            // least 20 in the other; Fixed is their mean, and Lo and Hi bound the
                            // span.
                            if (Math.Abs(points[0][axis] - points[1][axis]) < 0.02 && Math.Abs(points[0][1 - axis] - points[1][1 - axis]) >= 20) {
                                runs.Add(new Run {
                                    Axis = axis,
                                    Fixed = (points[0][axis] + points[1][axis]) / 2,
                                    Lo = Math.Min(points[0][1 - axis], points[1][1 - axis]),
                                    Hi = Math.Max(points[0][1 - axis], points[1][1 - axis]),
                                    Members = new HashSet<int> { i }
                                });
                            }
                        }
                    }
                }
            }
            // 只合并同一直线上相互衔接的长线段。
            var strongRuns = new List<Run>();
            // Sorting by axis, Lo and Fixed lets each run join the first earlier strong run on the
            // same axis whose Fixed is within 0.04 and whose span overlaps or lies within a 0.7
            // gap. For example, spans 0..50 at Fixed 100 and 50.5..90 at Fixed 100.01 become
            // 0..90. Copy keeps the original runs unmodified.
            foreach (var run in runs.OrderBy(r => r.Axis).ThenBy(r => r.Lo).ThenBy(r => r.Fixed)) {
                var same = strongRuns.FirstOrDefault(r => r.Axis == run.Axis && Math.Abs(r.Fixed - run.Fixed) < 0.04 && run.Lo <= r.Hi + 0.7 && run.Hi >= r.Lo - 0.7);
                if (same == null) {
                    strongRuns.Add(run.Copy());
                } else {
                    same.Lo = Math.Min(same.Lo, run.Lo);
                    same.Hi = Math.Max(same.Hi, run.Hi);
                    same.Members.UnionWith(run.Members);
                }
            }
            var stable = new List<Run>();
            foreach (var axisRun in strongRuns) {
                ensureTime();
                int axis = axisRun.Axis;
                // Any member path can serve as root; all member paths are joined first, so later
                // unions land in one component.
                int root = axisRun.Members.First();
                foreach (var member in axisRun.Members) {
                    connected.Union(root, member);
                }
                var nodes = new List<Node>();
                // Every segment of every path is tested against this run, giving at most one node
                // for a straight segment and up to two for a curved one.
                foreach (var segmentInfo in segments) {
                    var segment = segmentInfo.Item2;
                    var points = segment.Points;
                    var matched = new List<Node>();
                    if (!segment.Curved) {
                        double delta = points[1][axis] - points[0][axis];
                        if (Math.Abs(delta) < 0.03) {
                            // 与轴线平行且重叠的线段只并入同一连通组件。
                            if (Math.Abs(points[0][axis] - axisRun.Fixed) < Tolerance && Math.Min(points[0][1 - axis], points[1][1 - axis]) <= axisRun.Hi + Tolerance && Math.Max(points[0][1 - axis], points[1][1 - axis]) >= axisRun.Lo - Tolerance) {
                                connected.Union(root, segmentInfo.Item1);
                            }
                        } else {
                            // ratio is the parameter between the first two points where the
                            // segment reaches Fixed. The tolerance is scaled by the segment's
                            // extent so endpoints up to Tolerance short of the line still count,
                            // and the ratio is then clamped onto the segment.
                            double ratio = (axisRun.Fixed - points[0][axis]) / delta;
                            double ratioTolerance = Tolerance / Math.Abs(delta);
                            if (ratio >= -ratioTolerance && ratio <= 1 + ratioTolerance) {
                                ratio = Math.Max(0, Math.Min(1, ratio));
                                int sides = 0;
                                foreach (var point in points) {
                                    // 只有超出 ±tolerance 包络的点才记录它位于轴线的哪一侧。
                                    if (Math.Abs(point[axis] - axisRun.Fixed) > Tolerance) {
                                        // Bit 1 marks a point beyond the line on the greater side
                                        // and bit 2 on the lesser side; 3 means the segment
                                        // crosses.
                                        sides |= point[axis] > axisRun.Fixed ? 1 : 2;
                                    }
                                }
                                matched.Add(new Node { At = points[0][1 - axis] + ratio * (points[1][1 - axis] - points[0][1 - axis]), Sides = sides });
                            }
                        }
                    } else {
                        // For curves only endpoints lying on the line count, and the side comes
                        // from the neighbouring point, the second or the second-to-last.
                        foreach (var end in new[] { Tuple.Create(0, 1), Tuple.Create(points.Length - 1, points.Length - 2) }) {
                            if (Math.Abs(points[end.Item1][axis] - axisRun.Fixed) <= Tolerance) {
                                matched.Add(new Node { At = points[end.Item1][1 - axis], Sides = Math.Abs(points[end.Item2][axis] - axisRun.Fixed) > Tolerance ? (points[end.Item2][axis] > axisRun.Fixed ? 1 : 2) : 0 });
                            }
                        }
                    }
                    foreach (var add in matched) {
                        // Nodes outside the run's span widened by Tolerance are dropped. Any kept
                        // node joins its path to the run's component, but only nodes with a side
                        // become junction candidates.
                        if (add.At < axisRun.Lo - Tolerance || add.At > axisRun.Hi + Tolerance) {
                            continue;
                        }
                        connected.Union(root, segmentInfo.Item1);
                        if (add.Sides != 0) {
                            nodes.Add(add);
                        }
                    }
                }
                var merged = new List<Node>();
                foreach (var node in nodes.OrderBy(n => n.At)) {
                    // Nodes stay grouped while each is within Tolerance of the group's first
                    // position, because that merged entry's At is never updated; their sides are
                    // combined.
                    if (merged.Count > 0 && Math.Abs(node.At - merged.Last().At) <= Tolerance) {
                        merged.Last().Sides |= node.Sides;
                    } else {
                        merged.Add(new Node { At = node.At, Sides = node.Sides });
                    }
                }
                var linear = axisRun.Copy();
                int sideUnion = 0;
                foreach (var node in merged) {
                    // crossings adds one for line continuing below the node, one for line
                    // continuing above it, and two if branches leave on both sides, else one. A
                    // score of at least 3 means an interior node with any branch, or an end node
                    // branched both ways. An end with a one-sided branch scores 2 and is rejected.
                    int crossings = (node.At > axisRun.Lo + Tolerance ? 1 : 0) + (node.At < axisRun.Hi - Tolerance ? 1 : 0) + (node.Sides == 3 ? 2 : 1);
                    if (crossings >= 3) {
                        linear.Junctions.Add(node.At);
                        sideUnion |= node.Sides;
                    }
                }
                // 至少两个交点，且轴线两侧都有线段支持，才视为稳定轴线。
                if (linear.Junctions.Count >= 2 && sideUnion == 3) {
                    linear.Component = root;
                    stable.Add(linear);
                }
            }
            // Groups are formed after all unions, so each component's box covers the points of all
            // its paths. Components under 30 in width or height are discarded on the next line.
            var boxes = Enumerable.Range(0, paths.Count).GroupBy(connected.Root).ToDictionary(g => g.Key, g => PrintMarkBox.Of(g.SelectMany(i => paths[i].Segments).SelectMany(s => s.Points)));
            boxes = boxes.Where(p => p.Value.Width >= 30 && p.Value.Height >= 30).ToDictionary(p => p.Key, p => p.Value);
            var candidates = new List<Run>();
            foreach (var run in stable) {
                int component = connected.Root(run.Component);
                PrintMarkBox box;
                // A run is skipped if its component box was discarded, or if CoveredFraction finds
                // more than half of the box's extent covered by other boxes reaching past it.
                if (!boxes.TryGetValue(component, out box) || CoveredFraction(box, run.Axis, boxes.Values) > 0.5) {
                    continue;
                }
                // These are strong runs on the same line within the same component. Their joined
                // span must reach 40% of box height for axis 0 or box width for axis 1; spans
                // 0..50 and 40..100 give 100, enough for a height of 200.
                var collinear = strongRuns.Where(r => r.Axis == run.Axis && Math.Abs(r.Fixed - run.Fixed) <= Tolerance && connected.Root(r.Members.First()) == component).ToList();
                if (Length(collinear.Select(r => Tuple.Create(r.Lo, r.Hi))) < 0.4 * (run.Axis == 0 ? box.Height : box.Width)) {
                    continue;
                }
                // The candidate takes its position and span from the collinear run with the
                // highest Hi for axis 0 or the lowest Lo for axis 1, while keeping the stable
                // run's junctions.
                var end = collinear.OrderBy(r => run.Axis == 0 ? -r.Hi : r.Lo).First();
                var extended = run.Copy();
                extended.Fixed = end.Fixed;
                extended.Lo = end.Lo;
                extended.Hi = end.Hi;
                candidates.Add(extended);
            }
            var result = new List<Tuple<int, double>>();
            for (int axis = 0; axis < 2; axis++) {
                var group = new List<List<Run>>();
                foreach (var run in candidates.Where(r => r.Axis == axis).OrderBy(r => r.Fixed)) {
                    // Candidates sorted by Fixed stay in one cluster while each gap to the
                    // previous one is under 1, so 10, 10.6 and 11.4 stay together although the
                    // ends differ by 1.4.
                    if (group.Count == 0 || run.Fixed - group.Last().Last().Fixed >= 1) {
                        group.Add(new List<Run>());
                    }
                    group.Last().Add(run);
                }
                foreach (var cluster in group) {
                    // Each cluster yields one value, chosen by the same end rule as the
                    // candidates, with more junctions breaking ties.
                    result.Add(Tuple.Create(axis, cluster.OrderBy(r => axis == 0 ? -r.Hi : r.Lo).ThenByDescending(r => r.Junctions.Count).First().Fixed));
                }
            }
            return result;
        }

        /// <summary>
        /// Axis is the coordinate index held at Fixed, and Lo and Hi bound the span in the other
        /// coordinate. Members are path indices, and Component is set only on stable runs.
        /// </summary>
        private sealed class Run {
            internal int Axis, Component;
            internal double Fixed, Lo, Hi;
            internal HashSet<int> Members = new HashSet<int>();
            internal List<double> Junctions = new List<double>();
            /// <summary>
            /// Copies the set and the list, so merging into or extending a copy leaves the source
            /// run unchanged.
            /// </summary>
            internal Run Copy() { return new Run { Axis = Axis, Component = Component, Fixed = Fixed, Lo = Lo, Hi = Hi, Members = new HashSet<int>(Members), Junctions = new List<double>(Junctions) }; }
        }

        /// <summary>
        /// At is a position along a run; Sides is the bitmask built in Detect.
        /// </summary>
        private sealed class Node {
            internal double At;
            internal int Sides;
        }

        private sealed class Connected {
            private readonly int[] parents;
            internal Connected(int count) { parents = Enumerable.Range(0, count).ToArray(); }
            /// <summary>
            /// Path halving points each visited node at its grandparent, shortening later lookups.
            /// </summary>
            internal int Root(int i) { while (parents[i] != i) { parents[i] = parents[parents[i]]; i = parents[i]; } return i; }
            /// <summary>
            /// b's root goes under a's root, so an earlier root index may stop being a root;
            /// callers re-resolve with Root.
            /// </summary>
            internal void Union(int a, int b) { a = Root(a); b = Root(b); if (a != b) { parents[b] = a; } }
        }

        /// <summary>
        /// Returns the length of the union of intervals. After sorting by start, each interval adds
        /// only the part past the furthest end seen, so (0,5), (3,8), (10,12) gives 5+3+2=10. Empty
        /// input gives 0.
        /// </summary>
        private static double Length(IEnumerable<Tuple<double, double>> intervals) {
            double total = 0, end = double.NegativeInfinity;
            foreach (var item in intervals.OrderBy(i => i.Item1).ThenBy(i => i.Item2)) {
                if (item.Item2 > end) {
                    total += item.Item2 - Math.Max(item.Item1, end);
                    end = item.Item2;
                }
            }
            return total;
        }

        /// <summary>
        /// For axis 0 this measures how much of the box's Left..Right range is covered by boxes
        /// whose Top lies more than 1 above its own. For axis 1 it measures the Bottom..Top range
        /// against boxes reaching more than 1 further left. The box itself never qualifies, and the
        /// 30 minimum size keeps the divisor positive.
        /// </summary>
        private static double CoveredFraction(PrintMarkBox box, int axis, IEnumerable<PrintMarkBox> bodies) {
            double lo = axis == 0 ? box.Left : box.Bottom, hi = axis == 0 ? box.Right : box.Top;
            var intervals = new List<Tuple<double, double>>();
            foreach (var body in bodies) {
                if (axis == 0 ? body.Top > box.Top + 1 : body.Left < box.Left - 1) {
                    double l = Math.Max(lo, axis == 0 ? body.Left : body.Bottom), h = Math.Min(hi, axis == 0 ? body.Right : body.Top);
                    if (h > l) { intervals.Add(Tuple.Create(l, h)); }
                }
            }
            return Length(intervals) / (hi - lo);
        }
    }

    /// <summary>
    /// Summary of a print-mark operation; setters are internal, so only this assembly fills it.
    /// </summary>
    public sealed class PrintMarkResult {
        public int CornerLines { get; internal set; }
        public int Guides { get; internal set; }
        public int Patches { get; internal set; }
        public bool Updated { get; internal set; }
        public double WidthMm { get; internal set; }
        public double HeightMm { get; internal set; }
        public override string ToString() {
            // Sizes print with up to two decimals in invariant culture; CornerLines is not part of
            // the text.
            return (Updated ? "已更新" : "已添加") + "角线、" + Guides + " 条拉规和 " + Patches + " 个色块；含预留范围 " + WidthMm.ToString("0.##", CultureInfo.InvariantCulture) + " × " + HeightMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm。";
        }
    }
}
