/*
 * Replaces earlier plate output with freshly generated shapes. Each new node is matched to an old
 * object by its link key and moved into that object's tree position, and the old object is then
 * deleted. Unmatched generated shapes may be merged into existing containers before the page is
 * reconciled.
 */
using System;
using ParametricDieline;
using System.Collections.Generic;

namespace CdrSpotOutline {
    internal sealed partial class PlateStacking {
        internal void Place(dynamic layerObject, List<object> previous, List<object> generated, bool updateExisting = true) {
            Dictionary<string, Queue<object>> matches = new Dictionary<string, Queue<object>>(); HashSet<int> used = new HashSet<int>(); bool stale = false; Dictionary<int, object> imported = new Dictionary<int, object>();
            // Every node yielded by Tree is recorded against its root generated shape. Nodes
            // sharing a link key queue in order, so repeated keys pair with previous objects first
            // come, first served.
            foreach (dynamic source in generated) foreach (dynamic n in Tree(source)) { imported[(int)n.StaticID] = source; if (!object.Equals(n, source)) stale = true; string key = PlateOutputLink.Read(n); if (key != null) { Queue<object> q; if (!matches.TryGetValue(key, out q)) { q = new Queue<object>(); matches[key] = q; } q.Enqueue(n); } }
            // Collects keys of page shapes outside the generated set, but only when a tree yields
            // a node other than its root and there is earlier output.
            HashSet<string> otherKeys = new HashSet<string>(); if (stale && previous.Count > 0) foreach (dynamic g in PlateShapeTree.Items(layerObject.Page.Shapes)) foreach (dynamic n in Tree(g)) if (!imported.ContainsKey((int)n.StaticID)) otherKeys.Add(PlateOutputLink.Read(n));
            // A nested match whose root key is absent from otherKeys only keeps its manual edits
            // and is not moved. A moved node marks its whole tree as used, so the merge loop below
            // skips it. Every previous object is deleted.
            foreach (dynamic o in previous) { string key = PlateOutputLink.Read(o); Queue<object> q; if (key != null && matches.TryGetValue(key, out q) && q.Count > 0) { dynamic n = q.Dequeue(), source = imported[(int)n.StaticID]; if (!object.Equals(source, n)) { string name = PlateOutputLink.Read(source); if (!otherKeys.Contains(name)) { PreserveManual(o, n); o.Delete(); continue; } } PreserveManual(o, n); if (!(bool)n.TreeNode.MoveBefore(o.TreeNode)) throw new InvalidOperationException("无法在原位置替换分版对象。"); foreach (dynamic item in Tree(n)) used.Add((int)item.StaticID); } o.Delete(); }
            Dictionary<string, object> map = null; foreach (dynamic n in generated) { if (used.Contains((int)n.StaticID) || RemoveEmptyGroups(n)) continue;
                // Only groups (Type 7), power-clipped shapes or shapes with the paint property are
                // merged into an existing shape with the same key. The page index is built once,
                // on first need.
                if (updateExisting && !((int)n.Type != 7 && n.PowerClip == null && DielineInterop.Property(n, "CdrSpotOutline.Paint.1") == null)) { if (map == null) map = Index(layerObject.Page, imported.Keys); string key = PlateOutputLink.Read(n); object existing = null; if (key != null) map.TryGetValue(key, out existing); if (existing != null && MergeContainer(n, existing, false)) n.Delete(); }
            }
            // Runs after all moves, merges and deletions, so it sees the final page.
            Reconcile(layerObject.Page);
        }
    }
}
