/*
 * Records a signature for each shape in the selection, its descendants and its ancestors (page and
 * layer handles, layer index, z-order and parent ID), keyed by static ID. Validate rebuilds it
 * from the same selection and throws if anything differs or a COM read fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
namespace CdrSpotOutline
{
    sealed class PlateSourceSnapshot
    {
        readonly object selection;
        readonly Dictionary<int, string> nodes = new Dictionary<int, string>();
        readonly Dictionary<int, object> parents = new Dictionary<int, object>();
        /// <summary>
        /// Builds each layer's part of the key once per layer object and reuses it for later shapes
        /// on that layer.
        /// </summary>
        readonly Dictionary<object, string> layers = new Dictionary<object, string>();

        internal PlateSourceSnapshot(object selected)
        {
            selection = selected;
            foreach (var item in PlateShapeTree.Items(selected)) Read(item, true);
        }
        void Read(object value, bool descend)
        {
            dynamic shape = value;
            int id = (int)shape.StaticID;
            dynamic parent = PlateShapeTree.Parent(value, parents);
            dynamic layer = shape.Layer;
            string layerKey;
            if (!layers.TryGetValue(layer, out layerKey))
            {
                layerKey =
                    (string)(shape.Page.TreeNode.Handle + ":" +
                    layer.TreeNode.Handle + ":" + layer.Index);
                layers.Add(layer, layerKey);
            }
            nodes[id] =
                layerKey + ":" + shape.ZOrder + ":" +
                (parent == null ? "root" : parent.StaticID.ToString());
            // Ancestors are read without descending, so their siblings stay out of the snapshot.
            if (parent != null && !nodes.ContainsKey((int)parent.StaticID)) Read(parent, false);
            if (descend) foreach (var child in PlateShapeTree.Children(value)) Read(child, true);
        }

        internal void Validate()
        {
            try
            {
                var current = new PlateSourceSnapshot(selection);
                // Equal counts plus every stored entry matching means both maps are identical.
                if (nodes.Count == current.nodes.Count && nodes.All(pair =>
                    current.nodes.TryGetValue(pair.Key, out var value) && value == pair.Value)) return;
            }
            catch (COMException) { }
            // Reached on any mismatch and on a COMException while rereading.
            throw new InvalidOperationException("原稿图层或群组顺序已变化，请重新读取选区后生成。");
        }
    }
}
