/*
 * Replaces repeated curve pieces in the current selection with instances of one symbol master, as
 * a single command group. Apply first checks that the document, page, selection and each curve
 * still match an earlier NodeSnapshot. It then breaks apart compound curves whose pieces are
 * reused, and matches each child path to its planned piece. For each reuse group with more than
 * one piece, the master is converted to a symbol, and every other piece gets an instance placed by
 * the master's matrix plus the offset between first points. If the document was changed before a
 * failure, the group is undone and the restore is verified; host settings are always put back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace CdrSpotOutline.Nodes
{
    /// <summary>
    /// Stateless helpers; all state lives in the snapshot passed to Apply and in the live document.
    /// </summary>
    internal static class NodeOptimizerSymbolService
    {
        /// <summary>
        /// Returns the six GetMatrix components in order a..f; Apply uses this to copy the master's
        /// placement onto instances and to verify them.
        /// </summary>
        internal static double[] Matrix(Corel.Interop.VGCore.Shape shape)
        {
            double a, b, c, d, e, f;
            shape.GetMatrix(out a, out b, out c, out d, out e, out f);
            return new[] { a, b, c, d, e, f };
        }

        /// <summary>
        /// Coarse bucket key from the row count and the first point rounded to 6 places, for
        /// example 3 rows starting at (1.2345678, 2) give "3:1.234568:2". It reads data[0], so data
        /// needs at least one row.
        /// </summary>
        private static string Key(double[][] data)
        {
            return data.Length + ":" + Math.Round(data[0][0], 6).ToString("R", CultureInfo.InvariantCulture) + ":" + Math.Round(data[0][1], 6).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Expects the snapshot to have been built from the same document, page and selection that
        /// are active now; otherwise it throws before touching anything.
        /// </summary>
        internal static void Apply(object application, NodeSnapshot snapshot, CancellationToken token, Action<string> progress)
        {
            var app = application as Corel.Interop.VGCore.Application;
            if (app == null || app.Documents.Count == 0 || app.ActiveDocument != snapshot.Document || app.ActiveDocument.ActivePage.Index != snapshot.Page || !NodeOptimizerService.Selected(app).SequenceEqual(snapshot.Selection))
            {
                throw new InvalidOperationException("文档或选区已变化，请重新读取选区后预览。");
            }
            if (!snapshot.HasChanges) throw new InvalidOperationException("当前选区没有可复用的重复曲线，请调整误差或改用普通曲线减点。");
            var document = snapshot.Document;
            var unit = document.Unit;
            var dirty = document.Dirty;
            var optimize = app.Optimization;
            var events = app.EventsEnabled;
            // Keyed by StaticID; values are swapped for regrouped, converted or instanced shapes
            // as work proceeds, so the final selection points at the live replacements.
            var original = app.ActiveSelectionRange.Cast<Corel.Interop.VGCore.Shape>().ToDictionary(s => s.StaticID);
            var shapeIds = snapshot.Shapes.Select(s => s.Shape.StaticID).ToArray();
            var originalIds = original.Keys.ToArray();
            var symbolNames = new List<string>();
            // The first 10 hex digits of a new GUID make symbol names unique per call; the group
            // counter is appended for each master.
            var marker = "节点优化_" + Guid.NewGuid().ToString("N").Substring(0, 10) + "_";
            var started = false;
            var mutated = false;
            Exception failure = null;
            // Everything below runs inside the NodeHostLock scope, which is disposed even when the
            // final throw happens.
            using (new NodeHostLock(app))
            {
                try
                {
                    // Work happens in millimetres; the saved unit is restored in the innermost
                    // finally.
                    document.Unit = Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
                    var current = new List<Corel.Interop.VGCore.Shape>();
                    // Re-collects editable curves from the live selection into a fresh list, using
                    // a snapshot that carries only the page, so the sorted StaticIDs can be
                    // compared with the ones recorded earlier.
                    NodeOptimizerService.Collect(app.ActiveSelectionRange.Cast<Corel.Interop.VGCore.Shape>(), current, new NodeSnapshot { Page = snapshot.Page }, new HashSet<int>(), token, 0, progress);
                    if (!current.Select(s => s.StaticID).OrderBy(i => i).SequenceEqual(shapeIds.OrderBy(i => i))) throw new InvalidOperationException("群组内容或可编辑状态已变化，请重新读取选区。");
                    for (var i = 0; i < snapshot.Shapes.Count; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        if (progress != null) progress("正在核对选区 " + (i + 1) + " / " + snapshot.Shapes.Count);
                        var node = snapshot.Shapes[i];
                        // Compares the style text, parent group id (0 at top level), z-order,
                        // symbol eligibility and geometry with what the snapshot recorded for this
                        // curve.
                        if (node.Shape.Style.ToString() != node.Style || (node.Shape.ParentGroup == null ? 0 : node.Shape.ParentGroup.StaticID) != node.ParentId || node.Shape.ZOrder != node.Order || NodeOptimizerService.SymbolEligible(node.Shape) != node.SymbolEligible || !NodeOptimizerService.Equal(NodeOptimizerService.Read(node.Shape), node.Plan.Before)) throw new InvalidOperationException("曲线、样式或对象顺序已变化，请重新读取选区后预览。");
                    }
                    token.ThrowIfCancellationRequested();
                    // Begun only after all checks pass; started tells the cleanup whether
                    // EndCommandGroup is needed.
                    document.BeginCommandGroup("矢量符号复用");
                    started = true;
                    app.Optimization = true;
                    app.EventsEnabled = false;
                    // Maps each planned piece to its current live shape: first a child or whole
                    // shape, later the symbol master or instance.
                    var created = new Dictionary<NodeReusePiece, Corel.Interop.VGCore.Shape>();
                    foreach (var group in snapshot.Reuse.Pieces.GroupBy(p => p.Owner))
                    {
                        token.ThrowIfCancellationRequested();
                        var node = snapshot.Shapes[group.Key];
                        // An owner whose pieces all sit in one-piece groups has nothing to reuse
                        // and stays untouched.
                        if (!group.Any(p => p.Group.Pieces.Count > 1)) continue;
                        // A negative Path on the first piece maps straight to the existing shape,
                        // with no break-apart.
                        if (group.First().Path < 0)
                        {
                            created[group.First()] = node.Shape;
                            continue;
                        }
                        if (progress != null) progress("正在整理复合曲线 " + (group.Key + 1) + " / " + snapshot.Shapes.Count);
                        var sourceId = node.Shape.StaticID;
                        var sourceName = node.Shape.Name;
                        // The document changes here, so mutated is set right away and a later
                        // failure triggers the undo path.
                        var children = node.Shape.BreakApartEx();
                        mutated = true;
                        if (children.Count != group.Count()) throw new InvalidOperationException("复合曲线的子路径数量核验未通过。");
                        var remaining = group.ToList();
                        // Pieces are bucketed by Key so each child only scans pieces with the same
                        // row count and first point. If a key is absent, the whole remaining list
                        // is searched; if present but nothing matches, the check fails.
                        var lookup = remaining.GroupBy(p => Key(p.Before)).ToDictionary(g => g.Key, g => g.ToList());
                        var childIndex = 0;
                        foreach (Corel.Interop.VGCore.Shape child in children)
                        {
                            token.ThrowIfCancellationRequested();
                            childIndex++;
                            if (childIndex % 100 == 0 && progress != null) progress("正在核对子路径 " + childIndex + " / " + children.Count);
                            var data = NodeOptimizerService.Read(child);
                            List<NodeReusePiece> candidates;
                            lookup.TryGetValue(Key(data), out candidates);
                            // Skipping pieces already in created keeps two identical children from
                            // claiming the same piece.
                            var piece = (candidates ?? remaining).FirstOrDefault(p => !created.ContainsKey(p) && NodeOptimizerReuse.SameGeometry(data, p.Before));
                            if (piece == null || child.Style.ToString() != node.Style) throw new InvalidOperationException("子路径的轮廓或样式核验未通过。");
                            created[piece] = child;
                        }
                        // Children are regrouped under the compound's old name, and that group
                        // must stay under the recorded parent.
                        var regrouped = children.Group();
                        regrouped.Name = sourceName;
                        if ((regrouped.ParentGroup == null ? 0 : regrouped.ParentGroup.StaticID) != node.ParentId) throw new InvalidOperationException("子路径群组的位置核验未通过。");
                        if (original.ContainsKey(sourceId)) original[sourceId] = regrouped;
                    }
                    var replaced = app.CreateShapeRange();
                    var reused = 0;
                    foreach (var reuse in snapshot.Reuse.Groups.Where(g => g.Pieces.Count > 1))
                    {
                        token.ThrowIfCancellationRequested();
                        reused++;
                        if (progress != null) progress("正在创建符号母版 " + reused + " / " + snapshot.Reuse.DefinitionCount);
                        // reuse.Master is the piece converted to the symbol definition; the loop
                        // below starts at index 1, so the master is assumed to be Pieces[0].
                        var ownerPiece = reuse.Master;
                        var ownerMaster = created[ownerPiece];
                        var ownerStatic = ownerMaster.StaticID;
                        var ownerParent = ownerMaster.ParentGroup == null ? 0 : ownerMaster.ParentGroup.StaticID;
                        var ownerName = ownerMaster.Name;
                        var markerName = marker + reused;
                        // The duplicate marks the curve's stacking slot. The converted symbol is
                        // ordered in front of it and the placeholder is then deleted, so the symbol
                        // ends up where the curve was, wherever conversion leaves it.
                        var placeholder = ownerMaster.Duplicate(0, 0);
                        mutated = true;
                        placeholder.OrderFrontOf(ownerMaster);
                        var convertedMaster = ownerMaster.ConvertToSymbol(markerName);
                        symbolNames.Add(markerName);
                        convertedMaster.OrderFrontOf(placeholder);
                        placeholder.Delete();
                        convertedMaster.Name = ownerName;
                        if ((convertedMaster.ParentGroup == null ? 0 : convertedMaster.ParentGroup.StaticID) != ownerParent) throw new InvalidOperationException("符号母版的群组核验未通过。");
                        created[ownerPiece] = convertedMaster;
                        if (original.ContainsKey(ownerStatic)) original[ownerStatic] = convertedMaster;
                        // A throwaway duplicate of the master is reverted to shapes to confirm the
                        // definition holds exactly one curve (COM index 1) with the master's
                        // geometry and style. The copies are then deleted.
                        var basisCopy = convertedMaster.Duplicate(0, 0);
                        var revert = ((Corel.Interop.VGCore.IVGSymbol)basisCopy.Symbol).RevertToShapes();
                        if (revert.Count != 1 || !NodeOptimizerReuse.SameGeometry(NodeOptimizerService.Read(revert[1]), ownerPiece.Before) || revert[1].Style.ToString() != snapshot.Shapes[ownerPiece.Owner].Style) throw new InvalidOperationException("符号母版的轮廓或样式核验未通过。");
                        revert.Delete();
                        var basis = Matrix(convertedMaster);
                        for (var i = 1; i < reuse.Pieces.Count; i++)
                        {
                            token.ThrowIfCancellationRequested();
                            var piece = reuse.Pieces[i];
                            var shape = created[piece];
                            var staticId = shape.StaticID;
                            var parent = shape.ParentGroup == null ? 0 : shape.ParentGroup.StaticID;
                            // Offset between first points, e.g. master at (10,20) and piece at
                            // (15,18) give dx=5, dy=-2, so the instance's e and f become basis
                            // e+50000 and basis f-20000. The linear part a..d is copied unchanged.
                            var dx = piece.Before[0][0] - ownerPiece.Before[0][0];
                            var dy = piece.Before[0][1] - ownerPiece.Before[0][1];
                            var instance = shape.Layer.CreateSymbol(0, 0, markerName, document.SymbolLibrary);
                            instance.SetMatrix(basis[0], basis[1], basis[2], basis[3], basis[4] + dx * 10000d, basis[5] + dy * 10000d);
                            // Placed just in front of the shape it replaces and given that shape's
                            // name if it has one, so stacking and naming carry over.
                            instance.OrderFrontOf(shape);
                            var name = shape.Name;
                            if (!string.IsNullOrEmpty(name)) instance.Name = name;
                            var result = Matrix(instance);
                            // Verifies the parent group, definition name and matrix, with
                            // tolerance 1e-10 on a..d and 1e-3 on the translation.
                            if ((instance.ParentGroup == null ? 0 : instance.ParentGroup.StaticID) != parent || instance.Symbol.Definition.Name != markerName || result.Where((v, j) => Math.Abs(v - basis[j] - (j == 4 ? dx * 10000d : j == 5 ? dy * 10000d : 0)) > (j < 4 ? 1e-10 : 1e-3)).Any()) throw new InvalidOperationException("符号实例的位置核验未通过。");
                            // Replaced shapes are collected and deleted in one call after all
                            // instances exist.
                            replaced.Add(shape);
                            created[piece] = instance;
                            if (original.ContainsKey(staticId)) original[staticId] = instance;
                            if (i % 100 == 0 && progress != null) progress("正在复用图案 " + i + " / " + reuse.Pieces.Count + " · 母版 " + reused);
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    if (progress != null) progress("正在完成批量替换");
                    replaced.Delete();
                    var replacement = app.CreateShapeRange();
                    foreach (var shape in original.Values) replacement.Add(shape);
                    replacement.CreateSelection();
                }
                catch (Exception ex) { failure = ex; }
                finally
                {
                    try
                    {
                        // EndCommandGroup is called only if BeginCommandGroup ran.
                        if (started) document.EndCommandGroup();
                        if (failure != null && mutated)
                        {
                            // One undo reverts the whole command group. Each recorded StaticID
                            // must then resolve to a curve with the recorded style and geometry,
                            // and the snapshot's Shape references are refreshed to those objects.
                            document.Undo(1);
                            for (var i = 0; i < shapeIds.Length; i++)
                            {
                                var shape = document.ActivePage.Shapes.FindShape(StaticID: shapeIds[i]);
                                if (shape == null || shape.Type != Corel.Interop.VGCore.cdrShapeType.cdrCurveShape || shape.Style.ToString() != snapshot.Shapes[i].Style || !NodeOptimizerReuse.SameGeometry(NodeOptimizerService.Read(shape), snapshot.Shapes[i].Plan.Before)) throw new InvalidOperationException("恢复核验未通过。");
                                snapshot.Shapes[i].Shape = shape;
                            }
                            var restored = app.CreateShapeRange();
                            // Reselects the shapes that were selected on entry, by their
                            // StaticIDs.
                            foreach (var id in originalIds) restored.Add(document.ActivePage.Shapes.FindShape(StaticID: id));
                            restored.CreateSelection();
                            // After a verified undo, nothing remains changed, so the saved dirty
                            // flag may be restored.
                            mutated = false;
                        }
                    }
                    catch (Exception ex) { failure = new InvalidOperationException("操作收尾失败，请在 CorelDRAW 检查结果并使用 Ctrl+Z 撤销。", ex); }
                    finally
                    {
                        try
                        {
                            document.Unit = unit;
                            // The dirty flag is reset only when no net change remains; a
                            // successful replacement leaves the document dirty.
                            if (!mutated) document.Dirty = dirty;
                        }
                        finally
                        {
                            // Nested finally makes sure Optimization is restored even if resetting
                            // EventsEnabled throws.
                            try { app.EventsEnabled = events; }
                            finally { app.Optimization = optimize; }
                        }
                    }
                }
                // Refresh errors are ignored so they cannot replace the recorded failure.
                try { document.ActiveWindow.Refresh(); } catch { }
                // Rethrown only after the command group, unit, dirty flag and host settings have
                // been handled.
                if (failure != null) throw failure;
            }
        }
    }
}
