/*
 * Builds a lazily loaded outline of one page's layers and shapes as nested dictionaries, keeping
 * live object references in a private node map. Read rebuilds the map and layer list on every call
 * and loads children only for expanded nodes. Expand/collapse state survives rereads of the same
 * document and page handle. Expand and Select first look up a cached node and check that it still
 * sits at its recorded position in the live object tree; Select also walks up to the layer,
 * checking visibility and locks, and records the path.
 */
using System;
using System.Collections.Generic;

namespace CdrSpotOutline
{
    internal sealed class PlateObjectTree
    {
        readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        /// <summary>
        /// Ids the user opened; kept across Read for the same document and page, so reopened
        /// branches reload automatically.
        /// </summary>
        readonly HashSet<string> expanded = new HashSet<string>();
        /// <summary>
        /// Ids the user closed; only consulted to stop the active layer from auto-expanding again.
        /// </summary>
        readonly HashSet<string> collapsed = new HashSet<string>();
        internal List<object> Layers { get; private set; } = new List<object>();
        dynamic page, document;
        int pageHandle;
        /// <summary>
        /// Incremented by every Read and Expand, so a consumer can tell the outline data has
        /// changed.
        /// </summary>
        internal int Revision { get; private set; }
        internal void Read(object documentObject, dynamic pageObject, object activeLayer)
        {
            Revision++;
            // A different document or page handle discards expand/collapse state, because the
            // stored ids belong to the old page.
            int currentHandle = (int)pageObject.TreeNode.Handle;
            if (!Equals(document, documentObject) || pageHandle != currentHandle)
            {
                expanded.Clear();
                collapsed.Clear();
            }
            document = documentObject;
            pageHandle = currentHandle;
            page = pageObject;
            nodes.Clear();
            Layers = new List<object>();
            var objectLayers = page.Layers;
            int layerCount = objectLayers.Count;
            // Collections here are walked from 1 to Count; Index keeps that position even when a
            // layer is skipped, so Validate can compare it with page.Layers.Item(Index).
            for (int index = 1; index <= layerCount; index++)
            {
                var layer = objectLayers.Item(index);
                int shapeCount = layer.Shapes.Count;
                bool special = layer.IsSpecialLayer;
                // Special layers appear only when they hold shapes.
                if (special && shapeCount == 0) continue;
                string id = "l:" + layer.TreeNode.Handle;
                bool active = Equals((object)layer, activeLayer);
                var data = new Dictionary<string, object>
                {
                    ["id"] = id, ["index"] = index, ["kind"] = "layer", ["name"] = (string)layer.Name,
                    ["count"] = shapeCount, ["visible"] = (bool)layer.Visible, ["editable"] = (bool)layer.Editable,
                    ["master"] = (bool)layer.Master, ["active"] = active, ["special"] = special,
                    ["expanded"] = expanded.Contains(id) || (active && !collapsed.Contains(id)),
                    ["loaded"] = false, ["children"] = new List<object>()
                };
                var node = new Node { Value = layer, Index = index, Layer = true, Data = data };
                nodes.Add(id, node);
                Layers.Add(data);
                // Recording the default expansion makes later rereads keep it even if another
                // layer becomes active.
                if ((bool)data["expanded"])
                {
                    expanded.Add(id);
                    Load(node);
                }
            }
        }
        /// <summary>
        /// Clip status wins over the type code; unlisted codes fall back to "object".
        /// </summary>
        static string Kind(int type, bool clip)
        {
            if (clip) return "clip";
            switch (type)
            {
                case 7: return "group"; case 5: return "bitmap"; case 6: return "text"; case 1: return "rectangle";
                case 2: return "ellipse"; case 3: return "curve"; case 9: return "guide"; default: return "object";
            }
        }
        static string TypeName(string kind)
        {
            switch (kind) { case "group": return "群组"; case "bitmap": return "位图"; case "text": return "文字";
                case "rectangle": return "矩形"; case "ellipse": return "椭圆"; case "curve": return "曲线";
                case "guide": return "辅助线"; default: return "对象"; }
        }
        /// <summary>
        /// For a PowerClip node, children come from its clip contents rather than its own Shapes.
        /// </summary>
        dynamic Children(Node node)
        {
            dynamic owner = node.Value;
            return node.Clip ? owner.PowerClip.Shapes : owner.Shapes;
        }
        /// <summary>
        /// Loads one level of children into parent.Data and recurses into children that are already
        /// expanded and non-empty.
        /// </summary>
        void Load(Node parent)
        {
            Validate(parent);
            var objectShapes = Children(parent);
            int count = objectShapes.Count;
            var data = new List<object>();
            for (int index = 1; index <= count; index++)
            {
                var shape = objectShapes.Item(index);
                int type = shape.Type; bool clip = shape.PowerClip != null;
                // Only PowerClips and groups (type 7) report children; other shapes count zero.
                int children = clip ? shape.PowerClip.Shapes.Count : (type == 7 ? shape.Shapes.Count : 0);
                string id = "s:" + shape.StaticID, kind = Kind(type, clip);
                // A PowerClip label uses the underlying shape's kind; a group label starts with
                // its size, e.g. 3 children gives "3 " followed by the group suffix.
                string name = shape.Name, fallback = clip ? "PowerClip " + TypeName(Kind(type, false)) :
                    (type == 7 ? children + " 对象群组" : TypeName(kind));
                if (string.IsNullOrWhiteSpace(name)) name = fallback;
                var item = new Dictionary<string, object>
                {
                    ["id"] = id, ["kind"] = kind, ["name"] = name, ["typeLabel"] = fallback, ["count"] = children,
                    ["visible"] = (bool)shape.Visible, ["editable"] = !(bool)shape.Locked, ["selected"] = (bool)shape.TreeNode.Selected,
                    ["expanded"] = expanded.Contains(id), ["loaded"] = false, ["children"] = new List<object>()
                };
                var node = new Node { Value = shape, Parent = parent, Index = index, Clip = clip, Data = item };
                // The indexer replaces entries from an earlier load of the same parent when it is
                // expanded again.
                nodes[id] = node; data.Add(item);
                if (children > 0 && expanded.Contains(id)) Load(node);
            }
            // Count is reset to the number of items actually loaded.
            parent.Data["children"] = data; parent.Data["count"] = count; parent.Data["loaded"] = true;
        }
        /// <summary>
        /// Checks ancestors first, outermost to innermost, then that this node's object is still at
        /// Index in its parent's collection; any shift or removal throws.
        /// </summary>
        void Validate(Node node)
        {
            if (node.Parent != null) Validate(node.Parent);
            var children = node.Layer ? page.Layers : Children(node.Parent);
            if (node.Index > children.Count || !Equals(node.Value, (object)children.Item(node.Index)))
                throw new InvalidOperationException("对象顺序或结构已变化，请刷新图层与对象。");
        }
        Node Find(string id)
        {
            Node node;
            if (!nodes.TryGetValue(id, out node))
                throw new InvalidOperationException("对象列表已变化，请刷新图层与对象。");
            Validate(node);
            return node;
        }
        internal void Expand(string id, bool open)
        {
            var node = Find(id);
            if (open) { expanded.Add(id); collapsed.Remove(id); Load(node); }
            else { expanded.Remove(id); collapsed.Add(id); }
            node.Data["expanded"] = open; Revision++;
        }
        internal PlateBitmapSelection Select(string id)
        {
            var node = Find(id);
            if (node.Layer) throw new InvalidOperationException("请选择群组或对象。");
            Node current = node, closest = node;
            var inside = new List<Tuple<bool, int>>();
            while (current != null)
            {
                dynamic value = current.Value;
                if (current.Layer)
                {
                    if (value.IsSpecialLayer || !value.Visible || !value.Editable)
                        throw new InvalidOperationException("请先显示并解锁对象所在图层。");
                    break;
                }
                // Throws when the shape is hidden or locked.
                if (!value.Visible || !value.Locked == false)
                    throw new InvalidOperationException("请先在 CDR 中显示并解锁对象及其群组。");
                // Ends as the topmost shape sitting directly on the layer.
                closest = current;
                if (current.Parent != null && !current.Parent.Layer)
                    inside.Insert(0, Tuple.Create(current.Parent.Clip, current.Index));
                current = current.Parent;
            }
            return new PlateBitmapSelection(closest.Value, node.Value, inside);
        }
        /// <summary>
        /// Value is the live object, Parent is null for layers, Index is the 1-based position, and
        /// Data is the same dictionary handed out in Layers, so edits here change what consumers
        /// see.
        /// </summary>
        sealed class Node
        {
            internal object Value;
            internal Node Parent;
            internal int Index;
            internal bool Layer, Clip;
            internal Dictionary<string, object> Data;
        }
    }
}
