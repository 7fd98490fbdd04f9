/*
 * Turns the active Corel selection into a tightly packed BGRA pixel buffer by exporting it to a
 * temporary PNG and copying its rows. Capture may instead hand off to CaptureParts, or return
 * without rasterising when only the vector range is needed. Render resolution comes from the
 * embedded bitmaps, previews are capped near 500,000 pixels, and Corel's Optimization and
 * EventsEnabled flags are restored in every case.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    /// <summary>Captures the current Corel selection to a BGRA memory image.</summary>
    public sealed partial class PlateRaster:IDisposable
    {
        public static PlateRaster Capture(object application,int dpi,bool split=true,bool previewOnly=false,bool vectorPreview=true)
        {
            dynamic app=application;
            if(app==null||(int)app.Documents.Count==0||(int)app.ActiveSelectionRange.Count==0)throw new InvalidOperationException("请先在画布选择需要分版的对象。");
            PlateRaster raster=new PlateRaster();
            // Both flags are saved before any change so the finally block can restore them even
            // when export or copying fails.
            bool optimization=(bool)app.Optimization;bool events=(bool)app.EventsEnabled;
            try
            {
                dynamic activeDocument=app.ActiveDocument;
                dynamic page=activeDocument.ActivePage;
                dynamic selection=app.CreateShapeRange();
                selection.AddRange(app.ActiveSelectionRange);
                dynamic bitmaps=FindBitmaps(selection);int bitmapCount=(int)bitmaps.Count;
                int rootCount=(int)selection.Count;
                // Splitting only applies when bitmaps are present and the selection has several
                // roots or is a single group.
                if(split&&bitmapCount>0&&(rootCount>1||(int)selection.Item(1).Type==(int)cdrShapeType.cdrGroupShape))return CaptureParts(application,dpi,selection,vectorPreview);
                raster.Document=activeDocument;raster.Page=page;raster.Selection=selection;raster.Dpi=dpi;
                selection.GetBoundingBox(out raster.X,out raster.Y,out raster.Width,out raster.Height,true);
                raster.PageLeft=(double)page.LeftX;raster.PageBottom=(double)page.BottomY;
                raster.UnitsPerMm=(double)app.ConvertUnits(1,3,(int)activeDocument.Unit);
                bool rasterReplacementSafe=true;
                for(int index=1;index<=rootCount;index++)
                    if((int)selection.Item(index).Type==(int)cdrShapeType.cdrBitmapShape){rasterReplacementSafe=false;break;}
                // When no root shape is a bitmap and a preview is not already forced, the
                // selection is kept as a vector range. With vectorPreview the method continues as
                // a small preview render; otherwise it returns before any file is written.
                if(rasterReplacementSafe&&!previewOnly){raster.VectorRange=selection;if(vectorPreview)previewOnly=true;else return raster;}
                double renderDpiX=dpi,renderDpiY=dpi;
                if(bitmapCount>0)
                {
                    // Render resolution becomes the highest bitmap resolution found per axis, at
                    // least 1. For example, 300 and 150 dpi bitmaps give 300 on each axis, and Dpi
                    // becomes 300.
                    renderDpiX=0;renderDpiY=0;
                    for(int index=1;index<=bitmapCount;index++)
                    {dynamic bitmap=bitmaps.Item(index).Bitmap;renderDpiX=Math.Max(renderDpiX,(double)bitmap.ResolutionX);renderDpiY=Math.Max(renderDpiY,(double)bitmap.ResolutionY);}
                    renderDpiX=Math.Max(1,renderDpiX);renderDpiY=Math.Max(1,renderDpiY);raster.Dpi=(int)Math.Round(Math.Max(renderDpiX,renderDpiY));
                }
                // Width divided by UnitsPerMm, then by 25.4, then multiplied by dpi gives pixels;
                // with UnitsPerMm 1, a width of 50.8 at 300 dpi becomes 600 pixels.
                double pixelWidth=raster.Width/raster.UnitsPerMm*renderDpiX/25.4,pixelHeight=raster.Height/raster.UnitsPerMm*renderDpiY/25.4;
                if(rootCount==1&&(int)selection.Item(1).Type==(int)cdrShapeType.cdrBitmapShape)
                {
                    dynamic shape=selection.Item(1);dynamic bitmapShape=shape.Bitmap;
                    // Native pixel size is kept only for an uncropped bitmap with no skew,
                    // rotation or mirroring and an outline type of 0, so the export can map pixels
                    // one to one.
                    if(!(bool)bitmapShape.Cropped&&!(bool)bitmapShape.CropEnvelopeModified&&!(bool)shape.TransformationMatrix.IsSkewedOrRotatedOrMirrored&&(int)shape.Outline.Type==0)
                    {
                        pixelWidth=(int)bitmapShape.SizeWidth;pixelHeight=(int)bitmapShape.SizeHeight;
                        raster.OriginalPixels=true;
                    }
                }
                if(previewOnly&&pixelWidth>0&&pixelHeight>0)
                {
                    // Scale keeps the area near 500,000 pixels. For example, 2000×1000 gives
                    // sqrt(0.25)=0.5, or 1000×500. Smaller images keep a scale of 1.
                    double previewScale=Math.Min(1,Math.Sqrt(500000.0/(pixelWidth*pixelHeight)));
                    pixelWidth*=previewScale;pixelHeight*=previewScale;raster.OriginalPixels=false;
                }
                int width=BitmapSize.Dimension(pixelWidth),height=BitmapSize.Dimension(pixelHeight);
                BitmapSize.BufferLength(width,height,4);
                // A fresh GUID-named folder keeps concurrent captures from overwriting each
                // other's PNG.
                raster.directory=Path.Combine(Path.GetTempPath(),"CdrPlate-"+Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(raster.directory);raster.PreviewPath=Path.Combine(raster.directory,"selection.png");
                app.Optimization=true;app.EventsEnabled=false;
                PlateOperation.Pulse(true);
                // Finish completes the export before the PNG is opened below.
                activeDocument.ExportBitmap(raster.PreviewPath,802,2,4,width,height,renderDpiX,renderDpiY,raster.OriginalPixels?0:1,false,true,false,false,0,app.CreateStructPaletteOptions(),app.CreateRect(raster.X,raster.Y,raster.Width,raster.Height)).Finish();
                using(Bitmap png=new Bitmap(raster.PreviewPath))
                using(Bitmap output=new Bitmap(png.Width,png.Height,PixelFormat.Format32bppArgb))
                {
                    int expectedLength=BitmapSize.BufferLength(png.Width,png.Height,4);
                    // SourceCopy writes alpha as-is instead of blending onto the empty output.
                    using(Graphics graphics=Graphics.FromImage(output)){graphics.CompositingMode=CompositingMode.SourceCopy;graphics.DrawImage(png,new Rectangle(0,0,png.Width,png.Height),0,0,png.Width,png.Height,GraphicsUnit.Pixel);}
                    raster.PixelWidth=output.Width;raster.PixelHeight=output.Height;raster.Pixels=new byte[expectedLength];
                    BitmapData data=output.LockBits(new Rectangle(0,0,output.Width,output.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
                    // Rows are copied one at a time because Stride may include padding, while
                    // Pixels packs each row into exactly width×4 bytes.
                    try{for(int row=0;row<output.Height;row++){PlateOperation.Pulse(false);Marshal.Copy(IntPtr.Add(data.Scan0,row*data.Stride),raster.Pixels,row*output.Width*4,output.Width*4);}}finally{output.UnlockBits(data);}
                }
                return raster;
            }
            catch{raster.Dispose();throw;}
            finally{app.EventsEnabled=events;app.Optimization=optimization;}
        }
    }
}
