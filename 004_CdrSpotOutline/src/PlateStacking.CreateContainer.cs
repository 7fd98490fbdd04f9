using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    internal sealed partial class PlateStacking
    {
        private object CreateContainer(object source, object targetPage, List<object> anchors)
        {
            dynamic src = source;
            dynamic dst = OutputLayer(targetPage, source);
            PlateObjects.ValidateAncestor(source, new PlateSettings { White = false, Varnish = true }, src.PowerClip != null);
            dynamic result;
            if ((int)src.Type == 7 && (int)src.Transparency.Type == 0)
            {
                // Two rectangles are made so the range has something to group; r1 is deleted after
                // grouping, which leaves r0.
                dynamic r0 = dst.CreateRectangle2(0, 0, 0.001, 0.001);
                dynamic r1 = dst.CreateRectangle2(0, 0, 0.001, 0.001);
                r0.Fill.ApplyNoFill();
                r0.Outline.Type = 0;
                r1.Fill.ApplyNoFill();
                r1.Outline.Type = 0;
                dynamic container = ((Page)sourcePage).Application.CreateShapeRange();
                container.Add(r0);
                container.Add(r1);
                result = container.Group();
                r1.Delete();
                anchors.Add(r0);
            }
            else
            {
                result = src.CopyToLayer(dst);
                // Shifts by the page offset, e.g. target LeftX 10 and source page LeftX 2 move the
                // copy 8 right.
                result.Move((double)((dynamic)targetPage).LeftX - (double)src.Page.LeftX, (double)((dynamic)targetPage).BottomY - (double)src.Page.BottomY);
                // Children are copied into a list first, so deleting them below does not alter the
                // sequence being looped over.
                System.Collections.Generic.List<dynamic> children = new System.Collections.Generic.List<dynamic>(PlateShapeTree.Children((object)result));
                if ((int)result.Type == 7)
                {
                    dynamic anchor = dst.CreateRectangle2((double)result.LeftX, (double)result.BottomY, 0.001, 0.001);
                    anchor.Fill.ApplyNoFill();
                    anchor.Outline.Type = 0;
                    // The anchor is moved in front of the first child so the container keeps a
                    // member once all children are deleted.
                    if (children.Count == 0 || !(bool)anchor.TreeNode.MoveBefore(children[0].TreeNode))
                        throw new InvalidOperationException("无法建立原稿对应群组。");
                    anchors.Add(anchor);
                }
                else
                {
                    result.Fill.ApplyNoFill();
                    result.Outline.Type = 0;
                    result.Properties["CdrSpotOutline.Paint.1", 0] = "0";
                }
                foreach (var child in children)
                    child.Delete();
                if ((int)result.Transparency.Type != 0)
                    result.Transparency.MergeMode = 0;
            }
            result.Name = (string)src.Name;
            PlateOutputLink.Write((object)result, PlateOutputLink.SourceKey(source, null, null));
            return result;
        }
    }
}
