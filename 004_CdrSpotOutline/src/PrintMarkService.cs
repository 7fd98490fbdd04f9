/*
 * Adds print marks around a selected dieline in CorelDRAW. Apply enters a DocumentOperation scope
 * and hands off to ApplyCore. ApplyCore gathers the dieline curves through Collect and
 * fingerprints them by StaticID. It builds a PrintMarkLayout from their millimetre bounds and
 * paths, which ToPath converts. FindPrevious locates an earlier output group with the same
 * fingerprint, so that group is replaced rather than stacked. The document unit is switched to
 * millimetres for the whole run and restored in every outcome.
 */
using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using ParametricDieline;

namespace CdrSpotOutline {
public static partial class PrintMarkService {
 /// <summary>
 /// OutputKey tags an output group, and both Collect and FindPrevious test for it. SourceKey stores
 /// the selection fingerprint. InstanceKey stores the group's own StaticID, so FindPrevious matches
 /// only a group whose current ID still equals the stored one.
 /// </summary>
 public const string OutputKey="Packaging.PrintMarks.Output", SourceKey="Packaging.PrintMarks.Sources", InstanceKey="Packaging.PrintMarks.Instance", LayerName="印刷标记";
 public static PrintMarkResult Apply(object application) {
  // A non-Application argument becomes null through the cast and is rejected by ApplyCore's first
  // check. The Enter scope is disposed whether ApplyCore returns or throws.
  using (DocumentOperation.Enter()) return ApplyCore(application as Application);
 }

