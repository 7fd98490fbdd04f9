/*
 * Runs an HTTPS cloud service for a host plugin: account login, device activation, signed licence
 * leases, the signed update catalog and downloads, and cloud rule models and thumbnails. Every
 * public operation goes through Locked, which takes a process-wide monitor and an exclusive lock
 * file, loads the DPAPI-encrypted account state, runs the work and saves the state back. Changes
 * written by Request, EnsureLease and Refresh therefore persist even when the work throws. Signed
 * envelopes are checked by VerifyEnvelope against RSA public keys taken from the configuration.
 * Rule calls also use an in-memory display cache and an on-disk thumbnail cache, both keyed by a
 * hash of the endpoint and the account identity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline {
    public sealed class CloudClient : IDisposable {
        /// <summary>
        /// Static, so every instance in the process serializes on one monitor; the account.lock
        /// file taken inside Locked extends this to other processes.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Only TLS 1.2 is enabled. Redirects are not followed, so a 3xx reply reaches Request as a
        /// non-success status and becomes a RuleRequestException. Cookies are off, so credentials
        /// travel only in the Authorization header.
        /// </summary>
        private static readonly HttpClient SharedHttp = CreateHttp(new HttpClientHandler {
            SslProtocols = System.Security.Authentication.SslProtocols.Tls12, AllowAutoRedirect = false,
            UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        });
        /// <summary>
        /// Comes from the constructor or the embedded resource; the code reads endpoint,
        /// licenseKey, updateKey, CloudRules/cloudRules and the XML public keys named by keyName.
        /// </summary>
        private readonly Dictionary<string, object> config;
        private readonly string root;
        /// <summary>
        /// When non-null, Http builds one private client from this factory on first use and Dispose
        /// releases it; when null, the static SharedHttp is used and is never disposed.
        /// </summary>
        private readonly Func<HttpMessageHandler> transport;
        private readonly string clientHost, clientRelease, hostVersion;
        private HttpClient injectedHttp;
        private bool disposed;
        /// <summary>
        /// Maps keys such as "model:rules/&lt;id&gt;/&lt;rev&gt;" or
        /// "thumbnail:rules/&lt;id&gt;/&lt;rev&gt;" to serialized JSON, so each read returns a
        /// fresh copy; Access orders entries for least-recently-used eviction.
        /// </summary>
        private readonly Dictionary<string, DisplayCacheEntry> displayCache = new Dictionary<string, DisplayCacheEntry>(StringComparer.Ordinal);
        private sealed class DisplayCacheEntry { public string Json; public long Access; }
        /// <summary>
        /// Hash of endpoint plus account identity set by RequireRuleState; empty after
        /// ClearDisplayCache. It also names the thumbnail subdirectory.
        /// </summary>
        private string displayScope = "";
        /// <summary>
        /// Equals displayScope only after RuleCatalog succeeds under that scope; until then
        /// ReadThumbnail ignores files on disk.
        /// </summary>
        private string confirmedCatalogScope = "";
        private const string ClientVersion = "1.50.29";
        /// <summary>
        /// A new serializer is built on each access, so no instance is shared between calls; the 64
        /// MiB length cap bounds any single parse.
        /// </summary>
        private static JavaScriptSerializer Json {
            get { return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 160 }; }
        }
        /// <summary>
        /// The 15-second client timeout applies to SendAsync together with the deadline Request
        /// sets on its linked token.
        /// </summary>
        private static HttpClient CreateHttp(HttpMessageHandler handler) {
            return new HttpClient(handler, true){Timeout=TimeSpan.FromSeconds(15)};
        }
        /// <summary>
        /// Throws once disposed; otherwise the lazily created injected client, built at most once
        /// per instance.
        /// </summary>
        private HttpClient Http {
            get {
                if (disposed) throw new ObjectDisposedException("CloudClient");
                return transport == null ? SharedHttp : injectedHttp ?? (injectedHttp = CreateHttp(transport()));
            }
        }
        /// <summary>
        /// Idempotent and taken under Gate so it cannot interleave with a Locked operation; the
        /// in-memory display cache is dropped as well.
        /// </summary>
        public void Dispose() {
            lock (Gate) {
                if (disposed) return;
                disposed=true;
                if (injectedHttp != null) injectedHttp.Dispose();
                ClearDisplayCache();
            }
        }
        /// <summary>
        /// Uses the default host name and ClientVersion as release, and an empty host version,
        /// which suppresses the host-version header.
        /// </summary>
        public CloudClient(string stateRoot = null, Dictionary<string, object> configuration = null, Func<HttpMessageHandler> transportFactory = null)
            : this(stateRoot,configuration,transportFactory,"coreldraw",ClientVersion,"") {}
        public CloudClient(string stateRoot, Dictionary<string, object> configuration, Func<HttpMessageHandler> transportFactory, string clientHost, string clientRelease, string hostVersion) {
            this.clientHost=clientHost; this.clientRelease=clientRelease; this.hostVersion=hostVersion; transport=transportFactory;
            // Defaults to LocalApplicationData\Rensarel\Cloud; account.dat, account.lock and the
            // thumbnail tree all live under this root.
            root = stateRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rensarel", "Cloud");
            config = configuration;
            // A missing resource yields an empty configuration, which makes Configured false and
            // Request refuse every call.
            if (config == null) using (var stream = typeof(CloudClient).Assembly.GetManifestResourceStream("PackagingCloud.Config"))
                    config = stream == null ? new Dictionary<string, object>() : Map(Json.DeserializeObject(new StreamReader(stream).ReadToEnd()));
        }
        /// <summary>
        /// All three keys must be non-empty; the two key names also serve as the public keys for
        /// envelope verification.
        /// </summary>
        public bool Configured { get { return Text(config,"endpoint") != "" && Text(config,"licenseKey") != "" && Text(config,"updateKey") != ""; } }
        /// <summary>
        /// Either key casing is accepted, but only a real boolean true enables rules; a string such
        /// as "true" leaves it off.
        /// </summary>
        public bool CloudRules {
            get { object value; return config.TryGetValue("CloudRules",out value) || config.TryGetValue("cloudRules",out value) ? value is bool && (bool)value : false; }
        }
        internal string StateRoot { get { return root; } }
        /// <summary>
        /// Goes through Locked, so even reading this property loads and re-saves the account file.
        /// </summary>
        public string AccountKey { get {return Locked(delegate(Dictionary<string,object> state){return AccountIdentity(state);});} }
        /// <summary>
        /// Empty when no user is signed in; otherwise the SHA-256 hex of "userId:deviceId", so it
        /// changes whenever Refresh replaces the device key after an account conflict.
        /// </summary>
        private static string AccountIdentity(Dictionary<string,object> state) {return Text(state,"userId")==""?"":Hash(Text(state,"userId")+":"+Text(state,"deviceId"));}
        /// <summary>
        /// Constant true, so RequireGeneration always checks the lease and Status always reports
        /// required.
        /// </summary>
        public bool Required { get { return true; } }
        /// <summary>
        /// Plain cast: a JSON array or scalar where an object is expected throws
        /// InvalidCastException, and null stays null.
        /// </summary>
        private static Dictionary<string,object> Map(object value) { return (Dictionary<string,object>)value; }
        /// <summary>
        /// A missing key yields "", and a present null converts to "" as well; Number likewise
        /// yields 0 for a missing key or a null value.
        /// </summary>
        private static string Text(Dictionary<string,object> value,string key) { object item; return !value.TryGetValue(key,out item)?"":Convert.ToString(item); }
        private static long Number(Dictionary<string,object> value,string key) { object item; return !value.TryGetValue(key,out item)?0:Convert.ToInt64(item); }
        private static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }
        private static void Need(bool condition,string message) { if(!condition) throw new InvalidOperationException(message); }
        /// <summary>
        /// Lowercase 64-character hex of the SHA-256 digest; Catalog and Download compare against
        /// this exact form.
        /// </summary>
        private static string Hash(byte[] bytes) { using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
        private static string Hash(string text) { return Hash(Encoding.UTF8.GetBytes(text)); }
        /// <summary>
        /// A 2048-bit key that is not stored in a key container; when XML is given, FromXmlString
        /// replaces the generated key with the saved or configured one.
        /// </summary>
        private static RSACryptoServiceProvider Rsa(string xml = null) {
            var rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
            if (xml != null) rsa.FromXmlString(xml);
            return rsa;
        }
        /// <summary>
        /// Carries the HTTP status, the server's error code and the first diagnostic's objectId,
        /// which EnsureLease, RuleRequest, GenerateRules and PreviewRules branch on.
        /// </summary>
        public sealed class RuleRequestException : InvalidOperationException {
            public int StatusCode { get; private set; }
            public string Code { get; private set; }
            public string ObjectId { get; private set; }
            public RuleRequestException(string message,int status,string code,string objectId=""):base(message) {StatusCode=status;Code=code;ObjectId=objectId;}
        }
        /// <summary>
        /// Decrypts with DPAPI for the current Windows user, so another user's file fails and
        /// raises the administrator message. With no file, a fresh device id and RSA key are
        /// created; Locked saves them.
        /// </summary>
        private Dictionary<string,object> Read() {
            var file = Path.Combine(root, "account.dat");
            if (File.Exists(file)) {
                try {
                    return Map(Json.DeserializeObject(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser))));
                } catch (Exception ex) when (ex is CryptographicException || ex is ArgumentException) {
                    throw new InvalidOperationException("本机账号数据无法读取，请联系管理员重新登记设备。");
                }
            }
            // The new state holds a random device id, a full private key and lastClock set to now,
            // the baseline for the clock-rollback check in Lease.
            using (var rsa = Rsa()) return new Dictionary<string,object>{{"deviceId",Guid.NewGuid().ToString("N")},{"privateKey",rsa.ToXmlString(true)},{"lastClock",Now}};
        }
        /// <summary>
        /// Writes to a uniquely named temp file, then replaces or moves it over account.dat, so
        /// readers see either the old or the new complete file; any leftover temp file is deleted
        /// in finally.
        /// </summary>
        private void Save(Dictionary<string,object> state) {
            Directory.CreateDirectory(root);
            string file=Path.Combine(root,"account.dat"), temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
            try {
                File.WriteAllBytes(temp,ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(state)),null,DataProtectionScope.CurrentUser));
                if(File.Exists(file)) File.Replace(temp,file,null); else File.Move(temp,file);
            } finally { if(File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Also upgrades older state: it adds the identities map and a legacyIdentity snapshot of
        /// the first device key, and records the signed-in user's key. It saves once before the
        /// work so a first-run key is kept even if the work throws, and again in finally so partial
        /// changes such as a recorded accountCode persist.
        /// </summary>
        private T Locked<T>(Func<Dictionary<string,object>,T> work) {
            lock (Gate) {
                Directory.CreateDirectory(root);
                using (AccountLock()) {
                    var state = Read();
                    if (!state.ContainsKey("identities"))
                        state["identities"] = new Dictionary<string,object>();
                    if (!state.ContainsKey("legacyIdentity"))
                        state["legacyIdentity"] = new Dictionary<string,object>{{"deviceId",state["deviceId"]},{"privateKey",state["privateKey"]}};
                    var remembered = Map(state["identities"]);
                    if (Text(state,"userId")!="" && !remembered.ContainsKey(Text(state,"userId")))
                        remembered[Text(state,"userId")] = new Dictionary<string,object>{{"deviceId",state["deviceId"]},{"privateKey",state["privateKey"]}};
                    Save(state);
                    try { return work(state); } finally { Save(state); }
                }
            }
        }
        /// <summary>
        /// Opens account.lock with FileShare.None and retries every 100 ms while another process
        /// holds it; after 25 seconds the IOException propagates. Disposing the stream in Locked
        /// releases the lock.
        /// </summary>
        private FileStream AccountLock() {
            Stopwatch wait = Stopwatch.StartNew();
            for (;;) {
                try {return new FileStream(Path.Combine(root,"account.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
                catch (IOException) when (wait.Elapsed < TimeSpan.FromSeconds(25)) {Thread.Sleep(100);}
            }
        }
        /// <summary>
        /// Returns the raw body of a GET, or of a POST when body is non-null, with host, version
        /// and capability headers plus the bearer token. Responses over limit bytes are refused. A
        /// failure status may be recorded in state as an account block, then raised as
        /// RuleRequestException. For the thumbnail batch route, a cancellation with the caller's
        /// token still live turns into TimeoutException.
        /// </summary>
        private byte[] Request(Dictionary<string,object> state,string route,object body=null,int limit=1024*1024,CancellationToken cancellation=default(CancellationToken)) {
            Need(Configured,"当前安装包尚未配置云服务。");
            var baseUri=new Uri(Text(config,"endpoint")); Need(baseUri.Scheme=="https" && baseUri.AbsolutePath=="/","云服务地址必须是 HTTPS 根地址。");
            // Only the batch route "rules/thumbnails" gets the 2-second deadline; single thumbnail
            // and all other routes get 20 seconds.
            bool thumbnail=route=="rules/thumbnails";
            using (var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (var message=new HttpRequestMessage(body==null?HttpMethod.Get:HttpMethod.Post,new Uri(baseUri,"api/client/"+route))) {
                linked.CancelAfter(TimeSpan.FromSeconds(thumbnail?2:20)); message.Headers.Add("X-Packaging-Host",clientHost);
                message.Headers.Add("X-Packaging-Client-Version",clientRelease);
                message.Headers.Add("X-Packaging-Rule-Capabilities","linked-defaults-v1");
                if(hostVersion!="") message.Headers.Add("X-Packaging-Host-Version",hostVersion);
                if (Text(state,"token")!="") message.Headers.Authorization = new AuthenticationHeaderValue("Bearer",Text(state,"token"));
                if (body!=null) message.Content = new StringContent(Json.Serialize(body),Encoding.UTF8,"application/json");
                try { using (var response=Http.SendAsync(message,HttpCompletionOption.ResponseHeadersRead,linked.Token).GetAwaiter().GetResult())
                    using (var registration = thumbnail ? linked.Token.Register(delegate { ((IDisposable)response).Dispose(); }) : default(CancellationTokenRegistration)) {
                        linked.Token.ThrowIfCancellationRequested();
                        // Any response, including an error status, counts as reaching the server
                        // and clears an earlier offline message.
                        state["connection"]="online"; state.Remove("connectionMessage");
                        // A declared length over the limit fails at once; when no length is
                        // declared, the read loop enforces the same cap.
                        Need(!response.Content.Headers.ContentLength.HasValue || response.Content.Headers.ContentLength.Value<=limit,"服务器响应超过大小限制。");
                    using (var stream=response.Content.ReadAsStreamAsync().GetAwaiter().GetResult()) using (var output=new MemoryStream()) {
                        var buffer=new byte[8192]; int count;
                        // The cap is checked before each write, so with limit 1 MiB a chunk that
                        // would bring the buffer to 1 MiB + 1 byte is refused without being
                        // stored.
                        while((count=stream.ReadAsync(buffer,0,buffer.Length,linked.Token).GetAwaiter().GetResult())>0) { Need(output.Length+count<=limit,"服务器响应超过大小限制。"); output.Write(buffer,0,count); }
                        linked.Token.ThrowIfCancellationRequested();
                        if(!response.IsSuccessStatusCode) {
                            string error="云服务请求失败（"+(int)response.StatusCode+"）。", code="", objectId="";
                            // Pulls error, code and the first diagnostic's objectId from a JSON
                            // error body; a non-JSON body raises ArgumentException and keeps the
                            // generic status message.
                            try { var parsed=Map(Json.DeserializeObject(Encoding.UTF8.GetString(output.ToArray())))??new Dictionary<string,object>(); if(Text(parsed,"error")!="")error=Text(parsed,"error"); code=Text(parsed,"code"); object diagnostics; if(parsed.TryGetValue("diagnostics",out diagnostics)) { var values=diagnostics as object[]; if(values!=null && values.Length>0) objectId=Text(Map(values[0]),"objectId"); } } catch (ArgumentException) {}
                            // Outside login, register and password, a 401, a 428 or a 403 other
                            // than device_not_activated or device_account_conflict is recorded as
                            // accountCode/accountMessage. Lease then refuses until a login clears
                            // it, and a 401 also drops the token. A 403 with no code is stored as
                            // access_denied.
                            if(route!="login" && route!="register" && route!="password" && (response.StatusCode==System.Net.HttpStatusCode.Unauthorized || response.StatusCode==(System.Net.HttpStatusCode)428 || (response.StatusCode==System.Net.HttpStatusCode.Forbidden && code!="device_not_activated" && code!="device_account_conflict"))) { state["accountCode"]=code==""?"access_denied":code; state["accountMessage"]=error; ClearDisplayCache(); if(response.StatusCode==System.Net.HttpStatusCode.Unauthorized) state.Remove("token"); }
                            throw new RuleRequestException(error,(int)response.StatusCode,code,objectId);
                        }
                        return output.ToArray();
                    }
                } } catch (Exception exception) when (thumbnail && linked.IsCancellationRequested) { cancellation.ThrowIfCancellationRequested(); throw new TimeoutException("盒型缩略图加载超时，请刷新重试。", exception); }
            }
        }
        /// <summary>
        /// JSON call with the default 1 MiB response cap.
        /// </summary>
        private Dictionary<string,object> Api(Dictionary<string,object> state,string route,object body=null,CancellationToken cancellation=default(CancellationToken)) {
            return Map(Json.DeserializeObject(Encoding.UTF8.GetString(Request(state,route,body,1024*1024,cancellation))));
        }
        public Dictionary<string,object> Verify(Dictionary<string,object> envelope,string keyName,string keyId,string purpose) { return VerifyEnvelope(envelope,keyName,keyId,purpose,false); }
        /// <summary>
        /// Checks the key id, a payload no longer than 1 MiB of base64 text and an RSA SHA-256
        /// signature under the configured key. It then checks purpose and that issuedAt is at most
        /// 300 seconds ahead, so Now+200 passes and Now+400 fails. Expiry is enforced unless
        /// allowExpired.
        /// </summary>
        private Dictionary<string,object> VerifyEnvelope(Dictionary<string,object> envelope,string keyName,string keyId,string purpose,bool allowExpired) {
            Need(Text(envelope,"keyId")==keyId && Text(envelope,"payload").Length<=1024*1024,"签名标识无效。");
            var payload=Convert.FromBase64String(Text(envelope,"payload"));
            using (var rsa=Rsa(Text(config,keyName))) Need(rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(Text(envelope,"signature"))),"云端数据签名校验失败。");
            var value=Map(Json.DeserializeObject(Encoding.UTF8.GetString(payload)));
            Need(Text(value,"purpose")==purpose,"云端数据用途不匹配。");
            Need(Number(value,"issuedAt") <= Now+300 && (allowExpired || Number(value,"expiresAt")>Now),"授权或更新目录已过期，请联网刷新。");
            return value;
        }
        /// <summary>
        /// Validation order: a stored account block, lease presence, clock rollback, signature and
        /// purpose, binding to this device, key and user, and the dieline feature. Passing moves
        /// lastClock forward and never back.
        /// </summary>
        private Dictionary<string,object> Lease(Dictionary<string,object> state,bool allowExpired=false) {
            if (!allowExpired && Text(state,"accountCode")!="") throw new RuleRequestException(Text(state,"accountMessage"),403,Text(state,"accountCode"),"");
            Need(state.ContainsKey("lease"),"请打开“账号与更新”登录并激活设备。");
            // With lastClock 10000, a clock reading 9700 passes and 9600 fails, so small
            // adjustments are tolerated but a larger rollback is not.
            Need(Now>=Number(state,"lastClock")-300,"系统时间已回退，请校准时间后联网刷新授权。");
            var lease=VerifyEnvelope(Map(state["lease"]),"licenseKey","license-v1","license-v1",allowExpired);
            // Binds the lease to this device: the hash of the public key XML must match, so a
            // lease copied with a different private key fails.
            using(var rsa=Rsa(Text(state,"privateKey"))) Need(Text(lease,"deviceId")==Text(state,"deviceId") && Text(lease,"deviceKeyHash")==Hash(rsa.ToXmlString(false)) && Text(lease,"userId")==Text(state,"userId"),"授权与当前设备或账号不匹配。");
            Need(((object[])lease["features"]).Contains("dieline"),"当前账号未开通刀版功能。");
            state["lastClock"]=Math.Max(Now,Number(state,"lastClock"));
            return lease;
        }
        /// <summary>
        /// Refreshes only when needed, and falls back to a still-valid lease when the server cannot
        /// be reached. Without force, a valid lease is kept when there is no token, or the last
        /// contact is under 1 hour old. It is also kept when that contact is under 24 hours old and
        /// the lease has more than 24 hours left.
        /// </summary>
        private Dictionary<string,object> EnsureLease(Dictionary<string,object> state,CancellationToken cancellation,bool force=false) {
            cancellation.ThrowIfCancellationRequested();
            if(!force && Text(state,"accountCode")!="") return Lease(state);
            Dictionary<string,object> current = state.ContainsKey("lease")?Lease(state,true):null;
            bool valid = current!=null && Number(current,"expiresAt")>Now && Text(state,"accountCode")=="";
            // Last contact is lastOnline, or the lease's issuedAt before any refresh has stamped
            // it. For example, contact 2 hours ago with 3 days left skips the refresh; with 10
            // hours left it refreshes.
            long online=current==null?0:Number(state,"lastOnline")==0?Number(current,"issuedAt"):Number(state,"lastOnline");
            if(!force && valid && (Text(state,"token")=="" || Now-online<3600 || (Now-online<86400 && Number(current,"expiresAt")>Now+86400))) return Lease(state);
            // With no token nothing can be renewed, so Lease decides, and it throws if the lease
            // has expired.
            if (Text(state,"token")=="") return Lease(state);
            try { Refresh(state,cancellation); return Lease(state); }
            catch (Exception exception) when (exception is HttpRequestException || exception is OperationCanceledException ||
                (exception is RuleRequestException && (((RuleRequestException)exception).StatusCode>=500 || ((RuleRequestException)exception).StatusCode==429))) {
                // Only network errors, timeouts, 5xx and 429 reach here; other 4xx errors
                // propagate. The caller's own cancellation is rethrown before the client is marked
                // offline.
                cancellation.ThrowIfCancellationRequested(); state["connection"]="offline";
                state["connectionMessage"]="暂时无法连接服务器，请检查网络后重试。";
                if (valid) return Lease(state); throw new HttpRequestException("暂时无法连接服务器，联网后将自动续签设备凭据。",exception);
            }
        }
        /// <summary>
        /// Throws unless a valid lease for this device and account can be confirmed or renewed.
        /// </summary>
        public void RequireGeneration() { if(Required) Locked(state=>{EnsureLease(state,CancellationToken.None);return true;}); }
        public object Status() { return Locked(state=>Status(state)); }
        /// <summary>
        /// Builds the status shown to the user. The message starts as a default, is replaced by
        /// lease validity or the validation error, then by a login prompt when no lease exists. A
        /// stored account message wins over all of these, and a connection message applies only
        /// when there is no account message.
        /// </summary>
        private object Status(Dictionary<string,object> state) {
            Dictionary<string,object> lease=null; bool valid=false; string message=Configured?"登录后可激活设备并获取刀版更新。":"当前安装包使用本地刀版库。";
            try {
                if(Configured) {
                    // allowExpired skips the expiry and account-block checks, so an expired but
                    // authentic lease still reports plan and expiry.
                    lease=state.ContainsKey("lease")?Lease(state,true):null;
                    valid=lease!=null && Number(lease,"expiresAt")>Now && Text(state,"accountCode")=="";
                    message=valid?"授权有效":"设备凭据待联网续签。";
                }
            } catch(InvalidOperationException exception) { message=exception.Message; }
            catch(CryptographicException) { message="授权数据校验失败，请重新登录。"; }
            if(Configured && !state.ContainsKey("lease")) message=Text(state,"token")!=""?"账号已登录。点击“连接 / 刷新授权”开始使用。":"登录或注册账号，开始制作刀版。";
            if(Text(state,"accountMessage")!="") message=Text(state,"accountMessage"); else if(Text(state,"connectionMessage")!="") message=Text(state,"connectionMessage");
            return new{configured=Configured,required=Required,cloudRules=CloudRules,accountKey=AccountIdentity(state),loggedIn=Text(state,"token")!="",login=Text(state,"login"),
                deviceId=Text(state,"deviceId"),active=valid,plan=lease==null?"":Text(lease,"plan"),expiresAt=lease==null?0:Number(lease,"expiresAt"),
                entitlementExpires=lease==null?0:Number(lease,"entitlementExpires"),connection=Text(state,"connection"),verifiedAt=Number(state,"lastOnline"),
                code=Text(state,"accountCode"),mustChangePassword=Text(state,"accountCode")=="password_change_required" || (state.ContainsKey("mustChangePassword") && (bool)state["mustChangePassword"]),message=message};
        }
        public object Login(string login,string password){return Authenticate("login",login,password);}
        public object Register(string login,string password){return Authenticate("register",login,password);}
        /// <summary>
        /// Sends credentials from a token-less copy of the state, so a previous session's bearer is
        /// never attached. It restores the device key remembered for the returned user, or the
        /// legacy key for a new user. pendingActivation makes the next activation request a
        /// takeover, and the lease and account flags are cleared until Refresh runs.
        /// </summary>
        private object Authenticate(string route,string login,string password) {
            return Locked(delegate(Dictionary<string,object> state) {
                var working=new Dictionary<string,object>(state); working.Remove("token");
                var response=Api(working,route,new{login=login,password=password});
                var user=Map(response["user"]); var id=Text(user,"id");
                var remembered=Map(state["identities"]); var identity=Map(remembered.ContainsKey(id)?remembered[id]:state["legacyIdentity"]);
                state["deviceId"]=identity["deviceId"]; state["privateKey"]=identity["privateKey"];
                state["token"]=response["token"]; state["login"]=user["login"]; state["userId"]=id;
                state["mustChangePassword"]=user["mustChangePassword"]; state["pendingActivation"]=true;
                state["lastClock"]=Now; state.Remove("lease"); state.Remove("accountCode"); state.Remove("accountMessage"); state.Remove("connectionMessage"); state.Remove("lastOnline");
                state["connection"]="online";
                ClearDisplayCache();
                return response;
            });
        }
        /// <summary>
        /// After a successful change the token and lease are dropped, so the user must sign in
        /// again; failures on this route never set an account block.
        /// </summary>
        public object ChangePassword(string currentPassword,string password) {
            return Locked(delegate(Dictionary<string,object> state) {
                Api(state,"password",new{currentPassword=currentPassword,password=password});
                state.Remove("token"); state.Remove("lease"); ClearDisplayCache(); return new{ok=true};
            });
        }
        /// <summary>
        /// Refresh errors propagate to the caller, but state changes made before the failure are
        /// still saved by Locked.
        /// </summary>
        public object Refresh() { return Locked(state=>{Refresh(state,CancellationToken.None);return Status(state);}); }
        public object Connect() {
            return Locked(delegate(Dictionary<string,object> state) {
                // Forces a refresh whenever a token exists and swallows server and network errors;
                // Status then shows the outcome through the recorded account or connection
                // message.
                if(Configured && Text(state,"token")!="") try { EnsureLease(state,CancellationToken.None,true); } catch(RuleRequestException) { } catch(HttpRequestException) { }
                return Status(state);
            });
        }
        /// <summary>
        /// Challenge-response activation: it signs "packaging-device-v1:" plus the server nonce
        /// with the device key, then stores the returned lease. On device_account_conflict in the
        /// first attempt, it creates a new device id and key, remembers them for this user and
        /// retries once. A second conflict propagates.
        /// </summary>
        private void Refresh(Dictionary<string,object> state,CancellationToken cancellation) {
            Need(Text(state,"token")!="",Text(state,"accountMessage")==""?"请登录云端账号。":Text(state,"accountMessage"));
            for(int attempt=0;attempt<2;attempt++) { using(var rsa=Rsa(Text(state,"privateKey"))) {
                var challenge=Api(state,"challenge",new{deviceId=Text(state,"deviceId"),publicKey=rsa.ToXmlString(false)},cancellation);
                var signature=Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes("packaging-device-v1:"+Text(challenge,"nonce")),CryptoConfig.MapNameToOID("SHA256")));
                // The device name sent to the server is the machine name, with a suffix added when
                // the host is not the default one.
                var host=clientHost=="coreldraw"?Environment.MachineName:Environment.MachineName+" / Illustrator";
                Dictionary<string,object> response;
                try {
                    response=Api(state,"activate",new{deviceId=Text(state,"deviceId"),nonce=challenge["nonce"],signature=signature,name=host,version=clientRelease,takeover=state.ContainsKey("pendingActivation") && (bool)state["pendingActivation"]},cancellation);
                } catch(RuleRequestException terminated) when(attempt==0 && terminated.Code=="device_account_conflict") {
                    using(var fresh=Rsa(null)) { state["deviceId"]=Guid.NewGuid().ToString("N"); state["privateKey"]=fresh.ToXmlString(true); }
                    Map(state["identities"])[Text(state,"userId")]=new Dictionary<string,object>{{"deviceId",state["deviceId"]},{"privateKey",state["privateKey"]}};
                    state.Remove("lease"); ClearDisplayCache(); continue;
                }
                // The activation response is itself the signed lease envelope; errors and
                // pendingActivation are cleared only after its signature verifies.
                Verify(response,"licenseKey","license-v1","license-v1"); state["lease"]=response; state["lastClock"]=Now; state.Remove("accountCode"); state.Remove("accountMessage"); state.Remove("connectionMessage"); state.Remove("pendingActivation");
                state["lastOnline"]=Now;
                state["connection"]="online";
                // Revalidates the new lease's binding and features, so a lease for another device
                // or without dieline throws before the identity is remembered.
                Lease(state);
                Map(state["identities"])[Text(state,"userId")]=new Dictionary<string,object>{{"deviceId",state["deviceId"]},{"privateKey",state["privateKey"]}};
            } break; }
        }
        public object Logout() {
            return Locked(delegate(Dictionary<string,object> state) {
                // Local sign-out fields are removed in finally even if the server call fails, but
                // that failure still propagates. Device keys, identities and sequence counters are
                // kept.
                try { if(Text(state,"token")!="") Api(state,"logout",new{}); }
                finally { foreach(var key in new[]{"token","lease","userId","login","accountCode","accountMessage","connectionMessage","pendingActivation","mustChangePassword","lastOnline"}) state.Remove(key); ClearDisplayCache(); }
                return Status(state);
            });
        }
        public Dictionary<string,object>[] Catalog() { return Locked(state=>Catalog(state)); }
        /// <summary>
        /// Fetches the catalog signed under the licence key and requires the lease's channel. The
        /// sequence stored per channel must never drop: 42 after a stored 43 is refused. Each
        /// release is signed with the update key and checked for shape and minimum client version.
        /// </summary>
        private Dictionary<string,object>[] Catalog(Dictionary<string,object> state) {
            var lease=EnsureLease(state,CancellationToken.None);
            var catalog=Verify(Api(state,"catalog?deviceId="+Text(state,"deviceId")),"licenseKey","license-v1","catalog-v1");
            var channel=Text(lease,"channel"); Need(Text(catalog,"channel")==channel,"更新渠道不匹配。");
            var sequenceKey="sequence:"+channel; Need(Number(catalog,"sequence")>=Number(state,sequenceKey),"更新目录版本已回退，请联系管理员。"); state[sequenceKey]=catalog["sequence"];
            return ((object[])catalog["releases"]).Select(value => {var entry=Map(value);var data=Verify(entry,"updateKey","updates-v1","template-v1");
                // The id must be a 32-hex-digit GUID, size between 1 byte and 8 MiB, the hash 64
                // hex digits and the revision positive.
                Guid guid; Need(Guid.TryParseExact(Text(data,"id"),"N",out guid) && Text(data,"channel")==channel && Number(data,"size")>0 && Number(data,"size")<=8*1024*1024 && Text(data,"sha256").Length==64 && Text(data,"sha256").All(Uri.IsHexDigit) && Number(data,"revision")>0,"更新信息无效。");
                // Compares versions numerically: minClient 1.50.30 exceeds ClientVersion 1.50.29
                // and is refused, while 1.50.9 is accepted.
                Need(Version.Parse(Text(data,"minClient"))<=Version.Parse(ClientVersion),"请先升级插件安装包，再更新刀版。");return data;}).ToArray();
        }
        /// <summary>
        /// Used only when cloud rules are off. It fetches the catalog again, so a revision
        /// withdrawn since the last check fails, then checks that the download matches the signed
        /// length, SHA-256, id, revision and name.
        /// </summary>
        public byte[] Download(string id,int revision) {
            return Locked(delegate(Dictionary<string,object> state) {
                Need(!CloudRules,"官方盒型通过云端规则目录使用。");
                var entry=Catalog(state).SingleOrDefault(candidate=>Text(candidate,"id")==id && Number(candidate,"revision")==revision);
                Need(entry!=null,"此更新已改变或暂停，请重新检查更新。");
                // The package is addressed by its signed content hash, with an 8 MiB response cap
                // matching the catalog's size ceiling.
                var bytes=Request(state,"packages/"+Text(entry,"sha256")+"?deviceId="+Text(state,"deviceId"),null,8*1024*1024);
                Need(bytes.Length==Number(entry,"size") && Hash(bytes)==Text(entry,"sha256"),"下载文件校验失败。");
                var data=Map(Json.DeserializeObject(Encoding.UTF8.GetString(bytes)));
                Need(Text(data,"id")==id && Number(data,"revision")==revision && Text(data,"name")==Text(entry,"name"),"刀版内容与签名信息不符。");
                return bytes;
            });
        }
        /// <summary>
        /// Public rule calls that do not touch the display cache go through this overload under the
        /// lock.
        /// </summary>
        private Dictionary<string,object> RuleRequest(string route,Dictionary<string,object> body,CancellationToken cancellation,string expectedAccount=null) {
            return Locked(state=>RuleRequest(state,route,body,cancellation,expectedAccount));
        }
        /// <summary>
        /// Checks run before every rule call. The account is compared before and after EnsureLease
        /// because a refresh can replace the device key and so change AccountIdentity. A scope
        /// change empties the display cache.
        /// </summary>
        private void RequireRuleState(Dictionary<string,object> state,CancellationToken cancellation,string expectedAccount=null) {
            if(disposed)throw new ObjectDisposedException("CloudClient");
            Need(CloudRules,"当前安装配置尚未启用云端盒型规则。");
            cancellation.ThrowIfCancellationRequested();
            Need(Text(state,"token")!="","请登录云端账号。");
            if(expectedAccount!=null)Need(AccountIdentity(state)==expectedAccount,"账号已变化，请重新发起操作。");
            EnsureLease(state,cancellation);
            if(expectedAccount!=null)Need(AccountIdentity(state)==expectedAccount,"账号已变化，请重新发起操作。");
            string scope=Hash(new Uri(Text(config,"endpoint")).AbsoluteUri+"|"+AccountIdentity(state));
            if(displayScope!=scope) { ClearDisplayCache(); displayScope=scope; }
        }
        /// <summary>
        /// A GET gets deviceId appended to its query; a POST gets it in a copy of the body, leaving
        /// the caller's dictionary unchanged. Responses are capped at 32 MiB, and
        /// device_not_activated triggers one refresh and one retry.
        /// </summary>
        private Dictionary<string,object> RuleRequest(Dictionary<string,object> state,string route,Dictionary<string,object> body,CancellationToken cancellation,string expectedAccount=null) {
            RequireRuleState(state,cancellation,expectedAccount);
            if(body==null) route+=(route.Contains("?")?"&":"?")+"deviceId="+Uri.EscapeDataString(Text(state,"deviceId"));
            else { body=new Dictionary<string,object>(body); body["deviceId"]=Text(state,"deviceId"); }
            try { return Map(Json.DeserializeObject(Encoding.UTF8.GetString(Request(state,route,body,(int)DisplayCacheBytes,cancellation)))); }
            catch(RuleRequestException exception) when(exception.Code=="device_not_activated") { Refresh(state,cancellation); if(expectedAccount!=null) Need(AccountIdentity(state)==expectedAccount,"账号已变化，请重新发起操作。"); return Map(Json.DeserializeObject(Encoding.UTF8.GetString(Request(state,route,body,(int)DisplayCacheBytes,cancellation)))); }
        }
        /// <summary>
        /// Also resets both scopes, so disk thumbnails stay unused until a later RuleCatalog
        /// confirms the scope.
        /// </summary>
        private void ClearDisplayCache() { displayCache.Clear(); displayScope=""; confirmedCatalogScope=""; }
        /// <summary>
        /// Grows on each cache read and write; the entry with the smallest value is evicted first.
        /// </summary>
        private long displayAccess;
        private const int DisplayCacheLimit=128, ThumbnailFileLimit=256, ThumbnailByteLimit=4*1024*1024;
        /// <summary>
        /// Sizes are estimated as string length times 2, one UTF-16 code unit per character.
        /// </summary>
        private const long DisplayCacheBytes=32L*1024*1024, ThumbnailDiskBytes=64L*1024*1024;
        /// <summary>
        /// Returns a freshly deserialized copy and marks the entry as recently used, so callers may
        /// modify the result.
        /// </summary>
        private Dictionary<string,object> CachedDisplay(string key) {
            DisplayCacheEntry entry; if(!displayCache.TryGetValue(key,out entry)) return null; entry.Access=++displayAccess;
            return Map(Json.DeserializeObject(entry.Json));
        }
        /// <summary>
        /// Values whose estimate exceeds 32 MiB are not cached. Otherwise the least recently used
        /// entries are evicted until at most 128 remain within 32 MiB. The new entry has the
        /// highest Access, so it is removed last.
        /// </summary>
        private void CacheDisplay(string key,Dictionary<string,object> value) {
            var json=Json.Serialize(value); if(json.Length*2L>DisplayCacheBytes) return;
            displayCache[key]=new DisplayCacheEntry{Json=json,Access=++displayAccess};
            while(displayCache.Count>DisplayCacheLimit || displayCache.Values.Sum(entry=>entry.Json.Length*2L)>DisplayCacheBytes) displayCache.Remove(displayCache.OrderBy(entry=>entry.Value.Access).First().Key);
        }
        /// <summary>
        /// Walks maps and arrays to any depth and throws if any key, in any letter case, is one of
        /// the listed field names.
        /// </summary>
        private static void PublicDisplay(object value) {
            var map=value as Dictionary<string,object>;
            if(map!=null) foreach(var item in map) { Need(!new[]{"token","password","privateKey","rules","sourceRules","parts","bindings","formula"}.Contains(item.Key,StringComparer.OrdinalIgnoreCase),"云端显示数据包含非公开字段。"); PublicDisplay(item.Value); }
            else if(value is object[]) foreach(var item in (object[])value) PublicDisplay(item);
        }
        /// <summary>
        /// Throws with the server's error unless ok is true. It keeps bounds, given as an object or
        /// a 4-element array, entities, and a template cut down to id, revision, source,
        /// displayRotations and the structureMode parameter. A resolved structureMode is also kept.
        /// </summary>
        private static Dictionary<string,object> ThumbnailDisplay(Dictionary<string,object> response) {
            Need(response.ContainsKey("ok") && response["ok"] is bool && (bool)response["ok"],Text(response,"error")==""?"盒型默认参数预览失败。":Text(response,"error"));
            var geometry=Map(response["geometry"]); var model=Map(geometry["template"]);
            Need((geometry["bounds"] is Dictionary<string,object> || (geometry["bounds"] is object[] && ((object[])geometry["bounds"]).Length==4)) && geometry["entities"] is object[],"云端缩略图数据无效。");
            var template=new Dictionary<string,object>();
            foreach(var field in new[]{"id","revision","source","displayRotations"}) if(model.ContainsKey(field)) template[field]=model[field];
            template["parameters"]=model.ContainsKey("parameters")?((object[])model["parameters"]).Select(Map).Where(parameter=>Text(parameter,"id")=="structureMode").Select(parameter=>new Dictionary<string,object>{{"id","structureMode"},{"value",parameter.ContainsKey("value")?parameter["value"]:null}}).ToArray():new object[0];
            var display=new Dictionary<string,object>{{"ok",true},{"geometry",new Dictionary<string,object>{{"bounds",geometry["bounds"]},{"entities",geometry["entities"]},{"template",template}}}};
            object resolved;
            if(geometry.TryGetValue("resolved",out resolved) && resolved is Dictionary<string,object> && ((Dictionary<string,object>)resolved).ContainsKey("structureMode")) Map(display["geometry"])["resolved"]=new Dictionary<string,object>{{"structureMode",((Dictionary<string,object>)resolved)["structureMode"]}};
            PublicDisplay(display);
            return display;
        }
        private string ThumbnailRoot { get { return Path.Combine(root,"RuleThumbnails","v1"); } }
        /// <summary>
        /// The id has already passed RulePath as 32 hex digits, so the file name stays one path
        /// segment; the scope directory keeps accounts and endpoints apart.
        /// </summary>
        private string ThumbnailFile(string id,int revision) { return Path.Combine(ThumbnailRoot,displayScope,id+"-r"+revision+".json"); }
        /// <summary>
        /// Returns the memory copy first. Disk is read only after the catalog confirmed the scope
        /// and for files of at most 4 MiB. The envelope's scope, id, revision and hash of the
        /// re-filtered result must match. Any listed failure deletes the file and returns null so
        /// the caller fetches again.
        /// </summary>
        private Dictionary<string,object> ReadThumbnail(string id,int revision) {
            string key="thumbnail:"+RulePath(id,revision); var display=CachedDisplay(key); if(display!=null) return display; if(confirmedCatalogScope!=displayScope)return null; string file=ThumbnailFile(id,revision);
            try {
                var info=new FileInfo(file); if(!info.Exists||info.Length>ThumbnailByteLimit)return null;
                var envelope=Map(Json.DeserializeObject(File.ReadAllText(file,Encoding.UTF8)));
                Need(Text(envelope,"scope")==displayScope && Text(envelope,"id")==id && Number(envelope,"revision")==revision,"缩略图缓存身份不匹配。");
                var result=ThumbnailDisplay(Map(envelope["result"]));CheckThumbnailIdentity(result,id,revision);
                Need(Text(envelope,"sha256")==Hash(Json.Serialize(result)),"缩略图缓存校验失败。");
                CacheDisplay(key,result);
                return result;
            } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is InvalidOperationException || exception is InvalidCastException || exception is KeyNotFoundException || exception is FormatException || exception is OverflowException || exception is NullReferenceException) {
                try {File.Delete(file);} catch(IOException) {} catch(UnauthorizedAccessException) {}
                return null;
            }
        }
        /// <summary>
        /// Filters and checks identity first, so a bad response throws before anything is cached.
        /// The envelope is written through a temp file and the directory pruned. Disk errors are
        /// ignored, and the display is returned even if nothing was written.
        /// </summary>
        private Dictionary<string,object> StoreThumbnail(string id,int revision,Dictionary<string,object> response) {
            var display=ThumbnailDisplay(response); CheckThumbnailIdentity(display,id,revision); CacheDisplay("thumbnail:"+RulePath(id,revision),display); string file=ThumbnailFile(id,revision),temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
            try {
                var bytes=Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string,object>{{"scope",displayScope},{"id",id},{"revision",revision},{"sha256",Hash(Json.Serialize(display))},{"result",display}}));
                if(bytes.Length<=ThumbnailByteLimit) {
                    Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllBytes(temp,bytes); if(File.Exists(file)) File.Replace(temp,file,null); else File.Move(temp,file);
                    var files=new DirectoryInfo(ThumbnailRoot).GetFiles("*.json",SearchOption.AllDirectories).OrderByDescending(entry=>entry.LastWriteTimeUtc).ToArray();long total=0;
                    // Files are ranked newest first; index 256 onward is deleted. The running
                    // total counts a file before the check, so the file that pushes past 64 MiB
                    // goes too, and every later file with it.
                    for(int index=0;index<files.Length;index++) { total+=files[index].Length; if(index>=ThumbnailFileLimit || total>ThumbnailDiskBytes) files[index].Delete(); }
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { } finally { try { if(File.Exists(temp)) File.Delete(temp); } catch(IOException) {} catch(UnauthorizedAccessException) {} }
            return display;
        }
        /// <summary>
        /// The filtered template must name the requested id and revision and have source "cloud".
        /// </summary>
        private static void CheckThumbnailIdentity(Dictionary<string,object> result,string id,int revision) {
            var model=Map(Map(result["geometry"])["template"]);
            Need(Text(model,"id")==id && Number(model,"revision")==revision && Text(model,"source")=="cloud","云端缩略图身份不匹配。");
        }
        /// <summary>
        /// Parsing with "N" accepts upper or lower hex, and ToString("N") emits lowercase, so both
        /// spellings share one route and cache key.
        /// </summary>
        private static string RulePath(string id,int revision) {
            Guid guid;Need(Guid.TryParseExact(id,"N",out guid) && revision>0,"请指定有效的盒型编号和版本。");
            return "rules/"+guid.ToString("N")+"/"+revision;
        }
        /// <summary>
        /// Success marks the scope as confirmed, enabling disk thumbnails; any failure empties the
        /// display cache and resets both scopes before rethrowing.
        /// </summary>
        public Dictionary<string,object> RuleCatalog(CancellationToken cancellation=default(CancellationToken)){return Locked(delegate(Dictionary<string,object> state){try{var catalog=RuleRequest(state,"rules/catalog?summary=1",null,cancellation);confirmedCatalogScope=displayScope;return catalog;}catch{ClearDisplayCache();throw;}});}
        /// <summary>
        /// RequireRuleState runs before the cache lookup so a changed account clears the cache
        /// first. The response must match the requested identity and pass PublicDisplay before it
        /// is cached.
        /// </summary>
        public Dictionary<string,object> RuleModel(string id,int revision,CancellationToken cancellation=default(CancellationToken)) {
            string path=RulePath(id,revision);
            return Locked(delegate(Dictionary<string,object> state){RequireRuleState(state,cancellation);string key="model:"+path;var cached=CachedDisplay(key);if(cached!=null)return cached;var response=RuleRequest(state,path,null,cancellation);Need(Text(response,"id")==id && Number(response,"revision")==revision && Text(response,"source")=="cloud","云端参数模型身份不匹配。");PublicDisplay(response);CacheDisplay(key,response);return response;});
        }
        /// <summary>
        /// The single-item route ends in "/thumbnail", not "rules/thumbnails", so it gets the
        /// 20-second deadline rather than 2 seconds.
        /// </summary>
        public Dictionary<string,object> RuleThumbnail(string id,int revision,CancellationToken cancellation=default(CancellationToken)) {
            string path=RulePath(id,revision);
            return Locked(delegate(Dictionary<string,object> state){RequireRuleState(state,cancellation);return ReadThumbnail(id,revision)??StoreThumbnail(id,revision,RuleRequest(state,path+"/thumbnail",null,cancellation));});
        }
        /// <summary>
        /// Accepts one to six references, answers repeats once, and fetches everything not cached
        /// in a single POST with the 2-second deadline. Each missing item needs exactly one
        /// id-and-revision match, or it gets an error entry. Successful items are stored; failed
        /// ones are returned as sent.
        /// </summary>
        public Dictionary<string,object> RuleThumbnails(Dictionary<string,object>[] references,CancellationToken cancellation=default(CancellationToken)) {
            Need(references!=null && references.Length>0 && references.Length<=6,"每批缩略图需要一至六个盒型。");
            // The checked cast throws OverflowException for a revision beyond int range, and
            // RulePath then rejects ids and revisions before the lock is taken.
            var requested=references.Select(reference=>new Dictionary<string,object>{{"id",Text(reference,"id")},{"revision",checked((int)Number(reference,"revision"))}}).ToArray();
            foreach(var reference in requested)RulePath(Text(reference,"id"),(int)reference["revision"]);
            return Locked(delegate(Dictionary<string,object> state){
                RequireRuleState(state,cancellation);var found=new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);var missing=new List<Dictionary<string,object>>();
                foreach(var reference in requested) { string id=Text(reference,"id"); int revision=(int)reference["revision"]; string path=RulePath(id,revision); if(found.ContainsKey(path)||missing.Any(item=>Text(item,"id")==id&&Number(item,"revision")==revision))continue; var local=ReadThumbnail(id,revision); if(local==null)missing.Add(reference);else found[path]=local; }
                if(missing.Count>0) { var rendered=(object[])RuleRequest(state,"rules/thumbnails",new Dictionary<string,object>{{"items",missing.ToArray()}},cancellation)["items"]; var values=rendered.Select(Map).ToArray(); foreach(var reference in missing) { string id=Text(reference,"id");int revision=(int)reference["revision"];var matches=values.Where(item=>Text(item,"id")==id&&Number(item,"revision")==revision).ToArray();var value=matches.Length==1?matches[0]:new Dictionary<string,object>{{"ok",false},{"error","云端缩略图响应缺少对应盒型。"}}; if(value.ContainsKey("ok") && value["ok"] is bool && (bool)value["ok"]) value=StoreThumbnail(id,revision,value); found[RulePath(id,revision)]=value; } }
                // Results follow the request order including repeats; each is a copy stamped with
                // the id and revision as requested.
                return new Dictionary<string,object>{{"items",requested.Select(reference=>{var value=new Dictionary<string,object>(found[RulePath(Text(reference,"id"),(int)reference["revision"])]);value["id"]=reference["id"];value["revision"]=reference["revision"];return value;}).ToArray()}};
            });
        }
        /// <summary>
        /// Copies the specification and adds a fresh requestId. Invalid-parameter and invalid-input
        /// errors become an ok=false result with one error diagnostic carrying the object id; other
        /// failures propagate.
        /// </summary>
        public Dictionary<string, object> PreviewRules(Dictionary<string, object> specification, CancellationToken cancellation = default(CancellationToken)) {
            specification=new Dictionary<string,object>(specification); specification["requestId"]=Guid.NewGuid().ToString("N");
            try { return RuleRequest("rules/preview",specification,cancellation); }
            catch(RuleRequestException exception) when(exception.Code=="invalid_parameters" || exception.Code=="invalid_input") { return new Dictionary<string,object> { {"ok",false}, {"diagnostics", new object[] { new Dictionary<string,object> { {"severity","error"}, {"objectId",exception.ObjectId}, {"code",exception.Code}, {"message",exception.Message} } } } }; }
        }
        /// <summary>
        /// Makes at most three attempts 250 ms apart. It retries on network errors, on a timeout
        /// not caused by the caller and on code in_progress; caller cancellation during the wait
        /// throws at once. accountKey makes every attempt fail if the account changed.
        /// </summary>
        public Dictionary<string, object> GenerateRules(Dictionary<string, object> specification, string accountKey, CancellationToken cancellation = default(CancellationToken)) {
            for(int attempt=0;;attempt++){ try { return RuleRequest("rules/generate",specification,cancellation,accountKey); }
            catch (Exception exception) when(attempt<2 && !cancellation.IsCancellationRequested && (exception is HttpRequestException || exception is OperationCanceledException || (exception is RuleRequestException && ((RuleRequestException)exception).Code=="in_progress"))) { if(cancellation.WaitHandle.WaitOne(250))cancellation.ThrowIfCancellationRequested(); } }
        }
        /// <summary>
        /// taskId must be non-blank and at most 128 characters and is escaped into the path.
        /// errorCode is sent only when non-empty, and the report is refused if the account no
        /// longer matches accountKey.
        /// </summary>
        public Dictionary<string, object> ReportDraw(string taskId,string accountKey,string status,int pieceCount,string errorCode="",CancellationToken cancellation=default(CancellationToken)) {
            Need(!string.IsNullOrWhiteSpace(taskId) && taskId.Length<=128,"任务编号无效。");
            var body=new Dictionary<string,object>{{"status",status},{"pieceCount",pieceCount}};
            if(errorCode!="") body["errorCode"]=errorCode;
            return RuleRequest("tasks/"+Uri.EscapeDataString(taskId)+"/ack",body,cancellation,accountKey);
        }
    }
}
