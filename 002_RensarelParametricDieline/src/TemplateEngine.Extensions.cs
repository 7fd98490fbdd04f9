/*
 * Adds a "topLock" extension (a rounded tab on one part and a matching slot on another) to a box
 * template, checks extension records, and turns them into dieline geometry. AddTopLockExtension
 * works on a copy of the template. For each structure mode it finds the lid, the body it hangs
 * from and a part to carry the tab. It then appends nine length parameters and validates the
 * result. ValidateExtensions guards those records. ApplyExtensions edits the shared edge list and
 * frame dictionary in place and then gives every edge endpoint a node name. ModeTemplate gives the
 * per-mode view of the template that placement lookup reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline {
    public static partial class TemplateEngine {
        /// <summary>
        /// The input must validate and be imported. Every error is raised through Need with a
        /// user-facing message.
        /// </summary>
        public static Dictionary<string, object> AddTopLockExtension(Dictionary<string, object> original) {
            ValidateTemplate(original);
            Need(IsImported(original), "extensions", "engine",
                "顶部卡扣用于从曲线建立的盒型。");
            var t = CopyTemplate(original);
            // Collects every id already in use (parts, parameters and extensions) so the new
            // extension id cannot clash with any of them.
            var ids = new HashSet<string>(A(t["parts"]).Select(O).Select(Id)
                .Concat(A(t["parameters"]).Select(O).Select(Id))
                .Concat(Extensions(t).Select(Id)), StringComparer.Ordinal);
            // The loop rejects a candidate while any existing id starts with it, not only when it
            // matches exactly. This also catches parameter keys such as "topLockWidth" left by an
            // earlier lock. If only "topLock" and "topLockWidth" exist, the result is "topLock1".
            var n = 1;
            var id = "topLock";
            while (ids.Any(s => s.StartsWith(id, StringComparison.Ordinal))) id = "topLock" + n++;
            var placements = new Dictionary<string, object>();
            // Records one placement per structure mode. A template without structureModes gets a
            // single entry keyed by ExtensionMode.
            foreach (var m in t.ContainsKey("structureModes")
                ? O(t["structureModes"]).Keys.ToArray() : new[] { ExtensionMode(t) }) {
                var src = t.ContainsKey("structureModes")
                    ? ModeTemplate(t, m) : t;
                var parts = A(src["parts"]).Select(O).ToArray();
                // A part whose id is topLid or bottomLid is preferred. Otherwise the first part
                // whose name contains the given text is used.
                var lid = parts.FirstOrDefault(p => new[] { "topLid", "bottomLid" }.Contains(Id(p))) ??
                    parts.FirstOrDefault(p => S(p, "name", "").Contains("盖片"));
                Need(lid != null, id, "placement", "请先建立盖片，再添加顶部卡扣。");
                var parent = S(lid, "parent", "");
                var body = parts.FirstOrDefault(p => Id(p) == parent);
                Need(body != null, id, "placement", "盖片需要连接到盒身面。");
                // The tab owner is the first part, other than the lid's parent, whose group and
                // width match the parent's. Both are compared as strings, so "30" and "30.0" would
                // not match.
                var tabOwner = parts.FirstOrDefault(p =>
                    Id(p) != parent && S(p, "group", "") == S(body, "group", "") &&
                    S(p, "width", "") == S(body, "width", ""));
                Need(tabOwner != null, id, "placement", "请先建立与盖片对应的卡舌所属面。");
                // The lid counts as a bottom lid if its id starts with "bottom" in any case. It
                // also counts if entry 3 of its sourceBounds is at most entry 1 of the body's,
                // plus 0.001. The tab edge and the slot edge are then both set to that side.
                var bottom = Id(lid).StartsWith("bottom", StringComparison.OrdinalIgnoreCase) ||
                    NBounds(lid, 3) <= NBounds(body, 1) + 0.001;
                placements[m] = M("tabOwner", Id(tabOwner), "tabEdge", bottom ? "bottom" : "top",
                    "slotOwner", Id(lid), "slotEdge", bottom ? "bottom" : "top");
            }
            // A slotShiftSign of -1 moves the slot in the opposite direction to the tab's shift.
            // ApplyExtensions defaults this to 1 when the key is absent.
            var ext = M("id", id, "name", "顶部卡扣", "kind", "topLock",
                "placements", placements, "slotShiftSign", -1);
            var pars = A(t["parameters"]).ToList();
            // Each row holds a key suffix, a label, a default, a minimum and a maximum. The
            // numbers are parsed with the invariant culture so that a decimal point is read the
            // same in any locale.
            foreach (var def in new[] {
                new[] { "Width", "卡舌宽度", "30", "2", "200" },
                new[] { "Rise", "卡舌凸出", "15", "1", "100" },
                new[] { "Return", "卡舌伸入", "15", "1", "100" },
                new[] { "FoldInset", "内侧压痕距边", "14", "0.1", "100" },
                new[] { "Radius", "卡舌圆角", "6", "0.1", "50" },
                new[] { "Clearance", "卡槽宽度余量", "1", "0.1", "10" },
                new[] { "Shift", "卡扣中心偏移", "0", "-100", "100" },
                new[] { "SlotInset", "卡槽距盖边", "0.2", "0.01", "50" },
                new[] { "SlotDepth", "卡槽斜口深", "2", "0.1", "20" }
            }) {
                var key = id + def[0];
                pars.Add(Param(key, "顶部卡扣·" + def[1], "length",
                    double.Parse(def[2], CultureInfo.InvariantCulture), null,
                    double.Parse(def[3], CultureInfo.InvariantCulture),
                    double.Parse(def[4], CultureInfo.InvariantCulture), true, "顶部卡扣"));
                // Lowercases the first letter to get the formula field: "Width" becomes
                // ext["width"] = "topLockWidth". ValidateExtensions requires these nine fields and
                // ApplyExtensions evaluates them.
                ext["" + char.ToLowerInvariant(def[0][0]) + def[0].Substring(1)] = key;
            }
            t["parameters"] = pars.ToArray();
            t["extensions"] = Extensions(t).Concat(new[] { ext }).ToArray();
            // Schema is raised to at least 3 because ValidateExtensions rejects any extension on
            // an older schema. Any existing verification is dropped and the template goes back to
            // draft.
            t["schema"] = Math.Max(3, N(t, "schema", 0));
            t["state"] = "draft"; t.Remove("verification");
            O(t["material"])["status"] = "trial"; O(t["material"])["note"] = "";
            ValidateTemplate(t);
            return t;
        }
        /// <summary>
        /// Reads entry i of a part's sourceBounds as a double.
        /// </summary>
        private static double NBounds(Dictionary<string, object> p, int i) {
            return Convert.ToDouble(A(p["sourceBounds"])[i]);
        }
        /// <summary>
        /// The sign check runs over all extensions before any per-extension id or placement check.
        /// </summary>
        private static void ValidateExtensions(Dictionary<string, object> t) {
            var list = Extensions(t);
            Need(list.Length <= 20, "extensions", "limit", "每个盒型最多添加 20 个扩展结构。");
            Need(list.Length == 0 || IsImported(t) && N(t, "schema", 0) >= 3,
                "extensions", "schema", "局部扩展使用模板格式版本 3 或以上。");
            // ids starts with the part ids and detail-pair ids. Each extension must add its own id
            // plus id_tab and id_slot, and all three must be new. This blocks clashes with parts
            // and between extensions. The regex allows a letter followed by up to 45 letters,
            // digits, underscores or hyphens, so at most 46 characters.
            var ids = new HashSet<string>(A(t["parts"]).Select(O).Select(Id)
                .Concat(DetailPairs(t).Select(Id)), StringComparer.Ordinal);
            var parts = A(t["parts"]).Select(O).ToDictionary(Id);
            foreach (var ext in list) {
                Need(!ext.ContainsKey("slotShiftSign") ||
                    new[] { -1.0, 1.0 }.Contains(N(ext, "slotShiftSign", 0)),
                    Id(ext), "placement", "卡槽偏移方向需要为 1 或 -1。");
            }
            foreach (var ext in list) {
                var id = Id(ext);
                Need(Regex.IsMatch(id, "^[A-Za-z][A-Za-z0-9_-]{0,45}$") && ids.Add(id) &&
                    ids.Add(id + "_tab") && ids.Add(id + "_slot"), id, "id", "扩展编号重复或无效。");
                Need(S(ext, "kind", "") == "topLock" && S(ext, "name", "").Trim().Length > 0 &&
                    S(ext, "name", "").Length <= 80, id, "kind", "扩展类型或名称无效。");
                // Only the placement for the current structure mode is checked here. Placements
                // for other modes are not checked.
                Need(ext.ContainsKey("placements") && O(ext["placements"]).ContainsKey(ExtensionMode(t)),
                    id, "placement", "请设置当前结构模式的卡扣位置。");
                var pos = O(O(ext["placements"])[ExtensionMode(t)]);
                foreach (var p in new[] { "tab", "slot" }) {
                    Need(parts.ContainsKey(S(pos, p + "Owner", "")) &&
                        new[] { "top", "bottom" }.Contains(S(pos, p + "Edge", "")),
                        id, "placement", "请选择卡舌、卡槽的所属面与连接边。");
                }
                Need(S(pos, "tabOwner", "") != S(pos, "slotOwner", ""),
                    id, "placement", "卡舌与卡槽需要放在两个不同的部位。");
                // Each of the nine formula fields must be a non-empty string of at most 1200
                // characters.
                foreach (var k in new[] {
                    "width", "rise", "return", "foldInset", "radius", "clearance", "shift",
                    "slotInset", "slotDepth"
                }) Need(S(ext, k, "").Length > 0 && S(ext, k, "").Length <= 1200,
                    id, "formula", "请填写扩展尺寸规则。");
            }
        }
        /// <summary>
        /// Returns one summary row per extension. Unless there are no extensions, it edits all (the
        /// edge list) and frames (parts by id) in place. Later extensions therefore see the edges
        /// and frames added by earlier ones.
        /// </summary>
        private static object[] ApplyExtensions(Dictionary<string, object> t,
            Dictionary<string, Frame> frames, List<Edge> all, Parameters p) {
            // With no extensions, this early return also skips the node-naming pass at the end.
            if (Extensions(t).Length == 0) return new object[0];
            var rows = new List<object>();
            foreach (var ext in Extensions(t)) {
                var id = Id(ext);
                var pos = O(O(ext["placements"])[ExtensionMode(t)]);
                var owner = frames[S(pos, "tabOwner", "")];
                var lid = frames[S(pos, "slotOwner", "")];
                // Formulas are evaluated with the tab owner's local values, even the slot sizes
                // that apply to the lid.
                Func<string, double> len = key => p.Eval(S(ext, key, ""), id, "length", owner.Locals());
                double w = len("width"), rise = len("rise"), ret = len("return");
                double inset = len("foldInset"), r = len("radius"), clearance = len("clearance");
                double shift = len("shift"), slotInset = len("slotInset"), depth = len("slotDepth");
                // The tab is centred on the owner's width plus shift. For W=100, width 30 and
                // shift 0, left=35 and right=65.
                double center = owner.W / 2 + shift, left = center - w / 2;
                double right = center + w / 2;
                bool topEdge = S(pos, "tabEdge", "") == "top";
                bool slotTop = S(pos, "slotEdge", "") == "top";
                // A top tab starts at y=H and grows along +V. A bottom tab starts at y=0, and sign
                // flips V so it grows outward.
                double edgeY = topEdge ? owner.H : 0, sign = topEdge ? 1 : -1;
                // The corners must fit: 2r < width and r < rise. For example, width 30, rise 15
                // and radius 6 passes.
                Need(w > 0 && rise > 0 && ret > 0 && r > 0 && 2 * r < w && r < rise,
                    id, "size", "卡舌宽度与凸出高度容纳不下圆角，请调整卡舌尺寸或圆角半径。");
                Need(left > 0.001 && right < owner.W - 0.001 && ret < owner.H && inset > 0 && inset < ret,
                    id, "space", "卡舌或内侧压痕超出所属面的可用范围。");
                double slotW = w + clearance;
                double slotShiftSign = ext.ContainsKey("slotShiftSign")
                    ? N(ext, "slotShiftSign", 0) : 1;
                // With shift 5 and sign -1, the slot centre sits at lid.W/2 - 5. slotW is width +
                // clearance, so 31 for width 30 and clearance 1.
                double slotCenter = lid.W / 2 + shift * slotShiftSign;
                double sleft = slotCenter - slotW / 2, sright = slotCenter + slotW / 2;
                Need(clearance >= 0 && sleft > 0.001 && sright < lid.W - 0.001 && slotInset > 0 &&
                    depth > 0 && slotInset + depth < lid.H && slotW > 2,
                    id, "space", "卡槽超出盖片范围，请调整宽度、偏移或斜口深度。");
                // Picks the owner's straight cut edges that are not open, lie on the edge line and
                // overlap (left, right). They are sorted by their smaller x.
                var lines = all.Where(e => e.Role == "cut" && !e.Curve && !e.Open && e.Owner == owner.Id)
                    .Select(e => new { e, a = owner.Local(e.A), b = owner.Local(e.B) })
                    .Where(v => Math.Abs(v.a.Y - edgeY) < .001 && Math.Abs(v.b.Y - edgeY) < .001 &&
                        Math.Min(v.a.X, v.b.X) < right - 1e-6 && Math.Max(v.a.X, v.b.X) > left + 1e-6)
                    .OrderBy(v => Math.Min(v.a.X, v.b.X)).ToArray();
                // The sweep checks that these edges cover [left, right] without gaps. Each must
                // start within 0.001 of the coverage so far, and coverage must finally reach
                // right. Edges at 0–40 and 42–100 fail at x=42.
                var cover = left;
                foreach (var v in lines) {
                    var ca = Math.Max(left, Math.Min(v.a.X, v.b.X));
                    var cb = Math.Min(right, Math.Max(v.a.X, v.b.X));
                    Need(ca <= cover + .001, id, "edge", "所选连接边不是连续直刀线，请选择卡舌的开放轮廓边。");
                    cover = Math.Max(cover, cb);
                }
                Need(cover >= right - .001, id, "edge", "卡舌连接范围需要一段连续的外轮廓直刀线。");
                var replaced = new List<Edge>();
                // Keeps the parts of each covered edge that fall outside [left, right], suffixed
                // /extLeft or /extRight. The whole originals are removed later.
                foreach (var v in lines) foreach (var s in new[] {
                    new[] { Math.Min(v.a.X, v.b.X), left }, new[] { right, Math.Max(v.a.X, v.b.X) }
                }) if (s[1] > s[0] + 1e-6) {
                    var sa = Math.Max(s[0], Math.Min(v.a.X, v.b.X));
                    var sb = Math.Min(s[1], Math.Max(v.a.X, v.b.X));
                    if (sb > sa + 1e-6) replaced.Add(new Edge(v.e.Id + (s[1] == left ? "/extLeft" : "/extRight"),
                        v.e.Owner, owner.At(sa, edgeY), owner.At(sb, edgeY)));
                }
                var tab = new Frame { Id = id + "_tab", Origin = owner.At(left, edgeY),
                    U = owner.U, V = owner.V * sign, W = w, H = rise,
                    Def = M("name", S(ext, "name", "") + "·卡舌", "parent", owner.Id) };
                // The tab outline goes up the left side, round the left arc, along the tip, round
                // the right arc and down. The arc centres are inset by r. A crease marks the root
                // at y=0 and another marks the inner fold at y=-inset.
                Line(replaced, tab, "left", 0, 0, 0, rise - r, "cut");
                Arc(replaced, tab, "roundLeft", new V2(r, rise - r), r, Math.PI, Math.PI / 2);
                Line(replaced, tab, "tip", r, rise, w - r, rise, "cut");
                Arc(replaced, tab, "roundRight", new V2(w - r, rise - r), r, Math.PI / 2, 0);
                Line(replaced, tab, "right", w, rise - r, w, 0, "cut");
                Line(replaced, tab, "rootFold", 0, 0, w, 0, "crease");
                Line(replaced, tab, "innerFold", 0, -inset, w, -inset, "crease");
                // Only the two inner side cuts, which run below the root to -ret, are marked Open.
                var first = replaced.Count;
                Line(replaced, tab, "innerLeft", 0, 0, 0, -ret, "cut");
                Line(replaced, tab, "innerRight", w, 0, w, -ret, "cut");
                foreach (var e in replaced.Skip(first)) e.Open = true;
                // The slot frame sits slotInset in from the chosen lid edge, with V pointing
                // toward that edge. Its lines lie between y=-depth and y=0: two slanted ends 1
                // unit wide and a slit between them, all open.
                var slot = new Frame { Id = id + "_slot", Origin = lid.At(sleft, slotTop ? lid.H - slotInset : slotInset),
                    U = lid.U, V = lid.V * (slotTop ? 1 : -1), W = slotW, H = depth,
                    Def = M("name", S(ext, "name", "") + "·卡槽", "parent", lid.Id) };
                first = replaced.Count;
                Line(replaced, slot, "left", 0, -depth, 1, 0, "cut");
                Line(replaced, slot, "slit", 1, 0, slotW - 1, 0, "cut");
                Line(replaced, slot, "right", slotW - 1, 0, slotW, -depth, "cut");
                foreach (var e in replaced.Skip(first)) e.Open = true;
                var replacedCreases = new List<Edge>();
                // Lid creases that run parallel to the slit within its depth band are split around
                // the slanted ends. cut is the x where the left slant reaches the crease's y. For
                // depth 2 and y=-1 it is 0.5, so the crease stops at 0.5 and resumes at slotW-0.5.
                foreach (var e in all.Where(v => v.Role == "crease" && !v.Curve && v.Owner == lid.Id).ToArray()) {
                    var a = slot.Local(e.A);
                    var b = slot.Local(e.B);
                    if (Math.Abs(a.Y - b.Y) > .001 || a.Y > 1e-6 || a.Y < -depth - 1e-6) continue;
                    var cut = Math.Max(0.0, Math.Min(1.0, (a.Y + depth) / depth));
                    var cutA = cut;
                    var cutB = slotW - cut;
                    var minX = Math.Min(a.X, b.X);
                    var maxX = Math.Max(a.X, b.X);
                    if (maxX <= cutA + 1e-6 || minX >= cutB - 1e-6) continue;
                    if (minX < cutA - 1e-6) replaced.Add(new Edge(e.Id + "/slotLeft", e.Owner,
                        slot.At(minX, a.Y), slot.At(cutA, a.Y)) { Role = "crease" });
                    if (maxX > cutB + 1e-6) replaced.Add(new Edge(e.Id + "/slotRight", e.Owner,
                        slot.At(cutB, a.Y), slot.At(maxX, a.Y)) { Role = "crease" });
                    replacedCreases.Add(e);
                }
                // Removal happens only after all new edges are built. The split creases and
                // covered lines leave all, and every replacement edge is then appended.
                foreach (var e in replacedCreases) all.Remove(e);
                foreach (var v in lines) all.Remove(v.e);
                all.AddRange(replaced);
                // Registered frames cover the full extent: the tab runs from -ret to rise, and the
                // slot covers its depth below the slit. Dictionary.Add throws if the id already
                // exists.
                frames.Add(tab.Id, new Frame { Id = tab.Id, Def = tab.Def,
                    Origin = tab.At(0, -ret), U = tab.U, V = tab.V, W = w, H = rise + ret });
                frames.Add(slot.Id, new Frame { Id = slot.Id, Def = slot.Def,
                    Origin = slot.At(0, -depth), U = slot.U, V = slot.V, W = slotW, H = depth });
                // The points are the midpoint of the tab root and the midpoint of the slit.
                rows.Add(M("id", id, "name", S(ext, "name", ""), "axis", "x",
                    "replacedEdges", lines.Select(v => v.e.Id).Concat(replacedCreases.Select(e => e.Id)).ToArray(),
                    "points", new[] { tab.At(w / 2, 0).Array(), slot.At(slotW / 2, 0).Array() }));
            }
            // The first pass maps each endpoint position key to any node name already set; a later
            // edge overwrites an earlier one at the same key. The second pass fills missing names
            // from that map, or creates edgeId:a or edgeId:b. New edges touching an existing
            // endpoint therefore share its node.
            var nodes = new Dictionary<string, string>();
            foreach (var e in all) foreach (var a in new[] { true, false }) {
                var n = a ? e.NodeA : e.NodeB; if (n != null) nodes[Key(a ? e.A : e.B)] = n;
            }
            foreach (var e in all) foreach (var a in new[] { true, false }) {
                var key = Key(a ? e.A : e.B);
                string node;
                if (!nodes.TryGetValue(key, out node)) nodes[key] = node = e.Id + (a ? ":a" : ":b");
                if (a && e.NodeA == null) e.NodeA = node; else if (!a && e.NodeB == null) e.NodeB = node;
            }
            return rows.ToArray();
        }
        /// <summary>
        /// The active mode returns t itself. Any other mode gets a shallow copy with ModeFields
        /// taken from that mode's entry. detailPairs defaults to empty, and sideFlaps is only
        /// replaced when the mode defines it.
        /// </summary>
        private static Dictionary<string, object> ModeTemplate(Dictionary<string, object> t, string mode) {
            if (mode == S(t, "activeMode", "")) return t;
            var modes = O(t["structureModes"]);
            Need(modes.ContainsKey(mode), "structureMode", "mode", "请选择有效的扣底结构模式。");
            var m = O(modes[mode]);
            var x = new Dictionary<string, object>(t);
            foreach (var k in ModeFields) x[k] = m[k];
            x["detailPairs"] = m.ContainsKey("detailPairs") ? m["detailPairs"] : new object[0];
            if (m.ContainsKey("sideFlaps")) x["sideFlaps"] = m["sideFlaps"];
            x["activeMode"] = mode;
            return x;
        }
    }
}
