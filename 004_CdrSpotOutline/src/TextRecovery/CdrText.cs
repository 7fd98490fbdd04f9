/*
 * Creates CorelDRAW artistic and paragraph text through dynamic calls, trying each entry of
 * Config.Tagging until the font actually applied matches the requested family. Helpers apply a
 * face, read ink bounds, move shapes and build carriage-return text. Verticalize and Join also
 * return index maps, so callers can find original characters or lines inside the built string.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CdrSpotOutline.TextRecovery
{
    /// <summary>
    /// CorelDRAW 文本形状的底层操作：创建文本、施加字体、测量墨迹范围与平移。
    /// 所有形状访问一律以动态对象处理。
    /// </summary>
    internal static class CdrText
    {
        public static object CreateArtistic(dynamic layer, double x, double y, string text, CdrFace face, float size)
        {
            dynamic shape = null;
            // Entries are tried in order. The shape from a failed attempt is deleted before the
            // next one is created, so at most one attempt shape exists at a time. An empty
            // sequence goes straight to the exception.
            foreach (int[] mode in Config.Tagging)
            {
                if (shape != null)
                {
                    try { shape.Delete(); } catch (Exception) { }
                }
                shape = layer.CreateArtisticTextWide(x, y, text, mode[0], mode[1], face.Family, size);
                // 以首个非空白字符检验实际应用的字体
                int lead = 0;
                while (lead < text.Length - 1 && char.IsWhiteSpace(text[lead])) lead++;
                string actual;
                try
                {
                    // The font is read at the first non-whitespace character. The scan stops at
                    // the last index, so all-whitespace text is checked at its final character. If
                    // reading fails, the new shape is removed before the error propagates.
                    actual = (string)shape.Text.Story.Range(lead, lead + 1).Font;
                }
                catch (Exception)
                {
                    shape.Delete();
                    throw;
                }
                if (string.Equals(actual, face.Family, StringComparison.OrdinalIgnoreCase))
                {
                    return shape;
                }
            }
            if (shape != null)
            {
                try { shape.Delete(); } catch (Exception) { }
            }
            // Reached only when no entry produced the requested family (compared ignoring case);
            // the last attempt was already deleted above.
            throw new InvalidOperationException(
                "CDR 无法应用字体：" + face.Family + "，请刷新字体或选择其他字体。");
        }

        public static object CreateParagraph(
            dynamic layer, double left, double top, double right, double bottom,
            string text, CdrFace face, float size)
        {
            dynamic shape = null;
            foreach (int[] mode in Config.Tagging)
            {
                if (shape != null)
                {
                    try { shape.Delete(); } catch (Exception) { }
                }
                shape = layer.CreateParagraphTextWide(
                    left, top, right, bottom, text, mode[0], mode[1], face.Family, size);
                string actual;
                try
                {
                    // Unlike CreateArtistic, the font is checked at index 0 even when that
                    // character is whitespace.
                    actual = (string)shape.Text.Story.Range(0, 1).Font;
                }
                catch (Exception)
                {
                    shape.Delete();
                    throw;
                }
                if (string.Equals(actual, face.Family, StringComparison.OrdinalIgnoreCase))
                {
                    return shape;
                }
            }
            if (shape != null)
            {
                try { shape.Delete(); } catch (Exception) { }
            }
            throw new InvalidOperationException(
                "CDR 无法应用字体：" + face.Family + "，请刷新字体或选择其他字体。");
        }

        /// <summary>把文档原文的字体（及可选的粗斜变体）施加到选区</summary>
        public static void ApplyFace(dynamic range, CdrFace face)
        {
            range.Font = face.Family;
            // A negative CdrStyle means no style is set. A rejected style is ignored, so the
            // family set above still holds.
            if (face.CdrStyle >= 0)
            {
                try { range.Style = face.CdrStyle; } catch (Exception) { }
            }
        }

        /// <summary>图形墨迹包围盒（左、上、右、下），不含轮廓描边宽度</summary>
        public static double[] Ink(dynamic shape)
        {
            double x, y, w, h;
            shape.GetBoundingBox(out x, out y, out w, out h, false);
            // Top is y + h, so y is taken as the lower edge: x=10, y=20, w=5, h=3 gives {10, 23,
            // 15, 20}.
            return new double[] { x, y + h, x + w, y };
        }

        public static void Move(dynamic shape, double dx, double dy)
        {
            // Offsets within 1e-9 on both axes are treated as no movement, and the shape is not
            // touched.
            if (Math.Abs(dx) > 1e-9 || Math.Abs(dy) > 1e-9)
            {
                shape.Move(dx, dy);
            }
        }

        /// <summary>
        /// 正文纵排：每个非首字符前插入回车实现换行；
        /// 代理对整体作为一字符。返回纵排脚本与 原文下标→脚本下标 的映射。
        /// </summary>
        public static string Verticalize(string text, out int[] map)
        {
            StringBuilder sb = new StringBuilder();
            map = new int[text.Length + 1];
            for (int i = 0; i < text.Length; i++)
            {
                map[i] = sb.Length;
                // A break goes before every character except the first and a low surrogate, so a
                // surrogate pair stays on one line. map[i] points at the character itself, after
                // its break: "ab" gives "a\rb" with map {0, 2, 3}.
                bool breakBefore = i > 0 && !char.IsLowSurrogate(text[i]);
                if (breakBefore)
                {
                    sb.Append('\r');
                }
                map[i] = sb.Length;
                sb.Append(text[i]);
            }
            // The extra final entry maps the end of the original to the end of the script.
            map[text.Length] = sb.Length;
            return sb.ToString();
        }

        /// <summary>纯文本：换行统一为回车，去掉末尾回车</summary>
        public static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            // "\r\n" must be replaced first, or it would become two returns: "a\r\nb\n" becomes
            // "a\rb\r", then "a\rb".
            return s.Replace("\r\n", "\r").Replace("\n", "\r")
                .TrimEnd('\r');
        }

        /// <summary>
        /// 逐行以回车接合。返回接合后的文本及 行→文本偏移。
        /// </summary>
        public static string Join(IList<string> lines, out int[] starts)
        {
            // starts[i] is where line i begins, after its separator: ["ab","c"] gives "ab\rc" and
            // {0, 3, 4}; an empty list gives "" and {0}.
            starts = new int[lines.Count + 1];
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append('\r');
                }
                starts[i] = sb.Length;
                sb.Append(lines[i]);
            }
            starts[lines.Count] = sb.Length;
            return sb.ToString();
        }
    }
}
