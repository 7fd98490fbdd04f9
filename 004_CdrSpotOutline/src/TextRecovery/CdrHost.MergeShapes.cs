/*
 * Merges several selected text shapes into one new artistic text object through the dynamic VGCore
 * object model. Each source is read for its plain text, first baseline, box, size and scale.
 * Sources are clustered into rows by vertical position and ordered with higher Y first, then left
 * to right, and the text is rebuilt as one string with carriage returns between rows and runs of
 * spaces for indents; a temporary probe shape measures how wide a space is. A second pass walks
 * the same pieces in the same order to build style spans that line up with that string. The merged
 * shape is then created, its spans are styled, its text is checked against the built string, and
 * it is stretched and moved onto the top row's baseline. Temporary shapes sit in `created` only
 * while they exist, and the merged shape stays in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Corel.Interop.VGCore;
using Microsoft.CSharp.RuntimeBinder;

namespace CdrSpotOutline.TextRecovery
{
    internal sealed partial class CdrHost
    {
        // 合并：把选中的文本框按行拼成一个新的美术字，逐段保留原样式；原文框留在画布上，合并框置于首个原文框之前。
        private object MergeShapes(List<object> texts, List<object> created, out int rowCount, double[][] layout = null, bool alignStart = false)
        {
            List<Source> sources = new List<Source>();
            // Running total across all boxes, so the 50000-character cap applies to the whole
            // merge and not to each box.
            int totalLength = 0;
            for (int index = 0; index < texts.Count; index++)
            {
                Step("merge read " + (index + 1).ToString());
                dynamic shape = texts[index];
                double[] scale = Upright(shape, "合并");
                dynamic story = shape.Text.Story;
                string plain = CdrText.Plain((string)story.Text);
                if (plain.Trim().Length == 0)
                {
                    throw new Exception("选区含空文本框，请取消选择空框后再合并。");
                }
                totalLength += plain.Length;
                if (totalLength > 50000)
                {
                    throw new Exception("合并文字过多，请分段处理，每次最多 50000 字符。");
                }
                // With alignStart, marks leading whitespace on every line so it can be dropped.
                // For "  ab\r cd", indexes 0, 1 and 5 are marked. A '\r' is never marked and
                // resets lineStart, so empty lines survive.
                bool[] trimmed = null;
                if (alignStart)
                {
                    trimmed = new bool[plain.Length];
                    bool lineStart = true;
                    for (int at = 0; at < plain.Length; at++)
                    {
                        if (lineStart && plain[at] != '\r' && char.IsWhiteSpace(plain[at]))
                        {
                            trimmed[at] = true;
                        }
                        else
                        {
                            lineStart = plain[at] == '\r';
                        }
                    }
                }
                Step("merge read baselines");
                // Only the first baseline of each story is used, for its Left and Y.
                List<Baseline> baselines = Baselines(story);
                if (baselines.Count == 0)
                {
                    throw new Exception("无法读取文字的行位置，请检查文本框。");
                }
                double[] box = Box(shape);
                // A story-level size near zero falls back to the largest size among the story's
                // ranges.
                double size = (double)story.Size;
                if (size < 0.001)
                {
                    foreach (dynamic range in story.EnumRanges())
                    {
                        size = Math.Max(size, (double)range.Size);
                    }
                }
                // When layout is given, its row supplies Left, BodyStart, BodyLeft, RowY and
                // Height in that order. Height is held at 1 or more so the row tolerance below
                // never collapses to zero.
                sources.Add(new Source
                {
                    Shape = shape,
                    Text = plain,
                    Trimmed = trimmed,
                    Box = box,
                    Left = layout == null ? baselines[0].Left : layout[index][0],
                    BodyStart = layout == null ? 0 : (int)layout[index][1],
                    BodyLeft = layout == null ? 0d : layout[index][2],
                    BaselineY = baselines[0].Y,
                    RowY = layout == null ? baselines[0].Y : layout[index][3],
                    Height = Math.Max(1d, layout == null ? box[1] - box[3] : layout[index][4]),
                    Size = size,
                    ScaleX = scale[0],
                    ScaleY = scale[1],
                    Index = index
                });
            }

            // Every source must share the first source's X/Y scale ratio within 1%. For example, a
            // first ratio of 1.2 and another of 1.25 gives 1.25/1.2 − 1 ≈ 0.042, so the merge is
            // rejected.
            double ratio = sources[0].ScaleX / sources[0].ScaleY;
            // The output size is the largest source size rounded up, so sizes of 10.2 and 11.5
            // give 12.
            double uniformSize = Math.Ceiling(sources.Max(s => s.Size));
            foreach (Source source in sources)
            {
                if (Math.Abs(source.ScaleX / source.ScaleY / ratio - 1d) > 0.01)
                {
                    throw new Exception("选中文本框的横向缩放不同，请先统一后再合并。");
                }
            }
            // This order seeds the rows and decides which source is sources[0], whose first
            // character sets the face and base style.
            sources = sources.OrderByDescending(s => s.RowY).ThenBy(s => s.Left).ThenBy(s => s.Index).ToList();

            if (layout != null && !alignStart)
            {
                // Snaps near-equal lefts into columns. A new column starts when a left is more
                // than a quarter character (uniformSize × ratio) past the column's first member.
                // With size 12 and ratio 1, lefts 10, 11.5, 12.9 and 20 give [10, 11.5, 12.9] and
                // [20], and the first column becomes 11.47.
                List<List<Source>> columns = sources.OrderBy(s => s.Left).Aggregate(new List<List<Source>>(), (list, source) =>
                {
                    if (list.Count == 0 || source.Left - list[list.Count - 1][0].Left > uniformSize * ratio * 0.25)
                    {
                        list.Add(new List<Source>());
                    }
                    list[list.Count - 1].Add(source);
                    return list;
                });
                foreach (List<Source> column in columns)
                {
                    double average = column.Average(s => s.Left);
                    foreach (Source source in column)
                    {
                        source.Left = average;
                    }
                }
            }

            // Greedy row clustering: a source joins the first row whose base Y lies within max(1,
            // 0.3 × the smaller height). Heights 10 and 12 give a tolerance of 3. A row's base is
            // its first member's RowY and is never updated.
            List<List<Source>> rows = new List<List<Source>>();
            List<double> rowBase = new List<double>();
            List<double> rowHeights = new List<double>();
            foreach (Source source in sources)
            {
                int row = -1;
                for (int r = 0; r < rows.Count; r++)
                {
                    if (Math.Abs(source.RowY - rowBase[r]) <= Math.Max(1d, Math.Min(source.Height, rowHeights[r]) * 0.3))
                    {
                        row = r;
                        break;
                    }
                }
                if (row < 0)
                {
                    rows.Add(new List<Source>());
                    rowBase.Add(source.RowY);
                    rowHeights.Add(source.Height);
                    row = rows.Count - 1;
                }
                rows[row].Add(source);
            }
            List<int> rowOrder = Enumerable.Range(0, rows.Count).OrderByDescending(r => rowBase[r]).ToList();
            // Indents are counted from this left edge, and the merged shape is later moved so its
            // first baseline starts here.
            double minLeft = sources.Min(s => s.Left);
            List<Tuple<Source, string>> pieces = new List<Tuple<Source, string>>();
            string text = "";

            Step("merge default spacing");
            dynamic firstChar = sources[0].Shape.Text.Story.Range(0, 1);
            CdrFace face = new CdrFace
            {
                Family = (string)firstChar.Font,
                CdrStyle = (int)firstChar.Style
            };
            // Probe shape used only for measuring. It is listed in created while it exists, then
            // deleted and unlisted.
            dynamic probe = CdrText.CreateArtistic(sources[0].Shape.Layer, 0, 0, "0", face, (float)uniformSize);
            created.Add(probe);
            if (face.CdrStyle >= 0)
            {
                probe.Text.Story.Style = face.CdrStyle;
            }
            float charSpacing = (float)probe.Text.Story.CharSpacing;
            // Word spacing and kerning are set to the same values given to the merged story later,
            // so the measured space width matches the final text.
            probe.Text.Story.WordSpacing = 100f;
            probe.Text.Story.RangeKerning = 0;
            double spaceWidth = 0d;
            if (!alignStart)
            {
                double inkBefore = CdrText.Ink(probe)[0];
                probe.Text.Story.Text = " 0";
                // The change in the first Ink value between "0" and " 0" is taken as the width of
                // one space.
                spaceWidth = CdrText.Ink(probe)[0] - inkBefore;
            }
            probe.Delete();
            created.Remove(probe);
            // A zero space width would divide by zero when indents and gaps are turned into space
            // counts.
            if (!alignStart && spaceWidth <= 0d)
            {
                throw new Exception("无法读取字体空格宽度，请更换字体后再合并。");
            }

            // Aligns the bodies of sources whose text starts with "【". Followers are the later
            // non-heading sources up to the next heading that lie more than half a character right
            // of the heading. A heading becomes a section only if it has inline body text
            // (BodyStart > 0) or has followers.
            if (layout != null && !alignStart)
            {
                List<Tuple<Source, Source[], double, double>> sections = new List<Tuple<Source, Source[], double, double>>();
                for (int index = 0; index < sources.Count; index++)
                {
                    Source source = sources[index];
                    if (!source.Text.StartsWith("【", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    Source[] followers = sources.Skip(index + 1)
                        .TakeWhile(s => !s.Text.StartsWith("【", StringComparison.Ordinal))
                        .Where(s => s.Left > source.Left + uniformSize * ratio * 0.5)
                        .ToArray();
                    if (source.BodyStart == 0 && followers.Length == 0)
                    {
                        continue;
                    }
                    double headWidth = 0d;
                    if (source.BodyStart > 0)
                    {
                        dynamic head = source.Shape.Text.Story.Range(0, 1);
                        // Measures the heading prefix as the change in the right ink value between
                        // "0" and prefix + "0". Multiplying by ratio matches the later horizontal
                        // stretch.
                        dynamic measure = CdrText.CreateArtistic(source.Shape.Layer, 0, 0, "0", new CdrFace
                        {
                            Family = (string)head.Font,
                            CdrStyle = (int)head.Style
                        }, (float)uniformSize);
                        created.Add(measure);
                        measure.Text.Story.Style = (int)head.Style;
                        measure.Text.Story.CharSpacing = charSpacing;
                        measure.Text.Story.WordSpacing = 100f;
                        measure.Text.Story.RangeKerning = 0;
                        double inkRight = CdrText.Ink(measure)[2];
                        measure.Text.Story.Text = source.Text.Substring(0, source.BodyStart) + "0";
                        headWidth = (CdrText.Ink(measure)[2] - inkRight) * ratio;
                        measure.Delete();
                        created.Remove(measure);
                    }
                    // The section's body column is its leftmost follower, or else the BodyLeft
                    // from layout.
                    double bodyLeft = followers.Length != 0 ? followers.Min(s => s.Left) : source.BodyLeft;
                    sections.Add(Tuple.Create(source, followers, bodyLeft, headWidth));
                }
                if (sections.Count > 0)
                {
                    double tolerance = uniformSize * ratio * 0.8;
                    // Picks the dominant body column. It keeps sections whose body starts more
                    // than half a character right of the heading, groups them by body left within
                    // tolerance of each group's first member, and takes the largest group,
                    // breaking ties by follower count. If no section qualifies, FirstOrDefault
                    // gives null and all sections are used.
                    List<Tuple<Source, Source[], double, double>> main = sections
                        .Where(s => s.Item3 > s.Item1.Left + uniformSize * ratio * 0.5)
                        .OrderBy(s => s.Item3)
                        .Aggregate(new List<List<Tuple<Source, Source[], double, double>>>(), (groups, section) =>
                        {
                            if (groups.Count == 0 || section.Item3 - groups[groups.Count - 1][0].Item3 > tolerance)
                            {
                                groups.Add(new List<Tuple<Source, Source[], double, double>>());
                            }
                            groups[groups.Count - 1].Add(section);
                            return groups;
                        })
                        .OrderByDescending(c => c.Count)
                        .ThenByDescending(c => c.Sum(s => s.Item2.Length))
                        .FirstOrDefault() ?? sections;
                    // Upper median for even counts: with 4 sections, index 2 is taken.
                    double median = main.OrderBy(s => s.Item3).ElementAt(main.Count / 2).Item3;
                    // For each inline-body heading, the earliest left its body can start at is
                    // heading left + heading width + one space.
                    double[] gaps = main.Where(s => s.Item1.BodyStart > 0)
                        .Select(s => s.Item1.Left + s.Item4 + spaceWidth * ratio)
                        .OrderBy(x => x)
                        .ToArray();
                    // The shared column moves right if needed so it never overlaps an inline
                    // heading.
                    double target = Math.Max(median, gaps.Length == 0 ? median : gaps[gaps.Length / 2]);
                    foreach (Tuple<Source, Source[], double, double> section in sections)
                    {
                        Source head = section.Item1;
                        // A body near the median, or one not right of its heading, snaps to the
                        // shared target. Any other body keeps its own column.
                        double bodyLeft = Math.Abs(section.Item3 - median) <= tolerance || section.Item3 <= head.Left ? target : section.Item3;
                        if (head.BodyStart > 0)
                        {
                            bodyLeft = Math.Max(bodyLeft, head.Left + section.Item4 + spaceWidth * ratio);
                            // Example: heading left 10, width 30, space 3, ratio 1 and body left
                            // 52 give (52 − 40) / 3 = 4 spaces, with at least 1.
                            int spaces = Math.Max(1, (int)Math.Round((bodyLeft - head.Left - section.Item4) / (spaceWidth * ratio)));
                            head.BodyGap = new string(' ', spaces);
                        }
                        foreach (Source follower in section.Item2)
                        {
                            double offset = follower.Left - section.Item3;
                            // A follower within tolerance of the old body left snaps onto the new
                            // one. A follower farther right keeps its offset.
                            follower.Left = bodyLeft + (offset <= tolerance ? 0d : offset);
                        }
                    }
                }
            }

            foreach (int row in rowOrder)
            {
                List<Source> line = rows[row].OrderBy(s => s.Left).ThenBy(s => s.Index).ToList();
                for (int at = 0; at < line.Count; at++)
                {
                    Source s = line[at];
                    s.Indent = "";
                    // Leading spaces are added only when the source is more than 0.1 character
                    // right of minLeft. Left 30, minLeft 10 and space 4 give 5 spaces. With
                    // alignStart there are no indents.
                    if (!alignStart && s.Left - minLeft > uniformSize * ratio * 0.1)
                    {
                        s.Indent = new string(' ', Math.Max(0, (int)Math.Round((s.Left - minLeft) / (spaceWidth * ratio))));
                    }
                    // With alignStart the marked whitespace is dropped. Otherwise any heading gap
                    // is inserted at BodyStart.
                    string body = alignStart
                        ? new string(s.Text.Where((c, n) => !s.Trimmed[n]).ToArray())
                        : s.BodyGap.Length == 0 ? s.Text : s.Text.Insert(s.BodyStart, s.BodyGap);
                    string joint = "";
                    // No joint before the first piece or where a '\r' already sits at the
                    // boundary. The first source in a row starts a new line. Later sources in the
                    // same row get one space only when their boxes are more than 12% of the
                    // smaller size apart and both sides are Latin letters, digits or punctuation,
                    // so CJK text joins with no space.
                    if (pieces.Count > 0 && !text.EndsWith("\r") && !body.StartsWith("\r"))
                    {
                        if (at == 0)
                        {
                            joint = "\r";
                        }
                        else
                        {
                            Source previous = line[at - 1];
                            if (s.Box[0] - previous.Box[2] > Math.Min(previous.Size, s.Size) * 0.12
                                && Regex.IsMatch(text, "[A-Za-z0-9,;:!?]$")
                                && Regex.IsMatch(body, "^[A-Za-z0-9]"))
                            {
                                joint = " ";
                            }
                        }
                    }
                    if (at == 0)
                    {
                        joint += s.Indent;
                    }
                    text += joint;
                    // The joint is stored with its source so the style pass can emit the same
                    // number of base-style characters.
                    pieces.Add(Tuple.Create(s, joint));
                    // Line breaks inside a box repeat the source's indent so its later lines keep
                    // the same column.
                    text += body.Replace("\r", "\r" + s.Indent);
                }
            }

            // The leftmost source of the top row supplies the target baseline, the layer and the
            // stacking reference.
            Source firstSource = rows[rowOrder[0]].OrderBy(s => s.Left).First();
            double baselineY = firstSource.BaselineY;
            dynamic layer = firstSource.Shape.Layer;

            Step("merge styles");
            // Records the attributes compared below. Colour is kept only for uniform fills.
            Func<object, MergeStyle> readStyle = value =>
            {
                dynamic range = value;
                int fillType = (int)range.Fill.Type;
                MergeStyle style = new MergeStyle();
                style.Range = range;
                style.Font = (string)range.Font;
                style.Style = (int)range.Style;
                style.Underline = (int)range.Underline;
                style.Strikethru = (int)range.Strikethru;
                style.Overscore = (int)range.Overscore;
                style.FillType = fillType;
                style.Color = fillType != (int)cdrFillType.cdrUniformFill ? null : range.Fill.UniformColor;
                style.OutlineType = (int)range.Outline.Type;
                return style;
            };
            dynamic baseStyle = readStyle(firstChar);
            // Two styles count as equal only when both have a uniform fill and no outline and
            // their font, style, decorations and colour match. Any other fill or outline always
            // gets its own span, so its attributes are copied.
            Func<MergeStyle, MergeStyle, bool> sameStyle = (a, b) =>
            {
                if (ReferenceEquals(a, b))
                {
                    return true;
                }
                if (a.Font == b.Font && a.Style == b.Style && a.Underline == b.Underline && a.Strikethru == b.Strikethru && a.Overscore == b.Overscore
                    && a.OutlineType == (int)cdrOutlineType.cdrNoOutline && b.OutlineType == (int)cdrOutlineType.cdrNoOutline
                    && a.FillType == (int)cdrFillType.cdrUniformFill && b.FillType == (int)cdrFillType.cdrUniformFill)
                {
                    return (bool)a.Color.IsSame(b.Color);
                }
                return false;
            };
            // Spans are (start, length, style) positions in the built text. outputAt must advance
            // exactly as text grew: joint, each kept character, BodyGap before BodyStart, and
            // Indent after each '\r'.
            List<Tuple<int, int, MergeStyle>> spans = new List<Tuple<int, int, MergeStyle>>();
            int outputAt = 0;
            MergeStyle lastInputStyle = null;
            Action<int, MergeStyle> append = (length, style) =>
            {
                if (length == 0)
                {
                    return;
                }
                Tuple<int, int, MergeStyle> last = spans.LastOrDefault();
                // Consecutive characters read from the same range share one style object, so the
                // reference check skips the colour comparison. Merged spans keep their first
                // style.
                if (last != null && (ReferenceEquals(lastInputStyle, style) || sameStyle(last.Item3, style)))
                {
                    spans[spans.Count - 1] = Tuple.Create(last.Item1, last.Item2 + length, last.Item3);
                }
                else
                {
                    spans.Add(Tuple.Create(outputAt, length, style));
                }
                outputAt += length;
                lastInputStyle = style;
            };
            foreach (Tuple<Source, string> piece in pieces)
            {
                Source source = piece.Item1;
                append(piece.Item2.Length, baseStyle);
                foreach (dynamic range in source.Shape.Text.Story.EnumRanges())
                {
                    // Range bounds are clamped to the plain text so ranges past it add nothing.
                    int start = Math.Max(0, (int)range.Start);
                    int end = Math.Min(source.Text.Length, (int)range.End);
                    if (end <= start)
                    {
                        continue;
                    }
                    MergeStyle style = readStyle(range);
                    for (int at = start; at < end; at++)
                    {
                        if (source.Trimmed != null && source.Trimmed[at])
                        {
                            continue;
                        }
                        if (at == source.BodyStart)
                        {
                            append(source.BodyGap.Length, baseStyle);
                        }
                        append(1, style);
                        if (source.Text[at] == '\r')
                        {
                            append(source.Indent.Length, baseStyle);
                        }
                    }
                }
            }

            Step("merge write");
            // The merged shape stays in created from here on, including when the check below
            // throws.
            dynamic merged = CdrText.CreateArtistic(layer, 0, 0, text, face, (float)uniformSize);
            created.Add(merged);
            dynamic mergedStory = merged.Text.Story;
            // The base style comes from the first source's first character. Font and fill are set
            // again explicitly, and the outline only when the base has one.
            mergedStory.CopyAttributes(baseStyle.Range);
            mergedStory.Font = baseStyle.Font;
            mergedStory.Fill.CopyAssign(baseStyle.Range.Fill);
            if (baseStyle.OutlineType != (int)cdrOutlineType.cdrNoOutline)
            {
                mergedStory.Outline.CopyAssign(baseStyle.Range.Outline);
            }

            Step("merge apply styles");
            foreach (Tuple<int, int, MergeStyle> span in spans)
            {
                // Spans matching the base already carry its attributes.
                if (sameStyle(baseStyle, span.Item3))
                {
                    continue;
                }
                dynamic range = mergedStory.Range(span.Item1, span.Item1 + span.Item2);
                range.CopyAttributes(span.Item3.Range);
                range.Font = span.Item3.Font;
                range.Fill.CopyAssign(span.Item3.Range.Fill);
                if (span.Item3.OutlineType != (int)cdrOutlineType.cdrNoOutline)
                {
                    range.Outline.CopyAssign(span.Item3.Range.Outline);
                }
            }

            Step("merge size");
            // Set after the span pass so the uniform size is the final value on every character.
            mergedStory.Size = (float)uniformSize;
            mergedStory.Alignment = (int)cdrAlignment.cdrLeftAlignment;
            // The text read back must equal the built string, or the merge stops with the sources
            // untouched.
            if (CdrText.Plain((string)mergedStory.Text) != text)
            {
                throw new Exception("合并内容校验未通过，原文本保持不变。");
            }

            Step("merge spacing");
            mergedStory.CharSpacing = charSpacing;
            mergedStory.WordSpacing = 100f;
            mergedStory.RangeKerning = 0;
            mergedStory.HorizShift = 0;
            mergedStory.VertShift = 0;

            Step("merge layout");
            mergedStory.SetLineSpacing(0, 100f);
            // Applies the shared X/Y scale ratio, which is why every width above was multiplied by
            // ratio.
            if (Math.Abs(ratio - 1d) > 0.001)
            {
                merged.Stretch(ratio, 1d, false);
            }

            Step("merge measure");
            List<Baseline> placed = Baselines(mergedStory.Range(0, 1));
            if (placed.Count > 0)
            {
                // Shifts the first baseline's left edge to minLeft and its Y to the top row's
                // baseline.
                merged.Move(minLeft - placed[0].Left, baselineY - placed[0].Y);
            }

            Step("merge finish");
            merged.Name = "文字工作台 · 合并 " + texts.Count.ToString() + " 个文本框";
            merged.OrderFrontOf(firstSource.Shape);
            // Reports how many row clusters were built, not how many lines the text has.
            rowCount = rows.Count;
            return merged;
        }
    }
}
