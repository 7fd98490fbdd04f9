/*
 * Exports dieline artwork as PNG data URLs, dispatches the string-named operations sent to the
 * CorelDRAW host, and ties face-colour shapes back to the dieline root they belong to. Invoke is
 * the single entry point: it routes each method name to a handler and keeps the chosen dieline in
 * the shared selected and selectedDoc fields between calls. Faces are linked to roots by an owner
 * property, and by a geometry fingerprint taken relative to the root's origin when several copies
 * share an owner. Every method that switches the document unit, selection or helper visibility
 * restores it in a finally block.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Corel.Interop.VGCore;
using ParametricDieline;

namespace Rensarel.ParametricDieline
{
  public sealed partial class CorelHost : IPreparedDocumentHost
  {
    /// <summary>
    /// Counts a shape when its bounds overlap the rectangle, touching edges included; a shape is
    /// skipped only when it lies wholly to one side.
    /// </summary>
    bool HasArtwork(Shapes shapes,double x,double y,double w,double h)
    {
      foreach(Shape shape in shapes)
        if(shape.Visible&&shape.Layer.Visible&&!(shape.RightX<x)&&!(shape.LeftX>x+w)&&!(shape.TopY<y)&&!(shape.BottomY>y+h)){
          // A group counts only if some child overlaps, so a group whose children sit at opposite
          // corners outside the rectangle adds nothing.
          if(shape.Type==cdrShapeType.cdrGroupShape){if(!HasArtwork(shape.Shapes,x,y,w,h))continue;}
          return true;
        }
      return false;
    }
    /// <summary>
    /// Flattens overlapping shapes into output. Helper-tagged shapes are dropped, except
    /// "rigid-piece" helpers, which are searched by recursion. Groups that carry a Read record are
    /// opened so each child is judged alone, and every other shape is added whole.
    /// </summary>
    void CollectPreviewArtwork(Shapes shapes,ShapeRange output,double x,double y,double w,double h)
    {
      foreach(Shape shape in shapes){
        if(!(shape.Visible&&shape.Layer.Visible)||shape.RightX<x||shape.LeftX>x+w||shape.TopY<y||shape.BottomY>y+h)continue;
        if(shape.Properties.Exists("Rensarel.Helper",0))
          if(Convert.ToString(shape.Properties["Rensarel.Helper",0])=="rigid-piece")CollectPreviewArtwork(shape.Shapes,output,x,y,w,h);
          else continue;
        else if(Read(shape)!=null&&shape.Type==cdrShapeType.cdrGroupShape)CollectPreviewArtwork(shape.Shapes,output,x,y,w,h);
        else output.Add(shape);
      }
    }
    /// <summary>
    /// Builds a fully transparent PNG: the zeroed Pbgra32 buffer has alpha 0 everywhere. For
    /// example, 10×5 pixels give a stride of 40 and 200 zero bytes.
    /// </summary>
    static string BlankPng(int width,int height)
    {
      var source=BitmapSource.Create(width,height,96,96,System.Windows.Media.PixelFormats.Pbgra32,null,new byte[width*height*4],width*4);
      var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(source));
      using(var stream=new MemoryStream()){encoder.Save(stream);return "data:image/png;base64,"+Convert.ToBase64String(stream.ToArray());}
    }
    /// <summary>
    /// Exports the artwork under a rectangle as a PNG data URL on the 3D capture grid.
    /// options["bounds"] {minX, minY, width, height} gives the rectangle (a geometry's own bounds
    /// array is its cut bounds), in document millimetres
    /// with "documentCoordinates", else in model millimetres placed at the current dieline's
    /// origin; without bounds the cut bounds of the geometry are used. With artworkOnly the
    /// dieline lines stay out of the picture; root's own helpers are hidden meanwhile. No artwork
    /// in the rectangle gives a transparent PNG of the same size.
    /// </summary>
    string Export(Dictionary<string,object> options,bool artworkOnly,Shape root)
    {
      // The unit, selection and hidden helpers are captured here so the finally block can put them
      // back whatever path returns.
      var document=Doc();var oldUnit=document.Unit;var selection=App.ActiveSelectionRange;var hidden=new List<Shape>();
      // The name is a random GUID, so concurrent exports do not collide in TempRoot.
      var file=Path.Combine(TempRoot,Guid.NewGuid().ToString("N")+".png");
      try
      {
        // Bounds, origins and shape coordinates below are all read in millimetres.
        document.Unit=cdrUnit.cdrMillimeter;
        double x,y,w,h;
        // Bounds(options,"cut") gives [minX,minY,maxX,maxY]; for example, [0,0,200,150] yields
        // w=200 and h=150.
        if(options.ContainsKey("bounds")&&options["bounds"] is Dictionary<string,object>){var b=Obj(options["bounds"]);x=Num(b,"minX");y=Num(b,"minY");w=Num(b,"width");h=Num(b,"height");}
        else{var b=Bounds(options,"cut");x=b[0];y=b[1];w=b[2]-b[0];h=b[3]-b[1];}
        // Model coordinates are shifted by the current dieline's artwork origin, so the rectangle
        // lands on that dieline in the document.
        if(!(options.ContainsKey("documentCoordinates")&&Convert.ToBoolean(options["documentCoordinates"]))){var current=Current(document);var origin=ArtworkOrigin(current,Obj(Read(current)["geometry"]));x+=origin[0];y+=origin[1];}
        // grid[1] and grid[2] are the pixel width and height, and grid[0] is passed as the export
        // resolution in both axes.
        var grid=Preview3DTransport.CaptureGrid(w,h,"high");
        // Helpers collected into hidden are made visible again in finally.
        if(root!=null)HidePreviewHelpers(root.Shapes,hidden);
        var page=document.ActivePage;
        // Returns early before the selection changes; finally still restores everything else.
        if(!HasArtwork(page.Shapes,x,y,w,h))return BlankPng(grid[1],grid[2]);
        var range=App.CreateShapeRange();
        if(artworkOnly)CollectPreviewArtwork(page.Shapes,range,x,y,w,h);
        else foreach(Shape shape in page.Shapes)if(shape.Visible&&shape.Layer.Visible&&!(shape.RightX<x||shape.LeftX>x+w||shape.TopY<y||shape.BottomY>y+h))range.Add(shape);
        // With artworkOnly, the range can still be empty when only helpers overlapped, which also
        // gives a blank image.
        if(range.Count==0)return BlankPng(grid[1],grid[2]);
        // The export range is the selection, so this selection decides what is drawn, and the
        // rectangle passed last crops it.
        range.CreateSelection();
        // Finish runs the export; the transparent-background flag is set, so empty areas stay
        // clear.
        document.ExportBitmap(file,cdrFilter.cdrPNG,cdrExportRange.cdrSelection,cdrImageType.cdrRGBColorImage,grid[1],grid[2],grid[0],grid[0],cdrAntiAliasingType.cdrNormalAntiAliasing,false,true,false,false,cdrCompressionType.cdrCompressionNone,App.CreateStructPaletteOptions(),App.CreateRect(x,y,w,h)).Finish();
        return "data:image/png;base64,"+Convert.ToBase64String(File.ReadAllBytes(file));
      }
      finally
      {
        // The nested finally deletes the temp file even if restoring fails; an IOException on
        // delete is ignored so it cannot hide the result.
        try{foreach(var shape in hidden)shape.Visible=true;document.Unit=oldUnit;selection.CreateSelection();}
        finally{try{File.Delete(file);}catch(IOException){}}
      }
    }
    /// <summary>
    /// Order matters: version, 3D preview, window and cloud calls run before the generation-license
    /// check, and all later methods run after it. An unmatched name throws.
    /// </summary>
    public object Invoke(string method,object[] args,Dictionary<string,object> geometry)
    {
      if(method=="getDieline3DPreviewVersion")return typeof(CorelHost).Assembly.GetName().Version.ToString(3);
      if(method=="getDieline3DPreview")return GetDieline3DPreview(args);
      if(method=="previewDielineWindow"||method=="addDielineWindow")return DielineWindow(args,method=="addDielineWindow");
      if(method.StartsWith("cloud",StringComparison.Ordinal))return CloudOperation(method,args);
      if(!generationAuthorized&&RequiresGenerationLicense(method))RulesClient.RequireGeneration();
      if(method=="prepareDielineArtwork")return PrepareDielineArtwork();
      if(method=="setDielineArtworkLocked")return SetDielineArtworkLocked(Convert.ToBoolean(args[0]));
      if(method=="readParametricSelection"){var document=Doc();var template=SelectedTemplate(document);return Json.Serialize(PreviewRecord(document,template));}
      // With one selected shape, a parametric template root is looked for first through
      // ArtworkRoot, which also resolves face shapes, then up the parent groups. Otherwise the
      // selection is analysed as a master.
      if(method=="readDielineSelection"){var doc=Doc();Need(App.ActiveSelectionRange.Count>0,"请在 CDR 中选择完整刀版的矢量刀线和压痕线，再点击读取。");
        if(App.ActiveSelectionRange.Count==1)
        {
          var root=ArtworkRoot(doc,doc.ActiveShape);
          if(root!=null&&S(Obj(Read(root)["geometry"]),"type")=="parametricTemplate")return new Dictionary<string,object>{{"kind","templateSnapshot"},{"record",PreviewRecord(doc,root)}};
        }
        if(App.ActiveSelectionRange.Count==1)
          for(Shape current=doc.ActiveShape;current!=null;current=current.ParentGroup)
          {
            var data=Read(current);
            if(data!=null&&S(Obj(data["geometry"]),"type")=="parametricTemplate")return new Dictionary<string,object>{{"kind","templateSnapshot"},{"record",PreviewRecord(doc,current)}};
          }
        return AnalyzeMasterSelection();}
      if(new[]{"deleteParametricTemplate","listDeletedParametricTemplates","restoreParametricTemplate","newParametricTemplate","listParametricTemplates","loadParametricTemplate","getParametricThumbnail","saveParametricTemplate","previewParametricTemplate","previewLidBase","generateLidBase","previewBoxAssembly","generateBoxAssembly","verifyParametricTemplate","importParametricDetail","parametricTemplateVersions","generateParametricTemplate","updateParametricTemplate","generateParametricSnapshot","updateParametricSnapshot","fetchRemoteTemplateLibrary","importRemoteTemplate"}.Contains(method))return TemplateOperation(method,args);
      if(new[]{"listBoxRules","newBoxRule","loadBoxRule","boxRuleVersions","saveBoxRule","verifyBoxRule","previewBoxRule","rebindBoxRule","generateBoxRule","updateBoxRule","updateBoxSnapshot","generateBoxSnapshot"}.Contains(method))return RuleOperation(method,args);
      if(method=="importMasterSelection")return ImportMasterSelection();
      if(method=="analyzeMasterSelection")return AnalyzeMasterSelection();
      if(method=="recognizeImportedTemplate")return TemplateEngine.RecognizeImportedTemplate(Obj(args[0]));
      if(method=="applyImportedRecognition")return TemplateEngine.ApplyImportedRecognition(Obj(args[0]),Obj(args[1]));
      if(method=="newExtensionTemplate")return TemplateEngine.NewExtensionTemplate(Obj(args[0]));
      if(method=="addTopLockExtension")return TemplateEngine.AddTopLockExtension(Obj(args[0]));
      if(method=="newImportedTemplate")return TemplateEngine.NewImportedTemplate(Obj(args[0]));
      if(method=="analyzeMasterData")return TemplateEngine.AnalyzeSelection(Obj(args[0]));
      if(method=="listMasters")return ListMasters();
      if(method=="loadMaster")return LoadMaster(Convert.ToString(args[0]));
      if(method=="saveMaster")return SaveMaster(Obj(args[0]));
      // The revision in args[1] must equal the stored master's, so generating from a stale copy
      // asks for a reload.
      if(method=="generateMaster"){var stored=LoadMaster(Convert.ToString(args[0]));Need(args.Length>1&&Num(stored,"revision")==N(args[1]),"母版已有新版本，请重新载入后生成");return Generate(MasterGeometry(stored),false);}
      // Template and master geometries can only be generated through their own library operations,
      // not through generate or updateCurrent.
      if((method=="generate"||method=="updateCurrent")&&new[]{"customMaster","parametricMaster","parametricTemplate"}.Contains(S(geometry,"type")))throw new InvalidOperationException("请从母版库或我的盒型生成刀版。");
      if(method=="getVersion")return "1.2.2";
      if(method=="ping")return EnsureApp().Version;
      if(method=="generate" || method=="updateCurrent")return Generate(geometry,method=="updateCurrent");
      if(method=="listDielines")
      {
        // The reply is "OK|selected|key1|key2…", and "OK||" when no document is open. Switching
        // documents clears the remembered selection.
        EnsureApp();if(App.Documents.Count==0)return "OK||";var doc=Doc();var ds=Roots(doc);
        if(selectedDoc!=doc){selectedDoc=doc;selected="";}
        // A remembered key that no longer exists falls back to the first root, or to "" when there
        // are none.
        if(!ds.Any(s=>Key(s)==selected))selected=ds.Count>0?Key(ds[0]):"";
        return "OK|"+Enc(selected)+"|"+String.Join("|",ds.Select(s=>Enc(Key(s))));
      }
      // The current dieline is resolved for every remaining method; selectDieline replaces it with
      // the root matching the decoded key.
      var currentDocument=Doc();var shape=Current(currentDocument);
      if(method=="selectDieline"){selected=Dec(Convert.ToString(args[0]));shape=Roots(currentDocument).FirstOrDefault(s=>Key(s)==selected);if(shape==null)throw new InvalidOperationException("目标刀模已删除");shape.CreateSelection();return "OK|"+Enc(selected);}
      if(method=="getCurrentDielineParameters")return Parameters(shape);
      if(method=="getCurrentDielineData")return Json.Serialize(PreviewRecord(currentDocument,shape));
      if(method=="renameCurrentDieline")
      {
        // The pipe is refused because replies use it as the field separator.
        var name=Dec(Convert.ToString(args[0])).Trim();if(name.Length==0||name.Length>60||name.Contains("|"))throw new ArgumentException("刀模名称应为 1–60 字，不能含竖线");
        // The command group makes the rename a single undo step, and selected is recomputed from
        // the renamed shape.
        currentDocument.BeginCommandGroup("重命名新运刀版生成");try{shape.Name=name;selected=Key(shape);}finally{currentDocument.EndCommandGroup();}
        return "OK|"+Enc(selected);
      }
      if(method=="syncCurrentDielineMeasuredMetadata")return SyncMeasured(currentDocument,shape);
      // An args[0] of 4 requests artwork only; with a null root no helpers are hidden.
      if(method=="exportPreview")return Export(geometry,args.Length>0&&N(args[0])==4,null);
      if(method=="keepDielinesOnTop"){shape.OrderToFront();return "OK";}
      throw new InvalidOperationException("未知 CDR 操作："+method);
    }
    /// <summary>
    /// Prefers a normal, non-master layer named 图层1 or Layer1 (spaces ignored), otherwise the one
    /// with the highest Index. It must be visible and editable.
    /// </summary>
    Layer DefaultDielineLayer(Document document)
    {
      var layers=((IEnumerable)document.ActivePage.Layers).Cast<Layer>().Where(item=>!item.Master&&!item.IsSpecialLayer).ToArray();
      var layer=layers.FirstOrDefault(item=>new[]{"图层1","Layer1"}.Contains(item.Name.Replace(" ", "")));
      if(layer==null)layer=layers.OrderByDescending(item=>item.Index).FirstOrDefault();
      Need(layer!=null,"当前页面需要一个普通图层，请先在 CDR 中设置默认图层。");
      Need(layer.Editable&&layer.Visible,"请先在 CDR 中显示并解锁默认图层“"+layer.Name+"”。");
      return layer;
    }
    /// <summary>
    /// Copies made by the artwork step carry the owner of their source, so a root and its copies
    /// share one family. A root without artwork data is its own family by StaticID.
    /// </summary>
    string ArtworkFamily(Shape root)
    {
      var data=Read(root);
      if(!data.ContainsKey("artwork"))return root.StaticID.ToString();
      return S(Obj(data["artwork"]),"owner",root.StaticID.ToString());
    }
    /// <summary>
    /// A face belongs to a root when its stored stamp equals a fingerprint taken against that
    /// root's origin; this holds only while face and dieline have moved together.
    /// </summary>
    bool ArtworkMatches(Shape face,Shape root)
    {
      var origin=ArtworkOrigin(root,Obj(Read(root)["geometry"]));
      return face.Type==cdrShapeType.cdrCurveShape&&face.Properties.Exists(ArtworkStamp,0)&&Convert.ToString(face.Properties[ArtworkStamp,0])==ArtworkFingerprint(face,origin[0],origin[1]);
    }
    /// <summary>
    /// Walks up ParentGroup. The first shape with a record is returned. A face with an owner
    /// property is resolved among the roots of that family: a lone candidate is returned directly,
    /// otherwise exactly one fingerprint match is required.
    /// </summary>
    Shape ArtworkRoot(Document document,Shape shape)
    {
      while(shape!=null)
      {
        if(Read(shape)!=null)return shape;
        if(shape.Properties.Exists(ArtworkOwner,0))
        {
          var owner=Convert.ToString(shape.Properties[ArtworkOwner,0]);
          var candidates=Roots(document).Where(root=>ArtworkFamily(root)==owner).ToArray();
          if(candidates.Length==1)return candidates[0];
          // The switch to millimetres is needed because fingerprints compare coordinates in
          // millimetres.
          var oldUnit=document.Unit;
          try
          {
            document.Unit=cdrUnit.cdrMillimeter;
            var matches=candidates.Where(root=>ArtworkMatches(shape,root)).ToArray();
            Need(matches.Length==1,"盒面底色与刀版副本的位置对应不明确，请解锁并直接选中对应刀版。");
            return matches[0];
          }
          finally{document.Unit=oldUnit;}
        }
        shape=shape.ParentGroup;
      }
      return null;
    }
    /// <summary>
    /// The selected root must have the InstanceKey given by token. Without a selection, exactly one
    /// parametric template root with artwork and that key must exist.
    /// </summary>
    Shape TemplateTarget(Document document,string token)
    {
      var root=ArtworkRoot(document,document.ActiveShape);
      if(root!=null){Need(InstanceKey(root,Read(root))==token,"选中刀版已变化，请重新读取。");return root;}
      var matches=Roots(document).Where(shape=>{var data=Read(shape);return data.ContainsKey("artwork")&&S(Obj(data["geometry"]),"type")=="parametricTemplate"&&InstanceKey(shape,data)==token;}).ToArray();
      Need(matches.Length==1,"请重新读取要更新的刀版。");
      return matches[0];
    }
    /// <summary>
    /// Finds faces anywhere on the page, including inside groups, that carry the root's owner. When
    /// several roots share the owner, each face must match exactly one root by fingerprint, and
    /// only those matching this root are kept.
    /// </summary>
    List<Shape> ArtworkShapes(Document document,Shape root)
    {
      var owner=ArtworkFamily(root);
      var candidates=Roots(document).Where(candidate=>ArtworkFamily(candidate)==owner).ToArray();var faces=Walk(document.ActivePage.Shapes).Where(shape=>shape.Properties.Exists(ArtworkOwner,0)&&Convert.ToString(shape.Properties[ArtworkOwner,0])==owner).ToList();
      if(candidates.Length==1)return faces;
      return faces.Where(face=>{var matches=candidates.Where(candidate=>ArtworkMatches(face,candidate)).ToArray();Need(matches.Length==1,"复制刀版与底色的位置对应不明确，请将整套内容一同移动后再更新。");return matches[0].StaticID==root.StaticID;}).ToList();
    }
    /// <summary>
    /// Rigid boxes use BookOrigin. Otherwise the origin comes from the first child whose name
    /// contains DIE_CUT together with the geometry's cut bounds.
    /// </summary>
    double[] ArtworkOrigin(Shape root,Dictionary<string,object> geometry)
    {
      if(geometry.ContainsKey("rigidBox"))return BookOrigin(root,geometry);
      var cutShape=root.Shapes.Cast<Shape>().First(shape=>shape.Name.Contains("DIE_CUT"));
      var cut=Bounds(geometry,"cut");
      return ProcessOrigin(cutShape,cut);
    }
    /// <summary>
    /// Records each subpath's closed flag and its segment coordinates relative to the origin,
    /// rounded to 4 decimals; even indexes are X and odd ones Y. For example, a node at
    /// (105.25,60.5) with origin (100,50) becomes (5.25,10.5), so moving face and dieline together
    /// leaves it unchanged.
    /// </summary>
    string ArtworkFingerprint(Shape shape,double originX,double originY)
    {
      var parts=new List<object>();
      foreach(SubPath path in shape.Curve.SubPaths){
        var nodes=new List<object>();
        foreach(Segment segment in path.Segments){
          var values=new[]{segment.StartNode.PositionX,segment.StartNode.PositionY,segment.EndNode.PositionX,segment.EndNode.PositionY};
          // Curve segments add their two control points, so reshaping a curve changes the
          // fingerprint even when the nodes stay put.
          if(segment.Type==cdrSegmentType.cdrCurveSegment)values=values.Concat(new[]{segment.StartingControlPointX,segment.StartingControlPointY,segment.EndingControlPointX,segment.EndingControlPointY}).ToArray();
          nodes.Add(values.Select((value,index)=>Math.Round(value-(index%2==0?originX:originY),4)).ToArray());
        }
        parts.Add(new{closed=path.Closed,segments=nodes});
      }
      return Json.Serialize(parts);
    }
    /// <summary>
    /// Returns an empty state when there is no root or no faces. Each face must be an ungrouped,
    /// unlocked curve on an editable layer, hold no PowerClip, have a unique face key and an
    /// unchanged fingerprint; the first violation stops capture.
    /// </summary>
    ArtworkState CaptureArtwork(Document document,Shape root,Dictionary<string,object> geometry)
    {
      var state=new ArtworkState();if(root==null)return state;state.Shapes=ArtworkShapes(document,root);if(state.Shapes.Count==0)return state;
      var origin=ArtworkOrigin(root,geometry);
      foreach(var shape in state.Shapes){
        Need(shape.Type==cdrShapeType.cdrCurveShape&&!shape.Locked&&shape.Layer.Editable,"盒面底色已转换或锁定，请先解锁底色，或按新尺寸生成副本。");
        Need(shape.ParentGroup==null,"盒面底色已编组，请先取消底色所在编组，或按新尺寸生成副本。");
        Need(shape.PowerClip==null,"盒面底色包含容器内容，请按新尺寸生成副本并调整设计稿。");
        var face=Convert.ToString(shape.Properties[ArtworkFace,0]);Need(!state.Fills.ContainsKey(face),"盒面底色已有重复副本，请按新尺寸生成独立刀版。");
        Need(shape.Properties.Exists(ArtworkStamp,0)&&Convert.ToString(shape.Properties[ArtworkStamp,0])==ArtworkFingerprint(shape,origin[0],origin[1]),"盒面底色已移动、缩放或编辑节点，请将刀线和底色一同定位，或按新尺寸生成副本。");
        // The fill is copied keyed by face name, so it can be applied to the matching face after
        // regeneration.
        state.Fills.Add(face,shape.Fill.GetCopy());
      }
      return state;
    }
  }
}
