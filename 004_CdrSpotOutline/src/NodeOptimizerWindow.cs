/*
 * Hosts a WPF window that previews node reduction on the current CorelDRAW selection and then
 * applies it, either as curve node reduction or as symbol reuse. Read captures a snapshot through
 * NodeOptimizerService, Calculate recomputes that same snapshot with the current settings, and
 * Apply writes it back to the document. All three go through Execute, which blocks re-entry with
 * the busy flag, locks the settings rail and owns the cancellation source. ShowSnapshot pushes a
 * snapshot into the preview, statistics and buttons and marks it current. Any settings edit calls
 * InvalidatePlan, which keeps Apply disabled until the preview is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using CdrSpotOutline.Nodes;
using ParametricDieline;

namespace CdrSpotOutline
{
public sealed class NodeOptimizerWindow : Window
{
    /// <summary>
    /// COM application object. It may be null, in which case Read creates one on first use and
    /// keeps it for later reads and Apply.
    /// </summary>
    private object application;
    /// <summary>
    /// Runs the capture and apply work. Report also asks it whether the caller is on its host
    /// thread.
    /// </summary>
    private NodeExecution execution;
    /// <summary>
    /// Last captured selection. Calculate changes it in place, and a successful Apply sets it back
    /// to null, so a new Read is needed.
    /// </summary>
    private NodeSnapshot snapshot;
    /// <summary>
    /// The default equals the middle preset value, so a fresh window starts at the same strength as
    /// that button.
    /// </summary>
    private readonly TextBox tolerance = new TextBox { Text = "0.02" };
    private readonly CheckBox corners = new CheckBox { Content = "保护明显转角", IsChecked = false };
    private readonly ComboBox optimizationMode = new ComboBox
    {
        ItemsSource = new[] { "普通曲线减点", "矢量符号复用" },
        SelectedIndex = 0
    };
    private readonly TextBlock modeHelp = new TextBlock
    {
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 20d,
        Foreground = TextCorrectionVisuals.Muted,
        Margin = new Thickness(0d, 8d, 0d, 0d)
    };
    private readonly TextBlock errorHelp = new TextBlock
    {
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 20d,
        Foreground = TextCorrectionVisuals.Muted,
        Margin = new Thickness(0d, 6d, 0d, 12d)
    };
    private readonly StackPanel curveSettings = new StackPanel();
    private readonly TextBlock status = new TextBlock
    {
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 21d
    };
    private readonly TextBlock statistics = new TextBlock
    {
        Text = "选中曲线后读取，查看可减少的节点。",
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 23d
    };
    private readonly TextBlock detail = new TextBlock
    {
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 21d,
        Foreground = TextCorrectionVisuals.Muted
    };
    private readonly NodeOptimizerPreview preview = new NodeOptimizerPreview();
    private readonly TextBlock welcome = new TextBlock
    {
        Text = "在 CorelDRAW 中选中曲线或群组\n点击「读取选区」查看优化预览",
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        FontSize = 16d,
        LineHeight = 30d,
        Foreground = TextCorrectionVisuals.Muted
    };
    private readonly Button read;
    private readonly Button calculate;
    private readonly Button apply;
    private readonly Button cancel;
    private readonly StackPanel settings;
    private readonly ProgressBar progress = new ProgressBar
    {
        Height = 3d,
        IsIndeterminate = true,
        Visibility = Visibility.Collapsed,
        Foreground = Visuals.Green
    };
    private CancellationTokenSource cancellation;
    /// <summary>
    /// Measures time since the last progress message was shown, for the 120 ms throttle in Report.
    /// </summary>
    private readonly Stopwatch reporting = Stopwatch.StartNew();
    /// <summary>
    /// True while Execute runs. It blocks a second operation and tells Closing and Escape whether
    /// there is anything to cancel.
    /// </summary>
    private bool busy;
    /// <summary>
    /// True only while the snapshot's plan matches the settings on screen. Apply refuses to run
    /// otherwise.
    /// </summary>
    private bool current;

    /// <summary>
    /// Index 1 maps to Symbols, and any other index, including -1 for no selection, maps to Curves.
    /// </summary>
    private NodeOptimizationMode SelectedMode
    {
        get
        {
            return optimizationMode.SelectedIndex == 1
                ? NodeOptimizationMode.Symbols
                : NodeOptimizationMode.Curves;
        }
    }

    /// <summary>
    /// app may be null, in which case Read creates the application object on demand.
    /// </summary>
    public NodeOptimizerWindow(object app)
    {
        this.application = app;
        this.execution = new NodeExecution(app);
        this.Title = "节点优化";
        this.Width = 1040d;
        this.Height = 700d;
        this.MinWidth = 860d;
        this.MinHeight = 580d;
        TextCorrectionVisuals.Configure(this);
        AutomationProperties.SetAutomationId(this, "NodeOptimizerWindow");

        DockPanel root = new DockPanel();
        Grid footerGrid = new Grid { Margin = new Thickness(20d, 12d, 20d, 16d) };
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition());
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel statusHost = new StackPanel
        {
            Margin = new Thickness(0d, 0d, 20d, 0d),
            VerticalAlignment = VerticalAlignment.Center
        };
        statusHost.Children.Add(this.status);
        statusHost.Children.Add(this.progress);
        footerGrid.Children.Add(statusHost);
        AutomationProperties.SetLiveSetting(this.status, AutomationLiveSetting.Polite);
        StackPanel actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 1);
        footerGrid.Children.Add(actions);
        // Outside Execute the source is null, so this click does nothing then.
        cancel = Button("取消", "NodeCancel", delegate
        {
            if (cancellation != null) cancellation.Cancel();
        });
        cancel.Visibility = Visibility.Collapsed;
        apply = Button("应用优化", "NodeApply", async () => await Apply(), true);
        apply.IsEnabled = false;
        actions.Children.Add(cancel);
        actions.Children.Add(apply);

        Border footer = new Border
        {
            BorderBrush = TextCorrectionVisuals.Line,
            BorderThickness = new Thickness(0d, 1d, 0d, 0d),
            Child = footerGrid
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        Grid main = new Grid();
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(286d) });
        main.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(main);

        settings = new StackPanel { Margin = new Thickness(20d, 20d, 20d, 20d) };
        read = Button("读取选区", "NodeRead", async () => await Read());
        settings.Children.Add(read);
        settings.Children.Add(Label("处理方式", 16d));
        AutomationProperties.SetName(optimizationMode, "处理方式");
        AutomationProperties.SetAutomationId(optimizationMode, "NodeOptimizationMode");
        settings.Children.Add(optimizationMode);
        settings.Children.Add(modeHelp);
        settings.Children.Add(Label("优化强度", 16d));
        Grid presets = new Grid();
        // Each of the three preset buttons fills the tolerance box, and that fires TextChanged and
        // so InvalidatePlan.
        for (int i = 0; i < 3; i++)
            presets.ColumnDefinitions.Add(new ColumnDefinition());
        string[] names = { "精细", "均衡", "较强" };
        double[] values = { 0.005, 0.02, 0.1 };
        for (int i = 0; i < 3; i++)
        {
            // A C# for loop shares one variable across iterations, so without this copy every
            // handler would read i == 3 and index past the values array.
            int index = i;
            Button b = Button(names[i], "NodePreset" + i, delegate { tolerance.Text = values[index].ToString(CultureInfo.InvariantCulture); });
            b.Padding = new Thickness(6d, 5d, 6d, 5d);
            b.Margin = new Thickness(0d, 0d, i == 2 ? 0d : 6d, 0d);
            Grid.SetColumn(b, i);
            presets.Children.Add(b);
        }
        settings.Children.Add(presets);
        settings.Children.Add(Label("允许轮廓误差（mm）", 16d));
        AutomationProperties.SetName(tolerance, "允许轮廓误差，毫米");
        settings.Children.Add(tolerance);
        settings.Children.Add(errorHelp);
        curveSettings.Children.Add(corners);
        curveSettings.Children.Add(new TextBlock
        {
            Text = "保留 60° 及以上的转向。",
            Foreground = TextCorrectionVisuals.Muted,
            Margin = new Thickness(0d, 6d, 0d, 12d)
        });
        settings.Children.Add(curveSettings);
        calculate = Button("更新预览", "NodeCalculate", async () => await Calculate());
        calculate.IsEnabled = false;
        settings.Children.Add(calculate);

        Border rail = new Border
        {
            Background = TextCorrectionVisuals.Surface,
            BorderBrush = TextCorrectionVisuals.Line,
            BorderThickness = new Thickness(0d, 0d, 1d, 0d),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = settings
            }
        };
        main.Children.Add(rail);

        DockPanel canvasHost = new DockPanel { Margin = new Thickness(16d) };
        Grid.SetColumn(canvasHost, 1);
        main.Children.Add(canvasHost);

        WrapPanel modes = new WrapPanel { Margin = new Thickness(0d, 0d, 0d, 12d) };
        string[] labels = { "叠加对比", "原始轮廓", "优化轮廓" };
        for (int i = 0; i < 3; i++)
        {
            // Per-iteration copy for the same closure reason as the presets. Preview mode 0, 1 and
            // 2 follow the order of labels.
            int mode = i;
            RadioButton radio = new RadioButton
            {
                Content = labels[i],
                GroupName = "NodePreviewMode",
                IsChecked = i == 0,
                Margin = new Thickness(0d, 0d, 14d, 0d),
                VerticalAlignment = VerticalAlignment.Center
            };
            radio.Checked += delegate
            {
                preview.Mode = mode;
                preview.InvalidateVisual();
            };
            modes.Children.Add(radio);
        }
        DockPanel.SetDock(modes, Dock.Top);
        canvasHost.Children.Add(modes);

        WrapPanel tools = new WrapPanel { Margin = new Thickness(0d, 0d, 0d, 12d) };
        tools.Children.Add(Button("适合窗口", "NodeFit", preview.Fit));
        tools.Children.Add(Button("查看变化", "NodeChanges", delegate
        {
            // Works only after a Read, because there are no changes to focus on before a snapshot
            // exists.
            if (snapshot != null) preview.FocusChanges(snapshot);
        }));
        CheckBox nodes = new CheckBox
        {
            Content = "放大显示节点",
            Margin = new Thickness(8d, 0d, 0d, 0d),
            VerticalAlignment = VerticalAlignment.Center
        };
        nodes.Checked += delegate { preview.ShowNodes = true; preview.InvalidateVisual(); };
        nodes.Unchecked += delegate { preview.ShowNodes = false; preview.InvalidateVisual(); };
        tools.Children.Add(nodes);
        DockPanel.SetDock(tools, Dock.Top);
        canvasHost.Children.Add(tools);

        Grid metrics = new Grid { Margin = new Thickness(0d, 0d, 0d, 12d) };
        metrics.ColumnDefinitions.Add(new ColumnDefinition());
        metrics.ColumnDefinitions.Add(new ColumnDefinition());
        statistics.Margin = new Thickness(0d, 0d, 16d, 0d);
        metrics.Children.Add(statistics);
        Grid.SetColumn(detail, 1);
        metrics.Children.Add(detail);
        DockPanel.SetDock(metrics, Dock.Top);
        canvasHost.Children.Add(metrics);

        TextBlock legend = new TextBlock
        {
            Text = "灰线 / 方点：原始" + "  ·  " + "绿线 / 圆点：优化\n"
                + "滚轮缩放，拖动平移；聚焦画布后，方向键平移，＋/－缩放，Home 适合窗口。\n"
                + "此处比较几何轮廓；填充和描边效果以 CorelDRAW 画布为准。",
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20d,
            Foreground = TextCorrectionVisuals.Muted,
            Margin = new Thickness(0d, 10d, 0d, 0d)
        };
        DockPanel.SetDock(legend, Dock.Bottom);
        canvasHost.Children.Add(legend);

        Grid canvasGrid = new Grid();
        canvasGrid.Children.Add(preview);
        // The welcome text covers the preview in the same grid cell until ShowSnapshot collapses
        // it.
        canvasGrid.Children.Add(welcome);
        canvasHost.Children.Add(new Border
        {
            BorderBrush = TextCorrectionVisuals.Line,
            BorderThickness = new Thickness(1d),
            Child = canvasGrid
        });
        AutomationProperties.SetName(preview, "轮廓对比画布");
        AutomationProperties.SetHelpText(preview, "方向键平移，加减号缩放，Home 适合窗口。灰色方点表示原始节点，绿色圆点表示优化节点。");

        // Any change to tolerance, corner protection or mode makes the current plan stale.
        tolerance.TextChanged += delegate { InvalidatePlan(); };
        corners.Checked += delegate { InvalidatePlan(); };
        corners.Unchecked += delegate { InvalidatePlan(); };
        // UpdateMode runs first, so the help text and the corner panel already match the new mode
        // when the plan is invalidated.
        optimizationMode.SelectionChanged += delegate { UpdateMode(); InvalidatePlan(); };
        // Fills the help texts for the initial Curves selection, because SelectionChanged has not
        // fired yet.
        UpdateMode();
        // While busy, the close is refused and the work is cancelled instead. Execute's finally
        // block can then restore the controls, and the user must close again afterwards.
        this.Closing += delegate (object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (busy)
            {
                if (cancellation != null) cancellation.Cancel();
                e.Cancel = true;
                SetStatus("正在取消并完成收尾，请稍候再关闭。", false);
            }
        };
        // Escape cancels only while an operation runs. Otherwise the key passes through untouched.
        this.PreviewKeyDown += delegate (object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape && busy)
            {
                if (cancellation != null) cancellation.Cancel();
                e.Handled = true;
            }
        };

        TextCorrectionVisuals.Shell(this, root, null);
        SetStatus("读取与预览保留原图。应用后可在 CorelDRAW 按 Ctrl+Z 撤销。");
    }

    /// <summary>
    /// Hides the corner-protection panel in symbol mode and swaps both help texts. The ranges they
    /// state match the minimums enforced by Tolerance.
    /// </summary>
    private void UpdateMode()
    {
        bool symbols = SelectedMode == NodeOptimizationMode.Symbols;
        curveSettings.Visibility = symbols ? Visibility.Collapsed : Visibility.Visible;
        modeHelp.Text = symbols
            ? "重复图案共用矢量母版。展开后恢复全部曲线节点，可编辑母版统一修改图案。"
            : "精简直线段上的冗余节点，保留普通曲线、贝塞尔段及对象样式。";
        errorHelp.Text = symbols
            ? "0.0002–1 mm。数值越大，可匹配的近似图案越多。"
            : "0.0001–1 mm。数值越大，减点幅度与细节变化也越大。";
    }

    private TextBlock Label(string text, double above)
    {
        return new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0d, above, 0d, 8d)
        };
    }

    /// <summary>
    /// Looks up the style from this.Resources by key, so the styles must be in place before the
    /// first call. The automation name is the same as the visible text.
    /// </summary>
    private Button Button(string text, string id, Action action, bool primary = false)
    {
        Button b = new Button { Content = text, Margin = new Thickness(0d, 0d, 6d, 0d) };
        b.Style = (Style)this.Resources[primary ? "PrimaryButton" : "ActionButton"];
        AutomationProperties.SetAutomationId(b, id);
        AutomationProperties.SetName(b, text);
        b.Click += delegate { action(); };
        return b;
    }

    /// <summary>
    /// Leaves the canvas showing the last preview. It rewrites the statistics and status only when
    /// a snapshot exists; before the first Read there is nothing stale to report.
    /// </summary>
    private void InvalidatePlan()
    {
        current = false;
        apply.IsEnabled = false;
        if (snapshot != null)
        {
            statistics.Text = "设置已更改 · 统计待更新";
            detail.Text = "";
            SetStatus("画布显示上次预览，点击“更新预览”查看当前方式与强度的结果。");
        }
    }

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Float, which allows no thousands
    /// separator, so "0,02" is rejected. The NaN test is needed because NaN fails both range
    /// comparisons; infinity fails the upper bound. For example, "0.0001" passes in curve mode but
    /// throws in symbol mode, where the message shows the minimum as 0.0002. The exception reaches
    /// Execute and appears as red status text.
    /// </summary>
    private double Tolerance()
    {
        double minimum = SelectedMode == NodeOptimizationMode.Symbols ? 0.0002 : 0.0001;
        double value;
        if (!double.TryParse(tolerance.Text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out value) || double.IsNaN(value)
            || value < minimum || value > 1d)
        {
            throw new InvalidOperationException(
                "请填写 " + minimum.ToString("0.####", CultureInfo.InvariantCulture)
                + "–1 mm 的轮廓误差，再更新预览。");
        }
        return value;
    }

    /// <summary>
    /// Setting the mode, tolerance and corner controls fires their change handlers, which call
    /// InvalidatePlan. That is why current is set true only after them. reset is passed to
    /// preview.Load, and Calculate passes false to recompute without resetting the preview.
    /// </summary>
    internal void ShowSnapshot(NodeSnapshot value, bool reset = true)
    {
        snapshot = value;
        optimizationMode.SelectedIndex = value.Mode == NodeOptimizationMode.Symbols ? 1 : 0;
        tolerance.Text = value.Tolerance.ToString("R", CultureInfo.InvariantCulture);
        corners.IsChecked = value.ProtectCorners;
        current = true;
        preview.Load(value, reset);
        welcome.Visibility = Visibility.Collapsed;
        // A snapshot with no nodes gives 0% rather than a division by zero. For example, Before
        // 1000 and After 850 gives 15.00%.
        double percent = value.Before == 0
            ? 0d : 100d * (value.Before - value.After) / value.Before;
        if (value.Mode == NodeOptimizationMode.Symbols)
        {
            NodeReusePlan reuse = value.Reuse;
            statistics.Text = string.Format(
                "母版节点 {0:N0}\n独立曲线节点 {1:N0}\n合计存储 {2:N0} · 展开后 {3:N0}",
                reuse.DefinitionNodes, reuse.OrdinaryNodes,
                reuse.StoredNodes, reuse.ExpandedNodes);
            detail.Text = string.Format(
                "{0:N0} 个母版 · {1:N0} 个实例\n轮廓偏差上限 {2:0.######} mm\n"
                + "拆分 {3:N0} 个复合曲线 · 保留 {4:N0} 个其他对象",
                reuse.DefinitionCount, reuse.Instances, reuse.MaximumDeviation,
                reuse.SplitObjects, value.Skipped);
            // With no instances it suggests other settings. If compound curves are split it warns
            // that the instance count grows. Otherwise it reports a normal update.
            SetStatus(reuse.Instances == 0
                ? "当前选区没有可复用的重复曲线。可调整误差或使用普通曲线减点。"
                : reuse.SplitObjects > 0
                    ? "将把无填充复合曲线整理为符号群组。实例数量会增加，请保存副本后测试操作速度。"
                    : "预览已更新。符号保持矢量；展开节点数保持。请放大检查轮廓后应用。");
        }
        else
        {
            statistics.Text = string.Format(
                "{0:N0} → {1:N0} 个节点\n减少 {2:N0} 个 · {3:0.00}%",
                value.Before, value.After, value.Before - value.After, percent);
            detail.Text = string.Format(
                "{0:N0} 个曲线对象\n最大轮廓偏差 {1:0.######} mm\n保留 {2:N0} 个其他对象或容器",
                value.Shapes.Count, value.Deviation, value.Skipped);
            // Below a 1% reduction, the status says that few nodes can be removed.
            SetStatus(percent < 1d
                ? "当前图形多为有效转角，可减少的节点较少。可调整误差，并放大检查细节。"
                : "预览已更新。请放大查看变化，再应用优化。");
        }
        calculate.IsEnabled = true;
        // Apply is enabled only when the plan would change something. Execute's finally block
        // recomputes the same condition after the work returns.
        apply.IsEnabled = value.HasChanges;
    }

    /// <summary>
    /// Settings are read and validated before any work starts, so a bad tolerance fails before the
    /// application object is created. Creation goes through NodeSta.Run and throws if the ProgID is
    /// not registered.
    /// </summary>
    private async Task Read()
    {
        await Execute(async delegate (CancellationToken token)
        {
            double limit = Tolerance();
            bool protect = corners.IsChecked.GetValueOrDefault();
            NodeOptimizationMode mode = SelectedMode;
            if (application == null)
                application = await NodeSta.Run(delegate
                {
                    Type type = Type.GetTypeFromProgID("CorelDRAW.Application.22");
                    if (type == null) throw new InvalidOperationException("请先安装并打开 CorelDRAW 2020，再读取选区。");
                    return Activator.CreateInstance(type);
                });
            NodeSnapshot result = await execution.Run(delegate
            {
                return NodeOptimizerService.Capture(
                    application, limit, protect, token, Report, mode);
            });
            ShowSnapshot(result);
        });
    }

    /// <summary>
    /// Recalculate runs on the thread pool and mutates the existing snapshot, which ShowSnapshot
    /// then redisplays without resetting the preview. This button is enabled only when a snapshot
    /// exists.
    /// </summary>
    private async Task Calculate()
    {
        await Execute(async delegate (CancellationToken token)
        {
            double limit = Tolerance();
            bool protect = corners.IsChecked.GetValueOrDefault();
            NodeOptimizationMode mode = SelectedMode;
            await Task.Run(delegate
            {
                NodeOptimizerService.Recalculate(snapshot, limit, protect, token, mode);
            });
            ShowSnapshot(snapshot, false);
        });
    }

    /// <summary>
    /// A stale plan is rejected before anything touches the document. The status text reads
    /// snapshot counts before snapshot is cleared, so these steps must stay in this order.
    /// </summary>
    private async Task Apply()
    {
        await Execute(async delegate (CancellationToken token)
        {
            if (!current) throw new InvalidOperationException("请先更新预览。");
            await execution.Run(delegate
            {
                NodeOptimizerService.Apply(application, snapshot, token, Report);
                return true;
            });
            if (snapshot.Mode == NodeOptimizationMode.Symbols)
            {
                SetStatus(string.Format(
                    "已生成 {0:N0} 个母版、{1:N0} 个矢量实例。Ctrl+Z 可整体撤销；继续处理请重新读取选区。",
                    snapshot.Reuse.DefinitionCount, snapshot.Reuse.Instances));
            }
            else
            {
                SetStatus(string.Format(
                    "已减少 {0:N0} 个节点。可在 CorelDRAW 按 Ctrl+Z 撤销；继续处理请重新读取选区。",
                    snapshot.Before - snapshot.After));
            }
            // Clearing these makes Execute's finally block disable both Calculate and Apply, which
            // forces a new Read.
            current = false;
            snapshot = null;
        });
    }

    /// <summary>
    /// Drops messages that come less than 120 ms after the last shown one. On the execution host
    /// thread it sets the status directly and calls execution.Respond. From any other thread it
    /// posts to the dispatcher. The busy check discards messages that arrive after the operation
    /// has ended.
    /// </summary>
    private void Report(string text)
    {
        if (reporting.ElapsedMilliseconds < 120) return;
        reporting.Restart();
        if (execution.IsHostThread)
        {
            if (busy) SetStatus(text);
            execution.Respond();
            return;
        }
        this.Dispatcher.BeginInvoke(new Action(delegate
        {
            if (busy) SetStatus(text);
        }));
    }

    /// <summary>
    /// Error text is drawn in firebrick and normal text in the theme ink brush.
    /// </summary>
    private void SetStatus(string text, bool error = false)
    {
        status.Text = text;
        status.Foreground = error ? Brushes.Firebrick : TextCorrectionVisuals.Ink;
    }

    /// <summary>
    /// Returns at once if an operation is already running, so repeated clicks are ignored rather
    /// than queued. The work runs inside a DocumentOperation.Enter scope.
    /// </summary>
    private async Task Execute(Func<CancellationToken, Task> work)
    {
        if (busy) return;
        busy = true;
        settings.IsEnabled = false;
        apply.IsEnabled = false;
        cancel.Visibility = Visibility.Visible;
        progress.Visibility = Visibility.Visible;
        cancellation = new CancellationTokenSource();
        SetStatus("正在处理选区，请稍候…");
        try
        {
            using (DocumentOperation.Enter())
                await work(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            current = false;
            SetStatus("操作已取消。重新读取选区后可继续预览。");
        }
        catch (Exception error)
        {
            current = false;
            SetStatus(error.Message, true);
        }
        finally
        {
            // The finally block runs on every path, so the buttons and progress bar are always
            // restored. Calculate depends only on a snapshot existing, while Apply also needs a
            // current plan with changes.
            cancellation.Dispose();
            cancellation = null;
            busy = false;
            settings.IsEnabled = true;
            read.IsEnabled = true;
            calculate.IsEnabled = snapshot != null;
            apply.IsEnabled = current && snapshot != null && snapshot.HasChanges;
            cancel.Visibility = Visibility.Collapsed;
            progress.Visibility = Visibility.Collapsed;
        }
    }
}
}
