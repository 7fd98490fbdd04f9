/*
 * Two private steps of the 3D preview builder. ConfigureMailer edits a folded mailer model in
 * place: keyed by its template id, it gives each hinged face a role, a start and end fold window
 * and sometimes motion keyframes, then records an assembly sequence. BuildSlottedBag checks one
 * bag template and its dimensions, drops or splits creases, and builds the folded net. It runs
 * PrepareNetTopology first, so its regions feed BuildProfile, and then ConfigureTube. Afterwards
 * it overwrites hinge timing by crease number and attaches the crease and cut data used for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline
{
    public static partial class Preview3DModel
    {
        private static void ConfigureMailer(Dictionary<string, object> model)
        {
            // The template id selects every rule below, so lids lists each mailer template and the
            // crease whose hinge makes a face the cover.
            string id = S(model, "templateId");
            Dictionary<string, object>[] faces = A(model["faces"]).Select(O).ToArray();
            Dictionary<string, string> lids = new Dictionary<string, string>
            {
                {"05b341898c245274a7f407a20970145f", "cad79_0/0"},
                {"a6a4384ec49d5475a8c4b681adc3d262", "cad77_0/0"},
                {"0a77701a87765f7ebf4cd803de3cd720", "cad68_0/0"},
                {"1ffd92f1f8d25ac08b8c6787b027d2eb", "cad76_0/0"},
                {"b2f5250bdcfe553681c6a3d86c2bf393", "cad66_0/0"},
                {"c6d873ce353c551086c484931741ac8a", "cad70_0/0"},
                {"e1a4eb70dd5154ac99a31a155e74e33d", "cad72_0/0"},
                {"c2b2ef27455b55b7b675e72c89d993f0", "cad64_0/0"},
                {"6fa0e9994d17527aaf75d318ddeb5c86", "blank_s279p0/0/segment1"},
                {"15c73f7180a5506590f53cfe03224eee", "blank_s202p0/0/segment1"},
                {"2f8938f7e77e5a8dbbb1019f517b77e7", "blank_s93p0/0"},
                {"728478b4297149d387cad586bb5dfde5", "dwg121_1/0"}
            };
            // The id must be in lids, because lids[id] is indexed right below and would throw
            // KeyNotFoundException for any other id.
            Need(lids.ContainsKey(id), "此飞机盒需要对应的插合时序。");
            // The caliper variant is one template at revision 5 only; it allows split cover
            // creases and gets its own timing further down.
            bool caliperMailer = id == "2f8938f7e77e5a8dbbb1019f517b77e7" && Convert.ToInt32(model["templateRevision"]) == 5;
            // Single throws unless exactly one face matches. For the caliper variant, a hinge id
            // such as the lid crease followed by "/segment" and more text also matches.
            Dictionary<string, object> cover = faces.Single(face =>
                face["hinge"] != null && (S(O(face["hinge"]), "creaseId") == lids[id] ||
                    (caliperMailer && S(O(face["hinge"]), "creaseId").StartsWith(lids[id] + "/segment", StringComparison.Ordinal))));
            // ToDictionary throws on duplicate face ids, and the parent walk below throws if a
            // parent id is missing.
            Dictionary<string, Dictionary<string, object>> byId = faces.ToDictionary(face => S(face, "id"));
            foreach (Dictionary<string, object> face in faces.Where(f => f["hinge"] != null))
            {
                Dictionary<string, object> hinge = O(face["hinge"]);
                string line = S(hinge, "creaseId");
                bool coverWing = false;
                Dictionary<string, object> scan = face;
                // Walks up from the face until a face with an empty parent. If the cover is on
                // this chain, the face is the cover or hangs from it, so it is marked coverWing.
                // The cover itself is caught first by the face == cover test.
                while (S(scan, "parent") != "")
                {
                    if (scan == cover) { coverWing = true; break; }
                    scan = byId[S(scan, "parent")];
                }
                // Default window for faces that no rule below picks. Among base children,
                // grandchildren of base keep this window and their incoming role.
                double start = 0.05, end = 0.25;
                // Direct children of base become walls. The cover and cover-wing tests that follow
                // can still override this.
                if (S(face, "parent") == "base") { start = 0.20; end = 0.45; face["role"] = "wall"; }
                if (face == cover) { start = 0.70; end = 1.0; face["role"] = "cover"; }
                else if (coverWing) { start = 0.50; end = 0.68; face["role"] = "cover-wing"; }
                else if (S(face, "parent") != "base" && S(byId[S(face, "parent")], "parent") != "base")
                { start = 0.45; end = 0.68; face["role"] = "return"; }
                string[] innerLocks = id == "6fa0e9994d17527aaf75d318ddeb5c86"
                    ? new[] {"blank_s246p0/0", "blank_s301p0/0"}
                    : id == "15c73f7180a5506590f53cfe03224eee"
                        ? new[] {"blank_s144p0/0", "blank_s196p0/0", "blank_s97p0/0"}
                        : (id == "2f8938f7e77e5a8dbbb1019f517b77e7"
                            ? new[] { "blank_s36p0/0", "blank_s91p0/0" }
                            : new string[0]);
                // These inner-lock creases fold twice their given angle, and their faces are
                // forced to the return role and window.
                if (innerLocks.Contains(line))
                {
                    hinge["angle"] = Convert.ToDouble(hinge["angle"]) * 2;
                    face["role"] = "return";
                    start = 0.45; end = 0.68;
                }
                // On one template these two creases fold the other way.
                if (id == "05b341898c245274a7f407a20970145f" &&
                    new[] {"cad24_0/0", "cad49_0/0"}.Contains(line)) hinge["angle"] = -Convert.ToDouble(hinge["angle"]);
                // For the templates without their own block below, the window is remapped from the
                // role into five bands in order: flap, wall, return, cover-wing, cover. For
                // example, a return gets 0.44–0.66.
                if (id != "728478b4297149d387cad586bb5dfde5" && id != "2f8938f7e77e5a8dbbb1019f517b77e7")
                {
                    string role = S(face, "role");
                    if (role == "flap") { start = 0.02; end = 0.18; }
                    else if (role == "wall") { start = 0.20; end = 0.42; }
                    else if (role == "return") { start = 0.44; end = 0.66; }
                    else if (role == "cover-wing") { start = 0.68; end = 0.80; }
                    else if (role == "cover") { start = 0.82; end = 1.00; }
                }
                // The checks run in order, and later ones win. The four corner-flap creases first
                // get the window 0.05–0.20, then again lower down get a negated angle and
                // 0.72–0.88.
                if (id == "728478b4297149d387cad586bb5dfde5")
                {
                    if (new[] { "dwg24_1/0", "dwg66_1/0" }.Contains(line) || line.StartsWith("insert-group1-frontSlot-bridge-", StringComparison.Ordinal))
                    { face["role"] = "rim"; start = 0.42; end = 0.55; }
                    if (new[] { "dwg23_1/0", "dwg65_1/0", "dwg35_1/0", "dwg110_1/0" }.Contains(line))
                    { face["role"] = "return"; start = 0.55; end = 0.68; }
                    if (new[] { "dwg32_1/0", "dwg28_1/0", "dwg107_1/0", "dwg102_1/0" }.Contains(line))
                    { face["role"] = "corner-flap"; start = 0.05; end = 0.20; }
                    if (line.StartsWith("insert-group1-frontTab-bridge-", StringComparison.Ordinal))
                    { hinge["angle"] = -180; face["role"] = "cover-return"; start = 0.50; end = 0.66; }
                    if (line == "dwg111_1/0")
                    {
                        hinge["angle"] = 180;
                        // Bend radius scales with board thickness; for example, 0.4 gives 0.22.
                        hinge["bendRadius"] = Convert.ToDouble(model["thickness"]) * 0.55;
                        face["role"] = "rim-return"; start = 0.64; end = 0.80;
                        // Keyframes are [time, angle] pairs. The hinge holds at 0 until 0.28,
                        // reaches 90 by 0.45, holds until 0.70, then reaches 180 at 1.0.
                        hinge["motion"] = new[] { new[] { 0.0, 0.0 }, new[] { 0.28, 0.0 }, new[] { 0.45, 90.0 }, new[] { 0.70, 90.0 }, new[] { 1.0, 180.0 } };
                    }
                    if (new[] { "dwg21_1/0", "dwg63_1/0", "dwg34_1/0", "dwg109_1/0" }.Contains(line))
                    { hinge["angle"] = -Convert.ToDouble(hinge["angle"]); face["role"] = "tuck"; start = 0.72; end = 0.88; }
                    if (new[] { "dwg32_1/0", "dwg28_1/0", "dwg107_1/0", "dwg102_1/0" }.Contains(line))
                    { hinge["angle"] = -Convert.ToDouble(hinge["angle"]); start = 0.72; end = 0.88; }
                }
                if (id == "2f8938f7e77e5a8dbbb1019f517b77e7")
                {
                    if (line == "blank_s95p0/0" || (caliperMailer && line.StartsWith("blank_s95p0/0/segment", StringComparison.Ordinal)))
                    {
                        face["role"] = "cover-tongue";
                        // The tongue is inset by a little more than one board thickness.
                        face["inset"] = Convert.ToDouble(model["thickness"]) * 1.04;
                        // The tongue swings past upright to 112, holds, then settles back to 90 at
                        // the very end.
                        hinge["motion"] = new[] { new[] { 0.0, 0.0 }, new[] { 0.62, 0.0 }, new[] { 0.78, 112.0 }, new[] { 0.985, 112.0 }, new[] { 1.0, 90.0 } };
                    }
                    // Remaps windows for this template so that returns fold first and the cover
                    // last.
                    if (S(face, "role") == "return") { start = 0.04; end = 0.20; }
                    else if (S(face, "role") == "flap") { start = 0.22; end = 0.38; }
                    else if (S(face, "role") == "wall") { start = 0.40; end = 0.58; }
                    else if (S(face, "role") == "cover-wing") { start = 0.62; end = 0.78; }
                    else if (S(face, "role") == "cover") { start = 0.88; end = 1.00; }
                    // The caliper variant reorders the bands again. Its two returns are split: the
                    // return on blank_s36p0/0 folds at 0.42–0.56 and the other at 0.58–0.72.
                    if (caliperMailer)
                    {
                        if (S(face, "role") == "flap") { start = 0.04; end = 0.20; }
                        else if (S(face, "role") == "wall") { start = 0.22; end = 0.40; }
                        else if (S(face, "role") == "return") { start = line == "blank_s36p0/0" ? 0.42 : 0.58; end = line == "blank_s36p0/0" ? 0.56 : 0.72; }
                        else if (S(face, "role") == "cover-wing") { start = 0.74; end = 0.86; }
                        else if (S(face, "role") == "cover-tongue")
                        {
                            // The caliper tongue gets its own keyframes, and its inset is removed.
                            hinge["motion"] = new[] { new[] { 0.0, 0.0 }, new[] { 0.74, 0.0 }, new[] { 0.82, 75.0 }, new[] { 0.88, 105.0 }, new[] { 0.98, 105.0 }, new[] { 0.985, 95.0 }, new[] { 0.995, 95.0 }, new[] { 1.0, 90.0 } };
                            face.Remove("inset");
                        }
                    }
                }
                // Written only after every override above, so the last chosen window is what the
                // hinge keeps.
                hinge["start"] = start; hinge["end"] = end;
            }
            model["assemblySequence"] = id == "2f8938f7e77e5a8dbbb1019f517b77e7"
                ? "inner-returns,wall-flaps,walls,cover-wings,cover"
                : "wall-flaps,walls,inner-returns,cover-wings,tuck-locks,cover";
            // The caliper variant replaces both the fold profile and the sequence that was just
            // set.
            if (caliperMailer)
            {
                model["foldProfile"] = "net-mailer-caliper";
                model["assemblySequence"] = "wall-flaps,walls,left-return,right-return,cover-wings,cover";
            }

            // Only caliper mailers whose height is greater than their width take the extra cover
            // and tongue keyframes.
            bool tall = caliperMailer && Convert.ToDouble(O(model["dimensions"])["height"]) > Convert.ToDouble(O(model["dimensions"])["width"]);
            if (tall)
            {
                double[][] poses = { new[] { 0.0, 0.0, 0.0 }, new[] { 0.0, 60.0, 160.0 }, new[] { 40.0, 90.0, 150.0 }, new[] { 85.0, 100.0, 50.0 }, new[] { 90.0, 90.0, 0.0 } };
                double[] times = { 0.78, 0.8730769230769231, 0.9069230769230769, 0.9725, 1.0 };
                // path(axis) puts [0,0] in front of one pair per pose. For example, path(0) gives
                // [0,0], [0.78,0], [0.873…,0], [0.906…,40], [0.9725,85], [1,90].
                Func<int, double[][]> path = axis => (new[] { new[] { 0.0, 0.0 } })
                    .Concat(poses.Select((pose, index) => new[] { times[index], pose[axis] })).ToArray();
                foreach (Dictionary<string, object> face in faces.Where(f => f["hinge"] != null))
                {
                    Dictionary<string, object> hinge = O(face["hinge"]);
                    string role = S(face, "role");
                    if (role == "cover") hinge["motion"] = path(0);
                    if (role == "cover-tongue") { hinge["motion"] = path(1); hinge["curlMotion"] = path(2); }
                    // This overwrites the cover-wing window that was written at the end of the
                    // first loop.
                    if (role == "cover-wing") { hinge["start"] = 0.72; hinge["end"] = 0.78; }
                }
            }
        }

        private static Dictionary<string, object> BuildSlottedBag(Dictionary<string, object> geometry)
        {
            Dictionary<string, object> template = O(geometry["template"]), resolved = O(geometry["resolved"]), dimensions = O(geometry["dimensions"]);
            // The id, with any "local:" prefix removed, must be this one template at revision 6.
            Need(S(template, "id").Replace("local:", "") == "69f5bb8abd6c5a02a7a6f527a5e2a71f" && Convert.ToInt32(template["revision"]) == 6,
                "此手提袋需要对应修订的成型规则。");
            double thickness = Convert.ToDouble(dimensions["thickness"]), length = Convert.ToDouble(dimensions["length"]), width = Convert.ToDouble(dimensions["width"]), height = Convert.ToDouble(dimensions["height"]);
            double glue = Convert.ToDouble(resolved["P115"]), rim = Convert.ToDouble(resolved["P117"]), paste = Convert.ToDouble(resolved["P119"]), bottom = Convert.ToDouble(resolved["P123"]), bagTop = paste + height;
            // Bounds the thickness and each overlap against it. For example, with thickness 0.5
            // and width 80, paste must be above 41.5 and below 78.
            Need(thickness >= 0.1 && thickness <= 1.5 && width > 12 * thickness && height > rim + 6 * thickness && glue > bottom + 8 * thickness && paste > width / 2 + 3 * thickness && paste < width - 4 * thickness, "手提袋的袋口、粘口和封底需要为纸厚与搭接保留空间，请调整尺寸或折边参数。");
            // Range(32, 8) and Range(53, 6) give creases cad32 to cad39 and cad53 to cad58. These
            // 14 creases are left out of folding.
            string[] inactive = Enumerable.Range(32, 8).Concat(Enumerable.Range(53, 6)).Select(i => "cad" + i + "_0/0").ToArray();
            List<Dictionary<string, object>> creases = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> c in A(geometry["crease"]).Select(O).Where(c => !inactive.Contains(S(c, "id"))))
            {
                double[][] p = A(c["points"]).Select(o => P(o is Dictionary<string, object> ? O(o)["a"] : o)).ToArray();
                Need(p.Length == 2, "手提袋压痕需要保持原始直线结构。");
                // A vertical crease, whose x values differ by less than 0.001, that crosses the
                // rim level bagTop is split there into /body and /rim parts. The point order is
                // kept, so p[0] stays in the body part. Each part is a shallow copy of the
                // original crease.
                if (Math.Abs(p[0][0] - p[1][0]) < 0.001 && Math.Min(p[0][1], p[1][1]) < bagTop - 0.001 && Math.Max(p[0][1], p[1][1]) > bagTop + 0.001)
                {
                    double[] carrier = new[] { p[0][0], bagTop };
                    creases.Add(new Dictionary<string, object>(c) { ["id"] = S(c, "id") + "/body", ["points"] = new[] { p[0], carrier } });
                    creases.Add(new Dictionary<string, object>(c) { ["id"] = S(c, "id") + "/rim", ["points"] = new[] { carrier, p[1] } });
                }
                else creases.Add(c);
            }
            Dictionary<string, object> bagResolved = new Dictionary<string, object>(resolved) { ["bagRimLevel"] = bagTop };
            // Only the first outline face is passed on, and foldJunctions is removed from this
            // copy.
            Dictionary<string, object> bagGeometry = new Dictionary<string, object>(geometry) { ["resolved"] = bagResolved, ["crease"] = creases.ToArray(),
                ["faces"] = new object[] {A(geometry["faces"])[0]} };
            bagGeometry.Remove("foldJunctions");
            Dictionary<string, object> net = PrepareNetTopology(bagGeometry, false);
            List<Dictionary<string, object>> regions = A(net["regions"]).Select(O).ToList();
            // The fold root sits at the middle of the first length panel: x = glue + length/2, y =
            // paste + height/2.
            Profile profile = new Profile(S(template, "id").Replace("local:", ""), 6, "net-bag", regions.Count, "base", new[] { "" }) { RootPoint = new[] { glue + length / 2, paste + height / 2 } };
            Dictionary<string, object> net3D = BuildProfile(bagGeometry, profile, thickness, regions);
            ConfigureTube(net3D, null);
            foreach (Dictionary<string, object> face in A(net3D["faces"]).Select(O))
            {
                double[] xs = A(face["contours"]).SelectMany(v => A(v)).Select(P).Select(p => p[0]).ToArray();
                double x = (xs.Min() + xs.Max()) / 2;
                // The face's x midpoint decides its side. Below glue, or past glue+2·length+width,
                // gives 3. The first length panel gives 0, the width panel 1, and the second
                // length panel 2. For example, with glue 20, length 100 and width 50, x = 150
                // gives side 1.
                face["bagSide"] = x < glue ? 3 : (x < glue + length ? 0 : (x < glue + length + width ? 1 : (x < glue + 2 * length + width ? 2 : 3)));
            }
            foreach (Dictionary<string, object> f in A(net3D["faces"]).Select(O).Where(f => f["hinge"] != null))
            {
                Dictionary<string, object> hinge = O(f["hinge"]);
                // The crease number is read from the id, so "cad47_0/0" or "cad40_0/0/body" gives
                // 47 or 40.
                int idx = Convert.ToInt32(S(hinge, "creaseId").Split('_')[0].Substring(3));
                // Creases 40 and 47–52 fold double angle first, in 0–0.25, as returns.
                if ((idx >= 47 && idx <= 52) || idx == 40) { hinge["angle"] = 2 * Convert.ToDouble(hinge["angle"]); hinge["start"] = 0.0; hinge["end"] = 0.25; f["role"] = "return"; }
                else if (idx >= 59)
                {
                    // Creases 59 and above are bottom flaps. 59 is side 0, 60 is side 1, 62 is
                    // side 2, and any other is side 3. Sides 1 and 3 fold at 0.65–0.78, side 0 at
                    // 0.80–0.90 and side 2 last at 0.90–1.00.
                    int side = idx == 59 ? 0 : (idx == 60 ? 1 : (idx == 62 ? 2 : 3));
                    hinge["start"] = side == 0 ? 0.80 : (side == 2 ? 0.90 : 0.65);
                    hinge["end"] = side == 0 ? 0.90 : (side == 2 ? 1.00 : 0.78);
                    f["role"] = "bottom";
                    f["bagSide"] = side;
                }
                else { hinge["start"] = 0.30; hinge["end"] = 0.60; }
            }
            net3D["foldProfile"] = "net-bag";
            net3D["bagFold"] = new Dictionary<string,object>{ {"glue", glue}, { "bottom", paste }, { "rim", rim } };
            net3D["geometryHash"] = Fingerprint(geometry);
            // Display gets the original creases, unsplit, while the inactive ones are listed
            // apart.
            net3D["crease"] = geometry["crease"];
            net3D["displayInactiveCreases"] = A(geometry["crease"]).Select(O).Where(c => inactive.Contains(S(c, "id"))).ToArray();
            net3D["displayCreaseExtensions"] = net["extensions"];
            net3D["cutOutRegions"] = net["cutouts"];
            net3D["outsideCutRegions"] = net["outsideCutRegions"];
            return net3D;
        }
    }
}
