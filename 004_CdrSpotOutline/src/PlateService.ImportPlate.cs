/*
 * Imports one category of plate output onto a page through late-bound COM calls. Each PlateFile
 * takes one of two paths: a vector range is copied to the output layer, tagged with source links,
 * color-filtered, converted to a single-channel CMYK color and ungrouped, while any other file is
 * imported as a raster and placed to match its source. When updating existing output, source keys
 * are collected first so that earlier matching shapes can be passed to stacking.Place as
 * replacements. Progress goes through settings.Checkpoint, and the method throws if no file
 * produced output.
 */
using System;
using System.Collections.Generic;
namespace CdrSpotOutline
{
    public static partial class PlateService
    {
        private static void ImportPlate(dynamic app, dynamic page, List<PlateFile> files, string channel, string category, Mutation mutation, PlateSettings settings, PlateStacking stacking)
        {
            page.Activate();
            mutation.Changed = true;
            // The first file's vector range, or else its raster selection, supplies the reference
            // shape for choosing the output layer, so files must not be empty.
            dynamic sourceRange = files[0].VectorRange ?? files[0].Raster.Selection;
            dynamic layer = stacking.OutputLayer(page, sourceRange.Item(1));
            // Channels "M" and "C" each migrate two fixed category names, and any other channel
            // migrates only the current category.
            stacking.Migrate(page, (channel == "M") ? new[] { "垫白", "漏银" } : ((channel == "C") ? new[] { "过砂", "光油" } : new[] { category }));
            layer.Activate();
            List<object> replacements = new List<object>();
            List<object> created = new List<object>();
            // Replacements are looked up only when updating a page that already has shapes.
            // Otherwise the list stays empty.
            if (settings.UpdateExisting && (int)page.Shapes.Count > 0)
            {
                HashSet<string> sourceKeys = new HashSet<string>();
                foreach (PlateFile file in files)
                {
                    dynamic range = file.VectorRange ?? file.Raster.Selection;
                    for (int k = 1; k <= (int)range.Count; k++)
                    {
                        dynamic shape = range.Item(k);
                        // With a color sample, only shapes whose bounds match the sample
                        // contribute keys. Without a sample, every shape contributes.
                        if (file.Sample == null || PlateColorFilter.MatchingBounds(SingleRange(app, shape), file.Sample).Count != 0)
                        {
                            PlateOutputLink.CollectSourceKeys(((object)file.BitmapSelection?.Shape) ?? shape, file.Sample, null, sourceKeys);
                        }
                    }
                }
                // ReplaceCategory switches the lookup from the collected source keys to the
                // category name, and exactly one of the two filters is passed as non-null.
                replacements = PlateOutputLink.CategoryReplacements(page.Shapes, settings.ReplaceCategory ? null : sourceKeys, settings.ReplaceCategory ? category : null);
            }
            int count = 0;
            foreach (PlateFile file in files)
            {
                // Progress runs from 40 to 85. For example, with 4 files and count 2, it reports
                // 40 + 90/4 = 62. Count advances only for files that produced output.
                settings.Checkpoint(40 + Math.Min(45, count * 45 / Math.Max(1, files.Count)), "处理 " + category + " · " + (count + 1) + " / " + files.Count);
                if (file.VectorRange != null)
                {
                    dynamic vectorRange = file.VectorRange;
                    dynamic copies = vectorRange.CopyToLayer(layer);
                    for (int i = 1; i <= (int)copies.Count; i++)
                    {
                        // Copies are paired with their source items by index, so this relies on
                        // CopyToLayer keeping the source order.
                        PlateOutputLink.WriteTree(copies.Item(i), vectorRange.Item(i), file.Sample, file.BitmapSelection);
                    }
                    stacking.OrderCopies(vectorRange, copies);
                    if (file.BitmapSelection != null)
                    {
                        file.BitmapSelection.KeepOnly(copies.Item(1));
                    }
                    // Shifts the copies by the difference between this page's origin and the
                    // raster's recorded page origin.
                    copies.Move((double)page.LeftX - file.Raster.PageLeft, (double)page.BottomY - file.Raster.PageBottom);
                    // A tiny rectangle with no fill and no outline is grouped along with the
                    // copies and then deleted, leaving the group with only the copies.
                    dynamic marker = layer.CreateRectangle2(0, 0, 0.001, 0.001);
                    marker.Fill.ApplyNoFill();
                    marker.Outline.Type = 0;
                    copies.Add(marker);
                    dynamic group = copies.Group();
                    group.MoveToLayer(layer);
                    marker.Delete();
                    HashSet<int> matched = file.Sample == null ? null : new HashSet<int>();
                    // With a sample, ApplySelected decides whether anything matched and fills
                    // matched. A false result skips the file without advancing count.
                    if (file.Sample == null || PlateColorFilter.ApplySelected(app, group, file.Sample, matched))
                    {
                        if (file.Sample != null)
                        {
                            int vectors = 0;
                            int bitmaps = 0;
                            // Validation uses temporary settings in which white is enabled only
                            // for a nonzero Offset.
                            PlateObjects.Validate(group, new PlateSettings { White = file.Offset != 0d, WhiteOffsetMm = file.Offset, Mode = file.Mode }, ref vectors, ref bitmaps);
                        }
                        dynamic color;
                        // Percent goes into K for "K" and into M for "M". Every other channel,
                        // including "C", puts it into cyan.
                        if (channel == "K")
                        {
                            color = app.CreateCMYKColor(0, 0, 0, file.Percent);
                        }
                        else if (channel == "M")
                        {
                            color = app.CreateCMYKColor(0, file.Percent, 0, 0);
                        }
                        else
                        {
                            color = app.CreateCMYKColor(file.Percent, 0, 0, 0);
                        }
                        PlateOperation.Stage(60, "转换 " + category + " 对象");
                        PlateObjects.ConvertBatch(app, group, color, channel, file.Mode, file.Offset, file.Sample, file.GradientMode, file.Minimum, new Action<int>(n => settings.Checkpoint(60, "转换对象 · 已处理 " + n + " 个")), matched, file.BitmapMinimum);
                        PlateObjects.Verify(group, channel);
                        if (file.Sample != null)
                        {
                            PlateStacking.CompactFiltered(group.Shapes);
                        }
                        // Ungrouping releases the converted shapes one by one into created.
                        dynamic ungrouped = group.UngroupEx();
                        for (int i = 1; i <= (int)ungrouped.Count; i++)
                        {
                            created.Add(ungrouped.Item(i));
                        }
                        count++;
                    }
                }
                else
                {
                    layer.Import(file.Path, 0, app.CreateStructImportOptions());
                    // The newly imported file is read as the first shape on the layer.
                    dynamic imported = layer.Shapes.Item(1);
                    // Only an import that passes these type and bitmap-mode checks is accepted.
                    // Anything else reaches the throw below.
                    if ((int)imported.Type == 5 && (int)imported.Bitmap.Mode == 5)
                    {
                        imported.SetSize(file.W, file.H);
                        // Uses the file's X and Y plus the same page-origin offset that the vector
                        // copies get.
                        imported.LeftX = file.X + (double)page.LeftX - file.Raster.PageLeft;
                        imported.BottomY = file.Y + (double)page.BottomY - file.Raster.PageBottom;
                        PlateOutputLink.Write(imported, PlateOutputLink.SourceKey(((dynamic)file.Raster.Selection).Item(1), file.Sample, file.BitmapSelection));
                        imported.Name = category;
                        imported.OverprintFill = false;
                        imported.OverprintOutline = false;
                        created.Add(imported);
                        count++;
                        continue;
                    }
                    throw new InvalidOperationException("CMYK 分版导入失败，请检查 CorelDRAW TIFF 导入组件。");
                }
            }
            // Reached when every file was skipped, for example when no sample filter matched.
            if (count == 0)
            {
                throw new InvalidOperationException("所选对象中没有匹配颜色，请重新读取选区并取色。");
            }
            foreach (object item in created)
            {
                // Each created shape is tagged with the category before Place merges it with the
                // replacements found earlier.
                PlateOutputLink.WriteCategory(item, category);
            }
            stacking.Place(layer, replacements, created, settings.UpdateExisting);
        }
    }
}
