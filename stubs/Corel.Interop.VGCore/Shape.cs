// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Written from the add-in's callers; it is not the vendor's library. Shapes: a tree of groups, curves,
// rectangles, ellipses, text, bitmaps and PowerClip contents, held in millimetres on the page; bounds and
// transforms are read and written in the document's current unit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public interface IVGShape
    {
        int StaticID { get; }
        string Name { get; set; }
        cdrShapeType Type { get; }
        Shapes Shapes { get; }
        Page Page { get; }
        Layer Layer { get; }
        Properties Properties { get; }
        Shape ParentGroup { get; }
    }

    /// <summary>Everything of a shape that Undo restores.</summary>
    internal sealed class ShapeData
    {
        public cdrShapeType Kind;
        public string Name = "";
        public Dictionary<string, object> Props = new Dictionary<string, object>();
        public List<PathData> Paths = new List<PathData>();
        public List<Shape> Children = new List<Shape>();
        public List<Shape> Clip = new List<Shape>();
        public object Parent;          // Layer or Shape
        public bool InClip;            // inside the parent's PowerClip
        public FillData Fill = new FillData();
        public OutlineData Outline = new OutlineData();
        public TransparencyData Transparency = new TransparencyData();
        public TextData Text;
        public BitmapData Bitmap;
        public Matrix M = Matrix.Identity;
        public bool Locked, OverprintFill, OverprintOutline, Visible = true;
        public SymbolDefinition Symbol;
        public int Effects;

        public ShapeData Clone()
        {
            var c = (ShapeData)MemberwiseClone();
            c.Props = new Dictionary<string, object>(Props);
            c.Paths = Paths.Select(p => p.Clone()).ToList();
            c.Children = Children.ToList(); c.Clip = Clip.ToList();
            c.Fill = Fill.Clone(); c.Outline = Outline.Clone(); c.Transparency = Transparency.Clone();
            c.Text = Text?.Clone(); c.Bitmap = Bitmap?.Clone();
            return c;
        }
    }

    public partial class Shape : ComObject, IVGShape, IUndoable
    {
        internal readonly Document Doc;
        internal ShapeData D = new ShapeData();
        readonly TreeNode node;

        internal Shape(Document doc, cdrShapeType kind)
        {
            Doc = doc; D.Kind = kind; StaticID = doc.NewId(); node = new TreeNode(doc, this);
            doc.undoables.Add(this);
        }

        object IUndoable.Save() => D.Clone();
        void IUndoable.Load(object state) { D = ((ShapeData)state).Clone(); }

        // ---- tree -------------------------------------------------------------------------------------
        internal List<Shape> Siblings => D.Parent is Layer l ? l.shapes : D.Parent is Shape s ? (D.InClip ? s.D.Clip : s.D.Children) : new List<Shape>();
        internal bool Alive => D.Parent is Layer l ? l.shapes.Contains(this) && (l.Page_.Doc.pages.Contains(l.Page_) || l.Page_.Index == 0) && l.Page_.layers.Contains(l)
                             : D.Parent is Shape s && Siblings.Contains(this) && s.Alive;
        internal bool IsInside(Shape ancestor) { for (var p = D.Parent as Shape; p != null; p = p.D.Parent as Shape) if (p == ancestor) return true; return false; }
        internal void Detach() { Siblings.Remove(this); Doc.Changed(); }
        internal void Put(object parent, bool inClip, int index)
        {
            Detach();
            D.Parent = parent; D.InClip = inClip;
            var list = Siblings; list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
            Doc.Changed();
        }
        void Check() { if (!Alive) throw ComObject.Fail("The shape has been deleted."); }
        internal IEnumerable<Shape> Descendants() { foreach (var c in D.Children.Concat(D.Clip)) { yield return c; foreach (var d in c.Descendants()) yield return d; } }

        public int StaticID { get; internal set; }
        public TreeNode TreeNode => node;
        public Application Application => Doc.App;
        public cdrShapeType Type => D.Kind;
        public string Name { get => D.Name; set { D.Name = value ?? ""; Doc.Changed(); } }
        public Layer Layer { get { object p = D.Parent; while (p is Shape s) p = s.D.Parent; return p as Layer; } }
        public Page Page => Layer?.Page_;
        public Shape ParentGroup => !D.InClip ? D.Parent as Shape : null;
        public Shape PowerClipParent => D.InClip ? D.Parent as Shape : null;
        public Properties Properties => new Properties(this);
        public bool Locked { get => D.Locked; set { D.Locked = value; Doc.Changed(); } }
        public bool Visible { get => D.Visible; set { D.Visible = value; Doc.Changed(); } }
        public bool OverprintOutline { get => D.OverprintOutline; set { D.OverprintOutline = value; Doc.Changed(); } }
        public bool OverprintFill { get => D.OverprintFill; set { D.OverprintFill = value; Doc.Changed(); } }
        public Shapes Shapes => new Shapes(this, D.Children);
        public PowerClip PowerClip => D.Clip.Count > 0 ? new PowerClip(this) : null;
        public Fill Fill => new Fill(this);
        public Outline Outline => new Outline(this);
        public Transparency Transparency => new Transparency(this);
        public Effects Effects => new Effects(this);
        public IVGStyle Style => new ShapeStyle(this);
        public Symbol Symbol => D.Symbol != null ? new Symbol(this) : null;
        public Text Text => D.Text != null ? new Text(this) : null;
        public ShapeBitmap Bitmap => D.Bitmap != null ? new ShapeBitmap(this) : null;
        public Curve Curve => D.Kind == cdrShapeType.cdrCurveShape ? new Curve(Doc, this) : null;
        public Curve DisplayCurve => new Curve(Doc, null, AllPaths().Select(p => p.Clone()).ToList());
        public int ZOrder => Siblings.IndexOf(this) + 1;

        internal IEnumerable<PathData> AllPaths()
        {
            if (D.Kind == cdrShapeType.cdrGroupShape) return D.Children.SelectMany(c => c.AllPaths());
            return D.Paths;
        }

        // ---- geometry ---------------------------------------------------------------------------------
        internal Box BoxMm()
        {
            var box = Box.Empty;
            if (D.Kind == cdrShapeType.cdrGroupShape) { foreach (var c in D.Children) box = box.Union(c.BoxMm()); return box; }
            foreach (var p in D.Paths) foreach (var pt in p.AllPoints()) box = box.Add(pt);
            return box;
        }

        internal void TransformMm(Matrix m)
        {
            foreach (var p in D.Paths) p.Transform(m);
            foreach (var c in D.Children.Concat(D.Clip)) c.TransformMm(m);
            D.M = D.M.Then(m);
            Doc.Changed();
        }

        internal bool Contains(Pt p)
        {
            if (!D.Visible) return false;
            if (D.Kind == cdrShapeType.cdrGroupShape) return D.Children.Any(c => c.Contains(p));
            if (D.Kind == cdrShapeType.cdrTextShape || D.Kind == cdrShapeType.cdrBitmapShape || D.Clip.Count > 0)
            {
                var b = BoxMm(); if (p.X >= b.L && p.X <= b.R && p.Y >= b.B && p.Y <= b.T) return true;
            }
            bool inside = false;
            foreach (var path in D.Paths.Where(q => q.Closed))
            {
                var pts = path.Flatten();
                for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                    if ((pts[i].Y > p.Y) != (pts[j].Y > p.Y) && p.X < (pts[j].X - pts[i].X) * (p.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X) inside = !inside;
            }
            if (inside) return true;
            double tol = Math.Max(D.Outline.WidthMm, 0.5);
            foreach (var path in D.Paths)
            {
                var pts = path.Flatten();
                for (int i = 1; i < pts.Count; i++) if (DistanceToSegment(p, pts[i - 1], pts[i]) <= tol) return true;
            }
            return false;
        }

        static double DistanceToSegment(Pt p, Pt a, Pt b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len = dx * dx + dy * dy;
            double t = len == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len));
            double x = a.X + t * dx - p.X, y = a.Y + t * dy - p.Y;
            return Math.Sqrt(x * x + y * y);
        }

        public double LeftX { get => Doc.XFromMm(BoxMm().L); set => Move(value - LeftX, 0); }
        public double RightX { get => Doc.XFromMm(BoxMm().R); set => Move(value - RightX, 0); }
        public double BottomY { get => Doc.YFromMm(BoxMm().B); set => Move(0, value - BottomY); }
        public double TopY { get => Doc.YFromMm(BoxMm().T); set => Move(0, value - TopY); }
        public double CenterX { get { var b = BoxMm(); return Doc.XFromMm((b.L + b.R) / 2); } set => Move(value - CenterX, 0); }
        public double CenterY { get { var b = BoxMm(); return Doc.YFromMm((b.B + b.T) / 2); } set => Move(0, value - CenterY); }
        public double PositionX { get => LeftX; set => LeftX = value; }
        public double PositionY { get => TopY; set => TopY = value; }
        public double SizeWidth { get => Doc.FromMm(BoxMm().W); set => SetSize(value, SizeHeight); }
        public double SizeHeight { get => Doc.FromMm(BoxMm().H); set => SetSize(SizeWidth, value); }
        public bool IsSkewedOrRotatedOrMirrored => D.M.IsRotatedOrSkewedOrMirrored;
        public TransformationMatrix TransformationMatrix => new TransformationMatrix(this);

        public void GetBoundingBox(out double x, out double y, out double Width, out double Height, bool UseOutline = false)
        {
            var b = BoxMm();
            if (UseOutline && D.Outline.Type == cdrOutlineType.cdrOutline) { double h = D.Outline.WidthMm / 2; b = new Box { L = b.L - h, B = b.B - h, R = b.R + h, T = b.T + h }; }
            x = Doc.XFromMm(b.L); y = Doc.YFromMm(b.B); Width = Doc.FromMm(b.W); Height = Doc.FromMm(b.H);
        }

        public void Move(double DeltaX, double DeltaY) { Check(); TransformMm(Matrix.Translate(Doc.ToMm(DeltaX), Doc.ToMm(DeltaY))); }
        public void SetPositionEx(cdrReferencePoint ReferencePoint, double x, double y)
        {
            // Only the centre reference point is accepted here and any other point throws, unlike
            // CorelDRAW, whose SetPositionEx positions the shape by any of its reference points,
            // such as a corner or an edge midpoint.
            if (ReferencePoint != cdrReferencePoint.cdrCenter) throw ComObject.Fail("Only the centre reference point is supported.");
            Move(x - CenterX, y - CenterY);
        }

        /// <summary>Scales about the centre of the bounds to the given size (current unit).</summary>
        public void SetSize(double Width = 0, double Height = 0)
        {
            Check();
            var b = BoxMm();
            double w = Doc.ToMm(Width), h = Doc.ToMm(Height);
            double sx = b.W > 0 && w > 0 ? w / b.W : 1, sy = b.H > 0 && h > 0 ? h / b.H : 1;
            if (Width > 0 && Height <= 0) sy = sx; else if (Height > 0 && Width <= 0) sx = sy;
            TransformMm(Matrix.Scale(sx, sy, (b.L + b.R) / 2, (b.B + b.T) / 2));
            if (D.Text != null && D.Text.Artistic) D.Text.Scale(Math.Sqrt(Math.Abs(sx * sy)));
        }

        public void Stretch(double StretchX, double StretchY = 0, bool StretchCharactersSize = false)
        {
            if (StretchY == 0) StretchY = StretchX;
            var b = BoxMm();
            TransformMm(Matrix.Scale(StretchX, StretchY, (b.L + b.R) / 2, (b.B + b.T) / 2));
            if (D.Text != null && StretchCharactersSize) D.Text.Scale(Math.Sqrt(Math.Abs(StretchX * StretchY)));
        }

        /// <summary>Rotates counter-clockwise by degrees about the centre of the bounds.</summary>
        public void Rotate(double Angle) { var b = BoxMm(); TransformMm(Matrix.Rotate(Angle, (b.L + b.R) / 2, (b.B + b.T) / 2)); }
        public void RotateEx(double Angle, double CenterX, double CenterY) { TransformMm(Matrix.Rotate(Angle, Doc.XToMm(CenterX), Doc.YToMm(CenterY))); }
        public void Flip(cdrFlipAxes Axes)
        {
            var b = BoxMm(); double cx = (b.L + b.R) / 2, cy = (b.B + b.T) / 2;
            TransformMm(Axes == cdrFlipAxes.cdrFlipHorizontal ? Matrix.Scale(-1, 1, cx, cy) : Matrix.Scale(1, -1, cx, cy));
        }

        /// <summary>Internal units of the matrix translation: 10000 per millimetre (the add-in scales by this factor).</summary>
        internal const double MatrixUnitsPerMm = 10000;

        public void GetMatrix(out double d11, out double d12, out double d21, out double d22, out double tx, out double ty)
        {
            d11 = D.M.A; d12 = D.M.C; d21 = D.M.B; d22 = D.M.D; tx = D.M.E * MatrixUnitsPerMm; ty = D.M.F * MatrixUnitsPerMm;
        }

        public void SetMatrix(double d11, double d12, double d21, double d22, double tx, double ty)
        {
            var target = new Matrix { A = d11, C = d12, B = d21, D = d22, E = tx / MatrixUnitsPerMm, F = ty / MatrixUnitsPerMm };
            TransformMm(D.M.Inverse().Then(target));
            D.M = target;
        }

        // ---- selection, order, layers -----------------------------------------------------------------
        public void CreateSelection() { Check(); Doc.Select(new[] { this }); }
        public void AddToSelection() { Check(); Doc.Select(new[] { this }, true); }

        public void Delete() { Check(); Detach(); Doc.selection.Remove(this); }

        public void OrderToFront() { Check(); Put(D.Parent, D.InClip, 0); }
        public void OrderToBack() { Check(); Put(D.Parent, D.InClip, int.MaxValue); }
        public void OrderFrontOf(Shape Shape) { Check(); if (Shape == this) return; Detach(); var list = Shape.Siblings; list.Insert(list.IndexOf(Shape), this); D.Parent = Shape.D.Parent; D.InClip = Shape.D.InClip; Doc.Changed(); }
        public void OrderBackOf(Shape Shape) { Check(); if (Shape == this) return; Detach(); var list = Shape.Siblings; list.Insert(list.IndexOf(Shape) + 1, this); D.Parent = Shape.D.Parent; D.InClip = Shape.D.InClip; Doc.Changed(); }
        public void MoveBelow(Shape Shape) => OrderBackOf(Shape);

        /// <summary>True when this shape is drawn above <paramref name="Shape"/> (later in the page's stacking).</summary>
        public bool OrderIsInFrontOf(Shape Shape)
        {
            var a = StackPath(); var b = Shape.StackPath();
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++) if (a[i] != b[i]) return a[i] < b[i];
            return a.Count < b.Count;
        }

        /// <summary>Position in the stacking from the front: layer index, then the index at each level.</summary>
        List<int> StackPath()
        {
            var path = new List<int>();
            for (Shape s = this; s != null; s = s.D.Parent as Shape) path.Insert(0, (s.D.InClip ? 100000 : 0) + s.Siblings.IndexOf(s));
            var layer = Layer; path.Insert(0, layer.Page_.layers.IndexOf(layer));
            return path;
        }

        public void MoveToLayer(Layer Layer) { Check(); Put(Layer, false, 0); }
        public Shape CopyToLayer(Layer Layer) { var copy = Clone(Layer.Doc); Layer.Add(copy); return copy; }

        public void AddToPowerClip(Shape Container, cdrTriState CenterInContainer = cdrTriState.cdrUndefined)
        {
            Check();
            if (CenterInContainer == cdrTriState.cdrTrue) { var b = BoxMm(); var c = Container.BoxMm(); TransformMm(Matrix.Translate((c.L + c.R - b.L - b.R) / 2, (c.B + c.T - b.B - b.T) / 2)); }
            Put(Container, true, 0);
        }

        public void RemoveFromContainer(int Level = 1)
        {
            for (int i = 0; i < Level && D.Parent is Shape container; i++)
            {
                var list = container.Siblings; int at = list.IndexOf(container);
                Detach(); D.Parent = container.D.Parent; D.InClip = container.D.InClip; list.Insert(at, this);
            }
            Doc.Changed();
        }

        // ---- copies and structure ---------------------------------------------------------------------
        internal Shape Clone(Document target)
        {
            var copy = new Shape(target, D.Kind) { D = D.Clone() };
            copy.D.Parent = null;
            copy.D.Children = D.Children.Select(c => { var cc = c.Clone(target); cc.D.Parent = copy; cc.D.InClip = false; return cc; }).ToList();
            copy.D.Clip = D.Clip.Select(c => { var cc = c.Clone(target); cc.D.Parent = copy; cc.D.InClip = true; return cc; }).ToList();
            return copy;
        }

        public Shape Duplicate(double OffsetX = 0, double OffsetY = 0)
        {
            Check();
            var copy = Clone(Doc);
            var list = Siblings; copy.D.Parent = D.Parent; copy.D.InClip = D.InClip;
            list.Insert(list.IndexOf(this), copy);
            copy.Move(OffsetX, OffsetY);
            return copy;
        }

        public Shape GetCopy() => Duplicate();

        public void ConvertToCurves()
        {
            Check();
            switch (D.Kind)
            {
                case cdrShapeType.cdrRectangleShape: case cdrShapeType.cdrEllipseShape: case cdrShapeType.cdrPolygonShape: case cdrShapeType.cdrCurveShape:
                    D.Kind = cdrShapeType.cdrCurveShape; break;
                case cdrShapeType.cdrTextShape:
                    D.Paths = TextLayout.Outlines(this); D.Text = null; D.Kind = cdrShapeType.cdrCurveShape; break;
                case cdrShapeType.cdrGroupShape:
                    foreach (var c in D.Children.ToList()) c.ConvertToCurves(); break;
                default: throw ComObject.Fail("This shape cannot be converted to curves.");
            }
            Doc.Changed();
        }

        /// <summary>Ungroups one level; the members take the group's place.</summary>
        public ShapeRange UngroupEx()
        {
            Check();
            if (D.Kind != cdrShapeType.cdrGroupShape) return new ShapeRange(Doc.App, new[] { this });
            var list = Siblings; int at = list.IndexOf(this);
            var members = D.Children.ToList();
            foreach (var m in members) { m.D.Parent = D.Parent; m.D.InClip = D.InClip; }
            list.InsertRange(at, members);
            D.Children.Clear();
            Detach(); Doc.selection.Remove(this);
            return new ShapeRange(Doc.App, members);
        }
        public void Ungroup() => UngroupEx();
        public ShapeRange UngroupAllEx()
        {
            var result = new List<Shape>();
            foreach (var s in UngroupEx().items) result.AddRange(s.D.Kind == cdrShapeType.cdrGroupShape ? s.UngroupAllEx().items : new List<Shape> { s });
            return new ShapeRange(Doc.App, result);
        }

        /// <summary>One curve per subpath, in the place of this curve.</summary>
        public ShapeRange BreakApartEx()
        {
            Check();
            if (D.Kind == cdrShapeType.cdrTextShape) return new ShapeRange(Doc.App, TextLayout.BreakApart(this));
            if (D.Kind != cdrShapeType.cdrCurveShape || D.Paths.Count < 2) return new ShapeRange(Doc.App, new[] { this });
            var list = Siblings; int at = list.IndexOf(this);
            var parts = new List<Shape>();
            foreach (var path in D.Paths)
            {
                var part = Clone(Doc); part.D.Paths = new List<PathData> { path.Clone() };
                part.D.Parent = D.Parent; part.D.InClip = D.InClip; parts.Add(part);
            }
            list.InsertRange(at, parts); Detach();
            return new ShapeRange(Doc.App, parts);
        }

        public Shape ConvertToSymbol(string Name)
        {
            Check();
            var lib = Doc.SymbolLibrary;
            if (lib.definitions.ContainsKey(Name)) throw ComObject.Fail("A symbol named " + Name + " exists.");
            var def = new SymbolDefinition(Name); lib.definitions.Add(Name, def);
            def.Shapes.Add(Clone(Doc));
            var instance = SymbolInstance(Doc, def, Matrix.Identity);
            var list = Siblings; instance.D.Parent = D.Parent; instance.D.InClip = D.InClip;
            list.Insert(list.IndexOf(this), instance); Detach();
            return instance;
        }

        internal static Shape SymbolInstance(Document doc, SymbolDefinition def, Matrix m)
        {
            var instance = new Shape(doc, cdrShapeType.cdrSymbolShape); instance.D.Symbol = def; instance.D.Fill.Type = cdrFillType.cdrNoFill; instance.D.Outline.Type = cdrOutlineType.cdrNoOutline;
            foreach (var s in def.Shapes) { var c = s.Clone(doc); c.TransformMm(m); instance.D.Paths.AddRange(c.AllPaths().Select(p => p.Clone())); instance.D.Children.Add(c); c.D.Parent = instance; }
            instance.D.M = m;
            return instance;
        }

        /// <summary>A new document holding a copy of this shape on its page, with the same unit.</summary>
        public Document CreateDocumentFrom(bool TemporaryDocument = false) => new ShapeRange(Doc.App, new[] { this }).CreateDocumentFrom(TemporaryDocument);

        /// <summary>Topmost member of this group (or PowerClip contents) under the point (current unit).</summary>
        public Shape FindShapeAtPoint(double x, double y, bool SelectedOnly = false)
        {
            var p = new Pt(Doc.XToMm(x), Doc.YToMm(y));
            var selected = Doc.AliveSelection();
            return D.Children.Concat(D.Clip).FirstOrDefault(s => (!SelectedOnly || selected.Contains(s)) && s.Contains(p));
        }

        /// <summary>A contour: an offset copy outside (Direction 1) or inside (0) by Offset (current unit), filled with the fill colour.</summary>
        public ContourEffect CreateContour(int Direction, double Offset, int Steps = 1, int BlendType = 0, Color OutlineColor = null, Color FillColor = null, Color FillColor2 = null)
        {
            Check();
            // Steps, BlendType, OutlineColor and FillColor2 are ignored in this stub: it always
            // builds one contour shape filled with a single uniform colour. CorelDRAW instead uses
            // them for the number of contour steps, the colour blend and the outline and second
            // fill colours.
            var paths = PathOps.Contour(AllPaths().ToList(), Doc.ToMm(Offset), Direction != 0);
            if (paths.Count == 0) throw ComObject.Fail("The contour is empty.");
            var contour = new Shape(Doc, cdrShapeType.cdrCurveShape);
            contour.D.Paths = paths; contour.D.Outline.Type = cdrOutlineType.cdrNoOutline;
            contour.D.Fill.Type = cdrFillType.cdrUniformFill; contour.D.Fill.Color = (FillColor ?? Fill.UniformColor).Data.Clone();
            var list = Siblings; contour.D.Parent = D.Parent; contour.D.InClip = D.InClip;
            list.Insert(list.IndexOf(this) + 1, contour);
            D.Effects++; Doc.Changed();
            return new ContourEffect(this, contour);
        }

        public Shape Weld(Shape TargetShape, bool LeaveSource = false, bool LeaveTarget = false) => PathOps.Weld(new ShapeRange(Doc.App, new[] { this }), TargetShape, LeaveSource, LeaveTarget);

        /// <summary>2 inside, 1 on the outline, 0 outside (point in the current unit).</summary>
        public int IsOnShape(double x, double y, double HotArea = -1)
        {
            var p = new Pt(Doc.XToMm(x), Doc.YToMm(y));
            if (!Contains(p)) return 0;
            var flat = AllPaths().Select(q => q.Flatten()).ToList();
            double tol = HotArea > 0 ? Doc.ToMm(HotArea) : Math.Max(D.Outline.WidthMm / 2, 0.1);
            foreach (var pts in flat) for (int i = 1; i < pts.Count; i++) if (DistanceToSegment(p, pts[i - 1], pts[i]) <= tol) return 1;
            return 2;
        }
    }

    public class Shapes : ComObject, IEnumerable
    {
        internal readonly object Owner;
        readonly IEnumerable<Shape> source;
        internal Shapes(object owner, IEnumerable<Shape> source) { Owner = owner; this.source = source; }
        List<Shape> List => source.ToList();
        public int Count => List.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Shape this[object Index] => Item(Index);
        public Shape Item(object Index) => Index is string name ? List.FirstOrDefault(s => s.Name == name) : At(List, Convert.ToInt32(Index));
        public ShapeRange All() => new ShapeRange(App, List);
        Application App => Owner is Layer l ? l.Doc.App : Owner is Page p ? p.Doc.App : ((Shape)Owner).Doc.App;
        public ShapeRange Range(params object[] IndexArray) => new ShapeRange(App, IndexArray.Select(Item));

        public Shape FindShape(string Name = null, cdrShapeType Type = cdrShapeType.cdrNoShape, int StaticID = 0, bool Recursive = true, string Query = "")
        {
            // The Query argument is ignored in this stub, so only Name, Type and StaticID filter
            // the search. CorelDRAW also applies Query as a CorelDRAW Query Language condition on
            // each shape.
            foreach (var s in Flat(Recursive))
                if ((Name == null || s.Name == Name) && (Type == cdrShapeType.cdrNoShape || s.Type == Type) && (StaticID == 0 || s.StaticID == StaticID)) return s;
            return null;
        }


        IEnumerable<Shape> Flat(bool recursive)
        {
            foreach (var s in List) { yield return s; if (recursive) foreach (var d in s.Descendants()) yield return d; }
        }

        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    /// <summary>Named values stored with a shape or layer (kept by copies, saved with the document).</summary>
    public class Properties : ComObject, IVGProperties
    {
        readonly Func<Dictionary<string, object>> store;
        readonly Document doc;
        internal Properties(Shape shape) : this(() => shape.D.Props, shape.Doc) { }
        internal Properties(Func<Dictionary<string, object>> store, Document doc) { this.store = store; this.doc = doc; }
        static string Key(string name, int id) => name + "\u0001" + id;
        [System.Runtime.CompilerServices.IndexerName("Value")]
        public object this[string Name, int ID = 0]
        {
            get => store().TryGetValue(Key(Name, ID), out var v) ? v : null;
            set { store()[Key(Name, ID)] = value; doc.Changed(); }
        }
        public object Item(string Name, int ID = 0) => this[Name, ID];
        public bool Exists(string Name, int ID = 0) => store().ContainsKey(Key(Name, ID));
        public void Delete(string Name, int ID = 0) { if (store().Remove(Key(Name, ID))) doc.Changed(); }
    }

    public interface IVGProperties
    {
        [System.Runtime.CompilerServices.IndexerName("Value")]
        object this[string Name, int ID = 0] { get; set; }
        bool Exists(string Name, int ID = 0);
        void Delete(string Name, int ID = 0);
    }

    public interface IVGEffects { int Count { get; } }
    public class Effects : ComObject, IVGEffects, IEnumerable
    {
        readonly Shape shape;
        internal Effects(Shape shape) { this.shape = shape; }
        public int Count => shape.D.Effects;
        /// <summary>
        /// In this stub, enumeration always yields nothing, even when Count is above zero, unlike
        /// CorelDRAW, whose Effects collection enumerates an Effect object for each effect applied
        /// to the shape.
        /// </summary>
        public IEnumerator GetEnumerator() => Enumerable.Empty<object>().GetEnumerator();
    }

    /// <summary>A contour effect between its control shape and the contour.</summary>
    public class ContourEffect : ComObject
    {
        readonly Shape control, contour;
        internal ContourEffect(Shape control, Shape contour) { this.control = control; this.contour = contour; }
        /// <summary>Ends the effect: the contour and the control shape become independent shapes (in that order).</summary>
        public ShapeRange Separate()
        {
            if (control.D.Effects > 0) control.D.Effects--;
            control.Doc.Changed();
            return new ShapeRange(control.Doc.App, new[] { contour, control });
        }
    }

    public interface IVGStyle { }
    /// <summary>The shape's style; its text is a digest of the fill, outline and transparency, so a change shows.</summary>
    public class ShapeStyle : ComObject, IVGStyle
    {
        readonly Shape shape;
        internal ShapeStyle(Shape shape) { this.shape = shape; }
        public override string ToString() => shape.D.Fill.Describe() + "|" + shape.D.Outline.Describe() + "|" + shape.D.Transparency.Describe();
    }

    public interface IVGSymbol { SymbolDefinition Definition { get; } ShapeRange RevertToShapes(); }
    public class Symbol : ComObject, IVGSymbol
    {
        readonly Shape shape;
        internal Symbol(Shape shape) { this.shape = shape; }
        public SymbolDefinition Definition => shape.D.Symbol;
        /// <summary>Replaces the instance by copies of the definition's shapes, placed by the instance's transform.</summary>
        public ShapeRange RevertToShapes()
        {
            var list = shape.Siblings; int at = list.IndexOf(shape);
            var members = shape.D.Children.ToList();
            foreach (var m in members) { m.D.Parent = shape.D.Parent; m.D.InClip = shape.D.InClip; }
            list.InsertRange(at, members); shape.D.Children.Clear(); shape.Detach();
            return new ShapeRange(shape.Doc.App, members);
        }
    }

    public class PowerClip : ComObject
    {
        readonly Shape container;
        internal PowerClip(Shape container) { this.container = container; }
        public Shape Parent => container;
        public Shapes Shapes => new Shapes(container, container.D.Clip);
        public int Count => container.D.Clip.Count;
        public Shape Item(int Index) => At(container.D.Clip, Index);
    }

    public class TransformationMatrix : ComObject
    {
        readonly Matrix m;
        internal TransformationMatrix(Shape shape) { m = shape.D.M; }
        public double d11 => m.A;
        public double d12 => m.C;
        public double d21 => m.B;
        public double d22 => m.D;
        public double tx => m.E * Shape.MatrixUnitsPerMm;
        public double ty => m.F * Shape.MatrixUnitsPerMm;
        public bool IsSkewedOrRotatedOrMirrored => m.IsRotatedOrSkewedOrMirrored;
    }
}
