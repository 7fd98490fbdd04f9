/*
 * Renders either the current CorelDRAW selection or an image file into a uniquely named PNG and
 * returns an OcrSelectionSnapshot holding that path plus the document area the image maps back to.
 * Both paths name the file through TemporaryFile, downscale against the same side and pixel caps,
 * and delete the PNG before rethrowing if a later step fails. Export runs inside
 * DocumentOperation.Enter and needs an open document with a non-empty selection. FromImage works
 * without a document and fills placement fields from the active page only when one is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Corel.Interop.VGCore;
using ParametricDieline;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Drawing.Color;
using Image = System.Drawing.Image;
using Rectangle = System.Drawing.Rectangle;
namespace CdrSpotOutline
{
    /// <summary>
    /// Renders the active CDR selection, or an image file, to a temporary PNG
    /// for text recognition. The selection is exported as a whole, so
    /// overlapping text and paths retain their original stacking.
    /// </summary>
    public static class OcrSelectionExporter
    {
        /// <summary>
        /// Public 50 MB limit (52,428,800 bytes) on the source file size that FromImage accepts.
        /// </summary>
        public const int MaximumImageBytes = 50 * 1024 * 1024;
        private const int MaximumSide = 6000;
        private const long MaximumPixels = 16000000L;
        /// <summary>
        /// A null directory falls back to an OcrTemp folder under Settings.DataDirectory, created
        /// if absent; the GUID "N" form gives 32 hex digits, so repeated calls do not overwrite
        /// each other.
        /// </summary>
        private static string TemporaryFile(string directory)
        {
            string folder = directory ?? Path.Combine(Settings.DataDirectory, "OcrTemp");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
        }
        public static OcrSelectionSnapshot Export(object application, string directory = null)
        {
            using (DocumentOperation.Enter())
            {
                var app = application as Application;
                if (app == null || app.Documents.Count == 0) throw new InvalidOperationException("请先在 CDR 中打开文档。");
                if (app.ActiveSelectionRange.Count == 0) throw new InvalidOperationException("请先选中图片、转曲文字或包含它们的群组。");
                dynamic selection = app.ActiveSelectionRange;
                double left = Convert.ToDouble(selection.LeftX);
                double bottom = Convert.ToDouble(selection.BottomY);
                double width = Convert.ToDouble(selection.SizeWidth);
                double height = Convert.ToDouble(selection.SizeHeight);
                Document doc = app.ActiveDocument;
                // Converting to millimetres lets the pixel size follow the physical size of the
                // selection, whatever the document unit.
                double widthMm = app.ConvertUnits(width, doc.Unit, cdrUnit.cdrMillimeter);
                double heightMm = app.ConvertUnits(height, doc.Unit, cdrUnit.cdrMillimeter);
                if (widthMm <= 0 || heightMm <= 0 || double.IsNaN(widthMm + heightMm) || double.IsInfinity(widthMm + heightMm)) throw new InvalidOperationException("选区尺寸无法用于文字识别。");
                // Target is 300 dpi: 100 mm becomes 100 × 300 / 25.4 ≈ 1181 px.
                double wantedWidth = widthMm * 300 / 25.4, wantedHeight = heightMm * 300 / 25.4;
                // Takes the smallest of 1 (never upscale), the longest-side cap and the
                // total-pixel cap. For 600 × 400 mm (≈7087 × 4724 px) the side cap gives 0.847 and
                // the pixel cap gives 0.691, so output is about 4899 × 3266.
                double scale = Math.Min(1, Math.Min(MaximumSide / Math.Max(wantedWidth, wantedHeight), Math.Sqrt(MaximumPixels / wantedWidth / wantedHeight)));
                int pixelWidth = Math.Max(1, (int)Math.Ceiling(wantedWidth * scale)), pixelHeight = Math.Max(1, (int)Math.Ceiling(wantedHeight * scale));
                // StaticIDs are captured before exporting so the snapshot can name the shapes the
                // image came from.
                var ids = new List<int>(); foreach (Shape shape in app.ActiveSelectionRange) ids.Add(shape.StaticID);
                string path = TemporaryFile(directory);
                // Any failure from export onward removes the partial PNG and rethrows.
                try
                {
                    dynamic dynamicDoc = doc;
                    // Exports only the selection's bounding rectangle at the computed pixel size;
                    // Finish completes the export before the file is checked.
                    dynamicDoc.ExportBitmap(path, 802, 2, 4, pixelWidth, pixelHeight, 300, 300, 1, false, false, false, false, 0, app.CreateStructPaletteOptions(), app.CreateRect(left, bottom, width, height)).Finish();
                    if (!File.Exists(path) || new FileInfo(path).Length < 80) throw new InvalidOperationException("无法生成选区图像。");
                    // Bounds stay in document units, stored together with Unit.
                    return new OcrSelectionSnapshot { FilePath = path, LeftX = left, BottomY = bottom, Width = width, Height = height, Document = doc, Page = doc.ActivePage, Unit = doc.Unit, SourceIds = ids.ToArray(), Description = "选区识别 · " + ids.Count + " 个对象" };
                }
                catch { if (File.Exists(path)) File.Delete(path); throw; }
            }
        }
        public static OcrSelectionSnapshot FromImage(string path, object application = null, string directory = null)
        {
            if (!File.Exists(path) || new FileInfo(path).Length > MaximumImageBytes) throw new InvalidOperationException("请选择 50 MB 以内的图片。");
            string temp = TemporaryFile(directory);
            try
            {
                using (var source = Image.FromFile(path))
                {
                    // Hard refusal above 80 million pixels; the long cast keeps the product from
                    // overflowing int.
                    if ((long)source.Width * source.Height > 80000000L) throw new InvalidOperationException("图片像素过多，请裁切需要识别的区域。");
                    // For 8000 × 6000 the pixel cap gives 0.577, giving 4618 × 3464 after
                    // truncation.
                    double scale = Math.Min(1, Math.Min((double)MaximumSide / Math.Max(source.Width, source.Height), Math.Sqrt((double)MaximumPixels / source.Width / source.Height)));
                    // The extra 32 px leave a 16 px margin on each side, and the 24-bit format has
                    // no alpha, so the cleared white shows through transparent areas.
                    using (var bitmap = new Bitmap(Math.Max(1, (int)(source.Width * scale)) + 32, Math.Max(1, (int)(source.Height * scale)) + 32, PixelFormat.Format24bppRgb))
                    {
                        using (var graphics = Graphics.FromImage(bitmap))
                        {
                            graphics.Clear(Color.White); graphics.DrawImage(source, new Rectangle(16, 16, bitmap.Width - 32, bitmap.Height - 32));
                        }
                        bitmap.Save(temp, ImageFormat.Png);
                    }
                }
                // Without an open document the placement fields keep their defaults.
                var snapshot = new OcrSelectionSnapshot { FilePath = temp, Description = "图片 · " + Path.GetFileName(path) };
                var app = application as Application;
                if (app != null && app.Documents.Count > 0)
                {
                    snapshot.Document = app.ActiveDocument;
                    snapshot.Page = snapshot.Document.ActivePage; snapshot.Unit = snapshot.Document.Unit;
                    // The image is mapped onto the whole active page, not onto any selection.
                    snapshot.LeftX = snapshot.Page.LeftX; snapshot.BottomY = snapshot.Page.BottomY;
                    snapshot.Width = snapshot.Page.SizeWidth; snapshot.Height = snapshot.Page.SizeHeight;
                }
                return snapshot;
            }
            catch { if (File.Exists(temp)) File.Delete(temp); throw; }
        }
    }
}
