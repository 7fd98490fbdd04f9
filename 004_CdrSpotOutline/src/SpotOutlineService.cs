/*
 * Sets the outline of the selected CorelDRAW shapes to a named spot colour through late-bound COM
 * calls. Apply runs ApplyCore inside a DocumentOperation scope. ApplyCore checks the settings and
 * the selection, then Collect walks groups to gather editable curves and basic shapes, and
 * GetSpotColor builds the colour from a plugin palette whose identifier is a hash of the name and
 * colour code. All edits run in one command group with optimization on and events off, and a
 * failure undoes that group before the application flags are restored. ClosePluginPalettes closes
 * the palettes that GetSpotColor writes to the plugin data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using ParametricDieline;

namespace CdrSpotOutline
{
    public static class SpotOutlineService
    {
        /// <summary>
        /// These values are compared with shape.Type. Millimeter is the source unit code passed to
        /// ConvertUnits, and SpotColorType is the colour type required after SpotAssign.
        /// </summary>
        private const int CurveShape = 3;
        private const int GroupShape = 7;
        private const int Millimeter = 3;
        private const int RectangleShape = 1;
        private const int EllipseShape = 2;
        private const int PolygonShape = 4;
        private const int OutlineOn = 1;
        private const int SpotColorType = 25;

        public static ApplyResult Apply(dynamic application, Settings settings)
        {
            // The scope from DocumentOperation.Enter is disposed whether ApplyCore returns or
            // throws.
            using (DocumentOperation.Enter())
            {
                return ApplyCore(application, settings);
            }
        }

        private static ApplyResult ApplyCore(dynamic application, Settings settings)
        {
            if (application == null) throw new InvalidOperationException("请在 CorelDRAW 工具栏中运行刀线专色插件。");
            settings.Validate();
            var app = application;
            if ((int)app.Documents.Count == 0) throw new InvalidOperationException("请先打开文档并选中刀线曲线。");
            dynamic doc = app.ActiveDocument;
            dynamic selection = app.ActiveSelectionRange;
            if ((int)selection.Count == 0) throw new InvalidOperationException("请先选中要设为刀线的曲线或群组。");
            var result = new ApplyResult { SpotName = settings.SpotName };
            var targets = new List<dynamic>();
            // The seen set holds StaticIDs shared across the whole recursion, so a shape reached
            // twice is added once. Locked shapes, shapes on non-editable layers and unsupported
            // shapes only raise result.Skipped.
            Collect(selection, targets, new HashSet<long>(), result);
            if (targets.Count == 0) throw new InvalidOperationException("请选择可编辑的曲线、矩形、椭圆或多边形。文字需要先转曲，锁定对象需要先解锁。");
            dynamic spotColor = GetSpotColor(application, settings.SpotName, settings.ColorCode);
            // The width is given in millimetres and converted to the document's current unit, so
            // the outline has the same physical width whatever unit the document uses.
            double workingWidth = app.ConvertUnits(settings.WidthMm, Millimeter, (int)doc.Unit);
            bool wasOptimized = app.Optimization;
            bool wereEventsEnabled = app.EventsEnabled;
            // groupStarted and changed limit what the finally block does. EndCommandGroup runs
            // only if BeginCommandGroup ran, and Undo(1) runs only if something was modified
            // before the error.
            bool groupStarted = false;
            bool changed = false;
            Exception error = null;
            try
            {
                doc.BeginCommandGroup("刀线专色 · " + settings.SpotName);
                groupStarted = true;
                app.Optimization = true;
                app.EventsEnabled = false;
                foreach (var shape in targets)
                {
                    // Rectangles, ellipses and polygons are converted to curves first. If a shape
                    // is still not a curve afterwards, the loop aborts and the whole group is
                    // undone.
                    if ((int)shape.Type != CurveShape)
                    {
                        shape.ConvertToCurves(); changed = true;
                        if ((int)shape.Type != CurveShape) throw new InvalidOperationException("形状转曲失败，请检查所选对象。");
                    }
                    shape.Outline.Type = OutlineOn; changed = true;
                    // Shapes for which DielineInterop.Role returns a value keep their existing
                    // outline width; all other shapes get the configured width.
                    if (DielineInterop.Role(shape) == null) shape.Outline.Width = workingWidth;
                    shape.Outline.Color.CopyAssign(spotColor);
                    shape.Outline.ScaleWithShape = false;
                    if (settings.RemoveFill) shape.Fill.ApplyNoFill();
                    shape.OverprintOutline = settings.Overprint;
                    // The outline colour is read back and must be a spot colour with the
                    // configured name at tint 100, or the run fails. Converted counts only the
                    // shapes that pass this check.
                    if ((bool)shape.Outline.Color.IsSpot && (string)shape.Outline.Color.SpotColorName == settings.SpotName && (int)shape.Outline.Color.Tint == 100) result.Converted++;
                    else throw new InvalidOperationException("曲线的专色属性校验失败。");
                }
            }
            catch (Exception ex) { error = ex; }
            finally
            {
                // The group is ended before Undo(1), so a single undo step reverts every change
                // from this run. If ending or undoing throws, the error is replaced by one that
                // keeps that failure as its inner exception.
                try { if (groupStarted) doc.EndCommandGroup(); if (error != null && changed) doc.Undo(1); }
                catch (Exception gex) { error = new InvalidOperationException("操作收尾失败，请检查文档，并使用 Ctrl+Z 撤销本次刀线设置。", gex); }
                finally
                {
                    // The nested finally restores Optimization even when restoring EventsEnabled
                    // throws.
                    try { app.EventsEnabled = wereEventsEnabled; }
                    finally { app.Optimization = wasOptimized; }
                }
            }
            // Errors are rethrown only after the application state has been restored, with the
            // first exception kept as the inner exception.
            if (error != null) throw new InvalidOperationException("设置刀线失败：" + error.Message, error);
            // Refresh failures are ignored because the edits are already committed and the result
            // is still returned.
            try { doc.ActiveWindow.Refresh(); } catch { }
            try { app.CorelScript.RedrawScreen(); } catch { }
            return result;
        }

        private static void Collect(dynamic shapes, List<dynamic> targets, HashSet<long> seen, ApplyResult result)
        {
            // CorelDRAW 的 ShapeRange 下标从 1 开始；这是 VBA/COM 集合的原生约定，不是业务业务编号。
            for (int index = 1; index <= (int)shapes.Count; index++)
            {
                dynamic shape = shapes.Item(index);
                // A locked shape, or one on a non-editable layer, is skipped whole; if it is a
                // group, its children are skipped too.
                if ((bool)shape.Locked || !(bool)shape.Layer.Editable) { result.Skipped++; continue; }
                int shapeType = (int)shape.Type;
                // A group is never a target itself. Its children are collected recursively and
                // share the same seen set.
                if (shapeType == GroupShape) Collect(shape.Shapes, targets, seen, result);
                else if (shapeType == CurveShape || shapeType == RectangleShape || shapeType == EllipseShape || shapeType == PolygonShape)
                {
                    if (seen.Add((long)shape.StaticID)) targets.Add(shape);
                }
                else result.Skipped++;
            }
        }

        public static dynamic GetSpotColor(dynamic application, string name, string colorCode = "M100")
        {
            // Validating a temporary Settings applies the same name and code rules whether this
            // method is called from ApplyCore or directly.
            new Settings { SpotName = name, ColorCode = colorCode }.Validate();
            OutlineColor outlineColor = OutlineColor.Find(colorCode);
            var app = application;
            string identifier;
            string identitySalt;
            using (var sha = SHA256.Create())
            {
                // The original marker colour keeps its already-distributed
                // identity. New colour targets add their own code so two
                // colours with the same visible name cannot collide.
                identitySalt = colorCode == "M100"
                    ? "CdrSpotOutline/v1/" + name
                    : "CdrSpotOutline/v2/" + colorCode + "/" + name;
                // The first 16 bytes of the SHA-256 digest become a Guid, so the same name and
                // code always give the same palette identifier.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identitySalt));
                var bytes = new byte[16];
                Array.Copy(hash, bytes, 16);
                identifier = new Guid(bytes).ToString();
            }
            dynamic palette = null;
            for (int index = 1; index <= (int)app.Palettes.Count; index++)
            {
                dynamic candidate = app.Palettes.Item(index);
                // The search is case-insensitive because the identifier read from the palette may
                // differ in case from Guid.ToString output.
                if (string.Equals((string)candidate.Identifier, identifier, StringComparison.OrdinalIgnoreCase)) { palette = candidate; break; }
            }
            if (palette == null)
            {
                string palDir = Path.Combine(Settings.DataDirectory, "Palettes");
                Directory.CreateDirectory(palDir);
                string xml = Path.Combine(palDir, identifier + ".xml");
                // An existing file for this identifier is reused as it is. Palette content is
                // written only when the file does not yet exist.
                if (!File.Exists(xml))
                {
                    // The palette defines one colour space named after the spot, with CMYK tints
                    // taken from OutlineColor.PaletteTints, and one page colour that uses it.
                    // SpotAssign below requests colour 1 of this palette at tint 100.
                    var document = new XDocument(new XDeclaration("1.0", "utf-8", null),
                        new XElement("palette", new XAttribute("name", "刀线专色 · " + name + " · " + colorCode), new XAttribute("guid", identifier), new XAttribute("locked", "true"),
                            new XElement("colorspaces", new XElement("cs", new XAttribute("name", name), new XAttribute("fixedID", "1"), new XAttribute("version", "1500"), new XElement("color", new XAttribute("cs", "CMYK"), new XAttribute("tints", outlineColor.PaletteTints)))),
                            new XElement("colors", new XElement("page", new XElement("color", new XAttribute("name", name), new XAttribute("cs", name), new XAttribute("tints", "1"))))));
                    document.Save(xml);
                }
                palette = app.Palettes.Open(xml);
            }
            try
            {
                dynamic color = app.CreateColor();
                color.SpotAssign((string)palette.Identifier, 1, 100);
                // A copy of the checked colour is returned, and the palette is closed in finally
                // whether the check passes or throws.
                if (!(bool)color.IsSpot || (string)color.SpotColorName != name || (int)color.Type != SpotColorType) throw new InvalidOperationException("专色色样校验失败，请检查插件调色板文件。");
                return color.GetCopy();
            }
            finally { palette.Close(); }
        }

        public static int ClosePluginPalettes(dynamic application)
        {
            if (application == null) return 0;
            var app = application;
            string palDir = Path.GetFullPath(Path.Combine(Settings.DataDirectory, "Palettes"));
            int closed = 0;
            // The loop runs backwards so that closing a palette does not shift the indices still
            // to be visited.
            for (int index = (int)app.Palettes.Count; index >= 1; index--)
            {
                dynamic palette = app.Palettes.Item(index); string file = (string)palette.FileName;
                // Only palettes whose file sits directly in the plugin Palettes folder are closed.
                // Both paths are made full before a case-insensitive comparison, and the name must
                // also start with the prefix that GetSpotColor writes.
                if (string.IsNullOrEmpty(file) || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(file)), palDir, StringComparison.OrdinalIgnoreCase)) continue;
                if (!((string)palette.Name).StartsWith("刀线专色 · ", StringComparison.Ordinal)) continue;
                palette.Close(); closed++;
            }
            return closed;
        }
    }
}
