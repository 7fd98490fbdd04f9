/*
 * Builds editable text in the active CorelDRAW document from text recognized in an image session,
 * placing each paragraph block or loose text line over the source picture at its image position.
 * Fonts are resolved first: GetFontMap or GetFontMapAsync matches WPF system font families to the
 * host's own font names, and the map is cached per Application object so later hosts reuse it.
 * Generate then checks that the document, page, source picture and any earlier output are
 * unchanged and validates every region's font, glyphs, size and colour. It creates all shapes
 * inside one command group, so a failure is rolled back with a single Undo. Measurement helpers
 * create throwaway text shapes, convert them to curves to read the real ink bounds, and delete
 * them again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CorelDRAW = global::Corel.Interop.VGCore;
using ParametricDieline;

namespace CdrSpotOutline
{
    public sealed class ImageTextHost
    {
        /// <summary>
        /// Null when the constructor was given something other than a CorelDRAW Application;
        /// GetFontMap then returns null and Generate refuses to run.
        /// </summary>
        private readonly CorelDRAW.Application app;
        /// <summary>
        /// Keyed by the Application instance, so every ImageTextHost built over the same
        /// application shares one font map, and the table entry does not keep the application
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<CorelDRAW.Application, FontCatalogCache> fontCatalogs = new ConditionalWeakTable<CorelDRAW.Application, FontCatalogCache>();
        /// <summary>
        /// Per-instance font map, keyed by WPF family Source name with the host's font name as
        /// value; ResolveOutputFont reads it, and it stays null until one of the GetFontMap methods
        /// has completed.
        /// </summary>
        private Dictionary<string, string> fonts;
        private sealed class FontCatalogCache
        {
            public Dictionary<string, string> Map;
        }
        /// <summary>
        /// GDI calls used only by FontCharset to ask which character set a host font resolves to.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern int GetTextCharset(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
        /// <summary>
        /// Lets one asynchronous font scan run at a time; callers that arrive during a scan wait,
        /// then pick up its finished result.
        /// </summary>
        private readonly SemaphoreSlim fontGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Outline-to-font-size ratios for simulated bold, keyed by family and italic flag, so
        /// glyph rendering happens once per style.
        /// </summary>
        private readonly Dictionary<string, double> simulatedWeights = new Dictionary<string, double>();
        /// <summary>
        /// Character set per host font name, compared ignoring case; only results from a
        /// successfully opened device context are stored.
        /// </summary>
        private readonly Dictionary<string, CorelDRAW.cdrTextCharSet> fontCharsets = new Dictionary<string, CorelDRAW.cdrTextCharSet>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A non-Application argument leaves app null instead of throwing.
        /// </summary>
        public ImageTextHost(object application) { app = application as CorelDRAW.Application; }
        /// <summary>
        /// Synchronous font lookup: reuses this instance's map, then the shared cache, and only
        /// otherwise reads the whole host font list on the calling thread.
        /// </summary>
        public Dictionary<string, string> GetFontMap()
        {
            if (app == null) return null;
            if (fonts != null) return fonts;
            FontCatalogCache cache = fontCatalogs.GetOrCreateValue(app);
            if (cache.Map != null) return fonts = cache.Map;
            CorelDRAW.FontList list = app.FontList;
            int count = list.Count;
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The host font list is 1-based, so the loop runs from 1 to Count.
            for (int i = 1; i <= count; i++)
            {
                string name = list[i];
                // Names beginning with "@" are skipped; each name maps to itself so a
                // case-insensitive lookup later returns the host's own spelling.
                if (!name.StartsWith("@", StringComparison.Ordinal)) names[name] = name;
            }
            // One assignment chain fills both the shared cache and this instance.
            return fonts = cache.Map = MapFontFamilies(names, CancellationToken.None, null);
        }

        /// <summary>
        /// Asynchronous version of GetFontMap. The map is checked before and again after taking the
        /// gate, so two scans never run together and waiters reuse the first result.
        /// </summary>
        public async Task<Dictionary<string, string>> GetFontMapAsync(CancellationToken token, IProgress<string> progress = null)
        {
            token.ThrowIfCancellationRequested();
            if (fonts != null) return fonts;
            await fontGate.WaitAsync(token);
            try
            {
                // With no application there is no cache entry; names then stays null and
                // MapFontFamilies maps every system family to itself.
                FontCatalogCache cache = app == null ? null : fontCatalogs.GetOrCreateValue(app);
                if (fonts != null) return fonts;
                if (cache?.Map != null) return fonts = cache.Map;
                // Yielding at background priority lets pending UI work run before the host's font
                // list is read on this thread.
                await Dispatcher.Yield(DispatcherPriority.Background);
                token.ThrowIfCancellationRequested();
                Dictionary<string, string> names = null;
                if (app != null)
                {
                    names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    CorelDRAW.FontList list = app.FontList;
                    int count = list.Count;
                    Stopwatch slice = Stopwatch.StartNew();
                    for (int i = 1; i <= count; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        string name = list[i];
                        if (!name.StartsWith("@", StringComparison.Ordinal)) names[name] = name;
                        // Gives control back to the dispatcher after every 32 fonts or once 8 ms
                        // have passed in the current slice, whichever comes first, reporting
                        // progress at the same points; with 100 fast reads the reports come at 32,
                        // 64 and 96.
                        if (i % 32 == 0 || slice.ElapsedMilliseconds >= 8)
                        {
                            progress?.Report("读取 CDR 字体 " + i + " / " + count);
                            await Dispatcher.Yield(DispatcherPriority.Background);
                            slice.Restart();
                        }
                    }
                }
                // Only the matching against system font families runs on the thread pool; the host
                // list above is read on the original thread.
                Dictionary<string, string> result = await Task.Run(() => MapFontFamilies(names, token, progress), token);
                // A cancellation that arrives during matching discards the result instead of
                // caching it.
                token.ThrowIfCancellationRequested();
                fonts = result;
                if (cache != null) cache.Map = result;
                return result;
            }
            finally { fontGate.Release(); }
        }

        /// <summary>
        /// Maps each WPF system font family's Source name to a host font name. A family matches if
        /// any of its localized names or its Source is a key of names; otherwise each typeface's
        /// glyph family and Win32 family names are tried until one matches. Families with no match
        /// are left out, and with names null every family maps to its own Source.
        /// </summary>
        private static Dictionary<string, string> MapFontFamilies(Dictionary<string, string> names, CancellationToken token, IProgress<string> progress)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (progress != null) progress.Report("准备本机字体列表…");
            foreach (FontFamily family in Fonts.SystemFontFamilies)
            {
                token.ThrowIfCancellationRequested();
                // The try covers one family, so a family that raises IOException,
                // ArgumentException or NotSupportedException while loading is left out rather than
                // ending the scan.
                try
                {
                    if (names == null) { result[family.Source] = family.Source; continue; }
                    string name = family.FamilyNames.Values.Concat(new[] { family.Source }).ToList().FirstOrDefault(names.ContainsKey);
                    if (name == null)
                        foreach (Typeface typeface in family.GetTypefaces())
                        {
                            token.ThrowIfCancellationRequested();
                            GlyphTypeface glyph;
                            if (typeface.TryGetGlyphTypeface(out glyph))
                            {
                                name = glyph.FamilyNames.Values.Concat(glyph.Win32FamilyNames.Values).FirstOrDefault(names.ContainsKey);
                                if (name != null) break;
                            }
                        }
                    // names[name] returns the stored host spelling, which can differ in case from
                    // the matched WPF name.
                    if (name != null) result[family.Source] = names[name];
                }
                catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is NotSupportedException) { }
            }
            return result;
        }
        /// <summary>
        /// True when actual equals, ignoring case, the requested name or any localized, glyph or
        /// Win32 family name of the typefaces WPF resolves for it; EnsureFont and FontCharset use
        /// this to notice that another font was substituted.
        /// </summary>
        private static bool SameFontFamily(string requested, string actual)
        {
            FontFamily family = new FontFamily(requested);
            List<string> names = family.FamilyNames.Values.Concat(new[] { requested }).ToList();
            foreach (Typeface typeface in family.GetTypefaces())
            {
                GlyphTypeface glyph;
                if (typeface.TryGetGlyphTypeface(out glyph)) { names.AddRange(glyph.FamilyNames.Values); names.AddRange(glyph.Win32FamilyNames.Values); }
            }
            return names.Any(n => n.Equals(actual, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Returns the font name to pass to the host. It first throws when the glyph typeface WPF
        /// loaded shares no name with the requested family, meaning a different font was loaded.
        /// Then it prefers the font map, a Win32 name equal to the request, the en-US Win32 name,
        /// the current UI culture's name, any Win32 name, and finally the request itself.
        /// </summary>
        private string ResolveOutputFont(string family, GlyphTypeface glyph)
        {
            if (!new FontFamily(family).FamilyNames.Values.Concat(new[] { family }).Intersect(glyph.FamilyNames.Values.Concat(glyph.Win32FamilyNames.Values), StringComparer.OrdinalIgnoreCase).Any())
                throw new InvalidOperationException("本机尚未安装此字体，请安装后重新生成：" + family);
            string mapped;
            if (fonts != null && fonts.TryGetValue(family, out mapped)) return mapped;
            IDictionary<CultureInfo, string> names = glyph.Win32FamilyNames;
            string exact = names.Values.FirstOrDefault(n => n.Equals(family, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            string value;
            if (names.TryGetValue(CultureInfo.GetCultureInfo("en-US"), out value)) return value;
            if (names.TryGetValue(CultureInfo.CurrentUICulture, out value)) return value;
            return names.Values.FirstOrDefault() ?? family;
        }
        /// <summary>
        /// Lists the distinct fonts, ignoring case, used by the range's non-whitespace characters,
        /// each read as a one-character subrange; whitespace-only text yields an empty array.
        /// </summary>
        private static string[] FontNames(CorelDRAW.TextRange text)
        {
            CorelDRAW.TextCharacters chars = text.Characters;
            return Enumerable.Range(1, chars.Count).Where(i => chars[i, 1].Text.Any(c => !char.IsWhiteSpace(c))).Select(i => chars[i, 1].Font).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        /// <summary>
        /// Returns the host character set of a font as reported by GDI, with mixed as the fallback
        /// whenever the font cannot be probed.
        /// </summary>
        private CorelDRAW.cdrTextCharSet FontCharset(string family, string hostFont)
        {
            CorelDRAW.cdrTextCharSet value;
            if (fontCharsets.TryGetValue(hostFont, out value)) return value;
            CorelDRAW.cdrTextCharSet fallback = CorelDRAW.cdrTextCharSet.cdrCharSetMixed;
            using (System.Drawing.Font font = new System.Drawing.Font(hostFont, 12))
            {
                // GDI substitutes another face for an unknown name; in that case the probe would
                // describe the wrong font, so the fallback is returned without caching and a later
                // call tries again.
                if (!SameFontFamily(family, font.Name)) return fallback;
                IntPtr dc = CreateCompatibleDC(IntPtr.Zero);
                // Also returned uncached when no memory device context can be created.
                if (dc == IntPtr.Zero) return fallback;
                IntPtr fontHandle = IntPtr.Zero, old = IntPtr.Zero;
                try
                {
                    fontHandle = font.ToHfont();
                    old = SelectObject(dc, fontHandle);
                    // SelectObject reports failure as zero or -1, so only a real selection is
                    // queried and later undone.
                    if (old != IntPtr.Zero && old != new IntPtr(-1))
                    {
                        int charset = GetTextCharset(dc);
                        // Values outside 0–255 and the value 1 are not used, which leaves the
                        // mixed fallback.
                        if (charset >= 0 && charset <= 255 && charset != 1) fallback = (CorelDRAW.cdrTextCharSet)charset;
                    }
                }
                finally
                {
                    // The previous object is selected back before the font handle is deleted,
                    // because a handle still selected into a device context should not be deleted.
                    if (old != IntPtr.Zero && old != new IntPtr(-1)) SelectObject(dc, old);
                    if (fontHandle != IntPtr.Zero) DeleteObject(fontHandle);
                    DeleteDC(dc);
                }
            }
            // Reached only after a device context was obtained, so both probed and fallback values
            // from this point are cached.
            fontCharsets[hostFont] = fallback;
            return fallback;
        }
        /// <summary>
        /// Makes sure the host really renders the range in the requested family. If every
        /// non-whitespace character already does, nothing changes; otherwise the whole range gets
        /// hostFont and the style flags, then characters still on another family are fixed one by
        /// one. Text with no non-whitespace character, or any character still on another font, ends
        /// in an exception naming the fonts in use.
        /// </summary>
        private static void EnsureFont(CorelDRAW.TextRange text, string family, string hostFont, bool bold, bool italic)
        {
            string[] names = FontNames(text);
            if (names.Length > 0 && names.All(f => SameFontFamily(family, f))) return;
            text.Font = hostFont; text.Bold = bold; text.Italic = italic;
            names = FontNames(text);
            if (names.Any(f => !SameFontFamily(family, f)))
            {
                foreach (CorelDRAW.TextRange run in text.Characters)
                    if (run.Text.Any(c => !char.IsWhiteSpace(c)) && !SameFontFamily(family, run.Font))
                    {
                        run.Font = hostFont; run.Bold = bold; run.Italic = italic;
                    }
                names = FontNames(text);
            }
            if (names.Length == 0 || names.Any(f => !SameFontFamily(family, f)))
                throw new InvalidOperationException("文字“" + text.Text + "”使用“" + family + "”时，CDR 实际采用“" + string.Join("/", names) + "”。请为此段文字选择其他本机字体。");
        }
        /// <summary>
        /// Checks that the source picture on the page still looks as it did when read: the source
        /// shapes are exported as an RGB PNG at the session image's pixel size over the recorded
        /// rectangle, then compared with the session image byte by byte in BGRA form.
        /// </summary>
        private void ValidateSourcePixels(ImageTextSession session, CorelDRAW.ShapeRange source, CorelDRAW.Document doc, double left, double bottom, double width, double height)
        {
            // Saved so the user's selection can be restored, since the export works on the current
            // selection.
            CorelDRAW.ShapeRange old = app.ActiveSelectionRange;
            // Unique temporary file under the data directory; the finally block deletes it whether
            // or not the comparison passes.
            string path = Path.Combine(Settings.DataDirectory, "ImageTextTemp", Guid.NewGuid().ToString("N") + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                source.CreateSelection();
                ((dynamic)doc).ExportBitmap(path, CorelDRAW.cdrFilter.cdrPNG, CorelDRAW.cdrExportRange.cdrSelection, CorelDRAW.cdrImageType.cdrRGBColorImage, session.Image.PixelWidth, session.Image.PixelHeight,
                    300, 300, CorelDRAW.cdrAntiAliasingType.cdrNormalAntiAliasing, false, false, false, false,
                    CorelDRAW.cdrCompressionType.cdrCompressionNone, app.CreateStructPaletteOptions(),
                    app.CreateRect(left, bottom, width, height)).Finish();
                using (ImageTextSession generated = ImageTextSession.FromFile(path))
                {
                    if (generated.Image.PixelWidth != session.Image.PixelWidth || generated.Image.PixelHeight != session.Image.PixelHeight)
                        throw new InvalidOperationException("来源图片尺寸已改变，请重新读取选区。");
                    // Four bytes per pixel in Bgra32, so each buffer holds the whole image with no
                    // row padding.
                    int stride = session.Image.PixelWidth * 4;
                    byte[] a = new byte[stride * session.Image.PixelHeight], b = new byte[a.Length];
                    new FormatConvertedBitmap(session.Image, PixelFormats.Bgra32, null, 0).CopyPixels(a, stride, 0);
                    new FormatConvertedBitmap(generated.Image, PixelFormats.Bgra32, null, 0).CopyPixels(b, stride, 0);
                    long differences = 0;
                    for (int i = 0; i < a.Length; i++) differences += Math.Abs(a[i] - b[i]);
                    // The threshold allows an average difference of half a unit per byte; a 100 ×
                    // 50 image has 20,000 bytes, so a total absolute difference above 10,000
                    // counts as changed content.
                    if (differences > a.Length * 0.5)
                        throw new InvalidOperationException("来源图片内容已改变，请重新读取选区。");
                }
            }
            finally
            {
                // The nested finally deletes the temporary file even if restoring the selection
                // throws.
                try { if (old.Count > 0) old.CreateSelection(); else doc.ClearSelection(); }
                finally { if (File.Exists(path)) File.Delete(path); }
            }
        }
        /// <summary>
        /// Depth-first search by StaticID through the shapes and into groups at any depth; returns
        /// null when nothing matches.
        /// </summary>
        private static CorelDRAW.Shape Find(CorelDRAW.Shapes shapes, int id)
        {
            foreach (CorelDRAW.Shape shape in shapes)
            {
                if (shape.StaticID == id) return shape;
                if (shape.Type == CorelDRAW.cdrShapeType.cdrGroupShape)
                { CorelDRAW.Shape found = Find(shape.Shapes, id); if (found != null) return found; }
            }
            return null;
        }
        /// <summary>
        /// Builds a text fingerprint so Generate can tell whether its last output was edited in the
        /// host. Positions and sizes are converted to millimetres with five decimals in invariant
        /// culture, so the string does not depend on document unit or locale; a width of 12.5 mm
        /// gives "12.50000". Groups append each child's signature after "|".
        /// </summary>
        private string Signature(CorelDRAW.Shape shape)
        {
            Func<double, string> value = v => app.ConvertUnits(v, app.ActiveDocument.Unit, CorelDRAW.cdrUnit.cdrMillimeter).ToString("F5", CultureInfo.InvariantCulture);
            string result = shape.StaticID + ":" + shape.Type + ":" + value(shape.LeftX) + ":" + value(shape.TopY) + ":" + value(shape.SizeWidth) + ":" + value(shape.SizeHeight);
            // Text shapes add content, fonts, bold and italic, fill and outline types, size,
            // spacing, angle, paragraph settings, tab stops, fill colour and outline details.
            if (shape.Type == CorelDRAW.cdrShapeType.cdrTextShape)
            {
                result += ":" + shape.Text.Story.Text + ":" + string.Join("/", FontNames(shape.Text.Story)) + ":" + shape.Text.Story.Bold + ":" + shape.Text.Story.Italic + ":" + shape.Fill.Type + ":" + shape.Outline.Type;
                CorelDRAW.TextRange text = shape.Text.Story;
                // The "R" format keeps every digit of the double, so any change in size, spacing
                // or angle alters the string.
                result += ":" + text.Size.ToString("R", CultureInfo.InvariantCulture) + ":" + text.CharSpacing.ToString("R", CultureInfo.InvariantCulture) + ":" + text.CharAngle.ToString("R", CultureInfo.InvariantCulture);
                // Line spacing, alignment, indents and paragraph spacing exist only for paragraph
                // text, so artistic text skips them.
                if (!shape.Text.IsArtisticText)
                {
                    result += ":" + text.LineSpacingType + ":" + text.LineSpacing.ToString("R", CultureInfo.InvariantCulture) + ":" + text.Alignment + ":" + text.LeftIndent.ToString("R", CultureInfo.InvariantCulture) + ":" + text.FirstLineIndent.ToString("R", CultureInfo.InvariantCulture) + ":" + text.ParaSpacingBefore.ToString("R", CultureInfo.InvariantCulture) + ":" + text.ParaSpacingAfter.ToString("R", CultureInfo.InvariantCulture);
                }
                foreach (CorelDRAW.TextRange para in text.Paragraphs)
                    foreach (CorelDRAW.TextTabPosition tab in para.Tabs) result += ":tab:" + value(tab.Position);
                if (shape.Fill.Type == CorelDRAW.cdrFillType.cdrUniformFill)
                { CorelDRAW.Color c = shape.Fill.UniformColor; result += ":" + c.RGBRed + ":" + c.RGBGreen + ":" + c.RGBBlue; }
                if (shape.Outline.Type != CorelDRAW.cdrOutlineType.cdrNoOutline)
                    result += ":outline:" + value(shape.Outline.Width) + ":" + shape.Outline.Color.RGBRed + ":" + shape.Outline.Color.RGBGreen + ":" + shape.Outline.Color.RGBBlue + ":" + shape.Outline.LineJoin;
            }
            if (shape.Type == CorelDRAW.cdrShapeType.cdrGroupShape) foreach (CorelDRAW.Shape child in shape.Shapes) result += "|" + Signature(child);
            return result;
        }
        /// <summary>
        /// Gives a shape a uniform fill in the recognized colour and no outline. When bold is
        /// requested but the host story does not report bold, bold is imitated with an outline of
        /// the same colour drawn behind the fill.
        /// </summary>
        private void ApplyTextInk(CorelDRAW.Shape shape, ImageTextRegion style, Color color, double unitsPerPixel)
        {
            CorelDRAW.Color ink = app.CreateRGBColor(color.R, color.G, color.B);
            shape.Fill.ApplyUniformFill(ink);
            shape.Outline.Type = CorelDRAW.cdrOutlineType.cdrNoOutline;
            if (!style.Bold || shape.Text.Story.Bold) return;
            string key = style.FontFamily + ":" + style.Italic;
            double ratio;
            if (!simulatedWeights.TryGetValue(key, out ratio))
            {
                FontFamily family = new FontFamily(style.FontFamily);
                Typeface normal = new Typeface(family, style.Italic ? FontStyles.Italic : FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                Typeface bold = new Typeface(family, style.Italic ? FontStyles.Italic : FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
                // Up to three distinct letters or digits of the region text are rendered at 80
                // pixels in normal and bold; the larger growth in ink width or height, divided by
                // 80, is that glyph's stroke ratio, so bold ink 4 pixels wider gives 0.05.
                IEnumerable<double> ratios = style.Text.Where(char.IsLetterOrDigit).Distinct().Take(3).Select(c =>
                {
                    FontRaster regular = LocalFontMatcher.Render(normal, c.ToString(), 80), strong = LocalFontMatcher.Render(bold, c.ToString(), 80);
                    return Math.Max(strong.InkWidth - regular.InkWidth, strong.InkHeight - regular.InkHeight) / 80;
                });
                // Median of the samples, clamped to 0.015–0.06, so one odd glyph cannot make the
                // stroke too thin or too thick.
                ratio = Math.Max(0.015, Math.Min(0.06, ImageTextParagraphs.Median(ratios)));
                simulatedWeights[key] = ratio;
            }
            shape.Outline.Type = CorelDRAW.cdrOutlineType.cdrOutline;
            // The width follows font size: a 40-pixel font with ratio 0.05 at 0.1 mm per pixel
            // gets a 0.2 mm outline.
            shape.Outline.Width = style.FontPixels * ratio * unitsPerPixel;
            shape.Outline.Color.CopyAssign(ink);
            shape.Outline.LineJoin = CorelDRAW.cdrOutlineLineJoin.cdrOutlineRoundLineJoin;
            // Drawn behind the fill, only the outer half of the stroke shows, thickening the
            // glyphs outward; scaling with the shape keeps the effect when resized.
            shape.Outline.BehindFill = true;
            shape.Outline.ScaleWithShape = true;
        }

        /// <summary>
        /// Ink box of a measured line in document units; Left is how far the ink starts right of
        /// the frame's left edge, Top how far it starts below the frame's top.
        /// </summary>
        private sealed class LineMetrics { public double Width, Height, Left, Top; }
        /// <summary>
        /// Measures how one line really renders with the given font, size, style and spacing. A
        /// temporary frame wide enough for the line (at least 12 ems, or two ems per character)
        /// gets the same settings as the output, is converted to curves so its size is the ink box,
        /// and is deleted in the finally block.
        /// </summary>
        private LineMetrics MeasureLine(CorelDRAW.Layer layer, string text, string family, string font, float size, bool bold, bool italic, float spacing, bool vertical = false)
        {
            CorelDRAW.Shape probe = null;
            try
            {
                double unitSize = app.ConvertUnits(size, CorelDRAW.cdrUnit.cdrPoint, app.ActiveDocument.Unit);
                probe = layer.CreateParagraphText(0, unitSize * 5, unitSize * Math.Max(12, text.Length * 2), 0,
                    text, CorelDRAW.cdrTextLanguage.cdrLanguageNone, FontCharset(family, font), font, size,
                    bold ? CorelDRAW.cdrTriState.cdrTrue : CorelDRAW.cdrTriState.cdrFalse,
                    italic ? CorelDRAW.cdrTriState.cdrTrue : CorelDRAW.cdrTriState.cdrFalse,
                    CorelDRAW.cdrFontLine.cdrMixedFontLine, CorelDRAW.cdrAlignment.cdrMixedAlignment);
                CorelDRAW.TextRange range = probe.Text.Story;
                range.Size = size; range.Bold = bold; range.Italic = italic; range.CharSpacing = spacing; range.WordSpacing = 100;
                range.RightIndent = range.FirstLineIndent = range.LeftIndent = 0; range.Alignment = CorelDRAW.cdrAlignment.cdrLeftAlignment;
                // Vertical mode indents by one em and turns characters 90 degrees as
                // CreateVertical does, so Width then measures the advance along the vertical line.
                if (vertical) { range.FirstLineIndent = range.LeftIndent = unitSize; range.CharAngle = 90; }
                range.SetLineSpacing(CorelDRAW.cdrLineSpacingType.cdrPointLineSpacing, size * 1.3f, 0, size * 1.3f);
                EnsureFont(range, family, font, bold, italic);
                // The frame corner is read before conversion, because converting to curves shrinks
                // the bounds to the ink.
                double top = probe.TopY, left = probe.LeftX;
                probe.ConvertToCurves();
                return new LineMetrics { Width = probe.SizeWidth, Height = probe.SizeHeight, Left = probe.LeftX - left, Top = top - probe.TopY };
            }
            finally { if (probe != null) probe.Delete(); }
        }
        /// <summary>
        /// Finds the CharSpacing that makes the host line match the image. Spacing is treated as
        /// linear: measuring at 0 and 10 gives per10, the width added per 10 units, and the result
        /// is 10 × needed extra width / per10; per10 of 2 mm with 3 mm needed gives 15.
        /// </summary>
        private float CalibrateSpacing(ImageTextSession session, ImageTextBlock block, CorelDRAW.Layer layer, string font, float size, double unitsPerPixel)
        {
            if (block.CharacterSpacingPixels.HasValue || block.Vertical)
            {
                string sample = (block.Lines.FirstOrDefault()?.Original ?? block.Text).Split('\r')[0];
                // Text elements count user-perceived characters; spacing needs at least two of
                // them to leave a gap.
                int chars = new StringInfo(sample).LengthInTextElements;
                if (chars < 2) return 0;
                ImageTextRegion s = block.Style;
                LineMetrics none = MeasureLine(layer, sample, s.FontFamily, font, size, s.Bold, s.Italic, 0, block.Vertical);
                LineMetrics ten = MeasureLine(layer, sample, s.FontFamily, font, size, s.Bold, s.Italic, 10, block.Vertical);
                double per10 = ten.Width - none.Width;
                // With an explicit gap the target is gap × (characters − 1), so 2-pixel gaps over
                // 6 characters at 0.1 mm per pixel give 1.0 mm; for vertical text without a gap,
                // the first line's image ink height is its length and the zero-spacing advance is
                // subtracted.
                double target = block.CharacterSpacingPixels.HasValue ? block.CharacterSpacingPixels.Value * (chars - 1) * unitsPerPixel
                    : LocalFontMatcher.Rasterize(session.Image, block.Lines[0].Bounds).InkHeight * unitsPerPixel - none.Width;
                // A per10 that is not positive (or is NaN) gives 0; otherwise the result is
                // clamped to −80…400.
                return !(per10 > 0.00001) ? 0 : (float)Math.Max(-80, Math.Min(400, 10 * target / per10));
            }
            // Horizontal text without an explicit gap is calibrated only when the block keeps the
            // source layout.
            if (!block.UseSourceLayout) return 0;
            List<double> values = new List<double>();
            // Samples up to three of the widest lines with at least eight letters; each gives an
            // estimate from its image ink width, and lines whose per10 is no more than one pixel
            // are ignored.
            foreach (ImageTextRegion sample in block.Lines.Where(r => ImageTextParagraphs.LetterCount(r) >= 8).OrderByDescending(r => r.Bounds.Width).Take(3))
            {
                FontRaster actual = LocalFontMatcher.RasterizeRegion(session, sample);
                string text = ImageTextBlocks.LayoutText(sample);
                ImageTextRegion s = block.Style;
                LineMetrics none = MeasureLine(layer, text, s.FontFamily, font, size, s.Bold, s.Italic, 0, false);
                LineMetrics ten = MeasureLine(layer, text, s.FontFamily, font, size, s.Bold, s.Italic, 10, false);
                double per10 = ten.Width - none.Width;
                if (per10 > unitsPerPixel) values.Add(10 * (actual.InkWidth * unitsPerPixel - none.Width) / per10);
            }
            // Median of the estimates, clamped to −60…100.
            return (float)Math.Max(-60, Math.Min(100, ImageTextParagraphs.Median(values)));
        }
        /// <summary>
        /// For label–value paragraphs, sets one left tab so the text after the tab starts where it
        /// does in the image; skipped without a measured label gap and for vertical blocks.
        /// </summary>
        private void ApplyLabelTabs(CorelDRAW.Shape shape, ImageTextBlock block, string font, float size, float spacing, double unitsPerPixel)
        {
            if (!block.LabelGapPixels.HasValue || block.Vertical) return;
            foreach (CorelDRAW.TextRange para in shape.Text.Story.Paragraphs)
            {
                string text = para.Text;
                int tab = text.IndexOf('\t');
                // Paragraphs with no tab, or a tab as the first character, are left alone.
                if (tab <= 0) continue;
                ImageTextRegion s = block.Style;
                string first = StringInfo.GetNextTextElement(text, tab + 1);
                // Measuring the label with the first value character, then that character alone,
                // gives advance as the distance from line start to where that character's ink
                // begins; the known gap plus 0.05 pixel and the first-line indent are added.
                LineMetrics label = MeasureLine(shape.Layer, text.Substring(0, tab) + first, s.FontFamily, font, size, s.Bold, s.Italic, spacing);
                LineMetrics value = MeasureLine(shape.Layer, first, s.FontFamily, font, size, s.Bold, s.Italic, spacing);
                double advance = label.Left + label.Width - value.Width - value.Left;
                double position = para.FirstLineIndent + advance + (block.LabelGapPixels.Value + .05) * unitsPerPixel;
                para.Tabs.Clear();
                // Existing stops are cleared so exactly one remains, and the position is kept
                // above zero.
                para.Tabs.Add(Math.Max(.001, position), CorelDRAW.cdrTextTabAlignment.cdrTextTabLeft, false);
            }
        }
        /// <summary>
        /// Adjusts size and spacing of a single-line block so its ink matches the source line, then
        /// widens the frame until the text fits on one line; applies only to unedited single-line
        /// source-layout blocks without explicit spacing or label gap.
        /// </summary>
        private void FitSourceLine(ImageTextSession session, ImageTextBlock block, CorelDRAW.Shape paragraph, double pixel, ref double frameWidth, ref double frameHeight)
        {
            if (!block.UseSourceLayout || block.Lines.Count != 1 || block.Text != block.Original || block.CharacterSpacingPixels.HasValue || block.LabelGapPixels.HasValue) return;
            FontRaster target = LocalFontMatcher.RasterizeRegion(session, block.Lines[0]);
            CorelDRAW.Shape probe = null;
            try
            {
                // Work happens on a duplicate so the real paragraph changes only once the values
                // are known; the duplicate's frame is enlarged well beyond the text so measuring
                // never wraps.
                probe = paragraph.Duplicate(0, 0);
                double size = block.Style.FontPixels * pixel;
                probe.SetSize(Math.Max(frameWidth * 4, size * (block.Text.Length + 6)), Math.Max(frameHeight, size * 5));
                // Each measurement converts a further duplicate to curves and deletes it, keeping
                // the probe editable for the next setting.
                Func<double[]> measureProbe = () =>
                {
                    CorelDRAW.Shape line = probe.Duplicate(0, 0);
                    try { line.ConvertToCurves(); return new[] { line.SizeWidth, line.SizeHeight }; }
                    finally { line.Delete(); }
                };
                probe.Text.Story.CharSpacing = 0;
                double[] base0 = measureProbe();
                // Size scales by image ink height over measured height, clamped to 0.5–2: 30 px at
                // 0.1 mm per pixel is 3 mm against 2.5 mm measured, a factor of 1.2.
                float lineSize = (float)(paragraph.Text.Story.Size * Math.Max(.5, Math.Min(2, target.InkHeight * pixel / Math.Max(.0001, base0[1]))));
                probe.Text.Story.Size = lineSize;
                double[] base1 = measureProbe();
                probe.Text.Story.CharSpacing = 10;
                double advance = measureProbe()[0] - base1[0];
                // Same linear spacing estimate as CalibrateSpacing, measured at the new size.
                float spacing = !(advance > .00001) ? 0f : (float)Math.Max(-80, Math.Min(400, 10 * (target.InkWidth * pixel - base1[0]) / advance));
                paragraph.Text.Story.Size = lineSize;
                paragraph.Text.Story.CharSpacing = spacing;
                frameWidth = Math.Max(frameWidth, target.InkWidth * pixel + paragraph.Text.Story.FirstLineIndent + size * .6);
                // Up to 12 widenings of 6 % each, about twice the starting width at most, with the
                // height raised to at least two ems once widening starts.
                for (int i = 0; i < 12; i++)
                {
                    paragraph.SetSize(frameWidth, frameHeight);
                    if (paragraph.Text.Story.Lines.Count <= 1 && !paragraph.Text.Overflow) break;
                    frameWidth *= 1.06;
                    frameHeight = Math.Max(frameHeight, size * 2);
                }
                if (paragraph.Text.Story.Lines.Count > 1 || paragraph.Text.Overflow)
                    throw new InvalidOperationException("单行文字无法容纳，请调整框宽或字号。");
            }
            finally { if (probe != null) probe.Delete(); }
        }
        /// <summary>
        /// Creates a vertical block: paragraph text with characters turned 90 degrees, then the
        /// whole shape rotated so lines run down the page and aligned by its ink to the block
        /// anchor.
        /// </summary>
        private CorelDRAW.Shape CreateVertical(ImageTextSession session, ImageTextBlock block, CorelDRAW.Layer layer, string font, Color color, double left, double bottom, double width, double height)
        {
            ImageTextRegion style = block.Style;
            // Document units per image pixel, taken from the placed image width.
            double unitsPerPixel = width / session.Image.PixelWidth;
            float size = (float)app.ConvertUnits(style.FontPixels * unitsPerPixel, app.ActiveDocument.Unit, CorelDRAW.cdrUnit.cdrPoint);
            float spacing = CalibrateSpacing(session, block, layer, font, size, unitsPerPixel);
            string[] paragraphs = block.Text.Split('\r');
            // One em of padding on each side keeps rotated characters inside the frame.
            double padding = style.FontPixels * unitsPerPixel;
            double maxAdvance = paragraphs.Where(text => !string.IsNullOrWhiteSpace(text)).Max(text => MeasureLine(layer, text, style.FontFamily, font, size, style.Bold, style.Italic, spacing, true).Width);
            CorelDRAW.Shape shape = null;
            // Any failure after the shape exists deletes it before rethrowing, so no partial
            // vertical shape stays behind.
            try
            {
                // Frame width along the text covers the longer of the block's image height and the
                // longest measured paragraph, plus three ems; frame height holds one line pitch
                // per extra paragraph plus four ems.
                double frameWidth = Math.Max(block.Bounds.Height * unitsPerPixel, maxAdvance) + padding * 3;
                double frameHeight = padding * 4 + (paragraphs.Length - 1) * Math.Max(style.FontPixels, block.LineHeight) * unitsPerPixel;
                shape = layer.CreateParagraphText(0, frameHeight, frameWidth, 0, ImageTextBlock.Normalize(block.Text),
                    CorelDRAW.cdrTextLanguage.cdrLanguageNone, FontCharset(style.FontFamily, font), font, size,
                    style.Bold ? CorelDRAW.cdrTriState.cdrTrue : CorelDRAW.cdrTriState.cdrFalse,
                    style.Italic ? CorelDRAW.cdrTriState.cdrTrue : CorelDRAW.cdrTriState.cdrFalse,
                    CorelDRAW.cdrFontLine.cdrMixedFontLine, CorelDRAW.cdrAlignment.cdrMixedAlignment);
                CorelDRAW.TextRange range = shape.Text.Story;
                // The font is verified before size, style and spacing are set on the story.
                EnsureFont(range, style.FontFamily, font, style.Bold, style.Italic);
                range.Size = size; range.Bold = style.Bold; range.Italic = style.Italic;
                range.CharAngle = 90; range.LeftIndent = range.FirstLineIndent = padding; range.RightIndent = padding;
                range.Alignment = CorelDRAW.cdrAlignment.cdrLeftAlignment; range.CharSpacing = spacing; range.WordSpacing = 100;
                float lineSpacing = (float)app.ConvertUnits(Math.Max(style.FontPixels, block.LineHeight) * unitsPerPixel, app.ActiveDocument.Unit, CorelDRAW.cdrUnit.cdrPoint);
                range.SetLineSpacing(CorelDRAW.cdrLineSpacingType.cdrPointLineSpacing, lineSpacing, 0, lineSpacing);
                if (shape.Text.Overflow) throw new InvalidOperationException("竖排文本框内容溢出，请拆分后再生成。");
                ApplyTextInk(shape, style, color, unitsPerPixel);
                // −90 turns the horizontal lines vertical, and the block angle is subtracted on
                // top of that.
                shape.Rotate(-90 - block.Angle);
                // A curve copy gives the ink box of the rotated text, so the move aligns the ink's
                // top-left corner, not the frame's, with the anchor.
                CorelDRAW.Shape check = shape.Duplicate(0, 0);
                try
                {
                    check.ConvertToCurves();
                    Point target = session.ToDocument(block.Anchor, left, bottom, width, height);
                    shape.Move(target.X - check.LeftX, target.Y - check.TopY);
                }
                finally { check.Delete(); }
                shape.Name = "图片段落 " + block.Id;
                if (ImageTextBlock.Normalize(range.Text) != ImageTextBlock.Normalize(block.Text)) throw new InvalidOperationException("CDR 竖排文字内容校验失败。");
                return shape;
            }
            catch { if (shape != null) shape.Delete(); throw; }
        }
        /// <summary>
        /// Creates the text output for a session and returns a summary message. Every check that
        /// can fail on stale state or bad input runs before the command group opens; shape creation
        /// runs inside it, and any error there is undone in one step and rethrown wrapped.
        /// </summary>
        public string Generate(ImageTextSession session)
        {
            using (DocumentOperation.Enter())
            {
            if (app == null || app.Documents.Count == 0) throw new InvalidOperationException("请先在 CDR 中打开文档，再生成文字。");
            ImageTextBlock[] blocks = session.Blocks.Where(b => b.Included && !string.IsNullOrWhiteSpace(b.Text)).ToArray();
            // Blocks are measured before any of their layout values are read below.
            foreach (ImageTextBlock block in blocks) block.Measure();
            // With blocks, each block's style region stands for it; otherwise loose regions with
            // text are used and become artistic text.
            ImageTextRegion[] regions = session.Blocks.Count > 0 ? blocks.Select(b => b.Style).ToArray()
                : session.Regions.Where(r => r.Included && !string.IsNullOrWhiteSpace(r.Text)).ToArray();
            if (regions.Length == 0) throw new InvalidOperationException("请至少选择一个要生成的文本框。");
            CorelDRAW.Document doc = app.ActiveDocument;
            CorelDRAW.Page page = doc.ActivePage;
            // Generation must happen in the same document and page as the source read and as the
            // previous output, compared by active state and index.
            if (session.Source != null && (!session.Source.Document.Active || session.Source.Document.Index != doc.Index || session.Source.Page.Index != page.Index))
                throw new InvalidOperationException("请回到读取图片时的文档和页面。");
            if (session.OutputDocument != null && (!session.OutputDocument.Active || session.OutputDocument.Index != doc.Index || session.OutputPage.Index != page.Index))
                throw new InvalidOperationException("请回到上次生成文字的文档和页面。");
            if (!page.ActiveLayer.Editable || !page.ActiveLayer.Visible) throw new InvalidOperationException("请选择可见且可编辑的图层。");
            double left, bottom, width, height;
            if (session.Source != null)
            {
                OcrSelectionSnapshot source = session.Source;
                CorelDRAW.ShapeRange sourceRange = app.CreateShapeRange();
                // Every recorded source shape must still exist, searched inside groups too.
                foreach (int id in source.SourceIds)
                {
                    CorelDRAW.Shape sourceShape = Find(page.Shapes, id);
                    if (sourceShape == null) throw new InvalidOperationException("来源图片已删除，请重新读取选区。");
                    sourceRange.Add(sourceShape);
                }
                left = app.ConvertUnits(source.LeftX, source.Unit, doc.Unit);
                bottom = app.ConvertUnits(source.BottomY, source.Unit, doc.Unit);
                width = app.ConvertUnits(source.Width, source.Unit, doc.Unit);
                height = app.ConvertUnits(source.Height, source.Unit, doc.Unit);
                // Recorded bounds are converted to the current unit and must match the source
                // shapes' present bounds within 0.02 mm.
                double tolerance = app.ConvertUnits(.02, CorelDRAW.cdrUnit.cdrMillimeter, doc.Unit);
                if (Math.Abs(sourceRange.LeftX - left) > tolerance || Math.Abs(sourceRange.BottomY - bottom) > tolerance || Math.Abs(sourceRange.SizeWidth - width) > tolerance || Math.Abs(sourceRange.SizeHeight - height) > tolerance)
                    throw new InvalidOperationException("来源图片的位置或尺寸已改变，请重新读取选区。");
                ValidateSourcePixels(session, sourceRange, doc, left, bottom, width, height);
            }
            else
            {
                // Without a source selection the image file is imported; its width must be a
                // number in (0, 5000] mm, and NaN needs its own test because comparisons with NaN
                // are false.
                if (session.OutputWidthMm <= 0 || session.OutputWidthMm > 5000 || double.IsNaN(session.OutputWidthMm))
                    throw new InvalidOperationException("图片输出宽度应为 0–5000 mm。");
                width = app.ConvertUnits(session.OutputWidthMm, CorelDRAW.cdrUnit.cdrMillimeter, doc.Unit);
                // Height keeps the image's aspect ratio, so 100 mm for 2000 × 1000 pixels gives 50
                // mm, and the image is centred on the page.
                height = width * session.Image.PixelHeight / session.Image.PixelWidth;
                left = page.LeftX + (page.SizeWidth - width) / 2;
                bottom = page.BottomY + (page.SizeHeight - height) / 2;
            }
            CorelDRAW.Shape previous = session.GeneratedGroupId == 0 ? null : Find(page.Shapes, session.GeneratedGroupId);
            // If the recorded group ID no longer resolves but a shape with the output name is
            // present, the host's undo or redo has replaced the object, so generation stops.
            if (session.GeneratedGroupId != 0 && previous == null && page.Shapes.Cast<CorelDRAW.Shape>().Any(s => s.Name == "图片文字 · " + session.Id))
                throw new InvalidOperationException("生成记录已在 CDR 中撤销或重做，请重新读取图片后生成。");
            // The previous output may only be replaced if its name and signature are unchanged
            // since the last run.
            if (previous != null && (previous.Name != "图片文字 · " + session.Id || Signature(previous) != session.OutputSignature))
                throw new InvalidOperationException("上次生成的对象已在 CDR 中编辑，请重新读取图片后生成。");
            // All per-region checks run here; ToArray forces them before any shape is created, so
            // a bad region stops generation without touching the document.
            var created = regions.Select(r =>
            {
                System.Windows.Media.GlyphTypeface glyph;
                Typeface desired = new Typeface(new FontFamily(r.FontFamily), r.Italic ? FontStyles.Italic : FontStyles.Normal, r.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
                // Every non-whitespace character must have a glyph in the resolved typeface.
                if (!desired.TryGetGlyphTypeface(out glyph) || r.Text.Where(c => !char.IsWhiteSpace(c)).Any(c => !glyph.CharacterToGlyphMap.ContainsKey(c)))
                    throw new InvalidOperationException("字体缺少当前文字，请选择其他本机字体：" + r.FontFamily);
                string hostFont = ResolveOutputFont(r.FontFamily, glyph);
                // When the region records a font source, the typeface it resolves to must come
                // from the same font file as the installed one, by path or by content.
                if (!string.IsNullOrEmpty(r.FontSource))
                {
                    Typeface source = new Typeface(new FontFamily(r.FontSource), r.Italic ? FontStyles.Italic : FontStyles.Normal, r.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
                    GlyphTypeface sourceGlyph;
                    if (!source.TryGetGlyphTypeface(out sourceGlyph) || !SameFontFile(sourceGlyph.FontUri, glyph.FontUri))
                        throw new InvalidOperationException("本机同名字体与字库文件不同，请安装字库中的字体并让 CDR 加载后再生成：" + r.FontFamily);
                }
                // Adding the two values catches NaN or infinity in either with one test; limits
                // are 4–500 pixels and 0.5–2 width scale.
                if (double.IsNaN(r.FontPixels + r.WidthScale) || double.IsInfinity(r.FontPixels + r.WidthScale) || r.FontPixels < 4 || r.FontPixels > 500 || r.WidthScale < .5 || r.WidthScale > 2)
                    throw new InvalidOperationException("字号或宽度比例超出范围。");
                return new { Region = r, HostFont = hostFont, Color = (Color)ColorConverter.ConvertFromString(r.ColorHex) };
            }).ToArray();
            // Host settings are saved so the finally block can restore them however generation
            // ends.
            bool optimization = app.Optimization, events = app.EventsEnabled, grouped = false, anyCreated = false;
            Exception error = null;
            CorelDRAW.Shape output = null;
            try
            {
                doc.BeginCommandGroup("图片文字原位生成"); grouped = true; app.Optimization = true; app.EventsEnabled = false;
                CorelDRAW.ShapeRange newShapes = app.CreateShapeRange();
                if (session.Source == null)
                {
                    CorelDRAW.Layer layer = page.ActiveLayer;
                    // StaticIDs present before import let the shapes added by the import be
                    // identified.
                    HashSet<int> before = new HashSet<int>(layer.Shapes.Cast<CorelDRAW.Shape>().Select(s => s.StaticID));
                    CorelDRAW.Shape[] imported;
                    // Imported shapes are collected in finally, so anyCreated is set even if
                    // Import throws after adding something, and the undo then removes it.
                    try { layer.Import(session.FilePath, CorelDRAW.cdrFilter.cdrPNG, app.CreateStructImportOptions()); }
                    finally { imported = layer.Shapes.Cast<CorelDRAW.Shape>().Where(s => !before.Contains(s.StaticID)).ToArray(); anyCreated |= imported.Length > 0; }
                    CorelDRAW.Shape bitmap = imported.SingleOrDefault(s => s.Type == CorelDRAW.cdrShapeType.cdrBitmapShape);
                    // The import must add exactly one shape, and it must be a bitmap.
                    if (bitmap == null || imported.Length != 1) throw new InvalidOperationException("图片导入未完成，请重试生成。");
                    bitmap.SetSize(width, height); bitmap.LeftX = left; bitmap.BottomY = bottom; bitmap.Name = "来源图片"; newShapes.Add(bitmap);
                }
                foreach (var item in created)
                {
                    ImageTextRegion r = item.Region;
                    // The block owning this region, if any; regions without one become artistic
                    // text.
                    ImageTextBlock block = blocks.FirstOrDefault(b => b.Style == r);
                    if (block != null)
                    {
                        if (block.Vertical)
                        {
                            CorelDRAW.Shape vertical = CreateVertical(session, block, page.ActiveLayer, item.HostFont, item.Color, left, bottom, width, height);
                            anyCreated = true; newShapes.Add(vertical);
                            continue;
                        }
                        // Pixel sizes convert to document units by their share of the image width
                        // or height.
                        double lineWidth = block.Bounds.Width / session.Image.PixelWidth * width;
                        double frameHeight = block.FrameHeight / session.Image.PixelHeight * height;
                        // Font size is the region's pixel height scaled to the placed image
                        // height, converted to points.
                        float size = (float)app.ConvertUnits(r.FontPixels / session.Image.PixelHeight * height, app.ActiveDocument.Unit, CorelDRAW.cdrUnit.cdrPoint);
                        float calibrated = CalibrateSpacing(session, block, page.ActiveLayer, item.HostFont, size, width / session.Image.PixelWidth);
                        Point anchor = block.Anchor;
                        double indent = 0, leftIndent = 0;
                        // For an unchanged single source line without a label gap, the frame is
                        // widened to the measured line plus 0.2 em so it does not wrap.
                        if (block.UseSourceLayout && block.Lines.Count == 1 && block.Text == block.Original)
                        {
                            if (!block.LabelGapPixels.HasValue)
                            {
                                LineMetrics metrics = MeasureLine(page.ActiveLayer, block.Text, r.FontFamily, item.HostFont, size, r.Bold, r.Italic, calibrated);
                                lineWidth = Math.Max(lineWidth, metrics.Left + metrics.Width + r.FontPixels * .20 / session.Image.PixelWidth * width);
                            }
                        }
                        // For nearly horizontal blocks, under 2 degrees, the frame is positioned
                        // from the first line's ink rather than its box.
                        if (block.Lines.Count > 0 && Math.Abs(block.Angle) < 2)
                        {
                            ImageTextRegion first = block.Lines[0];
                            FontRaster ink = LocalFontMatcher.Rasterize(session.Image, first.Bounds);
                            LineMetrics line = MeasureLine(page.ActiveLayer, ImageTextBlocks.LayoutText(first), r.FontFamily, item.HostFont, size, r.Bold, r.Italic, calibrated);
                            // The indent is the horizontal distance from the anchor to the image
                            // ink, minus where the host's ink starts inside its frame; the
                            // anchor's Y moves up so the frame top sits the host's top offset
                            // above the ink top, and 0.12 em is added as width margin.
                            indent = (first.Bounds.Left + ink.InkLeft - block.Anchor.X) / session.Image.PixelWidth * width - line.Left;
                            anchor = new Point(block.Anchor.X, first.Bounds.Top + ink.InkTop - line.Top / height * session.Image.PixelHeight);
                            lineWidth += r.FontPixels * .12 / session.Image.PixelWidth * width;
                            // A negative indent becomes a left indent: the anchor moves left by
                            // the same amount and the frame widens by it, so −0.3 mm gives a 0.3
                            // mm left indent and a 0.3 mm wider frame.
                            if (indent < 0) { leftIndent = -indent; anchor.X += indent / width * session.Image.PixelWidth; lineWidth -= indent; indent = 0; }
                        }
                        CorelDRAW.Shape shape = page.ActiveLayer.CreateParagraphText(0, frameHeight, lineWidth, 0, block.OutputText,
                            CorelDRAW.cdrTextLanguage.cdrLanguageNone, FontCharset(r.FontFamily, item.HostFont), item.HostFont,
                            size,
                            r.Bold ? CorelDRAW.cdrTriState.cdrTrue : CorelDRAW.cdrTriState.cdrFalse,
                            r.Italic ? CorelDRAW.cdrTriState.cdrTrue : CorelDRAW.cdrTriState.cdrFalse,
                            CorelDRAW.cdrFontLine.cdrMixedFontLine, CorelDRAW.cdrAlignment.cdrMixedAlignment);
                        // Added to newShapes at once so it is grouped, or undone, with the rest.
                        anyCreated = true; newShapes.Add(shape); shape.Name = "图片段落 " + block.Id;
                        CorelDRAW.TextRange range = shape.Text.Story;
                        EnsureFont(range, r.FontFamily, item.HostFont, r.Bold, r.Italic);
                        // Story-wide settings are applied after EnsureFont has fixed the font.
                        range.Size = size; range.Bold = r.Bold; range.Italic = r.Italic; range.RightIndent = 0; range.LeftIndent = leftIndent; range.FirstLineIndent = indent; range.CharSpacing = calibrated; range.WordSpacing = 100;
                        range.Alignment = CorelDRAW.cdrAlignment.cdrLeftAlignment;
                        float lineSpacing = (float)app.ConvertUnits(Math.Max(r.FontPixels, block.LineHeight) / session.Image.PixelHeight * height, app.ActiveDocument.Unit, CorelDRAW.cdrUnit.cdrPoint);
                        range.SetLineSpacing(CorelDRAW.cdrLineSpacingType.cdrPointLineSpacing, lineSpacing, 0, lineSpacing);
                        // Tabs, single-line fit and ink go in this order; FitSourceLine may
                        // enlarge lineWidth and frameHeight, which the overflow loop and the
                        // centring below then use.
                        ApplyLabelTabs(shape, block, item.HostFont, size, calibrated, width / session.Image.PixelWidth);
                        FitSourceLine(session, block, shape, width / session.Image.PixelWidth, ref lineWidth, ref frameHeight);
                        ApplyTextInk(shape, r, item.Color, width / session.Image.PixelWidth);
                        // Up to 8 height increases of 25 % each, about six times the starting
                        // height, before giving up.
                        for (int fit = 0; shape.Text.Overflow && fit < 8; fit++) { frameHeight *= 1.25; shape.SetSize(lineWidth, frameHeight); }
                        if (shape.Text.Overflow) throw new InvalidOperationException("文本框内容过长，请增大宽度或拆分后再生成。");
                        double localHeight = frameHeight / height * session.Image.PixelHeight, theta = block.Angle * Math.PI / 180;
                        double localWidth = lineWidth / width * session.Image.PixelWidth;
                        // Frame centre in image pixels: from the anchor as top-left corner, half
                        // the width along the text direction and half the height across it,
                        // rotated by the block angle in the image's downward y system.
                        Point localCenter = new Point(anchor.X + localWidth / 2 * Math.Cos(theta) - localHeight / 2 * Math.Sin(theta), anchor.Y + localWidth / 2 * Math.Sin(theta) + localHeight / 2 * Math.Cos(theta));
                        // The angle is negated because document y points up while image y points
                        // down.
                        shape.Rotate(-block.Angle);
                        Point center = session.ToDocument(localCenter, left, bottom, width, height);
                        shape.CenterX = center.X; shape.CenterY = center.Y;
                        // For tilted single lines the centring is refined by moving the ink's
                        // top-left corner onto the first line's image ink corner.
                        if (Math.Abs(block.Angle) > 2 && block.UseSourceLayout && block.Lines.Count == 1)
                        {
                            ImageTextRegion first = block.Lines[0];
                            FontRaster ink = LocalFontMatcher.Rasterize(session.Image, first.Bounds);
                            CorelDRAW.Shape check = shape.Duplicate(0, 0);
                            try
                            {
                                check.ConvertToCurves();
                                Point target = session.ToDocument(new Point(first.Bounds.Left + ink.InkLeft, first.Bounds.Top + ink.InkTop), left, bottom, width, height);
                                shape.Move(target.X - check.LeftX, target.Y - check.TopY);
                            }
                            finally { check.Delete(); }
                        }
                        // The host's text, normalized, must equal the intended output text
                        // exactly.
                        if (ImageTextBlock.Normalize(range.Text) != block.OutputText)
                            throw new InvalidOperationException("CDR 段落文字内容校验失败。");
                        continue;
                    }
                    // Each region without a block becomes one line of artistic text at the origin,
                    // positioned below.
                    CorelDRAW.Shape artistic = page.ActiveLayer.CreateArtisticText(0, 0, r.Text, CorelDRAW.cdrTextLanguage.cdrLanguageNone,
                        FontCharset(r.FontFamily, item.HostFont), item.HostFont,
                        (float)app.ConvertUnits(r.FontPixels / session.Image.PixelHeight * height, app.ActiveDocument.Unit, CorelDRAW.cdrUnit.cdrPoint),
                        r.Bold ? CorelDRAW.cdrTriState.cdrTrue : CorelDRAW.cdrTriState.cdrFalse,
                        r.Italic ? CorelDRAW.cdrTriState.cdrTrue : CorelDRAW.cdrTriState.cdrFalse,
                        CorelDRAW.cdrFontLine.cdrMixedFontLine, CorelDRAW.cdrAlignment.cdrMixedAlignment);
                    anyCreated = true; newShapes.Add(artistic); artistic.Name = "图片文字 " + r.Id;
                    EnsureFont(artistic.Text.Story, r.FontFamily, item.HostFont, r.Bold, r.Italic);
                    artistic.Fill.ApplyUniformFill(app.CreateRGBColor(item.Color.R, item.Color.G, item.Color.B));
                    artistic.Outline.Type = CorelDRAW.cdrOutlineType.cdrNoOutline;
                    // The width scale stretches the text horizontally before rotation, so
                    // textWidth below includes it.
                    if (Math.Abs(r.WidthScale - 1) > .00001) artistic.SetSize(artistic.SizeWidth * r.WidthScale, artistic.SizeHeight);
                    double textWidth = artistic.SizeWidth / width * session.Image.PixelWidth, textTheta = r.Angle * Math.PI / 180;
                    artistic.Rotate(-r.Angle);
                    // Polygon[0] serves as the origin corner and its distance to Polygon[3] as the
                    // line height; the centre is then found as for paragraphs.
                    Point origin = r.Polygon[0], right = r.Polygon[3];
                    double textHeight = (right - origin).Length;
                    Point textCenter = new Point(origin.X + textWidth / 2 * Math.Cos(textTheta) - textHeight / 2 * Math.Sin(textTheta),
                        origin.Y + textWidth / 2 * Math.Sin(textTheta) + textHeight / 2 * Math.Cos(textTheta));
                    Point textPoint = session.ToDocument(textCenter, left, bottom, width, height);
                    artistic.CenterX = textPoint.X; artistic.CenterY = textPoint.Y;
                    if (artistic.Text.Story.Text != r.Text) throw new InvalidOperationException("CDR 文字内容校验失败。");
                }
                // Shape ranges are 1-based, so a single shape is item 1 and is used without
                // grouping.
                output = newShapes.Count > 1 ? newShapes.Group() : newShapes[1];
                output.Name = "图片文字 · " + session.Id;
                // The old output is deleted only after the new one exists and inside the same
                // command group, so one undo brings it back.
                if (previous != null) previous.Delete();
                output.CreateSelection();
            }
            catch (Exception ex) { error = ex; }
            finally
            {
                // The command group is closed before undoing, so Undo(1) reverts the whole group
                // as one step. anyCreated keeps Undo from reverting some earlier user action when
                // nothing was added.
                try { if (grouped) doc.EndCommandGroup(); if (error != null && anyCreated) doc.Undo(1); }
                finally
                {
                    // The nested finally restores Optimization even if restoring EventsEnabled
                    // throws.
                    try { app.EventsEnabled = events; }
                    finally { app.Optimization = optimization; }
                }
            }
            // The original exception stays attached as the inner exception.
            if (error != null) throw new InvalidOperationException("生成失败：" + error.Message, error);
            // Recorded so the next call can find this output, check it for edits and replace it.
            session.GeneratedGroupId = output.StaticID; session.OutputDocument = doc; session.OutputPage = page; session.OutputSignature = Signature(output);
            // A refresh failure is ignored because the shapes already exist.
            try { doc.ActiveWindow.Refresh(); } catch (System.Runtime.InteropServices.COMException) { }
            return "已生成 " + regions.Length + (session.Blocks.Count > 0 ? " 个可编辑段落文本框" : " 行可编辑文字") + "，Ctrl+Z 可整体撤销。";
            }
        }
        /// <summary>
        /// Two font files count as the same if their local paths match ignoring case, or if their
        /// lengths and SHA-256 hashes are equal; URIs that are not files never match.
        /// </summary>
        private static bool SameFontFile(Uri a, Uri b)
        {
            if (!a.IsFile || !b.IsFile) return false;
            if (string.Equals(a.LocalPath, b.LocalPath, StringComparison.OrdinalIgnoreCase)) return true;
            using (FileStream left = File.OpenRead(a.LocalPath), right = File.OpenRead(b.LocalPath))
            using (SHA256 sha = SHA256.Create()) return left.Length == right.Length && sha.ComputeHash(left).SequenceEqual(sha.ComputeHash(right));
        }
    }
}
