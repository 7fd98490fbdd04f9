/*
 * Drives the text workbench the way its window does: requests through RecoveryService, and host
 * actions through CdrHost's private Dispatch, reached by reflection. Each test gets its own
 * Application, Document, RecoveryService and temporary web root, and Dispose deletes the web root.
 * Host fills in the capture path that RecoveryService's images map and the later ocr request
 * share. So a capture must come before ocr, mergePlan and rebuild, and those three pass back the
 * capture's token. Lines converts the OCR reply's pixel boxes into page rectangles for rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CdrSpotOutline.TextRecovery;
using Corel.Interop.VGCore;
using Xunit;

namespace CdrSpotOutline.Tests
{
    /// <summary>
    /// 文字工作台 as TextWorkbenchWindow drives it: RecoveryService requests (OCR through the web root's
    /// native-ocr-worker.py, settings) and CdrHost's actions (outlined-text capture, rebuild, mergePlan,
    /// mergeText, splitText) on the host stand-in. Under Mono two steps can't run and are skipped:
    /// CdrHost.Execute marshals onto the Dispatcher with InvokeAsync, whose DispatcherOperation&lt;T&gt;
    /// Mono's WindowsBase lacks, so the host actions go to CdrHost's Dispatch directly, as Execute
    /// does on the Dispatcher thread; and TextWorkbenchSession's methods that touch ImageTextSession
    /// (CaptureText, Undo, Dispose …) fail to compile the first time, as ImageTextSession.Image is a
    /// WPF BitmapSource.
    /// </summary>
    public sealed class TextWorkbenchTests : IDisposable
    {
        /// <summary>
        /// A separate web root per test instance, where the page payload and capture images go.
        /// </summary>
        readonly string webRoot = Path.Combine(Path.GetTempPath(), "workbench-tests-" + Guid.NewGuid().ToString("N"));
        readonly Application app = new Application();
        readonly Document document;
        readonly RecoveryService recovery;

        public TextWorkbenchTests()
        {
            document = app.CreateDocument();
            // The recovery service runs on the test thread's dispatcher and serves files from
            // webRoot.
            recovery = new RecoveryService(app, Dispatcher.CurrentDispatcher, webRoot);
        }

        public void Dispose()
        {
            recovery.Dispose();
            // IOException also covers a web root that was never created.
            try { Directory.Delete(webRoot, true); } catch (IOException) { }
        }

        /// <summary>
        /// The payload goes through JSON into a dictionary, as the window sends it; progress
        /// reports are ignored.
        /// </summary>
        Task<object> Request(string method, object payload) =>
            recovery.Request(method, Json.ToDict(Json.Encode(payload)), CancellationToken.None, _ => { });

        /// <summary>RecoveryService's "host" branch: a capture goes to the session's file, then CdrHost's Dispatch.</summary>
        object Host(string action, object payload = null)
        {
            // An omitted payload becomes an empty dictionary.
            var p = Dict(payload ?? new { });
            if (action == "capture")
            {
                var images = (Dictionary<string, string>)Field(recovery, "images");
                Directory.CreateDirectory(webRoot);
                // The same png path goes to the host and into RecoveryService's images map under
                // "restore", so a later ocr request reads the image the capture wrote.
                p["path"] = images["restore"] = Path.Combine(webRoot, "restore.png");
            }
            var host = Field(recovery, "host");
            // Exceptions are unwrapped so tests assert on the host's own exception and message.
            try { return host.GetType().GetMethod("Dispatch", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(host, new object[] { action, p }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        static object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        static IEnumerable<object> Items(object value) => ((System.Collections.IEnumerable)value).Cast<object>();

        static Dictionary<string, object> Dict(object value) => Json.ToDict(Json.Encode(value));

        Shape Outlined(double x, double y, string text)
        {
            // Converting to curves leaves outlines without text, which is the kind of shape
            // capture and rebuild work on.
            var shape = document.ActiveLayer.CreateArtisticText(x, y, text, Font: "WenQuanYi Micro Hei", Size: 72);
            shape.ConvertToCurves();
            return shape;
        }

        void Select(params Shape[] shapes)
        {
            var range = app.CreateShapeRange();
            foreach (var shape in shapes) range.Add(shape);
            range.CreateSelection();
        }

        /// <summary>The page payload as the window unpacks it, and the OCR package installed where OcrRuntime looks.</summary>
        void InstallPageAndOcr()
        {
            // The page files come from the embedded resource named by Config.PayloadResource.
            using (var payload = typeof(RecoveryService).Assembly.GetManifestResourceStream(Config.PayloadResource))
            using (var archive = new ZipArchive(payload))
                archive.ExtractToDirectory(webRoot);
            string folder = Path.GetDirectoryName(typeof(TextWorkbenchTests).Assembly.Location);
            // The single OCR package zip beside the test assembly is unpacked where the runtime
            // expects its native files.
            ZipFile.ExtractToDirectory(Directory.GetFiles(Path.Combine(folder, "ocr-runtime"), "*.zip").Single(), recovery.Runtime.NativeDirectory);
        }

        /// <summary>Lines of an OCR reply placed back on the capture frame (left, top, right, bottom), as rebuild takes them.</summary>
        static object[] Lines(Dictionary<string, object> capture, Dictionary<string, object> ocr, string font)
        {
            // Capture bounds: left, top, right, bottom in page units.
            var frame = Items(capture["bounds"]).Select(Convert.ToDouble).ToArray();
            // Page units per OCR pixel. Top exceeds bottom on the page, so sy is positive; for
            // example, a frame 100 wide and 30 high at 200×60 pixels gives sx = sy = 0.5.
            double sx = (frame[2] - frame[0]) / Convert.ToDouble(ocr["width"]), sy = (frame[1] - frame[3]) / Convert.ToDouble(ocr["height"]);
            return Items(ocr["data"]).Cast<Dictionary<string, object>>().Select(row =>
            {
                var box = Items(row["box"]).Select(p => Items(p).Select(Convert.ToDouble).ToArray()).ToArray();
                // The axis-aligned box around the OCR polygon's points.
                double left = box.Min(p => p[0]), top = box.Min(p => p[1]), right = box.Max(p => p[0]), bottom = box.Max(p => p[1]);
                // Pixel y grows downward and page y upward, hence the subtraction from the frame
                // top. With the frame above at left 20, top 130, pixel (10, 6) maps to (25, 127).
                // Spaces are removed from the text.
                return (object)new { text = ((string)row["text"]).Replace(" ", ""), font, rect = new[] { frame[0] + left * sx, frame[1] - top * sy, (right - left) * sx, (bottom - top) * sy } };
            }).ToArray();
        }

        [Fact]
        public async Task OutlinedTextIsCapturedRecognisedAndRebuiltAsArtisticText()
        {
            InstallPageAndOcr();
            Assert.True(File.Exists(recovery.Runtime.WorkerPath));
            var source = Outlined(20, 100, "专色刀线");
            Select(source);
            // Warming up reports the model used for standard mode.
            Assert.Equal(new Dictionary<string, object> { { "ready", true }, { "mode", "standard" }, { "model", "PP-OCRv6 small" } }, Dict(await Request("warmOcr", new { mode = "standard" })));
            var capture = Dict(Host("capture", new { mode = "restore" }));
            Assert.Equal("restore", capture["mode"]);
            var ocr = Dict(await Request("ocr", new { mode = "standard" }));
            Assert.Equal("PP-OCRv6 small", ocr["model"]);

            var lines = Lines(capture, ocr, "WenQuanYi Micro Hei");
            // One line forms one merge group.
            Assert.Equal("[[0]]", Json.Encode(Host("mergePlan", new { token = capture["token"], lines })));

            // The face catalog comes from GDI on the host; the stand-in's text uses the test font.
            CdrFonts.SetCatalog(new[] { new CdrFace { Name = "WenQuanYi Micro Hei", Family = "WenQuanYi Micro Hei" } });
            int count = document.ActiveLayer.Shapes.Count;
            var rebuilt = Dict(Host("rebuild", new { token = capture["token"], lines }));
            Assert.Equal(1, rebuilt["count"]);
            var text = app.ActiveSelectionRange.Cast<Shape>().Single();
            Assert.Equal("专色刀线", text.Text.Story.Text);
            // The layer gains one net shape, the rebuilt text now selected.
            Assert.Equal(count + 1, document.ActiveLayer.Shapes.Count);
        }

        [Fact]
        public async Task TextFramesAreMergedAndSplitWithTheSavedAlignment()
        {
            // Settings persist between runs, so the saved copy is written back in finally.
            var saved = TextGenerationSettings.Load();
            try
            {
                // setMergeAlignment returns the updated settings, and generationSettings reads the
                // same value back.
                Assert.Equal("start", ((TextGenerationSettings)await Request("setMergeAlignment", new { alignment = "start" })).MergeAlignment);
                Assert.Equal("start", ((TextGenerationSettings)await Request("generationSettings", new { })).MergeAlignment);
                var first = document.ActiveLayer.CreateArtisticText(10, 60, "第一行", Font: "WenQuanYi Micro Hei", Size: 24);
                var second = document.ActiveLayer.CreateArtisticText(10, 20, "第二行", Font: "WenQuanYi Micro Hei", Size: 24);
                Select(first, second);
                Assert.Equal(2, Dict(Host("mergeText"))["count"]);
                var merged = app.ActiveSelectionRange.Cast<Shape>().Single();
                // Merging joins the lines with \r, top line first.
                Assert.Equal("第一行\r第二行", merged.Text.Story.Text);
                Host("splitText");
                // Sorted because the order of the split shapes is not asserted.
                Assert.Equal(new[] { "第一行", "第二行" }, app.ActiveSelectionRange.Cast<Shape>().Select(s => s.Text.Story.Text).OrderBy(t => t));
            }
            finally { saved.Save(); }
        }

        [Fact]
        public async Task NoSelectionABadRangeAndAChangedSourceAreRefused()
        {
            // An empty range makes the selection empty.
            app.CreateShapeRange().CreateSelection();
            Assert.Contains("请用选择工具选中", Assert.ThrowsAny<Exception>(() => Host("capture", new { mode = "restore" })).Message);
            Assert.Contains("请用选择工具选中", Assert.ThrowsAny<Exception>(() => Host("mergeText")).Message);
            Assert.Contains("请在 CDR 中选中", Assert.Throws<InvalidOperationException>(() => TextWorkbenchNative.Arrange(app, false)).Message);
            // ocr before any capture is refused.
            Assert.Contains("请先识别一次选区", (await Assert.ThrowsAsync<InvalidOperationException>(() => Request("ocr", new { mode = "standard" }))).Message);

            var source = Outlined(20, 100, "印刷");
            Select(source);
            var capture = Dict(Host("capture", new { mode = "restore" }));
            var frame = Items(capture["bounds"]).Select(Convert.ToDouble).ToArray();
            CdrFonts.SetCatalog(new[] { new CdrFace { Name = "WenQuanYi Micro Hei", Family = "WenQuanYi Micro Hei" } });
            // fontRuns entries hold start, length and face; the rect covers the whole captured
            // frame.
            object Line(int start) => new { text = "印刷", font = "WenQuanYi Micro Hei", rect = new[] { frame[0], frame[1], frame[2] - frame[0], frame[1] - frame[3] }, fontRuns = new[] { new object[] { start, 1, "WenQuanYi Micro Hei" } } };
            // Start 2 in the two-character 印刷 falls outside the text.
            Assert.Contains("范围无效", Assert.ThrowsAny<Exception>(() => Host("rebuild", new { token = capture["token"], lines = new[] { Line(2) } })).Message);
            // Moving the source after the capture makes rebuild refuse even a valid run.
            source.Move(5, 0);
            Assert.Contains("原对象已发生变化", Assert.ThrowsAny<Exception>(() => Host("rebuild", new { token = capture["token"], lines = new[] { Line(0) } })).Message);
        }
    }
}
