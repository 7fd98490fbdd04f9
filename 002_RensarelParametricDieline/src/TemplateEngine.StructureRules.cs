/*
 * Three in-place geometry passes for a parametric dieline, each driven by an optional template
 * rule. The seam layout pass mirrors the side panel and glue flap to the opposite end. The side
 * flap pass rescales flap outlines along one axis. The tear strip pass narrows a band and
 * generates perforation cuts. Each pass moves edge endpoints and carries along any other edge
 * whose endpoint key matched an old point, shifting its control point by the same delta so shared
 * corners stay joined.
 */
using System;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Generic;
using System.Web.Script.Serialization;
namespace Rensarel.ParametricDieline{
public static partial class TemplateEngine{
 static readonly string[] ModeFields=new string[]{"source","parts","sourceRules","bindings","features","labels"};
 sealed class RecognitionLink{public int A;public int B;public string Source;}
 sealed class RecognitionFace{public string Id;public List<V2> Polygon;public HashSet<string> Edges;public HashSet<string> Boundary;public double Area;public double[] Bounds;}
 /// <summary>
 /// Two-dimensional point and vector with componentwise arithmetic; Length is the Euclidean norm.
 /// </summary>
 internal struct V2{public double X,Y;public V2(double x,double y){X=x;Y=y;}
  public static V2 operator+(V2 a,V2 b){return new V2(a.X+b.X,a.Y+b.Y);}
  public static V2 operator-(V2 a,V2 b){return new V2(a.X-b.X,a.Y-b.Y);}
  public static V2 operator*(V2 a,double s){return new V2(a.X*s,a.Y*s);}
  public double Length{get{return Math.Sqrt(X*X+Y*Y);}}public double[] Array(){return new double[]{X,Y};}}
 /// <summary>
 /// Panel coordinate frame: At maps local (x,y) to Origin+U*x+V*y, and Local projects back with dot
 /// products. For example, with Origin (10,0) and U (-1,0) as a mirrored frame, At(2,3) is (8,3)
 /// and Local((8,3)) gives (2,3) again.
 /// </summary>
 internal sealed class Frame{public string Id;public double W,H;public V2 Origin,U=new V2(1,0),V=new V2(0,1);public Dictionary<string,object> Def;
  public V2 At(double x,double y){return Origin+U*x+V*y;}
  public V2 Local(V2 p){V2 d=p-Origin;return new V2(d.X*U.X+d.Y*U.Y,d.X*V.X+d.Y*V.Y);}
  public Dictionary<string,object> Locals(){return M("w",W,"h",H);}}
 internal sealed partial class Edge{public string Id,Owner,Role="cut";public V2 A,B,C1,C2,ArcCenter;public double Radius;public bool Curve,Open;public string NodeA,NodeB;public Edge(string id,string owner,V2 a,V2 b){Id=id;Owner=owner;A=a;B=b;C1=a;C2=b;}}
 /// <summary>
 /// Returns false, changing nothing, when the rule is absent, the active mode is not listed, or the
 /// side parameter is not "right". Otherwise side and glue subtrees are mirrored about reflection
 /// and everything else shifts by shift. Example: glue at 0 with width 15, side at 200 with width
 /// 40 gives reflection 240 and shift 25. The side then spans 0–40, meeting the leading panel now
 /// at 40, and the glue spans 225–240, meeting the trailing panel's shifted edge at 225.
 /// </summary>
 static bool ApplySeamLayout(Dictionary<string,object> template,Parameters parameters,Dictionary<string,Frame> frames,List<Edge> edges,object[] guides){
  if(!template.ContainsKey("seamLayout"))return false;
  var rule=O(template["seamLayout"]);if(!A(rule["modes"]).Select(Convert.ToString).Contains(S(template,"activeMode",""),StringComparer.Ordinal)||(rule.ContainsKey("sideParameter")&&parameters.Choice(S(rule,"sideParameter",""))!="right"))return false;var sideF=frames[S(rule,"side","")];var glueF=frames[S(rule,"glue","")];var leading=frames[S(rule,"leading","")];var trailing=frames[S(rule,"trailing","")];double shift=sideF.W-glueF.W,extent=sideF.Origin.X+sideF.W,reflection=extent+glueF.Origin.X;
  // All four frames must be axis-aligned, the glue must end where the leading panel starts, and
  // the trailing panel must end where the side starts.
  Func<Frame,bool> unrotated=f=>Near(f.U,new V2(1,0),1e-6)&&Near(f.V,new V2(0,1),1e-6);Need(new[]{sideF,glueF,leading,trailing}.All(unrotated)&&Math.Abs(glueF.Origin.X+glueF.W-leading.Origin.X)<.001&&Math.Abs(trailing.Origin.X+trailing.W-sideF.Origin.X)<.001,"seamLayout","geometry","接缝换位要求粘口与侧面分别连接两端大面。");
  // Each fold must be exactly one straight vertical crease at the given x, owned by that panel.
  Func<Frame,double,Edge> pivot=(f,x)=>{var found=edges.Where(e=>e.Owner==f.Id&&e.Role=="crease"&&!e.Curve&&Math.Abs(e.A.X-x)<.001&&Math.Abs(e.B.X-x)<.001).ToArray();Need(found.Length==1,"seamLayout","fold","接缝换位需要两端大面连续的竖向压线。");return found[0];};var innerFold=pivot(leading,leading.Origin.X);var outerFold=pivot(trailing,sideF.Origin.X);
  // belongs walks the parent chain in Def; the seen set ends the walk on a cycle.
  Func<string,string,bool>belongs=(owner,root)=>{var seen=new HashSet<string>();while(frames.ContainsKey(owner)&&seen.Add(owner)){if(owner==root)return true;owner=S(frames[owner].Def,"parent","");}return false;};var sideOwners=new HashSet<string>(frames.Keys.Where(o=>belongs(o,sideF.Id)));var glueOwners=new HashSet<string>(frames.Keys.Where(o=>belongs(o,glueF.Id)));
  // yLines keeps moving-subtree cut points that touch stationary cut points on the fold line,
  // deduplicated and sorted by Y; exactly two (bottom, top) are required. In preserveSide mode the
  // side is translated to the glue's old origin instead of mirrored, so its outer cut edge
  // supplies sideLines.
  Func<HashSet<string>,double,V2[]>yLines=(owners,x)=>{var stationary=edges.Where(e=>e.Role=="cut"&&!e.Open&&!owners.Contains(e.Owner)).SelectMany(e=>new[]{e.A,e.B}).Where(p=>Math.Abs(p.X-x)<.001).ToArray();var found=edges.Where(e=>e.Role=="cut"&&!e.Open&&owners.Contains(e.Owner)).SelectMany(e=>new[]{e.A,e.B}).Where(p=>stationary.Any(o=>Near(p,o,.001))).GroupBy(Key).Select(g=>g.First()).OrderBy(p=>p.Y).ToArray();Need(found.Length==2,"seamLayout","junction","接缝换位需要两端刀线各有两个连续连接点。");return found;};var innerLines=yLines(glueOwners,innerFold.A.X);var outerLines=yLines(sideOwners,outerFold.A.X);bool preserveSide=B(rule,"preserveSideDirection",false);double sideShift=glueF.Origin.X-sideF.Origin.X;Edge preservedSide=null;V2[]sideLines=null;if(preserveSide){var found=edges.Where(e=>e.Owner==sideF.Id&&e.Role=="cut"&&!e.Open&&!e.Curve&&Math.Abs(e.A.X-extent)<.001&&Math.Abs(e.B.X-extent)<.001).ToArray();Need(found.Length==1,"seamLayout","boundary","侧面换位需要连续的外侧裁切边。");preservedSide=found[0];sideLines=new[]{preservedSide.A,preservedSide.B}.OrderBy(p=>p.Y).ToArray();}
  Func<string,V2,V2>transform=(owner,p)=>preserveSide&&sideOwners.Contains(owner)?p+new V2(sideShift,0):sideOwners.Contains(owner)||glueOwners.Contains(owner)?new V2(reflection-p.X,p.Y):p+new V2(shift,0);
  // Mirroring keeps Y, but the opposite fold's junctions may sit at different heights. Each
  // junction endpoint is mapped to the same-index junction on the other fold, keyed by edge id
  // plus original point. When both tests match, the later assignment wins.
  var junctions=new Dictionary<string,V2>();foreach(var e in edges)for(int side=0;side<2;side++){var p=side==0?e.A:e.B;bool s=sideOwners.Contains(e.Owner),g=glueOwners.Contains(e.Owner);if(!s&&!g)continue;var from=s?outerLines:innerLines;var to=s?innerLines:outerLines;for(int i=0;i<2;i++)if(preserveSide&&s){if(Near(p,outerLines[i],.001))junctions[e.Id+":"+Key(p)]=new V2(glueF.Origin.X,sideLines[i].Y);if(!object.ReferenceEquals(e,preservedSide)&&Near(p,sideLines[i],.001))junctions[e.Id+":"+Key(p)]=innerLines[i]+new V2(shift,0);}else if(Near(p,from[i],.001))junctions[e.Id+":"+Key(p)]=to[i]+new V2(shift,0);}
  // The preserved outer edge becomes a straight vertical at the glue's old origin. The junction
  // snap moves each control point with its endpoint, and node keys are rebuilt from the final
  // positions.
  foreach(var e in edges){var oa=e.A;var ob=e.B;e.A=transform(e.Owner,e.A);e.B=transform(e.Owner,e.B);e.C1=transform(e.Owner,e.C1);e.C2=transform(e.Owner,e.C2);if(object.ReferenceEquals(e,preservedSide)){e.A=new V2(glueF.Origin.X,oa.Y);e.B=new V2(glueF.Origin.X,ob.Y);e.C1=e.A;e.C2=e.B;}V2 q;if(junctions.TryGetValue(e.Id+":"+Key(oa),out q)){e.C1+=q-e.A;e.A=q;}if(junctions.TryGetValue(e.Id+":"+Key(ob),out q)){e.C2+=q-e.B;e.B=q;}e.NodeA=Key(e.A);e.NodeB=Key(e.B);}
  // Guides are only translated, never mirrored.
  foreach(var g in guides.Select(O))g["points"]=A(g["points"]).Select(point=>(Vec(point)+new V2(shift,0)).Array()).ToArray();
  // Mirrored frames negate the X parts of U and V so At and Local agree with the mirrored
  // geometry.
  foreach(var f in frames.Values){f.Origin=transform(f.Id,f.Origin);if(!preserveSide&&sideOwners.Contains(f.Id)||glueOwners.Contains(f.Id)){f.U=new V2(-f.U.X,f.U.Y);f.V=new V2(-f.V.X,f.V.Y);}}
  // Reparenting records the new neighbours: the side hangs from the leading panel and the glue
  // from the trailing one.
  sideF.Def=new Dictionary<string,object>(sideF.Def){["parent"]=leading.Id};glueF.Def=new Dictionary<string,object>(glueF.Def){["parent"]=trailing.Id};return true;}
 static void ApplySideFlaps(Dictionary<string,object> template,Parameters parameters,List<Edge> edges){
  if(!template.ContainsKey("sideFlaps"))return;
  // Custom length is H−5 clamped to 20–35: H=30 gives 25, H=50 gives 35, H=23 gives 20.
  bool customFlaps=A(template["parameters"]).Select(O).Any(p=>Id(p)=="tissueFlapMode")&&parameters.Choice("tissueFlapMode")=="custom";double customLength=customFlaps?Math.Max(20,Math.Min(35,parameters.Number("H")-5)):0;if(customFlaps){Need(parameters.Number("H")>22,"tissueFlapMode","tissueHeight","定制版盒高必须大于 22 mm。");Need(parameters.Number("W")/2>=customLength,"tissueFlapMode","tissueWidth","定制版侧翼长度为高度减 5 mm（20–35 mm），盒宽至少应为侧翼长度的两倍。");}
  // depths stores each flap's depth plus its offset so a later flap can copy it through depthFrom.
  var lookup=edges.ToDictionary(e=>e.Id);var depths=new Dictionary<string,double>();
  foreach(var flap in A(template["sideFlaps"]).Select(O)){string name=Id(flap);var ids=A(flap["edges"]).Select(Convert.ToString).ToArray();Need(lookup.ContainsKey(S(flap,"root",""))&&ids.All(lookup.ContainsKey),name,"geometry","侧翼轮廓未完整启用。");
   // The root must lie at one coordinate on the extension axis, within .002.
   bool horizontal=S(flap,"axis","")=="x";var axis=new Func<V2,double>(p=>horizontal?p.X:p.Y);var root=lookup[S(flap,"root","")];double start=axis(root.A);double direction=N(flap,"direction",0);Need(Math.Abs(axis(root.B)-start)<.002,name,"geometry","侧翼根部折线必须与伸出方向垂直。");
   // extent is the signed distance from the anchored origin to the measured bound picked by axis
   // and direction. depth is the custom length, the referenced flap's depth, or extent, capped by
   // limit. Only points beyond the origin scale by depth/extent. Example: origin 100, extent 40,
   // depth 30 gives scale .75, so 140→130, 120→115, and 90 stays.
   double offset=parameters.Eval(S(flap,"anchorOffset","0"),name,"length");double origin=start+offset;var flapEdges=ids.Select(id=>lookup[id]).ToArray();var measured=ExactBounds(flap.ContainsKey("measureEdges")?A(flap["measureEdges"]).Select(Convert.ToString).Select(id=>lookup[id]).ToArray():flapEdges);double extent=direction*(measured[horizontal?(direction>0?2:0):(direction>0?3:1)]-origin);double limit=parameters.Eval(S(flap,"limit",""),name,"length")-direction*offset;Need(extent>0.001&&limit>0.001,name,"fit","当前尺寸不足以形成侧翼，请增大对应尺寸。");double depth=customFlaps?customLength-direction*offset:Math.Min(flap.ContainsKey("depthFrom")?depths[S(flap,"depthFrom","")]-direction*offset:extent,limit);Need(depth>0.001,name,"fit","侧翼根部收位超过允许长度，请调整盒长或盒宽。");depths[name]=depth+direction*offset;if(Math.Abs(depth-extent)<1e-8)continue;double scale=depth/extent;Func<V2,V2>map=p=>{double d=direction*(axis(p)-origin);if(d<=0)return p;double m=origin+direction*d*scale;return horizontal?new V2(m,p.Y):new V2(p.X,m);};var changedPoints=new Dictionary<string,V2>();foreach(var e in flapEdges){changedPoints[e.NodeA]=map(e.A);changedPoints[e.NodeB]=map(e.B);e.A=map(e.A);e.B=map(e.B);e.C1=map(e.C1);e.C2=map(e.C2);}var changed=new HashSet<Edge>(flapEdges);
    // Edges outside the flap that shared an old node follow the moved point.
    foreach(var e in edges.Where(e=>!changed.Contains(e))){V2 q;if(changedPoints.TryGetValue(e.NodeA,out q)){e.C1+=q-e.A;e.A=q;}if(changedPoints.TryGetValue(e.NodeB,out q)){e.C2+=q-e.B;e.B=q;}}}
 }
 static void ApplyTearStrip(Dictionary<string,object> template,Parameters parameters,List<Edge> edges){
  if(!template.ContainsKey("tearStrip"))return;
  var rule=O(template["tearStrip"]);var lookup=edges.ToDictionary(e=>e.Id);string upperId=S(rule,"upperGuide",""),lowerId=S(rule,"lowerGuide","");Need(lookup.ContainsKey(upperId)&&lookup.ContainsKey(lowerId),"tearStrip","source","撕条定位刀线已变化，请重新绑定撕条规则。");
  // Both guide edges are read at their A endpoint, so the band height is upper minus lower.
  double upper=lookup[upperId].A.Y,lower=lookup[lowerId].A.Y,originalWidth=upper-lower;double width=parameters.Number("tearWidth"),cut=parameters.Number("tearCutLength"),bridge=parameters.Number("tearBridge"),run=parameters.Number("tearSlopeRun"),rise=parameters.Number("tearSlopeRise");Need(originalWidth>.01&&width>2*rise+bridge,"tearWidth","fit","撕条宽度需大于两侧斜切高度与连接桥之和。");Need(cut>=1&&bridge>=.3&&run>=.5&&rise>=.2,"tearBridge","fit","撕条切口、连接桥和斜切尺寸超出加工范围。");
  // With optionalInterior, missing interior or width edges are tolerated.
  var interior=new HashSet<string>(A(rule["interiorEdges"]).Select(Convert.ToString));var affected=new HashSet<string>(A(rule["widthEdges"]).Select(Convert.ToString));bool optional=rule.ContainsKey("optionalInterior")&&Convert.ToBoolean(rule["optionalInterior"]);Need(interior.Count>0&&(optional||interior.All(lookup.ContainsKey)&&affected.All(lookup.ContainsKey)),"tearStrip","source","撕条加工线不完整，请重新生成模板。");
  // Generated cuts span the interior edges' X range and belong to the first interior edge's owner.
  var interiors=edges.Where(e=>interior.Contains(e.Id)).ToArray();Need(interiors.Length>=4,"tearCutLength","fit","撕条可用长度不足，请增大盒面或减小切口长度。");double left=interiors.Min(e=>Math.Min(e.A.X,e.B.X)),right=interiors.Max(e=>Math.Max(e.A.X,e.B.X));string owner=interiors[0].Owner;
  // Points within 3 of the band scale toward the fixed upper line: with upper 100, lower 94 and
  // width 4, y=94→96 and y=97→98. Unaffected edges touching a remapped point move their control
  // point with it.
  var replacement=new Dictionary<string,V2>();Func<V2,V2>vertical=p=>p.Y<lower-3.001||p.Y>upper+3.001?p:new V2(p.X,upper-(upper-p.Y)*width/originalWidth);foreach(var e in edges.Where(e=>affected.Contains(e.Id))){replacement[Key(e.A)]=vertical(e.A);replacement[Key(e.B)]=vertical(e.B);}foreach(var e in edges){bool changed=affected.Contains(e.Id);var c1=changed?vertical(e.C1):e.C1;var c2=changed?vertical(e.C2):e.C2;V2 q;if(replacement.TryGetValue(Key(e.A),out q)){if(!changed)c1+=q-e.A;e.A=q;}if(replacement.TryGetValue(Key(e.B),out q)){if(!changed)c2+=q-e.B;e.B=q;}e.C1=c1;e.C2=c2;}
  edges.RemoveAll(e=>interior.Contains(e.Id));
  // A bridge only separates cuts, so count is floor((available+bridge)/pitch). Example: cut 8, run
  // 1, bridge 1, available 95 gives pitch 10 and count 9.
  double pitch=cut+run+bridge,available=right-left;int count=(int)Math.Floor((available+bridge)/pitch);Need(count>=1&&count<=500,"tearCutLength","fit","撕条可用长度不足或切口数量过多，请调整切口长度与连接桥。");
  // Centres the run: 9 cuts use 89 of 95, so start is left+3.
  double start=left+(available-(count*pitch-bridge))/2;var generated=new List<Edge>();
  // Row 0 lies on the new lower line and row 1 on the upper line; each slope starts rise inside
  // the strip and meets its horizontal cut.
  for(int side=0;side<2;side++)for(int i=0;i<count;i++){double x=start+i*pitch;double y=side==0?upper-width:upper;double direction=side==0?1:-1;string id="tear-strip-"+side+"-"+i;generated.Add(new Edge(id+"-slope",owner,new V2(x,y+direction*rise),new V2(x+run,y)){Open=true});generated.Add(new Edge(id+"-cut",owner,new V2(x+run,y),new V2(x+run+cut,y)){Open=true});}
  // alongGenerated is the parameter along the generated segment and alongExisting the parameter
  // along the existing one. Overlap on both, within 1e-6, rejects the size. Parallel pairs are skipped.
  foreach(var e in edges){var points=new List<V2>{e.A};Flat(e,points,0,.002);for(int p=1;p<points.Count;p++)foreach(var g in generated){V2 a=g.A,b=g.B,u=points[p-1],v=points[p];double den=Cross(b-a,v-u);if(Math.Abs(den)<1e-9)continue;double alongGenerated=Cross(u-a,v-u)/den,alongExisting=Cross(u-a,b-a)/den;Need(alongGenerated<-1e-6||alongGenerated>1+1e-6||alongExisting<-1e-6||alongExisting>1+1e-6,"tearWidth","fit","撕条切缝与邻近加工线相交，请减小撕条宽度或调整封口尺寸。");}}
  // The new cuts are added only after the crossing check, so they are never tested against each
  // other.
  edges.AddRange(generated);
 }
}
}
