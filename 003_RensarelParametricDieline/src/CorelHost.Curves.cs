using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline{public sealed partial class CorelHost:global::ParametricDieline.IPreparedDocumentHost{void Validate(Dictionary<string,object>g){var d=Obj(g["dimensions"]);var t=S(g,"type","");if(t=="customMaster"){ValidateMaster(Obj(g["master"]));return;}if(!new[]{"doubleTuck","lockBottom","hangBox","mailer","parametricMaster","parametricTemplate"}.Contains(t))throw new ArgumentException("未知盒型");foreach(var k in new[]{"length","width","height","thickness"}){var v=Num(d,k,0);if(double.IsNaN(v)||double.IsInfinity(v)||v<=0)throw new ArgumentException("尺寸必须为有效正数");}if(t!="parametricTemplate"&&(Num(d,"thickness",0)<.1||Num(d,"thickness",0)>3))throw new ArgumentException("尺寸超出范围");foreach(var k in new[]{"cut","crease","bleed"}){var paths=Arr(g[k]);if(paths.Length>20000)throw new ArgumentException("路径过多");foreach(var p0 in paths){var points=Arr(Obj(p0)["points"]);if(points.Length>100000)throw new ArgumentException("节点过多");foreach(var p in points)foreach(var key in new[]{"a","l","r"})if(Point(p,key).Any(n=>double.IsNaN(n)||double.IsInfinity(n)))throw new ArgumentException("无效路径坐标");}}var cut=Bounds(g,"cut");if(new[]{cut[2]-cut[0],cut[3]-cut[1]}.Any(value=>double.IsNaN(value)||double.IsInfinity(value)))throw new ArgumentException("展开尺寸必须为有限数值");}
/// <summary>
/// The cached colour is reused only for the same name. The match is copied before the palette is
/// closed in finally, and a missing name throws.
/// </summary>
Color Spot(string name){if(spotColor!=null&&spotColor.Name==name)return spotColor;var palette=EnsureApp().Palettes.Open(Path.Combine(Path.GetDirectoryName(typeof(CorelHost).Assembly.Location),"Talbero-CutContour.xml"));try{for(var i=1;i<=palette.ColorCount;i++){var color=palette.get_Color(i);if(color.Name==name){spotColor=color.GetCopy();return spotColor;}}throw new InvalidOperationException("缺少刀模专色："+name);}finally{palette.Close();}}
/// <summary>
/// Paths with fewer than two points are skipped. A closed path loops one extra step so i%Length
/// returns to point 0. The segment is straight only when both handles sit on their anchors within
/// 1e-9 in total.
/// </summary>
Shape Curves(Document doc,Layer layer,Dictionary<string,object>g,string kind,double ox,double oy,Color color){var curve=App.CreateCurve(doc);IEnumerable<object>paths=Arr(g[kind]).AsEnumerable();if(kind=="cut"&&g.ContainsKey("holes"))paths=paths.Concat(Arr(g["holes"]));foreach(var rawPath in paths){var path=Obj(rawPath);var pts=Arr(path["points"]);if(pts.Length<2)continue;var start=Point(pts[0],"a");var sub=curve.CreateSubPath(start[0]+ox,start[1]+oy);bool closed=path.ContainsKey("closed")&&Convert.ToBoolean(path["closed"]);for(int i=1;i<pts.Length+(closed?1:0);i++){var p=pts[i%pts.Length];var prev=pts[(i-1)%pts.Length];var xy=Point(p,"a");var pr=Point(prev,"a");var rr=Point(prev,"r");var ll=Point(p,"l");if(Math.Abs(rr[0]-pr[0])+Math.Abs(rr[1]-pr[1])+Math.Abs(ll[0]-xy[0])+Math.Abs(ll[1]-xy[1])<1e-9)sub.AppendLineSegment(xy[0]+ox,xy[1]+oy,false);else sub.AppendCurveSegment2(xy[0]+ox,xy[1]+oy,rr[0]+ox,rr[1]+oy,ll[0]+ox,ll[1]+oy,false);}sub.Closed=closed;}var shape=layer.CreateCurve(curve);shape.Name=kind=="cut"?"刀线_DIE_CUT":kind=="crease"?"压痕线_DIE_CREASE":"出血线_BLEED_3MM";shape.Fill.ApplyNoFill();shape.Outline.SetProperties((kind=="cut"?.5:kind=="crease"?.35:.55)*25.4/72,null,color,null,null,cdrTriState.cdrUndefined,cdrTriState.cdrUndefined,cdrOutlineLineCaps.cdrUndefinedLineCaps,cdrOutlineLineJoin.cdrUndefinedLineJoin);shape.Outline.LineJoin=cdrOutlineLineJoin.cdrRoundLineJoin;var outlineStyles=new object[0];shape.Outline.Style=App.CreateOutlineStyle(0,ref outlineStyles);shape.Properties["Rensarel.Helper"]=kind;shape.Properties["Pinban.Dieline.Role"]=kind;return shape;}
/// <summary>
/// Each segment becomes its own shape so its geometry start can be stored for ProcessOrigin. The
/// inner dictionary has no "holes" key, so Curves cannot append the holes again for every segment.
/// </summary>
Shape LineSegments(Document document,Layer layer,Dictionary<string,object>geometry,string kind,double originX,double originY,Color color){IEnumerable<object>paths=Arr(geometry[kind]).AsEnumerable();if(kind=="cut"&&geometry.ContainsKey("holes"))paths=paths.Concat(Arr(geometry["holes"]));var members=App.CreateShapeRange();foreach(var rawPath in paths){var path=Obj(rawPath);var points=Arr(path["points"]);bool closed=path.ContainsKey("closed")&&Convert.ToBoolean(path["closed"]);for(int i=1;i<points.Length+(closed?1:0);i++){var segment=new Dictionary<string,object>{{"closed",false},{"points",new object[]{points[(i-1)%points.Length],points[i%points.Length]}}};var shape=Curves(document,layer,new Dictionary<string,object>{{kind,new object[]{segment}}},kind,originX,originY,color);shape.Properties["Rensarel.Dieline.Start"]=Json.Serialize(Point(points[(i-1)%points.Length],"a"));members.Add(shape);}}Need(members.Count>0,"刀版加工线为空，请检查盒型参数。");var shapeResult=members.Count==1?members[(object)1]:members.Group();shapeResult.Name=kind=="cut"?"刀线_DIE_CUT":kind=="crease"?"压痕线_DIE_CREASE":kind=="vGroove"?"V槽开槽_V_GROOVE":"裱贴定位_PAPER_REFERENCE";shapeResult.Properties["Rensarel.Helper"]=kind;shapeResult.Properties["Pinban.Dieline.Role"]=kind;shapeResult.Properties["Rensarel.Dieline.Segments"]=1;return shapeResult;}
/// <summary>
/// Throws on any leaf that is neither group nor curve, so a converted object stops the check.
/// </summary>
static IEnumerable<SubPath>CurvePaths(Shape shape){if(shape.Type==cdrShapeType.cdrGroupShape)foreach(Shape item in shape.Shapes)foreach(var path in CurvePaths(item))yield return path;else if(shape.Type==cdrShapeType.cdrCurveShape)foreach(SubPath path in shape.Curve.SubPaths)yield return path;else throw new ArgumentException("加工线对象类型已变化，请按参数生成副本。");}
/// <summary>
/// Unlike CurvePaths, other shape types are skipped here without error.
/// </summary>
static IEnumerable<Shape>CurveShapes(Shape shape){if(shape.Type==cdrShapeType.cdrGroupShape)foreach(Shape item in shape.Shapes)foreach(var curve in CurveShapes(item))yield return curve;else if(shape.Type==cdrShapeType.cdrCurveShape)yield return shape;}
/// <summary>
/// Segmented output takes the origin from the first node of the first member minus its recorded
/// geometry start. For example, a start of (10,20) drawn at (110,220) gives (100,200). Other output
/// uses the shape's left and bottom minus the cut bounds minimum. VGCore indexes are 1-based.
/// </summary>
double[]ProcessOrigin(Shape shape,double[]bounds){if(shape.Properties.Exists("Rensarel.Dieline.Segments")){var member=CurveShapes(shape).First();Need(member.Properties.Exists("Rensarel.Dieline.Start"),"刀线定位记录不完整，请按参数生成副本。");var start=Arr(Json.DeserializeObject(Convert.ToString(member.Properties["Rensarel.Dieline.Start"]))).Select(N).ToArray();var firstNode=member.Curve.SubPaths[1].Nodes[1];return new double[]{firstNode.PositionX-start[0],firstNode.PositionY-start[1]};}return new double[]{shape.LeftX-bounds[0],shape.BottomY-bounds[1]};}
/// <summary>
/// Each drawn segment must match a distinct expected entry to within 0.001 in all eight coordinates
/// (start, two controls, end), in any order. Matched entries are removed, so duplicates count once
/// each, and a reversed segment fails because start and end are ordered. A straight segment uses
/// its own anchors as controls, matching data whose handles sit on the anchors.
/// </summary>
void CheckProcessGeometry(Shape shape,object[]paths,double originX,double originY){var curvePaths=CurvePaths(shape).ToArray();var expected=new List<double[]>();int closedPaths=0;foreach(var rawPath in paths){var path=Obj(rawPath);var points=Arr(path["points"]);bool closed=path.ContainsKey("closed")&&Convert.ToBoolean(path["closed"]);if(closed)closedPaths++;for(int i=1;i<points.Length+(closed?1:0);i++){var previous=points[(i-1)%points.Length];var current=points[i%points.Length];expected.Add(Point(previous,"a").Concat(Point(previous,"r")).Concat(Point(current,"l")).Concat(Point(current,"a")).ToArray());}}Need(shape.Properties.Exists("Rensarel.Dieline.Segments")?curvePaths.Length==expected.Count&&curvePaths.All(path=>!path.Closed&&path.Segments.Count==1):curvePaths.Length==paths.Length&&curvePaths.Count(path=>path.Closed)==closedPaths,"刀版路径或闭合状态已变化，请按参数生成副本。");foreach(var path in curvePaths)foreach(Segment segment in path.Segments){var start=new[]{segment.StartNode.PositionX-originX,segment.StartNode.PositionY-originY};var end=new[]{segment.EndNode.PositionX-originX,segment.EndNode.PositionY-originY};var c1=segment.Type==cdrSegmentType.cdrCurveSegment?new[]{segment.StartingControlPointX-originX,segment.StartingControlPointY-originY}:start;var c2=segment.Type==cdrSegmentType.cdrCurveSegment?new[]{segment.EndingControlPointX-originX,segment.EndingControlPointY-originY}:end;var actual=start.Concat(c1).Concat(c2).Concat(end).ToArray();int match=expected.FindIndex(values=>values.Zip(actual,(left,right)=>Math.Abs(left-right)).All(delta=>delta<.001));Need(match>=0,"刀版加工线已移动、旋转、缩放或编辑节点／控制柄，请按参数生成副本。");expected.RemoveAt(match);}Need(expected.Count==0,"刀版线段数量已变化，请按参数生成副本。");}
/// <summary>
/// Source counts only while Instance equals this shape's own StaticID. Properties carried onto a
/// shape with another StaticID fall back to that shape's own id.
/// </summary>
static string SourceIdentity(Shape shape){var staticId=shape.StaticID.ToString();return shape.Properties.Exists("Pinban.Dieline.Instance")&&Convert.ToString(shape.Properties["Pinban.Dieline.Instance"])==staticId&&shape.Properties.Exists("Pinban.Dieline.Source")?Convert.ToString(shape.Properties["Pinban.Dieline.Source"]):staticId;}
/// <summary>
/// A null source links the shape to itself.
/// </summary>
static void LinkIdentity(Shape shape,string source){shape.Properties["Pinban.Dieline.Instance"]=shape.StaticID.ToString();shape.Properties["Pinban.Dieline.Source"]=source??shape.StaticID.ToString();}
/// <summary>
/// Holes are always added to cut, as Curves and LineSegments do when drawing.
/// </summary>
void CheckUpdateGeometry(Shape cut,Dictionary<string,object>geometry){var bounds=Bounds(geometry,"cut");var origin=ProcessOrigin(cut,bounds);double originX=origin[0],originY=origin[1];IEnumerable<object>paths=Arr(geometry["cut"]).AsEnumerable();if(geometry.ContainsKey("holes"))paths=paths.Concat(Arr(geometry["holes"]));CheckProcessGeometry(cut,paths.ToArray(),originX,originY);}
/// <summary>
/// Rigid boxes report the outer L/W/H. A missing axis prints as 0.
/// </summary>
static string DielineSizeCaption(Dictionary<string,object>geometry){bool rigid=geometry.ContainsKey("rigidBox");var d=rigid?Obj(Obj(geometry["rigidBox"])["outer"]):Obj(geometry["dimensions"]);var axes=rigid?new[]{"L","W","H"}:new[]{"length","width","height"};var pair=S(geometry,"pairRole","");return(rigid?"合盖外尺寸":pair=="封套"?"封套外尺寸":pair.Length>0?"结构尺寸":"尺寸")+"（长 × 宽 × 高）："+string.Join(" × ",axes.Select(axis=>F(Num(d,axis,0))))+" mm";}
/// <summary>
/// The heading sits above whichever is higher, the cut bounds or the drawn members. The title goes
/// 11 units up and the caption 5, so the title stays above the caption. Width is at least 1.
/// </summary>
void AddDielineHeading(Layer layer,ShapeRange members,Dictionary<string,object>geometry,double originX,double originY){if(!IncludeOutputDimensions(geometry))return;var bounds=Bounds(geometry,"cut");double mid=originX+(bounds[0]+bounds[2])/2,y=Math.Max(originY+bounds[3],members.TopY),width=Math.Max(1,bounds[2]-bounds[0]);string pair=S(geometry,"pairRole","");string title=S(geometry,"title","");if(pair.Length>0)title+=" · "+pair;var group=App.CreateShapeRange();foreach(var line in new[]{Tuple.Create(title,"字段_0",11f),Tuple.Create(DielineSizeCaption(geometry),"字段_1",9f)}){var label=DielineCurveLabel(layer,mid,y,line.Item1,line.Item2,line.Item3,width);label.CenterX=mid;label.BottomY=y+(line.Item2=="字段_0"?11:5);group.Add(label);}var shape=group.Group();shape.Name="盒型尺寸_DIELINE_HEADER";shape.Properties["Rensarel.Helper"]="label";shape.Locked=false;members.Add(shape);}
}}
