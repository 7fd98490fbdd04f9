/*
 * Turns part outlines into machinable edge sets. MergeBoundaries splits straight edges where edges
 * of other parts touch them, then turns legitimate opposite-direction overlaps into crease edges.
 * Notch and ImportFeature edit a part's edge list in place: Notch swaps one straight edge for a
 * notch, and ImportFeature adds or replaces edges with mapped Bézier paths. Some of
 * ImportFeature's snapping is pushed into the caller's joins list. Bind moves endpoints and
 * control points from formulas, moving shared endpoints together by position key. Join chains
 * edges into paths by matching endpoint keys, and RecognizeTemplateCircles proposes arc candidates
 * without touching cut data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline
{
    public static partial class TemplateEngine
    {
        /// <summary>
        /// Splits straight edges at interior points touched by other owners' straight edges, then
        /// cancels coincident opposite-direction pairs into creases. Curves pass through the split
        /// stage untouched. The creases list is extended in place.
        /// </summary>
        static List<Edge> MergeBoundaries(List<Edge> raw, List<Edge> creases, Dictionary<string, Frame> frames)
        {
            var output = new List<Edge>(); var lines = raw.Where(e => !e.Curve).ToArray();
            foreach (var e in raw)
            {
                if (e.Curve) { output.Add(e); continue; }
                // Cuts are edge parameters from 0 to 1. The collinearity test divides the cross
                // product by the edge length, so it means a perpendicular distance under 1e-6.
                // Example: edge (0,0)→(10,0) and another owner's endpoint at (4,0) give k = 0.4,
                // so cuts become {0, 0.4, 1}.
                var d = e.B - e.A; double len2 = Dot(d, d); var cuts = new List<double> { 0, 1 };
                foreach (var o in lines.Where(o => e.Owner != o.Owner))
                    foreach (var p in new[] { o.A, o.B })
                        if (Math.Abs(Cross(d, p - e.A)) < 1e-6 * Math.Sqrt(len2)) { double k = Dot(p - e.A, d) / len2; if (k > 1e-9 && k < 1 - 1e-9) cuts.Add(k); }
                // Sorts the cuts and drops any within 1e-8 of the previous one, so two touching
                // endpoints at the same spot produce a single split.
                cuts = cuts.OrderBy(v => v).Aggregate(new List<double>(), (a, v) => { if (a.Count == 0 || v - a.Last() > 1e-8) a.Add(v); return a; });
                // With only the two end cuts, the original edge object is kept as is. Otherwise
                // each interval becomes a slice, numbered by its position along the edge.
                for (int i = 1; i < cuts.Count; i++) output.Add(cuts.Count == 2 ? e : e.Slice(cuts[i - 1], cuts[i], i - 1));
            }
            var seen = new Dictionary<string, Edge>(); var deleted = new HashSet<Edge>();
            foreach (var e in output)
            {
                // Edges are matched by rounded endpoint keys. The reverse key finds an edge
                // already seen that runs the other way over the same span.
                string key = Key(e.A) + "|" + Key(e.B), rev = Key(e.B) + "|" + Key(e.A);
                if (!e.Curve && seen.TryGetValue(rev, out var other))
                {
                    Need(other.Owner != e.Owner, e.Owner, "duplicate", "同一部位存在折返重合刀线。");
                    var parent = frames[e.Owner].Def; var otherParent = frames[other.Owner].Def;
                    // An overlap is allowed when either edge is the root edge of a part whose
                    // resolved parent owns the other edge, or when both owners are body parts.
                    bool legitimate = e.Id.StartsWith(e.Owner + "/root") && S(parent, "resolvedParent", "") == other.Owner ||
                        other.Id.StartsWith(other.Owner + "/root") && S(otherParent, "resolvedParent", "") == e.Owner ||
                        (S(parent, "kind", "") == "body" && S(otherParent, "kind", "") == "body");
                    Need(legitimate, e.Owner, "attachment", $"未连接的部位边缘重合：{other.Owner} 与 {e.Owner}。请增加侧边让位，保留独立开合空间。");
                    // Both overlapping edges leave the cut output, and the key is freed. A single
                    // crease in the later edge's direction replaces them.
                    deleted.Add(other); deleted.Add(e); seen.Remove(rev);
                    creases.Add(new Edge($"fold/{other.Id}/{e.Id}", e.Owner, e.A, e.B) { Role = "crease" });
                }
                else { Need(!seen.ContainsKey(key), e.Owner, "duplicate", "部位边缘重复或发生重叠。"); seen[key] = e; }
            }
            return output.Where(e => !deleted.Contains(e)).ToList();
        }
        /// <summary>
        /// Replaces one straight edge of frame f with a five-segment rectangular notch, inserted at
        /// the same list position so the edge order around the outline is kept.
        /// </summary>
        static void Notch(List<Edge> edges, Frame f, Dictionary<string, object> feature, Parameters p)
        {
            // The edge names "top" and "bottom" map to the frame's tip and root edges. Any other
            // name is used as the edge suffix directly.
            string id = Id(feature), e = S(feature, "edge", "top"); string target = f.Id + "/" + (e == "top" ? "tip" : e == "bottom" ? "root" : e);
            var matches = edges.Where(x => x.Id == target).ToArray(); Need(matches.Length == 1, id, "notch", "缺口需要一条完整外边，请选择可用的直线边。"); var old = matches[0];
            Need(!old.Curve, id, "notch", "缺口请连接直线边。");
            double len = (old.B - old.A).Length, width = p.Eval(S(feature, "width", "8"), id, "length", f.Locals()), depth = p.Eval(S(feature, "depth", "3"), id, "length", f.Locals()), extra = p.Eval(S(feature, "offset", "0"), id, "length", f.Locals());
            // The start is measured along the edge from A. Example: an edge of length 50 with the
            // default width 8 and centre alignment gives start = 21, then any offset is added.
            string align = S(feature, "align", "center"); double start = (align == "center" ? (len - width) / 2 : align == "end" ? len - width : 0) + extra;
            // The depth must stay below the frame height for top or bottom, and below the width
            // otherwise. The notch must sit strictly inside the edge, so it can never reach a
            // corner.
            Need(width > 0 && depth > 0 && depth < (e == "top" || e == "bottom" ? f.H : f.W) && start > 1e-6 && start + width < len - 1e-6, id, "notch", "缺口宽深或定位超出可用边缘。");
            // n is t turned a quarter turn counter-clockwise. The notch points go A, down to the
            // notch, across, back up, and on to B, with the walls along n.
            V2 t = (old.B - old.A) * (1 / len), n = new V2(-t.Y, t.X); var pts = new[] { old.A, old.A + t * start, old.A + t * start + n * depth, old.A + t * (start + width) + n * depth, old.A + t * (start + width), old.B };
            int at = edges.IndexOf(old); edges.RemoveAt(at);
            for (int i = 1; i < pts.Length; i++) edges.Insert(at + i - 1, new Edge(id + "/" + i, f.Id, pts[i - 1], pts[i]));
        }
        /// <summary>
        /// Builds edges from imported Bézier paths placed in frame f. Add mode puts them in extras.
        /// Replace mode swaps them in for one existing edge and queues an endpoint snap into joins.
        /// </summary>
        static void ImportFeature(List<Edge> edges, List<Edge> extras, Frame f, Dictionary<string, object> feature, Parameters p, List<Action> joins)
        {
            string id = Id(feature); object[] paths = A(feature["paths"]);
            Need(paths.Length > 0 && paths.Length <= 200, id, "limit", "每个导入细节需包含 1–200 条路径。");
            // bw and bh are the artwork's base size. They are exposed as locals so the width and
            // height formulas can refer to them, and they are also the formulas' defaults.
            var locals = f.Locals(); double bw = N(feature, "baseWidth", 0), bh = N(feature, "baseHeight", 0); locals["bw"] = bw; locals["bh"] = bh;
            string scale = S(feature, "scale", "rigid");
            Need(new[] { "rigid", "x", "y", "xy" }.Contains(scale), id, "scale", "曲线缩放方式无效。");
            double w = p.Eval(S(feature, "width", bw.ToString(System.Globalization.CultureInfo.InvariantCulture)), id, "length", locals), h = p.Eval(S(feature, "height", bh.ToString(System.Globalization.CultureInfo.InvariantCulture)), id, "length", locals);
            // The rigid mode keeps a scale of 1 on both axes. Example: bw = 40, a width of 60 and
            // scale "x" give sx = 1.5 and sy = 1. A scaled axis with a base size near zero gives
            // NaN, which the next check rejects.
            double sx = scale == "x" || scale == "xy" ? (bw > 1e-8 ? w / bw : double.NaN) : 1, sy = scale == "y" || scale == "xy" ? (bh > 1e-8 ? h / bh : double.NaN) : 1;
            Need(Finite(sx) && Finite(sy) && sx > 0 && sy > 0, id, "scale", "导入细节需有正的缩放尺寸，零宽或零高不能沿该轴缩放。");
            double width = bw * sx, height = bh * sy;
            double ox = p.Eval(S(feature, "x", "0"), id, "length", locals), oy = p.Eval(S(feature, "y", "0"), id, "length", locals);
            string ax = S(feature, "anchorX", "start"), ay = S(feature, "anchorY", "start");
            Need(new[] { "start", "center", "end" }.Contains(ax) && new[] { "start", "center", "end" }.Contains(ay), id, "anchor", "请选择细节的水平和垂直定位基准。");
            // The anchors shift the placed box of size width×height to the start, centre or end of
            // the frame, added on top of the x and y formulas.
            ox += ax == "center" ? (f.W - width) / 2 : ax == "end" ? f.W - width : 0;
            oy += ay == "center" ? (f.H - height) / 2 : ay == "end" ? f.H - height : 0;
            // Scales each artwork point, mirrors it within the scaled box if asked, then converts
            // the local frame position through f.At.
            Func<V2, V2> map = v => f.At(ox + (B(feature, "mirrorX", false) ? width - v.X * sx : v.X * sx), oy + (B(feature, "mirrorY", false) ? height - v.Y * sy : v.Y * sy));
            var imported = new List<Edge>(); int segments = 0;
            foreach (var value in paths)
            {
                // The node count is summed across all paths of this feature against the 4000
                // limit. Each path needs at least two nodes.
                var path = O(value); var nodes = A(path["points"]).Select(O).ToArray(); Need(nodes.Length >= 2 && (segments += nodes.Length) <= 4000, id, "limit", "导入细节最多 4000 个节点。"); bool closed = B(path, "closed", false); string role = S(path, "role", "cut");
                Need(new[] { "cut", "crease", "aux" }.Contains(role), id, "role", "请标记导入曲线为刀线、压痕或辅助线。");
                // An open cut path is allowed only when it is marked as an intentional opening or
                // the feature replaces an edge.
                Need(closed || role != "cut" || B(feature, "intentionalOpen", false) || S(feature, "operation", "") == "replace", id, "open", "开放刀线请明确标记为有意切口，或设置为替换边缘。");
                // A path is drawn as a true arc only when a circle entry with its pathId has been
                // confirmed, as produced by RecognizeTemplateCircles and then edited.
                var confirmed = feature.ContainsKey("circles") ? A(feature["circles"]).Select(O).FirstOrDefault(c => S(c, "pathId", "") == Id(path) && B(c, "confirmed", false)) : null;
                if (confirmed != null)
                {
                    double rr = p.Eval(S(confirmed, "radiusRule", ""), id, "length", locals), start = N(confirmed, "start", 0), sweep = N(confirmed, "sweep", 0);
                    Need(rr > 0 && rr <= 1000 && Finite(start) && Finite(sweep) && Math.Abs(sweep) > 1e-6 && Math.Abs(sweep) <= 2 * Math.PI + 1e-6, id, "arc", "圆弧半径或角度无效。");
                    V2 c0 = Vec(confirmed["center"]);
                    var arc = new List<Edge>(); Arc(arc, new Frame { Id = f.Id }, "recognized", c0, rr, start, start + sweep);
                    // The arc is built in artwork coordinates and then mapped. Radius is kept,
                    // scaled, only when sx equals sy; a non-uniform scale makes the shape
                    // non-circular, so Radius is set to 0.
                    int arcIndex = 0; foreach (var e in arc) { e.Id = id + "/" + Id(path) + "/arc/" + (arcIndex++); e.A = map(e.A); e.B = map(e.B); e.C1 = map(e.C1); e.C2 = map(e.C2); e.ArcCenter = map(c0); e.Radius = Math.Abs(sx - sy) < 1e-9 ? rr * sx : 0; e.Open = !closed; e.Role = role; imported.Add(e); }
                }
                else for (int i = 1; i < nodes.Length + (closed ? 1 : 0); i++)
                {
                    var q = nodes[i - 1]; var r = nodes[i % nodes.Length];
                    V2 a = Vec(q["a"]), b = Vec(r["a"]);
                    V2 c1 = Vec(q["r"]), c2 = Vec(r["l"]);
                    // A segment counts as curved if either handle is off its anchor by more than
                    // 1e-6.
                    imported.Add(new Edge(id + "/" + Id(path) + "/" + (i - 1), f.Id, map(a), map(b)) { C1 = map(c1), C2 = map(c2), Curve = !Near(a, c1, 1e-6) || !Near(b, c2, 1e-6), Open = !closed, Role = role });
                }
            }
            if (S(feature, "operation", "add") == "replace")
            {
                var target = edges.FirstOrDefault(e => e.Id == S(feature, "target", "")); Need(target != null, id, "replace", "请选择当前轮廓上的目标直线或曲线。");
                Need(paths.Length == 1 && !B(O(paths[0]), "closed", false) && imported.All(e => e.Role == "cut"), id, "replace", "替换边缘使用一条连续开放刀线。");
                // If the import runs end-to-start against the target, the list order and every
                // edge are reversed, so later snapping pairs first with A and last with B.
                if (Near(imported.Last().B, target.A, .001) && Near(imported[0].A, target.B, .001)) imported = imported.AsEnumerable().Reverse().Select(e => e.Reverse()).ToList();
                // Deferred, so the check and snap use the target's endpoints as they are when the
                // caller runs the joins. The control points shift by the same amount, which keeps
                // the end tangents.
                joins.Add(() =>
                {
                    Need(Near(imported[0].A, target.A, .001) && Near(imported.Last().B, target.B, .001), id, "replace", "导入曲线两端与替换边缘不重合，请调整锚点、尺寸或端点公式（容差 0.001 mm）。");
                    imported[0].C1 += target.A - imported[0].A; imported[0].A = target.A; imported.Last().C2 += target.B - imported.Last().B; imported.Last().B = target.B;
                });
                foreach (var e in imported) e.Open = false; edges.Remove(target); edges.AddRange(imported);
            }
            else
            {
                Need(S(feature, "operation", "add") == "add", id, "operation", "细节操作无效。");
                extras.AddRange(imported);
            }
        }
        /// <summary>Recognizes circular artwork but only creates calculator-visible candidates; cut data is not changed.</summary>
        public static object[] RecognizeTemplateCircles(object[] paths)
        {
            var candidates = new List<object>();
            foreach (object value in paths)
            {
                var path = O(value); var nodes = A(path["points"]).Select(O).ToArray(); if (nodes.Length < 2) continue;
                bool closed = B(path, "closed", false);
                // Only contours made entirely of curved segments are candidates.
                bool curved = true; var samples = new List<V2>();
                for (int i = 1; i < nodes.Length + (closed ? 1 : 0); i++)
                {
                    var p = nodes[i - 1]; var r = nodes[i % nodes.Length];
                    var e = new Edge("", "", Vec(p["a"]), Vec(r["a"])) { C1 = Vec(p["r"]), C2 = Vec(r["l"]), Curve = true };
                    if (Near(e.A, e.C1, 1e-6) && Near(e.B, e.C2, 1e-6)) { curved = false; break; }
                    // Sixteen samples per segment, from t = 0 up to t = 15/16. The final endpoint
                    // is added once after the last segment.
                    for (int j = 0; j < 16; j++) samples.Add(Bezier(e, j / 16.0)); if (i == nodes.Length + (closed ? 1 : 0) - 1) samples.Add(e.B);
                }
                if (!curved || samples.Count < 4) continue;
                V2 p0 = samples[0], p1 = samples[samples.Count / 3], p2 = samples[samples.Count * 2 / 3];
                V2 ab = p1 - p0, ac = p2 - p0; double d = 2 * Cross(ab, ac);
                // This is the circumcentre of p0, p1 and p2, relative to p0. A near-zero d means
                // the three points are collinear, so there is no circle.
                if (Math.Abs(d) < 1e-8) continue; V2 center = p0 + new V2((Dot(ab, ab) * ac.Y - Dot(ac, ac) * ab.Y) / d, (ab.X * Dot(ac, ac) - ac.X * Dot(ab, ab)) / d);
                double r0 = (p0 - center).Length; var error = samples.Max(v => Math.Abs((v - center).Length - r0)); if (r0 <= .001 || r0 > 1000 || error > .005) continue;
                double start = Math.Atan2(p0.Y - center.Y, p0.X - center.X), previous = start, sweep = 0;
                // Each angle step is wrapped into (−π, π] before it is summed. This makes sweep a
                // signed total turn that can pass ±π.
                foreach (var v in samples.Skip(1)) { double a = Math.Atan2(v.Y - center.Y, v.X - center.X), step = a - previous; while (step > Math.PI) step -= 2 * Math.PI; while (step < -Math.PI) step += 2 * Math.PI; sweep += step; previous = a; }
                if (Math.Abs(sweep) < .001 || Math.Abs(sweep) > 2 * Math.PI + 1e-6) continue;
                // radiusRule holds the fitted radius as formula text, so ImportFeature can
                // evaluate it or it can be replaced by a parameter expression.
                candidates.Add(M("pathId", Id(path), "confirmed", false, "center", center.Array(), "radius", r0, "radiusRule", r0.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture), "start", start, "sweep", sweep, "maxError", error));
            }
            return candidates.ToArray();
        }

        /// <summary>
        /// Applies formula bindings to the endpoints (a, b) and control points (c1, c2) of edges.
        /// Each formula is evaluated in the owner frame's local coordinates, with x and y holding
        /// the point's current local values.
        /// </summary>
        static void Bind(List<Edge> edges, Dictionary<string, Frame> frames, object[] bindings, Parameters p)
        {
            var byId = edges.ToDictionary(e => e.Id); var set = new HashSet<string>(); var endpointMoves = new Dictionary<string, V2>(); var controlValues = new Dictionary<string, Dictionary<string, object>>();
            foreach (var value in bindings)
            {
                var b = O(value); string id = S(b, "objectId", ""), point = S(b, "point", ""), axis = S(b, "axis", "");
                Need(byId.ContainsKey(id), id, "binding", "绑定的曲线已不存在，请重新绑定。"); Need(new[] { "a", "b", "c1", "c2" }.Contains(point) && new[] { "x", "y" }.Contains(axis), id, "binding", "曲线绑定位置无效。"); Need(set.Add(id + ":" + point + ":" + axis), id, "driver", "一个属性只能设置一个驱动规则。");
                var e = byId[id]; var frame = frames[e.Owner]; V2 original = point == "a" ? e.A : point == "b" ? e.B : point == "c1" ? e.C1 : e.C2;
                V2 localOriginal = frame.Local(original); var locals = frame.Locals(); locals["x"] = localOriginal.X; locals["y"] = localOriginal.Y;
                double evaluated = p.Eval(S(b, "formula", ""), id, "length", locals); string key = id + ":" + point;
                // Both axes start at the point's original local value, so binding only x leaves y
                // unchanged. Example: a local point (10, 0) with an x formula of "x+5" becomes
                // (15, 0).
                if (!controlValues.TryGetValue(key, out var control)) controlValues[key] = control = M("x", localOriginal.X, "y", localOriginal.Y, "original", original.Array());
                control[axis] = evaluated;
            }
            foreach (var item in controlValues)
            {
                int colon = item.Key.LastIndexOf(':'); string id = item.Key.Substring(0, colon), point = item.Key.Substring(colon + 1);
                // Only endpoint drivers move shared endpoints; control points are applied per edge below.
                if (point != "a" && point != "b") continue;
                // Endpoint moves are keyed by the original global position, not by edge. Every
                // edge meeting at that point moves with it, and two drivers of one shared point
                // must agree within 1e-6.
                var e = byId[id]; var frame = frames[e.Owner]; V2 original = Vec(item.Value["original"]); V2 target = frame.At(N(item.Value, "x", 0), N(item.Value, "y", 0)); string oldKey = Key(original);
                Need(!endpointMoves.TryGetValue(oldKey, out var prior) || Near(prior, target, 1e-6), id, "driver", "共用端点的规则互相冲突。"); endpointMoves[oldKey] = target;
            }
            foreach (var e in edges)
            {
                // Moving an endpoint shifts its adjacent control point by the same amount, so the
                // curve's end tangent is kept.
                if (endpointMoves.TryGetValue(Key(e.A), out V2 v)) { e.C1 += v - e.A; e.A = v; }
                if (endpointMoves.TryGetValue(Key(e.B), out v)) { e.C2 += v - e.B; e.B = v; }
                foreach (string point in new[] { "c1", "c2" })
                    if (controlValues.TryGetValue(e.Id + ":" + point, out var cv)) { var intended = frames[e.Owner].At(N(cv, "x", 0), N(cv, "y", 0)); if (point == "c1") e.C1 = intended; else e.C2 = intended; e.Curve = true; }
                // Straight edges get their control points reset onto the endpoints, which may have
                // just moved.
                if (!e.Curve) { e.C1 = e.A; e.C2 = e.B; }
            }
        }
        /// <summary>
        /// Chains edges into paths by endpoint keys, reversing edges as needed so each chain runs
        /// head to tail. Paths are named with the prefix plus their index.
        /// </summary>
        static List<Dictionary<string, object>> Join(List<Edge> edges, bool requireClosed, string prefix)
        {
            var remaining = new HashSet<Edge>(edges); var paths = new List<Dictionary<string, object>>();
            var byNode = new Dictionary<string, List<Edge>>();
            foreach (var e in edges) foreach (string k in new[] { Key(e.A), Key(e.B) }) { if (!byNode.TryGetValue(k, out var l)) byNode[k] = l = new List<Edge>(); l.Add(e); }
            // Closed mode needs every node to join exactly two edges; a gap or a fork fails before
            // any walking starts.
            if (requireClosed) foreach (var list in byNode.Values) Need(list.Count == 2, list[0].Owner, "connection", "轮廓存在断口或分叉，请检查部位连接和端点规则。");
            while (remaining.Count > 0)
            {
                var start = remaining.First();
                // Open mode starts at an edge whose A is a loose end and flips a start whose B is
                // loose. This way open chains are walked from one end instead of from the middle.
                if (!requireClosed) { var open = remaining.FirstOrDefault(e => byNode[Key(e.A)].Count == 1); if (open != null) start = open; }
                remaining.Remove(start); if (!requireClosed && byNode[Key(start.B)].Count == 1) start = start.Reverse();
                var chain = new List<Edge> { start }; bool closed = false;
                // The guard caps the walk at one more step than the number of edges.
                for (int guard = 0; guard <= edges.Count; guard++)
                {
                    var last = chain.Last();
                    if (Near(last.B, chain[0].A, 1e-6)) { closed = true; break; }
                    var next = byNode[Key(last.B)].Where(e => remaining.Contains(e)).ToArray();
                    // More than one unused edge at a node means a branch, which is rejected even
                    // in open mode.
                    if (next.Length == 0) break; Need(next.Length == 1, last.Owner, "branch", "加工线有多个分支，请分别标识细节。");
                    var n = next[0]; remaining.Remove(n); chain.Add(Near(n.A, last.B, 1e-6) ? n : n.Reverse());
                }
                Need(!requireClosed || closed, start.Owner, "connection", "外轮廓需要闭合。"); paths.Add(Path(chain, closed, prefix + paths.Count));
            }
            return paths;
        }
    }
}
