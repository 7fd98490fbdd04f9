/*
 * Prepares a local text-recognition runtime on disk and verifies it against a manifest of expected
 * file sizes and SHA-256 hashes. An instance owns one manifest, and the manifest's optional nested
 * medium and quick entries become child instances that share the same web root and HTTP client.
 * Mode strings choose among the instances: "quick" uses the quick child, "strong" uses the base
 * plus medium, and any other mode uses the base alone. CheckAsync hashes the installed files and
 * caches the result in `ready`. EnsureAsync downloads, verifies and unpacks the archive into a
 * staging directory, then moves the verified tree into place.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace CdrSpotOutline.TextRecovery
{
    /// <summary>
    ///     Preparation of the optional local text-recognition runtime.
    ///     It keeps downloading, hashing, and unpacking in one place.
    ///     Models and worker code are fixed by a pinned manifest embedded in the assembly.
    /// </summary>
    internal sealed class OcrRuntime
    {
        private readonly Manifest manifest;
        private readonly string webRoot;
        private readonly HttpClient client;
        private bool ready;
        /// <summary>
        /// A relative path inside the runtime directory, its exact byte length, and its SHA-256 as
        /// hex text, which must match Hash's uppercase, dash-free form.
        /// </summary>
        internal sealed class Asset { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }
        /// <summary>
        /// Deserialized by property name, so the lowercase names must match the keys of the
        /// embedded JSON.
        /// </summary>
        internal sealed class Manifest
        {
            public string version { get; set; }
            public string url { get; set; }
            public long size { get; set; }
            public string sha256 { get; set; }
            public Asset[] files { get; set; }
            public Manifest medium { get; set; }
            public Manifest quick { get; set; }
        }
        /// <summary>
        /// Child runtimes built from the nested manifests; each stays null when its manifest entry
        /// is absent.
        /// </summary>
        private readonly OcrRuntime medium;
        private readonly OcrRuntime quick;
        /// <summary>
        /// The forward-slash path "ocr/&lt;version&gt;" relative to the web root; NativeDirectory
        /// turns it into a platform path.
        /// </summary>
        public string RelativeRoot { get { return "ocr/" + manifest.version; } }
        public static string WebRoot { get { return Path.Combine(Config.DataRoot, "web"); } }
        public string Version { get { return manifest.version; } }
        public long DownloadBytes { get { return manifest.size; } }
        public long MediumDownloadBytes { get { return medium == null ? 0 : medium.DownloadBytes; } }
        public long QuickDownloadBytes { get { return quick == null ? 0 : quick.DownloadBytes; } }
        public string WorkerPath { get { return Path.Combine(webRoot, "native-ocr-worker.py"); } }
        public string NativeDirectory {
            get { return Path.Combine(webRoot, RelativeRoot.Replace('/', Path.DirectorySeparatorChar)); }
        }
        /// <summary>
        /// Strong mode takes its models from the medium child's directory, while every other caller
        /// gets this instance's own models folder.
        /// </summary>
        public string ModelsDirectory(bool strong)
        {
            return Path.Combine(strong ? medium.NativeDirectory : NativeDirectory, "models");
        }

        /// <summary>
        /// Public callers always load the manifest embedded in the assembly and leave the client
        /// null, so each download creates its own HttpClient.
        /// </summary>
        public OcrRuntime(string webRoot = null) : this(ReadManifest(), webRoot ?? WebRoot, null) { }
        internal OcrRuntime(Manifest manifest, string webRoot, HttpClient client)
        {
            this.manifest = manifest; this.webRoot = webRoot; this.client = client;
            if (manifest.medium != null) medium = new OcrRuntime(manifest.medium, webRoot, client);
            if (manifest.quick != null) quick = new OcrRuntime(manifest.quick, webRoot, client);
        }
        /// <summary>
        /// Dispatches on the mode string; any value other than "quick" or "strong" is treated as
        /// the base runtime alone.
        /// </summary>
        public Task<bool> CheckAsync(string mode, CancellationToken token)
        {
            return mode == "quick" ? quick.CheckAsync(token) : CheckAsync(mode == "strong", token);
        }
        public Task<string> EnsureAsync(string mode, CancellationToken token, Action<object> progress)
        {
            return mode == "quick" ? quick.EnsureAsync(token, progress) : EnsureAsync(mode == "strong", token, progress);
        }
        public async Task<bool> CheckAsync(bool strong, CancellationToken token)
        {
            bool available = await CheckAsync(token);
            // The non-short-circuit `&` runs the medium check even when the base check failed, so
            // the medium child's `ready` flag is refreshed as well.
            return strong ? await medium.CheckAsync(token) & available : available;
        }
        public async Task<string> EnsureAsync(bool strong, CancellationToken token, Action<object> progress)
        {
            // The base runtime is installed first, and the medium runtime only afterwards. The
            // base RelativeRoot is returned even in strong mode.
            string path = await EnsureAsync(token, progress);
            if (strong) await medium.EnsureAsync(token, progress);
            return path;
        }

        private static Manifest ReadManifest()
        {
            using (Stream stream = typeof(OcrRuntime).Assembly.GetManifestResourceStream("CdrSpotOutline.TextWorkbench.ocr-runtime.json"))
            using (StreamReader reader = new StreamReader(stream))
                return new JavaScriptSerializer().Deserialize<Manifest>(reader.ReadToEnd());
        }

        /// <summary>
        /// Produces uppercase hex with the dashes from BitConverter removed; manifest hashes must
        /// use the same form for the comparisons to succeed.
        /// </summary>
        private static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream file = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
        }

        public async Task<bool> CheckAsync(CancellationToken token)
        {
            string target = Path.Combine(webRoot, RelativeRoot.Replace('/', Path.DirectorySeparatorChar));
            // All stops at the first file that is missing, has the wrong length or has the wrong
            // hash. Length is checked before hashing so that a mismatch costs no read. An empty
            // file list counts as ready.
            ready = await Task.Run(() => manifest.files.All(asset =>
            {
                token.ThrowIfCancellationRequested();
                string file = Path.Combine(target, asset.path);
                return File.Exists(file) && new FileInfo(file).Length == asset.size && Hash(file) == asset.sha256;
            }), token);
            return ready;
        }

        public async Task<string> EnsureAsync(CancellationToken token, Action<object> progress)
        {
            // A `ready` flag set by an earlier check or install skips all disk work.
            if (ready || await CheckAsync(token)) return RelativeRoot;
            string target = Path.Combine(webRoot, RelativeRoot.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // The staging folder sits beside the target and carries a random suffix, so concurrent
            // or abandoned attempts never share a folder.
            string stage = target + ".download-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(stage);
            string archive = Path.Combine(stage, "runtime.zip");
            string unpacked = Path.Combine(stage, "files");
            try
            {
                progress(new { message = "正在下载文字识别组件，完成后将保存在本机…", percent = 0 });
                // A client is created only when none was injected. The using block disposes only
                // that created client and leaves an injected one alone.
                using (HttpClient downloadClient = client == null
                    ? new HttpClient(new HttpClientHandler { SslProtocols = System.Security.Authentication.SslProtocols.Tls12 })
                    : null)
                {
                    if (downloadClient != null) downloadClient.Timeout = TimeSpan.FromMinutes(10);
                    using (HttpResponseMessage response = await (client ?? downloadClient).GetAsync(
                        manifest.url, HttpCompletionOption.ResponseHeadersRead, token))
                    {
                        response.EnsureSuccessStatusCode();
                        using (Stream source = await response.Content.ReadAsStreamAsync())
                        using (var destination = File.Create(archive))
                        {
                            byte[] buffer = new byte[81920]; long received = 0; int reported = -1; int read;
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                            {
                                received += read;
                                // Aborts as soon as the stream exceeds the declared size, so
                                // oversized content is never fully written.
                                if (received > manifest.size) throw new InvalidDataException("识别组件大小不符，请重新下载。");
                                await destination.WriteAsync(buffer, 0, read, token);
                                // The percentage is computed in long arithmetic before the cast,
                                // for example 40,000,000 of 80,000,000 bytes gives 50. A progress
                                // event fires only when the whole-number value changes.
                                int next = (int)(received * 100 / manifest.size);
                                if (next != reported) { reported = next; progress(new { message = "正在下载文字识别组件 " + next + "%", percent = next }); }
                            }
                            // Catches a stream that ends early, which the size guard inside the
                            // loop cannot detect.
                            if (received != manifest.size) throw new InvalidDataException("识别组件下载未完成，请重新识别。");
                        }
                    }
                }
                await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    // The archive hash is checked before the archive is opened.
                    if (Hash(archive) != manifest.sha256) throw new InvalidDataException("识别组件校验失败，请重新下载。");
                    progress(new { message = "正在安装文字识别组件…", percent = 100 });
                    using (ZipArchive zip = ZipFile.OpenRead(archive))
                    {
                        // Equal counts combined with a lookup for every listed path mean the
                        // archive holds no entries beyond the manifest.
                        if (zip.Entries.Count != manifest.files.Length) throw new InvalidDataException("识别组件文件清单不符。");
                        foreach (Asset asset in manifest.files)
                        {
                            token.ThrowIfCancellationRequested();
                            ZipArchiveEntry entry = zip.GetEntry(asset.path);
                            if (entry == null || entry.Length != asset.size) throw new InvalidDataException("识别组件文件不完整。");
                            string destination = Path.Combine(unpacked, asset.path); Directory.CreateDirectory(Path.GetDirectoryName(destination));
                            entry.ExtractToFile(destination);
                            // Each extracted file is hashed again, so a corrupt entry is caught
                            // before the tree is moved into place.
                            if (Hash(destination) != asset.sha256) throw new InvalidDataException("识别组件文件校验失败。");
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    // An existing target, including a partial one that failed the check, is
                    // replaced entirely only after every file has verified.
                    if (Directory.Exists(target)) Directory.Delete(target, true);
                    Directory.Move(unpacked, target);
                }, token);
                ready = true; return RelativeRoot;
            }
            catch (HttpRequestException e) { throw new InvalidOperationException("文字识别组件下载失败，请检查网络后再次点击自动识别。" + e.Message, e); }
            finally
            {
                // The archive and any unmoved files are removed on both success and failure. After
                // a successful move, only the archive remains in the staging folder.
                Directory.Delete(stage, true);
            }
        }
    }
}
