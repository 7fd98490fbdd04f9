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
                ?? throw new ArgumentException("No open palette " + PaletteIdentifier + ".", nameof(PaletteIdentifier));
            var spot = source.Spot(SpotID) ?? throw new ArgumentException("The palette has no spot colour " + SpotID + ".", nameof(SpotID));
            Set(d => { Fresh(d); CopyInto(spot, d); d.Tint = Tint; });
        }

        static void CopyInto(ColorData s, ColorData d) { d.Type = s.Type; d.C = s.C; d.M = s.M; d.Y = s.Y; d.K = s.K; d.R = s.R; d.G = s.G; d.B = s.B; d.Gray = s.Gray; d.Name = s.Name; d.SpotName = s.SpotName; d.PaletteId = s.PaletteId; d.SpotId = s.SpotId; d.Tint = s.Tint; }

        /// <summary>"CMYK,USER,c,m,y,k" / "RGB255,USER,r,g,b" / "GRAY255,USER,g" or #rrggbb.</summary>
        public void StringAssign(string ColorString)
        {
            var parts = (ColorString ?? "").Split(',').Select(p => p.Trim()).ToArray();
            int N(int i) => int.Parse(parts[i], CultureInfo.InvariantCulture);
            if (parts.Length == 1 && parts[0].StartsWith("#") && parts[0].Length == 7) { RGBAssign(Convert.ToInt32(parts[0].Substring(1, 2), 16), Convert.ToInt32(parts[0].Substring(3, 2), 16), Convert.ToInt32(parts[0].Substring(5, 2), 16)); return; }
            switch (parts[0].ToUpperInvariant())
            {
                case "CMYK": case "CMYK100": CMYKAssign(N(2), N(3), N(4), N(5)); break;
                case "RGB": case "RGB255": RGBAssign(N(2), N(3), N(4)); break;
                case "GRAY": case "GRAY255": GrayAssign(N(2)); break;
                default: throw new ArgumentException("Colour string not understood: " + ColorString, nameof(ColorString));
            }
        }

        public void CopyAssign(Color Source) { var s = Source.Data.Clone(); Set(d => CopyInto(s, d)); }
        public Color GetCopy() => new Color(Data);
        public bool IsSame(Color Color) => Data.Describe() == Color.Data.Describe();
        public bool IsCMYK => Data.Type == cdrColorType.cdrColorCMYK;
        public bool IsSpot => Data.Type == cdrColorType.cdrColorSpot;
        public bool IsRGB => Data.Type == cdrColorType.cdrColorRGB;
        public bool IsGray => Data.Type == cdrColorType.cdrColorGray;
        public string SpotColorName => Data.SpotName;
        public int SpotColorID => Data.SpotId;
        public string PaletteIdentifier => Data.PaletteId;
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
        public void ConvertToCMYK()
        {
            var c = Data.ToRgb(); double r = c.R / 255.0, g = c.G / 255.0, b = c.B / 255.0, k = 1 - Math.Max(r, Math.Max(g, b));
            int P(double v) => (int)Math.Round(100 * v);
            if (k >= 1) CMYKAssign(0, 0, 0, 100); else CMYKAssign(P((1 - r - k) / (1 - k)), P((1 - g - k) / (1 - k)), P((1 - b - k) / (1 - k)), P(k));
        }
    }

    internal sealed class FillData
    {
        public cdrFillType Type = cdrFillType.cdrNoFill;
        public ColorData Color = new ColorData();
        public List<(int Position, ColorData Color)> Fountain = new List<(int, ColorData)>();
        public FillData Clone() { var c = (FillData)MemberwiseClone(); c.Color = Color.Clone(); c.Fountain = Fountain.Select(f => (f.Position, f.Color.Clone())).ToList(); return c; }
        public string Describe() => Type + (Type == cdrFillType.cdrUniformFill ? "/" + Color.Describe() : Type == cdrFillType.cdrFountainFill ? "/" + string.Join(";", Fountain.Select(f => f.Position + ":" + f.Color.Describe())) : "");
    }

    public interface IVGFill { cdrFillType Type { get; } }

    /// <summary>The fill of a shape (live) or a detached copy (GetCopy).</summary>
    public class Fill : ComObject, IVGFill
    {
        readonly Shape shape;
        readonly FillData own;
        internal Fill(Shape shape) { this.shape = shape; }
        internal Fill(FillData data) { own = data; }
        internal FillData D => shape != null ? shape.D.Fill : own;
        void Changed() => shape?.Doc.Changed();

        public cdrFillType Type => D.Type;
        public Color UniformColor => new Color(() => D.Color, Changed);
        public FountainFill Fountain => D.Type == cdrFillType.cdrFountainFill ? new FountainFill(this) : null;
        public void ApplyNoFill() { D.Type = cdrFillType.cdrNoFill; Changed(); }
        public void ApplyUniformFill(Color Color) { D.Type = cdrFillType.cdrUniformFill; D.Color = Color.Data.Clone(); Changed(); }
        public void ApplyFountainFill(Color StartColor = null, Color EndColor = null)
        {
            D.Type = cdrFillType.cdrFountainFill;
            D.Fountain = new List<(int, ColorData)> { (0, (StartColor ?? new Color()).Data.Clone()), (100, (EndColor ?? new Color()).Data.Clone()) };
            Changed();
        }
        public void CopyAssign(Fill Source) { var d = Source.D.Clone(); if (shape != null) shape.D.Fill = d; else { own.Type = d.Type; own.Color = d.Color; own.Fountain = d.Fountain; } Changed(); }
        public Fill GetCopy() => new Fill(D.Clone());
    }

    public class FountainFill : ComObject
    {
        readonly Fill fill;
        internal FountainFill(Fill fill) { this.fill = fill; }
        public FountainColors Colors => new FountainColors(fill);
        public int BlendType { get; set; }
    }

    public class FountainColors : ComObject, IEnumerable
    {
        readonly Fill fill;
        internal FountainColors(Fill fill) { this.fill = fill; }
        public int Count => fill.D.Fountain.Count;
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
        public int Position => fill.D.Fountain[index].Position;
        public Color Color => new Color(() => fill.D.Fountain[index].Color, () => { });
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
        public string Describe() => Type + (Type == cdrOutlineType.cdrNoOutline ? "" : "/" + WidthMm.ToString("R", CultureInfo.InvariantCulture) + "/" + Color.Describe() + "/" + DashCount + "/" + StartArrow + "/" + EndArrow + "/" + BehindFill + "/" + ScaleWithShape + "/" + LineJoin + "/" + LineCaps);
    }

    public interface IVGOutline
    {
        cdrOutlineType Type { get; set; }
        OutlineStyle Style { get; set; }
        ArrowHead StartArrow { get; set; }
        ArrowHead EndArrow { get; set; }
    }

    /// <summary>The outline of a shape; Width is in the document's current unit.</summary>
    public class Outline : ComObject, IVGOutline
    {
        readonly Shape shape;
        internal Outline(Shape shape) { this.shape = shape; }
        OutlineData D => shape.D.Outline;
        Document Doc => shape.Doc;
        void Changed() => Doc.Changed();

        public cdrOutlineType Type { get => D.Type; set { D.Type = value; Changed(); } }
        public double Width { get => D.Type == cdrOutlineType.cdrNoOutline ? 0 : Doc.FromMm(D.WidthMm); set { D.WidthMm = Doc.ToMm(value); D.Type = value > 0 ? cdrOutlineType.cdrOutline : cdrOutlineType.cdrNoOutline; Changed(); } }
        public Color Color { get => new Color(() => D.Color, Changed); set { D.Color = value.Data.Clone(); Changed(); } }
        public OutlineStyle Style { get => new OutlineStyle(D.DashCount, D.Dashes); set { D.DashCount = value.DashCount; D.Dashes = value.Dashes; Changed(); } }
        public ArrowHead StartArrow { get => new ArrowHead(D.StartArrow); set { D.StartArrow = value?.Index ?? 0; Changed(); } }
        public ArrowHead EndArrow { get => new ArrowHead(D.EndArrow); set { D.EndArrow = value?.Index ?? 0; Changed(); } }
        public bool BehindFill { get => D.BehindFill; set { D.BehindFill = value; Changed(); } }
        public bool ScaleWithShape { get => D.ScaleWithShape; set { D.ScaleWithShape = value; Changed(); } }
        public cdrOutlineLineJoin LineJoin { get => D.LineJoin; set { D.LineJoin = value; Changed(); } }
        public cdrOutlineLineCaps LineCaps { get => D.LineCaps; set { D.LineCaps = value; Changed(); } }
        public void SetNoOutline() { D.Type = cdrOutlineType.cdrNoOutline; Changed(); }

        /// <summary>Null or undefined arguments leave that attribute as it is.</summary>
        public void SetProperties(double Width = -1, OutlineStyle Style = null, Color Color = null, ArrowHead StartArrow = null, ArrowHead EndArrow = null,
            cdrTriState BehindFill = cdrTriState.cdrUndefined, cdrTriState ScaleWithShape = cdrTriState.cdrUndefined, cdrOutlineLineCaps LineCaps = cdrOutlineLineCaps.cdrOutlineUndefinedLineCaps,
            cdrOutlineLineJoin LineJoin = cdrOutlineLineJoin.cdrOutlineUndefinedLineJoin, double NibAngle = -900, int NibStretch = 0, double DashDotLength = -1, double PenWidth = -1, double MiterLimit = -1)
        {
            if (Width >= 0) { D.WidthMm = Doc.ToMm(Width); D.Type = Width > 0 ? cdrOutlineType.cdrOutline : cdrOutlineType.cdrNoOutline; }
            if (Style != null) { D.DashCount = Style.DashCount; D.Dashes = Style.Dashes; }
            if (Color != null) D.Color = Color.Data.Clone();
            if (StartArrow != null) D.StartArrow = StartArrow.Index;
            if (EndArrow != null) D.EndArrow = EndArrow.Index;
            if (BehindFill != cdrTriState.cdrUndefined) D.BehindFill = BehindFill == cdrTriState.cdrTrue;
            if (ScaleWithShape != cdrTriState.cdrUndefined) D.ScaleWithShape = ScaleWithShape == cdrTriState.cdrTrue;
            if (LineCaps != cdrOutlineLineCaps.cdrOutlineUndefinedLineCaps) D.LineCaps = LineCaps;
            if (LineJoin != cdrOutlineLineJoin.cdrOutlineUndefinedLineJoin) D.LineJoin = LineJoin;
            Changed();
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
        public void ApplyUniformTransparency(int Value) { D.Type = cdrTransparencyType.cdrUniformTransparency; D.Uniform = Value; shape.Doc.Changed(); }
        public void ApplyNoTransparency() { D.Type = cdrTransparencyType.cdrNoTransparency; D.Uniform = 0; shape.Doc.Changed(); }
    }

    /// <summary>The open palettes of the application.</summary>
    public class Palettes : ComObject, IEnumerable
    {
        static readonly List<Palette> open = new List<Palette>();
        internal static List<Palette> All { get { lock (open) return open.ToList(); } }
        internal Palettes(Application app) { }
        public int Count => All.Count;
        public Palette Item(int Index) => All[Index - 1];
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
        public Color get_Color(int Index) => new Color(colors[Index - 1]);
        public void Close() { Palettes.Close(this); }
    }
}
