/*
 * Runs a layer command sent with the document token and layer index captured at the last tree
 * read. It checks that this snapshot still matches, then either selects every selectable shape on
 * the layer or sets its visibility or lock in one undo group, and finally reads the tree again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    internal sealed partial class PlateWorkspaceSession : IDisposable
    {
        private void Layer(IDictionary<string, object> args)
        {
            // A changed token or document means the stored indices could point at other layers, so
            // the command is refused.
            if (Convert.ToString(args["document"]) != treeToken || !object.Equals(document, treeDocument))
                throw new InvalidOperationException("文档已变化，请刷新图层。");
            int index = Convert.ToInt32(args["index"]);
            dynamic layer;
            dynamic page = treePage;
            // The layer at the index must still have the same tree node handle, so a reordering
            // since the last read is caught.
            if (!layers.TryGetValue(index, out layer) || index > (int)page.Layers.Count ||
                (int)layer.TreeNode.Handle != (int)page.Layers.Item(index).TreeNode.Handle)
                throw new InvalidOperationException("图层顺序已变化，请刷新图层。");
            if ((bool)layer.IsSpecialLayer) throw new InvalidOperationException("请选择绘图图层。");
            string action = Convert.ToString(args["action"]);
            if (action == "select")
            {
                if (!((bool)layer.Visible && (bool)layer.Editable))
                    throw new InvalidOperationException("请先显示并解锁该图层。");
                ClearCapture();
                page.Activate();
                layer.Activate();
                dynamic shapes = layer.SelectableShapes.All();
                shapes.CreateSelection();
                // Capture runs only when something was selected; an empty layer only sets a
                // status.
                if ((int)shapes.Count > 0) Capture(false);
                else SetStatus("该图层没有可选对象。", false);
            }
            else if (action == "visible" || action == "editable")
            {
                dynamic doc = document;
                // The change is grouped as one undo step, and the finally block closes the group
                // even if the setter throws.
                doc.BeginCommandGroup(action == "visible" ? "图层显示" : "图层锁定");
                try
                {
                    if (action == "visible") layer.Visible = Convert.ToBoolean(args["value"]);
                    else layer.Editable = Convert.ToBoolean(args["value"]);
                }
                finally { doc.EndCommandGroup(); }
                ClearCapture();
                SetStatus("已更新图层“" + (string)layer.Name + "”。", false);
            }
            else throw new ArgumentException("图层操作无效。");
            // The tree is read again so the layer list shows the new state.
            watch.Invalidate();
            ReadTree(true);
        }
    }
}
