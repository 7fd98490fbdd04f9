/*
 * Rebuilds recognised text lines as new text shapes on the page, using a snapshot stored at
 * recognition time. It first checks that the snapshot's document, page and source objects are
 * unchanged, then validates every requested line: its text, font runs, box, label, row and ink
 * rectangles. In non-overlay mode, source path parts are assigned to lines to give each line a
 * reference box and a fill to copy. Inside one command group, each line is created at size 100,
 * measured, rescaled and placed, and may then be merged or have its sources deleted. On failure,
 * the work is undone or the created shapes are deleted, and the app's optimization and event flags
 * are put back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CdrSpotOutline.TextRecovery {
    internal sealed partial class CdrHost {
        /// <summary>
        /// Takes the active document and the request dictionary. Returns a summary with the count
        /// of created shapes, the overlay flag, a fixed layers value of 0, and the number of lines.
        /// </summary>
        private object Rebuild(dynamic doc, Dictionary<string, object> p) {
            var token = Json.Str(p, "token");
            var snap = snapshots.Values.FirstOrDefault(s => s.Token == token);
            // A null token is rejected even if some snapshot also has a null token and
            // FirstOrDefault matched it.
            if (snap == null || token == null) throw new Exception("识别记录已失效，请重新识别选区。");
            dynamic snapDoc = snap.Doc;
            // The snapshot's document must still be the active one and must have the same index as
            // the document passed in.
            if ((bool)snapDoc.Active != true || (int)doc.Index != (int)snapDoc.Index) throw new Exception("请回到识别时的原文档。");
            if ((int)doc.ActivePage.Index != (int)((dynamic)snap.Page).Index) throw new Exception("请回到识别时的原页面。");
            string current;
            // If Signature throws, the source objects can no longer be read, so this is reported
            // the same way as a changed signature.
            try { current = Signature(snap); } catch (Exception) { throw new Exception("原对象已发生变化，请重新识别。"); }
            if (current != snap.Signature) throw new Exception("原对象已发生变化，请重新识别。");

            var rawLines = Json.Array(p, "lines");
            // An empty array and one longer than 500 are both rejected before any shape is made.
            if (rawLines.Length == 0 || rawLines.Length > 500) throw new Exception("需要 1–500 行文字。");
            bool autoMerge = Json.Bool(p, "autoMerge", false);
            // The delete-after-recognition choice and the merge alignment come from saved
            // settings, not from the request.
            var saved = loadGenerationSettings();
            bool deleteAfter = saved.DeleteAfterRecognition;
            // A missing or null "cmyk" leaves Cmyk null, which later means no forced fill colour.
            var settings = new TextGenerationSettings {
                Cmyk = p.ContainsKey("cmyk") && p["cmyk"] != null ? Json.Array(p, "cmyk").Select(v => Convert.ToInt32(v, CultureInfo.InvariantCulture)).ToArray() : null
            };
            settings.Validate();
            var frame = snap.Frame;
            var flags = new List<bool>(); var faces = new List<CdrFace>();
            var runsByLine = new List<List<Tuple<int, int, CdrFace>>>();
            var rects = new List<double[]>(); var lines = new List<string>(); var inks = new List<double[]>();
            var mergeLayout = new List<double[]>();
            for (int i = 0; i < rawLines.Length; i++) {
                var row = rawLines[i] as Dictionary<string, object>;
                if (row == null) throw new Exception("每个识别框必须是一行有效文字。");
                // A per-row font overrides the request-level font.
                var face = Face(Json.Str(row, "font") ?? Json.Str(p, "font"));
                if (face == null) throw new Exception("第 " + (i + 1) + " 行所选字体不可用，请刷新字体列表。");
                faces.Add(face);
                string text = Json.Str(row, "text");
                // Each line must be a single non-blank line, because CR, LF and NUL would break
                // one-line artistic text.
                if (text == null || text.Trim().Length == 0 || text.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                    throw new Exception("每个识别框必须是一行有效文字。");
                lines.Add(text);
                var runs = new List<Tuple<int, int, CdrFace>>();
                // Each fontRuns entry is [start, count, fontName] in character units of the
                // original text, before any vertical conversion.
                if (row.TryGetValue("fontRuns", out object rowRuns) && rowRuns != null) {
                    if (!(rowRuns is System.Collections.IEnumerable values) || rowRuns is string)
                        throw new Exception("第 " + (i + 1) + " 行西文字体范围无效。");
                    foreach (var value in values) {
                        var entry = (value as System.Collections.IEnumerable)?.Cast<object>().ToArray();
                        if (entry == null || entry.Length != 3 || !(entry[2] is string name))
                            throw new Exception("第 " + (i + 1) + " 行西文字体范围无效。");
                        double start = Number(entry[0]), count = Number(entry[1]);
                        // Both numbers must be whole. For text "ABCDE", start 3 with count 2 is
                        // accepted and count 3 is rejected, because 3 + 3 > 5.
                        if (start != Math.Floor(start) || count != Math.Floor(count) || start < 0 || count < 1 || start + count > text.Length)
                            throw new Exception("第 " + (i + 1) + " 行西文字体范围无效。");
                        var runFace = Face(name);
                        if (runFace == null) throw new Exception("第 " + (i + 1) + " 行所选西文字体不可用，请刷新字体列表。");
                        runs.Add(Tuple.Create((int)start, (int)count, runFace));
                    }
                    // The count limit is checked only after every entry has been parsed and
                    // resolved.
                    if (runs.Count > 200) throw new Exception("第 " + (i + 1) + " 行西文字体范围无效。");
                }
                runsByLine.Add(runs);
                flags.Add(row.TryGetValue("vertical", out object vertical) && vertical is bool b && b);
                // rect is [left, top, width, height] with y growing upward, so the bottom edge is
                // top - height. frame is [left, top, right, bottom].
                var rect = row.TryGetValue("rect", out object rectValue) ? Rect(rectValue) : null;
                if (rect == null) throw new Exception("坐标格式无效。");
                const double tolerance = 1.0;
                // Each side may overshoot the frame by up to 1 unit; boxes under 0.05 wide or tall
                // are rejected.
                if (rect[2] < 0.05 || rect[3] < 0.05 || rect[0] < frame[0] - tolerance || rect[1] > frame[1] + tolerance ||
                    rect[0] + rect[2] > frame[2] + tolerance || rect[1] - rect[3] < frame[3] - tolerance)
                    throw new Exception("文字框超出识别区域。");
                rects.Add(rect);
                // Without a label, both values stay 0 in the merge layout.
                double labelStart = 0, labelEnd = 0;
                if (row.TryGetValue("label", out object labelValue)) {
                    var label = Json.Array(row, "label");
                    if (label.Length != 2) throw new Exception("标题正文位置无效。");
                    labelStart = Number(label[0]); labelEnd = Number(label[1]);
                    // labelStart is a character index that must leave at least one character on
                    // each side; labelEnd is an x coordinate that must lie inside the box
                    // horizontally.
                    if (labelStart != Math.Floor(labelStart) || labelStart < 1 || labelStart >= text.Length ||
                        labelEnd < rect[0] || labelEnd > rect[0] + rect[2])
                        throw new Exception("标题正文位置超出文字范围。");
                }
                // By default the row is described by the box's vertical centre and its height.
                double rowY = rect[1] - rect[3] / 2, rowH = rect[3];
                if (row.ContainsKey("row")) {
                    var rowLayout = Json.Array(row, "row");
                    if (rowLayout.Length != 2) throw new Exception("识别行位置无效。");
                    rowY = Number(rowLayout[0]); rowH = Number(rowLayout[1]);
                    if (rowH <= 0) throw new Exception("识别行高度无效。");
                }
                // The merge layout per line is [left, labelStart, labelEnd, rowY, rowH].
                mergeLayout.Add(new[] { rect[0], labelStart, labelEnd, rowY, rowH });
                var ink = row.TryGetValue("inkRect", out object inkValue) ? Rect(inkValue) : null;
                // An ink rectangle that is too small or sticks out of its box by more than the
                // tolerance is dropped silently instead of failing the request.
                if (ink != null && !(ink[2] > 0.05 && ink[3] > 0.05 &&
                    ink[0] >= rect[0] - tolerance && ink[1] <= rect[1] + tolerance &&
                    ink[0] + ink[2] <= rect[0] + rect[2] + tolerance && ink[1] - ink[3] >= rect[1] - rect[3] - tolerance))
                    ink = null;
                inks.Add(ink);
            }

            // Each source part joins the line whose band holds it; the part nearest the line's centre names the leaf whose fill is copied.
            var partBoxes = new double[rawLines.Length][];
            var owners = new CdrHost.Leaf[rawLines.Length];
            // 1e30 acts as "no owner yet", so the first matching part always wins at first.
            var best = Enumerable.Repeat(1e30, rawLines.Length).ToArray();
            // In overlay mode no source parts are matched, so lines fall back to their ink or box
            // for sizing and to the CMYK or black fill.
            if (!snap.Overlay) {
                foreach (var leaf in snap.Leaves) {
                    foreach (double[] b in leaf.Parts) {
                        // Part boxes are [left, top, right, bottom], which is why the centre uses
                        // indices 0 with 2 and 1 with 3.
                        double cx = (b[0] + b[2]) / 2, cy = (b[1] + b[3]) / 2;
                        int hit = -1; double hitDist = 1e30;
                        for (int k = 0; k < rects.Count; k++) {
                            // A part fits a box if it lies within 5% of the box width horizontally
                            // and 20% of the box height vertically. For a box 200 wide and 30
                            // tall, that is 10 units sideways and 6 units up or down.
                            var r = rects[k]; double tol = r[3] * .2, gap = r[2] * .05;
                            if (b[0] < r[0] - gap || b[2] > r[0] + r[2] + gap || b[1] > r[1] + tol || b[3] < r[1] - r[3] - tol) continue;
                            // Among the boxes that fit, the part goes to the one whose vertical
                            // centre is nearest the part's centre.
                            double d = Math.Abs(cy - (r[1] - r[3] / 2));
                            if (d < hitDist) { hitDist = d; hit = k; }
                        }
                        if (hit >= 0) {
                            var c = partBoxes[hit];
                            // partBoxes[hit] grows into the union of all parts assigned to that
                            // line.
                            partBoxes[hit] = c == null ?
                                new[] { b[0], b[1], b[2], b[3] } :
                                new[] { Math.Min(c[0], b[0]), Math.Max(c[1], b[1]), Math.Max(c[2], b[2]), Math.Min(c[3], b[3]) };
                            // Ownership uses the full 2D squared distance to the box centre,
                            // unlike the vertical-only test used for assignment.
                            double d2 = (rects[hit][0] + rects[hit][2] / 2 - cx) * (rects[hit][0] + rects[hit][2] / 2 - cx) +
                                (rects[hit][1] - rects[hit][3] / 2 - cy) * (rects[hit][1] - rects[hit][3] / 2 - cy);
                            if (d2 < best[hit]) { best[hit] = d2; owners[hit] = leaf; }
                        }
                    }
                }
            }

            dynamic app = App();
            var made = new List<object>();
            var sources = new dynamic[rawLines.Length];
            var layers = new dynamic[rawLines.Length];
            // sources and layers are looked up per line through these indices, so several lines
            // can share one source object.
            int[] jobSourceIndices = SourceIndices(snap, rects.ToArray());
            // Locked layers are detected before the command group opens, so nothing has to be
            // rolled back.
            foreach (dynamic layer in snap.SourceLayers) if ((bool)layer.Editable != true)
                throw new Exception("原对象所在图层已锁定，请解锁后重试。");
            for (int k = 0; k < rawLines.Length; k++) {
                sources[k] = snap.Items[jobSourceIndices[k]];
                layers[k] = snap.SourceLayers[jobSourceIndices[k]];
            }
            bool transactionStarted = false, deleteStarted = false;
            // The original flags are captured before they are changed, so the finally block can
            // restore them.
            bool originalOptimization = (bool)app.Optimization, originalEvents = (bool)app.EventsEnabled;
            try {
                Step("begin"); doc.BeginCommandGroup(snap.Overlay ? "文字工作台 · 叠加文字" : "文字工作台 · 恢复文字"); transactionStarted = true;
                app.Optimization = true; app.EventsEnabled = false;
                // Black is the fallback fill when there is no CMYK override and no copyable owner
                // fill.
                dynamic inkColor = app.CreateCMYKColor(0, 0, 0, 100);
                dynamic fillColor = settings.Cmyk == null ? null : app.CreateCMYKColor(settings.Cmyk[0], settings.Cmyk[1], settings.Cmyk[2], settings.Cmyk[3]);
                var shapes = new object[rawLines.Length];
                var sizes = new double[rawLines.Length];
                var referenceBoxes = new double[rawLines.Length][];
                for (int k = 0; k < rawLines.Length; k++) {
                    double[] r = rects[k];
                    string text = lines[k];
                    int[] unitMap;
                    // unitMap translates character indices of the original text into positions in
                    // the rendered string, so the font runs still land on the right characters
                    // after vertical conversion.
                    string rendered = flags[k] ? CdrText.Verticalize(text, out unitMap) : Identity(text, out unitMap);
                    Step("line " + (k + 1) + " create");
                    // Shapes start at size 100 at the box's bottom-left corner; size and position
                    // are fixed later.
                    dynamic sh = CdrText.CreateArtistic(layers[k], r[0], r[1] - r[3], rendered, faces[k], 100f);
                    made.Add(sh);
                    shapes[k] = sh;
                    Step("line " + (k + 1) + " font");
                    dynamic story = sh.Text.Story;
                    // A failure to set the style is ignored, so the shape keeps its default style.
                    if (faces[k].CdrStyle >= 0) try { story.Style = faces[k].CdrStyle; } catch (Exception) { }
                    story.WordSpacing = 100f; story.RangeKerning = 0;
                    if (flags[k]) story.Alignment = CenterAlign;
                    foreach (var run in runsByLine[k])
                        CdrText.ApplyFace(story.Range(unitMap[run.Item1], unitMap[run.Item1 + run.Item2]), run.Item3);
                    Step("line " + (k + 1) + " fill");
                    try { sh.Outline.SetNoOutline(); } catch (Exception) { }
                    Leaf owner = snap.Overlay ? null : owners[k];
                    bool filled = false;
                    // Fill priority is: CMYK from the request, then the owner's fill if it is
                    // uniform, then black.
                    if (fillColor != null) {
                        sh.Fill.ApplyUniformFill(fillColor); filled = true;
                    } else if (owner != null) try {
                        // Copy only the fill of the matched source path.
                        dynamic ownerShape = owner.Shape;
                        if ((int)ownerShape.Fill.Type == Config.UniformFill) { sh.Fill.CopyAssign(ownerShape.Fill); filled = true; }
                    } catch (Exception) { }
                    if (!filled) try { sh.Fill.ApplyUniformFill(inkColor); } catch (Exception) { }
                    Step("line " + (k + 1) + " measure");
                    // Ink is read as [left, top, right, bottom], matching the part box layout.
                    var box = (double[])CdrText.Ink(sh);
                    double iw = box[2] - box[0], ih = box[1] - box[3];
                    if (iw <= 0 || ih <= 0) throw new Exception("第 " + (k + 1) + " 行：字体无法生成可测量字形，请选择支持这些文字的字体。");
                    // The reference is the union of matched parts if there is one; otherwise the
                    // ink rectangle converted to [left, top, right, bottom]; otherwise null.
                    var reference = partBoxes[k] ?? (inks[k] == null ? null : new[] { inks[k][0], inks[k][1], inks[k][0] + inks[k][2], inks[k][1] - inks[k][3] });
                    referenceBoxes[k] = reference;
                    // Because the shape was made at size 100, the size scales linearly with the
                    // extent: width for vertical lines, height for horizontal ones. A 24-unit
                    // reference over a 72-unit ink height gives 33.333.
                    double target = flags[k] ?
                        (reference != null ? (reference[2] - reference[0]) / iw * 100.0 : 100.0 * r[2] / iw) :
                        (reference != null ? (reference[1] - reference[3]) / ih * 100.0 : 100.0 * r[3] / ih);
                    // The negated range test also rejects NaN and infinity from zero or odd
                    // extents.
                    if (!(target >= .1 && target <= 3000)) throw new Exception("第 " + (k + 1) + " 行：文字尺寸比例异常，请校对内容或更换字体。");
                    sizes[k] = target;
                }
                // Lines of a group whose heights lie close together share their median size.
                if (snap.Overlay && rawLines.Length > 1) {
                    // Groups are formed by the first index of the same source object plus the
                    // vertical flag, so only lines from one source and one direction are evened
                    // together.
                    foreach (var sourceGroup in Enumerable.Range(0, rawLines.Length).GroupBy(k => new { Source = Array.IndexOf(sources, (object)sources[k]), Vertical = flags[k] })) {
                        var members = sourceGroup.OrderBy(k => rects[k][3]).ToArray();
                        int start = 0;
                        for (int end = 1; end <= members.Length; end++) {
                            // Sorted by box height, a cluster ends when the next height exceeds
                            // 1.22 times the height of the cluster's middle member. Heights 10,
                            // 11, 12, 15 give the clusters {10, 11, 12} and {15}, because 15 > 11
                            // × 1.22 = 13.42.
                            if (end >= members.Length || rects[members[end]][3] > rects[members[(start + end) / 2]][3] * 1.22) {
                                var cluster = members.Skip(start).Take(end - start).ToArray();
                                if (cluster.Length > 1) {
                                    // ElementAt(Length / 2) takes the upper median when the
                                    // cluster has an even count.
                                    double common = cluster.Select(k => sizes[k]).OrderBy(v => v).ElementAt(cluster.Length / 2);
                                    foreach (int k in cluster) sizes[k] = common;
                                }
                                start = end;
                            }
                        }
                    }
                }
                for (int k = 0; k < rawLines.Length; k++) {
                    dynamic sh = shapes[k];
                    dynamic story = sh.Text.Story;
                    double[] r = rects[k];
                    double[] b = referenceBoxes[k];
                    Step("line " + (k + 1) + " size");
                    // The size is rounded to three decimals before it is applied.
                    story.Size = (float)(Math.Round(sizes[k] * 1000.0) / 1000.0);
                    if (flags[k]) {
                        int lc = (int)story.Lines.Count;
                        if (lc > 1) {
                            Step("line " + (k + 1) + " vertical spacing");
                            // The reference (or box) height minus one size, split across the gaps
                            // between lines. A non-positive result falls back to 1.2 times the
                            // size.
                            double lineSpacing = ((b != null ? b[1] - b[3] : r[3]) - sizes[k]) / (lc - 1);
                            story.SetLineSpacing(1, (float)(lineSpacing > 0 ? lineSpacing : sizes[k] * 1.2));
                        }
                        var inkNow = (double[])CdrText.Ink(sh);
                        // Vertical text is aligned by the top-left corner of its ink to the
                        // reference or box.
                        double left = (b != null ? b[0] : r[0]) - inkNow[0];
                        double top = (b != null ? b[1] : r[1]) - inkNow[1];
                        CdrText.Move(sh, left, top);
                    } else if (b != null) {
                        Step("line " + (k + 1) + " place");
                        var inkNow = (double[])CdrText.Ink(sh);
                        double left = b[0] - inkNow[0];
                        // Horizontal text with a reference is left-aligned to it and centred on
                        // its vertical midpoint.
                        double top = (b[1] + b[3]) / 2 - (inkNow[1] + inkNow[3]) / 2;
                        CdrText.Move(sh, left, top);
                    } else {
                        Step("line " + (k + 1) + " place");
                        var inkNow = (double[])CdrText.Ink(sh);
                        double left = r[0] - inkNow[0];
                        // Without a reference, ink shorter than the box is centred vertically in
                        // it; taller ink is top-aligned, because the Max clamps the offset at 0.
                        double top = r[1] - Math.Max(0, r[3] - (inkNow[1] - inkNow[3])) / 2 - inkNow[1];
                        CdrText.Move(sh, left, top);
                    }
                    // Names are cut to the first 30 characters of the line.
                    sh.Name = (snap.Overlay ? "叠加 · " : "恢复 · ") + (lines[k].Length > 30 ? lines[k].Substring(0, 30) : lines[k]);
                    sh.OrderFrontOf(sources[k]);    // in front of the original object
                }
                if (autoMerge) {
                    // Only lines on the same layer with the same direction are merged;
                    // single-member groups stay as they are.
                    foreach (var group in Enumerable.Range(0, rawLines.Length).GroupBy(k => new { Layer = Array.IndexOf(layers, (object)layers[k]), Vertical = flags[k] })) {
                        int[] members = group.ToArray();
                        if (members.Length < 2) continue;
                        int mergedCount;
                        dynamic merged = MergeShapes(members.Select(k => shapes[k]).ToList(), made, out mergedCount,
                            members.Select(k => mergeLayout[k]).ToArray(), saved.MergeAlignment == "start");
                        foreach (int k in members) {
                            ((dynamic)shapes[k]).Delete();
                            made.Remove(shapes[k]);
                        }
                        merged.Name = "识别 · " + lines[members[0]];
                        merged.OrderFrontOf(sources[members[0]]);
                    }
                }
                // Everything left in made becomes the new selection, starting a fresh selection
                // with the first shape.
                doc.ClearSelection();
                for (int i = 0; i < made.Count; i++) {
                    dynamic m = made[i];
                    if (i == 0) m.CreateSelection();
                    else m.AddToSelection();
                }
                if (deleteAfter) {
                    deleteStarted = true;
                    // Distinct indices ensure that a source shared by several lines is deleted
                    // only once.
                    foreach (int jobIndex in jobSourceIndices.Distinct()) ((dynamic)snap.Items[jobIndex]).Delete();
                }
            } catch (Exception) {
                // Once deletion has begun, the group is closed and undone as one step, which also
                // brings back deleted sources. transactionStarted is cleared so that finally does
                // not close the group again.
                if (deleteStarted) {
                    doc.EndCommandGroup(); transactionStarted = false;
                    doc.Undo(1);
                } else {
                    // Before any deletion, the created shapes are removed one by one, and errors
                    // are ignored so that cleanup continues.
                    foreach (object m in made) try { ((dynamic)m).Delete(); } catch (Exception) { }
                }
                throw;
            } finally {
                // Events are restored before optimization and the group close, and each later step
                // is guarded so that one failure does not skip the rest.
                app.EventsEnabled = originalEvents;
                try { app.Optimization = originalOptimization; } catch (Exception) { }
                if (transactionStarted) try { doc.EndCommandGroup(); } catch (Exception) { }
                try { app.Refresh(); } catch (Exception) { }
            }
            // count reflects made after any merge deletions, not the number of input lines.
            return new Dictionary<string, object> { { "count", made.Count }, { "overlay", snap.Overlay }, { "layers", 0 }, { "lines", rawLines.Length } };
        }
    }
}
