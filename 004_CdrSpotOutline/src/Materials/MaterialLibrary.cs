/*
 * Captures the active selection as a standalone .cdr copy with a PNG preview, imports such a file
 * back into the active layer as one undoable step, and pulls a thumbnail out of a .cdr file read
 * as a zip archive. Capture and Insert both work through the VGCore interop object passed to the
 * constructor. Each of them runs inside DocumentOperation.Enter() and switches the document to
 * millimetres, then restores the original unit afterwards. ExtractPreview is static and uses no
 * CorelDRAW session.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ParametricDieline;

namespace CdrSpotOutline.Materials {
   /// <summary>
   /// Holds the interop Application, which is null when the constructor receives any other object;
   /// Capture and Insert then throw InvalidOperationException before touching a document.
   /// </summary>
   public sealed class MaterialLibraryCorel {
      readonly Corel.Interop.VGCore.Application app;
      public MaterialLibraryCorel(object application) { app = application as Corel.Interop.VGCore.Application; }

      public CaptureResult Capture(string folder) {
         if(app == null || app.Documents.Count == 0) throw new InvalidOperationException("请打开 CDR 文档并选择要入库的对象。");
         using(DocumentOperation.Enter()) {
            var doc = app.ActiveDocument; var shapes = app.ActiveSelectionRange; if (shapes.Count == 0) throw new InvalidOperationException("请先选择要入库的对象。");
            var oldUnit = doc.Unit; Directory.CreateDirectory(folder);
            // Both output files share one fresh GUID base name, so the preview is the .cdr path
            // with only its extension changed.
            var result = new CaptureResult { file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".cdr") };
            result.preview = Path.ChangeExtension(result.file, ".png");
            // The finally block restores the unit and reselects the captured shapes even when
            // saving or exporting throws.
            try {
               doc.Unit = Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
               result.width = shapes.SizeWidth; result.height = shapes.SizeHeight;
               var options = app.CreateStructSaveAsOptions(); options.Range = Corel.Interop.VGCore.cdrExportRange.cdrSelection; options.EmbedICCProfile = true;
               doc.SaveAsCopy(result.file, options);
               // The longer side is scaled to 640 px: a 200 x 50 mm selection gives scale 3.2 and
               // a 640 x 160 px preview. The 0.01 floor avoids dividing by zero for a zero-size
               // selection, and Max(1, ...) keeps each side at least one pixel.
               double scale = 640.0 / Math.Max(Math.Max(result.width, result.height), 0.01);
               int previewWidth = Math.Max(1, (int)(result.width * scale));
               int previewHeight = Math.Max(1, (int)(result.height * scale));
               doc.ExportBitmap(result.preview,
                  Corel.Interop.VGCore.cdrFilter.cdrPNG,
                  Corel.Interop.VGCore.cdrExportRange.cdrSelection,
                  Corel.Interop.VGCore.cdrImageType.cdrRGBColorImage,
                  previewWidth, previewHeight, 96, 96,
                  Corel.Interop.VGCore.cdrAntiAliasingType.cdrNormalAntiAliasing,
                  false, false, true, false, Corel.Interop.VGCore.cdrCompressionType.cdrCompressionNone)
                  .Finish(); return result;
            } finally { doc.Unit = oldUnit; shapes.CreateSelection(); }
         }
      }

      public void Insert(string file) {
         if(app == null || app.Documents.Count == 0) throw new InvalidOperationException("请先打开要插入素材的 CDR 文档。");
         using(DocumentOperation.Enter()) {
            // The prior selection is kept so a failed import can put it back before rethrowing.
            var doc=app.ActiveDocument; var page=doc.ActivePage; var layer=doc.ActiveLayer; var previous=app.ActiveSelectionRange;
            if(!layer.Editable) throw new InvalidOperationException("当前图层已锁定，请切换到可编辑图层。");
            // oldCount lets the code detect whether the import really added shapes and whether an
            // undo is needed. grouped tracks an open command group so it is closed exactly once.
            var oldUnit = doc.Unit; int oldCount = page.Shapes.Count; bool grouped=false;
            try {
               doc.Unit = Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
               doc.BeginCommandGroup("插入共享素材"); grouped=true;
               layer.ImportEx(file, Corel.Interop.VGCore.cdrFilter.cdrCDR, null).Finish();
               var imported = app.ActiveSelectionRange;
               if(imported.Count == 0 || page.Shapes.Count == oldCount) throw new InvalidOperationException("没有导入可用对象，请检查素材文件。");
               // Several imported shapes are grouped so they move as one; interop ranges are
               // 1-based, so imported[1] is the single shape.
               var shape = imported.Count > 1 ? imported.Group() : imported[1];
               shape.SetPositionEx(Corel.Interop.VGCore.cdrReferencePoint.cdrCenter, page.CenterX, page.CenterY);
               shape.CreateSelection();
               doc.EndCommandGroup(); grouped=false;
            } catch {
               // On failure the command group is closed first, and then undone only if shapes were
               // added, so an import that added nothing triggers no undo.
               if(grouped){ doc.EndCommandGroup(); grouped=false; if(page.Shapes.Count!=oldCount) doc.Undo(1); }
               previous.CreateSelection(); throw;
            } finally { if(grouped) doc.EndCommandGroup(); doc.Unit=oldUnit; }
         }
      }

      /// <summary>
      /// Returns the path of the written PNG, or "" when there is no thumbnail entry, the entry
      /// exceeds 16 MiB, or the archive or image raises InvalidDataException or ArgumentException.
      /// Other exceptions propagate.
      /// </summary>
      public static string ExtractPreview(string file, string folder) {
         Directory.CreateDirectory(folder);
         string destination = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
         try {
            using(var archive = ZipFile.OpenRead(file)) {
               // Matches entries whose path contains "thumbnail" and ends in .png or .bmp,
               // ignoring case, and picks the one with the largest uncompressed length.
               var entry = archive.Entries.Where(e => e.FullName.IndexOf("thumbnail", StringComparison.OrdinalIgnoreCase) >= 0
                 && (e.FullName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || e.FullName.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)))
                 .OrderByDescending(e => e.Length).FirstOrDefault();
               if(entry == null || entry.Length > 16 * 1024 * 1024) return "";
               using(var input = entry.Open())
               using(var image = Image.FromStream(input))
                  image.Save(destination, ImageFormat.Png);
            }
            return destination;
         } catch(InvalidDataException) { return ""; } catch(ArgumentException) { return ""; }
      }

      /// <summary>
      /// Result of Capture: the saved .cdr path, its PNG preview path, and the selection size in
      /// millimetres.
      /// </summary>
      public sealed class CaptureResult { public string file, preview; public double width, height; }
   }

   /// <summary>
   /// Derives from InvalidOperationException, so handlers for that type also catch it.
   /// </summary>
   public sealed class MaterialConflictException : InvalidOperationException { public MaterialConflictException(string message) : base(message) { } }
}
