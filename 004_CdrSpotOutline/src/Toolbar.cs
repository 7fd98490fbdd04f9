/*
 * Builds a horizontal toolbar of launcher buttons and a helper that sizes and places a tool window
 * for each named view. Every launcher opens one window per kind, owned by the host's root window
 * handle, and brings an existing one to the front instead of creating another. The print-mark
 * button runs its service on the UI thread and shows the result in a tooltip for four seconds.
 * TextWorkbenchWindowLayout picks a size from the view name, keeps it inside the current monitor's
 * work area, and refits after monitor or position changes. Unloading the toolbar closes every
 * window it opened.
 */
using ParametricDieline;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CdrSpotOutline
{
    /// <summary>
    /// Plain settable property bag; Width is the only member with a non-default starting value
    /// (100.0).
    /// </summary>
    internal sealed class TextWorkbenchCommand
    {
        public string Id { get; set; }
        public string Method { get; set; }
        public Dictionary<string, object> Payload { get; set; }
        public string Action { get; set; }
        public double Width { get; set; } = 100.0;
        public int Index { get; set; }
        public int Item { get; set; }
        public int[] Indices { get; set; }
        public string Text { get; set; }
        public bool Value { get; set; }
        public TextWorkbenchStyle Style { get; set; }
    }

    /// <summary>
    /// Hooks the window's events in its constructor, so it has to be created before the window's
    /// SourceInitialized fires; if created later, no message hook is installed and work-area
    /// lookups fall back to the primary screen.
    /// </summary>
    internal sealed class TextWorkbenchWindowLayout
    {
        internal TextWorkbenchWindowLayout(Window window)
        {
            this.window = window;
            // The native handle exists only from this point, so the message hook and the first
            // unanimated fit happen here.
            window.SourceInitialized += delegate
            {
                source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                source.AddHook(Message);
                Apply(false);
            };
            // Refits only when the window has moved onto a different work area than the one saved
            // by the last Apply. Moves made by Apply itself are skipped through the applying flag.
            window.LocationChanged += delegate
            {
                if (!applying && source != null && CurrentWork() != work)
                {
                    QueueFit();
                }
            };
            // After closing, Apply, QueueFit and pending animation callbacks all return early
            // instead of touching the closed window.
            window.Closed += delegate
            {
                closed = true;
                source?.RemoveHook(Message);
            };
        }

        /// <summary>
        /// Preferred size is 750x500 for "review", 350x500 for "settings" and 350x220 for any other
        /// view. Each is capped at the available size minus 24 (a 12-unit margin on each side) and
        /// never drops below 1. Example: "review" on a 700x400 area gives min(750, 676) by min(500,
        /// 376), so 676x376.
        /// </summary>
        internal static Size Resolve(Size available, string view)
        {
            double preferredHeight = view == "settings" || view == "review" ? 500 : 220;
            double preferredWidth = view == "review" ? 750 : 350;
            return new Size(Math.Min(preferredWidth, Math.Max(1, available.Width - 24)), Math.Min(preferredHeight, Math.Max(1, available.Height - 24)));
        }

        /// <summary>
        /// Stores the view so later refits triggered by messages or moves keep using it.
        /// </summary>
        internal void Show(string next, bool animate = true)
        {
            view = next;
            Apply(animate);
        }

        /// <summary>
        /// Before the window has a composition target, the primary screen's work area is used.
        /// Otherwise the monitor holding the window reports its working area in device pixels,
        /// which TransformFromDevice turns into WPF units. At 150% scaling, a 1920-pixel width
        /// becomes 1280.
        /// </summary>
        private Rect CurrentWork()
        {
            if (source?.CompositionTarget == null)
            {
                return SystemParameters.WorkArea;
            }
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle).WorkingArea;
            var transform = source.CompositionTarget.TransformFromDevice;
            return new Rect(
                transform.Transform(new Point(screen.Left, screen.Top)),
                transform.Transform(new Point(screen.Right, screen.Bottom)));
        }

        /// <summary>
        /// Final size and position are written immediately; the optional animation only plays from
        /// the old values to those already-set targets. The applying flag blocks re-entry and keeps
        /// the handlers above from reacting to this method's own changes.
        /// </summary>
        private void Apply(bool animate)
        {
            if (closed || applying)
            {
                return;
            }
            applying = true;
            work = CurrentWork();
            var target = Resolve(work.Size, view);
            var fromWidth = window.Width;
            var fromHeight = window.Height;
            // A NaN Left or Top means the window was never placed, so it is treated as centered in
            // the work area.
            var fromLeft = double.IsNaN(window.Left) ? work.Left + (work.Width - fromWidth) / 2 : window.Left;
            var fromTop = double.IsNaN(window.Top) ? work.Top + (work.Height - fromHeight) / 2 : window.Top;
            // Keeps the horizontal center fixed while the width changes, with the top edge
            // unchanged. Example: left 100, width 350, target 750 gives 100 + (350 - 750) / 2 =
            // -100, which the clamp below then raises to work.Left + 12.
            var left = fromLeft + (fromWidth - target.Width) / 2;
            var top = fromTop;
            bool activates = window.ShowActivated;
            // A window shown without activation keeps its left edge and skips the work-area clamp.
            if (!activates)
            {
                left = fromLeft;
            }
            else
            {
                // Pulls the window back inside the work area with a 12-unit margin. Because
                // Resolve keeps the target at most 24 units smaller than the area, both bounds
                // normally fit.
                left = Math.Max(work.Left + 12, Math.Min(left, work.Right - target.Width - 12));
                top = Math.Max(work.Top + 12, Math.Min(top, work.Bottom - target.Height - 12));
            }
            // Caps the minimums by the target so MinWidth or MinHeight can't force the window
            // larger than the size set below.
            window.MinWidth = Math.Min(300, target.Width);
            window.MinHeight = Math.Min(220, target.Height);
            // Passing null removes any running animation on each property; otherwise the animated
            // value would override the local values assigned next.
            window.BeginAnimation(FrameworkElement.WidthProperty, null);
            window.BeginAnimation(FrameworkElement.HeightProperty, null);
            window.BeginAnimation(Window.LeftProperty, null);
            window.BeginAnimation(Window.TopProperty, null);
            window.Width = target.Width;
            window.Height = target.Height;
            window.Left = left;
            window.Top = top;
            // Animates only for a visible, activating window, and only when the system setting for
            // client-area animation is on.
            if (animate && window.IsVisible && activates && SystemParameters.ClientAreaAnimation)
            {
                var duration = TimeSpan.FromMilliseconds(240);
                foreach (var (property, from, to) in new[]
                {
                    (FrameworkElement.WidthProperty, fromWidth, target.Width),
                    (FrameworkElement.HeightProperty, fromHeight, target.Height),
                    (Window.LeftProperty, fromLeft, left),
                    (Window.TopProperty, fromTop, top)
                })
                {
                    // FillBehavior.Stop releases the property when the animation ends, so it falls
                    // back to the local value, which is already the target.
                    var animation = new DoubleAnimation(from, to, duration)
                    {
                        EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 5 },
                        FillBehavior = FillBehavior.Stop
                    };
                    // Only the height animation's completion reasserts the final values. All four
                    // animations share one duration, so this single handler runs after the whole
                    // resize, with the applying flag raised so LocationChanged ignores it.
                    if (property == FrameworkElement.HeightProperty)
                    {
                        animation.Completed += delegate
                        {
                            if (closed)
                            {
                                return;
                            }
                            applying = true;
                            window.BeginAnimation(FrameworkElement.WidthProperty, null);
                            window.BeginAnimation(FrameworkElement.HeightProperty, null);
                            window.BeginAnimation(Window.LeftProperty, null);
                            window.BeginAnimation(Window.TopProperty, null);
                            window.Width = target.Width;
                            window.Height = target.Height;
                            window.Left = left;
                            window.Top = top;
                            applying = false;
                        };
                    }
                    window.BeginAnimation(property, animation);
                }
            }
            // Reset synchronously. The animations keep running afterwards, with LocationChanged
            // filtered only by the work-area comparison.
            applying = false;
        }

        /// <summary>
        /// Any of the three listed message ids queues a refit. The message is never marked handled
        /// and zero is returned, so the window's normal processing continues.
        /// </summary>
        private IntPtr Message(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (message == 0x02E0 || message == 0x007E || message == 0x001A)
            {
                QueueFit();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Coalesces bursts of triggers: while a refit is pending, further calls return at once,
        /// and the single queued Apply runs at Background priority without animation.
        /// </summary>
        private void QueueFit()
        {
            if (queued || closed)
            {
                return;
            }
            queued = true;
            window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                queued = false;
                Apply(false);
            }));
        }

        private readonly Window window;
        private HwndSource source;
        private Rect work;
        private bool applying;
        private bool queued;
        private bool closed;
        /// <summary>
        /// "panel" falls into Resolve's default branches, giving 350x220 until Show picks another
        /// view.
        /// </summary>
        private string view = "panel";
    }

    public sealed class Toolbar : UserControl
    {
        /// <summary>
        /// Parameterless form passes a null application object through to every window and service
        /// below.
        /// </summary>
        public Toolbar() : this(null) { }

        public Toolbar(object app)
        {
            application = app;
            Width = 650; Height = 28; UseLayoutRounding = true; SnapsToDevicePixels = true;
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left; VerticalAlignment = System.Windows.VerticalAlignment.Top;
            // The "LauncherButton" style lookups below read from this dictionary, so it must be
            // assigned before any button is built.
            Resources = Visuals.Resources();
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(Visuals.Icon(19));
            content.Children.Add(new TextBlock { Text = "刀线专色", Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var button = new Button
            {
                Content = content,
                Style = (Style)Resources["LauncherButton"],
                ToolTip = "打开刀线专色功能框"
            };
            AutomationProperties.SetName(button, "刀线专色");
            AutomationProperties.SetAutomationId(button, "SpotOutlineLauncher");
            button.Click += delegate
            {
                Open();
            };
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The parametric dieline launcher comes first in the row and shares the same
            // application object and button style.
            panel.Children.Add(new ParametricDieline.Toolbar(application, DocumentOperation.Enter, (Style)Resources["LauncherButton"]));
            panel.Children.Add(button);
            var markContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            markContent.Children.Add(Visuals.PrintMarkIcon(19));
            markContent.Children.Add(new TextBlock { Text = "角线", Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var markTooltip = new System.Windows.Controls.ToolTip { Content = "选中刀版，点击添加角线、拉规和色条", Placement = PlacementMode.Bottom };
            var markButton = new Button { Content = markContent, Style = (Style)Resources["LauncherButton"], ToolTip = markTooltip };
            AutomationProperties.SetName(markButton, "角线");
            AutomationProperties.SetAutomationId(markButton, "PrintMarksButton");
            AutomationProperties.SetHelpText(markButton, "按选中刀版整体范围添加模板角线、刀版拉规和 CMYK 色条，支持撤销。");
            // Closes the result tooltip four seconds after it opens and stops itself, so it fires
            // only once per click.
            var markTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            markTimer.Tick += delegate { markTooltip.IsOpen = false; markTimer.Stop(); };
            // The button is disabled and dimmed during the call and a wait cursor is shown.
            // PrintMarkService.Apply runs synchronously on the UI thread. Its result text goes to
            // both the tooltip and the automation help text, and any exception is shown as an
            // informational message box.
            markButton.Click += delegate
            {
                var previousCursor = Mouse.OverrideCursor;
                markButton.IsEnabled = false;
                markButton.Opacity = 0.45;
                markTooltip.IsOpen = false;
                markTimer.Stop();
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    var result = PrintMarkService.Apply(application);
                    markTooltip.Content = result.ToString();
                    markTooltip.PlacementTarget = markButton;
                    markTooltip.IsOpen = true;
                    markTimer.Start();
                    AutomationProperties.SetHelpText(markButton, result.ToString());
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "角线", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                finally
                {
                    // Restores whatever override cursor was active before the click, not just the
                    // default one, then re-enables the button.
                    Mouse.OverrideCursor = previousCursor;
                    markButton.IsEnabled = true;
                    markButton.Opacity = 1;
                }
            };
            panel.Children.Add(markButton);
            var plateContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            plateContent.Children.Add(Visuals.PlateIcon(19));
            plateContent.Children.Add(new TextBlock { Text = "分版", Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var plateButton = new Button { Content = plateContent, Style = (Style)Resources["LauncherButton"], ToolTip = "分版：白墨、纳米油及印刷工艺版" };
            AutomationProperties.SetName(plateButton, "分版");
            AutomationProperties.SetAutomationId(plateButton, "PlateLauncher");
            plateButton.Click += delegate { OpenPlates(); };
            panel.Children.Add(plateButton);
            var correctionContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            correctionContent.Children.Add(Visuals.CorrectionIcon(19));
            correctionContent.Children.Add(new TextBlock { Text = "文字工作台", Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var correctionButton = new Button { Content = correctionContent, Style = (Style)Resources["LauncherButton"], ToolTip = "识别图片、校对文字与匹配字体，在原图位置生成可编辑文字" };
            AutomationProperties.SetName(correctionButton, "图片文字识别与编辑");
            AutomationProperties.SetAutomationId(correctionButton, "TextCorrectionLauncher");
            correctionButton.Click += delegate { OpenCorrection(); };
            panel.Children.Add(correctionButton);
            var materialContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            materialContent.Children.Add(new System.Windows.Shapes.Path
            {
                Width = 17,
                Height = 17,
                Margin = new Thickness(1),
                Stretch = Stretch.Uniform,
                Stroke = Visuals.Green,
                StrokeThickness = 1.6,
                Data = Geometry.Parse("M3,3 L7,3 7,21 3,21 Z M10,3 L14,3 14,21 10,21 Z M16,4 L20,3 23,20 19,21 Z")
            });
            materialContent.Children.Add(new TextBlock { Text = "素材库", Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var materialButton = new Button
            {
                Content = materialContent,
                Style = (Style)Resources["LauncherButton"],
                ToolTip = "共享素材库：查找、整理和插入团队 CDR 素材"
            };
            AutomationProperties.SetName(materialButton, "共享素材库");
            AutomationProperties.SetAutomationId(materialButton, "MaterialLibraryLauncher");
            materialButton.Click += delegate { OpenMaterials(); };
            panel.Children.Add(materialButton);
            var nodeButton = new Button
            {
                Content = "节点优化",
                Style = (Style)Resources["LauncherButton"],
                ToolTip = "调整优化强度，放大对比轮廓并减少节点"
            };
            AutomationProperties.SetName(nodeButton, "节点优化");
            AutomationProperties.SetAutomationId(nodeButton, "NodeOptimizerLauncher");
            // A second click restores the existing node window to Normal from any state and
            // activates it instead of opening another.
            nodeButton.Click += delegate
            {
                if (nodeWindow != null)
                {
                    nodeWindow.WindowState = WindowState.Normal;
                    nodeWindow.Activate();
                    return;
                }
                nodeWindow = new NodeOptimizerWindow(application);
                // Owner is the root ancestor of the host window (GetAncestor with flag 2), or the
                // toolbar's own handle when that call returns zero. When the toolbar isn't hosted
                // in an HwndSource, no owner is set.
                var source = PresentationSource.FromVisual(this) as HwndSource;
                if (source != null)
                {
                    var root = GetAncestor(source.Handle, 2);
                    new WindowInteropHelper(nodeWindow).Owner = root != IntPtr.Zero ? root : source.Handle;
                }
                // Clearing the field on close lets the next click create a fresh window.
                nodeWindow.Closed += delegate { nodeWindow = null; };
                nodeWindow.Show();
            };
            panel.Children.Add(nodeButton);
            var updateButton = new Button
            {
                Content = "更新",
                Style = (Style)Resources["LauncherButton"],
                ToolTip = "检查包装工具更新与下载安装包"
            };
            AutomationProperties.SetName(updateButton, "检查包装工具更新");
            AutomationProperties.SetAutomationId(updateButton, "PluginUpdateLauncher");
            panel.Children.Add(updateButton);
            // No Click handler is attached to the update button here; both the button and the
            // toolbar are handed to PluginUpdateNotifier, and the new instance isn't kept in a
            // field.
            new PluginUpdateNotifier(this, updateButton);
            Content = panel;
            // Three Unloaded handlers together close every open window; each window's Closed
            // handler then resets its field to null.
            Unloaded += delegate { if (materialWindow != null) materialWindow.Close(); };
            Unloaded += delegate { if (nodeWindow != null) nodeWindow.Close(); };
            Unloaded += delegate
            {
                markTimer.Stop();
                markTooltip.IsOpen = false;
                if (window != null) window.Close();
                if (plateWindow != null) plateWindow.Close();
                if (correctionWindow != null)
                {
                    // Of all the windows, only the text workbench gets HostClosing set to true
                    // before Close is called.
                    correctionWindow.HostClosing = true;
                    correctionWindow.Close();
                }
            };
        }

        /// <summary>
        /// Single-instance open: an existing window is un-minimized and activated. Otherwise a new
        /// one is created, given the host's root window as owner and shown. If construction or Show
        /// throws, the field is reset so a later click tries again, and the error is shown.
        /// </summary>
        private void OpenMaterials()
        {
            if (materialWindow != null)
            {
                if (materialWindow.WindowState == WindowState.Minimized) materialWindow.WindowState = WindowState.Normal;
                materialWindow.Activate();
                return;
            }
            try
            {
                materialWindow = new MaterialLibraryWindow(application);
                var source = PresentationSource.FromVisual(this) as HwndSource;
                if (source != null)
                {
                    var root = GetAncestor(source.Handle, 2);
                    new WindowInteropHelper(materialWindow).Owner = root != IntPtr.Zero ? root : source.Handle;
                }
                materialWindow.Closed += delegate { materialWindow = null; };
                materialWindow.Show();
            }
            catch (Exception ex)
            {
                materialWindow = null;
                MessageBox.Show(ex.Message, "共享素材库", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same single-instance pattern for the text workbench, created with two null arguments
        /// after the application object.
        /// </summary>
        private void OpenCorrection()
        {
            if (correctionWindow != null)
            {
                if (correctionWindow.WindowState == WindowState.Minimized) correctionWindow.WindowState = WindowState.Normal;
                correctionWindow.Activate();
                return;
            }
            try
            {
                correctionWindow = new TextWorkbenchWindow(application, null, null);
                var source = PresentationSource.FromVisual(this) as HwndSource;
                if (source != null)
                {
                    var root = GetAncestor(source.Handle, 2);
                    new WindowInteropHelper(correctionWindow).Owner = root != IntPtr.Zero ? root : source.Handle;
                }
                correctionWindow.Closed += delegate { correctionWindow = null; };
                correctionWindow.Show();
            }
            catch (Exception ex)
            {
                correctionWindow = null;
                MessageBox.Show(ex.Message, "文字纠错", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenPlates()
        {
            // Unlike the other launchers, an existing plate window is activated without first
            // being restored from the minimized state.
            if (plateWindow != null) { plateWindow.Activate(); return; }
            try
            {
                plateWindow = new PlateWorkbenchWindow(application, false);
                var source = PresentationSource.FromVisual(this) as HwndSource;
                if (source != null)
                {
                    var root = GetAncestor(source.Handle, 2);
                    new WindowInteropHelper(plateWindow).Owner = root != IntPtr.Zero ? root : source.Handle;
                }
                plateWindow.Closed += delegate { plateWindow = null; };
                plateWindow.Show();
            }
            catch (Exception ex)
            {
                plateWindow = null;
                MessageBox.Show("打开分版功能框失败：" + ex.Message, "分版", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Win32 call from user32 used to find the top-level ancestor that becomes each tool
        /// window's owner.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

        /// <summary>
        /// Opens the spot-outline function window with the same reuse, ownership and failure-reset
        /// steps as the other launchers, prefixing the error text with a fixed message.
        /// </summary>
        private void Open()
        {
            if (window != null)
            {
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Activate();
                return;
            }
            try
            {
                window = new FunctionWindow(application);
                var source = PresentationSource.FromVisual(this) as HwndSource;
                if (source != null)
                {
                    var root = GetAncestor(source.Handle, 2);
                    new WindowInteropHelper(window).Owner = root != IntPtr.Zero ? root : source.Handle;
                }
                window.Closed += delegate { window = null; };
                window.Show();                
            }
            catch (Exception ex)
            {
                window = null;
                MessageBox.Show("打开功能框失败：" + ex.Message, "刀线专色", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Each field holds at most one live window and is null whenever that window isn't open.
        /// </summary>
        private FunctionWindow window;
        private PlateWorkbenchWindow plateWindow;
        private TextWorkbenchWindow correctionWindow;
        private MaterialLibraryWindow materialWindow;
        private NodeOptimizerWindow nodeWindow;
        private readonly object application;
    }
}
