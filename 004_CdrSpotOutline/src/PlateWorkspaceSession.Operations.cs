/*
 * Runs the workbench's preview and generation steps against the CorelDRAW session held in `app`.
 * `Capture` records the current or pinned selection as `raster` with its `guard`, and every later
 * render, pick or generation checks that guard first. Renders try a vector resource first and fall
 * back to a bitmap, storing each result in `PreviewResources` along with its size, `view` and
 * `renderer`. `Pick` and `MarkPick` turn a click on the source preview into a bitmap selection or
 * a colour sample, which `Generate` passes to `PlateService` together with the parsed request.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace CdrSpotOutline
{
    internal sealed partial class PlateWorkspaceSession : IDisposable
    {
        void ClearOverlay()
        {
            // A fresh empty map and array are assigned rather than cleared, so nothing else that
            // still holds the previous overlay data sees it change.
            this.overlayImages = new Dictionary<string, string>();
            this.overlayPages = new int[0];
            this.overlayWidth = this.overlayHeight = 0;
        }

        void ResetPick()
        {
            this.picked = null;
            this.color = null;
            this.markers = new List<double[]>();
            // Setting `picked` and `color` back to null means generation covers the whole captured
            // selection, which is what this default scope label describes.
            this.scope = "范围：当前选区全部对象";
        }

        void ClearCapture()
        {
            // The guard and raster are disposed here, so any caller that still needs the old
            // raster's page or selection must use it before this call, as `Capture` does.
            this.guard?.Dispose(); this.guard = null;
            this.raster?.Dispose(); this.raster = null;
            // `Pick` builds the picker lazily from `raster.Selection`, so dropping it here forces
            // a new one for the next capture.
            this.picker = null;
            this.ResetPick();
            this.inspectionPage = null;
            this.sourceImage = this.plateImage = null;
            this.sourceWidth = this.sourceHeight = this.plateWidth = this.plateHeight = 0;
            this.previewNote = ""; this.view = "original";
            this.PreviewResources.Clear();
            this.ClearOverlay();
            // -1 is the value held while nothing is captured; `Capture` replaces it with the
            // watch's current selection revision.
            this.selectionRevision = -1;
        }

        void Capture(bool usePinned = true)
        {
            dynamic corel = this.app;
            dynamic restoreDoc = null, restoreSel = null;
            try
            {
                // With a pinned range, the pinned page and selection are reactivated so that the
                // metadata capture reads them instead of whatever the user has selected now.
                if (usePinned && this.pinned && this.raster != null)
                {
                    // This check and the reads of `raster` must run before `ClearCapture`, which
                    // disposes the raster and sets it to null.
                    if (!Equals(corel.ActiveDocument, this.raster.Document))
                        throw new InvalidOperationException("请切回来源文件或取消固定范围。");
                    // The user's current page and selection are saved so the finally block can put
                    // them back after the pinned range has been read.
                    restoreDoc = corel.ActiveDocument.ActivePage;
                    restoreSel = corel.ActiveSelectionRange;
                    ((dynamic)this.raster.Page).Activate();
                    ((dynamic)this.raster.Selection).CreateSelection();
                }
                // Earlier state is dropped even when the capture below throws, so a failed capture
                // leaves the session empty rather than holding a stale selection.
                this.ClearCapture();
                // The guard comes first, so a guard that fails leaves no capture.
                var captured = PlateRaster.CaptureMetadata(this.app);
                this.guard = new PlateCaptureGuard(captured);
                this.raster = captured;
                this.capturedKinds = PlateSelection.Kinds(this.raster.Selection);
                this.selectionRevision = this.watch.SelectionRevision;
                // The source preview is drawn only when the canvas is already showing, and the
                // vector path is tried first.
                if (this.WorkbenchCanvas) this.RenderSource(false);
                this.SetStatus("已读取选区，可以按选择模式选择对象并生成分版。", false);
            }
            finally
            {
                // This runs only in the pinned case, because that is the only case that sets
                // `restoreDoc`, and it runs even when capture failed.
                if (restoreDoc != null)
                {
                    restoreDoc.Activate();
                    restoreSel.CreateSelection();
                }
            }
        }

        string PixelResource(string key, System.Windows.Media.Imaging.BitmapSource image)
        {
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            // The PNG bytes are written through the callback, and the reference that
            // `PreviewResources.Save` returns is used as the image value for the view.
            return this.PreviewResources.Save(key, "png", stream => encoder.Save(stream));
        }

        void RenderSource(bool pixels)
        {
            if (this.raster == null) throw new InvalidOperationException("请先读取原稿选区。");
            this.guard.Validate(this.app);
            // The frame is placed relative to the page's left and bottom edges, so it is in page
            // coordinates rather than document coordinates.
            var frame = new PlatePreviewFrame
            {
                X = this.raster.X - this.raster.PageLeft,
                Y = this.raster.Y - this.raster.PageBottom,
                Width = this.raster.Width,
                Height = this.raster.Height
            };
            if (frame.Width <= 0 || frame.Height <= 0) throw new InvalidOperationException("选区没有可预览的面积。");
            string failed = null;
            if (!pixels)
            {
                try
                {
                    this.sourceImage = PlateVectorPreview.RenderResource(this.app, this.raster.Document,
                        this.raster.Page, frame, this.raster.Selection, this.PreviewResources, "source");
                    // A vector preview gets a nominal width of 1000 with the height matched to the
                    // frame's aspect ratio; for a 200 by 100 frame that gives 1000 by 500, and the
                    // height never drops below 1.
                    this.sourceWidth = 1000;
                    this.sourceHeight = Math.Max(1, (int)Math.Round(1000d * frame.Height / frame.Width));
                    this.renderer = "vector";
                    this.previewNote = "文字与曲线按矢量显示，图片保留原像素清晰度。";
                }
                catch (Exception ex) { failed = ex.Message; }
            }
            if (pixels || failed != null)
            {
                // In the pixel path, 4096 is the limit the note describes for the longest edge.
                var bitmap = PlatePreview.Render(this.app, this.raster.Document, this.raster.Page, frame, 4096,
                    this.raster.Selection);
                this.sourceImage = this.PixelResource("source", bitmap);
                this.sourceWidth = bitmap.PixelWidth;
                this.sourceHeight = bitmap.PixelHeight;
                this.renderer = "raster";
                this.previewNote = "CorelDRAW 原稿选区 · 像素预览最长边 4096 px。" + (failed == null ? "" : " " + failed);
            }
        }

        void RenderView(string requested, bool pixels)
        {
            if (requested == "overlay")
            {
                // An empty page list is passed as null so that `RenderOverlay` picks its default
                // pair of pages.
                this.RenderOverlay(this.overlayPages.Length == 0 ? null : this.overlayPages, pixels);
                return;
            }
            if (requested == "original")
            {
                this.RenderSource(pixels);
                this.view = "original";
                this.SetStatus(this.previewNote, false);
                return;
            }
            // Any value other than overlay, original or plate is rejected with the same message as
            // a missing capture.
            if (requested != "plate" || this.raster == null) throw new InvalidOperationException("请先读取原稿选区。");
            this.guard.Validate(this.app);
            // A page already being inspected is reused; otherwise the page whose name matches the
            // last generation target is looked up.
            var page = this.inspectionPage ?? PlatePreview.FindPage(this.raster.Document, this.target);
            if (page == null) throw new InvalidOperationException("请先生成对应版页。");
            var frame = PlatePreview.CreateFrame(this.raster.Page, page);
            bool done = false;
            if (!pixels)
            {
                try
                {
                    this.plateImage = PlateVectorPreview.RenderResource(this.app, this.raster.Document, page, frame,
                        null, this.PreviewResources, "plate");
                    this.plateWidth = 1000;
                    this.plateHeight = Math.Max(1, (int)Math.Round(1000d * frame.Height / frame.Width));
                    done = true;
                }
                catch { }
            }
            if (!done)
            {
                var bitmap = PlatePreview.Render(this.app, this.raster.Document, page, frame, pixels ? 3600 : 1200);
                this.plateImage = this.PixelResource("plate", bitmap);
                this.plateWidth = bitmap.PixelWidth;
                this.plateHeight = bitmap.PixelHeight;
            }
            this.inspectionPage = page;
            this.view = "plate";
            this.renderer = done ? "vector" : "raster";
            this.SetStatus("已按页面坐标显示生成结果。", false);
        }

        void RenderOverlay(int[] indices, bool pixels)
        {
            this.WorkbenchCanvas = true;
            // The canvas flag is set and the view refreshed before `document` and `pageObjects`
            // are checked.
            this.Refresh(true);
            if (this.document == null || this.pageObjects.Count == 0)
                throw new InvalidOperationException("请打开包含绘图页面的文件。");
            if (indices == null)
            {
                // The default first page is the captured source page, or the active page when
                // nothing is captured.
                int first = this.raster == null
                    ? (int)((dynamic)this.document).ActivePage.Index
                    : (int)((dynamic)this.raster.Page).Index;
                int second = this.inspectionPage == null ? 0 : (int)((dynamic)this.inspectionPage).Index;
                // If no other page is being inspected, the lowest-numbered page other than the
                // first is used. With three pages and the source on page 2, that gives {1, 2}.
                // With a single page, `FirstOrDefault` returns 0, which the filter then drops,
                // leaving only {first}.
                if (second == 0 || second == first)
                    second = Enumerable.Range(1, this.pageObjects.Count).FirstOrDefault(i => i != first);
                indices = new[] { first, second }.Where(i => i > 0).Distinct().OrderBy(i => i).ToArray();
            }
            // Indices are 1-based page numbers and are checked against the page count before any
            // rendering starts.
            if (indices.Length == 0 || indices.Any(i => i < 1 || i > this.pageObjects.Count))
                throw new ArgumentException("请勾选有效的叠加页面。");
            this.WorkbenchRunning = true;
            this.cancelled = false;
            this.Generation.Begin();
            this.HostEnabled?.Invoke(false);
            try
            {
                this.Progress(5, "正在准备页面叠加…");
                this.CheckCancelled();
                // `pageObjects` is indexed from 0, so each 1-based page number is reduced by one.
                var pages = indices.Select(i => this.pageObjects[i - 1]).ToArray();
                var frame = PlatePreview.CreateFrame(pages);
                var images = new Dictionary<string, string>();
                bool vector = !pixels;
                for (int i = 0; i < pages.Length; i++)
                {
                    // Integer division spreads the progress from 10 toward 95; for three pages the
                    // steps are 10, 38 and 66.
                    this.Progress(10 + i * 85 / pages.Length, "正在加载页面 · " + (i + 1) + " / " + pages.Length);
                    this.CheckCancelled();
                    string image = null;
                    string key = "overlay-" + indices[i].ToString(CultureInfo.InvariantCulture);
                    if (!pixels)
                    {
                        try
                        {
                            image = PlateVectorPreview.RenderResource(this.app, this.document, pages[i], frame,
                                null, this.PreviewResources, key);
                        }
                        catch { vector = false; }
                    }
                    if (image == null)
                    {
                        image = this.PixelResource(key,
                            PlatePreview.Render(this.app, this.document, pages[i], frame, pixels ? 3600 : 1200));
                    }
                    // Images are keyed by the page number as invariant-culture text, which matches
                    // the number used in the resource key.
                    images.Add(indices[i].ToString(CultureInfo.InvariantCulture), image);
                }
                // The overlay state is replaced only after this last cancellation check, so a
                // cancelled load keeps the overlay that was shown before.
                this.CheckCancelled();
                this.overlayImages = images;
                this.overlayPages = indices;
                // The longest edge is scaled to 1000, or to 3600 for pixels; for example, a 400 by
                // 200 frame without pixels gives a scale of 2.5 and a size of 1000 by 500.
                double scale = (pixels ? 3600 : 1000) / Math.Max(frame.Width, frame.Height);
                this.overlayWidth = Math.Max(1, (int)Math.Round(frame.Width * scale));
                this.overlayHeight = Math.Max(1, (int)Math.Round(frame.Height * scale));
                this.view = "overlay";
                this.renderer = vector ? "vector" : "raster";
                this.SetStatus("已加载 " + indices.Length + " 个页面 · 按页面原点与实际比例叠加", false);
            }
            finally
            {
                this.WorkbenchRunning = false;
                this.HostEnabled?.Invoke(true);
            }
        }

        void MarkPick(PlateBitmapSelection selection)
        {
            this.picked = selection;
            this.color = null;
            this.scope = selection.Label;
            double x, y, width, height;
            selection.GetVisibleBounds(out x, out y, out width, out height);
            // Bounds are normalized to the captured area, and Y is flipped because world Y grows
            // upward while the preview grows downward. With a raster at 0,0 of size 100 and bounds
            // at 10,70 of size 20, the marker becomes [0.1, 0.1, 0.2, 0.2].
            this.markers = new List<double[]> {
                new[] { (x - this.raster.X) / this.raster.Width,
                    (this.raster.Y + this.raster.Height - y - height) / this.raster.Height,
                    width / this.raster.Width, height / this.raster.Height }
            };
            this.SetStatus(selection.Label + " · 点击分类生成所选范围。", false);
        }

        void Pick(double x, double y)
        {
            if (this.view != "original" || this.raster == null)
                throw new InvalidOperationException("请在原稿选区预览中选择对象。");
            if (this.pickMode == "all") { this.ResetPick(); return; }
            // Clicks that are NaN or fall outside the 0 to 1 preview box are ignored without an
            // error.
            if (double.IsNaN(x) || double.IsNaN(y) || x < 0 || y < 0 || x > 1 || y > 1) return;
            this.guard.Validate(this.app);
            if (this.picker == null) this.picker = new PlatePreviewPicker(this.raster.Selection);
            PlateBitmapSelection selection;
            PlateColorSample sample = null;
            double worldX = this.raster.X + x * this.raster.Width;
            // The normalized Y runs from the top of the preview, so it is inverted before being
            // mapped into world coordinates.
            double worldY = this.raster.Y + (1 - y) * this.raster.Height;
            // Group mode asks only for a selection; any other mode may return either a selection
            // or a colour sample, and passes true only for object mode.
            if (this.pickMode == "group") this.picker.PickGroup(worldX, worldY, out selection);
            else this.picker.Pick(worldX, worldY, out selection, out sample,
                this.pickMode == "object");
            // A returned selection takes priority over any colour sample, which is then ignored.
            if (selection != null)
            {
                this.MarkPick(selection);
                return;
            }
            if (sample == null) throw new InvalidOperationException("请点击选区中的位图、矢量填充或轮廓。");
            this.color = sample;
            this.picked = null;
            // Every vector that matches the sampled colour gets its own normalized marker, flipped
            // in Y the same way as in `MarkPick`.
            this.markers = this.picker.MatchingBounds(sample).Select(b => new[] {
                (b[0] - this.raster.X) / this.raster.Width,
                (this.raster.Y + this.raster.Height - b[1] - b[3]) / this.raster.Height,
                b[2] / this.raster.Width, b[3] / this.raster.Height }).ToList();
            this.scope = "同色矢量 " + this.markers.Count + " 个 · " + sample.Label;
            this.SetStatus("已选择同色区域，点击分类生成。", false);
        }

        void Generate(IDictionary<string, object> args)
        {
            var request = PlateGenerationRequest.Parse(args);
            string spot = Convert.ToString(args["category"], CultureInfo.InvariantCulture);
            // The workbench's `canGenerate` flag is checked before generation begins, so a refused
            // request records no outcome.
            if (!(bool)this.WorkbenchState()["canGenerate"])
                throw new InvalidOperationException("请在原稿页选择对象，或重新读取选区。");
            this.Generation.Begin();
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // When nothing is captured, the live selection is read without using the pinned
                // range.
                if (this.raster == null) this.Capture(false);
                this.guard.Validate(this.app);
                PlateSettings parsed = request.Create(spot, this.EdgeEnabled);
                this.WorkbenchRunning = true;
                this.cancelled = false;
                this.HostEnabled?.Invoke(false);
                parsed.Raster = this.raster;
                parsed.SourceGuard = this.guard;
                parsed.ColorSample = this.color;
                parsed.BitmapSelection = this.picked;
                parsed.Progress = this.Progress;
                parsed.IsCancellationRequested = () => this.cancelled;
                // The target page name depends on the request: white ink and varnish have fixed
                // names, and any other request uses the process plate name. `RenderView` later
                // looks up this name.
                this.target = parsed.White ? "白墨" : parsed.Varnish ? "纳米油" : parsed.ProcessPlateName;
                var result = PlateService.Generate(this.app, parsed);
                this.inspectionPage = PlatePreview.FindPage(this.raster.Document, this.target);
                this.lastDocument = this.raster.Document;
                // The guard's revision and the document are recorded after generation, so they
                // describe the document state that includes the new plates.
                this.lastUndoRevision = this.guard.Revision;
                this.WorkbenchWriteMode = "update";
                this.Generation.Finish(PlateGenerationOutcome.Succeeded, result);
                this.SetStatus(result, false);
                this.timing = "本次生成 " + stopwatch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " 秒";
                this.ClearOverlay();
                // Previews from before generation are dropped and the view returns to the
                // original; the source image is redrawn only if the canvas is showing and no
                // source image exists.
                this.plateImage = null; this.view = "original";
                if (this.WorkbenchCanvas && this.sourceImage == null)
                {
                    try { this.RenderSource(false); }
                    catch (Exception ex) { this.SetStatus(result + "；原稿预览未能刷新：" + ex.Message, true); }
                }
                // The renderer is worked out again from the source resource's extension, because
                // the fallback render above may not have run.
                this.renderer = this.sourceImage != null && this.sourceImage.EndsWith(".svg",
                    StringComparison.Ordinal) ? "vector" : "raster";
            }
            catch (OperationCanceledException ex)
            {
                this.Generation.Finish(PlateGenerationOutcome.Cancelled, ex.Message);
                this.SetStatus(ex.Message, false);
            }
            catch (Exception ex)
            {
                this.Generation.Finish(PlateGenerationOutcome.Failed, ex.Message);
                // An out-of-memory failure is given a fixed message asking the user to use a
                // smaller image range, while other failures show their own message.
                this.SetStatus(ex is OutOfMemoryException
                    ? "处理图片时可用内存不足，请减少图片范围后重试。" : ex.Message, true);
            }
            finally
            {
                // These steps run on every outcome, including a failed guard check that happens
                // before `WorkbenchRunning` is set.
                this.WorkbenchRunning = false;
                this.HostEnabled?.Invoke(true);
                this.watch.Invalidate();
                // A refresh failure is appended to the outcome message that `Generation` recorded,
                // rather than replacing it.
                try { this.Refresh(true); }
                catch (Exception ex)
                { this.SetStatus(this.Generation.Message + "；界面刷新失败：" + ex.Message, true); }
            }
        }
    }
}
