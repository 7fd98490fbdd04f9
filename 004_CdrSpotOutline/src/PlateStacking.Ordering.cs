/*
 * Restacks output shapes to match the stacking order of their source shapes. Path builds an
 * integer key for each source shape and caches it in paths by StaticID: page index, then layer
 * index, then the ZOrder of each enclosing parent down to the shape. OrderCopies keys each copy by
 * its same-position source. Sort finds keys through each shape's output link, so it only sees
 * sources whose path was cached earlier. Both sort by Compare and restack through Order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    internal sealed partial class PlateStacking
    {
        private int[] Path(dynamic value)
        {
            int id = (int)value.StaticID;
            sources[id] = value;
            int[] known;
            // The sources entry is refreshed even when the path is already cached.
            if (paths.TryGetValue(id, out known)) return known;
            var parent = PlateShapeTree.Parent(value, sourceParents);
            int[] parentPath;
            if (parent == null)
            {
                var layer = (dynamic)value.Layer;
                sourceLayers[id] = layer;
                if (!sourceLayerPaths.TryGetValue(layer, out parentPath))
                    sourceLayerPaths.Add(layer, parentPath = new[] { (int)value.Page.Index, (int)layer.Index });
            }
            else { parentPath = Path(parent); sourceLayers[id] = sourceLayers[(int)parent.StaticID]; }
            var path = new int[parentPath.Length + 1];
            Array.Copy(parentPath, path, parentPath.Length);
            // With prefix {2, 3} and ZOrder 5, the result is {2, 3, 5}.
            path[parentPath.Length] = (int)value.ZOrder;
            return paths[id] = path;
        }
        private static bool SourceId(dynamic value, out int id)
        {
            string link = PlateOutputLink.Read(value);
            id = 0;
            // Only the text before the first '/' is read as the id; a missing link or a
            // non-numeric prefix returns false.
            return link != null && int.TryParse(link.Split('/')[0], out id);
        }
        private int[] LinkedPath(dynamic value)
        {
            int id;
            if (!SourceId(value, out id)) return null;
            int[] path;
            paths.TryGetValue(id, out path);
            return path;
        }
        private static int Compare(int[] a, int[] b)
        {
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                int value = a[i].CompareTo(b[i]);
                if (value != 0) return value;
            }
            // When one path is a prefix of the other, the shorter sorts first, so a parent's {2,
            // 3} precedes its child's {2, 3, 1}.
            return a.Length.CompareTo(b.Length);
        }
        internal void OrderCopies(dynamic sourceRange, dynamic copyRange)
        {
            var ranked = new List<Tuple<dynamic, int[]>>();
            for (int i = 1; i <= (int)sourceRange.Count; i++)
            {
                dynamic copy = copyRange.Item(i);
                // Copies pair with sources by position, so both ranges must list matching shapes
                // in the same order.
                ranked.Add(Tuple.Create<dynamic, int[]>(copy, Path(sourceRange.Item(i))));
            }
            Order(ranked.OrderBy(v => v.Item2, Comparer<int[]>.Create(Compare)).Select(v => v.Item1).ToList());
        }
        private static void Order(List<dynamic> topFirst)
        {
            for (int i = 1; i < topFirst.Count; i++)
            {
                PlateOperation.Pulse(false);
                // Each shape goes directly behind the previous one, so the list's first item ends
                // up in front.
                topFirst[i].OrderBackOf(topFirst[i - 1]);
            }
        }
        internal void Sort(dynamic shapes)
        {
            var items = PlateShapeTree.Items(shapes);
            var indexed = new List<Tuple<dynamic, int[], int>>();
            for (int i = 0; i < items.Count; i++)
            {
                var value = items[i];
                var path = LinkedPath(value);
                if (path != null) indexed.Add(Tuple.Create<dynamic, int[], int>(value, path, i));
                if ((int)value.Type == (int)cdrShapeType.cdrGroupShape) Sort(value.Shapes);
                if (value.PowerClip != null) Sort(value.PowerClip.Shapes);
            }
            var sorted = indexed.OrderBy(v => v.Item2, Comparer<int[]>.Create(Compare)).ToList();
            // Restacking is skipped when the linked shapes are already in key order.
            if (indexed.Select(v => v.Item3).SequenceEqual(sorted.Select(v => v.Item3))) return;
            // Only slots that held linked shapes are refilled, so unlinked shapes keep their
            // positions.
            for (int i = 0; i < indexed.Count; i++) items[indexed[i].Item3] = sorted[i].Item1;
            Order(items);
        }
    }
}
