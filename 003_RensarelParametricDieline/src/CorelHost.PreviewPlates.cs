/*
 * Renders the dieline artwork and each selected finishing page of a CorelDRAW document into CMYK
 * raster planes for a 3D preview. CapturePreviewPlates checks that the request still matches the
 * prepared preview context and groups the roles by page. Each page not already cached is exported
 * from a throwaway duplicate document, clipped to the dieline window. The helpers below locate the
 * registered dieline on a page, hide helper shapes, decode the exported TIFF into coverage bytes
 * and hash the results. Cache entries are written only after the source document is re-verified
 * unchanged once capture ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rensarel.ParametricDieline {
    #region CorelHost
    public sealed partial class CorelHost : global::ParametricDieline.IPreparedDocumentHost {
        #region CorelHostLogic
        /// <summary>
        /// Returns the artwork PNG, its interleaved CMYK bytes and one coverage plate per finishing
        /// role. args[2] is the JSON role-to-source map, args[3] the snapshot id and args[4] an
        /// optional quality name that defaults to "high".
        /// </summary>
        PreviewPlateResult CapturePreviewPlates(Corel.Interop.VGCore.Document source, Corel.Interop.VGCore.Shape root, Dictionary<string, object> model, string token, Preview3DPlacement placement, object[] args) {
            var context = previewPlateContext;
            // Rejects the request unless it still refers to the same document, dieline instance,
            // geometry hash, placement and snapshot as the stored previewPlateContext.
            Need(context != null && PreviewComIdentity.Same(context.Document, source) && context.InstanceToken == token && context.GeometryHash == Convert.ToString(model["geometryHash"]) && placement.Equivalent(context.Placement) && args.Length > 3 && Convert.ToString(args[3]) == context.SnapshotId, "工艺页来源已变化，请先刷新刀版再选择工艺页。");
            // Sources map a role to a source id, and only ids starting with "page:" are captured
            // below; other values are ignored.
            var sources = PreviewFinishSources(Obj(Json.DeserializeObject(Convert.ToString(args[2]))));
            var bounds = Arr(model["bounds"]).Select(N).ToArray();
            double width = bounds[2] - bounds[0], height = bounds[3] - bounds[1];
            // CaptureGrid returns [dpi, plane width, plane height] in pixels for the dieline's
            // millimetre size.
            var captureGrid = Preview3DTransport.CaptureGrid(width, height, args.Length > 4 ? Convert.ToString(args[4]) : "high");
            int pixels = captureGrid[0], planeWidth = captureGrid[1], planeHeight = captureGrid[2];
            // Each distinct source page costs one byte per plane pixel, so three pages on a
            // 4096×4096 grid use 3 × 16,777,216 bytes and pass, while nine pages would exceed
            // 134,217,728.
            Need(sources.Values.Where(value => value.StartsWith("page:", StringComparison.Ordinal)).Distinct().Count() * (long)planeWidth * planeHeight <= 134217728L, "工艺页超过 128 MiB 覆盖网格预算，请使用快速清晰度或减少独立工艺页。");
            // The artwork role always comes from the dieline's own page and placement; finishing
            // roles are added to the same three dictionaries under their role name.
            var exportPages = new Dictionary<string, Corel.Interop.VGCore.Page> { ["artwork"] = root.Page };
            var pagePlacements = new Dictionary<string, Preview3DPlacement> { ["artwork"] = placement };
            var captureRoots = new Dictionary<string, Corel.Interop.VGCore.Shape> { ["artwork"] = root };
            var roles = new Dictionary<string, string>();
            foreach (var entry in sources) {
                var role = entry.Key; var sourceId = entry.Value;
                if (!sourceId.StartsWith("page:", StringComparison.Ordinal)) continue;
                // Substring(5) strips the "page:" prefix, so "page:abc" looks up context page
                // "abc".
                var sourcePageId = sourceId.Substring(5); Need(context.Pages.ContainsKey(sourcePageId), "工艺页已删除或来源已变化，请重新选择。");
                var sourcePage = context.Pages[sourcePageId]; Need(source.Pages.Cast<Corel.Interop.VGCore.Page>().Any(candidate => PreviewComIdentity.Same(candidate, sourcePage)), "工艺页已删除，请重新选择。");
                // Each finishing page must carry its own registered dieline, whose placement maps
                // model millimetres onto that page.
                var registration = RegisteredPreviewPage(sourcePage, context.GeometryHash);
                var sourceRoot = registration.Root; var sourcePlacement = registration.Placement;
                exportPages.Add(role, sourcePage); roles.Add(role, sourcePageId); pagePlacements.Add(role, sourcePlacement); captureRoots.Add(role, sourceRoot);
            }
            // White ink and reverse sand may each be absent, but when both are chosen they must
            // name different pages.
            Need(!roles.ContainsKey("white") || !roles.ContainsKey("sand") || roles["white"] != roles["sand"], "白墨和逆向磨砂需要分别选择对应的工艺页。");
            // Active page, selection, layer and drawing origin are saved so the finally block can
            // restore the user's view after working in the duplicate.
            var originalPage = source.ActivePage; var originalSelection = App.ActiveSelectionRange; var originalLayer = source.ActiveLayer;
            double originalOriginX = source.DrawingOriginX, originalOriginY = source.DrawingOriginY;
            previewPageCache.Attach(source);
            // The cache is used only while it is listening for document events; otherwise it is
            // invalidated so stale captures cannot be returned. The revision is read now and
            // compared after capture.
            bool useCache = previewPageCache.Listening && App.EventsEnabled;
            if (!useCache) previewPageCache.Invalidate(0);
            int documentRevision = previewPageCache.Revision;
            // Both temporary exports get random names under TempRoot and are deleted in the
            // innermost finally, even if closing the duplicate or restoring the selection throws.
            var result = new PreviewPlateResult(); Corel.Interop.VGCore.Document captureDocument = null; var captureArtwork = Path.Combine(TempRoot, Guid.NewGuid().ToString("N") + ".png"); var captureTif = Path.Combine(TempRoot, Guid.NewGuid().ToString("N") + ".tif");
            var captures = new System.Collections.Generic.List<Tuple<string, int, Preview3DPageCache.Capture>>(); bool reusableCaptureObjects = false;
            try {
                // Roles that share a page index share one export, so artwork and a finishing role
                // drawn on the same page are captured only once.
                foreach (var group in exportPages.GroupBy(pair => pair.Value.Index)) {
                    var first = group.First(); var includeArtwork = group.Any(item => item.Key == "artwork");
                    var capturePlacement = pagePlacements[first.Key];
                    var window = capturePlacement.Window(bounds);
                    // One export can serve only one registration, so every role on a shared page
                    // must have an equivalent placement.
                    Need(group.All(item => capturePlacement.Equivalent(pagePlacements[item.Key])), "同一页面的工艺套准不一致。");
                    // The key covers every input that changes the pixels: page, dieline root,
                    // geometry, bounds, placement, dpi and whether an RGB artwork export is
                    // included.
                    var cacheKey = Json.Serialize(new { page = first.Value.Index, root = captureRoots[first.Key].StaticID, geometry = context.GeometryHash, bounds, placement = capturePlacement.Values, dpi = pixels, artworkPage = includeArtwork });
                    var cached = useCache ? previewPageCache.Get(cacheKey) : null;
                    if (cached != null) result.ReusedPages++;
                    else {
                        // Candidates on a master layer are changed by the previous capture
                        // (unlocked, moved into a PowerClip), and master layers appear on every
                        // page, so the next page needs a fresh duplicate.
                        if (reusableCaptureObjects && captureDocument != null) { captureDocument.Dirty = false; captureDocument.Close(); captureDocument = null; }
                        if (captureDocument == null) {
                            // All edits happen in a duplicate, and the page-count check guards the
                            // index lookup below.
                            captureDocument = source.Duplicate(); captureDocument.Unit = Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
                            Need(!PreviewComIdentity.Same(captureDocument, source) && captureDocument.Pages.Count == source.Pages.Count, "工艺版工作副本文档不完整。");
                        }
                        captureDocument.Activate(); Need(PreviewComIdentity.Same(App.ActiveDocument, captureDocument), "预览工作副本文档未激活，请重新渲染。");
                        double originX = bounds[0], originY = bounds[1];
                        // Pages are matched by index, so the name and shape-count check confirms
                        // the duplicate page mirrors the source page.
                        var page = captureDocument.Pages[first.Value.Index]; Need(page.Name == first.Value.Name && page.Shapes.Count == first.Value.Shapes.Count, "工艺版工作副本页面不完整。"); page.Activate();
                        // The source's original drawing origin is copied so coordinates in the
                        // duplicate mean the same as in the source.
                        captureDocument.DrawingOriginX = originalOriginX; captureDocument.DrawingOriginY = originalOriginY;
                        var layer = page.CreateLayer("Preview " + first.Key);
                        // The window rectangle has a CMYK 0,0,0,0 fill and no outline, so areas
                        // with no artwork export as zero ink.
                        var windowShape = layer.CreateRectangle2(originX, originY, width, height, 0, 0, 0, 0); windowShape.Fill.ApplyUniformFill(App.CreateCMYKColor(0, 0, 0, 0)); windowShape.Outline.SetNoOutline();
                        // Keeps visible, non-guideline shapes whose bounding box overlaps the
                        // placement window given as [x, y, width, height], excluding the new
                        // preview layer.
                        var candidates = page.Shapes.Cast<Corel.Interop.VGCore.Shape>().Where(shape => shape.Layer.Name != layer.Name && shape.Visible && shape.Layer.Visible && shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrGuidelineShape && shape.RightX > window[0] && shape.LeftX < window[0] + window[2] && shape.TopY > window[1] && shape.BottomY < window[1] + window[3]).ToArray();
                        reusableCaptureObjects = candidates.Any(shape => shape.Layer.Master);
                        // Candidates are walked last-to-first; any shape PreparePreviewArtwork
                        // rejects stays outside the PowerClip and so is missing from the selection
                        // export.
                        foreach (var artworkShape in candidates.Reverse()) {
                            artworkShape.Layer.Editable = true; artworkShape.Locked = false; if (!PreparePreviewArtwork(artworkShape)) continue;
                            NormalizePreviewShape(artworkShape, capturePlacement); artworkShape.AddToPowerClip(windowShape, Corel.Interop.VGCore.cdrTriState.cdrFalse);
                        }
                        // The exports use cdrSelection, so only the window rectangle and its
                        // PowerClip contents are rendered.
                        windowShape.CreateSelection();
                        string preview = null;
                        // The PNG is read back into a data URI; PreviewArtworkDigest later hashes
                        // the same bytes by decoding that URI.
                        if (includeArtwork) { captureDocument.ExportBitmap(captureArtwork, Corel.Interop.VGCore.cdrFilter.cdrPNG, Corel.Interop.VGCore.cdrExportRange.cdrSelection, Corel.Interop.VGCore.cdrImageType.cdrRGBColorImage, planeWidth, planeHeight, pixels, pixels, Corel.Interop.VGCore.cdrAntiAliasingType.cdrNormalAntiAliasing, false, false, false, false, Corel.Interop.VGCore.cdrCompressionType.cdrCompressionNone, App.CreateStructPaletteOptions(), App.CreateRect(originX, originY, width, height)).Finish(); preview = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(captureArtwork)); }
                        captureDocument.ExportBitmap(captureTif, Corel.Interop.VGCore.cdrFilter.cdrTIFF, Corel.Interop.VGCore.cdrExportRange.cdrSelection, Corel.Interop.VGCore.cdrImageType.cdrCMYKColorImage, planeWidth, planeHeight, pixels, pixels, Corel.Interop.VGCore.cdrAntiAliasingType.cdrNormalAntiAliasing, false, false, false, false, Corel.Interop.VGCore.cdrCompressionType.cdrCompressionNone, App.CreateStructPaletteOptions(), App.CreateRect(originX, originY, width, height)).Finish();
                        // Channel 5 keeps all four CMYK bytes when the artwork is included;
                        // channel 4 returns per-pixel maximum coverage for a plate-only page.
                        var channelPixels = ReadPreviewPlate(captureTif, includeArtwork ? 5 : 4, planeWidth, planeHeight);
                        // For an artwork page the coverage plate is derived from the already-read
                        // CMYK bytes, so the TIFF is decoded only once.
                        var coveragePixels = includeArtwork ? PreviewMaximumCoverage(channelPixels) : channelPixels;
                        cached = new Preview3DPageCache.Capture { Artwork = preview, Coverage = Preview3DTransport.EncodeCoverage(coveragePixels), CoverageHash = PreviewDigest(coveragePixels) };
                        if (includeArtwork) { cached.Cmyk = Preview3DTransport.EncodeCoverage(channelPixels); cached.CmykHash = PreviewDigest(channelPixels); }
                        layer.Delete();
                        result.CapturedPages++; captures.Add(Tuple.Create(cacheKey, first.Value.Index, cached));
                    }
                    // The artwork fields are filled only from a group containing the artwork role,
                    // whether it was captured now or came from the cache.
                    if (includeArtwork) { result.Artwork = cached.Artwork; result.ArtworkCmyk = new { encoding = cached.Cmyk.Encoding, data = cached.Cmyk.Data, sha256 = cached.CmykHash, width = planeWidth, height = planeHeight, channels = "CMYK", layout = "interleaved-u8", polarity = "0=no-ink;255=full-ink", artworkSha256 = PreviewArtworkDigest(cached.Artwork) }; }
                    // Every finishing role on this page receives the same coverage plate, labelled
                    // with its own page token and the placement transforms in document
                    // millimetres.
                    foreach (var page in group.Where(item => item.Key != "artwork")) result.Plates[page.Key] = new { encoding = cached.Coverage.Encoding, data = cached.Coverage.Data, sha256 = cached.CoverageHash, width = planeWidth, height = planeHeight, channel = "any-CMYK", pageToken = roles[page.Key], pageName = page.Value.Name, pageIndex = page.Value.Index, polarity = "0=no-ink;255=full-ink", registration = new { mode = "dieline-local-rigid", modelOriginDocumentMm = capturePlacement.Origin, modelToDocumentMm = capturePlacement.Values, documentToModelMm = capturePlacement.Inverse, captureBoundsDocumentMm = window } };
                }
            } finally { try { if (captureDocument != null) { captureDocument.Dirty = false; captureDocument.Close(); } } finally { try { source.Activate(); originalPage.Activate(); originalLayer.Activate(); originalSelection.CreateSelection(); } finally { foreach (var file in new[] { captureArtwork, captureTif }) { try { File.Delete(file); } catch (IOException) { } } } } }
            // After the duplicate is closed, the original page, instance token, geometry, every
            // registered placement and the cache revision must all be unchanged, or the whole
            // result is discarded.
            Need(source.Pages.Cast<Corel.Interop.VGCore.Page>().Any(page => PreviewComIdentity.Same(page, originalPage)), "采集期间原页面已变化，请刷新。");
            var current = Read(root); Need(current != null && InstanceKey(root, current) == token, "采集期间刀版实例已变化，请刷新。");
            Need(Preview3DModel.Fingerprint(Obj(current["geometry"])) == context.GeometryHash, "采集期间刀版几何已变化，请刷新。");
            foreach (var captureRoot in captureRoots) Need(pagePlacements[captureRoot.Key].Equivalent(RegisteredPreviewPlacement(captureRoot.Value, Obj(Read(captureRoot.Value)["geometry"]))), "工艺页刀版位置在采集期间已变化，请刷新。");
            // New captures enter the cache only after every check has passed, so a capture made
            // while the document was changing is never stored.
            Need(previewPageCache.Revision == documentRevision, "图稿在采集期间已变化，请重新渲染。"); if (useCache) foreach (var captured in captures) previewPageCache.Put(captured.Item1, captured.Item2, captured.Item3);
            return result;
        }
        /// <summary>
        /// Turns a model origin and [minX, minY, maxX, maxY] bounds into [x, y, width, height];
        /// origin (100, 50) with bounds (-10, -5, 90, 45) gives (90, 45, 100, 50).
        /// </summary>
        static double[] PreviewPlateWindow(double[] origin, double[] bounds) {
            if (origin == null || origin.Length != 2 || bounds == null || bounds.Length != 4 || origin.Concat(bounds).Any(double.IsNaN) || origin.Concat(bounds).Any(double.IsInfinity) || bounds[2] <= bounds[0] || bounds[3] <= bounds[1]) throw new InvalidDataException("工艺页刀版毫米范围无效，请刷新刀版。");
            var window = new[] { origin[0] + bounds[0], origin[1] + bounds[1], bounds[2] - bounds[0], bounds[3] - bounds[1] };
            // Finite inputs can still overflow, as 1e308 − (−1e308) becomes infinity, so the
            // result is checked again.
            if (window.Any(double.IsNaN) || window.Any(double.IsInfinity)) throw new InvalidDataException("工艺页刀版毫米范围无效，请刷新刀版。");
            return window;
        }
        /// <summary>
        /// Finds the single visible dieline on a page whose geometry fingerprint matches and which
        /// has visible painted cut, crease, V-groove or reference lines.
        /// </summary>
        Corel.Interop.VGCore.Shape PreviewPlateRoot(Corel.Interop.VGCore.Page page, string geometryHash) {
            var matches = new List<Corel.Interop.VGCore.Shape>();
            void Visit(Corel.Interop.VGCore.Shapes shapes) {
                foreach (Corel.Interop.VGCore.Shape shape in shapes) {
                    if (!shape.Visible || !shape.Layer.Visible) continue;
                    var payload = Read(shape);
                    if (payload != null) {
                        // Shapes carrying a payload are tested but not searched further; only
                        // plain groups are searched recursively.
                        if (Preview3DModel.Fingerprint(Obj(payload["geometry"])) == geometryHash && shape.Shapes.Cast<Corel.Interop.VGCore.Shape>().Any(child => PreviewProcessPaint(child))) matches.Add(shape);
                    } else if (shape.Type == Corel.Interop.VGCore.cdrShapeType.cdrGroupShape) Visit(shape.Shapes);
                }
            }
            Visit(page.Shapes);
            // Zero matches and several matches are separate errors, so the message can tell the
            // user to show one dieline or to hide the extras.
            Need(matches.Count > 0, "第 " + page.Index + " 页未找到与当前刀版几何相同、可见且有颜色的刀版，请显示一套对应刀版的刀线或压痕线。");
            Need(matches.Count == 1, "第 " + page.Index + " 页检测到 " + matches.Count + " 套可见且有颜色的对应刀版，请仅保留一套参与工艺定位。");
            return matches[0];
        }
        /// <summary>
        /// The process flag passes down through groups, and a helper tag resets it: cut, crease,
        /// vGroove and reference turn it on, any other tag turns it off.
        /// </summary>
        static bool PreviewProcessPaint(Corel.Interop.VGCore.Shape shape, bool process = false) {
            if (!shape.Visible) return false;
            if (shape.Properties.Exists("Rensarel.Helper", 0)) { var role = Convert.ToString(shape.Properties["Rensarel.Helper", 0]); process = role == "cut" || role == "crease" || role == "vGroove" || role == "reference"; }
            if (shape.Type == Corel.Interop.VGCore.cdrShapeType.cdrGroupShape) return shape.Shapes.Cast<Corel.Interop.VGCore.Shape>().Any(child => PreviewProcessPaint(child, process));
            // A leaf counts only under a process tag and only if it has a fill or an outline.
            return process && (shape.Fill.Type != Corel.Interop.VGCore.cdrFillType.cdrNoFill || shape.Outline.Type != Corel.Interop.VGCore.cdrOutlineType.cdrNoOutline);
        }
        /// <summary>
        /// Decides whether a shape's artwork may be rendered; it hides rejected children of groups
        /// in place, and only ever on the duplicate document.
        /// </summary>
        static bool PreparePreviewArtwork(Corel.Interop.VGCore.Shape shape, int depth = 0) {
            Need(depth < 64, "工艺页编组层级超过采集范围。");
            // Helper shapes other than "rigid-piece" are excluded from the rendered artwork.
            if (shape.Properties.Exists("Rensarel.Helper", 0) && Convert.ToString(shape.Properties["Rensarel.Helper", 0]) != "rigid-piece") return false;
            if (shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrGroupShape) return true;
            // Only visible children are visited, so a group with none left returns false and is
            // skipped by the caller.
            bool any = false; foreach (Corel.Interop.VGCore.Shape child in shape.Shapes) if (child.Visible) { if (PreparePreviewArtwork(child, depth + 1)) any = true; else child.Visible = false; }
            return any;
        }
        /// <summary>
        /// Every valid role reads channel 4, the maximum-coverage plane; any other role throws.
        /// </summary>
        static int PreviewPlateChannel(string role) {
            if (role == "white" || role == "sand" || role == "artwork" || role == "foil" || role == "emboss" || role == "uv") return 4;
            throw new InvalidDataException("工艺采集角色无效。");
        }
        /// <summary>
        /// Channels 0–3 select C, M, Y or K, 4 gives the maximum across them and 5 returns the raw
        /// interleaved bytes.
        /// </summary>
        static byte[] ReadPreviewPlate(string file, int channel, int width, int height) {
            if (channel < 0 || channel > 5) throw new InvalidDataException("四色采集通道无效。");
            // Each side may be at most 6144 pixels and the total at most 16,777,216, so the
            // checked four-byte buffer below stays within range.
            if (width < 1 || height < 1 || width > 6144 || height > 6144 || (long)width * height > 16777216) throw new InvalidDataException("工艺版像素网格超过采集预算。");
            byte[] cmyk;
            // The TIFF must be a single Cmyk32 frame of exactly the requested size, with its
            // colour profile ignored, or it is rejected.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (stream.Length > 134217728) throw new InvalidDataException("工艺版文件超过采集预算。"); var decoder = new System.Windows.Media.Imaging.TiffBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat | System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile, System.Windows.Media.Imaging.BitmapCacheOption.None); if (decoder.Frames.Count != 1) throw new InvalidDataException("工艺版必须包含单幅四色图像。"); var frame = decoder.Frames[0]; if (frame.PixelWidth != width || frame.PixelHeight != height || frame.Format != System.Windows.Media.PixelFormats.Cmyk32) throw new InvalidDataException("工艺版像素网格或四色格式与彩图不一致。"); cmyk = new byte[checked(width * height * 4)]; frame.CopyPixels(cmyk, checked(width * 4), 0); }
            if (channel == 5) return cmyk;
            if (channel == 4) return PreviewMaximumCoverage(cmyk);
            // Pixel i's channel c sits at i*4+c, so magenta (c = 1) of pixel 2 is byte 9.
            var result = new byte[checked(width * height)]; for (int i = 0; i < result.Length; i++) result[i] = cmyk[i * 4 + channel]; return result;
        }
        /// <summary>
        /// One byte per pixel holding the strongest ink; C,M,Y,K = 10,200,30,0 gives 200, and any
        /// trailing partial pixel is dropped.
        /// </summary>
        static byte[] PreviewMaximumCoverage(byte[] cmyk) { var result = new byte[cmyk.Length / 4]; for (int i = 0; i < result.Length; i++) { int offset = i * 4; result[i] = Math.Max(Math.Max(cmyk[offset], cmyk[offset + 1]), Math.Max(cmyk[offset + 2], cmyk[offset + 3])); } return result; }
        /// <summary>
        /// One bit per pixel, least significant bit first: ten pixels need two bytes, and ink on
        /// pixel 9 sets bit 1 of byte 1.
        /// </summary>
        static byte[] PackPreviewInk(byte[] pixels) { var result = new byte[(pixels.Length + 7) / 8]; for (int i = 0; i < pixels.Length; i++) if (pixels[i] != 0) result[i / 8] |= (byte)(1 << (i % 8)); return result; }
        /// <summary>
        /// Lowercase hex SHA-256 with 64 characters and no separators.
        /// </summary>
        static string PreviewDigest(byte[] bytes) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Hashes the decoded bytes after the data-URI comma; a string without a comma is decoded
        /// whole because IndexOf returns −1.
        /// </summary>
        static string PreviewArtworkDigest(string artwork) { return PreviewDigest(Convert.FromBase64String(artwork.Substring(artwork.IndexOf(',') + 1))); }
        #endregion
    }
    #endregion
}
