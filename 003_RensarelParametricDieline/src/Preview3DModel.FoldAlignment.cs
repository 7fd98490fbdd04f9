/*
 * Adds fold timing, hinge angles and lock targets to the face dictionaries used by a 3D fold
 * preview of a dieline. ProfileFace packs a panel into a string-keyed dictionary.
 * ConfigureFlapOrder and AlignHanger then change hinge "start"/"end" fractions and angles in
 * place, so flaps and lids close in stages. FoldPoint carries a flat point through the chain of
 * parent hinges into folded space, and AlignLocks uses it to aim lock tips at their slots.
 * BuildConnectedBag builds a separate profile for connected-bottom bags, and the boolean
 * predicates decide which template id and revision pairs take these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline
{
    public static partial class Preview3DModel
    {
        /// <summary>
        /// Later methods read these keys and also write new ones in place, such as "closureOrder",
        /// "slotFace" and "slotTarget". Callers therefore share and mutate the same dictionary
        /// instance.
        /// </summary>
        static Dictionary<string, object> ProfileFace(Panel panel, string parent,
            object hinge, double inset, string role)
        {
            return new Dictionary<string, object> { { "id", panel.Id }, { "name", panel.Name },
                { "parent", parent }, { "contours", panel.Contours }, { "area", panel.Area },
                { "hinge", hinge }, { "inset", inset }, { "role", role } };
        }

        /// <summary>
        /// Sorts the faces hinged directly to mainWall by where their hinge begins along the fold
        /// direction. For example, hinges spanning x 0–80, 80–130, 130–210 and 210–260 get order
        /// indices 0 to 3.
        /// </summary>
        static void ConfigureFlapOrder(Dictionary<string, object>[] faces,
            bool rotated, string mainWall = "base", string outerWall = "")
        {
            // along selects the coordinate that runs along the walls: x when not rotated, y when
            // rotated. 1 - along is the coordinate across them.
            int along = rotated ? 1 : 0;
            var order = faces.Where(face => S(face, "parent") == mainWall)
                .Select(face => new { face,
                    span = new[] { P(O(face["hinge"])["a"]), P(O(face["hinge"])["b"]) } })
                .Select(item => new {
                    Face = item.face,
                    Start = Math.Min(item.span[0][along], item.span[1][along]) })
                .OrderBy(item => item.Start)
                .ToArray();
            // Throws if no face under mainWall has a generated panel id ("panel-…"). Its partner is
            // the face two places later in hinge order, wrapping around.
            int save = Array.FindIndex(order, item => S(item.Face, "id").StartsWith("panel", StringComparison.Ordinal));
            // With four walls and save = 1, the pair is indices 1 and 3. Sorting by Start makes
            // pair[0] the member that lies earlier along the axis.
            var pair = new[] { order[save], order[(save + 2) % order.Length] }
                .OrderBy(item => item.Start).ToArray();
            // An empty outerWall lets the earlier pair member become the outer wall, whose
            // children close last.
            if (outerWall.Length == 0)
                outerWall = S(pair[0].Face, "id");
            var bodyIds = new HashSet<string>(faces.Where(face => S(face, "parent") == "base")
                .Select(face => S(face, "id")));
            foreach (var face in faces.Where(face => S(face, "parent") != mainWall)) {
                var hinge = O(face["hinge"]);
                var a = P(hinge["a"]); var b = P(hinge["b"]);
                // Only hinges that run parallel to the wall sequence are retimed. A hinge whose
                // ends differ by more than 0.001 in the cross coordinate keeps its existing timing
                // and role.
                if (Math.Abs(a[1 - along] - b[1 - along]) > 0.001) continue;
                // closure is 2 for children of the outer wall, 1 for children of the other pair
                // member, and 0 for everything else.
                int closure = S(face, "parent") == outerWall ? 2
                    : pair.Any(item => S(item.Face, "id") == S(face, "parent")) ? 1 : 0;
                face["closureOrder"] = closure;
                face["role"] = closure == 0 ? "flap" : "lid";
                // The fractions do not overlap. Flaps fold over 0.35–0.5, pair lids over 0.52–0.7
                // and the outer lid over 0.72–0.9, so they close in that order.
                hinge["start"] = closure == 1 ? 0.52 : closure == 0 ? 0.35 : 0.72;
                hinge["end"] = closure == 1 ? 0.7 : closure == 0 ? 0.5 : 0.9;
            }
        }
        static void AlignHanger(Dictionary<string, object>[] faces, double thickness)
        {
            // The y of the bridge hinge's first point is taken as the hanger opening line. Single
            // throws unless exactly one "hangPanel/bridge" face exists.
            var bridge = faces.Single(face => S(face, "id") == "hangPanel/bridge");
            double opening = P(O(bridge["hinge"])["a"])[1];
            // Only faces whose role is currently "flap" and whose hinge lies within three
            // thicknesses of the opening are retimed, to 0.50–0.64.
            foreach (var flap in faces.Where(face =>
                new[] { "top1", "top3", "bottom1", "bottom3" }.Contains(S(face, "id"))
                && S(face, "role") == "flap"
                && Math.Abs(P(O(face["hinge"])["a"])[1] - opening) < thickness * 3.0)) {
                var hinge = O(flap["hinge"]);
                hinge["start"] = 0.50; hinge["end"] = 0.64;
            }
            // SingleOrDefault throws if two "…Lid" faces sit near the opening. When none is found,
            // no lid or tongue change is made.
            var lid = faces.SingleOrDefault(face =>
                S(face, "id").EndsWith("Lid", StringComparison.Ordinal)
                && Math.Abs(P(O(face["hinge"])["a"])[1] - opening) < thickness * 3.0);
            if (lid == null) return;
            var tongue = faces.Single(face => S(face, "parent") == S(lid, "id")
                && S(face, "id").EndsWith("Tongue", StringComparison.Ordinal));
            var lidHinge = O(lid["hinge"]);
            var tongueHinge = O(tongue["hinge"]);
            // lidLength is the y distance from the lid hinge to its tongue hinge. gap is how far
            // the lid hinge sits from the opening, plus 1.04 thicknesses.
            double lidLength = Math.Abs(P(tongueHinge["a"])[1] - P(lidHinge["a"])[1]);
            double gap = Math.Abs(P(lidHinge["a"])[1] - opening) + thickness * 1.04;
            // Keeping gap below lidLength keeps the Asin argument under 1.
            Need(gap < lidLength, "挂钩压边的纸厚补偿超过盒盖可用长度。");
            // Example: with lidLength 40 and gap 2, asin(0.05) gives about 2.87°. The lid is
            // tilted by that amount in the direction of its current angle and the tongue is turned
            // back by the same amount. A lid angle of 0 gives Sign 0, so nothing changes.
            double delta = Math.Sign(Convert.ToDouble(lidHinge["angle"]))
                * Math.Asin(gap / lidLength) * 180 / Math.PI;
            lidHinge["angle"] = Convert.ToDouble(lidHinge["angle"]) + delta;
            tongueHinge["angle"] = Convert.ToDouble(tongueHinge["angle"]) - delta;
        }

        /// <summary>
        /// Rotates the point about the face's hinge line, which lies in z = 0 through a and b, by
        /// the hinge angle. It then recurses into the parent face, stopping at a face with a null
        /// hinge. The child hinge is applied first, so nested folds compose in the root's frame.
        /// Every parent id in the chain must be a key, and a must differ from b or length is zero.
        /// </summary>
        static double[] FoldPoint(Dictionary<string, Dictionary<string, object>> faces, string identity, double[] point)
        {
            var face = faces[identity];
            if (face["hinge"] == null) return point;
            var hinge = O(face["hinge"]);
            var a = P(hinge["a"]); var b = P(hinge["b"]); double length = Length(a, b);
            var axis = new[] { (b[0] - a[0]) / length, (b[1] - a[1]) / length, 0.0 };
            var value = new[] { point[0] - a[0], point[1] - a[1], point[2] };
            double radians = Convert.ToDouble(hinge["angle"]) * Math.PI / 180;
            double cos = Math.Cos(radians), sin = Math.Sin(radians);
            double dot = axis[0] * value[0] + axis[1] * value[1];
            // This is Rodrigues' rotation with an axis that has z = 0. Example: axis (1,0,0),
            // angle 90°, relative point (0,1,0) gives x 0, y a[1] and z 1, so the point lifts out
            // of the sheet.
            var rotated = new[] {
                a[0] + value[0] * cos + axis[1] * value[2] * sin + axis[0] * dot * (1 - cos),
                a[1] + value[1] * cos - axis[0] * value[2] * sin + axis[1] * dot * (1 - cos),
                value[2] * cos + (axis[0] * value[1] - axis[1] * value[0]) * sin
            };
            return FoldPoint(faces, S(face, "parent"), rotated);
        }

        static void AlignLocks(Dictionary<string, object>[] panels,
            Dictionary<string, object>[] locks, Dictionary<string, object>[] frames, double thickness)
        {
            // For each lock id X, this expects faces X/return and X/tip and a frame named X
            // without its last four characters plus "_slot". The tip must hang from the stub, and
            // the stub from the lock's parent.
            var faces = panels.ToDictionary(face => S(face, "id"));
            foreach (var item in locks) {
                string identity = S(item, "id");
                string parent = S(item, "parent");
                var stub = faces[identity + "/return"];
                var tip = faces[identity + "/tip"];
                Need(S(stub, "parent") == parent && S(tip, "parent") == S(stub, "id"),
                    "保险扣折轴与所属盒面不一致。");
                var stubHinge = O(stub["hinge"]);
                var tipHinge = O(tip["hinge"]);
                var slot = frames.Single(frame => S(frame, "id") ==
                    identity.Substring(0, identity.Length - 4) + "_slot");
                // target is the average of the slot corners, folded into 3D through the slot's own
                // parent face.
                var corners = A(slot["corners"]).Select(P).ToArray();
                double[] target = FoldPoint(faces, S(slot, "parent"), new[] {
                    corners.Average(point => point[0]), corners.Average(point => point[1]), 0.0 });
                double[] a = P(stubHinge["a"]), b = P(stubHinge["b"]);
                double[] tipA = P(tipHinge["a"]), tipB = P(tipHinge["b"]);
                double[] mid = new[] { (a[0] + b[0]) / 2, (a[1] + b[1]) / 2 };
                // anchor is the stub hinge midpoint in folded space. normal is that point lifted
                // one unit in z, so normal minus anchor is the folded unit normal of the parent.
                // depth is the signed distance of the slot centre from the parent's plane.
                double[] anchor = FoldPoint(faces, parent, new[] { mid[0], mid[1], 0.0 });
                double[] normal = FoldPoint(faces, parent, new[] { mid[0], mid[1], 1.0 });
                double depth = Enumerable.Range(0, 3).Sum(index =>
                (target[index] - anchor[index]) * (normal[index] - anchor[index]));
                double intrusion = Length(a, b);
                double[] unitAxis = new[] { (b[0] - a[0]) / intrusion, (b[1] - a[1]) / intrusion };
                double[] axisEnd = FoldPoint(faces, parent,
                    new[] { mid[0] + unitAxis[0], mid[1] + unitAxis[1], 0.0 });
                double[] axis = Enumerable.Range(0, 3)
                    .Select(index => axisEnd[index] - anchor[index]).ToArray();
                // Each folded slot corner is projected onto the folded hinge direction. The span
                // of these offsets minus the stub width is the lateral slack. Example: a span of
                // 12 with a stub of 10 allows a centre offset of up to 1.002.
                double[] offsets = corners.Select(point => FoldPoint(faces, S(slot, "parent"), new[] { point[0], point[1], 0.0 }))
                    .Select(point => Enumerable.Range(0, 3)
                    .Sum(index => (point[index] - anchor[index]) * axis[index])).ToArray();
                Need(Math.Abs(Enumerable.Range(0, 3).Sum(index =>
                    (target[index] - anchor[index]) * axis[index]))
                    <= (offsets.Max() - offsets.Min() - intrusion) / 2 + 0.002,
                    "当前刀版的卡舌与卡槽横向错位，请使用更新后的卡扣模板重新生成刀版。");
                // vertical is compared against depth as the stub's reach toward the tip hinge. It
                // must exceed 0.004 and be larger than the slot's distance from the parent plane.
                double vertical = Cross(new[] { (tipA[0] + tipB[0]) / 2, (tipA[1] + tipB[1]) / 2 }, mid, unitAxis);
                Need(Math.Abs(vertical) > 0.004 && Math.Abs(depth) < Math.Abs(vertical),
                    "保险扣伸入段长度不足以对准卡槽，请调整参数。");
                // sign turns the tip toward whichever side of the parent the slot lies on. The
                // stub stays at 0 but follows the motion keys: it holds until 0.35, swings to 45°
                // by 0.55, holds until 0.65 and returns to 0 by 0.82.
                double sign = Math.Sign(depth / vertical);
                stubHinge["angle"] = 0.0; tipHinge["angle"] = sign * 90.0;
                stubHinge["start"] = tipHinge["start"] = 0.35; stubHinge["end"] = 1.0; tipHinge["end"] = 0.55;
                stubHinge["motion"] = new[] { new[] { 0.0, 0.0 }, new[] { 0.35, 0.0 }, new[] { 0.55, sign * 45.0 },
                    new[] { 0.65, sign * 45.0 }, new[] { 0.82, 0.0 }, new[] { 1.0, 0.0 } };
                // This step must run after the angles are set above, because tipCenter is folded
                // through the stub at its final angle. The stored target is then that centre
                // pushed by depth along the parent normal.
                double[] tipCenter = FoldPoint(faces, S(stub, "id"), new[] { (tipA[0] + tipB[0]) / 2, (tipA[1] + tipB[1]) / 2, 0.0 });
                for (int index = 0; index < 3; index++)
                    target[index] = tipCenter[index] + depth * (normal[index] - anchor[index]);
                stub["role"] = "lock-return"; tip["role"] = "lock-tip";
                tip["slotFace"] = S(slot, "parent"); tip["slotTarget"] = target;
            }
        }
        /// <summary>
        /// Returns true only for revision 6 of two fixed template ids.
        /// </summary>
        static bool IsConnectedBag(string id, int revision)
        {
            return revision == 6 && (id == "de4927245c905f3884c3bc87288ac390"
                || id == "b40706ec6f25556b93277404f6c5cd6c");
        }

        static Dictionary<string, object> BuildConnectedBag(Dictionary<string, object> geometry)
        {
            var template = O(geometry["template"]);
            var resolved = O(geometry["resolved"]);
            var dimensions = O(geometry["dimensions"]);
            // Removing the "local:" prefix lets both local and plain ids match. The second id
            // selects the half layout, which reads glue, bottom and handle from different resolved
            // keys.
            string id = S(template, "id").Replace("local:", "");
            bool half = id == "b40706ec6f25556b93277404f6c5cd6c";
            Need(IsConnectedBag(id, Convert.ToInt32(template["revision"])), "请重新读取对应修订的连底手提袋刀版。");
            double thickness = Convert.ToDouble(dimensions["thickness"]);
            double length = Convert.ToDouble(dimensions["length"]);
            double width = Convert.ToDouble(dimensions["width"]);
            double height = Convert.ToDouble(dimensions["height"]);
            double glue = Convert.ToDouble(resolved[half ? "P114" : "P120"]);
            double bottom = Convert.ToDouble(resolved[half ? "P120" : "P126"]);
            double handle = Convert.ToDouble(resolved[half ? "P118" : "P124"]);
            // rim is the y of the bag's top edge. Vertical creases are split at bottom and rim.
            double rim = bottom + height;
            Need(thickness >= 0.10 && thickness <= 1.50, "连底手提袋预览支持 0.1–1.5 mm 纸厚。");
            Need(new[] { length, width, height, glue, bottom, handle }
                .All(value => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0),
                "连底手提袋尺寸不完整，请重新读取刀版。");
            // These crease ids are left out of the folding model. The half layout drops cad13–16,
            // 21 and 22; the full layout drops cad23–29, 37, 38, 40 and 42.
            var structural = half
                ? Enumerable.Range(13, 4).Concat(new[] { 21, 22 }).Select(i => "cad" + i + "_0/0").ToHashSet()
                : Enumerable.Range(23, 7).Concat(new[] { 37, 38, 40, 42 }).Select(i => "cad" + i + "_0/0").ToHashSet();
            var repaired = new List<Dictionary<string, object>>();
            foreach (var crease in A(geometry["crease"]).Select(O).Where(c => !structural.Contains(S(c, "id")))) {
                var points = A(crease["points"]).Select(p => P(p is Dictionary<string, object> o ? o["a"] : p)).ToArray();
                Need(points.Length == 2, "连底手提袋压痕需要两个端点。");
                // Example: a vertical crease from y 0 to 300, with bottom 60 and rim 260, gives
                // levels 0, 60, 260 and 300 and becomes /part1 to /part3. Distinct removes a level
                // that matches an endpoint.
                if (Math.Abs(points[0][0] - points[1][0]) < 0.001) {
                    var levels = new[] { points[0][1], points[1][1], bottom, rim }.Distinct()
                        .Where(y => y >= Math.Min(points[0][1], points[1][1]) && y <= Math.Max(points[0][1], points[1][1]))
                        .OrderBy(y => y).ToArray();
                    for (int index = 1; index < levels.Length; index++) {
                        repaired.Add(new Dictionary<string, object>(crease) {
                            ["id"] = S(crease, "id") + "/part" + index,
                            ["points"] = new[] { new[] { points[0][0], levels[index - 1] }, new[] { points[0][0], levels[index] } }
                        });
                    }
                } else repaired.Add(crease);
            }
            // center is the x of the middle of side 1. center + length + width is the middle of
            // side 3. Vertical creases at exactly these x values are dropped.
            double center = glue + length + width / 2.0;
            var creases = repaired.Where(c => {
                var values = A(c["points"]).Select(p => P(p is Dictionary<string, object> o ? o["a"] : p)).ToArray();
                return Math.Abs(values[0][0] - values[1][0]) >= 0.001
                    || (Math.Abs(values[0][0] - center) >= 0.001
                    && Math.Abs(values[0][0] - center - length - width) >= 0.001);
            }).ToArray();
            // The copy is shallow, so Remove and the replaced keys leave the caller's geometry
            // unchanged.
            var modelGeometry = new Dictionary<string, object>(geometry) {
                ["crease"] = creases,
                ["resolved"] = new Dictionary<string, object>(resolved) { ["bagRimLevel"] = rim }
            };
            modelGeometry.Remove("foldJunctions");
            var preparedTopology = PrepareNetTopology(modelGeometry, false);
            var regions = A(preparedTopology["regions"]).Select(O).ToList();
            var family = new Preview3DModel.Profile(id, 6, "net-bag", regions.Count, "base", new[] { "" }) {
                RootPoint = new[] { glue + length / 2.0, bottom + height / 2.0 }
            };
            var profile = BuildProfile(modelGeometry, family, thickness, regions);
            foreach (var face in A(profile["faces"]).Select(O)) {
                var vertices = A(face["contours"]).SelectMany(c => A(c)).Select(P).ToArray();
                double centerX = (vertices.Min(p => p[0]) + vertices.Max(p => p[0])) / 2;
                double centerY = (vertices.Min(p => p[1]) + vertices.Max(p => p[1])) / 2;
                // Each face is classed by the centre of its bounding box. Faces left of glue join
                // side 3 with the faces past the second length side. Above rim is the return,
                // below bottom is the bottom.
                face["bagSide"] = centerX < glue ? 3 : centerX < glue + length ? 0
                    : centerX < glue + length + width ? 1 : centerX < glue + 2 * length + width ? 2 : 3;
                face["role"] = centerY > rim ? "return" : centerY < bottom ? "bottom"
                    : centerX < glue ? "glue" : "body";
                face["sourceFace"] = face["id"];
            }
            profile["foldProfile"] = "net-connected-bag";
            // The fingerprint, cut and crease all come from the unmodified geometry, not from the
            // split and filtered creases.
            profile["geometryHash"] = Fingerprint(geometry);
            profile["cut"] = geometry["cut"];
            profile["crease"] = geometry["crease"];
            profile["holes"] = geometry.ContainsKey("holes") ? geometry["holes"] : new object[0];
            profile["bagFold"] = new Dictionary<string, object> { { "glue", glue }, { "bottom", bottom },
                { "rim", handle }, { "half", half }, { "sourceCopies", half ? 2 : 1 } };
            profile["displayRule"] = "connected-bag-production-sheet-photo-posture";
            return profile;
        }
        /// <summary>
        /// Returns false for ids missing from ExtendedTubeIds. Otherwise it accepts the mapped
        /// revision, the previous one for the eight listed ids, and a few fixed revisions for four
        /// ids.
        /// </summary>
        static bool SupportsExtendedTube(string id, int revision)
        {
            if (!ExtendedTubeIds.ContainsKey(id)) return false;
            if (ExtendedTubeIds[id] == revision) return true;
            return revision == ExtendedTubeIds[id] - 1
                && new[] {
                    "111c6cde67d0419bbde504f82e8424f8", "97f84359e23a5ca981f8f0f397989434",
                    "d46dd94f89995279ba7dee1c73a95093", "e3c41b3a84635032b79bf5e0022a0467",
                    "d5c82c4624895e5ca10a2119e2585637", "81ca640e817252ba8bcee7830b93298f",
                    "7c8d06c2d1095c329920aa4250256027", "2dfda37087825ea48a35747297baf55a"
                }.Contains(id)
                || ((revision == 6 || revision == 7) && (id == "97f84359e23a5ca981f8f0f397989434"
                    || id == "d46dd94f89995279ba7dee1c73a95093"))
                || (revision == 5 && (id == "d5c82c4624895e5ca10a2119e2585637"
                    || id == "111c6cde67d0419bbde504f82e8424f8"));
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the previous revision is accepted for every
        /// mapped id except two. Two other ids are also accepted at revision 6.
        /// </summary>
        static bool SupportsExtendedTray(string id, int revision)
        {
            if (!ExtendedTrayIds.ContainsKey(id)) return false;
            if (ExtendedTrayIds[id] == revision) return true;
            return id != "67d64e9900c35f50a5b5158451ce66ca" && id != "057cb816ef8e52feb67a4f37cedfb274"
                && revision == ExtendedTrayIds[id] - 1
                || (revision == 6 && (id == "8c5f279b6ddc51dcac1b866782310890"
                    || id == "94c89dc6889c55f5995b4a50ac2a9e1e"));
        }
    }
}
