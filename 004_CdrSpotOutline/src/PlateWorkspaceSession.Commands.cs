/*
 * Dispatches workbench commands from a UI onto the session's capture, preview, generation,
 * overlay, undo and layer-tree operations; each command arrives as a name plus a loosely typed
 * argument dictionary. Every command except "cancel" is refused while a workbench operation is
 * running. Each accepted command first runs a non-forced Refresh, so the session reflects the host
 * document before the switch acts. Calls into the host application go through reflection
 * (InvokeMember) on app, document, page and selection objects rather than typed interfaces. Stored
 * tokens (documentToken, treeToken) let commands reject requests built against a document state
 * that has since changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CdrSpotOutline
{
    internal sealed partial class PlateWorkspaceSession : IDisposable
    {
        private static readonly string[] PlateNames = new string[] { "白墨", "纳米油", "逆向油", "击凸版", "烫金版", "UV胶片", "深压版" };

        /// <summary>
        /// Arguments are read by key and converted with Convert, so a missing key throws from the
        /// dictionary and a value of the wrong kind throws from Convert; an unknown command name
        /// falls to the default branch and throws ArgumentException.
        /// </summary>
        internal void WorkbenchCommand(string command, IDictionary<string, object> args)
        {
            // Cancel is handled before the running check so it can reach an operation that is
            // still in progress.
            if (command == "cancel")
            {
                WorkbenchCancel();
                return;
            }
            if (WorkbenchRunning) throw new InvalidOperationException("请等待当前操作完成。");
            Refresh(false);
            switch (command)
            {
                case "canvas":
                    WorkbenchCanvas = Convert.ToBoolean(args["expanded"]);
                    if (WorkbenchCanvas)
                    {
                        // When the canvas is expanded with no captured raster, an open document
                        // and a host selection whose Count is above zero, the selection is
                        // captured; when a raster already exists but its source image is gone,
                        // only the source is rendered again.
                        if (raster == null && document != null && Convert.ToInt32(app.GetType().InvokeMember("ActiveSelectionRange", System.Reflection.BindingFlags.GetProperty, null, app, null)
                            .GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, app.GetType().InvokeMember("ActiveSelectionRange", System.Reflection.BindingFlags.GetProperty, null, app, null), null)) > 0) Capture(false);
                        else if (raster != null && sourceImage == null) RenderSource(false);
                        Refresh(true);
                    }
                    else
                    {
                        // Collapsing drops both images, the preview resources and the overlay, and
                        // resets the view to "original", so expanding later starts from the source
                        // rather than a stale plate view.
                        sourceImage = plateImage = null;
                        PreviewResources.Clear();
                        ClearOverlay();
                        view = "original";
                    }
                    break;
                case "read":
                    Capture(true);
                    break;
                case "clear":
                    ClearCapture();
                    SetStatus("已切换到当前选区。", false);
                    break;
                case "pin":
                    pinned = Convert.ToBoolean(args["pinned"]);
                    selectionRevision = -1;
                    break;
                case "pick-mode":
                    string modeName = Convert.ToString(args["mode"]);
                    // Only these four mode names are accepted; anything else throws before
                    // pickMode changes, and the pick state is reset only after a valid mode is
                    // stored.
                    if (!new[] { "all", "object", "group", "color" }.Contains(modeName)) throw new ArgumentException("请选择有效的选择模式。");
                    pickMode = modeName;
                    ResetPick();
                    break;
                case "pick": Pick(Convert.ToDouble(args["x"]), Convert.ToDouble(args["y"])); break;
                case "same":
                    ClearCapture();
                    // ClearCapture runs before SelectSame, and the number of same-colour curves it
                    // selects on the current page is reported in the status line.
                    int count = PlateSelection.SelectSame(app);
                    SetStatus("已选择当前页 " + count + " 条同色曲线。", false);
                    watch.Invalidate();
                    break;
                case "generate":
                    Generate(args);
                    break;
                case "view":
                    RenderView(Convert.ToString(args["view"]), false);
                    break;
                case "hd":
                    RenderView(view, true);
                    break;
                case "page":
                    // Inspecting a page needs a captured raster. The index is 1-based and checked
                    // against document.Pages.Count: with 2 pages, index 3 or 0 throws, while index
                    // 2 fetches Pages.Item(2) as inspectionPage and renders the plate view.
                    if (raster == null) throw new InvalidOperationException("请先读取原稿选区。");
                    guard.Validate(app);
                    int pageIndex = Convert.ToInt32(args["index"]);
                    object documentPages = document.GetType().InvokeMember("Pages", System.Reflection.BindingFlags.GetProperty, null, document, null);
                    if (pageIndex < 1 || pageIndex > Convert.ToInt32(documentPages.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, documentPages, null)))
                        throw new ArgumentException("版页不存在。");
                    inspectionPage = document.GetType().InvokeMember("Pages", System.Reflection.BindingFlags.GetProperty, null, document, null)
                        .GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, document.GetType().InvokeMember("Pages", System.Reflection.BindingFlags.GetProperty, null, document, null), new object[] { pageIndex });
                    RenderView("plate", false);
                    break;
                case "alignment":
                    RenderOverlay(null, false);
                    break;
                case "overlay":
                    // Refresh runs first so documentToken and pageObjects are current before the
                    // request's token is compared.
                    Refresh(true);
                    if (Convert.ToString(args["document"]) != documentToken) throw new InvalidOperationException("页面已变化，请重新勾选页面。");
                    System.Collections.IEnumerable values = args["pages"] as System.Collections.IEnumerable;
                    if (values == null) throw new ArgumentException("请勾选页面。");
                    List<int> selected = new List<int>();
                    foreach (object raw in values)
                    {
                        double n = Convert.ToDouble(raw);
                        // Each value must be a finite whole number within 1..pageObjects.Count:
                        // 2.0 passes, while 2.5, 0 or NaN throws. After the loop, duplicates are
                        // removed and the list is sorted, so [3, 1, 3] renders as [1, 3].
                        if (double.IsNaN(n) || double.IsInfinity(n) || n != Math.Truncate(n) || n < 1 || n > pageObjects.Count) throw new ArgumentException("请选择有效页面。");
                        selected.Add((int)n);
                    }
                    RenderOverlay(selected.Distinct().OrderBy(i => i).ToArray(), false);
                    break;
                case "undo":
                    if (!CanUndo) throw new InvalidOperationException("本次生成之后已有其他编辑，请使用 CDR 撤销。");
                    guard.Validate(app);
                    // A single Undo(1) is sent to the raster's document. Afterwards
                    // lastUndoRevision is set to -1, the watcher is invalidated, the overlay,
                    // plate image and inspection page are cleared, and the view returns to
                    // "original".
                    raster.Document.GetType().InvokeMember("Undo", System.Reflection.BindingFlags.InvokeMethod, null, raster.Document, new object[] { 1 }); lastUndoRevision = -1; watch.Invalidate(); ClearOverlay();
                    plateImage = null;
                    inspectionPage = null;
                    view = "original";
                    SetStatus("已撤销本次分版。", false);
                    Refresh(true);
                    break;
                case "activate":
                    if (raster != null)
                    {
                        guard.Validate(app);
                        // Activates the inspected page if one is chosen, otherwise the page that
                        // PlatePreview.FindPage locates for target; with no raster or no page
                        // found, nothing is activated.
                        object activePage = inspectionPage ?? PlatePreview.FindPage(raster.Document, target);
                        if (activePage != null) { activePage.GetType().InvokeMember("Activate", System.Reflection.BindingFlags.InvokeMethod, null, activePage, null); break; }
                    }
                    break;
                case "layers-refresh":
                    ReadTree(true);
                    break;
                case "layer":
                    Layer(args);
                    break;
                case "tree":
                    // Tree actions are refused when either the token or the document object
                    // differs from the one the tree was read with.
                    if (Convert.ToString(args["document"]) != treeToken || !object.Equals(document, treeDocument)) throw new InvalidOperationException("文档已变化，请刷新图层与对象。");
                    string id = Convert.ToString(args["id"]);
                    string action = Convert.ToString(args["action"]);
                    if (action == "expand") tree.Expand(id, Convert.ToBoolean(args["expanded"]));
                    else if (action == "select")
                    {
                        PlateBitmapSelection selection = tree.Select(id);
                        // Selecting a node activates the tree page and makes the node's root the
                        // host selection. That selection is then captured, marked as the pick, and
                        // the tree is read again.
                        treePage.GetType().InvokeMember("Activate", System.Reflection.BindingFlags.InvokeMethod, null, treePage, null);
                        object root = selection.Root;
                        root.GetType().InvokeMember("CreateSelection", System.Reflection.BindingFlags.InvokeMethod, null, root, null);
                        Capture(false);
                        MarkPick(selection);
                        ReadTree(true);
                    }
                    else throw new ArgumentException("对象操作无效。");
                    break;
                case "refresh":
                    Refresh(true);
                    break;
                default: throw new ArgumentException("工作台操作无效。");
            }
        }

        /// <summary>
        /// guard and raster are disposed only when set; watch and PreviewResources are disposed
        /// unconditionally.
        /// </summary>
        public void Dispose() { guard?.Dispose(); raster?.Dispose(); watch.Dispose(); PreviewResources.Dispose(); }
    }
}
