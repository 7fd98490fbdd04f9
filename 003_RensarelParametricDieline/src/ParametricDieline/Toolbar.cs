/*
 * A toolbar launcher button whose click opens or reactivates a ModuleSession for the panel; the
 * session is owned by the window containing the button and is disposed when the control unloads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ParametricDieline
{
    public sealed class Toolbar : UserControl
    {
        /// <summary>
        /// Null when the parameterless constructor is used; ModuleSession then throws, and Open
        /// shows that message.
        /// </summary>
        private readonly object application;
        private readonly Func<IDisposable> enterOperation;
        private ModuleSession session;
        public Toolbar() : this(null) { }
        public Toolbar(object app) : this(app, null) { }
        public Toolbar(object app, Func<IDisposable> operationGate) : this(app, operationGate, null) { }

        public Toolbar(object app, Func<IDisposable> operationGate, Style launcherStyle)
        {
            application = app;
            enterOperation = operationGate;
            Height = 28; HorizontalAlignment = HorizontalAlignment.Left; VerticalAlignment = VerticalAlignment.Top;
            UseLayoutRounding = true; SnapsToDevicePixels = true;
            var text = new StackPanel { Orientation = Orientation.Horizontal };
            text.Children.Add(new Path { Data = System.Windows.Media.Geometry.Parse("M 4,5 L 9,5 9,1 17,1 17,5 22,5 22,20 17,20 17,24 9,24 9,20 4,20 Z M 9,5 L 17,5 M 9,5 L 9,20 M 17,5 L 17,20 M 9,20 L 17,20"), Stroke = new SolidColorBrush(Color.FromRgb(26, 112, 78)), Fill = new SolidColorBrush(Color.FromRgb(225, 240, 231)), StrokeThickness = 1.2, Width = 19, Height = 19, Stretch = System.Windows.Media.Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center });
            text.Children.Add(new TextBlock { Text = "刀版生成", Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            var button = new Button { Content = text, Padding = new Thickness(6, 2, 6, 2), Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(185, 205, 193)), FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI"), ToolTip = "参数化母版、双插盒与自定义细节" };
            // Local values take precedence over style setters in WPF, so they are cleared for the
            // supplied style's background, border and padding to apply.
            if (launcherStyle != null)
            {
                button.ClearValue(Control.BackgroundProperty);
                button.ClearValue(Control.BorderBrushProperty);
                button.ClearValue(Control.PaddingProperty);
                button.Style = launcherStyle;
            }
            System.Windows.Automation.AutomationProperties.SetName(button, "刀版生成");
            System.Windows.Automation.AutomationProperties.SetAutomationId(button, "ParametricDielineLauncher");
            button.Click += (s, e) => Open();
            Content = button;
            // Unloading disposes the session, which also tells the panel to close.
            Unloaded += (s, e) => { if (session != null) session.Dispose(); };
        }

        /// <summary>
        /// Reuses the session when Activate succeeds; otherwise it disposes the stale session and
        /// launches a new panel.
        /// </summary>
        private void Open()
        {
            try
            {
                if (session != null && session.Activate()) return;
                if (session != null) session.Dispose();
                session = new ModuleSession(application, Dispatcher, enterOperation);
                var source = System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                if (source != null)
                {
                    // Asks for the ancestor given by flag 2 and falls back to the control's own
                    // window when that returns zero.
                    var top = GetAncestor(source.Handle, 2);
                    session.OwnerHandle = top == IntPtr.Zero ? source.Handle : top;
                }
                session.Open();
            }
            catch (Exception ex)
            {
                // A failed start is disposed, so on the next click Activate returns false and a
                // fresh session replaces it.
                if (session != null) session.Dispose();
                MessageBox.Show(ex.Message, "刀版生成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
    }
}
