/*
 * Turns resolved rigid book-box geometry into a 3D preview assembly with one component per sheet:
 * tray board, case board, case wrap, tray wrap and liner. It first validates the template
 * revision, the five piece ids and the board, paper and allowance sizes. Then each sheet's artwork
 * regions are clipped to rectangles, and each patch gets a 4x4 transform that carries its flat
 * source rectangle to its place in the closed box. Cover-side patches also get an opening rotation
 * about the spine edge. Revision 9 adds turn-in strips around the case paper; revision 10 builds
 * the tray paper with a separate assembler, merges the liner into one face and cross-links the
 * case, tray and liner models after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline
{
    public static partial class Preview3DModel
    {
        /// <summary>
        /// Returns a pair document whose components list holds the sheet models in loop order, with
        /// identity copied into pairId. Two revision flags steer offsets throughout: top adds a
        /// second paper layer to glue offsets and enables case turn-in strips, and same switches
        /// how the tray paper and liner are built.
        /// </summary>
        private static Dictionary<string, object> BuildRigidBookAssembly(
            Dictionary<string, object> geometry, string identity)
        {
            var template = O(geometry["template"]);
            var rigid = O(geometry["rigidBox"]);
            // Accepts only this one template id, with or without the local: prefix, at revisions 6
            // through 10, and only when rigidBox kind is book.
            Need(S(template, "id").Replace("local:", "") == "e238116d75e54b40926e50b3b2262ef0"
                 && new[] { 6, 7, 8, 9, 10 }.Contains(Convert.ToInt32(template["revision"]))
                 && S(rigid, "kind") == "book",
                "此精品盒需要对应修订的裱贴装配规则。");
            // Revisions 9 and 10 set top, and only revision 10 also sets same; revisions 6 to 8
            // use single-paper-layer offsets everywhere below.
            var top = Convert.ToInt32(template["revision"]) >= 9;
            var same = Convert.ToInt32(template["revision"]) >= 10;
            // ToDictionary throws on a duplicate id, so the check below sees each id once;
            // comparing sorted keys with the sorted list requires exactly these five pieces and no
            // others.
            var pieces = A(rigid["pieces"]).Select(O).ToDictionary(p => S(p, "id"));
            Need(pieces.Keys.OrderBy(s => s)
                .SequenceEqual(new[] { "caseBoard", "caseWrap", "liner", "trayBoard", "trayWrap" }),
                "书型盒需要完整的五片物料。");
            var resolved = O(geometry["resolved"]);
            // r reads one resolved dimension by key as a double; g is the board thickness and t
            // the paper thickness used in every offset below.
            Func<string, double> r = key => Convert.ToDouble(resolved[key]);
            var l = r("outerL"); var w = r("outerW"); var h = r("outerH"); var g = r("boardThickness");
            var t = r("t"); var baseL = r("trayL"); var baseW = r("trayW"); var trayH = r("trayH"); var closureH = r("closureH");
            // Board must be 1.5 to 3 and paper above 0 up to 0.5; the tray base must exceed two
            // board-plus-paper walls in both directions and the tray must be taller than one.
            // Example: g = 2, t = 0.3 needs baseL and baseW above 4.6 and trayH above 2.3.
            Need(g >= 1.5 && g <= 3 && t > 0 && t <= .5 && Math.Min(baseL, baseW) > 2 * (g + t)
                && trayH > g + t, "书型盒的灰板、面纸或内空间需要调整。");
            // The case height less its back board must exceed the tray stack by more than 0.001 so
            // the closed cover clears the tray; with h = 40, g = 2, t = 0.3, trayH must stay below
            // 35.699.
            Need(h - g > g + t + trayH + .001,
                "书型盒上盖与内斗之间需要保留裱贴间隙。");
            // Allowances grow with revision: width needs 4t, or 6t from revision 9; height needs
            // 3t + 0.1, then 5t + 0.1 at revision 9 and 6t + 0.2 at revision 10, each with 1e-5
            // tolerance. Example t = 0.3 at revision 10: width at least 1.8, height at least 2.0.
            Need(r("widthAllowance") >= (top ? 6 : 4) * t - 1e-5
                && r("heightAllowance") >= (same ? 6 : top ? 5 : 3) * t + (same ? .2 : .1) - 1e-5,
                "书型盒的套合余量需容纳面纸、回折包边和内衬纸层，请调整裱贴参数。");
            var components = new List<Dictionary<string, object>>();
            // Hinge point shared by every moving patch: where the spine plane y = -w/2 meets the
            // cover plane z = -h, pushed out by one paper thickness on both axes.
            var pivot = new[] { 0.0, -w / 2 - t, -h - t };
            // Identity in the same 16-element layout as the face transforms, which keep
            // translation in elements 12 to 14.
            var identityMatrix = new[] { 1.0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            // This order is also the order of components in the result.
            foreach (var pieceId in new[] { "trayBoard", "caseBoard", "caseWrap", "trayWrap", "liner" })
            {
                var piece = pieces[pieceId];
                var bounds = P(piece["bounds"]);
                var faces = new List<Dictionary<string, object>>();
                // Ids ending in Board are grey board, with board thickness and role board; the
                // rest are paper.
                var grey = pieceId.EndsWith("Board", StringComparison.Ordinal);
                var thickness = grey ? g : t;
                // At revision 10 the tray paper is folded by AssembledPiece and
                // AssembleBookTrayPaper instead of the face builder below; the base width passed
                // in grows by one paper thickness on each side.
                if (pieceId == "trayWrap" && same)
                {
                    var wrap = new AssembledPiece(geometry, piece, t);
                    AssembleBookTrayPaper(wrap, baseL, baseW + 2 * t, trayH, g, t,
                        r("wrapMarginX"), r("trayTurnIn"), false, r("wrapMarginY"));
                    var wrapModel = wrap.Model();
                    foreach (var wrapFace in A(wrapModel["faces"]).Select(O))
                    {
                        var tr = P(wrapFace["assembledTransform"]);
                        // Element 14 is the z translation; lowering each face by g + 2t matches
                        // the tray board's glueReserve when top is set, so the paper sits in the
                        // same place as the board.
                        tr[14] -= g + 2 * t;
                        wrapFace["assembledTransform"] = tr;
                    }
                    components.Add(new Dictionary<string, object> {
                        ["role"] = pieceId,
                        ["pieceId"] = pieceId,
                        ["label"] = piece["name"],
                        ["rootTransform"] = identityMatrix,
                        ["openingVector"] = new[] { 0.0, 0.0, 0.0 },
                        ["model"] = wrapModel
                    });
                    // Skips the generic model built at the end, so this component gains data only
                    // through the bookTray entry added after the loop.
                    continue;
                }
                // Shallow copy of the geometry with this sheet's cut and no creases, so
                // ArtworkRegions sees one sheet; foldJunctions is removed only from the copy,
                // leaving the shared geometry as it was.
                var view = new Dictionary<string, object>(geometry) {
                    ["cut"] = piece["cut"], ["crease"] = new object[0]
                };
                view.Remove("foldJunctions");
                // One entry per region, each holding that region's cut paths as point rings; the
                // first ring is clipped as the outer boundary and the rest as inner contours.
                var domains = A(TemplateEngine.ArtworkRegions(view)["regions"]).Select(O)
                    .Select(region => A(region["cut"])
                        .Select(O).Select(path => A(path["points"]).Select(P).ToArray()).ToArray())
                    .ToArray();
                // Places the source rectangle [minU, minV, maxU, maxV] of the flat sheet in 3D,
                // with u running along x, v along y and the min corner landing at origin; one
                // patch is added for each region overlapping the rectangle.
                Action<string, double[], double[], double[], double[], bool, double[]> face =
                    (name, source, origin, x, y, moving, bevel) => {
                        // The rectangle must be non-empty and lie within the piece bounds to
                        // 0.001.
                        Need(source[2] > source[0] && source[3] > source[1]
                            && source[0] >= bounds[0] - .001 && source[1] >= bounds[1] - .001
                            && source[2] <= bounds[2] + .001 && source[3] <= bounds[3] + .001,
                            "书型盒裱贴区超出物料范围，请检查包边参数。");
                        // Normal is x cross y: x = (1,0,0) with y = (0,1,0) gives (0,0,1), and
                        // with y = (0,0,-1) it gives (0,1,0).
                        var z = new[] {
                            x[1] * y[2] - x[2] * y[1],
                            x[2] * y[0] - x[0] * y[2],
                            x[0] * y[1] - x[1] * y[0] };
                        // Columns are x, y, normal and translation; subtracting the source min
                        // corner maps sheet point (source[0], source[1]) to origin, moved half the
                        // sheet thickness against the normal, so 1 toward -normal for a board face
                        // with g = 2.
                        var transform = new[] {
                            x[0], x[1], x[2], 0.0,
                            y[0], y[1], y[2], 0.0,
                            z[0], z[1], z[2], 0.0,
                            origin[0] - x[0] * source[0] - y[0] * source[1] - z[0] * thickness / 2,
                            origin[1] - x[1] * source[0] - y[1] * source[1] - z[1] * thickness / 2,
                            origin[2] - x[2] * source[0] - y[2] * source[1] - z[2] * thickness / 2, 1.0 };
                        // The first surviving region keeps the plain name and later ones become
                        // name-2, name-3 and so on, keeping ids unique within a face.
                        var k = 0;
                        foreach (var domain in domains)
                        {
                            // A region whose clipped outer ring has fewer than 3 points or
                            // near-zero area gives no patch; clipped inner rings are kept only
                            // above the same area.
                            var outer = ClipAssemblyRing(domain[0], source);
                            if (outer.Length < 3 || Math.Abs(RingArea(outer)) < 1e-6) continue;
                            var contours = new[] { outer }
                                .Concat(domain.Skip(1).Select(ring => ClipAssemblyRing(ring, source))
                                    .Where(ring => ring.Length >= 3 && Math.Abs(RingArea(ring)) > 1e-6))
                                .ToArray();
                            var patch = new Dictionary<string, object> {
                                ["id"] = name + (k++ == 0 ? "" : "-" + k), ["parent"] = "", ["hinge"] = null,
                                ["role"] = grey ? "board" : "paper", ["contours"] = contours,
                                ["patchBounds"] = source,
                                ["assembledTransform"] = transform,
                                ["bevel"] = bevel ?? new double[4]
                            };
                            // Moving patches carry a -110 degree rotation about the x axis through
                            // pivot; fixed patches have no assemblyOpening entry.
                            if (moving)
                                patch["assemblyOpening"] = new Dictionary<string, object> {
                                    ["pivot"] = pivot, ["axis"] = new[] { 1.0, 0.0, 0.0 },
                                    ["angle"] = -110.0 };
                            faces.Add(patch);
                        }
                    };
                var x0 = new[] { 1.0, 0, 0 };
                var y0 = new[] { 0.0, 1, 0 };
                var z0 = new[] { 0.0, 0, 1 };
                // The case sheet runs up the v axis as front (closureH), cover (w), spine (h) and
                // back (w), each l long; closed, the back lies at z = 0, spine at y = -w/2, cover
                // at z = -h and the front rises at y = w/2, with paper one thickness outside the
                // board.
                if (pieceId == "caseBoard" || pieceId == "caseWrap")
                {
                    // Paper faces start caseTurnIn in from the sheet edge, leaving that margin for
                    // turn-ins; board faces start at the bound.
                    var inset = grey ? 0.0 : r("caseTurnIn");
                    var startX = bounds[0] + inset;
                    var startY = bounds[1] + inset;
                    var glueReserve = grey ? 0.0 : t;
                    face("back", new[] { startX, startY + closureH + w + h,
                        startX + l, startY + closureH + 2 * w + h },
                        new[] { -l / 2, -w / 2, glueReserve }, x0, y0, false,
                        grey ? new[] { 0.0, g, 0, 0 } : null);
                    face("spine", new[] { startX, startY + closureH + w,
                        startX + l, startY + closureH + w + h },
                        new[] { -l / 2, -w / 2 - glueReserve, -h }, x0, z0, false,
                        grey ? new[] { 0.0, g, 0, g } : null);
                    face("cover", new[] { startX, startY + closureH,
                        startX + l, startY + closureH + w }, new[] { -l / 2, w / 2, -h - glueReserve },
                        x0, new[] { 0.0, -1, 0 }, true,
                        grey ? new[] { 0.0, g, 0, g } : null);
                    face("front", new[] { startX, startY,
                        startX + l, startY + closureH }, new[] { -l / 2, w / 2 + glueReserve, -h + closureH },
                        x0, new[] { 0.0, 0, -1 }, true,
                        grey ? new[] { 0.0, 0, 0, g } : null);
                    // From revision 9 the case paper also gets turn-in strips; faces is copied
                    // with ToArray because the loop appends to it.
                    if (!grey && top)
                    {
                        foreach (var item in faces.ToArray())
                        {
                            var patchBounds = P(item["patchBounds"]);
                            var id = S(item, "id");
                            // The strip spans the face's v range less g + 2t at each end that
                            // meets a neighbouring face, except the front's lower end and the
                            // back's upper end. Example: a cover from 10 to 110 with g = 2, t =
                            // 0.3 gives 14.6 to 105.4.
                            var v0 = patchBounds[1] + (id == "front" ? 0 : g + 2 * t);
                            var v1 = patchBounds[3] - (id == "back" ? 0 : g + 2 * t);
                            if (v1 <= v0) continue;
                            foreach (var side in new[] { -1, 1 })
                            {
                                // A left strip covers the margin from bounds[0] to startX, a right
                                // strip from startX + l to bounds[2].
                                var anchor = side < 0 ? startX : startX + l;
                                var base0 = new[] {
                                    side < 0 ? bounds[0] : anchor, v0,
                                    side < 0 ? anchor : bounds[2], v1 };
                                var turnFace = new[] { new[] { base0[0], base0[1] },
                                    new[] { base0[2], base0[1] },
                                    new[] { base0[2], base0[3] }, new[] { base0[0], base0[3] } };
                                // The shallow copy keeps the parent face's transform and any
                                // opening, so the strip moves with its face; edgeWrap records axis
                                // 0, the side, the u anchor, board thickness and a radius of
                                // 0.64t.
                                var verticalTurn = new Dictionary<string, object>(item);
                                verticalTurn["id"] = id + (side < 0 ? "-turn-left" : "-turn-right");
                                verticalTurn["patchBounds"] = base0;
                                verticalTurn["contours"] = new[] { turnFace };
                                verticalTurn["bevel"] = new double[4];
                                verticalTurn["edgeWrap"] = new Dictionary<string, object> {
                                    ["axis"] = 0, ["side"] = side, ["anchor"] = anchor,
                                    ["boardThickness"] = g, ["radius"] = t * .64 };
                                faces.Add(verticalTurn);
                            }
                            // Front and back also get an end strip past their free edge: below the
                            // front's lower bound or above the back's upper bound.
                            if (id == "front" || id == "back")
                            {
                                var side = id == "front" ? -1 : 1;
                                var endAnchor = patchBounds[side < 0 ? 1 : 3];
                                // Turn-in length left after crossing board, paper and the edge
                                // wrap. Example: caseTurnIn 15, g = 2, t = 0.3 gives 15 - 2 - 0.3
                                // - 0.219 = 12.48, above the 0.1 minimum.
                                var contentTurn = inset - g - t - 1.1415926535897931 * t * .64;
                                Need(contentTurn > .1,
                                    "皮壳面纸内折需要跨过灰板厚度并保留粘接长度，请增加内折高度。");
                                // endTurn, 12.78 in that example, is trimmed from both ends of the
                                // strip, so l must exceed 25.56 there.
                                var endTurn = Math.Max(t, contentTurn) + t;
                                Need(l > 2 * endTurn,
                                    "皮壳面纸两侧回折需要保留中间粘接空间，请缩短内折高度。");
                                var base0 = new[] {
                                    startX + endTurn,
                                    side < 0 ? bounds[1] : endAnchor,
                                    startX + l - endTurn,
                                    side < 0 ? endAnchor : bounds[3] };
                                var turnFace = new[] { new[] { base0[0], base0[1] },
                                    new[] { base0[2], base0[1] }, new[] { base0[2], base0[3] },
                                    new[] { base0[0], base0[3] } };
                                var endTurnPatch = new Dictionary<string, object>(item);
                                endTurnPatch["id"] = id + "-turn-end";
                                endTurnPatch["patchBounds"] = base0;
                                endTurnPatch["contours"] = new[] { turnFace };
                                endTurnPatch["bevel"] = new double[4];
                                endTurnPatch["edgeWrap"] = new Dictionary<string, object> {
                                    ["axis"] = 1, ["side"] = side, ["anchor"] = endAnchor,
                                    ["boardThickness"] = g, ["radius"] = t * .64 };
                                faces.Add(endTurnPatch);
                            }
                        }
                    }
                }
                else if (pieceId == "trayBoard" || pieceId == "trayWrap")
                {
                    // Board faces start trayH in, so the walls fold out around the base; paper
                    // faces start at the wrap margins.
                    var inset = grey ? trayH : r("wrapMarginX");
                    var insetY = grey ? trayH : r("wrapMarginY");
                    var startX = bounds[0] + inset;
                    var startY = bounds[1] + insetY;
                    // The tray hangs under the case back: its bottom sits g plus one paper layer,
                    // or two from revision 9, below z = 0, and its walls run down to glueReserve -
                    // trayH. Example g = 2, t = 0.3 at revision 9: bottom at -2.6.
                    var glueReserve = -(g + (top ? 2 : 1) * t);
                    // Paper faces sit one paper thickness outside the board, above the bottom and
                    // outward from each wall.
                    var wrapGlueReserve = grey ? 0.0 : t;
                    face("bottom", new[] { startX, startY,
                        startX + baseL, startY + baseW },
                        new[] { -baseL / 2, -baseW / 2, glueReserve + wrapGlueReserve },
                        x0, y0, false,
                        grey ? new[] { g, g, g, g } : null);
                    face("rear", new[] { startX, startY - trayH,
                        startX + baseL, startY }, new[] { -baseL / 2, -baseW / 2 - wrapGlueReserve, glueReserve - trayH },
                        x0, z0, false,
                        grey ? new[] { g, 0, g, g } : null);
                    face("front", new[] { startX, startY + baseW,
                        startX + baseL, startY + baseW + trayH },
                        new[] { -baseL / 2, baseW / 2 + wrapGlueReserve, glueReserve },
                        x0, new[] { 0.0, 0, -1 }, false,
                        grey ? new[] { g, g, g, 0 } : null);
                    face("left", new[] { startX - trayH, startY,
                        startX, startY + baseW },
                        new[] { -baseL / 2 - wrapGlueReserve, -baseW / 2, glueReserve - trayH },
                        z0, y0, false,
                        grey ? new[] { 0.0, g, g, g } : null);
                    face("right", new[] { startX + baseL, startY,
                        startX + baseL + trayH, startY + baseW },
                        new[] { baseL / 2 + wrapGlueReserve, -baseW / 2, glueReserve },
                        new[] { 0.0, 0, -1 }, y0, false,
                        grey ? new[] { g, g, 0, g } : null);
                    if (!grey)
                    {
                        // The turn-in runs down each wall's inside for up to trayH - g - t and any
                        // excess crosses the floor. Example trayH 30, g 2, t 0.3: turnIn 20 stays
                        // on the walls; turnIn 30 puts 27.7 on the walls and 2.3 on the floor.
                        var turnIn = r("trayTurnIn");
                        var available = trayH - g - t;
                        var innerTurn = Math.Min(turnIn, available);
                        var endTurn = Math.Max(0.0, turnIn - available);
                        var innerX = -baseL / 2 + g + t;
                        var innerY = -baseW / 2 + g + t;
                        var innerZ = glueReserve - g - t;
                        // Opposite floor turn-ins must not meet; a 100 x 80 base with g = 2, t =
                        // 0.3 keeps endTurn below 37.4.
                        Need(endTurn < Math.Min(baseL, baseW) / 2 - g - 2 * t,
                            "内斗内折延伸到底面后需要保留对边搭接空间，请缩短内折高度。");
                        // Inside faces come from the sheet's outer margins between endTurn and
                        // turnIn from each edge, placed one board-plus-paper in from the outer
                        // walls.
                        face("inside-left", new[] { bounds[0] + endTurn, startY + g + t,
                            bounds[0] + turnIn, startY + baseW - g - t },
                            new[] { innerX, innerY, glueReserve - trayH + innerTurn },
                            new[] { 0.0, 0, -1 }, y0, false, null);
                        face("inside-right", new[] { bounds[2] - turnIn, startY + g + t,
                            bounds[2] - endTurn, startY + baseW - g - t },
                            new[] { -innerX, innerY, glueReserve - trayH },
                            z0, y0, false, null);
                        face("inside-rear", new[] { startX, bounds[1] + endTurn,
                            startX + baseL - 2 * g, bounds[1] + turnIn },
                            new[] { -baseL / 2 + g, innerY, glueReserve - trayH + innerTurn },
                            x0, new[] { 0.0, 0, -1 }, false, null);
                        face("inside-front", new[] { startX, bounds[3] - turnIn,
                            startX + baseL - 2 * g, bounds[3] - endTurn },
                            new[] { -baseL / 2 + g, -innerY, glueReserve - trayH },
                            x0, z0, false, null);
                        // Floor faces exist only when the turn-in is longer than the wall, each
                        // using the outermost endTurn of its margin.
                        if (endTurn > 1e-6)
                        {
                            face("floor-left", new[] { bounds[0], startY + g + t,
                                bounds[0] + endTurn, startY + baseW - g - t },
                                new[] { innerX + endTurn, innerY, innerZ },
                                new[] { -1.0, 0, 0 }, y0, false, null);
                            face("floor-right", new[] { bounds[2] - endTurn, startY + g + t,
                                bounds[2], startY + baseW - g - t },
                                new[] { -innerX, innerY, innerZ },
                                new[] { -1.0, 0, 0 }, y0, false, null);
                            face("floor-rear", new[] { startX, bounds[1],
                                startX + baseL - 2 * g - t, bounds[1] + endTurn },
                                new[] { -baseL / 2 + g, innerY + endTurn, innerZ - t },
                                x0, new[] { 0.0, -1, 0 }, false, null);
                            face("floor-front", new[] { startX, bounds[3] - endTurn,
                                startX + baseL - 2 * g - t, bounds[3] },
                                new[] { -baseL / 2 + g, -innerY, innerZ - t },
                                x0, new[] { 0.0, -1, 0 }, false, null);
                        }
                    }
                }
                else if (same)
                {
                    var layLeft = bounds[0];
                    var coverTop = bounds[1] + trayH + 2 * t;
                    var layLength = r("linerW");
                    // The cover liner lies g + 2t above z = -h, on the inner side of the cover
                    // board and its paper.
                    var coverFlatZ = -h + g + 2 * t;
                    var glueInset = g + 2 * t;
                    var liner = new[] { -1.0, 0.0, 0.0 };
                    face("front-liner", new[] { layLeft, bounds[1], layLeft + layLength, coverTop },
                        new[] { layLength / 2, w / 2 - glueInset, -h + trayH + 2 * t },
                        liner, new[] { 0.0, 0, -1 }, true, new[] { 0.0, 0, 0, -t });
                    face("cover-liner", new[] { layLeft, coverTop + glueInset,
                        layLeft + layLength, coverTop + w - glueInset },
                        new[] { layLength / 2, w / 2 - glueInset, coverFlatZ },
                        liner, new[] { 0.0, -1, 0 }, true, new[] { 0.0, -t, 0, -t });
                    face("spine-liner", new[] { layLeft, coverTop + w, layLeft + layLength, bounds[3] },
                        new[] { layLength / 2, -w / 2 + glueInset, -h }, liner, z0, false, new[] { 0.0, -t, 0, 0 });
                }
                else
                {
                    // Earlier revisions read the liner sheet along v as spine (trayH + 2t), cover,
                    // then front; the liner plane uses one paper layer before revision 9 and two
                    // after.
                    var layLeft = bounds[0];
                    var coverTop = bounds[1] + trayH + 2 * t;
                    var layLength = r("linerW");
                    var frontZ = -h + g + (top ? 2 : 1) * t;
                    var glueInset = g + (top ? 2 : 1) * t;
                    face("cover-liner", new[] {
                        layLeft, coverTop + glueInset, layLeft + layLength, coverTop + w - glueInset },
                        new[] { -layLength / 2, -w / 2 + glueInset, frontZ }, x0, y0, true,
                        new[] { 0.0, -t, 0, -t });
                    face("front-liner", new[] { layLeft, coverTop + w, layLeft + layLength, bounds[3] },
                        new[] { -layLength / 2, w / 2 - glueInset, frontZ }, x0, z0, true,
                        new[] { 0.0, -t, 0, 0 });
                    face("spine-liner", new[] { layLeft, bounds[1], layLeft + layLength, coverTop },
                        new[] { -layLength / 2, -w / 2 + glueInset, frontZ + trayH + 2 * t }, x0,
                        new[] { 0.0, 0, -1 }, false, new[] { 0.0, 0, 0, -t });
                }
                // geometryHash is computed from the whole geometry, not this piece alone, and
                // sourceMachining keeps the raw piece.
                var model = new Dictionary<string, object> {
                    ["schema"] = "dieline-preview-3d/1", ["units"] = "mm",
                    ["templateId"] = S(template, "id").Replace("local:", ""),
                    ["templateRevision"] = template["revision"], ["foldProfile"] = "rigid-assembled",
                    ["geometryHash"] = Fingerprint(geometry),
                    ["sourcePiece"] = pieceId, ["sourceBounds"] = geometry["bounds"],
                    ["bounds"] = bounds, ["thickness"] = thickness,
                    ["dimensions"] = geometry["dimensions"],
                    ["faces"] = faces.ToArray(), ["cut"] = piece["cut"], ["crease"] = new object[0],
                    ["sourceMachining"] = piece
                };
                // At revision 10 the placed liner patches become supports, and the visible face is
                // the single unclipped region with the identity transform, so exactly one region
                // is required.
                if (pieceId == "liner" && same)
                {
                    Need(domains.Length == 1, "书型盒内衬需要一片完整物料。");
                    model["bookLiner"] = new Dictionary<string, object> { ["supports"] = faces.ToArray() };
                    model["faces"] = new[] { new Dictionary<string, object> {
                        ["id"] = "continuous-liner", ["parent"] = "", ["hinge"] = null,
                        ["role"] = "paper", ["contours"] = domains[0], ["patchBounds"] = bounds,
                        ["bevel"] = new double[4], ["assembledTransform"] = identityMatrix } };
                }
                // The revision 10 case paper also exposes its single region's contours together
                // with the board thickness.
                if (pieceId == "caseWrap" && same)
                {
                    Need(domains.Length == 1, "书型盒皮壳需要一张完整面纸。");
                    model["bookCase"] = new Dictionary<string, object> {
                        ["boardThickness"] = g, ["sourceContours"] = domains[0] };
                }
                // Only the tray board gets detachedOffcuts, worked out from its regions and placed
                // faces.
                if (pieceId == "trayBoard")
                    model["detachedOffcuts"] = DetachedOffcutRegions(domains, faces);
                // The tray board's role is base; every other component uses its piece id as role.
                components.Add(new Dictionary<string, object> {
                    ["role"] = pieceId == "trayBoard" ? "base" : pieceId,
                    ["pieceId"] = pieceId,
                    ["label"] = piece["name"],
                    ["rootTransform"] = identityMatrix,
                    ["openingVector"] = new[] { 0.0, 0.0, 0.0 },
                    ["model"] = model
                });
            }
            if (same)
            {
                // Single cannot fail here: the five ids were checked, and each piece adds exactly
                // one component.
                var caseModel = O(components.Single(c => S(c, "pieceId") == "caseWrap")["model"]);
                var trayModel = O(components.Single(c => S(c, "pieceId") == "trayBoard")["model"]);
                var trayWrapModel = O(components.Single(c => S(c, "pieceId") == "trayWrap")["model"]);
                // The tray paper's support mirrors each tray board face as its full patchBounds
                // rectangle with the board transform, ignoring region clipping.
                var paperFaces = A(trayModel["faces"]).Select(O).Select(face => {
                    var fb = P(face["patchBounds"]);
                    return new Dictionary<string, object> { ["id"] = face["id"],
                        ["assembledTransform"] = face["assembledTransform"],
                        ["contours"] = new[] { new[] { new[] { fb[0], fb[1] }, new[] { fb[2], fb[1] },
                            new[] { fb[2], fb[3] }, new[] { fb[0], fb[3] } } }
                    };
                }).ToArray();
                trayWrapModel["bookTray"] = new Dictionary<string, object> {
                    ["kind"] = "paper", ["support"] = new Dictionary<string, object> {
                        ["thickness"] = g, ["faces"] = paperFaces } };
                // The tray board is tagged as board with the paper thickness, pairing with the
                // paper tag carrying the board thickness.
                trayModel["bookTray"] = new Dictionary<string, object> {
                    ["kind"] = "board", ["paperThickness"] = t };
                // This stores the same case model object that is already in components, not a copy.
                // bookLiner exists here because the revision-10 liner branch above has run.
                O(O(components.Single(c => S(c, "pieceId") == "liner")["model"])["bookLiner"])["caseSupport"] = caseModel;
            }
            // Wraps the five components with pairId set to the caller's identity.
            return new Dictionary<string, object> {
                ["schema"] = "dieline-preview-3d-pair/1", ["pairId"] = identity,
                ["sourceMode"] = "single-instance", ["kind"] = "rigid-book", ["label"] = "书型盒",
                ["units"] = "mm", ["components"] = components.ToArray() };
        }

    }
}
