/*
 * Turns generated dieline dictionaries into 3D preview models. A paired model is built from two
 * parts of one generated set: a carton with an insert, a drawer with its sleeve, or a telescopic
 * base with its lid. A lone double-tuck box at revision 17 becomes rigid hinged panels.
 * BuildNetPair checks that both parts share identical pair parameters, builds each part with
 * BuildWindowPart, BuildAssemblyTray or Build, then derives placement matrices, fit gaps and
 * opening motions. BuildLegacy matches each face frame to one closed cut region and to its crease.
 * The small 2D helpers at the end do dot and cross products, side tests, lengths, shoelace area
 * and axis clipping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline
{
    public static partial class Preview3DModel
    {
/// <summary>
/// Constructs a dictionary representing a paired die-cut model for display, combining components (e.g., box and lid) with layout metadata and geometric properties.
/// </summary>
/// <param name="bottom">The dictionary containing the base component (bottom tray, drawer or insert) geometry and assembly parameters.</param>
/// <param name="top">The dictionary containing the top component (lid, sleeve or carton) geometry and assembly parameters.</param>
/// <param name="identity">A unique identifier for this specific die-cut composition instance.</param>
/// <returns>A dictionary containing the complete model data, including the paired components and their transform matrices.</returns>
private static Dictionary<string, object> BuildNetPair(
Dictionary<string,object> bottom,
Dictionary<string,object> top,
string identity)
{
    // The identity is later stored as pairId, so a blank value is rejected before any geometry
    // work.
    Need(!string.IsNullOrWhiteSpace(identity),
    "组合刀版缺少配对标识，请重新生成。");
    // Pairs without boxAssembly use lidBase as their shared block. Both parts must carry it, and
    // its serialized JSON must match exactly, which ties the two dielines to one generation.
    var pairKey = bottom.ContainsKey("boxAssembly") ? "boxAssembly" : "lidBase";
    Need(bottom.ContainsKey(pairKey)
    && top.ContainsKey(pairKey)
    && Json.Serialize(bottom[pairKey]) == Json.Serialize(top[pairKey]),
    "两件刀版的组合参数不一致，请读取同一组生成实例。");

    // Only a boxAssembly of kind drawer counts as a drawer, so every lidBase pair takes the
    // telescopic path.
    var drawer = pairKey == "boxAssembly"
    && S(O(bottom[pairKey]), "kind") == "drawer";
    // The carton-insert case returns early and skips the gap checks used for drawers and
    // telescopic pairs.
    if (pairKey == "boxAssembly" && S(O(bottom[pairKey]), "kind") == "cartonInsert")
    {
        Need(S(bottom, "pairRole") == "内托" && S(top, "pairRole") == "外盒",
        "请选择同套外盒与内托。");
        var insert = BuildWindowPart(bottom);
        var carton = BuildWindowPart(top);
        // Both are flat 4x4 matrices; translation sits at indices 12 to 14, as the later code
        // shows. insertTransform is a quarter turn about X, and cartonTransform is a half turn
        // about X that negates Y and Z.
        var insertTransform = new double[]{1,0,0,0, 0,0,-1,0, 0,1,0,0, 0,0,0,1};
        var cartonTransform = new double[]{1,0,0,0, 0,-1,0,0, 0,0,-1,0, 0,0,0,1};
        // The insert's opening vector drops it below the carton by the carton height plus 20 mm.
        var cartonHeight = Convert.ToDouble(O(top["dimensions"])["height"]);
        var template = O(O(top[pairKey])["lidTemplate"]);
        var cartonInsert = O(template["cartonInsert"]);
        var options = O(O(top[pairKey])["options"]);
        // An explicit bottomAllowance option wins. Otherwise the carton-insert template expression
        // is evaluated as a length from the template and lidInput values.
        var bottomAllowance = options.ContainsKey("bottomAllowance")
        ? Convert.ToDouble(options["bottomAllowance"])
        : new TemplateEngine.Parameters(template, O(O(top[pairKey])["lidInput"]))
            .Eval(S(cartonInsert, "bottomAllowance"), "bottomAllowance", "length");

return new Dictionary<string,object>{
            ["schema"]="dieline-preview-3d-pair/1",
            ["pairId"]=identity,
            ["kind"]="cartonInsert",
            ["label"]="外盒与内托",
            ["units"]="mm",
            ["components"]=new[]{
                new Dictionary<string,object>{
                    // The insert gets the quarter-turn matrix only when its foldProfile is
                    // net-insert-ring; otherwise it gets the half turn. The carton always uses the
                    // quarter turn.
                    ["role"]="base",
                    ["label"]="内托",
                    ["model"]=insert,
                    ["seatAboveFloorMm"]=bottomAllowance,
                    ["rootTransform"]=S(insert, "foldProfile") == "net-insert-ring"
                    ? insertTransform
                    : cartonTransform,
                    ["openingVector"]=new double[]{0,0,-cartonHeight-20}},
                new Dictionary<string,object>{
                    ["role"]="lid",
                    ["label"]="外盒",
                    ["model"]=carton,
                    ["seatAboveFloorMm"]=0,
                    ["rootTransform"]=insertTransform,
                    ["openingVector"]=new int[3]}}};
}
// Drawer pairs need the inner-box and sleeve roles; telescopic pairs need the base and lid roles.
Need(S(bottom, "pairRole") == (drawer ? "内盒" : "底盒")
&& S(top, "pairRole") == (drawer ? "封套" : "上盖"),
"组合中的部件角色不一致。");

var tray = BuildAssemblyTray(bottom);
Dictionary<string,object> cover;
if (drawer)
{
    // The sleeve is built from a copy stripped of both pair keys, but its geometryHash is taken
    // from the full top, so it still reflects the pair parameters.
    var values = new Dictionary<string,object>(top);
    values.Remove("boxAssembly");
    values.Remove("lidBase");
    cover = Build(values);
    cover["geometryHash"] = Fingerprint(top);
}
else cover = BuildAssemblyTray(top);
// Single requires exactly one face whose parent is empty. It throws if there are none or several.
// The result is minX, minY, maxX, maxY over all of that face's contour points.
Func<Dictionary<string,object>, double[]> bounds =
model => {
    var points = A(A(model["faces"]).Cast<object>()
    .Select(O).Single(f => S(f, "parent") == "")["contours"]).Cast<object>()
    .SelectMany(A).Select(P).ToArray();
    return new[]{
        points.Min(p => p[0]), points.Min(p => p[1]),
        points.Max(p => p[0]), points.Max(p => p[1])};
};
var trayBox = bounds(tray);
var coverBox = bounds(cover);
var trayHeight = Convert.ToDouble(O(tray["dimensions"])["height"]);
var thickness = Convert.ToDouble(tray["thickness"]);
var coverThickness = Convert.ToDouble(cover["thickness"]);
var trayCentreX = (trayBox[0] + trayBox[2]) / 2;
var trayCentreY = (trayBox[1] + trayBox[3]) / 2;
var coverCentreX = (coverBox[0] + coverBox[2]) / 2;
var coverCentreY = (coverBox[1] + coverBox[3]) / 2;
// Moves the tray so the centre of its root-face bounds lands on the origin.
var trayTransform = new double[]{
    1,0,0,0, 0,1,0,0, 0,0,1,0,
    -trayCentreX,-trayCentreY,0,1};
// Turns the cover upside down about X. Because Y is negated, its centre offset is written with a
// positive Y. It is set back by the tray height plus one board thickness along Z.
var coverTransform = new double[]{
    1,0,0,0, 0,-1,0,0, 0,0,-1,0,
    -coverCentreX, coverCentreY,
    -trayHeight-thickness,1};

// Per-side clearance. For example, a cover 104 wide over a tray 100 wide, each 0.5 thick, gives
// (104-100-0.5-0.5)/2 = 1.5.
var widthGap = ((coverBox[2]-coverBox[0]) - (trayBox[2]-trayBox[0])
               - thickness - coverThickness) / 2;
var lengthGap = ((coverBox[3]-coverBox[1]) - (trayBox[3]-trayBox[1])
               - thickness - coverThickness) / 2;
// Telescopic pairs keep these defaults: the base does not slide, and the lid has no hinge
// animation.
double openingY = 0;
double openingStart = 0;
var coverHinges = new List<object>();
if (drawer)
{
    var coverDimensions = O(cover["dimensions"]);
    var coverWidth = Convert.ToDouble(coverDimensions["width"]);
    var coverHeight = Convert.ToDouble(coverDimensions["height"]);
    var drawerOptions = O(bottom[pairKey]);
    // Closure insets count as 0 when the options lack closureInsets.
    double closureUpper = 0;
    double closureLower = 0;
    if (drawerOptions.ContainsKey("closureInsets"))
    {
        var insets = O(drawerOptions["closureInsets"]);
        closureUpper = Convert.ToDouble(insets["upper"]);
        closureLower = Convert.ToDouble(insets["lower"]);
    }
    // With one closed end, the tray shifts along Y by half the slack between sleeve length and
    // inner L. For example, (120-110)/2 = 5.
    if (drawerOptions.ContainsKey("innerOuter")
    && Convert.ToDouble(O(O(drawerOptions["lidTemplate"])["drawerSleeve"])["closedEnds"]) == 1)
    {
        trayTransform[13] += (Convert.ToDouble(coverDimensions["length"])
            - Convert.ToDouble(O(drawerOptions["innerOuter"])["L"])) / 2;
    }
    // Drawers drop the flip and centre the sleeve. Its Z offset is, for example, (52-50+1-0)/2 =
    // 1.5 for cover height 52, tray height 50, upper inset 1 and lower inset 0.
    coverTransform = new double[]{
        1,0,0,0, 0,1,0,0, 0,0,1,0,
        -coverCentreX,-coverCentreY,
        (coverHeight-trayHeight+closureUpper-closureLower)/2,1};
    // When innerOuter is present, the Y offset is replaced by minus half the sleeve length.
    if (drawerOptions.ContainsKey("innerOuter"))
    {
        coverTransform[13] = -Convert.ToDouble(coverDimensions["length"]) / 2;
    }
    // The drawer width gap deducts the cover thickness twice. The length gap uses the sleeve
    // length and deducts only the tray thickness.
    widthGap = (coverWidth-(trayBox[2]-trayBox[0])-thickness-coverThickness*2)/2;
    lengthGap = (Convert.ToDouble(coverDimensions["length"])
    -(trayBox[3]-trayBox[1])-thickness)/2;
    // The drawer slides out along Y by 85% of the sleeve length.
    openingY = Convert.ToDouble(coverDimensions["length"]) * 0.85;
    var closedEnds = Convert.ToDouble(
    O(O(O(bottom[pairKey])["lidTemplate"])["drawerSleeve"])["closedEnds"]);
    // Any sleeve with closed ends must come with closureInsets; otherwise the end flaps would not
    // be in the fit.
    Need(closedEnds == 0 || drawerOptions.ContainsKey("closureInsets"),
    "请用更新后的封套模板重新生成组合，将端盖插舌计入内盒配合间隙。");
    // With both ends closed, the slide waits until 0.40 of the animation. Faces whose id starts
    // with bottom get hinges: Lid and Tongue faces move over 0 to 0.3, others over 0.25 to 0.4,
    // and only Tongue faces set extractTongue.
    if (closedEnds == 2)
    {
        openingStart = 0.40;
        foreach (var face in A(cover["faces"]).Cast<object>().Select(O)
        .Where(f => S(f, "id").StartsWith("bottom", StringComparison.Ordinal)))
        {
            var id = S(face, "id");
            var lidSide = id.EndsWith("Tongue", StringComparison.Ordinal)
            || id.EndsWith("Lid", StringComparison.Ordinal);
            coverHinges.Add(new Dictionary<string,object>{
                ["faceId"]=face["id"],["angle"]=0,
                ["start"]=lidSide ? 0 : 0.25,["end"]=lidSide ? 0.3 : 0.4,
                ["extractTongue"]=id.EndsWith("Tongue", StringComparison.Ordinal)});
        }
    }
}
// Both gaps must be strictly positive; a zero or negative gap means the parts would collide.
Need(widthGap>0 && lengthGap>0,"组合成型后没有足够的配合间隙，请调整盖底或封套尺寸。");

return new Dictionary<string,object>{
    ["schema"]="dieline-preview-3d-pair/1",
    ["pairId"]=identity,
    ["kind"]=drawer ? "drawer" : "telescopic",
    ["units"]="mm",
    ["widthGap"]=widthGap,
    ["lengthGap"]=lengthGap,
    ["components"]=new Dictionary<string,object>[]{
        new Dictionary<string,object>{
            // For a telescopic pair the lid lifts along Z by tray height plus cover height plus
            // 30. For a drawer it stays put while the base slides along Y.
            ["role"]="base",["label"]=drawer ? "内盒" : "底盒",
            ["openingVector"]=new[]{0,openingY,0},
            ["openingStart"]=openingStart,
            ["rootTransform"]=trayTransform,["model"]=tray},
        new Dictionary<string,object>{
            ["role"]="lid",["label"]=drawer ? "封套" : "上盖",
            ["openingVector"]=new[]{
                0,0,drawer ? 0 : -(trayHeight+
                Convert.ToDouble(O(cover["dimensions"])["height"])+30)},
            ["openingHinges"]=coverHinges.ToArray(),
            ["rootTransform"]=coverTransform,["model"]=cover}}};
}

/// <summary>
/// 将独立双插盒 R17 的刀版几何体转换为 3D 预览模型字典，用于主机端渲染。
/// </summary>
/// <param name="g">插件生成的刀版数据字典，其中必须包含 <c>template</c>、面片与折线数据。</param>
/// <returns>一个字典，表示 3D 双插盒的面片、折轴与刀版线——如果输入数据与已适配模板不匹配，则抛出异常。</returns>
        private static Dictionary<string, object> BuildLegacy(Dictionary<string, object> g)
        {
            // Each check rejects any dieline outside the one adapted case: a standalone left-mode
            // R17 double-tuck at 0.5 mm thickness that has faces.
            Need(S(g, "type") == "parametricTemplate" && g.ContainsKey("template"), "请选中插件生成的标准双插盒刀版。");
            var template = O(g["template"]);
            // A local: prefix is removed before the id is compared with TemplateId.
            Need(S(template, "id").Replace("local:", "") == TemplateId
                 && Convert.ToInt32(template["revision"]) == 17,
                 "此盒型或修订尚未适配 3D。当前支持双插盒 R17。");
            Need(g.ContainsKey("resolved") && S(O(g["resolved"]), "structureMode") == "left",
                 "此插盖方向尚未适配 3D，请使用双插盒的左粘口反向插盖结构。");
            Need(!g.ContainsKey("boxAssembly") && !g.ContainsKey("lidBase")
                 && !g.ContainsKey("displayPieces"),
                 "组合刀版尚未适配 3D，请选择独立双插盒。");
            double thickness = Convert.ToDouble(O(g["dimensions"])["thickness"]);
            Need(Math.Abs(thickness - 0.5) < 1e-9,
                "当前双插盒 R17 的 3D 预览使用 0.5 mm 纸厚，请按此模板生成。");
            Need(g.ContainsKey("faces"), "刀版缺少面片数据，请按当前模板重新生成。");

            // ToDictionary throws if two faces share an id.
            var frames = A(g["faces"]).Cast<object>().Select(O).ToDictionary(f => S(f, "id"));
            Need(frames.Count == 13 && Joints.All(j => frames.ContainsKey(j.Id)),
                 "刀版面片结构与已适配模板不一致，请重新生成标准双插盒。");

            // The regions are the closed cut areas. There must be 13 of them, one for each face.
            var regions = A(TemplateEngine.ArtworkRegions(g)["regions"])
                .Cast<object>().Select(O).ToList();
            Need(regions.Count == 13, "刀版闭合分区与已适配结构不一致，请检查刀版参数。");
            var creases = A(g["crease"]).Cast<object>().Select(O).ToDictionary(c => S(c, "id"));
            var panels = new List<object>();
            // Joints are processed in order. Each claims the single region whose first cut contour
            // contains the mean of the frame's corners. Removing it keeps a later joint from
            // claiming the same region.
            foreach (var j in Joints)
            {
                var frame = frames[j.Id];
                var corners = A(frame["corners"]).Cast<object>().Select(P).ToArray();
                double originX = corners.Average(p => p[0]), originY = corners.Average(p => p[1]);
                var candidates = regions.Where(r => Contains(A(O(A(r["cut"])[0])["points"])
                    .Cast<object>().Select(P).ToArray(), originX, originY)).ToArray();
                Need(candidates.Length == 1, "无法唯一对应盒面轮廓，请检查刀版参数。");
                var region = candidates[0];
                regions.Remove(region);
                var contours = A(region["cut"]).Cast<object>().Select(O)
                    .Select(c => A(c["points"]).Cast<object>().Select(P).ToArray()).ToArray();
                // Rejects NaN or infinite coordinates before they reach the renderer.
                Need(contours.SelectMany(c => c).SelectMany(p => p)
                    .All(n => !double.IsNaN(n) && !double.IsInfinity(n)), "面片存在无效坐标。");
                object hinge = null;
                // A joint with an empty Parent is the root panel and gets no hinge.
                if (j.Parent != "")
                {
                    Need(creases.ContainsKey(j.Crease), "刀版缺少对应折线，请重新生成标准双插盒。");
                    // A crease point may be a dictionary holding an a entry or a bare value. Only
                    // two-point creases are accepted.
                    var pts = A(creases[j.Crease]["points"])
                        .Select(p => P(p is Dictionary<string, object> ? O(p)["a"] : p)).ToArray();
                    Need(pts.Length == 2, "当前折线形式尚未适配 3D。");
                    var first = pts[0]; var second = pts[1];
                    // The axis must be vertical or horizontal within 0.001 mm. Its ends are sorted
                    // by ascending Y or X, so (10,50),(10,20) becomes (10,20),(10,50).
                    bool vertical = Math.Abs(first[0] - second[0]) < 0.001;
                    Need(vertical || Math.Abs(first[1] - second[1]) < 0.001, "当前折轴方向尚未适配 3D。");
                    if (vertical ? first[1] > second[1] : first[0] > second[0])
                        (first, second) = (second, first);
                    hinge = new { creaseId = j.Crease, a = first, b = second,
                        angle = j.Angle, start = j.Start, end = j.End };
                }
                // Only the glue panel is inset, by one board thickness.
                panels.Add(new Dictionary<string, object> {
                    ["id"] = j.Id, ["name"] = S(frame, "name"), ["parent"] = j.Parent,
                    ["contours"] = contours, ["area"] = region["area"], ["hinge"] = hinge,
                    ["inset"] = j.Id == "glue" ? thickness : 0
                });
            }
            return new Dictionary<string, object> {
                ["schema"] = "dieline-preview-3d/1", ["units"] = "mm", ["templateId"] = TemplateId,
                ["templateRevision"] = 17, ["structureMode"] = "left",
                ["geometryHash"] = Fingerprint(g), ["dimensions"] = g["dimensions"], ["bounds"] = g["bounds"], ["thickness"] = thickness,
                ["approximationMm"] = 0.002, ["faces"] = panels.ToArray(),
                ["cut"] = g["cut"], ["crease"] = g["crease"], ["holes"] = g.ContainsKey("holes") ? g["holes"] : new object[0],
                ["displayRule"] = "rigid-panels-centred-thickness-glue-inset"
            };
        }

        /// <summary>
        /// Projects point minus origin onto axis. For example, point (3,4), origin (1,1) and axis
        /// (1,0) give 2.
        /// </summary>
        private static double Dot(double[] point, double[] origin, double[] axis)
        { return (point[0] - origin[0]) * axis[0] + (point[1] - origin[1]) * axis[1]; }

        /// <summary>
        /// 计算二维叉积（标量面积），判断点是否在折轴的左侧或右侧。
        /// </summary>
        private static double Cross(double[] point, double[] origin, double[] axis)
        { return axis[0] * (point[1] - origin[1]) - axis[1] * (point[0] - origin[0]); }

        /// <summary>
        /// 将裁片相对于折轴分类为正侧或负侧。
        /// </summary>
        /// <param name="panel">该裁片的多边形轮廓和重心。</param>
        /// <param name="origin">折轴上的一点。</param>
        /// <param name="axis">折轴方向向量。</param>
        /// <returns>正值表示正侧，负值表示负侧。</returns>
        private static double PanelSide(Panel panel, double[] origin, double[] axis)
        {
            // A centre lying on the axis line gives a cross near zero. In that case the mean cross
            // over the first contour's vertices decides the side.
            double centre = Cross(panel.Centre, origin, axis);
            if (Math.Abs(centre) > 1e-8) return centre;
            return panel.Contours[0].Average(point => Cross(point, origin, axis));
        }

        /// <summary>
        /// 计算两个二维点之间的欧氏长度。
        /// </summary>
        private static double Length(double[] first, double[] second)
        {
            // Straight-line distance, for example 5 between (0,0) and (3,4).
            return Math.Sqrt(Math.Pow(first[0] - second[0], 2) + Math.Pow(first[1] - second[1], 2));
        }

        /// <summary>
        /// 计算闭合环的有向面积（叉积之和的二分之一）。
        /// </summary>
        private static double RingArea(double[][] ring)
        {
            // Shoelace sum: positive when the vertices run counterclockwise with Y up. The unit
            // square (0,0),(1,0),(1,1),(0,1) gives 2/2 = 1.
            return ring.Select((vertex, index) => vertex[0] * ring[(index + 1) % ring.Length][1]
                - ring[(index + 1) % ring.Length][0] * vertex[1]).Sum() / 2;
        }

        /// <summary>
        /// 使用 Sutherland-Hodgman 算法将多边形环按指定坐标轴和侧向裁剪。
        /// </summary>
        /// <param name="ring">待裁剪的多边形顶点环。</param>
        /// <param name="ordinate">裁剪线的坐标值。</param>
        /// <param name="coordinate">被裁剪的坐标轴（0=X，1=Y）。</param>
        /// <param name="side">要保留的一侧（+1 或 -1）。</param>
        private static double[][] ClipRing(double[][] ring, double ordinate, int coordinate, int side)
        {
            // Returns an empty array for an empty ring or when every vertex falls on the discarded
            // side.
            var output = new List<double[]>();
            for (int i = 0; i < ring.Length; i++)
            {
                var p = ring[i]; var n = ring[(i + 1) % ring.Length];
                // Signed distance from the clip line, scaled by side so the kept half is
                // non-negative. A vertex exactly on the line is kept.
                var pd = (p[coordinate] - ordinate) * side; var nd = (n[coordinate] - ordinate) * side;
                if (pd >= 0) output.Add(p);
                if ((pd < 0) != (nd < 0))
                {
                    // Where an edge crosses the line it is split. For example, clipping X at 5 on
                    // (3,0) to (7,4) gives pd -2, nd 2, t 0.5 and the point (5,2).
                    var t = pd / (pd - nd);
                    var point = new[] { p[0] + (n[0] - p[0]) * t, p[1] + (n[1] - p[1]) * t };
                    // The clipped coordinate is set to the exact ordinate, so rounding cannot
                    // leave it slightly off the line.
                    point[coordinate] = ordinate;
                    output.Add(point);
                }
            }
            return output.ToArray();
        }
    }
}
