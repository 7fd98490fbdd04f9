// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Written from the add-in's callers; it is not the vendor's library. Shape ranges and the layer's
// shape factories (curves, rectangles, ellipses, text, symbols, imports).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public interface IVGShapeRange
    {
        int Count { get; }
        void CreateSelection();
    }

    public class ShapeRange : ComObject, IVGShapeRange, IEnumerable
    {
        readonly Application app;
        internal readonly List<Shape> items;
        internal ShapeRange(Application app, IEnumerable<Shape> shapes = null) { this.app = app; items = (shapes ?? Enumerable.Empty<Shape>()).ToList(); }

        public int Count => items.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Shape this[object Index] => Item(Index);
        public Shape Item(object Index) => Index is string name ? items.FirstOrDefault(s => s.Name == name) : At(items, Convert.ToInt32(Index));
        public IEnumerator GetEnumerator() => items.ToList().GetEnumerator();

        public void Add(Shape Shape) { if (Shape != null && !items.Contains(Shape)) items.Add(Shape); }
        public void AddRange(ShapeRange Range) { foreach (var s in Range.items) Add(s); }
        public void Remove(int Index) { items.RemoveAt(Index - 1); }
        public void RemoveAll() { items.Clear(); }
        public int IndexOf(Shape Shape) => items.IndexOf(Shape) + 1;
        public bool Exists(Shape Shape) => items.Contains(Shape);
        public ShapeRange All() => new ShapeRange(app, items);

        Document Doc => items.Count > 0 ? items[0].Doc : app.ActiveDocument;
        Box BoxMm() { var b = Box.Empty; foreach (var s in items) b = b.Union(s.BoxMm()); return b; }
        public double LeftX => Doc.XFromMm(BoxMm().L);
        public double RightX => Doc.XFromMm(BoxMm().R);
        public double BottomY => Doc.YFromMm(BoxMm().B);
        public double TopY { get => Doc.YFromMm(BoxMm().T); set => Move(0, value - TopY); }
        public double CenterX => Doc.XFromMm((BoxMm().L + BoxMm().R) / 2);
        public double CenterY => Doc.YFromMm((BoxMm().B + BoxMm().T) / 2);
        public double SizeWidth => Doc.FromMm(BoxMm().W);
        public double SizeHeight => Doc.FromMm(BoxMm().H);

        public void GetBoundingBox(out double x, out double y, out double Width, out double Height, bool UseOutline = false)
        {
            var b = BoxMm();
            // This stub ignores UseOutline, so true and false give the same box, whereas in
            // CorelDRAW true makes the box take in the width of the outlines.
            x = Doc.XFromMm(b.L); y = Doc.YFromMm(b.B); Width = Doc.FromMm(b.W); Height = Doc.FromMm(b.H);
        }

        public void Move(double DeltaX, double DeltaY) { foreach (var s in items) s.Move(DeltaX, DeltaY); }
        public void SetSize(double Width = 0, double Height = 0)
        {
            var b = BoxMm();
            double w = Doc.ToMm(Width), h = Doc.ToMm(Height);
            double sx = b.W > 0 && w > 0 ? w / b.W : 1, sy = b.H > 0 && h > 0 ? h / b.H : 1;
            foreach (var s in items) s.TransformMm(Matrix.Scale(sx, sy, (b.L + b.R) / 2, (b.B + b.T) / 2));
        }

        public void CreateSelection() { if (Doc != null) Doc.Select(items.Where(s => s.Alive)); }
        public void AddToSelection() { if (Doc != null) Doc.Select(items.Where(s => s.Alive), true); }
        public void Delete() { foreach (var s in items.ToList()) if (s.Alive) s.Delete(); }
        public void ConvertToCurves() { foreach (var s in items) s.ConvertToCurves(); }
        public void ApplyUniformFill(Color Color) { foreach (var s in items) s.Fill.ApplyUniformFill(Color); }
        /// <summary>The range's own shapes (not their children) of the given type.</summary>
        public ShapeRange FindAnyOfType(cdrShapeType Type) => new ShapeRange(app, items.Where(s => s.Type == Type));
        public ShapeRange UngroupEx() { var r = new ShapeRange(app); foreach (var s in items.ToList()) r.AddRange(s.UngroupEx()); return r; }
        public void Ungroup() => UngroupEx();
        public ShapeRange UngroupAllEx() { var r = new ShapeRange(app); foreach (var s in items.ToList()) r.AddRange(s.UngroupAllEx()); return r; }
        public void OrderToFront() { foreach (var s in Enumerable.Reverse(items)) s.OrderToFront(); }
        public void MoveToLayer(Layer Layer) { foreach (var s in Enumerable.Reverse(items)) s.MoveToLayer(Layer); }
        public ShapeRange CopyToLayer(Layer Layer) => new ShapeRange(app, items.Select(s => s.CopyToLayer(Layer)));

        public ShapeRange Duplicate(double OffsetX = 0, double OffsetY = 0) => new ShapeRange(app, items.Select(s => s.Duplicate(OffsetX, OffsetY)).ToList());

        /// <summary>Groups the shapes in the place of the front-most one.</summary>
        public Shape Group()
        {
            if (items.Count == 0) throw ComObject.Fail("The range is empty.");
            var doc = Doc;
            var front = items.OrderBy(s => s, Comparer<Shape>.Create((a, b) => a == b ? 0 : a.OrderIsInFrontOf(b) ? -1 : 1)).ToList();
            var group = new Shape(doc, cdrShapeType.cdrGroupShape);
            var anchor = front[0];
            var list = anchor.Siblings; group.D.Parent = anchor.D.Parent; group.D.InClip = anchor.D.InClip;
            list.Insert(list.IndexOf(anchor), group);
            foreach (var s in front) { s.Detach(); s.D.Parent = group; s.D.InClip = false; group.D.Children.Add(s); }
            doc.Changed();
            return group;
        }

        /// <summary>Joins the curves into one curve holding every subpath, with the style of the first shape.</summary>
        public Shape Combine()
        {
            if (items.Count == 0) throw ComObject.Fail("The range is empty.");
            var target = items[0];
            if (items.All(s => s.Type == cdrShapeType.cdrTextShape)) return TextLayout.Combine(items);
            foreach (var s in items) if (s.Type != cdrShapeType.cdrCurveShape) s.ConvertToCurves();
            var paths = items.SelectMany(s => s.AllPaths().Select(p => p.Clone())).ToList();
            foreach (var s in items.Skip(1)) if (s.Alive) s.Delete();
            if (target.Type == cdrShapeType.cdrGroupShape) { var fill = target.D.Children.FirstOrDefault(); target.D.Children.Clear(); if (fill != null) { target.D.Fill = fill.D.Fill.Clone(); target.D.Outline = fill.D.Outline.Clone(); } }
            target.D.Kind = cdrShapeType.cdrCurveShape; target.D.Paths = paths;
            target.Doc.Changed();
            return target;
        }

        public Shape Weld(Shape TargetShape, bool LeaveSource = false, bool LeaveTarget = false) => PathOps.Weld(this, TargetShape, LeaveSource, LeaveTarget);

        /// <summary>A new document (same unit) holding copies of the shapes on its page, the copies selected.</summary>
        public Document CreateDocumentFrom(bool TemporaryDocument = false)
        {
            var source = Doc;
            var doc = new Document(app) { Unit = source.Unit };
            var page = doc.ActivePage; page.widthMm = source.ActivePage.widthMm; page.heightMm = source.ActivePage.heightMm;
            var layer = page.layers[0];
            var copies = items.Select(s => layer.Add(s.Clone(doc), int.MaxValue)).ToList();
            doc.Select(copies);
            app.documents.Add(doc); app.SetActive(doc);
            doc.Dirty = false;
            return doc;
        }
    }

    public partial class Layer
    {
        Shape NewShape(cdrShapeType kind) => new Shape(Doc, kind);

        public Shape CreateCurve(Curve Source)
        {
            var s = NewShape(cdrShapeType.cdrCurveShape);
            s.D.Paths = Source.paths.Select(p => p.Clone()).ToList();
            return Add(s);
        }

        public Shape CreateCurveSegment(double StartX, double StartY, double EndX, double EndY)
        {
            var s = NewShape(cdrShapeType.cdrCurveShape);
            var p = new PathData(); p.Nodes.Add(new Pt(Doc.XToMm(StartX), Doc.YToMm(StartY))); p.Nodes.Add(new Pt(Doc.XToMm(EndX), Doc.YToMm(EndY))); p.Segs.Add(new SegData());
            s.D.Paths.Add(p);
            return Add(s);
        }

        /// <summary>Rectangle from its lower-left corner and size (current unit); corner radii are kept as given.</summary>
        public Shape CreateRectangle2(double x, double y, double Width, double Height, double RadiusUL = 0, double RadiusUR = 0, double RadiusLR = 0, double RadiusLL = 0)
        {
            var s = NewShape(cdrShapeType.cdrRectangleShape);
            double l = Doc.XToMm(Math.Min(x, x + Width)), b = Doc.YToMm(Math.Min(y, y + Height));
            // This stub ignores the four radius arguments and always builds a plain rectangle path
            // with square corners, whereas CorelDRAW rounds each corner by its radius argument.
            s.D.Paths.Add(PathData.Rectangle(l, b, Doc.ToMm(Math.Abs(Width)), Doc.ToMm(Math.Abs(Height))));
            return Add(s);
        }

        public Shape CreateEllipse2(double CenterX, double CenterY, double Radius1, double Radius2 = 0)
        {
            var s = NewShape(cdrShapeType.cdrEllipseShape);
            s.D.Paths.Add(PathData.Ellipse(Doc.XToMm(CenterX), Doc.YToMm(CenterY), Doc.ToMm(Radius1), Doc.ToMm(Radius2 > 0 ? Radius2 : Radius1)));
            return Add(s);
        }

        /// <summary>
        /// This stub ignores LanguageID, CharSet and Underline, so this call never underlines the
        /// new text, whereas CorelDRAW applies the Underline argument to it.
        /// </summary>
        public Shape CreateArtisticText(double Left, double Bottom, string Text, cdrTextLanguage LanguageID = cdrTextLanguage.cdrLanguageNone, cdrTextCharSet CharSet = cdrTextCharSet.cdrCharSetMixed,
            string Font = "", float Size = 0, cdrTriState Bold = cdrTriState.cdrUndefined, cdrTriState Italic = cdrTriState.cdrUndefined, cdrFontLine Underline = cdrFontLine.cdrMixedFontLine, cdrAlignment Alignment = cdrAlignment.cdrNoAlignment)
            => Add(TextLayout.CreateArtistic(this, Left, Bottom, Text, Font, Size, Bold == cdrTriState.cdrTrue, Italic == cdrTriState.cdrTrue, Alignment));

        public Shape CreateArtisticTextWide(double Left, double Bottom, string Text, cdrTextLanguage LanguageID = cdrTextLanguage.cdrLanguageNone, cdrTextCharSet CharSet = cdrTextCharSet.cdrCharSetMixed,
            string Font = "", float Size = 0, cdrTriState Bold = cdrTriState.cdrUndefined, cdrTriState Italic = cdrTriState.cdrUndefined, cdrFontLine Underline = cdrFontLine.cdrMixedFontLine, cdrAlignment Alignment = cdrAlignment.cdrNoAlignment)
            => CreateArtisticText(Left, Bottom, Text, LanguageID, CharSet, Font, Size, Bold, Italic, Underline, Alignment);

        /// <summary>
        /// As with artistic text, this stub ignores LanguageID, CharSet and Underline, so the new
        /// paragraph text is never underlined here, whereas CorelDRAW applies the Underline
        /// argument.
        /// </summary>
        public Shape CreateParagraphText(double Left, double Top, double Right, double Bottom, string Text = "", cdrTextLanguage LanguageID = cdrTextLanguage.cdrLanguageNone, cdrTextCharSet CharSet = cdrTextCharSet.cdrCharSetMixed,
            string Font = "", float Size = 0, cdrTriState Bold = cdrTriState.cdrUndefined, cdrTriState Italic = cdrTriState.cdrUndefined, cdrFontLine Underline = cdrFontLine.cdrMixedFontLine, cdrAlignment Alignment = cdrAlignment.cdrNoAlignment)
            => Add(TextLayout.CreateParagraph(this, Left, Top, Right, Bottom, Text, Font, Size, Bold == cdrTriState.cdrTrue, Italic == cdrTriState.cdrTrue, Alignment));

        public Shape CreateParagraphTextWide(double Left, double Top, double Right, double Bottom, string Text = "", cdrTextLanguage LanguageID = cdrTextLanguage.cdrLanguageNone, cdrTextCharSet CharSet = cdrTextCharSet.cdrCharSetMixed,
            string Font = "", float Size = 0, cdrTriState Bold = cdrTriState.cdrUndefined, cdrTriState Italic = cdrTriState.cdrUndefined, cdrFontLine Underline = cdrFontLine.cdrMixedFontLine, cdrAlignment Alignment = cdrAlignment.cdrNoAlignment)
            => CreateParagraphText(Left, Top, Right, Bottom, Text, LanguageID, CharSet, Font, Size, Bold, Italic, Underline, Alignment);

        /// <summary>Places an instance of the named symbol with its lower-left corner at (x, y).</summary>
        public Shape CreateSymbol(double x, double y, string SymbolName, SymbolLibrary Library = null)
        {
            var lib = Library ?? Doc.SymbolLibrary;
            if (!lib.definitions.TryGetValue(SymbolName, out var def)) throw ComObject.Fail("No symbol named " + SymbolName + ".");
            var box = Box.Empty; foreach (var s in def.Shapes) box = box.Union(s.BoxMm());
            var instance = Shape.SymbolInstance(Doc, def, Matrix.Identity);
            Add(instance);
            instance.TransformMm(Matrix.Translate(Doc.XToMm(x) - box.L, Doc.YToMm(y) - box.B));
            return instance;
        }

        /// <summary>Imports a PNG/TIFF/JPEG as a bitmap shape, or the stand-in's own file form; the imported shapes end up selected.</summary>
        public void Import(string FileName, cdrFilter Filter = 0, StructImportOptions Options = null) => ImportEx(FileName, Filter, Options).Finish();
        /// <summary>
        /// This stub ignores Filter and Options, whereas in CorelDRAW Filter chooses the import
        /// filter and Options carries the import settings.
        /// </summary>
        public ImportFilter ImportEx(string FileName, cdrFilter Filter = 0, StructImportOptions Options = null) => new ImportFilter(this, FileName);
    }
}
