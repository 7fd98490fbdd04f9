/*
 * Ranks the document's installed fonts for each recognized text line by rendering the line's own
 * text and scoring ink overlap against pixels cropped from a canvas image. Match crops each line
 * (or joins up to three samples), splits the text into Han and Latin runs, and ranks fonts for
 * each run through Compare. Compare scores every font on a 24-pixel pass, then re-renders the best
 * 36 at 48 pixels with some letter-spacing variants. Within one call, the names from strong
 * rankings are kept in a shared list and tried first on later lines and segments. A run may become
 * several parts when its pieces clearly prefer another family, and the other parts are scored
 * against the main part's best font.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;

namespace CdrSpotOutline.TextRecovery {
    // Identify a font from the canvas raster: render the open document's own
    // font list at each text line's cap-height and score ink overlap. Nothing
    // here touches the network or the account — glyphs never leave the machine.
    static class FontMatcher {
        public const int MaskHeight = 48;            // rendered/scored at cap-height
        const int CoarseHeight = 24;                 // first pass, half resolution
        const int MaskMaxWidth = 960;                // longer lines target is downsampled, not squashed
        const int CoarseKeep = 36;                   // survivors re-rendered at full height
        const int FinalKeep = 5;                     // results per line that reach the UI
        /// <summary>
        /// Letter spacings in em, tried only for up to the first eight coarse survivors whose
        /// full-height score is still below 0.9.
        /// </summary>
        static readonly float[] Trackings = { -0.08f, -0.04f, -0.02f, 0.02f, 0.04f, 0.08f, 0.12f, 0.16f };
        /// <summary>
        /// Used only for the progress total: each coarse survivor counts as nine steps, whether or
        /// not any tracking is tried.
        /// </summary>
        const int TrackSteps = 9;                    // jobs per coarse candidate (1 + 8 tracking gears)
        /// <summary>
        /// Example: a render at tracking 0.16 loses 0.004, so it replaces the untracked score only
        /// if it beats it by more than that.
        /// </summary>
        const double TrackPenalty = 0.025;           // per |tracking| em, so the simpler font wins ties
        const double GoodEnough = 0.7;               // below this the row is flagged for review
        // Segmentation splits CJK and Latin into separate targets; a font splits
        // with them only when it is clearly better for one script, and never
        // between the faces of the same family.
        const double SplitGain = 0.05;
        /// <summary>
        /// Compare drops candidates scoring below this after taking the top five, so a ranking can
        /// hold fewer than five or none.
        /// </summary>
        const double KeepRatio = 0.31;               // one below this is treated as a miss, not a match

        /// <summary>
        /// One ranked font: its score and a PNG preview of the render that produced the score.
        /// </summary>
        sealed class Candidate { public string Name; public double Similarity; public string Preview; }
        /// <summary>
        /// One script's segments on a line, their joint target mask and its ranking, which is never
        /// empty.
        /// </summary>
        sealed class Group { public Segmentation.Kind Kind; public List<Segmentation.Seg> Segments; public List<Candidate> Candidates; public GlyphMask Target; }
        /// <summary>
        /// One entry of a result row: either a whole group, or a single segment when its group was
        /// split.
        /// </summary>
        sealed class Part {
            public Segmentation.Kind Kind;
            public int[][] Ranges;
            public string Text;
            public List<Candidate> Candidates;
            public string Original;
            public GlyphMask Target;      // kept for cross-row alignment only, never serialized
            public bool Main;             // the scored part; others are aligned to it
            public double MainSimilarity;
        }

        public static object Match(string imagePath, Dictionary<string, object> request, Action<object> progress) {
            // Non-string and empty entries are dropped and duplicates removed, keeping each name's
            // first position.
            var requested = Json.Array(request, "fonts")
                .Select(v => v as string).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToArray();
            var lines = Json.Array(request, "lines");
            // A request must hold between one and twenty lines, otherwise the whole call fails.
            if (lines.Length < 1 || lines.Length > 20) throw new Exception("字体比较参数无效。");

            // Requested names missing from the catalog are dropped without a warning.
            var catalog = CdrFonts.Catalog();
            // Keep the caller's order (it is ranked by CJK coverage) even if
            // several file names point at one installed face.
            var resolved = requested.Where(catalog.ContainsKey).ToArray();
            var results = new List<object>();
            var sw = Stopwatch.StartNew();
            // Fonts that matched strongly earlier are tried first; the whole
            // list is searched only when none of them matches strongly.
            var known = new List<string>();
            int fullSearches = 0, reusedSearches = 0;

            // Ranks against the known list first and falls back to every resolved font when that
            // ranking is not Strong; the full ranking then replaces it entirely.
            List<Candidate> RankWithReuse(GlyphMask target, string sample, int row) {
                var ranked = known.Count == 0 ? new List<Candidate>() : Compare(target, sample, known.ToArray(), catalog, target.W, progress, row, lines.Length);
                if (Strong(ranked)) { reusedSearches++; }
                else { ranked = Compare(target, sample, resolved, catalog, target.W, progress, row, lines.Length); fullSearches++; }
                // A strong ranking moves its names to the front of the known list, ahead of older
                // names, and the list keeps at most 24 names.
                if (Strong(ranked)) known = ranked.Select(c => c.Name).Concat(known).Distinct().Take(CoarseHeight).ToList();
                return ranked;
            }

            using (var bitmap = new Bitmap(imagePath)) {
                // Images wider or taller than 4500 pixels are rejected before any line is read.
                if (bitmap.Width > 4500 || bitmap.Height > 4500) throw new Exception("识别图片过大。");

                for (int i = 0; i < lines.Length; i++) {
                    var line = (Dictionary<string, object>)lines[i];
                    var text = Json.Str(line, "text");
                    // A blank or overlong line gives a warning row, and the remaining lines are
                    // still processed.
                    if (string.IsNullOrWhiteSpace(text) || text.Length > 120) {
                        results.Add(Warn(i, "单行最多 120 字，请分段比较。")); continue;
                    }
                    var samples = line.ContainsKey("samples") ? Json.Array(line, "samples") : new object[0];
                    GlyphMask normalized;
                    int[][] columns;
                    // Merged samples: at most three, and their texts joined by single spaces must
                    // equal the line text exactly. Each sample is scaled to height 48, and a
                    // 4-pixel gap between samples becomes the column of the joining space.
                    // Example: "AB" at width 100 followed by "CD" gives columns for A and B, then
                    // the space at [100,4], then C starting at 104.
                    if (samples.Length > 0) {
                        if (samples.Length > 3 || string.Join(" ", samples.Cast<Dictionary<string, object>>().Select(s => Json.Str(s, "text"))) != text)
                            throw new Exception("合并字体样本无效。");
                        var masks = new List<GlyphMask>(); var cols = new List<int[]>(); int merged = 0;
                        foreach (var source in samples.Cast<Dictionary<string, object>>()) {
                            var sample = ReadSample(bitmap, source); if (sample == null) throw new Exception("合并样本中没有可比较的字形，请重新识别。");
                            var mask = sample.Item1; double scale = MaskHeight / (double)mask.H;
                            int width = Math.Max(1, (int)Math.Round(mask.W * scale));
                            if (masks.Count > 0) { cols.Add(new[] { merged, 4 }); merged += 4; }
                            int chars = Json.Str(source, "text").Length;
                            // Without recognizer columns the width is shared evenly: width 96 with
                            // three characters gives starts 0, 32 and 64, each 32 wide.
                            for (int j = 0; j < chars; j++) cols.Add(sample.Item2 == null
                                ? new[] { merged + j * width / chars, Math.Max(1, width / chars) }
                                : new[] { merged + (int)Math.Round(sample.Item2[j][0] * scale), Math.Max(1, (int)Math.Round(sample.Item2[j][1] * scale)) });
                            masks.Add(mask.Normalize(new[] { 0, 0, mask.W, mask.H }, width, MaskHeight)); merged += width;
                        }
                        // The merged mask starts white, and each sample's rows are copied at x,
                        // which then advances by the sample's width plus the same 4-pixel gap.
                        var pixels = Enumerable.Repeat((byte)255, merged * MaskHeight).ToArray(); int x = 0;
                        foreach (var m in masks) { for (int y = 0; y < MaskHeight; y++) Array.Copy(m.Pixels, y * m.W, pixels, y * merged + x, m.W); x += m.W + 4; }
                        normalized = new GlyphMask(merged, MaskHeight, pixels); columns = cols.ToArray();
                    } else {
                        // A single crop with no ink yields a warning row instead of an error.
                        var sample = ReadSample(bitmap, line);
                        if (sample == null) { results.Add(Warn(i, "没有找到可比较的字形。")); continue; }
                        normalized = sample.Item1; columns = sample.Item2;
                    }
                    // Columns can be null here, for vertical lines or when no character boxes were
                    // sent; InferColumns is given the text length and mask width.
                    var segments = Segmentation.Split(text, columns);
                    Segmentation.InferColumns(segments, text.Length, normalized.W);

                    var groups = new List<Group>();
                    // Han runs are handled before Latin runs, and segments of any other kind take
                    // no part in scoring. Each script's segments are sliced together into a single
                    // target.
                    foreach (var kind in new[] { Segmentation.Kind.Han, Segmentation.Kind.Latin }) {
                        var subset = segments.Where(s => s.Kind == kind).ToList();
                        if (subset.Count == 0) continue;
                        var target = TargetOf(normalized, subset);
                        if (target == null) continue;
                        var candidates = RankWithReuse(target, JoinSegments(subset), i);
                        if (candidates.Count > 0)
                            groups.Add(new Group { Kind = kind, Segments = subset, Candidates = candidates, Target = target });
                    }
                    // A line whose runs could not be rendered or scored by any font gives a
                    // warning row.
                    if (groups.Count == 0) { results.Add(Warn(i, "没有字体能渲染这些字（可能缺字或缺少本机字体）。")); continue; }

                    var parts = new List<Part>();
                    foreach (var group in groups) {
                        var split = false; var per = new List<Tuple<Segmentation.Seg, List<Candidate>>>();
                        // Splitting is considered only for a single-crop line with at least two
                        // segments of this script whose joint ranking is not Strong. Each segment
                        // is then ranked alone, which also feeds the known list.
                        if (samples.Length == 0 && group.Segments.Count >= 2 && !Strong(group.Candidates)) {
                            var gains = new List<double>();
                            foreach (var seg in group.Segments) {
                                var one = TargetOf(normalized, new List<Segmentation.Seg> { seg });
                                if (one == null) continue;
                                // Only pieces long enough count as evidence
                                // for splitting the run.
                                var all = RankWithReuse(one, seg.Text, i);
                                if (all.Count == 0) continue;
                                per.Add(Tuple.Create(seg, all));
                                // Long pieces are at least two Han or three Latin characters.
                                // Example: group best 0.70 and long pieces at 0.78 (same family)
                                // and 0.74 average 0.76, a gain of 0.06, so the run splits.
                                if (seg.Length >= (group.Kind == Segmentation.Kind.Han ? 2 : 3)) {
                                    gains.Add(all[0].Similarity);
                                    if (all[0].Similarity - group.Candidates[0].Similarity >= SplitGain &&
                                        !SameFamily(catalog, all[0].Name, group.Candidates[0].Name)) split = true;
                                }
                            }
                            // When the long pieces on average clearly beat the
                            // whole run, they are not one typeface.
                            if (gains.Count >= 2 && gains.Average() - group.Candidates[0].Similarity >= SplitGain)
                                split = true;
                        }
                        // A split needs a ranking for every segment; otherwise a single part keeps
                        // all the segments' ranges and the joint ranking.
                        if (split && per.Count == group.Segments.Count) {
                            foreach (var piece in per) parts.Add(new Part {
                                Kind = group.Kind, Ranges = new[] { new[] { piece.Item1.Start, piece.Item1.Length } },
                                Text = piece.Item1.Text, Candidates = piece.Item2,
                                Original = TargetOf(normalized, new List<Segmentation.Seg> { piece.Item1 }).ToPngBase64(),
                                Target = TargetOf(normalized, new List<Segmentation.Seg> { piece.Item1 })
                            });
                        } else parts.Add(new Part {
                            Kind = group.Kind, Ranges = group.Segments.Select(s => new[] { s.Start, s.Length }).ToArray(),
                            Text = JoinSegments(group.Segments), Candidates = group.Candidates,
                            Original = group.Target.ToPngBase64(), Target = group.Target
                        });
                    }
                    // The main part has the highest score: characters in 0x3400–0x9FFF count 1000
                    // each, plus the text length. For example "字体AB" scores 2004 against 9 for
                    // "Helvetica". Strict comparison lets the earlier part, the Han one, win ties.
                    int main = 0, rank = -1;
                    for (int k = 0; k < parts.Count; k++) {
                        int score = parts[k].Text.Count(ch => ch >= 0x3400 && ch <= 0x9fff) * 1000 + parts[k].Text.Length;
                        if (score > rank) { rank = score; main = k; }
                    }
                    parts[main].Main = true;
                    // Every other part is scored against the main part's best
                    // font; Latin parts are reordered with a tiebreak that
                    // favours faces made for Latin letters.
                    var mainName = parts[main].Candidates[0].Name;
                    foreach (var part in parts) {
                        if (part.Main) continue;
                        // Scored with the main font alone; it is 0 when that font fails to render
                        // or falls below KeepRatio.
                        part.MainSimilarity = Compare(part.Target, part.Text, new[] { mainName }, catalog, part.Target.W, progress, i, lines.Length)
                            .Select(c => c.Similarity).DefaultIfEmpty(0).Max();
                        // Only the order changes: LatinWeighted adds 0.002 for faces whose family
                        // carries none of the CJK markers, while the reported similarities stay as
                        // they were.
                        if (part.Kind == Segmentation.Kind.Latin)
                            part.Candidates = part.Candidates.OrderByDescending(c => LatinWeighted(catalog, c)).ToList();
                    }
                    // The review warning depends only on the main part's best score being below
                    // 0.7.
                    bool weak = parts.Where(p => p.Main).All(p => p.Candidates.Count == 0 || p.Candidates[0].Similarity < GoodEnough);
                    // The top-level candidates and original repeat the main part, and compared
                    // counts the candidates across all parts.
                    results.Add(new {
                        index = i,
                        candidates = parts[main].Candidates.Select(c => new { name = c.Name, similarity = c.Similarity, preview = c.Preview }).ToArray(),
                        original = parts[main].Original,
                        parts = parts.Select(p => {
                            return new { script = p.Kind == Segmentation.Kind.Han ? "han" : "latin", ranges = p.Ranges, text = p.Text,
                                candidates = p.Candidates.Select(c => new { name = c.Name, similarity = c.Similarity, preview = c.Preview }).ToArray(), original = p.Original,
                                main = p.Main, mainSimilarity = p.Main ? (double?)null : p.MainSimilarity };
                        }).ToArray(),
                        compared = parts.Sum(p => p.Candidates.Count),
                        warning = weak ? "相似度偏低，可能缺少字体或原稿有变形；请人工比较。" : "候选按字形相似度排序，仍需核对原字体。"
                    });
                }
            }
            // Writes a diagnostic summary of counts and time; no glyph data is included.
            Diag.Match("lines=" + lines.Length + " requested=" + requested.Length + " resolved=" + resolved.Length
                + " full=" + fullSearches + " reused=" + reusedSearches + " elapsed=" + sw.ElapsedMilliseconds + "ms");
            return new { type = "result", ok = true, rows = results, requestedFonts = requested.Length, resolvedFonts = resolved.Length,
                elapsedMs = sw.ElapsedMilliseconds, fullSearches, reusedSearches };
        }

        /// <summary>
        /// Coordinates are fractions of the image, with y measured from the bottom and a 0.0001
        /// tolerance at the far edges. Example: y=0.2, h=0.1 on a 1000-pixel-high image gives top
        /// 700 and bottom 800.
        /// </summary>
        static Tuple<GlyphMask, int[][]> ReadSample(Bitmap bitmap, Dictionary<string, object> line) {
            double x = Json.Num(line, "x", double.NaN), y = Json.Num(line, "y", double.NaN),
                   w = Json.Num(line, "width", double.NaN), h = Json.Num(line, "height", double.NaN);
            if (!(x >= 0 && y >= 0 && w > 0 && h > 0 && x + w <= 1.0001 && y + h <= 1.0001))
                throw new Exception("文字行坐标超出图片。");
            int left = (int)(x * bitmap.Width), top = Math.Max(0, (int)((1 - y - h) * bitmap.Height));
            int right = Math.Min(bitmap.Width, (int)Math.Ceiling((x + w) * bitmap.Width));
            int bottom = Math.Min(bitmap.Height, (int)Math.Ceiling((1 - y) * bitmap.Height));
            if (right <= left || bottom <= top) throw new Exception("文字行坐标无效。");

            GlyphMask mask;
            // The crop is converted to 24-bit RGB before the mask is built from it.
            using (var crop = bitmap.Clone(new Rectangle(left, top, right - left, bottom - top), PixelFormat.Format24bppRgb))
                mask = GlyphMask.FromBitmap(crop);
            // A vertical line was read as a stack of rotated glyphs; score the
            // horizontal re-render the model saw instead of the sideways pixels.
            bool vertical = Json.Bool(line, "vertical", false);
            // For vertical lines the request's base64 preview replaces the crop, and no character
            // columns are produced.
            if (vertical) {
                var preview = Json.Str(line, "preview");
                if (string.IsNullOrEmpty(preview)) throw new Exception("请重新识别竖排文字后匹配。");
                using (var ms = new MemoryStream(Convert.FromBase64String(preview)))
                using (var png = new Bitmap(ms))
                    mask = GlyphMask.FromBitmap(png);
            }
            // Tight gives the ink box as x, y, width and height, and null when there is no ink.
            // Normalizing to the box's own size trims the blank margins without scaling.
            var tight = mask.Tight();
            if (tight == null) return null;
            mask = mask.Normalize(tight, tight[2], tight[3]);
            // Columns are made relative to the trimmed mask by offsetting with the crop left plus
            // the trimmed margin.
            var columns = vertical ? null : CharColumns(line, Json.Str(line, "text").Length, bitmap.Width, left + tight[0], mask.W);
            Segmentation.AlignColumns(columns, mask);
            return Tuple.Create(mask, columns);
        }

        // A match strong enough that re-scoring the whole family cannot change
        // the ranking worth showing is accepted on its own.
        static bool Strong(List<Candidate> candidates) {
            // Strong means a best score of at least 0.93, or of at least 0.88 with the next
            // distinct score 0.10 or more below it. Scores equal within 1e-9 are skipped, so
            // duplicate faces do not block the gap test. Example: 0.90 and 0.79 is strong, but
            // 0.90, 0.90, 0.85 is not.
            if (candidates.Count == 0 || candidates[0].Similarity < 0.88) return false;
            double best = candidates[0].Similarity;
            var second = candidates.Skip(1).FirstOrDefault(c => Math.Abs(c.Similarity - best) > 1e-9);
            return best >= 0.93 || (second != null && best - second.Similarity >= 0.10);
        }

        /// <summary>
        /// The target is compacted first, and the width argument is replaced by the compacted
        /// width.
        /// </summary>
        static List<Candidate> Compare(GlyphMask target, string text, string[] resolved, Dictionary<string, CdrFace> catalog, int width, Action<object> progress, int line, int lines) {
            var kept = new List<Candidate>();
            if (resolved.Length == 0) return kept;
            target = target.CompactSpacing();
            width = target.W;
            // Two-stage: a cheap half-resolution pass selects, then the
            // survivors are rendered at full height for the verdict.
            int totalSteps = resolved.Length + Math.Min(CoarseKeep, resolved.Length) * TrackSteps;
            const int coarseHeight = CoarseHeight;
            // Coarse width is half the full width, rounded down, with a minimum of 8: width 300
            // gives 150.
            int coarseWidth = Math.Max(8, width * coarseHeight / MaskHeight);
            var coarseTarget = coarseHeight == MaskHeight ? target
                : target.Normalize(new[] { 0, 0, target.W, target.H }, coarseWidth, coarseHeight);
            var coarse = new List<Tuple<string, double, GlyphMask>>();
            for (int i = 0; i < resolved.Length; i++) {
                var name = resolved[i];
                var render = SafeRender(catalog[name], name, text, coarseWidth, coarseHeight, 0);
                if (render != null) {
                    double similarity = GlyphMask.Similarity(coarseTarget, render);
                    // Holds the 36 best coarse scores in descending order; a new font enters only
                    // while the list is short or when it beats the current last entry.
                    if (coarse.Count < CoarseKeep || similarity > coarse[coarse.Count - 1].Item2) {
                        coarse.Add(Tuple.Create(name, similarity, render));
                        coarse = coarse.OrderByDescending(v => v.Item2).Take(CoarseKeep).ToList();
                    }
                }
                // Progress is reported on the first font and then every fiftieth, with one-based
                // line numbers.
                if (progress != null && i % 50 == 0) progress(new { type = "progress", line = line + 1, lines, done = i + 1, total = totalSteps });
            }
            var ranked = new List<Tuple<string, double, GlyphMask>>();
            for (int i = 0; i < coarse.Count; i++) {
                var v = coarse[i];
                // Full-height renders are scored with ShapeSimilarity, while the coarse pass used
                // Similarity.
                var full = coarseHeight == MaskHeight ? v.Item3 : SafeRender(catalog[v.Item1], v.Item1, text, width, MaskHeight, 0);
                if (full == null) continue;
                double best = GlyphMask.ShapeSimilarity(target, full);
                // Also try a few letter spacings for the leading candidates;
                // the penalty keeps the untracked rendering on ties.
                foreach (var tracking in Trackings) {
                    // Tracking stops once the best reaches 0.9, for survivors past the eighth, or
                    // when the coarse score trails the coarse leader by more than 0.12. Because
                    // best updates inside the loop, a good tracked render also ends the loop.
                    if (best >= 0.9 || i >= 8 || v.Item2 < coarse[0].Item2 - 0.12) break;
                    var letterspaced = SafeRender(catalog[v.Item1], v.Item1, text, width, MaskHeight, tracking);
                    if (letterspaced == null) continue;
                    double shifted = GlyphMask.ShapeSimilarity(target, letterspaced)
                        - Math.Abs(tracking) * TrackPenalty;
                    if (shifted > best) { best = shifted; full = letterspaced; }
                }
                ranked.Add(Tuple.Create(v.Item1, best, full));
                if (progress != null) progress(new { type = "progress", line = line + 1, lines, done = resolved.Length + (i + 1) * TrackSteps, total = totalSteps });
            }
            // The five best are taken first and then filtered by KeepRatio, so weaker scores never
            // move up to fill the list.
            foreach (var v in ranked.OrderByDescending(v => v.Item2).Take(FinalKeep)) {
                if (v.Item2 < KeepRatio) continue;   // a miss, not a match
                kept.Add(new Candidate { Name = v.Item1, Similarity = v.Item2, Preview = v.Item3.ToPngBase64() });
            }
            return kept;
        }

        // Returns null rather than faking a raster when GDI+/the font backend rejects a face.
        static GlyphMask SafeRender(CdrFace face, string expected, string text, int width, int height, float tracking) {
            // Only these two exception types become null; any other exception from rendering
            // propagates to Match.
            try { return GlyphRender.Render(face, expected, text, width, height, tracking, true); }
            catch (ArgumentException) { return null; } catch (ExternalException) { return null; }
        }

        // Each segment crops its own expected x-range.
        static GlyphMask TargetOf(GlyphMask line, List<Segmentation.Seg> group) {
            // The width follows the ink's aspect ratio at height 48 and is clamped to 32–960.
            // Example: ink 400×50 gives 384, while 3000×40 would give 3600 and is capped at 960.
            var sliced = Segmentation.SliceGroup(line, group).CompactSpacing(); var tight = sliced.Tight();
            if (tight == null) return null;
            // Cap the target width and let Normalize downsample a very long
            // line instead of rendering it at full width.
            int width = Math.Max(32, Math.Min(MaskMaxWidth, (int)(tight[2] * (double)MaskHeight / tight[3])));
            return sliced.Normalize(tight, width, MaskHeight);
        }
        /// <summary>
        /// Segment texts are joined with no separator, so the rendered text can differ from the
        /// line where segments were apart.
        /// </summary>
        static string JoinSegments(IEnumerable<Segmentation.Seg> segments) {
            var text = new StringBuilder();
            foreach (var segment in segments) text.Append(segment.Text);
            return text.ToString();
        }
        // Two faces of one superfamily are alternatives for the same letters,
        // never a typographic decision, so the better of them wins outright.
        static bool SameFamily(Dictionary<string, CdrFace> catalog, string a, string b) {
            // Missing names never match; families are compared without regard to case.
            CdrFace fa, fb;
            return catalog.TryGetValue(a, out fa) && catalog.TryGetValue(b, out fb)
                && string.Equals(fa.Family, fb.Family, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any family name containing one of these markers counts as CJK; "hei" already covers
        /// "yahei". A null family counts as Latin-only, and an unknown name does not.
        /// </summary>
        static bool LatinOnly(Dictionary<string, CdrFace> catalog, string name) {
            CdrFace face;
            if (!catalog.TryGetValue(name, out face)) return false;
            var fam = (face.Family ?? string.Empty).ToLowerInvariant();
            return !fam.Contains("yahei") && !fam.Contains("song") && !fam.Contains("hei")
                && !fam.Contains("kai") && !fam.Contains("ming") && !fam.Contains("fangsong")
                && !fam.Contains("pingfang") && !fam.Contains("cjk");
        }
        // Per-character columns reported by the recognizer. Coordinates are
        // normalized; convert to crop pixels so they match the target mask.
        internal static int[][] CharColumns(Dictionary<string, object> line, int length, int imageWidth, int cropLeft, int cropWidth) {
            // Each entry is start, count, left and right, with left and right as fractions of the
            // image width; they are converted to pixels in the trimmed crop and clamped. Example:
            // image 1000, crop left 200, 0.25–0.30 gives [50,50]. Every character in the entry's
            // range shares that box.
            if (!line.ContainsKey("chars") || line["chars"] == null) return null;
            var columns = new int[length][];
            foreach (object item in Json.Array(line, "chars")) {
                double[] c = ((System.Collections.IEnumerable)item).Cast<object>().Select(Convert.ToDouble).ToArray();
                // A stale or malformed region read fails here with a message
                // asking for a new recognition.
                if (c.Length != 4 || c.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                    throw new ArgumentException("字符坐标无效，请重新识别。");
                int start = (int)c[0], count = (int)c[1];
                if (start < 0 || count < 1 || start + count > length || c[3] <= c[2]) throw new ArgumentException("字符范围无效，请重新识别。");
                int left = Math.Max(0, Math.Min(cropWidth - 1, (int)Math.Floor(c[2] * imageWidth - cropLeft)));
                int right = Math.Max(left + 1, Math.Min(cropWidth, (int)Math.Ceiling(c[3] * imageWidth - cropLeft)));
                for (int i = start; i < start + count; i++) columns[i] = new[] { left, right - left };
            }
            // If any character has no box, the whole result is null and the caller proceeds
            // without recognizer columns.
            return columns.Any(c => c == null) ? null : columns;
        }

        // A small tiebreak for faces made for Latin letters.
        const double LatinFormBonus = 0.002;

        static double LatinWeighted(Dictionary<string, CdrFace> catalog, Candidate c) {
            return c.Similarity + (LatinOnly(catalog, c.Name) ? LatinFormBonus : 0);
        }

        /// <summary>
        /// A warning row has the same keys as a result row, with empty lists and no image, so the
        /// caller reads both shapes alike.
        /// </summary>
        static object Warn(int index, string warning) {
            return new { index, candidates = new object[0], original = "", parts = new object[0], compared = 0, warning };
        }
    }
}
