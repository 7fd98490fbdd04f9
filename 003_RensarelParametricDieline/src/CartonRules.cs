/*
 * Builds and applies parametric rules for four-panel tube cartons drawn as a master dieline.
 * Analyze reads the labelled regions and crease paths of the master and recovers the panel seams,
 * the front/back/side assignment, the glue side, and each panel's flap depths and fold lines.
 * Create turns that basis into a starter rule. Validate rechecks a rule, recomputes its basis and
 * writes it back into the rule. Generate converts requested sizes into crease sizes and builds
 * piecewise-linear x and y maps per panel and for the glue flap; it then splits every master
 * Bezier segment at the map breakpoints, maps its control points, rejoins the nodes and rejects
 * cut lines that cross. Verify runs Generate over the base size, range corners, midpoints and
 * presets.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
namespace Rensarel.ParametricDieline { public static class CartonRules {
 /// <summary>
 /// S falls back to def only when the key is absent; a key holding null yields an empty string
 /// through Convert.ToString.
 /// </summary>
 static Dictionary<string,object> O(object v){return CorelHost.Obj(v);} static object[] A(object v){return CorelHost.Arr(v);} static double N(Dictionary<string,object> d,string k,double def=0){return CorelHost.Num(d,k,def);} static string S(Dictionary<string,object> d,string k,string def=""){return d.ContainsKey(k)?Convert.ToString(d[k]):def;}
 /// <summary>
 /// Arguments alternate key and value. A repeated key throws from Dictionary.Add.
 /// </summary>
 static Dictionary<string,object> Map(params object[] pairs){var r=new Dictionary<string,object>();for(int i=0;i<pairs.Length;i+=2)r.Add((string)pairs[i],pairs[i+1]);return r;}
 /// <summary>
 /// Every rule failure surfaces as an ArgumentException carrying the user-facing message, which
 /// Verify records per case.
 /// </summary>
 static void Require(bool ok,string message){if(!ok)throw new ArgumentException(message);} static bool Finite(double v){return !double.IsNaN(v)&&!double.IsInfinity(v);}
 static double[] P(object v){return A(v).Select(CorelHost.N).ToArray();}
 /// <summary>
 /// Returns [minX, minY, maxX, maxY] over the given anchors.
 /// </summary>
 static double[] Bounds(object[] points){var pts=points.Select(P).ToArray();return new[]{pts.Min(v=>v[0]),pts.Min(v=>v[1]),pts.Max(v=>v[0]),pts.Max(v=>v[1])};}
 /// <summary>
 /// Exactly one front region fixes the body's bottom and top. Wall panels are the front, back and
 /// side regions whose vertical extent matches the front within 0.05, sorted left to right. The x
 /// list starts at the first panel's left edge, and each panel must begin where the previous one
 /// ended, so x ends with five seam positions. The glue region must touch x[4] (right) or x[0]
 /// (left).
 /// </summary>
 public static Dictionary<string,object> Analyze(Dictionary<string,object> master){var regions=A(master["regions"]).Select(O).ToArray();var fronts=regions.Select((r,i)=>new{r,i}).Where(v=>S(v.r,"role","")=="front").ToArray();Require(fronts.Length==1,"请标记一个正面，用于识别盒身骨架。");var b=Bounds(A(fronts[0].r["points"]));var bottom=b[1];var top=b[3];var height=top-bottom;var wall=regions.Select((r,i)=>new{r,i,v=Bounds(A(r["points"]))}).Where(v=>new[]{"front","back","side"}.Contains(S(v.r,"role",""))&&Math.Abs(v.v[1]-bottom)<.05&&Math.Abs(v.v[3]-top)<.05).OrderBy(v=>v.v[0]).ToArray();Require(wall.Length==4&&height>1,"当前规则适用于四面筒式盒，请标记同高的正面、背面及两个侧面。");var x=new List<double>{wall[0].v[0]};foreach(var w in wall){Require(Math.Abs(x.Last()-w.v[0])<.05,"四个盒身面需要依次相邻，请核对区域边界。");x.Add(w.v[2]);}var glues=regions.Select((r,i)=>new{r,i,v=Bounds(A(r["points"]))}).Where(v=>S(v.r,"role","")=="glue").ToArray();Require(glues.Length==1,"请标记一个粘口。");bool right=Math.Abs(glues[0].v[0]-x[4])<.05,left=Math.Abs(glues[0].v[2]-x[0])<.05;Require(right||left,"粘口需连接四面盒身最左或最右的外边。");
// Only node anchors are read, not handles, so creases are judged as straight lines between their
// nodes.
var creases=A(master["paths"]).Select(O).Where(p=>S(p,"role","")=="crease").ToArray();Func<Dictionary<string,object>,double[][]> anchors=p=>A(p["points"]).Select(v=>P(O(v)["a"])).ToArray();
// Each interior seam x[1]..x[3] needs a two-node vertical crease running the full body height
// within 0.05.
for(int i=1;i<4;i++){double X=x[i];Require(creases.Any(p=>{var a=anchors(p);return a.Length==2&&a.All(v=>Math.Abs(v[0]-X)<.05)&&Math.Abs(a.Max(v=>v[1])-top)<.05&&Math.Abs(a.Min(v=>v[1])-bottom)<.05;}),"盒身面分界缺少完整压痕线，请核对真实曲线。");}
// The seam between the body and the glue flap needs the same full-height crease on the outer edge
// the glue attaches to.
double seamX=right?x[4]:x[0];Require(creases.Any(p=>{var a=anchors(p);return a.Length==2&&a.All(v=>Math.Abs(v[0]-seamX)<.05)&&Math.Abs(a.Max(v=>v[1])-top)<.05&&Math.Abs(a.Min(v=>v[1])-bottom)<.05;}),"粘口与盒身之间需要完整压痕线。");
// The back is two positions from the front around the tube. For example, a front at index 1 gives
// a back at 3 and sides at 0 and 2. Width takes the wider side, and the back must match the
// front's width within 0.1.
int front=Array.FindIndex(wall,p=>p.i==fronts[0].i),back=(front+2)%4;double length=wall[front].v[2]-wall[front].v[0];double width=wall.Where((p,i)=>i!=front&&i!=back).Max(p=>p.v[2]-p.v[0]);Require(Math.Abs(wall[back].v[2]-wall[back].v[0]-length)<.1,"相对的大面宽度差较大，请检查正背面绑定。");
var panels=new List<object>();var cuts=A(master["paths"]).Select(O).Where(p=>S(p,"role","")=="cut").ToArray();
// Flap depth comes from cut anchors strictly inside the panel's x range. If the top is 100 and the
// highest such anchor is 135, the top depth is 35; with no interior anchors both depths are 0.
for(int i=0;i<4;i++){double x0=x[i],x1=x[i+1];var interior=cuts.SelectMany(p=>anchors(p)).Where(p=>p[0]>x0+.001&&p[0]<x1-.001).ToArray();double ad=interior.Length==0?0:Math.Max(0,interior.Max(p=>p[1])-top),bd=interior.Length==0?0:Math.Max(0,bottom-interior.Min(p=>p[1]));
// Lid fold candidates are horizontal two-node creases centred inside the panel and longer than 35%
// of its width. The nearest one more than 0.1 above the top (or below the bottom) becomes the
// fold, and NaN means none was found.
var yInts=creases.Select(p=>anchors(p)).Where(p=>p.Length==2&&Math.Abs(p[0][1]-p[1][1])<.02&&p.Average(v=>v[0])>x0+.01&&p.Average(v=>v[0])<x1-.01&&Math.Abs(p[0][0]-p[1][0])>(x1-x0)*.35).Select(p=>p[0][1]).ToArray();var ap=yInts.Where(v=>v>top+.1).DefaultIfEmpty(double.NaN).Min();var bp=yInts.Where(v=>v<bottom-.1).DefaultIfEmpty(double.NaN).Max();
// A found fold gives lidTuck with the fold's distance from the body edge; otherwise the mode is
// proportionalWidth with fold 0. The role is assigned by position relative to the front, not
// copied from the region.
panels.Add(Map("region",wall[i].i,"role",i==front?"front":(i==back?"back":"side"),"width",x1-x0,"topDepth",ad,"bottomDepth",bd,"topFold",double.IsNaN(ap)?0:ap-top,"bottomFold",double.IsNaN(bp)?0:bottom-bp,"topMode",double.IsNaN(ap)?"proportionalWidth":"lidTuck","bottomMode",double.IsNaN(bp)?"proportionalWidth":"lidTuck"));}
return Map("kind","fourPanel","x",x.ToArray(),"bottom",bottom,"top",top,"length",length,"width",width,"height",height,"front",front,"back",back,"glueSide",right?"right":"left","glue",glues[0].v[2]-glues[0].v[0],"glueRegion",glues[0].i,"panels",panels.ToArray());}
 /// <summary>
 /// The range starts with min equal to max at the basis size, so Verify's corner cases all equal
 /// the base until the range is widened. A tuck is flap depth minus fold, floored at 0; for
 /// example, depth 40 with fold 25 gives 15.
 /// </summary>
 public static Dictionary<string,object> Create(Dictionary<string,object> master){var b=Analyze(master);return Map("schema",1,"id","","revision",0,"name",S(master,"name","")+" · 参数盒型","master",master,"basis",b,"confirmed",false,"base",Map("length",N(b,"length"),"width",N(b,"width"),"height",N(b,"height"),"thickness",.5,"dimensionMode","crease"),"material",Map("name","待填写材料","revision",1),"compensation",Map("kL",0d,"kW",0d,"kH",0d,"kSeam",0d),"range",Map("minLength",N(b,"length"),"maxLength",N(b,"length"),"minWidth",N(b,"width"),"maxWidth",N(b,"width"),"minHeight",N(b,"height"),"maxHeight",N(b,"height"),"minThickness",.5,"maxThickness",.5,"minRatio",N(b,"length")/N(b,"width"),"maxRatio",N(b,"length")/N(b,"width")),"glue",N(b,"glue"),"edgeBand",0d,"topModes",A(b["panels"]).Select(p=>S(O(p),"topMode","")).ToArray(),"bottomModes",A(b["panels"]).Select(p=>S(O(p),"bottomMode","")).ToArray(),"topTucks",A(b["panels"]).Select(p=>Math.Max(0,N(O(p),"topDepth")-N(O(p),"topFold"))).ToArray(),"bottomTucks",A(b["panels"]).Select(p=>Math.Max(0,N(O(p),"bottomDepth")-N(O(p),"bottomFold"))).ToArray(),"fitStatus","trial","sampleNote","","presets",new object[0]);}
 /// <summary>
 /// Validate writes into the rule. The schema is raised to at least 2 when depth rules exist, and
 /// the basis is replaced by a fresh Analyze of the master, so later steps never use a stored
 /// basis.
 /// </summary>
 public static void Validate(Dictionary<string,object> rule){Require(N(rule,"schema")>=1&&N(rule,"schema")<=3&&N(rule,"schema")==Math.Floor(N(rule,"schema")),"盒型规则版本不受支持。");if(rule.ContainsKey("topDepthRules")||rule.ContainsKey("bottomDepthRules"))rule["schema"]=Math.Max(2,N(rule,"schema"));var basis=Analyze(O(rule["master"]));rule["basis"]=basis;
 // A dust closure forces schema 3 and needs exactly two side panels, each with a top flap, no top
 // fold and a top mode other than lidTuck.
 if(rule.ContainsKey("topDustClosure")){rule["schema"]=3;var cfg=O(rule["topDustClosure"]);double gap=N(cfg,"gap",double.NaN);Require(Finite(gap)&&gap>=0&&gap<=20,"防尘翼预留间隙应为 0–20 mm。");Require(new[]{"cap","reject"}.Contains(S(cfg,"mode","")),"请选择防尘翼相碰时自动缩短或阻止生成。");var profiles=A(basis["panels"]).Select(O).ToArray();int[] sides=Enumerable.Range(0,4).Where(i=>S(profiles[i],"role","")=="side").ToArray();Require(sides.Length==2&&sides.All(i=>N(profiles[i],"topDepth")>.001&&N(profiles[i],"topFold")==0&&Convert.ToString(A(rule["topModes"])[i])!="lidTuck"),"防尘翼闭合检查适用于两片无插舌折线的侧面上翼。");}
 // Length is checked after trimming; the name may not contain '|' or control characters.
 string name=S(rule,"name","").Trim();Require(name.Length>0&&name.Length<=60&&!name.Contains("|")&&!name.Any(char.IsControl),"盒型名称应为 1–60 字。");
 var b=O(rule["base"]);Require(new[]{"outside","crease"}.Contains(S(b,"dimensionMode","")),"请选择成品外尺寸或压线尺寸。");foreach(var k in new[]{"length","width","height","thickness"})Require(Finite(N(b,k))&&N(b,k)>0,"基准尺寸和纸厚必须为正数。");Require(N(b,"thickness")>=.1&&N(b,"thickness")<=3,"基准纸厚应为 0.1–3 mm。");var r=O(rule["range"]);
 // Keys are built as "min"+suffix and "max"+suffix, so the range must hold, for example, minRatio
 // and maxRatio.
 foreach(var k in new[]{"Length","Width","Height","Thickness","Ratio"}){double min=N(r,"min"+k),max=N(r,"max"+k);Require(Finite(min)&&Finite(max)&&min>0&&max>=min,"适用范围无效："+k);}
 var c=O(rule["compensation"]);foreach(var k in new[]{"kL","kW","kH","kSeam"})Require(Finite(N(c,k))&&Math.Abs(N(c,k))<=20,"纸厚补偿系数范围为 −20 到 20。");
 Require(Finite(N(rule,"glue"))&&N(rule,"glue")>=1&&N(rule,"glue")<=150,"粘口宽度应为 1–150 mm。");Require(Finite(N(rule,"edgeBand"))&&N(rule,"edgeBand")>=0&&N(rule,"edgeBand")<=20,"两侧固定细节带宽应为 0–20 mm。");
 // lidTuck is allowed only where Analyze found a real fold line on that side of that panel.
 foreach(string k in new[]{"topModes","bottomModes"}){var arr=A(rule[k]);Require(arr.Length==4,"每个盒身面须指定上下翼联动模式。");for(int i=0;i<4;i++){string mode=Convert.ToString(arr[i]);Require(new[]{"fixed","proportionalWidth","lidTuck"}.Contains(mode),"翼片规则无效。");if(mode=="lidTuck")Require(N(O(A(basis["panels"])[i]),k=="topModes"?"topFold":"bottomFold")>0,"固定插舌需要真实的插舌折线。");}}
 // A sampled rule needs a note of at least five non-blank characters.
 Require(new[]{"trial","sampled"}.Contains(S(rule,"fitStatus","")),"打样状态无效。");Require(!(S(rule,"fitStatus","")=="sampled"&&S(rule,"sampleNote","").Trim().Length<5),"请记录打样尺寸、材料、日期、结论及验证人。");
 Require(S(O(rule["material"]),"name","").Length>0&&S(O(rule["material"]),"name","").Length<=80,"请填写材料名称或待填写材料。");
 // A preset's thickness must lie inside the range; its length, width and height only need to be
 // positive here.
 Require(A(rule["presets"]).Length<=100,"每个盒型最多 100 个尺寸预设。");foreach(var raw in A(rule["presets"])){var p=O(raw);Require(S(p,"name","").Trim().Length>0&&S(p,"name","").Length<=60,"预设名称应为 1–60 字。");foreach(var k in new[]{"length","width","height","thickness"}){string key=char.ToUpperInvariant(k[0])+k.Substring(1);double v=N(p,k);Require(Finite(v)&&v>0&&(k!="thickness"||(v>=N(r,"min"+key)&&v<=N(r,"max"+key))),"尺寸预设或纸厚无效："+S(p,"name",""));}}
 // Tuck arrays are optional, but when present they need four depths from 0 to 150.
 foreach(string k in new[]{"topTucks","bottomTucks"}) if(rule.ContainsKey(k)) Require(A(rule[k]).Length==4&&A(rule[k]).All(v=>Finite(CorelHost.N(v))&&CorelHost.N(v)>=0&&CorelHost.N(v)<=150),"插舌配置应包含四个有效深度。");
 // A null entry means no override for that panel. Where the master has no flap on that side,
 // fixed, ratio and offset must all be zero, so no flap is invented.
 foreach(string k in new[]{"topDepthRules","bottomDepthRules"}) if(rule.ContainsKey(k)){var arr=A(rule[k]);Require(arr.Length==4,"翼片尺寸配置应包含四个位置。");for(int i=0;i<4;i++){if(arr[i]==null)continue;var v=O(arr[i]);foreach(var key in new[]{"fixed","ratio","offset","lidRatio","lidOffset"})Require(v.ContainsKey(key)&&Finite(N(v,key)),"翼片比例、补偿和固定深度必须为有效数字。");Require(N(v,"fixed")>=0&&N(v,"fixed")<=1100&&N(v,"ratio")>=0&&N(v,"ratio")<=10&&N(v,"lidRatio")>=0&&N(v,"lidRatio")<=10&&Math.Abs(N(v,"offset"))<=150&&Math.Abs(N(v,"lidOffset"))<=150,"翼片比例范围 0–1000%，补偿 −150–150 mm，固定深度 0–1100 mm。");if(N(O(A(basis["panels"])[i]),k=="topDepthRules"?"topDepth":"bottomDepth")<.001)Require(N(v,"fixed")==0&&N(v,"ratio")==0&&N(v,"offset")==0,"此位置没有母版翼片，请先在母版中绘制轮廓并重新绑定。");}}
 }
 /// <summary>
 /// Piecewise-linear map from source to target breakpoints. Both arrays must be strictly
 /// increasing, which rejects sizes where fixed bands or flap depths would overlap or invert.
 /// </summary>
 class Axis{public readonly double[] Source,Target;public Axis(IEnumerable<double> source,IEnumerable<double> target){Source=source.ToArray();Target=target.ToArray();Require(Source.Length==Target.Length&&Source.Length>=2,"坐标映射无效。");for(int i=1;i<Source.Length;i++)Require(Source[i]>Source[i-1]+1e-8&&Target[i]>Target[i-1]+1e-8,"目标尺寸过小，固定细节或配合间隙发生冲突。");}
 /// <summary>
 /// Cell picks the interval holding the value and clamps below the first and above the last
 /// breakpoint, so Apply extrapolates outside. For source [0,5,95,100] and target [0,5,145,150],
 /// the value 50 falls in cell 1 and maps to 5+45*140/90 = 75.
 /// </summary>
 public int Cell(double value){for(int i=1;i<Source.Length-1;i++)if(value<Source[i]-1e-8)return i-1;return Source.Length-2;}public double Apply(double value,int cell){return Target[cell]+(value-Source[cell])*(Target[cell+1]-Target[cell])/(Source[cell+1]-Source[cell]);}}
 /// <summary>
 /// A positive band keeps that width rigid at both panel edges and stretches only the middle. With
 /// band 5, source 0..100 and target 0..150, the breakpoints map 5→5 and 95→145.
 /// </summary>
 static Axis Span(double sourceStart,double sourceEnd,double targetStart,double targetEnd,double band){Require(sourceEnd-sourceStart>2*band+.01&&targetEnd-targetStart>2*band+.01,"固定边缘细节占用面宽，请减小细节带宽或扩大尺寸。");if(band<=0)return new Axis(new[]{sourceStart,sourceEnd},new[]{targetStart,targetEnd});return new Axis(new[]{sourceStart,sourceStart+band,sourceEnd-band,sourceEnd},new[]{targetStart,targetStart+band,targetEnd-band,targetEnd});}
 static double[] Mix(double[] a,double[] b,double t){return new[]{a[0]+(b[0]-a[0])*t,a[1]+(b[1]-a[1])*t};}
 /// <summary>
 /// De Casteljau subdivision at t; both halves are full cubics parameterised on [0,1].
 /// </summary>
 static double[][][] Split(double[][] p,double t){var a=Mix(p[0],p[1],t);var b=Mix(p[1],p[2],t);var c=Mix(p[2],p[3],t);var d=Mix(a,b,t);var e=Mix(b,c,t);var f=Mix(d,e,t);return new[]{new[]{p[0],a,d,f},new[]{f,e,c,p[3]}};}
 static double Eval(double[][] p,int axis,double t){var u=1-t;return u*u*u*p[0][axis]+3*u*u*t*p[1][axis]+3*u*t*t*p[2][axis]+t*t*t*p[3][axis];}
 /// <summary>
 /// Finds t in (0,1) where one coordinate of the cubic equals value. The derivative's roots cut the
 /// curve into monotone stretches; each stretch with a sign change is bisected 45 times, and a
 /// breakpoint that hits the value exactly is also kept. Endpoints are excluded, so a curve merely
 /// touching a boundary is not split.
 /// </summary>
 static List<double> Roots(double[][] p,int axis,double value){var a=-p[0][axis]+3*p[1][axis]-3*p[2][axis]+p[3][axis];var b=3*p[0][axis]-6*p[1][axis]+3*p[2][axis];var c=-3*p[0][axis]+3*p[1][axis];var ts=new List<double> {0,1};if(Math.Abs(a)<1e-12){if(Math.Abs(b)>1e-12){double t=-c/(2*b);if(t>0&&t<1)ts.Add(t);}}else{double q=4*b*b-12*a*c;if(q>=0){foreach(double t in new[]{(-2*b+Math.Sqrt(q))/(6*a),(-2*b-Math.Sqrt(q))/(6*a)})if(t>0&&t<1)ts.Add(t);}}ts.Sort();var roots=new List<double>();for(int i=1;i<ts.Count;i++){double lo=ts[i-1],hi=ts[i],flo=Eval(p,axis,lo)-value,fhi=Eval(p,axis,hi)-value;if(Math.Abs(flo)<1e-9&&lo>1e-8&&lo<.99999999)roots.Add(lo);if(flo*fhi>=0)continue;for(int n=0;n<45;n++){double m=(lo+hi)/2,fm=Eval(p,axis,m)-value;if(flo*fm<=0)hi=m;else{lo=m;flo=fm;}}double r=(lo+hi)/2;if(r>1e-8&&r<.99999999)roots.Add(r);}return roots;}
 /// <summary>
 /// Roots refer to the original curve, so each is rescaled onto the remaining piece. With roots 0.4
 /// and 0.7, the second split happens at (0.7-0.4)/(1-0.4) = 0.5 of the remainder. Roots closer
 /// than 1e-7 to the last split are skipped.
 /// </summary>
 static IEnumerable<double[][]> Pieces(double[][] p,int axis,IEnumerable<double> boundaries){var roots=boundaries.SelectMany(v=>Roots(p,axis,v)).OrderBy(v=>v).ToList();double position=0;var current=p;foreach(var root in roots){if(root-position<1e-7)continue;var halves=Split(current,(root-position)/(1-position));yield return halves[0];current=halves[1];position=root;}yield return current;}
 /// <summary>
 /// A node whose handles sit on its anchor, i.e. a straight corner.
 /// </summary>
 static Dictionary<string,object> Point(double[] a){return Map("a",a,"l",a.ToArray(),"r",a.ToArray());}
 /// <summary>
 /// Subdivides until both control points are within 0.025 of the chord, or 12 levels deep,
 /// appending only segment end points. The caller seeds the start point.
 /// </summary>
 static void Flatten(double[][] p,List<double[]> points,int depth=0){var dx=p[3][0]-p[0][0];var dy=p[3][1]-p[0][1];var length=Math.Sqrt(dx*dx+dy*dy);double d=length<1e-9?p.Max(q=>Math.Abs(q[0]-p[0][0])+Math.Abs(q[1]-p[0][1])):Math.Max(Math.Abs(dx*(p[1][1]-p[0][1])-dy*(p[1][0]-p[0][0])),Math.Abs(dx*(p[2][1]-p[0][1])-dy*(p[2][0]-p[0][0])))/length;if(d<=.025||depth>=12){points.Add(p[3]);return;}var h=Split(p,.5);Flatten(h[0],points,depth+1);Flatten(h[1],points,depth+1);}
 /// <summary>
 /// Flattens every cut path, including closing segments, into line segments capped at 6000 and
 /// tests all pairs. Only proper crossings with both parameters strictly inside are counted, so
 /// segments sharing an end point, or parallel ones, never count.
 /// </summary>
 static int Crossings(object[] paths){var segments=new List<double[]>();foreach(var pv in paths){var p=O(pv);var pts=A(p["points"]).Select(O).ToArray();bool closed=Convert.ToBoolean(p["closed"]);for(int i=1;i<pts.Length+(closed?1:0);i++){var a=pts[(i-1)%pts.Length];var b=pts[i%pts.Length];var curve=new[]{P(a["a"]),P(a["r"]),P(b["l"]),P(b["a"])};var points=new List<double[]>{curve[0]};Flatten(curve,points);for(int n=1;n<points.Count;n++)segments.Add(points[n-1].Concat(points[n]).ToArray());}}Require(segments.Count<=6000,"刀线过于复杂，请简化后验证交叉。");int count=0;for(int i=0;i<segments.Count;i++)for(int j=i+1;j<segments.Count;j++){var s=segments[i];var t=segments[j];if(Math.Max(s[0],s[2])<=Math.Min(t[0],t[2])+1e-6||Math.Max(t[0],t[2])<=Math.Min(s[0],s[2])+1e-6||Math.Max(s[1],s[3])<=Math.Min(t[1],t[3])+1e-6||Math.Max(t[1],t[3])<=Math.Min(s[1],s[3])+1e-6)continue;double r=s[2]-s[0],r2=s[3]-s[1],u=t[2]-t[0],u2=t[3]-t[1],den=r*u2-r2*u;if(Math.Abs(den)<1e-10)continue;double qx=t[0]-s[0],qy=t[1]-s[1],k=(qx*u2-qy*u)/den,l=(qx*r2-qy*r)/den;if(k>1e-6&&k<.999999&&l>1e-6&&l<.999999)count++;}return count;}
 /// <summary>
 /// Produces the scaled dieline for one input size. It throws on any rule, range, continuity or
 /// crossing failure.
 /// </summary>
 public static Dictionary<string,object> Generate(Dictionary<string,object> rule,Dictionary<string,object> input,bool checkRange=true){
  // Validate runs first, so basis is freshly derived from the master.
  Validate(rule);var basis=O(rule["basis"]);var b=O(rule["base"]);var c=O(rule["compensation"]);var r=O(rule["range"]);foreach(var k in new[]{"length","width","height","thickness"})Require(Finite(N(input,k))&&N(input,k)>0,"尺寸必须为正数。");
 // Only thickness is checked against the rule range here; other dimensions are bounded by later
 // geometric checks.
 Require(N(input,"thickness")>=.1&&N(input,"thickness")<=3,"纸厚范围为 0.1–3 mm。");if(checkRange)foreach(var k in new[]{"thickness"}){string id=char.ToUpperInvariant(k[0])+k.Substring(1);Require(N(input,k)>=N(r,"min"+id)-1e-8&&N(input,k)<=N(r,"max"+id)+1e-8,"超出本盒型适用范围："+id+"，请在规则中重新验证。");}
 // In outside mode, the base gap between outside and crease size, plus thickness compensation, is
 // subtracted. With base length 102, basis 100, kL 1 and dt 0.2, an input of 152 gives L =
 // 152-(2+0.2) = 149.8.
 double dt=N(input,"thickness")-N(b,"thickness");bool outside=S(b,"dimensionMode","")=="outside";double L=N(input,"length")-(outside?N(b,"length")-N(basis,"length")+N(c,"kL")*dt:0),W=N(input,"width")-(outside?N(b,"width")-N(basis,"width")+N(c,"kW")*dt:0),H=N(input,"height")-(outside?N(b,"height")-N(basis,"height")+N(c,"kH")*dt:0);Require(L>1&&W>1&&H>1,"补偿后的压线尺寸必须大于 1 mm。");
 var xs=P(basis["x"]);var dst=new List<double>{xs[0]};var profiles=A(basis["panels"]).Select(O).ToArray();double band=N(rule,"edgeBand");
 // A panel narrower than its nominal size keeps that fixed shortfall. With sides of 60 and 58, a
 // basis width of 60 and W 80, the 58 side becomes 78 minus kSeam*dt. Panels at full size get no
 // seam term.
 for(int i=0;i<4;i++){bool l=S(profiles[i],"role","")!="side";double source=(l?N(basis,"length"):N(basis,"width"))-N(profiles[i],"width");double width=(l?L:W)-source-(source>.01?N(c,"kSeam")*dt:0);Require(width>1,"接缝补偿导致面宽无效。");dst.Add(dst.Last()+width);}
 bool right=S(basis,"glueSide","")=="right";var axisX=new List<Axis>();for(int i=0;i<4;i++)axisX.Add(Span(xs[i],xs[i+1],dst[i],dst[i+1],band));
 // The glue flap is shifted with its attached seam and its width is changed from the master glue
 // width to the rule's glue width.
 var gx=right?new Axis(new[]{xs[4],xs[4]+N(basis,"glue")},new[]{dst[4],dst[4]+N(rule,"glue")}):new Axis(new[]{xs[0]-N(basis,"glue"),xs[0]},new[]{dst[0]-N(rule,"glue"),dst[0]});double y0=N(basis,"bottom"),y1=N(basis,"top"),newTop=y0+H;
 // The glue's y map has a single cell, so points beyond the body height are extrapolated with the
 // same stretch.
 var glueY=new Axis(new[]{y0,y1},new[]{y0,newTop});var axisY=new List<Axis>();
 // The side panels' top dust flaps must fit inside the shorter front/back panel minus the gap. For
 // example, with span 100, gap 2 and requested depths 55+55, cap mode scales both by 98/110 to
 // about 49 each, leaving a gap of 2, while reject mode throws.
 var tops=new double[4];var bottoms=new double[4];var topFolds=new double[4];var bottomFolds=new double[4];Dictionary<string,object> closure=null;double dustScale=1;if(rule.ContainsKey("topDustClosure")){var cfg=O(rule["topDustClosure"]);var dust=Enumerable.Range(0,4).Where(i=>S(profiles[i],"role","")=="side").ToArray();Func<int,double> planned=i=>{var rules=rule.ContainsKey("topDepthRules")&&A(rule["topDepthRules"])[i]!=null?O(A(rule["topDepthRules"])[i]):null;double initial=N(profiles[i],"topDepth");return Convert.ToString(A(rule["topModes"])[i])=="fixed"?(rules==null?initial:N(rules,"fixed")):(rules==null?initial*W/N(basis,"width"):W*N(rules,"ratio")+N(rules,"offset"));};var values=dust.Select(planned).ToArray();Require(values.All(v=>Finite(v)&&v>.001),"防尘翼计算深度必须为有效正数。");double span=Enumerable.Range(0,4).Where(i=>S(profiles[i],"role","")!="side").Min(i=>dst[i+1]-dst[i]);double allowable=span-N(cfg,"gap");double sum=values.Sum();Require(allowable>.002,"防尘翼间隙超过可用盒长。");if(sum>allowable+1e-8){Require(S(cfg,"mode","")=="cap","两片防尘翼总深度 "+sum.ToString("0.###")+" mm 超过可用闭合空间 "+allowable.ToString("0.###")+" mm，请缩短翼片或选择自动缩短。");dustScale=allowable/sum;}closure=Map("panels",dust,"requested",values,"actual",values.Select(v=>v*dustScale).ToArray(),"span",span,"minGap",N(cfg,"gap"),"gap",span-sum*dustScale,"adjusted",dustScale<1,"mode",S(cfg,"mode",""));}
 // Each panel's y map has breakpoints at the bottom flap tip, the body bottom and top, the top
 // flap tip, and any lid folds. The bottom edge stays put, the top moves to y0+H, and the flap
 // tips move so the new depth is kept. Fixed mode without a rule keeps the master depth.
 for(int i=0;i<4;i++){var y=new List<double>();var v=new List<double>();double fold=N(profiles[i],"bottomDepth");double depth=N(profiles[i],"topDepth");Action<bool,double> add=(upper,d)=>{if(d<.001)return;string mode=Convert.ToString(A(rule[upper?"topModes":"bottomModes"])[i]);double f=N(profiles[i],upper?"topFold":"bottomFold");double sign=upper?1:-1,seam=upper?y1:y0,target=upper?newTop:y0,actual=d;string depthKey=upper?"topDepthRules":"bottomDepthRules";var rules=rule.ContainsKey(depthKey)&&A(rule[depthKey])[i]!=null?O(A(rule[depthKey])[i]):null;if(mode=="fixed"&&rules!=null)actual=N(rules,"fixed");if(mode=="proportionalWidth")actual=rules==null?d*W/N(basis,"width"):W*N(rules,"ratio")+N(rules,"offset");if(upper&&S(profiles[i],"role","")=="side")actual*=dustScale;
 // A lidTuck flap keeps its fold line as a breakpoint: the lid grows with width, the tuck beyond
 // it keeps its depth, and the total depth is lid plus tuck.
 if(mode=="lidTuck"){double lid=rules==null?f+W-N(basis,"width"):W*N(rules,"lidRatio")+N(rules,"lidOffset");Require(lid>1,"第 "+(i+1)+" 面"+(upper?"上":"下")+"盖片深度不足，请调整比例或补偿。");double tuck=rule.ContainsKey(upper?"topTucks":"bottomTucks")?CorelHost.N(A(rule[upper?"topTucks":"bottomTucks"])[i]):d-f;Require(Finite(tuck)&&tuck>=1&&tuck<=150,"固定插舌深度应为 1–150 mm。");actual=lid+tuck;y.Add(seam+sign*f);v.Add(target+sign*lid);(upper?topFolds:bottomFolds)[i]=lid;}Require(Finite(actual)&&actual>.001,"第 "+(i+1)+" 面"+(upper?"上":"下")+"翼深度必须为有效正数，请调整比例、补偿或固定深度。");(upper?tops:bottoms)[i]=actual;y.Add(seam+sign*d);v.Add(target+sign*actual);};add(false,fold);y.Add(y0);v.Add(y0);y.Add(y1);v.Add(newTop);add(true,depth);var order=Enumerable.Range(0,y.Count).OrderBy(k=>y[k]).ToArray();axisY.Add(new Axis(order.Select(k=>y[k]),order.Select(k=>v[k])));}
 // Returns -1 for x outside the body, which selects the glue maps.
 Func<double,int> panel=x=>{if(x<xs[0]-1e-7||x>xs[4]+1e-7)return -1;for(int i=1;i<4;i++)if(x<xs[i]-1e-7)return i-1;return 3;};
 // Every x breakpoint of every panel and of the glue is a split point, so no piece spans two
 // linear cells.
 var xParts=axisX.SelectMany(a=>a.Source).Concat(gx.Source).Distinct().ToArray();
 Func<double[][],IEnumerable<double[][]>> transform=curve=>{var mapped=new List<double[][]>();
 foreach(var pxp in Pieces(curve,0,xParts)){int ix=panel(Eval(pxp,0,.5));
  // A vertical piece lying exactly on a seam and reaching past the body belongs to whichever
  // adjacent panel's master flap is deep enough to contain it; exactly one must qualify.
  for(int seamIndex=0;seamIndex<5;seamIndex++)if(pxp.All(pt=>Math.Abs(pt[0]-xs[seamIndex])<1e-6)){double topOutside=Math.Max(0,pxp.Max(pt=>pt[1])-y1),bottomOutside=Math.Max(0,y0-pxp.Min(pt=>pt[1]));if(topOutside<=.001&&bottomOutside<=.001)break;var owners=new[]{seamIndex-1,seamIndex}.Where(i=>i>=0&&i<4&&N(profiles[i],"topDepth")>=topOutside-.001&&N(profiles[i],"bottomDepth")>=bottomOutside-.001).ToArray();Require(owners.Length==1,"跨面边界翼片归属不明确，请调整结构标记或使用兼容骨架。");ix=owners[0];break;}
  Axis ax=ix<0?gx:axisX[ix],ay=ix<0?glueY:axisY[ix];
 // Within one cell both maps are affine, so mapping the four control points transforms the Bezier
 // piece exactly.
 foreach(var pp in Pieces(pxp,1,ay.Source)){int xi=ax.Cell(Eval(pp,0,.5)),yi=ay.Cell(Eval(pp,1,.5));mapped.Add(pp.Select(pt=>new[]{ax.Apply(pt[0],xi),ay.Apply(pt[1],yi)}).ToArray());}}
 return mapped;};
 // When every axis maps onto itself, paths are copied unchanged and the splitting is skipped.
 bool noOv=axisX.Concat(axisY).Concat(new[]{gx,glueY}).All(a=>a.Source.Zip(a.Target,(x,y)=>Math.Abs(x-y)).All(v=>v<1e-9));
 var result=new Dictionary<string,List<object>>{{"cut",new List<object>()},{"crease",new List<object>()}};int total=0;
 // Every path must be labelled cut, crease or ignore.
 foreach(object path in A(O(rule["master"])["paths"])){var p=O(path);string role=S(p,"role","");if(role=="ignore")continue;Require(result.ContainsKey(role),"母版存在待标记路径。");
  if(noOv){result[role].Add(Map("id",S(p,"id",""),"points",p["points"],"closed",p["closed"]));continue;}
  var pts=A(p["points"]).Select(O).ToArray();bool closed=Convert.ToBoolean(p["closed"]);var parts=new List<double[][]>();
  // Each node-to-node segment, including the closing one of a closed path, is transformed
  // independently.
  for(int i=1;i<pts.Length+(closed?1:0);i++){var start=pts[(i-1)%pts.Length];var end=pts[i%pts.Length];var curve=new double[][]{P(start["a"]),P(start["r"]),P(end["l"]),P(end["a"])};parts.AddRange(transform(curve));}
  Require(parts.Count>0,"路径缺少有效线段。");var generated=new List<Dictionary<string,object>>{Point(parts[0][0])};
  // Pieces are chained: each must start where the previous node ended, within 1e-3, then it sets
  // that node's right handle and the new node's left handle. The last piece of a closed path lands
  // back on the first node instead of adding one.
  for(int i=0;i<parts.Count;i++){var part=parts[i];var prev=generated.Last();Require(Enumerable.Zip(P(prev["a"]),part[0],(u,v)=>Math.Abs(u-v)).Max()<1e-3,"路径 "+S(p,"id","")+" 在 "+string.Join(",",P(prev["a"]))+" 与 "+string.Join(",",part[0])+" 之间联动断开，请检查跨面翼片。");prev["r"]=part[1];bool isClosure=closed&&i==parts.Count-1;var point=isClosure?generated[0]:Point(part[3]);if(isClosure)Require(Enumerable.Zip(P(point["a"]),part[3],(u,v)=>Math.Abs(u-v)).Max()<1e-3,"闭合轮廓联动产生断口。");point["l"]=part[2];if(!isClosure)generated.Add(point);}
  // The node count is accumulated across all paths.
  total+=generated.Count;Require(total<=100000,"参数化路径节点超过 100000，请精简母版。");
  result[role].Add(Map("id",S(p,"id",""),"points",generated.ToArray(),"closed",closed));
 }
 // resolved records the crease sizes, the final panel widths and the glue actually used.
 var cut=new Dictionary<string,object>{{"type","parametricMaster"},{"title",S(rule,"name","")},{"dimensions",Map("length",N(input,"length"),"width",N(input,"width"),"height",N(input,"height"),"thickness",N(input,"thickness"))},{"cut",result["cut"].ToArray()},{"crease",result["crease"].ToArray()},{"bleed",new object[0]},{"master",rule["master"]},{"rule",rule},{"resolved",Map("Lc",L,"Wc",W,"Hc",H,"panels",Enumerable.Range(0,4).Select(i=>dst[i+1]-dst[i]).ToArray(),"glue",N(rule,"glue"))},{"fitStatus",S(rule,"fitStatus","")},{"dimensionMode",S(b,"dimensionMode","")}};
 var resolved=O(cut["resolved"]);resolved["topDepths"]=tops;resolved["bottomDepths"]=bottoms;resolved["topFolds"]=topFolds;resolved["bottomFolds"]=bottomFolds;
 // Every generated anchor and handle must be finite.
 if(closure!=null)resolved["topDustClosure"]=closure;var barr=CorelHost.Bounds(cut,"cut");Require(Finite(barr[2]-barr[0])&&Finite(barr[3]-barr[1]),"展开尺寸必须为有限数值。");foreach(var group in result.Values)foreach(object path in group)foreach(object raw2 in A(O(path)["points"])) foreach(string key in new[]{"a","l","r"})Require(P(O(raw2)[key]).All(Finite),"生成坐标无效。");
 // Crossings is always 0 when stored, because any other count throws first.
 int crossings=Crossings(A(cut["cut"]));Require(crossings==0,"刀线出现内部交叉（"+crossings+" 处），请调整尺寸、固定细节或翼片联动。");cut["cutCrossings"]=crossings;
 return cut;}
 /// <summary>
 /// The base case is a copy of the rule's base dictionary, so its length, width, height and
 /// thickness are read as an input.
 /// </summary>
 public static Dictionary<string,object> Verify(Dictionary<string,object> rule){Validate(rule);var r=O(rule["range"]);var b=O(rule["base"]);var cases=new List<object>();var inputs=new List<Dictionary<string,object>>{new Dictionary<string,object>(b)};
 // The sixteen min/max combinations are kept only when length/width stays inside the ratio range.
 foreach(double length in new[]{N(r,"minLength"),N(r,"maxLength")})foreach(double width in new[]{N(r,"minWidth"),N(r,"maxWidth")})foreach(double height in new[]{N(r,"minHeight"),N(r,"maxHeight")})foreach(double thickness in new[]{N(r,"minThickness"),N(r,"maxThickness")}){double ratio=length/width;if(!(ratio<N(r,"minRatio")-1e-8)&&!(ratio>N(r,"maxRatio")+1e-8))inputs.Add(Map("length",length,"width",width,"height",height,"thickness",thickness));}
 // Each dimension is moved to its range midpoint, one at a time, with the others at base.
 foreach(var k in new[]{"length","width","height"}){var middle=new Dictionary<string,object>(b);string key=char.ToUpperInvariant(k[0])+k.Substring(1);middle[k]=(N(r,"min"+key)+N(r,"max"+key))/2;if(N(middle,"length")/N(middle,"width")>=N(r,"minRatio")&&N(middle,"length")/N(middle,"width")<=N(r,"maxRatio"))inputs.Add(middle);}
 foreach(var raw in A(rule["presets"]))inputs.Add(O(raw));
 // A failing case records its message instead of stopping the run.
 int passed=0;foreach(var input in inputs){try{var generated=Generate(rule,input,true);cases.Add(Map("input",input,"ok",true,"resolved",generated["resolved"]));passed++;}catch(Exception ex){cases.Add(Map("input",input,"ok",false,"message",ex.Message));}}
 // Passing needs every case to succeed and more than one case in total.
 return Map("passed",passed==cases.Count&&cases.Count>1,"count",cases.Count,"cases",cases.ToArray(),"scope","基准、范围边界、中间尺寸及预设的数值、曲线连接和刀线交叉检查（曲线离散精度 0.025 mm）；底部锁合需要打样确认。");}
}}
