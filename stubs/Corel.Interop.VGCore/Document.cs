// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Written from the add-in's callers; it is not the vendor's library. A document held in memory: pages, layers,
// unit and drawing origin (coordinates are read and written in the current unit, held in millimetres),
// selection, command groups whose Undo restores the state saved at BeginCommandGroup, Dirty.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public interface IVGDocument
    {
        cdrUnit Unit { get; set; }
        bool Dirty { get; set; }
        Page ActivePage { get; }
        string Name { get; }
        DocumentWindow ActiveWindow { get; }
        void BeginCommandGroup(string CommandName = "");
        void EndCommandGroup();
        void Undo(int Levels = 1);
        void ClearSelection();
        void Close();
    }

    /// <summary>An object whose state a command group saves and Undo restores.</summary>
    internal interface IUndoable
    {
        object Save();
        void Load(object state);
    }

    public class Document : ComObject, IVGDocument, IUndoable
    {
        static int created;
        internal readonly Application App;
        internal List<Page> pages = new List<Page>();
        internal Page activePage;
        internal string activeLayerName;
        internal List<Shape> selection = new List<Shape>();
        internal int nextId = 1;
        internal readonly List<IUndoable> undoables = new List<IUndoable>();
        readonly List<Dictionary<IUndoable, object>> undo = new List<Dictionary<IUndoable, object>>();
        int groupDepth;
        bool dirty;
        readonly Page master;

        internal Document(Application app, bool addPage = true)
        {
            App = app;
            undoables.Add(this);
            Name = Title = "Graphic" + (++created);
            ColorContext = new ColorContext();
            SymbolLibrary = new SymbolLibrary(this);
            ActiveWindow = new DocumentWindow(this);
            master = new Page(this, 0);
            if (addPage) { activePage = AddPage(210, 297); activeLayerName = activePage.layers[0].Name; }
            dirty = false;
        }

        internal static double MillimetresPer(cdrUnit unit)
        {
            switch (unit)
            {
                case cdrUnit.cdrMillimeter: return 1;
                case cdrUnit.cdrPoint: return 25.4 / 72;
                case cdrUnit.cdrInch: return 25.4;
                // Only millimetres, points and inches are handled here; any other unit, such as
                // centimetres or pixels, throws, while CorelDRAW accepts those units for Unit.
                default: throw ComObject.Fail("Unit " + (int)unit + " is not supported.");
            }
        }

        // Conversions between the current unit (and drawing origin) and the millimetres held inside.
        internal double ToMm(double v) => v * MillimetresPer(Unit);
        internal double FromMm(double mm) => mm / MillimetresPer(Unit);
        internal double XToMm(double x) => ToMm(x) + originXMm;
        internal double YToMm(double y) => ToMm(y) + originYMm;
        internal double XFromMm(double mm) => FromMm(mm - originXMm);
        internal double YFromMm(double mm) => FromMm(mm - originYMm);
        double originXMm, originYMm;

        internal Page AddPage(double widthMm, double heightMm, int index = -1)
        {
            var page = new Page(this, 1) { widthMm = widthMm, heightMm = heightMm };
            page.layers.Add(new Layer(page, "Layer 1"));
            if (index < 0 || index > pages.Count) pages.Add(page); else pages.Insert(index, page);
            Changed();
            return page;
        }

        internal void Changed() { dirty = true; }
        internal int NewId() => nextId++;

        public string Name { get; internal set; }
        public string Title { get; internal set; }
        public cdrUnit Unit { get; set; } = cdrUnit.cdrMillimeter;
        /// <summary>Where the coordinates' zero lies on the page (current unit).</summary>
        public double DrawingOriginX { get => FromMm(originXMm); set => originXMm = ToMm(value); }
        public double DrawingOriginY { get => FromMm(originYMm); set => originYMm = ToMm(value); }
        public bool Dirty { get => dirty; set => dirty = value; }
        public ColorContext ColorContext { get; }
        public SymbolLibrary SymbolLibrary { get; }
        public DocumentWindow ActiveWindow { get; }
        public Application Application => App;
        public int Index => App.documents.IndexOf(this) + 1;
        public bool Active => App.ActiveDocument == this;
        public void Activate() { if (!App.documents.Contains(this)) throw ComObject.Fail("The document is closed."); App.SetActive(this); }
        public void Close() { App.Remove(this); }

        public Pages Pages => new Pages(this);
        public Page ActivePage => activePage;
        internal Page MasterPage => master;
        public Layer ActiveLayer => activePage?.layers.FirstOrDefault(l => l.Name == activeLayerName) ?? activePage?.layers.FirstOrDefault();

        internal List<Shape> AliveSelection() { selection.RemoveAll(s => !s.Alive); return selection; }
        public ShapeRange SelectionRange => new ShapeRange(App, AliveSelection());
        public Shape ActiveShape => AliveSelection().FirstOrDefault();
        public void ClearSelection() { selection.Clear(); }
        internal void Select(IEnumerable<Shape> shapes, bool add = false)
        {
            if (!add) selection.Clear();
            foreach (var s in shapes) if (!selection.Contains(s)) selection.Add(s);
        }

        /// <summary>
        /// CommandName is ignored in this stub, while CorelDRAW uses it as the name of the undo
        /// step.
        /// </summary>
        public void BeginCommandGroup(string CommandName = "")
        {
            // Only command groups save undo state in this stub, so a change made outside any group
            // cannot be taken back with Undo, unlike CorelDRAW, which records such changes as
            // their own undo steps.
            if (groupDepth++ == 0) undo.Add(undoables.ToDictionary(u => u, u => u.Save()));
        }

        public void EndCommandGroup() { if (groupDepth > 0) groupDepth--; }

        /// <summary>Takes back the last <paramref name="Levels"/> command groups.</summary>
        public void Undo(int Levels = 1)
        {
            if (Levels < 1 || undo.Count == 0) return;
            int index = Math.Max(0, undo.Count - Levels);
            var state = undo[index];
            undo.RemoveRange(index, undo.Count - index);
            foreach (var pair in state) pair.Key.Load(pair.Value);
            groupDepth = 0;
            Changed();
        }

        object IUndoable.Save() => new object[] { pages.ToList(), activePage, selection.ToList() };
        void IUndoable.Load(object state)
        {
            var a = (object[])state;
            pages = ((List<Page>)a[0]).ToList(); activePage = (Page)a[1]; selection = ((List<Shape>)a[2]).ToList();
        }

        public Document Duplicate()
        {
            var copy = FileForm.Load(App, FileForm.Save(this, null));
            copy.Unit = Unit; copy.DrawingOriginX = DrawingOriginX; copy.DrawingOriginY = DrawingOriginY;
            App.documents.Add(copy); App.SetActive(copy);
            copy.Dirty = false;
            return copy;
        }

        /// <summary>Adds pages of the given size (in the current unit) before or after page <paramref name="Page"/>.</summary>
        public Page InsertPagesEx(int NumberOfPages, bool BeforePage, int Page, double Width, double Height)
        {
            int at = BeforePage ? Page - 1 : Page;
            Page first = null;
            for (int i = 0; i < NumberOfPages; i++) { var p = AddPage(ToMm(Width), ToMm(Height), at + i); first = first ?? p; }
            return first;
        }

        /// <summary>
        /// Dithered, UseColorProfile, MaintainLayers, Compression and PaletteOptions are ignored in
        /// this stub, while CorelDRAW applies them to the exported image.
        /// </summary>
        public ExportFilter ExportBitmap(string FileName, cdrFilter Filter, cdrExportRange Range = cdrExportRange.cdrCurrentPage, cdrImageType ImageType = cdrImageType.cdrRGBColorImage,
            int Width = 0, int Height = 0, int ResolutionX = 72, int ResolutionY = 72, cdrAntiAliasingType AntiAliasingType = cdrAntiAliasingType.cdrNormalAntiAliasing,
            bool Dithered = false, bool Transparent = false, bool UseColorProfile = true, bool MaintainLayers = false, cdrCompressionType Compression = cdrCompressionType.cdrCompressionNone,
            StructPaletteOptions PaletteOptions = null, Rect ExportArea = null)
            => new ExportFilter(this, FileName, Filter, Range, Width, Height, ResolutionX, ResolutionY, AntiAliasingType != cdrAntiAliasingType.cdrNoAntiAliasing, Transparent, ExportArea, ImageType);

        /// <summary>
        /// PaletteOptions is ignored in this stub, while CorelDRAW applies it to paletted exports.
        /// </summary>
        public ExportFilter ExportEx(string FileName, cdrFilter Filter, cdrExportRange Range = cdrExportRange.cdrCurrentPage, StructExportOptions Options = null, StructPaletteOptions PaletteOptions = null)
        {
            var o = Options ?? new StructExportOptions();
            return new ExportFilter(this, FileName, Filter, Range, o.SizeX, o.SizeY, o.ResolutionX, o.ResolutionY, o.AntiAliasingType != cdrAntiAliasingType.cdrNoAntiAliasing, o.Transparent, o.ExportArea, o.ImageType);
        }

        /// <summary>Writes the document in the stand-in's own file form (read back by Layer.ImportEx).</summary>
        public void SaveAsCopy(string FileName, StructSaveAsOptions Options = null)
        {
            // Range is the only option read here; the other StructSaveAsOptions settings have no
            // effect in this stub, unlike CorelDRAW.
            System.IO.File.WriteAllText(FileName, FileForm.Save(this, Options != null && Options.Range == cdrExportRange.cdrSelection ? AliveSelection() : null).ToString());
        }
    }

    public class DocumentWindow : ComObject
    {
        readonly Document document;
        internal DocumentWindow(Document document) { this.document = document; }
        internal int Refreshes { get; private set; }
        /// <summary>
        /// Refresh here only counts its calls and draws nothing, while CorelDRAW redraws the
        /// window.
        /// </summary>
        public void Refresh() => Refreshes++;
        public Document Document => document;
    }

    public class Pages : ComObject, IEnumerable
    {
        readonly Document doc;
        internal Pages(Document doc) { this.doc = doc; }
        public int Count => doc.pages.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Page this[int Index] => Item(Index);
        public Page Item(int Index) => Index == 0 ? doc.MasterPage : At(doc.pages, Index);
        public IEnumerator GetEnumerator() => doc.pages.ToList().GetEnumerator();
    }

    public interface IVGPage
    {
        Application Application { get; }
        TreeNode TreeNode { get; }
        void Activate();
        int Index { get; }
    }

    public class Page : ComObject, IVGPage, IUndoable
    {
        internal readonly Document Doc;
        internal List<Layer> layers = new List<Layer>();
        internal double widthMm, heightMm;
        internal readonly TreeNode node;
        readonly int kind;

        internal Page(Document doc, int kind)
        {
            Doc = doc; this.kind = kind; node = new TreeNode(doc, this);
            if (kind == 0) layers.Add(new Layer(this, "Guides") { special = true, master = true, Printable = false });
            doc.undoables.Add(this);
        }

        public Application Application => Doc.App;
        public Document Parent => Doc;
        public TreeNode TreeNode => node;
        public int Index => kind == 0 ? 0 : Doc.pages.IndexOf(this) + 1;
        public string Name { get; set; } = "";
        public void Activate() { if (kind != 0) { Doc.activePage = this; } }
        public Layers Layers => new Layers(this);
        public Layer ActiveLayer => Doc.activePage == this ? Doc.ActiveLayer : layers.FirstOrDefault(l => l.Name == Doc.activeLayerName) ?? layers.FirstOrDefault();
        public Layer CreateLayer(string LayerName)
        {
            var layer = new Layer(this, LayerName);
            layers.Insert(0, layer); Doc.Changed();
            return layer;
        }
        public Shapes Shapes => new Shapes(this, layers.Where(l => !l.special).SelectMany(l => l.shapes));
        /// <summary>
        /// SelectableShapes here returns the same shapes as Shapes, including those on hidden or
        /// locked layers, which CorelDRAW leaves out.
        /// </summary>
        public Shapes SelectableShapes => Shapes;
        public double LeftX => Doc.XFromMm(0);
        public double BottomY => Doc.YFromMm(0);
        public double RightX => Doc.XFromMm(widthMm);
        public double TopY => Doc.YFromMm(heightMm);
        public double SizeWidth { get => Doc.FromMm(widthMm); set { widthMm = Doc.ToMm(value); Doc.Changed(); } }
        public double SizeHeight { get => Doc.FromMm(heightMm); set { heightMm = Doc.ToMm(value); Doc.Changed(); } }
        public double CenterX => Doc.XFromMm(widthMm / 2);
        public double CenterY => Doc.YFromMm(heightMm / 2);
        public void SetSize(double Width, double Height) { SizeWidth = Width; SizeHeight = Height; }

        /// <summary>Topmost shape whose outline area contains the point (current unit).</summary>
        public Shape FindShapeAtPoint(double x, double y, bool SelectedOnly = false)
        {
            var p = new Pt(Doc.XToMm(x), Doc.YToMm(y));
            var selected = Doc.AliveSelection();
            foreach (var layer in layers.Where(l => l.Visible && !l.special))
                foreach (var s in layer.shapes)
                    if ((!SelectedOnly || selected.Contains(s)) && s.Contains(p)) return s;
            return null;
        }

        object IUndoable.Save() => new object[] { layers.ToList(), widthMm, heightMm, Name };
        void IUndoable.Load(object state)
        {
            var a = (object[])state;
            layers = ((List<Layer>)a[0]).ToList(); widthMm = (double)a[1]; heightMm = (double)a[2]; Name = (string)a[3];
        }
    }

    public class Layers : ComObject, IEnumerable
    {
        readonly Page page;
        internal Layers(Page page) { this.page = page; }
        public int Count => page.layers.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Layer this[object Index] => Item(Index);
        public Layer Item(object Index) => Index is string name ? page.layers.FirstOrDefault(l => l.Name == name) : At(page.layers, Convert.ToInt32(Index));
        public Layer Find(string LayerName) => page.layers.FirstOrDefault(l => l.Name == LayerName);
        public IEnumerator GetEnumerator() => page.layers.ToList().GetEnumerator();
    }

    public interface IVGLayer
    {
        bool Editable { get; set; }
        bool Master { get; }
        bool Visible { get; set; }
        string Name { get; set; }
    }

    public partial class Layer : ComObject, IVGLayer, IUndoable
    {
        internal readonly Page Page_;
        internal List<Shape> shapes = new List<Shape>();
        internal bool special, master;
        string name;
        bool visible = true, editable = true, printable = true;

        internal Layer(Page page, string name)
        {
            Page_ = page; this.name = name; node = new TreeNode(page.Doc, this);
            page.Doc.undoables.Add(this);
        }

        internal Document Doc => Page_.Doc;
        readonly TreeNode node;
        public TreeNode TreeNode => node;
        public Page Page => Page_;
        public Application Application => Doc.App;
        public string Name { get => name; set { name = value; Doc.Changed(); } }
        public bool Visible { get => visible; set { visible = value; Doc.Changed(); } }
        public bool Editable { get => editable; set { editable = value; Doc.Changed(); } }
        public bool Printable { get => printable; set { printable = value; Doc.Changed(); } }
        public bool Master => master;
        public bool IsSpecialLayer => special;
        /// <summary>
        /// The master page in this stub holds only a Guides layer, so no layer is ever the desktop
        /// layer, while CorelDRAW's master page also has a desktop layer for which this returns
        /// true.
        /// </summary>
        public bool IsDesktopLayer => false;
        public bool IsGuidesLayer => special && name == "Guides";
        public int Index => Page_.layers.IndexOf(this) + 1;
        public int AbsoluteIndex => Doc.pages.TakeWhile(p => p != Page_).Sum(p => p.layers.Count) + Index;
        public Shapes Shapes => new Shapes(this, shapes);
        public Shapes SelectableShapes => new Shapes(this, shapes);
        internal Dictionary<string, object> props = new Dictionary<string, object>();
        public Properties Properties => new Properties(() => props, Doc);
        public void Activate() { Doc.activePage = Page_; Doc.activeLayerName = name; }
        public void Delete()
        {
            if (Page_.layers.Count(l => !l.special) <= 1 && !special) throw ComObject.Fail("The last layer of a page cannot be deleted.");
            Page_.layers.Remove(this); Doc.Changed();
        }

        internal Shape Add(Shape shape, int index = 0)
        {
            shape.D.Parent = this;
            shapes.Insert(Math.Min(index, shapes.Count), shape);
            Doc.Changed();
            return shape;
        }

        object IUndoable.Save() => new object[] { shapes.ToList(), name, visible, editable, printable, new Dictionary<string, object>(props) };
        void IUndoable.Load(object state)
        {
            var a = (object[])state;
            shapes = ((List<Shape>)a[0]).ToList(); name = (string)a[1]; visible = (bool)a[2]; editable = (bool)a[3]; printable = (bool)a[4]; props = new Dictionary<string, object>((Dictionary<string, object>)a[5]);
        }
    }

    public interface IVGTreeNode
    {
        int Handle { get; }
        Document Document { get; }
    }

    /// <summary>The object tree entry of a page, layer or shape: identity handle and reordering.</summary>
    public class TreeNode : ComObject, IVGTreeNode
    {
        static int handles;
        internal readonly object Owner;
        internal TreeNode(Document document, object owner) { Document = document; Owner = owner; Handle = ++handles; }
        public int Handle { get; }
        public Document Document { get; }
        public Shape Shape => Owner as Shape;
        public bool Selected => Owner is Shape s && Document.AliveSelection().Contains(s);

        /// <summary>Moves this shape in front of the shape of <paramref name="Node"/>, into its container.</summary>
        public bool MoveBefore(TreeNode Node) => Move(Node, 0);
        /// <summary>Moves this shape behind the shape of <paramref name="Node"/>, into its container.</summary>
        public bool MoveAfter(TreeNode Node) => Move(Node, 1);

        bool Move(TreeNode node, int offset)
        {
            if (!(Owner is Shape shape) || node == null || !(node.Owner is Shape target) || target == shape || !target.Alive) return false;
            if (target.IsInside(shape)) return false;
            shape.Detach();
            var list = target.Siblings;
            list.Insert(list.IndexOf(target) + offset, shape);
            shape.D.Parent = target.D.Parent;
            Document.Changed();
            return true;
        }
    }

    public class SymbolLibrary : ComObject
    {
        internal readonly Document Doc;
        internal readonly Dictionary<string, SymbolDefinition> definitions = new Dictionary<string, SymbolDefinition>();
        internal SymbolLibrary(Document doc) { Doc = doc; }
        public SymbolDefinitions Symbols => new SymbolDefinitions(this);
    }

    public class SymbolDefinitions : ComObject, IEnumerable
    {
        readonly SymbolLibrary lib;
        internal SymbolDefinitions(SymbolLibrary lib) { this.lib = lib; }
        public int Count => lib.definitions.Count;
        public SymbolDefinition Item(string Name) => lib.definitions.TryGetValue(Name, out var d) ? d : null;
        public IEnumerator GetEnumerator() => lib.definitions.Values.ToList().GetEnumerator();
    }

    public class SymbolDefinition : ComObject
    {
        internal List<Shape> Shapes = new List<Shape>();
        internal SymbolDefinition(string name) { Name = name; }
        public string Name { get; }
    }
}
