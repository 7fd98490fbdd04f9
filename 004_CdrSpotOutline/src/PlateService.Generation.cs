/*
 * Generates plate pages in an open CorelDRAW document from the current selection. It validates the
 * settings and source, then obtains a raster: it reuses the one passed in, materializes a deferred
 * one, or captures a new one. Before changing the document it renders every requested plate into
 * temporary files with Prepare. It then creates any missing white, varnish and process pages and
 * imports the plates into them. All of this runs inside one command group with optimization on and
 * events off. On failure the group is closed and undone once if anything changed, and temporary
 * files are always deleted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CdrSpotOutline
{
    public static partial class PlateService
    {
        /// <summary>
        /// Returns a summary message listing each plate page written; any failure is rethrown after
        /// cleanup.
        /// </summary>
        private static string GenerateCore(object application, PlateSettings settings)
        {
            settings.Validate();
            settings.SourceGuard?.Validate(application);
            settings.Checkpoint(5, "检查来源与选区");
            if (application == null) throw new InvalidOperationException("请从 CorelDRAW 打开分版功能。");
            dynamic dynamicApplication = application;
            // When no raster was supplied, one is captured below at settings.Dpi and disposed with
            // the using block.
            bool createdRaster = settings.Raster == null;
            PlateOperation.Stage(10, "读取所选内容");
            // Only rasters created here are owned and disposed. The expression yields null when
            // settings.Raster can be used as it is, for example a supplied non-deferred raster, or
            // any supplied raster combined with a bitmap selection.
            using (var ownedRaster = settings.ColorSample?.Color != null && settings.BitmapSelection == null
                ? PlateRaster.VectorScope(application, settings.Raster)
                : settings.BitmapSelection != null
                ? (settings.Raster == null ? PlateRaster.CaptureMetadata(application) : null)
                : (createdRaster ? PlateRaster.Capture(application, settings.Dpi, true, false, false) : settings.Raster.Deferred ? settings.Raster.Materialize(application) : null))
            {
                PlateRaster raster = ownedRaster ?? settings.Raster;
                dynamic document = raster.Document;
                dynamic page = raster.Page;
                dynamic selection = raster.Selection;
                // With a supplied raster whose document is already active, the page the user is
                // viewing is remembered so it can be shown again afterwards; otherwise the source
                // page is used.
                dynamic viewedPage = settings.Raster != null && object.Equals(dynamicApplication.ActiveDocument, document)
                    ? document.ActivePage : page;
                // The selection is recreated only when the restored page is the source page
                // itself.
                Action restoreViewedPage = () =>
                {
                    viewedPage.Activate();
                    if ((int)viewedPage.Index == (int)page.Index)
                        selection.CreateSelection();
                };
                document.Activate();
                // Existing target pages are looked up by name only for the plates that were
                // requested; the varnish lookup accepts either of two names.
                dynamic whitePage = (settings.White || settings.Varnish)
                    ? FindPage(document, "白墨") : null;
                dynamic oilPage = (settings.White || settings.Varnish)
                    ? FindPage(document, "纳米油", "逆向油") : null;
                dynamic processPage = (settings.ProcessPlateName == null)
                    ? null : FindPage(document, settings.ProcessPlateName);
                if (processPage != null) CheckPage(dynamicApplication, page, processPage);
                if (settings.White && whitePage != null) CheckPage(dynamicApplication, page, whitePage);
                if (settings.Varnish && oilPage != null) CheckPage(dynamicApplication, page, oilPage);
                settings.Checkpoint(15, "准备原生对象与位图");
                PlateOperation.Stage(15, "准备原生对象与位图");

                // All plate files are rendered before the document is touched, so a rendering
                // failure leaves the document unchanged; created collects every temporary file for
                // deletion.
                List<PlateFile> whitePlate = null, varnishPlate = null, processPlate = null;
                var created = new List<PlateFile>();
                try {
                    // In knockout mode the white plate is forced to opacity mode with 0 ink
                    // percent and 0 minimums.
                    if (settings.White) {
                        whitePlate = Prepare(raster,
                            settings.WhiteKnockout ? PlateMode.Opacity : settings.Mode,
                            settings.WhiteOffsetMm, settings.ColorSample,
                            false, settings.WhiteKnockout ? 0 : settings.WhiteInkPercent, settings.BitmapSelection,
                            false, settings.WhiteKnockout ? 0 : settings.BitmapMinimum);
                        foreach (var plateFile in whitePlate)
                        {
                            plateFile.GradientMode = settings.WhiteKnockout ? PlateMode.Opacity : settings.GradientMode;
                            plateFile.Minimum = settings.WhiteKnockout ? 0 : settings.GradientMinimum;
                        }
                        created.AddRange(whitePlate);
                    }
                    // The varnish plate uses 100 ink percent, or 0 when VarnishKnockout is set.
                    if (settings.Varnish) { varnishPlate = Prepare(raster, PlateMode.Opacity, 0, settings.ColorSample, true, settings.VarnishKnockout ? 0 : 100, settings.BitmapSelection, false, 0); created.AddRange(varnishPlate); }
                    if (settings.ProcessPlateName != null) { processPlate = Prepare(raster, PlateMode.Opacity, 0, settings.ColorSample, false, 100, settings.BitmapSelection, true, 0); created.AddRange(processPlate); }
                } catch { foreach (var f in created) { try { File.Delete(f.Path); } catch { } } throw; }

                var mutation = new Mutation();
                // The application flags are saved here so the finally block can restore them
                // whatever happens.
                bool groupStarted = false; bool originalOptimization = dynamicApplication.Optimization; bool originalEvents = dynamicApplication.EventsEnabled;
                var labels = new List<string>();
                try {
                    settings.Checkpoint(35, "准备写入版页");
                    // The source is checked again right before the document is changed.
                    settings.SourceGuard?.Validate(application);
                    PlateOperation.Stage(35, "写入版页");
                    // The command group lets the catch block revert every change with a single
                    // Undo(1).
                    document.BeginCommandGroup("印刷工艺分版"); groupStarted = true;
                    dynamicApplication.Optimization = true; dynamicApplication.EventsEnabled = false;
                    page.Activate();
                    settings.Raster?.Structure?.Validate();
                    var stacking = new PlateStacking(page, selection, new object[] { settings.White ? whitePage : null, settings.Varnish ? oilPage : null, processPage });
                    if (settings.White) {
                        if (whitePage == null) {
                            // The new white page goes after the source page, or just before an
                            // existing varnish page that lies further on. With source at 2 and
                            // varnish at 5, index becomes 4, so the new page is 5 and varnish
                            // moves to 6.
                            int index = page.Index;
                            if (oilPage != null && (int)oilPage.Index > index) index = (int)oilPage.Index - 1;
                            document.InsertPagesEx(1, false, index, (double)page.SizeWidth, (double)page.SizeHeight); mutation.Changed = true;
                            // InsertPagesEx is called with false here, and the new page is then
                            // read back at index + 1.
                            whitePage = document.Pages.Item(index + 1);
                            whitePage.Name = "白墨";
                        }
                        string content = settings.WhiteKnockout ? "漏银" : "垫白";
                        ImportPlate(dynamicApplication, whitePage, whitePlate, "M", content, mutation, settings, stacking);
                        labels.Add("白墨页 · " + content + " M" + (settings.WhiteKnockout ? 0 : settings.WhiteInkPercent));
                    }
                    if (settings.Varnish) {
                        if (oilPage == null) {
                            // A new varnish page is placed directly after the white page if there
                            // is one, otherwise after the source page.
                            int index = whitePage != null ? (int)whitePage.Index : (int)page.Index;
                            document.InsertPagesEx(1, false, index, (double)page.SizeWidth, (double)page.SizeHeight); mutation.Changed = true;
                            oilPage = document.Pages.Item(index + 1);
                            oilPage.Name = "纳米油";
                        }
                        // A page found under the alternative name is renamed, and this counts as a
                        // change to undo on failure.
                        if ((string)oilPage.Name == "逆向油") { oilPage.Name = "纳米油"; mutation.Changed = true; }
                        string content = settings.VarnishKnockout ? "光油" : "过砂";
                        ImportPlate(dynamicApplication, oilPage, varnishPlate, "C", content, mutation, settings, stacking);
                        labels.Add("纳米油页 · " + content);
                    }
                    if (settings.ProcessPlateName != null) {
                        if (processPage == null) {
                            // A new process page is appended after the last page.
                            int index = document.Pages.Count;
                            document.InsertPagesEx(1, false, index,
                                (double)page.SizeWidth, (double)page.SizeHeight);
                            mutation.Changed = true;
                            processPage = document.Pages.Item(index + 1);
                            processPage.Name = settings.ProcessPlateName;
                        }
                        ImportPlate(dynamicApplication, processPage, processPlate, "K", settings.ProcessPlateName, mutation, settings, stacking);
                        labels.Add(settings.ProcessPlateName + "页");
                    }
                    settings.Checkpoint(95, "检查生成结果");
                    restoreViewedPage();
                    document.EndCommandGroup(); groupStarted = false;
                    // ReplaceCategory takes precedence over UpdateExisting when the closing phrase
                    // is chosen.
                    return "已生成到 " + string.Join("；", labels) + (settings.ReplaceCategory ? "；已重建本分类的插件版。" : (settings.UpdateExisting ? "；已更新同对象的版。" : "；已额外追加一份。"));
                } catch { if (groupStarted) { document.EndCommandGroup(); groupStarted = false; } if (mutation.Changed) { document.Undo(1); } restoreViewedPage(); throw; }
                finally {
                    // Temporary plate files are deleted on success and on failure; deletion errors
                    // are ignored.
                    foreach (var file in created) { try { File.Delete(file.Path); } catch { } }
                    // The nested finally restores Optimization even if restoring EventsEnabled
                    // throws.
                    try { dynamicApplication.EventsEnabled = originalEvents; } finally { dynamicApplication.Optimization = originalOptimization; }
                    // Redrawing is best effort, and its errors never replace the result or the
                    // original exception.
                    try { document.ActiveWindow.Refresh(); } catch { }
                    try { dynamicApplication.CorelScript.RedrawScreen(); } catch { }
                }
            }
        }
    }
}
