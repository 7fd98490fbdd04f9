/*
 * Renders a rectangle of a CorelDRAW page, or only the given shapes, as SVG and returns it either
 * as a base64 data URI or as whatever PlatePreviewResources.Save returns. RenderResource requires
 * the source document to be active and records the active page, selection, Optimization and
 * EventsEnabled. It then exports into a fresh temp folder and loads the SVG. EmbedBitmapPreviews
 * swaps in PNGs for matching bitmaps, script elements and event attributes are dropped, and file
 * hrefs are inlined. Nested finally blocks restore the recorded state and delete the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using Corel.Interop.VGCore;
namespace CdrSpotOutline{
internal static class PlateVectorPreview{
 static void EmbedBitmapPreviews(dynamic app,dynamic doc,dynamic page,PlatePreviewFrame frame,dynamic range,XDocument svg,string directory){
  // Depth-first walk: shapes with Type 5 are collected, Type 7 shapes recurse into their Shapes,
  // and any shape with a PowerClip also recurses into the clipped contents; COM collections are
  // indexed from 1.
  var bitmaps=new List<object>();Action<object> visit=null;visit=value=>{dynamic a=value;if((int)a.Type==5){bitmaps.Add(value);return;}if((int)a.Type==7){dynamic children=a.Shapes;for(int count=(int)children.Count,index=1;index<=count;index++)visit((object)children.Item(index));}if(a.PowerClip!=null){dynamic clipped=a.PowerClip.Shapes;for(int count=(int)clipped.Count,index=1;index<=count;index++)visit((object)clipped.Item(index));}};
  for(int count=(int)range.Count,index=1;index<=count;index++)visit((object)range.Item(index));if(bitmaps.Count==0)return;
  // viewBox becomes [minX, minY, width, height], the basis for mapping document coordinates into
  // SVG user units.
  var view=((string)svg.Root.Attribute("viewBox")).Split(new[]{' ',',','\t','\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(v=>double.Parse(v,CultureInfo.InvariantCulture)).ToArray();
  var images=svg.Descendants().Where(e=>e.Name.LocalName=="image").ToList();
  object embedded=null;
  try{foreach(var value in bitmaps){dynamic bitmap=value;
   // A bitmap is skipped when its Bitmap is not Transparent and its Transparency.Type is 0.
   if(!(bool)bitmap.Bitmap.Transparent&&(int)bitmap.Transparency.Type==0)continue;
   double bitmapLeft=0,bitmapBottom=0,bitmapWidth=0,bitmapHeight=0;bitmap.GetBoundingBox(out bitmapLeft,out bitmapBottom,out bitmapWidth,out bitmapHeight,false);
   if(bitmapWidth<=0||bitmapHeight<=0)throw new InvalidOperationException("透明图片的预览范围不可用，请使用像素预览。");
   // Example: viewBox width 1000 over a frame width of 200 gives sx = 5 SVG units per document
   // unit.
   double sx=view[2]/frame.Width,sy=view[3]/frame.Height;
   // SVG y grows downward and page y upward, so top is the distance from the frame's top edge
   // (BottomY+frame.Y+frame.Height) down to the bitmap's top edge (bitmapBottom+bitmapHeight).
   double left=view[0]+(bitmapLeft-(double)page.LeftX-frame.X)*sx,top=view[1]+((double)page.BottomY+frame.Y+frame.Height-bitmapBottom-bitmapHeight)*sy;
   Func<XElement,string,double> number=(element,name)=>double.Parse((string)element.Attribute(name)??"0",CultureInfo.InvariantCulture);
   // Tolerance adds 0.00002 of the larger viewBox side to 0.1 of unit 3 converted into the
   // document unit and scaled into SVG units.
   double tolerance=Math.Max(view[2],view[3])*0.00002+(double)app.ConvertUnits(0.1,3,(int)doc.Unit)*Math.Max(sx,sy);
   // Only image elements without a transform, whose x, y, width and height all fall within
   // tolerance, count as matches. Anything other than exactly one match throws.
   var exact=images.Where(e=>e.Attribute("transform")==null&&Math.Abs(number(e,"x")-left)<tolerance&&Math.Abs(number(e,"y")-top)<tolerance&&Math.Abs(number(e,"width")-bitmapWidth*sx)<tolerance&&Math.Abs(number(e,"height")-bitmapHeight*sy)<tolerance).ToList();
   if(exact.Count!=1)throw new InvalidOperationException("透明图片的预览对应关系需要像素预览。");
   var alpha=Path.Combine(directory,"alpha-"+Guid.NewGuid().ToString("N")+".png");
   // embedded lives outside the try so the finally can close the clone if any later step throws.
   embedded=bitmap.CreateDocumentFrom(true);dynamic clone=embedded;
   clone.Unit=(int)doc.Unit;
   dynamic shapes=clone.ActivePage.Shapes.All();
   double areaLeft=0,areaBottom=0,areaWidth=0,areaHeight=0;shapes.GetBoundingBox(out areaLeft,out areaBottom,out areaWidth,out areaHeight,false);shapes.CreateSelection();
   double millimeter=(double)app.ConvertUnits(1,3,(int)doc.Unit);
   // The width in document units is converted to millimetres, then to inches (/25.4), then
   // multiplied by the resolution; for example, 50.8 mm at 300 dpi gives 600 pixels.
   double x=bitmapWidth/millimeter*(double)bitmap.Bitmap.ResolutionX/25.4;
   double y=bitmapHeight/millimeter*(double)bitmap.Bitmap.ResolutionY/25.4;
   // Caps the longer side at 4096 pixels: 600x400 keeps scale 1, while 8192x4096 is halved.
   double previewScale=Math.Min(1.0,4096.0/Math.Max(x,y));
   clone.ExportBitmap(alpha,802,2,4,Math.Max(1,(int)Math.Round(x*previewScale)),Math.Max(1,(int)Math.Round(y*previewScale)),96,96,1,false,true,false,false,0,app.CreateStructPaletteOptions(),app.CreateRect(areaLeft,areaBottom,areaWidth,areaHeight)).Finish();
   // Dirty is cleared before Close, and embedded is nulled so the finally does not close it again.
   // Source document and page are reactivated because the clone had become active.
   clone.Dirty=false;((IVGDocument)embedded).Close();embedded=null;
   doc.Activate();page.Activate();
   // Removing the used element from images stops a later bitmap from matching it again.
   exact[0].SetAttributeValue(XName.Get("href","http://www.w3.org/1999/xlink"),"data:image/png;base64,"+Convert.ToBase64String(File.ReadAllBytes(alpha)));images.Remove(exact[0]);}}finally{if(embedded!=null){try{((dynamic)embedded).Dirty=false;((IVGDocument)embedded).Close();}finally{doc.Activate();page.Activate();}}}
 }
 internal static string Render(object application,object document,object pageObject,PlatePreviewFrame frame,object selected=null){
  return RenderResource(application,document,pageObject,frame,selected,null,null);
 }
 internal static string RenderResource(object application,object document,object pageObject,PlatePreviewFrame frame,object selected,PlatePreviewResources resources,string key){
  dynamic app=application,doc=document,page=pageObject;
  // Export acts on the active document, so a mismatch is rejected before any application state is
  // changed.
  if(!object.Equals((object)app.ActiveDocument,document))throw new InvalidOperationException("请先切回来源文件。");
  // The current selection is copied into a new range because CreateSelection below would replace
  // it; the finally restores it.
  dynamic previousPage=doc.ActivePage;var selection=app.CreateShapeRange();selection.AddRange(app.ActiveSelectionRange);
  bool optimization=(bool)app.Optimization,eventsEnabled=(bool)app.EventsEnabled;string temp=Path.GetTempPath(),directory=Path.Combine(temp,"CdrPlateSvg-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(directory);
  try{
   app.Optimization=true;
   app.EventsEnabled=false;
   page.Activate();
   if(selected!=null)((dynamic)selected).CreateSelection();
   string path=Path.Combine(directory,"preview.svg");
   dynamic options=app.CreateStructExportOptions();
   options.Overwrite=true;
   options.Transparent=true;
   options.ExportArea=app.CreateRect((double)page.LeftX+frame.X,(double)page.BottomY+frame.Y,frame.Width,frame.Height);
   // A page with no shapes returns a blank 100x100 SVG; the finally still restores state and
   // deletes the folder.
   if((int)page.Shapes.Count==0)return SaveSvg(XDocument.Parse("<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100'/>"),resources,key);
   // Whether selected is null chooses the range argument passed to ExportEx.
   dynamic filter=doc.ExportEx(path,1345,selected==null?1:2,options,app.CreateStructPaletteOptions());
   filter.EmbedImages=true;
   filter.TextAsCurves=true;
   filter.EmbedJavaScript=false;
   filter.Finish();
   // 64L<<20 is 64 MiB; larger exports throw.
   if(new FileInfo(path).Length>64L<<20)throw new InvalidOperationException("矢量资源较大，已改用有界像素预览。");
   // DTDs are ignored and no resolver is set, so loading fetches nothing outside the file.
   var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Ignore,XmlResolver=null};
   XDocument svg;using(var reader=XmlReader.Create(path,settings))svg=XDocument.Load(reader);
   EmbedBitmapPreviews(app,doc,page,frame,selected??page.Shapes.All(),svg,directory);
   foreach(var element in svg.Descendants().Where(e=>e.Name.LocalName=="script"||e.Name.LocalName=="foreignObject").ToList())element.Remove();
   foreach(var attribute in svg.Descendants().Attributes().ToList()){
    if(attribute.Name.LocalName.StartsWith("on",StringComparison.OrdinalIgnoreCase))attribute.Remove();
    else if(attribute.Name.LocalName=="href"){
     string value=attribute.Value;
     if(!value.StartsWith("#",StringComparison.Ordinal)&&!value.StartsWith("data:image/",StringComparison.OrdinalIgnoreCase)){
      // Relative hrefs resolve inside the temp folder. A path leaving it or a missing file throws,
      // as does any extension other than jpg, jpeg, png or gif.
      string full=Path.GetFullPath(Path.Combine(directory,Uri.UnescapeDataString(value)));
      if(!full.StartsWith(directory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!File.Exists(full))throw new InvalidOperationException("矢量预览包含无法读取的图像资源。");
      string extension=Path.GetExtension(full).ToLowerInvariant();
      string type=extension==".jpg"||extension==".jpeg"?"image/jpeg":extension==".png"?"image/png":extension==".gif"?"image/gif":null;
      if(type==null)throw new InvalidOperationException("矢量预览的图像格式暂不支持。");
      attribute.Value="data:"+type+";base64,"+Convert.ToBase64String(File.ReadAllBytes(full));
     }
    }
   }
   // Width is fixed at 1000 and height follows the frame's aspect ratio, never below 1; a 200x100
   // frame gives 500.
   svg.Root.SetAttributeValue("width","1000");
   svg.Root.SetAttributeValue("height",Math.Max(1,Math.Round(1000.0*frame.Height/frame.Width)).ToString(CultureInfo.InvariantCulture));
   return SaveSvg(svg,resources,key);
  }finally{
   // Each restore step sits in its own finally, so EventsEnabled, Optimization and folder deletion
   // still run if an earlier restore throws; deletion errors are swallowed.
   try{previousPage.Activate();if((int)selection.Count>0)selection.CreateSelection();else doc.ClearSelection();}
   finally{
    try{app.EventsEnabled=eventsEnabled;}
    finally{app.Optimization=optimization;try{Directory.Delete(directory,true);}catch{}}
   }
  }
 }
 static string SaveSvg(XDocument svg,PlatePreviewResources resources,string key){
  // With resources, the XML streams to Save under key. Otherwise it becomes a data URI, and UTF-8
  // output over 64 MiB throws.
  if(resources!=null)return resources.Save(key,"svg",stream=>svg.Save(stream,SaveOptions.DisableFormatting));
  string xml=svg.ToString(SaveOptions.DisableFormatting);if(System.Text.Encoding.UTF8.GetByteCount(xml)>64L<<20)throw new InvalidOperationException("矢量资源较大，请使用像素预览。");return "data:image/svg+xml;base64,"+Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xml));
 }
}
}
