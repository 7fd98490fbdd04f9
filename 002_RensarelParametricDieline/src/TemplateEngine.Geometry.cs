/*
 * Validates and builds parametric dieline geometry. It runs family-level checks on structure modes
 * and size presets, and generates an imported family from one selected mode's template. It
 * replaces chains of flap cut edges with tangent fillets. It also provides the primitives that
 * place panel frames on a parent edge and draw them as straight or cubic Bézier edges. Attach
 * derives a child Frame's origin and axes from its parent, Shape draws a panel's outline through
 * Line and Arc in that frame's local coordinates, RoundFlapCorners edits a built edge list in
 * place, and Path and Flat turn edges into point records or polylines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Rensarel.ParametricDieline {
 public static partial class TemplateEngine {
  /// <summary>
  /// Checks run in order, and Need stops at the first one that fails. For structure modes, the
  /// family must have 2 to 10 modes, an active mode among them, and an enum parameter named
  /// structureMode whose options equal the mode keys. Each mode's derived template, copied and
  /// stripped of structureModes, then goes through ValidateTemplate.
  /// </summary>
  private static void ValidateFamily(Dictionary<string,object> t){
   if(t.ContainsKey("structureModes")){
    ValidateSeamLayout(t);}
   // sourceGlueSide is accepted only on imported templates and only as left or right.
   if(t.ContainsKey("sourceGlueSide")){Need(IsImported(t)&&new[]{"left","right"}.Contains(S(t,"sourceGlueSide","")),"glueSide","mode","请选择原图粘口方向。");}
   if(t.ContainsKey("structureModes")){Need(IsImported(t),"structureMode","engine","结构模式需要导入曲线母版。");
    var modes=O(t["structureModes"]);Need(modes.Count>=2&&modes.Count<=10&&modes.ContainsKey(S(t,"activeMode","")),"structureMode","mode","结构模式或当前模式无效。");var choice=A(t["parameters"]).Select(O).FirstOrDefault(p=>Id(p)=="structureMode");
    // Both sides are sorted before SequenceEqual, so option order does not matter, but a repeated
    // option changes the count and fails.
    Need(choice!=null&&S(choice,"type","")=="enum"&&A(choice["options"]).Select(Convert.ToString).OrderBy(x=>x).SequenceEqual(modes.Keys.OrderBy(x=>x)),"structureMode","options","结构模式选项需与保存的模式一一对应。");
    foreach(var k in modes.Keys){var mode=O(modes[k]);Need(ModeFields.All(mode.ContainsKey),"structureMode","schema","结构模式缺少曲线或规则。");
     // ModeTemplate's result is copied before Remove, so the dictionary it returned is left
     // unchanged.
     var mt=new Dictionary<string,object>(ModeTemplate(t,k));mt.Remove("structureModes");
     ValidateTemplate(mt);}}
   if(t.ContainsKey("presets")){
    var presets=A(t["presets"]).Select(O).ToArray();Need(presets.Length<=30,"presets","limit","最多保存 30 组尺寸预设。");
    // Preset ids must be non-empty and unique, and names non-empty.
    Need(presets.All(p=>Id(p).Length>0&&S(p,"name","").Length>0)&&presets.Select(Id).Distinct().Count()==presets.Length,"presets","id","尺寸预设的名称或编号无效。");
    // Each preset input goes through the Parameters constructor and the object is dropped, so only
    // what that constructor throws has any effect.
    foreach(var p in presets) new Parameters(t,O(p["input"]));}
  }
  private static Dictionary<string,object> GenerateImportedFamily(Dictionary<string,object> t,Dictionary<string,object> input,bool strict){
   // The input is copied, so adding a default structureMode never alters the caller's dictionary;
   // a null input counts as empty.
   var selected=input==null?new Dictionary<string,object>():new Dictionary<string,object>(input);
   if(t.ContainsKey("structureModes")&&!selected.ContainsKey("structureMode"))selected["structureMode"]=MaterialStructureMode(t,selected);
   // Generation uses the chosen mode's template, but the result's template entry is then set to
   // the whole family t before the rigid-book and fold-junction steps.
   var r=GenerateImported(t.ContainsKey("structureModes")?ModeTemplate(t,new Parameters(t,selected).Choice("structureMode")):t,selected,strict);
   r["template"]=t;
   return ConnectFoldJunctions(DescribeRigidBook(r,t));
  }

  /// <summary>
  /// Checks flap corners against the ids in sourceRules: 1 to 64 corners, distinct known before and
  /// after ids, non-empty known edge lists, and an optional depthAxis of x or y with direction
  /// exactly 1 or -1.
  /// </summary>
  private static void ValidateFlapCorners(Dictionary<string,object> template){
   if(!template.ContainsKey("flapCorners"))return;
   var curves=new HashSet<string>(A(template["sourceRules"]).Select(O).Select(Id));
   var corners=A(template["flapCorners"]).Select(O).ToArray();
   var removed=new HashSet<string>();
   Need(corners.Length!=0&&corners.Length<=64,"flapCorners","schema","侧盖圆角数量无效。");
   foreach(var corner in corners){
    var edges=A(corner["edges"]).Select(Convert.ToString).ToArray();
    Need(curves.Contains(S(corner,"before",""))&&curves.Contains(S(corner,"after",""))&&S(corner,"before","")!=S(corner,"after",""),Id(corner),"schema","圆角相邻刀线引用无效。");
    // removed.Add returns false for an id already taken, so an edge can belong to only one corner
    // in the whole list.
    Need(edges.Length!=0&&edges.All(curves.Contains)&&edges.All(removed.Add),Id(corner),"schema","圆角曲线引用无效或重复。");
    Need(!corner.ContainsKey("depthAxis")||(new[]{"x","y"}.Contains(S(corner,"depthAxis",""))&&Math.Abs(N(corner,"direction",0))==1),Id(corner),"schema","圆角长度方向无效。");
   }
   // This runs after every corner has been read, so it also catches a before or after line that a
   // later corner lists as a curve edge.
   Need(corners.All(corner=>!removed.Contains(S(corner,"before",""))&&!removed.Contains(S(corner,"after",""))),"flapCorners","schema","圆角相邻直线不能同时作为圆角曲线。");
  }

  /// <summary>
  /// Builds one cubic fillet between the line before.A→vertex and the line vertex→after.B. For a
  /// turn angle θ, the tangent points sit r·tan(θ/2) from the vertex, and r is reduced so this
  /// stays within 45% of the shorter leg. Example: a 90° turn with legs 20 and 20 and requested
  /// radius 5 gives a limit of 9, so the radius stays 5, the tangent points are 5 from the vertex,
  /// and the handles are 4·5·tan(22.5°)/3 ≈ 2.76.
  /// </summary>
  private static Edge FlapFillet(string identity,Edge before,Edge after,V2 vertex,double requested){
   var a=vertex-before.A;var b=after.B-vertex;double la=a.Length,lb=b.Length;
   Need(la>1e-6&&lb>1e-6,identity,"fit","侧盖尺寸不足以形成圆角。");a*=1/la;b*=1/lb;
   // Clamping the dot product to [-1,1] keeps rounding from pushing Acos outside its domain.
   double angle=Math.Acos(Math.Max(-1,Math.Min(1,Dot(a,b))));
   // Near 0 the lines are collinear and near π they fold back, where tan(θ/2) tends to 0 or to
   // infinity.
   Need(angle>.001&&angle<Math.PI-.001,identity,"fit","侧盖角度不足以形成相切圆角。");
   double half=Math.Tan(angle/2),limited=Math.Min(requested,.45*Math.Min(la,lb)/half),offset=limited*half,k=4*limited*Math.Tan(angle/4)/3;
   // The sign of the cross product picks which normal of a the center lies on, so the center is on
   // the inner side of the turn.
   var t1=vertex-a*offset;var t2=vertex+b*offset;double side=Cross(a,b)>0?1:-1;
   // The fillet inherits role and Open from before and takes the neighbours' node names at the
   // joined ends.
   return new Edge(identity,before.Owner,t1,t2){Curve=true,C1=t1+a*k,C2=t2-b*k,Radius=limited,ArcCenter=t1+new V2(-a.Y,a.X)*(side*limited),Role=before.Role,Open=before.Open,NodeA=before.NodeB,NodeB=after.NodeA};
  }

  /// <summary>
  /// Replaces each corner's chain of cut edges with one fillet between its straight neighbours,
  /// using the crossing point of the infinite before and after lines as the vertex. All fillets are
  /// computed first and applied afterwards, so every corner works from unmodified edges.
  /// </summary>
  private static void RoundFlapCorners(Dictionary<string,object> template,Parameters parameters,List<Edge> edges){
   if(!template.ContainsKey("flapCorners"))return;
   // ToDictionary throws if two edges share an id.
   var lookup=edges.ToDictionary(edge=>edge.Id);
   var pending=new List<Tuple<Edge,Edge,Edge,Edge[]>>();
   foreach(var corner in A(template["flapCorners"]).Select(O)){
    var identity=Id(corner);
    var curves=A(corner["edges"]).Select(value=>Convert.ToString(value)).ToArray();
    Need(lookup.ContainsKey(S(corner,"before",""))&&lookup.ContainsKey(S(corner,"after",""))&&curves.All(lookup.ContainsKey),identity,"geometry","侧盖圆角刀线未完整启用。");
    var before=lookup[S(corner,"before","")];
    var after=lookup[S(corner,"after","")];
    var chain=curves.Select(value=>lookup[value]).ToArray();
    Need(!before.Curve&&!after.Curve&&before.Role=="cut"&&after.Role=="cut"&&chain.All(edge=>edge.Role=="cut"&&edge.Open==before.Open),identity,"geometry","圆角需要相邻的侧盖直刀线。");
    var all=new[]{before}.Concat(chain).Concat(new[]{after}).ToArray();
    // Each edge in the sequence before, chain…, after must end within 0.001 of where the next one
    // starts.
    Need(all.Zip(all.Skip(1),(first,second)=>Near(first.B,second.A,.001)).All(value=>value),identity,"connection","侧盖圆角曲线需要首尾连接。");
    var directionA=before.B-before.A;var directionB=after.B-after.A;double denominator=Cross(directionA,directionB);
    // The parallel test is scaled by both direction lengths, so it does not depend on units.
    Need(Math.Abs(denominator)>1e-10*directionA.Length*directionB.Length,identity,"fit","侧盖直线平行，无法形成圆角。");
    var vertex=before.A+directionA*(Cross(after.A-before.A,directionB)/denominator);
    double requested=parameters.Eval(S(corner,"radius",""),identity,"length",null);
    Need(requested>0&&requested<=1000,identity,"fit","侧盖圆角半径应大于零且不超过 1000 mm。");
    var curvedEdge=FlapFillet(chain[0].Id,before,after,vertex,requested);
    // With depthAxis set, the vertex is shifted along that axis until the fillet reaches exactly
    // as far as the original chain did. index selects the ExactBounds entry for that axis and
    // sign, and multiplying by direction makes "larger" mean "further" in both directions.
    if(corner.ContainsKey("depthAxis")){
     bool horizontal=S(corner,"depthAxis","")=="x";double direction=N(corner,"direction",0);
     int index=horizontal?(direction>0?2:0):(direction>0?3:1);
     double target=direction*ExactBounds(chain)[index];
     Func<double,Edge> attempt=offset=>FlapFillet(chain[0].Id,before,after,vertex+(horizontal?new V2(direction*offset,0):new V2(0,direction*offset)),requested);
     Func<V2,double> depth=point=>direction*(horizontal?point.X:point.Y);
     // high serves as the lower bracket, sitting just past where the vertex lines up with the
     // farther leg end. upper starts at twice the radius and doubles up to 20 times until the
     // fillet reaches the target.
     double low=Math.Max(depth(before.A),depth(after.B))-depth(vertex);
     double high=low+Math.Max(.001,.001*(before.A-after.B).Length);double upper=requested*2;
     for(int i=0;i<20&&direction*ExactBounds(new[]{attempt(upper)})[index]<target;upper*=2,i++);
     Need(direction*ExactBounds(new[]{attempt(high)})[index]<=target&&direction*ExactBounds(new[]{attempt(upper)})[index]>=target,identity,"fit","侧翼长度不足以容纳圆角，请调整宽度或高度。");
     // Forty-eight halvings of the bracket leave curvedEdge, the last attempt, at the target depth
     // to well within floating-point noise.
     for(int i=0;i<48;i++){double middle=(high+upper)/2;curvedEdge=attempt(middle);if(direction*ExactBounds(new[]{curvedEdge})[index]<target)high=middle;else upper=middle;}
    }
    pending.Add(Tuple.Create(before,after,curvedEdge,chain));
   }
   // Each neighbour is trimmed to a fillet end point, and its inner handle is set to that same
   // point so the line stays straight. The chain edges are removed, and the fillet is appended at
   // the end of the list rather than in their place.
   foreach(var item in pending){var before=item.Item1;var after=item.Item2;var curve=item.Item3;before.C2=before.B=curve.A;after.C1=after.A=curve.B;var removed=new HashSet<Edge>(item.Item4);edges.RemoveAll(removed.Contains);edges.Add(curve);}
  }

  /// <summary>
  /// Parses an [x, y] array with the invariant culture, so numeric strings read the same under any
  /// locale.
  /// </summary>
  private static V2 Vec(object p){var a=A(p);return new V2(Convert.ToDouble(a[0],CultureInfo.InvariantCulture),Convert.ToDouble(a[1],CultureInfo.InvariantCulture));}
  /// <summary>
  /// Rounds coordinates to millionths to build a string key, so near-identical points share a key;
  /// for example, (1.2345674, -0.5) gives 1234567:-500000.
  /// </summary>
  private static string Key(V2 p){return Math.Round(p.X*1000000)+":"+Math.Round(p.Y*1000000);}
  private static double Cross(V2 a,V2 b){return a.X*b.Y-a.Y*b.X;}
  private static double Dot(V2 a,V2 b){return a.X*b.X+a.Y*b.Y;}
  private static bool Near(V2 a,V2 b,double tolerance=1e-6){return (a-b).Length<tolerance;}
  /// <summary>
  /// Builds one path point with anchor a, incoming handle l and outgoing handle r.
  /// </summary>
  private static Dictionary<string,object> Point(V2 p,V2 l,V2 r,string id){return M("id",id,"a",p.Array(),"l",l.Array(),"r",r.Array());}
  /// <summary>
  /// Each edge adds its start point, with the previous edge's C2 as the incoming handle. The first
  /// point takes the last edge's C2 when the path is closed, and its own anchor otherwise. An open
  /// path also adds the last edge's end point. Point ids fall back to the edge id plus :a or :b,
  /// and an empty open list throws at Last.
  /// </summary>
  private static Dictionary<string,object> Path(IEnumerable<Edge> edges,bool closed,string id){
   var list=edges.ToArray();var points=new List<object>();
   for(int i=0;i<list.Length;i++){var e=list[i];points.Add(Point(e.A,i>0?list[i-1].C2:(closed?list.Last().C2:e.A),e.C1,e.NodeA??e.Id+":a"));}
   if(!closed){var e=list.Last();points.Add(Point(e.B,e.C2,e.B,e.NodeB??e.Id+":b"));}
   return M("id",id,"closed",closed,"points",points.ToArray());
  }
  private static V2 Bezier(Edge e,double t){double u=1-t;return e.A*(u*u*u)+e.C1*(3*u*u*t)+e.C2*(3*u*t*t)+e.B*(t*t*t);}
  /// <summary>
  /// Appends the polyline points for e, excluding its start, which the caller adds. A straight edge
  /// adds only B. A curve is halved at t=0.5 until both handles lie within tolerance of the chord
  /// and project inside it. The depth&gt;0 test forces at least one split, and depth 15 caps the
  /// recursion.
  /// </summary>
  private static void Flat(Edge e,List<V2> points,int depth=0,double tolerance=.002){
   // flat is the larger distance of a handle from the chord, or from A when the chord has no
   // length.
   var d=e.B-e.A;double len=d.Length,flat=len<1e-10?Math.Max((e.C1-e.A).Length,(e.C2-e.A).Length):Math.Max(Math.Abs(Cross(d,e.C1-e.A)),Math.Abs(Cross(d,e.C2-e.A)))/len;
   if(!e.Curve||depth>=15||(depth>0&&flat<tolerance&&Dot(e.C1-e.A,d)>=0&&Dot(e.C2-e.A,d)>=0&&Dot(e.C1-e.A,d)<=len*len&&Dot(e.C2-e.A,d)<=len*len)){points.Add(e.B);return;}
   var m01=(e.A+e.C1)*.5;var m12=(e.C1+e.C2)*.5;var m23=(e.C2+e.B)*.5;var m012=(m01+m12)*.5;var m123=(m12+m23)*.5;var m=(m012+m123)*.5;
   Flat(new Edge(e.Id,e.Owner,e.A,m){C1=m01,C2=m012,Curve=true},points,depth+1,tolerance);
   Flat(new Edge(e.Id,e.Owner,m,e.B){C1=m123,C2=m23,Curve=true},points,depth+1,tolerance);
  }
  /// <summary>
  /// Drops segments whose endpoints coincide, so Shape can emit zero-length bevel or tip lines
  /// without special cases.
  /// </summary>
  private static void Line(List<Edge> list,Frame f,string id,double ax,double ay,double bx,double by,string role="cut"){if(Math.Abs(ax-bx)+Math.Abs(ay-by)<1e-9)return;list.Add(new Edge(f.Id+"/"+id,f.Id,f.At(ax,ay),f.At(bx,by)){Role=role});}
  /// <summary>
  /// Splits the arc from angle a to angle b into n cubic pieces of at most π/8 each; a quarter turn
  /// gives 4. Each handle is r·4·tan(Δ/4)/3 along the tangent, and a negative sweep makes that
  /// factor negative, so the handles still follow the direction of travel.
  /// </summary>
  private static void Arc(List<Edge> list,Frame f,string id,V2 center,double r,double a,double b){
   int n=Math.Max(1,(int)Math.Ceiling(Math.Abs(b-a)/(Math.PI/8)));
   for(int i=0;i<n;i++){double s=a+(b-a)*i/n,e=a+(b-a)*(i+1)/n,k=4*Math.Tan((e-s)/4)/3;var p=center+new V2(Math.Cos(s),Math.Sin(s))*r;var q=center+new V2(Math.Cos(e),Math.Sin(e))*r;
      var c1=p+new V2(-Math.Sin(s),Math.Cos(s))*(r*k);var c2=q-new V2(-Math.Sin(e),Math.Cos(e))*(r*k);
      list.Add(new Edge(f.Id+"/"+id+"/"+i,f.Id,f.At(p.X,p.Y),f.At(q.X,q.Y)){C1=f.At(c1.X,c1.Y),C2=f.At(c2.X,c2.Y),Curve=true,ArcCenter=f.At(center.X,center.Y),Radius=r});}
  }
  /// <summary>
  /// Outlines a panel in local coordinates: the root along y=0, up the right side, across the tip
  /// at y=depth, then down the left side. Example with width 40, depth 20 and R5: right side to
  /// (40,15), arc about (35,15) to (35,20), tip to (5,20), arc about (5,15) to (0,15), left side
  /// back to the origin.
  /// </summary>
  private static void Shape(List<Edge> list,Frame f,Parameters p){
   var d=f.Def;double width=f.W,depth=f.H;double r=p.Eval(S(d,"radius","0"),f.Id,"length",f.Locals()),bevel=p.Eval(S(d,"bevel","0"),f.Id,"length",f.Locals());
   // R may equal half the width, in which case the tip shrinks to nothing and Line drops it; the
   // bevel must stay strictly below that bound.
   Need(r>=0&&r<=Math.Min(width/2,depth),f.Id,"radius",S(d,"name","")+"容纳不下圆角 R"+r.ToString("0.###")+"，请减小半径或增大宽／深。");
   Need(bevel>=0&&bevel<Math.Min(width/2,depth),f.Id,"bevel",S(d,"name","")+"斜口过大，请减小斜口尺寸。");
   Need(r==0||bevel==0,f.Id,"corner","同一角部请选择圆角或斜口。");
   Line(list,f,"root",0,0,width,0);
   if(r>0){Line(list,f,"right",width,0,width,depth-r);Arc(list,f,"roundRight",new V2(width-r,depth-r),r,0,Math.PI/2);Line(list,f,"tip",width-r,depth,r,depth);Arc(list,f,"roundLeft",new V2(r,depth-r),r,Math.PI/2,Math.PI);Line(list,f,"left",0,depth-r,0,0);}
   else{Line(list,f,"right",width,0,width,depth-bevel);Line(list,f,"bevelRight",width,depth-bevel,width-bevel,depth);Line(list,f,"tip",width-bevel,depth,bevel,depth);Line(list,f,"bevelLeft",bevel,depth,0,depth-bevel);Line(list,f,"left",0,depth-bevel,0,0);}
  }
  /// <summary>
  /// Places a child frame on one edge of its parent, evaluating size and offset with the parent's
  /// locals. start is the alignment point plus offset; for example, span 100, width 40, center and
  /// offset 5 give 35, and the child must fit between 0 and the span. Each branch sets the axes so
  /// that V points away from the parent and U runs along the shared edge.
  /// </summary>
  private static Frame Attach(Frame parent,Dictionary<string,object> d,Parameters p,string edge){
   var f=new Frame{Id=Id(d),Def=d};f.W=p.Eval(S(d,"width",""),f.Id,"length",parent.Locals());f.H=p.Eval(S(d,"height",""),f.Id,"length",parent.Locals());
   Need(f.W>.001&&f.H>.001,f.Id,"size",S(d,"name","")+"的宽度、深度必须为正数。");
   double parentSpan=(edge=="bottom"||edge=="top")?parent.W:parent.H;Need(f.W<=parentSpan+1e-6,f.Id,"attachment",S(d,"name","")+"连接边比所属面的边长更长。");
   double offset=p.Eval(S(d,"offset","0"),f.Id,"length",parent.Locals());string align=S(d,"align","center");
   Need(new[]{"start","center","end"}.Contains(align),f.Id,"align","定位方式无效。");
   double start=(align=="center"?(parentSpan-f.W)/2:align=="end"?parentSpan-f.W:0)+offset;
   Need(start>=-1e-6&&start+f.W<=parentSpan+1e-6,f.Id,"attachment",S(d,"name","")+"超出连接边，请检查定位距离。");
   if(edge=="top"){f.Origin=parent.At(start,parent.H);f.U=parent.U;f.V=parent.V;}
   else if(edge=="bottom"){f.Origin=parent.At(parent.W-start,0);f.U=parent.U*-1;f.V=parent.V*-1;}
   else if(edge=="right"){f.Origin=parent.At(parent.W,parent.H-start);f.U=parent.V*-1;f.V=parent.U;}
   else if(edge=="left"){f.Origin=parent.At(0,start);f.U=parent.V;f.V=parent.U*-1;}
   else throw new TemplateFault(f.Id,"edge","请选择上、下、左或右连接边。");
   return f;
  }
 }
}
