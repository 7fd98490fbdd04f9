/*
 * Recognises text in an image file under a time limit and turns the engine's JSON reply into one
 * string. The caller's token is linked with a per-instance deadline (45 s by default), so only the
 * deadline firing becomes a TimeoutException, while the caller's own cancellation passes through
 * unchanged. The reply must carry code 100 and a data array of items with text, and blank lines
 * are dropped. The wrapped engine lives as long as this instance and is released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CdrSpotOutline
{
    /// <summary>
    /// The OCR runtime that the "OCR 与字体识别组件" installer puts beside the add-in (Ocr\V6 for
    /// PP-OCRv6, Ocr\FontRetrieval for fonts). ExtractAsync runs ImageOcrEngine on it and returns
    /// the recognised lines as plain text.
    /// </summary>
    public sealed class BundledOcrEngine : IDisposable
    {
        public static string DefaultDirectory
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(BundledOcrEngine).Assembly.Location), "Ocr"); }
        }

        private readonly ImageOcrEngine engine = new ImageOcrEngine();
        private readonly int timeoutSeconds;

        public BundledOcrEngine(int timeoutSeconds = 45)
        {
            this.timeoutSeconds = timeoutSeconds;
        }

        /// <summary>
        /// Lines are joined with CR, the host's paragraph break, as OcrExtractionClient.Parse
        /// returns them.
        /// </summary>
        public async Task<string> ExtractAsync(string path, CancellationToken token)
        {
            string raw;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                try { raw = await engine.RecognizeAsync(path, deadline.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // Reached only when the deadline fired and the caller's token is still live,
                    // e.g. 45 s elapsed with the default.
                    throw new TimeoutException("图片识别超时，请缩小识别区域后重试。");
                }
            }
            var root = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 }.DeserializeObject(raw) as Dictionary<string, object>;
            // A null root, a missing code or any code other than 100 fails, and the engine's error
            // text is shown when it gives one.
            if (root == null || !root.TryGetValue("code", out object code) || Convert.ToInt32(code) != 100)
                throw new InvalidOperationException("图片识别失败：" + (root != null && root.TryGetValue("error", out object error) ? Convert.ToString(error) : "请检查 OCR 运行文件。"));
            // Each data item must be a dictionary with a text entry, or the cast or lookup throws;
            // items "A", " ", "B" give "A\rB".
            string text = string.Join("\r", ((object[])root["data"]).Cast<Dictionary<string, object>>()
                .Select(item => Convert.ToString(item["text"])).Where(line => !string.IsNullOrWhiteSpace(line)));
            if (text.Length == 0) throw new InvalidOperationException("图片中未识别到文字。");
            // The limit counts the joined text, CR separators included.
            if (text.Length > 12000) throw new InvalidOperationException("识别文字超过 12000 字符，请分区识别。");
            return text;
        }

        public void Dispose()
        {
            engine.Dispose();
        }
    }
}
