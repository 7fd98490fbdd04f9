/*
 * Reads text shapes from the host: Upright rejects unsupported or transformed text and returns its
 * axis scales, KeepsFont checks once per layer and font whether the host really applies that font,
 * and StyleRuns flattens a story's formatted ranges into runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CorelDRAW = Corel.Interop.VGCore.Application;
using ShapeRange = Corel.Interop.VGCore.ShapeRange;
using Shape = Corel.Interop.VGCore.Shape;
using Layer = Corel.Interop.VGCore.Layer;

namespace CdrSpotOutline.TextRecovery
{
    internal sealed partial class CdrHost
    {
        private static double[] Upright(dynamic shape, string verb)
        {
            int type = shape.Text.Type;
            // Only artistic and paragraph text pass; other types, such as text on a path, throw
            // before the matrix is read.
            if (type != ArtisticText && type != ParagraphText) throw new Exception(verb + "暂只支持美术字和段落文本，不支持路径文字。");
            double d11, d12, d21, d22, tx, ty;
            shape.GetMatrix(out d11, out d12, out d21, out d22, out tx, out ty);
            // Off-diagonal terms above 0.001 mean rotation or skew, and a non-positive diagonal
            // means mirroring, so only a pure scale matrix gets through.
            if (Math.Abs(d12) > 0.001 || Math.Abs(d21) > 0.001 || d11 <= 0.0 || d22 <= 0.0) throw new Exception("请先将旋转、倾斜或镜像文字调整为水平后再" + verb + "。");
            return new[] { d11, d22 };
        }

        private bool KeepsFont(dynamic layer, dynamic range, string font)
        {
            // Cache key joins layer index and font name, so each pair is probed once.
            string key = (int)layer.AbsoluteIndex + "|" + font;
            bool kept;
            if (keepsFont.TryGetValue(key, out kept)) return kept;
            kept = false;
            try {
                dynamic probe = layer.CreateArtisticTextWide(0, 0, "字", 0, 1, font, 12f);
                try {
                    // If the host substitutes another font, the name read back differs and the
                    // answer is false; any exception also caches false.
                    kept = string.Equals((string)probe.Text.Story.Range(0, 1).Font, font, StringComparison.OrdinalIgnoreCase);
                } finally {
                    try { probe.Delete(); } catch (Exception) { }
                }
            } catch (Exception) { }
            keepsFont[key] = kept;
            return kept;
        }

        private static List<StyleRun> StyleRuns(dynamic story)
        {
            var list = new List<StyleRun>();
            foreach (dynamic range in (IEnumerable)story.EnumRanges())
                list.Add(new StyleRun { Range = range, Start = (int)range.Start, End = (int)range.End, Font = (string)range.Font, Text = (string)range.Text ?? "", Size = (double)range.Size, VertShift = (int)range.VertShift });
            return list;
        }
    }
}
