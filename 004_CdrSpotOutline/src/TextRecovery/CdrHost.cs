/*
 * Routes named actions from the text panel to CorelDRAW through late-bound COM calls. Execute
 * queues each action on the Dispatcher, resets the per-action step and timing state, runs
 * Dispatch, and turns failures into user-facing messages through Friendly before the task faults.
 * Dispatch answers some actions directly (ping, fonts, defaultFont) and hands the active document
 * to document-level operations through InDocument for the rest. Font results are cached in
 * instance fields across actions and cleared only by a fonts request with refresh set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CdrSpotOutline.TextRecovery
{
    /// <summary>The CorelDRAW side of the text panel. Every COM call runs on the Dispatcher thread.</summary>
    internal sealed partial class CdrHost
    {
        private const int ArtisticText = 0;   // cdrArtisticText
        private const int ParagraphText = 1;  // cdrParagraphText
        private const int LeftAlign = 1;      // cdrLeftAlignment
        private const int RightAlign = 2;     // cdrRightAlignment
        private const int CenterAlign = 3;    // cdrCenterAlignment
        /// <summary>
        /// Dynamic, so every member call binds at run time; a member CorelDRAW lacks shows up as a
        /// RuntimeBinderException, which Friendly reports as an unsupported operation.
        /// </summary>
        private readonly dynamic app;
        private readonly Dispatcher dispatcher;

        public CdrHost(object application, Dispatcher dispatcher)
        {
            app = application;
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// An exception thrown inside the lambda faults the returned task instead of reaching the
        /// caller synchronously.
        /// </summary>
        public Task<object> Execute(string action, Dictionary<string, object> payload)
        {
            return dispatcher.InvokeAsync(() =>
            {
                // step, phaseMs, lastStepMs and timer are instance fields shared by every action,
                // so each run clears what the previous one recorded.
                step = string.Empty;
                phaseMs.Clear();
                lastStepMs = 0;
                timer = Stopwatch.StartNew();
                try
                {
                    return Dispatch(action, payload);
                }
                catch (Exception ex)
                {
                    Diag.Log("host " + action + " " + step + " " + ex.Message);
                    throw Friendly(ex);
                }
                finally
                {
                    // Runs on success and failure alike, so every action writes exactly one timing
                    // line; timer is nulled afterwards.
                    Step("done");
                    Diag.Log("host-timing " + action + " total=" + timer.ElapsedMilliseconds + "ms phases="
                        + Json.Encode(phaseMs));
                    timer = null;
                }
            }).Task;
        }

        /// <summary>
        /// Binder and COM failures are replaced by a new Exception carrying only a message, so
        /// their original type and stack are not kept; any other exception passes through
        /// unchanged.
        /// </summary>
        private static Exception Friendly(Exception ex)
        {
            var binder = ex as Microsoft.CSharp.RuntimeBinder.RuntimeBinderException;
            if (binder != null)
            {
                return new Exception("CorelDRAW 不支持这个操作（" + binder.Message + "）。");
            }
            var com = ex as COMException;
            if (com != null)
            {
                // ErrorCode is a signed int; casting to uint lets the cases use the usual hex
                // HRESULTs, e.g. -2147418111 matches 0x80010001.
                switch ((uint)com.ErrorCode)
                {
                    case 0x80010001: // RPC_E_CALL_REJECTED
                    case 0x8001010A: // RPC_E_SERVERCALL_RETRYLATER
                        return new Exception("CorelDRAW 正忙（可能有对话框或正在编辑文字），请先完成当前操作再重试。");
                    case 0x80010108: // RPC_E_DISCONNECTED
                    case 0x800706BA: // RPC_S_SERVER_UNAVAILABLE
                        return new Exception("与 CorelDRAW 的连接已断开，请重新打开面板。");
                    default:
                        return new Exception("CorelDRAW 操作失败：" + com.Message);
                }
            }
            return ex;
        }

        private object Dispatch(string action, Dictionary<string, object> p)
        {
            switch (action)
            {
                case "ping":
                    var app = App();
                    return new Dictionary<string, object>
                    {
                        { "version", (int)app.VersionMajor + "." + (int)app.VersionMinor },
                        { "name", "CorelDRAW" },
                        { "doc", DocumentTitle() },
                    };
                case "fonts":
                    // Dropping the cached faces, the default face, the keepsFont results and the
                    // CdrFonts cache makes the following Fonts call read everything again.
                    if (Json.Bool(p, "refresh", false))
                    {
                        faces = null;
                        defaultFace = null;
                        keepsFont.Clear();   // the installed set changed; what text keeps can change too
                        CdrFonts.Invalidate();
                    }
                    return Fonts();
                case "capture":
                    return InDocument(doc => Capture(doc, p));
                case "defaultFont":
                    if (defaultFace == null)
                    {
                        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (dynamic fontName in App().FontList) { available.Add((string)fontName); }
                        string[] preferred = { "微软雅黑", "Microsoft YaHei", "宋体", "SimSun", "Arial" };
                        // First throws InvalidOperationException when none of these names is
                        // installed, and Friendly passes that through unchanged.
                        var chosen = preferred.First(available.Contains);
                        // the upright cut nearest weight 400
                        defaultFace = CdrFonts.Enumerate(new[] { chosen }).OrderBy(f => Math.Abs(f.Weight - 400) + (f.Italic ? 1000 : 0)).First();
                    }
                    return new { name = defaultFace.Name };
                case "rebuild":
                    return InDocument(doc => Rebuild(doc, p));
                case "mergePlan":
                    return InDocument(doc => MergePlan(p));
                case "mergeText":
                    return InDocument(doc => MergeText(doc));
                case "splitText":
                    return InDocument(doc => SplitText(doc));
                default:
                    throw new Exception("未知操作：" + action);
            }
        }

        private string DocumentTitle()
        {
            try
            {
                var app = App();
                // No open document gives null, and so does any failure while reading the title, so
                // ping still answers.
                return (int)app.Documents.Count > 0 ? (string)app.ActiveDocument.Title : null;
            }
            catch (Exception) { return null; }
        }

        private readonly Dictionary<string, Snapshot> snapshots = new Dictionary<string, Snapshot>();
        /// <summary>
        /// Cleared together with the face caches when fonts is asked to refresh.
        /// </summary>
        private readonly Dictionary<string, bool> keepsFont = new Dictionary<string, bool>();
        private Func<TextGenerationSettings> loadGenerationSettings = TextGenerationSettings.Load;
        private string step = string.Empty;
        private Dictionary<string, CdrFace> faces;
        private CdrFace defaultFace;
        private Stopwatch timer;
        /// <summary>
        /// Filled during an action, cleared at the start of the next one, and logged as JSON when
        /// each action ends.
        /// </summary>
        private readonly Dictionary<string, long> phaseMs = new Dictionary<string, long>();
        private long lastStepMs;

        private dynamic App()
        {
            // A host built without an application object fails here with one message instead of a
            // null dereference deep in a COM call.
            if (app == null) { throw new InvalidOperationException("请从 CorelDRAW 打开文字工作台。"); }
            return app;
        }
    }
}
