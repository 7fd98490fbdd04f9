/*
 * Builds 3D fold-preview nets for box templates chosen by template id, turning flat dieline
 * geometry into a tree of hinged faces. BuildExtendedNet sends certain ids to dedicated builders
 * and handles the rest on a shared path. On that path PrepareNetTopology yields material regions,
 * BuildProfile turns them into faces around a root point, and family and template Configure steps
 * then adjust the result. The hexagonal, sloped-roof and steel-liner builders clean every face
 * contour with CleanAssemblyRing and set hinge start/end values themselves. MergeNetCorners edits
 * the region list in place before profiling, and topology outputs are copied onto the result as
 * display data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline
{
    public static partial class Preview3DModel
    {
        /// <summary>
        /// Treats each region whose area is below thickness² as a corner (thickness 0.5 gives a
        /// 0.25 threshold) and joins it to the larger region it shares the longest edge with. It
        /// removes both sources, appends the joined piece and records the pair in merges. A region
        /// whose area equals the threshold exactly is neither a corner nor a host.
        /// </summary>
        private static void MergeNetCorners(List<Dictionary<string, object?>> regions, double thickness, List<Dictionary<string, object?>> merges)
        {
            // The corners are copied into an array first because regions is modified inside the
            // loop. Hosts are searched in the live list, so a piece appended by an earlier merge
            // can serve as host for a later corner.
            foreach (var corner in regions.Where(r => Convert.ToDouble(r["area"]) < thickness * thickness).ToArray())
            {
                var ring = A(O(A(corner["cut"])[0])["points"]).Select(P).ToArray();
                Dictionary<string, object?>? host = null; double[][]? outer = null; double hostLength = 0;
                foreach (var candidate in regions.Where(r => Convert.ToDouble(r["area"]) > thickness * thickness))
                {
                    var points = A(O(A(candidate["cut"])[0])["points"]).Select(P).ToArray();
                    for (var i = 0; i < ring.Length; i++)
                    {
                        for (var j = 0; j < points.Length; j++)
                        {
                            var length = Length(ring[i], ring[(i + 1) % ring.Length]);
                            // A shared edge runs in opposite directions on the two rings: ring[i]
                            // matches points[j+1] and ring[i+1] matches points[j], within 0.00001.
                            // The strict > keeps the first edge found when lengths tie.
                            if (length > hostLength && Length(ring[i], points[(j + 1) % points.Length]) <= 0.00001 && Length(ring[(i + 1) % ring.Length], points[j]) <= 0.00001)
                            {
                                host = candidate; hostLength = length;
                                // Splices the rings: all corner vertices from ring[i+1] round to
                                // ring[i], then host vertices points[j+2] through points[j-1],
                                // dropping points[j] and points[j+1], which duplicate the shared
                                // edge ends. Example: a 3-vertex corner joined to a 4-vertex host
                                // gives 3 + 2 = 5 vertices.
                                outer = Enumerable.Range(0, ring.Length).Select(k => ring[(i + 1 + k) % ring.Length]).Concat(Enumerable.Range(1, points.Length - 2).Select(k => points[(j + 1 + k) % points.Length])).ToArray();
                            }
                        }
                    }
                }
                // A corner that shares no reversed edge with any larger region fails this check.
                Need(host != null, "端部材料需要与相邻盒面连续连接。");
                var area = Convert.ToDouble(host!["area"]) + Convert.ToDouble(corner["area"]);
                var rings = new[] { outer! }.Concat(A(host["cut"]).Skip(1).Select(O).Select(c => A(c["points"]).Select(P).ToArray())).ToArray();
                // The rings' RingArea values must sum to host area plus corner area within 1e-6,
                // so a splice that changes the enclosed material is rejected.
                Need(Math.Abs(rings.Sum(RingArea) - area) < 1e-6, "端部合并需要保持材料面积。");
                // Copies every host entry, then replaces area and cut, marking each ring closed.
                var merged = new Dictionary<string, object?>(host) { ["area"] = area, ["cut"] = rings.Select(r => (object)new Dictionary<string, object?> { ["closed"] = true, ["points"] = r }).ToArray() };
                var vertices = rings.SelectMany(r => r).ToArray();
                // Bounds are ordered minX, minY, maxX, maxY over the vertices of all rings.
                merged["bounds"] = new[] { vertices.Min(p => p[0]), vertices.Min(p => p[1]), vertices.Max(p => p[0]), vertices.Max(p => p[1]) };
                regions.Remove(host); regions.Remove(corner); regions.Add(merged);
                merges.Add(new Dictionary<string, object?> { ["sources"] = new[] { host, corner }, ["piece"] = merged });
            }
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true for the first id only at revision 2,
        /// and for the second id at revisions 3 to 5 inclusive.
        /// </summary>
        private static bool SupportsHexagonalNet(string id, int revision) => id == "20d78b6fb1dd5f89af1bbecf0253cd12" && revision == 2 || id == "30211229201e5307a68fe4779b373a64" && revision >= 3 && revision <= 5;
        private static Dictionary<string, object?> BuildHexagonalNet(Dictionary<string, object?> geometry)
        {
            var template = O(geometry["template"]); var id = S(template, "id").Replace("local:", "");
            var topology = PrepareNetTopology(geometry, false);
            var regions = A(topology["regions"]).Select(O).ToList();
            // Any id other than the first uses the second pair of lid crease ids.
            var lidCreases = id == "20d78b6fb1dd5f89af1bbecf0253cd12" ? new[] { "blank_s45p0/0", "blank_s88p0/0" } : new[] { "blank_s22p0/0", "blank_s67p0/0" };
            // A crease point stored as a dictionary contributes its "a" entry; other entries are
            // used as they are. Exactly four points are required, for example two creases with two
            // points each.
            var points = A(geometry["crease"]).Select(O).Where(c => lidCreases.Contains(S(c, "id"))).SelectMany(c => A(c["points"]).Select(n => P(n is Dictionary<string, object?> ? O(n)["a"] : n))).ToArray();
            Need(points.Length == 4, "六棱柱盒需要完整的上下盖连接压痕。");
            // The root point is the mean of those four crease points, which lies between the two
            // lid creases.
            var profile = new Profile(id, Convert.ToInt32(template["revision"]), "net-hexagon", regions.Count, "base", new[] { "" }) { RootPoint = new[] { points.Average(p => p[0]), points.Average(p => p[1]) } };
            // Passes a shallow copy of geometry whose faces list holds only the first face.
            var result = BuildProfile(new Dictionary<string, object?>(geometry) { ["faces"] = new object?[] { A(geometry["faces"])[0] } }, profile, Convert.ToDouble(O(geometry["dimensions"])["thickness"]), regions);
            var faces = A(result["faces"]).Select(O).ToArray(); var faceById = faces.ToDictionary(f => S(f, "id")); var height = Convert.ToDouble(O(result["dimensions"])["height"]); var length = Convert.ToDouble(O(result["dimensions"])["length"]);
            foreach (var face in faces)
            {
                face["contours"] = A(face["contours"]).Select(A).Select(r => CleanAssemblyRing(r.Select(P).ToList()).ToArray()).ToArray();
                if (face["hinge"] == null) face["role"] = "body";
                else
                {
                    var h = O(face["hinge"]); var a = P(h["a"]); var b = P(h["b"]); var angle = Convert.ToDouble(h["angle"]);
                    var all = A(face["contours"]).SelectMany(A).Select(P).ToArray(); var width = all.Max(p => p[0]) - all.Min(p => p[0]);
                    // A hinge counts as gluing when it is vertical (x within 0.001) and longer
                    // than 0.7 × height. With height 100, a vertical hinge of 80 qualifies, and
                    // the face becomes glue only if its contour width is under 0.7 × length.
                    var gluing = Math.Abs(a[0] - b[0]) < 0.001 && Length(a, b) > height * 0.7;
                    // A tongue is recognised by reading its parent's role from faceById. This role
                    // is only set inside this loop, so the parent must come earlier in faces. The
                    // indexer also throws if the parent id is absent.
                    var role = gluing ? width < length * 0.7 ? "glue" : "body" : lidCreases.Contains(S(h, "creaseId")) ? "hex-lid" : S(faceById[S(face, "parent")], "role") == "hex-lid" ? "hex-tongue" : "hex-flap";
                    // The gluing fold is reduced to two thirds, so 90 becomes 60.
                    if (gluing) angle *= 2.0 / 3.0;
                    face["role"] = role; h["angle"] = angle;
                    // These start/end pairs order the motion: gluing 0–0.35, flaps 0.36–0.58,
                    // tongues 0.42–0.62 and lids 0.65–1.
                    h["start"] = gluing ? 0.0 : role == "hex-lid" ? 0.65 : role == "hex-tongue" ? 0.42 : 0.36;
                    h["end"] = gluing ? 0.35 : role == "hex-lid" ? 1.0 : role == "hex-tongue" ? 0.62 : 0.58;
                }
            }
            // Requires exactly 19 classified faces: 6 body (unhinged faces plus wide gluing
            // faces), 1 glue, 2 lids, 4 tongues and 6 flaps.
            Need(faces.Count(f => S(f, "role") == "body") == 6 && faces.Count(f => S(f, "role") == "glue") == 1 && faces.Count(f => S(f, "role") == "hex-lid") == 2 && faces.Count(f => S(f, "role") == "hex-tongue") == 4 && faces.Count(f => S(f, "role") == "hex-flap") == 6, "六棱柱盒需要六壁、粘口、上下盖、四片斜向插翼及六片防尘翼。");
            result["geometryHash"] = Fingerprint(geometry); result["displayCreaseExtensions"] = topology["extensions"]; result["outsideCutRegions"] = topology["outsideCutRegions"]; result["cutOutRegions"] = topology["cutouts"]; result["foldProfile"] = "net-hexagon";
            return result;
        }
        private static Dictionary<string, object?> BuildExtendedNet(Dictionary<string, object?> geometry)
        {
            // These ids are dispatched before any topology is computed, so none of the shared
            // steps below run for them.
            if (S(O(geometry["template"]), "id").Replace("local:", "") == "97f84359e23a5ca981f8f0f397989434") return BuildSlopedRoofNet(geometry);
            if (S(O(geometry["template"]), "id").Replace("local:", "") == "f01e7d1c0cb0501f97955f127bf5a6bc") return BuildSteelLinerNet(geometry);
            if (S(O(geometry["template"]), "id").Replace("local:", "") == "1b881ffa176d55d6b0933eb4519486a2") return BuildRingLockNet(geometry);
            if (S(O(geometry["template"]), "id").Replace("local:", "") == "69f5bb8abd6c5a02a7a6f527a5e2a71f") return BuildSlottedBag(geometry);
            var topology = PrepareNetTopology(geometry, false);
            var template = O(geometry["template"]);
            var thickness = Convert.ToDouble(O(geometry["dimensions"])["thickness"]);
            var regions = A(topology["regions"]).Select(O).ToList();
            var profile = new Profile(S(template, "id").Replace("local:", ""), Convert.ToInt32(template["revision"]), "net-mailer", regions.Count, "base", new[] { S(O(geometry["resolved"]), "structureMode") }) { RootPoint = P(topology["rootPoint"]) };
            // For these six templates the topology root point is replaced by (length / 2, height /
            // 2) from the dimensions.
            if (new[] { "bde82dfec7455fb895835590b6500990", "c5386136dce55a5b9e10f3faaadb584f", "d46dd94f89995279ba7dee1c73a95093", "81ca640e817252ba8bcee7830b93298f", "7c8d06c2d1095c329920aa4250256027", "2dfda37087825ea48a35747297baf55a" }.Contains(S(template, "id").Replace("local:", "")))
                profile.RootPoint = new[] { Convert.ToDouble(O(geometry["dimensions"])["length"]) / 2.0, Convert.ToDouble(O(geometry["dimensions"])["height"]) / 2.0 };
            var result = BuildProfile(new Dictionary<string, object?>(geometry) { ["faces"] = new object?[] { A(geometry["faces"])[0] } }, profile, thickness, regions);
            // Exactly one family step runs: tube, then tray, otherwise mailer. The
            // template-specific steps below then run on top of it in the order written.
            if (ExtendedTubeIds.ContainsKey(S(result, "templateId"))) ConfigureTube(result, O(geometry["resolved"]));
            else if (ExtendedTrayIds.ContainsKey(S(result, "templateId"))) ConfigureTray(result);
            else ConfigureMailer(result);
            if (S(result, "templateId") == "85c777d407e555e888cea96217131b7a") ConfigureSlottedCarton(result);
            if (S(result, "templateId") == "c15257fe7ee95a5aaf93c0f864d6e840") ConfigureHalfCarton(result);
            if (S(result, "templateId") == "bde82dfec7455fb895835590b6500990") ConfigureRimCarton(result, geometry);
            if (S(result, "templateId") == "c5386136dce55a5b9e10f3faaadb584f") ConfigureSnapCarton(result);
            if (S(result, "templateId") == "111c6cde67d0419bbde504f82e8424f8") ConfigureLiner(result, geometry);
            if (S(result, "templateId") == "d46dd94f89995279ba7dee1c73a95093") ConfigureOpposedCarton(result, geometry);
            if (new[] { "81ca640e817252ba8bcee7830b93298f", "7c8d06c2d1095c329920aa4250256027", "2dfda37087825ea48a35747297baf55a" }.Contains(S(result, "templateId"))) ConfigureSunkenGift(result, geometry);
            result["geometryHash"] = Fingerprint(geometry); result["displayCreaseExtensions"] = topology["extensions"]; result["displayCutConnections"] = topology["cutConnections"];
            result["cutOutRegions"] = topology["cutouts"]; result["outsideCutRegions"] = topology["outsideCutRegions"]; result["displayPartitions"] = topology["partitions"];
            // Material merges are exposed only for these fold profiles, which are read after all
            // Configure steps have run.
            if (S(result, "foldProfile") == "net-handle" || S(result, "foldProfile") == "net-slotted-carton" || S(result, "foldProfile") == "net-half-slotted" || S(result, "foldProfile") == "net-rim-snap" || S(result, "foldProfile") == "net-slotted-snap") result["displayMaterialMerges"] = topology["merges"];
            return result;
        }
        private static Dictionary<string, object?> BuildSlopedRoofNet(Dictionary<string, object?> geometry)
        {
            var template = O(geometry["template"]); var values = O(geometry["resolved"]); var dimensions = O(geometry["dimensions"]);
            // The topology is built from a copy whose height is replaced by the BW_TopLevel value;
            // the original dimensions are left as they are.
            var topology = PrepareNetTopology(new Dictionary<string, object?>(geometry) { ["dimensions"] = new Dictionary<string,object?>(dimensions){["height"]=values["BW_TopLevel"]} }, true);
            var regions = A(topology["regions"]).Select(O).ToList(); var merges = new List<Dictionary<string, object?>>();
            // The corner threshold is fixed at 0.5 rather than the sheet thickness, so corners are
            // regions under 0.25 in area.
            MergeNetCorners(regions, 0.5, merges);
            var thickness = Convert.ToDouble(dimensions["thickness"]);
            // The count is checked after merging, so 25 is the number of regions left once corners
            // are absorbed.
            Need(regions.Count == 25, "斜顶盒需要完整的盒壁、斜肩、回折条、双插舌、扣底和粘口。");
            var profile = new Profile("97f84359e23a5ca981f8f0f397989434", Convert.ToInt32(template["revision"]), "net-bag", 25, "base", new[] { "" }) { RootPoint = P(topology["rootPoint"]) };
            var result = BuildProfile(new Dictionary<string, object?>(geometry) { ["faces"] = new object?[] { A(geometry["faces"])[0] } }, profile, thickness, regions);
            ConfigureTube(result, null);
            foreach (var face in A(result["faces"]).Select(O))
                face["contours"] = A(face["contours"]).Select(A).Select(r => CleanAssemblyRing(r.Select(P).ToList()).ToArray()).ToArray();
            result["foldProfile"] = "net-sloped-roof"; result["geometryHash"] = Fingerprint(geometry);
            // Copies these resolved parameters by name; the dictionary indexer throws if any of
            // them is missing from values.
            result["slopedFold"] = new[] { "BW_TopLevel", "BW_SlopeRun", "BW_SlopeRise", "P117", "P119", "P121", "TopNeckLength", "TopReturnBand", "TopSlotWidth", "BottomTongueHeight" }.ToDictionary(k => k, k => values[k]);
            result["displayCreaseExtensions"] = topology["extensions"]; result["displayCutConnections"] = topology["cutConnections"]; result["cutOutRegions"] = topology["cutouts"]; result["outsideCutRegions"] = topology["outsideCutRegions"]; result["displayPartitions"] = topology["partitions"]; result["displayMaterialMerges"] = topology["merges"];
            return result;
        }
        private static Dictionary<string, object?> BuildSteelLinerNet(Dictionary<string, object?> geometry)
        {
            var topology = PrepareNetTopology(geometry, true);
            var template = O(geometry["template"]);
            var regions = A(topology["regions"]).Select(O).ToList(); var merges = new List<Dictionary<string, object?>>();
            // Uses the same fixed 0.5 corner threshold as the sloped-roof net; the 16-region check
            // below counts regions after merging.
            MergeNetCorners(regions, 0.5, merges);
            var thickness = Convert.ToDouble(O(geometry["dimensions"])["thickness"]);
            Need(regions.Count == 16, "钢钉盒需要完整的盒壁、内衬、双端盖、插舌和粘口。");
            var profile = new Profile("f01e7d1c0cb0501f97955f127bf5a6bc", Convert.ToInt32(template["revision"]), "net-bag", 16, "base", new[] { "" }) { RootPoint = P(topology["rootPoint"]) };
            var result = BuildProfile(new Dictionary<string, object?>(geometry) { ["faces"] = new object?[] { A(geometry["faces"])[0] } }, profile, thickness, regions);
            ConfigureTube(result, null);
            foreach (var face in A(result["faces"]).Select(O))
            {
                face["contours"] = A(face["contours"]).Select(A).Select(r => CleanAssemblyRing(r.Select(P).ToList()).ToArray()).ToArray();
                if (face["hinge"] != null)
                {
                    // Hinges whose crease is not listed below keep the default 0.35–0.55 window.
                    var hinge = O(face["hinge"]); var crease = S(hinge, "creaseId"); var start = 0.35; var end = 0.55;
                    // This crease gets angle 0 with a full 0–1 window, so that joint never rotates
                    // in the preview.
                    if (crease == "cad56_0/0") { hinge["angle"] = 0; start = 0; end = 1; }
                    else if (crease == "cad57_0/0") { start = 0; end = 0.15; }
                    else if (crease == "cad54_0/0") { start = 0.10; end = 0.25; }
                    else if (crease == "cad55_0/0") { start = 0.15; end = 0.35; }
                    else if (crease == "cad61_0/0" || crease == "cad52_0/0") { start = 0.55; end = 0.70; }
                    else if (crease == "cad58_0/0" || crease == "cad62_0/0") { start = 0.65; end = 0.82; }
                    else if (crease == "cad53_0/0") { start = 0.82; end = 0.90; }
                    else if (crease == "cad59_0/0") { start = 0.70; end = 0.85; }
                    else if (crease == "cad60_0/0") { start = 0.90; end = 1; }
                    // The listed windows run roughly from the 0–0.15 crease up to the 0.90–1
                    // crease, staggering the folds; some windows overlap.
                    hinge["start"] = start; hinge["end"] = end;
                }
            }
            result["foldProfile"] = "net-steel-liner";
            result["geometryHash"] = Fingerprint(geometry);
            result["displayCreaseExtensions"] = topology["extensions"]; result["displayCutConnections"] = topology["cutConnections"]; result["cutOutRegions"] = topology["cutouts"]; result["outsideCutRegions"] = topology["outsideCutRegions"]; result["displayPartitions"] = topology["partitions"]; result["displayMaterialMerges"] = topology["merges"];
            return result;
        }
    }
}
