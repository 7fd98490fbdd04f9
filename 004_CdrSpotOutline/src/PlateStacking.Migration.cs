/*
 * Brings output layers on a page into the current layout. Migrate visits each page layer whose
 * name is a category or which carries the output marker, collects every output link key in its
 * shape trees, and skips layers with none. It then checks source ids against sources, unwraps
 * legacy containers through UnwrapLegacy, normalizes pick and color links and remembers manual
 * order. Category-named layers lacking the marker get their category written onto linked shapes
 * and are queued in pendingLegacyLayers.
 */
using System;
using ParametricDieline;
using System.Collections.Generic;
using System.Linq;

using Microsoft.CSharp.RuntimeBinder;


namespace CdrSpotOutline
{
    internal sealed partial class PlateStacking
    {
        internal static void UnwrapLegacy(object shapes, string category)
        {
            foreach (object item in PlateShapeTree.Items(shapes))
            {
                dynamic shape = item;
                // A shape qualifies only when its type code is 7, it has no output link of its
                // own, its name equals the category, and its transparency type and effect count
                // are both zero.
                bool candidate = (int)shape.Type == 7 && PlateOutputLink.Read(item) == null && (string)shape.Name == category && (int)shape.Transparency.Type == 0 && (int)shape.Effects.Count == 0;
                if (!candidate || shape.PowerClip != null) continue;
                List<object> children = PlateShapeTree.Items(shape.Shapes);
                // Children are released only when every one is linked; the Count check keeps empty
                // containers, since All is true on an empty list.
                if (children.Count > 0 && children.All(delegate(object s) { return PlateOutputLink.Read(s) != null; })) shape.Ungroup();
            }
        }

        internal void Migrate(object pageObject, string[] categories)
        {
            dynamic page = pageObject;
            var oldLayers = new System.Collections.Generic.List<object>();
            // Cleared first so each call starts with an empty migrationOrder.
            migrationOrder.Clear();
            foreach (dynamic layer in PlateShapeTree.Items(page.Layers))
            {
                bool isCategory = System.Array.IndexOf(categories, (string)layer.Name) >= 0;
                bool marked = DielineInterop.Property(layer, "CdrSpotOutline.OutputLayer.1") == "1";
                if (!isCategory && !marked) continue;
                List<object> layerItems = PlateShapeTree.Items(layer.Shapes);
                var linked = layerItems
                    .SelectMany<object, object>(PlateStacking.Tree)
                    .ToList()
                    .Select(node => new { node, key = (string)PlateOutputLink.Read(node) })
                    .Where(v => v.key != null)
                    .ToList();
                if (linked.Count == 0) continue;
                CheckLayer(layer);
                bool foreign = linked.Any(v =>
                {
                    int id;
                    // Only the text before the first '/' counts: key "12/pick:3" gives id 12,
                    // flagged when 12 is absent from sources; a non-numeric prefix is ignored.
                    return int.TryParse(v.key.Split('/')[0], out id) && !sources.ContainsKey(id);
                });
                if (foreign)
                {
                    // After this repair every node is rechecked through SourceId, and any id still
                    // absent from sources aborts the migration.
                    NormalizeMissingParents(layer.Shapes);
                    List<object> owners = PlateShapeTree.Items(layer.Shapes);
                    foreach (object owner in owners)
                        foreach (object node in Tree(owner))
                        {
                            int id;
                            if (SourceId(node, out id) && !sources.ContainsKey(id))
                                throw new System.InvalidOperationException("已有分版对象的原稿关联不可用，请恢复原稿关联后生成。");
                        }
                }
                bool native = DielineInterop.Property(layer, OutputLayerKey) != null;
                if (!native)
                    foreach (string c in categories) UnwrapLegacy(layer.Shapes, c);
                if (linked.Any(v => v.key.Contains("/pick:"))) NormalizePicked(layer.Shapes);
                if (linked.Any(v => v.key.Contains("/color:"))) NormalizeColors(layer.Shapes);
                if (!native) RememberManualOrder(layer);
                if (isCategory && !marked)
                {
                    List<object> layerShapes = PlateShapeTree.Items(layer.Shapes);
                    foreach (object shape in layerShapes)
                        if (PlateOutputLink.Read(shape) != null) PlateOutputLink.WriteCategory(shape, (string)layer.Name);
                    oldLayers.Add(layer);
                }
            }
            // Queued after the loop, so pendingLegacyLayers is not changed during the scan.
            foreach (object layer in oldLayers) pendingLegacyLayers.Add(layer);
        }
    }
}
