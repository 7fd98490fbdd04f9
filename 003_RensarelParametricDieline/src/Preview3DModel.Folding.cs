using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline
{
    public static partial class Preview3DModel
    {
		private static Dictionary<string, object> BuildProfile(Dictionary<string, object> geometry, Profile profile, double thickness, List<Dictionary<string, object>> suppliedRegions = null)
		{
			Need(geometry.ContainsKey("faces"), "刀版缺少面片数据，请按当前模板重新生成。");
			var frames = A(geometry["faces"]).Select(O).ToArray();
			string[] carryWallCreases = { "blank_s54p0/0", "blank_s55p0/0", "blank_s56p0/0", "blank_s57p0/0" };
			Dictionary<string, object> foldGeometry = geometry;
			// Revision 3 corrugated layouts compute regions without the four carry-wall creases
			// and without fold junctions, so those walls are not split into separate regions. The
			// copy leaves the caller's geometry intact, and the crease loop below still reads
			// every crease from geometry.
			if (profile.Family == "bottom-corrugated" && profile.Revision == 3)
			{
				foldGeometry = new Dictionary<string, object>(geometry)
				{
					["crease"] = A(geometry["crease"]).Select(O).Where(c => !carryWallCreases.Contains(S(c, "id"))).ToArray()
				};
				foldGeometry.Remove("foldJunctions");
			}
			// A supplied list is used as is and then consumed in place: regions are removed from
			// it as they are set aside or claimed by panels.
			List<Dictionary<string, object>> artwork = suppliedRegions ?? A(TemplateEngine.ArtworkRegions(foldGeometry)["regions"]).Select(O).ToList();
			var regions = artwork;
			var outsideCutRegions = new List<Dictionary<string, object>>();
			var displayPartitions = new List<Dictionary<string, object>>();
			var displayCompositions = new List<Dictionary<string, object>>();
			if (profile.Family == "tray-straight") SplitTrayRegions(regions, geometry, displayPartitions);
			if (profile.Family == "tuck-raised") SplitDisplayRegions(regions, geometry, new[] { "blank_s33p0/0", "blank_s42p0/0/segment1", "blank_s79p0/0/segment0" }, displayPartitions);
			if (profile.Family == "bottom-corrugated") SplitDisplayRegions(regions, geometry, carryWallCreases, displayPartitions);
			bool corrugatedRevision3 = profile.Family == "bottom-corrugated" && profile.Revision == 3;
			bool bottomBox = profile.Family.StartsWith("bottom-", StringComparison.Ordinal);
			bool tuckDisplay = profile.Family == "tuck-display";
			bool rectangularBox = bottomBox || tuckDisplay;
			bool singleSleeveBoundary = profile.Family == "sleeve" && O(geometry["template"]).ContainsKey("foldJunctionEndpointToleranceMm");
			// Box styles, and sleeves whose template gives a junction tolerance, recompute regions
			// with no creases. This must give exactly one material domain, an outer ring plus any
			// holes, which is used to find slivers lying outside the material.
			if (rectangularBox || singleSleeveBoundary)
			{
				var boundaryGeometry = new Dictionary<string, object>(geometry)
				{
					["crease"] = new object[0]
				};
				boundaryGeometry.Remove("foldJunctions");
				var domains = A(TemplateEngine.ArtworkRegions(boundaryGeometry)["regions"]).Select(O)
					.Select(region => A(region["cut"]).Select(O).Select(contour => A(contour["points"]).Select(P).ToArray()).ToArray()).ToArray();
				Need(domains.Length == 1, "盒体需要完整的单片材料边界。");
				// Iterates over a copy because matching regions are removed from the list inside
				// the loop.
				foreach (var region in regions.ToArray())
				{
					var contours = A(region["cut"]).Select(O).Select(contour => A(contour["points"]).Select(P).ToArray()).ToArray();
					// Only single-contour regions no larger than thickness squared can be slivers
					// (four times that for sleeves). For example, thickness 0.3 gives a limit of
					// 0.09 mm², or 0.36 mm² for a sleeve. Outside revision 3 and sleeves, only
					// triangles are checked.
					if (contours.Length != 1 || Convert.ToDouble(region["area"]) > thickness * thickness * (singleSleeveBoundary ? 4 : 1)) continue;
					if (!singleSleeveBoundary && !corrugatedRevision3 && contours[0].Length != 3) continue;
					double[] centre = corrugatedRevision3
						? NetInteriorPoint(contours[0])
						: new[] { contours[0].Average(point => point[0]), contours[0].Average(point => point[1]) };
					// A sliver counts as outside when its centre is not inside the outer ring, or
					// lies inside one of that domain's holes.
					if (!domains.Any(domain => Contains(domain[0], centre[0], centre[1]) && !domain.Skip(1).Any(hole => Contains(hole, centre[0], centre[1]))))
					{
						outsideCutRegions.Add(region);
						regions.Remove(region);
					}
				}
			}
			if (corrugatedRevision3) MergeNetCorners(regions, thickness, displayCompositions);
			if (singleSleeveBoundary) MergeNetCorners(regions, thickness * 2, displayCompositions);

			if (profile.Family.StartsWith("bottom-auto", StringComparison.Ordinal) || profile.Family == "bottom-tear") JoinCreaseEndRegions(regions, geometry, thickness, displayCompositions);
			bool netProfile = profile.Family.StartsWith("net-", StringComparison.Ordinal) || profile.Family == "tray-straight";
			bool singlePanelCarrier = profile.Family == "bottom-tear" || profile.Family == "bottom-auto-tear" || profile.Family == "bottom-long-cover" || profile.Family == "tuck-raised" || profile.Family == "bottom-corrugated";
			int expectedFaces = profile.Faces;
			// Every lidTab crease after the first adds one face, so three lidTab creases give
			// Faces + 2.
			if (profile.Family == "net-hinged-tongue") expectedFaces += A(geometry["crease"]).Select(O).Count(crease => S(crease, "id").StartsWith("insert-group1-lidTab-", StringComparison.Ordinal)) - 1;
			bool hasAccessory = profile.Family.EndsWith("-fixed-cover", StringComparison.Ordinal) || profile.Family.EndsWith("-hang-panel", StringComparison.Ordinal);
			// Expected frame counts per family: single-panel carriers 1 (bottom-long-cover 10),
			// tray-straight 7, net styles 1, accessory styles 14. Auto bottoms have Faces - 2,
			// because their two glue frames are added below. Frame ids must also be unique.
			Need(frames.Length == (singlePanelCarrier ? (profile.Family == "bottom-long-cover" ? 10 : 1) : profile.Family == "tray-straight" ? 7
				: netProfile ? 1 : hasAccessory ? 14 : profile.Family.StartsWith("bottom-auto", StringComparison.Ordinal) ? profile.Faces - 2 : profile.Faces)
				&& frames.Select(frame => S(frame, "id")).Distinct().Count() == frames.Length, "刀版面片定义与当前结构不一致，请检查刀版参数。");
			// Counted after slivers are removed and corners merged, so both steps must run first.
			Need(regions.Count == expectedFaces, "当前参数生成 " + regions.Count + " 个材料分区，此结构需要 " + expectedFaces + " 个，请检查切线交点及尺寸参数。");

			if (profile.Family.StartsWith("bottom-auto", StringComparison.Ordinal))
			{
				foreach (int sideIndex in new[] { 0, 2 })
				{
					var resolved = O(geometry["resolved"]);
					bool hasShelf = Convert.ToDouble(resolved["autoShelfDelta"]) >= 0;
					// Builds the diagonal glue crease id. For example, a shelf in mode B on side 2
					// gives "autoSB2s13/0".
					string identity = "auto" + (hasShelf ? "S" : "V") + (S(resolved, "structureMode") == "B" ? "B" : "A") + sideIndex + (hasShelf ? "s13/0" : "s11/0");
					Dictionary<string, object> fold = A(geometry["crease"]).Select(O).SingleOrDefault(candidate => S(candidate, "id") == identity);
					Need(fold != null, "自动扣底缺少粘接片斜向压痕：" + identity + "。");
					// Crease points come either as plain pairs or as dictionaries carrying the
					// point under "a".
					var points = A(fold["points"]).Select(point => P(point is Dictionary<string, object> ? O(point)["a"] : point)).ToArray();
					double span = Length(points[0], points[1]);
					double[] axis = { (points[1][0] - points[0][0]) / span, (points[1][1] - points[0][1]) / span };
					var fragments = regions.Where(region => BoundarySpans(new Panel { Contours = A(region["cut"]).Select(O)
						.Select(contour => A(contour["points"]).Select(P).ToArray()).ToArray() }, points[0], axis, span).Count > 0)
						.OrderBy(region => Convert.ToDouble(region["area"])).ToArray();
					// The diagonal must border exactly two regions. Sorting by area makes the
					// smaller one the glue flap.
					Need(fragments.Length == 2, "自动扣底斜压痕需要连接主底片与粘接片。");
					double[] corners = P(fragments[0]["bounds"]);
					frames = frames.Concat(new[] { new Dictionary<string, object> { ["id"] = "autoGlue" + sideIndex, ["name"] = "自动扣底粘接片 " + (sideIndex / 2 + 1),
						["corners"] = new[] { new[] { corners[0], corners[1] }, new[] { corners[2], corners[3] } }, ["region"] = fragments[0] } }).ToArray();
				}
			}

			if (hasAccessory)
			{
				string identity = profile.Family.EndsWith("-fixed-cover", StringComparison.Ordinal) ? "fixedCover" : "hangPanel";
				Dictionary<string, object> accessory = frames.Single(frame => S(frame, "id") == identity);
				double[][] points = A(accessory["corners"]).Select(P).ToArray();
				double[] bounds = { points.Min(point => point[0]), points.Min(point => point[1]), points.Max(point => point[0]), points.Max(point => point[1]) };
				double[][] parentPoints = A(frames.Single(frame => S(frame, "id") == S(accessory, "parent"))["corners"]).Select(P).ToArray();
				double parentY = parentPoints.Average(point => point[1]);
				// Fragments are the regions lying wholly within the accessory's box, with 0.004 mm
				// slack. They are ordered by distance of their mid-height from the parent's mean
				// y: nearest is the bridge, then the panel, then the lip.
				var fragments = regions.Where(region =>
				{
					double[] area = P(region["bounds"]);
					return area[0] >= bounds[0] - .004 && area[1] >= bounds[1] - .004 && area[2] <= bounds[2] + .004 && area[3] <= bounds[3] + .004;
				}).OrderBy(region => { double[] area = P(region["bounds"]); return Math.Abs((area[1] + area[3]) / 2 - parentY); }).ToArray();
				// A fixed cover splits into bridge and panel, and a hang panel adds a lip.
				Need(fragments.Length == (identity == "fixedCover" ? 2 : 3), "附件材料分区与折线数量不一致：" + identity + "。");
				frames = frames.Where(frame => frame != accessory).Concat(fragments.Select((region, index) =>
				{
					double[] area = P(region["bounds"]);
					string role = index == 0 ? "bridge" : index == 1 ? "panel" : "lip";
					return new Dictionary<string, object>
					{
						["id"] = identity + "/" + role,
						["name"] = S(accessory, "name") + " " + role,
						["corners"] = new[] { new[] { area[0], area[1] }, new[] { area[2], area[3] } },
						["region"] = region
					};
				})).ToArray();
			}

			var locks = profile.Family == "tuck-lock" || profile.Family == "bottom-lock" || profile.Family == "bottom-auto-lock"
				? frames.Where(frame => S(frame, "id").EndsWith("_tab", StringComparison.Ordinal)).ToArray() : new Dictionary<string, object>[0];
			if (locks.Length > 0)
			{
				// Slot frames are dropped and each tab frame is replaced by its two fragments.
				var locatedFrames = frames.Where(frame => !S(frame, "id").EndsWith("_slot", StringComparison.Ordinal) && !locks.Contains(frame)).ToList();
				foreach (var frame in locks)
				{
					var points = A(frame["corners"]).Select(P).ToArray();
					double[] bounds = { points.Min(p => p[0]), points.Min(p => p[1]), points.Max(p => p[0]), points.Max(p => p[1]) };
					var fragments = regions.Where(region => { double[] area = P(region["bounds"]); return area[0] >= bounds[0] - .004 && area[1] >= bounds[1] - .004 && area[2] <= bounds[2] + .004 && area[3] <= bounds[3] + .004; }).ToArray();
					Need(fragments.Length == 2, "保险扣需要由两段实际材料连接：" + S(frame, "name") + "。");
					var innerFold = A(geometry["crease"]).Select(O).SingleOrDefault(crease => S(crease, "id") == S(frame, "id") + "/innerFold");
					Need(innerFold != null, "保险扣缺少内侧压痕。");
					double[][] fold = A(innerFold["points"]).Select(point => P(point is Dictionary<string, object> ? O(point)["a"] : point)).ToArray();
					double foldSpan = Length(fold[0], fold[1]);
					double[] axis = { (fold[1][0] - fold[0][0]) / foldSpan, (fold[1][1] - fold[0][1]) / foldSpan };
					foreach (var region in fragments)
					{
						var panel = new Panel { Contours = A(region["cut"]).Select(O).Select(contour => A(contour["points"]).Select(P).ToArray()).ToArray() };
						// The fragment bordering the inner fold becomes "/return" and the other
						// "/tip". If both or neither border it, the duplicate-id check below
						// fails.
						bool returnFragment = BoundarySpans(panel, fold[0], axis, foldSpan).Count > 0;
						var area = P(region["bounds"]);
						locatedFrames.Add(new Dictionary<string, object> {
							["id"] = S(frame, "id") + (returnFragment ? "/return" : "/tip"), ["name"] = S(frame, "name") + (returnFragment ? "伸入段" : "伸出段"),
							["corners"] = new[] { new[] { area[0], area[1] }, new[] { area[2], area[3] } }, ["region"] = region });
					}
				}
				Need(locatedFrames.Select(frame => S(frame, "id")).Distinct().Count() == locatedFrames.Count, "保险扣材料分区与内侧压痕不匹配。");
				frames = locatedFrames.ToArray();
			}

			if (netProfile)
			{
				var dimensions = O(geometry["dimensions"]);
				double length = Convert.ToDouble(dimensions["length"]), width = Convert.ToDouble(dimensions["width"]), height = Convert.ToDouble(dimensions["height"]);
				// The root is the region whose outer contour holds this point. For example,
				// net-four-wing with L 100, W 60, H 40 gives (90, 70).
				double[] rootPoint = profile.RootPoint ?? (profile.Family == "net-four-wing" ? new[] { height + length / 2, height + width / 2 }
					: profile.Family == "net-double-raised" ? new[] { height + length / 2, height - Convert.ToDouble(O(geometry["resolved"])["topDrop"]) + width / 2 }
					: profile.Family == "net-glued-raised" ? new[] { length / 2, Convert.ToDouble(O(geometry["resolved"])["glueWidth"]) + width / 2 }
					: profile.Family == "net-chopstick" ? new[] { -length / 2, height / 2 }
					: profile.Family == "net-triangle-tissue" ? new[] { width / 2, length / 2 }
					: profile.Family == "net-tissue" || profile.Family.StartsWith("net-side-tissue", StringComparison.Ordinal) ? new[] { length / 2, width / 2 }
					: profile.Family == "net-wrap-flaps" ? new[] { length / 2, height / 2 }
					: profile.Family == "net-insert-ring" ? new[] { length / 2, width - thickness + height / 2 } : new[] { 0.0, -width / 2 });
				var roots = regions.Where(region => Contains(A(O(A(region["cut"])[0])["points"]).Select(P).ToArray(), rootPoint[0], rootPoint[1])).ToArray();
				Need(roots.Length == 1, "无法确定此结构的基准面，请检查刀版参数。");
				frames = regions.Select((region, index) =>
				{
					double[] area = P(region["bounds"]);
					string sourceKey = S(region, "key");
					// Keys longer than 64 characters are fingerprinted first. Only 12 characters
					// go into the id.
					string key = "panel-" + (sourceKey.Length > 64 ? Fingerprint(new Dictionary<string, object> { ["regionKey"] = sourceKey }) : sourceKey).Substring(0, 12);
					return new Dictionary<string, object> {
						["id"] = ReferenceEquals(region, roots[0]) ? profile.Root : profile.Family == "tray-straight" ? "tray-panel-" + index : key,
						["name"] = ReferenceEquals(region, roots[0]) ? "基准面" : "盒面 " + (index + 1),
						["corners"] = new[] { new[] { area[0], area[1] }, new[] { area[2], area[3] } },
						["region"] = region
					};
				}).ToArray();
			}

			if (singlePanelCarrier)
			{
				Dictionary<string, object> dimensions = O(geometry["dimensions"]), resolved = O(geometry["resolved"]);
				double length = Convert.ToDouble(dimensions["length"]), width = Convert.ToDouble(dimensions["width"]), height = Convert.ToDouble(dimensions["height"]);
				bool tear = profile.Family == "bottom-tear" || profile.Family == "bottom-auto-tear";
				// Body panels span y from offset to offset + height, and bottom and top flaps are
				// found at those two edges within thickness plus 0.004 mm.
				double offset = tear || profile.Family == "bottom-corrugated" ? Convert.ToDouble(resolved["bottomDepth"]) : profile.Family == "tuck-raised" ? width + 2 * Convert.ToDouble(resolved["standHeight"]) - 2 * thickness : 0;
				double left = tear ? 2 * width + length - Convert.ToDouble(resolved["seamRelief"]) : Convert.ToDouble(resolved["glueWidth"]);
				// Column centres of the four walls. Without tear, with glue width 15, L 100 and W
				// 60, they are 65, 145, 225 and 305.
				double[] centres = tear ? new[] { left + length / 2, left - width / 2, left - width - length / 2, (width - Convert.ToDouble(resolved["seamRelief"])) / 2 }
					: new[] { left + length / 2, left + length + width / 2, left + length + width + length / 2, left + 2 * length + width + width / 2 };
				// Frames already tied to a region by an earlier step are kept. Other regions are
				// classified by BuildFrame.
				frames = regions.Select(region => frames.SingleOrDefault(frame => frame.ContainsKey("region") && ReferenceEquals(frame["region"], region)) ?? BuildFrame(region)).ToArray();
				Dictionary<string, object> BuildFrame(Dictionary<string, object> region)
				{
					double[] area = P(region["bounds"]);
					double[][] main = A(O(A(region["cut"])[0])["points"]).Select(P).ToArray();
					string sourceKey = S(region, "key");
					string id = "panel-" + sourceKey.Substring(0, 12) + (sourceKey.Length > 64 ? sourceKey.Substring(64) : "");
					// A later column overrides an earlier match. The glue test runs last and
					// overrides them all.
					for (int index = 0; index < 4; index++)
						if (Contains(main, centres[index], offset + height / 2)) id = "body" + index;
						else if (area[3] <= offset + .004 && area[3] >= offset - thickness - .004 && centres[index] > area[0] && centres[index] < area[2]) id = "bottom" + index;
						else if (area[1] >= offset + height - thickness - .004 && area[1] <= offset + height + .004 && centres[index] > area[0] && centres[index] < area[2])
							id = index % 2 == 1 ? "top" + index : index == 0 ? "topLid" : "backLid";
					if (Contains(main, tear ? left + length + Convert.ToDouble(resolved["glueWidth"]) / 2 : left / 2, offset + height / 2)) id = "glue";
					return new Dictionary<string, object> { ["id"] = id, ["name"] = id, ["corners"] = new[] { new[] { area[0], area[1] }, new[] { area[2], area[3] } }, ["region"] = region };
				}
			}

			var panels = new List<Preview3DModel.Panel>();
			foreach (Dictionary<string, object> frame in frames)
			{
				var points = A(frame["corners"]).Select(P).ToArray();
				double[] centre = { points.Average(point => point[0]), points.Average(point => point[1]) };
				var matches = frame.ContainsKey("region") ? new[] { O(frame["region"]) }
					: regions.Where(region => Contains(A(O(A(region["cut"])[0])["points"]).Select(P).ToArray(), centre[0], centre[1])).ToArray();
				string snapPrefix = S(O(geometry["resolved"]), "structureMode") == "B" ? "top" : "bottom";
				// For these snap-side flaps of non-auto bottom boxes, the region is matched by
				// lying inside the frame bounds rather than by holding the frame centre.
				if (bottomBox && !profile.Family.StartsWith("bottom-auto", StringComparison.Ordinal) && !singlePanelCarrier && Enumerable.Range(0, 4).Any(side => S(frame, "id") == snapPrefix + side))
				{
					double[] area = { points.Min(point => point[0]), points.Min(point => point[1]), points.Max(point => point[0]), points.Max(point => point[1]) };
					matches = regions.Where(region => { double[] bounds = P(region["bounds"]); return bounds[0] >= area[0] - .004 && bounds[1] >= area[1] - .004 && bounds[2] <= area[2] + .004 && bounds[3] <= area[3] + .004; }).ToArray();
				}
				Need(matches.Length == 1, "无法唯一对应盒面轮廓：" + S(frame, "name") + "，请检查刀版参数。");
				Dictionary<string, object> region = matches[0];
				// Removing the claimed region stops two frames from sharing it.
				regions.Remove(region);
				double[][][] rings = A(region["cut"]).Select(O).Select(contour => A(contour["points"]).Select(P).ToArray()).ToArray();
				Need(rings.All(ring => ring.Length >= 3) && rings.SelectMany(ring => ring).All(point => point.Length == 2 && point.All(number => !double.IsNaN(number) && !double.IsInfinity(number))), "面片存在无效坐标。");
				panels.Add(new Preview3DModel.Panel { Id = S(frame, "id"), Name = S(frame, "name"), Contours = rings, Area = Convert.ToDouble(region["area"]), Centre = centre });
            }

			var edges = new List<FoldEdge>();
			var trailingCreases = new List<Dictionary<string, object>>();
			var unresolvedSharedCreases = new List<object>();
			foreach (var crease in A(geometry["crease"]).Select(O))
			{
				var segments = A(crease["points"]);
				Need(segments.Length == 2, "此结构包含需要单独适配的曲线折痕。");
				double[] start = P(segments[0] is Dictionary<string, object> ? O(segments[0])["a"] : segments[0]);
				double[] end = P(segments[1] is Dictionary<string, object> ? O(segments[1])["a"] : segments[1]);
				double length = Length(start, end);
				Need(length > 0.000000001, "刀版包含零长度折痕，请检查刀版参数。");
				double[] axis = { (end[0] - start[0]) / length, (end[1] - start[1]) / length };
				// Diagonal creases are allowed only for the listed templates, families and auto
				// glue creases. Any other crease must be axis-aligned within 1e-5, or span at most
				// 0.002 mm in one axis.
				Need(ExtendedTrayIds.ContainsKey(profile.Id) || profile.Family == "net-bag" || profile.Family == "net-hexagon" || profile.Family.StartsWith("bottom-auto", StringComparison.Ordinal) && new[] { "autoSA0s13/0", "autoSA2s13/0", "autoSB0s13/0", "autoSB2s13/0", "autoVA0s11/0", "autoVA2s11/0", "autoVB0s11/0", "autoVB2s11/0" }.Contains(S(crease, "id")) || Math.Abs(axis[0]) < 1e-5 || Math.Abs(axis[1]) < 1e-5 || Math.Min(Math.Abs(end[0] - start[0]), Math.Abs(end[1] - start[1])) <= 0.002, "此结构包含需要单独适配的斜向折痕：" + S(crease, "id") + "。");
				// An endpoint's "l" and "r" controls must lie on the chord within 0.001 mm, or the
				// crease is a curve and cannot be a rigid hinge.
				foreach (Dictionary<string, object> endpoint in segments.OfType<Dictionary<string, object>>())
					foreach (string key in new[] { "l", "r" })
						if (endpoint.ContainsKey(key)) Need(Math.Abs(Cross(P(endpoint[key]), start, axis)) < 0.001, "曲线折痕不能作为刚性折轴。");
				var touches = panels.Select(panel => new { Panel = panel, Spans = BoundarySpans(panel, start, axis, length) }).Where(item => item.Spans.Count > 0).ToArray();
				// For each pair of touching panels, the overlap of their spans along the crease
				// must exceed thickness. For example, spans 0-40 and 10-50 overlap by 30.
				var pairs = touches.SelectMany(first => touches, (first, second) => new { first, second })
					.Where(pair => Array.IndexOf(touches, pair.first) < Array.IndexOf(touches, pair.second))
					.Select(a => new { a, shared = a.first.Spans.SelectMany(span => a.second.Spans.Select(other => Math.Min(span[1], other[1]) - Math.Max(span[0], other[0]))).Max() })
					.Where(item => item.shared > thickness)
					.Select(item => new { First = item.a.first.Panel.Id, Second = item.a.second.Panel.Id, Shared = item.shared }).ToArray();
				// With supplied regions, a pairless crease with no panel on either side of its
				// midpoint is skipped. The probe distance is min(0.02, length / 8), so a 0.1 mm
				// crease probes 0.0125 mm away.
				if (suppliedRegions != null && pairs.Length == 0)
				{
					double[] middle = { (start[0] + end[0]) / 2, (start[1] + end[1]) / 2 };
					double epsilon = Math.Min(.02, length / 8);
					if (!panels.Any(panel => Contains(panel.Contours[0], middle[0] - axis[1] * epsilon, middle[1] + axis[0] * epsilon) || Contains(panel.Contours[0], middle[0] + axis[1] * epsilon, middle[1] - axis[0] * epsilon)))
					{
						unresolvedSharedCreases.Add(crease);
						continue;
					}
				}
				bool tinyDisplayGeneratedFold = suppliedRegions != null && S(crease, "id").Contains("/segment") && touches.Length == 1 && length <= thickness;
				if (profile.Id == "1b881ffa176d55d6b0933eb4519486a2" && suppliedRegions != null && S(crease, "id").Contains("/segment") && length < .05)
				{
					trailingCreases.Add(new Dictionary<string, object> { ["creaseId"] = S(crease, "id"), ["a"] = start, ["b"] = end });
					continue;
				}
				// Short pairless creases (0.5 mm or less), or tiny generated segments touching one
				// panel, become tails attached to a main hinge after all edges exist.
				if ((rectangularBox || profile.Family == "tuck-raised" || suppliedRegions != null) && pairs.Length == 0 && (length <= 0.5 || tinyDisplayGeneratedFold))
				{
					trailingCreases.Add(new Dictionary<string, object> { ["creaseId"] = S(crease, "id"), ["a"] = start, ["b"] = end });
					continue;
				}
				// Any other crease must join exactly one pair of panels that share at least half
				// its length.
				Need(pairs.Length == 1 && pairs[0].Shared >= length * 0.5, "折痕未唯一连接两块盒面：" + S(crease, "id") + "。");
				var pair = pairs[0];
				// Endpoints are ordered by x for mostly horizontal creases and by y otherwise, so
				// collinear pieces merge the same way.
				if (Math.Abs(axis[0]) > 0.5 ? start[0] > end[0] : start[1] > end[1]) { double[] swap = start; start = end; end = swap; }
				FoldEdge existing = edges.SingleOrDefault(edge => edge.First == pair.First && edge.Second == pair.Second || edge.First == pair.Second && edge.Second == pair.First);
				var segment = new Dictionary<string, object> { ["creaseId"] = S(crease, "id"), ["a"] = start, ["b"] = end };
				if (existing == null)
				{
					existing = new Preview3DModel.FoldEdge { First = pair.First, Second = pair.Second, Crease = S(crease, "id"), Start = start, End = end };
					edges.Add(existing);
				}
				else
				{
					// Several creases between the same two panels merge into one hinge. They must
					// be collinear within 0.001 mm, and the hinge spans their outermost
					// projections.
					double[] direction = { existing.End[0] - existing.Start[0], existing.End[1] - existing.Start[1] };
					double directionLength = Length(existing.Start, existing.End);
					direction = new[] { direction[0] / directionLength, direction[1] / directionLength };
					Need(Math.Abs(Cross(start, existing.Start, direction)) < 0.001 && Math.Abs(Cross(end, existing.Start, direction)) < 0.001, "两块盒面间的压痕不共线，需要独立的联动规则。");
					double[][] ordered = new[] { existing.Start, existing.End, start, end }.OrderBy(point => point[0] * direction[0] + point[1] * direction[1]).ToArray();
					existing.Start = ordered[0]; existing.End = ordered[3];
				}
				existing.Segments.Add(segment);
			}

			foreach (var tail in trailingCreases)
			{
				double[] start = P(tail["a"]), end = P(tail["b"]);
				// A tail belongs to a collinear edge that has a segment endpoint within 0.004 mm
				// of it. An edge with the same source crease, the id before "/segment", is
				// preferred.
				FoldEdge[] owners = edges.Where(edge =>
				{
					double length = Length(edge.Start, edge.End);
					var axis = new[] { (edge.End[0] - edge.Start[0]) / length, (edge.End[1] - edge.Start[1]) / length };
					return Math.Abs(Cross(start, edge.Start, axis)) < 0.001 && Math.Abs(Cross(end, edge.Start, axis)) < 0.001 &&
						edge.Segments.Select(O).SelectMany(segment => new[] { P(segment["a"]), P(segment["b"]) }).Any(point => Math.Min(Length(point, start), Length(point, end)) < .004);
				}).ToArray();
				FoldEdge[] parents = owners.Where(edge => edge.Segments.Select(O).Any(segment => S(segment, "creaseId").Split(new[] { "/segment" }, StringSplitOptions.None)[0] == S(tail, "creaseId").Split(new[] { "/segment" }, StringSplitOptions.None)[0])).ToArray();
				// Tails longer than 0.5 mm must have such a same-source parent.
				if (Length(start, end) > 0.5) Need(parents.Length == 1, "圆角压痕尾段需要连接唯一同源主折轴：" + S(tail, "creaseId") + "。");
				if (parents.Length == 1) owners = parents;
				Need(owners.Length == 1, "折痕尾段未连接唯一主折轴：" + S(tail, "creaseId") + "。");
				owners[0].Segments.Add(tail);
			}

			var orderedEdges = new List<FoldEdge>();
			// Extended trays and bags may hold more hinges than a tree allows. Edges are taken in
			// priority order, then by crease id for a repeatable result, through a union-find over
			// panel ids. An edge whose two panels are already joined would close a loop, so it is
			// moved to orderedEdges (returned as closureCreases) and the rest stay a tree. For
			// trays, diagonal edges come first, then edges on the root, then the rest. For bags,
			// vertical edges at or above bagRimLevel come last, unless no rim level is given.
			if (ExtendedTrayIds.ContainsKey(profile.Id) || profile.Family == "net-bag")
			{
				if (edges.Count >= panels.Count)
				{
					Dictionary<string, string> links = panels.ToDictionary(p => p.Id, p => p.Id);
					Func<string, string> find = null;
					// Path compression: each lookup repoints the visited ids at their set's root,
					// and the assignment on the next line merges two sets.
					find = id => links[id] == id ? id : links[id] = find(links[id]);
					foreach (var edge in edges.OrderBy(e => profile.Family == "net-bag" ? S(O(geometry["resolved"]), "bagRimLevel") == "" ? 1 : Math.Min(e.Start[1], e.End[1]) >= Convert.ToDouble(O(geometry["resolved"])["bagRimLevel"]) - .001 && Math.Abs(e.Start[0] - e.End[0]) < 0.001 ? 2 : 1 : Math.Abs(e.End[0] - e.Start[0]) > 0.002 && Math.Abs(e.End[1] - e.Start[1]) > 0.002 ? 0 : e.First == profile.Root || e.Second == profile.Root ? 1 : 2).ThenBy(e => e.Crease, StringComparer.Ordinal).ToArray())
					{
						string a = find(edge.First), b = find(edge.Second);
						if (a == b) { orderedEdges.Add(edge); edges.Remove(edge); } else links[a] = b;
					}
				}
			}

			// With panels - 1 edges, plus the reach check after the walk, the hinges form a single
			// tree rooted at the base panel.
			Need(edges.Count == panels.Count - 1, "此结构的折轴存在环路或未连接面片（" + panels.Count + " 面／" + edges.Count + " 折轴）：" + string.Join("、", panels.Where(p => !edges.Any(e => e.First == p.Id || e.Second == p.Id)).Select(p => p.Id)) + "。");
			Dictionary<string, Panel> byId = panels.ToDictionary(panel => panel.Id);
			Need(byId.ContainsKey(profile.Root), "刀版缺少基准盒面。");
			var added = new HashSet<string> { profile.Root };
            var queue = new Queue<string>();
            queue.Enqueue(profile.Root);
            var depths = new Dictionary<string, int> { { profile.Root, 0 } };
            var faces = new List<object> { ProfileFace(byId[profile.Root], "", null, 0, "body") };
            while (queue.Count > 0)
			{
				string parent = queue.Dequeue();
				// Children are visited in crease id order, so face order is repeatable.
				foreach (FoldEdge edge in edges.Where(candidate => candidate.First == parent || candidate.Second == parent).OrderBy(candidate => candidate.Crease, StringComparer.Ordinal))
				{
					string childId = edge.First == parent ? edge.Second : edge.First;
					if (!added.Add(childId)) continue;
					depths[childId] = depths[parent] + 1;
					Panel panel = byId[childId];
					var axis = new[] { edge.End[0] - edge.Start[0], edge.End[1] - edge.Start[1] };
					string role = childId == "glue" ? "glue" : childId.StartsWith("body", StringComparison.Ordinal) ? "body" : childId.EndsWith("Tongue", StringComparison.Ordinal) ? "tongue" : childId.EndsWith("Lid", StringComparison.Ordinal) ? "lid" : "flap";
				if (profile.Family == "glued-flaps")
					{
						// The source intentionally alternates opposite top flaps. Ids and
						// semantic creases stay unchanged; the 3-D flap order alone makes
						// adjacent glue panels overlap.
						if (childId.EndsWith("1", StringComparison.Ordinal) || childId.EndsWith("3", StringComparison.Ordinal)) { if (role == "flap") role = "lid"; }
					}
				if (hasAccessory)
					{
						if (childId.StartsWith("fixedCover/", StringComparison.Ordinal)) role = childId.EndsWith("/bridge", StringComparison.Ordinal) ? "flap" : "lid";
						if (childId.StartsWith("hangPanel/", StringComparison.Ordinal)) role = childId.EndsWith("/lip", StringComparison.Ordinal) ? "tongue" : "flap";
					}
				if (singlePanelCarrier && parent.EndsWith("Lid", StringComparison.Ordinal)) role = "tongue";
				if (netProfile)
				{
						role = parent == profile.Root ? "wall" : "flap";
					if (profile.Family == "net-chopstick") role = edge.Crease == "path3/0" ? "glue" : edge.Crease == "path4/0" ? "lid" : "flap";
					if (profile.Family == "net-tissue") role = new[] { "path10/0", "path11/0", "path13/0" }.Contains(edge.Crease) ? "body" : edge.Crease == "path12/0" ? "glue" : "flap";
					if (profile.Family == "net-insert-ring") role = Math.Abs(axis[0]) < .001 ? "body" : "lid";
					if (profile.Family == "net-wrap-flaps") role = Math.Abs(axis[0]) < .001 ? edge.Crease == "path10/0" ? "glue" : "body" : new[] { "path6/0", "path7/0" }.Contains(edge.Crease) ? "lid" : "flap";
					if (profile.Family == "net-side-tissue") role = new[] { "path11/0", "path12/0", "path15/0" }.Contains(edge.Crease) ? "body" : edge.Crease == "path10/0" ? "glue" : new[] { "path8/0", "path9/0" }.Contains(edge.Crease) ? "lid" : "flap";
					if (profile.Family == "net-side-tissue-lock") role = new[] { "path15/0", "path11/0", "path10/0" }.Contains(edge.Crease) ? "body" : edge.Crease == "path14/0" ? "tongue" : new[] { "path4/0", "path8/0" }.Contains(edge.Crease) ? "lid" : "flap";
					if (profile.Family == "net-triangle-tissue") role = Math.Abs(axis[0]) < .001 ? edge.Start[0] == 0 ? "glue" : Length(edge.Start, edge.End) > Convert.ToDouble(O(geometry["dimensions"])["length"]) * .95 ? "body" : "tongue" : "flap";
					}
					// Default timing windows: body and glue 0-0.35, flaps 0.35-0.55, lids
					// 0.55-0.9, tongues 0.75-1.
					double start = role is "body" or "glue" ? 0 : role == "tongue" ? .75 : role == "lid" ? .55 : .35;
					double end = role is "body" or "glue" ? .35 : role == "tongue" ? 1 : role == "lid" ? .9 : .55;
					string orientationSide = S(O(geometry["resolved"]), "structureMode") == "B" ? "top" : "bottom";
					if (bottomBox && new[] { orientationSide + "0", orientationSide + "1", orientationSide + "2", orientationSide + "3" }.Contains(childId))
					{
						string receiver = orientationSide + (orientationSide == "top" ? "2" : "0"), insert = orientationSide + (orientationSide == "top" ? "0" : "2");
						// Corrugated bottoms swap which flap inserts and which receives.
						if (profile.Family == "bottom-corrugated") { string swap = receiver; receiver = insert; insert = swap; }
						role = childId == insert ? "bottom-insert" : childId == receiver ? "bottom-receiver" : "bottom-side";
						start = role == "bottom-insert" ? .75 : role == "bottom-side" ? .55 : .35;
						end = role == "bottom-insert" ? .9 : role == "bottom-side" ? .75 : .55;
						if (profile.Family.StartsWith("bottom-auto", StringComparison.Ordinal)) { role = childId.EndsWith("0", StringComparison.Ordinal) || childId.EndsWith("2", StringComparison.Ordinal) ? "bottom-auto-main" : "bottom-auto-side"; start = .35; end = .75; }
					}
					if (netProfile && (profile.Family == "net-four-wing" || profile.Family.StartsWith("net-hinged-", StringComparison.Ordinal)))
					{
						// Hinged and four-wing nets stagger by depth: depth 1 gives 0-0.4, depth 2
						// gives 0.2-0.6, and depth 4 or more is capped at 0.6-1.0.
						start = Math.Min(.6, (depths[childId] - 1) * .2);
						end = start + .4;
					}
					// Here "or" is a pattern combinator inside "is", so 120 degrees applies only
					// to net-triangle-tissue body and glue panels. Every other role starts at 90.
					double angle = profile.Family == "net-triangle-tissue" && role is "body" or "glue" ? 120 : 90;
					if (profile.Family.StartsWith("bottom-auto", StringComparison.Ordinal) && childId.StartsWith("autoGlue", StringComparison.Ordinal))
					{
						angle = 0; start = .35; end = .75; role = "auto-glue";
					}
					if (profile.Family == "tuck-raised")
					{
						if (new[] { "blank_s85p0/0/segment0", "blank_s58p0/0" }.Contains(edge.Crease)) { angle = 180; start = .35; end = .6; role = "raised-return"; }
						if (new[] { "blank_s16p0/0", "blank_s27p0/0" }.Contains(edge.Crease)) { angle = -90; start = .6; end = .8; role = "raised-platform"; }
						if (new[] { "blank_s15p0/0", "blank_s26p0/0" }.Contains(edge.Crease)) { angle = -90; start = .8; end = 1; role = "raised-support"; }
					}
					if (profile.Family == "net-double-raised" && parent == profile.Root && edge.Crease != "blank_s258p0/0") angle = -90;
					if (profile.Family == "tray-straight" && new[] { "cad3_0/0", "cad79_0/0", "cad6_0/0", "cad44_0/0" }.Contains(edge.Crease)) { angle = 180; role = "return"; start = .35; end = .75; }
					if (profile.Family == "tray-straight" && new[] { "cad2_0/0", "cad4_0/0", "cad7_0/0", "cad40_0/0", "cad45_0/0", "cad78_0/0", "cad80_0/0", "cad86_0/0" }.Contains(edge.Crease)) angle = -90;
					if (profile.Family == "bottom-corrugated" && parent.EndsWith("Lid", StringComparison.Ordinal))
					{
						bool wide = panel.Contours[0].Max(point => point[0]) - panel.Contours[0].Min(point => point[0]) < Convert.ToDouble(O(geometry["dimensions"])["length"]) * .6;
						angle = wide ? 90 : -90; role = wide ? "handle-opening" : "handle";
					}
					if (profile.Family.EndsWith("-hang-panel", StringComparison.Ordinal) && childId.EndsWith("/bridge", StringComparison.Ordinal)) angle = 0;
					if (profile.Family.EndsWith("-hang-panel", StringComparison.Ordinal) && childId.EndsWith("/panel", StringComparison.Ordinal)) { angle = 180; start = .35; end = .5; }
					if (profile.Family == "net-chopstick") angle = -180;
					if (profile.Family.EndsWith("-hang-panel", StringComparison.Ordinal) && childId.EndsWith("/lip", StringComparison.Ordinal)) angle = 0;
					if (profile.Family == "tuck-display" && childId.StartsWith("display", StringComparison.Ordinal)) { angle = childId == "displayRear" ? 0 : -90; role = "display-panel"; start = 0; end = .35; }
					// The angle is negated by the sign of the child's side of the hinge axis. A
					// role then folds the same way whichever side of the crease its panel lies.
					var hinge = new Dictionary<string, object> { ["creaseId"] = edge.Crease, ["segments"] = edge.Segments.ToArray(), ["a"] = edge.Start, ["b"] = edge.End, ["angle"] = -Math.Sign(PanelSide(byId[childId], edge.Start, axis)) * angle, ["start"] = start, ["end"] = end };
					if (profile.Family.StartsWith("bottom-auto", StringComparison.Ordinal) && role == "auto-glue") hinge["assemblyFoldSign"] = -Math.Sign(Cross(byId[childId].Centre, edge.Start, axis));
					// Glue panels are offset by one thickness (1.04 times for sleeves), and a
					// display front by -1.04 thickness.
					faces.Add(ProfileFace(byId[childId], parent, hinge, role == "glue" ? thickness * (singleSleeveBoundary ? 1.04 : 1) : tuckDisplay && childId == "displayFront" ? -thickness * 1.04 : 0, role));
					queue.Enqueue(childId);
				}
			}
			Need(added.Count == panels.Count, "刀版包含未连接面片，无法确定装配位置。");
			if (profile.Family == "bottom-long-cover")
			{
				foreach (var face in faces.Cast<Dictionary<string, object>>().Where(f => S(f, "role") == "tongue"))
				{
					face["role"] = "cover-apron";
					face["inset"] = -thickness * 1.04;
				}
			}
			if (new[] { "glued-flaps", "net-tissue", "net-side-tissue", "net-side-tissue-lock", "net-wrap-flaps" }.Contains(profile.Family))
			{
				string mainId = profile.Family == "glued-flaps" ? "body1" : profile.Family == "net-wrap-flaps" ? S(faces.Cast<Dictionary<string, object>>().Single(f => f["hinge"] != null && S(O(f["hinge"]), "creaseId") == "path6/0"), "parent") : profile.Root;
				string topCrease = profile.Family == "net-side-tissue" ? "path12/0" : profile.Family == "net-tissue" || profile.Family == "net-side-tissue-lock" ? "path11/0" : "";
				string topId = topCrease.Length == 0 ? "" : S(faces.Cast<Dictionary<string, object>>().Single(f => f["hinge"] != null && S(O(f["hinge"]), "creaseId") == topCrease), "id");
				ConfigureFlapOrder(faces.Cast<Dictionary<string, object>>().ToArray(), profile.Family.StartsWith("net-", StringComparison.Ordinal) && profile.Family != "net-wrap-flaps", mainId, topId);
			}
			if (profile.Family.EndsWith("-hang-panel", StringComparison.Ordinal)) AlignHanger(faces.Cast<Dictionary<string, object>>().ToArray(), thickness);
			if (locks.Length > 0) AlignLocks(faces.Cast<Dictionary<string, object>>().ToArray(), locks, A(geometry["faces"]).Select(O).ToArray(), thickness);
			// The hash is taken over the full geometry, not the crease-filtered copy.
			return new Dictionary<string, object>
			{
				["schema"] = "dieline-preview-3d/1", ["units"] = "mm", ["templateId"] = profile.Id, ["templateRevision"] = profile.Revision, ["structureMode"] = S(O(geometry["resolved"]), "structureMode"), ["foldProfile"] = profile.Family,
				["geometryHash"] = Fingerprint(geometry), ["dimensions"] = geometry["dimensions"], ["bounds"] = geometry["bounds"], ["thickness"] = thickness, ["approximationMm"] = 0.002,
				["faces"] = faces.ToArray(), ["cut"] = geometry["cut"], ["crease"] = geometry["crease"], ["holes"] = geometry.ContainsKey("holes") ? geometry["holes"] : new object[0], ["displayRule"] = "profile-panels-shared-crease",
				["outsideCutRegions"] = outsideCutRegions.ToArray(), ["displayPartitions"] = displayPartitions.ToArray(), ["displayCompositions"] = displayCompositions.ToArray(),
				["closureCreases"] = orderedEdges.Select(e => new Dictionary<string, object> { ["id"] = e.Crease, ["first"] = e.First, ["second"] = e.Second, ["a"] = e.Start, ["b"] = e.End }).ToArray()
			};
		}
    }
}
