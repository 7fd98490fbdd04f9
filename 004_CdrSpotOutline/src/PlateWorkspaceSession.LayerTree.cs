/*
 * Refreshes a cached view of the current page's layers and derives selection-related flags for the
 * session. ReadTree picks the page, skips work when the document, page and watch revision are
 * unchanged, rebuilds the layer map, and issues a fresh tree token only when the layer layout
 * changes.
 */
using System;
using System.Collections.Generic;

namespace CdrSpotOutline {
internal sealed partial class PlateWorkspaceSession : System.IDisposable {
    private void ReadTree(bool force = false) {
        if (!WorkbenchCanvas || document == null) { return; }
        dynamic active = document;
        dynamic page = view != "original" && inspectionPage != null ? inspectionPage : raster?.Page ?? active.ActivePage;
        // Pages compare by tree-node handle, so a new wrapper for the same page still counts as
        // cached.
        if (!force && object.Equals(treeDocument, document) && SamePage(treePage, page) && treeRevision == watch.Revision) { return; }
        tree.Read(document, page, active.ActiveLayer);
        layers = new Dictionary<int, dynamic>();
        dynamic all = page.Layers;
        List<string> parts = new List<string>();
        for (int i = 1; i <= all.Count; i++) {
            dynamic layer = all[i];
            layers.Add(i, layer);
            parts.Add(Convert.ToString(layer.TreeNode.Handle, System.Globalization.CultureInfo.InvariantCulture));
        }
        // The signature changes when layers are added, removed or reordered, while edits inside
        // layers keep it, so treeToken stays stable.
        string current = documentToken + ":" + page.TreeNode.Handle + ":" + string.Join(",", parts);
        if (current != treeLayout) {
            treeLayout = current;
            treeToken = System.Guid.NewGuid().ToString("N");
        }
        treeDocument = document;
        treePage = page;
        treeRevision = watch.Revision;
    }

    private PlateSelectionKinds Kinds {
        get {
            if (picked != null) { return picked.Kinds; }
            // A colour entry without a Color value counts as bitmap.
            if (color != null) { return color.Color == null ? PlateSelectionKinds.Bitmap : PlateSelectionKinds.Vector; }
            return raster == null ? liveKinds : capturedKinds;
        }
    }
    private static bool SamePage(object first, object second) {
        // Two nulls match; one null never does.
        if (first == null || second == null) { return first == second; }
        return (int)((dynamic)first).TreeNode.Handle == (int)((dynamic)second).TreeNode.Handle;
    }
    private bool EdgeEnabled { get { return picked == null && (Kinds & PlateSelectionKinds.Gradient) == 0; } }
    private bool CanUndo { get { return !WorkbenchRunning && guard != null && guard.Revision == lastUndoRevision && object.Equals(lastDocument, raster?.Document); } }
}}
