using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace CdrSpotOutline {
public static partial class PrintMarkService {
 public const string OutputKey="Packaging.PrintMarks.Output", SourceKey="Packaging.PrintMarks.Sources", InstanceKey="Packaging.PrintMarks.Instance", LayerName="印刷标记";
 public static PrintMarkResult Apply(object application) {
  using (DocumentOperation.Enter()) return ApplyCore(application as Application);
 }

 /// <summary>
 /// Walks a selection depth-first into targets. Throws if shapes span pages or sit on a master
 /// layer, or if groups nest deeper than 64.
 /// </summary>
 static void Collect(IEnumerable<Shape> input,List<Shape> targets,HashSet<int> seen,int page,int depth) {
  if(depth>64)throw new InvalidOperationException("刀版编组层级过深，请整理选区后重试。");
  var curves=new List<Shape>();
  foreach(Shape shape in input){
   if(((IVGShape)shape).Page.Index!=page||((IVGLayer)((IVGShape)shape).Layer).Master)throw new InvalidOperationException("请在同一页面选择刀版。");
   // StaticID dedupe keeps a shape reached twice from being collected twice.
   if(!seen.Add(((IVGShape)shape).StaticID))continue;
   // Our own output and named mark shapes are never collected.
   if(((IVGProperties)((IVGShape)shape).Properties).Exists(OutputKey,0)||
    new[]{"obvelor:sheet:","obvelor:crop-mark:","obvelor:dieline-guide:","obvelor:colorbar:","obvelor:solid:"}.Any(prefix=>((IVGShape)shape).Name.StartsWith(prefix,StringComparison.Ordinal)))continue;
   if(((IVGShape)shape).Type==cdrShapeType.cdrGroupShape)Collect(((IVGShape)shape).Shapes.Cast<Shape>(),targets,seen,page,depth+1);
   else { int type=(int)((IVGShape)shape).Type; if(type>=1&&type<=4)curves.Add(shape); }
  }
  // Inside a group, curves with a dieline role win over the rest; if none has one, all curves are
  // kept. Top-level curves are always all kept.
  var roled=depth>0?curves.Where(s=>DielineInterop.Role(s)!=null).ToList():new System.Collections.Generic.List<Shape>();
  targets.AddRange(roled.Count>0?roled:curves);
 }
 /// <summary>
 /// Matches earlier output groups for this source string. An output group whose stored instance
 /// differs from its own StaticID is not matched.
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
