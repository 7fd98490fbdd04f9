/*
 * Rebuilds corrected text using the original's whitespace layout. Both strings are stripped of
 * whitespace runs, and each run is recorded as a gap at its offset in the stripped content. The
 * stripped texts are then diffed with TextCorrectionDiff.Build. Each source gap is mapped through
 * the edits to a target offset. Line-break-like gaps must map exactly or the call throws; plain
 * spaces survive only where the corrected text also has a gap. The corrected text's own plain
 * spaces fill the remaining places.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace CdrSpotOutline
{
    public static class TextCorrectionLayout
    {
        private sealed class Gap
        {
            public int Offset;
            public string Text;
            /// <summary>
            /// A gap counts as layout when it holds any line or paragraph separator, tab, vertical
            /// tab or form feed.
            /// </summary>
            public bool IsLayout => Text.Any(ch => "\r\n\t\u000b\f\u0085\u2028\u2029".IndexOf(ch) >= 0);
        }

        /// <summary>
        /// For example, "ab  c\nd" returns "abcd", with gaps at offset 2 ("  ") and offset 3
        /// ("\n"). A whole run is merged into one gap, so no two gaps share an offset.
        /// </summary>
        private static string Content(string text, out List<Gap> gaps)
        {
            gaps = new List<Gap>();
            var content = new StringBuilder();
            for (int i = 0; i < text.Length; )
            {
                if (!char.IsWhiteSpace(text[i])) { content.Append(text[i++]); continue; }
                int start = i++;
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                gaps.Add(new Gap { Offset = content.Length, Text = text.Substring(start, i - start) });
            }
            return content.ToString();
        }

        public static string Restore(string original, string corrected, CancellationToken token = default(CancellationToken))
        {
            if (original == null) throw new ArgumentNullException("original");
            if (corrected == null) throw new ArgumentNullException("corrected");
            token.ThrowIfCancellationRequested();
            if (original == corrected) return original;
            string source = Content(original, out List<Gap> sourceGaps);
            string target = Content(corrected, out List<Gap> targetGaps);
            List<TextCorrectionEdit> edits = TextCorrectionDiff.Build(source, target, token);
            // ToDictionary cannot hit a duplicate key, because Content never emits two gaps at the
            // same offset.
            Dictionary<int, Gap> targetBoundaries = targetGaps.ToDictionary(g => g.Offset);
            var inserted = new SortedDictionary<int, string>();

            foreach (Gap sourceGap in sourceGaps)
            {
                token.ThrowIfCancellationRequested();
                bool ok = TryMap(sourceGap.Offset, source.Length, target.Length, edits, out int mapped, out int? beforeInsertion);
                // A gap at a pure insertion could belong before or after the inserted text. The
                // side where the corrected text has a gap wins. If both sides have one, or neither
                // does, a layout gap is treated as unmappable.
                if (ok && beforeInsertion.HasValue)
                {
                    bool beforeBoundary = targetBoundaries.ContainsKey(beforeInsertion.Value);
                    bool afterBoundary = targetBoundaries.ContainsKey(mapped);
                    if (beforeBoundary != afterBoundary) mapped = beforeBoundary ? beforeInsertion.Value : mapped;
                    else if (sourceGap.IsLayout) ok = false;
                }
                if (!ok)
                {
                    if (sourceGap.IsLayout) throw new InvalidOperationException("文字改动跨越原稿排版边界，无法准确定位，请分区检查；原文已保留。");
                    continue;
                }
                // Layout gaps are always kept. A plain gap is kept only where the corrected text
                // also has one, so a space the correction removed stays removed. Gaps mapping to
                // the same offset are concatenated.
                if (sourceGap.IsLayout || targetBoundaries.ContainsKey(mapped))
                {
                    inserted.TryGetValue(mapped, out string previous);
                    inserted[mapped] = previous + sourceGap.Text;
                }
            }

            // The corrected text's layout gaps are dropped, so only the original's line breaks
            // appear in the result.
            foreach (Gap targetGap in targetGaps)
                if (!targetGap.IsLayout && !inserted.ContainsKey(targetGap.Offset)) inserted.Add(targetGap.Offset, targetGap.Text);

            var result = new StringBuilder();
            int index = 0;
            // Offsets come out in ascending order. For example, target "abcd" with {2:" ", 3:"\n"}
            // becomes "ab c\nd".
            foreach (KeyValuePair<int, string> item in inserted)
            {
                result.Append(target, index, item.Key - index).Append(item.Value);
                index = item.Key;
            }
            return result.Append(target, index, target.Length - index).ToString();
        }

        /// <summary>
        /// Walks the edits in ascending Start order and stops at the first one past the offset.
        /// Delta sums the length changes of the edits that end at or before it. An offset inside an
        /// edit maps only when it falls on a text-element boundary and both sides have the same
        /// number of elements; "ab" to "xy" maps inner offset 1 to Start+delta+1.
        /// </summary>
        private static bool TryMap(int offset, int sourceLength, int targetLength, IEnumerable<TextCorrectionEdit> edits, out int mapped, out int? beforeInsertion)
        {
            mapped = offset;
            beforeInsertion = null;
            if (offset == 0) return true;
            if (offset == sourceLength) { mapped = targetLength; return true; }
            int delta = 0;
            foreach (TextCorrectionEdit edit in edits)
            {
                if (offset < edit.Start) break;
                // For an empty edit at this offset, the next check also adds its delta, so mapped
                // ends up after the insertion and beforeInsertion before it.
                if (offset == edit.Start && edit.Length == 0) beforeInsertion = offset + delta;
                if (offset >= edit.Start + edit.Length) { delta += edit.Replacement.Length - edit.Length; continue; }
                if (offset == edit.Start) break;
                int[] sourceUnits = StringInfo.ParseCombiningCharacters(edit.Original);
                int[] targetUnits = StringInfo.ParseCombiningCharacters(edit.Replacement);
                int index = Array.IndexOf(sourceUnits, offset - edit.Start);
                if (index < 0 || sourceUnits.Length != targetUnits.Length) return false;
                mapped = edit.Start + delta + targetUnits[index];
                return true;
            }
            mapped = offset + delta;
            return true;
        }
    }
}
