/*
 * WPF element that draws a NodeSnapshot's outlines before and after optimization and supports
 * zooming and panning by mouse, wheel and keys. Load builds frozen geometries and node point lists
 * with y negated. On every render, Scale and Matrix fit the original bounds into the element with
 * a 24-pixel margin per side, multiply by zoom and add pan, which is kept in screen pixels. Mode
 * and ShowNodes are plain fields read only during rendering, so a change appears after the next
 * invalidation.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
namespace CdrSpotOutline.Nodes {
internal sealed class NodeOptimizerPreview : FrameworkElement {
    private Geometry original, optimized;
    private Point[] originalNodes = Array.Empty<Point>(), optimizedNodes = Array.Empty<Point>();
    private Rect bounds = Rect.Empty;
    private Double zoom = 1;
    private Vector pan;
    private Point drag;
    internal Int32 Mode;
    internal Boolean ShowNodes;

    internal NodeOptimizerPreview() {
        ClipToBounds = true; Focusable = true; Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Exposes the preview to UI Automation as a Pane with its own class name.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() { return new PreviewAutomationPeer(this); }
    private sealed class PreviewAutomationPeer : FrameworkElementAutomationPeer {
        internal PreviewAutomationPeer(NodeOptimizerPreview owner) : base(owner) { }
        protected override String GetClassNameCore() { return "NodeOptimizerPreview"; }
        protected override AutomationControlType GetAutomationControlTypeCore() { return AutomationControlType.Pane; }
    }

    internal void Load(NodeSnapshot snapshot, Boolean reset = true) {
        // Bounds come from the original geometry only, so the view frame stays the same across
        // modes.
        original = Build(snapshot, false); optimized = Build(snapshot, true); bounds = original.Bounds;
        // Marker lists skip control points and negate y to match Build.
        originalNodes = snapshot.Shapes.SelectMany(s => s.Plan.Before).Where(e => e[2] != 3).Select(e => new Point(e[0], -e[1])).ToArray();
        optimizedNodes = snapshot.Shapes.SelectMany(s => s.Plan.After).Where(e => e[2] != 3).Select(e => new Point(e[0], -e[1])).ToArray();
        // With reset false, the current zoom and pan are kept so reloading does not move the view.
        if (reset) Fit(); else InvalidateVisual();
    }
    internal void Fit() { zoom = 1; pan = default(Vector); InvalidateVisual(); }
    internal void Zoom(Double factor) { zoom = Math.Max(1, Math.Min(500, zoom * factor)); InvalidateVisual(); }
    internal void FocusChanges(NodeSnapshot snapshot) {
        // In Symbols mode, the first node of a changed piece that moved more than 1e-8; otherwise,
        // Before nodes missing from After. Except compares the node arrays by reference, so this
        // works when After reuses Before's arrays, as Reduce produces.
        var changed = snapshot.Mode == NodeOptimizationMode.Symbols ? snapshot.Reuse.Pieces.Where(p => !NodeOptimizerService.Equal(p.Before, p.After)).SelectMany(p => p.Before.Where((e, i) => Math.Abs(e[0] - p.After[i][0]) + Math.Abs(e[1] - p.After[i][1]) > 1e-8)).FirstOrDefault()
            : snapshot.Shapes.SelectMany(s => s.Plan.Before.Except(s.Plan.After)).FirstOrDefault();
        if (changed == null || bounds.IsEmpty) return;
        // For bounds 400 units wide, zoom = max(8, 400/8) = 50, capped at 500.
        zoom = Math.Min(500, Math.Max(8, Math.Max(bounds.Width, bounds.Height) / 8));
        var target = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        // Zoom is set first, so Scale uses it; this pan moves the node exactly onto the element
        // centre under Matrix.
        pan = (target - new Point(changed[0], -changed[1])) * Scale(); InvalidateVisual();
    }
    /// <summary>
    /// Fits bounds into the element less 48 pixels, guarding against zero sizes, then multiplies by
    /// zoom.
    /// </summary>
    private Double Scale() { return bounds.IsEmpty ? 1 : Math.Max(0.0001, Math.Min(Math.Max(1, ActualWidth - 48) / Math.Max(0.001, bounds.Width), Math.Max(1, ActualHeight - 48) / Math.Max(0.001, bounds.Height))) * zoom; }
    private System.Windows.Media.Matrix Matrix() {
        // Maps the bounds centre to the element centre, then shifts by pan.
        var s = Scale(); return new System.Windows.Media.Matrix(s, 0, 0, s, ActualWidth / 2 - (bounds.X + bounds.Width / 2) * s + pan.X, ActualHeight / 2 - (bounds.Y + bounds.Height / 2) * s + pan.Y);
    }
    protected override void OnRenderSizeChanged(SizeChangedInfo info) {
        // Rescales pan by the ratio of new to old scale so the same content stays centred; skipped
        // for tiny or first layouts.
        if (!bounds.IsEmpty && info.PreviousSize.Width > 48 && info.PreviousSize.Height > 48) {
            var oldScale = Math.Max(0.0001, Math.Min((info.PreviousSize.Width - 48) / Math.Max(0.001, bounds.Width), (info.PreviousSize.Height - 48) / Math.Max(0.001, bounds.Height))) * zoom;
            pan *= Scale() / oldScale;
        }
        base.OnRenderSizeChanged(info); InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc) {
        dc.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
        if (original == null || bounds.IsEmpty) return;
        // Pen widths and marker sizes are divided by scale so they keep a constant on-screen size.
        var scale = Scale(); dc.PushTransform(new MatrixTransform(Matrix()));
        if (Mode != 2) dc.DrawGeometry(null, new Pen(Mode == 0 ? Brushes.SlateGray : Brushes.DarkSlateGray, (Mode == 0 ? 2.8 : 1.3) / scale), original);
        if (Mode != 1) dc.DrawGeometry(null, new Pen(Visuals.Green, 1.3 / scale), optimized);
        // Markers appear only from 4x zoom and only when their screen position is visible.
        if (ShowNodes && zoom >= 4) {
            var view = new Rect(new Point(0, 0), RenderSize); var matrix = Matrix();
            if (Mode != 2) foreach (var p in originalNodes) if (view.Contains(matrix.Transform(p))) dc.DrawRectangle(Brushes.White, new Pen(Brushes.SlateGray, 1 / scale), new Rect(p.X - 3.5 / scale, p.Y - 3.5 / scale, 7 / scale, 7 / scale));
            if (Mode != 1) foreach (var p in optimizedNodes) if (view.Contains(matrix.Transform(p))) dc.DrawEllipse(Brushes.White, new Pen(Visuals.Green, 1 / scale), p, 2.5 / scale, 2.5 / scale);
        }
        dc.Pop();
        // Drawn after Pop, so the focus frame is in untransformed screen pixels.
        if (IsKeyboardFocused) dc.DrawRectangle(null, new Pen(Visuals.Green, 1), new Rect(1, 1, Math.Max(0, ActualWidth - 2), Math.Max(0, ActualHeight - 2)));
    }
    protected override void OnMouseWheel(MouseWheelEventArgs e) {
        // Uses the zoom actually reached after clamping, so the content point under the cursor
        // stays fixed.
        var point = e.GetPosition(this); var before = zoom; Zoom(e.Delta > 0 ? 1.35 : 1 / 1.35); var v = point - new Point(ActualWidth / 2, ActualHeight / 2); pan = v - (v - pan) * (zoom / before); InvalidateVisual(); e.Handled = true;
    }
    /// <summary>
    /// Capturing the mouse keeps drag moves arriving even outside the element.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { Focus(); drag = e.GetPosition(this); CaptureMouse(); e.Handled = true; }
    protected override void OnMouseMove(MouseEventArgs e) { if (!IsMouseCaptured) return; var point = e.GetPosition(this); pan += point - drag; drag = point; InvalidateVisual(); }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { ReleaseMouseCapture(); }
    protected override void OnKeyDown(KeyEventArgs e) {
        switch (e.Key) {
            case Key.Home: Fit(); break; case Key.Add: case Key.OemPlus: Zoom(1.35); break; case Key.Subtract: case Key.OemMinus: Zoom(1 / 1.35); break;
            case Key.Left: pan.X -= 30; break; case Key.Right: pan.X += 30; break; case Key.Up: pan.Y -= 30; break; case Key.Down: pan.Y += 30; break;
            // Other keys return unhandled so they can bubble to parent controls.
            default: return;
        }
        e.Handled = true; InvalidateVisual();
    }
    private static Geometry Build(NodeSnapshot snapshot, Boolean after) {
        var result = new StreamGeometry();
        using (var g = result.Open()) {
            foreach (var shape in snapshot.Shapes) {
                var path = after ? shape.Plan.After : shape.Plan.Before;
                var first = new Point(); var pending = new Point(); var controlPoints = 0;
                foreach (var e in path) {
                    var p = new Point(e[0], -e[1]);
                    switch ((Int32)e[2]) {
                        // Figures are unfilled; flag bit 8 closes them.
                        case 0: g.BeginFigure(p, false, (((Int32)e[4]) & 8) != 0); controlPoints = 0; break;
                        case 1: g.LineTo(p, true, false); break;
                        case 3:
                            // The first control point of a curve goes to first, later ones to
                            // pending; the curve end draws a cubic Bézier.
                            if (controlPoints++ == 0) first = p; else pending = p; break;
                        case 2: g.BezierTo(first, pending, p, true, false); controlPoints = 0; break;
                    }
                }
            }
        }
        // Freezing makes the geometry immutable and cheaper to render.
        result.Freeze(); return result;
    }
}
}
