/*
 * Splits and merges the flat material regions of a dieline so that each crease used by the 3D
 * preview separates two distinct pieces. A region is a dictionary with key, area, bounds as [minX,
 * minY, maxX, maxY] and cut contours; the first contour is used as the outer ring and later ones
 * as holes. SplitDisplayRegions cuts a region along each named straight crease, and
 * SplitTrayRegions cuts the tray side bands at two horizontal creases each. JoinCreaseEndRegions
 * folds slivers into the neighbouring region whose shared edge lies on a crease. All three change
 * the shared regions list in place, record source and result in partitions or compositions, and
 * check with Need that area is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline
{
	public static partial class Preview3DModel
	{
		private static void SplitDisplayRegions(List<Dictionary<string, object>> regions, Dictionary<string, object> geometry, string[] creaseIds, List<Dictionary<string, object>> partitions)
		{
			foreach (var identity in creaseIds)
			{
				// SingleOrDefault finds the crease by id, so a duplicate id makes it throw rather
				// than return null.
				var crease = A(geometry["crease"]).Select(O).SingleOrDefault(candidate => S(candidate, "id") == identity);
				Need(crease != null, "此结构缺少分面压痕：" + identity + "。");
				// A crease point may be a plain point or a dictionary whose "a" entry holds the
				// point.
				var points = A(crease["points"]).Select(point => P(point is Dictionary<string, object> ? O(point)["a"] : point)).ToArray();
				// If both ends share x within 0.001, the crease is vertical and coordinate is 0
				// (x), otherwise 1 (y). For example, (10,0)-(10,50) gives coordinate 0 and
				// ordinate 10.
				var coordinate = Math.Abs(points[0][0] - points[1][0]) < 0.001 ? 0 : 1;
				var ordinate = points[0][coordinate];
				Need(Math.Abs(points[1][coordinate] - ordinate) < 0.001, "分面压痕需要直线折轴。");
				var middle = new[] { points.Average(point => point[0]), points.Average(point => point[1]) };
				// A region owns the crease if its bounds extend more than 0.004 past the crease
				// line on both sides and its outer ring contains the crease midpoint.
				var owners = regions.Where(region =>
				{
					var bounds = P(region["bounds"]);
					return bounds[coordinate] < ordinate - 0.004
						&& bounds[coordinate + 2] > ordinate + 0.004
						&& Contains(A(O(A(region["cut"])[0])["points"]).Select(P).ToArray(), middle[0], middle[1]);
				}).ToArray();
				// With no owner, the crease must already lie on a boundary. It is accepted only if
				// exactly two regions have an edge along it, and nothing is split.
				if (owners.Length == 0)
				{
					var axis = new[] { (points[1][0] - points[0][0]) / Length(points[0], points[1]), (points[1][1] - points[0][1]) / Length(points[0], points[1]) };
					Need(regions.Count(region => BoundarySpans(new Panel { Contours = A(region["cut"]).Select(O).Select(contour => A(contour["points"]).Select(P).ToArray()).ToArray() }, points[0], axis, Length(points[0], points[1])).Count > 0) == 2, "分面压痕未连接实际材料：" + identity + "。");
					continue;
				}
				Need(owners.Length == 1, "分面压痕未位于唯一连续材料内：" + identity + "。");
				var source = owners[0];
				var rings = A(source["cut"]).Select(O).Select(contour => A(contour["points"]).Select(P).ToArray()).ToArray();
				// Every hole must lie wholly on one side of the line, because only the clipping
				// below is used to cut holes.
				Need(rings.Skip(1).All(ring => ring.All(point => point[coordinate] <= ordinate) || ring.All(point => point[coordinate] >= ordinate)), "分面压痕跨过孔洞，需要专用材料分区。");
				var pieces = new List<Dictionary<string, object>>();
				foreach (var side in new[] { -1, 1 })
				{
					// Each side keeps the rings clipped to that half and drops rings with fewer
					// than 3 points or near-zero area.
					var clipped = rings.Select(ring => ClipRing(ring, ordinate, coordinate, side)).Where(ring => ring.Length >= 3 && Math.Abs(RingArea(ring)) > 1e-8).ToArray();
					Need(clipped.Length > 0, "分面压痕产生空材料分区。");
					var area = clipped.Sum(RingArea);
					var box = clipped.SelectMany(ring => ring).ToArray();
					// The new key appends the crease id and side, for example "K/c1/-1" and
					// "K/c1/1".
					pieces.Add(new Dictionary<string, object> { ["key"] = S(source, "key") + "/" + identity + "/" + side, ["area"] = area, ["bounds"] = new[] { box.Min(point => point[0]), box.Min(point => point[1]), box.Max(point => point[0]), box.Max(point => point[1]) }, ["cut"] = clipped.Select(ring => new Dictionary<string, object> { ["closed"] = true, ["points"] = ring }).ToArray() });
				}
				Need(Math.Abs(pieces.Sum(piece => Convert.ToDouble(piece["area"])) - Convert.ToDouble(source["area"])) < 0.000001, "显示分面必须保持真实材料面积。");
				// The source is replaced by its pieces before the next crease id is handled, so a
				// later crease can split a piece made by an earlier one.
				regions.Remove(source);
				regions.AddRange(pieces);
				partitions.Add(new Dictionary<string, object> { ["creaseId"] = identity, ["source"] = source, ["pieces"] = pieces.ToArray() });
			}
		}

		/// <summary>
		/// Each of the four side bands (left and right, first and second lap) is cut at one crease
		/// near y = 0 and one near y = -length, giving three pieces.
		/// </summary>
		private static void SplitTrayRegions(List<Dictionary<string, object>> regions, Dictionary<string, object> geometry, List<Dictionary<string, object>> partitions)
		{
			var dimensions = O(geometry["dimensions"]);
			var half = Convert.ToDouble(dimensions["width"]) / 2;
			var height = Convert.ToDouble(dimensions["height"]);
			var length = Convert.ToDouble(dimensions["length"]);
			var creases = A(geometry["crease"]).Select(O).ToArray();
			foreach (var side in new[] { -1, 1 })
			{
				foreach (var lap in new[] { 0, 1 })
				{
					// With width 100 and height 30, lap 0 starts at x = 50 and lap 1 at x = 80,
					// mirrored for the negative side.
					var inner = half + lap * height;
					var sources = regions.Where(region =>
					{
						var bounds = P(region["bounds"]);
						// Negating x on the negative side lets one set of comparisons serve both
						// sides.
						var near = side < 0 ? -bounds[2] : bounds[0];
						var far = side < 0 ? -bounds[0] : bounds[2];
						// The band must start at inner within 0.01, reach more than half a height
						// outward, and span y from about -length to 0.
						return Math.Abs(near - inner) < 0.01 && far - inner > height * 0.5 && bounds[1] < -length + 1 && bounds[3] > -1;
					}).ToArray();
					Need(sources.Length == 1, "天地盖侧带材料分区不唯一。");
					var source = sources[0];
					var sourceCut = A(source["cut"]).Select(O).Select(contour => A(contour["points"]).Select(P).ToArray()).ToArray();
					Need(sourceCut.Length == 1, "天地盖侧带孔洞需要专用分面规则。");
					var outer = side < 0 ? -P(source["bounds"])[0] : P(source["bounds"])[2];
					var insetCreases = creases.Where(crease =>
					{
						var points = A(crease["points"]).Select(node => P(node is Dictionary<string, object> ? O(node)["a"] : node)).ToArray();
						// An inset crease is horizontal, has two points, lies within min(5,
						// height/2) below y = 0, and stays inside the band's x range.
						return points.Length == 2 && Math.Abs(points[0][1] - points[1][1]) < 0.001 && points[0][1] < 0 && points[0][1] > -Math.Min(5, height / 2)
							&& points.All(point => side * point[0] >= inner - 0.01 && side * point[0] <= outer + 0.01);
					}).ToArray();
					var capCreases = creases.Where(crease =>
					{
						var points = A(crease["points"]).Select(node => P(node is Dictionary<string, object> ? O(node)["a"] : node)).ToArray();
						// A cap crease mirrors the inset test, lying within min(5, height/2) above
						// y = -length.
						return points.Length == 2 && Math.Abs(points[0][1] - points[1][1]) < 0.001 && points[0][1] > -length && points[0][1] < -length + Math.Min(5, height / 2)
							&& points.All(point => side * point[0] >= inner - 0.01 && side * point[0] <= outer + 0.01);
					}).ToArray();
					Need(insetCreases.Length == 1 && capCreases.Length == 1, "天地盖侧带缺少唯一的真实分面压痕。");
					var insetCrease = insetCreases[0];
					var capCrease = capCreases[0];
					var insetY = P(A(insetCrease["points"])[0] is Dictionary<string, object> ? O(A(insetCrease["points"])[0])["a"] : A(insetCrease["points"])[0])[1];
					var capY = P(A(capCrease["points"])[0] is Dictionary<string, object> ? O(A(capCrease["points"])[0])["a"] : A(capCrease["points"])[0])[1];
					Func<double[][], string, Dictionary<string, object>> buildPiece = (ring, suffix) =>
					{
						Need(ring.Length >= 3 && Math.Abs(RingArea(ring)) > 1e-8, "天地盖侧带产生空材料分区。");
						return new Dictionary<string, object> { ["key"] = S(source, "key") + "/tray/" + suffix, ["area"] = RingArea(ring), ["bounds"] = new[] { ring.Min(point => point[0]), ring.Min(point => point[1]), ring.Max(point => point[0]), ring.Max(point => point[1]) }, ["cut"] = new object[] { new Dictionary<string, object> { ["closed"] = true, ["points"] = ring } } };
					};
					// The y coordinate is clipped at insetY, and side 1 gives the piece named top.
					var topDepth = ClipRing(sourceCut[0], insetY, 1, 1);
					var topInset = buildPiece(topDepth, "top");
					var belowInset = ClipRing(sourceCut[0], insetY, 1, -1);
					var belowInsetPiece = buildPiece(belowInset, "remainder");
					// The remainder under the inset crease is not added to regions. It only serves
					// as input for the cap cut and as the intermediate source in the second
					// partition record.
					var belowCrease = A(belowInsetPiece["cut"]).Select(O).Select(contour => A(contour["points"]).Select(P).ToArray()).ToArray();
					var middleDepth = ClipRing(belowCrease[0], capY, 1, 1);
					var middle = buildPiece(middleDepth, "middle");
					var bottom = buildPiece(ClipRing(belowCrease[0], capY, 1, -1), "bottom");
					Need(Math.Abs(Convert.ToDouble(topInset["area"]) + Convert.ToDouble(middle["area"]) + Convert.ToDouble(bottom["area"]) - Convert.ToDouble(source["area"])) < 0.000001, "天地盖侧带分面必须保持材料面积。");
					regions.Remove(source);
					regions.AddRange(new[] { topInset, middle, bottom });
					// The two records form a chain: the source splits into top and remainder, and
					// the remainder splits into middle and bottom.
					partitions.Add(new Dictionary<string, object> { ["creaseId"] = insetCrease["id"], ["source"] = source, ["pieces"] = new[] { topInset, belowInsetPiece } });
					partitions.Add(new Dictionary<string, object> { ["creaseId"] = capCrease["id"], ["source"] = belowInsetPiece, ["pieces"] = new[] { middle, bottom } });
				}
			}
		}

		/// <summary>
		/// Returns the stretches of the crease segment that contour edges run along. An edge counts
		/// only if both ends are within 0.004 of the line, and its projected range is clamped to
		/// [0, length]. For example, with length 40 an edge projecting to 30..55 gives [30, 40].
		/// </summary>
		private static List<double[]> BoundarySpans(Panel panel, double[] start, double[] axis, double length)
		{
			var spans = new List<double[]>();
			foreach (var ring in panel.Contours)
			{
				for (var index = 0; index < ring.Length; index++)
				{
					var a = ring[index];
					var b = ring[(index + 1) % ring.Length];
					if (Math.Abs(Cross(a, start, axis)) > 0.004 || Math.Abs(Cross(b, start, axis)) > 0.004) continue;
					var low = Math.Max(0, Math.Min(Dot(a, start, axis), Dot(b, start, axis)));
					var high = Math.Min(length, Math.Max(Dot(a, start, axis), Dot(b, start, axis)));
					if (high - low > 0.004) spans.Add(new[] { low, high });
				}
			}
			return spans;
		}

		private static void JoinCreaseEndRegions(List<Dictionary<string, object>> regions, Dictionary<string, object> geometry, double thickness, List<Dictionary<string, object>> compositions)
		{
			// A region with area below thickness squared counts as a sliver. The list is
			// snapshotted because regions changes inside the loop.
			foreach (var narrow in regions.Where(region => Convert.ToDouble(region["area"]) < thickness * thickness).ToArray())
			{
				var edge = A(O(A(narrow["cut"])[0])["points"]).Select(P).ToArray();
				var joins = new List<Dictionary<string, object>>();
				foreach (var wide in regions.Where(region => Convert.ToDouble(region["area"]) > thickness * thickness))
				{
					var outer = A(O(A(wide["cut"])[0])["points"]).Select(P).ToArray();
					for (var firstIndex = 0; firstIndex < edge.Length; firstIndex++)
					for (var secondIndex = 0; secondIndex < outer.Length; secondIndex++)
					{
						var a = edge[firstIndex]; var b = edge[(firstIndex + 1) % edge.Length];
						var reversedA = outer[(secondIndex + 1) % outer.Length];
						var reversedB = outer[secondIndex];
						// Two regions share an edge when the sliver's a→b matches the wide ring's
						// reversed edge within 1e-8.
						if (Length(a, reversedA) > 1e-8 || Length(b, reversedB) > 1e-8) continue;
						foreach (var crease in A(geometry["crease"]).Select(O))
						{
							var points = A(crease["points"]).Select(point => P(point is Dictionary<string, object> ? O(point)["a"] : point)).ToArray();
							var span = Length(points[0], points[1]);
							var axis = new[] { (points[1][0] - points[0][0]) / span, (points[1][1] - points[0][1]) / span };
							// The shared edge must lie on this crease segment within 0.004, both
							// across and along it.
							if (new[] { a, b }.Any(point => Math.Abs(Cross(point, points[0], axis)) > 0.004 || Dot(point, points[0], axis) < -0.004 || Dot(point, points[0], axis) > span + 0.004)) continue;
							// The merged ring runs from b all the way round the sliver to a, then
							// continues along the wide ring while skipping the two shared points.
							// A 4-point sliver and a 6-point ring give 8 points.
							var circuit = edge.Select((_, index) => edge[(firstIndex + 1 + index) % edge.Length]).Concat(Enumerable.Range(1, outer.Length - 2).Select(index => outer[(secondIndex + 1 + index) % outer.Length])).ToArray();
							// Holes of the wide region are carried over unchanged.
							var cuts = new[] { circuit }.Concat(A(wide["cut"]).Skip(1).Select(O).Select(contour => A(contour["points"]).Select(P).ToArray())).ToArray();
							var sourceArea = Convert.ToDouble(wide["area"]) + Convert.ToDouble(narrow["area"]);
							Need(Math.Abs(cuts.Sum(RingArea) - sourceArea) < 0.000001, "压痕端部材料合并必须保持原面积。");
							var all = cuts.SelectMany(contour => contour).ToArray();
							joins.Add(new Dictionary<string, object> { ["creaseId"] = S(crease, "id"), ["sources"] = new[] { wide, narrow }, ["piece"] = new Dictionary<string, object> { ["key"] = S(wide, "key") + "/crease-end", ["area"] = sourceArea, ["bounds"] = new[] { all.Min(point => point[0]), all.Min(point => point[1]), all.Max(point => point[0]), all.Max(point => point[1]) }, ["cut"] = cuts.Select(contour => new Dictionary<string, object> { ["closed"] = true, ["points"] = contour }).ToArray() } });
						}
					}
				}
				// One join is recorded per matching crease and edge, so a second shared edge or
				// crease on the same edge fails this check.
				Need(joins.Count == 1, "自动扣底压痕端部材料未唯一连接盒面。");
				var join = joins[0];
				foreach (var source in A(join["sources"]).Select(O)) regions.Remove(source);
				regions.Add(O(join["piece"]));
				compositions.Add(join);
			}
		}
	}
}
