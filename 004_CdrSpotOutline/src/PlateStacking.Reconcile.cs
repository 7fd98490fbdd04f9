/*
 * Moves every shape that carries an output link into the place its source shape occupies, then
 * restacks the page's layers and removes empty ones. A recursive walk first records each shape's
 * current parent and collects linked shapes with their source path ranks. These are placed in rank
 * order, and containers are created on demand so a child always lands inside an already placed
 * parent. Output layers owned by source layers are then reordered, by a dependency sort when
 * migration constraints exist or by slot swapping otherwise. Finally, unowned empty output layers
 * and emptied legacy layers are deleted.
 */
using System;
using ParametricDieline;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using VGCore = global::Corel.Interop.VGCore;






namespace CdrSpotOutline
{
    internal sealed partial class PlateStacking
    {
        // 仅把本工具生成的对象归口，手工对象原地不动。
        private void Reconcile(object targetPage)
        {
            dynamic page = targetPage;
            Dictionary<string, object> index = new Dictionary<string, object>();
            List<object> anchors = new List<object>();
            // Maps each shape's StaticID to the shape that held it when the walk ran, with null
            // for top-level shapes. place keeps it current so it can tell whether a move is still
            // needed.
            Dictionary<int, object> currentParents = new Dictionary<int, object>();
            // Each entry holds a linked shape, the source id parsed from its key, and that
            // source's rank path from paths.
            List<Tuple<object, int, int[]>> linked = new List<Tuple<object, int, int[]>>();
            Action<object, object> readParents = null;
            readParents = delegate(object value, object parent)
            {
                // Walk order is depth first, so a parent is recorded before any of its children.
                currentParents[(int)((dynamic)value).StaticID] = parent;
                string key = PlateOutputLink.Read(value);
                if (key != null)
                {
                    // Only the first shape found for a key is kept in the index, but every linked
                    // shape still goes into the list below.
                    if (!index.ContainsKey(key))
                    {
                        index.Add(key, value);
                    }
                    int sourceId;
                    int[] rank;
                    // The source id is the text before the first '/'. For a key of "12/3", 12 is
                    // parsed and looked up in paths; keys that fail to parse or have no path are
                    // skipped.
                    if (int.TryParse(key.Split(new char[] { '/' })[0], out sourceId) && paths.TryGetValue(sourceId, out rank))
                    {
                        linked.Add(Tuple.Create<object, int, int[]>(value, sourceId, rank));
                    }
                }
                foreach (object child in PlateShapeTree.Children(value))
                {
                    readParents(child, value);
                }
            };
            foreach (object top in PlateShapeTree.Items(page.Shapes))
            {
                readParents(top, null);
            }

            // LINQ OrderBy is stable, so shapes with equal ranks keep their walk order.
            List<Tuple<object, int, int[]>> stableOrder = linked.OrderBy(delegate(Tuple<object, int, int[]> v)
            {
                return v.Item3;
            }, Comparer<int[]>.Create(delegate(int[] a, int[] b)
            {
                return Compare(a, b);
            })).ToList();
            HashSet<int> done = new HashSet<int>();
            Action<object, int> place = null;
            place = delegate(object value, int id)
            {
                int staticId = (int)((dynamic)value).StaticID;
                // A shape is placed at most once, even when it is reached both from the list and
                // as a container of another shape.
                if (!done.Add(staticId))
                {
                    return;
                }
                object source;
                // Shapes whose source id has no entry in sources are left where they are.
                if (!sources.TryGetValue(id, out source))
                {
                    return;
                }
                object sourceParent = PlateShapeTree.Parent(source, sourceParents);
                if (sourceParent == null)
                {
                    object layer = OutputLayer(targetPage, source);
                    object currentParent;
                    // A shape already at top level is moved only if it sits on a different layer.
                    // A nested shape is always moved to the layer, which lifts it out of its
                    // current container.
                    if (!currentParents.TryGetValue(staticId, out currentParent) || currentParent == null)
                    {
                        if (!object.Equals(((dynamic)value).Layer, layer))
                        {
                            ((dynamic)value).MoveToLayer(layer);
                        }
                    }
                    else
                    {
                        ((dynamic)value).MoveToLayer(layer);
                    }
                }
                else
                {
                    // A container is found by its source parent's key or created and indexed, so
                    // later siblings of the same source parent reuse it.
                    string key = PlateOutputLink.SourceKey(sourceParent, null, null);
                    object container;
                    if (!index.TryGetValue(key, out container))
                    {
                        container = CreateContainer(sourceParent, targetPage, anchors);
                        index.Add(key, container);
                    }
                    // Placing the container first means nesting is built from the outermost level
                    // inward before the child moves in.
                    place(container, (int)((dynamic)sourceParent).StaticID);
                    object currentParent;
                    if (!currentParents.TryGetValue(staticId, out currentParent) || !object.Equals(currentParent, container))
                    {
                        // The last argument is false only when the source parent is a group shape
                        // (type 7).
                        MoveInto(value, container, (int)((dynamic)sourceParent).Type != 7); // cdrGroupShape
                        currentParents[staticId] = container;
                    }
                }
            };
            foreach (Tuple<object, int, int[]> d in stableOrder)
            {
                // Called once per linked shape.
                PlateOperation.Pulse(false);
                place(d.Item1, d.Item2);
            }
            // CreateContainer may add anchor shapes to this list. They are deleted only after
            // every shape has been placed.
            foreach (object spare in anchors)
            {
                ((dynamic)spare).Delete();
            }
            // Only layers whose "CdrSpotOutline.OutputLayer.1" property equals "1" have their
            // shapes sorted.
            foreach (object layer in PlateShapeTree.Items(page.Layers))
            {
                if (DielineInterop.Property(layer, "CdrSpotOutline.OutputLayer.1") == "1")
                {
                    Sort(((dynamic)layer).Shapes);
                }
            }

            // The layer list is read again because reconciling may have created layers. Positions
            // in this list serve as node numbers below.
            List<object> afterReconcile = PlateShapeTree.Items(page.Layers);
            List<Tuple<object, int[], int>> owned = new List<Tuple<object, int[], int>>();
            // Maps each source layer's key to the first two entries of its first item's rank,
            // which then serves as the sort key for the output layer that names it as owner.
            Dictionary<string, int[]> migrated = new Dictionary<string, int[]>();
            foreach (System.Linq.IGrouping<object, KeyValuePair<int, object>> group in sourceLayers.GroupBy(delegate(KeyValuePair<int, object> v)
            {
                return v.Value;
            }))
            {
                int[] rank = paths[group.First().Key];
                // Each source layer takes the first two rank entries of its first item's path, so
                // paths must hold every id in sourceLayers with at least two entries.
                migrated[LayerKey(group.Key)] = new int[] { rank[0], rank[1] };
            }
            for (int i = 0; i < afterReconcile.Count; i++)
            {
                string owner = DielineInterop.Property(afterReconcile[i], OutputLayerKey);
                int[] rank;
                if (owner != null && migrated.TryGetValue(owner, out rank))
                {
                    owned.Add(Tuple.Create<object, int[], int>(afterReconcile[i], rank, i));
                }
            }
            // Owned layers in the order their ranks require.
            List<Tuple<object, int[], int>> desired = owned.OrderBy(delegate(Tuple<object, int[], int> v)
            {
                return v.Item2;
            }, Comparer<int[]>.Create(delegate(int[] a, int[] b)
            {
                return Compare(a, b);
            })).ToList();

            // With constraints present, a dependency sort runs. Each edge says one layer index
            // must come before another, and pending counts the unmet predecessors of each index.
            if (migrationOrder.Count > 0)
            {
                Dictionary<int, HashSet<int>> edges = new Dictionary<int, HashSet<int>>();
                Dictionary<int, int> pending = new Dictionary<int, int>();
                for (int i = 0; i < afterReconcile.Count; i++)
                {
                    edges[i] = new HashSet<int>();
                    pending[i] = 0;
                }
                Action<int, int> require = delegate(int before, int after)
                {
                    if (before != after && edges[before].Add(after))
                    {
                        pending[after]++;
                    }
                };
                HashSet<int> ownedIndices = new HashSet<int>(owned.Select(delegate(Tuple<object, int[], int> v)
                {
                    return v.Item3;
                }));
                // Layers with no owner keep their current relative order through a chain of edges
                // between neighbours. Owned layers are chained in desired order.
                int[] ordinary = Enumerable.Range(0, afterReconcile.Count).Where(delegate(int i)
                {
                    return !ownedIndices.Contains(i);
                }).ToArray<int>();
                for (int i = 1; i < ordinary.Length; i++)
                {
                    require(ordinary[i - 1], ordinary[i]);
                }
                for (int i = 1; i < desired.Count; i++)
                {
                    require(desired[i - 1].Item3, desired[i].Item3);
                }
                // With Item3 true, the layer in Item1 must precede the first layer owned by the
                // Item2 key; otherwise it must follow it. Constraints whose layers are not found
                // are ignored.
                foreach (Tuple<object, string, bool> constraint in migrationOrder)
                {
                    int laterIndex = afterReconcile.FindIndex(delegate(object layer)
                    {
                        return object.Equals(layer, constraint.Item1);
                    });
                    int firstIndex = afterReconcile.FindIndex(delegate(object layer)
                    {
                        string owner = DielineInterop.Property(layer, OutputLayerKey);
                        return owner == constraint.Item2;
                    });
                    if (laterIndex >= 0 && firstIndex >= 0)
                    {
                        require(constraint.Item3 ? laterIndex : firstIndex, constraint.Item3 ? firstIndex : laterIndex);
                    }
                }
                List<object> reordered = new List<object>();
                // Picking the smallest ready index each time keeps layers near their current
                // positions when no edge decides. For example, with indices 0 and 2 both ready, 0
                // goes first.
                SortedSet<int> available = new SortedSet<int>(pending.Where(delegate(KeyValuePair<int, int> v)
                {
                    return v.Value == 0;
                }).Select(delegate(KeyValuePair<int, int> v)
                {
                    return v.Key;
                }));
                while (available.Count > 0)
                {
                    int next = available.Min;
                    available.Remove(next);
                    reordered.Add(afterReconcile[next]);
                    foreach (int later in edges[next])
                    {
                        if (--pending[later] == 0)
                        {
                            available.Add(later);
                        }
                    }
                }
                // Fewer layers than nodes means the edges formed a cycle, so no order meets every
                // constraint and the method throws.
                if (reordered.Count != afterReconcile.Count)
                {
                    throw new InvalidOperationException("旧版手工对象与分版对象交错，无法同时保留原图层和遮挡关系。请先将手工内容整理到对应来源图层后生成。");
                }
                // Each layer is moved directly below the one before it, so the stack ends up
                // matching the list.
                for (int i = 1; i < reordered.Count; i++)
                {
                    ((dynamic)reordered[i]).MoveBelow(reordered[i - 1]);
                }
            }
            else if (!owned.Select(delegate(Tuple<object, int[], int> v)
            {
                return v.Item3;
            }).SequenceEqual(desired.Select(delegate(Tuple<object, int[], int> v)
            {
                return v.Item3;
            })))
            {
                // Without constraints, unowned layers keep their slots and owned slots are
                // refilled in rank order. For example, with owned slots 1 and 3 and desired order
                // [layer at 3, layer at 1], the two layers swap.
                for (int i = 0; i < owned.Count; i++)
                {
                    afterReconcile[owned[i].Item3] = desired[i].Item1;
                }
                for (int i = 1; i < afterReconcile.Count; i++)
                {
                    ((dynamic)afterReconcile[i]).MoveBelow(afterReconcile[i - 1]);
                }
            }

            // Output layers are deleted only when they are empty and have no owner key.
            foreach (object layer in PlateShapeTree.Items(page.Layers))
            {
                if (DielineInterop.Property(layer, "CdrSpotOutline.OutputLayer.1") == "1" && DielineInterop.Property(layer, OutputLayerKey) == null && (int)((dynamic)layer).Shapes.Count == 0)
                {
                    ((dynamic)layer).Delete();
                }
            }
            foreach (object layer in pendingLegacyLayers)
            {
                if ((int)((dynamic)layer).Shapes.Count == 0)
                {
                    ((dynamic)layer).Delete();
                }
            }
            // The legacy list is cleared whether or not its layers were deleted.
            pendingLegacyLayers.Clear();
        }
    }
}
