/*
 * Keeps a file-based library of dieline masters and box rules for the CorelDRAW host. It turns the
 * current selection into a master: paths with anchor and left/right handle points, in millimetres
 * relative to the selection's lower-left corner. Masters and rules are saved as JSON files named
 * by GUID under MasterRoot, and both use the same save path: a JSON deep copy, validation, an
 * exclusive lock file, a revision comparison, a revision bump, then a temp file swapped into
 * place. Rules embed a master and keep per-revision copies under Rules/Versions. RuleOperation
 * routes named UI calls to these loaders and savers and to CartonRules.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Corel.Interop.VGCore;
using ParametricDieline;

namespace Rensarel.ParametricDieline
{
    public sealed partial class CorelHost : IPreparedDocumentHost
    {
        /// <summary>
        /// Every load, save, verify and preview path runs this first. A freshly imported selection
        /// does not pass until each path has a cut, crease or ignore role and at least one region
        /// is marked, because import produces "unassigned" roles and an empty region list.
        /// </summary>
        void ValidateMaster(Dictionary<string, object> m)
        {
            Need(Num(m, "schema", 0) == 1, "母版格式版本不受支持");
            string name = S(m, "name", "").Trim();
            // The name is checked after Trim, so surrounding spaces don't count toward the
            // 60-character limit.
            Need(name.Length > 0 && name.Length <= 60 && !name.Any(char.IsControl) && !name.Contains("|"), "母版名称应为 1–60 字，不能含竖线或控制字符");
            var paths = Arr(m["paths"]);
            Need(paths.Length > 0 && paths.Length <= 4000, "母版路径数量应为 1–4000");
            // The node count accumulates across all paths and is checked after each path, so the
            // 40000 limit applies to the whole master, not to each path.
            int nodes = 0;
            foreach (object raw in paths)
            {
                var p = Obj(raw);
                Need(new[] { "cut", "crease", "ignore" }.Contains(S(p, "role", "")), "请给所有路径指定刀线、压痕或忽略");
                var pts = Arr(p["points"]);
                nodes += pts.Length;
                Need(pts.Length >= 2 && nodes <= 40000, "母版节点数量无效或超过 40000");
                Need(p.ContainsKey("closed") && p["closed"] is bool, "路径闭合信息无效");
                foreach (object rawPoint in pts)
                {
                    var point = Obj(rawPoint);
                    // Each point must carry an anchor "a" and both handles "l" and "r", each
                    // checked by ValidPoint.
                    foreach (string side in new[] { "a", "l", "r" }) ValidPoint(point[side]);
                }
            }
            // Crease or ignore paths alone are not enough; at least one path must be a cut.
            Need(paths.Any(raw => S(Obj(raw), "role", "") == "cut"), "母版至少需要一条刀线");
            var regions = Arr(m["regions"]);
            Need(regions.Length > 0 && regions.Length <= 100, "请至少标记一个结构区域（最多 100 个）");
            foreach (object rawRegion in regions)
            {
                var region = Obj(rawRegion);
                Need(RegionRoles.Contains(S(region, "role", "")), "结构区域类型无效");
                var pts = Arr(region["points"]);
                Need(pts.Length >= 3 && pts.Length <= 100, "结构区域应包含 3–100 个点");
                foreach (object rawPoint in pts) ValidPoint(rawPoint);
                // Shoelace sum over the region's anchors, with the modulo wrapping the last point
                // back to the first. The result is twice the signed area and its sign follows the
                // winding, so only its magnitude is compared. Example: anchors (0,0),(1,0),(0,1)
                // give terms 0, 1 and 0, so the sum is 1, which passes the 0.02 threshold.
                double area = 0;
                for (int i = 0; i < pts.Length; i++)
                {
                    var a = Point(pts[i], "a"); var b = Point(pts[(i + 1) % pts.Length], "a");
                    area += a[0] * b[1] - b[0] * a[1];
                }
                Need(Math.Abs(area) > .2 / 10, "结构区域面积过小，请重新标记");
            }
            // Only cut paths set the extent. Both spans from Bounds must be finite, so a NaN or
            // infinite cut coordinate stops the master here.
            var cut = paths.Where(p => S(Obj(p), "role", "") == "cut").ToArray();
            var b0 = Bounds(new Dictionary<string, object> { { "cut", cut } }, "cut");
            Need(new[] { b0[2] - b0[0], b0[3] - b0[1] }.All(v => !double.IsNaN(v) && !double.IsInfinity(v)), "母版展开尺寸必须为有限数值");
        }

        /// <summary>
        /// Walks nested groups recursively and lazily, yielding only non-group shapes in their
        /// stored order.
        /// </summary>
        IEnumerable<Shape> MasterLeaves(Shapes shapes)
        {
            foreach (Shape s in shapes)
                if (s.Type == cdrShapeType.cdrGroupShape)
                    foreach (var child in MasterLeaves(s.Shapes)) yield return child;
                else yield return s;
        }

        public Dictionary<string, object> ImportMasterSelection()
        {
            var doc = Doc(false);
            Need(App.ActiveSelectionRange.Count > 0, "请先在 CDR 中选中母版的刀线与压痕线（可选择群组）");
            // Coordinates are read in millimetres. The finally block restores the user's unit even
            // when a check fails partway through.
            var oldUnit = doc.Unit; doc.Unit = cdrUnit.cdrMillimeter;
            try
            {
                var roots = new List<Shape>();
                foreach (Shape s in App.ActiveSelectionRange)
                    if (s.Type == cdrShapeType.cdrGroupShape) roots.AddRange(MasterLeaves(s.Shapes));
                    else roots.Add(s);
                Need(roots.Count > 0 && roots.Count <= 4000, "选区对象过多，请仅选择母版线条");
                var paths = new List<object>(); int nodes = 0;
                // The lower-left of the selection's bounds becomes the master origin. Example:
                // with LeftX 120 and BottomY 45, a node at (130,50) is stored as (10,5).
                double minX = roots.Min(s => s.LeftX), minY = roots.Min(s => s.BottomY);
                foreach (Shape s in roots)
                {
                    // A single text, bitmap or other object stops the whole import; nothing is
                    // returned partially.
                    Need(s.Type == cdrShapeType.cdrCurveShape || s.Type == cdrShapeType.cdrRectangleShape || s.Type == cdrShapeType.cdrEllipseShape, "选区包含文字、位图或其他对象。请仅选择刀版线条；特殊矢量对象可先在副本中转曲。");
                    // The custom property takes precedence over the name markers. Any value other
                    // than cut or crease, including a stored "ignore", falls back to "unassigned".
                    string role = "unassigned";
                    if (s.Properties.Exists("Pinban.Dieline.Role", 0)) role = Convert.ToString(s.Properties["Pinban.Dieline.Role", 0]);
                    else if (s.Name.Contains("DIE_CUT")) role = "cut";
                    else if (s.Name.Contains("DIE_CREASE")) role = "crease";
                    if (!new[] { "cut", "crease" }.Contains(role)) role = "unassigned";
                    // Each subpath becomes its own path entry, so one shape can yield several
                    // paths that share its name.
                    foreach (SubPath subPath in s.DisplayCurve.SubPaths)
                    {
                        var segments = subPath.Segments.Cast<Segment>().ToArray();
                        Need(segments.Length > 0, "选区包含孤立节点，请修整后导入");
                        var pts = new List<Dictionary<string, object>>();
                        // Handles start equal to the anchor, which gives a sharp corner; curve
                        // segments overwrite them below.
                        Func<Node, Dictionary<string, object>> pos = (Node n) => new Dictionary<string, object> { { "a", new[] { n.PositionX - minX, n.PositionY - minY } }, { "l", new[] { n.PositionX - minX, n.PositionY - minY } }, { "r", new[] { n.PositionX - minX, n.PositionY - minY } } };
                        pts.Add(pos(segments[0].StartNode));
                        for (int i = 0; i < segments.Length; i++)
                        {
                            // A closed subpath's last segment ends at its start node, so pts[0] is
                            // reused instead of adding a duplicate. Example: a closed square has 4
                            // segments and yields 4 points, and the fourth segment only sets
                            // pts[0]'s left handle.
                            var seg = segments[i]; var prev = pts[pts.Count - 1]; bool lastClosed = subPath.Closed && i == segments.Length - 1;
                            var next = lastClosed ? pts[0] : pos(seg.EndNode);
                            // The segment's starting control point becomes the right handle of the
                            // previous point, and its ending control point becomes the left handle
                            // of the next point.
                            if (seg.Type == cdrSegmentType.cdrCurveSegment) { prev["r"] = new[] { seg.StartingControlPointX - minX, seg.StartingControlPointY - minY }; next["l"] = new[] { seg.EndingControlPointX - minX, seg.EndingControlPointY - minY }; }
                            if (!lastClosed) pts.Add(next);
                        }
                        nodes += pts.Count;
                        // paths.Count is tested before adding, so the result holds at most 4000
                        // paths.
                        Need(nodes <= 40000 && paths.Count < 4000, "选区超过 4000 条路径或 40000 个节点，请精简母版");
                        paths.Add(new Dictionary<string, object> { { "id", "p" + (paths.Count + 1) }, { "name", string.IsNullOrEmpty(s.Name) ? "路径 " + (paths.Count + 1) : s.Name }, { "role", role }, { "closed", subPath.Closed }, { "points", pts.ToArray() } });
                    }
                }
                Need(paths.Count > 0, "选区没有可导入的曲线");
                // An empty id and revision 0 make SaveMaster treat this as a new master.
                return new Dictionary<string, object> { { "schema", 1 }, { "id", "" }, { "revision", 0 }, { "name", "自定义刀版" }, { "paths", paths.ToArray() }, { "regions", new object[0] } };
            }
            finally { doc.Unit = oldUnit; }
        }

        /// <summary>
        /// Analysis runs on the raw import, without ValidateMaster, so unassigned roles and missing
        /// regions are allowed here.
        /// </summary>
        public object AnalyzeMasterSelection() => TemplateEngine.AnalyzeSelection(ImportMasterSelection());

        /// <summary>
        /// The path is rebuilt from the parsed GUID, so only a 32-hex-digit id can name a file
        /// inside MasterRoot.
        /// </summary>
        string MasterFile(string id)
        {
            Guid g; Need(Guid.TryParseExact(id, "N", out g), "母版编号无效");
            return Path.Combine(MasterRoot, g.ToString("N") + ".json");
        }

        public Dictionary<string, object> LoadMaster(string id)
        {
            string file = MasterFile(id);
            Need(File.Exists(file), "母版文件不存在");
            var m = Obj(Json.DeserializeObject(File.ReadAllText(file)));
            ValidateMaster(m);
            // A file copied under another GUID name is refused because the stored id must match
            // the requested one.
            Need(S(m, "id", "") == id, "母版编号与文件不一致");
            return m;
        }

        /// <summary>
        /// A bad file doesn't stop the listing; its name and error message go into errors. Files
        /// whose names are not GUIDs land there through MasterFile, and .tmp and library.lock files
        /// don't match the *.json pattern.
        /// </summary>
        public object ListMasters()
        {
            Directory.CreateDirectory(MasterRoot);
            var masters = new List<object>(); var errors = new List<string>();
            foreach (string file in Directory.GetFiles(MasterRoot, "*.json"))
                try
                {
                    var m = LoadMaster(Path.GetFileNameWithoutExtension(file));
                    masters.Add(new { id = S(m, "id", ""), name = S(m, "name", ""), revision = Num(m, "revision", 0), updated = S(m, "updated", "") });
                }
                catch (Exception ex) { errors.Add(Path.GetFileName(file) + "：" + ex.Message); }
            return new { items = masters, errors };
        }

        public Dictionary<string, object> SaveMaster(Dictionary<string, object> draft)
        {
            // The serialize/deserialize round trip yields an independent copy in JSON types, so
            // the id, revision and timestamp set below never touch the caller's draft.
            var m = Obj(Json.DeserializeObject(Json.Serialize(draft)));
            ValidateMaster(m);
            Directory.CreateDirectory(MasterRoot);
            // The lock file is held with FileShare.None for the whole read-compare-write, so a
            // concurrent save cannot open it until this one is done.
            using (var gate = new FileStream(Path.Combine(MasterRoot, "library.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string id = S(m, "id", ""); if (id == "") id = Guid.NewGuid().ToString("N");
                string file = MasterFile(id); int current = 0;
                // Optimistic concurrency check. Example: if the stored revision is 3, a draft
                // carrying 3 is saved as 4, and a draft carrying 2 is rejected. A missing file
                // only accepts revision 0.
                if (File.Exists(file)) { current = (int)Num(LoadMaster(id), "revision", 0); Need(Num(m, "revision", 0) == current, "此母版已有新版本，请重新载入后修改，或保存为新母版"); }
                else Need(Num(m, "revision", 0) == 0, "母版文件已移动或删除，请保存为新母版");
                m["id"] = id; m["revision"] = current + 1; m["name"] = S(m, "name", "").Trim(); m["updated"] = DateTime.UtcNow.ToString("o");
                // The temp file sits beside the target so that File.Replace and File.Move work
                // within the same directory.
                string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temp, Json.Serialize(m), new UTF8Encoding(false));
                    if (File.Exists(file))
                    {
                        string backups = Path.Combine(MasterRoot, "Backups"); Directory.CreateDirectory(backups);
                        // The previous file is kept in Backups under the id, its old revision and
                        // a random suffix, so repeated saves never overwrite a backup.
                        File.Replace(temp, file, Path.Combine(backups, id + "-r" + current + "-" + Guid.NewGuid().ToString("N") + ".json"));
                    }
                    else File.Move(temp, file);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                return m;
            }
        }

        /// <summary>
        /// Dimensions come from the cut-path bounds: length from the x span and width from the y
        /// span. Height and thickness are 0 and there is no bleed.
        /// </summary>
        Dictionary<string, object> MasterGeometry(Dictionary<string, object> m)
        {
            ValidateMaster(m);
            var paths = Arr(m["paths"]);
            var cut = paths.Where(p => S(Obj(p), "role", "") == "cut").ToArray();
            var crease = paths.Where(p => S(Obj(p), "role", "") == "crease").ToArray();
            var b = Bounds(new Dictionary<string, object> { { "cut", cut } }, "cut");
            return new Dictionary<string, object> { { "type", "customMaster" }, { "title", S(m, "name", "") }, { "master", m }, { "cut", cut }, { "crease", crease }, { "bleed", new object[0] }, { "dimensions", new Dictionary<string, object> { { "length", b[2] - b[0] }, { "width", b[3] - b[1] }, { "height", 0 }, { "thickness", 0 } } } };
        }

        string RulesRoot => Path.Combine(MasterRoot, "Rules");
        string RulePath(string id)
        {
            Guid g; Need(Guid.TryParseExact(id, "N", out g), "盒型编号无效。");
            return Path.Combine(RulesRoot, g.ToString("N") + ".json");
        }
        /// <summary>
        /// Uppercase hex SHA-256 of the JSON serialization, with no dashes. Two masters compare
        /// equal only if they serialize to identical text.
        /// </summary>
        string Digest(object v)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Json.Serialize(v)))).Replace("-", "");
        }
        /// <summary>
        /// RulePath runs first, so the id is checked as a GUID before it is used in the Versions
        /// path. Example: if r2 is requested and Versions has no r2.json, the main file is used and
        /// accepted only when it is itself at revision 2.
        /// </summary>
        public Dictionary<string, object> LoadRule(string id, int revision = 0)
        {
            string file = RulePath(id);
            if (revision > 0)
            {
                string version = Path.Combine(RulesRoot, "Versions", id, "r" + revision + ".json");
                if (File.Exists(version)) file = version;
            }
            Need(File.Exists(file), "盒型或指定版本不存在。");
            var r = Obj(Json.DeserializeObject(File.ReadAllText(file)));
            ValidateMaster(Obj(r["master"])); CartonRules.Validate(r);
            Need(S(r, "id", "") == id, "盒型编号与文件不一致。");
            Need(revision <= 0 || Num(r, "revision", 0) == revision, "指定盒型版本不存在。");
            return r;
        }
        /// <summary>
        /// GetFiles is not recursive, so version copies under Versions are not listed as rules.
        /// </summary>
        public object ListRules()
        {
            Directory.CreateDirectory(RulesRoot);
            var rules = new List<object>(); var errors = new List<string>();
            foreach (string file in Directory.GetFiles(RulesRoot, "*.json"))
                try { var r = LoadRule(Path.GetFileNameWithoutExtension(file)); rules.Add(new { id=S(r,"id",""), name=S(r,"name",""), revision=Num(r,"revision",0), state=S(r,"state",""), fitStatus=S(r,"fitStatus",""), dimensionMode=S(Obj(r["base"]),"dimensionMode",""), material=S(Obj(r["material"]),"name",""), updated=S(r,"updated","") }); }
                catch (Exception ex) { errors.Add(Path.GetFileName(file)+"："+ex.Message); }
            return new { items = rules, errors };
        }
        public Dictionary<string, object> SaveRule(Dictionary<string, object> draft)
        {
            var r = Obj(Json.DeserializeObject(Json.Serialize(draft)));
            ValidateMaster(Obj(r["master"])); CartonRules.Validate(r);
            // An explicit confirmation flag is required on every save; rebindBoxRule clears it.
            Need(r.ContainsKey("confirmed") && Convert.ToBoolean(r["confirmed"]), "请确认四面顺序、粘口连接和基准尺寸。");
            // Verification runs before the lock, and its result is stored in the saved rule.
            var verification = CartonRules.Verify(r);
            Need(Convert.ToBoolean(verification["passed"]), "尺寸验证未通过，请查看失败的尺寸和对应原因。");
            Directory.CreateDirectory(RulesRoot);
            using (var gate = new FileStream(Path.Combine(RulesRoot, "library.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string id = S(r,"id",""); if (id=="") id = Guid.NewGuid().ToString("N");
                string file = RulePath(id); int current = 0;
                if (File.Exists(file)) { var old = LoadRule(id); current = (int)Num(old,"revision",0); Need(Num(r,"revision",0)==current,"盒型已有新版本，请载入后编辑或另存新盒型。");
                    // When the embedded master differs from the stored one by digest, the rule can
                    // only be saved with fitStatus "trial".
                    if (Digest(old["master"]) != Digest(r["master"])) Need(S(r,"fitStatus","")=="trial","替换母版后请重新打样记录，先保存为待打样。"); }
                else Need(Num(r,"revision",0)==0,"此盒型文件已移动，请另存为新盒型。");
                // Each save resets state to geometryChecked, whatever the draft carried.
                r["id"]=id; r["revision"]=current+1; r["updated"]=DateTime.UtcNow.ToString("o"); r["state"]="geometryChecked";
                r["verification"]=verification; r["masterHash"]=Digest(r["master"]);
                string version = Path.Combine(RulesRoot,"Versions",id); Directory.CreateDirectory(version);
                // Copies the revision about to be replaced into Versions if it isn't there yet, so
                // history exists even for rules saved before versioning.
                if (File.Exists(file) && !File.Exists(Path.Combine(version,"r"+current+".json"))) File.Copy(file,Path.Combine(version,"r"+current+".json"));
                string temp = file+"."+Guid.NewGuid().ToString("N")+".tmp";
                // No backup file is passed to File.Replace; the Versions copies keep the history
                // instead.
                try { File.WriteAllText(temp, Json.Serialize(r), new UTF8Encoding(false)); if(File.Exists(file)) File.Replace(temp,file,null); else File.Move(temp,file); }
                finally { if(File.Exists(temp)) File.Delete(temp); }
                // The new revision is also copied into Versions. An IOException here is ignored,
                // so the save already on disk still succeeds.
                try { File.Copy(file,Path.Combine(version,"r"+(current+1)+".json"),true); } catch(IOException) { }
                return r;
            }
        }
        /// <summary>
        /// The current rule is loaded first, so a bad id or a bad current file fails before
        /// listing. Version files are read without validation, in directory listing order.
        /// </summary>
        object RuleVersions(string id)
        {
            var current = LoadRule(id); var versions = new List<object>();
            string dir = Path.Combine(RulesRoot,"Versions",id);
            if (Directory.Exists(dir)) foreach (string f in Directory.GetFiles(dir,"r*.json")) { var r=Obj(Json.DeserializeObject(File.ReadAllText(f))); versions.Add(new{revision=Num(r,"revision",0),name=S(r,"name",""),updated=S(r,"updated",""),masterRevision=Num(Obj(r["master"]),"revision",0)}); }
            return new { currentRevision=Num(current,"revision",0), items=versions };
        }
        /// <summary>
        /// Dispatches on method name with positional args. Any unknown name throws
        /// InvalidOperationException.
        /// </summary>
        public object RuleOperation(string method, object[] args)
        {
            if (method == "listBoxRules") return ListRules();
            // args[0] is the master id and args[1] is the master revision the caller expects.
            if (method == "newBoxRule") { var m=LoadMaster(Convert.ToString(args[0])); Need(Num(m,"revision",0)==N(args[1]),"母版已有新版本，请重新载入。"); return CartonRules.Create(m); }
            if (method == "loadBoxRule") return LoadRule(Convert.ToString(args[0]), args.Length>1?Convert.ToInt32(args[1]):0);
            if (method == "boxRuleVersions") return RuleVersions(Convert.ToString(args[0]));
            if (method == "saveBoxRule") return SaveRule(Obj(args[0]));
            if (method == "verifyBoxRule") { ValidateMaster(Obj(Obj(args[0])["master"])); return CartonRules.Verify(Obj(args[0])); }
            if (method == "previewBoxRule") { var r=Obj(args[0]); ValidateMaster(Obj(r["master"])); return CartonRules.Generate(r,Obj(args[1]),true); }
            // Builds a fresh rule from the new master but keeps the id, revision and name, so
            // SaveRule's revision check still applies. confirmed is reset, so the user must
            // confirm again before saving.
            if (method == "rebindBoxRule") { var r=Obj(args[0]); var m=LoadMaster(Convert.ToString(args[1])); Need(Num(m,"revision",0)==N(args[2]),"母版版本已变化。"); var nr=CartonRules.Create(m); nr["id"]=r["id"]; nr["revision"]=r["revision"]; nr["name"]=r["name"]; nr["confirmed"]=false; return nr; }
            // args: rule id, expected revision, size, trial flag, then for updates the instance
            // token and the upgrade flag. A rule that isn't "sampled" needs the trial flag.
            if (method == "generateBoxRule" || method == "updateBoxRule")
            {
                var r = LoadRule(Convert.ToString(args[0]));
                Need(Num(r, "revision", 0) == N(args[1]), "盒型已有新版本，请明确载入最新版本或读取刀版原配方。");
                var size = Obj(args[2]);
                Need(S(r,"fitStatus","")=="sampled" || (args.Length>3 && Convert.ToBoolean(args[3])), "此盒型待打样，请勾选生成试算刀版。");
                var g = CartonRules.Generate(r, size,true);
                // The target check runs before anything is generated.
                if (method == "updateBoxRule") CheckRuleTarget(g, args.Length>4?Convert.ToString(args[4]):"", args.Length>5 && Convert.ToBoolean(args[5]));
                return Generate(g, method == "updateBoxRule");
            }
            // These use the rule embedded in the selected dieline, not the library copy. args:
            // size, trial flag, instance key.
            if (method == "updateBoxSnapshot" || method == "generateBoxSnapshot")
            {
                var doc = Doc(false); var current = Current(doc);
                Need(args.Length>2 && InstanceKey(current,Read(current))==Convert.ToString(args[2]),"选中刀版已变化，请重新读取。");
                var snapshot = Obj(Read(current)["geometry"]); Need(S(snapshot,"type","")=="parametricMaster","请先读取参数化刀版。");
                var r=Obj(snapshot["rule"]); Need(S(r,"fitStatus","")=="sampled" || Convert.ToBoolean(args[1]),"请确认生成试算刀版。");
                return Generate(CartonRules.Generate(r, Obj(args[0]),true), method=="updateBoxSnapshot");
            }
            throw new InvalidOperationException("未知盒型操作。");
        }
        /// <summary>
        /// Joins the record's token, the shape's StaticID and the document key with '@', so
        /// selecting another shape or document changes the key.
        /// </summary>
        string InstanceKey(Shape root, Dictionary<string,object> record) => S(record,"instanceToken","") + "@" + root.StaticID + "@" + PreviewComIdentity.Key(root.Page.TreeNode.Document);
        /// <summary>
        /// An empty token never matches. The rule id must stay the same, and a revision change is
        /// allowed only when upgrade is set.
        /// </summary>
        void CheckRuleTarget(Dictionary<string, object> g, string token, bool upgrade)
        {
            var root = Current(Doc(false)); var record = Read(root);
            Need(InstanceKey(root,record)==token && token!="", "请先读取要更新的刀版，避免替换其他对象。");
            var geometry = Obj(record["geometry"]); Need(S(geometry,"type","")=="parametricMaster","当前对象不是参数化刀版。");
            var old = Obj(geometry["rule"]); var current = Obj(g["rule"]);
            Need(S(old,"id","")==S(current,"id",""),"更新需要相同盒型；其他盒型请新建刀版。"); Need(Num(old,"revision",0)==Num(current,"revision",0)||upgrade,"盒型版本变化，请确认升级当前刀版。");
        }
        /// <summary>
        /// Rigid boxes take their own check. Otherwise the first DIE_CUT child fixes the origin,
        /// and First throws if there is none.
        /// </summary>
        void CheckParametricGeometry(Shape root, Dictionary<string, object> geometry)
        {
            if (geometry.ContainsKey("rigidBox")) { CheckRigidBookGeometry(root, geometry); return; }
            Shape first = root.Shapes.Cast<Shape>().First(s => s.Name.Contains("DIE_CUT"));
            var o = Bounds(geometry, "cut"); var p = ProcessOrigin(first, o); double x0 = p[0], y0 = p[1];
            foreach (string kind in new[] { "cut", "crease", "vGroove", "reference" }.Where(geometry.ContainsKey))
            {
                // Each kind's group is found by its Rensarel.Helper property. A missing group
                // passes only when that kind has no paths.
                Shape group = root.Shapes.Cast<Shape>().FirstOrDefault(s => s.Properties.Exists("Rensarel.Helper",0) && Convert.ToString(s.Properties["Rensarel.Helper",0])==kind);
                var paths = Arr(geometry[kind]);
                Need(group!=null || paths.Length==0, "刀版加工线已被删除，请重新导入或新建。");
                if (group!=null) CheckProcessGeometry(group, paths, x0, y0);
            }
        }
    }
}
