// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Written from the add-in's callers; it is not the vendor's library. Artistic and paragraph text: the story,
// ranges with per-character attributes, paragraphs, lines and tabs; sizes measured with System.Drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    internal sealed class CharFormat
    {
        public string Font = "Arial";
        public float Size = 24, CharSpacing, WordSpacing = 100, CharAngle, BaselineShift, HorizShift, VertShift, RangeKerning;
        public bool Bold, Italic, Underline, Strikethru, Overscore;
        public cdrAlignment Alignment = cdrAlignment.cdrLeftAlignment;
        public double FirstLineIndent, LeftIndent, RightIndent;
        public float LineSpacing = 100, ParaSpacingBefore, ParaSpacingAfter = 0;
        public cdrLineSpacingType LineSpacingType = cdrLineSpacingType.cdrPercentOfCharHeightLineSpacing;
        public FillData Fill = new FillData { Type = cdrFillType.cdrUniformFill };
        public OutlineData Outline = new OutlineData { Type = cdrOutlineType.cdrNoOutline };
        public CharFormat Clone() { var c = (CharFormat)MemberwiseClone(); c.Fill = Fill.Clone(); c.Outline = Outline.Clone(); return c; }
    }

    internal sealed class TextData
    {
        public bool Artistic = true;
        public string Text = "";
        public List<CharFormat> Chars = new List<CharFormat>();
        public CharFormat Default = new CharFormat();
        public List<(double Position, cdrTextTabAlignment Alignment, bool Leader)> Tabs = new List<(double, cdrTextTabAlignment, bool)>();

        public TextData Clone() => new TextData { Artistic = Artistic, Text = Text, Chars = Chars.Select(c => c.Clone()).ToList(), Default = Default.Clone(), Tabs = Tabs.ToList() };
        public CharFormat At(int i) => Chars.Count == 0 ? Default : Chars[Math.Max(0, Math.Min(i, Chars.Count - 1))];
        public void Scale(double f) { foreach (var c in Chars.Concat(new[] { Default })) c.Size = (float)(c.Size * f); }

        /// <summary>Replaces characters [start, end) with text that takes the format of the first replaced character.</summary>
        public void Replace(int start, int end, string text)
        {
            var format = At(start).Clone();
            Text = Text.Substring(0, start) + text + Text.Substring(end);
            Chars.RemoveRange(start, end - start);
            Chars.InsertRange(start, text.Select(_ => format.Clone()));
            if (Chars.Count > 0) Default = Chars[0].Clone();
        }
    }

    /// <summary>The text of a text shape.</summary>
    public class Text : ComObject
    {
        internal readonly Shape Shape;
        internal Text(Shape shape) { Shape = shape; }
        internal TextData D => Shape.D.Text;
        public TextRange Story => new TextRange(Shape, 0, D.Text.Length);
        public TextRange Range(int Start, int End) => new TextRange(Shape, Start, End);
        public bool IsArtisticText => D.Artistic;
        public cdrTextType Type => D.Artistic ? cdrTextType.cdrArtisticText : cdrTextType.cdrParagraphText;
        /// <summary>
        /// This stub always returns 1, whereas CorelDRAW counts the frames in the chain of linked
        /// paragraph-text frames.
        /// </summary>
        public int FramesInLink => 1;
        public TextFrame Frame => new TextFrame(Shape);
        /// <summary>Paragraph text whose lines do not fit the frame height.</summary>
        public bool Overflow => !D.Artistic && TextLayout.Measure(Shape).overflow;
    }

    public class TextFrame : ComObject
    {
        readonly Shape shape;
        internal TextFrame(Shape shape) { this.shape = shape; }
        public TextRange Range => new TextRange(shape, 0, shape.D.Text.Text.Length);
    }

    public class TextRange : ComObject
    {
        readonly Shape shape;
        readonly int start, end;
        internal TextRange(Shape shape, int start, int end) { this.shape = shape; this.start = Math.Max(0, start); this.end = Math.Max(this.start, end); }
        TextData D => shape.D.Text;
        int S => Math.Min(start, D.Text.Length);
        int E => Math.Min(end, D.Text.Length);
        CharFormat F => D.At(S);
        void Apply(Action<CharFormat> change)
        {
            if (E == S && D.Chars.Count == 0) change(D.Default);
            for (int i = S; i < E; i++) change(D.Chars[i]);
            if (S == 0 && E == D.Text.Length) change(D.Default);
            TextLayout.Relayout(shape);
        }
        T Read<T>(Func<CharFormat, T> get, T mixed)
        {
            if (E - S <= 1) return get(F);
            var first = get(D.Chars[S]);
            for (int i = S + 1; i < E; i++) if (!Equals(get(D.Chars[i]), first)) return mixed;
            return first;
        }

        public int Start => S;
        public int End => E;
        public int Length => E - S;
        public string Text { get => D.Text.Substring(S, E - S); set { D.Replace(S, E, value ?? ""); TextLayout.Relayout(shape); } }
        public string Font { get => Read(f => f.Font, ""); set => Apply(f => f.Font = value); }
        public float Size { get => Read(f => f.Size, 0f); set => Apply(f => f.Size = value); }
        public bool Bold { get => Read(f => f.Bold, false); set => Apply(f => f.Bold = value); }
        public bool Italic { get => Read(f => f.Italic, false); set => Apply(f => f.Italic = value); }
        /// <summary>
        /// This stub stores each of these lines as a single flag, so the getter gives one fixed
        /// value for every kind of line and the kind that was set is lost, whereas CorelDRAW keeps
        /// the kind of line.
        /// </summary>
        public cdrFontLine Underline { get => Read(f => f.Underline, false) ? (cdrFontLine)1 : cdrFontLine.cdrNoFontLine; set => Apply(f => f.Underline = value != cdrFontLine.cdrNoFontLine); }
        public cdrFontLine Strikethru { get => Read(f => f.Strikethru, false) ? (cdrFontLine)1 : cdrFontLine.cdrNoFontLine; set => Apply(f => f.Strikethru = value != cdrFontLine.cdrNoFontLine); }
        public cdrFontLine Overscore { get => Read(f => f.Overscore, false) ? (cdrFontLine)1 : cdrFontLine.cdrNoFontLine; set => Apply(f => f.Overscore = value != cdrFontLine.cdrNoFontLine); }
        public float CharSpacing { get => Read(f => f.CharSpacing, 0f); set => Apply(f => f.CharSpacing = value); }
        public float WordSpacing { get => Read(f => f.WordSpacing, 0f); set => Apply(f => f.WordSpacing = value); }
        public float CharAngle { get => Read(f => f.CharAngle, 0f); set => Apply(f => f.CharAngle = value); }
        public float BaselineShift { get => Read(f => f.BaselineShift, 0f); set => Apply(f => f.BaselineShift = value); }
        public float HorizShift { get => Read(f => f.HorizShift, 0f); set => Apply(f => f.HorizShift = value); }
        public float VertShift { get => Read(f => f.VertShift, 0f); set => Apply(f => f.VertShift = value); }
        public float RangeKerning { get => Read(f => f.RangeKerning, 0f); set => Apply(f => f.RangeKerning = value); }
        public cdrAlignment Alignment { get => Read(f => f.Alignment, cdrAlignment.cdrMixedAlignment); set => Apply(f => f.Alignment = value); }
        // Indents are in the document's unit, held in millimetres.
        public double FirstLineIndent { get => shape.Doc.FromMm(Read(f => f.FirstLineIndent, 0d)); set { double mm = shape.Doc.ToMm(value); Apply(f => f.FirstLineIndent = mm); } }
        public double LeftIndent { get => shape.Doc.FromMm(Read(f => f.LeftIndent, 0d)); set { double mm = shape.Doc.ToMm(value); Apply(f => f.LeftIndent = mm); } }
        public double RightIndent { get => shape.Doc.FromMm(Read(f => f.RightIndent, 0d)); set { double mm = shape.Doc.ToMm(value); Apply(f => f.RightIndent = mm); } }
        public float LineSpacing => F.LineSpacing;
        public cdrLineSpacingType LineSpacingType => F.LineSpacingType;
        public float ParaSpacingBefore => F.ParaSpacingBefore;
        public float ParaSpacingAfter => F.ParaSpacingAfter;
        public void SetLineSpacing(cdrLineSpacingType Type, float CharHeightPercent, float ParaBefore = 0, float ParaAfter = 0)
            => Apply(f => { f.LineSpacingType = Type; f.LineSpacing = CharHeightPercent; f.ParaSpacingBefore = ParaBefore; f.ParaSpacingAfter = ParaAfter; });

        /// <summary>Font style: 0 normal, 1 bold, 2 italic, 3 bold italic.</summary>
        public int Style { get => (F.Bold ? 1 : 0) | (F.Italic ? 2 : 0); set => Apply(f => { f.Bold = (value & 1) != 0; f.Italic = (value & 2) != 0; }); }
        public Fill Fill => new Fill(() => F.Fill, change => { Apply(f => change(f.Fill)); if (S == 0) { change(shape.D.Fill); } });
        public Outline Outline => new Outline(shape.Doc, () => F.Outline, change => { Apply(f => change(f.Outline)); if (S == 0) { change(shape.D.Outline); } });
        /// <summary>One horizontal subpath per laid-out line of the range, at the baseline, from the first to the last character.</summary>
        public Curve Baselines => new Curve(shape.Doc, null, TextLayout.Baselines(shape, S, E));

        public TextRange Range(int Start = 0, int End = -1) => new TextRange(shape, S + Start, End < 0 ? E : S + End);
        public TextCharacters Characters => new TextCharacters(shape, S, E);
        public TextParagraphs Paragraphs => new TextParagraphs(Split(shape, S, E, '\r'));
        public TextLines Lines => new TextLines(shape, S, E);
        public TextTabPositions Tabs => new TextTabPositions(shape);
        public TextRange Duplicate() => new TextRange(shape, S, E);
        public void CopyAttributes(TextRange Source) { var f = Source.F.Clone(); Apply(c => { var keep = c; keep.Font = f.Font; keep.Size = f.Size; keep.Bold = f.Bold; keep.Italic = f.Italic; keep.Underline = f.Underline; keep.Strikethru = f.Strikethru; keep.Overscore = f.Overscore; keep.CharSpacing = f.CharSpacing; keep.WordSpacing = f.WordSpacing; keep.CharAngle = f.CharAngle; keep.BaselineShift = f.BaselineShift; }); }

        /// <summary>Runs of characters with the same attributes.</summary>
        public TextRanges EnumRanges(cdrTextPropertySet PropertySet = cdrTextPropertySet.cdrTextPropertyAll)
        {
            var list = new List<TextRange>();
            int runStart = S;
            for (int i = S + 1; i <= E; i++)
                if (i == E || !Same(D.Chars[i], D.Chars[runStart])) { list.Add(new TextRange(shape, runStart, i)); runStart = i; }
            return new TextRanges(list);
        }

        static bool Same(CharFormat a, CharFormat b) => a.Font == b.Font && a.Size == b.Size && a.Bold == b.Bold && a.Italic == b.Italic && a.Underline == b.Underline && a.Strikethru == b.Strikethru && a.Overscore == b.Overscore
            && a.Fill.Describe() == b.Fill.Describe() && a.Outline.Describe() == b.Outline.Describe() && a.CharSpacing == b.CharSpacing && a.CharAngle == b.CharAngle && a.BaselineShift == b.BaselineShift && a.HorizShift == b.HorizShift && a.VertShift == b.VertShift && a.RangeKerning == b.RangeKerning;

        internal static List<TextRange> Split(Shape shape, int s, int e, char separator)
        {
            var list = new List<TextRange>(); var text = shape.D.Text.Text;
            int at = s;
            for (int i = s; i < e; i++) if (text[i] == separator) { list.Add(new TextRange(shape, at, i)); at = i + 1; }
            list.Add(new TextRange(shape, at, e));
            return list;
        }
    }

    public class TextCharacters : ComObject, IEnumerable
    {
        readonly Shape shape; readonly int s, e;
        internal TextCharacters(Shape shape, int s, int e) { this.shape = shape; this.s = s; this.e = e; }
        public int Count => e - s;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public TextRange this[int Index, int Count = 1] => new TextRange(shape, s + Index - 1, s + Index - 1 + Count);
        public TextRange Item(int Index, int Count = 1) => this[Index, Count];
        public TextRange All => new TextRange(shape, s, e);
        public IEnumerator GetEnumerator() => Enumerable.Range(s, e - s).Select(i => new TextRange(shape, i, i + 1)).ToList().GetEnumerator();
    }

    public class TextRanges : ComObject, IEnumerable
    {
        readonly List<TextRange> list;
        internal TextRanges(List<TextRange> list) { this.list = list; }
        public int Count => list.Count;
        public TextRange Item(int Index) => At(list, Index);
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public TextRange this[int Index] => Item(Index);
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public class TextParagraphs : TextRanges { internal TextParagraphs(List<TextRange> list) : base(list) { } }

    /// <summary>Lines as laid out: hard breaks, and for paragraph text the wraps at the frame width.</summary>
    public class TextLines : ComObject, IEnumerable
    {
        readonly List<TextRange> list;
        internal TextLines(Shape shape, int s, int e) { list = TextLayout.Measure(shape).lines.Where(l => l.Item2 > s && l.Item1 < e || l.Item1 == s).Select(l => new TextRange(shape, l.Item1, l.Item2)).ToList(); }
        public int Count => list.Count;
        public TextRange Item(int Index) => At(list, Index);
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public class TextTabPositions : ComObject, IEnumerable
    {
        readonly Shape shape;
        internal TextTabPositions(Shape shape) { this.shape = shape; }
        List<(double Position, cdrTextTabAlignment Alignment, bool Leader)> L => shape.D.Text.Tabs;
        public int Count => L.Count;
        public void Add(double Position, cdrTextTabAlignment Alignment = cdrTextTabAlignment.cdrTextTabLeft, bool Leader = false) { L.Add((Position, Alignment, Leader)); L.Sort((a, b) => a.Position.CompareTo(b.Position)); shape.Doc.Changed(); }
        public void Clear() { L.Clear(); shape.Doc.Changed(); }
        public TextTabPosition Item(int Index) => new TextTabPosition(At(L, Index));
        public IEnumerator GetEnumerator() => L.Select(t => new TextTabPosition(t)).ToList().GetEnumerator();
    }

    public class TextTabPosition : ComObject
    {
        internal TextTabPosition((double Position, cdrTextTabAlignment Alignment, bool Leader) t) { Position = t.Position; }
        public double Position { get; }
    }
}
