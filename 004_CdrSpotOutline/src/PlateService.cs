/*
 * Builds the list of plate jobs for a selection, shows a short status line for the current
 * selection, and runs generation inside document and operation scopes. Prepare follows one of
 * three routes. A preview bitmap selection becomes a single job built on a shape range. Parts that
 * carry a vector range are kept when they hold a closed area. Other parts are written to plate
 * files through WritePlate. If anything fails, Prepare deletes the files already written and
 * rethrows. Generate records the result of GenerateCore on the operation, whether it succeeds or
 * fails.
 */
using System;
using ParametricDieline;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;


namespace CdrSpotOutline
{
    public static partial class PlateService
    {
        private static List<PlateFile> Prepare(PlateRaster raster, PlateMode mode, double offset, PlateColorSample sample, bool cyan, int percent, PlateBitmapSelection bitmapSelection, bool black = false, int bitmapMinimum = 0)
        {
            List<PlateFile> list = new List<PlateFile>();
            bool noClosedArea = false;
            try
            {
                if (bitmapSelection != null)
                {
                    // Picking bitmaps from the preview needs a zero edge offset, so the job is
                    // stored with Offset 0 and no colour sample.
                    if (offset != 0) throw new InvalidOperationException("按预览选图分版请使用 0 mm 边缘调整。");
                    bitmapSelection.Validate(new PlateSettings { Mode = mode });
                    bitmapSelection = bitmapSelection.OutputScope();
                    dynamic vectorRange = ((dynamic)raster.Document).Application.CreateShapeRange();
                    vectorRange.Add(bitmapSelection.Root);
                    list.Add(new PlateFile { Raster = raster, VectorRange = vectorRange, Mode = mode, Offset = 0, Sample = null, Percent = percent, BitmapSelection = bitmapSelection, BitmapMinimum = bitmapMinimum });
                    return list;
                }
                // A raster without Parts counts as a single part, and raster.Parts != null later
                // tells WritePlate whether it is writing one of several parts.
                List<PlateRaster> rasters = raster.Parts ?? new List<PlateRaster> { raster };
                foreach (PlateRaster p in rasters)
                {
                    PlateFile f = new PlateFile { Raster = p, VectorRange = p.VectorRange, Mode = mode, Offset = offset, Sample = sample, Percent = percent, BitmapMinimum = bitmapMinimum };
                    if (f.VectorRange != null)
                    {
                        int vectors = 0;
                        int bitmaps = 0;
                        dynamic ranges = f.VectorRange;
                        int count = (int)ranges.Count;
                        // White is turned on only when the offset is not zero.
                        PlateSettings candidate = new PlateSettings { White = offset != 0, Varnish = true, WhiteOffsetMm = offset, Mode = mode };
                        if (sample == null)
                        {
                            bool hasValid = false;
                            for (int j = 1; j <= count; j++)
                                hasValid = PlateObjects.Validate((object)ranges.Item(j), candidate, ref vectors, ref bitmaps) || hasValid;
                            // A part with no valid item is skipped and sets noClosedArea, which
                            // picks the closed-path message when no job is left.
                            if (!hasValid) { noClosedArea = true; continue; }
                        }
                        list.Add(f);
                        continue;
                    }
                    // When a sample colour is set, parts without a vector range are skipped and
                    // never written as plates.
                    if (sample != null && sample.Color != null) continue;
                    // Unless OriginalPixels is set, exactly one object must be selected, and its
                    // first item must have Type 5.
                    if (!p.OriginalPixels && (int)((dynamic)p.Selection).Count != 1) throw new InvalidOperationException("此效果群组请进入内部选择对象后分版，以保留矢量结构。");
                    if ((int)((dynamic)p.Selection).Item(1).Type != 5) throw new InvalidOperationException("请进入群组选择内部对象后分版，以保留矢量结构。");
                    f.Path = p.WritePlate(mode, offset, sample, cyan, percent, out f.X, out f.Y, out f.W, out f.H, raster.Parts != null, black, bitmapMinimum);
                    // A null path means nothing was produced for this part, so it is dropped.
                    if (f.Path != null) list.Add(f);
                }
                if (list.Count == 0)
                    throw new InvalidOperationException(noClosedArea ? "所选路径没有可填充的封闭区域。请先在原稿闭合路径，再重新读取选区。" : "选区中没有可生成的区域，请检查所取颜色和边缘调整量。");
                return list;
            }
            catch
            {
                foreach (PlateFile f in list)
                {
                    // Vector jobs have no Path, and any delete error is ignored, so the original
                    // exception is the one rethrown.
                    try { File.Delete(f.Path); }
                    catch { }
                }
                throw;
            }
        }

        public static string DescribeSelection(object application)
        {
            if (application == null) return "请在 CDR 中选择对象或图层内的对象。";
            dynamic app = application;
            if ((int)app.Documents.Count == 0 || (int)app.ActiveSelectionRange.Count == 0) return "请选择对象，支持位图、曲线和混合选区。";
            return "已选 " + ((int)app.ActiveSelectionRange.Count).ToString() + " 个对象 / 群组";
        }

        public static string Generate(object application, PlateSettings settings)
        {
            using (DocumentOperation.Enter())
            using (PlateOperation op = new PlateOperation(settings))
            {
                // On success the operation is recorded with null before the result is returned.
                try { string result = GenerateCore(application, settings); op.Record(null); return result; }
                catch (Exception ex) { op.Record(ex); throw; }
            }
        }

    }
}
