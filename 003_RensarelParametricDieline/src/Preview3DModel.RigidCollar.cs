/*
 * Builds a 3D preview description of a rigid box with a collar from already resolved dieline
 * geometry. It first checks the template identity and revision, the set of pieces and the
 * dimension ranges. It then turns each of six board and paper pieces into an AssembledPiece:
 * collar pieces get hand-placed wall and band patches, while lid and base pieces go to the shared
 * tray assemblers. Each piece's model becomes a component with a placement matrix and opening
 * offset, and revision 6 also links each wrap model to its board.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Rensarel.ParametricDieline
{
    public static partial class Preview3DModel
    {
        static Dictionary<string, object> BuildRigidCollarAssembly(Dictionary<string, object> geometry, string identity)
        {
            var template = O(geometry["template"]);
            // The id is compared after any "local:" prefix is removed, and only revisions 5 and 6
            // pass.
            Need((S(template, "id").Replace("local:", "") == "db6e21cb242d54cda2b468a82a828a01") && new[] { 5, 6 }.Contains(Convert.ToInt32(template["revision"])), "此中缝围框盒需要对应修订的灰板连接及裱贴规则，请从模板重新生成。");
            // Because of the check above, this is true only for revision 6, which uses fully
            // wrapped paper for the lid and base.
            var integratedPaper = Convert.ToInt32(template["revision"]) >= 6;
            var rigidBox = O(geometry["rigidBox"]);
            // Pieces are keyed by id, so duplicate ids make ToDictionary throw before the check
            // below runs.
            var pieces = A(rigidBox["pieces"]).Select(O).ToDictionary(p => S(p, "id"));
            // The ids are sorted and compared to exactly these six, so a missing or extra piece is
            // rejected.
            Need(pieces.Keys.OrderBy(s => s).SequenceEqual(new[] { "baseBoard", "baseWrap", "collarBoard", "collarWrap", "lidBoard", "lidWrap" }), "中缝围框盒需要完整的六组灰板与面纸物料。");
            var resolved = O(geometry["resolved"]);
            // A key missing from resolved throws KeyNotFoundException.
            Func<string, double> num = key => Convert.ToDouble(resolved[key]);
            var thickness = num("boardThickness");
            var paperThickness = num("t");
            var outerHeight = num("outerH");
            var collarLength = num("trayL");
            var collarWidth = num("trayW");
            var collarHeight = num("trayH");
            var collarTab = num("collarTab");
            // Example: with collarLength 200 and paper 0.5, collarOverlap must be at least 1 and
            // below 99.
            Need((thickness >= 1.5 && thickness <= 3.0) && (paperThickness > 0 && paperThickness <= 0.5) && collarHeight > thickness + paperThickness && Math.Min(collarLength, collarWidth) > (2 * thickness) + collarTab && collarTab >= 1 && num("collarOverlap") >= 1 && (num("collarOverlap") + (2 * paperThickness)) < collarLength / 2.0, "围框灰板、衬条和面纸搭口需保留有效成型空间。");
            // The 1E-5 slack absorbs rounding. Example: at revision 6 with paper 0.5, the limits
            // are 6.3 for fit and 3.7 for height. At revision 5 with paper 0.4, they are 2.5 and
            // 1.7.
            Need(num("fitAllowance") >= (integratedPaper ? (12.0 * paperThickness) + .3 : (6.0 * paperThickness) + .1) - 1E-5 && num("heightAllowance") >= (integratedPaper ? (7.0 * paperThickness) + .2 : (4.0 * paperThickness) + .1) - 1E-5, "围框长宽和高向配合余量需容纳上下盖内折与面纸搭接。");
            Need(!integratedPaper || Math.Abs(paperThickness - .5) < 1E-5, "围框盒完整包纸使用 0.5 mm 面纸。");
            Need(!integratedPaper || Math.Min(num("lidWrapTurnIn"), num("baseWrapTurnIn")) >= 8, "围框盒完整包纸需保留至少 8 mm 内折高度。");
            var components = new List<Dictionary<string, object>>();
            foreach (var pieceId in new[] { "baseBoard", "baseWrap", "collarBoard", "collarWrap", "lidBoard", "lidWrap" })
            {
                var lid = pieceId.StartsWith("lid", StringComparison.Ordinal);
                var board = pieceId.EndsWith("Board", StringComparison.Ordinal);
                // Board pieces are built with the board thickness and wraps with the paper
                // thickness.
                var assembled = new AssembledPiece(geometry, pieces[pieceId], board ? thickness : paperThickness);
                var b = assembled.Bounds;
                if (pieceId == "collarBoard")
                {
                    // The collar strip starts with a joint tab of width collarTab. The walls sit
                    // below z = 0 by board plus paper thickness.
                    double innerMinimumX = b[0] + collarTab, bottomZ = -thickness - paperThickness;
                    var upward = new double[] { 0, 0, -1 };
                    for (var row = 0; row < 2; ++row)
                    {
                        // Each row takes collarHeight of the flat view, starting at b[1]. The sign
                        // flips row 1 to the opposite corner of the collar.
                        double viewY = b[1] + row * collarHeight, sign = row == 0 ? 1 : -1;
                        assembled.Patch($"long-{row}", new[] { innerMinimumX, viewY, innerMinimumX + collarLength, viewY + collarHeight }, new[] { -sign * collarLength / 2.0, sign * collarWidth / 2.0, bottomZ }, new[] { sign, 0, 0 }, upward, new[] { 0, 0, thickness, 0 });
                        // In the flat view, each row runs tab, long wall (collarLength), short
                        // wall (collarWidth − thickness), then the closing joint up to b[2].
                        assembled.Patch($"short-{row}", new[] { innerMinimumX + collarLength, viewY, innerMinimumX + collarLength + collarWidth - thickness, viewY + collarHeight }, new[] { sign * collarLength / 2.0, sign * collarWidth / 2.0, bottomZ }, new[] { 0, -sign, 0 }, upward, new[] { thickness, 0, 0, 0 });
                        assembled.Patch($"long-joint-{row}", new[] { b[0], viewY, innerMinimumX, viewY + collarHeight }, new[] { -sign * (collarLength / 2.0 - thickness), sign * (collarWidth / 2.0 - thickness), bottomZ }, new[] { sign, 0, 0 }, upward, null);
                        assembled.Patch($"short-joint-{row}", new[] { innerMinimumX + collarLength + collarWidth - thickness, viewY, b[2], viewY + collarHeight }, new[] { -sign * (collarLength / 2.0 - thickness), sign * (collarWidth / 2.0 - (2 * thickness) - collarTab), bottomZ }, new[] { 0, sign, 0 }, upward, null);
                    }
                }
                else if (pieceId == "collarWrap")
                {
                    for (var row = 0; row < 2; ++row)
                    {
                        // Row 0 starts after the overlap and spans collarPaperHalf. Row 1 spans to
                        // the right edge of the piece.
                        double minimumX = b[0] + (row == 0 ? num("collarOverlap") : 0), viewY = b[1] + row * collarHeight, maximumX = row == 0 ? minimumX + num("collarPaperHalf") : b[2];
                        assembled.Patch($"band-{row}", new[] { minimumX, viewY, maximumX, viewY + collarHeight }, new[] { minimumX, viewY, paperThickness / 2.0 }, new[] { 1.0, 0, 0 }, new[] { 0, 1.0, 0 }, null);
                    }
                }
                else
                {
                    var outerPrefix = lid ? "lid" : "base";
                    var outerHeightForPiece = num(lid ? "lidHeight" : "baseHeight");
                    if (integratedPaper && !board)
                    {
                        // Example: turn-in 10, height 40, board 2 and paper 0.5 give 10 − 37.5 <
                        // 0, which clamps to 0. The check then only needs min(outerL, outerW)/2 >
                        // 3.
                        Need((Math.Max(0, num($"{outerPrefix}WrapTurnIn") - (outerHeightForPiece - thickness - paperThickness)) < (Math.Min(num("outerL"), num("outerW")) / 2.0) - thickness - (2 * paperThickness)), "围框盒内折需要为对边和底面保留搭接空间，请缩短面纸内折高度。");
                        // The outer length and width grow by two paper thicknesses, so the paper
                        // wraps around the board.
                        AssembleBookTrayPaper(assembled, num("outerL") + (2 * paperThickness), num("outerW") + (2 * paperThickness), outerHeightForPiece, thickness, paperThickness, num($"{outerPrefix}WrapMargin") - paperThickness, num($"{outerPrefix}WrapTurnIn"), false, num($"{outerPrefix}WrapMargin") - (lid ? 0 : paperThickness), .5);
                    }
                    else AssembleTray(assembled, num("outerL"), num("outerW"), outerHeightForPiece, thickness, paperThickness, board ? outerHeightForPiece : num($"{outerPrefix}WrapMargin"), board ? 0 : num($"{outerPrefix}WrapTurnIn"), board);
                }
                var model = assembled.Model();
                // Only board models carry detached offcuts.
                if (board) model["detachedOffcuts"] = assembled.DetachedOffcuts();
                if (pieceId == "collarWrap")
                {
                    // Each band face gets the collar dimensions. band-0 is row 0 and every other
                    // face is row 1.
                    foreach (var face in A(model["faces"]).Select(O))
                        face["collarWrap"] = new Dictionary<string, object> { ["length"] = collarLength, ["width"] = collarWidth, ["bottom"] = -thickness - paperThickness, ["row"] = S(face, "id") == "band-0" ? 0 : 1, ["overlap"] = num("collarOverlap") };
                }
                // The lid matrix negates y and z, and it stores the −outerHeight z translation in
                // its last four values. The lid also opens 30 mm past its height.
                components.Add(new Dictionary<string, object> { ["role"] = pieceId == "baseBoard" ? "base" : pieceId, ["pieceId"] = pieceId, ["label"] = pieces[pieceId]["name"], ["rootTransform"] = lid ? new double[] { 1, 0, 0, 0, 0, -1, 0, 0, 0, 0, -1, 0, 0, 0, -outerHeight, 1 } : new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, ["openingVector"] = new double[] { 0, 0, lid ? -(outerHeight + 30) : 0 }, ["model"] = model });
            }
            // For revision 6, each wrap model records its matching board model as the support for
            // its paper tray.
            if (integratedPaper)
                foreach (var prefix in new[] { "base", "lid" })
                    O(components.Single(c => S(c, "pieceId") == prefix + "Wrap")["model"])["rigidTray"] = new Dictionary<string, object> { ["kind"] = "paper", ["support"] = O(components.Single(c => S(c, "pieceId") == prefix + "Board")["model"]) };
            return new Dictionary<string, object> { ["schema"] = "dieline-preview-3d-pair/1", ["pairId"] = identity, ["sourceMode"] = "single-instance", ["kind"] = "rigid-collar", ["label"] = rigidBox["name"], ["units"] = "mm", ["components"] = components.ToArray() };
        }
    }
}
