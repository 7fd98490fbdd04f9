/*
 * Builds a string-keyed snapshot of the workbench state after refreshing the session. It decides
 * whether a selection is captured, stale or present, works out which actions are enabled and which
 * notice to show, and packs these together with layer, image, overlay, marker and progress fields.
 * When a raster has been captured, its page is the source page instead of the document's active
 * page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Corel.Interop.VGCore;
using ParametricDieline;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CdrSpotOutline
{
    internal sealed partial class PlateWorkspaceSession : IDisposable
    {
        internal Dictionary<string, object> WorkbenchState()
        {
            // Refresh runs first so every field read below reflects the current document and
            // selection.
            Refresh(false);
            // The dictionary entries read this local copy, while the checks just below read the
            // field directly.
            var document = this.document;
            bool captured = raster != null;
            bool stale = guard != null && guard.Stale;
            // Selected when a document is open and either a raster is captured or the live
            // selection holds at least one shape. The live selection count is only queried when
            // nothing is captured.
            bool selected = this.document != null && (captured
                || (int)((dynamic)app).ActiveSelectionRange.Count > 0);
            // The source page is the captured raster's page, else the document's active page, else
            // null when no document is open.
            object page = captured ? raster.Page
                : (this.document == null ? null : ((dynamic)document).ActivePage);
            string sourcePage = page == null ? "" : (string)((dynamic)page).Name;
            // Generation needs a selection that is not stale. Without a capture, the trimmed
            // source page name must also not be in PlateNames, so standing on a plate page blocks
            // generation until a selection is read elsewhere.
            bool canGenerate = selected && !stale && (captured
                || !PlateNames.Contains(sourcePage.Trim()));
            // Notices are chosen in order. A stale capture comes first. Next, a captured selection
            // whose page index differs from the active page's index gets a notice naming the
            // active page. Otherwise the notice is empty, except when nothing is captured and the
            // source page is a plate page.
            string notice = stale ? "原稿已变更，请重新读取选区。已有版保留。"
                : captured && (int)((dynamic)document).ActivePage.Index != (int)((dynamic)page).Index
                    ? "正在查看 " + ((dynamic)document).ActivePage.Name + "页 · 继续使用本文件的原稿选区。"
                : (captured || !PlateNames.Contains(sourcePage.Trim())
                    ? "" : "请返回原稿页选择对象，读取后可停留在版页生成。");
            bool canSame = false;
            // Stays false while the workbench runs, when a pinned selection is captured, or when
            // the check throws.
            if (!WorkbenchRunning)
            {
                try { canSame = (!captured || !pinned)
                    && PlateSelection.CanSelectSame(app); }
                catch { }
            }
            // Images are sent only when WorkbenchCanvas is set. The width and height follow the
            // view: "overlay" uses the overlay size, "original" the source size, and any other
            // view the plate size. The marker kind is "color" with nothing picked, "group" for a
            // container and "bitmap" otherwise.
            return new Dictionary<string, object> {
                { "version", GetType().Assembly.GetName().Version.ToString(3) },
                { "expanded", WorkbenchCanvas }, { "pinned", pinned },
                { "pickMode", pickMode }, { "renderer", renderer },
                { "document", document == null ? "" : (string)((dynamic)document).Name },
                { "sourcePage", sourcePage },
                { "selection", document == null ? "请在 CDR 中选择对象。" : ("来源：" + ((dynamic)document).Name + " · " + sourcePage
                    + "    范围：" + (pinned && captured ? "固定选区" : "当前选区")
                    + "    目标：" + target + "页") },
                { "scope", scope }, { "pages", pages },
                { "sourcePageIndex", page == null ? 0 : (int)((dynamic)page).Index },
                { "pageIndex", inspectionPage == null ? 0 : (int)((dynamic)inspectionPage).Index },
                { "inspectionName", inspectionPage == null ? "" : (string)((dynamic)inspectionPage).Name },
                { "layers", WorkbenchCanvas && document != null ? tree.Layers : new List<object>() },
                { "layerDocument", treeToken },
                { "treeSelection", picked == null ? "" : "s:" + ((dynamic)picked.Shape).StaticID },
                { "layerRevision", tree.Revision },
                { "captured", captured }, { "stale", stale },
                { "canRead", !WorkbenchRunning && selected },
                { "canGenerate", !WorkbenchRunning && canGenerate },
                { "canUndo", CanUndo },
                { "canSame", canSame },
                { "bitmap", (Kinds & PlateSelectionKinds.Bitmap) != 0 },
                { "gradient", (Kinds & PlateSelectionKinds.Gradient) != 0 },
                { "edgeEnabled", EdgeEnabled }, { "busy", WorkbenchRunning },
                { "progress", Generation.Progress }, { "status", status },
                { "error", error }, { "notice", notice }, { "view", view },
                { "target", target }, { "timing", timing },
                { "previewNote", view == "original" ? previewNote : "" },
                { "sourceImage", WorkbenchCanvas ? sourceImage : null },
                { "plateImage", WorkbenchCanvas ? plateImage : null },
                { "comparisonImage", null },
                { "markers", markers }, { "markerKind",
                    picked == null ? "color" : (picked.IsContainer ? "group"
                        : "bitmap") },
                { "canInspect", captured && inspectionPage != null
                    && !SamePage(inspectionPage, raster.Page) },
                { "canOverlay", document != null },
                { "overlayDocument", documentToken },
                { "overlayPages", overlayPages },
                { "overlayImages", overlayImages },
                { "imageWidth", view == "overlay" ? overlayWidth
                    : (view == "original" ? sourceWidth : plateWidth) },
                { "imageHeight", view == "overlay" ? overlayHeight
                    : (view == "original" ? sourceHeight : plateHeight) }
            };
        }
    }
}
