/*
 * Turns parsed dieline geometry into drawing groups, one per piece and process, that hold the raw
 * paths and their segments flattened into arrays of eight numbers. Build picks one of two layouts:
 * a rigidBox entry with separately validated pieces, or flat top-level process lists where holes
 * are merged into the cut outline. Group walks each path and pairs neighbouring points. It reads
 * each point's anchor plus its outgoing and incoming handles. Every check throws
 * InvalidDataException through Need, so bad geometry stops the whole build rather than yielding
 * partial groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rensarel.ParametricDieline
{
    public static class Preview3DSourceGroups
    {
        private static Dictionary<string, object> O(object value) => ((Dictionary<string, object>)value);
        private static object[] A(object value) => ((System.Collections.IEnumerable)value).Cast<object>().ToArray();
        /// <summary>
        /// A point may be a bare coordinate array or a dictionary. For a dictionary, the requested
        /// key is used when present, otherwise the anchor "a", so a point without handles repeats
        /// its anchor as the control point.
        /// </summary>
        private static double[] P(object value, string key = "a")
        {
            var point = value as Dictionary<string, object>;
            return A(point == null ? value : point[point.ContainsKey(key) ? key : "a"]).Select(Convert.ToDouble).ToArray();
        }
        private static void Need(bool condition, string message)
        {
            if (!condition) throw new InvalidDataException(message);
        }
        public static Preview3DSourceGroup[] Build(Dictionary<string, object> geometry)
        {
            var groups = new List<Preview3DSourceGroup>();
            if (geometry.ContainsKey("rigidBox"))
            {
                // Piece layout: emits groups in the order cut, vGroove, reference for each piece
                // in turn, with 2 to 20 pieces allowed.
                var pieces = A(O(geometry["rigidBox"])["pieces"]).Select(O).ToArray();
                Need(pieces.Length >= 2 && pieces.Length <= 20, "精品盒需要完整的加工分片。");
                Need(pieces.All(p => p.ContainsKey("id") && !string.IsNullOrWhiteSpace(Convert.ToString(p["id"]))) && pieces.Select(p => Convert.ToString(p["id"])).Distinct().Count() == pieces.Length, "精品盒分片编号需要唯一。");
                foreach (var piece in pieces)
                {
                    var id = Convert.ToString(piece["id"]);
                    foreach (var process in new[] { "cut", "vGroove", "reference" })
                    {
                        Need(piece.ContainsKey(process), "精品盒缺少加工用途记录：" + id + " / " + process + "。");
                        groups.Add(Group(id, process, A(piece[process])));
                    }
                    // Runs after the piece's three groups are added; the id uniqueness check above
                    // is what makes Single find exactly one match.
                    Need(groups.Single(g => g.PieceId == id && g.Process == "cut").Segments.Length > 0, "精品盒分片缺少裁切轮廓：" + id + "。");
                }
            }
            else
            {
                // Flat layout: absent processes are skipped, and every group gets an empty piece
                // id. Holes join the cut group only when a cut list exists.
                foreach (var process in new[] { "cut", "crease", "vGroove", "reference" }.Where(geometry.ContainsKey))
                {
                    var values = A(geometry[process]);
                    if (process == "cut" && geometry.ContainsKey("holes")) values = values.Concat(A(geometry["holes"])).ToArray();
                    groups.Add(Group("", process, values));
                }
            }
            return groups.ToArray();
        }
        static Preview3DSourceGroup Group(string piece, string process, object[] paths)
        {
            var raw = new List<double[]>();
            var closedCount = 0;
            foreach (var value in paths)
            {
                var path = O(value);
                var closed = Convert.ToBoolean(path["closed"]);
                var points = A(path["points"]);
                Need(points.Length >= 2, "加工曲线缺少节点：" + piece + " / " + process + "。");
                if (closed) closedCount++;
                // A closed path runs one extra step and index % Length wraps back to the first
                // point. For example, 3 points give segments 0-1, 1-2 and 2-0 when closed, but
                // only 0-1 and 1-2 when open.
                for (var index = 1; index < points.Length + (closed ? 1 : 0); index++)
                {
                    var start = points[index - 1];
                    var end = points[index % points.Length];
                    // Layout is start anchor, start's "r" handle, end's "l" handle, end anchor;
                    // the length check below requires the total to be exactly 8.
                    var segment = P(start).Concat(P(start, "r")).Concat(P(end, "l")).Concat(P(end)).ToArray();
                    Need(segment.Length == 8 && segment.All(n => !double.IsNaN(n) && !double.IsInfinity(n)), "加工曲线坐标无效：" + piece + " / " + process + "。");
                    raw.Add(segment);
                }
            }
            return new Preview3DSourceGroup { PieceId = piece, Process = process, Paths = paths, Segments = raw.ToArray(), ClosedCount = closedCount };
        }
    }
}
