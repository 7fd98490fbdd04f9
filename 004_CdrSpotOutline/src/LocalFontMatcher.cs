/*
 * Matches text regions in an image against the fonts known to a font catalog and returns up to
 * three best-fitting faces with an estimated pixel size and width scale. MatchParagraphAsync turns
 * regions into samples, which are deskewed when needed, then takes a one-slot gate and runs Match
 * on a pool thread at lowered priority. Match loads the face list once and filters faces by
 * character coverage and family kind. It may narrow them further with the feature index, then
 * scores them on 32×24 ink grids made by Rasterize and compared with Similarity. Glyph renders at
 * 40 px are reused through a disk cache. The face list, feature index, failure flag and counters
 * live on the instance and persist between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CdrSpotOutline
{
    /// <summary>
    /// Instance state persists across matches: the face list is loaded once, retrieval can be
    /// switched off after a failure, and the glyph cache is trimmed after every call.
    /// </summary>
    public sealed class LocalFontMatcher : IDisposable
    {
        /// <summary>
        /// Admits one match at a time, because Match writes the shared fields and the glyph cache
        /// entries.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled by Dispose; every match links it into its own token so running and waiting
        /// matches stop.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Null means no family filter; lookups ignore case. It also decides RequiresInstallation
        /// on each result.
        /// </summary>
        private readonly HashSet<string> allowedFamilies;
        /// <summary>
        /// Null until LoadIndex runs on the first match, then reused by later ones.
        /// </summary>
        private List<Face> faces;
        private readonly ImageTextFontCatalog catalog;
        private readonly ImageTextFontGlyphCache glyphCache;
        private readonly bool useFeatureRetrieval;
        private readonly string featureEngineDirectory;
        /// <summary>
        /// Created in LoadIndex only when feature retrieval is enabled.
        /// </summary>
        private FontFeatureIndex featureIndex;
        /// <summary>
        /// Once set by a retrieval failure it stays set, so retrieval is skipped for every later
        /// match of this instance.
        /// </summary>
        private bool featureUnavailable = false;
        /// <summary>
        /// Reset at the start of each match and increased by RenderFace, so cache hits are not
        /// counted.
        /// </summary>
        internal int RenderCount { get; private set; }
        internal int RetrievalCandidateCount { get; private set; }
        internal string RetrievalNotice { get; private set; }

        /// <summary>
        /// The glyph cache defaults to a glyph-v3 folder under the FontIndex directory in
        /// Settings.DataDirectory.
        /// </summary>
        public LocalFontMatcher(IEnumerable<string> allowedFamilies = null,
            ImageTextFontCatalog catalog = null,
            string cacheDirectory = null,
            bool useFeatureRetrieval = true,
            string featureEngineDirectory = null)
        {
            this.allowedFamilies = allowedFamilies == null ? null
                : new HashSet<string>(allowedFamilies, StringComparer.OrdinalIgnoreCase);
            this.catalog = catalog;
            this.glyphCache = new ImageTextFontGlyphCache(cacheDirectory
                ?? Path.Combine(Settings.DataDirectory, "FontIndex", "glyph-v3"));
            this.useFeatureRetrieval = useFeatureRetrieval;
            this.featureEngineDirectory = featureEngineDirectory;
        }

        /// <summary>
        /// Single-region form; it delegates to the paragraph path with one region and no extra
        /// text.
        /// </summary>
        public Task<List<FontMatchCandidate>> MatchAsync(ImageTextSession session, ImageTextRegion region,
            CancellationToken token, IProgress<string> progress = null)
        {
            return MatchParagraphAsync(session, new[] { region }, token, progress);
        }

        /// <summary>
        /// An empty region list returns an empty list without taking the gate. Otherwise the call
        /// waits for any running match to finish before it starts its own.
        /// </summary>
        public async Task<List<FontMatchCandidate>> MatchParagraphAsync(ImageTextSession session,
            IEnumerable<ImageTextRegion> regions, CancellationToken token,
            IProgress<string> progress = null, string requiredText = null)
        {
            var paragraph = regions.ToArray();
            if (paragraph.Length == 0) return new List<FontMatchCandidate>();
            // Each region's Original and Text are both included, plus requiredText, so a candidate
            // face must cover the characters of every one of them.
            var required = string.Concat(paragraph.Select(r => r.Original + r.Text)) + requiredText;
            // Regions with at least four letters are preferred as samples; if none qualify, all
            // regions are used.
            var meaningful = paragraph.Where(r => ImageTextParagraphs.LetterCount(r) >= 4).ToArray();
            // The five regions with the most letters are taken, and they yield at most 15 samples.
            // A vertical region can give up to five per-character samples.
            var samples = (meaningful.Length > 0 ? meaningful : paragraph)
                .OrderByDescending(ImageTextParagraphs.LetterCount).Take(5)
                .SelectMany(r => CaptureSamples(session, r)).Take(15).ToArray();
            // The linked token fires on either caller cancellation or Dispose, and it replaces
            // token for everything below.
            using (var use = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token))
            {
                token = use.Token;
                // If cancelled while waiting, WaitAsync throws before the gate is entered, so the
                // finally that releases it is never reached.
                await gate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    // Pool threads are reused, so the lowered priority is restored in the finally
                    // block.
                    return await Task.Run(() => {
                        var thread = Thread.CurrentThread;
                        var previous = thread.Priority;
                        try
                        {
                            thread.Priority = ThreadPriority.BelowNormal;
                            RenderCount = 0;
                            return Match(samples, required, token, new FontLibraryProgress(progress));
                        }
                        finally
                        {
                            // Trimming runs after success, failure or cancellation alike.
                            glyphCache.Trim();
                            thread.Priority = previous;
                        }
                    }, token).ConfigureAwait(false);
                }
                finally { gate.Release(); }
            }
        }

        /// <summary>
        /// A horizontal region yields one captured sample. A vertical region yields up to five
        /// single-letter-or-digit words whose bounds are clipped to the region and stay at least
        /// 3×3 px. If none qualify, the region is cut into equal horizontal strips, one per
        /// character of its text. For example, height 100 and text "ABCD" give 25 px strips at tops
        /// 0, 25, 50 and 75. Empty text yields nothing.
        /// </summary>
        private static IEnumerable<Sample> CaptureSamples(ImageTextSession session, ImageTextRegion region)
        {
            if (!region.Vertical) { yield return Capture(session, region); yield break; }
            int count = 0;
            if (region.Words.Length == region.WordBounds.Length)
                for (int i = 0; i < region.Words.Length && count < 5; i++)
                {
                    var text = region.Words[i];
                    if (text.Length != 1 || !char.IsLetterOrDigit(text[0])) continue;
                    var bounds = region.WordBounds[i];
                    // Rect is a struct, so Intersect clips only this local copy.
                    bounds.Intersect(region.Bounds);
                    if (bounds.IsEmpty || bounds.Width < 3 || bounds.Height < 3) continue;
                    yield return new Sample { Image = session.Image, Bounds = bounds, Text = text, Words = new[] { text }, WordBounds = new[] { bounds } };
                    count++;
                }
            if (count == 0)
            {
                var text = region.Original ?? region.Text;
                for (int i = 0; i < Math.Min(5, text.Length); i++)
                    yield return new Sample { Image = session.Image, Bounds = new Rect(region.Bounds.Left, region.Bounds.Top + i * region.Bounds.Height / text.Length, region.Bounds.Width, region.Bounds.Height / text.Length), Text = text[i].ToString(), Words = Array.Empty<string>(), WordBounds = Array.Empty<Rect>() };
            }
        }

        /// <summary>
        /// Uses the same capture and deskew as matching, then rasterizes the capture against a
        /// background estimated from its colours.
        /// </summary>
        internal static FontRaster RasterizeRegion(ImageTextSession session, ImageTextRegion region)
        {
            var sample = Capture(session, region);
            return Rasterize(sample.Image, sample.Bounds);
        }

        /// <summary>
        /// The image is deskewed only when the angle exceeds 2 and a four-point polygon exists. The
        /// output is sized by edge lengths p0→p1 and p0→p3. For example, p0=(10,20) and p1=(110,20)
        /// give width 100. Word bounds are dropped because they refer to the unrotated image.
        /// </summary>
        private static Sample Capture(ImageTextSession session, ImageTextRegion region)
        {
            var text = region.Original ?? region.Text;
            var bounds = region.Bounds;
            var words = region.Words;
            var wordBounds = region.WordBounds;
            BitmapSource image = session.Image;

            if (Math.Abs(region.Angle) > 2 && region.Polygon?.Length == 4)
            {
                int w = Math.Max(1, (int)Math.Ceiling((region.Polygon[1] - region.Polygon[0]).Length));
                int h = Math.Max(1, (int)Math.Ceiling((region.Polygon[3] - region.Polygon[0]).Length));
                var drawing = new DrawingVisual();
                using (var dc = drawing.RenderOpen())
                {
                    // The last pushed transform applies first, so the image is shifted to put p0
                    // at the origin and then rotated by -Angle.
                    dc.PushTransform(new RotateTransform(-region.Angle));
                    dc.PushTransform(new TranslateTransform(-region.Polygon[0].X, -region.Polygon[0].Y));
                    dc.DrawImage(image, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
                    dc.Pop(); dc.Pop();
                }
                var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                target.Render(drawing); target.Freeze();
                image = target;
                bounds = new Rect(0, 0, w, h);
                words = Array.Empty<string>(); wordBounds = Array.Empty<Rect>();
            }
            return new Sample { Image = image, Bounds = bounds, Text = text, Words = words, WordBounds = wordBounds };
        }

        /// <summary>
        /// Runs its body only once per instance. Without a catalog it loads the library
        /// synchronously, blocking this worker thread. A custom-folder source keeps every face;
        /// otherwise allowedFamilies filters them. Order is the position in the filtered list and
        /// breaks score ties later. FontSource is set only for custom-folder faces.
        /// </summary>
        private void LoadIndex(CancellationToken token)
        {
            if (faces != null) return;
            var source = catalog ?? new ImageTextFontLibrary().GetAsync(new ImageTextFontLibrarySettings(), false, token, null).GetAwaiter().GetResult();
            faces = source.Faces.Where(f => source.CustomFolder || allowedFamilies == null || allowedFamilies.Contains(f.Family))
                .Select((f, i) => new Face { Family = f.Family, Key = f.Key, Record = f, Order = i, FontSource = source.CustomFolder ? f.Source : null,
                    Bold = f.Bold, Italic = f.Italic, FamilyKind = f.FamilyKind }).ToList();
            if (useFeatureRetrieval) featureIndex = new FontFeatureIndex(source, featureEngineDirectory);
        }

        /// <summary>
        /// Reads the big-endian sfnt table directory and returns a kind from the OS/2 table. A
        /// PANOSE family-type byte of 2 to 5 is returned directly. Otherwise the high byte of the
        /// field at offset 30 maps 1–9 to 2, 10 to 3 and 12 to 5. It returns 0 when the file is
        /// unreadable or has no usable OS/2 record.
        /// </summary>
        internal static int FontFamilyKind(string path)
        {
            try
            {
                using (var file = File.OpenRead(path))
                using (var reader = new BinaryReader(file))
                {
                    Func<ushort> u16 = () => (ushort)((reader.ReadByte() << 8) | reader.ReadByte());
                    Func<uint> u32 = () => ((uint)u16() << 16) | u16();
                    uint magic = u32();
                    long table = 0;
                    // The 'ttcf' collection tag; then the offset of the first font in the
                    // collection is read at byte 12.
                    if (magic == 0x74746366)
                    {
                        file.Position = 12;
                        table = u32();
                    }
                    file.Position = table + 4;
                    int count = u16();
                    // Table records are 16 bytes each and start 12 bytes into the font; at most
                    // 256 are examined.
                    for (int i = 0; i < Math.Min(count, 256); i++)
                    {
                        file.Position = table + 12 + i * 16;
                        uint tag = u32(); u32();
                        uint offset = u32(), length = u32();
                        // Skips tables other than 'OS/2', records too short to reach the bytes
                        // read, and records that extend past the file.
                        if (tag != 0x4f532f32 || length < 42 || (long)offset + length > file.Length) continue;
                        file.Position = offset + 30;
                        int panose = u16() >> 8, proportion = reader.ReadByte();
                        if (2 <= proportion && proportion <= 5) return proportion;
                        return panose == 2 || (1 <= panose && panose <= 9) ? 2 : panose == 10 ? 3 :
                            panose == 12 ? 5 : 0;
                    }
                }
            }
            catch (Exception exception) when (exception is IOException
                || exception is UnauthorizedAccessException || exception is ArgumentException
                || exception is NotSupportedException) { }
            return 0;
        }

        /// <summary>
        /// Rasterizes samples, filters faces, optionally narrows them with feature retrieval, and
        /// scores them in two passes with early pruning. The best 40 are then refitted to the
        /// sample size, and at most three distinct family/source/style results are returned.
        /// Cancellation is checked between faces and renders.
        /// </summary>
        private List<FontMatchCandidate> Match(Sample[] samples, string required, CancellationToken token,
            IProgress<string> progress)
        {
            if (progress != null) progress.Report("读取本机字体索引…");
            LoadIndex(token);
            // targets[i] always corresponds to samples[i]; later passes index both together.
            var targets = samples.Select(s => Rasterize(s.Image, s.Bounds)).ToArray();
            char[] characters = required.Where(c => !char.IsWhiteSpace(c)).Distinct().ToArray();
            // Latin means the text has at least one letter and every character lies below U+0300.
            bool latin = characters.Any(char.IsLetter) && characters.All(c => c < 0x300);
            // Small print means every sample's ink is under 16 px tall.
            bool smallPrint = targets.All(t => t.InkHeight < 16);
            // For Latin text, small print admits only kind 2 and other text admits kinds 2 to 4.
            // Non-Latin text is filtered on character coverage alone.
            var selected = faces.Where(f => characters.All(f.Record.Contains)
                && (!latin || (smallPrint ? f.FamilyKind == 2 : f.FamilyKind >= 2 && f.FamilyKind <= 4)))
                .ToList();
            // Returns before RetrievalCandidateCount and RetrievalNotice are updated.
            if (selected.Count == 0) return new List<FontMatchCandidate>();
            RetrievalNotice = featureUnavailable ? "字体特征暂不可用，本次使用字形比对。" : null;
            // Retrieval is tried only when it is enabled and has not failed before. The text must
            // not be small print, more than 80 faces must remain, and some sample must have at
            // least four letters or digits.
            if (useFeatureRetrieval && !featureUnavailable && !smallPrint && selected.Count > 80
                && samples.Any(s => s.Text.Count(char.IsLetterOrDigit) >= 4))
                try
                {
                    token.ThrowIfCancellationRequested();
                    // Up to three qualifying samples with the tallest ink become the queries.
                    var queries = samples.Select((s, i) => new { Sample = s, Raster = targets[i] })
                        .Where(s => s.Sample.Text.Count(char.IsLetterOrDigit) >= 4)
                        .OrderByDescending(s => s.Raster.InkHeight).Take(3)
                        .Select(s => FontFeatureIndex.QueryImage(s.Sample.Image, s.Sample.Bounds, s.Raster)).ToArray();
                    var keys = featureIndex.Find(queries, selected.Select(f => f.Key).ToArray(), token, progress);
                    // An empty key set leaves the selection unchanged instead of emptying it.
                    if (keys.Count > 0) selected = selected.Where(f => keys.Contains(f.Key)).ToList();
                    RetrievalNotice = featureIndex.Notice;
                }
                catch (Exception exception) when (exception is IOException
                    || exception is InvalidOperationException || exception is TimeoutException
                    || exception is ArgumentException || exception is UnauthorizedAccessException
                    || exception is System.ComponentModel.Win32Exception)
                {
                    // Rethrows when the failure came from cancellation. Any other failure disables
                    // retrieval for the rest of this instance and disposes the index.
                    token.ThrowIfCancellationRequested();
                    featureUnavailable = true; featureIndex.Dispose();
                    RetrievalNotice = "字体特征暂不可用，本次使用字形比对。";
                    if (progress != null) progress.Report(RetrievalNotice);
                    Trace.WriteLine("Font retrieval: " + exception.Message);
                }
            RetrievalCandidateCount = selected.Count;
            // Probes are single-letter-or-digit words wider than 3 px, up to three per sample,
            // with each text used only once across samples. When none exist, the first up to three
            // whole samples serve as probes.
            var probes = new List<Tuple<string, FontRaster>>();
            foreach (var sample in samples)
                if (sample.Words.Length == sample.WordBounds.Length)
                    for (int i = 0, count = 0; i < sample.Words.Length && count < 3; i++)
                    {
                        if (sample.Words[i].Length != 1 || !char.IsLetterOrDigit(sample.Words[i][0])
                            || sample.WordBounds[i].Width <= 3) continue;
                        if (!probes.Any(p => p.Item1 == sample.Words[i]))
                        { probes.Add(Tuple.Create(sample.Words[i], Rasterize(sample.Image, sample.WordBounds[i]))); count++; }
                    }
            if (probes.Count == 0)
                for (int i = 0; i < Math.Min(3, samples.Length); i++) probes.Add(Tuple.Create(samples[i].Text, targets[i]));
            // One cache entry per probe text maps a face key to its 40 px raster.
            var disk = probes.Select(p => glyphCache.Get(p.Item1, token)).ToList();
            var scored = new List<Tuple<Face, double>>();
            int index = 0;
            // Returns the cached 40 px raster or renders and stores it, marking the entry dirty so
            // the flush writes it.
            Func<Face, int, FontRaster> reference = (f, i) => {
                token.ThrowIfCancellationRequested();
                FontRaster raster;
                if (!disk[i].Values.TryGetValue(f.Key, out raster))
                { raster = RenderFace(f, probes[i].Item1, 40); disk[i].Values[f.Key] = raster; disk[i].Dirty = true; }
                return raster;
            };
            try
            {
            var preliminary = new List<Tuple<Face, double>>();
            foreach (var font in selected) {
                token.ThrowIfCancellationRequested();
                index++;
                if (index % 20 == 0 || index == 1) if (progress != null) progress.Report("字体筛选 " + index + " / " + selected.Count);
                // First pass: every face is scored on probe 0 alone. Faces whose comparison throws
                // ArgumentException are dropped.
                try { preliminary.Add(Tuple.Create(font, Similarity(probes[0].Item2, reference(font, 0)))); } catch (ArgumentException) { }
            }
            index = 0;
            // Second pass visits faces from best first-pass score down and adds the remaining
            // probes.
            foreach (var pair in preliminary.OrderByDescending(p => p.Item2))
            {
                token.ThrowIfCancellationRequested();
                index++;
                if (progress != null) progress.Report("字形比对 " + index + " / " + preliminary.Count);
                double total = pair.Item2; bool viable = true;
                for (int i = 1; i < probes.Count; i++) {
                    // Similarity never exceeds 1, so the bound assumes each remaining probe scores
                    // 1. Example: 3 probes with 0.5 after the first gives (0.5+2)/3≈0.833 at i=1.
                    // That face is pruned if the 40th-best score is 0.9.
                    if (scored.Count == 40 && (total + probes.Count - i) / probes.Count < scored[39].Item2 - 1e-12) { viable = false; break; }
                    try { total += Similarity(probes[i].Item2, reference(pair.Item1, i)); }
                    catch (ArgumentException) { viable = false; break; }
                }
                // Keeps the list sorted and capped at 40, with ties going to the lower Order.
                if (viable) { scored.Add(Tuple.Create(pair.Item1, total / probes.Count)); scored = scored.OrderByDescending(p => p.Item2).ThenBy(p => p.Item1.Order).Take(40).ToList(); }
            }
            }
            finally { if (!token.IsCancellationRequested) glyphCache.Flush(token); }
            var preferred = scored.OrderByDescending(x => x.Item2).Take(40).ToArray();
            var results = new List<FontMatchCandidate>();
            foreach (var pair in preferred) {
                token.ThrowIfCancellationRequested();
                if (progress != null) progress.Report("精确匹配 " + (results.Count + 1) + " / " + preferred.Length);
                // Samples whose text matches a probe reuse that probe's cached 40 px raster;
                // others are rendered fresh.
                var rendered = samples.Select(s => {
                    token.ThrowIfCancellationRequested();
                    int probeIndex = probes.FindIndex(x => x.Item1 == s.Text);
                    return probeIndex < 0 ? RenderFace(pair.Item1, s.Text, 40) : reference(pair.Item1, probeIndex);
                }).ToArray();
                // The font size is estimated as the median of 40 × target ink height / rendered
                // ink height, clamped to 4–500. Example: target height 60 against rendered height
                // 30 gives 80.
                double fitted = Math.Max(4, Math.Min(500, ImageTextParagraphs.Median(targets.Select((t, i) => 40 * t.InkHeight / Math.Max(1, rendered[i].InkHeight)))));
                // Target ink width is compared with rendered width scaled to the fitted size.
                // Example: 120 against 50×80/40=100 gives 1.2. The result is clamped to 0.5–2 when
                // stored.
                double widthScale = ImageTextParagraphs.Median(targets.Select((t, i) => t.InkWidth / Math.Max(1, rendered[i].InkWidth * fitted / 40)));
                var fittedRasters = samples.Select(s => { token.ThrowIfCancellationRequested(); return RenderFace(pair.Item1, s.Text, fitted); }).ToArray();
                // Each probe is re-rendered at its own height-matched size, then the comparisons
                // are averaged.
                double probeEq = probes.Select((p, i) => { token.ThrowIfCancellationRequested();
                    var probeRaster = reference(pair.Item1, i);
                    double probePixels = Math.Max(4, Math.Min(500, 40 * p.Item2.InkHeight / Math.Max(1, probeRaster.InkHeight)));
                    return Similarity(p.Item2, RenderFace(pair.Item1, p.Item1, probePixels)); }).Average();
                results.Add(new FontMatchCandidate { Family = pair.Item1.Family, FontSource = pair.Item1.FontSource,
                    RequiresInstallation = allowedFamilies != null && !allowedFamilies.Contains(pair.Item1.Family),
                    Bold = pair.Item1.Bold, Italic = pair.Item1.Italic,
                    Similarity = targets.Select((t, i) => Similarity(t, fittedRasters[i])).Average() * 0.25 + probeEq * .75,
                    FontPixels = fitted, WidthScale = Math.Max(.5, Math.Min(2, widthScale)) });
            }
            // Groups keep first-occurrence order, so each group's first entry is its best score,
            // and three groups at most are returned.
            return results.OrderByDescending(x => x.Similarity)
                .GroupBy(x => x.Family + ":" + x.FontSource + ":" + x.Bold + ":" + x.Italic)
                .Select(g => g.First()).Take(3).ToList();
        }

        private FontRaster RenderFace(Face face, string text, double pixels)
        {
            RenderCount++;
            return Render(face.Typeface, text, pixels);
        }

        /// <summary>
        /// Draws black text on white with a 6 px margin on every side; the canvas is at least 12 px
        /// in each dimension. Text wider than 11988 or taller than 988 throws, which keeps the
        /// canvas within 12000×1000. The result goes through the grey-background estimation path.
        /// </summary>
        public static FontRaster Render(Typeface typeface, string text, double pixels)
        {
            var formatted = new FormattedText(text, CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight,
                typeface, pixels, Brushes.Black, 1);
            if (formatted.WidthIncludingTrailingWhitespace > 11988 || formatted.Height > 988)
                throw new InvalidOperationException("文字行过长或字号过大，请分行或缩小字号。");
            int w = Math.Min(12000, Math.Max(12, (int)Math.Ceiling(formatted.WidthIncludingTrailingWhitespace + 12)));
            int h = Math.Min(1000, Math.Max(12, (int)Math.Ceiling(formatted.Height + 12)));
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                context.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
                context.DrawText(formatted, new Point(6, 6));
            }
            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawing); bitmap.Freeze();
            return Rasterize(bitmap, new Rect(0, 0, w, h), true);
        }

        /// <summary>
        /// Estimates the background from the crop's colours, for photo crops.
        /// </summary>
        public static FontRaster Rasterize(BitmapSource image, Rect crop)
        {
            return Rasterize(image, crop, false);
        }

        /// <summary>
        /// Turns a crop into a 32×24 ink-coverage grid with ink metrics and colours. The background
        /// is the mean of the most populous colour bin. Ink is any pixel whose colour distance from
        /// the background reaches max(32, half the peak distance). Throws ArgumentException when
        /// the crop misses the image.
        /// </summary>
        private static FontRaster Rasterize(BitmapSource image, Rect crop, bool whiteBackground)
        {
            crop.Intersect(new Rect(0, 0, image.PixelWidth, image.PixelHeight));
            if (crop.IsEmpty || crop.Width < 1 || crop.Height < 1) throw new ArgumentException("文字区域超出图片。");
            // The origin is truncated and the size rounded up, then both are clamped to the image
            // bounds.
            int x = Math.Max(0, (int)crop.X), y = Math.Max(0, (int)crop.Y);
            int width = Math.Min(image.PixelWidth - x, (int)Math.Ceiling(crop.Width));
            int height = Math.Min(image.PixelHeight - y, (int)Math.Ceiling(crop.Height));
            var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            var data = new byte[width * height * 4];
            converted.CopyPixels(new Int32Rect(x, y, width, height), data, width * 4, 0);
            double br = 255, bg = 255, bb = 255;
            // Every pixel must be grey for the 16 brightness bins to be used. The first coloured
            // pixel switches to the colour-bin path.
            if (whiteBackground)
            {
                var backdrop = new double[16, 2];
                int strongest = 0;
                for (int i = 0; i < data.Length; i += 4)
                {
                    if (data[i] != data[i + 1] || data[i] != data[i + 2])
                    {
                        whiteBackground = false;
                        break;
                    }
                    int cluster = data[i] >> 4;
                    backdrop[cluster, 0] += data[i];
                    backdrop[cluster, 1]++;
                    if (backdrop[cluster, 1] > backdrop[strongest, 1]) strongest = cluster;
                }
                if (whiteBackground)
                    br = bg = bb = backdrop[strongest, 0] / backdrop[strongest, 1];
            }
            // Uses 4096 bins of 4 bits per channel. br holds the first byte, which is blue in
            // Bgra32, so BackgroundHex is built bb, bg, br to give RGB order.
            if (!whiteBackground)
            {
                var backdrop = new double[4096, 4];
                int strongest = 0;
                for (int i = 0; i < data.Length; i += 4)
                {
                    int cluster = (data[i] >> 4) | ((data[i + 1] >> 4) << 4) | ((data[i + 2] >> 4) << 8);
                    backdrop[cluster, 0] += data[i]; backdrop[cluster, 1] += data[i + 1];
                    backdrop[cluster, 2] += data[i + 2]; backdrop[cluster, 3]++;
                    if (backdrop[cluster, 3] > backdrop[strongest, 3]) strongest = cluster;
                }
                br = backdrop[strongest, 0] / backdrop[strongest, 3];
                bg = backdrop[strongest, 1] / backdrop[strongest, 3];
                bb = backdrop[strongest, 2] / backdrop[strongest, 3];
            }
            var distance = new double[width * height];
            double peak = 0;
            for (int i = 0; i < distance.Length; i++)
            {
                int index = i * 4;
                // Transparent pixels count as background because the distance is scaled by alpha.
                distance[i] = Math.Sqrt(
                    Math.Pow(data[index] - br, 2) + Math.Pow(data[index + 1] - bg, 2)
                    + Math.Pow(data[index + 2] - bb, 2)) * data[index + 3] / 255.0;
                peak = Math.Max(peak, distance[i]);
            }
            var ink = new byte[width * height];
            int left = width, top = height, right = 0, bottom = 0, n = 0;
            double blue = 0, green = 0, red = 0;
            var average = new double[64, 4];
            int strongestIndex = 0;
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                {
                    int index = (row * width + column) * 4;
                    double value = distance[row * width + column];
                    // Example: a peak of 200 gives a threshold of 100, and a peak of 40 gives the
                    // floor of 32.
                    if (value >= Math.Max(32, peak * .5))
                    {
                        ink[row * width + column] = 255;
                        left = Math.Min(left, column); top = Math.Min(top, row);
                        right = Math.Max(right, column); bottom = Math.Max(bottom, row);
                        red += data[index + 2]; green += data[index + 1]; blue += data[index];
                        n++;
                        // Ink pixels are binned by distance/8, capped at 63, so the text colour
                        // can come from the most contrasting pixels.
                        int key = Math.Min(63, (int)(value / 8));
                        strongestIndex = Math.Max(strongestIndex, key);
                        average[key, 0] += data[index + 2];
                        average[key, 1] += data[index + 1];
                        average[key, 2] += data[index]; average[key, 3]++;
                    }
                }
            // With no ink, the grid is blank, aspect is 1 and the ink size is the whole crop.
            if (n == 0) return new FontRaster { Shape = new byte[32 * 24], Aspect = 1, InkWidth = width, InkHeight = height, ColorHex = "#000000" };
            blue = green = red = 0; n = 0;
            // Text colour averages the bins from 90% of the strongest bin up to it. Example:
            // strongest 30 uses bins 27–30.
            for (int key = (int)(strongestIndex * .9); key <= strongestIndex; key++)
            { red += average[key, 0]; green += average[key, 1]; blue += average[key, 2]; n += (int)average[key, 3]; }
            int glyphWidth = right - left + 1;
            int glyphHeight = bottom - top + 1;
            var shape = new byte[32 * 24];
            for (int row = 0; row < 24; row++)
                for (int column = 0; column < 32; column++)
                {
                    // Cell spans are inclusive, so neighbouring cells share an edge pixel. A glyph
                    // narrower than 32 px maps several cells onto the same columns.
                    int minx = left + column * glyphWidth / 32, maxx = Math.Min(right, left + (column + 1) * glyphWidth / 32);
                    int miny = top + row * glyphHeight / 24, maxy = Math.Min(bottom, top + (row + 1) * glyphHeight / 24);
                    int covered = 0, total = 0;
                    for (int sampleY = miny; sampleY <= maxy; sampleY++)
                        for (int sampleX = minx; sampleX <= maxx; sampleX++)
                        { covered += ink[sampleY * width + sampleX]; total++; }
                    shape[row * 32 + column] = (byte)(covered / Math.Max(1, total));
                }
            return new FontRaster { Shape = shape, Aspect = (double)glyphWidth / glyphHeight,
                InkWidth = glyphWidth, InkHeight = glyphHeight, InkLeft = left, InkTop = top,
                InkDensity = ink.Count(v => v > 0) / (double)(glyphWidth * glyphHeight),
                BackgroundHex = "#" + ((int)bb).ToString("X2") + ((int)bg).ToString("X2") + ((int)br).ToString("X2"),
                ColorHex = "#" + ((int)(red / n)).ToString("X2") + ((int)(green / n)).ToString("X2") + ((int)(blue / n)).ToString("X2") };
        }

        /// <summary>
        /// Similarity is 1 minus 0.7 × the mean absolute cell difference, minus 0.15 × the capped
        /// log aspect ratio, minus 0.3 × the density gap. It is floored at 0 and reaches 1 only for
        /// identical rasters. Example: aspects 2 and 1 cost 0.15×ln 2≈0.104.
        /// </summary>
        public static double Similarity(FontRaster left, FontRaster right)
        {
            double pixels = 0;
            for (int i = 0; i < left.Shape.Length; i++) pixels += Math.Abs(left.Shape[i] - right.Shape[i]) / 255.0;
            double aspect = Math.Abs(Math.Log(Math.Max(.01, left.Aspect) / Math.Max(.01, right.Aspect)));
            return Math.Max(0, 1 - pixels / left.Shape.Length * .7 - Math.Min(1, aspect) * .15
                - Math.Abs(left.InkDensity - right.InkDensity) * .3);
        }

        /// <summary>
        /// Cancelling lifetime stops running and waiting matches through their linked tokens.
        /// </summary>
        public void Dispose()
        { lifetime.Cancel(); featureIndex?.Dispose(); }

        /// <summary>
        /// The typeface is created from Record on first access and cached for later renders.
        /// </summary>
        private sealed class Face
        {
            public string Family;
            public string Key;
            public string FontSource;
            public ImageTextFontFace Record;
            private Typeface typeface;
            public bool Bold, Italic;
            public int FamilyKind, Order;
            public Typeface Typeface { get { return typeface ?? (typeface = Record.Typeface()); } }
        }
        /// <summary>
        /// Bounds are in the pixel space of Image, which may be a deskewed copy. Words and
        /// WordBounds feed per-character probes only when their lengths match.
        /// </summary>
        private sealed class Sample
        {
            public BitmapSource Image;
            public Rect Bounds;
            public string Text;
            public string[] Words;
            public Rect[] WordBounds;
        }
    }
}
