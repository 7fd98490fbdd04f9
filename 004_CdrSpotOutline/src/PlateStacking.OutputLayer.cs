/*
 * Finds or creates the output layer on a plate page that stands for a source layer, and indexes
 * linked shapes on a page. OutputLayer checks the outputLayers cache, then scans the page's layers
 * for one tagged with the same logical owner, and creates a tagged layer if none matches. Index
 * walks each shape tree on a page and maps every link id to one shape.
 */
namespace CdrSpotOutline
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Markup;
    using DielineInterop = ParametricDieline.DielineInterop;
    internal sealed partial class PlateStacking
    {
        internal object OutputLayer(object targetPage, dynamic source)
        {
            object sourceLayer = sourceLayers[(int)source.StaticID];
            dynamic output = targetPage;
            var logicalOwner = LayerKey(sourceLayer);
            // Pairing the page with the owner gives the same source layer a separate output layer
            // on each page.
            var key = Tuple.Create(targetPage, logicalOwner);
            if (outputLayers.TryGetValue(key, out var layer))
            {
                return layer;
            }
            // The scan finds layers tagged in an earlier run but not yet cached; two matches throw
            // instead of picking one.
            foreach (object existing in PlateShapeTree.Items(output.Layers))
            {
                if (DielineInterop.Property(existing, OutputLayerKey) == logicalOwner)
                {
                    if (layer != null)
                    {
                        throw new InvalidOperationException("版页存在重复的来源图层关联，请整理后重试。");
                    }
                    layer = existing;
                }
            }
            if (layer == null)
            {
                layer = output.CreateLayer((string)((dynamic)sourceLayer).Name);
                ((dynamic)layer).Properties["CdrSpotOutline.OutputLayer.1", 0] = "1";
                ((dynamic)layer).Properties[OutputLayerKey, 0] = logicalOwner;
            }
            // Reused layers are also checked and renamed, so the name follows the source layer.
            CheckLayer(layer);
            ((dynamic)layer).Name = (string)((dynamic)sourceLayer).Name;
            outputLayers[key] = layer;
            return layer;
        }
        private static Dictionary<string, object> Index(
            dynamic pageObject,
            IEnumerable<int> excluded = null)
        {
            var blocked = new HashSet<int>(
                excluded ?? Enumerable.Empty<int>());
            var result = new Dictionary<string, object>();
            foreach (dynamic source in PlateShapeTree.Items(pageObject.Shapes))
            {
                foreach (dynamic shape in Tree(source))
                {
                    string id = PlateOutputLink.Read(shape);
                    // Shapes whose StaticID is excluded are skipped; when ids repeat, the first
                    // shape in traversal order wins.
                    if (id != null && !blocked.Contains((int)shape.StaticID)
                        && !result.ContainsKey(id))
                    {
                        result.Add(id, shape);
                    }
                }
            }
            return result;
        }
    }
}
