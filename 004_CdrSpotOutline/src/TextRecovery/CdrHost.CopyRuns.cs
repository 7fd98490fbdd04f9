/*
 * Copies character formatting run by run from a source text onto a span of a target text, clipping
 * each run to the copied window and shifting it by the target offset.
 */
using System;
using System.Collections.Generic;

namespace CdrSpotOutline.TextRecovery
{
internal sealed partial class CdrHost
{
    private void CopyRuns(dynamic source, int sourceStart, int length, dynamic target, int from, dynamic layer,
        List<StyleRun> ranges = null) {
        var runs = ranges ?? StyleRuns(source);
        foreach (StyleRun r in runs) {
            // Example: run 5..12, sourceStart 8, length 10 clips to 8..12 and maps to target 0..4
            // when from is 0.
            int s = Math.Max(r.Start, sourceStart), e = Math.Min(r.End, sourceStart + length);
            if (e <= s) continue;
            var dst = target.Range(from + s - sourceStart, from + e - sourceStart);
            dynamic ra = r.Range;
            string font = r.Font;
            bool sameFont = (string)dst.Font == font;
            // Matching fonts get attributes set one at a time; a failing property is skipped.
            if (sameFont && !KeepsFont(layer, ra, font)) {
                try { dst.Size = ra.Size; } catch { }
                try { dst.Style = ra.Style; } catch { }
                try { dst.CharSpacing = ra.CharSpacing; } catch { }
                try { dst.Underline = ra.Underline; } catch { }
                try { dst.Strikethru = ra.Strikethru; } catch { }
                try { dst.BaselineShift = ra.BaselineShift; } catch { }
            } else {
                try { dst.CopyAttributes(ra); } catch { }
            }
            try { dst.Fill.CopyAssign(ra.Fill); } catch { }
        }
    }
}
}
