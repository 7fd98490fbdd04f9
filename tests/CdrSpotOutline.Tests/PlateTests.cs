using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Corel.Interop.VGCore;
using Xunit;
using HostColor = Corel.Interop.VGCore.Color;

namespace CdrSpotOutline.Tests
{
    /// <summary>
    /// 分版 on the host stand-in. Commands that do not capture run through
    /// PlateWorkspaceSession.WorkbenchCommand the way PlateWorkbenchWindow.Execute calls it. Capture
    /// binds document events through ComEventsHelper, which Mono does not implement, so the capture,
    /// generate and undo chain is run beneath the session: PlateRaster.CaptureMetadata (what Capture
    /// reads), PlateGenerationRequest.Parse/Create → PlateService.Generate (what Generate runs), and
    /// Document.Undo(1) (what "undo" sends).
    /// </summary>
    public sealed class PlateTests : IDisposable
    {
        readonly Application app = new Application();
        readonly Document document;
        readonly Layer layer;
        readonly Shape red, red2, blue;
        readonly PlateWorkspaceSession session;
        readonly string png = Path.Combine(Path.GetTempPath(), "plate-test-" + Guid.NewGuid().ToString("N") + ".png");

        public PlateTests()
        {
            document = app.CreateDocument();
            layer = document.ActiveLayer;
            red = Rectangle(20, 200, 40, 30, app.CreateRGBColor(255, 0, 0));
            red2 = Rectangle(120, 200, 30, 30, app.CreateRGBColor(255, 0, 0));
            blue = Rectangle(20, 100, 40, 30, app.CreateRGBColor(0, 0, 255));
            session = new PlateWorkspaceSession(app);
        }

        public void Dispose()
        {
            session.Dispose();
            try { File.Delete(png); } catch (IOException) { }
        }

        Shape Rectangle(double x, double y, double w, double h, HostColor color)
        {
            Shape shape = layer.CreateRectangle2(x, y, w, h);
            shape.Fill.ApplyUniformFill(color);
            return shape;
        }

        // A 20 × 10 px picture, opaque on its left half and clear on the right.
        Shape Bitmap()
        {
            using (var image = new Bitmap(20, 10, PixelFormat.Format32bppArgb))
            {
                for (int x = 0; x < 10; x++) for (int y = 0; y < 10; y++) image.SetPixel(x, y, System.Drawing.Color.FromArgb(255, 40, 160, 40));
                image.SetResolution(254, 254);
                image.Save(png, ImageFormat.Png);
            }
            layer.Import(png);
            return app.ActiveSelectionRange[1];
        }

        static Dictionary<string, object> Args(params object[] pairs)
        {
            var args = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) args[(string)pairs[i]] = pairs[i + 1];
            return args;
        }

        static Dictionary<string, object> Request(string write, double offset = 0)
            => Args("ink", 80, "minimum", 0, "bitmapMode", 0, "gradientMode", 0, "offset", offset, "write", write);

        static void Select(params Shape[] shapes)
        {
            shapes[0].CreateSelection();
            foreach (Shape shape in shapes.Skip(1)) shape.AddToSelection();
        }

        // What Generate in the session builds from the page's arguments, on the capture "read" makes.
        string Generate(string category, string write, Action<PlateSettings> adjust = null, PlateRaster raster = null, double offset = 0)
        {
            PlateSettings settings = PlateGenerationRequest.Parse(Request(write, offset)).Create(category, true);
            settings.Raster = raster ?? PlateRaster.CaptureMetadata(app);
            adjust?.Invoke(settings);
            return PlateService.Generate(app, settings);
        }

        Page Plate(string name) => document.Pages.Cast<Page>().SingleOrDefault(p => p.Name == name);

        static List<Shape> Leaves(Page page)
        {
            var result = new List<Shape>();
            Action<Shape> visit = null;
            visit = s => { if (s.Type == cdrShapeType.cdrGroupShape) foreach (Shape c in s.Shapes) visit(c); else result.Add(s); };
            foreach (Shape s in page.Shapes) visit(s);
            return result;
        }

        [Fact]
        public void ReadCapturesTheSelectionAndItsKinds()
        {
            Shape bitmap = Bitmap();
            Select(red, bitmap);
            var state = session.WorkbenchState();
            Assert.True((bool)state["canRead"]);
            Assert.True((bool)state["bitmap"]);

            PlateRaster raster = PlateRaster.CaptureMetadata(app);
            Assert.Equal(2, ((dynamic)raster.Selection).Count);
            Assert.Equal(PlateSelectionKinds.Vector | PlateSelectionKinds.Bitmap, PlateSelection.Kinds(raster.Selection));
            // The captured range is a copy: a later selection does not change it.
            blue.CreateSelection();
            Assert.Equal(2, ((dynamic)raster.Selection).Count);
        }

