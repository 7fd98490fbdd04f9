/*
 * Tests text recognition end to end. Images are drawn with System.Drawing or exported from a
 * drawing selection and given to ImageOcrEngine as a file path. Its JSON reply is parsed with
 * JavaScriptSerializer and checked for the code, the image size, the line texts and the four-point
 * boxes. BundledOcrEngine is checked on the same image through its plain-text result. Broken
 * worker scripts must fail with distinct messages, and OcrRuntime must refuse a package that fails
 * its checksum and then install the correct one. Each test owns a temporary root, removed on
 * Dispose, that holds its images and the runtime cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using CdrSpotOutline.TextRecovery;
using Xunit;

namespace CdrSpotOutline.Tests
{
    /// <summary>
    /// OCR through ImageOcrEngine and the worker stand-in (Ocr/V6 beside CdrSpotOutline.dll, packed
    /// by stubs/OcrWorker; tesseract with chi_sim does the recognition).
    /// </summary>
    public sealed class OcrTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "ocr-tests-" + Guid.NewGuid().ToString("N"));

        public OcrTests() { Directory.CreateDirectory(root); }
        /// <summary>
        /// An IOException on delete is ignored, so cleanup never fails a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        /// <summary>A white PNG with one line of black text per argument.</summary>
        string Png(params string[] lines)
        {
            string path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".png");
            // Each line gets 90 px plus a 20 px margin, so two lines make a 900 × 200 bitmap, the
            // size the reply must echo.
            using (var bitmap = new Bitmap(900, 90 * lines.Length + 20))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                using (var font = new Font("WenQuanYi Micro Hei", 36))
                {
                    graphics.Clear(Color.White);
                    // Each line starts at x 20, and its y is 20 + 90 × i.
                    for (int i = 0; i < lines.Length; i++) graphics.DrawString(lines[i], font, Brushes.Black, 20, 20 + 90 * i);
                }
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Each engine keeps its runtime cache under this test's root. A null worker leaves the
        /// choice of worker to the engine.
        /// </summary>
        ImageOcrEngine Engine(string worker = null) => new ImageOcrEngine(workerPath: worker, runtimeCacheDirectory: Path.Combine(root, "cache"));

        /// <summary>
        /// Recognised text may space words differently, so comparisons drop all whitespace.
        /// </summary>
        static string Plain(string text) => new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());

        [Fact]
        public async Task RecognisesChineseAndLatinLinesIntoRegions()
        {
            string png = Png("颜色蓝色 120mm", "Hello World 印刷");
            using (var engine = Engine())
            {
                // ImageTextSession.Parse reads this reply; it holds a WPF BitmapSource, which Mono
                // can't load, so the fields it reads are checked here.
                var reply = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(await engine.RecognizeAsync(png, CancellationToken.None));
                // The code must be 100, and the width and height must match the 900 × 200 bitmap.
                Assert.Equal(new object[] { 100, 900, 200 }, new[] { reply["code"], reply["width"], reply["height"] });
                var data = ((object[])reply["data"]).Cast<Dictionary<string, object>>().ToArray();
                // One data record comes back per drawn line, in top-to-bottom order.
                Assert.Equal(new[] { "颜色蓝色120mm", "HelloWorld印刷" }, data.Select(r => Plain((string)r["text"])));
                Assert.All(data, r => Assert.Equal(4, ((object[])r["box"]).Length));
            }
            using (var bundled = new BundledOcrEngine(60))
                Assert.Equal("颜色蓝色120mm\rHelloWorld印刷", string.Join("\r", (await bundled.ExtractAsync(png, CancellationToken.None)).Split('\r').Select(Plain)));
        }

        /// <summary>
        /// Artistic text selected in the host stand-in, exported as ImageTextSession.FromSelection
        /// exports it (the session itself holds a WPF BitmapSource), at 300 dpi of the selection's size.
        /// </summary>
        [Fact]
        public async Task SelectionExportsAt300DpiAndIsRecognised()
        {
            var app = new Corel.Interop.VGCore.Application();
            var layer = app.CreateDocument().ActiveLayer;
            var range = app.CreateShapeRange();
            // y grows upward on the page, so the line at y 25 sits above the line at y 10 and is
            // read first.
            range.Add(layer.CreateArtisticText(10, 25, "颜色蓝色 120mm", Font: "WenQuanYi Micro Hei", Size: 24));
            range.Add(layer.CreateArtisticText(10, 10, "Hello World 印刷", Font: "WenQuanYi Micro Hei", Size: 24));
            range.CreateSelection();
            // The snapshot supplies the exported FilePath, Width, Height and Unit used below, and
            // it is disposed after recognition.
            using (var snapshot = OcrSelectionExporter.Export(app, null))
            using (var engine = Engine())
            {
                // Converts a size in the snapshot's unit to millimetres, then to pixels at 300 dpi
                // with 25.4 mm per inch, rounded up. For example, 50 mm gives ceil(590.55) = 591.
                int Pixels(double size) => (int)Math.Ceiling(app.ConvertUnits(size, snapshot.Unit, Corel.Interop.VGCore.cdrUnit.cdrMillimeter) * 300 / 25.4);
                var reply = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(await engine.RecognizeAsync(snapshot.FilePath, CancellationToken.None));
                Assert.Equal(new object[] { 100, Pixels(snapshot.Width), Pixels(snapshot.Height) }, new[] { reply["code"], reply["width"], reply["height"] });
                Assert.Equal(new[] { "颜色蓝色120mm", "HelloWorld印刷" }, ((object[])reply["data"]).Cast<Dictionary<string, object>>().Select(r => Plain((string)r["text"])));
            }
        }

        /// <summary>
        /// Outlined 72 pt text on a bordered white label, exported the same way: glyphs some 250 px tall,
        /// read scaled down, with the box in the exported image's pixels.
        /// </summary>
        [Fact]
        public async Task LargeOutlinedGlyphsAreRecognised()
        {
            var app = new Corel.Interop.VGCore.Application();
            var layer = app.CreateDocument().ActiveLayer;
            var text = layer.CreateArtisticText(20, 20, "环保包装", Font: "WenQuanYi Micro Hei", Size: 72);
            // After conversion to curves, the export holds only glyph outlines, not a text object.
            text.ConvertToCurves();
            // A rectangle 5 units beyond the text on every side is filled white and sent to the
            // back, giving the glyphs a bordered white background.
            var label = layer.CreateRectangle2(text.LeftX - 5, text.BottomY - 5, text.SizeWidth + 10, text.SizeHeight + 10);
            label.Fill.ApplyUniformFill(app.CreateRGBColor(255, 255, 255));
            label.OrderToBack();
            text.CreateSelection();
            label.AddToSelection();
            using (var snapshot = OcrSelectionExporter.Export(app, null))
            using (var engine = Engine())
            {
                var reply = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(await engine.RecognizeAsync(snapshot.FilePath, CancellationToken.None));
                var line = ((object[])reply["data"]).Cast<Dictionary<string, object>>().Single();
                Assert.Equal("环保包装", line["text"]);
                var box = ((object[])line["box"]).Cast<object[]>().Select(p => p.Select(Convert.ToInt32).ToArray()).ToArray();
                // Box corners are read as integer [x, y] pairs. Corner 2's y minus corner 0's y
                // gives the line's height, which must be at least 200 px and no more than the
                // image height.
                Assert.InRange(box[2][1] - box[0][1], 200, (int)reply["height"]);
            }
        }

        [Fact]
        public async Task BrokenWorkersAreRefused()
        {
            // A worker that exits without its greeting, and one that answers another id.
            string silent = Path.Combine(root, "silent.py"), stranger = Path.Combine(root, "stranger.py");
            // This script only imports sys and exits, so no greeting line ever arrives.
            File.WriteAllText(silent, "import sys\n");
            // Prints one JSON ready line, then reads one JSON request per line of stdin.
            string greet = "import json, sys\nprint(json.dumps({'ready': True, 'model': 'PP-OCRv6 small'}), flush=True)\nfor line in sys.stdin:\n    r = json.loads(line)\n";
            // Answers every request with the id other, which never matches the request sent.
            File.WriteAllText(stranger, greet + "    print(json.dumps({'id': 'other', 'code': 100}), flush=True)\n");
            string png = Png("印刷");
            using (var engine = Engine(silent))
                Assert.Contains("启动失败", (await Assert.ThrowsAsync<InvalidOperationException>(() => engine.RecognizeAsync(png, CancellationToken.None))).Message);
            using (var engine = Engine(stranger))
                Assert.Contains("关联失败", (await Assert.ThrowsAsync<InvalidOperationException>(() => engine.RecognizeAsync(png, CancellationToken.None))).Message);
        }

        /// <summary>
        /// The embedded manifest describes the runtime package stubs/OcrWorker packs; OcrRuntime
        /// downloads it (here through a handler serving the packed file), checks it against the
        /// manifest and installs it. A package whose bytes don't match its sha256 is refused.
        /// </summary>
        [Fact]
        public async Task RuntimeInstallsFromTheManifestAndRefusesACorruptPackage()
        {
            string folder = Path.GetDirectoryName(typeof(OcrTests).Assembly.Location);
            // Exactly one zip must sit in the ocr-runtime folder beside the test assembly, or
            // Single throws.
            byte[] package = File.ReadAllBytes(Directory.GetFiles(Path.Combine(folder, "ocr-runtime"), "*.zip").Single());
            byte[] corrupt = (byte[])package.Clone();
            // XOR with 0xff flips every bit of the middle byte, so the length stays the same but
            // the checksum no longer matches.
            corrupt[corrupt.Length / 2] ^= 0xff;
            // ReadManifest is a non-public static method, so it is reached through reflection and
            // invoked with no arguments.
            var manifest = (OcrRuntime.Manifest)typeof(OcrRuntime).GetMethod("ReadManifest", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            // The handler starts out serving the corrupt bytes. Replacing Bytes later changes what
            // the next download receives.
            var served = new Served { Bytes = corrupt };
            var runtime = new OcrRuntime(manifest, Path.Combine(root, "web"), new HttpClient(served));
            Assert.True(await runtime.CheckAsync("quick", CancellationToken.None));
            // EnsureAsync for standard downloads the corrupt bytes, rejects them on the checksum
            // with InvalidDataException, and ignores the progress callback.
            Assert.Contains("校验失败", (await Assert.ThrowsAsync<InvalidDataException>(() => runtime.EnsureAsync("standard", CancellationToken.None, _ => { }))).Message);
            served.Bytes = package;
            // With the real bytes, it returns ocr/ followed by the runtime's version, and the
            // installed payload equals the one shipped beside the assembly.
            Assert.Equal("ocr/" + runtime.Version, await runtime.EnsureAsync("standard", CancellationToken.None, _ => { }));
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "Ocr", "V6", "runtime.payload")), File.ReadAllBytes(Path.Combine(runtime.NativeDirectory, "runtime.payload")));
        }

        sealed class Served : HttpMessageHandler
        {
            public byte[] Bytes;
            /// <summary>
            /// Answers every request with 200 and the current Bytes, whatever its URL.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
                Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(Bytes) });
        }
    }
}
