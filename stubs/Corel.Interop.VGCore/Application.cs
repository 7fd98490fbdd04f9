// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Written from the add-in's callers; it is not the vendor's library. The application: documents, colour and
// range factories, unit conversion, palettes, installed fonts and plain state (Optimization, EventsEnabled).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public interface IVGApplication
    {
        Document ActiveDocument { get; }
        ShapeRange ActiveSelectionRange { get; }
        Documents Documents { get; }
        bool Optimization { get; set; }
        bool EventsEnabled { get; set; }
        double ConvertUnits(double Value, cdrUnit FromUnit, cdrUnit ToUnit);
    }

    public class Application : ComObject, IVGApplication
    {
        internal readonly List<Document> documents = new List<Document>();
        Document active;

        public Application() { Documents = new Documents(this); Palettes = new Palettes(this); FontList = new FontList(); AppWindow = new AppWindow(); }

        public string Version => VersionMajor + "." + VersionMinor;
        /// <summary>
        /// Fixed at 25 in this stub; the real application reports the major version of the running
        /// CorelDRAW.
        /// </summary>
        public int VersionMajor => 25;
        public int VersionMinor => 0;
        public bool Optimization { get; set; }
        public bool EventsEnabled { get; set; } = true;
        public Documents Documents { get; }
        public Palettes Palettes { get; }
        public FontList FontList { get; }
        public AppWindow AppWindow { get; }
        /// <summary>Redraw requests: counted (there is no screen).</summary>
        internal int Redraws { get; private set; }
        /// <summary>
        /// This stub only counts the call, whereas CorelDRAW repaints its window on Refresh and
        /// RedrawScreen.
        /// </summary>
        public void Refresh() => Redraws++;
        public void RedrawScreen() => Redraws++;
        public CorelScript CorelScript => new CorelScript(this);

        public Document ActiveDocument => active != null && documents.Contains(active) ? active : documents.LastOrDefault();
        public Page ActivePage => ActiveDocument?.ActivePage;
        public Layer ActiveLayer => ActiveDocument?.ActiveLayer;
        public ShapeRange ActiveSelectionRange => ActiveDocument?.SelectionRange ?? new ShapeRange(this);
        public Shape ActiveShape => ActiveDocument?.ActiveShape;

        internal void SetActive(Document document) { active = document; }
        internal void Remove(Document document) { documents.Remove(document); if (active == document) active = documents.LastOrDefault(); }

        public Document CreateDocument()
        {
            var document = new Document(this);
            documents.Add(document); active = document;
            return document;
        }

        public double ConvertUnits(double Value, cdrUnit FromUnit, cdrUnit ToUnit) => Value * Document.MillimetresPer(FromUnit) / Document.MillimetresPer(ToUnit);

        public ShapeRange CreateShapeRange() => new ShapeRange(this);
        public Curve CreateCurve(Document Document) => new Curve(Document, null);
        public NodeRange CreateNodeRange() => new NodeRange();
        public Rect CreateRect(double x = 0, double y = 0, double Width = 0, double Height = 0) => new Rect { x = x, y = y, Width = Width, Height = Height };
        public Color CreateCMYKColor(int C, int M, int Y, int K) { var c = new Color(); c.CMYKAssign(C, M, Y, K); return c; }
        public Color CreateRGBColor(int R, int G, int B) { var c = new Color(); c.RGBAssign(R, G, B); return c; }
        public Color CreateGrayColor(int GrayValue) { var c = new Color(); c.GrayAssign(GrayValue); return c; }
        public Color CreateColor(string ColorString = "") { var c = new Color(); if (!string.IsNullOrEmpty(ColorString)) c.StringAssign(ColorString); return c; }
        public OutlineStyle CreateOutlineStyle(int DashDotCount, ref object[] DashDotLengths) => new OutlineStyle(DashDotCount, DashDotLengths);
        public StructImportOptions CreateStructImportOptions() => new StructImportOptions();
        public StructExportOptions CreateStructExportOptions() => new StructExportOptions();
        public StructPaletteOptions CreateStructPaletteOptions() => new StructPaletteOptions();
        public StructSaveAsOptions CreateStructSaveAsOptions() => new StructSaveAsOptions();
    }

    public class Documents : ComObject, IEnumerable
    {
        readonly Application app;
        internal Documents(Application app) { this.app = app; }
        public int Count => app.documents.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Document this[int Index] => Item(Index);
        public Document Item(int Index) => At(app.documents, Index);
        public IEnumerator GetEnumerator() => app.documents.ToList().GetEnumerator();
    }

    /// <summary>The main window; the program that shows the add-in sets its handle.</summary>
    public class AppWindow : ComObject
    {
        public int Handle { get; set; }
    }

    /// <summary>Script bridge; the stand-in has no script engine.</summary>
    public class CorelScript : ComObject
    {
        readonly Application app;
        internal CorelScript(Application app) { this.app = app; }
        public void RedrawScreen() => app.RedrawScreen();
    }

    public class FontList : ComObject, IEnumerable
    {
        List<string> names;
        List<string> Names => names ?? (names = new System.Drawing.Text.InstalledFontCollection().Families.Select(f => f.Name).ToList());
        public int Count => Names.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public string this[int Index] => At(Names, Index);
        public string Item(int Index) => At(Names, Index);
        public IEnumerator GetEnumerator() => Names.GetEnumerator();
    }

    public class Rect : ComObject
    {
        public double x { get; set; }
        public double y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class StructImportOptions : ComObject { }
    public class StructPaletteOptions : ComObject { }
    public class StructSaveAsOptions : ComObject
    {
        public bool EmbedICCProfile { get; set; }
        public cdrExportRange Range { get; set; } = cdrExportRange.cdrCurrentPage;
    }
    public class StructExportOptions : ComObject
    {
        public cdrAntiAliasingType AntiAliasingType { get; set; } = cdrAntiAliasingType.cdrNormalAntiAliasing;
        public Rect ExportArea { get; set; }
        public cdrImageType ImageType { get; set; } = cdrImageType.cdrRGBColorImage;
        public bool MaintainAspect { get; set; } = true;
        public bool Overwrite { get; set; }
        public int SizeX { get; set; }
        public int SizeY { get; set; }
        public int ResolutionX { get; set; } = 96;
        public int ResolutionY { get; set; } = 96;
        public bool Transparent { get; set; }
    }

    public class ColorContext : ComObject
    {
        public ColorProfile RGBColorProfile { get; } = new ColorProfile("sRGB IEC61966-2.1");
        public ColorProfile CMYKColorProfile { get; } = new ColorProfile("U.S. Web Coated (SWOP) v2");
        public ColorProfile GrayscaleColorProfile { get; } = new ColorProfile("Dot Gain 20%");
        public int RenderingIntent { get; set; }
        public int BlendingColorModel { get; set; }
    }

    public class ColorProfile : ComObject
    {
        internal ColorProfile(string id) { ID = id; }
        public string ID { get; }
    }

    // Named only by unused aliases (003 CorelHost.Preview3D.cs).
    public class Spot : ComObject { }
    public class Frame : ComObject { }
    public class Font : ComObject { }
}
