using System;
using ParametricDieline;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CSharp.RuntimeBinder;

namespace CdrSpotOutline
{
    internal sealed partial class PlateStacking
    {
        /// <summary>
        /// Property holding each source layer's identity key on the layer itself, read and written
        /// by LayerKey.
        /// </summary>
        private const string SourceLayerKey = "CdrSpotOutline.LayerIdentity.2";
        private const string OutputLayerKey = "CdrSpotOutline.SourceLayer.2";

        private readonly object sourcePage;

        private void RememberManualOrder(object layerObject)
        {
            // A layer carrying the OutputLayerKey property is skipped entirely.
            if (DielineInterop.Property(layerObject, OutputLayerKey) != null) return;
            List<object> shapes = PlateShapeTree.Items((object)((dynamic)layerObject).Shapes);
            // Each unlinked shape keeps its index so its position relative to linked outputs can
            // be recorded.
            var unlinked = shapes.Select((shape, index) => new { shape, index }).Where(v => PlateOutputLink.Read(v.shape) == null).ToList();
            if (unlinked.Count == 0) return;

            foreach (var output in shapes.Select((shape, index) => new { shape, index }))
            {
                int sourceId;
                object source;
                // Shapes whose source id does not resolve in sources are ignored.
                if (!SourceId(output.shape, out sourceId) || !sources.TryGetValue(sourceId, out source)) continue;
                // One entry per unlinked shape per resolvable output; indices 1 and 3 give true,
                // meaning the manual shape sat before that output.
                foreach (var manual in unlinked)
                    migrationOrder.Add(Tuple.Create<object, string, bool>(
                        layerObject,
                        LayerKey((object)((dynamic)source).Layer),
                        manual.index < output.index));
            }
        }

        private static void CheckLayer(object value)
        {
            dynamic layer = value;
            // Any false flag aborts with a message naming the layer.
            if (!((bool)layer.Editable) || !((bool)layer.Visible) || !((bool)layer.Printable))
                throw new InvalidOperationException("请将分版图层“" + layer.Name + "”设为可编辑、可见并允许打印后生成。");
        }

        private string LayerKey(object value)
        {
            string key;
            // Cached keys skip the layer property read.
            if (layerKeys.TryGetValue(value, out key)) return key;

            dynamic layer = value;
            key = DielineInterop.Property(value, SourceLayerKey);
            if (string.IsNullOrEmpty(key))
            {
                // The new 32-hex-digit key is written back so later runs find the same identity.
                key = Guid.NewGuid().ToString("N");
                layer.Properties[SourceLayerKey, 0] = key;
            }
            // Distinct layers sharing a stored key, as a copied layer would, are rejected.
            if (layerKeys.Values.Contains(key))
                throw new InvalidOperationException("来源图层存在重复关联，请在副本中整理复制的图层后重试。");
            layerKeys[value] = key;
            return key;
        }
    }
}
