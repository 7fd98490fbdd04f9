// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Export to PNG/TIFF (a plain System.Drawing raster of fills, outlines, text and bitmaps; not the host's
// renderer), import of images, and the stand-in's own file form (XML) for SaveAsCopy / ImportEx.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Corel.Interop.VGCore
{
    public class ExportFilter : ComObject
    {
        readonly Document doc; readonly string file; readonly cdrFilter filter; readonly List<Shape> shapes; readonly Box area;
        readonly int width, height; readonly bool antialias, transparent; readonly cdrImageType imageType;

        internal ExportFilter(Document doc, string file, cdrFilter filter, cdrExportRange range, int width, int height, int resX, int resY, bool antialias, bool transparent, Rect exportArea, cdrImageType imageType = cdrImageType.cdrRGBColorImage)
        {
            this.doc = doc; this.imageType = imageType; this.file = file; this.filter = filter; this.antialias = antialias; this.transparent = transparent;
            shapes = range == cdrExportRange.cdrSelection ? doc.AliveSelection().ToList() : doc.ActivePage.layers.Where(l => l.Visible && l.Printable).SelectMany(l => l.shapes).ToList();
            if (exportArea != null && exportArea.Width > 0 && exportArea.Height > 0)
                area = new Box { L = doc.XToMm(exportArea.x), B = doc.YToMm(exportArea.y), R = doc.XToMm(exportArea.x + exportArea.Width), T = doc.YToMm(exportArea.y + exportArea.Height) };
            else if (range == cdrExportRange.cdrSelection) { area = Box.Empty; foreach (var s in shapes) area = area.Union(s.BoxMm()); }
            else area = new Box { L = 0, B = 0, R = doc.ActivePage.widthMm, T = doc.ActivePage.heightMm };
            if (area.IsEmpty || area.W <= 0 || area.H <= 0) throw ComObject.Fail("Nothing to export.");
            this.width = width > 0 ? width : Math.Max(1, (int)Math.Round(area.W / 25.4 * Math.Max(1, resX)));
            this.height = height > 0 ? height : Math.Max(1, (int)Math.Round(area.H / 25.4 * Math.Max(1, resY)));
        }

        // Options of vector export (SVG): the stand-in writes paths, so images and text are never embedded as such.
        public bool EmbedImages { get; set; }
        public bool TextAsCurves { get; set; }
        public bool EmbedJavaScript { get; set; }

        /// <summary>Writes the file.</summary>
        public void Finish()
        {
            using (var bitmap = Raster.Draw(shapes, area, width, height, antialias, transparent))
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(file)); Directory.CreateDirectory(dir);
                // Only PNG, TIFF and SVG are written here, and any other filter throws. CorelDRAW
                // itself also exports formats such as JPEG, GIF and BMP through the same call.
                if (filter == cdrFilter.cdrPNG) bitmap.Save(file, ImageFormat.Png);
                else if (filter == cdrFilter.cdrTIFF && imageType == cdrImageType.cdrCMYKColorImage) Tiff.WriteCmyk(file, bitmap);
                else if (filter == cdrFilter.cdrTIFF) bitmap.Save(file, ImageFormat.Tiff);
                else if (filter == cdrFilter.cdrSVG) File.WriteAllText(file, Raster.Svg(shapes, area, width, height));
                else throw ComObject.Fail("Export filter " + (int)filter + " is not supported by the stand-in.");
            }
        }
    }

    public class ImportFilter : ComObject
    {
        readonly Layer layer; readonly string file;
        internal ImportFilter(Layer layer, string file) { this.layer = layer; this.file = file; }

        /// <summary>Imports the file onto the layer and selects what was imported.</summary>
        public void Finish()
        {
            if (!File.Exists(file)) throw ComObject.Fail("The file to import does not exist." + " " + file);
            var doc = layer.Doc;
            List<Shape> imported;
            if (FileForm.IsOwnForm(file)) imported = FileForm.Import(layer, XDocument.Load(file));
            else imported = new List<Shape> { Raster.ImportImage(layer, file) };
            doc.Select(imported);
        }
    }

    /// <summary>The stand-in's own document file: XML with pages, layers and the shape tree.</summary>
    internal static class FileForm
    {
        const string Root = "StandInDocument";
        static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        static double D(XAttribute a) => double.Parse((string)a, CultureInfo.InvariantCulture);

        internal static bool IsOwnForm(string file)
        {
            try { using (var r = System.Xml.XmlReader.Create(file)) { r.MoveToContent(); return r.Name == Root; } }
            catch (System.Xml.XmlException) { return false; }
        }

        internal static XDocument Save(Document doc, List<Shape> only)
        {
            var root = new XElement(Root, new XAttribute("unit", (int)doc.Unit));
            foreach (var page in doc.pages)
                root.Add(new XElement("page", new XAttribute("width", N(page.widthMm)), new XAttribute("height", N(page.heightMm)), new XAttribute("name", page.Name ?? ""),
                    page.layers.Select(l => new XElement("layer", new XAttribute("name", l.Name), new XAttribute("visible", l.Visible), new XAttribute("editable", l.Editable), new XAttribute("printable", l.Printable), PropertiesXml(l.props),
                        l.shapes.Where(s => only == null || only.Contains(s)).Select(ShapeXml)))));
            return new XDocument(root);
        }

        static XElement ColorXml(string name, ColorData c) => new XElement(name, new XAttribute("type", (int)c.Type), new XAttribute("v", string.Join(",", c.C, c.M, c.Y, c.K, c.R, c.G, c.B, c.Gray, c.SpotId, c.Tint)),
            c.Name != null ? new XAttribute("name", c.Name) : null, c.SpotName != null ? new XAttribute("spot", c.SpotName) : null, c.PaletteId != null ? new XAttribute("palette", c.PaletteId) : null);

        static ColorData ColorFrom(XElement e)
        {
            var v = ((string)e.Attribute("v")).Split(',').Select(int.Parse).ToArray();
            return new ColorData { Type = (cdrColorType)(int)e.Attribute("type"), C = v[0], M = v[1], Y = v[2], K = v[3], R = v[4], G = v[5], B = v[6], Gray = v[7], SpotId = v[8], Tint = v[9], Name = (string)e.Attribute("name"), SpotName = (string)e.Attribute("spot"), PaletteId = (string)e.Attribute("palette") };
        }

        static XElement FillXml(FillData f) => new XElement("fill", new XAttribute("type", (int)f.Type), new XAttribute("blend", f.BlendType), new XAttribute("merge", f.MergeMode), ColorXml("color", f.Color),
            f.Fountain.Select(st => new XElement("stop", new XAttribute("at", st.Position), new XAttribute("opacity", N(st.Opacity)), ColorXml("color", st.Color))));

        static XElement OutlineXml(OutlineData o) => new XElement("outline", new XAttribute("type", (int)o.Type), new XAttribute("width", N(o.WidthMm)), new XAttribute("dashes", o.DashCount), new XAttribute("arrows", o.StartArrow + "," + o.EndArrow),
            new XAttribute("behind", o.BehindFill), new XAttribute("scale", o.ScaleWithShape), new XAttribute("join", (int)o.LineJoin), new XAttribute("caps", (int)o.LineCaps), ColorXml("color", o.Color));

        static FillData FillFrom(XElement fill) => new FillData { Type = (cdrFillType)(int)fill.Attribute("type"), BlendType = (int)fill.Attribute("blend"), MergeMode = (int)fill.Attribute("merge"), Color = ColorFrom(fill.Element("color")),
            Fountain = fill.Elements("stop").Select(st => new FountainStop { Position = (int)st.Attribute("at"), Opacity = D(st.Attribute("opacity")), Color = ColorFrom(st.Element("color")) }).ToList() };

        static OutlineData OutlineFrom(XElement o)
        {
            var arrows = ((string)o.Attribute("arrows")).Split(',');
            return new OutlineData { Type = (cdrOutlineType)(int)o.Attribute("type"), WidthMm = D(o.Attribute("width")), DashCount = (int)o.Attribute("dashes"), StartArrow = int.Parse(arrows[0]), EndArrow = int.Parse(arrows[1]),
                BehindFill = (bool)o.Attribute("behind"), ScaleWithShape = (bool)o.Attribute("scale"), LineJoin = (cdrOutlineLineJoin)(int)o.Attribute("join"), LineCaps = (cdrOutlineLineCaps)(int)o.Attribute("caps"), Color = ColorFrom(o.Element("color")) };
        }

        /// <summary>Character format: every plain field as an attribute, its fill and outline as elements.</summary>
        static XElement FormatXml(CharFormat c) => new XElement("format",
            typeof(CharFormat).GetFields().Where(f => f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string) || f.FieldType == typeof(double))
                .Select(f => new XAttribute(f.Name, f.FieldType.IsEnum ? Convert.ToInt32(f.GetValue(c)).ToString(CultureInfo.InvariantCulture) : Convert.ToString(f.GetValue(c), CultureInfo.InvariantCulture))),
            FillXml(c.Fill), OutlineXml(c.Outline));

        static CharFormat FormatFrom(XElement e)
        {
            var c = new CharFormat();
            foreach (var f in typeof(CharFormat).GetFields())
            {
                var a = e.Attribute(f.Name); if (a == null) continue;
                f.SetValue(c, f.FieldType.IsEnum ? Enum.ToObject(f.FieldType, int.Parse(a.Value, CultureInfo.InvariantCulture)) : Convert.ChangeType(a.Value, f.FieldType, CultureInfo.InvariantCulture));
            }
            c.Fill = FillFrom(e.Element("fill")); c.Outline = OutlineFrom(e.Element("outline"));
            return c;
        }

        static XElement ShapeXml(Shape s)
        {
            var d = s.D;
            var e = new XElement("shape", new XAttribute("id", s.StaticID), new XAttribute("type", (int)d.Kind), new XAttribute("name", d.Name), new XAttribute("locked", d.Locked), new XAttribute("visible", d.Visible),
                new XAttribute("matrix", string.Join(",", new[] { d.M.A, d.M.B, d.M.C, d.M.D, d.M.E, d.M.F }.Select(N))));
            e.Add(PropertiesXml(d.Props));
            e.Add(FillXml(d.Fill));
            e.Add(OutlineXml(d.Outline));
            e.Add(new XElement("transparency", new XAttribute("type", (int)d.Transparency.Type), new XAttribute("uniform", d.Transparency.Uniform), new XAttribute("merge", d.Transparency.MergeMode)));
            foreach (var p in d.Paths)
                e.Add(new XElement("path", new XAttribute("closed", p.Closed), p.Nodes.Select((n, i) => new XElement("n", new XAttribute("p", N(n.X) + "," + N(n.Y)),
                    i < p.Segs.Count ? new XAttribute("s", p.Segs[i].Curve ? string.Join(",", new[] { p.Segs[i].C1.X, p.Segs[i].C1.Y, p.Segs[i].C2.X, p.Segs[i].C2.Y }.Select(N)) : "line") : null))));
            if (d.Text != null)
                e.Add(new XElement("text", new XAttribute("artistic", d.Text.Artistic), new XElement("content", d.Text.Text),
                    d.Text.Chars.Concat(new[] { d.Text.Default }).Select(FormatXml)));
            if (d.Bitmap != null)
                e.Add(new XElement("bitmap", new XAttribute("resolution", d.Bitmap.ResolutionX + "," + d.Bitmap.ResolutionY), new XAttribute("size", d.Bitmap.Pixels.Width + "," + d.Bitmap.Pixels.Height),
                    new XAttribute("mode", (int)d.Bitmap.Pixels.Mode), new XElement("pixels", Convert.ToBase64String(d.Bitmap.Pixels.Bytes)), d.Bitmap.Alpha != null ? new XElement("alpha", Convert.ToBase64String(d.Bitmap.Alpha.Bytes)) : null));
            e.Add(d.Children.Select(c => new XElement("child", ShapeXml(c))));
            e.Add(d.Clip.Select(c => new XElement("clip", ShapeXml(c))));
            return e;
        }

        static IEnumerable<XElement> PropertiesXml(Dictionary<string, object> props) =>
            props.Select(p => new XElement("property", new XAttribute("key", p.Key), new XAttribute("kind", p.Value?.GetType().FullName ?? ""), Convert.ToString(p.Value, CultureInfo.InvariantCulture))).ToList();

        static object PropertyValue(XElement p)
        {
            string kind = (string)p.Attribute("kind"), text = p.Value;
            switch (kind)
            {
                case "": return null;
                case "System.Int32": return int.Parse(text, CultureInfo.InvariantCulture);
                case "System.Int64": return long.Parse(text, CultureInfo.InvariantCulture);
                case "System.Double": return double.Parse(text, CultureInfo.InvariantCulture);
                case "System.Boolean": return bool.Parse(text);
                default: return text;
            }
        }

        /// <summary>A shape of the file; <paramref name="keepIds"/> keeps the StaticIDs (a whole document read back), otherwise the shape gets a new one.</summary>
        static Shape ShapeFrom(Document doc, XElement e, bool keepIds)
        {
            var s = new Shape(doc, (cdrShapeType)(int)e.Attribute("type"));
            if (keepIds) { s.StaticID = (int)e.Attribute("id"); doc.nextId = Math.Max(doc.nextId, s.StaticID + 1); }
            var d = s.D;
            d.Name = (string)e.Attribute("name"); d.Locked = (bool)e.Attribute("locked"); d.Visible = (bool)e.Attribute("visible");
            var m = ((string)e.Attribute("matrix")).Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            d.M = new Matrix { A = m[0], B = m[1], C = m[2], D = m[3], E = m[4], F = m[5] };
            foreach (var p in e.Elements("property")) d.Props[(string)p.Attribute("key")] = PropertyValue(p);

            d.Fill = FillFrom(e.Element("fill"));
            d.Outline = OutlineFrom(e.Element("outline"));
            var t = e.Element("transparency");
            d.Transparency = new TransparencyData { Type = (cdrTransparencyType)(int)t.Attribute("type"), Uniform = (int)t.Attribute("uniform"), MergeMode = (int)t.Attribute("merge") };
            foreach (var p in e.Elements("path"))
            {
                var path = new PathData();
                foreach (var n in p.Elements("n"))
                {
                    var xy = ((string)n.Attribute("p")).Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    path.Nodes.Add(new Pt(xy[0], xy[1]));
                    var seg = (string)n.Attribute("s");
                    if (seg == "line") path.Segs.Add(new SegData());
                    else if (seg != null) { var c = seg.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray(); path.Segs.Add(new SegData { Curve = true, C1 = new Pt(c[0], c[1]), C2 = new Pt(c[2], c[3]) }); }
                }
                path.Closed = (bool)p.Attribute("closed");
                d.Paths.Add(path);
            }
            var text = e.Element("text");
            if (text != null)
            {
                var formats = text.Elements("format").Select(FormatFrom).ToList();
                d.Text = new TextData { Artistic = (bool)text.Attribute("artistic"), Text = (string)text.Element("content"), Default = formats.Last(), Chars = formats.Take(formats.Count - 1).ToList() };
            }
            var bitmap = e.Element("bitmap");
            if (bitmap != null)
            {
                var res = ((string)bitmap.Attribute("resolution")).Split(',');
                var size = ((string)bitmap.Attribute("size")).Split(',').Select(int.Parse).ToArray();
                var alpha = bitmap.Element("alpha");
                d.Bitmap = new BitmapData
                {
                    Pixels = new PixelData { Width = size[0], Height = size[1], Mode = (cdrImageType)(int)bitmap.Attribute("mode"), Bytes = Convert.FromBase64String((string)bitmap.Element("pixels")) },
                    Alpha = alpha == null ? null : new PixelData { Width = size[0], Height = size[1], Mode = cdrImageType.cdrGrayscaleImage, Bytes = Convert.FromBase64String(alpha.Value) },
                    ResolutionX = int.Parse(res[0]), ResolutionY = int.Parse(res[1])
                };
            }
            foreach (var c in e.Elements("child")) { var child = ShapeFrom(doc, c.Element("shape"), keepIds); child.D.Parent = s; d.Children.Add(child); }
            foreach (var c in e.Elements("clip")) { var child = ShapeFrom(doc, c.Element("shape"), keepIds); child.D.Parent = s; child.D.InClip = true; d.Clip.Add(child); }
            return s;
        }

        /// <summary>A new document (not yet added to the application) from the file form.</summary>
        internal static Document Load(Application app, XDocument file)
        {
            var doc = new Document(app, false) { Unit = (cdrUnit)(int)file.Root.Attribute("unit") };
            foreach (var p in file.Root.Elements("page"))
            {
                var page = new Page(doc, 1) { widthMm = D(p.Attribute("width")), heightMm = D(p.Attribute("height")), Name = (string)p.Attribute("name") };
                doc.pages.Add(page);
                foreach (var l in p.Elements("layer"))
                {
                    var layer = new Layer(page, (string)l.Attribute("name")) { Visible = (bool)l.Attribute("visible"), Editable = (bool)l.Attribute("editable"), Printable = (bool)l.Attribute("printable") };
                    page.layers.Add(layer);
                    foreach (var lp in l.Elements("property")) layer.props[(string)lp.Attribute("key")] = PropertyValue(lp);
                    foreach (var s in l.Elements("shape")) layer.Add(ShapeFrom(doc, s, true), int.MaxValue);
                }
            }
            doc.activePage = doc.pages.FirstOrDefault();
            doc.activeLayerName = doc.activePage?.layers.FirstOrDefault()?.Name;
            return doc;
        }

        /// <summary>Adds the shapes of every page of the file to the layer, in their stacking order.</summary>
        internal static List<Shape> Import(Layer layer, XDocument file)
        {
            var shapes = file.Root.Elements("page").SelectMany(p => p.Elements("layer")).SelectMany(l => l.Elements("shape")).Select(e => ShapeFrom(layer.Doc, e, false)).ToList();
            for (int i = shapes.Count - 1; i >= 0; i--) layer.Add(shapes[i], 0);
            return shapes;
        }
    }
}
