/*
 * Connects to CorelDRAW through COM, validates box geometry decoded from JSON, and draws it as cut
 * and crease curves grouped on the active page, with a JSON record stored in a property of the
 * group. Generate is the main path: Validate checks the geometry, Bounds places it, Curves builds
 * each line set in a spot colour from Spot, and Write attaches the record. Later calls find
 * dielines again through Roots and Current, which read that record back, while selectedDoc and
 * selected remember the chosen dieline for one document. Measure, PreviewRecord and SyncMeasured
 * work dimensions out again from the crease lines actually on the canvas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Web.Script.Serialization;
using System.Windows.Media.Imaging;
using Corel.Interop.VGCore;
using Microsoft.Win32;

namespace Rensarel.Cdr
{
    public sealed partial class CorelHost
    {
        /// <summary>
        /// Replaced by EnsureApp after a disconnect, unless the host was constructed with a fixed
        /// application.
        /// </summary>
        internal Corel.Interop.VGCore.Application App;
        /// <summary>
        /// True when the constructor received an application; a lost connection is then reported as
        /// an error instead of reconnecting.
        /// </summary>
        private readonly bool boundApplication;
        /// <summary>
        /// Property key holding a dieline group's JSON record; a shape carrying it is treated as a
        /// dieline root by Walk, Roots and Current.
        /// </summary>
        private const string Meta = "Rensarel.CDR.v1";
        private Document selectedDoc;
        /// <summary>
        /// Cached spot colour, reused while its name matches the request; cleared by EnsureApp on
        /// reconnect.
        /// </summary>
        private Color spotColor;
        /// <summary>
        /// Shared by the record properties and the master and rule files, allowing strings up to 64
        /// MB and nesting up to 160 levels.
        /// </summary>
        public readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64*1024*1024, RecursionLimit = 160 };
        /// <summary>
        /// Key of the remembered dieline in selectedDoc; empty means nothing is remembered yet.
        /// </summary>
        private string selected = "";
        /// <summary>
        /// Unique per host instance through a new GUID; the constructor creates the folder.
        /// </summary>
        public string TempRoot = Path.Combine(Path.GetTempPath(), "Rensarel-CDR-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Folder for master files; box rules live in its Rules subfolder.
        /// </summary>
        public string MasterRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rensarel", "CDR", "Masters");
        public CorelHost(Corel.Interop.VGCore.Application app = null) { App = app; boundApplication = app != null; Directory.CreateDirectory(TempRoot); }
        /// <summary>
        /// Tries already running instances first, then creates one from a registered versioned
        /// ProgID, and throws when neither works.
        /// </summary>
        public static Corel.Interop.VGCore.Application Connect()
        {
            // Tried in this order; the first running instance that answers is returned.
            string[] progIds = { "CorelDRAW.Application.22", "CorelDRAW.Application.26", "CorelDRAW.Application" };
            foreach (string id in progIds)
            {
                try { return (Corel.Interop.VGCore.Application)Marshal.GetActiveObject(id); }
                catch (COMException) { }
            }
            // Only names with a trailing dot and suffix match; they sort by the numeric suffix,
            // highest first, so ".26" comes before ".22", and a suffix that doesn't parse ranks as
            // 0.
            var versioned = Registry.ClassesRoot.GetSubKeyNames().Where(n => n.StartsWith("CorelDRAW.Application.")).OrderByDescending(n => { int v; return int.TryParse(n.Split('.').Last(), out v) ? v : 0; });
            var corelProcesses = Process.GetProcessesByName("CorelDRW");
            foreach (string id in versioned)
            {
                try { var type = Type.GetTypeFromProgID(id); if (type == null) continue;
                    // When CorelDRW processes are running, a ProgID is used only if its
                    // LocalServer32 command contains one of those processes' executable paths, so
                    // the created server matches the installed copy already running.
                    if (corelProcesses.Length > 0) { using (var lsw = Registry.ClassesRoot.OpenSubKey("CLSID\\" + type.GUID.ToString("B") + "\\LocalServer32")) {
                        // A missing LocalServer32 key gives an empty string here, so that ProgID
                        // is skipped.
                        string exe = Convert.ToString(lsw == null ? null : lsw.GetValue(""));
                        // Any exception while reading a process's module path counts as no match
                        // for that process.
                        if (!corelProcesses.Any(p => { try { return exe.IndexOf(p.MainModule.FileName, StringComparison.OrdinalIgnoreCase) >= 0; } catch { return false; }})) continue; } }
                    return (Corel.Interop.VGCore.Application)Activator.CreateInstance(type); }
                catch (COMException) { }
            }
            throw new InvalidOperationException("未能连接 CorelDRAW，请先启动已安装的 64 位 CorelDRAW。");
        }
        /// <summary>
        /// Probes the cached application by reading Version before returning it.
        /// </summary>
        public Corel.Interop.VGCore.Application EnsureApp()
        {
            // A bound host turns any COM failure into an error. Otherwise only the two listed
            // error codes are handled as a dropped connection: cached app, colour and selection
            // are reset so Connect runs again. Any other COM error propagates.
            if (App != null) try { var _ = App.Version; }
                catch (COMException ex) { if (boundApplication) throw new InvalidOperationException("此 CDR 会话已结束或暂时不可用，请回到原窗口重试。", ex); if (ex.ErrorCode != -2147023174 && ex.ErrorCode != unchecked((int)0x80010108)) throw; App = null; spotColor = null; selectedDoc = null; selected = ""; }
            if (App == null) App = Connect(); return App;
        }
        /// <summary>
        /// With no open document, create makes a new one and otherwise an error is thrown; with
        /// documents open the active one is used.
        /// </summary>
        private Document Doc(bool create = false) { EnsureApp(); if (App.Documents.Count == 0) { if (!create) throw new InvalidOperationException("请先打开 CorelDRAW 文档"); return App.CreateDocument(); } return App.ActiveDocument; }
        public static Dictionary<string, object> Obj(object v) { return (Dictionary<string, object>)v; }
        /// <summary>
        /// Accepts object[], any other array such as the double[] pairs built in this class, or the
        /// ArrayList produced by JavaScriptSerializer.
        /// </summary>
        public static object[] Arr(object v) { return v is object[] ? (object[])v : v is Array ? ((IEnumerable)v).Cast<object>().ToArray() : ((ArrayList)v).ToArray(); }
        public static double N(object v) { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns the default only when the key is absent; a present but null value still goes
        /// through Convert.
        /// </summary>
        public static double Num(Dictionary<string, object> d, string k, double def = 0) { return d.ContainsKey(k) ? N(d[k]) : def; }
        private static string S(Dictionary<string,object> d,string k,string def="") { return d.ContainsKey(k) ? Convert.ToString(d[k],CultureInfo.InvariantCulture) : def; }
        /// <summary>
        /// Up to three decimals, invariant culture: 40 gives "40", 12.5 gives "12.5", 1.23456 gives
        /// "1.235".
        /// </summary>
        public static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Percent-encodes names so they can be carried inside the "|"-separated replies.
        /// </summary>
        public static string Enc(string s) { return Uri.EscapeDataString(s); }
        private static string Dec(string s) { return Uri.UnescapeDataString(s); }
        /// <summary>
        /// Null when the property is absent or COM fails; a record that isn't valid JSON throws
        /// from the serializer.
        /// </summary>
        private Dictionary<string, object> Read(Shape s) { try { if (s.Properties.Exists(Meta, 0)) return Obj(Json.DeserializeObject(Convert.ToString(s.Properties[Meta, 0]))); } catch (COMException) { } return null; }
        private void Write(Shape s, Dictionary<string, object> d) { s.Properties[Meta, 0] = Json.Serialize(d); }
        /// <summary>
        /// Depth-first; a group is entered only when it carries no record, so the children of a
        /// dieline group are never reported as roots of their own.
        /// </summary>
        private IEnumerable<Shape> Walk(Shapes shapes) { foreach (Shape s in shapes) { yield return s; if (s.Type == cdrShapeType.cdrGroupShape && Read(s) == null) foreach (Shape c in Walk(s.Shapes)) yield return c; } }
        /// <summary>
        /// Shapes carrying the "CdrSpotOutline.Source.1" property are left out even if they carry a
        /// record.
        /// </summary>
        private List<Shape> Roots(Document d) { return Walk(d.ActivePage.Shapes).Where(s => Read(s) != null && !s.Properties.Exists("CdrSpotOutline.Source.1",0)).ToList(); }
        /// <summary>
        /// For example a group named "Box" with StaticID 123 gives "Box [123]"; Invoke uses this as
        /// the selection identifier.
        /// </summary>
        private string Key(Shape s) { return s.Name + " [" + s.StaticID + "]"; }
        /// <summary>
        /// Order of choice: the nearest record-carrying ancestor of the active shape, then the root
        /// matching the remembered key, then the first root. Switching documents clears the
        /// remembered key, and the chosen root's key is remembered.
        /// </summary>
        private Shape Current(Document d) { if (!ReferenceEquals(selectedDoc,d)) { selected=""; selectedDoc=d; } var roots=Roots(d); Shape root=null; try{ for(var s=d.ActiveShape;s!=null;s=s.ParentGroup) if(Read(s)!=null){root=s;break;} }catch(COMException){} if(root==null) root=roots.FirstOrDefault(s=>Key(s)==selected); if(root==null)root=roots.FirstOrDefault();if(root==null)throw new InvalidOperationException("请先创建刀模");selected=Key(root);return root; }
        /// <summary>
        /// A point is either a plain [x,y] or a dictionary of handles; an absent handle falls back
        /// to the "a" entry.
        /// </summary>
        private static double[] Point(object v,string handle="a"){ if(v is Dictionary<string,object>){var dict=Obj(v);v=dict.ContainsKey(handle)?dict[handle]:dict["a"];} return Arr(v).Select(N).ToArray(); }
        /// <summary>
        /// Uses only the "a" coordinates of every path of the given kind. For points (0,0) and
        /// (100,50) it returns [0,0,100,50]. It throws when there are no points, since the
        /// infinities remain, or when width or height is zero.
        /// </summary>
        public static double[] Bounds(Dictionary<string, object> g, string kind = "cut") {
            double minx=double.PositiveInfinity,miny=minx,maxx=double.NegativeInfinity,maxy=maxx; foreach(object path in Arr(g[kind]))foreach(object point in Arr(Obj(path)["points"])){double[]p=Point(point);minx=Math.Min(minx,p[0]);miny=Math.Min(miny,p[1]);maxx=Math.Max(maxx,p[0]);maxy=Math.Max(maxy,p[1]);}
            if(!new[]{minx,miny,maxx,maxy}.All(z=>!double.IsNaN(z)&&!double.IsInfinity(z))||maxx<=minx||maxy<=miny)throw new InvalidOperationException("刀模几何边界无效");return new[]{minx,miny,maxx,maxy};
        }
        /// <summary>
        /// Custom masters are checked by ValidateMaster only. Every other type needs the keys
        /// dimensions, cut, crease and bleed and must pass all the checks below.
        /// </summary>
        private void Validate(Dictionary<string, object> g)
        {
            var d=Obj(g["dimensions"]);
            string type=S(g,"type","");
            if(type=="customMaster"){ValidateMaster(Obj(g["master"]));return;}
            Need(new[]{"doubleTuck","lockBottom","hangBox","mailer","parametricMaster"}.Contains(type),"未知盒型");
            foreach (string a in new[] { "length", "width", "height", "thickness" }) { double v = Num(d, a); Need(!double.IsNaN(v) && !double.IsInfinity(v) && v > 0, "尺寸必须为有效正数"); }
            // For example a thickness of 0.05 passes the positivity check above but fails here.
            Need(Num(d, "thickness") >= 0.1 && Num(d, "thickness") <= 3, "尺寸超出范围");
            // Limits are per path set: at most 20000 paths per kind and 100000 points per path,
            // and every a, l and r handle must be finite.
            foreach(string kind in new[]{"cut","crease","bleed"}){object[] paths=Arr(g[kind]); Need(paths.Length <= 20000, "路径过多"); foreach(object path in paths){object[] pts=Arr(Obj(path)["points"]); Need(pts.Length <= 100000, "节点过多"); foreach(object point in pts){foreach(string handle in new[]{"a","l","r"}){double[]p=Point(point,handle);Need(!p.Any(n=>double.IsNaN(n)||double.IsInfinity(n)),"无效路径坐标");}}}}
            double[]b=Bounds(g,"cut");Need(new[]{b[2]-b[0],b[3]-b[1]}.All(value=>!double.IsNaN(value)&&!double.IsInfinity(value)),"展开尺寸必须为有限数值");
        }
        /// <summary>
        /// Looks the colour up in "Talbero-CutContour.xml" beside the assembly and keeps a copy;
        /// the palette is closed in the finally block whether or not the name is found.
        /// </summary>
        private Color Spot(string name)
        {
            if(spotColor!=null&&spotColor.get_Name(false)==name)return spotColor;
            var path=Path.Combine(Path.GetDirectoryName(typeof(CorelHost).Assembly.Location),"Talbero-CutContour.xml");
            var palette=EnsureApp().Palettes.Open(path);
            try
            {
                for(int i=1;i<=palette.ColorCount;i++){var candidate=palette.get_Color(i);if(candidate.get_Name(false)==name){spotColor=candidate.GetCopy();return spotColor;}}
                throw new InvalidOperationException("缺少刀模专色："+name);
            }finally{palette.Close();}
        }
        /// <summary>
        /// Builds a single curve shape from every path of one kind, adding the holes to the cut
        /// set, offset by ox and oy.
        /// </summary>
        private Shape Curves(Document doc, Layer layer, Dictionary<string, object> g, string kind, double ox, double oy, Color color)
        {
            var curve = App.CreateCurve(doc); var collection = Arr(g[kind]).AsEnumerable();
            if(kind=="cut"&&g.ContainsKey("holes"))collection=collection.Concat(Arr(g["holes"]));
            foreach (object path in collection)
            {
                var data = Obj(path); var points = Arr(data["points"]);
                // A path with fewer than two points cannot form a segment and is skipped.
                if (points.Length < 2) continue;
                var first = Point(points[0]); var sub = curve.CreateSubPath(first[0] + ox, first[1] + oy);
                bool closed=data.ContainsKey("closed")&&Convert.ToBoolean(data["closed"]);
                // A closed path runs one extra step that wraps around: four points give i = 1..4,
                // and the last step joins points[3] back to points[0].
                for (int i = 1; i < points.Length + (closed?1:0); i++) {
                    var prev=points[(i-1)%points.Length]; var curr=points[i%points.Length];
                    var target=Point(curr); var p1=Point(prev); var prevOut=Point(prev,"r"); var currentIn=Point(curr,"l");
                    // A straight line is drawn when the previous point's r handle and this point's
                    // l handle both sit on their anchors within 1e-9 in total; otherwise a cubic
                    // segment uses those two handles.
                    if(Math.Abs(prevOut[0]-p1[0])+Math.Abs(prevOut[1]-p1[1])+Math.Abs(currentIn[0]-target[0])+Math.Abs(currentIn[1]-target[1])<1e-9) sub.AppendLineSegment(target[0] + ox, target[1] + oy, false);
                    else sub.AppendCurveSegment2(target[0] + ox, target[1] + oy, prevOut[0]+ox, prevOut[1]+oy, currentIn[0]+ox, currentIn[1]+oy, false);
                } sub.Closed=closed; }
            var shape = layer.CreateCurve(curve);
            shape.Name = kind == "cut" ? "刀线_DIE_CUT" : kind == "crease" ? "压痕线_DIE_CREASE" : "出血线_BLEED_3MM";
            shape.Fill.ApplyNoFill();
            // Widths are given in points and converted to millimetres, because Generate has set
            // the document unit to mm: 0.5 pt gives about 0.176 mm for cut, 0.35 pt about 0.123 mm
            // for crease, 0.55 pt about 0.194 mm for other kinds.
            shape.Outline.SetProperties(
                (kind == "cut" ? 0.5 : kind == "crease" ? 0.35 : 0.55) * 25.4 / 72d,
                null,
                color,
                null,
                null,
                cdrTriState.cdrUndefined,
                cdrTriState.cdrUndefined,
                cdrOutlineLineCaps.cdrOutlineUndefinedLineCaps,
                cdrOutlineLineJoin.cdrOutlineUndefinedLineJoin,
                -9999d,
                0,
                -1d,
                0d,
                0d);
            shape.Outline.LineJoin = cdrOutlineLineJoin.cdrOutlineRoundLineJoin;
            object[] holder=new object[0];
            // An outline style built with zero dash elements.
            shape.Outline.Style = App.CreateOutlineStyle(0, ref holder);
            // "Rensarel.Helper" lets Generate and CheckParametricGeometry find and replace these
            // lines later; "Pinban.Dieline.Role" is read back by ImportMasterSelection.
            shape.Properties["Rensarel.Helper", 0] = kind; shape.Properties["Pinban.Dieline.Role", 0] = kind;
            return shape;
        }
        private Layer Layer(Document doc, string name) { foreach (Layer l in doc.ActivePage.Layers) if (l.Name == name) return l; return doc.ActivePage.CreateLayer(name); }
        /// <summary>
        /// The stored source is trusted only while the Instance property still equals the shape's
        /// StaticID; a shape whose StaticID differs from the one recorded reports its own StaticID
        /// instead.
        /// </summary>
        private static string SourceIdentity(Shape shape)
        {
            string current=shape.StaticID.ToString();
            if(shape.Properties.Exists("Pinban.Dieline.Instance",0)&&Convert.ToString(shape.Properties["Pinban.Dieline.Instance",0])==current&&shape.Properties.Exists("Pinban.Dieline.Source",0))return Convert.ToString(shape.Properties["Pinban.Dieline.Source",0]);
            return current;
        }
        /// <summary>
        /// Without a source, the shape becomes its own source.
        /// </summary>
        private static void LinkIdentity(Shape shape,string source){shape.Properties["Pinban.Dieline.Instance",0]=shape.StaticID.ToString();shape.Properties["Pinban.Dieline.Source",0]=source??shape.StaticID.ToString();}
        /// <summary>
        /// Rejects an update when the cut on the canvas no longer matches its stored geometry: node
        /// count, width and height within 0.01 mm, and each node near some expected anchor after
        /// removing the canvas offset.
        /// </summary>
        private void CheckUpdateGeometry(Shape cut, Dictionary<string, object> geometry)
        {
            var b=Bounds(geometry);double ox=cut.LeftX-b[0],oy=cut.BottomY-b[1];
            var actual=cut.Curve.Nodes.Cast<Node>().Select(n=>new[]{n.PositionX-ox,n.PositionY-oy}).ToArray();
            var e=Arr(geometry["cut"]).AsEnumerable();
            if(geometry.ContainsKey("holes"))e=e.Concat(Arr(geometry["holes"]));
            var expected=e.SelectMany(p=>Arr(Obj(p)["points"])).Select(p=>Point(p)).ToArray();
            if(actual.Length!=expected.Length					||Math.Abs(cut.SizeWidth-(b[2]-b[0]))>0.01				||Math.Abs(cut.SizeHeight-(b[3]-b[1]))>0.01				||actual.Any(p=>!expected.Any(q=>Math.Abs(p[0]-q[0])<0.01&&Math.Abs(p[1]-q[1])<0.01)))throw new InvalidOperationException("此刀版已在画布变换或编辑，请在参数母版上更新尺寸，再生成排版副本。");
        }
        /// <summary>
        /// Draws the geometry as a new dieline, or, with update, replaces the current one in place
        /// while keeping its position, name, layer and source identity.
        /// </summary>
        private string Generate(Dictionary<string, object> g, bool update)
        {
            Validate(g);
            // The unit is switched to millimetres for the whole operation and restored in the
            // finally block.
            Document doc = Doc(true); var oldUnit = doc.Unit; doc.Unit = cdrUnit.cdrMillimeter;
            // These flags tell the finally block what to undo or close.
            bool previousOptimization=App.Optimization,completed=false,grouped=false,commandOpen=false;
            Shape previous = null, group = null; Layer layer = null;
            var createdParts=App.CreateShapeRange();
            try
            {
                App.Optimization=true;
                // The default centres the cut on the page: page centre (105,148.5) with bounds
                // [0,0,100,50] gives xoff 55 and yoff 123.5.
                double[] b = Bounds(g); double xoff = doc.ActivePage.CenterX - (b[0] + b[2]) / 2, yoff = doc.ActivePage.CenterY - (b[1] + b[3]) / 2;
                string groupName=""; string source=null;
                if (update)
                {
                    previous = Current(doc);
                    var prevRecord = Read(previous); var prevGeom = Obj(prevRecord["geometry"]);
                    if(S(prevGeom,"type","")=="customMaster"||S(g,"type","")=="customMaster")throw new InvalidOperationException("自定义母版请在母版库生成副本；修改画布后可重新导入保存。");
                    var prevB = Bounds(prevGeom); var prevCut = previous.Shapes.Cast<Shape>().First(s => s.Name.Contains("DIE_CUT"));
					// Parametric dielines may only be updated from the same rule id and are
					// checked segment by segment; other types use the looser node check.
					if(S(prevGeom,"type","")=="parametricMaster"||S(g,"type","")=="parametricMaster"){Need(S(prevGeom,"type","")==S(g,"type","")&&S(Obj(prevGeom["rule"]),"id","")==S(Obj(g["rule"]),"id",""),"请选择同一盒型进行更新。");CheckParametricGeometry(previous,prevGeom);}else CheckUpdateGeometry(prevCut, prevGeom);
                    // The new cut's lower-left corner lands where the old cut's corner is.
                    xoff = prevCut.LeftX - prevB[0]; yoff = prevCut.BottomY - prevB[1]; groupName = previous.Name; layer = previous.Layer; source=SourceIdentity(previous);
                }
                else
                {
                    var all = Roots(doc);
                    // A new dieline goes 30 mm right of the rightmost existing one: RightX 200 and
                    // b[0] 0 give xoff 230.
                    if (all.Count > 0) xoff = all.Max(s => s.RightX) + 30 - b[0];
                    layer = Layer(doc, "新运刀版_TALBERO"); groupName = S(g,"type","")=="customMaster" ? S(g,"title","") + " · 母版副本" : S(g,"title","") + " " + F(Num(Obj(g["dimensions"]), "length")) + "×" + F(Num(Obj(g["dimensions"]), "width")) + "×" + F(Num(Obj(g["dimensions"]), "height"));
                }
                // Everything drawn after this point forms one undo step, which the finally block
                // undoes if the method fails.
                doc.BeginCommandGroup(update ? "更新新运智能刀版" : "创建新运智能刀版");
                commandOpen=true;grouped=true;
                var cut = Curves(doc, layer, g, "cut", xoff, yoff, Spot("CutContour"));
				createdParts.Add(cut);
                Shape crease = null;
                if (Arr(g["crease"]).Length > 0) { crease = Curves(doc, layer, g, "crease", xoff, yoff, Spot("CutContour"));createdParts.Add(crease); }
                // New cut and crease lines take the width, colour and overprint setting of the
                // same-named lines in the old group, and inherit their source identity.
                foreach(Shape helper in new[]{cut,crease}.Where(s=>s!=null)){Shape previousHelper=update?previous.Shapes.Cast<Shape>().FirstOrDefault(s=>s.Name==helper.Name):null;LinkIdentity(helper,previousHelper==null?null:SourceIdentity(previousHelper));if(previousHelper!=null){helper.Outline.Width=previousHelper.Outline.Width;helper.Outline.Color.CopyAssign(previousHelper.Outline.Color);helper.OverprintOutline=previousHelper.OverprintOutline;}}
                if (update)
                {
                    // Old helper lines are deleted; all other children of the old group are
                    // regrouped with the new lines.
                    var ungrouped = previous.UngroupEx();
                    var preserved = App.CreateShapeRange(); foreach (Shape s in ungrouped) { if (s.Properties.Exists("Rensarel.Helper", 0)) s.Delete(); else preserved.Add(s); }
                    foreach (Shape s in preserved) createdParts.Add(s);
                }
                group = createdParts.Group();
				// Parametric names add the rule revision and a suffix chosen by fitStatus being
				// "trial" or anything else.
				if(S(g,"type","")=="parametricMaster")groupName=S(g,"title","")+" "+F(Num(Obj(g["dimensions"]),"length"))+"×"+F(Num(Obj(g["dimensions"]),"width"))+"×"+F(Num(Obj(g["dimensions"]),"height"))+" · R"+S(Obj(g["rule"]),"revision","")+(S(g,"fitStatus","")=="trial"?" · 试算待打样":" · 已记录打样");
                group.Name = groupName;LinkIdentity(group,source);
                // A fresh instanceToken on every generation makes any InstanceKey read earlier
                // stop matching this group.
                var record = new Dictionary<string, object> { { "geometry", g }, { "instanceToken", Guid.NewGuid().ToString("N") }, { "originX", xoff }, { "originY", yoff }, { "baseCutWidth", cut.SizeWidth }, { "baseCutHeight", cut.SizeHeight }, { "created", DateTime.UtcNow.ToString("o") } };
                Write(group, record);
                selectedDoc=doc;
                selected=Key(group);
                group.CreateSelection();
                // The artwork layer is created if needed and activated, so later drawing does not
                // land on the dieline layer.
                Layer(doc, "设计稿_DESIGN_ARTWORK").Activate(); completed = true;
                return "OK|" + selected + "|CutContour 刀线与实线压痕已写入 CorelDRAW";
            }
            finally
            {
                App.Optimization=previousOptimization;
                if(commandOpen)doc.EndCommandGroup();
                // Undo errors are swallowed so the unit and the optimization setting are still
                // restored.
                if(!completed&&grouped)
                { try{ doc.Undo(1); }catch{} }
                doc.Unit = oldUnit; App.Refresh();
            }
        }
        /// <summary>
        /// Snaps to a whole number within 0.22, else to a half within 0.08, else rounds to three
        /// decimals: 99.8 gives 100, 50.46 gives 50.5, 50.3 stays 50.3.
        /// </summary>
        private static double Tidy(double v){double rounded=Math.Round(v),half=Math.Round(v*2)/2;return Math.Abs(v-rounded)<0.22?rounded:Math.Abs(v-half)<0.08?half:Math.Round(v,3);}
        /// <summary>
        /// Works out box dimensions from the vertical crease lines of the drawn shape; it returns
        /// null for the listed types, for geometry with an "engineering" entry, or when four long
        /// verticals cannot be found.
        /// </summary>
        private Dictionary<string,object> Measure(Shape root,Dictionary<string,object> g){
            string type=S(g,"type","");
            if(g.ContainsKey("engineering")||type=="mailer"||type=="hangBox"||type=="customMaster"||type=="parametricMaster")return null;
            var cut=root.Shapes.Cast<Shape>().First(s=>s.Name.Contains("DIE_CUT")),crease=root.Shapes.Cast<Shape>().First(s=>s.Name.Contains("DIE_CREASE"));
            // For example a 500 mm wide cut gives a tolerance of 1.0 mm; narrower cuts use the
            // 0.2822 mm floor.
            double tolerance=Math.Max(0.2822222222222222,cut.SizeWidth*0.002);
            var intervals=new List<double[]>();
            foreach(SubPath sp in crease.Curve.SubPaths){
                // Only two-node subpaths count; node indexes are 1-based.
                if(sp.Nodes.Count!=2)continue;
                var first=sp.Nodes[1];var second=sp.Nodes[2];double dy=Math.Abs(first.PositionY-second.PositionY);
                // A line counts when its ends differ in x by no more than the tolerance and it
                // spans at least 22% of the cut height; it is stored as x, bottom, top, length.
                if(Math.Abs(first.PositionX-second.PositionX)<=tolerance&&dy>=cut.SizeHeight*0.22)intervals.Add(new[]{(first.PositionX+second.PositionX)/2,Math.Min(first.PositionY,second.PositionY),Math.Max(first.PositionY,second.PositionY),dy});
            }
            var vertical=new List<double[]>();
            foreach(var line in intervals.OrderBy(v=>v[0])){
                var match=vertical.FirstOrDefault(v=>Math.Abs(v[0]-line[0])<=tolerance);
                // Lines whose x lies within tolerance merge: the longer one's x and length are
                // kept and the y range becomes the union.
                if(match==null)vertical.Add(line);else{if(line[3]>match[3]){match[0]=line[0];match[3]=line[3];}match[1]=Math.Min(match[1],line[1]);match[2]=Math.Max(match[2],line[2]);}
            }
            if(vertical.Count<4)return null;
            // Verticals at least 85% as long as the longest are kept, and the leftmost four are
            // taken as the panel folds.
            double longest=vertical.Max(v=>v[3]);var selected=vertical.Where(v=>v[3]>=longest*.85).OrderBy(v=>v[0]).Take(4).ToArray();
            if(selected.Length<4)return null;
            var d=Obj(g["dimensions"]);bool p2=S(d,"panelOrder","")=="panel2";
            // With folds at 0, 100, 160 and 260, raw1 is 100, span 60 and raw4 100; panel1 order
            // gives length 100 and width 60.
            double raw1=selected[1][0]-selected[0][0],span=selected[2][0]-selected[1][0],raw4=selected[3][0]-selected[2][0];
            double length=Tidy(p2?span:(raw1+raw4)/2),width=Tidy(p2?raw4:span);
            double yb=selected.Min(v=>v[1]),yt=selected.Max(v=>v[2]);
            double flapRatio=Num(d,"dustFlapHeight",0)/Math.Max(.001,Num(d,"length",0));
            // x4 adds one more panel: span for panel2, otherwise span minus the thickness for
            // doubleTuck, never below 1. The dust flap keeps its stored share of length, 0.4 when
            // unknown: stored 30 of 100 with a measured length of 102 gives 30.6.
            return new Dictionary<string,object>{{"x0",selected[0][0]},{"x1",selected[1][0]},{"x2",selected[2][0]},{"x3",selected[3][0]},{"x4",selected[3][0]+(p2?span:Math.Max(1,span-(type=="doubleTuck"?Num(d,"thickness",0):0)))},{"yBottom",yb},{"yTop",yt},{"length",length},{"width",width},{"height",Tidy(yt-yb)},{"dustFlapHeight",Tidy(length*(flapRatio>0?flapRatio:.4))},{"panelOrder",S(d,"panelOrder","panel1")}};
        }
        /// <summary>
        /// Returns the record with instanceToken replaced by the InstanceKey and, when measuring
        /// succeeds, dimensions overwritten by measured values plus layout and cut bounds in mm.
        /// </summary>
        private Dictionary<string,object> PreviewRecord(Document doc,Shape root){
            var oldUnit=doc.Unit;doc.Unit=cdrUnit.cdrMillimeter;
            try{
                var record=Read(root);record["instanceToken"]=InstanceKey(root,record);var geometry=Obj(record["geometry"]);
                var measured=Measure(root,geometry);
                if(measured!=null){
                    var criticalDimensions=Obj(geometry["dimensions"]);
                    // This changes the freshly read copy only; Write is never called here.
                    foreach(string key in new[]{"length","width","height","dustFlapHeight","panelOrder"})criticalDimensions[key]=measured[key];
                    var cut=root.Shapes.Cast<Shape>().First(s=>s.Name.Contains("DIE_CUT"));
                    record["previewLayout"]=measured;
                    record["previewBounds"]=new Dictionary<string,object>{{"minX",cut.LeftX},{"minY",cut.BottomY},{"maxX",cut.RightX},{"maxY",cut.TopY},{"width",cut.SizeWidth},{"height",cut.SizeHeight}};
                }
                return record;
            }finally{doc.Unit=oldUnit;}
        }
        /// <summary>
        /// Writes measured dimensions back into the record and refreshes the size text; without a
        /// measurement the dieline is left unchanged.
        /// </summary>
        private string SyncMeasured(Document doc,Shape root){
            var preview=PreviewRecord(doc,root);
            if(!preview.ContainsKey("previewLayout"))return "OK|"+Enc(Key(root));
            // The temporary preview keys are dropped and the stored token is restored in place of
            // the InstanceKey set by PreviewRecord.
            preview.Remove("previewLayout");preview.Remove("previewBounds");preview["instanceToken"]=S(Read(root),"instanceToken","");
            doc.BeginCommandGroup("同步刀模实测尺寸");
            try{
                Write(root,preview);
                var measured=Obj(Obj(preview["geometry"])["dimensions"]);
                // Only text shapes named "字段_1" inside groups whose name contains "DIELINE_HEADER"
                // are rewritten; the label is English when uiLocale starts with "en".
                foreach(Shape header in root.Shapes.Cast<Shape>().Where(s=>s.Name.Contains("DIELINE_HEADER")))
                foreach(Shape text in header.Shapes.Cast<Shape>().Where(s=>s.Type==cdrShapeType.cdrTextShape&&s.Name=="字段_1"))
                text.Text.Story.Text=(S(Obj(preview["geometry"]),"uiLocale","").StartsWith("en")?"2. Size (L x W x H): ":"2. 尺寸 (L x W x H): ")+F(Num(measured,"length"))+" x "+F(Num(measured,"width"))+" x "+F(Num(measured,"height"))+" mm";
            }finally{doc.EndCommandGroup();}
            return "OK|"+Enc(Key(root));
        }
        /// <summary>
        /// Reply fields: type, length, width, height, thickness, dust flap, panel order, encoded
        /// key, hanger height; absent dimensions read as 0 and panel order defaults to panel1.
        /// </summary>
        private string Parameters(Shape root)
        {
            var g = Obj(Read(root)["geometry"]); var d = Obj(g["dimensions"]);
            return "OK|" + S(g,"type","") + "|" + string.Join("|", new[] { "length", "width", "height", "thickness", "dustFlapHeight" }.Select(k => F(Num(d,k)))) + "|" + S(d,"panelOrder","panel1") + "|" + Enc(Key(root)) + "|" + F(Num(d,"hangerHeight"));
        }
        /// <summary>
        /// Bounding-box overlap test; a group counts only when one of its visible children
        /// overlaps, checked recursively.
        /// </summary>
        private bool HasArtwork(Shapes shapes, double x, double y, double w, double h)
        {
            foreach (Shape s in shapes)
                if (s.Visible && s.Layer.Visible && !(s.RightX < x || s.LeftX > x + w || s.TopY < y || s.BottomY > y + h))
                {
                    if (s.Type == cdrShapeType.cdrGroupShape) { if (HasArtwork(s.Shapes, x, y, w, h)) return true; }
                    else return true;
                }
            return false;
        }
        /// <summary>
        /// Pbgra32 pixels that are all zero give a fully transparent image, returned as a PNG data
        /// URI.
        /// </summary>
        private static string BlankPng(int width,int height){ var src=BitmapSource.Create(width,height,96,96,System.Windows.Media.PixelFormats.Pbgra32,null,new byte[width*height*4],width*4); var e=new PngBitmapEncoder();e.Frames.Add(BitmapFrame.Create(src));using(var ms=new MemoryStream()){e.Save(ms);return "data:image/png;base64,"+Convert.ToBase64String(ms.ToArray());}}
    }
}
