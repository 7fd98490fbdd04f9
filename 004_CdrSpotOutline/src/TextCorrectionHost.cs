/*
 * Reads text shapes from the active CorelDRAW selection into correction entries, or holds one
 * OCR-extracted entry, and writes accepted corrections back as new shapes. Capture or AddExtracted
 * must run first, because both set the document and page that ValidateContext, Locate and Apply
 * later check by Index. Capture walks the selection into groups, skips shapes it cannot safely
 * edit, then sorts and numbers the entries. Apply checks every entry before writing anything. It
 * then writes inside one command group, so the whole change is a single undo step, and undoes that
 * step if any write fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Corel.Interop.VGCore;
using ParametricDieline;

namespace CdrSpotOutline
{
    public sealed class TextCorrectionHost
    {
        /// <summary>
        /// Null when the constructor receives something other than a VGCore Application; Capture
        /// and ValidateContext report that as an error.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application app;
        private Document document;
        private Page page;
        public List<TextCorrectionEntry> Entries { get; } = new List<TextCorrectionEntry>();
        /// <summary>
        /// Counts shapes passed over by the last Capture; a locked group counts once, because its
        /// children are not visited.
        /// </summary>
        public int Skipped { get; private set; }
        internal Corel.Interop.VGCore.Application Application { get { return app; } }

        public TextCorrectionHost(object application) { app = application as Corel.Interop.VGCore.Application; }

        public void Capture()
        {
            using (DocumentOperation.Enter())
            {
                if (app == null || app.Documents.Count == 0) throw new InvalidOperationException("请在 CDR 中打开文档并选中文字。");
                if (app.ActiveSelectionRange.Count == 0) throw new InvalidOperationException("请先选中文字或包含文字的群组。");
                document = app.ActiveDocument;
                page = document.ActivePage;
                Entries.Clear();
                Skipped = 0;
                // Holds StaticIDs, so a text shape reached twice in the selection is listed only
                // once.
                var seen = new HashSet<int>();
                try
                {
                    foreach (Shape shape in app.ActiveSelectionRange) Collect(shape, seen);
                    // Puts the largest TopY first, then the smallest LeftX; for example, shapes
                    // with TopY 100 and 50 come out in that order.
                    var ordered = Entries.OrderByDescending(e => e.Shape.TopY).ThenBy(e => e.Shape.LeftX).ToList();
                    Entries.Clear();
                    Entries.AddRange(ordered);
                    // Labels are rebuilt here because Collect numbered the entries in discovery
                    // order. Each label is the position, then the first 22 characters with line
                    // breaks turned into spaces, then an ellipsis if the text was cut.
                    for (int i = 0; i < Entries.Count; i++)
                    {
                        string t = Entries[i].Original.Replace('\r', ' ').Replace('\n', ' ');
                        Entries[i].Label = (i + 1) + ". " + (t.Length > 22 ? t.Substring(0, 22) + "…" : t);
                    }
                }
                catch
                {
                    // Drops a partly filled list so callers never see half a capture; the bare
                    // rethrow keeps the original exception.
                    Entries.Clear();
                    throw;
                }
                if (Entries.Count == 0) throw new InvalidOperationException("选区内没有可读取的文字。图片和转曲文字请点击“识别选区”；可直接读取美术字和独立段落文字。");
            }
        }

        /// <summary>
        /// Replaces all entries with a single entry that has no shape (Id -1). The target document
        /// and page come from the snapshot rather than from the active document.
        /// </summary>
        public TextCorrectionEntry AddExtracted(OcrSelectionSnapshot source, string text)
        {
            if (source == null || string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("OCR 没有返回可编辑文字。");
            if (text.Length > TextCorrectionDiff.MaximumTextLength) throw new InvalidOperationException("识别文字超过 12000 字符，请分区识别。");
            document = source.Document;
            page = source.Page;
            Entries.Clear();
            Skipped = 0;
            var entry = new TextCorrectionEntry { Id = -1, Original = text, OcrSource = source, Status = "已提取 · 可检查、复制或新建文字", Label = source.Description };
            Entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Recurses into groups. It skips, and counts, shapes that are locked or on a non-editable
        /// layer, non-text shapes, paragraph text linked across more than one frame, and stories
        /// that are blank or longer than TextCorrectionDiff.MaximumTextLength. Artistic text is
        /// always accepted. A repeated StaticID returns without counting.
        /// </summary>
        private void Collect(Shape shape, ISet<int> seen)
        {
            if (shape.Locked || !shape.Layer.Editable) { Skipped++; return; }
            if (shape.Type == cdrShapeType.cdrGroupShape)
            {
                foreach (Shape child in shape.Shapes) Collect(child, seen);
                return;
            }
            if (shape.Type != cdrShapeType.cdrTextShape || (!shape.Text.IsArtisticText && shape.Text.FramesInLink > 1)) { Skipped++; return; }
            if (!seen.Add(shape.StaticID)) return;
            string story = shape.Text.Story.Text;
            if (string.IsNullOrWhiteSpace(story) || story.Length > TextCorrectionDiff.MaximumTextLength) { Skipped++; return; }
            string t = story.Replace('\r', ' ').Replace('\n', ' ');
            if (t.Length > 22) t = t.Substring(0, 22) + "…";
            // The number here is provisional; Capture renumbers the entries after sorting.
            Entries.Add(new TextCorrectionEntry { Shape = shape, Id = shape.StaticID, Original = story, Label = (Entries.Count + 1) + ". " + t });
        }

        /// <summary>
        /// Compares the remembered document and page by Index with what is active now. A
        /// COMException, which the interop raises when the document or page is gone, becomes a
        /// message to read the selection again.
        /// </summary>
        public void ValidateContext()
        {
            try
            {
                if (app == null || document == null || app.Documents.Count == 0 || !document.Active || app.ActiveDocument.Index != document.Index || document.ActivePage.Index != page.Index)
                    throw new InvalidOperationException("请回到读取选区时的文档和页面，或重新读取选区。");
            }
            catch (COMException) { throw new InvalidOperationException("读取时的文档或页面已关闭，请重新读取选区。"); }
        }

        /// <summary>
        /// Extracted entries have no shape to check, so the context is checked only when at least
        /// one captured entry exists.
        /// </summary>
        public void ValidateOriginals()
        {
            if (Entries.Any(e => !e.IsExtracted)) ValidateContext();
            foreach (TextCorrectionEntry entry in Entries.Where(e => !e.IsExtracted)) ValidateEntry(entry, true);
        }

        public void Locate(TextCorrectionEntry entry)
        {
            ValidateContext();
            // Selects whichever of the snapshot's source shapes can still be found on the page.
            // Missing shapes are dropped, and it fails only when none are left.
            if (entry.IsExtracted)
            {
                ShapeRange selection = app.CreateShapeRange();
                foreach (int id in entry.OcrSource.SourceIds ?? Array.Empty<int>())
                {
                    Shape shape = Find(page.Shapes, id);
                    if (shape != null) selection.Add(shape);
                }
                if (selection.Count == 0) throw new InvalidOperationException("来源选区已变化，请在画布重新选择。");
                selection.CreateSelection();
                return;
            }
            // Passes false so that a shape whose text was edited can still be located.
            ValidateEntry(entry, false);
            entry.Shape.CreateSelection();
        }

        /// <summary>
        /// Finds the shape again by StaticID on the remembered page and stores the result in
        /// entry.Shape. It repeats the capture checks, and also rejects a shape inside any locked
        /// ancestor group. With checkText set, the story must still equal Original.
        /// </summary>
        private void ValidateEntry(TextCorrectionEntry entry, bool checkText)
        {
            try
            {
                Shape current = Find(page.Shapes, entry.Id);
                if (current == null) throw new InvalidOperationException("文字对象已删除或移出原页面，请重新读取选区。");
                entry.Shape = current;
                if (current.StaticID != entry.Id || current.Type != cdrShapeType.cdrTextShape || current.Locked || !current.Layer.Editable || (!current.Text.IsArtisticText && current.Text.FramesInLink > 1))
                    throw new InvalidOperationException("文字对象状态已变化，请重新读取选区。");
                for (Shape parent = current.ParentGroup; parent != null; parent = parent.ParentGroup)
                    if (parent.Locked) throw new InvalidOperationException("文字所在群组已锁定，请重新读取选区。");
                if (checkText && current.Text.Story.Text != entry.Original) throw new InvalidOperationException("原文已被编辑，请重新读取选区后检查：" + entry.Label);
            }
            catch (COMException) { throw new InvalidOperationException("文字对象已删除或不可用，请重新读取选区。"); }
        }

        /// <summary>
        /// Depth-first search that also looks inside groups at any depth and returns the first
        /// match, or null.
        /// </summary>
        private static Shape Find(Shapes shapes, int id)
        {
            foreach (Shape shape in shapes)
            {
                if (shape.StaticID == id) return shape;
                if (shape.Type == cdrShapeType.cdrGroupShape)
                {
                    Shape found = Find(shape.Shapes, id);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Works in two phases. The first loop only checks the entries, so a failed check leaves
        /// the document untouched. The second writes. Story length must equal Original's length,
        /// because each edit's Start and Length index into Original. Each accepted range must still
        /// read the edit's original text.
        /// </summary>
        public string Apply(bool deleteOriginals = false)
        {
            using (DocumentOperation.Enter())
            {
                ValidateContext();
                if (Entries.Any(e => e.DraftText != null)) throw new InvalidOperationException("请先采用编辑草稿，再应用修改。");
                var changed = Entries.Where(e => e.IsExtracted || e.Edits.Any(x => x.Accepted)).ToList();
                if (changed.Count == 0) throw new InvalidOperationException("请先检查文字并勾选要应用的修改。");
                foreach (TextCorrectionEntry entry in changed)
                {
                    if (!entry.IsExtracted) ValidateEntry(entry, true);
                    string text = entry.FinalText;
                    if (entry.IsExtracted && string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("请填写要新建的文字。");
                    if (entry.IsExtracted && (!page.ActiveLayer.Editable || !page.ActiveLayer.Visible)) throw new InvalidOperationException("请在来源页面选择可见且可编辑的图层，再新建文字。");
                    if (!entry.IsExtracted && entry.Shape.Text.Story.Length != entry.Original.Length) throw new InvalidOperationException("当前文字的字符索引需要单独处理，请复制校对结果手动修改：" + entry.Label);
                    if (!entry.IsExtracted)
                        foreach (TextCorrectionEdit edit in entry.Edits.Where(e => e.Accepted))
                            if (entry.Shape.Text.Story.Range(edit.Start, edit.Start + edit.Length).Text != edit.Original) throw new InvalidOperationException("文字范围与原文不一致，请重新读取选区。");
                }
                // The current Optimization and EventsEnabled values are saved so the finally block
                // can restore them whatever happens.
                bool groupOpen = false, wrote = false, optimization = app.Optimization, eventsEnabled = app.EventsEnabled;
                Exception failure = null;
                var overflow = new List<string>();
                var created = new Dictionary<TextCorrectionEntry, Shape>();
                // Final text is computed once per entry, so creation, verification and the later
                // Original update all use the same string.
                var finalText = changed.ToDictionary(e => e, e => e.FinalText);
                try
                {
                    document.BeginCommandGroup("文字纠错");
                    groupOpen = true;
                    app.Optimization = true;
                    app.EventsEnabled = false;
                    foreach (TextCorrectionEntry entry in changed)
                    {
                        if (entry.IsExtracted)
                        {
                            OcrSelectionSnapshot source = entry.OcrSource;
                            // Converts from the snapshot's unit to the document's unit; top Y is
                            // bottom plus height, so the text lands at the snapshot's top-left
                            // corner.
                            double x = app.ConvertUnits(source.LeftX, source.Unit, document.Unit);
                            double y = app.ConvertUnits(source.BottomY + source.Height, source.Unit, document.Unit);
                            Shape shape = page.ActiveLayer.CreateArtisticText(x, y, finalText[entry], cdrTextLanguage.cdrLanguageNone, cdrTextCharSet.cdrCharSetMixed, null, 0, cdrTriState.cdrUndefined, cdrTriState.cdrUndefined, cdrFontLine.cdrMixedFontLine, cdrAlignment.cdrMixedAlignment);
                            wrote = true;
                            created.Add(entry, shape);
                            // New text gets size 12, a CMYK 0,0,0,100 fill and no outline. LeftX
                            // and TopY are set after sizing so the finished shape's top-left sits
                            // at the converted point.
                            shape.Text.Story.Size = 12;
                            shape.Fill.ApplyUniformFill(app.CreateCMYKColor(0, 0, 0, 100));
                            shape.Outline.Type = cdrOutlineType.cdrNoOutline;
                            shape.LeftX = x;
                            shape.TopY = y;
                            shape.Name = "OCR 提取文字";
                            if (shape.Text.Story.Text != finalText[entry]) throw new InvalidOperationException("新建文字校验失败，请复制结果后手动排版。");
                        }
                        else
                        {
                            // Edits go onto a zero-offset duplicate placed in front of the
                            // original; the original shape stays unchanged unless deleteOriginals
                            // is set.
                            Shape shape = entry.Shape.Duplicate(0, 0);
                            wrote = true;
                            created.Add(entry, shape);
                            shape.OrderFrontOf(entry.Shape);
                            // Edits are applied from the highest Start down, so changing a later
                            // range never shifts the offsets of an earlier one; for example, an
                            // edit at 10 is applied before an edit at 2.
                            foreach (TextCorrectionEdit edit in entry.Edits.Where(e => e.Accepted).OrderByDescending(e => e.Start))
                            {
                                TextRange range = shape.Text.Story.Range(edit.Start, edit.Start + edit.Length);
                                // For a same-length edit without surrogate characters, only the
                                // characters that differ are rewritten, right to left. For
                                // example, "teh" to "the" rewrites index 2 and then index 1 and
                                // leaves index 0 alone.
                                if (edit.Length == edit.Replacement.Length && edit.Length > 0 && !edit.Original.Any(char.IsSurrogate) && !edit.Replacement.Any(char.IsSurrogate))
                                {
                                    for (int i = edit.Length - 1; i >= 0; i--)
                                        if (edit.Original[i] != edit.Replacement[i]) shape.Text.Story.Range(edit.Start + i, edit.Start + i + 1).Text = edit.Replacement.Substring(i, 1);
                                }
                                else { wrote = true; range.Text = edit.Replacement; }
                            }
                            // The whole story is compared with FinalText, which catches any offset
                            // drift. Overflow in paragraph text does not fail the apply; it only
                            // adds a warning to the returned message.
                            if (shape.Text.Story.Text != entry.FinalText) throw new InvalidOperationException("写回结果校验失败：" + entry.Label);
                            if (!shape.Text.IsArtisticText && shape.Text.Overflow) overflow.Add(entry.Label);
                        }
                    }
                    ShapeRange result = app.CreateShapeRange();
                    foreach (Shape shape in created.Values) result.Add(shape);
                    result.CreateSelection();
                    // Originals are deleted only after every new shape exists and is selected, and
                    // inside the command group, so the same undo removes the deletions.
                    if (deleteOriginals) foreach (TextCorrectionEntry entry in changed.Where(e => !e.IsExtracted)) entry.Shape.Delete();
                }
                catch (Exception ex) { failure = ex; }
                finally
                {
                    // Ends the group first, so that Undo(1) removes the whole group. A failure
                    // during cleanup replaces the earlier error. The nested finally restores
                    // Optimization even when restoring EventsEnabled throws.
                    try { if (groupOpen) document.EndCommandGroup(); if (failure != null && wrote) document.Undo(1); }
                    catch (Exception ex) { failure = new InvalidOperationException("操作收尾失败，请检查文档并使用 Ctrl+Z 撤销本次修改。", ex); }
                    finally { try { app.EventsEnabled = eventsEnabled; } finally { app.Optimization = optimization; } }
                }
                if (failure != null) throw new InvalidOperationException("写回失败：" + failure.Message, failure);
                // Only after success do entries point at their new shapes; OcrSource is cleared
                // for entries created from OCR text.
                foreach (TextCorrectionEntry entry in changed)
                    if (created.TryGetValue(entry, out Shape shape)) { entry.Shape = shape; entry.Id = shape.StaticID; entry.OcrSource = null; }
                // The applied text becomes the new Original, so a later ValidateOriginals or Apply
                // compares against what is now on the page.
                foreach (TextCorrectionEntry entry in changed) { entry.Original = finalText[entry]; entry.Edits.Clear(); entry.DraftText = null; entry.Status = "已应用"; }
                // A refresh failure is ignored, because the changes are already committed.
                try { document.ActiveWindow.Refresh(); } catch (COMException) { }
                return "已生成 " + created.Count + " 个校对文字对象。可按 Ctrl+Z 撤销。" + (overflow.Count > 0 ? " 有 " + overflow.Count + " 个段落文字框可能溢出，请检查排版。" : "请检查修改后的换行和排版。");
            }
        }
    }
}
