/*
 * Turns a plugin-generated dieline geometry dictionary into a 3D folded-box preview model, still
 * as nested dictionaries. Build checks the selection, the template id and revision, and the paper
 * thickness, then hands off to the first matching builder. BuildTrayPair and BuildWindowPart route
 * paired or assembled pieces to the right builder, and BuildTrayPair places the lid on the base.
 * The short helpers O, A, P and S unwrap the loosely typed JSON-style values. Need turns a failed
 * check into an InvalidOperationException carrying a user-facing message. ClipShellPolygon and
 * AddShellPaperEdge cut artwork regions down to a strip beside one edge and append them to the
 * model's face list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline
{
    /// <summary>从插件生成的刀版几何构造折盒 3D 预览。刀版几何仍是唯一真值。</summary>
    public static partial class Preview3DModel
    {
        /// <summary>
        /// Sutherland–Hodgman clipping: each clip edge in turn filters the current ring, and the
        /// result becomes the input for the next edge. The result is only a true intersection when
        /// the clip polygon is convex.
        /// </summary>
        static double[][] ClipShellPolygon(double[][] ring, double[][] clip)
        {
            var output = ring.ToList();
            // The sign makes points on the clip's interior side score non-negative in the cross
            // product below, whichever way the clip ring winds.
            var sign = RingArea(clip) > 0 ? 1 : -1;
            for (var c = 0; c < clip.Length; c++)
            {
                var a = clip[c]; var b = clip[(c + 1) % clip.Length]; var input = new System.Collections.Generic.List<double[]>();
                Func<double[], double> inside = p => sign * ((b[0] - a[0]) * (p[1] - a[1]) - (b[1] - a[1]) * (p[0] - a[0]));
                for (var i = 0; i < output.Count; i++)
                {
                    var p = output[i]; var q = output[(i + 1) % output.Count]; double ip = inside(p), iq = inside(q);
                    // The small negative tolerance keeps vertices lying on a clip edge, so
                    // boundary points are not lost to rounding.
                    var pi = ip >= -0.00000001; var qi = iq >= -0.00000001;
                    if (pi) input.Add(p);
                    // t is where the signed distance crosses zero; ip=2 and iq=-2 give t=0.5, the
                    // midpoint. Here ip and iq fall on opposite sides of the tolerance, so they
                    // differ and the division cannot be by zero.
                    if (pi != qi) { var t = ip / (ip - iq); input.Add(new[] { p[0] + (q[0] - p[0]) * t, p[1] + (q[1] - p[1]) * t }); }
                }
                // If every vertex is outside, the list goes empty and stays empty through the
                // remaining edges.
                output = CleanAssemblyRing(input);
            }
            return output.ToArray();
        }
        /// <summary>
        /// Builds a strip of the given width on one side of segment a–b and extracts artwork
        /// regions from this piece alone. It clips each region to the strip and appends each
        /// survivor to model["faces"] as a copy of the parent face with paper-edge data.
        /// </summary>
        static void AddShellPaperEdge(System.Collections.Generic.Dictionary<string, object> geometry, System.Collections.Generic.Dictionary<string, object> piece,
            System.Collections.Generic.Dictionary<string, object> model, string name, string parent, double[] a, double[] b, double width, double board, double[][] seeds)
        {
            var wrap = name.Contains("-slope-wrap");
            var wrapFront = name.Contains("-front-");
            // wrapLeft is true when "front" and a "left" parent occur together or are both absent.
            // A front wrap under a right parent, for example, is not left.
            var wrapLeft = wrapFront == parent.StartsWith("left", StringComparison.Ordinal);
            var wrapFoldY = wrap ? wrapLeft ? b[1] : a[1] : 0;
            if (seeds != null && S(piece, "id") == "shellWrap")
                seeds = parent.StartsWith("left", StringComparison.Ordinal) ? seeds.Take(1).ToArray() : seeds.Skip(1).ToArray();
            // Wrap strips are widened to cover both turn-ins plus both board thicknesses, e.g.
            // turn-in 15 and board 2 give at least 34.
            if (wrap) width = Math.Max(width, 2 * Convert.ToDouble(O(geometry["resolved"])["shellWrapTurnIn"]) + 2 * board);
            var d = Length(a, b);
            // a and b must differ; a zero length would make the unit vector NaN.
            var u = new[] { (b[0] - a[0]) / d, (b[1] - a[1]) / d };
            if (wrap)
            {
                // For wraps, the segment is lengthened by the strip width past b on the left, or
                // before a otherwise, so the strip reaches past the corner.
                if (wrapLeft) b = new[] { b[0] + u[0] * width, b[1] + u[1] * width };
                else a = new[] { a[0] - u[0] * width, a[1] - u[1] * width };
            }
            var d2 = Length(a, b);
            // v is the segment direction turned a quarter turn, (uy, −ux), so the strip lies on
            // that side of a–b.
            var v = new[] { (b[1] - a[1]) / d2, -(b[0] - a[0]) / d2 };
            var clip = new[] { a, new[] { a[0] + v[0] * width, a[1] + v[1] * width }, new[] { b[0] + v[0] * width, b[1] + v[1] * width }, b };
            // A shallow copy holding only this piece's cut and no creases or fold junctions is
            // what ArtworkRegions sees. The caller's geometry is left unchanged.
            var g = new System.Collections.Generic.Dictionary<string, object>(geometry) { ["cut"] = piece["cut"], ["crease"] = new object[0] };
            g.Remove("foldJunctions");
            var faces = A(model["faces"]).Select(O).ToList();
            // Single throws unless exactly one face carries the parent id.
            var parentFace = faces.Single(f => S(f, "id") == parent);
            var n = 0;
            foreach (var region in A(((System.Collections.Generic.Dictionary<string, object>)TemplateEngine.ArtworkRegions(g))["regions"]).Select(O))
            {
                // The first ring of each region is its outer contour; any further rings are
                // treated as holes.
                var raw = A(region["cut"]).Select(O).Select(p => A(p["points"]).Select(P).ToArray()).ToArray();
                // With seeds, a region survives only if some seed lies inside its outer ring and
                // outside every hole.
                if (seeds != null && !seeds.Any(seed => Contains(raw[0], seed[0], seed[1]) && !raw.Skip(1).Any(hole => Contains(hole, seed[0], seed[1])))) continue;
                var e = ClipShellPolygon(raw[0], clip);
                if (wrap)
                {
                    var pb = P(piece["bounds"]);
                    // The wrap result is then limited to the piece bounds. A front wrap keeps y
                    // from the lower bound up to the fold line, and any other wrap keeps y from
                    // the fold line up to the upper bound.
                    e = ClipAssemblyRing(e, new[] { pb[0], wrapFront ? pb[1] : wrapFoldY, pb[2], wrapFront ? wrapFoldY : pb[3] });
                }
                // Regions clipped away entirely, or to near-zero area, add no face.
                if (e.Length < 3 || Math.Abs(RingArea(e)) < 0.0000001) continue;
                var contours = new[] { e }.Concat(raw.Skip(1).Select(r => ClipShellPolygon(r, clip)).Where(r => r.Length >= 3 && Math.Abs(RingArea(r)) > 0.0000001)).ToArray();
                var patch = new[] { e.Min(p => p[0]), e.Min(p => p[1]), e.Max(p => p[0]), e.Max(p => p[1]) };
                // Face ids run name-0, name-1, … over kept regions only. The edge radius is 0.64 ×
                // model thickness, e.g. 0.5 mm gives 0.32.
                faces.Add(new System.Collections.Generic.Dictionary<string, object>(parentFace) { ["id"] = name + "-" + n++, ["contours"] = contours, ["patchBounds"] = patch, ["bevel"] = new double[4], ["paperEdge"] = new System.Collections.Generic.Dictionary<string, object> { { "origin", a }, { "direction", v }, { "boardThickness", board }, { "radius", Convert.ToDouble(model["thickness"]) * 0.64 } } });
            }
            model["faces"] = faces.ToArray();
        }
        /// <summary>
        /// The cast throws if the value is not a string-keyed dictionary.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, object> O(object v) { return (System.Collections.Generic.Dictionary<string, object>)v; }
        static object[] A(object v) { return ((System.Collections.IEnumerable)v).Cast<object>().ToArray(); }
        static double[] P(object v) { return A(v).Select(Convert.ToDouble).ToArray(); }
        /// <summary>
        /// A missing key yields "", so comparisons against it simply fail instead of throwing.
        /// </summary>
        static string S(System.Collections.Generic.Dictionary<string, object> d, string k) { return d.ContainsKey(k) ? Convert.ToString(d[k]) : ""; }
        static void Need(bool valid, string message) { if (!valid) throw new InvalidOperationException(message); }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 JSON form of the geometry as 64 lowercase hex
        /// characters without dashes.
        /// </summary>
        public static string Fingerprint(System.Collections.Generic.Dictionary<string, object> geometry)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Json.Serialize(geometry)))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Even–odd ray casting: each edge that straddles the horizontal line at y, with its
        /// crossing to the right of x, toggles the result. The straddle test guarantees the two y
        /// values differ before dividing.
        /// </summary>
        static bool Contains(double[][] polygon, double x, double y)
        {
            var inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var a = polygon[i];
                var b = polygon[j];
                if ((a[1] > y) != (b[1] > y) && x < (b[0] - a[0]) * (y - a[1]) / (b[1] - a[1]) + a[0]) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Only id and revision are checked here. On the profile path, Build also checks structure
        /// mode and thickness, so a true result does not promise that Build succeeds.
        /// </summary>
        public static bool SupportsTemplate(string id, int revision)
        {
            id = id.Replace("local:", "");
            return Profiles.Any(profile => profile.Id == id && profile.Revision == revision) || IsConnectedBag(id, revision)
                || SupportsHexagonalNet(id, revision) || (ExtendedNetIds.ContainsKey(id) && ExtendedNetIds[id] == revision)
                || (id == "728478b4297149d387cad586bb5dfde5" && revision == 8) || SupportsExtendedTube(id, revision)
                || SupportsExtendedTray(id, revision)
                || (id == "b6beed754f0755d493c2284548646ebc" && (revision == 6 || revision == 7))
                || (id == "2f8938f7e77e5a8dbbb1019f517b77e7" && revision == 4) || (id == "85c777d407e555e888cea96217131b7a" && revision == 3)
                || (id == "e3c41b3a84635032b79bf5e0022a0467" && (revision == 3 || revision == 4))
                || (id == "085b0a4ef8c955eaae84acc3c8e9a48c" && (revision == 2 || revision == 3))
                || (id == "e238116d75e54b40926e50b3b2262ef0" && revision >= 6 && revision <= 10)
                || (id == "c9a94e4ea2085c979284b5cf894c1ac9" && revision >= 4 && revision <= 7)
                || (id == "a1ea4b7bb601569cb6fb87c0e6a78ada" && revision >= 3 && revision <= 7)
                || (id == "7906bab0a6065a5e8de2ec6afcc8173e" && revision >= 4 && revision <= 7)
                || (id == "db6e21cb242d54cda2b468a82a828a01" && (revision == 5 || revision == 6))
                || (id == "ce055159667b53cb8e7052ff86b1b26c" && revision == 5);
        }

        /// <summary>传入插件选中的刀版分组。</summary>
        public static System.Collections.Generic.Dictionary<string, object> Build(System.Collections.Generic.Dictionary<string, object> g)
        {
            // Only a dictionary typed parametricTemplate with a template entry is accepted.
            Need(S(g, "type") == "parametricTemplate" && g.ContainsKey("template"), "请选中插件生成的刀版。");
            // 盒中盒不是单一刀版；它需要装配后的排布与承重关系，不能按单盒几何伪装成立。
            Need(!new[] { "boxAssembly", "lidBase", "displayPieces", "rigidBox", "drawerAssembly" }.Any(g.ContainsKey), "此组合结构需要独立的装配规则，请选择已适配的单片刀版。");
            // Stripping "local:" lets local and published copies of a template follow the same
            // rules.
            var t = O(g["template"]); var id = S(t, "id").Replace("local:", "");
            // 手提盒组的 3D 预览只接受 0.5 mm 白卡纸。
            if (new[] { "2dfda37087825ea48a35747297baf55a", "7c8d06c2d1095c329920aa4250256027", "81ca640e817252ba8bcee7830b93298f", "97f84359e23a5ca981f8f0f397989434", "ab0f44a297c856f9b7d9fec70cfdf570", "d46dd94f89995279ba7dee1c73a95093", "d5c82c4624895e5ca10a2119e2585637", "e3c41b3a84635032b79bf5e0022a0467" }.Contains(id))
                Need(Math.Abs(Convert.ToDouble(O(g["dimensions"])["thickness"]) - .5) < 1e-9, "手提盒组 3D 预览使用 0.5 mm 白卡纸。请选择白卡纸方案、将纸厚设为 0.5 mm 后重新生成刀版。");
            // The first matching branch wins: connected bag, hexagonal net, straight tray,
            // extended net, extended tray, then profiles. Only the profile path checks structure
            // mode and thickness range.
            if (IsConnectedBag(id, Convert.ToInt32(t["revision"]))) return BuildConnectedBag(g);
            if (SupportsHexagonalNet(id, Convert.ToInt32(t["revision"]))) return BuildHexagonalNet(g);
            if (id == "b6beed754f0755d493c2284548646ebc" && new[] { 6, 7 }.Contains(Convert.ToInt32(t["revision"]))) return BuildAssemblyTray(g);
            if ((ExtendedNetIds.ContainsKey(id) && (ExtendedNetIds[id] == Convert.ToInt32(t["revision"])
                || (id == "728478b4297149d387cad586bb5dfde5" && Convert.ToInt32(t["revision"]) == 8)
                || (id == "2f8938f7e77e5a8dbbb1019f517b77e7" && Convert.ToInt32(t["revision"]) == 4))) || SupportsExtendedTube(id, Convert.ToInt32(t["revision"])) || (id == "85c777d407e555e888cea96217131b7a" && Convert.ToInt32(t["revision"]) == 3) || (id == "e3c41b3a84635032b79bf5e0022a0467" && new[] { 3, 4 }.Contains(Convert.ToInt32(t["revision"])))) return BuildExtendedNet(g);
            if (SupportsExtendedTray(id, Convert.ToInt32(t["revision"]))) return BuildExtendedNet(g);
            // SingleOrDefault returns null when no profile matches, which Need then reports; it
            // throws if more than one matches.
            var profile = Profiles.SingleOrDefault(p => p.Id == id && p.Revision == Convert.ToInt32(t["revision"]));
            Need(profile != null, "此盒型或修订正在适配中，暂不能生成成型预览。");
            Need(g.ContainsKey("resolved") && profile.Modes.Contains(S(O(g["resolved"]), "structureMode")), "此结构方向需要单独的折叠规则。");
            // The bottom-corrugated family allows up to 3 mm; every other family allows up to 1.5
            // mm.
            double th = Convert.ToDouble(O(g["dimensions"])["thickness"]), maxTh = profile.Family == "bottom-corrugated" ? 3 : 1.5;
            // The range is inclusive, so 0.1 and the maximum pass; NaN and infinity are rejected
            // explicitly.
            Need(!double.IsNaN(th) && !double.IsInfinity(th) && th >= .1 && th <= maxTh, "此结构的 3D 预览支持 0.1–" + maxTh.ToString() + " mm 纸厚。");
            // This one case of template, mode and thickness goes to BuildLegacy, and its result is
            // tagged with a fold profile.
            if (id == TemplateId && S(O(g["resolved"]), "structureMode") == "left" && Math.Abs(th - .5) < 1e-9)
            {
                var result = BuildLegacy(g);
                result["foldProfile"] = "tuck-r17";
                return result;
            }
            return BuildProfile(g, profile, th, null);
        }

        /// <summary>
        /// Any pair that is not two plain pieces of the straight tray template goes to
        /// BuildNetPair. Otherwise the roles, matching lidBase settings, revisions and thicknesses
        /// are checked before both trays are built.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, object> BuildTrayPair(System.Collections.Generic.Dictionary<string, object> baseGeometry, System.Collections.Generic.Dictionary<string, object> lidGeometry, string pairId)
        {
            if (baseGeometry.ContainsKey("boxAssembly") || lidGeometry.ContainsKey("boxAssembly")
                || S(O(baseGeometry["template"]), "id").Replace("local:", "") != "b6beed754f0755d493c2284548646ebc"
                || S(O(lidGeometry["template"]), "id").Replace("local:", "") != "b6beed754f0755d493c2284548646ebc")
                return BuildNetPair(baseGeometry, lidGeometry, pairId);
            Need(!string.IsNullOrWhiteSpace(pairId), "天地盖缺少配对标识。");
            Need(S(baseGeometry, "pairRole") == "底盒" && S(lidGeometry, "pairRole") == "上盖", "天地盖需要配对的底盒和上盖。");
            // The lidBase settings are compared through their serialized JSON text, so both sides
            // must serialize identically.
            Need(baseGeometry.ContainsKey("lidBase") && lidGeometry.ContainsKey("lidBase")
                && Json.Serialize(baseGeometry["lidBase"]) == Json.Serialize(lidGeometry["lidBase"]),
                "天地盖的配对设置不一致。");
            var id = "b6beed754f0755d493c2284548646ebc";
            foreach (var g in new[] { baseGeometry, lidGeometry })
            {
                Need(S(g, "type") == "parametricTemplate" && g.ContainsKey("template"), "天地盖需要插件生成的配对刀版。");
                var t = O(g["template"]);
                Need(S(t, "id").Replace("local:", "") == id && new[] { 6, 7 }.Contains(Convert.ToInt32(t["revision"])), "此天地盖结构正在适配中，请使用已验证的直耳回折式修订。");
            }
            var thick = Convert.ToDouble(O(baseGeometry["dimensions"])["thickness"]);
            var lidThick = Convert.ToDouble(O(lidGeometry["dimensions"])["thickness"]);
            Need(thick >= .1 && thick <= 1.5 && lidThick >= .1 && lidThick <= 1.5, "天地盖预览支持 0.1–1.5 mm 纸厚。");
            var baseDim = O(baseGeometry["dimensions"]); var lidDim = O(lidGeometry["dimensions"]);
            // The clearance per side is (lid width − base width − both thicknesses) / 2; lid 104,
            // base 100 and 0.5 mm each give 1.5.
            var lateralGap = (Convert.ToDouble(lidDim["width"]) - Convert.ToDouble(baseDim["width"]) - thick - lidThick) / 2;
            var frontGap = (Convert.ToDouble(lidDim["length"]) - Convert.ToDouble(baseDim["length"]) - thick - lidThick) / 2;
            Need(lateralGap > .01 && frontGap > .01, "天地盖的盖底侧向间距不足，请检查配对参数。");
            var baseModel = BuildAssemblyTray(baseGeometry); var lidModel = BuildAssemblyTray(lidGeometry);
            // lidX = −(100 + 104) / 2 = −102 for those lengths. lidZ drops the lid by the base
            // height plus the base thickness.
            var lidX = -(Convert.ToDouble(baseDim["length"]) + Convert.ToDouble(lidDim["length"])) / 2;
            var lidZ = -Convert.ToDouble(baseDim["height"]) - thick;
            // The last four matrix entries hold the translation. The lid's matrix negates its
            // second and third axes and puts lidX and lidZ in the second and third translation
            // slots; the base uses the identity.
            return new System.Collections.Generic.Dictionary<string, object> {
                {"schema","dieline-preview-3d-pair/1"},{"pairId",pairId},{"units","mm"},
                {"widthGap",lateralGap},{"lengthGap",frontGap},
                {"components",new object[]{
                    new System.Collections.Generic.Dictionary<string,object>{{"role","base"},{"geometryHash",baseModel["geometryHash"]},
                        {"rootTransform",new double[]{1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1}},{"model",baseModel}},
                    new System.Collections.Generic.Dictionary<string,object>{{"role","lid"},{"geometryHash",lidModel["geometryHash"]},
                        {"rootTransform",new double[]{1,0,0,0,0,-1,0,0,0,0,-1,0,0,lidX,lidZ,1}},{"model",lidModel}}
                }}};
        }

        /// <summary>
        /// Revisions 6 and 7 of the straight tray use BuildProfile with a fixed profile. Any other
        /// template must pass SupportsExtendedTray and is built as an extended net.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, object> BuildAssemblyTray(System.Collections.Generic.Dictionary<string, object> geometry)
        {
            var t = O(geometry["template"]); var id = S(t, "id").Replace("local:", "");
            if (id == "b6beed754f0755d493c2284548646ebc" && new[] { 6, 7 }.Contains(Convert.ToInt32(t["revision"]))) return BuildProfile(geometry, new Profile(id, Convert.ToInt32(t["revision"]), "tray-straight", 21, "base", new[] { "" }), Convert.ToDouble(O(geometry["dimensions"])["thickness"]), null);
            Need(SupportsExtendedTray(id, Convert.ToInt32(t["revision"])), "此组合中的内盒或盖片需要对应的装配修订。");
            return BuildExtendedNet(geometry);
        }

        /// <summary>按组合件角色构建单个部件的预览。</summary>
        internal static System.Collections.Generic.Dictionary<string, object> BuildWindowPart(System.Collections.Generic.Dictionary<string, object> geometry)
        {
            // Geometry without assembly markers goes through the ordinary Build checks.
            if (!geometry.ContainsKey("boxAssembly") && !geometry.ContainsKey("lidBase")) return Build(geometry);
            var role = S(geometry, "pairRole");
            // The base box, lid and inner box roles are built as trays.
            if (role == "底盒" || role == "上盖" || role == "内盒") return BuildAssemblyTray(geometry);
            // 其余组合件去掉装配信息后按单片构建，指纹仍取整块刀版。
            var flat = new System.Collections.Generic.Dictionary<string, object>(geometry);
            flat.Remove("boxAssembly"); flat.Remove("lidBase");
            // The shallow copy drops only the two assembly keys, while the hash is taken from the
            // full geometry, so assembly changes still change it.
            var r = Build(flat); r["geometryHash"] = Fingerprint(geometry); return r;
        }
    }
}
