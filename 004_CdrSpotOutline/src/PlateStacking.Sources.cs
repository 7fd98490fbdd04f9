/*
 * Builds lookup tables keyed by shape StaticID (tree position, shape, parent, layer) from the
 * selection on the source page. The constructor activates the source page and captures each
 * selected shape and its descendants recursively. It then walks every shape on the output pages
 * for link strings naming IDs not yet captured. It searches the document's other pages for those
 * IDs, activating each page in turn, and reactivates the source page at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    internal sealed partial class PlateStacking
    {
        private readonly Dictionary<Tuple<object, string>, object> outputLayers =
            new Dictionary<Tuple<object, string>, object>();
        private readonly Dictionary<object, string> layerKeys = new Dictionary<object, string>();
        private readonly List<Tuple<object, string, bool>> migrationOrder =
            new List<Tuple<object, string, bool>>();
        private readonly List<object> pendingLegacyLayers = new List<object>();
        /// <summary>
        /// Position of each captured shape as a chain of 1-based child indexes, keyed by StaticID.
        /// </summary>
        private readonly Dictionary<int, int[]> paths = new Dictionary<int, int[]>();
        private readonly Dictionary<int, object> sources = new Dictionary<int, object>();
        private readonly Dictionary<int, object> sourceParents = new Dictionary<int, object>();
        private readonly Dictionary<int, object> sourceLayers = new Dictionary<int, object>();
        private readonly Dictionary<object, int[]> sourceLayerPaths = new Dictionary<object, int[]>();

        internal PlateStacking(object sourcePage, object selection,
            IEnumerable<object> outputPages)
        {
            this.sourcePage = sourcePage;
            ((dynamic)sourcePage).Activate();
            // Capture also fills the table entries for every descendant of each selected shape.
            foreach (object shape in PlateShapeTree.Items(selection)) Capture(shape, Path(shape));

            // Outputs can reference a source shape and a picker shape nested
            // inside it. Resolve each pending ID once in the document body.
            HashSet<int> needed = new HashSet<int>();
            Action<object> collect = null;
            collect = delegate (object value) {
                // A link is expected as "id" or "id/pick:pickId"; for "12/pick:34" the source ID
                // is 12 and the picker ID is 34.
                string link = PlateOutputLink.Read(value);
                int id;
                if (link != null && int.TryParse(link.Split('/')[0], out id) &&
                        !paths.ContainsKey(id)) needed.Add(id);
                int pick;
                // The picker ID starts six characters after "/pick:" begins, so "12/pick:34"
                // yields "34"; anything trailing the number makes TryParse fail and the pick is
                // ignored.
                if (link != null && link.Contains("/pick:") && int.TryParse(
                        link.Substring(link.IndexOf("/pick:", StringComparison.Ordinal) + 6),
                        out pick) && !paths.ContainsKey(pick)) needed.Add(pick);
                foreach (object child in PlateShapeTree.Children(value)) collect(child);
            };
            foreach (object output in outputPages) if (output != null) {
                foreach (object shape in PlateShapeTree.Items(((dynamic)output).Shapes)) collect(shape);
            }
            if (needed.Count > 0) {
                object document = ((Page)sourcePage).Application.ActiveDocument;
                foreach (object page in PlateShapeTree.Items(((dynamic)document).Pages)) {
                    // Output pages are skipped because links there only point at shapes on other
                    // pages.
                    if (outputPages.Contains(page)) continue;
                    ((dynamic)page).Activate();
                    Action<object, object> find = null;
                    find = delegate (object value, object parent) {
                        int id = (int)((dynamic)value).StaticID;
                        // Parents are recorded for every shape visited, not only for the IDs being
                        // searched for.
                        sourceParents[id] = parent;
                        // Remove returns true only the first time an ID is found, so Path runs
                        // once per needed ID.
                        if (needed.Remove(id)) Path(value);
                        foreach (object child in PlateShapeTree.Children(value))
                            find(child, value);
                    };
                    foreach (object shape in PlateShapeTree.Items(((dynamic)page).Shapes)) find(shape, null);
                    // Stops scanning pages once every pending ID has been found; IDs never found
                    // stay in the set.
                    if (needed.Count == 0) break;
                }
                ((dynamic)sourcePage).Activate();
            }
        }

        private void Capture(object value, int[] path)
        {
            paths[(int)((dynamic)value).StaticID] = path;
            sources[(int)((dynamic)value).StaticID] = value;
            int index = 0;
            foreach (object child in PlateShapeTree.Children(value))
            {
                int[] childPath = new int[path.Length + 1];
                Array.Copy(path, childPath, path.Length);
                // Child indexes are 1-based: the children of path [2] get [2,1], [2,2] and so on.
                childPath[path.Length] = ++index;
                sourceParents[(int)((dynamic)child).StaticID] = value;
                // The parent's layer entry must already exist, since the indexer throws otherwise;
                // each child inherits its parent's layer before recursing.
                sourceLayers[(int)((dynamic)child).StaticID] = sourceLayers[(int)((dynamic)value).StaticID];
                Capture(child, childPath);
            }
        }
    }
}
