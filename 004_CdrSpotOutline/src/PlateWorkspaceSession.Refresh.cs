/*
 * Brings the session's cached view of the host's active document up to date, doing nothing while
 * the workbench runs. It attaches the watcher and resets all per-document state when the document
 * changes. Page summaries are re-read on force, attach, a revision or count change, or a
 * five-second fallback poll. Selection kinds are recomputed while no raster is held, and the tree
 * read is forced on force or a due poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CdrSpotOutline {
    internal sealed partial class PlateWorkspaceSession : IDisposable {
        void Refresh(bool force = false) {
            if (WorkbenchRunning) return;
            dynamic app = this.app; var live = app != null && (int)app.Documents.Count > 0;
            object doc = live ? app.ActiveDocument : null;
            bool attached = watch.Attach(doc);
            // Switching document, including to none, clears captures, tree and overlay and issues
            // a new token.
            if (!Equals(document, doc)) { ClearCapture(); inspectionPage = null; document = doc; treePage = null; treeDocument = null; treeRevision = -1; pageLayout = ""; documentToken = Guid.NewGuid().ToString("N"); ClearOverlay(); }
            if (document == null) { pages = new List<object>(); pageObjects = new List<object>(); return; }
            dynamic activeDocument = document;
            // An unpinned capture on the active page is dropped when the live selection differs by
            // count or by any StaticID.
            if (raster != null && !pinned && (int)activeDocument.ActivePage.Index == (int)((dynamic)raster.Page).Index && selectionRevision != watch.SelectionRevision) { selectionRevision = watch.SelectionRevision; var selection = new HashSet<int>(PlateShapeTree.Items(raster.Selection).Select((dynamic s) => (int)s.StaticID)); dynamic current = app.ActiveSelectionRange; if ((int)current.Count != selection.Count || PlateShapeTree.Items((object)current).Any((dynamic s) => !selection.Contains((int)s.StaticID))) ClearCapture(); }
            // The poll applies only when the watcher isn't listening; ticks become milliseconds,
            // so 5 s at 10,000,000 ticks per second gives 5000.
            int count = WorkbenchCanvas ? (int)activeDocument.Pages.Count : 0; long sampledTick = Stopwatch.GetTimestamp(); bool wholePollDue = !watch.Listening && (sampledTick - snapshotTick) * 1000 / Stopwatch.Frequency >= 5000;
            // Only a change in the joined layout string invalidates overlay and token; a
            // shape-count change alone just refreshes summaries.
            if (force || attached || wholePollDue || snapshotRevision != watch.Revision || snapshotCount != count) { List<object> published = new List<object>(), summaries = new List<object>(); List<string> layout = new List<string>(); for (int i = 1; i <= count; i++) { dynamic page = activeDocument.Pages.Item(i); published.Add((object)page); summaries.Add(new { index = i, name = (string)page.Name, count = (int)page.Shapes.Count }); layout.Add(i + ":" + page.TreeNode.Handle + ":" + page.Name + ":" + page.SizeWidth + ":" + page.SizeHeight); } string geometry = string.Join("|", layout); if (geometry != pageLayout) { if (WorkbenchCanvas && inspectionPage != null && !published.Any(p => SamePage(p, inspectionPage))) inspectionPage = null; pageLayout = geometry; documentToken = Guid.NewGuid().ToString("N"); ClearOverlay(); if (view == "overlay") view = "original"; } pages = summaries; pageObjects = published; snapshotRevision = watch.Revision; snapshotCount = count; snapshotTick = sampledTick; }
            // Kinds are recomputed only when this revision, count and page key changes.
            if (raster == null) { dynamic range = app.ActiveSelectionRange; string selectionKey = watch.Revision + ":" + watch.SelectionRevision + ":" + range.Count + ":" + activeDocument.ActivePage.Index; if (selectionKey != liveKey) { liveKey = selectionKey; liveKinds = PlateSelection.Kinds((object)range); } }
            ReadTree(force || wholePollDue);
        }
    }
}
