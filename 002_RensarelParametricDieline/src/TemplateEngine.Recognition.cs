/*
 * Turns an imported dieline's source curves into candidate die regions for user review. Curves are
 * flattened into short segments, and short reference bridges close endpoints that stop just short
 * of another curve. Every crossing, touch and overlap then splits segments, nearby ends merge into
 * one planar graph, and half-edge walks trace its closed faces. Faces then get parents (a
 * containing box or a shared side) and names matched against the L, W and H parameters, and each
 * source curve gets a role suggested by how many faces use it. RecognitionOffset builds an offset
 * expression that places a child size inside a parent size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline {
    public static partial class TemplateEngine {
        public static Dictionary<string, object> RecognizeImportedTemplate(Dictionary<string, object> template) {
            Need(IsImported(template), "source", "schema", "请先从 CDR 或分析文件读取完整刀版。");
            ValidateTemplate(template);
            // Helper curves take no part in the geometry, but they stay in source, so they still
            // get membership and curve records further down.
            var source = SourceEdges(template); var atomic = source.Where(e => e.Role != "helper").ToArray();
            var split = new List<Edge>();
            // Distances are in mm. The default of 0.0002 is also the smallest accepted tolerance.
            double recognitionTolerance = N(template, "recognitionTolerance", 0.0002);
            Need(recognitionTolerance >= 0.0002 && recognitionTolerance <= 0.01, "source", "tolerance", "区域识别精度必须在 0.0002 至 0.01 mm 之间。");
            foreach (var e in atomic) {
                var p = new List<V2> { e.A };
                Flat(e, p, 0, recognitionTolerance);
                // Each piece keeps its curve's Id, so all pieces of one curve share an Id. Pieces
                // shorter than 1e-6 are dropped.
                for (var i = 1; i < p.Count; i++) if (!Near(p[i - 1], p[i], 1e-6)) split.Add(new Edge(e.Id, "", p[i - 1], p[i]));
            }
            var referenceConnections = new List<Dictionary<string, object>>();
            var bridges = new List<Edge>();
            // Each free end of a curve is extended straight outward to find another curve at most
            // 0.5 mm away.
            foreach (var e in atomic) foreach (var atStart in new[] { true, false }) {
                    // The direction runs from the other end through this end and is scaled to unit
                    // length. The ray parameter t is therefore a distance in mm.
                    var a = atStart ? e.A : e.B; var d = a - (atStart ? e.B : e.A); d *= 1.0 / d.Length;
                    // An end that already touches another curve's segment gets no bridge.
                    if (split.Any(f => f.Id != e.Id && (SamePoint(f.A, a) || SamePoint(f.B, a)))) continue;
                    // Starting best just above 0.5 admits only hits within 0.5 mm. The t > .001
                    // test below ignores hits at the end itself.
                    var best = .500001; var target = "";
                    foreach (var other in split.Where(f => f.Id != e.Id)) {
                        var s = other.B - other.A; var den = Cross(d, s); if (Math.Abs(den) < 1e-10) continue;
                        // The ray is a + d*t and the segment is other.A + s*u. A hit needs u
                        // within [0, 1] plus a small slack.
                        var t = Cross(other.A - a, s) / den; var u = Cross(other.A - a, d) / den;
                        if (t > .001 && t < best && u >= -1e-7 && u <= 1.0000001) { best = t; target = other.Id; }
                    }
                    if (target == "") continue;
                    var b = a + d * best;
                    // A point that already belongs to a bridge gets no second bridge.
                    if (bridges.Any(g => SamePoint(g.A, a) || SamePoint(g.B, a) || SamePoint(g.A, b) || SamePoint(g.B, b))) continue;
                    // The "@" prefix keeps bridges out of a face's Edges later, while they still
                    // take part in splitting and face tracing.
                    var gapId = "@reference" + (bridges.Count + 1); bridges.Add(new Edge(gapId, "", a, b));
                    referenceConnections.Add(M("id", gapId, "source", e.Id, "target", target, "a", a.Array(), "b", b.Array(), "gap", best));
                }
            split.AddRange(bridges);
            // The limit counts the bridges as well as the flattened pieces.
            Need(split.Count <= 8000, "source", "limit", "曲线过于复杂，请分次选择单个刀版进行识别（离散线段超过 8000）。");
            // Each segment collects split parameters in [0, 1], starting with its own two ends.
            var marks = split.Select(_ => new List<double> { 0, 1 }).ToArray();
            int crossingCount = 0;
            for (var i = 0; i < split.Count; i++) for (var j = i + 1; j < split.Count; j++) {
                    var A = split[i]; var B = split[j];
                    // Pairs whose bounding boxes are more than 0.001 apart are skipped.
                    if (Math.Max(A.A.X, A.B.X) + .001 < Math.Min(B.A.X, B.B.X) || Math.Max(B.A.X, B.B.X) + .001 < Math.Min(A.A.X, A.B.X)
                        || Math.Max(A.A.Y, A.B.Y) + .001 < Math.Min(B.A.Y, B.B.Y) || Math.Max(B.A.Y, B.B.Y) + .001 < Math.Min(A.A.Y, A.B.Y)) continue;
                    var d1 = A.B - A.A; var d2 = B.B - B.A; var den = Cross(d1, d2);
                    // A T-junction: an end of one segment within 0.001 of the other's interior
                    // splits the other at that projection.
                    foreach (var p in new[] { A.A, A.B }) { var q = Dot(p - B.A, d2) / Dot(d2, d2); if (q > 0 && q < 1 && Near(p, B.A + d2 * q, .001)) marks[j].Add(q); }
                    foreach (var p in new[] { B.A, B.B }) { var q = Dot(p - A.A, d1) / Dot(d1, d1); if (q > 0 && q < 1 && Near(p, A.A + d1 * q, .001)) marks[i].Add(q); }
                    if (Math.Abs(den) > 1e-10) {
                        var t = Cross(B.A - A.A, d2) / den; var u = Cross(B.A - A.A, d1) / den;
                        if (t >= -1e-7 && t <= 1.0000001 && u >= -1e-7 && u <= 1.0000001) {
                            marks[i].Add(Math.Max(0, Math.Min(1, t))); marks[j].Add(Math.Max(0, Math.Min(1, u)));
                            // Only crossings strictly inside both segments count, and pieces of
                            // one curve never count against each other.
                            if (t > 1e-6 && t < .999999 && u > 1e-6 && u < .999999 && A.Id != B.Id) crossingCount++;
                        }
                    } else if (Math.Abs(Cross(B.A - A.A, d1)) / d1.Length < .001) {
                        // The segments are parallel and lie on one line, so each end's projection
                        // inside the other becomes a split point and records the overlap.
                        foreach (var p in new[] { B.A, B.B }) { var q = Dot(p - A.A, d1) / Dot(d1, d1); if (q > 0 && q < 1) marks[i].Add(q); }
                        foreach (var p in new[] { A.A, A.B }) { var q = Dot(p - B.A, d2) / Dot(d2, d2); if (q > 0 && q < 1) marks[j].Add(q); }
                    }
                }
            var vertices = new List<V2>(); var buckets = new Dictionary<string, List<int>>();
            // Merges points within 0.001 through a grid of 0.001 cells. For example, (0.0015, 0)
            // falls in cell 1:0, so cells 0..2 by -1..1 are searched. The first vertex found in
            // range is reused; otherwise a new vertex is added.
            Func<V2, int> node = p => {
                var bx = (int)Math.Floor(p.X / .001); var by = (int)Math.Floor(p.Y / .001);
                for (var xx = bx - 1; xx <= bx + 1; xx++) for (var yy = by - 1; yy <= by + 1; yy++) {
                        string key = xx + ":" + yy; List<int> list; if (!buckets.TryGetValue(key, out list)) continue;
                        foreach (var got in list) if (Near(vertices[got], p, .001)) return got;
                    }
                vertices.Add(p); string own = bx + ":" + by; if (!buckets.ContainsKey(own)) buckets[own] = new List<int>(); buckets[own].Add(vertices.Count - 1); return vertices.Count - 1;
            };
            var links = new List<RecognitionLink>(); var linkSet = new HashSet<string>(); int overlapCount = 0;
            for (var i = 0; i < split.Count; i++) {
                // Links are made between consecutive marks. Every segment starts with its own ends
                // (0 and 1), and nearly equal marks collapse in node().
                var e = split[i]; var ts = marks[i].Distinct().OrderBy(t => t).ToArray();
                for (var j = 1; j < ts.Length; j++) {
                    int a = node(e.A + (e.B - e.A) * ts[j - 1]), b = node(e.A + (e.B - e.A) * ts[j]);
                    // Pieces that collapse to one vertex are skipped. The undirected key makes a
                    // second link between the same vertices count as an overlap instead of being
                    // added again.
                    if (a == b) continue; string key = Math.Min(a, b) + ":" + Math.Max(a, b);
                    if (!linkSet.Add(key)) { overlapCount++; continue; }
                    links.Add(new RecognitionLink { A = a, B = b, Source = e.Id });
                }
            }
            var adj = vertices.Select(_ => new List<int>()).ToArray();
            // Link i gives half-edge 2i from A to B and half-edge 2i+1 from B to A, so h ^ 1 is
            // always the reverse half-edge. adj[v] holds the half-edges leaving v.
            for (int i = 0; i < links.Count; i++) { adj[links[i].A].Add(i * 2); adj[links[i].B].Add(i * 2 + 1); }
            Func<int, int> from = h => (h % 2 == 0) ? links[h / 2].A : links[h / 2].B;
            Func<int, int> to = h => (h % 2 == 0) ? links[h / 2].B : links[h / 2].A;
            // Outgoing half-edges are ordered by angle, counterclockwise from -π.
            foreach (var list in adj) list.Sort((p, q) => Math.Atan2((vertices[to(p)] - vertices[from(p)]).Y, (vertices[to(p)] - vertices[from(p)]).X).CompareTo(Math.Atan2((vertices[to(q)] - vertices[from(q)]).Y, (vertices[to(q)] - vertices[from(q)]).X)));
            var used = new HashSet<int>(); var faces = new List<RecognitionFace>();
            bool preserveSmall = B(template, "recognitionPreserveSmallRegions", false);
            double faceArea = preserveSmall ? 1e-9 : .01;
            double faceSpan = preserveSmall ? 1e-6 : .01;
            for (var start = 0; start < links.Count * 2; start++) {
                if (used.Contains(start)) continue; var cycle = new List<int>(); var h = start;
                // At the far vertex, the half-edge just before the reverse one in angular order is
                // taken next. This keeps the traced face on the left. For a unit square, the walk
                // from (0,0) to (1,0) continues to (1,1), so each bounded face is traced
                // counterclockwise.
                while (!used.Contains(h)) { used.Add(h); cycle.Add(h); var list = adj[to(h)]; var i = list.IndexOf(h ^ 1); h = list[(i + list.Count - 1) % list.Count]; }
                if (h != start || cycle.Count < 3) continue;
                var poly = cycle.Select(x => vertices[from(x)]).ToList();
                // The shoelace formula gives positive area for counterclockwise loops.
                double area = 0; for (int i = 0; i < poly.Count; i++) area += Cross(poly[i], poly[(i + 1) % poly.Count]); area /= 2;
                // Clockwise loops, such as the outer boundary of a connected piece, have negative
                // area and fail this test. The threshold is 0.01 mm² unless small regions are
                // preserved.
                if (area < faceArea) continue;
                // CDR yield shapes, misses and internal curves can form angular
                // but extremely thin remnant loops.  Such ribbons are not real
                // die regions.
                var bbox = new[] { poly.Min(p => p.X), poly.Min(p => p.Y), poly.Max(p => p.X), poly.Max(p => p.Y) };
                if (bbox[2] - bbox[0] < faceSpan || bbox[3] - bbox[1] < faceSpan) continue;
                // Boundary keeps every source, bridges included. Edges holds only real curve ids.
                faces.Add(new RecognitionFace { Polygon = poly, Boundary = new HashSet<string>(cycle.Select(x => links[x / 2].Source)), Edges = new HashSet<string>(cycle.Select(x => links[x / 2].Source).Where(s => !s.StartsWith("@"))), Area = area, Bounds = bbox });
            }
            // The largest faces come first, with ties broken by lowest bottom and then leftmost
            // side. The ids follow this order.
            faces = faces.OrderByDescending(f => f.Area).ThenBy(f => f.Bounds[1]).ThenBy(f => f.Bounds[0]).ToList();
            Need(faces.Count <= 100, "source", "limit", "识别到超过 100 个封闭区域，请只选择一个完整刀版，排除图稿和文字。");
            for (int i = 0; i < faces.Count; i++) faces[i].Id = "autoFace" + (i + 1);
            var faceRecords = new List<Dictionary<string, object>>();
            var detailParents = new Dictionary<string, string>();
            foreach (var f in faces) {
                var b = f.Bounds;
                // A parent must enclose the face's box strictly on all four sides. The smallest
                // such face wins.
                var parent = faces.Where(o => o != f && o.Bounds[0] < b[0] && o.Bounds[1] < b[1] && o.Bounds[2] > b[2] && o.Bounds[3] > b[3])
                    .OrderBy(o => o.Area).FirstOrDefault();
                if (parent != null) detailParents[f.Id] = parent.Id;
                // The numbers in the names follow the record index, so faces and details share one
                // sequence.
                faceRecords.Add(M("id", f.Id, "name", (parent == null ? "部位 " : "孔／内部细节 ") + (faceRecords.Count + 1), "kind", parent == null ? "face" : "detail", "bounds", b, "polygon", f.Polygon.Select(p => new[] { p.X, p.Y }).ToArray(), "edges", f.Edges.OrderBy(s => s).ToArray(), "area", f.Area, "parent", parent == null ? "" : parent.Id, "attachment", "position", "width", RecognitionDimension(b[2] - b[0], template), "height", RecognitionDimension(b[3] - b[1], template), "preserveCurves", true, "reviewed", false, "confidence", "待确认", "reason", parent == null ? "由闭合边界识别；名称、尺寸来源与加工用途需确认。" : "位于另一封闭区域内部，建议固定形状，随所属面定位。"));
                // Details keep fixed literal sizes rather than the values from
                // RecognitionDimension.
                if (parent != null) { faceRecords[faceRecords.Count - 1]["width"] = Lit(b[2] - b[0]); faceRecords[faceRecords.Count - 1]["height"] = Lit(b[3] - b[1]); }
            }
            var attached = new HashSet<string>();
            // Faces whose maximum X and maximum Y, each times 72, exceed 1000 start breadth-first
            // walks. Smaller faces with a smaller box area that sit against a side of the current
            // face become its children.
            foreach (var parent in faces.Where(f => f.Bounds[2] * 72 > 1000 && f.Bounds[3] * 72 > 1000)) {
                if (attached.Contains(parent.Id)) continue; attached.Add(parent.Id);
                var queue = new Queue<RecognitionFace>(); queue.Enqueue(parent);
                while (queue.Count > 0) {
                    var current = queue.Dequeue();
                    foreach (var child in faces.Where(f => f != current && f.Bounds[2] * 72 <= 1000 && f.Bounds[3] * 72 <= 1000 && (f.Bounds[2] - f.Bounds[0]) * (f.Bounds[3] - f.Bounds[1]) < (current.Bounds[2] - current.Bounds[0]) * (current.Bounds[3] - current.Bounds[1]))) {
                        var cb = child.Bounds; var pb = current.Bounds;
                        // Left and right contact allow 0.01. Top and bottom allow 0.75. The sides
                        // are tested in the order right, left, top, bottom.
                        string attach = Math.Abs(cb[0] - pb[2]) < .01 ? "right" : Math.Abs(cb[2] - pb[0]) < .01 ? "left" : Math.Abs(cb[1] - pb[3]) < .75 ? "top" : Math.Abs(cb[3] - pb[1]) < .75 ? "bottom" : "";
                        if (attach == "") continue;
                        var face = faceRecords.First(q => q["id"].ToString() == child.Id);
                        face["parent"] = current.Id; face["attachment"] = attach; face["reason"] = "与相邻部位共用边界，已建议连接位置；请确认部位和尺寸规则。";
                        // Attached only stops a face from starting its own walk. A child can still
                        // be matched again later, and the last match sets its parent.
                        attached.Add(child.Id); queue.Enqueue(child);
                    }
                }
            }
            var decls = A(template["parameters"]).Select(O).ToDictionary(Id);
            int sideCount = 0, faceCount = 0;
            foreach (var entry in faceRecords.Where(o => S(o, "kind", "") == "face")) {
                var b = A(entry["bounds"]).Select(Convert.ToDouble).ToArray();
                double w = b[2] - b[0], h = b[3] - b[1];
                // For example, with L=200, W=80 and H=120, a 201×119 face is a main box face and a
                // 79×121 face is a box side. A 30×120 face with a parent is a glue-tab candidate,
                // since 30 < 64.
                double L = N(decls["L"], "value", 0), W = N(decls["W"], "value", 0), H = N(decls["H"], "value", 0);
                if (Math.Abs(h - H) < 2 && Math.Abs(w - L) < 2) entry["name"] = "盒身大面 " + (++faceCount);
                else if (Math.Abs(h - H) < 2 && Math.Abs(w - W) < 2) entry["name"] = "盒身侧面 " + (++sideCount);
                else if (Math.Abs(h - H) < 2 && w < Math.Min(L, W) * .8 && S(entry, "parent", "") != "") entry["name"] = "粘口候选";
            }
            // Maps each source curve to the faces whose real edges include it.
            var membership = source.ToDictionary(e => e.Id, e => faces.Where(f => f.Edges.Contains(e.Id)).Select(f => f.Id).ToArray());
            var curves = new List<object>();
            Func<Edge, RecognitionFace, bool> fits = (edge, region) => region.Polygon.Any(p => Near(p, edge.A, .001)) && region.Polygon.Any(p => Near(p, edge.B, .001));
            foreach (var e in source) {
                // An unassigned curve is suggested as a crease when it is shared by two faces, as
                // a cut when it borders one, and stays unassigned otherwise. Any role already
                // given is kept.
                var members = membership[e.Id]; var curveRole = e.Role == "unassigned" ? (members.Length == 2 ? "crease" : members.Length == 1 ? "cut" : "unassigned") : e.Role;
                // A curve used by faces but with both chord ends on no single face polygon runs
                // across parts. An unassigned curve of this kind stays unassigned and is flagged
                // needsSplit.
                bool spansParts = members.Length > 0 && !faces.Any(f => fits(e, f));
                if (spansParts && e.Role == "unassigned") curveRole = "unassigned";
                curves.Add(M("id", e.Id, "candidates", members, "needsSplit", spansParts, "role", curveRole, "originalRole", e.Role, "reason", spansParts ? "同一曲线跨越多个部位，需在分界节点断开后归属" : e.Role != "unassigned" ? "保留原图加工用途" : members.Length == 2 ? "两个区域的共用边，建议压痕" : members.Length == 1 ? "区域边界，建议刀线" : "未形成明确区域，请手动归属并确认用途"));
            }
            var diagnostics = new List<object>();
            if (referenceConnections.Count > 0) diagnostics.Add(M("code", "referenceConnections", "message", referenceConnections.Count + " 处短距离参考连接辅助划分部位（最大 0.5 mm）。请核对紫色标记；参考连接仅用于分面，原始加工线和避让保持原图。"));
            if (crossingCount > 0) diagnostics.Add(M("code", "crossings", "message", crossingCount + " 处线段在内部相交，请确认交叉线与区域划分。"));
            if (overlapCount > 0) diagnostics.Add(M("code", "overlaps", "message", "检测到重叠线段；识别图已合并显示，源曲线保留，生成前需处理重复加工线。"));
            // Counts curves that belong to no face, helpers included.
            int open = membership.Count(o => o.Value.Length == 0); if (open > 0) diagnostics.Add(M("code", "open", "message", open + " 段曲线尚未形成封闭区域，将保留为待归属曲线。"));
            // This note is always added.
            diagnostics.Add(M("code", "intent", "message", "单张原图能测量尺寸，不能确定材料补偿和尺寸联动意图。尺寸差值按固定偏移建议，确认后才能用于变尺寸。"));
            return M("schema", 1, "kind", "importRecognition", "referenceConnections", referenceConnections.ToArray(), "faces", faceRecords.ToArray(), "curves", curves.ToArray(), "diagnostics", diagnostics.ToArray(), "entities", AnalyzeSelection(O(template["source"]))["entities"]);
        }
        /// <summary>
        /// Chooses how a child of size child sits at offset inside parent. If it is centred within
        /// 0.01, the result is centred on axis. Otherwise the result is anchored to the nearer
        /// side. For a parent of 100 and a child of 40: offset 30 gives fit 0, so the centred form;
        /// offset 10 gives the literal 10; offset 55 leaves a far gap of 5, giving axis -
        /// (childExpression) - 5.
        /// </summary>
        static string RecognitionOffset(double offset, double child, double parent, string childExpression, string axis) {
            var fit = offset + (child - parent) / 2;
            if (Math.Abs(fit) < .01) return "(" + axis + " - (" + childExpression + ")) / 2 + " + Lit(fit);
            if (Math.Abs(offset) < Math.Abs(parent - child - offset)) return Lit(offset);
            return axis + " - (" + childExpression + ") - " + Lit(parent - child - offset);
        }
    }
}
