/*
 * Checks that a selected dieline gets corner marks, a crease guide and patches as one group on a
 * layer of its own. A second run must replace that group in a single undoable step. Another test
 * checks the refusals when there is no document, no selection, or a selection spanning two pages,
 * and that a refusal leaves no mark layer behind.
 */
using System;
using System.Linq;
using Corel.Interop.VGCore;
using Xunit;

namespace CdrSpotOutline.Tests
{
    /// <summary>角线: PrintMarkService.Apply on the host stand-in.</summary>
    public class PrintMarkTests
    {
        /// <summary>A 200 × 100 mm dieline with a horizontal centre crease, selected.</summary>
        static Document Dieline(Application app)
        {
            var doc = app.CreateDocument(); var layer = doc.ActiveLayer;
            var range = app.CreateShapeRange();
            // The outline runs from (20, 20) and is 200 × 100. The crease crosses at y 70, its
            // middle height.
            range.Add(layer.CreateRectangle2(20, 20, 200, 100));
            range.Add(layer.CreateCurveSegment(20, 70, 220, 70));
            range.CreateSelection();
            return doc;
        }

        /// <summary>
        /// Find must return the layer, so this only works after an Apply has run.
        /// </summary>
        static Shape[] Outputs(Document doc) => doc.ActivePage.Layers.Find(PrintMarkService.LayerName).Shapes.Cast<Shape>().ToArray();

        [Fact]
        public void AddsCropMarksGuidesAndPatchesAroundTheDielineAndUpdatesThemOnTheSecondRun()
        {
            var app = new Application(); var doc = Dieline(app);

            var first = PrintMarkService.Apply(app);

            Assert.False(first.Updated);
            Assert.Equal(16, first.CornerLines);
            Assert.Equal(1, first.Guides);
            Assert.True(first.Patches > 40);
            Assert.Equal(212, first.WidthMm, 6);
            Assert.Equal(120, first.HeightMm, 6);
            var group = Assert.Single(Outputs(doc));
            Assert.Equal(cdrShapeType.cdrGroupShape, group.Type);
            Assert.Equal(1 + first.CornerLines + first.Guides + first.Patches, group.Shapes.Count);
            // The group records its own StaticID under InstanceKey. After the second run, Updated
            // is true and a new group replaces this one.
            Assert.Equal(group.StaticID.ToString(), group.Properties[PrintMarkService.InstanceKey, 0]);
            // The left edge at 14 is 6 outside the dieline's 20, and the top at 126 is 6 above the
            // dieline's top at 120.
            Assert.Equal(14, group.LeftX, 6);
            Assert.Equal(126, group.TopY, 6);
            var guide = group.Shapes.Cast<Shape>().Single(s => s.Name.StartsWith("obvelor:dieline-guide:"));
            Assert.Equal(70, guide.TopY, 6);
            // The two dieline shapes stay selected after the marks are added.
            Assert.Equal(2, app.ActiveSelectionRange.Count);

            var second = PrintMarkService.Apply(app);

            Assert.True(second.Updated);
            Assert.Equal(first.Patches, second.Patches);
            Assert.NotEqual(group.StaticID, Assert.Single(Outputs(doc)).StaticID);
            // A single undo brings back the first group with its StaticID.
            doc.Undo(1);
            Assert.Equal(group.StaticID, Assert.Single(Outputs(doc)).StaticID);
        }

        [Fact]
        public void RefusesWithoutDocumentSelectionOrWithShapesOnTwoPages()
        {
            var app = new Application();
            Assert.Contains("打开文档", Assert.Throws<InvalidOperationException>(() => PrintMarkService.Apply(app)).Message);
            var doc = app.CreateDocument();
            var box = doc.ActiveLayer.CreateRectangle2(20, 20, 100, 50);
            Assert.Contains("选中", Assert.Throws<InvalidOperationException>(() => PrintMarkService.Apply(app)).Message);
            // Draws on a newly inserted page, so the selection spans two pages.
            var other = doc.InsertPagesEx(1, false, 1, 210, 297).ActiveLayer.CreateRectangle2(20, 20, 100, 50);
            var range = app.CreateShapeRange(); range.Add(box); range.Add(other); range.CreateSelection();
            Assert.Contains("同一页面", Assert.Throws<InvalidOperationException>(() => PrintMarkService.Apply(app)).Message);
            // The refusal leaves the inserted page without a print-mark layer.
            Assert.Null(doc.Pages[1].Layers.Find(PrintMarkService.LayerName));
        }
    }
}
