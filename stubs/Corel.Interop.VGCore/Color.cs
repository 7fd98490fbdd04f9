// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Written from the add-in's callers; it is not the vendor's library. Colours (CMYK, RGB, grey, spot),
// fills, outlines, transparency and palettes read from the palette XML files the add-in ships or writes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Corel.Interop.VGCore
{
    /// <summary>
    /// Only four colour models are defined here, while the host's cdrColorType also has others such
    /// as HSB, HLS, Lab and registration colour, so this stub can never produce or report those.
    /// </summary>
    public enum cdrColorType { cdrColorCMYK = 2, cdrColorGray = 4, cdrColorRGB = 5, cdrColorSpot = 25 }

    internal sealed class ColorData
    {
        public cdrColorType Type = cdrColorType.cdrColorCMYK;
        public int C, M, Y, K = 100, R, G, B, Gray;
        public string Name, SpotName, PaletteId;
        public int SpotId, Tint = 100;
        public ColorData Clone() => (ColorData)MemberwiseClone();

        /// <summary>Screen value of the colour (spots by their CMYK base scaled by the tint).</summary>
        public System.Drawing.Color ToRgb()
        {
            switch (Type)
            {
                case cdrColorType.cdrColorRGB: return System.Drawing.Color.FromArgb(R, G, B);
                case cdrColorType.cdrColorGray: return System.Drawing.Color.FromArgb(Gray, Gray, Gray);
                default:
                    double t = Type == cdrColorType.cdrColorSpot ? Tint / 100.0 : 1;
                    // CMYK and spot colours reach the screen through a plain formula without any
                    // colour profile: each channel is 255 × (1 − ink) × (1 − K), with a spot's
                    // tint scaling both the ink and K. The host converts through its colour
                    // management, so RGBRed, Gray and ConvertToRGB can give other numbers there.
                    // Example: C 0, M 100, Y 0, K 50 gives 128, 0, 128.
                    int ch(int v, int k) => (int)Math.Round(255 * (1 - Math.Min(1, v * t / 100.0)) * (1 - Math.Min(1, k * t / 100.0)));
                    return System.Drawing.Color.FromArgb(ch(C, K), ch(M, K), ch(Y, K));
            }
        }

        public string Describe() => Type + ":" + C + "," + M + "," + Y + "," + K + "," + R + "," + G + "," + B + "," + Gray + "," + SpotName + "," + Tint;
    }

    public class Color : ComObject
    {
        readonly Func<ColorData> get;
        readonly Action changed;
        readonly ColorData own;
        public Color() { own = new ColorData(); get = () => own; changed = () => { }; }
        internal Color(ColorData data) : this() { own = data.Clone(); }
        internal Color(Func<ColorData> get, Action changed) { this.get = get; this.changed = changed; }
        internal ColorData Data => get();

        public cdrColorType Type => Data.Type;
        public string Name => get_Name(false);
        public string get_Name(bool Localize = false)
        {
            var d = Data;
            if (d.Name != null) return d.Name;
            switch (d.Type)
            {
                case cdrColorType.cdrColorSpot: return d.SpotName;
                case cdrColorType.cdrColorRGB: return "R" + d.R + " G" + d.G + " B" + d.B;
                case cdrColorType.cdrColorGray: return "Gray" + d.Gray;
                default: return "C" + d.C + " M" + d.M + " Y" + d.Y + " K" + d.K;
            }
        }

        void Set(Action<ColorData> change) { var d = Data; change(d); changed(); }
        static ColorData Fresh(ColorData d) { var n = new ColorData(); d.Type = n.Type; d.C = d.M = d.Y = 0; d.K = 0; d.R = d.G = d.B = d.Gray = 0; d.Name = d.SpotName = d.PaletteId = null; d.SpotId = 0; d.Tint = 100; return d; }

        public void CMYKAssign(int C, int M, int Y, int K) => Set(d => { Fresh(d); d.Type = cdrColorType.cdrColorCMYK; d.C = C; d.M = M; d.Y = Y; d.K = K; });
        public void RGBAssign(int R, int G, int B) => Set(d => { Fresh(d); d.Type = cdrColorType.cdrColorRGB; d.R = R; d.G = G; d.B = B; });
        public void GrayAssign(int GrayValue) => Set(d => { Fresh(d); d.Type = cdrColorType.cdrColorGray; d.Gray = GrayValue; });

        /// <summary>Takes the spot colour <paramref name="SpotID"/> of the open palette with that identifier.</summary>
        public void SpotAssign(string PaletteIdentifier, int SpotID, int Tint = 100)
        {
            var source = Palettes.All.FirstOrDefault(p => string.Equals(p.Identifier, PaletteIdentifier, StringComparison.OrdinalIgnoreCase))
                ?? throw ComObject.Fail("No open palette " + PaletteIdentifier + ".");
            var spot = source.Spot(SpotID) ?? throw ComObject.Fail("The palette has no spot colour " + SpotID + ".");
            Set(d => { Fresh(d); CopyInto(spot, d); d.Tint = Tint; });
        }

        static void CopyInto(ColorData s, ColorData d) { d.Type = s.Type; d.C = s.C; d.M = s.M; d.Y = s.Y; d.K = s.K; d.R = s.R; d.G = s.G; d.B = s.B; d.Gray = s.Gray; d.Name = s.Name; d.SpotName = s.SpotName; d.PaletteId = s.PaletteId; d.SpotId = s.SpotId; d.Tint = s.Tint; }

        /// <summary>"CMYK,USER,c,m,y,k" / "RGB255,USER,r,g,b" / "GRAY255,USER,g" or #rrggbb.</summary>
        public void StringAssign(string ColorString)
        {
            var parts = (ColorString ?? "").Split(',').Select(p => p.Trim()).ToArray();
            int N(int i) => int.Parse(parts[i], CultureInfo.InvariantCulture);
            int P(int i) => (int)Math.Round(N(i) * 100 / 255.0);
            if (parts.Length == 1 && parts[0].StartsWith("#") && parts[0].Length == 7) { RGBAssign(Convert.ToInt32(parts[0].Substring(1, 2), 16), Convert.ToInt32(parts[0].Substring(3, 2), 16), Convert.ToInt32(parts[0].Substring(5, 2), 16)); return; }
            switch (parts[0].ToUpperInvariant())
            {
                case "CMYK": case "CMYK100": CMYKAssign(N(2), N(3), N(4), N(5)); break;
                case "CMYK255": CMYKAssign(P(2), P(3), P(4), P(5)); break;
                case "RGB": case "RGB255": RGBAssign(N(2), N(3), N(4)); break;
                case "GRAY": case "GRAY255": GrayAssign(N(2)); break;
                default: throw ComObject.Fail("Colour string not understood: " + ColorString);
            }
        }

        public void CopyAssign(Color Source) { var s = Source.Data.Clone(); Set(d => CopyInto(s, d)); }
        public Color GetCopy() => new Color(Data);
        public bool IsSame(Color Color) => Data.Describe() == Color.Data.Describe();
        public bool IsCMYK => Data.Type == cdrColorType.cdrColorCMYK;
        public bool IsSpot => Data.Type == cdrColorType.cdrColorSpot;
        public string SpotColorName => Data.SpotName;
        public int Tint { get => Data.Tint; set => Set(d => d.Tint = value); }
        public int CMYKCyan { get => Data.C; set => Set(d => d.C = value); }
        public int CMYKMagenta { get => Data.M; set => Set(d => d.M = value); }
        public int CMYKYellow { get => Data.Y; set => Set(d => d.Y = value); }
        public int CMYKBlack { get => Data.K; set => Set(d => d.K = value); }
        public int RGBRed => Data.ToRgb().R;
        public int RGBGreen => Data.ToRgb().G;
        public int RGBBlue => Data.ToRgb().B;
        public int Gray => Data.Type == cdrColorType.cdrColorGray ? Data.Gray : (int)Math.Round(0.299 * RGBRed + 0.587 * RGBGreen + 0.114 * RGBBlue);
        public void ConvertToRGB() { var c = Data.ToRgb(); RGBAssign(c.R, c.G, c.B); }
        public void ConvertToGray() => GrayAssign(Gray);
    }

    internal sealed class FountainStop
    {
        public int Position; public ColorData Color; public double Opacity = 100;
        public FountainStop Clone() => new FountainStop { Position = Position, Color = Color.Clone(), Opacity = Opacity };
    }

    internal sealed class FillData
    {
        public cdrFillType Type = cdrFillType.cdrNoFill;
        public ColorData Color = new ColorData();
        public int BlendType, MergeMode;
        public List<FountainStop> Fountain = new List<FountainStop>();
        public FillData Clone() { var c = (FillData)MemberwiseClone(); c.Color = Color.Clone(); c.Fountain = Fountain.Select(f => f.Clone()).ToList(); return c; }
        public void CopyFrom(FillData s) { Type = s.Type; Color = s.Color.Clone(); Fountain = s.Fountain.Select(f => f.Clone()).ToList(); }
        public string Describe() => Type + (Type == cdrFillType.cdrUniformFill ? "/" + Color.Describe() : Type == cdrFillType.cdrFountainFill ? "/" + string.Join(";", Fountain.Select(f => f.Position + ":" + f.Opacity + ":" + f.Color.Describe())) + "/" + BlendType + "/" + MergeMode : "");
    }

    public interface IVGFill { cdrFillType Type { get; } }

    /// <summary>The fill of a shape or text range (live) or a detached copy (GetCopy).</summary>
    public class Fill : ComObject, IVGFill
    {
        readonly Func<FillData> get;
        readonly Action<Action<FillData>> mutate;
        internal Fill(Shape shape) : this(() => shape.D.Fill, change => { change(shape.D.Fill); shape.Doc.Changed(); }) { }
        internal Fill(FillData own) : this(() => own, change => change(own)) { }
        internal Fill(Func<FillData> get, Action<Action<FillData>> mutate) { this.get = get; this.mutate = mutate; }
        internal FillData D => get();

        public cdrFillType Type => D.Type;
        public Color UniformColor => new Color(() => D.Color, () => { var c = D.Color.Clone(); mutate(f => f.Color = c.Clone()); });
        public FountainFill Fountain => D.Type == cdrFillType.cdrFountainFill ? new FountainFill(this) : null;
        public void ApplyNoFill() => mutate(f => f.Type = cdrFillType.cdrNoFill);
        public void ApplyUniformFill(Color Color) { var c = Color.Data.Clone(); mutate(f => { f.Type = cdrFillType.cdrUniformFill; f.Color = c.Clone(); }); }
        public void CopyAssign(Fill Source) { var d = Source.D.Clone(); mutate(f => f.CopyFrom(d)); }
        public Fill GetCopy() => new Fill(D.Clone());
        internal void Touch() => mutate(f => { });
    }

    public class FountainFill : ComObject
    {
        readonly Fill fill;
        internal FountainFill(Fill fill) { this.fill = fill; }
        public FountainColors Colors => new FountainColors(fill);
        public int BlendType { get => fill.D.BlendType; set { fill.D.BlendType = value; fill.Touch(); } }
        public int MergeMode { get => fill.D.MergeMode; set { fill.D.MergeMode = value; fill.Touch(); } }
    }

    public class FountainColors : ComObject, IEnumerable
    {
        readonly Fill fill;
        internal FountainColors(Fill fill) { this.fill = fill; }
        public int Count => fill.D.Fountain.Count;
        /// <summary>0-based, as the colour stops are counted from the start colour.</summary>
        public FountainColor Item(int Index) => new FountainColor(fill, Index);
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public FountainColor this[int Index] => Item(Index);
        public IEnumerator GetEnumerator() => Enumerable.Range(0, Count).Select(i => new FountainColor(fill, i)).ToList().GetEnumerator();
    }

    public class FountainColor : ComObject
    {
        readonly Fill fill;
        readonly int index;
        internal FountainColor(Fill fill, int index) { this.fill = fill; this.index = index; }
        FountainStop S => fill.D.Fountain[index];
        public int Position => S.Position;
        public Color Color => new Color(() => S.Color, fill.Touch);
        public double Opacity { get => S.Opacity; set { S.Opacity = value; fill.Touch(); } }
    }

    internal sealed class OutlineData
    {
        public cdrOutlineType Type = cdrOutlineType.cdrOutline;
        public double WidthMm = 0.2;
        public ColorData Color = new ColorData();
        public int DashCount;
        public object[] Dashes = new object[0];
        public int StartArrow, EndArrow;
        public bool BehindFill, ScaleWithShape;
        public cdrOutlineLineJoin LineJoin = cdrOutlineLineJoin.cdrOutlineMiterLineJoin;
        public cdrOutlineLineCaps LineCaps = cdrOutlineLineCaps.cdrOutlineButtLineCaps;
        public OutlineData Clone() { var c = (OutlineData)MemberwiseClone(); c.Color = Color.Clone(); return c; }
        public void CopyFrom(OutlineData s) { var c = s.Clone(); Type = c.Type; WidthMm = c.WidthMm; Color = c.Color; DashCount = c.DashCount; Dashes = c.Dashes; StartArrow = c.StartArrow; EndArrow = c.EndArrow; BehindFill = c.BehindFill; ScaleWithShape = c.ScaleWithShape; LineJoin = c.LineJoin; LineCaps = c.LineCaps; }
        public string Describe() => Type + (Type == cdrOutlineType.cdrNoOutline ? "" : "/" + WidthMm.ToString("R", CultureInfo.InvariantCulture) + "/" + Color.Describe() + "/" + DashCount + "/" + StartArrow + "/" + EndArrow + "/" + BehindFill + "/" + ScaleWithShape + "/" + LineJoin + "/" + LineCaps);
    }

    public interface IVGOutline
    {
        cdrOutlineType Type { get; set; }
        OutlineStyle Style { get; set; }
        ArrowHead StartArrow { get; set; }
        ArrowHead EndArrow { get; set; }
    }

    /// <summary>The outline of a shape or text range; Width is in the document's current unit.</summary>
    public class Outline : ComObject, IVGOutline
    {
        readonly Shape shape;
        readonly Document Doc;
        readonly Func<OutlineData> get;
        readonly Action<Action<OutlineData>> mutate;
        internal Outline(Shape shape) : this(shape.Doc, () => shape.D.Outline, change => { change(shape.D.Outline); shape.Doc.Changed(); }) { this.shape = shape; }
        internal Outline(Document doc, Func<OutlineData> get, Action<Action<OutlineData>> mutate) { Doc = doc; this.get = get; this.mutate = mutate; }
        OutlineData D => get();
        void Set(Action<OutlineData> change) => mutate(change);

        public cdrOutlineType Type { get => D.Type; set => Set(o => o.Type = value); }
        public double Width { get => D.Type == cdrOutlineType.cdrNoOutline ? 0 : Doc.FromMm(D.WidthMm); set { double mm = Doc.ToMm(value); Set(o => { o.WidthMm = mm; o.Type = value > 0 ? cdrOutlineType.cdrOutline : cdrOutlineType.cdrNoOutline; }); } }
        public Color Color { get => new Color(() => D.Color, () => { var c = D.Color.Clone(); Set(o => o.Color = c.Clone()); }); set { var c = value.Data.Clone(); Set(o => o.Color = c.Clone()); } }
        public OutlineStyle Style { get => new OutlineStyle(D.DashCount, D.Dashes); set => Set(o => { o.DashCount = value.DashCount; o.Dashes = value.Dashes; }); }
        public ArrowHead StartArrow { get => new ArrowHead(D.StartArrow); set => Set(o => o.StartArrow = value?.Index ?? 0); }
        public ArrowHead EndArrow { get => new ArrowHead(D.EndArrow); set => Set(o => o.EndArrow = value?.Index ?? 0); }
        public bool BehindFill { get => D.BehindFill; set => Set(o => o.BehindFill = value); }
        public bool ScaleWithShape { get => D.ScaleWithShape; set => Set(o => o.ScaleWithShape = value); }
        public cdrOutlineLineJoin LineJoin { get => D.LineJoin; set => Set(o => o.LineJoin = value); }
        public void SetNoOutline() => Set(o => o.Type = cdrOutlineType.cdrNoOutline);
        public void CopyAssign(Outline Source) { var d = Source.D.Clone(); Set(o => o.CopyFrom(d)); }

        /// <summary>Null or undefined arguments leave that attribute as it is.</summary>
        public void SetProperties(double Width = -1, OutlineStyle Style = null, Color Color = null, ArrowHead StartArrow = null, ArrowHead EndArrow = null,
            cdrTriState BehindFill = cdrTriState.cdrUndefined, cdrTriState ScaleWithShape = cdrTriState.cdrUndefined, cdrOutlineLineCaps LineCaps = cdrOutlineLineCaps.cdrOutlineUndefinedLineCaps,
            cdrOutlineLineJoin LineJoin = cdrOutlineLineJoin.cdrOutlineUndefinedLineJoin, double NibAngle = -900, int NibStretch = 0, double DashDotLength = -1, double PenWidth = -1, double MiterLimit = -1)
        {
            // NibAngle, NibStretch, DashDotLength, PenWidth and MiterLimit are accepted but never
            // applied in this stub, while the host's SetProperties sets each of them when it is
            // given.
            double mm = Doc.ToMm(Width); var color = Color?.Data.Clone();
            Set(o =>
            {
                if (Width >= 0) { o.WidthMm = mm; o.Type = Width > 0 ? cdrOutlineType.cdrOutline : cdrOutlineType.cdrNoOutline; }
                if (Style != null) { o.DashCount = Style.DashCount; o.Dashes = Style.Dashes; }
                if (color != null) o.Color = color.Clone();
                if (StartArrow != null) o.StartArrow = StartArrow.Index;
                if (EndArrow != null) o.EndArrow = EndArrow.Index;
                if (BehindFill != cdrTriState.cdrUndefined) o.BehindFill = BehindFill == cdrTriState.cdrTrue;
                if (ScaleWithShape != cdrTriState.cdrUndefined) o.ScaleWithShape = ScaleWithShape == cdrTriState.cdrTrue;
                if (LineCaps != cdrOutlineLineCaps.cdrOutlineUndefinedLineCaps) o.LineCaps = LineCaps;
                if (LineJoin != cdrOutlineLineJoin.cdrOutlineUndefinedLineJoin) o.LineJoin = LineJoin;
            });
        }

        /// <summary>The outline becomes a filled curve of its own (outline colour) in front of the shape; the shape loses its outline.</summary>
        public Shape ConvertToObject()
        {
            if (shape == null || D.Type == cdrOutlineType.cdrNoOutline || D.WidthMm <= 0) throw ComObject.Fail("There is no outline to convert.");
            var paths = PathOps.Stroke(shape.AllPaths(), D.WidthMm, D.LineJoin == cdrOutlineLineJoin.cdrOutlineRoundLineJoin);
            var result = new Shape(Doc, cdrShapeType.cdrCurveShape);
            result.D.Paths = paths; result.D.Fill.Type = cdrFillType.cdrUniformFill; result.D.Fill.Color = D.Color.Clone(); result.D.Outline.Type = cdrOutlineType.cdrNoOutline;
            var list = shape.Siblings; result.D.Parent = shape.D.Parent; result.D.InClip = shape.D.InClip;
            list.Insert(list.IndexOf(shape), result);
            Set(o => o.Type = cdrOutlineType.cdrNoOutline);
            return result;
        }
    }

    public interface IVGOutlineStyle { int DashCount { get; } }
    public class OutlineStyle : ComObject, IVGOutlineStyle
    {
        internal OutlineStyle(int count, object[] dashes) { DashCount = count; Dashes = (dashes ?? new object[0]).ToArray(); }
        public int DashCount { get; }
        internal object[] Dashes { get; }
    }

    public interface IVGArrowHead { int Index { get; } }
    public class ArrowHead : ComObject, IVGArrowHead
    {
        internal ArrowHead(int index) { Index = index; }
        public int Index { get; }
    }

    internal sealed class TransparencyData
    {
        public cdrTransparencyType Type = cdrTransparencyType.cdrNoTransparency;
        public int Uniform, MergeMode;
        public TransparencyData Clone() => (TransparencyData)MemberwiseClone();
        public string Describe() => Type + "/" + Uniform + "/" + MergeMode;
    }

    public interface IVGTransparency { cdrTransparencyType Type { get; } }
    public class Transparency : ComObject, IVGTransparency
    {
        readonly Shape shape;
        internal Transparency(Shape shape) { this.shape = shape; }
        TransparencyData D => shape.D.Transparency;
        public cdrTransparencyType Type => D.Type;
        /// <summary>Uniform transparency 0..100.</summary>
        public int Uniform { get => D.Uniform; set { D.Uniform = value; if (D.Type == cdrTransparencyType.cdrNoTransparency) D.Type = cdrTransparencyType.cdrUniformTransparency; shape.Doc.Changed(); } }
        public int MergeMode { get => D.MergeMode; set { D.MergeMode = value; shape.Doc.Changed(); } }
        public void ApplyNoTransparency() { D.Type = cdrTransparencyType.cdrNoTransparency; D.Uniform = 0; shape.Doc.Changed(); }
    }

    /// <summary>The open palettes of the application.</summary>
    public class Palettes : ComObject, IEnumerable
    {
        static readonly List<Palette> open = new List<Palette>();
        internal static List<Palette> All { get { lock (open) return open.ToList(); } }
        internal Palettes(Application app) { }
        public int Count => All.Count;
        public Palette Item(int Index) => At(All, Index);
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Palette this[int Index] => Item(Index);
        public IEnumerator GetEnumerator() => All.GetEnumerator();
        internal static void Close(Palette palette) { lock (open) open.Remove(palette); }

        /// <summary>Opens a palette XML file (palette / colorspaces / colors). A palette already open is returned as it is.</summary>
        public Palette Open(string FileName)
        {
            var full = System.IO.Path.GetFullPath(FileName);
            lock (open)
            {
                var palette = open.FirstOrDefault(p => string.Equals(p.FileName, full, StringComparison.OrdinalIgnoreCase));
                if (palette != null) return palette;
                palette = new Palette(full, XDocument.Load(full).Root);
                open.Add(palette);
                return palette;
            }
        }
    }

    public class Palette : ComObject
    {
        readonly List<ColorData> colors = new List<ColorData>();
        readonly Dictionary<int, ColorData> spots = new Dictionary<int, ColorData>();

        internal Palette(string file, XElement root)
        {
            FileName = file;
            Name = (string)root.Attribute("name") ?? System.IO.Path.GetFileNameWithoutExtension(file);
            Identifier = (string)root.Attribute("guid") ?? "";
            var spaces = new Dictionary<string, ColorData>();
            foreach (var cs in root.Element("colorspaces")?.Elements("cs") ?? Enumerable.Empty<XElement>())
            {
                var spot = Parse(cs.Element("color"));
                spot.Type = cdrColorType.cdrColorSpot; spot.SpotName = (string)cs.Attribute("name"); spot.Name = spot.SpotName; spot.PaletteId = Identifier;
                spot.SpotId = (int?)cs.Attribute("fixedID") ?? spaces.Count + 1;
                spaces[spot.SpotName] = spot; spots[spot.SpotId] = spot;
            }
            foreach (var c in root.Element("colors")?.Descendants("color") ?? Enumerable.Empty<XElement>())
            {
                string space = (string)c.Attribute("cs") ?? "";
                ColorData data;
                if (spaces.TryGetValue(space, out var spot)) { data = spot.Clone(); data.Tint = (int)Math.Round(100 * Tints(c)[0]); }
                else data = Parse(c);
                data.Name = (string)c.Attribute("name") ?? data.Name;
                colors.Add(data);
            }
        }

        static double[] Tints(XElement color) => ((string)color?.Attribute("tints") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();

        static ColorData Parse(XElement color)
        {
            var t = Tints(color); var d = new ColorData();
            int P(int i, int scale) => i < t.Length ? (int)Math.Round(t[i] * scale) : 0;
            switch (((string)color?.Attribute("cs") ?? "CMYK").ToUpperInvariant())
            {
                case "RGB": d.Type = cdrColorType.cdrColorRGB; d.R = P(0, 255); d.G = P(1, 255); d.B = P(2, 255); break;
                case "GRAY": d.Type = cdrColorType.cdrColorGray; d.Gray = P(0, 255); break;
                default: d.Type = cdrColorType.cdrColorCMYK; d.C = P(0, 100); d.M = P(1, 100); d.Y = P(2, 100); d.K = P(3, 100); break;
            }
            return d;
        }

        internal ColorData Spot(int id) => spots.TryGetValue(id, out var s) ? s : null;
        public string FileName { get; }
        public string Name { get; }
        public string Identifier { get; }
        public int ColorCount => colors.Count;
        public Color get_Color(int Index) => new Color(At(colors, Index));
        public void Close() { Palettes.Close(this); }
    }
}
