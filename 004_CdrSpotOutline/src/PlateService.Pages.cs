/*
 * Helpers for spot-plate page handling: one wraps a single shape in a new shape range, one finds
 * the page whose trimmed name matches any given name, and one checks that a target page has the
 * same size as the source page. Failed checks throw InvalidOperationException with a message for
 * the user.
 */
using System;
using System.Windows;
using CDRAPI = Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    /// <summary>
    /// 专色辅助版页处理服务。
    /// </summary>
    public static partial class PlateService
    {

        private static dynamic SingleRange(dynamic application, object shape)
        {
            var range = application.CreateShapeRange();
            range.Add(shape);
            return range;
        }

        private static dynamic FindPage(dynamic document, params string[] names)
        {
            dynamic match = null;
            // Pages are indexed from 1. Returns null if no page matches, and throws as soon as a
            // second page matches, naming names[0].
            for (int index = 1; index <= (int)document.Pages.Count; index++)
            {
                dynamic page = document.Pages.Item(index);
                if (Array.IndexOf(names, ((string)page.Name).Trim()) >= 0)
                {
                    if (match != null)
                    {
                        throw new InvalidOperationException("文档中存在多个“" + names[0] + "”版页，请为目标版页保留该名称后重试。");
                    }
                    match = page;
                }
            }
            return match;
        }

        private static void CheckPage(dynamic app, dynamic source, dynamic target)
        {
            // Converts 0.001 from unit code 3 into the active document's unit, so width and height
            // may differ by up to that amount.
            double tolerance = (double)app.ConvertUnits(0.001, 3, (int)app.ActiveDocument.Unit);
            if (Math.Abs((double)source.SizeWidth - (double)target.SizeWidth) > tolerance ||
                Math.Abs((double)source.SizeHeight - (double)target.SizeHeight) > tolerance)
            {
                throw new InvalidOperationException("“" + (string)target.Name + "”页与原稿尺寸不同，请将两页设为相同尺寸后生成。");
            }
        }
    }
}
