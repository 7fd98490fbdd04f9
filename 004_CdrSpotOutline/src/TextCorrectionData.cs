/*
 * Computes, applies and annotates text corrections as edits. TextCorrectionDiff.Build turns an
 * original and a corrected string into ordered, non-overlapping edits whose Start and Length are
 * char offsets into the original. Apply rebuilds the text from the original plus each edit's
 * accepted or rejected side. TextCorrectionProtection swaps URLs, numbers, dates, codes and given
 * terms for numbered markers before correction; Restore then requires the markers back in the same
 * order and the same digit-bearing identifiers as the original. TextCorrectionEvidence attaches
 * reasons to edits, carries reasons and sources between edit lists, and formats labels and context
 * snippets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace CdrSpotOutline
{
    /// <summary>
    /// One change to a text: Length chars of the original at Start become Replacement. New edits
    /// are applied at once; unchecking one keeps the original there.
    /// </summary>
    public sealed class TextCorrectionEdit
    {
        public int Start { get; set; }
        public int Length { get; set; }
        public string Original { get; set; } = "";
        public string Replacement { get; set; } = "";
        /// <summary>
        /// Apply uses Replacement when true and Original when false; Transfer's shift sums and
        /// Rebuild's matching only count accepted edits.
        /// </summary>
        public bool Accepted { get; set; } = true;
        public string Reason { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// A kind label followed by the old and new text, with a placeholder standing in for an
        /// empty side (pure insertion or deletion).
        /// </summary>
        public string Description => TextCorrectionEvidence.Kind(this) + "：" +
            (Original.Length == 0 ? "（插入）" : Original) + " → " + (Replacement.Length == 0 ? "（删除）" : Replacement);
    }

    public static class TextCorrectionDiff
    {
        /// <summary>
        /// Caps the original at 12000 chars and the corrected text at twice that, which bounds the
        /// quadratic work done in Scores.
        /// </summary>
        public const int MaximumTextLength = 12000;

        public static List<TextCorrectionEdit> Build(string original, string corrected,
                                                     CancellationToken token = default(CancellationToken))
        {
            if (original == null || corrected == null)
                throw new ArgumentNullException(nameof(original));
            if (original.Length > MaximumTextLength || corrected.Length > MaximumTextLength * 2)
                throw new InvalidOperationException("单个文字对象最多支持 12000 个字符，请分段检查。");
            // Diffs over text elements from StringInfo, so a base char with its combining marks,
            // or a surrogate pair, is never split across edits.
            var old = Elements(original);
            var next = Elements(corrected);
            var anchors = new List<Tuple<int, int>>();
            // Match appends matched pairs (index in old, index in next) in increasing order on
            // both sides; every gap between consecutive pairs becomes one edit.
            Match(old, 0, old.Length, next, 0, next.Length, anchors, token);
            // Sentinel past both ends so a trailing gap still yields an edit; it adds nothing to
            // start because its old index equals old.Length.
            anchors.Add(Tuple.Create(old.Length, next.Length));
            var edits = new List<TextCorrectionEdit>();
            int a = 0, b = 0, start = 0;
            // Example: "abc" to "axc" gives pairs (0,0), (2,2) and sentinel (3,3); the gap between
            // the first two yields Start 1, Length 1, Original "b", Replacement "x".
            foreach (var anchor in anchors)
            {
                if (anchor.Item1 > a || anchor.Item2 > b)
                {
                    string removed = string.Concat(old.Skip(a).Take(anchor.Item1 - a));
                    string added = string.Concat(next.Skip(b).Take(anchor.Item2 - b));
                    edits.Add(new TextCorrectionEdit { Start = start, Length = removed.Length, Original = removed, Replacement = added });
                    // start counts chars of the original, adding removed chars and then the
                    // matched element's chars, so Start is a char index, not an element index.
                    start += removed.Length;
                }
                if (anchor.Item1 < old.Length) start += old[anchor.Item1].Length;
                a = anchor.Item1 + 1;
                b = anchor.Item2 + 1;
            }
            return edits;
        }

        /// <summary>
        /// Cuts the string at each text element start; the last element runs to the end of the
        /// string.
        /// </summary>
        private static string[] Elements(string value)
        {
            var starts = StringInfo.ParseCombiningCharacters(value);
            return starts.Select((start, i) => value.Substring(start, (i + 1 < starts.Length ? starts[i + 1] : value.Length) - start)).ToArray();
        }

        /// <summary>
        /// Hirschberg-style longest common subsequence over [startA,endA) and [startB,endB): trims
        /// the common prefix and suffix, splits the old range at its midpoint, and picks the
        /// new-range split maximising combined forward and reverse LCS lengths, so memory stays
        /// linear in the new range.
        /// </summary>
        private static void Match(string[] a, int startA, int endA, string[] b, int startB, int endB,
                                  List<Tuple<int, int>> output, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            while (startA < endA && startB < endB && a[startA] == b[startB])
                output.Add(Tuple.Create(startA++, startB++));
            int suffix = 0;
            while (startA < endA - suffix && startB < endB - suffix && a[endA - suffix - 1] == b[endB - suffix - 1]) suffix++;
            int endOld = endA - suffix, endNew = endB - suffix;
            // A single remaining old element is paired with its first equal element in the new
            // range, if any; otherwise it ends up inside an edit.
            if (endOld - startA == 1)
            {
                for (int i = startB; i < endNew; i++) if (a[startA] == b[i]) { output.Add(Tuple.Create(startA, i)); break; }
            }
            else if (endOld > startA && endNew > startB)
            {
                // Only recurses when both middle ranges are non-empty; if either is empty, Build
                // turns the gap into a pure insertion or deletion.
                int mid = (startA + endOld) / 2;
                var forward = Scores(a, startA, mid, b, startB, endNew, false, token);
                var reverse = Scores(a, mid, endOld, b, startB, endNew, true, token);
                int split = 0, best = -1, widthB = endNew - startB;
                // forward[j] + reverse[widthB - j] is the LCS length when the first j new elements
                // go with the old first half; the first j reaching the maximum wins ties.
                for (int j = 0; j <= widthB; j++) if (forward[j] + reverse[widthB - j] > best) { best = forward[j] + reverse[widthB - j]; split = startB + j; }
                Match(a, startA, mid, b, startB, split, output, token);
                Match(a, mid, endOld, b, split, endNew, output, token);
            }
            // Suffix pairs are added last so the output stays ordered after the recursive calls.
            for (int i = suffix; i > 0; i--) output.Add(Tuple.Create(endA - i, endB - i));
        }

        /// <summary>
        /// One-row LCS table: after each element of a's range, scores[j] is the LCS length of the
        /// elements seen so far with the first j elements of b's range, or, when reverse is true,
        /// with the last j, both sides walked backwards.
        /// </summary>
        private static int[] Scores(string[] a, int sa, int ea, string[] b, int sb, int eb, bool reverse, CancellationToken token)
        {
            var scores = new int[eb - sb + 1];
            for (int i = 0; i < ea - sa; i++)
            {
                token.ThrowIfCancellationRequested();
                int diagonal = 0;
                string element = a[reverse ? ea - 1 - i : sa + i];
                for (int j = 1; j < scores.Length; j++)
                {
                    int previous = scores[j];
                    // diagonal holds the previous row's value at j-1, so a match extends the LCS
                    // that excluded both current elements.
                    scores[j] = element == b[reverse ? eb - j : sb + j - 1] ? diagonal + 1 : Math.Max(scores[j], scores[j - 1]);
                    diagonal = previous;
                }
            }
            return scores;
        }

        /// <summary>
        /// Edits are taken by Start and must not overlap, must stay inside the text, and Original
        /// must equal the text there, or it throws. Zero-length insertions at the same position
        /// pass, since only Start &lt; cursor is rejected.
        /// </summary>
        public static string Apply(string original, IEnumerable<TextCorrectionEdit> edits)
        {
            var result = new StringBuilder();
            int cursor = 0;
            foreach (var edit in edits.OrderBy(e => e.Start))
            {
                if (edit.Start < cursor || edit.Start < 0 || edit.Length < 0 ||
                    edit.Start + edit.Length > original.Length ||
                    original.Substring(edit.Start, edit.Length) != edit.Original)
                    throw new InvalidOperationException("修改位置与原文不一致，请重新检查。");
                result.Append(original, cursor, edit.Start - cursor);
                result.Append(edit.Accepted ? edit.Replacement : edit.Original);
                cursor = edit.Start + edit.Length;
            }
            // Copies the tail after the last edit; with no edits the original comes back
            // unchanged.
            return result.Append(original, cursor, original.Length - cursor).ToString();
        }
    }

    public sealed class TextCorrectionProtection
    {
        private const string Prefix = "<<<OCRPROTECTED";
        /// <summary>
        /// Matched case-insensitively: URLs, www hosts, e-mail addresses, numbers with optional
        /// currency prefix and unit or percent suffix, dates, and letter-plus-digit codes.
        /// </summary>
        private static readonly string[] ValuePatterns =
        {
            @"https?://[^\s<>()]+",
            @"\bwww\.[^\s<>()]+",
            @"(?<![A-Z0-9._%+\-])[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}(?![A-Z0-9._%+\-])",
            @"(?<![A-Z0-9_])(?:￥|¥|RMB\s*)?\d[\d,]*(?:\.\d+)?(?:元|万元|亿元|%|％)?(?![A-Z0-9_])",
            @"(?<![A-Z0-9_])\d{4}[-/.年]\d{1,2}[-/.月]\d{1,2}日?(?![A-Z0-9_])",
            @"(?<![A-Z0-9_])[A-Z]{1,10}[-_/]?\d[A-Z0-9._/\-]*(?![A-Z0-9_])"
        };
        /// <summary>
        /// Runs of Latin letters, digits (full-width too) and micro signs joined by . _ / + -, with
        /// optional percent and × or tilde ranges; NumericValues keeps only matches with a digit,
        /// and that ordered list is compared after correction.
        /// </summary>
        private const string Identifier = @"[A-Z0-9０-９μµ]+(?:[._/+\-][A-Z0-9０-９μµ]+)*(?:[%％])?(?:[×~～][A-Z0-9０-９μµ]+(?:[._/+\-][A-Z0-9０-９μµ]+)*(?:[%％])?)*";
        private static string[] NumericValues(string text) =>
            Regex.Matches(text, Identifier, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                 .Cast<Match>().Select(m => m.Value).Where(value => value.Any(char.IsDigit)).ToArray();
        private readonly string original;
        private readonly string[] identifiers;
        private readonly List<KeyValuePair<string, string>> values =
            new List<KeyValuePair<string, string>>();
        public string Masked { get; private set; }

        public TextCorrectionProtection(string text, IEnumerable<string> terms)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            // Rejecting text that already holds the marker prefix ensures every marker in Masked
            // was issued by this instance.
            if (text.Contains(Prefix)) throw new InvalidOperationException("正文包含内部保护标记，请移除标记后重试。");
            original = text;
            identifiers = NumericValues(text);
            var spans = new List<Tuple<int, int>>();
            foreach (string pattern in ValuePatterns)
                foreach (Match match in Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    spans.Add(Tuple.Create(match.Index, match.Length));
            foreach (Match match in Regex.Matches(text, Identifier, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                if (match.Value.Any(char.IsDigit)) spans.Add(Tuple.Create(match.Index, match.Length));
            // Each distinct non-blank term is found by ordinal search, resuming after each hit so
            // its occurrences never overlap.
            foreach (string term in (terms ?? Array.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct())
                for (int index = text.IndexOf(term, StringComparison.Ordinal);
                     index >= 0;
                     index = text.IndexOf(term, index + term.Length, StringComparison.Ordinal))
                    spans.Add(Tuple.Create(index, term.Length));

            var result = new StringBuilder();
            int cursor = 0;
            foreach (var span in spans.OrderBy(s => s.Item1).ThenByDescending(s => s.Item2))
            {
                if (span.Item1 < cursor) continue;
                // Markers are numbered from 0001 in masking order, the same order Restore expects
                // them back.
                string mask = Prefix + (values.Count + 1).ToString("D4", CultureInfo.InvariantCulture) + ">>>";
                values.Add(new KeyValuePair<string, string>(mask, text.Substring(span.Item1, span.Item2)));
                result.Append(text, cursor, span.Item1 - cursor).Append(mask);
                cursor = span.Item1 + span.Item2;
            }
            Masked = result.Append(text, cursor, text.Length - cursor).ToString();
        }

        public string Restore(string corrected, CancellationToken token = default(CancellationToken))
        {
            // The markers found must equal the issued ones one for one and in order; a dropped,
            // duplicated or reordered marker throws.
            var returned = Regex.Matches(corrected, Regex.Escape(Prefix) + @"\d{4}>>>")
                                .Cast<Match>().Select(m => m.Value).ToArray();
            if (!returned.SequenceEqual(values.Select(v => v.Key)))
                throw new InvalidOperationException("模型改变了受保护的数字、词语或段落，请重试。");
            // Each marker is unique by its number, so plain replacement puts each value back in
            // place.
            foreach (var value in values) corrected = corrected.Replace(value.Key, value.Value);
            // Catches marker fragments the exact pattern missed, such as a prefix without its
            // number or closing brackets.
            if (corrected.Contains(Prefix)) throw new InvalidOperationException("模型返回了不完整的保护标记，请重试。");
            return ValidateRestored(corrected, token);
        }

        public string ValidateRestored(string corrected, CancellationToken token = default(CancellationToken))
        {
            // The text first goes through TextCorrectionLayout.Restore with the original; its
            // digit-bearing identifiers must then equal the original's in value and order.
            corrected = TextCorrectionLayout.Restore(original, corrected, token);
            if (!NumericValues(corrected).SequenceEqual(identifiers))
                throw new InvalidOperationException("模型改变了数字或规格，请重试；原文已保留。");
            return corrected;
        }
    }

    public static class TextCorrectionEvidence
    {
        /// <summary>
        /// Marks every edit as AI-sourced, then, for up to 500 dictionaries with string original,
        /// replacement and reason, gives the reason to the edits inside that fragment only if
        /// applying them to the fragment reproduces the stated replacement exactly.
        /// </summary>
        public static void Attach(string original, IList<TextCorrectionEdit> edits, object[] explanations)
        {
            foreach (TextCorrectionEdit edit in edits) edit.Source = "ai";
            if (explanations == null) return;
            foreach (object value in explanations.Take(500))
            {
                var item = value as Dictionary<string, object>;
                string fragment, corrected, reason;
                if (item == null || !item.TryGetValue("original", out object rawOriginal) ||
                    !(rawOriginal is string originalFragment) ||
                    !item.TryGetValue("replacement", out object rawReplacement) ||
                    !(rawReplacement is string replacementFragment) ||
                    !item.TryGetValue("reason", out object rawReason) || !(rawReason is string fragmentReason) ||
                    string.IsNullOrEmpty(fragment = originalFragment) || fragment.Length > 500 ||
                    (corrected = replacementFragment).Length > 700 ||
                    string.IsNullOrWhiteSpace(reason = fragmentReason) || reason.Length > 500 ||
                    fragment.Contains("<<<OCRPROTECTED") || corrected.Contains("<<<OCRPROTECTED"))
                    continue;
                // The fragment must occur exactly once; a second hit, even one overlapping at
                // start + 1, makes the link ambiguous and the item is skipped.
                int start = original.IndexOf(fragment, StringComparison.Ordinal);
                if (start < 0 || original.IndexOf(fragment, start + 1, StringComparison.Ordinal) >= 0)
                    continue;
                int end = start + fragment.Length;
                // Edits touching the fragment's span are gathered; the item is skipped unless
                // there is at least one and all lie fully inside it.
                var overlapping = edits.Where(e => e.Start < end && e.Start + e.Length >= start).ToArray();
                if (overlapping.Length == 0 || overlapping.Any(e => e.Start < start || e.Start + e.Length > end))
                    continue;
                // Copies with fragment-relative offsets and default Accepted let Apply check the
                // full stated change without touching the real edits.
                var shifted = overlapping.Select(e => new TextCorrectionEdit
                {
                    Start = e.Start - start, Length = e.Length, Original = e.Original,
                    Replacement = e.Replacement
                }).ToList();
                if (TextCorrectionDiff.Apply(fragment, shifted) != corrected) continue;
                // A later explanation covering the same edits overwrites an earlier reason.
                foreach (TextCorrectionEdit edit in overlapping) edit.Reason = reason.Trim();
            }
        }

        /// <summary>
        /// Copies Reason and Source to each target edit from an accepted source edit making the
        /// same change at the same position, where position is Start plus the net length change of
        /// earlier accepted edits in its own list. Example: after an accepted "ab" to "x", an edit
        /// at Start 10 compares as 9.
        /// </summary>
        public static void Transfer(IList<TextCorrectionEdit> target, IList<TextCorrectionEdit> source)
        {
            int targetShift = 0;
            foreach (TextCorrectionEdit edit in target)
            {
                int sourceShift = 0;
                foreach (TextCorrectionEdit item in source)
                {
                    if (item.Accepted && edit.Start + targetShift == item.Start + sourceShift &&
                        edit.Original == item.Original && edit.Replacement == item.Replacement)
                    {
                        edit.Reason = item.Reason;
                        edit.Source = item.Source;
                        break;
                    }
                    if (item.Accepted) sourceShift += item.Replacement.Length - item.Length;
                }
                if (edit.Accepted) targetShift += edit.Replacement.Length - edit.Length;
            }
        }

        /// <summary>
        /// Re-diffs original against final, labels new edits manual, or AI when latest is given,
        /// copies reason and source from an identical accepted edit in previous, then lets Transfer
        /// from latest override by shifted position.
        /// </summary>
        public static List<TextCorrectionEdit> Rebuild(string original, string final,
                                                       IList<TextCorrectionEdit> previous,
                                                       IList<TextCorrectionEdit> latest = null)
        {
            var edits = TextCorrectionDiff.Build(original, final); edits.ForEach(e => e.Source = latest == null ? "manual" : "ai");
            foreach (TextCorrectionEdit edit in edits)
            {
                var old = previous.FirstOrDefault(p => p.Accepted && p.Start == edit.Start && p.Length == edit.Length &&
                                                       p.Original == edit.Original && p.Replacement == edit.Replacement);
                if (old != null)
                {
                    edit.Reason = old.Reason;
                    edit.Source = old.Source;
                }
            }
            if (latest != null) Transfer(edits, latest);
            return edits;
        }

        /// <summary>
        /// Checks in order: same text ignoring case, then only punctuation or whitespace on both
        /// sides, then insertion, deletion or replacement by which side is empty.
        /// </summary>
        public static string Kind(TextCorrectionEdit edit)
        {
            if (edit.Original.Length > 0 && edit.Replacement.Length > 0 &&
                edit.Original.Equals(edit.Replacement, StringComparison.OrdinalIgnoreCase)) return "大小写调整";
            if ((edit.Original + edit.Replacement).All(c => char.IsPunctuation(c) || char.IsWhiteSpace(c)))
                return "标点 / 空格调整";
            return edit.Length == 0 ? "补入文字" : edit.Replacement.Length == 0 ? "删除文字" : "文字替换";
        }

        /// <summary>
        /// Manual edits get a fixed source note; without a reason, AI-sourced and other edits get
        /// different fallback notes; otherwise the reason follows a prefix.
        /// </summary>
        public static string Explanation(TextCorrectionEdit edit)
        {
            if (edit.Source == "manual") return "来源：手动编辑。";
            return string.IsNullOrWhiteSpace(edit.Reason)
                ? (edit.Source == "ai" ? "建议：本处具体理由未提供或未能准确关联，请对照原图核对。" : "修改理由未记录，请对照原图核对。")
                : "建议：" + edit.Reason;
        }

        /// <summary>
        /// Shows about 24 chars of original on each side, the edit's original or replacement
        /// bracketed between, with a placeholder if empty and ellipses at a cut end. Example: Start
        /// 30, Length 2 in 100 chars gives a = 6, b = 56 before widening.
        /// </summary>
        public static string Context(string original, TextCorrectionEdit edit, bool corrected)
        {
            int a = Math.Max(0, edit.Start - 24), b = Math.Min(original.Length, edit.Start + edit.Length + 24);
            while (a > 0 && a < edit.Start && char.IsLetter(original[a]) && char.IsLetter(original[a - 1])) a--;
            while (b < original.Length && char.IsLetter(original[b]) && char.IsLetter(original[b - 1])) b++;
            // After widening so the window does not cut between two letters, a bound landing on a
            // low surrogate moves outward by one to keep the pair whole.
            if (a > 0 && char.IsLowSurrogate(original[a])) a--;
            if (b < original.Length && char.IsLowSurrogate(original[b])) b++;
            string changed = corrected ? edit.Replacement : edit.Original;
            return (a > 0 ? "…" : "") + original.Substring(a, edit.Start - a) + "【" + (changed.Length == 0 ? "空" : changed) + "】" +
                   original.Substring(edit.Start + edit.Length, b - edit.Start - edit.Length) + (b < original.Length ? "…" : "");
        }
    }
}
