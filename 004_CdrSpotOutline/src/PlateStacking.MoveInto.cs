/*
 * Moves a shape into a target group or that group's PowerClip, placing it before the first
 * existing child.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using Corel.Interop.VGCore;

namespace CdrSpotOutline {
    internal sealed partial class PlateStacking {
        static void MoveInto(dynamic value, dynamic parent, bool clip) {
            dynamic currentParent = PlateShapeTree.Parent(value, null);
            // The shape is already under the target, so there is nothing to move.
            if (currentParent != null && object.Equals(currentParent, parent))
                return;
            dynamic container = clip ? parent.PowerClip : null;
            dynamic shapes = clip ? (container == null ? null : container.Shapes) : parent.Shapes;
            if (shapes != null && (int)shapes.Count > 0) {
                // Shape items are indexed from 1, so this puts the shape at the front.
                if (!(bool)value.TreeNode.MoveBefore(shapes.Item(1).TreeNode))
                    throw new InvalidOperationException("无法将分版对象放入对应容器。");
                return;
            }
            // An empty PowerClip takes the shape through AddToPowerClip, after detaching it from
            // any current PowerClip. An empty group throws instead.
            if (clip) {
                if (value.PowerClipParent != null)
                    value.RemoveFromContainer();
                value.AddToPowerClip(parent, 0);
            }
            else
                throw new InvalidOperationException("对应群组已变化，请重新读取原稿。");
        }
    }
}
