/*
 * Recolors shapes to one color and gathers the shapes of a document's active page. Blacken
 * recurses through groups and recolors each fill and outline whose type is nonzero. PageShapes
 * reports the active page's index, the page count and the page's name, then lets CollectPage fill
 * the list.
 */
using System;
using System.Runtime.CompilerServices;
using Corel.Interop.VGCore;

namespace CdrSpotOutline.TextRecovery
{
    internal sealed partial class CdrHost
    {
        private static void Blacken(dynamic shape, dynamic black)
        {
            // Any failure on one shape is swallowed, so the caller's other shapes are still
            // processed.
            try
            {
                // A group is not recolored itself; only its members are, each to any depth.
                if ((int)shape.Type == Config.GroupShape) { foreach (object inner in shape.Shapes) { Blacken(inner, black); } return; }
                if ((int)shape.Fill.Type != 0) { shape.Fill.ApplyUniformFill(black); }
                if ((int)shape.Outline.Type != 0) { shape.Outline.Color.CopyAssign(black); }
            }
            catch (Exception) { }
        }

        private System.Collections.Generic.List<object> PageShapes(dynamic doc, System.Collections.Generic.Dictionary<string, object> p, bool overlay, out int pageIndex, out int pageCount, out string pageName)
        {
            pageIndex = 0;
            pageCount = 1;
            pageName = string.Empty;
            dynamic activePage = doc.ActivePage;
            pageIndex = (int)(activePage.Index);
            pageCount = (int)(doc.Pages.Count);
            pageName = (string)(activePage.Name);
            var list = new System.Collections.Generic.List<object>();
            // The overlay flag is passed through unchanged.
            CollectPage(activePage, overlay, list);
            return list;
        }
    }
}
