/*
 * Dispatches named commands: box-rule commands go to RuleOperation, master-library commands to the
 * master methods, drawing commands to Generate, and the rest act on the dieline that Current
 * resolves. Masters and box rules are JSON files named by a GUID under MasterRoot. Saves hold an
 * exclusive lock file, compare the caller's revision with the stored one, raise it by one and swap
 * the new file in through a temporary file. ValidateMaster checks every master that is loaded,
 * saved or turned into geometry. CheckRuleTarget and CheckParametricGeometry refuse updates when
 * the target dieline changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Corel.Interop.VGCore;

namespace Rensarel.Cdr
{
    public sealed partial class CorelHost
    {
        /// <summary>
        /// The first switch serves commands that need no existing dieline. Any other method reaches
        /// the second switch only after Doc(false) and Current succeed, so it fails when no
        /// document or no dieline is present.
        /// </summary>
        public object Invoke(string method, object[] args, Dictionary<string, object> geometry)
        {
            switch (method)
            {
                case "listBoxRules": case "newBoxRule": case "loadBoxRule": case "boxRuleVersions":
                case "saveBoxRule": case "verifyBoxRule": case "previewBoxRule": case "rebindBoxRule":
                case "generateBoxRule": case "updateBoxRule": case "updateBoxSnapshot": case "generateBoxSnapshot":
                    return RuleOperation(method, args);
                case "importMasterSelection": return ImportMasterSelection();
                case "listMasters": return ListMasters();
                case "loadMaster": return LoadMaster(Convert.ToString(args[0]));
                case "saveMaster": return SaveMaster(Obj(args[0]));
                case "generateMaster":
                    var master = LoadMaster(Convert.ToString(args[0]));
                    // The caller must pass the revision it loaded, so a master changed in the
                    // meantime is not generated.
                    Need(args.Length > 1 && Num(master, "revision", 0) == N(args[1]), "母版已有新版本，请重新载入后生成");
                    return Generate(MasterGeometry(master), false);
                case "getVersion":
                    return "1.2.2";
                case "ping":
                    return EnsureApp().Version;
                case "generate":
                case "updateCurrent":
                    // Master and parametric geometry is accepted only through the master and
                    // box-rule commands.
                    if (new[] { "customMaster", "parametricMaster" }.Contains(S(geometry, "type", ""))) throw new InvalidOperationException("请从母版库或我的盒型生成刀版。");
                    return Generate(geometry, method == "updateCurrent");
                case "listDielines":
                    EnsureApp();
                    // With no document the reply has an empty selection and list rather than an
                    // error.
                    if (App.Documents.Count == 0) return "OK||";
                    Document activeDoc = Doc(false); var list = Roots(activeDoc);
                    if (!ReferenceEquals(selectedDoc, activeDoc)) { selectedDoc = activeDoc; selected = ""; }
                    // If the remembered key is gone, the first dieline becomes selected, or
                    // nothing when the list is empty.
                    if (!list.Any(s => Key(s) == selected)) selected = list.Count > 0 ? Key(list[0]) : "";
                    return "OK|" + Enc(selected) + "|" + string.Join("|", list.Select(s => Enc(Key(s))));
            }
            var doc = Doc(false); var root = Current(doc);
            switch (method)
            {
                // The client sends the key as returned by listDielines, so it is decoded first; an
                // unknown key means the dieline was deleted.
                case "selectDieline": selected = Dec(Convert.ToString(args[0])); root = Roots(doc).FirstOrDefault(s => Key(s) == selected); if (root == null) throw new InvalidOperationException("目标刀模已删除"); root.CreateSelection(); return "OK|" + Enc(selected);
                case "getCurrentDielineParameters": return Parameters(root);
                case "getCurrentDielineData": return Json.Serialize(PreviewRecord(doc, root));
                case "renameCurrentDieline":
                    var name = Dec(Convert.ToString(args[0])).Trim();
                    // The name is trimmed and must be 1 to 60 characters with no "|", which
                    // separates reply fields.
                    if (name.Length == 0 || name.Length > 60 || name.Contains("|")) throw new ArgumentException("刀模名称应为 1–60 字，不能含竖线");
                    doc.BeginCommandGroup("重命名新运智能刀版");
                    try { root.Name = name; selected = Key(root); }
                    finally { doc.EndCommandGroup(); }
                    return "OK|" + Enc(selected);
                case "syncCurrentDielineMeasuredMetadata":
                    return SyncMeasured(doc, root);
                case "exportPreview":
                    // The flag passed on is true only when args[0] is numerically 4.
                    return Export(geometry, args.Length > 0 && N(args[0]) == 4);
                case "keepDielinesOnTop":
                    // Moves the whole dieline group to the front of the stacking order.
                    root.OrderToFront();
                    return "OK";
            }
            throw new InvalidOperationException("未知 CDR 操作：" + method);
        }

        /// <summary>
        /// Failed input checks raise ArgumentException, while state problems elsewhere raise
        /// InvalidOperationException.
        /// </summary>
        private static void Need(bool condition, string message) { if (!condition) throw new ArgumentException(message); }
        /// <summary>
        /// Requires exactly two finite numbers.
        /// </summary>
        private static void ValidPoint(object value) { var p = Arr(value); Need(p.Length == 2 && p.All(v => !double.IsNaN(N(v)) && !double.IsInfinity(N(v))), "母版坐标必须为有限数值"); }
        /// <summary>
        /// Checks schema 1, the name, 1 to 4000 paths with at most 40000 nodes in total, roles, at
        /// least one cut, 1 to 100 regions, and finite cut bounds of non-zero size. An imported
        /// draft still has "unassigned" roles and no regions, so it fails here until they are set.
        /// </summary>
        private void ValidateMaster(Dictionary<string, object> m)
        {
            Need(Num(m, "schema") == 1, "母版格式版本不受支持");
            var name = S(m, "name").Trim();
            Need(name.Length > 0 && name.Length <= 60 && !name.Any(char.IsControl) && !name.Contains("|"), "母版名称应为 1–60 字，不能含竖线或控制字符");
            var paths = Arr(m["paths"]); Need(paths.Length > 0 && paths.Length <= 4000, "母版路径数量应为 1–4000");
            int nodes = 0;
            foreach (var raw in paths)
            {
                var p = Obj(raw); Need(new[] { "cut", "crease", "ignore" }.Contains(S(p, "role")), "请给所有路径指定刀线、压痕或忽略");
                // The node limit is cumulative across paths, so the check can fail on a later,
                // small path.
                var pts = Arr(p["points"]); nodes += pts.Length; Need(pts.Length >= 2 && nodes <= 40000, "母版节点数量无效或超过 40000");
                // "closed" must be a real JSON boolean; a string such as "true" is rejected.
                Need(p.ContainsKey("closed") && p["closed"] is bool, "路径闭合信息无效");
                foreach (var rp in pts) { var q = Obj(rp); foreach (var h in new[] { "a", "l", "r" }) ValidPoint(q[h]); }
            }
            Need(paths.Any(p => S(Obj(p), "role") == "cut"), "母版至少需要一条刀线");
            var regions = Arr(m["regions"]); Need(regions.Length > 0 && regions.Length <= 100, "请至少标记一个结构区域（最多 100 个）");
            foreach (var raw in regions)
            {
                var r = Obj(raw); Need(RegionRoles.Contains(S(r, "role")), "结构区域类型无效");
                var pts = Arr(r["points"]); Need(pts.Length >= 3 && pts.Length <= 100, "结构区域应包含 3–100 个点");
                foreach (var p in pts) ValidPoint(p);
                // Shoelace sum, twice the signed area: the triangle (0,0),(1,0),(0,1) sums to 1
                // and passes, while a region of area 0.01 or less fails.
                double area = 0; for (int i = 0; i < pts.Length; i++) { var a = Point(pts[i]); var b = Point(pts[(i + 1) % pts.Length]); area += a[0] * b[1] - b[0] * a[1]; }
                Need(Math.Abs(area) > 0.02, "结构区域面积过小，请重新标记");
            }
            var cut = paths.Where(p => S(Obj(p), "role") == "cut").ToArray(); var bounds = Bounds(new Dictionary<string, object> { { "cut", cut } });
            Need(new[] { bounds[2] - bounds[0], bounds[3] - bounds[1] }.All(value => !double.IsNaN(value) && !double.IsInfinity(value)), "母版展开尺寸必须为有限数值");
        }
        /// <summary>
        /// Flattens nested groups to their non-group shapes.
        /// </summary>
        private IEnumerable<Shape> MasterLeaves(Shapes shapes)
        {
            foreach (Shape s in shapes) if (s.Type == cdrShapeType.cdrGroupShape) foreach (var x in MasterLeaves(s.Shapes)) yield return x; else yield return s;
        }
        /// <summary>
        /// Turns the selected curves into an unsaved master draft in millimetres, with coordinates
        /// relative to the lower-left corner of the selection.
        /// </summary>
        public Dictionary<string, object> ImportMasterSelection()
        {
            var doc = Doc(false); Need(App.ActiveSelectionRange.Count > 0, "请先在 CDR 中选中母版的刀线与压痕线（可选择群组）");
            var oldUnit = doc.Unit; doc.Unit = cdrUnit.cdrMillimeter;
            try
            {
                var shapes = new List<Shape>(); foreach (Shape s in App.ActiveSelectionRange) { if (s.Type == cdrShapeType.cdrGroupShape) shapes.AddRange(MasterLeaves(s.Shapes)); else shapes.Add(s); }
                Need(shapes.Count <= 4000, "选区对象过多，请仅选择母版线条"); var paths = new List<object>(); int nodes = 0;
                // The origin is the smallest left and bottom edge over all selected leaves.
                double ox = shapes.Min(s => s.LeftX), oy = shapes.Min(s => s.BottomY);
                foreach (Shape shape in shapes)
                {
                    Need(shape.Type == cdrShapeType.cdrCurveShape || shape.Type == cdrShapeType.cdrRectangleShape || shape.Type == cdrShapeType.cdrEllipseShape, "选区包含文字、位图或其他对象。请仅选择刀版线条；特殊矢量对象可先在副本中转曲。");
                    string role = "unassigned";
                    if (shape.Properties.Exists("Pinban.Dieline.Role", 0)) role = Convert.ToString(shape.Properties["Pinban.Dieline.Role", 0]);
                    else if (shape.Name.Contains("DIE_CUT")) role = "cut";
                    else if (shape.Name.Contains("DIE_CREASE")) role = "crease";
                    // Any other stored role, for example the bleed kind written by Curves, becomes
                    // "unassigned".
                    if (!new[] { "cut", "crease" }.Contains(role)) role = "unassigned";
                    foreach (SubPath sp in shape.DisplayCurve.SubPaths)
                    {
                        var segments = sp.Segments.Cast<Segment>().ToArray(); Need(segments.Length > 0, "选区包含孤立节点，请修整后导入");
                        var points = new List<Dictionary<string, object>>();
                        // Every handle starts on the anchor, which Curves reads as a straight
                        // segment; curve segments overwrite the handles below.
                        Func<Node, Dictionary<string, object>> make = n => new Dictionary<string, object> { { "a", new[] { n.PositionX - ox, n.PositionY - oy } }, { "l", new[] { n.PositionX - ox, n.PositionY - oy } }, { "r", new[] { n.PositionX - ox, n.PositionY - oy } } };
                        points.Add(make(segments[0].StartNode));
                        for (int i = 0; i < segments.Length; i++)
                        {
                            // The last segment of a closed subpath ends on the first point, so
                            // that point only receives its l handle and is not added again.
                            var s = segments[i]; var prev = points[points.Count - 1]; bool closeSeg = sp.Closed && i == segments.Length - 1;
                            var cur = closeSeg ? points[0] : make(s.EndNode);
                            if (s.Type == cdrSegmentType.cdrCurveSegment) { prev["r"] = new[] { s.StartingControlPointX - ox, s.StartingControlPointY - oy }; cur["l"] = new[] { s.EndingControlPointX - ox, s.EndingControlPointY - oy }; }
                            if (!closeSeg) points.Add(cur);
                        }
                        // The same limits as ValidateMaster, applied while importing.
                        nodes += points.Count; Need(nodes <= 40000 && paths.Count < 4000, "选区超过 4000 条路径或 40000 个节点，请精简母版");
                        paths.Add(new Dictionary<string, object> { { "id", "p" + (paths.Count + 1) }, { "name", string.IsNullOrEmpty(shape.Name) ? "路径 " + (paths.Count + 1) : shape.Name }, { "role", role }, { "closed", sp.Closed }, { "points", points.ToArray() } });
                    }
                }
                // An empty id and revision 0 make SaveMaster store this as a new master.
                Need(paths.Count > 0, "选区没有可导入的曲线"); return new Dictionary<string, object> { { "schema", 1 }, { "id", "" }, { "revision", 0 }, { "name", "自定义刀版" }, { "paths", paths.ToArray() }, { "regions", new object[0] } };
            }
            finally { doc.Unit = oldUnit; }
        }
        /// <summary>
        /// The id must be a 32-digit hex GUID; the file name is built from the parsed GUID.
        /// </summary>
        private string MasterFile(string id) { Guid g; Need(Guid.TryParseExact(id, "N", out g), "母版编号无效"); return Path.Combine(MasterRoot, g.ToString("N") + ".json"); }
        public Dictionary<string, object> LoadMaster(string id)
        {
            var path = MasterFile(id); Need(File.Exists(path), "母版文件不存在");
            // The id inside the file must equal the requested id, which also rejects a file copied
            // under another name.
            var m = Obj(Json.DeserializeObject(File.ReadAllText(path))); ValidateMaster(m); Need(S(m, "id") == id, "母版编号与文件不一致"); return m;
        }
        /// <summary>
        /// Files that fail to load are listed in errors with their message instead of aborting the
        /// listing.
        /// </summary>
        public object ListMasters()
        {
            Directory.CreateDirectory(MasterRoot); var items = new List<object>(); var failed = new List<string>();
            foreach (var file in Directory.GetFiles(MasterRoot, "*.json"))
            {
                try { var m = LoadMaster(Path.GetFileNameWithoutExtension(file)); items.Add(new { id = S(m, "id"), name = S(m, "name"), revision = Num(m, "revision", 0), updated = S(m, "updated") }); }
                catch (Exception ex) { failed.Add(Path.GetFileName(file) + "：" + ex.Message); }
            }
            return new { items, errors = failed };
        }
        public Dictionary<string, object> SaveMaster(Dictionary<string, object> draft)
        {
            // The serialize round trip gives a separate copy, so the caller's draft is not changed
            // by the assignments below.
            var m = Obj(Json.DeserializeObject(Json.Serialize(draft))); ValidateMaster(m); Directory.CreateDirectory(MasterRoot);
            // Held with FileShare.None for the whole save, so a concurrent save fails to open the
            // lock and throws.
            using (var gate = new FileStream(Path.Combine(MasterRoot, "library.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var id = S(m, "id"); if (id == "") id = Guid.NewGuid().ToString("N");
                var path = MasterFile(id); int old = 0;
                // Stored revision 3 accepts only a draft carrying 3, which is saved as 4; a new
                // file requires revision 0.
                if (File.Exists(path)) { old = (int)Num(LoadMaster(id), "revision", 0); Need(Num(m, "revision", 0) == old, "此母版已有新版本，请重新载入后修改，或保存为新母版"); }
                else Need(Num(m, "revision", 0) == 0, "母版文件已移动或删除，请保存为新母版");
                m["id"] = id; m["revision"] = old + 1; m["name"] = S(m, "name").Trim(); m["updated"] = DateTime.UtcNow.ToString("o");
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try {
                    File.WriteAllText(temp, Json.Serialize(m), new UTF8Encoding(false));
                    // The previous file is kept in Backups under a name with its old revision, for
                    // example "-r3-", plus a GUID.
                    if (File.Exists(path)) { var backups = Path.Combine(MasterRoot, "Backups"); Directory.CreateDirectory(backups); File.Replace(temp, path, Path.Combine(backups, id + "-r" + old + "-" + Guid.NewGuid().ToString("N") + ".json")); }
                    else File.Move(temp, path); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                return m;
            }
        }
        /// <summary>
        /// Converts a master into generation geometry: "ignore" paths are dropped, there is no
        /// bleed, length and width come from the cut bounds, and height and thickness are 0, which
        /// Validate accepts because it routes customMaster to ValidateMaster.
        /// </summary>
        private Dictionary<string, object> MasterGeometry(Dictionary<string, object> m)
        {
            ValidateMaster(m); var cut = Arr(m["paths"]).Where(p => S(Obj(p), "role") == "cut").ToArray(); var crease = Arr(m["paths"]).Where(p => S(Obj(p), "role") == "crease").ToArray(); var bounds = Bounds(new Dictionary<string, object> { { "cut", cut } });
            return new Dictionary<string, object> { { "type", "customMaster" }, { "title", S(m, "name") }, { "master", m }, { "cut", cut }, { "crease", crease }, { "bleed", new object[0] }, { "dimensions", new Dictionary<string, object> { { "length", bounds[2] - bounds[0] }, { "width", bounds[3] - bounds[1] }, { "height", 0 }, { "thickness", 0 } } } };
        }
        private string RulesRoot { get { return Path.Combine(MasterRoot, "Rules"); } }
        private string RulePath(string id) { Guid g; Need(Guid.TryParseExact(id, "N", out g), "盒型编号无效。"); return Path.Combine(RulesRoot, g.ToString("N") + ".json"); }
        /// <summary>
        /// Upper-case hex SHA-256 of the JSON text; SaveRule uses it to tell whether a rule's
        /// master changed.
        /// </summary>
        private string Digest(object v) { using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Json.Serialize(v)))).Replace("-", ""); } }
        /// <summary>
        /// A positive revision reads Versions/id/r{n}.json when present; otherwise the current file
        /// is used and must carry that revision.
        /// </summary>
        public Dictionary<string, object> LoadRule(string id, int revision = 0)
        {
            var path = RulePath(id);
            if (revision > 0) { var version = Path.Combine(RulesRoot, "Versions", id, "r" + revision + ".json"); if (File.Exists(version)) path = version; }
            Need(File.Exists(path), "盒型或指定版本不存在。"); var rule = Obj(Json.DeserializeObject(File.ReadAllText(path)));
            ValidateMaster(Obj(rule["master"])); CartonRules.Validate(rule); Need(S(rule, "id") == id, "盒型编号与文件不一致。");
            Need(revision <= 0 || Num(rule, "revision") == revision, "指定盒型版本不存在。"); return rule;
        }
        /// <summary>
        /// Like ListMasters, broken rule files are reported in errors rather than stopping the
        /// listing.
        /// </summary>
        public object ListRules()
        {
            Directory.CreateDirectory(RulesRoot); var rules = new List<object>(); var failed = new List<string>();
            foreach (var file in Directory.GetFiles(RulesRoot, "*.json"))
            {
                try { var r = LoadRule(Path.GetFileNameWithoutExtension(file)); rules.Add(new { id = S(r, "id"), name = S(r, "name"), revision = Num(r, "revision"), state = S(r, "state"), fitStatus = S(r, "fitStatus"), dimensionMode = S(Obj(r["base"]), "dimensionMode"), material = S(Obj(r["material"]), "name"), updated = S(r, "updated") }); }
                catch (Exception ex) { failed.Add(Path.GetFileName(file) + "：" + ex.Message); }
            }
            return new { items = rules, errors = failed };
        }
        public Dictionary<string, object> SaveRule(Dictionary<string, object> draft)
        {
            var r = Obj(Json.DeserializeObject(Json.Serialize(draft)));
            ValidateMaster(Obj(r["master"])); CartonRules.Validate(r);
            // The draft must be confirmed and pass CartonRules.Verify before anything is written.
            Need(r.ContainsKey("confirmed") && Convert.ToBoolean(r["confirmed"]), "请确认四面顺序、粘口连接和基准尺寸。");
            var verification = CartonRules.Verify(r); Need(Convert.ToBoolean(verification["passed"]), "尺寸验证未通过，请查看失败的尺寸和对应原因。");
            Directory.CreateDirectory(RulesRoot);
            using (new FileStream(Path.Combine(RulesRoot, "library.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                var id = S(r, "id"); if (id == "") id = Guid.NewGuid().ToString("N"); var path = RulePath(id); int old = 0;
                // Same revision check as SaveMaster; when the master's digest changed, the rule
                // can only be saved with fitStatus "trial".
                if (File.Exists(path)) { var existing = LoadRule(id); old = (int)Num(existing, "revision"); Need(Num(r, "revision") == old, "盒型已有新版本，请载入后编辑或另存新盒型。"); if (Digest(existing["master"]) != Digest(r["master"])) Need(S(r, "fitStatus") == "trial", "替换母版后请重新打样记录，先保存为待打样。"); }
                else Need(Num(r, "revision") == 0, "此盒型文件已移动，请另存为新盒型。");
                // The saved rule records its verification result and master digest, and its state
                // is set to "geometryChecked".
                r["id"] = id; r["revision"] = old + 1; r["updated"] = DateTime.UtcNow.ToString("o"); r["state"] = "geometryChecked"; r["verification"] = verification; r["masterHash"] = Digest(r["master"]);
                var versions = Path.Combine(RulesRoot, "Versions", id); Directory.CreateDirectory(versions);
                // The previous current file is archived as r{old} unless that version already
                // exists.
                if (File.Exists(path) && !File.Exists(Path.Combine(versions, "r" + old + ".json"))) File.Copy(path, Path.Combine(versions, "r" + old + ".json"));
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { File.WriteAllText(temp, Json.Serialize(r), new UTF8Encoding(false)); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); }
                // The new revision is also copied to the versions folder; an IOException here
                // leaves the save itself in place.
                try { File.Copy(path, Path.Combine(versions, "r" + (old + 1) + ".json"), true); } catch (IOException) { }
                return r;
            }
        }
        /// <summary>
        /// Reports the current revision and one entry for each r*.json file in the versions folder,
        /// including its master's revision.
        /// </summary>
        private object RuleVersions(string id)
        {
            var current = LoadRule(id); var versions = new List<object>(); var dir = Path.Combine(RulesRoot, "Versions", id);
            if (Directory.Exists(dir)) foreach (var f in Directory.GetFiles(dir, "r*.json")) { var r = Obj(Json.DeserializeObject(File.ReadAllText(f))); versions.Add(new { revision = Num(r, "revision"), name = S(r, "name"), updated = S(r, "updated"), masterRevision = Num(Obj(r["master"]), "revision") }); }
            return new { currentRevision = Num(current, "revision"), items = versions };
        }
        /// <summary>
        /// args layouts differ per command; revision arguments must equal the stored revision or
        /// the call is refused.
        /// </summary>
        public object RuleOperation(string method, object[] args)
        {
            switch (method)
            {
                case "listBoxRules": return ListRules();
                case "newBoxRule":
                    var m = LoadMaster(Convert.ToString(args[0])); Need(Num(m, "revision") == N(args[1]), "母版已有新版本，请重新载入。");
                    return CartonRules.Create(m);
                case "loadBoxRule": return LoadRule(Convert.ToString(args[0]), args.Length > 1 ? Convert.ToInt32(args[1]) : 0);
                case "boxRuleVersions": return RuleVersions(Convert.ToString(args[0]));
                case "saveBoxRule": return SaveRule(Obj(args[0]));
                case "verifyBoxRule":
                    // Verification runs on the supplied draft without saving it.
                    ValidateMaster(Obj(Obj(args[0])["master"])); return CartonRules.Verify(Obj(args[0]));
                case "previewBoxRule":
                    var draft = Obj(args[0]); ValidateMaster(Obj(draft["master"])); return CartonRules.Generate(draft, Obj(args[1]), true);
                case "rebindBoxRule":
                    var old = Obj(args[0]); var newMaster = LoadMaster(Convert.ToString(args[1])); Need(Num(newMaster, "revision") == N(args[2]), "母版版本已变化。");
                    // The new rule keeps the old id, revision and name, so SaveRule still checks
                    // it against the stored revision.
                    var rebound = CartonRules.Create(newMaster); rebound["id"] = old["id"]; rebound["revision"] = old["revision"]; rebound["name"] = old["name"];
                    // Cleared so the rebound draft must be confirmed again before SaveRule accepts
                    // it.
                    rebound["confirmed"] = false; return rebound;
                case "generateBoxRule": case "updateBoxRule":
                    var stored = LoadRule(Convert.ToString(args[0])); Need(Num(stored, "revision") == N(args[1]), "盒型已有新版本，请明确载入最新版本或读取刀版原配方。");
                    // A rule whose fitStatus isn't "sampled" is built only when args[3] is true.
                    var supplied = Obj(args[2]); Need(S(stored, "fitStatus") == "sampled" || (args.Length > 3 && Convert.ToBoolean(args[3])), "此盒型待打样，请勾选生成试算刀版。");
                    // Updates also need the InstanceKey token in args[4]; args[5] allows a newer
                    // rule revision to replace the dieline.
                    var built = CartonRules.Generate(stored, supplied, true); if (method == "updateBoxRule") CheckRuleTarget(built, args.Length > 4 ? Convert.ToString(args[4]) : "", args.Length > 5 && Convert.ToBoolean(args[5]));
                    return Generate(built, method == "updateBoxRule");
                case "updateBoxSnapshot": case "generateBoxSnapshot":
                    // The snapshot commands rebuild from the rule stored in the dieline's own
                    // record, not from the library, after checking the token in args[2].
                    var doc = Doc(false); var root = Current(doc); Need(args.Length > 2 && InstanceKey(root, Read(root)) == Convert.ToString(args[2]), "选中刀版已变化，请重新读取。");
                    var current = Obj(Read(root)["geometry"]); Need(S(current, "type") == "parametricMaster", "请先读取参数化刀版。");
                    var rule = Obj(current["rule"]); Need(S(rule, "fitStatus") == "sampled" || Convert.ToBoolean(args[1]), "请确认生成试算刀版。");
                    return Generate(CartonRules.Generate(rule, Obj(args[0]), true), method == "updateBoxSnapshot");
            }
            throw new InvalidOperationException("未知盒型操作。");
        }
        /// <summary>
        /// Combines the record token, the shape's StaticID and the document object's hash code;
        /// regenerating the dieline changes the token.
        /// </summary>
        private string InstanceKey(Shape root, Dictionary<string, object> record) { return S(record, "instanceToken") + "@" + root.StaticID + "@" + Doc(false).GetHashCode(); }
        /// <summary>
        /// An empty token is always refused; the rule id must match, and a different rule revision
        /// passes only with upgrade.
        /// </summary>
        private void CheckRuleTarget(Dictionary<string, object> built, string token, bool upgrade)
        {
            var root = Current(Doc(false)); var record = Read(root); Need(InstanceKey(root, record) == token && token != "", "请先读取要更新的刀版，避免替换其他对象。");
            var current = Obj(record["geometry"]); Need(S(current, "type") == "parametricMaster", "当前对象不是参数化刀版。");
            var oldRule = Obj(current["rule"]); var newRule = Obj(built["rule"]); Need(S(oldRule, "id") == S(newRule, "id"), "更新需要相同盒型；其他盒型请新建刀版。");
            Need(Num(oldRule, "revision") == Num(newRule, "revision") || upgrade, "盒型版本变化，请确认升级当前刀版。");
        }
        /// <summary>
        /// Compares the cut and crease lines on the canvas with the stored geometry after removing
        /// the offset of the cut's lower-left corner. Subpath counts, closed counts and every
        /// segment must match within 0.001 mm.
        /// </summary>
        private void CheckParametricGeometry(Shape root, Dictionary<string, object> geometry)
        {
            var cut = root.Shapes.Cast<Shape>().First(s => s.Name.Contains("DIE_CUT"));
            var b = Bounds(geometry, "cut");
            double ox = cut.LeftX - b[0], oy = cut.BottomY - b[1];
            string[] kinds = { "cut", "crease" };
            for (int k = 0; k < kinds.Length; k++) {
            string kind = kinds[k];
            var helper = root.Shapes.Cast<Shape>().FirstOrDefault(s => s.Properties.Exists("Rensarel.Helper", 0) && Convert.ToString(s.Properties["Rensarel.Helper", 0]) == kind);
            // A missing helper is accepted only when the geometry has no paths of that kind.
            Need(helper != null || Arr(geometry[kind]).Length == 0, "刀版加工线已被删除，请重新导入或新建。");
            if (helper == null) continue;
            var paths = helper.Curve.SubPaths.Cast<SubPath>().ToArray(); var expected = Arr(geometry[kind]);
            Need(paths.Length == expected.Length, "刀版路径已被编辑，请重新导入或新建。");
            var remaining = new List<double[]>(); int closed = 0;
            foreach (var item in expected) { var p = Obj(item); var pts = Arr(p["points"]); bool c = Convert.ToBoolean(p["closed"]); if (c) closed++;
                // Each expected segment becomes eight numbers: start anchor, start r handle, end l
                // handle, end anchor. A straight segment from (0,0) to (10,0) whose handles sit on
                // the anchors gives [0,0,0,0,10,0,10,0].
                for (int i = 1; i < pts.Length + (c ? 1 : 0); i++) { var prev = pts[(i - 1) % pts.Length]; var cur = pts[i % pts.Length]; remaining.Add(Point(prev, "a").Concat(Point(prev, "r")).Concat(Point(cur, "l")).Concat(Point(cur, "a")).ToArray()); } }
            Need(paths.Count(p => p.Closed) == closed, "刀版闭合状态已变化。");
            foreach (var sp in paths) foreach (Segment seg in sp.Segments) {
                var a = new[] { seg.StartNode.PositionX - ox, seg.StartNode.PositionY - oy }; var end = new[] { seg.EndNode.PositionX - ox, seg.EndNode.PositionY - oy };
                // Straight canvas segments use their end points as handles, matching how Curves
                // draws a segment straight when the handles sit on the anchors.
                var c = seg.Type == cdrSegmentType.cdrCurveSegment ? new[] { seg.StartingControlPointX - ox, seg.StartingControlPointY - oy } : a;
                var d = seg.Type == cdrSegmentType.cdrCurveSegment ? new[] { seg.EndingControlPointX - ox, seg.EndingControlPointY - oy } : end;
                var got = a.Concat(c).Concat(d).Concat(end).ToArray(); int index = remaining.FindIndex(e => e.Zip(got, (x, y) => Math.Abs(x - y)).All(v => v < 0.001));
                // Each expected segment can be matched only once, so repeated or extra segments
                // fail.
                Need(index >= 0, "刀版已旋转、缩放或编辑节点／控制柄，请从画布重新导入或按参数新建副本。"); remaining.RemoveAt(index); }
            Need(remaining.Count == 0, "刀版线段数量已变化。");
            }
        }
        /// <summary>
        /// Allowed region role values for ValidateMaster.
        /// </summary>
        private static readonly string[] RegionRoles = { "front", "back", "side", "glue", "top", "bottom", "flap" };
    }
}
