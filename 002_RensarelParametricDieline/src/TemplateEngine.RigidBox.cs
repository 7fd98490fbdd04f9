/*
 * Validates and lays out templates for rigid boxes, and turns a user's selected dieline paths into
 * measured segments. ValidateRigidBook checks that a template's pieces, source paths, processes
 * and source rules agree with each other. DescribeRigidBook relies on those checks: it tags each
 * geometry entity with the process of its source path and groups the entities into per-piece cut,
 * V-groove and reference outlines. AnalyzeSelection splits each path into node-to-node segments,
 * measuring Bezier ones with MeasuredLength. The remaining helpers decide whether box assembly
 * applies and read assembly fit options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace Rensarel.ParametricDieline {
public static partial class TemplateEngine {
/// <summary>
/// Display pieces are checked even for non-rigid templates (at most 20, unique ids naming existing
/// parts, non-empty names). A book needs exactly 5 pieces and an assembly needs 2 to 20. Every
/// source path needs a process, and the process fixes its role: vGroove means crease, reference
/// means aux, anything else means cut. Source rules whose id starts with the path id plus "/" must
/// share that role and name an existing piece as owner.
/// </summary>
private static void ValidateRigidBook(Dictionary<string, object> template) { if (template.ContainsKey("displayPieces")) { var displayPieces = A(template["displayPieces"]).Select(O).ToArray(); var owners = new HashSet<string>(A(template["parts"]).Select(O).Select(Id)); Need(displayPieces.Length <= 20 && displayPieces.Select(Id).Distinct().Count() == displayPieces.Length && displayPieces.All(piece => owners.Contains(Id(piece)) && S(piece, "name").Length > 0), "displayPieces", "pieces", "分片名称与所属面需要一一对应。"); } if (!IsRigidBook(template) && !IsRigidAssembly(template)) return; var key = IsRigidBook(template) ? "rigidBook" : "rigidAssembly"; var r = O(template[key]); Need(IsImported(template) && N(r, "schema") == 1, key, "schema", "精品盒需要原始曲线及工艺定义。"); var pieces = A(r["pieces"]).Select(O).ToArray(); var ids = new HashSet<string>(A(template["parts"]).Select(O).Select(Id)); Need((IsRigidBook(template) ? pieces.Length == 5 : pieces.Length >= 2 && pieces.Length <= 20) && pieces.Select(Id).Distinct().Count() == pieces.Length && pieces.All(piece => ids.Contains(Id(piece)) && S(piece, "name").Length > 0), key, "pieces", "精品盒分片名称及所属面不完整。"); foreach (var piece in pieces) ValidateCondition(piece,template); if (IsRigidAssembly(template)) Need("telescopic,collar,doubleDoor,doubleDoorSimple,hinged".Split(',').Contains(S(r,"kind")), key,"kind","精品盒结构类型无效。"); var processes = O(r["processes"]); var paths = A(O(template["source"])["paths"]).Select(O).ToArray(); Need(processes.Count == paths.Length && paths.All(path => processes.ContainsKey(Id(path)) && new[] { "cut", "vGroove", "reference" }.Contains(Convert.ToString(processes[Id(path)]))), "rigidBook", "process", "每条书型盒源曲线都需要标明裁切、V 槽或裱贴定位用途。"); var rules = A(template["sourceRules"]).Select(O).ToArray(); foreach (var path in paths) { var process = Convert.ToString(processes[Id(path)]); var role = process == "vGroove" ? "crease" : process == "reference" ? "aux" : "cut"; Need(S(path, "role") == role && rules.Where(rule => Id(rule).StartsWith(Id(path) + "/", StringComparison.Ordinal)).All(rule => S(rule, "role") == role && pieces.Any(piece => Id(piece) == S(rule, "owner"))), Id(path), "process", "书型盒工艺用途需与曲线分类及分片保持一致。"); } }
/// <summary>
/// For non-rigid templates, display pieces are only attached when there are at least two. Each
/// display piece gets bounds [minX, minY, maxX, maxY] from the corners of its face. Single throws
/// unless exactly one face has the piece's id.
/// </summary>
private static Dictionary<string, object> DescribeRigidBook(Dictionary<string,object> geometry,Dictionary<string,object> template) { if (!IsRigidBook(template) && !IsRigidAssembly(template)) { if (template.ContainsKey("displayPieces") && A(template["displayPieces"]).Length>1) geometry["displayPieces"]=A(template["displayPieces"]).Select(O).Select(definition=>{var points=A(A(geometry["faces"]).Select(O).Single(face=>Id(face)==Id(definition))["corners"]).Select(Vec).ToArray();return M("id",Id(definition),"name",S(definition,"name"),"bounds",new[]{points.Min(point=>point.X),points.Min(point=>point.Y),points.Max(point=>point.X),points.Max(point=>point.Y)});}).ToArray(); return geometry; }
// Entity ids have the form pathId/index, so the part before the first '/' is the key into the
// process map that ValidateRigidBook checked.
var resolved = O(geometry["resolved"]); var r = O(template[IsRigidBook(template)?"rigidBook":"rigidAssembly"]); var processes = O(r["processes"]); var entities = A(geometry["entities"]).Select(O).ToArray(); foreach (var e in entities) e["process"] = processes[S(e, "id").Split('/')[0]];
// An assembly piece with an enabledWhen condition and no edges is skipped, since its condition
// switched it off; any other piece without edges fails. For cut, the edges not flagged Open are
// passed to Join together, named after the piece id plus "-cut", and each open edge becomes a
// separate open path. V-groove and reference edges always become one path per edge.
var pieces = new List<object>(); foreach (var definition in A(r["pieces"]).Select(O)) { var edges = entities.Where(entity => S(entity, "owner") == Id(definition)).ToArray(); if (edges.Length == 0 && IsRigidAssembly(template) && definition.ContainsKey("enabledWhen")) continue; Need(edges.Length > 0, Id(definition), "pieces", "精品盒分片缺少曲线。"); var face = A(A(geometry["faces"]).Select(O).Single(item => Id(item) == Id(definition))["corners"]).Select(Vec).ToArray(); var piece = M("id", Id(definition), "name", S(definition, "name"), "bounds", new[] { face.Min(point => point.X), face.Min(point => point.Y), face.Max(point => point.X), face.Max(point => point.Y) }); foreach (var process in new[] { "cut", "vGroove", "reference" }) { var selection = edges.Where(entity => S(entity, "process") == process).Select(entity => new Edge(S(entity, "id"), Id(definition), Vec(entity["a"]), Vec(entity["b"])) { C1 = Vec(entity["c1"]), C2 = Vec(entity["c2"]), Curve = B(entity, "curve"), Open = B(entity, "open"), Role = S(entity, "role") }).ToList(); piece[process] = process == "cut" ? Join(selection.Where(edge => !edge.Open).ToList(), true, Id(definition) + "-cut").Concat(selection.Where(edge => edge.Open).Select(edge => Path(new[] { edge }, false, edge.Id))).ToArray() : selection.Select(edge => Path(new[] { edge }, false, edge.Id)).ToArray(); } pieces.Add(piece); }
// The prefix picks one resolved dimension set; for example, "tray" reads trayL, trayW and trayH.
Func<string, Dictionary<string, object>> box = prefix => M("L", N(resolved, prefix + "L"), "W", N(resolved, prefix + "W"), "H", N(resolved, prefix + "H"));
// Kind is written as "book" here for every rigid template; the next step overwrites it for
// assemblies.
geometry["rigidBox"] = M("kind", "book", "outer", box("outer"), "tray", box("tray"), "inside", box("inside"), "boardThickness", N(resolved, "boardThickness"), "paperThickness", N(resolved, "t"), "overhang", N(resolved, "overhang"), "pieces", pieces.ToArray());
if (IsRigidAssembly(template)) { var p=O(geometry["rigidBox"]);p["kind"]=S(r,"kind");p["name"]=S(template,"name");}
geometry["dimensions"] = M("length", N(resolved, "outerL"), "width", N(resolved, "outerW"), "height", N(resolved, "outerH"), "thickness", N(resolved, "boardThickness"));
return geometry;
}
/// <summary>
/// Finds the length of a cubic Bezier by splitting it at t = 0.5 with de Casteljau midpoints until
/// the control polygon is within tolerance of the chord. Each leaf returns the mean of the polygon
/// and chord lengths. The tolerance halves at every level, and depth stops at 24. Example: a=(0,0),
/// c1=(1,0), c2=(2,0), b=(3,0) gives chord 3 and polygon 3, so the result is 3 at once.
/// </summary>
private static double MeasuredLength(V2 a, V2 c1, V2 c2, V2 b, double tolerance, int depth = 0) { var chord = (b - a).Length; var polygon = (c1 - a).Length + (c2 - c1).Length + (b - c2).Length; if (polygon - chord <= tolerance || depth >= 24) return (polygon + chord) / 2; var a1 = (a + c1) * .5; var a2 = (c1 + c2) * .5; var a3 = (c2 + b) * .5; var m = (a1 + a2) * .5; var n = (a2 + a3) * .5; var center = (m + n) * .5; return MeasuredLength(a, a1, m, center, tolerance * .5, depth + 1) + MeasuredLength(center, n, a3, b, tolerance * .5, depth + 1); }
/// <summary>
/// Closed paths also get a segment from the last node back to the first, so a closed path with 3
/// nodes gives segments p/0, p/1 and p/2. Each segment runs from node i's anchor through its r
/// handle and node i+1's l handle to node i+1's anchor. A segment counts as a curve when either
/// handle lies more than 1e-9 from its anchor. The node total is only added after a path passes the
/// two-node check, and the 40000 limit applies across all paths. The angle is given in degrees and
/// is null for a zero-length chord.
/// </summary>
public static Dictionary<string, object> AnalyzeSelection(Dictionary<string, object> master) { var paths = A(master["paths"]).Select(O).ToArray(); var nodeCount = 0; Need(paths.Length != 0 && paths.Length <= 4000, "selection", "limit", "请选择 1–4000 条刀版路径。"); Need(paths.Select(Id).Distinct().Count() == paths.Length && paths.All(p => Id(p).Length > 0), "selection", "id", "路径编号应唯一且非空。"); var entities = new List<object>(); var internalEdges = new List<Edge>(); var diagnostics = new List<object>(); var summaryPaths = new List<object>(); foreach (var path in paths) { var id = Id(path); Need(new[] { "cut", "crease", "aux", "unassigned" }.Contains(S(path, "role")), id, "role", "路径用途无效。"); var nodes = A(path["points"]).Select(O).ToArray(); Need(nodes.Length >= 2 && (nodeCount += nodes.Length) <= 40000, id, "limit", "刀版最多包含 40000 个节点。"); foreach (var node in nodes) foreach (var key in new[] { "a", "l", "r" }) { var point = Vec(node[key]); Need(Finite(point.X) && Finite(point.Y), id, "point", "曲线坐标必须为有限数值。"); } var pathEdges = new List<Edge>(); double pathLength = 0; var closed = B(path, "closed"); for (var i = 0; i < nodes.Length - (closed ? 0 : 1); i++) { var a = nodes[i]; var b = nodes[(i + 1) % nodes.Length]; var a1 = Vec(a["a"]); var b1 = Vec(b["a"]); var c1 = Vec(a["r"]); var c2 = Vec(b["l"]); var curve = (c1 - a1).Length > 1e-9 || (c2 - b1).Length > 1e-9; var sourceEdge = new Edge(id + "/" + i, id, a1, b1) { C1 = c1, C2 = c2, Curve = curve, Role = S(path, "role", "unassigned") }; var exactLength = curve ? MeasuredLength(a1, c1, c2, b1, 1e-6) : (b1 - a1).Length; pathLength += exactLength; var arc = curve ? RecognizeTemplateCircles(new object[] { M("id", sourceEdge.Id, "closed", false, "points", new[] { M("a", a1.Array(), "l", a1.Array(), "r", c1.Array()), M("a", b1.Array(), "l", c2.Array(), "r", b1.Array()) }) }).FirstOrDefault() : null; entities.Add(M("id", sourceEdge.Id, "pathId", id, "index", i + 1, "name", S(path, "name", id), "role", sourceEdge.Role, "kind", curve ? "bezier" : "line", "a", a1.Array(), "b", b1.Array(), "c1", c1.Array(), "c2", c2.Array(), "length", exactLength, "chordLength", (b1 - a1).Length, "angle", (b1 - a1).Length > 1e-9 ? Math.Atan2(b1.Y - a1.Y, b1.X - a1.X) * 180 / Math.PI : (double?)null, "bounds", ExactBounds(new[] { sourceEdge }), "arcCandidate", arc)); internalEdges.Add(sourceEdge); pathEdges.Add(sourceEdge); } summaryPaths.Add(M("id", id, "name", S(path, "name", id), "role", S(path, "role", "unassigned"), "closed", closed, "nodeCount", nodes.Length, "segmentCount", pathEdges.Count, "length", pathLength, "bounds", ExactBounds(pathEdges))); }
// Bounds are read as [minX, minY, maxX, maxY] for the width and height below.
var bounds = ExactBounds(internalEdges);
var unassigned = paths.Count(p => S(p, "role") == "unassigned");
// The role note appears only when some path is unassigned; the rules and arcs notes are always
// added.
if (unassigned > 0) diagnostics.Add(M("code", "roles", "message", unassigned + " 条路径的加工用途待确认；可在分析图中点选并标记。"));
diagnostics.Add(M("code", "rules", "message", "实测几何已读取。盒长、盒宽、盒高、纸厚，以及固定／比例／联动规则需要根据盒面与工艺确认。"));
diagnostics.Add(M("code", "arcs", "message", "圆弧半径为曲线拟合候选，拟合偏差不超过 0.005 mm；原始贝塞尔控制柄完整保留。"));
return M("schema", 1, "kind", "selectionAnalysis", "master", master, "analysis", M("pathCount", paths.Length, "nodeCount", nodeCount, "segmentCount", internalEdges.Count, "cutPathCount", paths.Count(p => S(p, "role") == "cut"), "creasePathCount", paths.Count(p => S(p, "role") == "crease"), "unassignedPathCount", unassigned, "closedPathCount", paths.Count(p => B(p, "closed")), "curveSegmentCount", internalEdges.Count(e => e.Curve), "width", bounds[2] - bounds[0], "height", bounds[3] - bounds[1], "bounds", bounds), "paths", summaryPaths.ToArray(), "entities", entities.ToArray(), "diagnostics", diagnostics.ToArray());
}
/// <summary>
/// The CAD command must match the whole pattern: TDG with an optional digit 0–7 and an optional
/// "／开槽" suffix, or DH, or SG. For example, "TDG3" matches and "TDG8" does not. Without provenance,
/// only a lidBase key enables assembly.
/// </summary>
public static bool SupportsBoxAssembly(Dictionary<string, object> template) { return template.ContainsKey("lidBase") || System.Text.RegularExpressions.Regex.IsMatch(template.ContainsKey("provenance") ? S(O(template["provenance"]), "cadCommand") : "", "^(TDG[0-7]?(／开槽)?|DH|SG)$"); }
/// <summary>
/// The fallback is used when the option is absent and must pass the same check. With zero set, 0 is
/// accepted; otherwise the value must be strictly positive.
/// </summary>
private static double AssemblyNumber(Dictionary<string, object> options, string key, double fallback, bool zero = false) { var value = N(options, key, fallback); Need(Finite(value) && (zero ? value >= 0 : value > 0), key, "fit", "组合配合参数必须为有效" + (zero ? "非负数。" : "正数。")); return value; }
}
}
