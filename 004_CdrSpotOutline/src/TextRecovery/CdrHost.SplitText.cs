/*
 * Splits each selected CorelDRAW text object into one artistic text per non-empty line, keeping
 * position, font, size, character formatting and alignment. A first pass checks every shape and
 * gathers its rows (start index, trimmed text, baseline, alignment) without changing the document.
 * A second pass, inside one command group, creates the new texts and only then deletes the
 * originals if the setting asks for it. On failure it either deletes what it created or undoes the
 * whole group. It returns counts and whether any alignment had to be approximated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using Corel.Interop.VGCore;

namespace CdrSpotOutline.TextRecovery
{
    internal sealed partial class CdrHost
    {
        // 文字工作台·拆分文本：把选中文本框的每一行拆成独立的文本。
        // 每一行保留原位置、字体、字号、格式和对齐方式；按设置删除原文本框。
        private object SplitText(dynamic doc)
        {
            dynamic app = App();
            List<object> shapes = SelectedText(doc, "请用选择工具选中要拆分的文本框。");
            // The limits of 200 shapes, 50000 total characters and 500 total rows are all checked
            // before any edit, so exceeding one leaves the document untouched.
            if (shapes.Count > 200) throw new Exception("每次请选择 1–200 个可编辑文本框。");
            int totalChars = 0;
            int totalRows = 0;
            bool lossy = false;
            var work = new List<Tuple<object, double[],
                List<Tuple<int, string, Baseline, int>>>>();
            foreach (dynamic proto in shapes)
            {
                double[] reference = Upright(proto, "拆分");
                dynamic story = proto.Text.Story;
                totalChars += (int)story.Length;
                if (totalChars > 50000) throw new Exception("拆分文字过多，请分段处理，每次最多 50000 字符。");
                List<Baseline> baselines = Baselines(story);
                // Baselines are consumed by index alongside story.Lines, so the two must pair
                // one-to-one.
                if (baselines.Count != (int)story.Lines.Count) throw new Exception("无法读取文字的行位置，请检查文本框。");
                var rows = new List<Tuple<int, string, Baseline, int>>();
                int lineIndex = 0;
                foreach (dynamic ln in story.Lines)
                {
                    Baseline baseline = baselines[lineIndex++];
                    // Only trailing carriage returns and whitespace are stripped, so "Total  \r"
                    // becomes "Total". Leading spaces are kept.
                    string body = Regex.Replace(CdrText.Plain((string)ln.Text), @"[\r\s]+$", "");
                    if (body.Trim().Length == 0) continue;   // 空行不生成新文本
                    int alignment = (int)ln.Alignment;
                    // Justified and other alignments fall back to left and set lossy, which is
                    // reported as "converted". No alignment maps to left without flagging.
                    if (alignment != (int)cdrAlignment.cdrLeftAlignment
                        && alignment != (int)cdrAlignment.cdrRightAlignment
                        && alignment != (int)cdrAlignment.cdrCenterAlignment)
                    {
                        if (alignment != (int)cdrAlignment.cdrNoAlignment) lossy = true;
                        alignment = (int)cdrAlignment.cdrLeftAlignment;
                    }
                    rows.Add(Tuple.Create((int)ln.Start, body, baseline, alignment));
                }
                // Shapes left with fewer than two non-empty rows are counted in "skipped".
                if (rows.Count < 2) continue;   // 本来就只有一行，原文本框保留不动
                totalRows += rows.Count;
                if (totalRows > 500) throw new Exception("拆分行数过多，请分段处理，每次最多 500 行。");
                work.Add(Tuple.Create((object)proto, reference, rows));
            }
            if (work.Count == 0) throw new Exception("选中的文本只有一行，无需拆分。");

            dynamic layer = null;
            var created = new List<object>();
            // The setting is read before any edit starts.
            bool deleteAfter = loadGenerationSettings().DeleteAfterSplit;
            bool grouped = false, committed = false;
            try
            {
                doc.BeginCommandGroup("文字工作台 · 拆分文本");
                grouped = true;
                foreach (var entry in work)
                {
                    dynamic proto = entry.Item1;
                    layer = proto.Layer;
                    dynamic story = proto.Text.Story;
                    foreach (var row in entry.Item3)
                    {
                        int offset = 0;
                        // The font is sampled from the first visible character. The loop stops at
                        // the last character so the index stays in range: "  Ab" gives offset 2.
                        while (offset < row.Item2.Length - 1 && Char.IsWhiteSpace(row.Item2[offset])) { offset++; }
                        dynamic firstChar = story.Range(row.Item1 + offset, row.Item1 + offset + 1);
                        CdrFace face = Face((string)firstChar.Font);
                        if (face == null) throw new Exception("第 " + (created.Count + 1).ToString() + " 行字体不可用，请刷新字体列表。");
                        dynamic item = CdrText.CreateArtistic(layer, row.Item3.Left, row.Item3.Y, row.Item2, face,
                            (float)firstChar.Size);
                        created.Add(item);
                        dynamic clone = item.Text.Story;
                        // The new text is verified against the row before the original's
                        // formatting is copied over the row's length.
                        if (CdrText.Plain((string)clone.Text) != row.Item2) throw new Exception("拆分内容校验未通过，原文本保持不变。");
                        CopyRuns(story, row.Item1, row.Item2.Length, clone, 0, layer);
                        clone.Alignment = row.Item4;
                        // 原文本框带缩放时，新文本按同一比例拉伸
                        if (Math.Abs(entry.Item2[0] - 1.0) > 0.001 || Math.Abs(entry.Item2[1] - 1.0) > 0.001)
                        {
                            // A failed stretch is ignored, which leaves that text unscaled.
                            try { item.Stretch(entry.Item2[0], entry.Item2[1], false); } catch (Exception) { }
                        }
                        item.Name = "拆分 · " + (row.Item2.Length > 30 ? row.Item2.Substring(0, 30) : row.Item2);
                        item.OrderFrontOf(proto);
                    }
                }
                Finish(doc, created);
                if (deleteAfter)
                {
                    // Set before deleting so that a failure partway through undoes the whole
                    // group, restoring every original and removing every new text.
                    committed = true;
                    foreach (var entry in work) ((dynamic)entry.Item1).Delete();
                }
            }
            catch (Exception)
            {
                if (committed)
                {
                    // The group is closed first so Undo(1) reverts it as one step. Clearing
                    // grouped stops finally from ending it twice.
                    doc.EndCommandGroup();
                    grouped = false;
                    doc.Undo(1);
                }
                else
                {
                    // The originals have not been touched on this path, so only the new texts are
                    // removed, and each deletion error is ignored.
                    foreach (dynamic fresh in created)
                    {
                        try { fresh.Delete(); }
                        catch (Exception) { }
                    }
                }
                throw;
            }
            finally
            {
                if (grouped) { try { doc.EndCommandGroup(); } catch (Exception) { } }
                try { app.Refresh(); }
                catch (Exception) { }
            }
            // count is the number of shapes split, lines the number of texts created, and skipped
            // the number of single-line shapes.
            return new Dictionary<string, object> {
                { "count", work.Count }, { "lines", created.Count }, { "skipped", shapes.Count - work.Count }, { "converted", lossy }
            };
        }
    }
}
