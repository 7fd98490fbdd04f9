/*
 * Builds the fold topology for a 3D preview of a dieline net from a geometry dictionary holding
 * the template, dimensions, cut paths and crease paths. Two-point creases are first lengthened to
 * the nearest cut or crease line, and one template also gets short connector cuts.
 * TemplateEngine.ArtworkRegions then runs twice: once with creases, which gives the panels, and
 * once with cuts only, which gives the material outlines used to sort panels into shown, outside
 * and slot regions. Template-specific splits and corner merges follow. Last, the panel matching
 * the box dimensions is found, and its centre or a template-specific point becomes the root point.
 */
using System;
using System.Linq;

namespace Rensarel.ParametricDieline
{
    public static partial class Preview3DModel
    {
        private static System.Collections.Generic.Dictionary<string, object> PrepareNetTopology(System.Collections.Generic.Dictionary<string, object> geometry, bool completeMaterial = false)
        {
            var template = O(geometry["template"]);
            var thickness = System.Convert.ToDouble(O(geometry["dimensions"])["thickness"]);
            // Each template flag compares the template id, with any "local:" prefix stripped,
            // against fixed ids; a match on this one also forces completeMaterial on.
            var materialCarton = S(template, "id").Replace("local:", "") == "d5c82c4624895e5ca10a2119e2585637";
            completeMaterial |= materialCarton;
            var opposedCarton = S(template, "id").Replace("local:", "") == "d46dd94f89995279ba7dee1c73a95093";
            var sunkenCarton = new[] { "81ca640e817252ba8bcee7830b93298f", "7c8d06c2d1095c329920aa4250256027", "2dfda37087825ea48a35747297baf55a" }.Contains(S(template, "id").Replace("local:", ""));
            var foldedCarton = opposedCarton || new[] { "85c777d407e555e888cea96217131b7a", "c15257fe7ee95a5aaf93c0f864d6e840", "bde82dfec7455fb895835590b6500990", "c5386136dce55a5b9e10f3faaadb584f" }.Contains(S(template, "id").Replace("local:", ""));
            // True when completeMaterial is set, when either of two ids is at revision 5, or when
            // the first of them is at revision 6.
            var solidHandle = completeMaterial || ((S(template, "id").Replace("local:", "") == "e3c41b3a84635032b79bf5e0022a0467" || S(template, "id").Replace("local:", "") == "2f8938f7e77e5a8dbbb1019f517b77e7") && System.Convert.ToInt32(template["revision"]) == 5)
                || (S(template, "id").Replace("local:", "") == "e3c41b3a84635032b79bf5e0022a0467" && System.Convert.ToInt32(template["revision"]) == 6);
            // completeHandle covers every solidHandle case and more; it is passed to
            // ArtworkRegions and also gates the cutout filter and the corner merge below.
            var completeHandle = solidHandle || foldedCarton || sunkenCarton || S(template, "id").Replace("local:", "") == "111c6cde67d0419bbde504f82e8424f8";
            var datumLockCarton = S(template, "id").Replace("local:", "") == "97f84359e23a5ca981f8f0f397989434";
            // Folded and datum-lock cartons accept 0.1–5 mm board; every other template accepts
            // 0.1–3 mm, and Need fails outside that range.
            var maximumNetThickness = foldedCarton || datumLockCarton ? 5 : 3;
            Need(thickness >= 0.1 && thickness <= maximumNetThickness, $"此盒型预览支持 0.1–{maximumNetThickness} mm 纸厚。");
            var cut = A(geometry["cut"]).Select(O).ToArray();
            var creases = A(geometry["crease"]).Select(O).ToArray();
            var source = new System.Collections.Generic.List<double[][]>();
            // Every straight segment of every cut and crease path is collected as a possible stop
            // for crease extension; for closed paths the loop runs one step further, so 4 points
            // give segments 0-1, 1-2, 2-3 and 3-0.
            foreach (var item in cut.Concat(creases))
            {
                var points = A(item["points"]).Select(node => P(node is System.Collections.Generic.Dictionary<string, object> value ? O(value)["a"] : node)).ToArray();
                for (var index = 1; index < points.Length + (item.ContainsKey("closed") && System.Convert.ToBoolean(item["closed"]) ? 1 : 0); index++)
                {
                    source.Add(new[] { points[index - 1], points[index % points.Length] });
                }
            }
            var creaseLines = new System.Collections.Generic.List<object>();
            var originalCreases = new System.Collections.Generic.List<object>();
            foreach (var crease in creases)
            {
                var points = A(crease["points"]).Select(node => P(node is System.Collections.Generic.Dictionary<string, object> value ? O(value)["a"] : node)).ToArray();
                // Only straight two-point creases are extended; any other crease passes through
                // unchanged.
                if (points.Length != 2)
                {
                    creaseLines.Add(crease);
                    continue;
                }
                var length = Length(points[0], points[1]);
                // A crease under 0.005 long is kept as is, because dividing by its length would
                // give an unstable direction.
                if (length < 0.005)
                {
                    creaseLines.Add(crease);
                    continue;
                }
                var tips = points.Select(p => p.ToArray()).ToArray();
                for (var index = 0; index < 2; index++)
                {
                    var point = points[index];
                    // Unit vector pointing out of this endpoint, away from the other endpoint.
                    var direction = new[] { (point[0] - points[1 - index][0]) / length, (point[1] - points[1 - index][1]) / length };
                    var extension = double.PositiveInfinity;
                    foreach (var line in source)
                    {
                        var edge = new[] { line[1][0] - line[0][0], line[1][1] - line[0][1] };
                        // Ray against segment intersection. The denominator is the cross product
                        // of the ray and the edge, and a value near zero means they are parallel.
                        // This also skips the crease's own segment in source.
                        var denominator = direction[0] * edge[1] - direction[1] * edge[0];
                        if (System.Math.Abs(denominator) < 1e-7)
                        {
                            continue;
                        }
                        var delta = new[] { line[0][0] - point[0], line[0][1] - point[1] };
                        // Because direction is a unit vector, hit is the distance along the ray
                        // and overlap is the position along the edge from 0 to 1. Example:
                        // endpoint (0,0), direction (1,0), cut from (3,-1) to (3,1) gives a
                        // denominator of 2, hit 3 and overlap 0.5, so the tip moves to (3,0).
                        var hit = (delta[0] * edge[1] - delta[1] * edge[0]) / denominator;
                        var overlap = (delta[0] * direction[1] - delta[1] * direction[0]) / denominator;
                        if (hit >= -0.002 && overlap >= -1e-5 && overlap <= 1.00001)
                        {
                            // A hit slightly behind the endpoint is clamped to 0, so a line
                            // already touching the end blocks any extension.
                            extension = System.Math.Min(extension, System.Math.Max(0, hit));
                        }
                    }
                    // The tip moves only if the nearest hit is more than 0.002 away and no farther
                    // than max(5, 3 × thickness), which is 5 at 1 mm and 6 at 2 mm; with no hit at
                    // all, infinity fails the test.
                    if (extension > 0.002 && extension <= System.Math.Max(5, thickness * 3))
                    {
                        tips[index] = new[] { point[0] + direction[0] * extension, point[1] + direction[1] * extension };
                    }
                }
                // The crease dictionary is copied with the new points, so the input geometry keeps
                // its original coordinates.
                creaseLines.Add(new System.Collections.Generic.Dictionary<string, object>(crease) { ["points"] = tips });
                // An extension is recorded only when one of the ends actually moved by more than
                // 0.002.
                if (Length(tips[0], points[0]) > 0.002 || Length(tips[1], points[1]) > 0.002)
                {
                    originalCreases.Add(new System.Collections.Generic.Dictionary<string, object> { ["creaseId"] = crease["id"], ["original"] = points, ["display"] = tips });
                }
            }
            var extendedCuts = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            // For this template only, each fixed pair of cut ids is joined by a new open two-point
            // cut between the closest pair of their points.
            if (S(O(geometry["template"]), "id").Replace("local:", "") == "f7626431d77c5dfb8093aa55cb407ce7") foreach (var pair in new[] {
                new[] { "blank_s75p0/0", "blank_s84p0/1" },
                new[] { "blank_s76p0/0", "blank_s82p0/0" } })
            {
                // Single throws if either id is missing or appears twice.
                var roundedWing = cut.Single(c => S(c, "id") == pair[0]);
                var innerDoor = cut.Single(c => S(c, "id") == pair[1]);
                var connection = A(roundedWing["points"]).Select(n => P(n is System.Collections.Generic.Dictionary<string, object> value ? O(value)["a"] : n))
                    .SelectMany(a => A(innerDoor["points"]).Select(n => P(n is System.Collections.Generic.Dictionary<string, object> value ? O(value)["a"] : n)).Select(b => new { A = a, B = b, Distance = Length(a, b) }))
                    .OrderBy(p => p.Distance).First();
                // The joined points must be under 0.6 apart and level within 0.002 in y; otherwise
                // Need fails.
                Need(connection.Distance < 0.6 && System.Math.Abs(connection.A[1] - connection.B[1]) < 0.002, "撕条拉手的外缘连接点需要重新核对。");
                // Ids are numbered from the list count, giving display-grip-0 and display-grip-1.
                extendedCuts.Add(new System.Collections.Generic.Dictionary<string, object> { ["id"] = "display-grip-" + extendedCuts.Count, ["closed"] = false, ["points"] = new[] { connection.A, connection.B }, ["sourceIds"] = pair });
            }
            var allCuts = cut.Concat(extendedCuts).ToArray();
            // Panels come from the cuts plus the extended creases; foldJunctions is removed from
            // this copy only.
            var completeGeometry = new System.Collections.Generic.Dictionary<string, object>(geometry) { ["cut"] = allCuts, ["crease"] = creaseLines.ToArray() };
            completeGeometry.Remove("foldJunctions");
            var regions = A(((System.Collections.Generic.Dictionary<string, object>)TemplateEngine.ArtworkRegions(completeGeometry, completeHandle))["regions"]).Select(O).ToList();
            // With no creases, the cut-only pass yields material outlines. Each region's cut
            // contours become a domain, where the first ring is the outer boundary and the rest
            // are holes.
            var artworkGeometry = new System.Collections.Generic.Dictionary<string, object>(geometry) { ["cut"] = allCuts, ["crease"] = new object[0] };
            artworkGeometry.Remove("foldJunctions");
            var artworkTopology = A(((System.Collections.Generic.Dictionary<string, object>)TemplateEngine.ArtworkRegions(artworkGeometry))["regions"]).Select(O).ToArray();
            double[][][] regionDomain(System.Collections.Generic.Dictionary<string, object> region) => A(region["cut"]).Select(O).Select(contour => A(contour["points"]).Select(P).ToArray()).ToArray();
            var domains = artworkTopology.Select(regionDomain).ToArray();
            // A region is shown when a point inside it lies in some cut-only material domain and
            // in none of that domain's holes.
            bool displayOutline(System.Collections.Generic.Dictionary<string, object> region)
            {
                var sample = NetInteriorPoint(A(O(A(region["cut"])[0])["points"]).Select(P).ToArray());
                return domains.Any(domain => Contains(domain[0], sample[0], sample[1]) && !domain.Skip(1).Any(hole => Contains(hole, sample[0], sample[1])));
            }
            // All panel regions are kept in displayCuts, so after filtering, Except leaves the
            // panels whose sample falls outside all material (dictionary reference equality);
            // these are returned as outsideCutRegions.
            var displayCuts = regions.ToArray();
            regions = regions.Where(displayOutline).ToList();
            var solidRegions = displayCuts.Except(regions).ToArray();
            var partitions = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            // For this template there must be exactly one cut-only outline. That outline replaces
            // the panels and is passed with the listed cut ids to SplitDisplayRegions, along with
            // the partitions list that is returned.
            if (S(template, "id").Replace("local:", "") == "dcf91b27641c5bb3bba59830a630aed4")
            {
                Need(artworkTopology.Length == 1, "直耳开槽天地盖需要连续的材料轮廓。");
                regions = artworkTopology.ToList();
                SplitDisplayRegions(regions, geometry, new[]
                {
                    "cad5_0/0", "cad47_0/0", "cad6_0/0", "cad48_0/0", "cad7_0/0",
                    "cad49_0/0", "cad0_0/0", "cad84_0/0", "cad3_0/0", "cad87_0/0",
                    "cad4_0/0", "cad88_0/0", "cad1_0/0", "cad85_0/0", "cad43_0/0",
                    "cad93_0/0", "cad2_0/0", "cad86_0/0", "cad44_0/0", "cad94_0/0"
                }, partitions);
            }
            // Same replacement for this template, with its own id list and without the
            // single-outline check.
            if (S(template, "id").Replace("local:", "") == "057cb816ef8e52feb67a4f37cedfb274")
            {
                regions = artworkTopology.ToList();
                SplitDisplayRegions(regions, geometry, new[]
                {
                    "cad12_0/0", "cad13_0/0", "cad14_0/0", "cad15_0/0", "cad17_0/0",
                    "cad34_0/0", "cad16_0/0", "cad33_0/0", "cad18_0/0", "cad35_0/0"
                }, partitions);
            }
            // Only the original cuts are flattened; the connector cuts added above are not part of
            // the slot test.
            var cutSegments = FlattenNetCuts(cut);
            var cutouts = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            // The loop walks a copy because matching slots are removed from regions inside it.
            foreach (var region in regions.ToArray())
            {
                P(region["bounds"]);
                // Slot candidates must be at most a quarter of the largest remaining area.
                // Example: with a largest area of 4000, a region of 1200 is above 1000 and
                // skipped. The maximum is recomputed on each pass as regions shrinks.
                if (System.Convert.ToDouble(region["area"]) > regions.Max(r => System.Convert.ToDouble(r["area"])) / 4) continue;
                var ring = A(O(A(region["cut"])[0])["points"]).Select(P).ToArray();
                // With completeHandle, a region lying inside the material stays a panel; only
                // regions outside it can become cutouts.
                if (completeHandle)
                {
                    var sample = NetInteriorPoint(ring);
                    if (domains.Any(domain => Contains(domain[0], sample[0], sample[1]) && !domain.Skip(1).Any(hole => Contains(hole, sample[0], sample[1]))))
                    {
                        continue;
                    }
                }
                // A ring counts as a closed slot when every edge is either short or lies along a
                // cut segment, meaning an end of the edge is within 0.001 of that segment and the
                // two are parallel within 0.001.
                var closedSlot = Enumerable.Range(0, ring.Length).All(index =>
                {
                    var p = ring[index];
                    var q = ring[(index + 1) % ring.Length];
                    var edge = new[] { q[0] - p[0], q[1] - p[1] };
                    var length = Length(p, q);
                    // An edge counts as short when it is under half the mean flattened cut segment
                    // length; with no segments the mean defaults to 1, so the limit is 0.5.
                    if (length < cutSegments.Select(segment => Length(segment[0], segment[1])).DefaultIfEmpty(1).Average() / 2)
                    {
                        return true;
                    }
                    // A slit may be rounded out at its open end, but every cut
                    // segment still lies on one of its longitudinal edges.
                    return cutSegments.Any(seg => (NetSegmentDistance(p, seg[0], seg[1]) < 0.001 || NetSegmentDistance(q, seg[0], seg[1]) < 0.001)
                        && Math.Abs(edge[0] * (seg[1][1] - seg[0][1]) - edge[1] * (seg[1][0] - seg[0][0])) < 0.001);
                });
                if (closedSlot) { cutouts.Add(region); regions.Remove(region); }
            }
            var merges = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            // Corners are merged for extended trays or completeHandle. The tolerance is max(1.3,
            // t) for the material carton, max(0.5, t) under completeHandle and t otherwise, so t =
            // 0.4 with completeHandle gives 0.5.
            if (ExtendedTrayIds.ContainsKey(S(template, "id").Replace("local:", "")) || completeHandle) MergeNetCorners(regions, materialCarton ? Math.Max(1.3, thickness) : completeHandle ? Math.Max(0.5, thickness) : thickness, merges);
            var dimensions = O(geometry["dimensions"]);
            var boxLength = System.Convert.ToDouble(dimensions["length"]);
            var width = System.Convert.ToDouble(dimensions["width"]);
            string handleTemplateId = S(template, "id").Replace("local:", "");
            int handleTemplateRevision = System.Convert.ToInt32(template["revision"]);
            // For tubes, connected bags and hexagonal nets, the base panel is matched against
            // length × height instead of length × width.
            if (ExtendedTubeIds.ContainsKey(handleTemplateId) || IsConnectedBag(handleTemplateId, handleTemplateRevision) || SupportsHexagonalNet(handleTemplateId, handleTemplateRevision))
            {
                width = System.Convert.ToDouble(dimensions["height"]);
            }
            var candidates = regions.Select(r => MeasureRegion(r, boxLength, width)).OrderBy(r => r.Score).ToArray();
            // The best-fitting panel must score under max(5, 5 × thickness); an empty region list
            // also fails here.
            Need(candidates.Length > 0 && candidates[0].Score < System.Math.Max(5, thickness * 5), "盒型基准面需要与实际尺寸对应。");
            var best = candidates[0];
            // The default root is the centre of the best panel's bounds, read as [minX, minY,
            // maxX, maxY]; the templates below override it with fixed points.
            var root = new[] { (best.Bounds[0] + best.Bounds[2]) / 2, (best.Bounds[1] + best.Bounds[3]) / 2 };
            if (ExtendedTrayIds.ContainsKey(handleTemplateId) && handleTemplateId != "057cb816ef8e52feb67a4f37cedfb274" && handleTemplateId != "67d64e9900c35f50a5b5158451ce66ca") root = new[] { 0, -boxLength / 2 };
            if (S(template, "id").Replace("local:", "") == "111c6cde67d0419bbde504f82e8424f8") root = new[] { System.Convert.ToDouble(O(geometry["resolved"])["glueWidth"]) + boxLength / 2, width / 2 };
            if (S(template, "id").Replace("local:", "") == "728478b4297149d387cad586bb5dfde5")
                root = new[] { boxLength / 2, width / 2 };
            // The result carries the panels, outside regions, slot cutouts, crease extensions,
            // corner merges, partitions, connector cuts and the root point.
            return new System.Collections.Generic.Dictionary<string, object> { ["regions"] = regions.ToArray(), ["outsideCutRegions"] = solidRegions, ["cutouts"] = cutouts.ToArray(), ["extensions"] = originalCreases.ToArray(), ["merges"] = merges.ToArray(), ["partitions"] = partitions.ToArray(), ["cutConnections"] = extendedCuts.ToArray(), ["rootPoint"] = root };
        }
        private sealed class RegionMeasure
        {
            public double Score;
            public double[] Bounds;
        }
        /// <summary>
        /// How far a region's bounding box is from a length × width panel, either way round: the
        /// summed differences of the two sides, in millimetres. 0 is an exact fit.
        /// </summary>
        private static RegionMeasure MeasureRegion(System.Collections.Generic.Dictionary<string, object> region, double length, double width)
        {
            var bounds = P(region["bounds"]);
            double w = bounds[2] - bounds[0], h = bounds[3] - bounds[1];
            // The score takes the better of the two orientations. Example: bounds 0,0,100,60
            // against length 60 and width 100 give min(40+40, 0+0) = 0.
            return new RegionMeasure { Bounds = bounds, Score = Math.Min(Math.Abs(w - length) + Math.Abs(h - width), Math.Abs(w - width) + Math.Abs(h - length)) };
        }
        /// <summary>
        /// Finds a point inside a ring with an even-odd scanline. Each row sits midway between
        /// consecutive distinct vertex y values, so it never passes through a vertex. The crossings
        /// are sorted and paired into inside spans, and the centre of the widest span wins.
        /// Example: a 0–10 square gives y = 5, crossings [0, 10] and the sample (5, 5). Need fails
        /// when fewer than two distinct y values leave no span.
        /// </summary>
        private static double[] NetInteriorPoint(double[][] ring)
        {
            var ys = ring.Select(p => p[1]).Distinct().OrderBy(y => y).ToArray();
            var best = 0.0;
            double[] sample = null;
            for (var row = 1; row < ys.Length; row++)
            {
                var y = (ys[row - 1] + ys[row]) / 2;
                var xs = new System.Collections.Generic.List<double>();
                for (var index = 0; index < ring.Length; index++)
                {
                    var a = ring[index];
                    var b = ring[(index + 1) % ring.Length];
                    // The half-open comparison counts each crossing edge once and skips horizontal
                    // edges, so the division below never has a zero denominator.
                    if ((a[1] > y) != (b[1] > y))
                    {
                        xs.Add(a[0] + (y - a[1]) * (b[0] - a[0]) / (b[1] - a[1]));
                    }
                }
                xs.Sort();
                for (var i = 1; i < xs.Count; i += 2)
                {
                    if (xs[i] - xs[i - 1] > best)
                    {
                        best = xs[i] - xs[i - 1];
                        sample = new[] { (xs[i] + xs[i - 1]) / 2, y };
                    }
                }
            }
            Need(sample != null, "材料区域需要有效的内部采样点。");
            return sample;
        }
        private static double NetSegmentDistance(double[] p, double[] a, double[] b)
        {
            var x = b[0] - a[0]; var y = b[1] - a[1];
            // The projection onto the segment is clamped to [0, 1]; for a zero-length segment t is
            // 0, so the distance is measured to a.
            var u = x * x + y * y; var t = u == 0 ? 0 : Math.Max(0, Math.Min(1, ((p[0] - a[0]) * x + (p[1] - a[1]) * y) / u));
            return Length(p, new[] { a[0] + t * x, a[1] + t * y });
        }
        /// <summary>
        /// Each path step is treated as a cubic Bézier whose control points are the previous
        /// point's "r" and the current point's "l". A missing handle falls back to the endpoint,
        /// which makes a straight step that is emitted as a single segment.
        /// </summary>
        private static System.Collections.Generic.List<double[][]> FlattenNetCuts(System.Collections.Generic.Dictionary<string, object>[] paths)
        {
            var result = new System.Collections.Generic.List<double[][]>();
            System.Action<double[], double[], double[], double[], int> flatten = null;
            flatten = (a, b, c, d, depth) =>
            {
                // Splitting stops once both control points lie within 0.001 of the chord, or at
                // depth 16, which caps each step at 2^16 segments.
                if (depth == 16 || Math.Max(NetSegmentDistance(b, a, d), NetSegmentDistance(c, a, d)) < .001)
                {
                    result.Add(new[] { a, d }); return;
                }
                // De Casteljau subdivision at t = 0.5: m is the curve midpoint, and the two halves
                // are flattened in order.
                Func<double[], double[], double[]> h = (x, y) => new[] { (x[0] + y[0]) / 2, (x[1] + y[1]) / 2 };
                var p = h(a, b); var q = h(b, c); var r = h(c, d);
                var s = h(p, q); var t = h(q, r); var m = h(s, t);
                flatten(a, p, s, m, depth + 1); flatten(m, t, r, d, depth + 1);
            };
            foreach (var item in paths)
            {
                var points = A(item["points"]);
                for (var i = 1; i < points.Length + (item.ContainsKey("closed") && Convert.ToBoolean(item["closed"]) ? 1 : 0); i++)
                {
                    var previous = points[i - 1]; var current = points[i % points.Length];
                    var a = P(previous is System.Collections.Generic.Dictionary<string, object> ? O(previous)["a"] : previous);
                    var b = P(current is System.Collections.Generic.Dictionary<string, object> ? O(current)["a"] : current);
                    flatten(a, previous is System.Collections.Generic.Dictionary<string, object> && O(previous).ContainsKey("r") ? P(O(previous)["r"]) : a, current is System.Collections.Generic.Dictionary<string, object> && O(current).ContainsKey("l") ? P(O(current)["l"]) : b, b, 0);
                }
            }
            return result;
        }
    }
}
