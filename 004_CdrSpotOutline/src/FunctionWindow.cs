/*
 * Builds a small tool window with one color swatch button for each preset in OutlineColor.All;
 * clicking a swatch applies that preset to the host application's current selection through
 * SpotOutlineService.Apply. The host application is held as an untyped object and queried through
 * dynamic calls. A 750 ms DispatcherTimer starts on Loaded and stops on Closed. It polls the
 * host's document count and selection size, and enables or disables all swatches together. Apply
 * and RefreshSelection share the busy flag: a poll during an apply returns early, and Apply's
 * finally block runs the poll itself once it has finished.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CdrSpotOutline
{
    public sealed class FunctionWindow : Window
    {
        /// <summary>
        /// Host application object from the caller, kept as object and reached through dynamic, so
        /// a missing member only fails at runtime.
        /// </summary>
        readonly object application;
        readonly DispatcherTimer timer;
        /// <summary>
        /// Swatch buttons in preset order, kept so that Apply and RefreshSelection can switch
        /// IsEnabled on all of them at once.
        /// </summary>
        readonly System.Collections.Generic.List<Button> buttons = new System.Collections.Generic.List<Button>();
        /// <summary>
        /// Set only while Apply runs, so a poll in that window cannot turn the buttons back on
        /// halfway through an apply.
        /// </summary>
        bool busy;

        public FunctionWindow(object app)
        {
            application = app;
            Title = "刀线专色";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(247, 249, 248));
            FontFamily = new FontFamily("Microsoft YaHei UI");
            Foreground = Visuals.Ink;
            Resources = Visuals.Resources();
            AutomationProperties.SetAutomationId(this, "SpotOutlineFunctionWindow");

            StackPanel swatches = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(3),
                UseLayoutRounding = true
            };
            // Each click lambda captures the foreach variable preset, which is a fresh variable on
            // each iteration, so every button applies its own preset.
            foreach (OutlineColor preset in OutlineColor.All)
            {
                Border visual = new Border
                {
                    CornerRadius = new CornerRadius(2),
                    Background = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(preset.PreviewHex),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(170, 180, 175)),
                    BorderThickness = new Thickness(0.5)
                };
                Button button = new Button
                {
                    Content = visual,
                    Width = 28,
                    Height = 24,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                    Padding = new Thickness(2),
                    Margin = new Thickness(1, 0, 1, 0),
                    Style = (Style)Resources["ActionButton"],
                    ToolTip = new ToolTip { Content = preset.Label + "：点击设置选中曲线", FontSize = 12 }
                };
                ToolTipService.SetInitialShowDelay(button, 200);
                AutomationProperties.SetName(button, preset.Code);
                // The automation id is "Apply_" followed by the preset code, so UI automation can
                // find each swatch by its preset.
                AutomationProperties.SetAutomationId(button, "Apply_" + preset.Code);
                button.Click += (sender, args) => Apply(preset);
                buttons.Add(button);
                swatches.Children.Add(button);
            }
            Content = swatches;

            // Polling keeps the enabled state roughly in step with the host selection, because the
            // host sends no selection event here.
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
            timer.Tick += (sender, args) => RefreshSelection();
            Loaded += (sender, args) =>
            {
                // A failure to close the palettes only shows an informational message; the first
                // refresh and the timer start still run.
                try { SpotOutlineService.ClosePluginPalettes(application); }
                catch (System.Exception ex) { MessageBox.Show(this, "关闭刀线调色板失败：" + ex.Message, "刀线专色", MessageBoxButton.OK, MessageBoxImage.Information); }
                RefreshSelection();
                timer.Start();
            };
            Closed += (sender, args) => timer.Stop();
            PreviewKeyDown += (sender, args) =>
            {
                if (args.Key == Key.Escape)
                {
                    Close();
                    // Marking the key handled stops Escape from reaching any other handler after
                    // the window closes.
                    args.Handled = true;
                }
            };
        }

        /// <summary>
        /// Repeat clicks during an apply are ignored and all swatches are disabled first. On
        /// success the title shows the converted count. On an exception a message box appears. In
        /// both cases busy is cleared and the selection is polled again, so the buttons match the
        /// selection after the change.
        /// </summary>
        void Apply(OutlineColor preset)
        {
            if (busy)
            {
                return;
            }
            busy = true;
            foreach (Button button in buttons)
            {
                button.IsEnabled = false;
            }
            try
            {
                ApplyResult result = SpotOutlineService.Apply(application, new Settings { ColorCode = preset.Code });
                Title = "刀线 · " + result.Converted + " 条";
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, ex.Message, "刀线专色", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                busy = false;
                RefreshSelection();
            }
        }

        /// <summary>
        /// Enables all swatches only when at least one document is open and the active selection
        /// range holds one or more items; any other case leaves them disabled.
        /// </summary>
        void RefreshSelection()
        {
            if (busy)
            {
                return;
            }
            bool hasValidSelection = false;
            try
            {
                // Documents.Count is read first, so ActiveSelectionRange is only read when a
                // document exists.
                if (application != null && (int)((dynamic)application).Documents.Count > 0)
                {
                    dynamic app = application;
                    hasValidSelection = (int)app.ActiveSelectionRange.Count > 0;
                }
            }
            catch
            {
                // 取对象时机不足时维持安全禁用状态。
            }
            foreach (Button button in buttons)
            {
                button.IsEnabled = hasValidSelection;
            }
            // With no selection the title becomes the prompt text. When a selection returns, only
            // that prompt title is reset, so a count title set by Apply stays until the selection
            // is lost.
            if (!hasValidSelection)
            {
                Title = "刀线 · 请选择曲线";
            }
            else if (Title == "刀线 · 请选择曲线")
            {
                Title = "刀线专色";
            }
        }
    }
}
