using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Rensarel.ParametricDieline {
    /// <summary>
    /// A rule or geometry failure. ObjectId names the part, parameter or rule at fault and Code the
    /// kind of check; previews turn it into a {severity, objectId, code, message} diagnostic.
    /// </summary>
    public sealed class TemplateFault : Exception {
        public string ObjectId { get; private set; }
        public string Code { get; private set; }
        public TemplateFault(string objectId, string code, string message) : base(message) {
            ObjectId = objectId;
            Code = code;
        }
    }

    public static partial class TemplateEngine {
        /// <summary>
        /// Endpoints within 0.001 count as one point, the same tolerance the source nodes are
        /// joined with.
        /// </summary>
        private static bool SamePoint(V2 a, V2 b) { return Near(a, b, .001); }

        private static Dictionary<string, object>[] DetailPairs(Dictionary<string, object> t) {
            return t.ContainsKey("detailPairs") ? A(t["detailPairs"]).Select(O).ToArray() : new Dictionary<string, object>[0];
        }

        /// <summary>
        /// A detail pair keeps its member parts centred on their reference part along one axis:
        /// {id, name, reference, axis x/y, members[{part, reference?}]}. A member's own reference
        /// defaults to the pair's.
        /// </summary>
        private static void ValidateDetailPairs(Dictionary<string, object> t) {
            var pairs = DetailPairs(t);
            if (pairs.Length == 0) return;
            Need(pairs.Length <= 20, "detailPairs", "limit", "每个盒型最多设置 20 组配对细节。");
            var parts = new HashSet<string>(A(t["parts"]).Select(O).Select(Id), StringComparer.Ordinal);
            var ids = new HashSet<string>(parts, StringComparer.Ordinal);
            // A part positioned by two pairs would be moved twice, so each belongs to one pair.
            var members = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in pairs) {
                var id = Id(pair);
                Need(Regex.IsMatch(id, "^[A-Za-z][A-Za-z0-9_-]{0,59}$") && ids.Add(id), id, "id", "配对细节编号重复或无效。");
                Need(parts.Contains(S(pair, "reference", "")) && new[] { "x", "y" }.Contains(S(pair, "axis", "")),
                    id, "schema", "请选择配对细节的参照面与对齐方向。");
                Need(pair.ContainsKey("members") && A(pair["members"]).Length >= 2, id, "schema", "配对细节至少需要两个部位。");
                foreach (var m in A(pair["members"]).Select(O)) {
                    var reference = S(m, "reference", S(pair, "reference", ""));
                    Need(parts.Contains(S(m, "part", "")) && parts.Contains(reference) && S(m, "part", "") != reference,
                        id, "schema", "配对细节引用的部位不存在或与参照面相同。");
                    Need(members.Add(S(m, "part", "")), S(m, "part", ""), "schema", "同一部位只能属于一组配对细节。");
                }
            }
        }

        /// <summary>
        /// Centres a pair member on its reference frame along the pair's axis. The reference is
        /// placed before the member (GenerateImported waits for it), and the member's children
        /// are placed after it, so they follow the move.
        /// </summary>
        private static void PositionPairedFrame(Frame f, Dictionary<string, object>[] pairs, Dictionary<string, Frame> frames, Parameters p) {
            foreach (var pair in pairs) {
                var member = A(pair["members"]).Select(O).FirstOrDefault(m => S(m, "part", "") == f.Id);
                if (member == null) continue;
                var reference = frames[S(member, "reference", S(pair, "reference", ""))];
                bool horizontal = S(pair, "axis", "") == "x";
                // Example: a reference 100 wide and a member 30 wide starting at x = 10 moves by
                // 25, so the member spans 35..65.
                var centre = reference.Local(f.At(f.W / 2, f.H / 2));
                double delta = horizontal ? reference.W / 2 - centre.X : reference.H / 2 - centre.Y;
                f.Origin += (horizontal ? reference.U : reference.V) * delta;
            }
        }

        /// <summary>
        /// Checks that every member still fits inside its reference along the pair's axis, and
        /// returns one guide row per pair with the members' centres.
        /// </summary>
        private static object[] CheckDetailPairs(Dictionary<string, object>[] pairs, Dictionary<string, Frame> frames, List<Edge> edges, Action<bool, string, string, string> check) {
            var rows = new List<object>();
            foreach (var pair in pairs) {
                bool horizontal = S(pair, "axis", "") == "x";
                var points = new List<double[]>();
                foreach (var m in A(pair["members"]).Select(O)) {
                    var f = frames[S(m, "part", "")];
                    var reference = frames[S(m, "reference", S(pair, "reference", ""))];
                    // The member's own edges count as well as its frame, since drivers may move
                    // them past the frame.
                    var owned = edges.Where(e => e.Owner == f.Id).ToList();
                    var corners = new[] { f.At(0, 0), f.At(f.W, 0), f.At(f.W, f.H), f.At(0, f.H) }
                        .Concat(owned.Count == 0 ? new V2[0] : new[] { ExactBounds(owned) }.SelectMany(b => new[] { new V2(b[0], b[1]), new V2(b[2], b[3]) }))
                        .Select(reference.Local).ToArray();
                    double span = horizontal ? reference.W : reference.H;
                    check(corners.All(c => (horizontal ? c.X : c.Y) >= -.001 && (horizontal ? c.X : c.Y) <= span + .001),
                        f.Id, "detailPair", S(pair, "name", Id(pair)) + "：配对细节超出参照面，请增大尺寸或减小细节。");
                    points.Add(f.At(f.W / 2, f.H / 2).Array());
                }
                rows.Add(M("id", Id(pair), "name", S(pair, "name", ""), "axis", S(pair, "axis", ""), "points", points.ToArray()));
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Checks sideFlaps[{id, edges[], root, axis x/y, direction ±1, anchorOffset?, limit,
        /// measureEdges?, depthFrom?}], the fields ApplySideFlaps reads. depthFrom must name an
        /// earlier flap, because ApplySideFlaps reads that flap's depth.
        /// </summary>
        private static void ValidateSideFlaps(Dictionary<string, object> template) {
            if (!template.ContainsKey("sideFlaps")) return;
            var curves = new HashSet<string>(A(template["sourceRules"]).Select(O).Select(Id));
            var flaps = A(template["sideFlaps"]).Select(O).ToArray();
            var seen = new HashSet<string>();
            Need(flaps.Length != 0 && flaps.Length <= 64, "sideFlaps", "schema", "侧翼数量无效。");
            foreach (var flap in flaps) {
                var edges = A(flap["edges"]).Select(Convert.ToString).ToArray();
                Need(Id(flap).Length > 0 && !seen.Contains(Id(flap)), "sideFlaps", "id", "侧翼编号重复或为空。");
                Need(edges.Length != 0 && edges.All(curves.Contains) && curves.Contains(S(flap, "root", "")), Id(flap), "schema", "侧翼曲线或根部折线引用无效。");
                Need(!flap.ContainsKey("measureEdges") || A(flap["measureEdges"]).Length != 0 && A(flap["measureEdges"]).Select(Convert.ToString).All(curves.Contains), Id(flap), "schema", "侧翼测量曲线引用无效。");
                Need(new[] { "x", "y" }.Contains(S(flap, "axis", "")) && Math.Abs(N(flap, "direction", 0)) == 1, Id(flap), "schema", "侧翼伸出方向无效。");
                Need(S(flap, "limit", "").Length > 0 && S(flap, "limit", "").Length <= 1000 && S(flap, "anchorOffset", "0").Length <= 1000, Id(flap), "formula", "请填写侧翼长度上限规则。");
                Need(!flap.ContainsKey("depthFrom") || seen.Contains(S(flap, "depthFrom", "")), Id(flap), "schema", "侧翼长度引用需指向前面的侧翼。");
                seen.Add(Id(flap));
            }
        }

        /// <summary>
        /// Places the insert locks of each group. The conditions on the source rules switch the
        /// count: the profile whose curves are all enabled is the one in use. Each lock copy is
        /// centred along the group's axis between the far ends of the bridges joined to it; with
        /// usePairPositions the second (lower) copy is aligned to the first. Bridge ends that meet
        /// a moved lock follow it. Runs on final coordinates, after any reflection.
        /// </summary>
        private static object ApplyInsertLocks(Dictionary<string, object> t, Parameters p, List<Edge> edges) {
            if (!t.ContainsKey("insertLocks")) return new object[0];
            var rows = new List<object>();
            foreach (var group in A(t["insertLocks"]).Select(O)) {
                var lookup = edges.ToDictionary(e => e.Id);
                bool horizontal = S(group, "axis", "") == "x";
                Func<V2, double> axis = v => horizontal ? v.X : v.Y;
                var profiles = A(group["profiles"]).Select(O).ToArray();
                var active = Enumerable.Range(0, profiles.Length)
                    .Where(i => A(profiles[i]["copies"]).Select(A).SelectMany(c => c).All(id => lookup.ContainsKey(Convert.ToString(id)))).ToArray();
                Need(active.Length == 1, Id(group), "profile", "插口数量切换需要当前尺寸恰好启用一组插口轮廓，请检查插口曲线的适用条件。");
                var profile = profiles[active[0]];
                var bridges = A(profile["bridges"]).Select(Convert.ToString).Where(lookup.ContainsKey).Select(id => lookup[id]).ToArray();
                var positions = new List<double>();
                foreach (var copy in A(profile["copies"]).Select(A)) {
                    var lockEdges = copy.Select(id => lookup[Convert.ToString(id)]).ToArray();
                    var nodes = new HashSet<string>(lockEdges.SelectMany(e => new[] { Key(e.A), Key(e.B) }));
                    var joined = bridges.Where(e => nodes.Contains(Key(e.A)) || nodes.Contains(Key(e.B))).ToArray();
                    var before = joined.ToDictionary(e => e, e => e.B - e.A);
                    var own = ExactBounds(lockEdges);
                    double current = horizontal ? (own[0] + own[2]) / 2 : (own[1] + own[3]) / 2;
                    double target;
                    if (positions.Count == 1 && B(group, "usePairPositions")) target = positions[0];
                    else {
                        Need(joined.Length > 0, Id(group), "bridge", "插口轮廓需要连接两侧的刀线。");
                        var span = ExactBounds(lockEdges.Concat(joined));
                        target = horizontal ? (span[0] + span[2]) / 2 : (span[1] + span[3]) / 2;
                    }
                    var shift = horizontal ? new V2(target - current, 0) : new V2(0, target - current);
                    var moved = new Dictionary<string, V2>();
                    foreach (var e in lockEdges) {
                        moved[Key(e.A)] = e.A + shift; moved[Key(e.B)] = e.B + shift;
                        e.A += shift; e.B += shift; e.C1 += shift; e.C2 += shift;
                    }
                    var inLock = new HashSet<Edge>(lockEdges);
                    foreach (var e in edges.Where(e => !inLock.Contains(e))) {
                        V2 q;
                        if (moved.TryGetValue(Key(e.A), out q)) { e.C1 += q - e.A; e.A = q; }
                        if (moved.TryGetValue(Key(e.B), out q)) { e.C2 += q - e.B; e.B = q; }
                    }
                    Need(joined.All(e => Dot(e.B - e.A, before[e]) > 1e-9), Id(group), "fit", "插口位置超出连接刀线，请增大" + S(group, "length", "") + "或减少插口数量。");
                    positions.Add(target);
                }
                rows.Add(M("id", Id(group), "axis", S(group, "axis", ""), "length", S(group, "length", ""), "size", p.Number(S(group, "length", "")),
                    "profile", active[0], "positions", positions.ToArray()));
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Crease ends that stop short of another line (a relief gap before the cut) get a short
        /// junction along the crease's own direction to the first line it reaches, at most
        /// foldJunctionEndpointToleranceMm (default 0.5) away. Junctions are only used to split
        /// ArtworkRegions into faces; the drawn linework keeps its gaps. The list is rebuilt on
        /// every call, so calling it again on the same geometry gives the same result.
        /// </summary>
        public static Dictionary<string, object> ConnectFoldJunctions(Dictionary<string, object> geometry) {
            if (!geometry.ContainsKey("cut") || !geometry.ContainsKey("crease")) return geometry;
            var template = geometry.ContainsKey("template") ? geometry["template"] as Dictionary<string, object> : null;
            double tolerance = template != null ? N(template, "foldJunctionEndpointToleranceMm", .5) : .5;
            Need(Finite(tolerance) && tolerance > 0 && tolerance <= 5, "foldJunctionEndpointToleranceMm", "value", "折线端点连接距离应在 0–5 mm 之间。");
            var segments = RegionSegments(geometry, false);
            var junctions = new List<object>();
            foreach (var path in A(geometry["crease"]).Select(O)) {
                var points = A(path["points"]).ToArray();
                if (points.Length < 2 || B(path, "closed")) continue;
                foreach (var last in new[] { false, true }) {
                    var end = Anchor(points[last ? points.Length - 1 : 0]);
                    // The direction runs out of the path through its end handle, or through the
                    // neighbouring anchor when the handle sits on the end.
                    var handle = Handle(points[last ? points.Length - 1 : 0], last ? "l" : "r");
                    var inner = Near(handle, end, 1e-9) ? Anchor(points[last ? points.Length - 2 : 1]) : handle;
                    var d = end - inner;
                    if (d.Length < 1e-9) continue;
                    d *= 1 / d.Length;
                    if (segments.Any(s => s.Item1 != Id(path) && DistanceToSegment(end, s.Item3, s.Item4) < .001)) continue;
                    double best = tolerance + 1e-9;
                    foreach (var s in segments.Where(s => s.Item1 != Id(path))) {
                        var e = s.Item4 - s.Item3; var den = Cross(d, e);
                        if (Math.Abs(den) < 1e-10) continue;
                        var t = Cross(s.Item3 - end, e) / den; var u = Cross(s.Item3 - end, d) / den;
                        if (t > 1e-9 && t < best && u >= -1e-7 && u <= 1.0000001) best = t;
                    }
                    if (best > tolerance) continue;
                    junctions.Add(M("id", "junction" + (junctions.Count + 1), "crease", Id(path), "end", last ? "b" : "a",
                        "gap", best, "points", new[] { end.Array(), (end + d * best).Array() }));
                }
            }
            geometry["foldJunctions"] = junctions.ToArray();
            return geometry;
        }

        /// <summary>
        /// Splits the cut and crease linework (and any fold junctions) into the material faces that
        /// take artwork. Curves are flattened to 0.002 mm. Each region is {key, area, bounds, cut}:
        /// cut[0] is the outer ring (counterclockwise) and the rest are holes (clockwise), so area,
        /// the sum of the signed ring areas, is the material area. A face is material when it is
        /// reached from outside across an odd number of cuts; with completeHandle every face
        /// inside the outline is material, so handle cut-outs stay part of the board. key is the
        /// SHA-256 of the face's boundary curves (path id and segment index), so it stays the same
        /// when the size changes and changes when the structure does.
        /// </summary>
        public static Dictionary<string, object> ArtworkRegions(Dictionary<string, object> geometry, bool completeHandle = false) {
            Need(geometry.ContainsKey("cut") && geometry.ContainsKey("crease"), "geometry", "schema", "刀版缺少刀线或压痕数据。");
            var split = RegionSegments(geometry, true);
            Need(split.Count <= 40000, "geometry", "limit", "刀版曲线过于复杂，无法划分盒面（离散线段超过 40000）。");
            // Every segment keeps its own ends, so a straight side made of several collinear
            // pieces still links end to end.
            var marks = split.Select(_ => new List<double> { 0, 1 }).ToArray();
            var order = Enumerable.Range(0, split.Count).OrderBy(i => Math.Min(split[i].Item3.X, split[i].Item4.X)).ToArray();
            for (var oi = 0; oi < order.Length; oi++) for (var oj = oi + 1; oj < order.Length; oj++) {
                    int i = order[oi], j = order[oj];
                    V2 a0 = split[i].Item3, a1 = split[i].Item4, b0 = split[j].Item3, b1 = split[j].Item4;
                    if (Math.Min(b0.X, b1.X) > Math.Max(a0.X, a1.X) + .001) break;
                    if (Math.Max(a0.Y, a1.Y) + .001 < Math.Min(b0.Y, b1.Y) || Math.Max(b0.Y, b1.Y) + .001 < Math.Min(a0.Y, a1.Y)) continue;
                    var d1 = a1 - a0; var d2 = b1 - b0; var den = Cross(d1, d2);
                    foreach (var q in new[] { a0, a1 }) { var r = Dot(q - b0, d2) / Dot(d2, d2); if (r > 0 && r < 1 && Near(q, b0 + d2 * r, .001)) marks[j].Add(r); }
                    foreach (var q in new[] { b0, b1 }) { var r = Dot(q - a0, d1) / Dot(d1, d1); if (r > 0 && r < 1 && Near(q, a0 + d1 * r, .001)) marks[i].Add(r); }
                    if (Math.Abs(den) > 1e-10) {
                        var t = Cross(b0 - a0, d2) / den; var u = Cross(b0 - a0, d1) / den;
                        if (t >= -1e-7 && t <= 1.0000001 && u >= -1e-7 && u <= 1.0000001) { marks[i].Add(Math.Max(0, Math.Min(1, t))); marks[j].Add(Math.Max(0, Math.Min(1, u))); }
                    } else if (Math.Abs(Cross(b0 - a0, d1)) / d1.Length < .001) {
                        foreach (var q in new[] { b0, b1 }) { var r = Dot(q - a0, d1) / Dot(d1, d1); if (r > 0 && r < 1) marks[i].Add(r); }
                        foreach (var q in new[] { a0, a1 }) { var r = Dot(q - b0, d2) / Dot(d2, d2); if (r > 0 && r < 1) marks[j].Add(r); }
                    }
                }
            var vertices = new List<V2>(); var buckets = new Dictionary<string, List<int>>();
            Func<V2, int> node = q => {
                var bx = (long)Math.Floor(q.X / .001); var by = (long)Math.Floor(q.Y / .001);
                for (var xx = bx - 1; xx <= bx + 1; xx++) for (var yy = by - 1; yy <= by + 1; yy++) {
                        List<int> list; if (!buckets.TryGetValue(xx + ":" + yy, out list)) continue;
                        foreach (var got in list) if (Near(vertices[got], q, .001)) return got;
                    }
                vertices.Add(q); List<int> own; if (!buckets.TryGetValue(bx + ":" + by, out own)) buckets[bx + ":" + by] = own = new List<int>(); own.Add(vertices.Count - 1); return vertices.Count - 1;
            };
            // A link keeps the segment's source (for the key) and whether it is a cut.
            var links = new List<Tuple<int, int, string, bool>>(); var linkSet = new HashSet<string>();
            for (var i = 0; i < split.Count; i++) {
                var s = split[i]; var ts = marks[i].Distinct().OrderBy(t => t).ToArray();
                for (var j = 1; j < ts.Length; j++) {
                    int a = node(s.Item3 + (s.Item4 - s.Item3) * ts[j - 1]), b = node(s.Item3 + (s.Item4 - s.Item3) * ts[j]);
                    if (a == b || !linkSet.Add(Math.Min(a, b) + ":" + Math.Max(a, b))) continue;
                    links.Add(Tuple.Create(a, b, s.Item2, s.Item5));
                }
            }
            var adj = vertices.Select(_ => new List<int>()).ToArray();
            for (int i = 0; i < links.Count; i++) { adj[links[i].Item1].Add(i * 2); adj[links[i].Item2].Add(i * 2 + 1); }
            Func<int, int> from = h => h % 2 == 0 ? links[h / 2].Item1 : links[h / 2].Item2;
            Func<int, int> to = h => h % 2 == 0 ? links[h / 2].Item2 : links[h / 2].Item1;
            Func<int, double> angle = h => Math.Atan2((vertices[to(h)] - vertices[from(h)]).Y, (vertices[to(h)] - vertices[from(h)]).X);
            foreach (var list in adj) list.Sort((x, y) => angle(x).CompareTo(angle(y)));
            // Connected pieces of the linework: a hole's cycle is matched only to faces of other
            // pieces.
            var piece = Enumerable.Range(0, vertices.Count).ToArray();
            Func<int, int> root = null; root = v => piece[v] == v ? v : piece[v] = root(piece[v]);
            foreach (var l in links) piece[root(l.Item1)] = root(l.Item2);
            // Walks every cycle as RecognizeImportedTemplate does. Counterclockwise cycles are
            // faces; the others bound a piece from outside.
            var cycleOf = new int[links.Count * 2]; var cycles = new List<List<int>>(); var used = new bool[links.Count * 2];
            for (var start = 0; start < links.Count * 2; start++) {
                if (used[start]) continue; var cycle = new List<int>(); var h = start;
                while (!used[h]) { used[h] = true; cycle.Add(h); cycleOf[h] = cycles.Count; var list = adj[to(h)]; var k = list.IndexOf(h ^ 1); h = list[(k + list.Count - 1) % list.Count]; }
                cycles.Add(cycle);
            }
            var rings = cycles.Select(c => c.Select(h => vertices[from(h)]).ToArray()).ToArray();
            var areas = rings.Select(RingArea).ToArray();
            var faces = Enumerable.Range(0, cycles.Count).Where(c => areas[c] > 1e-9).ToList();
            // Each outside cycle belongs to the smallest face of another piece around it, or to
            // the open outside (-1).
            var faceOf = new int[cycles.Count];
            var holes = faces.ToDictionary(c => c, c => new List<int>());
            for (var c = 0; c < cycles.Count; c++) {
                if (areas[c] > 1e-9) { faceOf[c] = c; continue; }
                var probe = rings[c][0]; var owner = root(from(cycles[c][0]));
                var around = faces.Where(f => root(from(cycles[f][0])) != owner && Inside(rings[f], probe)).OrderBy(f => areas[f]).ToArray();
                faceOf[c] = around.Length == 0 ? -1 : around[0];
                if (around.Length != 0 && areas[c] < -1e-9) holes[around[0]].Add(c);
            }
            // Cut crossings from the outside, counted with a 0-1 breadth-first search: a cut
            // costs one, a crease or junction nothing.
            var depth = faces.ToDictionary(f => f, f => int.MaxValue); var outside = 0;
            var queue = new LinkedList<Tuple<int, int>>(); queue.AddFirst(Tuple.Create(-1, 0));
            var neighbours = new Dictionary<int, List<Tuple<int, int>>>();
            for (var i = 0; i < links.Count; i++) {
                int f = faceOf[cycleOf[2 * i]], g = faceOf[cycleOf[2 * i + 1]]; if (f == g) continue;
                foreach (var pairing in new[] { Tuple.Create(f, g), Tuple.Create(g, f) }) {
                    List<Tuple<int, int>> list; if (!neighbours.TryGetValue(pairing.Item1, out list)) neighbours[pairing.Item1] = list = new List<Tuple<int, int>>();
                    list.Add(Tuple.Create(pairing.Item2, links[i].Item4 ? 1 : 0));
                }
            }
            while (queue.Count > 0) {
                var current = queue.First.Value; queue.RemoveFirst();
                if (current.Item2 > (current.Item1 == -1 ? outside : depth[current.Item1])) continue;
                List<Tuple<int, int>> next; if (!neighbours.TryGetValue(current.Item1, out next)) continue;
                foreach (var n in next) {
                    if (n.Item1 == -1) continue;
                    var d = current.Item2 + n.Item2; if (d >= depth[n.Item1]) continue;
                    depth[n.Item1] = d; if (n.Item2 == 0) queue.AddFirst(Tuple.Create(n.Item1, d)); else queue.AddLast(Tuple.Create(n.Item1, d));
                }
            }
            var regions = new List<Dictionary<string, object>>();
            using (var sha = SHA256.Create()) {
                foreach (var f in faces.Where(f => depth[f] != int.MaxValue && (completeHandle ? depth[f] >= 1 : depth[f] % 2 == 1))) {
                    var ringSet = new[] { f }.Concat(holes[f]).ToArray();
                    var sources = ringSet.SelectMany(c => cycles[c]).Select(h => links[h / 2].Item3).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                    var key = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", sources))).Select(b => b.ToString("x2")));
                    var outer = rings[f];
                    regions.Add(M("key", key, "area", ringSet.Sum(c => areas[c]),
                        "bounds", new[] { outer.Min(v => v.X), outer.Min(v => v.Y), outer.Max(v => v.X), outer.Max(v => v.Y) },
                        "cut", ringSet.Select(c => (object)M("closed", true, "points", rings[c].Select(v => v.Array()).ToArray())).ToArray()));
                }
            }
            return M("regions", regions.OrderByDescending(r => N(r, "area")).ToArray());
        }

        /// <summary>
        /// Flattens the cut and crease paths (and, for regions, the fold junctions) into segments:
        /// (path id, source "path#segment", a, b, is cut).
        /// </summary>
        private static List<Tuple<string, string, V2, V2, bool>> RegionSegments(Dictionary<string, object> geometry, bool junctions) {
            var result = new List<Tuple<string, string, V2, V2, bool>>();
            foreach (var role in new[] { "cut", "crease" }) foreach (var path in A(geometry[role]).Select(O)) {
                    var points = A(path["points"]);
                    for (var i = 0; i + 1 < points.Length + (B(path, "closed") ? 1 : 0); i++) {
                        var a = points[i]; var b = points[(i + 1) % points.Length];
                        var e = new Edge(Id(path), "", Anchor(a), Anchor(b)) { C1 = Handle(a, "r"), C2 = Handle(b, "l") };
                        e.Curve = !Near(e.A, e.C1, 1e-9) || !Near(e.B, e.C2, 1e-9);
                        var flat = new List<V2> { e.A }; Flat(e, flat, 0, .002);
                        for (var k = 1; k < flat.Count; k++) if (!Near(flat[k - 1], flat[k], 1e-6)) result.Add(Tuple.Create(Id(path), Id(path) + "#" + i, flat[k - 1], flat[k], role == "cut"));
                    }
                }
            if (junctions && geometry.ContainsKey("foldJunctions"))
                foreach (var j in A(geometry["foldJunctions"]).Select(O)) {
                    var points = A(j["points"]);
                    if (!Near(Vec(points[0]), Vec(points[1]), 1e-6)) result.Add(Tuple.Create(Id(j), "@" + Id(j), Vec(points[0]), Vec(points[1]), false));
                }
            return result;
        }

        /// <summary>
        /// A path point is either a plain [x, y] or a node {a, l, r}; a plain point's handles sit on
        /// it.
        /// </summary>
        private static V2 Anchor(object point) { return point is Dictionary<string, object> ? Vec(O(point)["a"]) : Vec(point); }
        private static V2 Handle(object point, string side) { return point is Dictionary<string, object> && O(point).ContainsKey(side) ? Vec(O(point)[side]) : Anchor(point); }
        private static double RingArea(V2[] ring) { double area = 0; for (int i = 0; i < ring.Length; i++) area += Cross(ring[i], ring[(i + 1) % ring.Length]); return area / 2; }
        private static double DistanceToSegment(V2 p, V2 a, V2 b) { var d = b - a; var t = Dot(d, d) < 1e-18 ? 0 : Math.Max(0, Math.Min(1, Dot(p - a, d) / Dot(d, d))); return (p - (a + d * t)).Length; }
        private static bool Inside(V2[] ring, V2 p) {
            bool inside = false;
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y) && p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X) inside = !inside;
            return inside;
        }
    }
}
