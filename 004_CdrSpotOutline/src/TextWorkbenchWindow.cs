using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using CdrSpotOutline.TextRecovery;

namespace CdrSpotOutline
{
    /// <summary>
    /// 文字工作台: hosts the page unpacked from the BridgeCdr.Payload resource under the bridge.local
    /// virtual host, and turns each TextWorkbenchCommand the page posts into a TextWorkbenchSession,
    /// TextWorkbenchNative or RecoveryService call. Every reply carries the command's id with the
    /// result or the error; progress messages are posted as they come.
    /// </summary>
    public sealed class TextWorkbenchWindow : Window
    {
        private readonly WebView2 web = new WebView2();
        private readonly object application;
        private readonly string webRoot;
        private readonly TextWorkbenchSession session;
        private readonly RecoveryService recovery;
        private readonly TextWorkbenchWindowLayout layout;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        private CancellationTokenSource cancel = new CancellationTokenSource();
        private ImageTextFontLibraryWindow fontLibrary;
        private bool closed;
        internal bool HostClosing { get; set; }

        /// <summary>
        /// webRoot is where the page and the OCR runtime live (OcrRuntime.WebRoot when null);
        /// engineDirectory is the OCR engine folder (BundledOcrEngine.DefaultDirectory\V6 when null).
        /// </summary>
        public TextWorkbenchWindow(object application, string webRoot, string engineDirectory)
        {
            this.application = application;
            this.webRoot = Path.GetFullPath(webRoot ?? OcrRuntime.WebRoot);
            session = new TextWorkbenchSession(application, engineDirectory);
            recovery = new RecoveryService(application, Dispatcher, this.webRoot);
            Title = Config.WindowTitle;
            ShowInTaskbar = false;
            Content = web;
            layout = new TextWorkbenchWindowLayout(this);
            Loaded += async (s, e) => await Initialize();
            Closing += (s, e) =>
            {
                if (!HostClosing && (session.Entries.Count > 0 || recovery.HasDraft) && !TextCorrectionVisuals.Confirm(this,
                    "结束本次工作？", "关闭后，工作台中的识别结果和编辑内容将结束。已生成到 CDR 的文字会保留。", "关闭工作台")) e.Cancel = true;
            };
            Closed += (s, e) =>
            {
                closed = true; cancel.Cancel(); fontLibrary?.Shutdown();
                session.Dispose(); recovery.Dispose(); web.Dispose();
            };
        }

