using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CdrSpotOutline
{
    /// <summary>
    /// Owns at most one recognition worker process. The gate lets one request talk to it at a time,
    /// and the idle timer stops the worker after a quiet period.
    /// </summary>
    public sealed class ImageOcrEngine : IDisposable
    {
        private readonly string directory;
        private readonly string tier;
        private readonly string? modelsDirectory;
        private readonly string workerPath;
        private readonly string runtimeCacheDirectory;
        private Process? process;
        private readonly Timer idle;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private volatile bool disposed;
        private readonly bool keepWarm;
        private readonly bool reusePreviousRuntime;
        private bool warmed;
        public ImageOcrEngine(string? directory = null, string tier = "small", string? modelsDirectory = null, string? workerPath = null, bool keepWarm = false, string? runtimeCacheDirectory = null)
        {
            this.directory = Path.GetFullPath(directory ?? Path.Combine(BundledOcrEngine.DefaultDirectory, "V6"));
            this.tier = tier;
            this.modelsDirectory = modelsDirectory == null ? null : Path.GetFullPath(modelsDirectory);
            this.workerPath = Path.GetFullPath(workerPath ?? Path.Combine(this.directory, "worker.py"));
            this.keepWarm = keepWarm;
            // A previously extracted runtime is reused only when no explicit cache directory was
            // passed.
            this.reusePreviousRuntime = runtimeCacheDirectory == null;
            this.runtimeCacheDirectory = Path.GetFullPath(runtimeCacheDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CdrOcr"));
            // The timer uses Wait(0) so it never blocks. If a request holds the gate, this tick is
            // skipped rather than killing a busy worker.
            idle = new Timer(_ => { if (gate.Wait(0)) { try { Stop(); } finally { gate.Release(); } } }, null, Timeout.Infinite, Timeout.Infinite);
        }
        private string PrepareRuntime(CancellationToken token, IProgress<string>? progress)
        {
            string payload = Path.Combine(directory, "runtime.payload");
            if (!File.Exists(payload)) throw new InvalidOperationException("PP-OCRv6 运行文件缺失，请运行“OCR 与字体识别组件”安装包，选择当前 CorelDRAW 目录进行安装或修复。");
            string hash;
            // The payload hash names the extraction folder by its first 16 hex characters, so a
            // changed payload extracts into a new folder.
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(payload)) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            string extracted = Path.Combine(runtimeCacheDirectory, hash.Substring(0, 16));
            string previous = Path.Combine(Settings.DataDirectory, "OcrRuntime", hash.Substring(0, 16));
            if (reusePreviousRuntime && File.Exists(Path.Combine(previous, ".ready")) && File.Exists(Path.Combine(previous, "python.exe"))) extracted = previous;
            string python = Path.Combine(extracted, "python.exe");
            // A session-wide named mutex per payload keeps two processes from extracting the same
            // runtime at once.
            using (var mutex = new Mutex(false, "Local\\CdrOcrRuntime" + hash.Substring(0, 16)))
            {
                bool locked = false;
                try
                {
                    // Waits in 100 ms steps so cancellation is still seen. An abandoned mutex
                    // counts as acquired.
                    while (!locked)
                    {
                        token.ThrowIfCancellationRequested();
                        try { locked = mutex.WaitOne(100); }
                        catch (AbandonedMutexException) { locked = true; }
                    }
                    // ".ready" is written last, so a folder without it, or without python.exe, is
                    // treated as incomplete.
                    if (!File.Exists(Path.Combine(extracted, ".ready")) || !File.Exists(python))
                    {
                        progress?.Report("首次准备 OCR 运行文件，正在解压…");
                        string temporary = extracted + ".tmp";
                        // Clears a half-written temporary folder left by an earlier failed run.
                        if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
                        Directory.CreateDirectory(temporary);
                        try
                        {
                            using (var archive = ZipFile.OpenRead(payload))
                                foreach (var entry in archive.Entries)
                                {
                                    token.ThrowIfCancellationRequested();
                                    string? destination = Path.GetFullPath(Path.Combine(temporary, entry.FullName));
                                    // Entries whose path resolves outside the temporary folder,
                                    // for example through "..", abort the extraction.
                                    if (!destination.StartsWith(temporary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("OCR 运行包路径无效。");
                                    // An entry with an empty Name is a directory entry.
                                    if (entry.Name.Length == 0) Directory.CreateDirectory(destination);
                                    else { Directory.CreateDirectory(Path.GetDirectoryName(destination)!); entry.ExtractToFile(destination, true); }
                                }
                            File.WriteAllText(Path.Combine(temporary, ".ready"), hash);
                            // Directory.Move fails if the target exists, so any stale or
                            // incomplete copy is removed first.
                            if (Directory.Exists(extracted)) Directory.Delete(extracted, true);
                            Directory.Move(temporary, extracted);
                        }
                        finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
                    }
                }
                finally { if (locked) mutex.ReleaseMutex(); }
            }
            return python;
        }
        public Task<string> RecognizeAsync(string path, CancellationToken token, IProgress<string>? progress = null) => ExecuteAsync(path, token, progress);
        public Task<string> WarmupAsync(CancellationToken token, IProgress<string>? progress = null) => ExecuteAsync(null, token, progress);
        private async Task<string> ExecuteAsync(string? path, CancellationToken token, IProgress<string>? progress)
        {
            // The worker speaks one line per message over stdin and stdout, so overlapping
            // requests would mix up replies.
            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (disposed) throw new ObjectDisposedException(nameof(ImageOcrEngine));
                // Keeps the idle timer from firing during the request.
                idle.Change(Timeout.Infinite, Timeout.Infinite);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                // One 4-minute limit covers extraction, worker startup and the request together.
                timeout.CancelAfter(TimeSpan.FromMinutes(4));
                var cancellation = timeout.Token;
                try
                {
                    if (process == null || process.HasExited)
                    {
                        // Clears an exited process and resets warmed before starting a new one.
                        Stop();
                        progress?.Report("检查本机 OCR 运行环境…");
                        string executable = await Task.Run(() => PrepareRuntime(cancellation, progress), cancellation).ConfigureAwait(false);
                        cancellation.ThrowIfCancellationRequested();
                        progress?.Report("运行环境已就绪，正在加载 OCR 模型…");
                        var info = new ProcessStartInfo(executable, "-B -u \"" + workerPath + "\"") { WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                        info.EnvironmentVariables["PYTHONUTF8"] = "1"; info.EnvironmentVariables["TEXT_OCR_TIER"] = tier; if (modelsDirectory != null) info.EnvironmentVariables["TEXT_OCR_MODELS"] = modelsDirectory;
                        // Stderr is read and discarded so a full error pipe cannot stall the
                        // worker.
                        process = new Process { StartInfo = info }; process.Start(); process.ErrorDataReceived += delegate { }; process.BeginErrorReadLine();
                        string? readyText = await ReadLineAsync(cancellation).ConfigureAwait(false);
                        var ready = new JavaScriptSerializer().DeserializeObject(readyText ?? "") as Dictionary<string, object>;
                        if (ready == null || !Equals(ready.TryGetValue("ready", out var value) ? value : null, true)) throw new InvalidOperationException("PP-OCRv6 启动失败：" + (ready != null && ready.TryGetValue("error", out var error) ? Convert.ToString(error) : "请检查插件运行文件。"));
                        // The worker's model must equal "PP-OCRv6 " + tier, for example "PP-OCRv6
                        // small".
                        if (!ready.TryGetValue("model", out var model) || !Equals(model, "PP-OCRv6 " + tier)) throw new InvalidOperationException("OCR 模型与所选模式不一致，请重新准备对应组件。");
                    }
                    // A repeated warmup skips the worker and returns a code 100 reply.
                    if (path == null && warmed) return "{\"code\":100,\"model\":\"PP-OCRv6 " + tier + "\"}";
                    progress?.Report(path == null ? "正在后台预热 PP-OCRv6 " + tier + "…" : "正在使用 PP-OCRv6 " + tier + " 识别图片文字…");
                    var json = new JavaScriptSerializer { MaxJsonLength = 72 * 1024 * 1024 };
                    string requestId = Guid.NewGuid().ToString("N");
                    string request = json.Serialize(new { id = requestId, command = path == null ? "warmup" : "ocr", image_base64 = path == null ? null : Convert.ToBase64String(File.ReadAllBytes(path)) }) + "\n";
                    // Writes UTF-8 bytes with no byte-order mark straight to the stream. The
                    // request is one JSON line ending in "\n".
                    var body = new UTF8Encoding(false).GetBytes(request);
                    await process!.StandardInput.BaseStream.WriteAsync(body, 0, body.Length, cancellation).ConfigureAwait(false);
                    await process.StandardInput.BaseStream.FlushAsync(cancellation).ConfigureAwait(false);
                    string? raw;
                    Dictionary<string, object>? message;
                    // Progress lines are forwarded until the first other line, which is taken as
                    // the reply. Output that is not a JSON object, or end of output, ends the loop
                    // and then fails the id check.
                    do
                    {
                        raw = await ReadLineAsync(cancellation).ConfigureAwait(false);
                        message = json.DeserializeObject(raw ?? "") as Dictionary<string, object>;
                        if (message != null && message.ContainsKey("progress")) progress?.Report(Convert.ToString(message["progress"]));
                    } while (message != null && message.ContainsKey("progress"));
                    // The id must match this request, so a reply meant for another request is
                    // never returned.
                    if (message == null || !message.TryGetValue("id", out var id) || !requestId.Equals(id)) throw new InvalidOperationException("OCR 响应关联失败，请重新识别。");
                    // Any code other than 100 clears warmed, so the next warmup runs again.
                    warmed = message.TryGetValue("code", out var code) && Convert.ToInt32(code) == 100;
                    return raw!;
                }
                catch (OperationCanceledException)
                {
                    // A cancelled exchange may leave a reply half-read, so the worker is killed.
                    // Caller cancellation is rethrown as is; otherwise the linked timeout fired.
                    Stop();
                    if (token.IsCancellationRequested) throw;
                    throw new TimeoutException("图片识别超时，请缩小识别区域后重试。");
                }
                catch { Stop(); throw; }
            }
            finally
            {
                try
                {
                    // Dispose could not take the gate while this request ran, so the worker is
                    // stopped here.
                    if (disposed) Stop();
                    else if (!keepWarm)
                    {
                        // A one-shot idle stop after 3 minutes. The timer may already be disposed
                        // if Dispose raced this request.
                        try { idle.Change(TimeSpan.FromMinutes(3), Timeout.InfiniteTimeSpan); }
                        catch (ObjectDisposedException) { Stop(); }
                    }
                }
                finally { gate.Release(); }
            }
        }
        private async Task<string?> ReadLineAsync(CancellationToken token)
        {
            // StandardOutput.ReadLineAsync takes no token, so it is raced against cancellation. An
            // abandoned read ends when the caller stops the process.
            var read = process!.StandardOutput.ReadLineAsync();
            var cancelled = new TaskCompletionSource<bool>();
            using (token.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(read, cancelled.Task).ConfigureAwait(false) != read) token.ThrowIfCancellationRequested();
                string? line = await read.ConfigureAwait(false);
                // The whole line is already read, but anything over 8 MB is rejected.
                if (line != null && line.Length > 8 * 1024 * 1024) throw new InvalidDataException("OCR 结果过大。");
                return line;
            }
        }
        /// <summary>
        /// Every caller holds the gate.
        /// </summary>
        private void Stop()
        {
            warmed = false;
            var old = process; process = null;
            if (old == null) return;
            // The process can exit between the check and Kill, which then throws
            // InvalidOperationException, or Win32Exception while it is still exiting.
            try { if (!old.HasExited) old.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
            finally { old.Dispose(); }
        }
        public void Dispose()
        {
            // Setting disposed first makes an in-flight request stop the worker in its finally
            // block when the gate is busy here.
            disposed = true; idle.Dispose();
            if (gate.Wait(0)) { try { Stop(); } finally { gate.Release(); } }
        }
    }
}