        [Fact]
        public void WhiteInkPlateHoldsMagentaCopiesOfTheVectors()
        {
            Select(red, blue);
            string result = Generate("垫白", "update");

            Assert.StartsWith("已生成到 白墨页 · 垫白 M80", result);
            Page white = Plate("白墨");
            List<Shape> copies = Leaves(white);
            Assert.Equal(2, copies.Count);
            foreach (Shape copy in copies)
            {
                HostColor ink = copy.Fill.UniformColor;
                Assert.Equal(new[] { 0, 80, 0, 0 }, new[] { ink.CMYKCyan, ink.CMYKMagenta, ink.CMYKYellow, ink.CMYKBlack });
            }
            // Each copy is linked to its source, so a later update finds it.
            Assert.Equal(new[] { red.StaticID + "/all", blue.StaticID + "/all" }.OrderBy(k => k),
                copies.Select(c => (string)c.Properties["CdrSpotOutline.Source.1", 0]).OrderBy(k => k));
            // The source is left as it was, still selected on its page.
            Assert.Equal(cdrColorType.cdrColorRGB, red.Fill.UniformColor.Type);
            Assert.Same(red.Page, document.ActivePage);
            Assert.Equal(2, app.ActiveSelectionRange.Count);
        }

        // Shapes with a fill and no outline take the ink in one call on the whole range.
        [Fact]
        public void WhiteInkPlateOfFillOnlyShapes()
        {
            red.Outline.SetNoOutline();
            red.CreateSelection();
            Generate("垫白", "update");

            HostColor ink = Leaves(Plate("白墨")).Single().Fill.UniformColor;
            Assert.Equal(new[] { 0, 80, 0, 0 }, new[] { ink.CMYKCyan, ink.CMYKMagenta, ink.CMYKYellow, ink.CMYKBlack });
        }

        // The white ink of a picture follows its alpha: the opaque left half only.
        [Fact]
        public void WhiteInkPlateOfABitmapCoversItsOpaquePart()
        {
            Shape bitmap = Bitmap();
            bitmap.CreateSelection();
            Generate("垫白", "update");

            Shape plate = Leaves(Plate("白墨")).Single();
            Assert.Equal(bitmap.LeftX, plate.LeftX, 3);
            Assert.Equal(bitmap.SizeWidth, plate.SizeWidth, 3);
            byte[] alpha = NativeBitmapMask.ReadAlpha(((dynamic)plate).Bitmap.ImageAlpha.GetCopy());
            Assert.Equal(Enumerable.Range(0, 200).Select(i => (byte)(i % 20 < 10 ? 255 : 0)), alpha);
        }

        [Fact]
        public void VarnishPlateOfCurvesAndABitmapHoldsCmykCopiesAndACmykTiff()
        {
            Shape bitmap = Bitmap();
            Select(red, bitmap);
            Generate("光油", "update");

            List<Shape> plate = Leaves(Plate("纳米油"));
            Assert.Equal(2, plate.Count);
            Shape copy = plate.Single(s => s.Type != cdrShapeType.cdrBitmapShape);
            // 光油 is the knockout varnish: the copies carry a CMYK colour with no cyan.
            Assert.Equal(cdrColorType.cdrColorCMYK, copy.Fill.UniformColor.Type);
            Assert.Equal(0, copy.Fill.UniformColor.CMYKCyan);
            Shape imported = plate.Single(s => s.Type == cdrShapeType.cdrBitmapShape);
            Assert.Equal(cdrShapeType.cdrBitmapShape, imported.Type);
            Assert.Equal(cdrImageType.cdrCMYKColorImage, (cdrImageType)(int)((dynamic)imported).Bitmap.Mode);
            Assert.Equal(bitmap.LeftX, imported.LeftX, 3);
            Assert.Equal(bitmap.SizeWidth, imported.SizeWidth, 3);
        }

        // The workbench sends the keep-transparency mode; a white edge on a plain bitmap must pass.
        [Fact]
        public void WhiteEdgeOffsetAcceptsAPlainBitmap()
        {
            Shape bitmap = Bitmap();
            PlateSettings white = PlateGenerationRequest.Parse(Request("update", 0.5)).Create("垫白", true);
            int vectors = 0, bitmaps = 0;
            Assert.True(PlateObjects.Validate(bitmap, white, ref vectors, ref bitmaps));
            Assert.Equal(1, bitmaps);

            bitmap.Rotate(30);
            var error = Assert.Throws<InvalidOperationException>(() => PlateObjects.Validate(bitmap, white, ref vectors, ref bitmaps));
            Assert.Equal("旋转、裁剪或带对象透明效果的图片请使用 0 mm 边缘调整。", error.Message);
        }

        [Fact]
        public void UpdateReplacesTheSameSourceAppendAddsAndReplaceRebuildsTheCategory()
        {
            Select(red, blue);
            Generate("垫白", "update");
            Generate("垫白", "update");
            Assert.Equal(2, Leaves(Plate("白墨")).Count);

            Generate("垫白", "append");
            Assert.Equal(4, Leaves(Plate("白墨")).Count);

            // Replace takes every earlier 垫白 output on the page, also those of other sources.
            red.CreateSelection();
            Generate("垫白", "replace");
            Assert.Single(Leaves(Plate("白墨")));
        }

