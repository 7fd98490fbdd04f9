/*
 * Runs the spot-outline and node-optimizer services against an in-process Application object
 * model. Each test builds shapes, makes them the current selection, calls a service, then checks
 * the resulting shapes and that a single Undo restores the originals. Select is the shared setup
 * step, because every service reads the document's current selection rather than taking shapes as
 * arguments. Square supplies a fixed eight-node closed path for node removal and symbol reuse. The
 * node optimizer is always driven as Capture, an optional Recalculate, then Apply, with the
 * snapshot carried from one call to the next.
 */
using System;
using System.Linq;
using System.Threading;
using CdrSpotOutline.Nodes;
using Corel.Interop.VGCore;
using Xunit;

namespace CdrSpotOutline.Tests
{
    /// <summary>刀线专色 (SpotOutlineService) and 节点优化 (NodeOptimizerService) on the host stand-in.</summary>
    public class ToolsTests
    {
        /// <summary>
        /// Adds the shapes in the order given and calls CreateSelection, so the range becomes the
        /// selection the services read. The range is returned so callers can act on it, for example
        /// by grouping it.
        /// </summary>
        static ShapeRange Select(Application app, params Shape[] shapes)
        {
            var range = app.CreateShapeRange();
            foreach (var shape in shapes) range.Add(shape);
            range.CreateSelection();
            return range;
        }

        [Fact]
        public void SpotOutlineTurnsSelectedShapesIntoCutContourCurvesInOneUndoStep()
        {
            var app = new Application(); var doc = app.CreateDocument(); var layer = doc.ActiveLayer;
            var box = layer.CreateRectangle2(10, 10, 50, 30); box.Fill.ApplyUniformFill(app.CreateCMYKColor(0, 0, 100, 0));
            // The line and ellipse are grouped, so the service has to reach shapes nested inside a
            // group rather than only top-level ones.
            var group = Select(app, layer.CreateCurveSegment(0, 0, 20, 20), layer.CreateEllipse2(80, 80, 10)).Group();
            var locked = layer.CreateRectangle2(100, 10, 20, 20); locked.Locked = true;
            Select(app, box, group, locked);

            var result = SpotOutlineService.Apply(app, new Settings());

            // The three conversions are the box plus the two grouped children, not the group
            // itself. The locked rectangle is the single skip.
            Assert.Equal(3, result.Converted);
            Assert.Equal(1, result.Skipped);
            // Only the box and the group's children are checked, because the group container
            // itself is not expected to become a curve.
            foreach (Shape shape in new[] { box }.Concat(group.Shapes.Cast<Shape>()))
            {
                Assert.Equal(cdrShapeType.cdrCurveShape, shape.Type);
                Assert.True(shape.Outline.Color.IsSpot);
                Assert.Equal("CutContour", shape.Outline.Color.SpotColorName);
                Assert.Equal(0.1, shape.Outline.Width, 6);
                Assert.Equal(cdrFillType.cdrNoFill, shape.Fill.Type);
                Assert.True(shape.OverprintOutline);
            }
            // The locked rectangle keeps its original type, which shows that skipped shapes are
            // left untouched.
            Assert.Equal(cdrShapeType.cdrRectangleShape, locked.Type);
            // Undo(1) reverts both the shape type and the fill, which shows every change ran
            // inside one command group.
            doc.Undo(1);
            Assert.Equal(cdrShapeType.cdrRectangleShape, box.Type);
            Assert.Equal(cdrFillType.cdrUniformFill, box.Fill.Type);
        }

        [Fact]
        public void SpotOutlineRefusesWithoutDocumentOrSelection()
        {
            var app = new Application();
            // With no document open, the message must ask for a document. After a rectangle is
            // created but never selected, it must instead ask for a selection.
            Assert.Contains("打开文档", Assert.Throws<InvalidOperationException>(() => SpotOutlineService.Apply(app, new Settings())).Message);
            app.CreateDocument().ActiveLayer.CreateRectangle2(0, 0, 10, 10);
            Assert.Contains("选中", Assert.Throws<InvalidOperationException>(() => SpotOutlineService.Apply(app, new Settings())).Message);
        }

        /// <summary>The host hands back a colour that is no longer the spot once it sits on the outline.</summary>
        public sealed class DriftingHost : Application { public new Color CreateColor(string ColorString = "") => new DriftingColor(); }
        /// <summary>
        /// GetCopy returns a CMYK process colour instead of the spot colour, so the colour read
        /// back after applying no longer passes the spot check.
        /// </summary>
        public sealed class DriftingColor : Color { public new Color GetCopy() => new Application().CreateCMYKColor(0, 100, 0, 0); }

