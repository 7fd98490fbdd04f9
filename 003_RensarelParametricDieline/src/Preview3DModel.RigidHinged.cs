/*
 * Builds the 3D preview assembly for a rigid box with a hinged lid, and provides the polygon
 * helpers it relies on. BuildRigidHingedAssembly checks the template, its revision and the six
 * pieces. It then places each piece in a fixed order by mapping flat rectangles of its bounds into
 * 3D with Patch, Opening, EdgeWrap and WrapEdge. Each result becomes a component dictionary. The
 * template revision switches features on: 5 adds liner edge wraps, 6 adds cover turn-ins and 7
 * adds tray paper transitions. AssembleTray and AssembleBookTrayPaper lay out the five tray faces
 * and the paper turn-ins. ClipAssemblyRing and CleanAssemblyRing clip outlines, and
 * DetachedOffcutRegions uses them to find offcuts that no face covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline {
    public static partial class Preview3DModel {
		private static Dictionary<string, object> BuildRigidHingedAssembly(Dictionary<string, object> geometry, string identity) {
			var template = O(geometry["template"]);
			var box = O(geometry["rigidBox"]);
			// Only one template id qualifies, compared after any "local:" prefix is removed, and
			// only revisions 4 to 7; the three flags below depend on that revision.
			Need(S(template, "id").Replace("local:", "") == "c9a94e4ea2085c979284b5cf894c1ac9" && Array.Exists(new[] { 4, 5, 6, 7 }, r => r == Convert.ToInt32(template["revision"])), "此上翻盖盒需要对应修订的裱贴装配规则。");
			bool linerWrap = Convert.ToInt32(template["revision"]) >= 5;
			bool coverTurnIn = Convert.ToInt32(template["revision"]) >= 6;
			bool turnInTransition = Convert.ToInt32(template["revision"]) >= 7;
			// ToDictionary throws on a repeated piece id, so duplicates fail here rather than at
			// the set check below.
			var parts = A(box["pieces"]).Select(O).ToDictionary(p => S(p, "id"));
			// The sorted ids must match these six exactly, so a missing or extra piece is
			// rejected.
			Need(parts.Keys.OrderBy(s => s).SequenceEqual(new[] { "caseBoard", "caseWrap", "hingeBoard", "hingeWrap", "liner", "sideBoards" }), "上翻盖盒需要完整的六片物料。");
			var resolved = O(geometry["resolved"]);
			Func<string, double> D = key => Convert.ToDouble(resolved[key]);
			double b = D("boardThickness"), t = D("t"), tl = D("trayL"), tw = D("trayW"), th = D("trayH");
			// The minimum fit allowance grows with revision; with t = 0.3 it is 4·0.3+0.1 = 1.3
			// before revision 6, max(1.5, 1.8) = 1.8 at revision 6 and max(1.5, 2.7) = 2.7 at
			// revision 7, less a 1e-5 tolerance.
			Need(b >= 1.5 && b <= 3 && t > 0.0 && t <= 0.5 && D("fitAllowance") >= (coverTurnIn ? Math.Max(1.5, (turnInTransition ? 8 : 5) * t + 0.3) : 4 * t + 0.1) - .00001, "上翻盖盒需要为灰板和裱贴叠纸保留配合间隙。");
			// closedZ is the lid level below board, paper and tray height; the hinge sits on the
			// rear edge one paper thickness lower, e.g. b = 2, t = 0.3, th = 40 gives closedZ =
			// -42.3 and hinge z = -42.6.
			double closedZ = -b - t - th; var hinge = new[] { 0.0, -tw / 2 - t, closedZ - t };
			var axisX = new[] { 1.0, 0, 0 }; var axisY = new[] { 0.0, 1, 0 }; var axisZ = new[] { 0.0, 0, 1 };
			// Sixteen values form a 4×4 identity, shared as the root transform of every component.
			var identityMatrix = new[] { 1.0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
			var components = new List<Dictionary<string, object>>();
			// Order matters: hingeWrap must be added before liner, because the liner step looks it
			// up with Single.
			string[] ids = { "caseBoard", "caseWrap", "hingeBoard", "sideBoards", "hingeWrap", "liner" };
			foreach (string id in ids) {
				// Board pieces take thickness b and paper pieces take t.
				bool grey = id.EndsWith("Board", StringComparison.Ordinal) || id == "sideBoards"; var piece = new AssembledPiece(geometry, parts[id], grey ? b : t, null); var bb = piece.Bounds;
				if (id == "caseBoard" || id == "caseWrap") {
					// From revision 7 the case wrap goes through the book tray routine, with width
					// widened by 2t, its Y margin reduced by t and a 0.5 corner tip; the case
					// board always uses AssembleTray with margin outerH and no turn-in.
					if (turnInTransition && !grey) AssembleBookTrayPaper(piece, D("outerL"), D("outerW") + 2 * t, D("outerH"), b, t, D("caseWrapMargin"), D("caseWrapTurnIn"), false, D("caseWrapMargin") - t, 0.5);
					else AssembleTray(piece, D("outerL"), D("outerW"), D("outerH"), b, t, grey ? D("outerH") : D("caseWrapMargin"), grey ? 0 : D("caseWrapTurnIn"), grey);
				} else if (id == "hingeBoard" || id == "hingeWrap") {
					// Paper insets the lid rectangle by the turn-in d and drops it one paper
					// thickness; the lid face then gets an opening of -110 about the X axis
					// through the hinge.
					double d = grey ? 0 : D("hingeWrapTurnIn"), left = bb[0] + d, front = bb[1] + d, paper = grey ? 0 : t; piece.Patch("cover", new[] { left, front, left + tl, front + tw }, new[] { -tl / 2, tw / 2, closedZ - paper }, axisX, new[] { 0, -1.0, 0 }, grey ? new[] { 0.0, 0, 0, b } : null); piece.Opening("cover", hinge, axisX, -110);
					// The rear strip is tray height for board and hingeWrapExtension for paper,
					// which must lie in (0, th].
					double l = grey ? th : D("hingeWrapExtension"); Need(l > 0 && l <= th, "翻盖连接纸需要在固定后壁内保留接合长度。");
					piece.Patch("rear", new[] { left, front + tw, left + tl, front + tw + l }, new[] { -tl / 2, -tw / 2 - paper, closedZ }, axisX, axisZ, grey ? new[] { 0.0, b, 0, 0 } : null);
					if (!grey && linerWrap) {
						// Side turns stop one seam (board plus two papers) short of the cover/rear
						// fold and resume one seam past it.
						double seam = b + 2 * t;
						foreach (int s in new[] { -1, 1 }) {
							double x = s < 0 ? left : left + tl;
							// For s = -1 the strip runs from the piece's left bound to the lid's
							// left edge; for s = 1 it runs from the right edge to the right bound.
							piece.EdgeWrap("cover-turn-" + (s < 0 ? "left" : "right"), "cover", new[] { s < 0 ? bb[0] : x, front, s < 0 ? x : bb[2], front + tw - seam }, 0, s, x, b);
							piece.EdgeWrap("rear-turn-" + (s < 0 ? "left" : "right"), "rear", new[] { s < 0 ? bb[0] : x, front + tw + seam, s < 0 ? x : bb[2], bb[3] }, 0, s, x, b);
						}
						// The front turn's side inset subtracts board, paper and a curve allowance
						// from d; e.g. d = 15, b = 2, t = 0.3 gives about 12.48, so tl must exceed
						// 25.56.
						double topMargin = d - b - t - 1.1415926535897931 * t * .64; Need(topMargin > .1 && tl > 2 * (topMargin + t), "翻盖包纸需要跨过灰板厚度并保留回折粘接空间，请调整内折高度。");
						piece.EdgeWrap("cover-turn-front", "cover", new[] { left + topMargin + t, bb[1], left + tl - topMargin - t, front }, 1, -1, front, b);
					}
				} else if (id == "sideBoards") {
					// Each side board uses half of sideBoardsWidth, split down the middle of the
					// piece bounds.
					double w = D("sideBoardsWidth") / 2, h = D("sideBoardsHeight"); Need(w > b && h > 0 && h < tw, "内斗侧灰板需要在左右内壁范围内安装。");
					// fold is each side board's X offset from centre; outerL = 100, b = 2, t = 0.3
					// gives 47.7, or 47.266 at revision 7, where the clearance is 2.28t + 0.05.
					double fold = D("outerL") / 2 - b - (turnInTransition ? 2.28 * t + .05 : t), start = -b, near = -tw / 2 + b + (linerWrap ? 2 : 1) * t + .1;
					piece.Patch("left", new[] { bb[0], bb[1], bb[0] + w, bb[3] }, new[] { -fold, near, start - w }, axisZ, axisY, null);
					// The right board is mirrored: it is placed at +fold with its U axis pointing
					// down instead of up.
					piece.Patch("right", new[] { bb[0] + w, bb[1], bb[2], bb[3] }, new[] { fold, near, start }, new[] { 0.0, 0, -1 }, axisY, null);
				} else {
					// The liner splits at topMargin from the front bound; rim must leave room
					// below inside the rear wall.
					double liner = D("linerWidth"), wrapMargin = (linerWrap ? 2 : 1) * t, topMargin = tw - b - wrapMargin - 1; double rim = D("linerExtension"), fold = closedZ + b + wrapMargin; Need(topMargin > 0 && rim > 0 && rim < th - b - t, "翻盖内衬接合长度需要在后壁内保留底部间距。");
					piece.Patch("cover-liner", new[] { bb[0], bb[1], bb[2], bb[1] + topMargin }, new[] { liner / 2, tw / 2 - 1, fold }, new[] { -1.0, 0, 0 }, new[] { 0, -1.0, 0 }, null);
					// The cover part of the liner shares the lid's hinge and angle, so both open
					// together.
					piece.Opening("cover-liner", hinge, axisX, -110);
					piece.Patch("rear-liner", new[] { bb[0], bb[1] + topMargin, bb[2], bb[3] }, new[] { liner / 2, -tw / 2 + b + wrapMargin, fold }, new[] { -1.0, 0, 0 }, axisZ, null);
				}
				// Only the case board reports detached offcuts.
				var model = piece.Model(); if (id == "caseBoard") model["detachedOffcuts"] = piece.DetachedOffcuts();
				if (coverTurnIn && id == "hingeWrap") {
					// From revision 6 the hinge wrap keeps only its cover and rear faces, and its
					// full bounds rectangle is recorded as the hinged case outline.
					model["faces"] = A(model["faces"]).Select(O).Where(f => S(f, "id") == "cover" || S(f, "id") == "rear").ToArray();
					model["hingedCase"] = new Dictionary<string, object> { ["boardThickness"] = b, ["sourceContours"] = new[] { new[] { new[] { bb[0], bb[1] }, new[] { bb[2], bb[1] }, new[] { bb[2], bb[3] }, new[] { bb[0], bb[3] } } } };
				}
				if (coverTurnIn && id == "liner") {
					// The liner's original faces become supports, and the hinge wrap model is
					// linked as the case support.
					model["hingedLiner"] = new Dictionary<string, object>{ ["supports"] = model["faces"], ["caseSupport"] = O(components.Single(c => S(c, "pieceId") == "hingeWrap")["model"]) };
					// All faces are replaced by a single copy of the first face that spans the
					// whole bounds and has no assemblyOpening, so the liner renders as one sheet.
					var face = new Dictionary<string, object>(O(A(model["faces"])[0])); face["id"] = "continuous-liner"; face["patchBounds"] = bb; face["contours"] = new[] { new[] { new[] { bb[0], bb[1] }, new[] { bb[2], bb[1] }, new[] { bb[2], bb[3] }, new[] { bb[0], bb[3] } } }; face.Remove("assemblyOpening"); model["faces"] = new[] { face };
				}
				// The case board takes role "base"; every component gets an identity root and a
				// zero opening vector.
				components.Add(new Dictionary<string, object> { ["role"] = id == "caseBoard" ? "base" : id, ["pieceId"] = id, ["label"] = parts[id]["name"], ["rootTransform"] = identityMatrix, ["openingVector"] = new[] { 0.0, 0, 0 }, ["model"] = model });
			}
			// At revision 7 the case wrap is given the case board faces, reduced to patch
			// rectangles, as the rigid support its paper wraps.
			if (turnInTransition) {
				var caseModel = O(components.Single(c => S(c, "pieceId") == "caseBoard")["model"]);
				var wrapModel = O(components.Single(c => S(c, "pieceId") == "caseWrap")["model"]);
				var faces = A(caseModel["faces"]).Select(O).Select(face => { var pb = P(face["patchBounds"]); return new Dictionary<string, object> { ["id"] = face["id"], ["assembledTransform"] = face["assembledTransform"], ["contours"] = new[] { new[] { new[] { pb[0], pb[1] }, new[] { pb[2], pb[1] }, new[] { pb[2], pb[3] }, new[] { pb[0], pb[3] } } } }; }).ToArray();
				wrapModel["rigidTray"] = new Dictionary<string, object> { ["kind"] = "paper", ["support"] = new Dictionary<string, object> { ["thickness"] = b, ["faces"] = faces } };
			}
			return new Dictionary<string, object> { ["schema"] = "dieline-preview-3d-pair/1", ["pairId"] = identity, ["sourceMode"] = "single-instance", ["kind"] = "rigid-hinged", ["label"] = box["name"], ["units"] = "mm", ["components"] = components.ToArray() };
		}

		/// <summary>
		/// Clips a ring to the rectangle [minX, minY, maxX, maxY] one side at a time; sides 0 and 1
		/// keep points at or above the bound, and sides 2 and 3 keep points at or below it, within
		/// 1e-8.
		/// </summary>
		private static double[][] ClipAssemblyRing(double[][] ring, double[] bounds) {
			var clean = CleanAssemblyRing(ring.ToList());
			foreach (int side in new[] { 0, 1, 2, 3 }) {
				int axis = side % 2; double bound = bounds[side], sign = side < 2 ? 1 : -1; var next = new List<double[]>();
				for (int i = 0; i < clean.Count; i++) {
					var a = clean[i]; var b = clean[(i + 1) % clean.Count]; bool ai = (a[axis] - bound) * sign >= -.00000001, bi = (b[axis] - bound) * sign >= -.00000001;
					// An inside point is kept, and when an edge crosses the bound its intersection
					// is added; e.g. (0,0)→(10,0) against minX = 4 gives ratio 0.4 and point
					// (4,0). The endpoints differ on that axis whenever they straddle the bound,
					// so the divisor is nonzero.
					if (ai) next.Add(a); if (ai != bi) { double ratio = (bound - a[axis]) / (b[axis] - a[axis]); next.Add(new[] { a[0] + (b[0] - a[0]) * ratio, a[1] + (b[1] - a[1]) * ratio }); }
				}
				// Drops consecutive near-duplicates and a last point equal to the first; an empty
				// result stays empty through the later sides.
				clean = next.Where((p, i) => i == 0 || Length(p, next[i - 1]) > .00000001).ToList(); if (clean.Count > 1 && Length(clean[0], clean[clean.Count - 1]) < .00000001) clean.RemoveAt(clean.Count - 1);
			}
			return CleanAssemblyRing(clean).ToArray();
		}
		private static List<double[]> CleanAssemblyRing(List<double[]> ring) {
			// Repeatedly removes one vertex that coincides with a neighbour or is collinear with
			// both, then rescans, until none remain or only three points are left; the list passed
			// in is changed in place.
			bool removed = true; while (removed && ring.Count > 3) { removed = false; for (int i = 0; i < ring.Count; i++) { var a = ring[(i + ring.Count - 1) % ring.Count]; var b = ring[i]; var c = ring[(i + 1) % ring.Count]; double cross = (b[0] - a[0]) * (c[1] - b[1]) - (b[1] - a[1]) * (c[0] - b[0]); if (Length(a, b) < .00000001 || Length(b, c) < .00000001 || Math.Abs(cross) < .00000001) { ring.RemoveAt(i); removed = true; break; } } }
			return ring;
		}
		private static Dictionary<string, object>[] DetachedOffcutRegions(double[][][][] domains, List<Dictionary<string, object>> faces) {
			// A domain counts as an offcut only if its first ring, clipped to every face's patch
			// bounds, overlaps none by more than 1e-6 in area; ids are numbered after this
			// filtering, and area sums RingArea over all rings.
			return domains.Where(domain => !faces.Any(face => Math.Abs(RingArea(ClipAssemblyRing(domain[0], P(face["patchBounds"])))) > .000001)).Select((domain, index) => new Dictionary<string, object> { ["id"] = "offcut-" + (index + 1), ["area"] = domain.Sum(RingArea), ["cut"] = domain.Select(ring => (object)new Dictionary<string, object> { ["closed"] = true, ["points"] = ring }).ToArray() }).ToArray();
		}
        private static void AssembleTray(AssembledPiece piece, double length, double width, double height, double board, double paper, double margin, double turn, bool grey) {
            // The bottom sits margin in from the piece's lower bounds; the walls unfold around it
            // by height.
            double[] b = piece.Bounds; double left = b[0] + margin, front = b[1] + margin, p = grey ? 0 : paper;
            double[] x = { 1, 0, 0 }, y = { 0, 1, 0 }, z = { 0, 0, 1 };
            piece.Patch("bottom", new[] { left, front, left + length, front + width }, new[] { -length / 2, -width / 2, p }, x, y, grey ? new[] { board, board, board, board } : null);
            piece.Patch("rear", new[] { left, front - height, left + length, front }, new[] { -length / 2, -width / 2 - p, -height }, x, z, grey ? new[] { board, 0.0, board, board } : null);
            piece.Patch("front", new[] { left, front + width, left + length, front + width + height }, new[] { -length / 2, width / 2 + p, 0 }, x, new[] { 0, 0, -1.0 }, grey ? new[] { board, board, board, 0.0 } : null);
            piece.Patch("left", new[] { left - height, front, left, front + width }, new[] { -length / 2 - p, -width / 2, -height }, z, y, grey ? new[] { 0.0, board, board, board } : null);
            piece.Patch("right", new[] { left + length, front, left + length + height, front + width }, new[] { length / 2 + p, -width / 2, 0.0 }, new[] { 0, 0, -1.0 }, y, grey ? new[] { board, board, 0.0, board } : null);
            // Board trays stop here; only paper gets rims and turn-ins.
            if (grey) return;
            // The turn-in is split into an inside-wall part capped at tab and a remainder folded
            // onto the floor; with height 30, board 2 and paper 0.3, tab = 27.7, so turn 20 gives
            // no brim and turn 35 gives a brim of 7.3.
            double r = board + 2 * paper, xi = -length / 2 + board + p, yi = -width / 2 + board + p, tab = height - board - p; double insideReturn = Math.Min(turn, tab), bottomBrim = Math.Max(0, turn - tab);
            Need(tab > 0 && bottomBrim < Math.Min(length, width) / 2 - board - 2 * p, "此天地盖内折需要为对边和底面保留搭接空间，请缩短面纸内折高度。");
            piece.Patch("rim-left", new[] { b[0] + turn, front + board + p, b[0] + turn + r, front + width - board - p }, new[] { xi, yi, -height - p }, new[] { -1.0, 0, 0 }, y, null);
            piece.Patch("rim-right", new[] { b[2] - turn - r, front + board + p, b[2] - turn, front + width - board - p }, new[] { length / 2 + p, yi, -height - p }, new[] { -1.0, 0, 0 }, y, null);
            piece.Patch("rim-rear", new[] { left + board + p, b[1] + turn, left + length - board - p, b[1] + turn + r }, new[] { xi, yi, -height - p }, x, new[] { 0, -1.0, 0 }, null);
            piece.Patch("rim-front", new[] { left + board + p, b[3] - turn - r, left + length - board - p, b[3] - turn }, new[] { xi, width / 2 + p, -height - p }, x, new[] { 0, -1.0, 0 }, null);
            piece.Patch("inside-left", new[] { b[0] + bottomBrim, front + board + p, b[0] + turn, front + width - board - p }, new[] { xi, yi, -height + insideReturn }, new[] { 0, 0, -1.0 }, y, null);
            piece.Patch("inside-right", new[] { b[2] - turn, front + board + p, b[2] - bottomBrim, front + width - board - p }, new[] { -xi, yi, -height }, z, y, null);
            piece.Patch("inside-rear", new[] { left + board + p, b[1] + bottomBrim, left + length - board - p, b[1] + turn }, new[] { xi, yi, -height + insideReturn }, x, new[] { 0, 0, -1.0 }, null);
            piece.Patch("inside-front", new[] { left + board + p, b[3] - turn, left + length - board - p, b[3] - bottomBrim }, new[] { xi, -yi, -height }, x, z, null);
            // Floor patches appear only when the turn-in exceeds the wall height.
            if (bottomBrim > .000001) { double bottom = -board - p; piece.Patch("floor-left", new[] { b[0], front + board + p, b[0] + bottomBrim, front + width - board - p }, new[] { xi + bottomBrim, yi, bottom }, new[] { -1.0, 0, 0 }, y, null); piece.Patch("floor-right", new[] { b[2] - bottomBrim, front + board + p, b[2], front + width - board - p }, new[] { -xi, yi, bottom }, new[] { -1.0, 0, 0 }, y, null); piece.Patch("floor-rear", new[] { left + board + p, b[1], left + length - board - p, b[1] + bottomBrim }, new[] { xi, yi + bottomBrim, bottom - p }, x, new[] { 0, -1.0, 0 }, null); piece.Patch("floor-front", new[] { left + board + p, b[3] - bottomBrim, left + length - board - p, b[3] }, new[] { xi, -yi, bottom - p }, x, new[] { 0, -1.0, 0 }, null); }
        }

		private static void AssembleBookTrayPaper(AssembledPiece piece, double length, double width, double height, double board, double paper, double margin, double turn, bool grey, double? marginY = null, double cornerTipExtra = 0) {
			// Same face layout as AssembleTray, but marginY can differ from the X margin.
			double[] b = piece.Bounds; double left = b[0] + margin, front = b[1] + (marginY ?? margin), p = grey ? 0 : paper;
			double[] x = { 1.0, 0, 0 }, y = { 0.0, 1, 0 }, z = { 0.0, 0, 1 };
			piece.Patch("bottom", new[] { left, front, left + length, front + width }, new[] { -length / 2, -width / 2, p }, x, y, grey ? new[] { board, board, board, board } : null);
			piece.Patch("rear", new[] { left, front - height, left + length, front }, new[] { -length / 2, -width / 2 - p, -height }, x, z, grey ? new[] { board, 0.0, board, board } : null);
			piece.Patch("front", new[] { left, front + width, left + length, front + width + height }, new[] { -length / 2, width / 2 + p, 0 }, x, new[] { 0, 0, -1.0 }, grey ? new[] { board, board, board, 0.0 } : null);
			piece.Patch("left", new[] { left - height, front, left, front + width }, new[] { -length / 2 - p, -width / 2, -height }, z, y, grey ? new[] { 0.0, board, board, board } : null);
			piece.Patch("right", new[] { left + length, front, left + length + height, front + width }, new[] { length / 2 + p, -width / 2, 0.0 }, new[] { 0, 0, -1.0 }, y, grey ? new[] { board, board, 0.0, board } : null);
			if (grey) return;
			// Each wrap value is the paper left beyond a wall on one side; all four must exceed
			// board plus paper.
			double wrap = margin - height, wrapY = (marginY ?? margin) - height, cross = height - board - p, rimY = b[3] - (front + width) - height, rimX = b[2] - (left + length) - height;
            Need(new[] { wrap, wrapY, rimY, rimX }.Min() > board + p && cross > 0, "面纸包口需要跨过灰板并保留内折空间。");
			// Front and rear returns stop 0.1 plus one paper short of the cross depth, while left
			// and right use the full cross depth.
			foreach (Dictionary<string, object> face in piece.WrapEdge("rear-rim-wrap", "rear", new[] { left, front - height }, new[] { left + length, front - height }, wrapY, board)) O(face["paperEdge"])["returnDepth"] = cross - p - .1;
			foreach (Dictionary<string, object> face in piece.WrapEdge("front-rim-wrap", "front", new[] { left + length, front + width + height }, new[] { left, front + width + height }, rimY, board)) O(face["paperEdge"])["returnDepth"] = cross - p - .1;
			foreach (Dictionary<string, object> face in piece.WrapEdge("left-rim-wrap", "left", new[] { left - height, front + width }, new[] { left - height, front }, wrap, board)) O(face["paperEdge"])["returnDepth"] = cross;
			foreach (Dictionary<string, object> face in piece.WrapEdge("right-rim-wrap", "right", new[] { left + length + height, front }, new[] { left + length + height, front + width }, rimX, board)) O(face["paperEdge"])["returnDepth"] = cross;
			foreach (string edge in new[] { "front", "rear" }) foreach (string outerSide in new[] { "left", "right" }) {
				// For example, paper 0.3, board 2 and tip extra 0.5 give max(1.2, 4) + 1.2 + 0.5 =
				// 5.7.
				double tabDepth = Math.Max(4 * paper, 2 * board) + 4 * paper + cornerTipExtra;
				double x2 = outerSide == "left" ? left : left + length;
				double rimStart = edge == "rear" ? front - height - tabDepth : front + width;
				double rimEnd = edge == "rear" ? front : front + width + height + tabDepth;
				double rimReturn = outerSide == "left" ? left - b[0] : b[2] - left - length;
				foreach (Dictionary<string, object> face in piece.WrapEdge(edge + "-" + outerSide + "-corner-turn", edge, new[] { x2, outerSide == "left" ? rimEnd : rimStart }, new[] { x2, outerSide == "left" ? rimStart : rimEnd }, rimReturn, board)) {
					// The tab bends through a quarter circle of radius 3·paper; with paper 0.3 the
					// arc length is about 1.414, so a 10-wide region leaves 8.586 straight.
					var region = P(face["patchBounds"]); double arc = 3 * paper, quarter = Math.PI * arc / 2, straight = region[2] - region[0] - quarter;
					Need(straight >= 0, "角部粘翼需要容纳回折弧长。");
					face.Remove("paperEdge");
					// Corner tabs replace the flat paper edge with a bent profile: the left side
					// runs straight and then turns, starting at 90° in radians, while the right
					// side turns first and then runs straight.
					face["paperProfile"] = new Dictionary<string, object> { ["axis"] = 0, ["sourceStart"] = region[0], ["start"] = outerSide == "left" ? new[] { x2 - arc, -straight - arc } : new[] { x2, 0.0 }, ["angle"] = outerSide == "left" ? 90.0 * Math.PI / 180 : 0.0, ["segments"] = outerSide == "left" ? new[] { new Dictionary<string, object> { ["length"] = straight, ["turn"] = 0.0 }, new Dictionary<string, object> { ["length"] = quarter, ["turn"] = -90.0 * Math.PI / 180 } } : new[] { new Dictionary<string, object> { ["length"] = quarter, ["turn"] = -90.0 * Math.PI / 180 }, new Dictionary<string, object> { ["length"] = straight, ["turn"] = 0.0 } } };
				}
			}
		}
    }
}