        [Fact]
        public void UndoTakesTheLastGenerationBack()
        {
            Select(red, blue);
            Generate("垫白", "update");
            Assert.Equal(2, document.Pages.Count);

            document.Undo(1);
            Assert.Equal(1, document.Pages.Count);
            Assert.Null(Plate("白墨"));
        }

        [Fact]
        public void SameSelectsTheCurvesOfTheSameColour()
        {
            red.CreateSelection();
            Assert.True((bool)session.WorkbenchState()["canSame"]);
            session.WorkbenchCommand("same", Args());

            Assert.Equal(new[] { red.StaticID, red2.StaticID }, app.ActiveSelectionRange.Cast<Shape>().Select(s => s.StaticID).OrderBy(i => i));
            Assert.Equal("已选择当前页 2 条同色曲线。", session.WorkbenchState()["status"]);
        }

        // A click inside a red rectangle with a black outline picks red, as Pick in the session does.
        [Fact]
        public void ColourPickInsideAShapeMarksItsFillColour()
        {
            Select(red, red2, blue);
            var picker = new PlatePreviewPicker(PlateRaster.CaptureMetadata(app).Selection);
            picker.Pick(red.CenterX, red.CenterY, out _, out PlateColorSample sample);

            Assert.True((bool)((dynamic)sample.Color).IsSame(red.Fill.UniformColor));
            Assert.Equal(2, picker.MatchingBounds(sample).Count);
        }

        // The session reads the tree late-bound, which makes Mono load the session's WPF members,
        // so the tree is read here the way ReadTree reads it.
        [Fact]
        public void LayersAndTreeListAndSelect()
        {
            var tree = new PlateObjectTree();
            tree.Read(document, document.ActivePage, document.ActiveLayer);
            var first = (Dictionary<string, object>)tree.Layers.Single();
            Assert.Equal(3, first["count"]);
            // The active layer opens by itself and lists its shapes, front first.
            var children = (List<object>)first["children"];
            Assert.Equal(new[] { "s:" + blue.StaticID, "s:" + red2.StaticID, "s:" + red.StaticID },
                children.Select(c => (string)((Dictionary<string, object>)c)["id"]));

            PlateBitmapSelection picked = tree.Select("s:" + red2.StaticID);
            Assert.Same(red2, picked.Shape);
            Assert.Equal(PlateSelectionKinds.Vector, picked.Kinds);

            tree.Expand((string)first["id"], false);
            Assert.False((bool)first["expanded"]);
            // A locked shape is refused.
            red.Locked = true;
            Assert.Throws<InvalidOperationException>(() => tree.Select("s:" + red.StaticID));
        }

        [Fact]
        public void NothingCapturedRefusesPlateCommands()
        {
            var page = Assert.Throws<InvalidOperationException>(() => session.WorkbenchCommand("page", Args("index", 1)));
            Assert.Equal("请先读取原稿选区。", page.Message);
            Assert.Throws<InvalidOperationException>(() => session.WorkbenchCommand("undo", Args()));

            // Nothing selected: generate is refused before anything runs.
            document.ClearSelection();
            var generate = Assert.Throws<InvalidOperationException>(() => session.WorkbenchCommand("generate", Args("category", "垫白", "ink", 100, "minimum", 0, "bitmapMode", 0, "gradientMode", 0, "offset", 0, "write", "update")));
            Assert.Equal("请在原稿页选择对象，或重新读取选区。", generate.Message);
            Assert.Equal(1, document.Pages.Count);
        }

        // Mono has no ComEventsHelper.Combine, so the capture guard throws: the read fails and holds nothing.
        [Fact]
        public void FailedReadLeavesNoCapture()
        {
            red.CreateSelection();
            var error = Assert.Throws<InvalidOperationException>(() => session.WorkbenchCommand("read", Args()));
            Assert.Equal("无法监听原稿变化，请重新打开分版窗口后读取选区。", error.Message);
            Assert.False((bool)session.WorkbenchState()["captured"]);
        }

        [Fact]
        public void SourceChangedSinceCaptureIsRefused()
        {
            Select(red, blue);
            PlateRaster raster = PlateRaster.CaptureMetadata(app);
            red.OrderToFront();

            var error = Assert.Throws<InvalidOperationException>(() => Generate("垫白", "update", null, raster));
            Assert.Equal("原稿图层或群组顺序已变化，请重新读取选区后生成。", error.Message);
            Assert.Equal(1, document.Pages.Count);
        }

        [Fact]
        public void CancelledGenerationLeavesTheDocumentAsItWas()
        {
            Select(red, blue);
            Generate("垫白", "update");
            int before = Leaves(Plate("白墨")).Count;

            // Cancelled once the plate page is being written.
            var error = Assert.Throws<OperationCanceledException>(() => Generate("光油", "update", s =>
                s.IsCancellationRequested = () => Plate("纳米油") != null));
            Assert.Equal("已取消本次生成，原稿和已有版保留。", error.Message);
            Assert.Null(Plate("纳米油"));
            Assert.Equal(before, Leaves(Plate("白墨")).Count);
            Assert.Equal(2, document.Pages.Count);
        }
    }
}
