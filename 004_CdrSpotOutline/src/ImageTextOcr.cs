/*
 * Holds one image-to-text session: the working bitmap, the OCR regions parsed from it, the blocks
 * built from them and the output target in the host document. Sessions come from a file, a pasted
 * bitmap or an exported selection; all three paths end in FromBitmap, which checks limits,
 * downscales, freezes the image and writes it as a PNG the session owns. Parse turns the OCR
 * engine's JSON reply into regions, checks it against the bitmap dimensions and hands them to
 * ImageTextParagraphs.Assign for grouping. Dispose releases the selection snapshot and deletes the
 * owned file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DrawingRectangleF = System.Drawing.RectangleF;
using Environment = System.Environment;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;

namespace CdrSpotOutline
{
    public sealed class ImageTextSession : IDisposable
    {
        /// <summary>
        /// Dashless GUID string, fixed when the session is constructed.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string FilePath { get; set; }
        public string Description { get; set; }
        public BitmapSource Image { get; set; }
        public List<ImageTextRegion> Regions { get; set; } = new List<ImageTextRegion>();
        public List<ImageTextBlock> Blocks { get; set; } = new List<ImageTextBlock>();
        public OcrSelectionSnapshot Source { get; set; }
        /// <summary>
        /// Tells Dispose to delete FilePath; FromBitmap sets it for the PNG it writes.
        /// </summary>
        public bool OwnsFile { get; set; }
        /// <summary>
        /// Output width in millimetres: the bitmap width at 96 per inch capped at 180, or the
        /// selection's own width when built from a selection.
        /// </summary>
        public double OutputWidthMm { get; set; }
        public int GeneratedGroupId { get; set; }
        internal Corel.Interop.VGCore.Document OutputDocument;
        internal Corel.Interop.VGCore.Page OutputPage;
        internal string OutputSignature;

        /// <summary>
        /// Rejects missing files and files over 50 MB, decodes only the first frame with OnLoad
        /// caching so the stream can close afterwards, and rejects images over 80 million pixels
        /// before resizing.
        /// </summary>
        public static ImageTextSession FromFile(string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 50 * 1024 * 1024)
                throw new InvalidOperationException("请选择 50 MB 以内的图片。");
            using (var stream = File.OpenRead(path))
            {
                var source = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad).Frames[0];
                if ((long)source.PixelWidth * source.PixelHeight > 80000000L)
                    throw new InvalidOperationException("图片像素过多，请裁切文字区域。");
                // Scale keeps the longer side at most 6000 pixels and the area at most 16 million,
                // never enlarging. Example: 8000 × 4000 gives min(0.75, √0.5 ≈ 0.707) = 0.707,
                // about 5657 × 2828.
                var scale = Math.Min(1d, Math.Min(6000d / Math.Max(source.PixelWidth, source.PixelHeight),
                    Math.Sqrt(16000000d / source.PixelWidth / source.PixelHeight)));
                BitmapSource resized = scale < 1 ? new TransformedBitmap(source, new ScaleTransform(scale, scale)) : source;
                // Freeze makes the bitmap read-only so it can be used from other threads.
                resized.Freeze();
                return FromBitmap(resized, "图片 · " + Path.GetFileName(path));
            }
        }

        /// <summary>
        /// Takes a bitmap from memory (or via FromFile), applies the same pixel limit and
        /// downscaling, and saves the result as a PNG so every session has a file to hand to OCR.
        /// </summary>
        public static ImageTextSession FromBitmap(BitmapSource source, string description = "粘贴图片")
        {
            if (source == null) throw new InvalidOperationException("剪贴板中没有图片。请复制图片后重试。");
            if ((long)source.PixelWidth * source.PixelHeight > 80000000L)
                throw new InvalidOperationException("图片像素过多，请裁切文字区域。");
            var scale = Math.Min(1d, Math.Min(6000d / Math.Max(source.PixelWidth, source.PixelHeight),
                Math.Sqrt(16000000d / source.PixelWidth / source.PixelHeight)));
            // An unscaled source is cloned so the frozen session bitmap is separate from the
            // caller's instance.
            BitmapSource resized = scale < 1 ? new TransformedBitmap(source, new ScaleTransform(scale, scale)) : source.Clone();
            resized.Freeze();
            // The PNG gets a random name under the data directory; the session owns it and deletes
            // it on Dispose.
            var dir = Path.Combine(Settings.DataDirectory, "ImageTextTemp");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(resized));
            using (var stream = File.Create(path)) encoder.Save(stream);
            // Example: 1000 pixels at 96 per inch is about 264.6 mm, so the width is capped at
            // 180.
            return new ImageTextSession {
                FilePath = path, Image = resized, OwnsFile = true, Description = description,
                OutputWidthMm = Math.Min(180, resized.PixelWidth / 96d * 25.4)
            };
        }

        /// <summary>
        /// Exports the current selection to an image, loads it through FromFile, then replaces the
        /// description and width with the selection's own, converting the width from the
        /// selection's unit to millimetres.
        /// </summary>
        public static ImageTextSession FromSelection(object application)
        {
            OcrSelectionSnapshot source = OcrSelectionExporter.Export(application, null);
            // If loading fails the exported snapshot is disposed before rethrowing, since no
            // session will own it.
            try
            {
                var session = FromFile(source.FilePath);
                session.Source = source;
                session.Description = source.Description;
                session.OutputWidthMm = ((Corel.Interop.VGCore.IVGApplication)(Corel.Interop.VGCore.Application)application).ConvertUnits(
                    source.Width, source.Unit, Corel.Interop.VGCore.cdrUnit.cdrMillimeter);
                return session;
            }
            catch { source.Dispose(); throw; }
        }

        /// <summary>
        /// Safe to repeat: Source is cleared after disposal, and a delete that fails with an I/O or
        /// access error is ignored, leaving the file in place.
        /// </summary>
        public void Dispose()
        {
            Source?.Dispose(); Source = null;
            if (OwnsFile && FilePath != null)
                try { File.Delete(FilePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Expects an object with code 100, the width and height OCR ran on, and a data array of
        /// items with id, text, a four-point box and score, plus optional words, word_boxes and
        /// direction.
        /// </summary>
        public static List<ImageTextRegion> Parse(string raw, int width, int height)
        {
            var root = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }
                .DeserializeObject(raw) as Dictionary<string, object>;
            // Any other code, or a reply that is not a JSON object, counts as failure.
            if (root == null || !root.TryGetValue("code", out var code) || Convert.ToInt32(code) != 100)
                throw new InvalidOperationException("图片识别失败，请重试或检查 OCR 运行文件。");
            // A size mismatch means the reply belongs to another bitmap, so its coordinates cannot
            // be mapped onto this one.
            if (Convert.ToInt32(root["width"]) != width || Convert.ToInt32(root["height"]) != height)
                throw new InvalidOperationException("识别图片尺寸不一致，请重新读取图片。");
            var regions = new List<ImageTextRegion>();
            var ids = new HashSet<string>();
            foreach (Dictionary<string, object> item in (object[])root["data"])
            {
                var id = Convert.ToString(item["id"]);
                var text = Convert.ToString(item["text"]);
                // Ids must be non-blank and unique, and each text at most 12000 chars; a duplicate
                // aborts the whole parse.
                if (string.IsNullOrWhiteSpace(id) || !ids.Add(id) || text.Length > 12000)
                    throw new InvalidOperationException("识别区域数据无效。");
                var polygon = ((object[])item["box"]).Cast<object[]>().Select(a =>
                    new Point(Convert.ToDouble(a[0]), Convert.ToDouble(a[1]))).ToArray();
                // Every point must be finite and inside the image with two pixels of slack.
                if (polygon.Length != 4 || polygon.Any(p => double.IsNaN(p.X + p.Y) || double.IsInfinity(p.X + p.Y) ||
                    p.X < -2 || p.Y < -2 || p.X > width + 2 || p.Y > height + 2))
                    throw new InvalidOperationException("识别坐标超出图片范围。");
                var bounds = new Rect(new Point(polygon.Min(p => p.X), polygon.Min(p => p.Y)),
                    new Point(polygon.Max(p => p.X), polygon.Max(p => p.Y)));
                // Boxes thinner than one pixel in either direction are dropped without error.
                if (bounds.Width < 1 || bounds.Height < 1) continue;
                // Angle of the 0→1 edge in degrees with y pointing down, so a clockwise tilt is
                // positive.
                var angle = Math.Atan2(polygon[1].Y - polygon[0].Y, polygon[1].X - polygon[0].X) *
                    180 / Math.PI;
                var words = item.TryGetValue("words", out var rawWords) ?
                    ((object[])rawWords).Select(Convert.ToString).ToArray() : Array.Empty<string>();
                var wordBounds = item.TryGetValue("word_boxes", out var rawBoxes) ?
                    ((object[])rawBoxes).Cast<object[]>().Select(a => new Rect(
                        new Point(Convert.ToDouble(a[0]), Convert.ToDouble(a[1])),
                        new Point(Convert.ToDouble(a[2]), Convert.ToDouble(a[3])))).ToArray() : Array.Empty<Rect>();
                var direction = item.TryGetValue("direction", out var rawDir) ? Convert.ToString(rawDir) : "";
                // Vertical when the engine says so or, unless it says rotated, when the box is
                // over 1.6 times taller than wide, holds at least two CJK ideographs and is within
                // 15 degrees of upright.
                var vertical = direction == "vertical" || (direction != "rotated" &&
                    bounds.Height > bounds.Width * 1.6 && text.Count(c => c >= 0x3400 && c <= 0x9fff) >= 2 &&
                    Math.Abs(angle) < 15);
                // Tall regions that are not vertical text are rotated by a quarter turn
                // so that the 0 -> 1 edge of the quad runs along the text.
                if (!vertical && bounds.Height > bounds.Width * 1.6 && Math.Abs(angle) < 15)
                {
                    polygon = new[] { polygon[1], polygon[2], polygon[3], polygon[0] };
                    angle += 90;
                }
                // Tilts under 3 degrees on vertical text are snapped to zero.
                if (vertical && Math.Abs(angle) < 3) angle = 0;
                // Em size is the smaller of width and height per char for vertical text, otherwise
                // the 0→3 edge length; font is 95% or 90% of it, at least 8. Example: a vertical
                // 40 × 400 box with 10 chars gives em 40, font 38.
                var vertical_em = vertical ? Math.Min(bounds.Width, bounds.Height / Math.Max(1, text.Length)) :
                    (polygon[3] - polygon[0]).Length;
                regions.Add(new ImageTextRegion {
                    Id = id, Original = text, Text = text, Score = Convert.ToDouble(item["score"], CultureInfo.InvariantCulture),
                    Polygon = polygon, Bounds = bounds, Words = words, WordBounds = wordBounds,
                    Angle = angle, Vertical = vertical, FontPixels = Math.Max(8, vertical_em * (vertical ? .95 : .9))
                });
            }
            // Count and total-length limits apply only after every item has parsed.
            if (regions.Count > 1500 || regions.Sum(r => r.Text.Length) > 24000)
                throw new InvalidOperationException("图片文字较多，请分区域识别。");
            // Assign sets ParagraphId and may replace FontPixels with the paragraph's median size.
            ImageTextParagraphs.Assign(regions);
            return regions;
        }

        /// <summary>
        /// Maps a pixel into a document rectangle whose y grows upward: pixel (0, 0) lands at
        /// (left, bottom + height).
        /// </summary>
        public Point ToDocument(Point pixel, double left, double bottom, double width, double height) =>
            new Point(left + pixel.X / Image.PixelWidth * width,
                      bottom + height - pixel.Y / Image.PixelHeight * height);
    }

    /// <summary>
    /// One recognised text line with its geometry, edited text and font settings; Text starts equal
    /// to Original.
    /// </summary>
    public sealed class ImageTextRegion
    {
        public string Id { get; set; }
        public string ParagraphId { get; set; }
        public string Original { get; set; }
        public string Text { get; set; }
        public string Suggestion { get; set; }
        public string SuggestionReason { get; set; }
        public double Score { get; set; }
        public Point[] Polygon { get; set; }
        public Rect Bounds { get; set; }
        public string[] Words { get; set; } = Array.Empty<string>();
        public Rect[] WordBounds { get; set; } = Array.Empty<Rect>();
        /// <summary>
        /// Empty until set elsewhere; layout prefers it over Bounds when it is not empty.
        /// </summary>
        public Rect InkBounds { get; set; } = Rect.Empty;
        public double Angle { get; set; }
        public bool Vertical { get; set; }
        public string FontFamily { get; set; } = "Microsoft YaHei";
        public string FontSource { get; set; }
        /// <summary>
        /// A non-empty FontSource takes precedence over FontFamily for rendering.
        /// </summary>
        public string RenderFont => string.IsNullOrEmpty(FontSource) ? FontFamily : FontSource;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public double FontPixels { get; set; }
        public double WidthScale { get; set; } = 1;
        public string ColorHex { get; set; } = "#000000";
        public string BackgroundHex { get; set; } = "#FFFFFF";
        public bool Included { get; set; } = true;
        public int Revision { get; set; }
        /// <summary>
        /// Assign resets FontPixels to the paragraph median only while this is 0.
        /// </summary>
        public int StyleRevision { get; set; }
        public List<FontMatchCandidate> FontCandidates { get; set; } = new List<FontMatchCandidate>();
        public string FontStatus { get; set; } = "字体待匹配";
        /// <summary>
        /// Prefixes mark skipped regions and regions carrying a suggestion.
        /// </summary>
        public string Label => (Included ? "" : "跳过 · ") + (Suggestion == null ? "" : "建议 · ") + Text;
        public override string ToString() => Label;
    }
}
