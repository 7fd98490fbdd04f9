/*
 * Cuts a recognized text line into script runs and maps each run to a column range of the line's
 * glyph mask. Split groups characters by Han or Latin class, also breaking on wide gaps, and Make
 * derives each run's columns from per-character [start, width] pairs. AlignColumns can first move
 * character boundaries to low-ink columns, and InferColumns fills ranges for runs without
 * per-character data. The slicing helpers then cut those columns out and scale them to a
 * 48-pixel-high target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CdrSpotOutline.TextRecovery;

namespace CdrSpotOutline.TextRecovery {
internal static class Segmentation {
    internal enum Kind { Han, Latin }
    internal sealed class Seg { public int Start; public int Length; public String Text; public Kind Kind; public Int32 ColumnFrom; public Int32 ColumnTo; }

    public static Kind Classify(Char c) {
        // CJK ideographs, compatibility ideographs, CJK symbols and punctuation, and full-width
        // forms count as Han; every other character counts as Latin.
        if (c >= '㐀' && c <= '鿿') return Kind.Han;
        if (c >= '豈' && c <= '﫿') return Kind.Han;
        if (c >= '　' && c <= '〿') return Kind.Han;
        if (c >= '＀' && c <= '￯') return Kind.Han;
        return Kind.Latin;
    }

    // 字符级脚本切分：连续的同脚本字符构成片段；同脚本相邻字符间距过大时也切段。
    public static List<Seg> Split(String text, Int32[][] chars) {
        var result = new List<Seg>();
        if (String.IsNullOrEmpty(text)) return result;
        var start = 0;
        var kind = Classify(text[0]);
        // 平均字符宽度，用于判断同脚本相邻字符的间距
        Double typical = 0;
        // Gap splitting needs one [start, width] pair per character; otherwise typical stays 0 and
        // only script changes split.
        if (chars != null && chars.Length == text.Length) {
            var total = 0.0;
            for (var i = 0; i < chars.Length; i++) total += Math.Max(1, chars[i][1]);
            typical = total / chars.Length;
        }
        // Running to text.Length makes next null on the last pass, which always closes the final
        // run.
        for (var i = 1; i <= text.Length; i++) {
            var next = i < text.Length ? Classify(text[i]) : (Kind?)null;
            var changeScript = next != kind;
            if (!changeScript && typical > 0 && i < chars.Length) {
                // 同脚本相邻字符：间距超过平均宽度的 0.35 倍时切段
                var gap = chars[i][0] - (chars[i - 1][0] + chars[i - 1][1]);
                // With an average width of 20, a gap over 7 columns splits the run, unless a space
                // sits on either side.
                if (gap > typical * 0.35 && text[i] != ' ' && text[i - 1] != ' ') changeScript = true;
            }
            if (changeScript) {
                result.Add(Make(text, chars, start, i - start, kind));
                if (i < text.Length) start = i;
            }
            if (next != null) kind = next.Value;
        }
        return result;
    }

    // 字符切分点取原边界附近墨迹投影最小的列，切分后按切分点重写各字符的列区间
    public static void AlignColumns(Int32[][] chars, GlyphMask mask) {
        if (chars == null || chars.Length < 2) return;
        var ink = new Int32[mask.W];
        // Counts, per column, the pixels darker than InkThreshold.
        for (var x = 0; x < mask.W; x++) for (var y = 0; y < mask.H; y++) if (mask.Pixels[y * mask.W + x] < GlyphMask.InkThreshold) ink[x]++;
        var cut = new Int32[chars.Length + 1];
        cut[chars.Length] = mask.W;
        var window = Math.Max(2, (Int32)(mask.H * 0.35));
        for (var i = 1; i < chars.Length; i++) {
            var boundary = (chars[i - 1][0] + chars[i - 1][1] + chars[i][0]) / 2;
            // low keeps cuts strictly increasing; high leaves at least one column for each
            // remaining character.
            var low = Math.Max(cut[i - 1] + 1, boundary - window);
            var high = Math.Min(mask.W - (chars.Length - i), boundary + window);
            // An empty range aborts before any pair is rewritten, so chars stay unchanged.
            if (low > high) return;
            var best = Double.MaxValue;
            var at = low;
            for (var x = low; x <= high; x++) {
                // 同分时优先距离原边界最近的位置
                var score = ink[x] + ink[x - 1] + Math.Abs(x - boundary) * 0.02;
                // Strict comparison keeps the leftmost column among equal scores.
                if (score < best) { best = score; at = x; }
            }
            cut[i] = at;
        }
        // The new ranges tile the mask, from 0 to W, with no gaps.
        for (var i = 0; i < chars.Length; i++) chars[i] = new[] { cut[i], cut[i + 1] - cut[i] };
    }

    static Seg Make(String text, Int32[][] chars, Int32 start, Int32 length, Kind kind) {
        var s = new Seg { Start = start, Length = length, Text = text.Substring(start, length), Kind = kind, ColumnFrom = -1, ColumnTo = -1 };
        if (chars != null && chars.Length == text.Length) {
            var from = Int32.MaxValue; var to = -1;
            for (var i = start; i < start + length; i++) {
                // ColumnTo is inclusive, hence the -1.
                from = Math.Min(from, chars[i][0]); to = Math.Max(to, chars[i][0] + chars[i][1] - 1);
            }
            s.ColumnFrom = from; s.ColumnTo = to;
        }
        return s;
    }

    // 无字符列的片段按文字位置比例推算列区间
    public static void InferColumns(List<Seg> segments, Int32 textLength, Int32 maskWidth) {
        if (maskWidth < 4 || textLength <= 0) return;
        foreach (var s in segments) {
            if (s.ColumnFrom >= 0) continue;
            // For text length 10 and mask width 100, a run starting at 3 with length 4 gets
            // columns 30 to ceil(70)-1 = 69.
            s.ColumnFrom = (Int32)Math.Floor(s.Start / (Double)textLength * maskWidth);
            s.ColumnTo = (Int32)Math.Ceiling((s.Start + s.Length) / (Double)textLength * maskWidth) - 1;
        }
        foreach (var s in segments) {
            s.ColumnFrom = Math.Max(0, Math.Min(maskWidth - 1, s.ColumnFrom));
            s.ColumnTo = Math.Max(s.ColumnFrom, Math.Min(maskWidth - 1, s.ColumnTo));
            // 首尾片段的列延伸到掩码边界
            if (s.Start == 0) s.ColumnFrom = 0;
            if (s.Start + s.Length == textLength) s.ColumnTo = maskWidth - 1;
        }
    }

    // 切片：指定列区间的子掩码（宽度方向，各行独立）
    public static GlyphMask Slice(GlyphMask mask, Int32 from, Int32 to) {
        // Clamping keeps at least one column even for reversed or out-of-range input.
        from = Math.Max(0, Math.Min(mask.W - 1, from)); to = Math.Max(from, Math.Min(mask.W - 1, to));
        var w = to - from + 1;
        var p = new Byte[w * mask.H];
        for (var y = 0; y < mask.H; y++) Array.Copy(mask.Pixels, y * mask.W + from, p, y * w, w);
        return new GlyphMask(w, mask.H, p);
    }

    // 组合切片：各片段按起点顺序切片并横向拼接为单个掩码
    public static GlyphMask SliceGroup(GlyphMask mask, IEnumerable<Seg> group) {
        // Slices are joined left to right in text order and must share the mask's height.
        var parts = group.OrderBy(s => s.Start).Select(s => Slice(mask, s.ColumnFrom, s.ColumnTo)).ToArray();
        var w = parts.Sum(s => s.W);
        var p = new Byte[w * mask.H];
        var x0 = 0;
        foreach (var part in parts) { for (var y = 0; y < mask.H; y++) Array.Copy(part.Pixels, y * part.W, p, y * w + x0, part.W); x0 += part.W; }
        return new GlyphMask(w, mask.H, p);
    }

    // 按紧凑边界规范化为 48 像素高，宽度按比例并限制在 32 与上限之间
    public static GlyphMask Target(GlyphMask line, GlyphMask sliced, Int32 maxWidth, out Int32 width) {
        var box = sliced.Tight();
        if (box == null) { width = 0; return null; }
        // Height scales to 48 and width in proportion: box[2]=60, box[3]=30 gives 96, then clamped
        // to maxWidth and raised to 32 if below it.
        width = Math.Max(32, Math.Min(maxWidth, (Int32)(box[2] * 48.0 / box[3])));
        return sliced.Normalize(box, width, 48);
    }
}
}
