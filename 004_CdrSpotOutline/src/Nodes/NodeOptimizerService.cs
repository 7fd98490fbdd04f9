/*
 * Reads the selected CorelDRAW curves into a snapshot, plans node reductions for them, and later
 * deletes the planned nodes with checks and rollback. Capture walks the selection, recursing into
 * groups through Collect, and reads each curve as rows of five numbers. It stores a plan for each
 * curve from NodeOptimizerGeometry.Reduce. Recalculate swaps in new plans when the settings
 * change. Apply first checks that the document, page, selection and every curve still match the
 * snapshot, then deletes the nodes inside one command group. Capture and Apply both switch the
 * document to millimeters and restore the unit and the dirty flag afterwards.
 */
using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace CdrSpotOutline.Nodes;
public static class NodeOptimizerService {
  /// <summary>
  /// Each row is X, Y, element type, node type and flags, in that order; Equal and Apply rely on
  /// these column positions. Coordinates come in the document's current unit, so callers switch to
  /// millimeters first.
  /// </summary>
  internal static double[][] Read(Shape shape) => ((IVGCurve)shape.Curve).GetCurveInfo().Select(e => new[] { e.PositionX, e.PositionY, (double)e.ElementType, (double)e.NodeType, e.Flags }).ToArray();
  public static NodeSnapshot Capture(object application, double tolerance, bool corners, CancellationToken token, Action<string> progress, NodeOptimizationMode mode = NodeOptimizationMode.Curves) {
    if (application is not Application app || ((IVGApplication)app).Documents.Count == 0) throw new InvalidOperationException("请在 CorelDRAW 打开文档，选中曲线或包含曲线的群组。");
    if (((IVGApplication)app).ActiveSelectionRange.Count == 0) throw new InvalidOperationException("请先选择要优化的曲线或群组，再读取选区。");
    Document document = ((IVGApplication)app).ActiveDocument;
    // These values are put back in the finally, so the temporary unit switch does not stay in the
    // document's unit or its dirty flag.
    cdrUnit unit = ((IVGDocument)document).Unit; bool dirty = ((IVGDocument)document).Dirty;
    using (new NodeHostLock(app)) {
      NodeSnapshot snapshot = new() { Document = document, Page = ((IVGDocument)document).ActivePage.Index, Name = ((IVGDocument)document).Name, Selection = Selected(app), Tolerance = tolerance, ProtectCorners = corners };
      try {
        ((IVGDocument)document).Unit = cdrUnit.cdrMillimeter;
        // seen holds StaticIDs, so a shape reached twice through the selection or nested groups is
        // collected only once.
        List<Shape> targets = []; HashSet<int> seen = [];
        Collect(((IVGApplication)app).ActiveSelectionRange.Cast<Shape>(), targets, snapshot, seen, token, 0, progress);
        int item = 0;
        foreach (Shape shape in targets) {
          token.ThrowIfCancellationRequested();
          progress?.Invoke($"正在读取曲线 {++item} / {targets.Count}");
          NodePlan plan = NodeOptimizerGeometry.Reduce(Read(shape), tolerance, corners, token);
          // Apply deletes nodes by index into the host's node list, so the plan's node count must
          // equal the host's count or capture is refused.
          if (plan.BeforeCount != ((IVGCurve)shape.Curve).Nodes.Count) throw new InvalidOperationException("曲线节点结构暂不支持，请改选其他曲线。");
          bool eligible = SymbolEligible(shape);
          // A shape can be split only if it is eligible and has no fill, a plain outline, no
          // dashes and no arrowheads.
          bool split = eligible && ((IVGFill)shape.Fill).Type == cdrFillType.cdrNoFill && ((IVGOutline)shape.Outline).Type == cdrOutlineType.cdrOutline && ((IVGOutlineStyle)((IVGOutline)shape.Outline).Style).DashCount == 0 && ((IVGArrowHead)((IVGOutline)shape.Outline).StartArrow).Index == 0 && ((IVGArrowHead)((IVGOutline)shape.Outline).EndArrow).Index == 0;
          // ParentId falls back to 0 when the shape has no parent group.
          snapshot.Shapes.Add(new NodeShape { Shape = shape, Style = ((IVGStyle)shape.Style).ToString(), Plan = plan, SymbolEligible = eligible, CanSplit = split, ParentId = ((IVGShape)shape.ParentGroup)?.StaticID ?? 0, Order = shape.ZOrder });
        }
        if (targets.Count == 0) throw new InvalidOperationException("选区没有可编辑的普通曲线。请选择曲线；文字、位图、裁剪容器及交互式效果会保留。");
        if (mode == NodeOptimizationMode.Symbols) Recalculate(snapshot, tolerance, corners, token, mode);
        return snapshot;
      }
      finally { ((IVGDocument)document).Unit = unit; ((IVGDocument)document).Dirty = dirty; }
    }
  }
  /// <summary>
  /// In Curves mode this reruns Reduce on the stored Before rows and never touches the host. In
  /// Symbols mode each shape's After is the concatenation of its pieces' After rows, grouped by
  /// Owner index. Removed stays empty and every shape gets the shared MaximumDeviation. Every shape
  /// index must appear as some piece's Owner, or byOwner[i] throws.
  /// </summary>
  public static void Recalculate(NodeSnapshot snapshot, double tolerance, bool corners, CancellationToken token, NodeOptimizationMode mode = NodeOptimizationMode.Curves) {
    NodeReusePlan reuse = mode == NodeOptimizationMode.Symbols ? NodeOptimizerReuse.Plan(snapshot, tolerance, token) : null;
    var byOwner = reuse?.Pieces.GroupBy(p => p.Owner).ToDictionary(g => g.Key, g => g.SelectMany(p => p.After).ToArray());
    NodePlan[] plans = reuse == null
      ? snapshot.Shapes.Select(s => NodeOptimizerGeometry.Reduce(s.Plan.Before, tolerance, corners, token)).ToArray()
      : Enumerable.Range(0, snapshot.Shapes.Count).Select(i => new NodePlan { Before = snapshot.Shapes[i].Plan.Before, BeforeCount = snapshot.Shapes[i].Plan.BeforeCount, Removed = [], After = byOwner[i], MaximumDeviation = reuse.MaximumDeviation }).ToArray();
    // plans[i] was built from Shapes[i], so assigning by index keeps each plan with its own shape.
    for (int i = 0; i < plans.Length; i++) snapshot.Shapes[i].Plan = plans[i];
    snapshot.Tolerance = tolerance; snapshot.ProtectCorners = corners; snapshot.Mode = mode; snapshot.Reuse = reuse;
  }
  public static void Apply(object application, NodeSnapshot snapshot, CancellationToken token, Action<string> progress) {
    // Symbols mode is handed off before any of the checks below.
    if (snapshot != null && snapshot.Mode == NodeOptimizationMode.Symbols) { NodeOptimizerSymbolService.Apply(application, snapshot, token, progress); return; }
    // The selection is compared as the sorted StaticID list from Selected, so the order of
    // selection does not matter.
    if (application is not Application app || snapshot == null || ((IVGApplication)app).Documents.Count == 0 || !ReferenceEquals(((IVGApplication)app).ActiveDocument, snapshot.Document) || ((IVGApplication)app).ActiveDocument.ActivePage.Index != snapshot.Page || !Selected(app).SequenceEqual(snapshot.Selection)) throw new InvalidOperationException("文档或选区已变化，请重新读取选区后预览。");
    NodeShape[] changing = snapshot.Shapes.Where(s => s.Plan.Removed.Length > 0).ToArray();
    if (changing.Length == 0) throw new InvalidOperationException("当前设置没有可减少的节点，请调整强度后预览。");
    Document document = snapshot.Document; cdrUnit unit = ((IVGDocument)document).Unit;
    using (new NodeHostLock(app)) {
      bool optimization = ((IVGApplication)app).Optimization, events = ((IVGApplication)app).EventsEnabled, dirty = ((IVGDocument)document).Dirty;
      // group records that a command group is open. mutated records that nodes were deleted and
      // decides both rollback and the dirty restore. failure holds the error until cleanup has
      // finished.
      bool group = false, mutated = false; Exception? failure = null;
      try {
        ((IVGDocument)document).Unit = cdrUnit.cdrMillimeter;
        // A scratch snapshot that carries only Page lets Collect apply its page and skip rules to
        // the current state without touching the captured snapshot.
        int item = 0; List<Shape> currentTargets = []; NodeSnapshot current = new() { Page = snapshot.Page };
        Collect(((IVGApplication)app).ActiveSelectionRange.Cast<Shape>(), currentTargets, current, [], token, 0, progress);
        if (!currentTargets.Select(s => s.StaticID).OrderBy(id => id).SequenceEqual(snapshot.Shapes.Select(s => s.Shape.StaticID).OrderBy(id => id))) throw new InvalidOperationException("群组内容或可编辑状态已变化，请重新读取选区。");
        foreach (NodeShape shape in snapshot.Shapes) {
          token.ThrowIfCancellationRequested(); progress?.Invoke($"正在核对选区 {++item} / {snapshot.Shapes.Count}");
          // Any lock, effect, PowerClip, style change or curve edit since capture aborts before
          // anything is changed.
          if (shape.Shape.Locked || !((IVGLayer)shape.Shape.Layer).Editable || ((IVGEffects)shape.Shape.Effects).Count > 0 || shape.Shape.PowerClip != null || ((IVGStyle)shape.Shape.Style).ToString() != shape.Style || !Equal(Read(shape.Shape), shape.Plan.Before)) throw new InvalidOperationException("曲线或样式已变化，请重新读取选区后预览。");
        }
        ((IVGDocument)document).BeginCommandGroup("节点优化"); group = true;
        ((IVGApplication)app).Optimization = true; ((IVGApplication)app).EventsEnabled = false;
        item = 0;
        foreach (NodeShape shape in changing) {
          token.ThrowIfCancellationRequested(); progress?.Invoke($"正在优化曲线 {++item} / {changing.Length}");
          Curve curve = shape.Shape.Curve;
          NodeRange nodes = app.CreateNodeRange();
          // All nodes go into one range before a single Delete, so the original indices stay valid
          // while the range is built.
          foreach (int index in shape.Plan.Removed) { token.ThrowIfCancellationRequested(); nodes.Add(((IVGCurve)curve).Nodes[index]); }
          mutated = true; nodes.Delete();
          // Rows of element type 3 are dropped from both sides before the counts and positions are
          // compared.
          double[][] expected = shape.Plan.After.Where(e => e[2] != 3d).ToArray();
          double[][] actual = Read(shape.Shape).Where(e => e[2] != 3d).ToArray();
          if (actual.Length != expected.Length) throw new InvalidOperationException("节点数量核验未通过。");
          int visible = 0;
          for (int i = 0; i < expected.Length; i++) {
            // Rows of type 0 do not advance visible; every other row does, and visible is used as
            // the segment index. For expected types [0,1,2], rows 1 and 2 map to segments 1 and 2.
            // A segment the plan expects as type 1 but that reads back as 2 is set to a line.
            if (expected[i][2] == 0) continue;
            visible++;
            if (expected[i][2] == 1 && actual[i][2] == 2) ((IVGSegment)((IVGSegments)((IVGCurve)curve).Segments)[visible]).Type = cdrSegmentType.cdrLineSegment;
          }
          if (((IVGCurve)curve).Nodes.Count != shape.Plan.AfterCount || !Equal(Read(shape.Shape), shape.Plan.After) || ((IVGStyle)shape.Shape.Style).ToString() != shape.Style) throw new InvalidOperationException("优化结果的轮廓或样式核验未通过。");
        }
      } catch (Exception error) { failure = error; }
      finally {
        try {
          // The group is closed before any undo, so Undo(1) reverts the whole group as one step.
          if (group) ((IVGDocument)document).EndCommandGroup();
          if (failure != null && mutated) {
            // Undo runs only if some shape differs from its captured state, and the result is
            // checked again afterwards.
            if (changing.Any(s => !Equal(Read(s.Shape), s.Plan.Before) || ((IVGStyle)s.Shape.Style).ToString() != s.Style)) { ((IVGDocument)document).Undo(1); if (changing.Any(s => !Equal(Read(s.Shape), s.Plan.Before) || ((IVGStyle)s.Shape.Style).ToString() != s.Style)) throw new InvalidOperationException("恢复核验未通过。"); }
            // Clearing mutated after a verified rollback lets the dirty flag be restored below.
            mutated = false;
          }
        } catch (Exception rollback) { failure = new InvalidOperationException("操作收尾失败，请在 CorelDRAW 检查曲线并使用 Ctrl+Z 撤销。", rollback); }
        finally {
          // After a real edit the dirty flag is left as the host set it, so the document stays
          // marked as modified.
          try { ((IVGDocument)document).Unit = unit; if (!mutated) ((IVGDocument)document).Dirty = dirty; }
          finally { try { ((IVGApplication)app).EventsEnabled = events; } finally { ((IVGApplication)app).Optimization = optimization; } }
        }
      }
      // A refresh error is ignored so it cannot hide a failure that is already recorded.
      try { ((IVGDocument)document).ActiveWindow.Refresh(); } catch { }
      if (failure != null) throw failure;
    }
  }
  public static bool Equal(double[][] a, double[][] b) {
    if (a.Length != b.Length) return false;
    // Columns 0 and 1 may differ by up to 1e-8. Element type, node type and flags must match
    // exactly.
    for (int i = 0; i < a.Length; i++) for (int j = 0; j < 5; j++) if (Math.Abs(a[i][j] - b[i][j]) > (j < 2 ? .00000001 : 0)) return false;
    return true;
  }
  /// <summary>
  /// Eligible means no transparency, a uniform fill or no fill, and either no outline or a plain
  /// outline.
  /// </summary>
  internal static bool SymbolEligible(Shape s) => ((IVGTransparency)s.Transparency).Type == cdrTransparencyType.cdrNoTransparency && (((IVGFill)s.Fill).Type == cdrFillType.cdrUniformFill || ((IVGFill)s.Fill).Type == cdrFillType.cdrNoFill) && (((IVGOutline)s.Outline).Type == cdrOutlineType.cdrNoOutline || ((IVGOutline)s.Outline).Type == cdrOutlineType.cdrOutline);
  internal static int[] Selected(Application app) => app.ActiveSelectionRange.Cast<Shape>().Select(s => s.StaticID).OrderBy(n => n).ToArray();
  /// <summary>
  /// Recursion stops with an error past depth 64. Locked, uneditable, master-layer, off-page,
  /// effect-bearing and PowerClip shapes are counted in Skipped, and a skipped group's children are
  /// never visited. Groups are recursed, curves are collected, and every other shape type is also
  /// counted as skipped.
  /// </summary>
  internal static void Collect(IEnumerable<Shape> source, List<Shape> target, NodeSnapshot snapshot, HashSet<int> seen, CancellationToken token, int depth, Action<string> progress) {
    if (depth > 64) throw new InvalidOperationException("群组层级超过 64 层，请分组处理。");
    foreach (Shape shape in source) {
      token.ThrowIfCancellationRequested();
      if (!seen.Add(shape.StaticID)) continue;
      // Progress is reported once for every 100 distinct IDs seen.
      if (seen.Count % 100 == 0) progress?.Invoke($"正在扫描群组，已检查 {seen.Count:N0} 个对象");
      if (shape.Locked || !((IVGLayer)shape.Layer).Editable || ((IVGLayer)shape.Layer).Master || ((IVGPage)shape.Page).Index != snapshot.Page || ((IVGEffects)shape.Effects).Count > 0 || shape.PowerClip != null) { snapshot.Skipped++; continue; }
      if (shape.Type == cdrShapeType.cdrGroupShape) Collect(((IVGShape)shape).Shapes.Cast<Shape>(), target, snapshot, seen, token, depth + 1, progress);
      else if (shape.Type == cdrShapeType.cdrCurveShape) target.Add(shape);
      else snapshot.Skipped++;
    }
  }
}