        /// <summary>
        /// The page payload is a zip; it is unpacked over the web root on every start, so an update
        /// of the add-in brings its page along. Installed OCR packages under the root stay.
        /// </summary>
        private async Task Initialize()
        {
            try
            {
                using (Stream payload = typeof(TextWorkbenchWindow).Assembly.GetManifestResourceStream(Config.PayloadResource)
                    ?? throw new FileNotFoundException("文字工作台页面资源缺失，请运行完整安装包。"))
                using (var archive = new ZipArchive(payload))
                    foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Name.Length > 0))
                    {
                        string target = Path.Combine(webRoot, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Config.DataRoot, "WebView", Process.GetCurrentProcess().Id.ToString()), null);
                await web.EnsureCoreWebView2Async(environment);
                if (closed) return;
                CoreWebView2 core = web.CoreWebView2;
                core.SetVirtualHostNameToFolderMapping(Config.VirtualHost, webRoot, CoreWebView2HostResourceAccessKind.DenyCors);
                core.Settings.AreDefaultContextMenusEnabled = Config.DevTools;
                core.Settings.AreDevToolsEnabled = Config.DevTools;
                core.Settings.IsStatusBarEnabled = false;
                core.NavigationStarting += (s, e) => { if (!e.Uri.StartsWith("https://" + Config.VirtualHost + "/", StringComparison.Ordinal)) e.Cancel = true; };
                core.NewWindowRequested += (s, e) => e.Handled = true;
                core.DownloadStarting += (s, e) => e.Cancel = true;
                core.WebMessageReceived += async (s, e) => await Receive(e.WebMessageAsJson);
                core.Navigate("https://" + Config.VirtualHost + "/index.html");
            }
            catch (Exception ex)
            {
                if (closed) return;
                Diag.Log("workbench initialize: " + ex);
                Content = new System.Windows.Controls.TextBlock { Text = "文字工作台暂时无法打开：" + ex.Message, Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap };
            }
        }

        private async Task Receive(string message)
        {
            TextWorkbenchCommand command;
            try { command = json.Deserialize<TextWorkbenchCommand>(message); }
            catch (ArgumentException) { return; }
            object reply;
            try
            {
                object result = await Execute(command, cancel.Token, value => Post(new { id = command.Id, progress = value }));
                reply = new { id = command.Id, ok = true, result };
            }
            catch (Exception ex)
            {
                reply = new { id = command.Id, ok = false, error = ex is OperationCanceledException ? "已取消。" : ex.Message };
            }
            Post(reply);
        }

        private void Post(object value)
        {
            if (closed) return;
            string text = json.Serialize(value);
            if (Dispatcher.CheckAccess()) web.CoreWebView2?.PostWebMessageAsJson(text);
            else Dispatcher.InvokeAsync(() => { if (!closed) web.CoreWebView2?.PostWebMessageAsJson(text); });
        }

        /// <summary>
        /// The session's calls answer with the session state; "native" runs the host's own merge /
        /// split, "view" resizes the window, "cancel" stops the running work, "settings" and
        /// "fontLibrary" open those windows (either one leaves the session's fonts to be loaded
        /// again), and every other method is a RecoveryService request with the command's payload.
        /// </summary>
        internal async Task<object> Execute(TextWorkbenchCommand command, CancellationToken token, Action<object> progress)
        {
            var reporter = new Progress<string>(message => progress(message));
            // A command carrying a payload is a RecoveryService request, also where its method
            // shares a session method's name ("match", "correct").
            if (command.Payload != null) return await recovery.Request(command.Method, command.Payload, token, progress);
            switch (command.Method)
            {
                case "view": layout.Show(command.Action); return command.Action;
                case "cancel": cancel.Cancel(); cancel = new CancellationTokenSource(); return true;
                case "native": return TextWorkbenchNative.Arrange(application, command.Action == "merge");
                // The dialog runs after the page's message handler has returned: WebView2 events
                // must not run a nested message loop.
                case "settings": await Dispatcher.InvokeAsync(() => new TextCorrectionSettingsWindow(recovery) { Owner = this }.ShowDialog()); session.InvalidateFonts(); return true;
                case "fontLibrary":
                    if (fontLibrary == null)
                    {
                        fontLibrary = new ImageTextFontLibraryWindow(session.FontLibrary) { Owner = this };
                        fontLibrary.Closed += (s, e) => fontLibrary = null;
                        fontLibrary.LibraryChanged += (s, e) => session.InvalidateFonts();
                    }
                    fontLibrary.Show(); fontLibrary.Activate(); return true;
                case "captureText": session.CaptureText(); break;
                case "captureImage": session.SetImage(session.CaptureImage()); break;
                case "recognize": await session.RecognizeAsync(token, reporter); break;
                case "correct": return new { changes = await session.CorrectAsync(token, reporter), state = State() };
                case "edit": await session.EditAsync(command.Index, command.Text, token); break;
                case "include": session.Include(command.Index, command.Value); break;
                case "restore": session.Restore(command.Index); break;
                case "accept": session.Accept(command.Index, command.Item, command.Value); break;
                case "fonts": return await session.FontsAsync(token, reporter);
                case "match": await session.MatchAsync(command.Index, token, reporter); break;
                case "candidate": session.Candidate(command.Index, command.Item); break;
                case "style": session.Style(command.Index, command.Style); break;
                case "merge": session.Merge(command.Indices ?? new int[0]); break;
                case "split": session.Split(command.Index, command.Item); break;
                case "generate": return new { message = session.Generate(command.Width), state = State() };
                case "locate": session.Locate(command.Index); break;
                case "undo": session.Undo(); break;
                case "state": break;
                default: return await recovery.Request(command.Method, command.Payload ?? new Dictionary<string, object>(), token, progress);
            }
            return State();
        }

        private object State()
        {
            return new
            {
                image = session.Image != null,
                canUndo = session.CanUndo,
                entries = session.Entries.Select(e => new
                {
                    label = e.Label, status = e.Status, original = e.Original, text = e.FinalText,
                    included = e.ImageBlock == null || e.ImageBlock.Included,
                    font = e.ImageBlock?.Style.FontFamily,
                    candidates = e.ImageBlock == null ? new string[0] : e.ImageBlock.Style.FontCandidates.Select(c => c.Family).ToArray(),
                    edits = e.Edits.Select(x => new { original = x.Original, replacement = x.Replacement, accepted = x.Accepted, explanation = TextCorrectionEvidence.Explanation(x) }).ToArray()
                }).ToArray()
            };
        }
    }
}
