/*
 * Assigns fold roles and hinge timing to the faces of a preview model for rim, half-slotted,
 * slotted, tray and tube cartons. Each method reads model["faces"] and tags each hinged face with
 * a "role", taken either from crease ids or from hinge and contour geometry. It also writes a
 * hinge "start"/"end" pair and sets model["foldProfile"], and most methods then check face counts
 * or clearances through Need. Parent roles are read inside the loops, so a child face sees its
 * parent's role as it stands when the child is reached. ConfigureHalfCarton is the only method
 * that replaces the face array, with two copies of the net.
 */
namespace Rensarel.ParametricDieline
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static partial class Preview3DModel
    {
        private static void ConfigureRimCarton(Dictionary<string, object> model, Dictionary<string, object> geometry)
        {
            // Roles come only from crease ids here, so the "body" and "glue" roles counted below
            // must already be present on the faces. Hinges on other creases keep their existing
            // start/end.
            var faces = A(model["faces"]).Select(O).ToArray();
            foreach (var f in faces.Where(f => f["hinge"] != null))
            {
                var h = O(f["hinge"]);
                var crease = S(h, "creaseId");
                // The bottom pieces are staged one after another: receiver 0.35–0.55, the two
                // sides 0.55–0.75, then the insert 0.75–1.
                if (crease == "cad1_0/0")
                {
                    f["role"] = "bottom-receiver";
                    h["start"] = 0.35;
                    h["end"] = 0.55;
                }

                if (new[] { "cad2_0/0", "cad4_0/0" }.Contains(crease))
                {
                    f["role"] = "bottom-side";
                    h["start"] = 0.55;
                    h["end"] = 0.75;
                }

                if (crease == "cad3_0/0")
                {
                    f["role"] = "bottom-insert";
                    h["start"] = 0.75;
                    h["end"] = 1;
                }

                if (new[] { "cad5_0/0", "cad6_0/0", "cad7_0/0", "cad8_0/0" }.Contains(crease))
                {
                    f["role"] = "rim";
                }

                if (new[] { "cad12_0/0", "cad13_0/0", "cad14_0/0", "cad15_0/0" }.Contains(crease))
                {
                    f["role"] = "return";
                }
            }

            // 17 = 4 body + 1 glue + 4 rim + 4 return + 1 receiver + 2 sides + 1 insert, so any
            // face with no listed role makes the count fail.
            var pieceComplete =
                faces.Length == 17 &&
                faces.Count(f => S(f, "role") == "body") == 4 &&
                faces.Count(f => S(f, "role") == "glue") == 1 &&
                faces.Count(f => S(f, "role") == "rim") == 4 &&
                faces.Count(f => S(f, "role") == "return") == 4 &&
                faces.Count(f => S(f, "role") == "bottom-receiver") == 1 &&
                faces.Count(f => S(f, "role") == "bottom-side") == 2 &&
                faces.Count(f => S(f, "role") == "bottom-insert") == 1;
            Need(pieceComplete, "上折箱需要完整的四壁、粘口、双折盒口及四片扣底材料。");
            model["foldProfile"] = "net-rim-snap";
            model["rimWidth"] = O(geometry["resolved"])["P117"];
        }

        /// <summary>
        /// First pass sets the roles: a vertical hinge (equal x) marks a wall, which is "glue" when
        /// it lies on x ≈ 0 and "body" otherwise. Any other hinge is a "flap" if its parent is
        /// itself hinged, else a "lid".
        /// </summary>
        private static void ConfigureHalfCarton(Dictionary<string, object> model)
        {
            var f0 = A(model["faces"]).Select(O).ToArray();
            var byId = f0.ToDictionary(f => S(f, "id"));
            foreach (var f in f0.Where(f => f["hinge"] != null))
            {
                var h = O(f["hinge"]);
                var a = P(h["a"]);
                var b = P(h["b"]);
                if (Math.Abs(a[0] - b[0]) < 1e-3)
                {
                    f["role"] = Math.Abs(a[0]) < 1e-3 ? "glue" : "body";
                    continue;
                }
                // The parent lookup needs every hinged face's "parent" id to exist in the array,
                // or the indexer throws KeyNotFoundException.
                var top = byId[S(f, "parent")]["hinge"] != null;
                f["role"] = top ? "flap" : "lid";
                h["start"] = top ? 0.35 : 0.58;
                h["end"] = top ? 0.55 : 0.9;
            }
            // 7 = 2 body + 1 glue + 2 lid + 2 flap.
            Need(f0.Length == 7 && f0.Count(f => S(f, "role") == "body") == 2 && f0.Count(f => S(f, "role") == "glue") == 1 &&
                f0.Count(f => S(f, "role") == "lid") == 2 && f0.Count(f => S(f, "role") == "flap") == 2, "半片外箱需要两壁、粘口和四片摇盖的完整刀版。");
            var L = Convert.ToDouble(O(model["dimensions"])["length"]);
            var W = Convert.ToDouble(O(model["dimensions"])["width"]);
            var T = Convert.ToDouble(model["thickness"]);
            var maxX = f0.Where(f => S(f, "role") == "body").SelectMany(f => A(f["contours"]).SelectMany(A).Select(P)).Max(p => p[0]);
            // Seam clearance: the body edge must stop at least 1.5·T + 0.05 short of L + W. For
            // example, L=300, W=200, T=5 allows maxX up to about 492.45.
            Need(L + W - maxX >= 1.5 * T + 0.05 - 1e-4, "此半片刀版接缝收位不足，请使用修订4重新生成。");
            var faces = new List<Dictionary<string, object>>();
            // Builds the second half: copy 0 keeps the original ids, copy 1 prefixes them with
            // "half2-". Each face records its source face and copy index.
            for (var copy = 0; copy < 2; copy++)
            foreach (var source in f0)
            {
                // The dictionary constructor copies only top-level entries, so both copies share
                // the same hinge and contour objects.
                var face = new Dictionary<string, object>(source)
                {
                    ["id"] = (copy == 0 ? "" : "half2-") + S(source, "id"),
                    ["sourceFace"] = source["id"],
                    ["sourceCopy"] = copy
                };
                // Parent ids are remapped with the same prefix so each copy's hinge tree stays
                // inside that copy; root faces with an empty parent keep the value as copied.
                if (!string.IsNullOrEmpty(S(source, "parent"))) face["parent"] = (copy == 0 ? "" : "half2-") + S(source, "parent");
                faces.Add(face);
            }
            model["faces"] = faces.ToArray();
            model["sourceCopies"] = 2;
            model["foldProfile"] = "net-half-slotted";
        }

        private static void ConfigureSlottedCarton(Dictionary<string, object> model)
        {
            // First pass labels only the vertical-hinge walls (glue at x ≈ 0, body elsewhere).
            // Flaps are handled in a second pass once the walls are counted.
            var faces = A(model["faces"]).Select(O).ToArray();
            var byId = faces.ToDictionary(f => S(f, "id"));
            foreach (var face in faces.Where(f => f["hinge"] != null))
            {
                var hinge = O(face["hinge"]);
                var a = P(hinge["a"]);
                var b = P(hinge["b"]);
                if (Math.Abs(a[0] - b[0]) < 1e-3) face["role"] = Math.Abs(a[0]) < 1e-3 ? "glue" : "body";
            }
            // 13 = 4 body + 1 glue + 8 flaps; the message reports the actual counts when the check
            // fails.
            Need(faces.Length == 13 && faces.Count(f => S(f, "role") == "body") == 4 &&
                faces.Count(f => S(f, "role") == "glue") == 1,
                "外箱需要四壁、粘口和八片摇盖的完整刀版；当前分区 " + faces.Length + "，盒壁 " +
                faces.Count(f => S(f, "role") == "body") + "，粘口 " +
                faces.Count(f => S(f, "role") == "glue") + "。");
            var L = Convert.ToDouble(O(model["dimensions"])["length"]);
            var W = Convert.ToDouble(O(model["dimensions"])["width"]);
            foreach (var face in faces.Where(f => f["hinge"] != null))
            {
                var hinge = O(face["hinge"]);
                var a = P(hinge["a"]);
                var b = P(hinge["b"]);
                // Only horizontal hinges (equal y) are treated as flaps or lids; any other hinge
                // is skipped.
                if (Math.Abs(a[1] - b[1]) > 1e-3) continue;
                var contour = A(byId[S(face, "parent")]["contours"]).SelectMany(A).Select(P).ToArray();
                // The parent wall's mean contour x decides the flap type. With L=300, W=200: a
                // parent centred at 400 (between L and L+W) or at 900 (beyond 2L+W) gets "flap",
                // while one at 150 or 650 gets "lid".
                var u = contour.Average(p => p[0]);
                var sameSide = u > L && u < L + W || u > 2 * L + W;
                face["role"] = sameSide ? "flap" : "lid";
                hinge["start"] = sameSide ? 0.35 : 0.58;
                hinge["end"] = sameSide ? 0.55 : 0.9;
            }
            Need(faces.Count(f => S(f, "role") == "flap") == 4 && faces.Count(f => S(f, "role") == "lid") == 4,
                "外箱长短摇盖需要与所属盒壁对应。");
            var maxX = faces.Where(f => S(f, "role") == "body").SelectMany(f => A(f["contours"]).SelectMany(A).Select(P)).Max(p => p[0]);
            var T = Convert.ToDouble(model["thickness"]);
            // The seam gap 2(L+W) − maxX must hold 0.6·T. For example, L=300, W=200, T=5 allows
            // maxX up to 997.0001.
            Need(2 * (L + W) - maxX >= 0.6 * T - 1e-4, "此刀版接缝收位不足以容纳当前纸厚，请使用外箱修订4重新生成。");
            model["foldProfile"] = "net-slotted-carton";
        }

        private static void ConfigureTray(Dictionary<string, object> model)
        {
            model["foldProfile"] = "net-tray";
            var faces = A(model["faces"]).Select(O).ToArray();
            var byId = faces.ToDictionary(f => S(f, "id"));
            var height = Convert.ToDouble(O(model["dimensions"])["height"]);
            foreach (var face in faces.Where(f => f["hinge"] != null))
            {
                var hinge = O(face["hinge"]);
                var parent = byId[S(face, "parent")];
                var angle = Convert.ToDouble(hinge["angle"]);
                // Faces hinged directly on "base" default to "wall"; every other face starts as
                // "flap" before the parent checks refine it.
                var role = S(face, "parent") == "base" ? "wall" : "flap";
                var a = P(hinge["a"]);
                var b = P(hinge["b"]);
                // A hinge that is slanted in both x and y is a diagonal corner fold. It gets a
                // doubled angle, a bend on the parent side with radius 0.6·T, and skips the
                // start/end timing below.
                if (Math.Abs(a[0] - b[0]) > 0.002 && Math.Abs(a[1] - b[1]) > 0.002)
                {
                    hinge["angle"] = angle * 2;
                    hinge["bendSide"] = "parent";
                    hinge["bendRadius"] = Convert.ToDouble(model["thickness"]) * 0.6;
                    face["role"] = "corner-return";
                    continue;
                }
                if (parent["hinge"] != null)
                {
                    var pHinge = O(parent["hinge"]);
                    var a2 = P(hinge["a"]);
                    var b2 = P(hinge["b"]);
                    var pa = P(pHinge["a"]);
                    var pb = P(pHinge["b"]);
                    var axis = new[] { b2[0] - a2[0], b2[1] - a2[1] };
                    // |cross(axis, parent axis)| divided by both lengths is |sin| of the angle
                    // between the hinge and the parent hinge, so a value below 1e-3 means the two
                    // are parallel.
                    var parentAlignment = Math.Abs(axis[0] * (pb[1] - pa[1]) - axis[1] * (pb[0] - pa[0])) /
                        (Length(a2, b2) * Length(pa, pb));
                    // Largest distance, over the face's contour points, from the hinge line, using
                    // the Cross value divided by the hinge length.
                    var distalDepth = A(face["contours"]).SelectMany(A).Select(P)
                        .Max(p => Math.Abs(Cross(p, a2, axis)) / Length(a2, b2));
                    if (parentAlignment < 1e-3 && S(parent, "role") == "wall")
                    {
                        // A wall child deeper than 0.6 of the height becomes a return folded twice
                        // as far. For example, with height 50 a depth of 35 gives "return" and a
                        // depth of 20 gives "rim".
                        if (distalDepth > height * 0.6) { angle *= 2; role = "return"; }
                        else role = "rim";
                    }
                    else if (parentAlignment < 1e-3 && S(parent, "role") == "rim")
                    {
                        role = "return";
                    }
                    else if (parentAlignment < 1e-3 && S(parent, "role") == "return")
                    {
                        // A tuck on a parallel return folds back the opposite way. A non-parallel
                        // child of a return only reverses its angle and keeps its role.
                        angle = -angle;
                        role = "tuck";
                    }
                    else if (parentAlignment >= 1e-3 && S(parent, "role") == "return")
                    {
                        angle = -angle;
                    }
                }
                face["role"] = role;
                hinge["angle"] = angle;
                // Timing: wall 0.2–0.5, return 0.5–0.9, and every other role (rim, tuck, flap)
                // 0.05–0.3.
                hinge["start"] = role == "wall" ? 0.2 : role == "return" ? 0.5 : 0.05;
                hinge["end"] = role == "wall" ? 0.5 : role == "return" ? 0.9 : 0.3;
                if (S(model, "templateId") == "af8b0089f49c50438d5dd9fb68d6a2c7" && role == "return")
                {
                    // For this template only, returns are inset by 0.52·T.
                    face["inset"] = Convert.ToDouble(model["thickness"]) * 0.52;
                }
            }
        }

        private static void ConfigureTube(Dictionary<string, object> model, Dictionary<string, object> resolved = null)
        {
            model["foldProfile"] = "net-glued-tube";
            var faces = A(model["faces"]).Select(O).ToArray();
            var h = Convert.ToDouble(O(model["dimensions"])["height"]);
            var L = Convert.ToDouble(O(model["dimensions"])["length"]);
            var T = Convert.ToDouble(model["thickness"]);
            var by = faces.ToDictionary(face => S(face, "id"));
            var hatbox = S(model, "templateId") == "e3c41b3a84635032b79bf5e0022a0467";
            // `is 5 or 6` tests the revision number; rollHandle therefore requires the hatbox
            // template at revision 5 or 6.
            var rollHandle = hatbox && Convert.ToInt32(model["templateRevision"]) is 5 or 6;
            // For these three templates a named crease marks the bottom glue strip, which replaces
            // the breadth test for side hinges.
            var defaultBottomGlue = S(model, "templateId") == "9a58413581ae5369b23a51fb8eaa04d0" ? "blank_s133p0/0" :
                S(model, "templateId") == "c438c50fa7ac5f2b93d1363a37da8ccf" ? "blank_s160p0/0" :
                S(model, "templateId") == "f7626431d77c5dfb8093aa55cb407ce7" ? "blank_s181p0/0" : "";
            if (rollHandle)
            {
                model["foldProfile"] = "net-handle";
            }
            foreach (var face in faces.Where(f => f["hinge"] != null))
            {
                var hinge = O(face["hinge"]);
                var a = P(hinge["a"]);
                var b = P(hinge["b"]);
                var contour = A(face["contours"]).SelectMany(A).Select(P).ToArray();
                var breadth = contour.Max(p => p[0]) - contour.Min(p => p[0]);
                // A side hinge is vertical and longer than 0.7·h. With L=100, a side face 12 wide
                // is "glue" (under 15) and one 60 wide is "body". A non-side face 80 wide is "lid"
                // (over 70), otherwise it is "flap".
                var side = Math.Abs(a[0] - b[0]) < 1e-3 && Length(a, b) > h * 0.7;
                var role = side ? (breadth < L * 0.15 ? "glue" : "body") :
                    (breadth > L * 0.7 ? "lid" : "flap");
                if (side && defaultBottomGlue != "")
                {
                    role = S(hinge, "creaseId") == defaultBottomGlue ? "glue" : "body";
                }
                // Later checks overwrite earlier ones, so these crease-id overrides win over the
                // geometry-based role.
                if (hatbox && S(hinge, "creaseId") == "cad64_1/0")
                {
                    role = "glue";
                }
                if (hatbox && new[] { "cad62_0/0", "cad63_0/0", "cad66_0/0", "cad68_0/0" }.Contains(S(hinge, "creaseId")))
                {
                    role = "flap";
                }
                double start = side ? 0 : role == "lid" ? 0.58 : 0.35;
                double end = side ? 0.35 : role == "lid" ? 0.9 : 0.55;
                var parent = by[S(face, "parent")];
                // A non-side face hinged on a lid becomes a tongue timed 0.6–0.83. On the hatbox
                // it turns into a handle folded the opposite way.
                if (!side && parent["hinge"] != null && S(parent, "role") == "lid")
                {
                    role = "tongue";
                    start = 0.6;
                    end = 0.83;
                    if (hatbox)
                    {
                        hinge["angle"] = -Convert.ToDouble(hinge["angle"]);
                        role = "handle";
                    }
                }
                if (hatbox && S(hinge, "creaseId") == "cad65_0/0")
                {
                    start = 0.58;
                    end = 0.72;
                }
                if (hatbox && S(hinge, "creaseId") == "cad67_0/0")
                {
                    start = 0.74;
                    end = 0.88;
                }
                // On the handle revisions these two creases fold twice as far at the very start of
                // the timeline.
                if (rollHandle && new[] { "cad56_0/0", "cad57_0/0" }.Contains(S(hinge, "creaseId")))
                {
                    role = "handle-opening";
                    hinge["angle"] = 2 * Convert.ToDouble(hinge["angle"]);
                    start = 0;
                    end = 0.25;
                }
                if (rollHandle && role == "glue")
                {
                    start = 0.35;
                    end = 0.55;
                }
                if (rollHandle && new[] { "cad62_0/0", "cad63_0/0" }.Contains(S(hinge, "creaseId")))
                {
                    // Revision 6 reads resolved["HandleSlope"], so the caller must pass resolved;
                    // with the default null the indexer throws.
                    var slope = Convert.ToInt32(model["templateRevision"]) == 6
                        ? Convert.ToDouble(resolved["HandleSlope"])
                        : 1.0;
                    // Keeps the original fold direction and sets the magnitude to atan(slope) in
                    // degrees: slope 1 gives 45°, slope 0.5 gives about 26.57°.
                    hinge["angle"] = Math.Sign(Convert.ToDouble(hinge["angle"])) *
                        Math.Atan(slope) * 180 / Math.PI;
                    start = 0.9;
                    end = 1.0;
                }
                if (S(model, "templateId") == "d5c82c4624895e5ca10a2119e2585637")
                {
                    // Drops any "/segment…" suffix so split crease pieces match their base id.
                    var creaseId = S(hinge, "creaseId").Split(new[] { "/segment" }, StringSplitOptions.None)[0];
                    if (new[] { "cad31_0/0", "cad32_0/0", "cad33_0/0", "cad34_0/0" }.Contains(creaseId))
                    {
                        // Same bottom staging as the rim carton, but the insert ends at 0.9
                        // instead of 1.
                        role = creaseId == "cad31_0/0" ? "bottom-receiver" :
                            creaseId == "cad33_0/0" ? "bottom-insert" : "bottom-side";
                        start = role == "bottom-receiver" ? 0.35 :
                            role == "bottom-side" ? 0.55 : 0.75;
                        end = role == "bottom-receiver" ? 0.55 :
                            role == "bottom-side" ? 0.75 : 0.9;
                    }
                }
                if (role == "glue")
                {
                    // Glue faces are inset slightly more than one board thickness, for example T=2
                    // gives 2.08.
                    face["inset"] = T * 1.04;
                }
                face["role"] = role;
                hinge["start"] = start;
                hinge["end"] = end;
            }
            if (defaultBottomGlue != "")
            {
                var coverCrease = S(model, "templateId") == "9a58413581ae5369b23a51fb8eaa04d0" ? "blank_s134p0/0" :
                    S(model, "templateId") == "c438c50fa7ac5f2b93d1363a37da8ccf" ? "blank_s145p0/0" : "blank_s126p0/0";
                // Finds the face on the cover crease, matched after stripping "/segment". First
                // throws InvalidOperationException if no face matches, so these templates must
                // contain that crease.
                var cover = faces.First(f => f["hinge"] != null &&
                    S(O(f["hinge"]), "creaseId").Split(new[] { "/segment" }, StringSplitOptions.None)[0] == coverCrease);
                // Passes the cover's parent id on to ConfigureFlapOrder together with the face
                // array.
                ConfigureFlapOrder(faces, false, S(cover, "parent"), "");
            }
        }
    }
}