        [Fact]
        public void SpotOutlineFailureInsideTheCommandGroupIsUndone()
        {
            var app = new DriftingHost(); var doc = app.CreateDocument();
            var box = doc.ActiveLayer.CreateRectangle2(10, 10, 50, 30); box.Fill.ApplyUniformFill(app.CreateCMYKColor(0, 0, 100, 0));
            Select(app, box);
            // Because the read-back colour fails verification, Apply throws, and the message must
            // report that check failing.
            var error = Assert.Throws<InvalidOperationException>(() => SpotOutlineService.Apply(app, new Settings()));
            Assert.Contains("校验失败", error.Message);
            // The shape is still a rectangle with its uniform fill, which shows the half-done
            // conversion was rolled back rather than left applied.
            Assert.Equal(cdrShapeType.cdrRectangleShape, box.Type);
            Assert.Equal(cdrFillType.cdrUniformFill, box.Fill.Type);
        }

        /// <summary>A closed square drawn with a node in the middle of each side.</summary>
        static Shape Square(Application app, Document doc, double x, double y)
        {
            var curve = app.CreateCurve(doc);
            var path = curve.CreateSubPath(x, y);
            // Starting from (x, y), seven segments trace a 20 by 20 square with a node at each
            // corner and at each side's midpoint. Closing the path adds the final side back to the
            // start, giving 8 nodes.
            foreach (var (dx, dy) in new[] { (10, 0), (20, 0), (20, 10), (20, 20), (10, 20), (0, 20), (0, 10) }) path.AppendLineSegment(x + dx, y + dy);
            path.Closed = true;
            return doc.ActiveLayer.CreateCurve(curve);
        }

        [Fact]
        public void NodeOptimizerRemovesNodesWithinTheToleranceInOneUndoStep()
        {
            var app = new Application(); var doc = app.CreateDocument();
            var square = Square(app, doc, 10, 10);
            Select(app, square);

            // The four mid-side nodes lie on straight lines between corners, so removing them
            // leaves the outline unchanged: 8 nodes before, 4 after.
            var snapshot = NodeOptimizerService.Capture(app, 0.02, false, CancellationToken.None, null);
            Assert.Equal(8, snapshot.Before);
            Assert.Equal(4, snapshot.After);
            // Recalculate updates the same snapshot before Apply. Only the final applied result is
            // asserted.
            NodeOptimizerService.Recalculate(snapshot, 0.02, true, CancellationToken.None);
            NodeOptimizerService.Apply(app, snapshot, CancellationToken.None, null);

            Assert.Equal(4, square.Curve.Nodes.Count);
            // The width staying at 20 shows the corners were kept, so the geometry did not shrink.
            Assert.Equal(20, square.SizeWidth, 6);
            // Undo brings back all eight nodes, confirming the optimization was a single undo
            // step.
            doc.Undo(1);
            Assert.Equal(8, square.Curve.Nodes.Count);
        }

        [Fact]
        public void NodeOptimizerSymbolModeReplacesRepeatedShapesBySymbolInstances()
        {
            var app = new Application(); var doc = app.CreateDocument();
            var first = Square(app, doc, 10, 10); var second = Square(app, doc, 50, 10);
            Select(app, first, second);

            var snapshot = NodeOptimizerService.Capture(app, 0.02, false, CancellationToken.None, null, NodeOptimizationMode.Symbols);
            // The two squares are identical apart from position, so they share one symbol
            // definition and produce two instances.
            Assert.Equal(1, snapshot.Reuse.DefinitionCount);
            Assert.Equal(2, snapshot.Reuse.Instances);
            NodeOptimizerService.Apply(app, snapshot, CancellationToken.None, null);

            var shapes = doc.ActiveLayer.Shapes.Cast<Shape>().ToList();
            Assert.Equal(2, shapes.Count);
            Assert.All(shapes, s => Assert.Equal(cdrShapeType.cdrSymbolShape, s.Type));
            // Each instance keeps its square's left edge (10 and 50). Values are rounded to 6
            // places so floating-point noise cannot break the comparison.
            Assert.Equal(new[] { 10.0, 50.0 }, shapes.Select(s => Math.Round(s.LeftX, 6)).OrderBy(x => x));
        }

        [Fact]
        public void NodeOptimizerRefusesWithoutDocumentOrSelectionAndAfterTheSelectionChanged()
        {
            var app = new Application();
            // With no document at all, Capture throws before anything else is checked.
            Assert.Throws<InvalidOperationException>(() => NodeOptimizerService.Capture(app, 0.02, false, CancellationToken.None, null));
            var doc = app.CreateDocument();
            var square = Square(app, doc, 10, 10);
            Assert.Contains("先选择", Assert.Throws<InvalidOperationException>(() => NodeOptimizerService.Capture(app, 0.02, false, CancellationToken.None, null)).Message);
            Select(app, square);
            var snapshot = NodeOptimizerService.Capture(app, 0.02, false, CancellationToken.None, null);
            // Changing the selection after Capture makes Apply refuse. The assertion after it
            // confirms the captured square was left with its 8 nodes.
            Select(app, square, Square(app, doc, 50, 10));
            Assert.Contains("选区已变化", Assert.Throws<InvalidOperationException>(() => NodeOptimizerService.Apply(app, snapshot, CancellationToken.None, null)).Message);
            Assert.Equal(8, square.Curve.Nodes.Count);
        }
    }
}
