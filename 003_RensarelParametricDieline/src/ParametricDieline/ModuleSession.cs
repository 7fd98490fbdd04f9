/*
 * Launches a separate panel executable and serves its requests over a named pipe. The pipe name,
 * owner window handle and this process's id reach the panel through environment variables. Each
 * request line is JSON; registration and version requests are answered at once, names in
 * WorkerMethods run straight on the pipe thread, and the rest go either through the prepared-host
 * capture, compute and commit path or through the dispatcher under the operation gate. The session
 * pins the document and page active when it starts and rejects most document calls after the user
 * switches away. Dispose, also triggered when the panel process exits, cancels the lifetime token,
 * stops the timer, closes the pipe and posts a close message to the panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ParametricDieline
{
    internal sealed class ModuleSession : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each session gets a fresh pipe
        /// name; Open passes it to the panel as RENSAREL_PARAMETRIC_PIPE.
        /// </summary>
        private readonly string pipeName = "Rensarel.ParametricDieline." + Guid.NewGuid().ToString("N");
        private readonly System.Windows.Threading.Dispatcher dispatcher;
        private readonly Rensarel.ParametricDieline.CorelHost host;
        /// <summary>
        /// Cancelled by Dispose; this stops prepared computations and makes CheckDocument and the
        /// commit step throw OperationCanceledException.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Entered around every document-changing call; the default DocumentOperation.Enter throws
        /// while another operation holds the flag.
        /// </summary>
        private readonly Func<IDisposable> enterOperation;
        private NamedPipeServerStream server;
        /// <summary>
        /// Volatile because Serve reads it on a pool thread while Dispose may set it from the
        /// process Exited event or the UI thread.
        /// </summary>
        private volatile bool closed;
        private Timer acknowledgementTimer;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so a timer tick that overlaps a running retry returns
        /// at once.
        /// </summary>
        private int retryingAcknowledgements;
        private Process process;
        /// <summary>
        /// Stays zero until registerPanel verifies the window belongs to the spawned process;
        /// Activate and Dispose post nothing while it is zero.
        /// </summary>
        private IntPtr panelHandle;
        public IntPtr OwnerHandle { get; set; }
        /// <summary>
        /// The document and page pinned by RememberDocument; Activate clears both to pin the
        /// current ones again.
        /// </summary>
        private object document;
        private object page;

        public ModuleSession(object application, System.Windows.Threading.Dispatcher dispatcher)
            : this(application, dispatcher, null)
        {
        }

        public ModuleSession(object application, System.Windows.Threading.Dispatcher dispatcher, Func<IDisposable> operationGate)
            : this(application, dispatcher, operationGate, null)
        {
        }

        internal ModuleSession(object application, System.Windows.Threading.Dispatcher dispatcher, Func<IDisposable> operationGate, Rensarel.ParametricDieline.CorelHost documentHost)
        {
            if (application == null) throw new InvalidOperationException("请从 CorelDRAW 工具栏打开刀版生成。");
            this.dispatcher = dispatcher;
            enterOperation = operationGate ?? DocumentOperation.Enter;
            host = documentHost ?? new Rensarel.ParametricDieline.CorelHost((Corel.Interop.VGCore.Application)application, null);
            // Pins whatever document and page are active when the session is created.
            RememberDocument();
        }

        public void Open()
        {
            var root = Path.GetDirectoryName(typeof(ModuleSession).Assembly.Location);
            var start = new ProcessStartInfo(Path.Combine(root, "ParametricDieline", "ParametricDieline.Panel.exe"))
            {
                WorkingDirectory = Path.Combine(root, "ParametricDieline"),
                UseShellExecute = false
            };
            start.EnvironmentVariables["RENSAREL_PARAMETRIC_PIPE"] = pipeName;
            start.EnvironmentVariables["RENSAREL_PARAMETRIC_OWNER"] = ((long)OwnerHandle).ToString();
            start.EnvironmentVariables["RENSAREL_PARAMETRIC_PARENT"] = Process.GetCurrentProcess().Id.ToString();
            // Created before the panel starts, so a pipe instance with this name already exists
            // when the panel tries to connect.
            server = NewServer();
            process = Process.Start(start);
            process.EnableRaisingEvents = true;
            // Exited fires on a pool thread, so a panel that quits on its own tears down the
            // session without any call from the toolbar.
            process.Exited += (s, e) => Dispose();
            Task.Run(new Action(Serve));
            // First retry after 5 seconds, then every 60 seconds until Dispose disposes the timer.
            acknowledgementTimer = new Timer(_ => RetryAcknowledgements(), null,
                TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(60));
        }

        /// <summary>
        /// Returns false when the session can no longer be used, which tells Toolbar to build a new
        /// one. When the panel window is hidden, it re-pins the document and page and asks for a
        /// reposition if either changed; for example, pinned page index 2 with the active page now
        /// 3 gives reposition true.
        /// </summary>
        public bool Activate()
        {
            if (closed || process == null || process.HasExited) return false;
            if (panelHandle != IntPtr.Zero)
            {
                bool reposition = false;
                if (!IsWindowVisible(panelHandle))
                {
                    var app = host.EnsureApp();
                    var active = app.Documents.Count == 0 ? null : app.ActiveDocument;
                    reposition = !Equals(document, active) ||
                        (active != null && (page == null || ((Corel.Interop.VGCore.Page)page).Index != active.ActivePage.Index));
                    document = null; page = null; RememberDocument();
                }
                // Posts message 32810 to the panel, with wparam 1 when a reposition is wanted and
                // 0 otherwise.
                PostMessage(panelHandle, 32800 + 10, reposition ? new IntPtr(1) : IntPtr.Zero, IntPtr.Zero);
            }
            return true;
        }
        private NamedPipeServerStream NewServer()
        {
            // The new PipeSecurity holds one rule, full control for the current user's SID.
            var security = new PipeSecurity();
            var sid = WindowsIdentity.GetCurrent().User;
            security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, AccessControlType.Allow));
            // One server instance, byte mode, synchronous I/O and 4096-byte buffers; Serve handles
            // a single client at a time.
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096, security);
        }

        /// <summary>
        /// Each request is one line and each reply one line. The reader and writer leave the stream
        /// open so the same pipe can be disconnected and reused for the next client. Once Dispose
        /// closes the stream, WaitForConnection throws and the closed flag ends the loop.
        /// </summary>
        private void Serve()
        {
            while (!closed)
            {
                try
                {
                    server.WaitForConnection();
                    using (var reader = new StreamReader(server, Encoding.UTF8, true, 4096, true))
                    using (var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                    {
                        string text;
                        while (!closed && (text = reader.ReadLine()) != null) writer.WriteLine(Execute(text));
                    }
                    server.Disconnect();
                }
                catch (Exception)
                {
                    if (!closed) try { server.Disconnect(); } catch { }
                }
            }
        }

        /// <summary>
        /// Errors never escape; the exception message goes into the reply's error field, and id
        /// stays 0 if parsing failed before the id was read.
        /// </summary>
        internal string Execute(string text)
        {
            int id = 0; object result = null; string error = null; string method = null;
            object[] args;
            Dictionary<string, object> geometry;
            try
            {
                var request = Rensarel.ParametricDieline.CorelHost.Obj(host.Json.DeserializeObject(text));
                id = Convert.ToInt32(request["id"]);
                method = Convert.ToString(request["method"]);
                if (method == "registerPanel")
                {
                    // The panel sends its window handle as the first element of args.
                    var handle = new IntPtr(Convert.ToInt64(Rensarel.ParametricDieline.CorelHost.Arr(request["args"])[0]));
                    dispatcher.Invoke(new Action(() =>
                    {
                        // On the UI thread the handle is accepted only if its owning process id
                        // matches the spawned panel process.
                        uint pid; GetWindowThreadProcessId(handle, out pid);
                        if (process == null || pid != (uint)process.Id) throw new InvalidOperationException("刀版面板窗口无效。");
                        panelHandle = handle;
                    }));
                    return host.Json.Serialize(new { id, result = "OK", error = (string)null });
                }
                // Reports three version components, for example 1.4.2.
                if (method == "getVersion") return host.Json.Serialize(new { id, result = typeof(ModuleSession).Assembly.GetName().Version.ToString(3), error = (string)null });
                args = Rensarel.ParametricDieline.CorelHost.Arr(request["args"]);
                // A request without geometry passes null to the host.
                geometry = request["geometry"] == null ? null : Rensarel.ParametricDieline.CorelHost.Obj(request["geometry"]);
                var prepared = host as IPreparedDocumentHost;
                // These methods run on the pipe thread, without the dispatcher, the operation gate
                // or the document check.
                if (WorkerMethods.Contains(method))
                    // Status, scan, catalog, and thumbnail reads must not join an
                    // arbitrary document operation.
                    result = method == "getParametricThumbnails"
                        ? host.GetParametricThumbnails(Rensarel.ParametricDieline.CorelHost.Arr(args[0]))
                        : host.Invoke(method, args, geometry);
                else try
                {
                    // Authorize comes before any work, and EndAuthorization runs in the finally
                    // block even when Authorize or the call throws.
                    if (prepared != null) prepared.Authorize(method);
                    result = prepared != null && prepared.CanPrepare(method)
                        ? ExecutePrepared(prepared, method, args)
                        : dispatcher.Invoke(new Func<object>(() => ExecuteDocument(method, args, geometry)));
                }
                finally { if (prepared != null) prepared.EndAuthorization(); }
            }
            catch (Exception ex)
            {
                // The log line is the sortable local timestamp followed by the full exception;
                // failures while logging are swallowed so the error reply is still sent.
                error = ex.Message;
                try
                {
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rensarel", "ParametricDieline");
                    Directory.CreateDirectory(folder); File.AppendAllText(Path.Combine(folder, "host.log"), DateTime.Now.ToString("s") + " " + ex + Environment.NewLine);
                }
                catch { }
            }
            // 3D preview replies go through their own serializer instead of the plain JSON one.
            if (method == "getDieline3DPreview")
                return Rensarel.ParametricDieline.Preview3DTransport.SerializeResponse(id, result, error);
            return host.Json.Serialize(new { id, result, error });
        }
        /// <summary>
        /// Works in three phases: capture on the UI thread, compute on the pipe thread under the
        /// lifetime token, then commit on the UI thread inside the gate. The commit happens only if
        /// the same document and page are still active. Complete runs only after BeginCommit has
        /// returned, and it reports whether the commit happened along with "cancelled",
        /// "document_changed" or "draw_failed".
        /// </summary>
        private object ExecutePrepared(IPreparedDocumentHost prepared, string method, object[] args)
        {
            object capturedDocument = null;
            object capturedPage = null;
            var capture = dispatcher.Invoke(new Func<object>(() =>
            {
                CheckDocument();
                var application = host.EnsureApp();
                capturedDocument = application.Documents.Count == 0 ? null : application.ActiveDocument;
                // The page is recorded by its tree node handle rather than by its COM wrapper, so
                // a later comparison matches the same page.
                capturedPage = capturedDocument == null ? null : PageIdentity(application.ActiveDocument.ActivePage);
                return prepared.Capture(method, args);
            }));
            var computation = prepared.Compute(capture, lifetime.Token);
            prepared.BeginCommit(capture, computation);
            var committed = false;
            var drawCode = "draw_failed";
            try
            {
                var result = dispatcher.Invoke(new Func<object>(() =>
                {
                    lifetime.Token.ThrowIfCancellationRequested();
                    using (enterOperation())
                    {
                        // Set before CheckDocument so a failed check is reported as
                        // document_changed.
                        drawCode = "document_changed";
                        CheckDocument();
                        var application = host.EnsureApp();
                        var active = application.Documents.Count == 0 ? null : application.ActiveDocument;
                        if (!Equals(capturedDocument, active) ||
                            (active != null && !Equals(capturedPage, PageIdentity(active.ActivePage))))
                        {
                            drawCode = "document_changed";
                            throw new InvalidOperationException("文档或页面已变化，请回到原页面后重新生成。");
                        }
                        // From here on, any failure belongs to the commit and is reported as
                        // draw_failed.
                        drawCode = "draw_failed";
                        var committedResult = prepared.Commit(capture, computation);
                        RememberDocument();
                        return committedResult;
                    }
                }));
                committed = true;
                return result;
            }
            catch (OperationCanceledException) { drawCode = "cancelled"; throw; }
            finally
            {
                // Exceptions from Complete are swallowed so they cannot replace the result or the
                // original exception.
                try { prepared.Complete(capture, computation, committed, drawCode); }
                catch (Exception) { }
            }
        }
        private void RetryAcknowledgements()
        {
            // Skips the tick when closed or when a previous retry is still running.
            if (closed || Interlocked.Exchange(ref retryingAcknowledgements, 1) != 0) return;
            try { (host as IPreparedDocumentHost)?.RetryAcknowledgements(lifetime.Token); }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref retryingAcknowledgements, 0); }
        }
        /// <summary>
        /// Non-COM values come back unchanged; a COM page is mapped to TreeNode.Handle through
        /// late-bound property reads.
        /// </summary>
        private static object PageIdentity(object value)
        {
            if (value == null || !Marshal.IsComObject(value)) return value;
            var node = value.GetType().InvokeMember("TreeNode", BindingFlags.GetProperty, null, value, null);
            return node.GetType().InvokeMember("Handle", BindingFlags.GetProperty, null, node, null);
        }
        /// <summary>
        /// Passes when nothing is pinned. allowPageChange skips only the page index test, so
        /// opening on page 2 and calling from page 3 throws unless the flag is true.
        /// </summary>
        private void CheckDocument(bool allowPageChange = false)
        {
            lifetime.Token.ThrowIfCancellationRequested();
            var application = host.EnsureApp();
            if (document != null && (application.Documents.Count == 0 || !Equals(document, application.ActiveDocument)
                || (!allowPageChange && ((Corel.Interop.VGCore.Page)page).Index != application.ActiveDocument.ActivePage.Index)))
                throw new InvalidOperationException("请回到打开刀版生成时的文档与页面；处理其他页面请关闭面板后重新打开。");
        }
        /// <summary>
        /// Ordinal, case-sensitive matching against the method name.
        /// </summary>
        private static readonly HashSet<string> WorkerMethods = new HashSet<string>(StringComparer.Ordinal)
        {
            "cloudStatus", "cloudConnect", "cloudLogin", "cloudRegister", "cloudChangePassword",
            "cloudRefresh", "cloudLogout", "cloudCatalog", "cloudInstall", "newParametricTemplate",
            "listParametricTemplates", "loadParametricTemplate", "getParametricThumbnail", "getParametricThumbnails", "listDeletedParametricTemplates", "parametricTemplateVersions",
            "previewParametricTemplate", "previewLidBase", "previewBoxAssembly", "verifyParametricTemplate",
            "listBoxRules", "newBoxRule", "loadBoxRule", "boxRuleVersions", "verifyBoxRule",
            "previewBoxRule", "rebindBoxRule", "listMasters", "loadMaster", "recognizeImportedTemplate",
            "applyImportedRecognition", "newExtensionTemplate", "addTopLockExtension", "newImportedTemplate", "analyzeMasterData"
        };
        private object ExecuteDocument(string method, object[] args, Dictionary<string, object> geometry)
        {
            using (enterOperation())
            {
                // A getDieline3DPreview call whose second argument is "release" skips the check
                // entirely; the five listed methods are allowed on another page of the same
                // document.
                if (!(method == "getDieline3DPreview" && args.Length >= 2 && Convert.ToString(args[1]) == "release"))
                    CheckDocument(method == "getDieline3DPreview"
                        || method == "previewDielineWindow"
                        || method == "addDielineWindow"
                        || method == "savePng"
                        || method == "savePreviewAnimation");
                var result = host.Invoke(method, args, geometry);
                RememberDocument();
                return result;
            }
        }
        /// <summary>
        /// Pins only when nothing is pinned yet, so later calls keep the first document and page
        /// until Activate clears them.
        /// </summary>
        private void RememberDocument()
        {
            var app = host.EnsureApp();
            var active = app.Documents.Count == 0 ? null : app.ActiveDocument;
            if (document == null && active != null) { document = active; page = active.ActivePage; }
        }
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr handle, int message, IntPtr wparam, IntPtr lparam);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr handle);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint pid);
        public void Dispose()
        {
            // A repeated call returns at once because closed is already set.
            if (closed) return;
            closed = true; lifetime.Cancel();
            var timer = acknowledgementTimer;
            if (timer != null) timer.Dispose();
            try { var stream = server; if (stream != null) stream.Dispose(); } catch { }
            // ReleasePreview is queued on the UI thread unless the dispatcher is already shutting
            // down.
            if (!dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(new Action(host.ReleasePreview));
            // Posts message 32811 to the registered panel window.
            if (panelHandle != IntPtr.Zero) PostMessage(panelHandle, 32801 + 10, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
