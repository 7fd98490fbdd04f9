/*
 * Converts dieline labels into curve shapes and keeps closed window shapes drawn on a generated
 * dieline in step with its 3D preview model. A window is a direct child of a dieline root that
 * carries a JSON record under WindowProperty naming its piece and face. ApplyDocumentWindows reads
 * each window back through the inverse preview placement and adds it as a ring on a copied model.
 * When parameters change, RegenerateWindows rescales each window from the old face bounds to the
 * new ones and redraws it as a cut curve. SelectedWindowShape and WindowSelectionRoot check the
 * user's selection and find the one dieline it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;

namespace Rensarel.ParametricDieline;
public sealed partial class CorelHost : global::ParametricDieline.IPreparedDocumentHost {
  Shape DielineCurveLabel(Layer layer,double left,double top,string content,string name,float size,double maxWidth=double.PositiveInfinity){
    var label=layer.CreateArtisticText(left,top,content,cdrTextLanguage.cdrLanguageNone,cdrTextCharSet.cdrCharSetMixed,"Microsoft YaHei",size,cdrTriState.cdrUndefined,cdrTriState.cdrUndefined,cdrFontLine.cdrMixedFontLine,cdrAlignment.cdrMixedAlignment);
    // Shrinks the font by the ratio of allowed to measured width, assuming width grows linearly
    // with size: size 9, width 120 and maxWidth 80 give 9*80/120 = 6. The default infinite
    // maxWidth never triggers this.
    if(label.SizeWidth>maxWidth)label.Text.Story.Size=(float)(size*maxWidth/label.SizeWidth);
    // Read before conversion, because a curve has no text story; the stored size lets a later
    // refresh start from the shrunk size.
    float finalSize=label.Text.Story.Size;
    label.ConvertToCurves();
    if(label.Type==cdrShapeType.cdrGroupShape)label=label.UngroupAllEx().Combine();
    Need(label.Type==cdrShapeType.cdrCurveShape,"文字转曲未完成，请检查字体后重试。");
    label.Name=name;label.Properties["Rensarel.Helper",0]="label";label.Properties[LabelContent,0]=content;label.Properties[LabelSize,0]=finalSize;label.Fill.ApplyUniformFill(App.CreateCMYKColor(0,0,0,100));label.Outline.SetNoOutline();return label;}
  /// <summary>
  /// Builds a temporary label at the old centre and bottom, no wider than the cut bounds and at
  /// least 1 wide. Its curve is copied into the existing shape, so that shape keeps its name and
  /// identity. A label with no stored size falls back to size 9.
  /// </summary>
  void RefreshDimensionLabel(Shape label,Dictionary<string,object?> geometry){string caption=DielineSizeCaption(geometry);double cx=label.CenterX,bottom=label.BottomY;float size=label.Properties.Exists(LabelSize,0)?Convert.ToSingle(label.Properties[LabelSize,0]):9;double[]cut=Bounds(geometry,"cut");Shape replacement=DielineCurveLabel(label.Layer,cx,bottom,caption,label.Name,size,Math.Max(1,cut[2]-cut[0]));
    // CopyAssign can move the extents, so the centre X and bottom are set again afterwards. The
    // finally block deletes the temporary label even when the check fails.
    try{if(label.Type==cdrShapeType.cdrTextShape)label.ConvertToCurves();Need(label.Type==cdrShapeType.cdrCurveShape,"尺寸标注已改变，请按当前参数重新生成。");label.Curve.CopyAssign(replacement.Curve);label.CenterX=cx;label.BottomY=bottom;label.Properties[LabelContent,0]=caption;label.Properties[LabelSize,0]=replacement.Properties[LabelSize,0];}
    finally{replacement.Delete();}}
  static Shape[]WindowShapes(Shape root)=>root.Shapes.Cast<Shape>().Where(s=>s.Properties.Exists(WindowProperty,0)).ToArray();
  Dictionary<string,object?> WindowRecord(Shape shape)=>Obj(Json.DeserializeObject(Convert.ToString(shape.Properties[WindowProperty,0])));
  /// <summary>
  /// Each node becomes an anchor "a", an incoming handle "l" from the previous segment's ending
  /// control point and an outgoing handle "r" from this segment's starting control point. On
  /// straight segments a handle falls onto its anchor. The inverse placement maps document
  /// coordinates back to model space, and the subpath collection is 1-based.
  /// </summary>
  static Dictionary<string,object?>ReadWindowPath(Shape shape,Preview3DPlacement placement){
    Need(shape.Type is cdrShapeType.cdrCurveShape or cdrShapeType.cdrRectangleShape or cdrShapeType.cdrEllipseShape or cdrShapeType.cdrPolygonShape,"请选择一个闭合矢量窗形。");
    var paths=shape.DisplayCurve.SubPaths;Need(paths.Count==1&&paths[1].Closed,"每个窗形需要一条闭合轮廓；多个窗请分别添加。");
    var segments=paths[1].Segments.Cast<Segment>().ToArray();Need(segments.Length>0,"窗形缺少曲线节点。");
    Preview3DPlacement inverse=new(placement.Inverse);var points=new Dictionary<string,object?>[segments.Length];
    for(int i=0;i<points.Length;i++){
      // The previous segment wraps around: with 4 segments, node 0 takes its incoming handle from
      // segment 3.
      var seg=segments[i];var before=segments[(i+points.Length-1)%points.Length];
      double[]a=inverse.Apply(seg.StartNode.PositionX,seg.StartNode.PositionY);
      points[i]=new(){["a"]=a,["l"]=before.Type==cdrSegmentType.cdrCurveSegment?inverse.Apply(before.EndingControlPointX,before.EndingControlPointY):a,["r"]=seg.Type==cdrSegmentType.cdrCurveSegment?inverse.Apply(seg.StartingControlPointX,seg.StartingControlPointY):a};
    }
    return new(){["closed"]=true,["points"]=points};
  }
  /// <summary>
  /// The model and each face dictionary are copied one level deep, so adding rings changes the
  /// copy's faces and not those of source.
  /// </summary>
  static Dictionary<string,object?>WindowModelCopy(Dictionary<string,object?>model)=>new(model){["faces"]=Arr(model["faces"]).Select(f=>new Dictionary<string,object?>(Obj(f))).ToArray()};
  Dictionary<string,object?>ApplyDocumentWindows(Shape root,Dictionary<string,object?>source,Preview3DPlacement placement){
    var windows=new Dictionary<string,object?>();var model=WindowModelCopy(source);
    // Windows saved for a different piece are skipped, so each model receives only its own.
    foreach(var shape in WindowShapes(root)){var saved=WindowRecord(shape);if(S(saved,"piece","")!=S(model,"sourcePiece",""))continue;
      var path=ReadWindowPath(shape,placement);Preview3DModel.AddWindowRing(model,S(saved,"face",""),Preview3DModel.WindowRing(path));
      windows[shape.StaticID.ToString()]=new Dictionary<string,object?>{["face"]=saved["face"],["path"]=path};
    }
    if(windows.Count>0)model["windowHash"]=Preview3DModel.Fingerprint(windows);
    return model;
  }
  /// <summary>
  /// Assemblies give one model per component, each tagged with its sourcePiece; any other geometry
  /// gives a single window part.
  /// </summary>
  static Dictionary<string,object?>[]WindowModels(Dictionary<string,object?>geometry)=>geometry.ContainsKey("rigidBox")||geometry.ContainsKey("displayPieces")?
    Arr(Preview3DModel.BuildSheetAssembly(geometry,"window-layout")["components"]).Select(c=>Obj(Obj(c)["model"])).ToArray()
    :new[]{Preview3DModel.BuildWindowPart(geometry)};
  void RegenerateWindows(Document doc,Shape? root,Dictionary<string,object?>geometry,Layer layer,double x,double y,ShapeRange members){
    if(root==null)return;var shapes=WindowShapes(root);if(shapes.Length==0)return;
    var state=Read(root);var oldGeometry=Obj(state["geometry"]);
    // Old face bounds come from the stored geometry the windows were drawn against; stored
    // assembly geometry is preferred when present.
    var oldModels=WindowModels(state.ContainsKey("assemblyGeometry")?Obj(state["assemblyGeometry"]):oldGeometry);
    var newModels=WindowModels(geometry);var placement=RegisteredPreviewPlacement(root,oldGeometry);
    foreach(var shape in shapes){
      var saved=WindowRecord(shape);string piece=S(saved,"piece","");string id=S(saved,"face","");
      // Single throws when no model, or more than one, matches the piece.
      var before=oldModels.Single(p=>S(p,"sourcePiece","")==piece);var after=newModels.Single(p=>S(p,"sourcePiece","")==piece);
      Dictionary<string,object?>? Face(Dictionary<string,object?> model)=>Arr(model["faces"]).Select(f=>Obj(f)).FirstOrDefault(f=>S(f,"id","")==id);
      var faceBefore=Face(before);
      var faceAfter=Face(after);
      Need(faceBefore!=null&&faceAfter!=null&&S(faceAfter,"role","")==S(faceBefore,"role",""),"当前参数改变了开窗的所属盒面，请先调整窗形。");
      var b=Preview3DModel.WindowBounds(Preview3DModel.WindowContours(faceBefore)[0]);var a=Preview3DModel.WindowBounds(Preview3DModel.WindowContours(faceAfter)[0]);
      // Gives the ratio of new to old face extent, or 1 when the old extent is zero. Old width 100
      // and new width 150 give 1.5, so a point 20 right of the old left edge maps to 30 right of
      // the new one.
      double Scale(int axis,string name)=>b[axis+2]==b[axis]?1:(a[axis+2]-a[axis])/(b[axis+2]-b[axis]);
      double scaleX=Scale(0,"horizontal"),scaleY=Scale(1,"vertical");
      double[]Map(double wx,double wy)=>new[]{a[0]+(wx-b[0])*scaleX,a[1]+(wy-b[1])*scaleY};
      var mapped=Preview3DModel.MapWindow(ReadWindowPath(shape,placement),Map);Preview3DModel.AddWindowRing(after,id,Preview3DModel.WindowRing(mapped));
      // The mapped path is drawn with the CutContour spot colour and given the old name and saved
      // record, so the next regeneration finds it again.
      var rebuilt=Curves(doc,layer,new(){["cut"]=new[]{mapped}},"cut",x,y,Spot("CutContour"));
      rebuilt.Name=shape.Name;rebuilt.Properties["Rensarel.Helper",0]="window";rebuilt.Properties[WindowProperty,0]=Json.Serialize(saved);
      members.Add(rebuilt);
    }
  }
  /// <summary>
  /// Requires exactly one selected shape that is not already a window, helper, artwork or dieline
  /// root, and that has no helper group among its ancestors.
  /// </summary>
  Shape SelectedWindowShape(){
    Need(App.ActiveSelectionRange.Count==1,"请先在 CorelDRAW 中选中一个要开窗的闭合图形。");
    var shape=App.ActiveSelectionRange[1];
    Need(!shape.Properties.Exists(WindowProperty,0),"这个图形已经开窗。请选中下一个窗形。");
    Need(!shape.Properties.Exists("Rensarel.Helper",0)&&!shape.Properties.Exists(ArtworkOwner,0)&&Read(shape)==null,"请选中画在盒面上的窗形。");
    for(Shape? p=shape.ParentGroup;p!=null;p=p.ParentGroup)Need(!p.Properties.Exists("Rensarel.Helper",0),"请选中画在盒面上的窗形。");
    return shape;
  }
  /// <summary>
  /// An artwork owner wins. Otherwise exactly one dieline root's bounding box must fully contain
  /// the shape's box.
  /// </summary>
  Shape WindowSelectionRoot(Document doc,Shape shape){
    var owner=ArtworkRoot(doc,shape);if(owner!=null)return owner;
    double left=shape.LeftX,right=shape.RightX,bottom=shape.BottomY,top=shape.TopY;
    var hits=Roots(doc).Where(root=>root.LeftX<=left&&root.RightX>=right&&root.BottomY<=bottom&&root.TopY>=top).ToArray();
    Need(hits.Length>0,"请把窗形完整放在已生成刀版的一个盒面内，再点击开窗。");
    Need(hits.Length==1,"这里有多张刀版重叠。请选中目标刀版打开 3D 预览，再选中窗形开窗。");
    return hits[0];
  }
}
