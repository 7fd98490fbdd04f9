/*
 * Hosts a WebView2 page served from a folder beside the assembly and acts as that page's back end.
 * The page posts JSON commands: Receive sends queries to a loop that keeps only the newest one and
 * sends every other command to Execute, and each reply goes back as a JSON web message carrying
 * the request id. The MaterialLibraryStore chosen by Connect holds the library, and the access
 * mode ("write", "read", "cached", "offline") decides which commands may change it, while an
 * eight-second timer re-reads the store through Refresh. The library path, the member identity per
 * library and favorites live in settings.json under the data directory and are saved on change and
 * on close. Blocking store calls run in Task.Run, and the 0/1 fields busy, querying, closing and
 * closed keep commands, refreshes and closing in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using CdrSpotOutline.Materials;

namespace CdrSpotOutline
{
    /// <summary>
    /// Brings back the size the library window had when it was last closed and fits it, centred,
    /// into the work area of the host's monitor, the way PlateWindowLayout places its window.
    /// </summary>
    internal static class MaterialLibraryWindowLayout
    {
        /// <summary>
        /// A saved size is used only when it is positive and finite; otherwise the window keeps
        /// its own size. The minimum applies next, and the work area less 32 caps both.
        /// </summary>
        internal static void Initialize(Window window, MaterialClientSettings settings)
        {
            // This runs from SourceInitialized, so the HWND exists. When the window has an owner,
            // the owner's monitor is used, so the window opens on the host's screen.
            var helper = new WindowInteropHelper(window);
            var source = HwndSource.FromHwnd(helper.Handle);
            // This is the fallback when no composition target is available yet: the primary work
            // area, already in device-independent units.
            Rect work = SystemParameters.WorkArea;
            if (source != null && source.CompositionTarget != null)
            {
                // Screen.WorkingArea is in device pixels and cannot be used as WPF units directly.
                System.Drawing.Rectangle screen = System.Windows.Forms.Screen.FromHandle(helper.Owner != IntPtr.Zero ? helper.Owner : helper.Handle).WorkingArea;
                var transform = source.CompositionTarget.TransformFromDevice;
                // TransformFromDevice converts both corners to device-independent units. At 150%
                // scaling, a right edge at 1920 pixels becomes 1280.
                work = new Rect(transform.Transform(new Point(screen.Left, screen.Top)), transform.Transform(new Point(screen.Right, screen.Bottom)));
            }
            // NaN, zero, negative and infinite saved sizes all fail this test, so the window keeps
            // its own Width, which the constructor sets to 1040.
            double width = settings.windowWidth > 0 && !double.IsInfinity(settings.windowWidth) ? settings.windowWidth : window.Width;
            double height = settings.windowHeight > 0 && !double.IsInfinity(settings.windowHeight) ? settings.windowHeight : window.Height;
            // Example: a work area of 1366×728 with a saved size of 1600×900 gives min(1334,
            // max(420, 1600)) = 1334 by min(696, max(520, 900)) = 696. When the work area is
            // smaller than the minimum, the cap wins, and Math.Max(1, …) keeps the cap positive.
            var size = new Size(Math.Min(Math.Max(1, work.Width - 32), Math.Max(window.MinWidth, width)),
                Math.Min(Math.Max(1, work.Height - 32), Math.Max(window.MinHeight, height)));
            // NaN for the point means no position is passed in, so PlateWindowLayout.Place chooses
            // the position. Its returned rectangle is copied onto the window unchanged.
            Rect place = PlateWindowLayout.Place(work, size, new Point(double.NaN, double.NaN), true);
            window.Width = place.Width;
            window.Height = place.Height;
            window.Left = place.Left;
            window.Top = place.Top;
        }

        /// <summary>
        /// A maximized or minimized window is remembered at its normal size.
        /// </summary>
        internal static void Remember(Window window, MaterialClientSettings settings)
        {
            // RestoreBounds holds the normal-state rectangle while the window is maximized or
            // minimized.
            Rect bounds = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.Width, window.Height)
                : window.RestoreBounds;
            // An empty Rect has a negative infinite width and fails this test, so a missing
            // restore rectangle leaves the saved size untouched.
            if (bounds.Width > 0 && bounds.Height > 0 && !double.IsInfinity(bounds.Width) && !double.IsInfinity(bounds.Height))
            {
                settings.windowWidth = bounds.Width;
                settings.windowHeight = bounds.Height;
            }
        }
    }

    /// <summary>
    /// The window's whole content is a WebView2 page, with a fallback error panel when startup
    /// fails. It is the single gateway between the page, the shared library store and the drawing
    /// host wrapped by MaterialLibraryCorel.
    /// </summary>
    public sealed class MaterialLibraryWindow : Window
    {
        private readonly WebView2 web = new WebView2();
        private readonly MaterialLibraryCorel corel;
        private readonly string localRoot;
        private readonly string settingsFile;
        /// <summary>
        /// The timer starts only after the page navigates successfully. Each tick is skipped unless
        /// the window is idle and ready.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// The gate admits one Execute body at a time. Receive's busy flag already rejects
        /// overlapping commands before they are queued.
        /// </summary>
        private readonly SemaphoreSlim operationGate = new SemaphoreSlim(1, 1);
        private MaterialClientSettings settings;
        private MaterialLibraryStore store;
        /// <summary>
        /// These are the filters and page the last query or command view asked for. State reads
        /// them for every reply, including replies after commands that carry no view.
        /// </summary>
        private Dictionary<string, object> query = new Dictionary<string, object>();
        /// <summary>
        /// These are 0/1 flags. busy is set with Interlocked.CompareExchange in Receive and cleared
        /// in Execute's finally. closing records a close that was deferred while busy, and closed
        /// is set once the window has closed.
        /// </summary>
        private int page = 1, busy, ready, closed, closing;
        /// <summary>
        /// The mode is "write" or "read" when connected live, "cached" when running on the local
        /// snapshot, and "offline" after a failed refresh. State reports "unconfigured" when there
        /// is no store.
        /// </summary>
        private string mode = "write";
        private MaterialPreviewLoader previews;
        /// <summary>
        /// This is non-null while RefreshStore runs and is cleared in its finally. Refresh and the
        /// timer use it to avoid overlapping refreshes.
        /// </summary>
        private Task refreshTask;
        /// <summary>
        /// This is a store opened from its cache that still needs a live refresh. Execute schedules
        /// the refresh once the current command has finished.
        /// </summary>
        private MaterialLibraryStore pendingCacheRefresh;
        /// <summary>
        /// Connect increments this counter. A refresh compares it before applying its mode, so a
        /// result from an older connection cannot overwrite the mode of a newer one.
        /// </summary>
        private long accessGeneration;
        private string cacheWarning = "";
        /// <summary>
        /// Only the newest waiting query is kept. A query that is replaced is answered as
        /// superseded.
        /// </summary>
        private Tuple<string, Dictionary<string, object>> pendingQuery;
        /// <summary>
        /// This is 1 while a RunQueries loop is running, so only one loop drains pendingQuery.
        /// </summary>
        private int querying;
        /// <summary>
        /// MinValue makes the next refresh probe write access.
        /// </summary>
        private DateTime permissionChecked = DateTime.MinValue;
        /// <summary>
        /// This exists only while Execute runs. The cancel message, Closing and Closed all cancel
        /// it.
        /// </summary>
        private CancellationTokenSource cancellation;

        /// <summary>
        /// Defaults the data directory to LocalApplicationData\CdrSpotOutline\MaterialLibrary.
        /// </summary>
        public MaterialLibraryWindow(object application)
            : this(application, Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CdrSpotOutline", "MaterialLibrary"))
        {
        }

        internal MaterialLibraryWindow(object application, string dataDirectory)
        {
            corel = new MaterialLibraryCorel(application);
            // A full path keeps settingsFile, cache folders and the log absolute.
            localRoot = Path.GetFullPath(dataDirectory);
            settingsFile = Path.Combine(localRoot, "settings.json");
            // The directory must exist before settings are read and before RecordError tries to
            // append its log there.
            Directory.CreateDirectory(localRoot);
            try
            {
                // When decoding fails, settings stays null and is replaced a few lines below.
                // Exception types other than the four listed propagate out of the constructor.
                settings = File.Exists(settingsFile)
                    ? MaterialJson.Decode<MaterialClientSettings>(File.ReadAllText(settingsFile))
                    : new MaterialClientSettings();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                      || ex is ArgumentException || ex is InvalidOperationException)
            {
                RecordError("settings", ex);
            }
            // An older or partial settings file can lack these keys. Filling them in lets later
            // code call TryGetValue and compare path without null checks.
            settings = settings ?? new MaterialClientSettings();
            settings.identities = settings.identities ?? new Dictionary<string, string>();
            settings.favorites = settings.favorites ?? new Dictionary<string, List<string>>();
            settings.path = settings.path ?? "";

            Title = "共享素材库 · 包装工具";
            Width = 1040;
            Height = 720;
            MinWidth = 420;
            MinHeight = 520;
            // Manual placement leaves the position to MaterialLibraryWindowLayout.Initialize.
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowInTaskbar = false;
            Content = web;
            SourceInitialized += (s, e) => MaterialLibraryWindowLayout.Initialize(this, settings);
            AutomationProperties.SetAutomationId(this, "MaterialLibraryWindow");
            // Page setup waits for Loaded. Initialize also serves as the retry action.
            Loaded += async (s, e) => await Initialize();
            timer.Tick += async (s, e) =>
            {
                // The refresh is skipped while the page is not ready, while a command is running,
                // without a store, or while another refresh is in flight.
                if (closed == 0 && ready != 0 && busy == 0 && store != null && refreshTask == null)
                {
                    await RefreshAndNotify();
                }
            };
            // A close during a running command cancels that command and is deferred. Execute's
            // finally calls Close again when closing is set.
            Closing += (s, e) =>
            {
                if (busy != 0)
                {
                    closing = 1;
                    if (cancellation != null) { cancellation.Cancel(); }
                    e.Cancel = true;
                }
            };
            // closed is set first so that async continuations still pending, and Send, see the
            // window as gone before its resources are disposed.
            Closed += (s, e) =>
            {
                closed = 1;
                timer.Stop();
                if (cancellation != null) { cancellation.Cancel(); }
                if (previews != null) { previews.Dispose(); }
                web.Dispose();
                // The size is stored before saving. Save failures are ignored because nothing
                // remains to report them to.
                MaterialLibraryWindowLayout.Remember(this, settings);
                try { SaveSettings(); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            };
        }

        private async Task Initialize()
        {
            try
            {
                // The assembly's folder serves both as the place to look for page files and as the
                // root mapped to the virtual host.
                string app = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!File.Exists(Path.Combine(app, "MaterialLibrary", "index.html")))
                {
                    throw new FileNotFoundException("共享素材库页面资源缺失，请运行完整安装包。");
                }
                // Each process gets its own WebView2 user data folder under localRoot, named by
                // its process id.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
                    localRoot, "WebView", Process.GetCurrentProcess().Id.ToString()), null);
                await web.EnsureCoreWebView2Async(environment);
                // If the window closed while awaiting, setup stops here.
                if (closed != 0) { return; }
                CoreWebView2 core = web.CoreWebView2;
                core.SetVirtualHostNameToFolderMapping("materials.cdr.local", app, CoreWebView2HostResourceAccessKind.DenyCors);
                // The lambdas are read at request time, so previews follow the current store and
                // are served only in "write" or "read" mode.
                previews = MaterialLibraryPreviewHost.Register(core,
                    () => store,
                    () => mode == "write" || mode == "read",
                    ex => RecordError("preview", ex));
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                // Only pages under the MaterialLibrary prefix of the virtual host may load. New
                // windows and downloads are refused below.
                core.NavigationStarting += (s, e) =>
                {
                    if (!e.Uri.StartsWith("https://materials.cdr.local/MaterialLibrary/", StringComparison.Ordinal)) { e.Cancel = true; }
                };
                core.NewWindowRequested += (s, e) => e.Handled = true;
                core.DownloadStarting += (s, e) => e.Cancel = true;
                core.WebMessageReceived += Receive;
                // A failed navigation leaves ready at 0. The timer is not stopped, but its tick
                // checks ready.
                core.NavigationCompleted += (s, e) => { ready = e.IsSuccess ? 1 : 0; if (ready != 0) { timer.Start(); } };
                core.Navigate("https://materials.cdr.local/MaterialLibrary/index.html?host=1");
            }
            catch (Exception ex)
            {
                // Once the window has closed, no error panel is built.
                if (closed != 0) { return; }
                RecordError("initialize", ex);
                System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(28) };
                panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "素材库暂时无法打开", FontSize = 20 });
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = ex.Message,
                    Margin = new Thickness(0, 16, 0, 16),
                    TextWrapping = TextWrapping.Wrap
                });
                System.Windows.Controls.Button retry = new System.Windows.Controls.Button
                {
                    Content = "重新打开",
                    Padding = new Thickness(12, 6, 12, 6)
                };
                // Retry restores the web view as content before running setup again.
                retry.Click += async (s, e) => { Content = web; await Initialize(); };
                panel.Children.Add(retry);
                Content = panel;
            }
        }

        /// <summary>
        /// Callers on the Closed path swallow IO errors. Callers inside Execute let them reach the
        /// command's error reply.
        /// </summary>
        private void SaveSettings()
        {
            MaterialJson.AtomicWrite(settingsFile, settings);
        }

        /// <summary>
        /// Returns the identity saved for the current library id. It is "" when there is no store,
        /// no metadata or no saved identity.
        /// </summary>
        private string MemberId
        {
            get
            {
                string id;
                return store != null && store.Metadata != null && settings.identities.TryGetValue(store.Metadata.libraryId, out id) ? id : "";
            }
        }

        /// <summary>
        /// Favorites are keyed by "libraryId:memberId", so library "L1" without an identity uses
        /// "L1:". A new set is returned on each call, so changes must be written back, as the
        /// favorite command does.
        /// </summary>
        private HashSet<string> Favorites
        {
            get
            {
                List<string> values;
                return new HashSet<string>(store != null && store.Metadata != null
                    && settings.favorites.TryGetValue(store.Metadata.libraryId + ":" + MemberId, out values)
                    ? values : new List<string>());
            }
        }

        /// <summary>
        /// The path is made absolute, stripped of trailing backslashes and upper-cased, so
        /// "\\srv\lib\" and "\\SRV\lib" share one folder. The folder name is the first 24 hex
        /// characters of the SHA-256 hash.
        /// </summary>
        private string CacheFor(string path)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).TrimEnd('\\').ToUpperInvariant()));
                return Path.Combine(localRoot, "Libraries", BitConverter.ToString(hash).Replace("-", "").Substring(0, 24));
            }
        }

        /// <summary>
        /// initialize = true creates the library when it does not exist and skips the local cache.
        /// Otherwise a cached snapshot is tried first.
        /// </summary>
        private async Task Connect(string path, bool initialize)
        {
            // An empty path gets an empty cache directory rather than a hashed one.
            MaterialLibraryStore next = new MaterialLibraryStore(path, string.IsNullOrWhiteSpace(path) ? "" : CacheFor(path));
            string nextMode = "write";
            bool cached = !initialize && await Task.Run(() =>
            {
                try { return next.LoadCache(); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                      || ex is ArgumentException || ex is InvalidOperationException)
                {
                    RecordError("load-cache", ex);
                    return false;
                }
            });
            if (cached)
            {
                // Prefer the local snapshot for immediate search. Verify the
                // network copy quietly once the form has rendered.
                nextMode = "cached";
            }
            else
            {
                await Task.Run(() =>
                {
                    // Initialize runs only when asked and the library is missing. An existing
                    // library is simply refreshed.
                    if (initialize && !next.Exists) { next.Initialize(); }
                    else { next.Refresh(); }
                    // nextMode is set inside the worker lambda and read only after the await
                    // completes.
                    nextMode = next.CanWrite() ? "write" : "read";
                });
            }
            // If the window closed during the connection, the new store is dropped.
            if (closed != 0) { return; }
            if (previews != null) { previews.Reset(true); }
            // Previews are reset and the generation is bumped before the swap. Refreshes still
            // running against the old store then cannot set the mode.
            Interlocked.Increment(ref accessGeneration);
            store = next;
            mode = nextMode;
            // A cached start records no permission check, so the deferred refresh will probe write
            // access.
            permissionChecked = cached ? DateTime.MinValue : DateTime.UtcNow;
            // Root can differ from the text the page sent. The settings file is written only when
            // the stored path changes.
            if (settings.path != next.Root)
            {
                settings.path = next.Root;
                SaveSettings();
            }
            // A cached store is verified after the running command ends. A live store has its
            // snapshot saved right away.
            if (cached) { pendingCacheRefresh = next; }
            else { pendingCacheRefresh = null; await SaveCacheSafely(); }
        }

        /// <summary>
        /// Revision, library id and mode are captured before the refresh. The page is told of a
        /// change only if the same store is still selected afterwards.
        /// </summary>
        private async Task RefreshAndNotify()
        {
            MaterialLibraryStore selected = store;
            if (selected == null || closed != 0) { return; }
            try
            {
                long revision = selected.Revision;
                string library = selected.Metadata.libraryId;
                string access = mode;
                await Refresh();
                if (ReferenceEquals(selected, store) && closed == 0
                    && (revision != selected.Revision || library != selected.Metadata.libraryId || access != mode))
                {
                    Send(new { type = "library-changed", mode, revision = selected.Revision,
                        libraryId = selected.Metadata.libraryId });
                }
            }
            catch (Exception ex) { RecordError("refresh", ex); Send(new { type = "connection-error", message = ex.Message }); }
        }

        /// <summary>
        /// The store is captured before awaiting, so a warning is cleared only when that store is
        /// still current. IO and access errors become a warning sent with the next complete reply,
        /// and other exceptions propagate.
        /// </summary>
        private async Task SaveCacheSafely()
        {
            MaterialLibraryStore selected = store;
            try {
                await Task.Run(() => { if (selected != null) { selected.SaveCache(); } });
                if (ReferenceEquals(selected, store)) { cacheWarning = ""; }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                cacheWarning = "共享资料已保存，本机缓存暂时无法更新：" + ex.Message;
            }
        }

        /// <summary>
        /// This joins a refresh already in flight. A forced call then starts another, so its result
        /// reflects state after the earlier refresh.
        /// </summary>
        private async Task Refresh(bool force = false)
        {
            if (store == null) { return; }
            Task active = refreshTask;
            if (active != null)
            {
                await active;
                if (!force) { return; }
            }
            refreshTask = RefreshStore(force);
            await refreshTask;
        }

        private async Task RefreshStore(bool force)
        {
            // Yield makes RefreshStore return to Refresh before any work happens. refreshTask is
            // therefore assigned before the finally clears it, instead of being left holding a
            // finished task that would block every later tick.
            await Task.Yield();
            MaterialLibraryStore selected = store;
            long generation = Interlocked.Read(ref accessGeneration);
            long revision = selected.Revision;
            string library = selected.Metadata != null ? selected.Metadata.libraryId : null;
            string nextMode = mode;
            // Write access is probed when forced, while offline or cached, or 60 seconds after the
            // last check. After a check at t = 0, the 8-second ticks skip the probe until t = 64
            // s.
            bool probe = force || mode == "offline" || mode == "cached"
                || DateTime.UtcNow - permissionChecked >= TimeSpan.FromSeconds(60);
            try
            {
                await Task.Run(() =>
                {
                    try
                    {
                        selected.Refresh();
                        if (probe) { nextMode = selected.CanWrite() ? "write" : "read"; }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // When nothing is loaded yet and the cache cannot be loaded either, the
                        // failure propagates. Otherwise the store keeps what it has and the mode
                        // becomes "offline".
                        if (selected.Metadata == null && !selected.LoadCache()) { throw; }
                        nextMode = "offline";
                    }
                });
                if (ReferenceEquals(selected, store) && closed == 0)
                {
                    // The mode is applied only when no Connect has happened since the refresh
                    // began.
                    if (generation == Interlocked.Read(ref accessGeneration))
                    {
                        mode = nextMode; if (probe) { permissionChecked = DateTime.UtcNow; }
                    }
                    // The cache is rewritten only when the revision or library id changed.
                    if (revision != selected.Revision || library != (selected.Metadata != null ? selected.Metadata.libraryId : null)) { await SaveCacheSafely(); }
                }
            }
            finally { refreshTask = null; }
        }

        /// <summary>
        /// The filters, page, favorites, member and mode are copied on the dispatcher thread. The
        /// query then runs on a worker with consistent inputs, 120 items per page. Preview names
        /// are kept as "cache\previews|name" only while this store is still current.
        /// </summary>
        private Task<object> State()
        {
            if (store == null)
            {
                // This reply shows the saved path so the page can offer it again.
                return Task.FromResult<object>(new { connected = false, path = settings.path, mode = "unconfigured" });
            }
            MaterialLibraryStore selected = store;
            Dictionary<string, object> filters = new Dictionary<string, object>(query);
            int currentPage = page;
            HashSet<string> favorites = Favorites;
            string member = MemberId;
            string access = mode;
            return Task.Run<object>(() =>
            {
                return new
                {
                    connected = true,
                    mode = access,
                    memberId = member,
                    db = selected.Query(filters, currentPage, 120, favorites, access == "write" || access == "read",
                        names => { if (ReferenceEquals(selected, store) && previews != null)
                            { previews.Retain(names.Select(name => Path.Combine(selected.Cache, "previews") + "|" + name)); } }),
                };
            });
        }

        /// <summary>
        /// Calls from worker threads are posted back to the dispatcher. Messages after closing are
        /// dropped.
        /// </summary>
        private void Send(object data)
        {
            if (closed != 0 || Dispatcher.HasShutdownStarted) { return; }
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => Send(data))); return; }
            SendJson(MaterialJson.Encode(data));
        }

        /// <summary>
        /// The state is encoded on a worker thread. Posting resumes on the caller's dispatcher
        /// context after the await.
        /// </summary>
        private async Task SendStateReply(object data)
        {
            string json = await Task.Run(() => MaterialJson.Encode(data)); SendJson(json);
        }

        /// <summary>
        /// CoreWebView2 is null until setup completes, and messages sent before then are dropped.
        /// Posting failures are logged.
        /// </summary>
        private void SendJson(string json)
        {
            if (closed != 0 || Dispatcher.HasShutdownStarted) { return; }
            try { if (web.CoreWebView2 != null) { web.CoreWebView2.PostWebMessageAsJson(json); } }
            catch (Exception ex) { RecordError("message", ex); }
        }

        /// <summary>
        /// Each entry holds a timestamp, the phase, the assembly version and the exception text.
        /// The log is emptied once it exceeds 262144 bytes (256 KiB), and IO or access failures
        /// while logging are ignored.
        /// </summary>
        private void RecordError(string phase, Exception error)
        {
            try
            {
                string path = Path.Combine(localRoot, "diagnostics.log");
                lock (settingsFile)
                {
                    if (File.Exists(path) && new FileInfo(path).Length > 262144) { File.WriteAllText(path, ""); }
                    File.AppendAllText(path, DateTimeOffset.Now.ToString("o") + " " + phase + " "
                        + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
                        + Environment.NewLine + (error == null ? null : error.ToString())
                        + Environment.NewLine);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages after closing, or from any origin outside the page prefix, are ignored
            // without a reply.
            if (closed != 0 || !e.Source.StartsWith("https://materials.cdr.local/MaterialLibrary/", StringComparison.Ordinal)) { return; }
            string id = "";
            try
            {
                // Messages over 1048576 characters are refused with an error reply before
                // decoding.
                if (e.WebMessageAsJson.Length > 1048576) { throw new ArgumentException("请求内容过大，请分批操作。"); }
                Dictionary<string, object> message = MaterialJson.Decode<Dictionary<string, object>>(e.WebMessageAsJson);
                id = MaterialJson.Get(message, "id");
                string command = MaterialJson.Get(message, "command");
                // Cancel skips the busy gate, so it reaches a command that is already running.
                if (command == "cancel")
                {
                    if (cancellation != null) { cancellation.Cancel(); }
                    return;
                }
                Dictionary<string, object> args = MaterialJson.Obj(message.ContainsKey("args") ? message["args"] : null);
                // Example: query A is running, B is waiting, and C arrives. B is answered as
                // superseded, and C waits to be taken after A.
                if (command == "query")
                {
                    if (pendingQuery != null) { Send(new { type = "complete", id = pendingQuery.Item1, superseded = true }); }
                    pendingQuery = Tuple.Create(id, args);
                    // A new loop starts only when none is running. A running loop picks up the new
                    // request itself.
                    if (Interlocked.CompareExchange(ref querying, 1, 0) == 0) { DispatchOperation(RunQueries); }
                    return;
                }
                // A second command while one runs gets an error reply at once. busy is cleared in
                // Execute's finally.
                if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
                {
                    throw new InvalidOperationException("当前操作正在进行，请稍候。");
                }
                DispatchOperation(() => Execute(id, command, args));
            }
            catch (Exception ex) { Send(new { type = "error", id, message = ex.Message }); }
        }

        /// <summary>
        /// Work runs on the dispatcher at Background priority. Exceptions are caught here, because
        /// the async lambda has no caller to receive them, and the page gets a generic connection
        /// error.
        /// </summary>
        private void DispatchOperation(Func<Task> work)
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try { await work(); }
                catch (Exception ex)
                {
                    RecordError("operation", ex);
                    Send(new { type = "connection-error", message = "素材库操作暂时无法完成，请关闭窗口后重试。" });
                }
            }), DispatcherPriority.Background);
        }

        private async Task RunQueries()
        {
            try
            {
                while (pendingQuery != null && closed == 0)
                {
                    Tuple<string, Dictionary<string, object>> request = pendingQuery;
                    pendingQuery = null;
                    MaterialLibraryStore selected = store;
                    try
                    {
                        // These values persist, so later command replies use the same filters and
                        // page.
                        query = MaterialJson.Obj(request.Item2.ContainsKey("filters") ? request.Item2["filters"] : null);
                        page = request.Item2.ContainsKey("page") ? Convert.ToInt32(request.Item2["page"]) : 1;
                        object data = await State();
                        // If Connect replaced the store while State ran, the result belongs to the
                        // old library and is reported as superseded.
                        if (ReferenceEquals(selected, store))
                        {
                            await SendStateReply(new { type = "complete", id = request.Item1, state = data });
                        }
                        else
                        {
                            Send(new { type = "complete", id = request.Item1, superseded = true });
                        }
                    }
                    catch (Exception ex) { Send(new { type = "error", id = request.Item1, message = ex.Message }); }
                }
            }
            finally { Interlocked.Exchange(ref querying, 0); }
        }

        private async Task Execute(string id, string command, Dictionary<string, object> args)
        {
            string With(string key) { return MaterialJson.Get(args, key); }

            // cancellation is created only after the gate is entered, so each command gets its own
            // source.
            await operationGate.WaitAsync();
            cancellation = new CancellationTokenSource();
            try
            {
                object result = null;
                // A command can carry the page's current view, so the state in its reply matches
                // what the page shows.
                if (args.ContainsKey("view"))
                {
                    Dictionary<string, object> view = MaterialJson.Obj(args["view"]);
                    query = MaterialJson.Obj(view.ContainsKey("filters") ? view["filters"] : null);
                    page = view.ContainsKey("page") ? Convert.ToInt32(view["page"]) : 1;
                }
                // "initialize" reconnects to the saved path and allows the cache. "connect"
                // accepts "True" or "true" for creation and resets to page 1.
                if (command == "initialize") { if (settings.path != "") { await Connect(settings.path, false); } }
                else if (command == "connect") { await Connect(With("path"), With("initialize") == "True" || With("initialize") == "true"); page = 1; }
                else
                {
                    if (store == null) { throw new InvalidOperationException("请先配置共享库地址。"); }
                    // A refresh requested by the page is always forced, even when a timer refresh
                    // is already running.
                    if (command == "refresh") { await Refresh(true); }
                    else if (command == "member")
                    {
                        // A non-empty name creates or updates a member, which needs write mode.
                        // Either way, the resulting id must exist in the library's members before
                        // it is saved.
                        string selected = With("memberId");
                        if (With("name") != "")
                        {
                            if (mode != "write") { throw new InvalidOperationException("创建或修改成员需要共享库写入权限。"); }
                            Person person = await Task.Run(() => store.SaveMember(selected, With("name"))); selected = person.id;
                        }
                        if (!store.Metadata.members.Any(m => m.id == selected)) { throw new ArgumentException("请选择已有成员或填写姓名。"); }
                        settings.identities[store.Metadata.libraryId] = selected; SaveSettings();
                    }
                    else if (command == "favorite")
                    {
                        // Add returns false when the asset is already a favorite, so the call
                        // toggles it.
                        HashSet<string> values = Favorites; string asset = With("assetId");
                        if (!values.Add(asset)) { values.Remove(asset); }
                        // The set is stored under the current library and identity, so favorites
                        // are kept per member.
                        settings.favorites[store.Metadata.libraryId + ":" + MemberId] = values.ToList(); SaveSettings();
                    }
                    else if (command == "mutate")
                    {
                        RequireWrite();
                        // The loosely typed args are encoded and decoded again to get typed
                        // MaterialCommand objects.
                        MaterialCommand[] commands = MaterialJson.Decode<MaterialCommand[]>(MaterialJson.Encode(args["commands"]));
                        // The revision the page last saw is passed along. A
                        // MaterialConflictException is answered with the latest state.
                        await Task.Run(() => store.Mutate(Convert.ToInt64(args["revision"]), MemberId, commands));
                    }
                    else if (command == "insert")
                    {
                        MaterialAsset asset;
                        // Insert needs no write access, but the asset must exist and must not be
                        // deleted.
                        if (!store.Assets.TryGetValue(With("assetId"), out asset) || asset.deleted) { throw new ArgumentException("素材不可用。"); }
                        string file = await Task.Run(() => store.CacheFile(asset));
                        corel.Insert(file);
                        result = new { message = "已插入当前画布，可使用 Ctrl+Z 撤销。" };
                    }
                    else if (command == "capture")
                    {
                        RequireWrite();
                        // The capture and its preview go to Staging and are deleted in the finally
                        // whether adding them succeeds or fails.
                        MaterialLibraryCorel.CaptureResult capture = corel.Capture(Path.Combine(localRoot, "Staging"));
                        try
                        {
                            string asset = await Task.Run(() => store.AddFile(capture.file, With("name"), With("category"), MemberId, false,
                                capture.preview, capture.width, capture.height, "", -1));
                            result = new { assetId = asset };
                        }
                        finally { File.Delete(capture.file); File.Delete(capture.preview); }
                    }
                    else if (command == "import" || command == "scan" || command == "upload-version")
                    {
                        RequireWrite();
                        string[] files;
                        // A scan is capped at 50000 files.
                        if (command == "scan") { files = await Task.Run(() => store.ScanFiles().Take(50000).ToArray()); }
                        else
                        {
                            // Only import allows several files. Upload-version and import use
                            // their own dialog titles.
                            OpenFileDialog dialog = new OpenFileDialog { Filter = "CorelDRAW 素材 (*.cdr)|*.cdr", Multiselect = command == "import", Title = command == "upload-version" ? "选择素材新版本" : "添加 CDR 素材" };
                            // A cancelled dialog gives an empty list and a result with completed =
                            // 0.
                            files = dialog.ShowDialog(this) == true ? dialog.FileNames : new string[0];
                        }
                        int completed = 0; List<string> errors = new List<string>(); string lastId = "";
                        foreach (string file in files)
                        {
                            // Cancellation is checked between files, so the current file always
                            // finishes.
                            if (cancellation.IsCancellationRequested) { break; }
                            Send(new { type = "progress", completed, total = files.Length, message = "正在入库 " + Path.GetFileName(file) });
                            try
                            {
                                // An empty string means no thumbnail was extracted, and the
                                // finally then deletes nothing.
                                string thumbnail = await Task.Run(() => MaterialLibraryCorel.ExtractPreview(file, Path.Combine(localRoot, "Staging")));
                                try
                                {
                                    // Scans pass true for the scan flag. Upload-version targets
                                    // assetId and passes assetRevision, or -1 when it is absent.
                                    lastId = await Task.Run(() => store.AddFile(file, Path.GetFileNameWithoutExtension(file), With("category"), MemberId,
                                        command == "scan", thumbnail, 0, 0, command == "upload-version" ? With("assetId") : "",
                                        args.ContainsKey("assetRevision") ? Convert.ToInt32(args["assetRevision"]) : -1));
                                    // Example: with three files where one returns "" and one
                                    // throws, the result is completed = 1 with one error entry.
                                    if (lastId != "") { completed++; }
                                }
                                finally { if (thumbnail != "") { File.Delete(thumbnail); } }
                            }
                            catch (Exception ex) { errors.Add(Path.GetFileName(file) + "：" + ex.Message); }
                        }
                        result = new { completed, cancelled = cancellation.IsCancellationRequested, errors, assetId = lastId };
                    }
                    else { throw new ArgumentException("不支持的素材库操作。"); }
                }
                // The local snapshot is saved only after commands that can change the shared
                // library.
                if (store != null && (command == "mutate" || command == "capture" || command == "import" || command == "scan"
                    || command == "upload-version" || (command == "member" && With("name") != ""))) { await SaveCacheSafely(); }
                // Every successful reply carries the fresh state, the result and any cache
                // warning.
                object data = await State(); await SendStateReply(new { type = "complete", id, state = data, result, warning = cacheWarning });
            }
            catch (MaterialConflictException ex) { object latest = await State(); await SendStateReply(new { type = "error", id, message = ex.Message, state = latest }); }
            catch (Exception ex) { Send(new { type = "error", id, message = ex.Message }); }
            finally
            {
                // The gate and busy are released before Close, so a deferred close now succeeds. A
                // cached store is verified at ApplicationIdle only if it is still current.
                operationGate.Release();
                Interlocked.Exchange(ref busy, 0);
                cancellation.Dispose();
                cancellation = null;
                if (closing != 0) { Close(); }
                if (closed == 0 && ReferenceEquals(pendingCacheRefresh, store) && pendingCacheRefresh != null)
                {
                    pendingCacheRefresh = null;
                    Dispatcher.BeginInvoke(new Action(async () => await RefreshAndNotify()), DispatcherPriority.ApplicationIdle);
                }
            }
        }

        /// <summary>
        /// Changes need write mode and a current identity found among the library's members.
        /// </summary>
        private void RequireWrite()
        {
            if (mode != "write") { throw new InvalidOperationException("当前共享库仅可读取，恢复写入权限或连接后重试。"); }
            if (!store.Metadata.members.Any(m => m.id == MemberId)) { throw new InvalidOperationException("请先设置当前成员身份。"); }
        }
    }
}