 /// <summary>
 /// Draws crop marks, pull guides and CMYK patches around the union of the selected curves on the
 /// 印刷标记 layer, groups and tags them, and replaces the group made earlier for the same sources.
 /// Everything runs in one command group, which is undone when any step fails.
 /// </summary>
 static PrintMarkResult ApplyCore(Application app) {
  if(app==null||app.Documents.Count==0)throw new InvalidOperationException("请先打开文档并选中刀版。");
  var selection=app.ActiveSelectionRange;
  if(selection.Count==0)throw new InvalidOperationException("请先选中刀版曲线或群组。");
  // The page is taken from the first selected item, using the 1-based COM index. Collect then
  // throws for any shape on another page.
  var doc=app.ActiveDocument;var page=((IVGShape)selection[1]).Page;var targets=new List<Shape>();
  // Depth 0 means top-level curves are kept even when they carry no dieline role.
  Collect(selection.Cast<Shape>(),targets,new HashSet<int>(),page.Index,0);
  if(targets.Count==0)throw new InvalidOperationException("选区中没有刀版曲线，请选择刀线或整版刀线。");
  // The sources string is the SHA-256 of the sorted StaticIDs, so the same dieline selected in any
  // order finds the marks made for it before.
  string sources;
  // StaticIDs are sorted numerically before hashing, and removing the dashes leaves 64 uppercase
  // hex characters.
  using(var sha=SHA256.Create())sources=BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join(",",targets.Select(s=>s.StaticID).OrderBy(id=>id))))).Replace("-","");
  // The unit is saved for the finally block. The flags tell cleanup whether a command group is
  // open and whether the document was touched.
  var result=new PrintMarkResult();var unit=doc.Unit;bool grouped=false,changed=false;Exception error=null;
  try{
   // This must precede the bounds and path reads, so the layout, StrokeMm and the reported size
   // are all in millimetres.
   doc.Unit=cdrUnit.cdrMillimeter;
   // The box is the union of the target bounds. For example, curves spanning x 10–50 and 30–90
   // give left 10 and right 90.
   var layout=PrintMarkLayout.AroundSelection(new PrintMarkBox(targets.Min(s=>s.LeftX),targets.Min(s=>s.BottomY),targets.Max(s=>s.RightX),targets.Max(s=>s.TopY)),targets.Select(ToPath).ToList());
   var previous=new List<Shape>();FindPrevious(page.Shapes.Cast<Shape>(),sources,previous);
   doc.BeginCommandGroup("角线");grouped=true;
   // changed is set only after the layer exists, so a failure before this point ends the group
   // without undoing anything.
   var layer=page.Layers.Find(LayerName)??page.CreateLayer(LayerName);changed=true;
   foreach(var old in previous)old.Delete();
   var drawn=app.CreateShapeRange();var registration=app.CreateCMYKColor(100,100,100,100);
   // The sheet is an invisible rectangle, so the group spans the reserved range.
   var sheet=layer.CreateRectangle2(layout.OriginX,layout.OriginY-layout.Height,layout.Width,layout.Height);
   sheet.Name="obvelor:sheet:"+layout.Width.ToString("0.##",CultureInfo.InvariantCulture)+"x"+layout.Height.ToString("0.##",CultureInfo.InvariantCulture);sheet.Fill.ApplyNoFill();sheet.Outline.SetNoOutline();drawn.Add(sheet);
   foreach(var line in layout.Lines){
    var shape=layer.CreateCurveSegment(layout.OriginX+line.Start.X,layout.OriginY+line.Start.Y,layout.OriginX+line.End.X,layout.OriginY+line.End.Y);
    // CMYK 100/100/100/100 is registration colour, which prints on every plate.
    shape.Name=(line.IsGuide?"obvelor:dieline-guide:":"obvelor:crop-mark:")+line.Kind;shape.Outline.SetProperties(PrintMarkLayout.StrokeMm,Color:registration);drawn.Add(shape);
    if(line.IsGuide)result.Guides++;else result.CornerLines++;
   }
   foreach(var patch in layout.Patches){
    var shape=layer.CreateRectangle2(layout.OriginX+patch.Bounds.Left,layout.OriginY+patch.Bounds.Bottom,patch.Bounds.Width,patch.Bounds.Height);var cmyk=patch.Cmyk;
    // Channel indexes the letters C, M, Y, K, so Channel 1 with Tone 50 ends the name in "M50".
    shape.Name=(patch.Kind=="solid"?"obvelor:solid:":"obvelor:colorbar:")+patch.Kind+":"+"CMYK".Substring(patch.Channel,1)+patch.Tone;shape.Fill.ApplyUniformFill(app.CreateCMYKColor(cmyk[0],cmyk[1],cmyk[2],cmyk[3]));shape.Outline.SetNoOutline();drawn.Add(shape);
    result.Patches++;
   }
   var group=drawn.Group();group.Name="obvelor:print-marks";
   // InstanceKey can only be written after Group(), because the group's StaticID does not exist
   // until then.
   group.Properties[OutputKey,0]="1";group.Properties[SourceKey,0]=sources;group.Properties[InstanceKey,0]=group.StaticID.ToString(CultureInfo.InvariantCulture);
   // Reselects the original dieline range, so the same selection can be applied again.
   selection.CreateSelection();
   result.Updated=previous.Count>0;result.WidthMm=layout.Width;result.HeightMm=layout.Height;
  }catch(Exception ex){error=ex;}
  finally{
   // The group is closed before Undo(1), so one undo takes back the whole run.
   try{if(grouped)doc.EndCommandGroup();if(error!=null&&changed)doc.Undo(1);}
   catch(Exception ex){error=new InvalidOperationException("角线收尾失败，请检查文档，并使用 Ctrl+Z 撤销本次角线。",ex);}
   finally{doc.Unit=unit;}
  }
  if(error!=null)throw new InvalidOperationException("添加角线失败："+error.Message,error);
  // Refresh errors are ignored because the marks are already in place.
  try{doc.ActiveWindow.Refresh();}catch{}
  return result;
 }

 /// <summary>
 /// The shape's display curve in document units: lines keep two points, curves four.
 /// </summary>
 static PrintMarkPath ToPath(Shape shape){
  var path=new PrintMarkPath();
  foreach(SubPath sub in shape.DisplayCurve.SubPaths)foreach(Segment segment in sub.Segments){
   var start=new PrintMarkPoint(segment.StartNode.PositionX,segment.StartNode.PositionY);var end=new PrintMarkPoint(segment.EndNode.PositionX,segment.EndNode.PositionY);
   // Curve segments store start, first control, second control, end in Bézier order.
   path.Segments.Add(segment.Type==cdrSegmentType.cdrLineSegment?new PrintMarkSegment(false,new[]{start,end}):new PrintMarkSegment(true,new[]{start,new PrintMarkPoint(segment.StartingControlPointX,segment.StartingControlPointY),new PrintMarkPoint(segment.EndingControlPointX,segment.EndingControlPointY),end}));
  }
  return path;
 }

 /// <summary>
 /// Walks the selection recursively. The seen set keyed by StaticID stops a shape from being
 /// counted twice, and nesting deeper than 64 groups aborts.
 /// </summary>
 static void Collect(IEnumerable<Shape> input,List<Shape> targets,HashSet<int> seen,int page,int depth) {
  if(depth>64)throw new InvalidOperationException("刀版编组层级过深，请整理选区后重试。");
  var curves=new List<Shape>();
  foreach(Shape shape in input){
   // Shapes on a master layer are refused the same way as shapes on another page.
   if(((IVGShape)shape).Page.Index!=page||((IVGLayer)((IVGShape)shape).Layer).Master)throw new InvalidOperationException("请在同一页面选择刀版。");
   if(!seen.Add(((IVGShape)shape).StaticID))continue;
   // Skips this service's own output, whether recognised by the tag or by an obvelor name prefix,
   // so old marks never enlarge the box.
   if(((IVGProperties)((IVGShape)shape).Properties).Exists(OutputKey,0)||
    new[]{"obvelor:sheet:","obvelor:crop-mark:","obvelor:dieline-guide:","obvelor:colorbar:","obvelor:solid:"}.Any(prefix=>((IVGShape)shape).Name.StartsWith(prefix,StringComparison.Ordinal)))continue;
   if(((IVGShape)shape).Type==cdrShapeType.cdrGroupShape)Collect(((IVGShape)shape).Shapes.Cast<Shape>(),targets,seen,page,depth+1);
   else { int type=(int)((IVGShape)shape).Type; if(type>=1&&type<=4)curves.Add(shape); }
  }
  // Inside a group, if any curve has a dieline role, only those curves are taken. For example, a
  // group of 3 curves with 2 roled yields 2. Otherwise all of the group's curves are kept.
  var roled=depth>0?curves.Where(s=>DielineInterop.Role(s)!=null).ToList():new System.Collections.Generic.List<Shape>();
  targets.AddRange(roled.Count>0?roled:curves);
 }
 /// <summary>
 /// Tagged shapes are tested but never descended into. Only untagged groups are searched further.
 /// </summary>
 static void FindPrevious(IEnumerable<Shape> shapes,string sources,List<Shape> matches){
  foreach(Shape shape in shapes){
   if(((IVGProperties)((IVGShape)shape).Properties).Exists(OutputKey,0)){
    if(((IVGShape)shape).Type==cdrShapeType.cdrGroupShape&&
     ((IVGProperties)((IVGShape)shape).Properties).Exists(SourceKey,0)&&
     ((IVGProperties)((IVGShape)shape).Properties).Exists(InstanceKey,0)&&
     Convert.ToString(((IVGProperties)((IVGShape)shape).Properties)[SourceKey,0])==sources&&
     Convert.ToString(((IVGProperties)((IVGShape)shape).Properties)[InstanceKey,0])==((IVGShape)shape).StaticID.ToString(CultureInfo.InvariantCulture))matches.Add(shape);
   } else if(((IVGShape)shape).Type==cdrShapeType.cdrGroupShape) FindPrevious(((IVGShape)shape).Shapes.Cast<Shape>(),sources,matches);
  }
 }
}
}
