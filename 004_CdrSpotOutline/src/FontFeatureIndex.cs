/*
 * Builds and queries a font-similarity index by driving a long-lived Python worker process that
 * exchanges one JSON object per line over its standard input and output. FontFeatureIndex renders
 * sample text for catalog faces to PNG. It registers them with the worker through a "prepare"
 * request, batches of "add" requests and a "finish" request, then sends "query" requests carrying
 * cropped ink images to get candidate font keys. FontFeatureProcess owns the worker: it unpacks a
 * hashed runtime archive once, starts worker.py, checks a ready handshake and serialises calls
 * under one lock. Its idle timer stops the worker after three quiet minutes, and its Generation
 * counter tells the index when a fresh worker needs preparing again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CdrSpotOutline
{
    internal sealed class FontFeatureIndex : IDisposable
    {
        private readonly ImageTextFontCatalog catalog;
        private readonly FontFeatureProcess worker;
        /// <summary>
        /// Starts at -1 so it can never equal the worker's Generation before the first successful
        /// Prepare.
        /// </summary>
        private int generation = -1;
        /// <summary>
        /// Keys the worker still lacked features for after "finish"; Find adds any of these that
        /// are allowed, so they are never filtered out by the search.
        /// </summary>
        private HashSet<string> missing = new HashSet<string>();
        internal string Notice { get; private set; }
        internal double EncodeMilliseconds { get; private set; }
        internal double SearchMilliseconds { get; private set; }
        internal string Backend { get; private set; }

        internal FontFeatureIndex(ImageTextFontCatalog catalog, string engineDirectory = null)
        {
            this.catalog = catalog;
            worker = new FontFeatureProcess(engineDirectory);
        }

        private static Dictionary<string, object> Request(string op)
        {
            return new Dictionary<string, object> { { "op", op } };
        }

        private static string[] Strings(object value)
        {
            // Turns a deserialized JSON array into strings; a null value makes the LINQ Cast call
            // throw.
            return ((System.Collections.IEnumerable)value).Cast<object>().Select(Convert.ToString).ToArray();
        }

        internal void Prepare(CancellationToken token, IProgress<string> progress)
        {
            // Skips all work only when the same worker instance that was prepared is still alive;
            // a restarted worker has a new Generation and is prepared again.
            if (generation == worker.Generation && worker.Running) return;
            // ToDictionary throws if the catalog holds two faces with the same key.
            var faces = catalog.Faces.ToDictionary(f => f.Key);
            var prepare = Request("prepare");
            prepare["root"] = catalog.FeatureDirectory ?? Path.Combine(Settings.DataDirectory, "FontLibrary", "features");
            prepare["shared"] = catalog.SharedFeatureDirectory;
            prepare["keys"] = faces.Keys.ToArray();
            // The worker answers with the keys that have no stored features, and only those faces
            // are rendered below.
            var first = worker.Call(prepare, token, progress);
            // This local shadows the field; the field is only replaced after "finish" succeeds.
            var missing = Strings(first["missing"]);
            int done = 0;
            var pending = new List<Dictionary<string, object>>();
            foreach (string key in missing)
            {
                token.ThrowIfCancellationRequested();
                if (progress != null) progress.Report("建立字体特征 " + (++done) + " / " + missing.Length + " · 可继续操作 CDR");
                try
                {
                    // Each exemplar text becomes one sample, so a face with no usable exemplar
                    // adds nothing.
                    var items = Exemplars(faces[key]).Select(text => new Dictionary<string, object> { { "key", key }, { "image", RenderSample(faces[key].Typeface(), text) } }).ToArray();
                    // Keeps each "add" request at no more than 8 samples: with 6 pending and a
                    // face giving 2, all 8 go together, but with 7 pending the 7 are sent first
                    // and the 2 start a new batch.
                    if (pending.Count + items.Length > 8) { Add(pending, token, progress); pending.Clear(); }
                    pending.AddRange(items);
                }
                catch (Exception e) when (e is IOException || e is ArgumentException || e is NotSupportedException || e is FileFormatException) { }
            }
            if (pending.Count > 0) Add(pending, token, progress);
            // "finish" returns the final missing set and a notice text.
            first = worker.Call(Request("finish"), token, progress);
            this.missing = new HashSet<string>(Strings(first["missing"]));
            Notice = Convert.ToString(first["notice"]);
            if (this.missing.Count > 0) Notice += " " + this.missing.Count + " 个字体样式使用字形比对。";
            // Recorded only after every call succeeded; if any call throws, the next Prepare
            // starts over.
            generation = worker.Generation;
            if (progress != null) progress.Report(string.IsNullOrWhiteSpace(Notice) ? "字体特征已就绪，下次直接复用。" : Notice.Trim());
        }

        private void Add(List<Dictionary<string, object>> samples, CancellationToken token, IProgress<string> progress)
        {
            var request = Request("add");
            request["samples"] = samples;
            worker.Call(request, token, progress);
        }

        /// <summary>
        /// Ensures the worker is prepared, then asks it for up to 80 matching keys among the
        /// allowed ones, recording timing and backend figures from the reply.
        /// </summary>
        internal HashSet<string> Find(string[] images, string[] allowed, CancellationToken token, IProgress<string> progress)
        {
            Prepare(token, progress);
            if (progress != null) progress.Report("检索相似字体…");
            var request = Request("query");
            request["images"] = images;
            request["allowed"] = allowed;
            request["limit"] = 80;
            var result = worker.Call(request, token, progress);
            EncodeMilliseconds = Convert.ToDouble(result["encoded_ms"], CultureInfo.InvariantCulture);
            SearchMilliseconds = Convert.ToDouble(result["search_ms"], CultureInfo.InvariantCulture);
            // Falls back to "exact" when the worker reports no backend.
            Backend = result.TryGetValue("backend", out object v) ? Convert.ToString(v) : "exact";
            var keys = new HashSet<string>(Strings(result["keys"]));
            // Allowed faces without features are always returned, since the search cannot rank
            // them.
            keys.UnionWith(allowed.Where(missing.Contains));
            return keys;
        }

        /// <summary>
        /// Runs a full Prepare on a pool thread at below-normal priority, then disposes the index
        /// and so stops its worker; the priority is restored because pool threads are reused.
        /// </summary>
        internal static async Task<string> BuildAsync(ImageTextFontCatalog catalog, CancellationToken token, IProgress<string> progress)
        {
            return await Task.Run(() =>
            {
                var thread = Thread.CurrentThread;
                var priority = thread.Priority;
                try
                {
                    thread.Priority = ThreadPriority.BelowNormal;
                    using (var index = new FontFeatureIndex(catalog))
                    {
                        index.Prepare(token, new FontLibraryProgress(progress));
                        return index.Notice;
                    }
                }
                finally { thread.Priority = priority; }
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Yields up to two sample texts built only from characters the face contains, checked
        /// against fixed character sets.
        /// </summary>
        internal static IEnumerable<string> Exemplars(ImageTextFontFace face)
        {
            string chinese = new string("永和国风天地人文山水明月清新自然美好生活设计印刷文字样式字体识别".Where(face.Contains).ToArray());
            // Needs at least 12 supported Chinese characters and uses up to 4 lines of 6; with 20
            // supported, 20 / 6 = 3 lines from the first 18 characters.
            if (chinese.Length >= 12) yield return string.Join("\n", Enumerable.Range(0, Math.Min(4, chinese.Length / 6)).Select(i => chinese.Substring(i * 6, 6)));
            // The pangram is used only when every one of its letters is supported; otherwise
            // alphanumerics are tried, but only if the Chinese sample was not produced.
            if ("The quick\nbrown fox\njumps over\nthe lazy dog".Where(char.IsLetter).All(face.Contains)) yield return "The quick\nbrown fox\njumps over\nthe lazy dog";
            else if (chinese.Length < 12)
            {
                string supported = new string("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789".Where(face.Contains).ToArray());
                if (supported.Length >= 12) yield return string.Join("\n", Enumerable.Range(0, Math.Min(4, supported.Length / 6)).Select(i => supported.Substring(i * 6, 6)));
            }
        }

        internal static string RenderSample(Typeface face, string text)
        {
            // Renders at 32 device-independent units with a pixels-per-dip of 1.0.
            var formatted = new FormattedText(text, CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight, face, 32, Brushes.Black, 1.0);
            // Adds a 6-pixel margin on each side, with a floor of 16 pixels.
            int width = Math.Max(16, (int)Math.Ceiling(formatted.WidthIncludingTrailingWhitespace) + 12);
            int height = Math.Max(16, (int)Math.Ceiling(formatted.Height) + 12);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                dc.DrawText(formatted, new Point(6, 6));
            }
            // 96 DPI makes one device-independent unit one pixel, matching the measured size.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return Png(bitmap);
        }

        /// <summary>
        /// Produces a black-on-white grayscale PNG of the ink area, padded by 6 pixels like
        /// RenderSample, so query images look like the indexed samples.
        /// </summary>
        internal static string QueryImage(BitmapSource image, Rect bounds, FontRaster raster)
        {
            // Clips the requested bounds to the image before computing the copy rectangle.
            bounds.Intersect(new Rect(0, 0, image.PixelWidth, image.PixelHeight));
            int x = Math.Max(0, (int)bounds.X), y = Math.Max(0, (int)bounds.Y);
            int w = Math.Min(image.PixelWidth - x, (int)Math.Ceiling(bounds.Width));
            int h = Math.Min(image.PixelHeight - y, (int)Math.Ceiling(bounds.Height));
            var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            byte[] pixels = new byte[w * h * 4];
            converted.CopyPixels(new Int32Rect(x, y, w, h), pixels, w * 4, 0);
            var bg = (Color)ColorConverter.ConvertFromString(raster.BackgroundHex ?? "#FFFFFF");
            var fg = (Color)ColorConverter.ConvertFromString(raster.ColorHex ?? "#000000");
            // Ink strength is scaled by the background-to-text colour distance; for white and
            // black that is about 441.7, so an opaque grey of 128 sits about 220 from white,
            // giving ink near 0.498 and an output value of 128. The floor of 32 keeps a
            // near-identical colour pair from magnifying small differences.
            double range = Math.Max(32, Distance(bg.R, bg.G, bg.B, fg));
            int inkWidth = Math.Max(1, (int)raster.InkWidth), inkHeight = Math.Max(1, (int)raster.InkHeight);
            // Starts fully white so padding and pixels outside the crop stay background.
            byte[] output = Enumerable.Repeat((byte)255, (inkWidth + 12) * (inkHeight + 12)).ToArray();
            for (int row = 0; row < inkHeight; row++)
                for (int col = 0; col < inkWidth; col++)
                {
                    // Ink coordinates are taken relative to the cropped region, not the whole
                    // image.
                    int px = (int)raster.InkLeft + col, py = (int)raster.InkTop + row;
                    if (px >= w || py >= h) continue;
                    // Bgra32 stores blue, green, red, alpha, hence red at offset 2 and blue at
                    // offset 0.
                    int o = (py * w + px) * 4;
                    // Alpha scales the ink, so transparent pixels count as background.
                    double ink = Distance(pixels[o + 2], pixels[o + 1], pixels[o], bg) / range * pixels[o + 3] / 255.0;
                    output[(row + 6) * (inkWidth + 12) + col + 6] = (byte)Math.Round(255 * (1 - Math.Min(1, ink)));
                }
            return Png(BitmapSource.Create(inkWidth + 12, inkHeight + 12, 96, 96, PixelFormats.Gray8, null, output, inkWidth + 12));
        }

        private static double Distance(byte r, byte g, byte b, Color c)
        {
            return Math.Sqrt((r - c.R) * (r - c.R) + (g - c.G) * (g - c.G) + (b - c.B) * (b - c.B));
        }

        /// <summary>
        /// Encodes a bitmap as PNG and returns it as Base64 for the JSON requests.
        /// </summary>
        private static string Png(BitmapSource image)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var output = new MemoryStream())
            {
                encoder.Save(output);
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public void Dispose()
        {
            worker.Dispose();
        }
    }

    /// <summary>
    /// Owns one worker process at a time; every access to the process goes through the sync lock.
    /// </summary>
    internal sealed class FontFeatureProcess : IDisposable
    {
        private readonly object sync = new object();
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly string directory;
        /// <summary>
        /// Created disarmed; Call stops it while running and rearms it for three minutes
        /// afterwards. Its callback uses TryEnter, so it gives up rather than wait behind a running
        /// call.
        /// </summary>
        private readonly Timer idle;
        private Process process;
        /// <summary>
        /// Volatile because Dispose sets it outside the lock while Call reads it.
        /// </summary>
        private volatile bool disposed;

        internal static string DefaultDirectory { get { return Path.Combine(BundledOcrEngine.DefaultDirectory, "FontRetrieval"); } }
        /// <summary>
        /// Incremented on every worker start, including one whose handshake later fails.
        /// </summary>
        internal int Generation { get; private set; }
        internal bool Running { get { lock (sync) return process != null && !process.HasExited; } }

        internal FontFeatureProcess(string directory = null)
        {
            this.directory = directory ?? DefaultDirectory;
            idle = new Timer(_ =>
            {
                if (!Monitor.TryEnter(sync)) return;
                try { Stop(); }
                finally { Monitor.Exit(sync); }
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Unpacks the runtime archive into a folder named by its content hash, at most once per
        /// hash, and returns the path of the bundled python.exe.
        /// </summary>
        private string Runtime(CancellationToken token, IProgress<string> progress)
        {
            string archive = Path.Combine(directory, "runtime.payload");
            if (!File.Exists(archive)) throw new IOException("字体识别运行文件缺失，请运行“OCR 与字体识别组件”安装包，选择当前 CorelDRAW 目录进行安装或修复。");
            string hash;
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(archive))
                hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            // The first 16 hex digits of the SHA-256 name the folder, so a changed archive unpacks
            // into a new folder while an unchanged one is reused.
            string root = Path.Combine(Settings.DataDirectory, "FontRuntime", hash.Substring(0, 16));
            string python = Path.Combine(root, "python.exe");
            // A session-local named mutex keeps two processes from unpacking the same archive at
            // once.
            using (var mutex = new Mutex(false, "Local\\CdrFontRuntime" + hash.Substring(0, 16)))
            {
                bool owned = false;
                try
                {
                    while (!owned)
                    {
                        token.ThrowIfCancellationRequested();
                        // Waits in 100 ms steps so cancellation is noticed; an abandoned mutex
                        // still counts as acquired.
                        try { owned = mutex.WaitOne(100); }
                        catch (AbandonedMutexException) { owned = true; }
                    }
                    // The .ready marker is written last, so its absence means the folder is
                    // incomplete.
                    if (!File.Exists(Path.Combine(root, ".ready")) || !File.Exists(python))
                    {
                        if (progress != null) progress.Report("首次准备字体识别运行文件…");
                        // Unpacks into a unique temporary folder and moves it into place, so the
                        // final folder never appears half-written.
                        string temporary = root + "." + Guid.NewGuid().ToString("N");
                        Directory.CreateDirectory(temporary);
                        try
                        {
                            using (var package = ZipFile.OpenRead(archive))
                                foreach (var entry in package.Entries)
                                {
                                    token.ThrowIfCancellationRequested();
                                    string output = Path.GetFullPath(Path.Combine(temporary, entry.FullName));
                                    // Rejects any entry whose resolved path falls outside the
                                    // temporary folder.
                                    if (!output.StartsWith(temporary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                        throw new InvalidDataException("字体运行包路径无效。");
                                    // An entry with an empty name is a directory entry.
                                    if (entry.Name.Length == 0) Directory.CreateDirectory(output);
                                    else { Directory.CreateDirectory(Path.GetDirectoryName(output)); entry.ExtractToFile(output, true); }
                                }
                            File.WriteAllText(Path.Combine(temporary, ".ready"), hash);
                            // Removes an incomplete earlier folder so the move can take its name.
                            if (Directory.Exists(root)) Directory.Delete(root, true);
                            Directory.Move(temporary, root);
                        }
                        finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
                    }
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
            return python;
        }

        /// <summary>
        /// Sends one request and returns its "result" object, starting the worker first if needed;
        /// any failure or cancellation stops the worker, so the next call starts a fresh one.
        /// </summary>
        internal Dictionary<string, object> Call(Dictionary<string, object> request, CancellationToken token, IProgress<string> progress)
        {
            lock (sync)
            {
                if (disposed) throw new ObjectDisposedException("FontFeatureProcess");
                idle.Change(Timeout.Infinite, Timeout.Infinite);
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token))
                {
                    // Caps each call, including unpacking and startup, at five minutes.
                    linked.CancelAfter(TimeSpan.FromMinutes(5));
                    var invoke = linked.Token;
                    try
                    {
                        if (process == null || process.HasExited)
                        {
                            Stop();
                            string python = Runtime(invoke, progress);
                            invoke.ThrowIfCancellationRequested();
                            // -B stops Python writing bytecode files, and -u makes output
                            // unbuffered so replies arrive line by line.
                            var info = new ProcessStartInfo(python, "-B -u \"" + Path.Combine(directory, "worker.py") + "\"")
                            {
                                WorkingDirectory = directory,
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardInput = true,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                StandardOutputEncoding = Encoding.UTF8,
                                StandardErrorEncoding = Encoding.UTF8
                            };
                            info.EnvironmentVariables["PYTHONUTF8"] = "1";
                            process = new Process { StartInfo = info };
                            process.Start();
                            Generation++;
                            process.PriorityClass = ProcessPriorityClass.BelowNormal;
                            // Standard error is read and discarded so a full pipe cannot block the
                            // worker.
                            process.ErrorDataReceived += (s, e) => { };
                            process.BeginErrorReadLine();
                            // The first line must be {"ready": true} before any request is sent.
                            var hello = Read(invoke);
                            if (!(hello.ContainsKey("ready") && object.Equals(hello["ready"], true))) throw new IOException("字体识别进程启动失败，请修复插件安装。");
                        }
                        string id = Guid.NewGuid().ToString("N");
                        // The random id lets the reply be matched to this request.
                        request["id"] = id;
                        // UTF-8 without a byte order mark, one JSON object ending in a newline.
                        byte[] payload = new UTF8Encoding(false).GetBytes(Json().Serialize(request) + "\n");
                        process.StandardInput.BaseStream.WriteAsync(payload, 0, payload.Length, invoke).GetAwaiter().GetResult();
                        process.StandardInput.BaseStream.FlushAsync(invoke).GetAwaiter().GetResult();
                        Dictionary<string, object> message;
                        // Lines holding a "progress" key are forwarded to progress; the first
                        // other line is the reply.
                        while (true)
                        {
                            message = Read(invoke);
                            object report;
                            if (!message.TryGetValue("progress", out report)) break;
                            if (progress != null) progress.Report(Convert.ToString(report));
                        }
                        object reply;
                        if (!message.TryGetValue("id", out reply) || !id.Equals(reply)) throw new IOException("字体识别响应关联失败，请重试。");
                        object error;
                        if (message.TryGetValue("error", out error)) throw new InvalidOperationException("字体特征处理失败：" + error);
                        return (Dictionary<string, object>)message["result"];
                    }
                    catch (OperationCanceledException)
                    {
                        Stop();
                        if (token.IsCancellationRequested || lifetime.IsCancellationRequested) throw;
                        throw new TimeoutException("字体任务等待超时，已保存的特征可继续使用。");
                    }
                    catch { Stop(); throw; }
                    finally
                    {
                        // Dispose may free the timer at the same time, which is why
                        // ObjectDisposedException is ignored here.
                        if (!disposed)
                            try { idle.Change(TimeSpan.FromMinutes(3), Timeout.InfiniteTimeSpan); }
                            catch (ObjectDisposedException) { }
                    }
                }
            }
        }

        private static JavaScriptSerializer Json()
        {
            // Raises the serializer limit to 32 MB for large image payloads.
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        }

        /// <summary>
        /// ReadLineAsync cannot be cancelled, so it races against a task completed by the token.
        /// </summary>
        private Dictionary<string, object> Read(CancellationToken token)
        {
            var read = process.StandardOutput.ReadLineAsync();
            var cancelled = new TaskCompletionSource<bool>();
            using (token.Register(() => cancelled.TrySetResult(true)))
            {
                if (Task.WhenAny(read, cancelled.Task).GetAwaiter().GetResult() != read)
                {
                    // The abandoned read's later exception is observed so it is not left
                    // unobserved; Call then stops the process, which ends that read.
                    read.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    token.ThrowIfCancellationRequested();
                }
                string line = read.GetAwaiter().GetResult();
                // A null line means the worker closed its output; lines over 16 MB are refused.
                if (line == null || line.Length > 16 * 1024 * 1024) throw new IOException("字体识别进程已结束，请重试。");
                // Any JSON that is not an object counts as an invalid reply.
                return Json().DeserializeObject(line) as Dictionary<string, object> ?? throw new IOException("字体识别响应无效。");
            }
        }

        /// <summary>
        /// Callers must hold sync; the field is cleared first so later checks see no process even
        /// if Kill fails.
        /// </summary>
        private void Stop()
        {
            Process owned = process;
            process = null;
            if (owned == null) return;
            // Kill can throw if the process exits just before it; these errors are ignored and the
            // handle is always disposed.
            try { if (!owned.HasExited) owned.Kill(); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            finally { owned.Dispose(); }
        }

        /// <summary>
        /// Cancels the lifetime token so a call in progress fails fast; if that call still holds
        /// the lock, stopping is queued to run once it is released.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            lifetime.Cancel();
            idle.Dispose();
            if (Monitor.TryEnter(sync))
            {
                try { Stop(); }
                finally { Monitor.Exit(sync); }
            }
            else
                ThreadPool.QueueUserWorkItem(_ => { lock (sync) Stop(); });
        }
    }
}
