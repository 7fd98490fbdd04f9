/*
 * Builds the 3D preview assembly for a rigid box made of two bevelled half shells, a connector and
 * an inner tray. It reads the flat dieline pieces and resolved dimensions from the geometry
 * dictionary and checks the template, the piece set and the material limits. Each piece is then
 * folded by mapping rectangles of its flat layout onto 3D panels. Afterwards the code adds paper
 * turn-over edges and bent paper profiles, crops the slanted openings of the shell paper, and
 * drops the tray pieces to sit under the board. Every piece becomes one component of a single
 * returned pair dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline
{
    public static partial class Preview3DModel
    {
        /// <summary>
        /// Accepts only one template id, after any "local:" prefix is removed, at revision 5. It
        /// also requires exactly the seven expected pieces and board and paper thicknesses inside
        /// fixed ranges. Each piece in the output has an identity root transform and a zero opening
        /// vector, so all placement lives in the per-face assembled transforms.
        /// </summary>
        private static Dictionary<string, object> BuildRigidDoubleShellAssembly(Dictionary<string, object> geometry, string identity)
        {
            var template = O(geometry["template"]);
            Need(S(template, "id").Replace("local:", "") == "ce055159667b53cb8e7052ff86b1b26c" && System.Convert.ToInt32(template["revision"]) == 5, "斜角双半壳预览需要修订5的开槽与裱贴规则，请使用当前模板生成。");
            var rigidBox = O(geometry["rigidBox"]);
            // ToDictionary throws on a repeated piece id, so duplicates fail here before the set
            // check below.
            var pieces = A(rigidBox["pieces"]).Select(O).ToDictionary(p => S(p, "id"));
            var resolved = O(geometry["resolved"]);
            // Every dimension below is read through N, which converts the resolved value for the
            // key to double.
            Func<string, double> N = key => System.Convert.ToDouble(resolved[key]);
            double outerL = N("outerL");
            double outerW = N("outerW");
            double outerH = N("outerH");
            double board = N("boardThickness");
            double paper = N("t");
            double trayThickness = N("trayThickness");
            // The center clearance is the gap between the two shell halves: the left half ends at
            // x = -split/2 and the right half starts at x = +split/2 in assembled space.
            double split = N("shellCenterClearance");
            // Exactly one tray paper piece is expected, and the resolved wrap mode chooses which
            // id the set check below requires.
            string wrapPieceId = S(resolved, "trayWrapMode") == "全包底" ? "trayWrapFull" : "trayWrapHalf";
            // Both key lists are sorted, so order does not matter, but an extra, missing or wrong
            // piece fails the check. This also means at most one of trayWrapFull and trayWrapHalf
            // reaches the loop.
            Need(pieces.Keys.OrderBy(x => x).SequenceEqual(new[] { "trayBoard", "shellBoard", "connectorBoard", "shellWrap", "connectorWrap", "connectorLiner", wrapPieceId }.OrderBy(x => x)), "斜角双半壳需要完整的七片灰板与面纸。");
            Need(board >= 1.5 && board <= 3 && trayThickness >= 1.5 && trayThickness <= 3 && paper >= 0.1 && paper <= 0.5, "斜角双半壳支持1.5–3毫米灰板与0.1–0.5毫米面纸，请调整材料厚度。");
            // Worked example: trayH 40, trayThickness 2 and paper 0.2 pass the first bound (40 >
            // 4.2). With trayL 100 and trayW 80, trayTurnIn must stay below 40 − 2 − 1 + 40 − 2 −
            // 0.6 = 74.4.
            Need(N("trayH") > trayThickness + 6 * paper + 1 && N("trayTurnIn") < N("trayH") - trayThickness - 5 * paper + Math.Min(N("trayL"), N("trayW")) / 2 - trayThickness - 3 * paper, "内斗内折落底后需要为对边和搭口保留空间，请调整内折高度。");

            var identityX = new[] { 1d, 0, 0 };
            var y = new[] { 0d, 1, 0 };
            var z = new[] { 0d, 0, 1 };
            var negativeY = new[] { 0d, -1, 0 };
            var negativeZ = new[] { 0d, 0, -1 };
            var identityMatrix = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            var components = new List<IDictionary<string, object>>();
            // The fixed order sets the order of the output components, and filtering by
            // ContainsKey skips whichever tray wrap is absent.
            foreach (var id in new[] { "trayBoard", "shellBoard", "connectorBoard", "shellWrap", "connectorWrap", "connectorLiner", "trayWrapFull", "trayWrapHalf" }.Where(pieces.ContainsKey))
            {
                var isBoard = id.EndsWith("Board", StringComparison.Ordinal);
                var assemblyBounds = P(pieces[id]["bounds"]);
                // Release points are flat-layout positions, in the same coordinates as the piece
                // bounds. For each shell piece they sit at one and three quarters along the
                // length, at half the width. They stay null for trayBoard, connectorBoard and
                // connectorLiner. A non-null list also switches on detached offcuts further down.
                var wrapReleases = id == "shellBoard" ? new[] { new[] { assemblyBounds[0] + outerH + outerL / 4, assemblyBounds[1] + N("shellBoardMargin") + outerW / 2 }, new[] { assemblyBounds[0] + outerH + 3 * outerL / 4, assemblyBounds[1] + N("shellBoardMargin") + outerW / 2 } }
                    : id == "shellWrap" ? new[] { new[] { assemblyBounds[0] + N("shellWrapTurnIn") + 1 + outerH + 0.3 + N("shellPanelsSpan") / 4, assemblyBounds[1] + N("shellPaperMargin") + outerW / 2 }, new[] { assemblyBounds[0] + N("shellWrapTurnIn") + 1 + outerH + 0.3 + 3 * N("shellPanelsSpan") / 4 + N("doorGap"), assemblyBounds[1] + N("shellPaperMargin") + outerW / 2 } }
                    : id == "trayWrapFull" ? new[] { new[] { assemblyBounds[0] + N("trayPaperMargin") + N("trayL") / 2, assemblyBounds[1] + N("trayPaperMargin") + N("trayW") / 2 } }
                    : id == "connectorWrap" ? new[] { new[] { (assemblyBounds[0] + assemblyBounds[2]) / 2, (assemblyBounds[1] + assemblyBounds[3]) / 2 } }
                    : id == "trayWrapHalf" ? new[] { new[] { assemblyBounds[0] + 20 + N("trayL") / 2, assemblyBounds[1] + 15 + N("trayH") / 2 }, new[] { assemblyBounds[0] + 20 + N("trayL") / 2, (assemblyBounds[1] + assemblyBounds[3]) / 2 + 15 + N("trayH") / 2 } }
                    : null;
                // trayBoard uses the tray thickness, the other boards use the shell board
                // thickness, and every paper piece uses the paper thickness t.
                var piece = new AssembledPiece(geometry, pieces[id], isBoard ? (id == "trayBoard" ? trayThickness : board) : paper, wrapReleases);
                var bounds = piece.Bounds;
                var openingCrop = new Dictionary<string, double[][]>();
                // The shell board is laid out flat along x as left end panel (outerH), left top,
                // center gap, right top and right end panel. Along y it runs front extension
                // strip, top panel (outerW) and rear extension strip.
                if (id == "shellBoard")
                {
                    var top = bounds[1] + N("shellBoardMargin");
                    var lowerEnd = bounds[0] + outerH + outerL / 2;
                    // The flat center gap is split wide and centered on the middle of the top run.
                    // For example, outerL 200 and split 4 give left top ending 98 mm past the end
                    // panel, which matches the left half spanning x = -100 to -2.
                    var topStart = lowerEnd - split / 2;
                    var topEnd = lowerEnd + split / 2;
                    var extension = N("shellExtension");
                    // Each Patch call receives a flat rectangle, a 3D origin, two direction
                    // vectors and a four-value thickness array. Zeros in that array fall on the
                    // patch sides that face the center gap or a fold. Origins are measured from
                    // the box center, with the top face at z = -outerH.
                    piece.Patch("left-top", new[] { bounds[0] + outerH, top, topStart, top + outerW }, new[] { -outerL / 2, outerW / 2, -outerH }, identityX, negativeY, new[] { board, board, 0, board });
                    piece.Patch("left-end", new[] { bounds[0], top, bounds[0] + outerH, top + outerW }, new[] { -outerL / 2, outerW / 2, 0 }, negativeZ, negativeY, new[] { 0, board, board, board });
                    piece.Patch("left-front", new[] { bounds[0] + outerH, top - extension, topStart, top }, new[] { -outerL / 2, outerW / 2, -outerH + extension }, identityX, negativeZ, new[] { board, 0, 0, board });
                    piece.Patch("left-rear", new[] { bounds[0] + outerH, top + outerW, topStart, top + outerW + extension }, new[] { -outerL / 2, -outerW / 2, -outerH }, identityX, z, new[] { board, board, 0, 0 });
                    piece.Patch("right-top", new[] { topEnd, top, bounds[0] + outerH + outerL, top + outerW }, new[] { split / 2, outerW / 2, -outerH }, identityX, negativeY, new[] { 0, board, board, board });
                    piece.Patch("right-end", new[] { bounds[0] + outerH + outerL, top, bounds[2], top + outerW }, new[] { outerL / 2, outerW / 2, -outerH }, z, negativeY, new[] { board, board, 0, board });
                    piece.Patch("right-front", new[] { topEnd, top - extension, bounds[0] + outerH + outerL, top }, new[] { split / 2, outerW / 2, -outerH + extension }, identityX, negativeZ, new[] { 0, 0, board, board });
                    piece.Patch("right-rear", new[] { topEnd, top + outerW, bounds[0] + outerH + outerL, top + outerW + extension }, new[] { split / 2, -outerW / 2, -outerH }, identityX, z, new[] { 0, board, board, 0 });
                    // Both halves get an opening about the y axis at the outer end edges, pushed
                    // out by one paper thickness. The angles are mirrored (90 and -90), so the
                    // halves swing in opposite directions.
                    piece.Opening("left", new[] { -outerL / 2 - paper, 0, 0 }, y, 90);
                    piece.Opening("right", new[] { outerL / 2 + paper, 0, 0 }, y, -90);
                }
                else if (id == "shellWrap")
                {
                    // The shell paper takes its fold positions from named reference points in the
                    // piece data rather than from bounds. The lookup accepts a point given either
                    // directly or inside a dictionary under "a", and Single fails unless exactly
                    // one reference matches.
                    Func<string, double[]> top = key =>
                    {
                        var point = A(A(pieces[id]["reference"]).Select(O).Single(q => S(q, "id") == "shellWrap_" + key + "/0")["points"])[0];
                        return point is Dictionary<string, object> ? P(O(point)["a"]) : P(point);
                    };
                    var lowerEnd = top("s201p0")[0];
                    var topStart = top("s200p0")[0];
                    var topEnd = top("s338p0")[0];
                    var topPlane = top("s339p0")[0];
                    var seam = top("s167p0")[1];
                    var extension = N("shellExtension");
                    var neck = N("slopeNeck");
                    // Paper patches are offset one paper thickness outward from the matching board
                    // faces, for example the top at z = -outerH - paper and the ends at x =
                    // ±(outerL/2 + paper). No thickness array is passed.
                    piece.Patch("left-top", new[] { lowerEnd, seam, topStart, seam + outerW }, new[] { -outerL / 2, outerW / 2, -outerH - paper }, identityX, negativeY, null);
                    piece.Patch("left-end", new[] { lowerEnd - outerH, seam, lowerEnd, seam + outerW }, new[] { -outerL / 2 - paper, outerW / 2, 0 }, negativeZ, negativeY, null);
                    piece.Patch("left-front", new[] { lowerEnd, seam - extension, topStart, seam }, new[] { -outerL / 2, outerW / 2 + paper, -outerH + extension }, identityX, negativeZ, null);
                    piece.Patch("left-rear", new[] { lowerEnd, seam + outerW, topStart, seam + outerW + extension }, new[] { -outerL / 2, -outerW / 2 - paper, -outerH }, identityX, z, null);
                    piece.Patch("right-top", new[] { topEnd, seam, topPlane, seam + outerW }, new[] { split / 2, outerW / 2, -outerH - paper }, identityX, negativeY, null);
                    piece.Patch("right-end", new[] { topPlane, seam, topPlane + outerH, seam + outerW }, new[] { outerL / 2 + paper, outerW / 2, -outerH }, z, negativeY, null);
                    piece.Patch("right-front", new[] { topEnd, seam - extension, topPlane, seam }, new[] { split / 2, outerW / 2 + paper, -outerH + extension }, identityX, negativeZ, null);
                    piece.Patch("right-rear", new[] { topEnd, seam + outerW, topPlane, seam + outerW + extension }, new[] { split / 2, -outerW / 2 - paper, -outerH }, identityX, z, null);
                    // Each crop is a quadrilateral in flat coordinates whose one slanted edge runs
                    // from the full extension depth at the end to the neck depth at the center.
                    // Faces of the matching extension patch are later clipped to it, which leaves
                    // the bevelled opening.
                    openingCrop["left-front"] = new[] { new[] { lowerEnd, seam - extension }, new[] { topStart, seam - neck }, new[] { topStart, seam }, new[] { lowerEnd, seam } };
                    openingCrop["left-rear"] = new[] { new[] { lowerEnd, seam + outerW }, new[] { topStart, seam + outerW }, new[] { topStart, seam + outerW + neck }, new[] { lowerEnd, seam + outerW + extension } };
                    openingCrop["right-front"] = new[] { new[] { topEnd, seam - neck }, new[] { topPlane, seam - extension }, new[] { topPlane, seam }, new[] { topEnd, seam } };
                    openingCrop["right-rear"] = new[] { new[] { topEnd, seam + outerW }, new[] { topPlane, seam + outerW }, new[] { topPlane, seam + outerW + extension }, new[] { topEnd, seam + outerW + neck } };
                    piece.Opening("left", new[] { -outerL / 2 - paper, 0, 0 }, y, 90);
                    piece.Opening("right", new[] { outerL / 2 + paper, 0, 0 }, y, -90);
                }
                else if (id == "connectorBoard" || id == "connectorWrap")
                {
                    // The connector lies flat as left wall (height), base (length) and right wall
                    // (height) along x, with the width along y. The paper version is inset by its
                    // turn-in on both axes.
                    var connectorLength = N("connectorL");
                    var connectorWidth = N("connectorW");
                    var connectorHeight = N("connectorH");
                    var wrapInset = isBoard ? 0.0 : N("connectorWrapTurnIn");
                    var baseX = bounds[0] + wrapInset;
                    var baseY = bounds[1] + wrapInset;
                    var baseFace = baseX + connectorHeight;
                    var centerY = baseY;
                    // The board base sits at z = -paper and the paper base at z = 0. The paper
                    // walls are also pushed out by one paper thickness in x so they sit outside
                    // the board.
                    var baseLift = -paper;
                    var boardBasePull = isBoard ? 0.0 : paper;
                    piece.Patch("base", new[] { baseFace, centerY, baseFace + connectorLength, centerY + connectorWidth }, new[] { -connectorLength / 2, -connectorWidth / 2, baseLift + boardBasePull }, identityX, y, isBoard ? new[] { board, 0, board, 0 } : null);
                    piece.Patch("left", new[] { baseFace - connectorHeight, centerY, baseFace, centerY + connectorWidth }, new[] { -connectorLength / 2 - boardBasePull, -connectorWidth / 2, baseLift - connectorHeight }, z, y, isBoard ? new[] { 0, 0, board, 0 } : null);
                    piece.Patch("right", new[] { baseFace + connectorLength, centerY, baseFace + connectorLength + connectorHeight, centerY + connectorWidth }, new[] { connectorLength / 2 + boardBasePull, -connectorWidth / 2, baseLift }, negativeZ, y, isBoard ? new[] { board, 0, 0, 0 } : null);
                }
                else if (id == "connectorLiner")
                {
                    double length = N("connectorL");
                    double width = N("connectorW");
                    double inset = N("connectorInset");
                    // The liner is placed across the inner width (connector width minus twice the
                    // inset). It sits one board and four papers down, and starts one board plus
                    // 2.5 papers in from the connector's left end.
                    double innerWidth = width - 2 * inset;
                    piece.Patch("liner", bounds, new[] { -length / 2 + board + 2.5 * paper, innerWidth / 2, -board - 4 * paper }, identityX, negativeY, null);
                }
                else if (id == "trayWrapFull")
                {
                    var length = N("trayL");
                    var width = N("trayW");
                    var height = N("trayH");
                    // The full tray wrap is a cross in flat coordinates: the bottom at (x0, y0)
                    // sized trayL by trayW, with a wall strip trayH deep on each of its four
                    // sides.
                    var x0 = bounds[0] + N("trayPaperMargin");
                    var y0 = bounds[1] + N("trayPaperMargin");
                    piece.Patch("bottom", new[] { x0, y0, x0 + length, y0 + width }, new[] { -length / 2, -width / 2, paper }, identityX, y, null);
                    piece.Patch("rear", new[] { x0, y0 - height, x0 + length, y0 }, new[] { -length / 2, -width / 2 - paper, -height }, identityX, z, null);
                    piece.Patch("front", new[] { x0, y0 + width, x0 + length, y0 + width + height }, new[] { -length / 2, width / 2 + paper, 0 }, identityX, negativeZ, null);
                    piece.Patch("left", new[] { x0 - height, y0, x0, y0 + width }, new[] { -length / 2 - paper, -width / 2, -height }, z, y, null);
                    piece.Patch("right", new[] { x0 + length, y0, x0 + length + height, y0 + width }, new[] { length / 2 + paper, -width / 2, 0 }, negativeZ, y, null);
                }
                else if (id == "trayWrapHalf")
                {
                    var length = N("trayL");
                    var width = N("trayW");
                    // The half wrap has two strips of equal height stacked in y, one per pair of
                    // adjacent walls. Each has a long wall of trayL followed by a short wall,
                    // between 20 mm margins at both ends.
                    var stripHeight = (bounds[3] - bounds[1]) / 2;
                    var shortStart = bounds[0] + 20 + length;
                    // The sign flips the second strip to the opposite corner. Side 0 places its
                    // long wall at +y and its short wall at +x, and side 1 mirrors both, all
                    // raised to z = 15.
                    for (int side = 0; side < 2; side++) { var stripY = bounds[1] + side * stripHeight; var sign = side == 0 ? 1d : -1d; piece.Patch($"long-{side}", new[] { bounds[0] + 20, stripY, shortStart, stripY + stripHeight }, new[] { -sign * length / 2, sign * (width / 2 + paper), 15 }, new[] { sign, 0, 0 }, negativeZ, null); piece.Patch($"short-{side}", new[] { shortStart, stripY, bounds[2] - 20, stripY + stripHeight }, new[] { sign * (length / 2 + paper), sign * width / 2, 15 }, new[] { 0, -sign, 0 }, negativeZ, null); }
                    var joinCenter = bounds[1] + stripHeight;
                    // The two 20 mm join tabs cover only the lower strip's height, from joinCenter
                    // to the bottom of the bounds. They sit two paper thicknesses outside the
                    // walls so they overlap the facing strip.
                    piece.Patch("join-left", new[] { bounds[0], joinCenter, bounds[0] + 20, bounds[3] }, new[] { length / 2 + 2 * paper, -width / 2 + 20, 15 }, negativeY, negativeZ, null);
                    piece.Patch("join-right", new[] { bounds[2] - 20, joinCenter, bounds[2], bounds[3] }, new[] { -length / 2, width / 2 + 2 * paper, 15 }, identityX, negativeZ, null);
                }
                else
                {
                    // Reached only by trayBoard in this loop, so the board branch of each argument
                    // applies: a margin of trayH and no turn-in.
                    AssembleTray(piece, N("trayL"), N("trayW"), N("trayH"), trayThickness, paper, isBoard ? N("trayH") : N("trayPaperMargin"), isBoard ? 0 : N("trayTurnIn"), isBoard);
                }
                var model = piece.Model();
                if (isBoard || wrapReleases != null)
                {
                    // Offcuts are requested for every board and for every piece with release
                    // points, which excludes only the liner.
                    model["detachedOffcuts"] = piece.DetachedOffcuts();
                }
                // Only the front and rear extension faces of the shell board get boundary bevel
                // mode, which matches the faces whose thickness arrays leave the slanted sides
                // open.
                if (id == "shellBoard") foreach (var face in A(model["faces"]).Select(O).Where(f => S(f, "id").EndsWith("front", StringComparison.Ordinal) || S(f, "id").EndsWith("rear", StringComparison.Ordinal))) face["bevelMode"] = "boundary";
                if (openingCrop.Count > 0)
                {
                    var clippedFaces = new List<IDictionary<string, object>>();
                    foreach (var face in A(model["faces"]).Select(O))
                    {
                        // A face matches a crop when its id equals the crop key or starts with the
                        // key plus "-", so ids with suffixes added by the model are also clipped.
                        var crop = openingCrop.FirstOrDefault(k => S(face, "id") == k.Key || S(face, "id").StartsWith(k.Key + "-", StringComparison.Ordinal));
                        if (crop.Value != null)
                        {
                            // Rings that clip to fewer than three points or to an area at or below
                            // 1e-7 are discarded. If no ring survives, the face is removed from
                            // the model entirely rather than kept empty.
                            var clipped = A(face["contours"]).Select(ring => ClipShellPolygon(A(ring).Select(P).ToArray(), crop.Value)).Where(ring => ring.Length >= 3 && Math.Abs(RingArea(ring)) > 1e-7).ToArray();
                            if (clipped.Length == 0) continue;
                            face["contours"] = clipped;
                        }
                        clippedFaces.Add(face);
                    }
                    model["faces"] = clippedFaces.ToArray();
                    foreach (var opening in openingCrop)
                    {
                        var frontSide = opening.Key.EndsWith("front", StringComparison.Ordinal);
                        // Front crops list the slanted edge as points 0 to 1 and rear crops as
                        // points 2 to 3. The chosen pair becomes the edge that the shell paper
                        // wraps over, with a run of turn-in plus one board and two papers.
                        var shoulder = opening.Value[frontSide ? 0 : 2];
                        var shell = opening.Value[frontSide ? 1 : 3];
                        AddShellPaperEdge(geometry, pieces[id], model, opening.Key + "-slope-wrap", opening.Key, shoulder, shell, N("shellWrapTurnIn") + board + 2 * paper, board, wrapReleases);
                    }
                }
                if (id == "trayWrapFull")
                {
                    var length = N("trayL");
                    var width = N("trayW");
                    var height = N("trayH");
                    var x0 = bounds[0] + N("trayPaperMargin");
                    var y0 = bounds[1] + N("trayPaperMargin");
                    // The turn-over run is the paper margin left beyond the wall strip. For
                    // example, a margin of 55 with trayH 40 gives 15 mm.
                    var trayWrapRun = N("trayPaperMargin") - height;
                    // The four rim edges are given in one rotational order around the cross: rear
                    // left to right, right wall downward, front right to left, and left wall
                    // upward.
                    AddShellPaperEdge(geometry, pieces[id], model, "rear-rim-wrap", "rear", new[] { x0, y0 - height }, new[] { x0 + length, y0 - height }, trayWrapRun, trayThickness, wrapReleases);
                    AddShellPaperEdge(geometry, pieces[id], model, "front-rim-wrap", "front", new[] { x0 + length, y0 + width + height }, new[] { x0, y0 + width + height }, trayWrapRun, trayThickness, wrapReleases);
                    AddShellPaperEdge(geometry, pieces[id], model, "left-rim-wrap", "left", new[] { x0 - height, y0 + width }, new[] { x0 - height, y0 }, trayWrapRun, trayThickness, wrapReleases);
                    AddShellPaperEdge(geometry, pieces[id], model, "right-rim-wrap", "right", new[] { x0 + length + height, y0 }, new[] { x0 + length + height, y0 + width }, trayWrapRun, trayThickness, wrapReleases);
                    foreach (var face in A(model["faces"]).Select(O).Where(f => S(f, "id").Contains("-rim-wrap")))
                    {
                        var horizontalPaperFace = S(face, "id").StartsWith("front", StringComparison.Ordinal) || S(face, "id").StartsWith("rear", StringComparison.Ordinal);
                        // The return stops short of the tray's inner floor. With trayH 40,
                        // trayThickness 2 and paper 0.2 it is 37.8 on the left and right walls and
                        // 37.5 on the front and rear, which clear one more paper plus 0.1.
                        O(face["paperEdge"])["returnDepth"] = height - trayThickness - paper - (horizontalPaperFace ? paper + 0.1 : 0);
                    }
                    foreach (var role in new[] { "front", "rear" })
                    {
                        foreach (var side in new[] { "left", "right" })
                        {
                            var cornerX = side == "left" ? x0 : x0 + length;
                            var lateralStart = role == "rear" ? y0 - height : y0 + width;
                            var lateralEnd = role == "rear" ? y0 : y0 + width + height;
                            var prefix = role + "-" + side + "-corner-turn";
                            // Corner flaps run along the side edges of the front and rear wall
                            // strips with twice the rim run. Their straight paper edge is then
                            // replaced by a bent profile.
                            AddShellPaperEdge(geometry, pieces[id], model, prefix, role, new[] { cornerX, side == "left" ? lateralEnd : lateralStart }, new[] { cornerX, side == "left" ? lateralStart : lateralEnd }, 2 * trayWrapRun, trayThickness, wrapReleases);
                            foreach (var face in A(model["faces"]).Select(O).Where(f => S(f, "id").StartsWith(prefix, StringComparison.Ordinal)))
                            {
                                var patchBounds = P(face["patchBounds"]);
                                // The bend is a quarter circle of radius 3 × paper, and the
                                // straight run fills the rest of the patch width. With paper 0.2
                                // and a 20 mm patch, the arc is about 0.942 and the run about
                                // 19.058. Left corners go straight then bend, and right corners
                                // bend then go straight, which mirrors the flap.
                                var bendRadius = 3 * paper;
                                var bendArc = Math.PI * bendRadius / 2;
                                var run = patchBounds[2] - patchBounds[0] - bendArc;
                                face.Remove("paperEdge");
                                face["paperProfile"] = new Dictionary<string, object> { ["axis"] = 0, ["sourceStart"] = patchBounds[0], ["start"] = side == "left" ? new[] { cornerX - bendRadius, -run - bendRadius } : new[] { cornerX, 0d }, ["angle"] = side == "left" ? Math.PI / 2 : 0d, ["segments"] = side == "left" ? new[] { new Dictionary<string, object> { ["length"] = run, ["turn"] = 0.0 }, new Dictionary<string, object> { ["length"] = bendArc, ["turn"] = -Math.PI / 2 } } : new[] { new Dictionary<string, object> { ["length"] = bendArc, ["turn"] = -Math.PI / 2 }, new Dictionary<string, object> { ["length"] = run, ["turn"] = 0.0 } } };
                            }
                        }
                    }
                }
                if (id == "connectorWrap")
                {
                    var turn = N("connectorWrapTurnIn");
                    var connectorLength = N("connectorL");
                    var connectorWidth = N("connectorW");
                    var connectorHeight = N("connectorH");
                    var x0 = bounds[0] + turn;
                    var centerY = bounds[1] + turn;
                    foreach (var side in new[] { "left", "base", "right" })
                    {
                        // For each connector panel the front edge runs in +x along the near side
                        // and the rear edge runs back in -x along the far side. Together with the
                        // two outer top edges this traces the outline in one rotational direction.
                        var sideEnd = side == "left" ? x0 : side == "base" ? x0 + connectorHeight : x0 + connectorHeight + connectorLength;
                        var sideStart = side == "left" ? x0 + connectorHeight : side == "base" ? x0 + connectorHeight + connectorLength : x0 + 2 * connectorHeight + connectorLength;
                        AddShellPaperEdge(geometry, pieces[id], model, side + "-front-wrap", side, new[] { sideEnd, centerY }, new[] { sideStart, centerY }, turn, board, wrapReleases);
                        AddShellPaperEdge(geometry, pieces[id], model, side + "-rear-wrap", side, new[] { sideStart, centerY + connectorWidth }, new[] { sideEnd, centerY + connectorWidth }, turn, board, wrapReleases);
                    }
                    AddShellPaperEdge(geometry, pieces[id], model, "left-top-wrap", "left", new[] { x0, centerY + connectorWidth }, new[] { x0, centerY }, turn, board, wrapReleases);
                    AddShellPaperEdge(geometry, pieces[id], model, "right-top-wrap", "right", new[] { x0 + 2 * connectorHeight + connectorLength, centerY }, new[] { x0 + 2 * connectorHeight + connectorLength, centerY + connectorWidth }, turn, board, wrapReleases);
                    // The top wraps fold over the outer wall edges and are given a paper-thick
                    // underlay.
                    foreach (var face in A(model["faces"]).Select(O).Where(f => S(f, "id").Contains("-top-wrap"))) O(face["paperEdge"])["underlayThickness"] = paper;
                }
                if (id == "shellWrap")
                {
                    // This lookup reads only the dictionary form of a reference point. Its keys
                    // are shifted against the patch block above: lowerEnd here is the point named
                    // topStart there, topStart here is the point named topEnd there, and
                    // lowerStart is the earlier lowerEnd.
                    Func<string, double[]> sourcePoint = key => P(O(A(A(pieces[id]["reference"]).Select(O).Single(q => S(q, "id") == "shellWrap_" + key + "/0")["points"])[0])["a"]);
                    var lowerEnd = sourcePoint("s200p0")[0];
                    var topStart = sourcePoint("s338p0")[0];
                    var seam = sourcePoint("s167p0")[1];
                    var slopeNeck = N("slopeNeck");
                    // Half the distance between the two halves' inner edges becomes the turn-in
                    // for each center wrap.
                    var sourceEndTurn = (topStart - lowerEnd) / 2;
                    var lowerStart = sourcePoint("s201p0")[0];
                    var topPlane = sourcePoint("s339p0")[0];
                    // Each end panel's outer edge is wrapped with whatever paper lies between it
                    // and the piece bounds, so the run comes from the layout rather than from a
                    // parameter.
                    AddShellPaperEdge(geometry, pieces[id], model, "left-end-base-wrap", "left-end", new[] { lowerStart - outerH, seam + outerW }, new[] { lowerStart - outerH, seam }, lowerStart - outerH - bounds[0], board, wrapReleases);
                    AddShellPaperEdge(geometry, pieces[id], model, "right-end-base-wrap", "right-end", new[] { topPlane + outerH, seam }, new[] { topPlane + outerH, seam + outerW }, bounds[2] - topPlane - outerH, board, wrapReleases);
                    foreach (var side in new[] { "left", "right" })
                    {
                        foreach (var wrapRole in new[] { "front", "rear" })
                        {
                            var sourceX = side == "left" ? lowerStart : topPlane;
                            var lateralStart = wrapRole == "front" ? seam - N("shellExtension") : seam + outerW;
                            var lateralEnd = wrapRole == "front" ? seam : seam + outerW + N("shellExtension");
                            var prefix = side + "-" + wrapRole + "-end-turn";
                            // End turns fold the extension strips around the end fold lines with a
                            // run of outerH. Their straight edge is then replaced by the same
                            // quarter-circle profile used for the tray corners.
                            AddShellPaperEdge(geometry, pieces[id], model, prefix, side + "-" + wrapRole, new[] { sourceX, side == "left" ? lateralEnd : lateralStart }, new[] { sourceX, side == "left" ? lateralStart : lateralEnd }, outerH, board, wrapReleases);
                            foreach (var face in A(model["faces"]).Select(O).Where(f => S(f, "id").StartsWith(prefix, StringComparison.Ordinal)))
                            {
                                var patchBounds = P(face["patchBounds"]);
                                var bendRadius = 3 * paper;
                                var bendArc = Math.PI * bendRadius / 2;
                                var run = patchBounds[2] - patchBounds[0] - bendArc;
                                face.Remove("paperEdge");
                                face["paperProfile"] = new Dictionary<string, object> { ["axis"] = 0, ["sourceStart"] = patchBounds[0], ["start"] = side == "left" ? new[] { sourceX - bendRadius, -run - bendRadius } : new[] { sourceX, 0d }, ["angle"] = side == "left" ? Math.PI / 2 : 0d, ["segments"] = side == "left" ? new[] { new Dictionary<string, object> { ["length"] = run, ["turn"] = 0.0 }, new Dictionary<string, object> { ["length"] = bendArc, ["turn"] = -Math.PI / 2 } } : new[] { new Dictionary<string, object> { ["length"] = bendArc, ["turn"] = -Math.PI / 2 }, new Dictionary<string, object> { ["length"] = run, ["turn"] = 0.0 } } };
                            }
                        }
                    }
                    foreach (var side in new[] { "left", "right" })
                    {
                        foreach (var exposedRole in new[] { "front", "top", "rear" })
                        {
                            var sourceX = side == "left" ? lowerEnd : topStart;
                            // The inner edge of each half is wrapped in three spans: front neck,
                            // top width and rear neck. Left and right reverse the point order so
                            // that both halves keep the same orientation.
                            var lateralStart = exposedRole == "front" ? seam - slopeNeck : exposedRole == "top" ? seam : seam + outerW;
                            var lateralEnd = exposedRole == "front" ? seam : exposedRole == "top" ? seam + outerW : seam + outerW + slopeNeck;
                            var prefix = side + "-" + exposedRole + "-center-wrap";
                            AddShellPaperEdge(geometry, pieces[id], model, prefix, side + "-" + exposedRole, new[] { sourceX, side == "left" ? lateralStart : lateralEnd }, new[] { sourceX, side == "left" ? lateralEnd : lateralStart }, sourceEndTurn, board, wrapReleases);
                            if (exposedRole != "top")
                            {
                                // Neck wraps lie over paper already turned in from the end, so
                                // they get a thicker underlay. For example, paper 0.2 gives 0.26.
                                foreach (var wrappedFace in A(model["faces"]).Select(O).Where(f => S(f, "id").StartsWith(side + "-" + exposedRole + "-center-wrap", StringComparison.Ordinal)))
                                    O(wrappedFace["paperEdge"])["underlayThickness"] = paper * 1.2 + 0.02;
                            }
                        }
                    }
                }
                if (id == "connectorLiner")
                {
                    // The liner profile is side, quarter arc, main, quarter arc, side, and the two
                    // arcs add up to π·r. For example, connectorL 100, board 2 and paper 0.2 give
                    // r 0.128 and main 94.744. Bounds 120 wide then leave sides of about 12.43
                    // each.
                    var radius = 0.64 * paper;
                    var mainLength = N("connectorL") - 2 * board - 5 * paper - 2 * radius;
                    var sideStart = (bounds[2] - bounds[0] - mainLength - Math.PI * radius) / 2;
                    foreach (var face in A(model["faces"]).Select(O)) face["paperProfile"] = new Dictionary<string, object> { ["axis"] = 0, ["sourceStart"] = bounds[0], ["start"] = new[] { bounds[0], sideStart + radius }, ["angle"] = -Math.PI / 2, ["segments"] = new Dictionary<string, object>[] { new Dictionary<string, object> { ["length"] = sideStart, ["turn"] = 0.0 }, new Dictionary<string, object> { ["length"] = Math.PI * radius / 2, ["turn"] = Math.PI / 2 }, new Dictionary<string, object> { ["length"] = mainLength, ["turn"] = 0.0 }, new Dictionary<string, object> { ["length"] = Math.PI * radius / 2, ["turn"] = Math.PI / 2 }, new Dictionary<string, object> { ["length"] = sideStart, ["turn"] = 0.0 } } };
                }
                if (id == "trayWrapHalf")
                {
                    var radius = 0.64 * paper;
                    // The short teaser run between the second and third bends is one tray board
                    // plus one paper, less two bend radii.
                    var teaserStart = trayThickness + paper - 2 * radius;
                    foreach (var face in A(model["faces"]).Select(O))
                    {
                        var sourceStart = P(face["patchBounds"])[1];
                        // Join tab faces get one extra paper on the bend radius and lose π·paper
                        // of their return. Their wall turn is also reduced by 2·(paper + 0.1),
                        // while long walls and the right tab lose paper + 0.1.
                        var jointReleaseStock = S(face, "id").StartsWith("join-", StringComparison.Ordinal) ? paper : 0.0;
                        var faceRadius = radius + jointReleaseStock;
                        var cornerFaceArc = Math.PI * faceRadius / 2;
                        var returnDepth = N("trayTurnIn") - (jointReleaseStock > 0 ? Math.PI * paper : 0);
                        var trayFaceTurn = N("trayH") - trayThickness - paper - (jointReleaseStock > 0 ? 2 * (paper + 0.1) : S(face, "id").StartsWith("long-", StringComparison.Ordinal) || S(face, "id") == "join-right" ? paper + 0.1 : 0);
                        // The teaser is capped by the wall height that remains. Any return beyond
                        // it first bends on the same radius, up to a quarter arc, then continues
                        // straight. With paper 0.2, trayTurnIn 10 and trayH 40, the teaser takes
                        // all 10 mm and no extra segment is added.
                        var teaserLength = Math.Min(returnDepth, trayFaceTurn - faceRadius);
                        var terminalReturn = returnDepth - teaserLength;
                        var faceSegments = new List<Dictionary<string, object>> { new Dictionary<string, object> { ["length"] = 15 - cornerFaceArc, ["turn"] = 0.0 }, new Dictionary<string, object> { ["length"] = cornerFaceArc, ["turn"] = -Math.PI / 2 }, new Dictionary<string, object> { ["length"] = N("trayH"), ["turn"] = 0.0 }, new Dictionary<string, object> { ["length"] = cornerFaceArc, ["turn"] = -Math.PI / 2 }, new Dictionary<string, object> { ["length"] = teaserStart, ["turn"] = 0.0 }, new Dictionary<string, object> { ["length"] = cornerFaceArc, ["turn"] = -Math.PI / 2 }, new Dictionary<string, object> { ["length"] = teaserLength, ["turn"] = 0.0 } };
                        // The turn angle is arc length over radius, so a full quarter arc turns
                        // π/2.
                        if (terminalReturn > 1e-8) { var arc = Math.Min(terminalReturn, cornerFaceArc); faceSegments.Add(new Dictionary<string, object> { ["length"] = arc, ["turn"] = arc / faceRadius }); terminalReturn -= arc; }
                        if (terminalReturn > 1e-8) faceSegments.Add(new Dictionary<string, object> { ["length"] = terminalReturn, ["turn"] = 0.0 });
                        face["paperProfile"] = new Dictionary<string, object> { ["axis"] = 1, ["sourceStart"] = sourceStart, ["start"] = new[] { sourceStart + 15 - faceRadius, -(15 - cornerFaceArc) - faceRadius }, ["angle"] = Math.PI / 2, ["segments"] = faceSegments.ToArray() };
                    }
                }
                if (id == "trayBoard" || id == "trayWrapFull" || id == "trayWrapHalf")
                {
                    foreach (var face in A(model["faces"]).Select(O))
                    {
                        var m = P(face["assembledTransform"]);
                        // All tray pieces are lowered through element 14 of their transform by one
                        // board plus five papers. When the half wrap is present they are lowered
                        // by paper + 0.1 more: with board 2 and paper 0.2 that gives 3 or 3.3.
                        m[14] -= board + 5 * paper + (pieces.ContainsKey("trayWrapHalf") ? paper + 0.1 : 0);
                        face["assembledTransform"] = m;
                    }
                }
                // The tray board is given the role "base", and every other piece uses its own id
                // as its role.
                components.Add(new Dictionary<string, object> { ["role"] = id == "trayBoard" ? "base" : id, ["pieceId"] = id, ["label"] = pieces[id]["name"], ["rootTransform"] = identityMatrix, ["openingVector"] = new[] { 0d, 0, 0 }, ["model"] = model });
            }
            return new Dictionary<string, object> { ["schema"] = "dieline-preview-3d-pair/1", ["pairId"] = identity, ["sourceMode"] = "single-instance", ["kind"] = "rigid-double-shell", ["label"] = rigidBox["name"], ["units"] = "mm", ["components"] = components.ToArray() };
        }
    }
}
