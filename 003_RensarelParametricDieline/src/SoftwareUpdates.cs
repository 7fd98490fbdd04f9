/*
 * Checks an HTTPS gateway for a newer signed release of this client, caches the verified result,
 * and can download and start the installer. CheckAsync returns a cached Release under an hour old,
 * joins a fetch already in flight, or starts Fetch. Fetch reads a small JSON envelope, and
 * Validate accepts it only after an RSA SHA-256 signature check against a bundled public key.
 * DownloadInstallerAsync forces a fresh check, then streams the installer while hashing it. The
 * fields cached, checkedAt, pending and disposed are shared across threads under gate, and Dispose
 * cancels lifetime to abort requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline
{
    public sealed class SoftwareUpdates : IDisposable
    {
        /// <summary>
        /// Sent as the client query value, and compared numerically with the signed release version
        /// to decide availability.
        /// </summary>
        public const string CurrentVersion = "1.50.29";
        /// <summary>
        /// 1024³ = 1,073,741,824 bytes is the largest installer size a signed manifest may declare.
        /// </summary>
        public const long MaximumInstallerBytes = 1024L * 1024L * 1024L;
        readonly object gate = new object();
        readonly Dictionary<string, object> config;
        readonly HttpClient http;
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        readonly Func<DateTimeOffset> clock;
        readonly TimeSpan timeout;
        /// <summary>
        /// Holds the in-flight check so that concurrent callers share one request instead of
        /// starting several.
        /// </summary>
        Task<object> pending;
        /// <summary>
        /// The last Release that passed Validate; it stays null until a fetch succeeds.
        /// </summary>
        object cached;
        readonly string softwarePublicKey;
        DateTimeOffset checkedAt;
        bool disposed;
        sealed class Release
        {
            public bool configured { get; set; }
            public string currentVersion { get; set; }
            public string latestVersion { get; set; }
            public bool available { get; set; }
            public string notes { get; set; }
            public string sha256 { get; set; }
            public long size { get; set; }
            public long checkedAt { get; set; }
        }
        /// <summary>
        /// A new serializer is built on every use, limiting input to 65536 characters and nesting
        /// to depth 12.
        /// </summary>
        static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 12 }; } }
        /// <summary>
        /// A missing key and a null value both yield "", so callers cannot tell them apart from an
        /// empty string.
        /// </summary>
        static string Text(Dictionary<string, object> value, string key) { object item; return value.TryGetValue(key, out item) ? Convert.ToString(item) : ""; }
        static void Need(bool condition) { if (!condition) throw new InvalidOperationException("软件更新信息校验失败，请稍后重新检查。"); }
        /// <summary>
        /// When no configuration is passed, it is read from an embedded JSON resource; if that
        /// resource is absent, an empty dictionary leaves the instance unconfigured.
        /// </summary>
        public SoftwareUpdates(Dictionary<string, object> configuration = null, HttpMessageHandler handler = null, Func<DateTimeOffset> utcNow = null, TimeSpan? requestTimeout = null)
        {
            config = configuration;
            if (config == null)
                using (var stream = typeof(SoftwareUpdates).Assembly.GetManifestResourceStream("PackagingCloud.Config"))
                    config = stream == null ? new Dictionary<string, object>() : (Dictionary<string, object>)Json.DeserializeObject(new StreamReader(stream).ReadToEnd());
            // 软件公钥随客户端打包，不能从网关下载；单独资源让软件与包装授权链互不影响。
            softwarePublicKey = Text(config, "softwareUpdateKey");
            // A key in the configuration wins; otherwise the embedded resource is used, and if
            // both are missing Configured stays false.
            if (softwarePublicKey.Length == 0)
                using (var stream = typeof(SoftwareUpdates).Assembly.GetManifestResourceStream("PackagingCloud.SoftwareUpdatePublicKey"))
                    if (stream != null) using (var reader = new StreamReader(stream)) softwarePublicKey = reader.ReadToEnd();
            clock = utcNow ?? (() => DateTimeOffset.UtcNow);
            timeout = requestTimeout ?? TimeSpan.FromSeconds(5);
            // With redirects disabled, a response cannot move the request to another host or path;
            // cookies are off as well.
            var primary = handler ?? new HttpClientHandler { SslProtocols = SslProtocols.Tls12, AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            // 已知小文件请求自行计算超时；不让第二个固定时钟重复限制客户端。
            http = new HttpClient(primary) { Timeout = Timeout.InfiniteTimeSpan };
        }
        /// <summary>
        /// Both an endpoint and a public key are required; without them CheckAsync answers from
        /// Status and never touches the network.
        /// </summary>
        bool Configured { get { return Text(config, "endpoint") != "" && softwarePublicKey.Length > 0; } }
        Uri Endpoint()
        {
            Uri uri;
            // file/custom scheme 不能假装受保护 HTTPS 网关。
            Need(Uri.TryCreate(Text(config, "endpoint"), UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.AbsolutePath == "/" && uri.UserInfo == "" && uri.Query == "" && uri.Fragment == "");
            return uri;
        }
        public object Status()
        {
            // The default anonymous object uses the same property names as Release, with checkedAt
            // 0 meaning never checked.
            lock (gate) return cached ?? new { configured = Configured, currentVersion = CurrentVersion, available = false, checkedAt = (long)0 };
        }
        public Task<object> CheckAsync(bool force = false)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("SoftwareUpdates");
                if (!Configured) return Task.FromResult<object>(Status());
                // Even a forced check joins an unfinished fetch rather than starting a second one.
                if (pending != null && !pending.IsCompleted) return pending;
                // The first comparison discards the cache if the clock moved backwards; for
                // example, with checkedAt at 10:00 the cache is returned at 10:59 and refetched at
                // 11:00.
                if (!force && cached != null && clock() >= checkedAt && clock() - checkedAt < TimeSpan.FromHours(1)) return Task.FromResult(cached);
                // Because Fetch is async, an invalid endpoint surfaces as a faulted task, not as
                // an exception thrown under the lock.
                return pending = Fetch();
            }
        }
        async Task<object> Fetch()
        {
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Endpoint(), "download/cdr-software-v2.json?client=" + CurrentVersion + "&at=" + clock().ToUnixTimeSeconds())))
            {
                // This single deadline covers both the headers and the body, since
                // HttpClient.Timeout is infinite.
                cancellation.CancelAfter(timeout);
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                try
                {
                    using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token).ConfigureAwait(false))
                    using (cancellation.Token.Register(response.Dispose))
                    {
                        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("暂时无法检查软件更新，请稍后重试。");
                        // 控制文档很小；超大响应必须在读取 body 前拒绝。
                        Need((response.Content.Headers.ContentLength ?? 0) <= 64L * 1024L);
                        using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var target = new MemoryStream())
                        {
                            var buffer = new byte[4096];
                            int read;
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellation.Token).ConfigureAwait(false)) > 0)
                            {
                                // For example, 63 KiB already buffered plus a 4096-byte read gives
                                // 68608 bytes, which exceeds 65536 and fails.
                                Need(target.Length + read <= 64L * 1024L);
                                target.Write(buffer, 0, read);
                            }
                            cancellation.Token.ThrowIfCancellationRequested();
                            var result = Validate((Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(target.ToArray())));
                            // The cache and timestamp change only after validation succeeds, so a
                            // failed check keeps the previous result.
                            lock (gate) { cached = result; checkedAt = clock(); }
                            return result;
                        }
                    }
                }
                catch (Exception exception) when (cancellation.IsCancellationRequested) { throw new TimeoutException("检查软件更新超时，请检查网络后重试。", exception); }
            }
        }
        object Validate(Dictionary<string, object> envelope)
        {
            Need(Text(envelope, "keyId") == "cdr-software-v2");
            var payload = Convert.FromBase64String(Text(envelope, "payload"));
            using (var key = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                key.FromXmlString(softwarePublicKey);
                // The signature covers the raw payload bytes, and the JSON inside is parsed only
                // after it verifies.
                Need(key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(Text(envelope, "signature"))));
            }
            var body = (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(payload));
            var version = Text(body, "version"); var notes = Text(body, "notes"); var sha = Text(body, "sha256");
            Need(Text(body, "purpose") == "software-release-v1" && Text(body, "product") == "CdrSpotOutline" && Text(body, "channel") == "stable");
            // Exactly three numeric parts of up to five digits are required, so "1.50.30" passes
            // while "1.50" or "v1.50.30" fail.
            Need(Regex.IsMatch(version, @"\A\d{1,5}\.\d{1,5}\.\d{1,5}\z") && Version.TryParse(version, out Version releaseVersion));
            releaseVersion = Version.Parse(version);
            long size; long issued;
            Need(long.TryParse(Text(body, "size"), out size) && size > 0 && size <= MaximumInstallerBytes);
            // An issuedAt up to 300 seconds ahead of the local clock is tolerated.
            Need(long.TryParse(Text(body, "issuedAt"), out issued) && issued > 0 && issued <= clock().ToUnixTimeSeconds() + 300);
            Need(Regex.IsMatch(sha, @"\A[0-9a-fA-F]{64}\z") && notes.Length > 0 && notes.Length <= 8000);
            // 文件名随版本确定，防止用签名 URL 诱导客户端下载任意路径。
            Need(Text(body, "installerPath") == "download/CdrSpotOutline-Setup-" + version + ".exe");
            // Version compares each part as a number: 1.50.30 is newer than 1.50.29, but 1.50.3 is
            // older because 3 < 29.
            return new Release
            {
                configured = true,
                currentVersion = CurrentVersion,
                latestVersion = version,
                available = releaseVersion > Version.Parse(CurrentVersion),
                notes = notes,
                sha256 = sha,
                size = size,
                checkedAt = clock().ToUnixTimeSeconds()
            };
        }
        async Task<Release> AvailableReleaseAsync()
        {
            // Forcing the check makes downloads use a freshly verified manifest rather than a
            // cached one.
            var release = (await CheckAsync(true).ConfigureAwait(false)) as Release;
            if (release == null || !release.available) throw new InvalidOperationException("当前没有可下载的新版本，请重新检查更新。");
            return release;
        }
        Uri InstallerUri(Release release)
        {
            // The path is rebuilt from the version in the same form that Validate required for
            // installerPath.
            return new Uri(Endpoint(), "download/CdrSpotOutline-Setup-" + release.latestVersion + ".exe");
        }
        /// <summary>只解析同一连接的安装包地址；不要向客户端传递密钥、授权或会话。</summary>
        public async Task<Uri> GetInstallerDownloadAsync()
        {
            var release = await AvailableReleaseAsync().ConfigureAwait(false);
            return InstallerUri(release);
        }
        /// <summary>把固定连接的签名安装包下载到随机目录。</summary>
        public async Task<string> DownloadInstallerAsync(string downloadDirectory = null)
        {
            var release = await AvailableReleaseAsync().ConfigureAwait(false);
            var source = InstallerUri(release);
            // A new 32-hex-digit directory per download keeps separate downloads from sharing
            // files.
            var directory = Path.Combine(downloadDirectory ?? Path.GetTempPath(), "CdrSpotOutline-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var installer = Path.Combine(directory, Path.GetFileName(source.LocalPath));
            // Bytes go to a .partial file, which CreateNew refuses to overwrite, and it is renamed
            // only after the size and hash match.
            var partial = installer + ".partial";
            try
            {
                using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    cancel.CancelAfter(TimeSpan.FromMinutes(10));
                    using (var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false))
                    using (cancel.Token.Register(response.Dispose))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                        using (var sha = SHA256.Create())
                        {
                            var buffer = new byte[81920]; long size = 0; int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel.Token).ConfigureAwait(false)) != 0)
                            {
                                size += read;
                                // The download aborts as soon as it exceeds the signed size,
                                // without waiting for the end of the stream.
                                if (size > release.size) throw new InvalidDataException("安装包大小与签名清单不符，请重新下载。");
                                sha.TransformBlock(buffer, 0, read, buffer, 0);
                                await output.WriteAsync(buffer, 0, read, cancel.Token).ConfigureAwait(false);
                            }
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            // The hex digest is compared case-insensitively, because the manifest
                            // may use either case.
                            if (size != release.size || !string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), release.sha256, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("安装包校验失败，请重新下载。");
                        }
                    }
                }
                File.Move(partial, installer);
                return installer;
            }
            catch { File.Delete(partial); Directory.Delete(directory); throw; }
        }
        /// <summary>启动安装器，并传入当前 CorelDRAW 的安装目录。</summary>
        public static void StartInstaller(string installer)
        {
            // The search climbs from this assembly's directory to the nearest ancestor named
            // Programs64 that holds the expected executable.
            var corel = new DirectoryInfo(Path.GetDirectoryName(typeof(SoftwareUpdates).Assembly.Location));
            while (corel != null && !corel.Name.Equals("Programs64", StringComparison.OrdinalIgnoreCase)) corel = corel.Parent;
            if (corel == null || !File.Exists(Path.Combine(corel.FullName, "CorelDRW.exe")))
                throw new InvalidOperationException("无法确定当前 CorelDRAW 的安装目录。");
            // The parent of Programs64 is passed in quotes, so paths containing spaces stay one
            // argument.
            var start = new ProcessStartInfo(installer, "--update-corel \"" + corel.Parent.FullName + "\"") { UseShellExecute = true };
            // The process handle is released at once; the caller does not wait for the installer.
            using (Process.Start(start)) { }
        }
        /// <summary>
        /// An invalid endpoint makes this getter throw InvalidOperationException.
        /// </summary>
        public Uri DownloadPage { get { return new Uri(Endpoint(), "download/index.html"); } }
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                // Cancelling before disposing the client lets in-flight fetches end as timeouts,
                // and a second Dispose returns early.
                lifetime.Cancel();
                http.Dispose();
                lifetime.Dispose();
            }
        }
    }
}
