/*
 * Builds validated edges from an imported template's source paths and checks the rest of the
 * template against them. SourceEdges makes one edge per consecutive point pair, then merges
 * endpoints that lie within 0.001 of each other in the same node scope onto one node id and one
 * coordinate, shifting each moved endpoint's handle by the same offset. ValidateImported calls it
 * and requires exactly one rule per edge, while AxisMap and ImportedLocals supply coordinate
 * remapping and size variables for imported parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline
{
    public static partial class TemplateEngine
    {
        /// <summary>
        /// Each point has an anchor "a" and handles "l" and "r"; an edge runs between two anchors,
        /// using the first point's right handle and the second point's left handle as control
        /// points.
        /// </summary>
        private static List<Edge> SourceEdges(Dictionary<string, object> t)
        {
            var edges = new List<Edge>();
            var pathIds = new HashSet<string>();
            var scopes = new Dictionary<string, string>();
            var nodeCount = 0;
            foreach (var p in A(O(t["source"])["paths"]).Select(O))
            {
                Need(pathIds.Add(Id(p)) && Id(p).Length > 0, "source", "id", "原始路径编号重复或为空。");
                Need(S(p, "nodeScope", "").Length <= 80, Id(p), "id", "端点分组名称过长。");
                var pts = A(p["points"]).Select(O).ToArray();
                // nodeCount is a running total across all paths, and because && short-circuits it
                // only grows for paths with at least two points.
                Need(pts.Length >= 2 && (nodeCount += pts.Length) <= 40000, Id(p), "limit", "原始曲线节点数量无效或超过 40000。");
                foreach (var n in pts) foreach (var k in new[] { "a", "l", "r" }) { var q = Vec(n[k]); Need(Finite(q.X) && Finite(q.Y), Id(p), "coordinates", "原始曲线坐标无效。"); }
                // An open path of n points gives n-1 edges; a closed one gives n, the last joining
                // point n-1 back to point 0 through the modulo.
                for (var i = 0; i < pts.Length - (B(p, "closed", false) ? 0 : 1); i++)
                {
                    var a = pts[i]; var b = pts[(i + 1) % pts.Length];
                    var A = Vec(a["a"]); var B = Vec(b["a"]); var C = Vec(a["r"]); var D = Vec(b["l"]);
                    var nodeId = Id(p) + "/" + i.ToString();
                    // The scope is keyed by edge id, so the joining pass below relies on each
                    // edge's Id being this nodeId.
                    scopes[nodeId] = S(p, "nodeScope", "");
                    // Curve is set when either handle is not Near its anchor at 1e-9, so an edge
                    // whose handles sit on its anchors counts as straight.
                    edges.Add(new Edge(nodeId, "", A, B) { C1 = C, C2 = D, Curve = !Near(A, C, 1e-9) || !Near(B, D, 1e-9), Role = S(p, "role", "unassigned") });
                }
            }
            Need(edges.Count > 0 && edges.Count <= 6000, "source", "limit", "规则编辑支持 1–6000 段原始曲线。");
            var cells = new Dictionary<string, List<Tuple<V2, string>>>();
            var index = 0;
            // Points are bucketed per scope into 0.001 grid cells, and the 3x3 block around a
            // point is searched because a close neighbour can fall in the next cell: 0.0009995 and
            // 0.0010004 land in cells 0 and 1.
            Func<V2, string, string> join = (pt, scope) =>
            {
                var ix = (long)Math.Floor(pt.X / 0.001); var iy = (long)Math.Floor(pt.Y / 0.001);
                for (var dx = -1L; dx <= 1; dx++) for (var dy = -1L; dy <= 1; dy++)
                {
                    List<Tuple<V2, string>> near;
                    if (cells.TryGetValue(scope + ":" + (ix + dx) + ":" + (iy + dy), out near))
                    {
                        var hit = near.FirstOrDefault(v => Near(v.Item1, pt, 0.001)); if (hit != null) return hit.Item2;
                    }
                }
                var key = scope + ":" + ix + ":" + iy;
                if (!cells.TryGetValue(key, out var candidates)) cells[key] = candidates = new List<Tuple<V2, string>>();
                // Ids run node1, node2 and onward in order of first appearance, so they depend on
                // edge order.
                var id = "node" + (++index);
                candidates.Add(Tuple.Create(pt, id));
                return id;
            };
            // The first coordinate seen for a node becomes canonical, and later endpoints move
            // onto it. For example, an endpoint at (10.0004, 5) on a node first seen at (10, 5)
            // moves by (-0.0004, 0), and its handle moves by the same amount.
            var sharedEndpoints = new Dictionary<string, V2>();
            foreach (var e in edges)
            {
                e.NodeA = join(e.A, scopes[e.Id]); e.NodeB = join(e.B, scopes[e.Id]);
                foreach (var first in new[] { true, false })
                {
                    var node = first ? e.NodeA : e.NodeB;
                    var original = first ? e.A : e.B;
                    V2 canonical;
                    if (!sharedEndpoints.TryGetValue(node, out canonical)) sharedEndpoints[node] = canonical = original;
                    if (first) { e.C1 += canonical - e.A; e.A = canonical; }
                    else { e.C2 += canonical - e.B; e.B = canonical; }
                }
            }
            return edges;
        }

        private static void ValidateImported(Dictionary<string, object> t)
        {
            ValidateDetailPairs(t);
            ValidateInsertLocks(t);
            ValidateSideFlaps(t);
            ValidateFlapCorners(t);
            Need(!t.ContainsKey("sourceVerticalFlip") || t["sourceVerticalFlip"] is bool, "sourceVerticalFlip", "schema", "刀版上下方向设置必须为开关值。");
            Need(!t.ContainsKey("normalizeLinework") || t["normalizeLinework"] is bool, "normalizeLinework", "schema", "加工线整理设置必须为开关值。");
            Need(t.ContainsKey("source") && t.ContainsKey("sourceRules") && t.ContainsKey("basis"), "source", "schema", "导入母版缺少源曲线、规则或基准信息。");
            var edges = SourceEdges(t); var ids = new HashSet<string>(edges.Select(e => e.Id));
            var rules = A(t["sourceRules"]).Select(O).ToArray();
            // The rules must pair one to one with the edges: the counts are equal, no rule id
            // repeats, and every rule id names an existing edge.
            Need(rules.Length == edges.Count && rules.Select(Id).Distinct().Count() == rules.Length && rules.All(r => ids.Contains(Id(r))), "sourceRules", "id", "曲线规则需与原始曲线一一对应。");
            Need(A(t["features"]).Length == 0, "features", "schema", "导入母版使用原始曲线分组和端点规则定义细节。");
            foreach (var r in rules)
            {
                ValidateCondition(r, t);
                Need(new[] { "cut", "crease", "aux", "unassigned" }.Contains(S(r, "role", "")), Id(r), "role", "请选择刀线、压痕或辅助线。");
                foreach (var axis in new[] { "X", "Y" }) Need(new[] { "start", "end", "center", "stretch" }.Contains(S(r, "mode" + axis, "")), Id(r), "mode", "曲线定位方式无效。");
            }
            foreach (var p in A(t["parts"]).Select(O))
            {
                Need(p.ContainsKey("sourceBounds"), Id(p), "bounds", "面缺少原始坐标范围。");
                var b = A(p["sourceBounds"]).Select(Convert.ToDouble).ToArray();
                // Bounds are read as [x0, y0, x1, y1], so the width is x1-x0 and the height is
                // y1-y0.
                Need(b.Length == 4 && b.All(Finite) && b[2] > b[0] + .001 && b[3] > b[1] + .001, Id(p), "bounds", "原始面宽高必须大于 0.001 mm。");
            }
        }

        /// <summary>
        /// With v=20, originalSize=100 and size=120, stretch gives 24, end gives 40, center gives
        /// 30, and start or any other mode gives 20.
        /// </summary>
        private static double AxisMap(double v, double originalSize, double size, string mode)
        {
            switch (mode) { case "stretch": return v * size / originalSize; case "end": return v + size - originalSize; case "center": return v + (size - originalSize) / 2; default: return v; }
        }

        /// <summary>
        /// Bounds [0, 0, 200, 150] give bw 200 and bh 150, while w and h come from the frame.
        /// </summary>
        private static Dictionary<string, object> ImportedLocals(Frame f, Dictionary<string, object> part)
        {
            var b = A(part["sourceBounds"]).Select(Convert.ToDouble).ToArray();
            return M("w", f.W, "h", f.H, "bw", b[2] - b[0], "bh", b[3] - b[1]);
        }
    }
}
