/*
 * Builds a three-tab settings panel and saves it: generation font, CMYK text colour and
 * delete-original switches; the online proofreading model connection and glossary; and the OCR
 * component and local font catalog resources. The constructor loads stored values into the
 * controls, and the Loaded handler then checks which OCR components are ready. Every long-running
 * action (resource check, download, font collection, connection test, model fetch) first claims
 * the single `resourceTask` token source, so only one can run at a time. Each action releases the
 * token source in its finally block and then runs any leave callback that `RequestLeave` queued
 * while it was busy. `Save` validates both settings objects before writing anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CdrSpotOutline.TextRecovery;

namespace CdrSpotOutline
{
    /// <summary>
    /// Settings editor for text generation, proofreading and recognition resources; raises `Saved`
    /// after a successful save.
    /// </summary>
    public sealed class TextCorrectionSettingsView : UserControl
    {
        /// <summary>
        /// OCR runtime that reports component sizes, checks readiness and downloads components;
        /// taken from the recovery service when one is given.
        /// </summary>
        private readonly OcrRuntime runtime;
        /// <summary>
        /// Collects the local font catalog, reporting progress through the callback and returning
        /// the collected fonts.
        /// </summary>
        private readonly Func<CancellationToken, Action<object>, Task<object>> refreshFonts;
        /// <summary>
        /// Installed font family names, de-duplicated and sorted case-insensitively; used to fill
        /// the font list and to check the saved font.
        /// </summary>
        private readonly string[] familyNames;
        /// <summary>
        /// Non-null while a background action runs and acts as the busy flag; each action creates
        /// it, and its finally block disposes it and clears it.
        /// </summary>
        private CancellationTokenSource resourceTask;
        /// <summary>
        /// Set by `Shutdown`; progress reports are ignored once it is true.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Callback queued by `RequestLeave` while busy; it runs once, when the running action
        /// finishes.
        /// </summary>
        private Action leaveWhenIdle;
        /// <summary>
        /// Raised only after both settings objects and the preferences have been written without
        /// error.
        /// </summary>
        public event EventHandler Saved;
        /// <summary>
        /// True while any background action holds `resourceTask`, including the resource check
        /// started on load.
        /// </summary>
        internal bool IsBusy { get { return resourceTask != null; } }
        /// <summary>
        /// Parameterless form with no recovery service: creates its own OCR runtime and enumerates
        /// fonts directly.
        /// </summary>
        public TextCorrectionSettingsView() : this(null) { }

        private readonly TextBox url = new TextBox();
        private readonly TextBox endpoint = new TextBox();
        private readonly TextBox timeout = new TextBox();
        private readonly TextBox glossary = new TextBox();
        /// <summary>
        /// Editable, so the user can type a model name that the fetched list does not contain.
        /// </summary>
        private readonly ComboBox model = new ComboBox { IsEditable = true, IsTextSearchEnabled = true, MaxDropDownHeight = 180, MinHeight = 28, Padding = new Thickness(6,3,6,3) };
        /// <summary>
        /// Starts disabled and is enabled only after the initial resource check finishes.
        /// </summary>
        private readonly Button fetchModels = new Button { Content = "拉取模型", IsEnabled = false, Margin = new Thickness(6,0,0,0) };
        /// <summary>
        /// The model-list request is held in a field, so `FetchModelsAsync` goes through whatever
        /// delegate this holds.
        /// </summary>
        private Func<TextCorrectionSettings, string, CancellationToken, Task<List<string>>> fetchModelNames = (settings, secret, token) =>
            TextCorrectionClient.FetchModelsAsync(settings, secret, token, null);
        private readonly TextBox key = new TextBox();
        /// <summary>
        /// Disabled until the initial resource check finishes, like the model fetch button.
        /// </summary>
        private readonly Button testConnection = new Button { Content = "检测连接", IsEnabled = false };
        /// <summary>
        /// Factory for the proofreading client used by the connection test. The client it returns
        /// is disposed after a single request.
        /// </summary>
        private Func<TextCorrectionSettings, string, TextCorrectionClient> createCorrectionClient =
            (settings, secret) => new TextCorrectionClient(settings, secret, null);
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = TextCorrectionVisuals.Muted };
        private readonly ComboBox generationFont = new ComboBox { IsEditable = true, IsTextSearchEnabled = true, MaxDropDownHeight = 230 };
        private readonly CheckBox customColor = new CheckBox { Content = "指定文字颜色" };
        /// <summary>
        /// Four switches, in this order: after recognition, after correction, after merge, after
        /// split. The order must match the `removals` array and the properties that `Save` writes.
        /// </summary>
        private readonly CheckBox[] deleteOriginals = new[] { "识别后删除原稿", "纠错后删除原稿", "合并后删除原稿", "拆分后删除原稿" }
            .Select(label => new CheckBox { Content = label }).ToArray();
        /// <summary>
        /// C, M, Y and K percentage boxes, in that order.
        /// </summary>
        private readonly TextBox[] channels = Enumerable.Range(0, 4).Select(_ => new TextBox()).ToArray();
        private readonly Border colorPreview = new Border { Width = 22, Height = 22, BorderThickness = new Thickness(1), BorderBrush = TextCorrectionVisuals.Line, CornerRadius = new CornerRadius(4), Background = Brushes.Black, ToolTip = "屏幕近似预览，生成使用 CMYK 色值。" };
        private readonly TextBlock fontState = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly Button collect = new Button { Content = "采集字库" };
        private readonly Button cancel = new Button { Content = "取消", Visibility = Visibility.Collapsed };
        private readonly Button save = new Button { Content = "保存设置" };
        private readonly ProgressBar progress = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed, Margin = new Thickness(0,0,0,12) };
        /// <summary>
        /// Mode keys passed to the OCR runtime. Their index lines up with `ocrStates`, `downloads`,
        /// `ocrReady` and the component labels.
        /// </summary>
        private readonly string[] ocrModes = { "quick", "standard", "strong" };
        private readonly TextBlock[] ocrStates = Enumerable.Range(0, 3).Select(_ => new TextBlock { Text = "正在检查…", FontSize = 11,
            Foreground = TextCorrectionVisuals.Muted }).ToArray();
        private readonly Button[] downloads = Enumerable.Range(0, 3).Select(_ => new Button {
            Content = "下载", IsEnabled = false, MinWidth = 52 }).ToArray();
        /// <summary>
        /// Readiness of each OCR mode from the latest `CheckResourcesAsync`.
        /// </summary>
        private readonly bool[] ocrReady = new bool[3];
        /// <summary>
        /// These settings have no control on this panel. `Fill` stores their loaded values here,
        /// and `ModelSettings` writes them back so that saving keeps them.
        /// </summary>
        private string legacyOcrUrl = new TextCorrectionSettings().OcrUrl;
        private int maxChunkChars = 3000;
        private int maxOutputTokens = 4096;
        private int legacyOcrTimeout = 45;
        private bool useJsonMode = true;

        /// <summary>
        /// Builds the whole UI in code, loads both settings stores, and hooks Loaded to run the
        /// first resource check.
        /// </summary>
        internal TextCorrectionSettingsView(RecoveryService recovery)
        {
            // Without a recovery service, a standalone runtime is created, so the panel still
            // works when opened on its own.
            runtime = recovery?.Runtime ?? new OcrRuntime(null);
            Resources = TextCorrectionVisuals.Resources();
            Background = Brushes.White; Foreground = TextCorrectionVisuals.Ink; FontFamily = new FontFamily("Microsoft YaHei UI"); FontSize = 12; UseLayoutRounding = true;
            // Derives compact styles from the themed resources via BasedOn and puts them back
            // under the same keys. This must happen before any control is given those styles, or
            // that control keeps the unadjusted look.
            var compactButton = new Style(typeof(Button), (Style)Resources["ActionButton"]);
            compactButton.Setters.Add(new Setter(Control.MinHeightProperty, 28.0));
            compactButton.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8,3,8,3)));
            compactButton.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
            Resources[typeof(Button)] = compactButton;
            foreach (var type in new[] { typeof(TextBox), typeof(PasswordBox) })
            {
                // Relies on the theme resources already holding implicit TextBox and PasswordBox
                // styles to inherit from.
                var compactField = new Style(type, (Style)Resources[type]);
                compactField.Setters.Add(new Setter(Control.MinHeightProperty, 28.0));
                compactField.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6,3,6,3)));
                Resources[type] = compactField;
            }
            var tabItemStyle = new Style(typeof(TabItem), (Style)Resources["SettingsTab"]);
            tabItemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4)));
            tabItemStyle.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
            var tabStyle = new Style(typeof(TabControl), (Style)Resources["SettingsTabs"]);
            tabStyle.Setters.Add(new Setter(ItemsControl.ItemContainerStyleProperty, tabItemStyle));
            tabStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0,12,0,0)));
            // Replaces the tab style before the TabControl below looks it up.
            Resources["SettingsTabs"] = tabStyle;
            var switchStyle = new Style(typeof(CheckBox), (Style)Resources["SettingsSwitch"]);
            switchStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 27.0));
            switchStyle.Setters.Add(new Setter(Control.FontSizeProperty, 11.0));
            Resources["SettingsSwitch"] = switchStyle;
            generationFont.MinHeight = 30; colorPreview.Width = colorPreview.Height = 20;
            save.MinHeight = 28; save.FontSize = 12; save.Padding = new Thickness(8, 3, 8, 3);

            // Font families can share a Source name, hence the Distinct call; current-culture
            // sorting orders the names as the user would expect.
            familyNames = Fonts.SystemFontFamilies.Select(f => f.Source).Distinct()
                .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase).ToArray();
            // With no recovery service, enumeration runs on the thread pool and publishes the
            // result through `CdrFonts.SetCatalog`. Otherwise the service's own refresh method is
            // used.
            refreshFonts = recovery == null ?
                (async (token, report) => {
                    var fonts = await Task.Run(() => CdrFonts.Enumerate(familyNames, token, report), token);
                    CdrFonts.SetCatalog(fonts); return fonts;
                }) : new Func<CancellationToken, Action<object>, Task<object>>(recovery.RefreshFontsAsync);
            var root = new DockPanel { Margin = new Thickness(12, 10, 12, 10) };
            // The footer is docked to the bottom first, so the tab control added later fills the
            // remaining space.
            var footer = new StackPanel { }; DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
            footer.Children.Add(new Border { Height = 1, Background = TextCorrectionVisuals.Line, Margin = new Thickness(0,8,0,0) });
            status.FontSize = 11;
            // Polite live setting lets screen readers announce status changes without
            // interrupting.
            status.Margin = new Thickness(0, 6, 0, 6); AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            footer.Children.Add(status);
            progress.Style = (Style)Resources["SettingsProgress"];
            footer.Children.Add(progress);
            var footerButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            footer.Children.Add(footerButtons);
            cancel.Margin = new Thickness(0,0,8,0);
            // Cancel only signals the token; the running action's own finally block resets the UI.
            // The button disables itself so a second click does nothing until the next action
            // re-enables it.
            cancel.Click += (s,e) => { if (resourceTask != null) resourceTask.Cancel(); cancel.IsEnabled = false; };
            footerButtons.Children.Add(cancel);
            // IsDefault makes Enter trigger Save; `Save` itself refuses to run while a background
            // action is busy.
            save.Style = (Style)Resources["PrimaryButton"]; save.MinHeight = 28; save.Padding = new Thickness(8,3,8,3); save.FontSize = 12; save.IsDefault = true; save.Click += (s,e) => Save();
            footerButtons.Children.Add(save);
            var tabs = new TabControl { Style = (Style)Resources["SettingsTabs"] };
            root.Children.Add(tabs);

            // Generation tab: the first font item is a placeholder for the CorelDRAW default font,
            // followed by every installed family.
            var generation = Page(tabs, "文字生成");
            generationFont.Items.Add("CDR 默认字体");
            foreach (var family in familyNames) generationFont.Items.Add(family);
            var fontItem = new Style(typeof(ComboBoxItem), (Style)Resources[typeof(ComboBoxItem)]);
            // A binding with no path binds to the item itself, so each entry is drawn in its own
            // font family and shows its name as a tooltip.
            fontItem.Setters.Add(new Setter(Control.FontFamilyProperty, new System.Windows.Data.Binding()));
            fontItem.Setters.Add(new Setter(Control.FontSizeProperty, 15.0));
            fontItem.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8,4,8,4)));
            fontItem.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding()));
            generationFont.ItemContainerStyle = fontItem;
            // There can be many installed families, so a virtualizing, recycling panel creates
            // containers only for the rows on screen.
            generationFont.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
            VirtualizingPanel.SetIsVirtualizing(generationFont, true);
            VirtualizingPanel.SetVirtualizationMode(generationFont, VirtualizationMode.Recycling);
            Field(generation, "生成字体", generationFont);
            Hint(generation, "输入名称查找；关闭「匹配字体」时使用。", 4);
            var colorRow = new DockPanel { Margin = new Thickness(0,10,0,6) };
            DockPanel.SetDock(colorPreview, Dock.Right); colorRow.Children.Add(colorPreview);
            customColor.Content = "指定颜色 · CMYK %";
            colorRow.Children.Add(customColor);
            generation.Children.Add(colorRow);
            var colorGrid = new Grid();
            for (var i = 0; i < 4; i++) colorGrid.ColumnDefinitions.Add(new ColumnDefinition());
            var labels = new[] { "C · 青", "M · 品红", "Y · 黄", "K · 黑" };
            for (var index = 0; index < 4; index++)
            {
                var cell = new DockPanel { Margin = new Thickness(index == 0 ? 0 : 6, 0, 0, 0) };
                Grid.SetColumn(cell, index); colorGrid.Children.Add(cell);
                // Shows only the first character of each channel label; the full label becomes the
                // accessible name on the text box.
                var label = new Label { Content = labels[index].Substring(0,1), Target = channels[index], Padding = new Thickness(0), Width = 12, VerticalContentAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(label, Dock.Left); cell.Children.Add(label);
                channels[index].MinHeight = channels[index].Height = 26; channels[index].Padding = new Thickness(4,3,4,3);
                // Defaults to plain black: C, M and Y at 0 and K at 100.
                channels[index].Text = index == 3 ? "100" : "0";
                AutomationProperties.SetName(channels[index], labels[index] + " %"); cell.Children.Add(channels[index]);
                // Each edit refreshes the swatch. Text that is not a valid percentage leaves the
                // previous colour in place.
                channels[index].TextChanged += (s,e) => PreviewColor();
            }
            generation.Children.Add(colorGrid);
            var preset = new WrapPanel { Margin = new Thickness(0,6,0,0) };
            foreach (var item in new[] {
                new { Name = "单黑", Values = new[] {0,0,0,100} },
                new { Name = "白色", Values = new[] {0,0,0,0} },
                new { Name = "青色", Values = new[] {100,0,0,0} },
                new { Name = "品红", Values = new[] {0,100,0,0} } })
            {
                var button = new Button { Content = item.Name, Margin = new Thickness(0, 0, 6, 0), MinHeight = 24, Padding = new Thickness(7,2,7,2), FontSize = 11 };
                // Each preset writes all four channel boxes; those edits fire TextChanged, which
                // updates the preview.
                button.Click += (s, e) => { for (var i = 0; i < 4; i++) channels[i].Text = item.Values[i].ToString(); };
                preset.Children.Add(button);
            }
            generation.Children.Add(preset);
            Hint(generation, "关闭时沿用原色，图片采用单黑。", 4);
            // The channel grid and presets can be edited only while a custom colour is on; they
            // start disabled until the stored settings switch it on.
            customColor.Checked += (s,e) => colorGrid.IsEnabled = preset.IsEnabled = true;
            customColor.Unchecked += (s,e) => colorGrid.IsEnabled = preset.IsEnabled = false;
            colorGrid.IsEnabled = preset.IsEnabled = false;
            var options = TextGenerationSettings.Load();
            // An empty stored font means the default font, shown as the placeholder item; `Save`
            // maps the placeholder back to an empty string.
            generationFont.Text = options.Font.Length == 0 ? "CDR 默认字体" : options.Font;
            if (options.Cmyk != null) for (var i = 0; i < 4; i++) channels[i].Text = options.Cmyk[i].ToString();
            // A stored CMYK array means a custom colour was saved. Setting IsChecked raises
            // Checked, which enables the colour grid.
            customColor.IsChecked = options.Cmyk != null;
            PreviewColor();
            generation.Children.Add(new Border{Height=1,Background=TextCorrectionVisuals.Line,Margin=new Thickness(0,10,0,8)});
            Heading(generation, "原稿处理");
            var originalGrid = new Grid { Margin = new Thickness(0,6,0,0) };
            originalGrid.ColumnDefinitions.Add(new ColumnDefinition()); originalGrid.ColumnDefinitions.Add(new ColumnDefinition());
            originalGrid.RowDefinitions.Add(new RowDefinition()); originalGrid.RowDefinitions.Add(new RowDefinition());
            // Stored flags in the same order as the `deleteOriginals` switches.
            var removals = new[] { options.DeleteAfterRecognition, options.DeleteAfterCorrection,
                options.DeleteAfterMerge, options.DeleteAfterSplit };
            for (var index = 0; index < deleteOriginals.Length; index++)
            {
                var option = deleteOriginals[index];
                option.Style = (Style)Resources["SettingsSwitch"]; option.IsChecked = removals[index];
                // Removes the shared word for "original" from each visible label, and the
                // accessible name adds it back. Index to cell: 0→row 0 col 0, 1→row 0 col 1, 2→row
                // 1 col 0, 3→row 1 col 1.
                option.Content = ((string)option.Content).Replace("原稿", "");
                option.Margin = new Thickness(index % 2 == 0 ? 0 : 8, 0, 0, 6);
                AutomationProperties.SetName(option, option.Content + "原稿");
                Grid.SetRow(option, index / 2); Grid.SetColumn(option, index % 2); originalGrid.Children.Add(option);
            }
            generation.Children.Add(originalGrid);
            Hint(generation, "输出成功后删除，可 Ctrl+Z 撤销。", 0);

            // Proofreading tab: connection fields, model picker with fetch, key, timeout, glossary
            // JSON and config import.
            var ai = Page(tabs, "AI 校对");
            var aiHeader = new DockPanel();
            DockPanel.SetDock(testConnection, Dock.Right); aiHeader.Children.Add(testConnection);
            aiHeader.Children.Add(new TextBlock { Text = "在线校对模型", FontSize = 13, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center });
            ai.Children.Add(aiHeader);
            testConnection.Click += async (s,e) => await TestConnectionAsync();
            Hint(ai, "检测使用当前填写的配置。", 4);
            Field(ai, "服务地址（HTTPS）", url); Field(ai, "请求路径", endpoint);
            ai.Children.Add(new Label { Content = "模型名称", Target = model, Padding = new Thickness(0), Margin = new Thickness(0,8,0,4) });
            AutomationProperties.SetName(model, "模型名称"); model.ToolTip = "拉取后选择模型，也可直接输入名称。";
            var modelRow = new DockPanel();
            DockPanel.SetDock(fetchModels, Dock.Right); modelRow.Children.Add(fetchModels);
            modelRow.Children.Add(model); ai.Children.Add(modelRow);
            fetchModels.Click += async (s,e) => await FetchModelsAsync();
            Field(ai, "API 密钥（SK）", key); Field(ai, "校对超时（秒）", timeout);
            glossary.AcceptsReturn = true; glossary.Height = 110; glossary.TextWrapping = TextWrapping.Wrap;
            glossary.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            glossary.VerticalContentAlignment = VerticalAlignment.Top; AutomationProperties.SetName(glossary, "业务词库 JSON");
            // The glossary is kept in an expander because it is a tall multi-line JSON editor.
            ai.Children.Add(new Expander { Header = "业务词库 JSON", Content = glossary, Margin = new Thickness(0,12,0,8) });
            var import = new Button { Content = "导入配置", HorizontalAlignment = HorizontalAlignment.Left };
            import.Click += (s,e) => Import(); ai.Children.Add(import);

            // Resources tab: one row per OCR mode showing size and readiness, then the local font
            // catalog.
            var resources = Page(tabs, "识别资源");
            Heading(resources, "OCR 识别组件");
            var componentLabels = new[] { "快速 · PP-OCRv5", "标准 · PP-OCRv6 small", "强力 · PP-OCRv6 medium" };
            var downloadBytes = new[] { runtime.QuickDownloadBytes, runtime.DownloadBytes, runtime.MediumDownloadBytes };
            for (var i = 0; i < ocrModes.Length; i++)
            {
                // Copies the loop index, so each click handler uses its own row's mode.
                var capturedIndex = i;
                var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
                var action = downloads[i];
                DockPanel.SetDock(action, Dock.Right); action.Margin = new Thickness(8,0,0,0); row.Children.Add(action);
                AutomationProperties.SetName(action, componentLabels[i] + "下载或检查组件");
                action.Click += async (s, e) => await RunResourceAsync(ocrModes[capturedIndex]);
                var text = new StackPanel();
                // Size in MiB to one decimal; for example 15728640 bytes / 1048576 gives "15.0
                // MB".
                text.Children.Add(new TextBlock { Text = componentLabels[i] + " · " + (downloadBytes[i] / 1048576.0).ToString("F1") + " MB", FontSize = 12 });
                text.Children.Add(ocrStates[i]); row.Children.Add(text);
                resources.Children.Add(row);
            }
            Hint(resources, "强力组件共用标准运行环境。下载后可离线使用，模式在主面板选择。", 8);
            resources.Children.Add(new Border { Height = 1, Background = TextCorrectionVisuals.Line, Margin = new Thickness(0, 20, 0, 20) });
            Heading(resources, "本机字库");
            UpdateFontState(); fontState.Margin = new Thickness(0,8,0,8); resources.Children.Add(fontState);
            collect.HorizontalAlignment = HorizontalAlignment.Left; resources.Children.Add(collect);
            collect.Click += async (s,e) => await RunResourceAsync(null);
            Hint(resources, "匹配字体时自动采集；安装新字体后点击刷新。", 8);

            Content = root;
            // If stored proofreading settings fail to load, defaults are shown and the error
            // message appears in the status line.
            try
            {
                Fill(TextCorrectionSettings.Load());
                status.Text = "设置保存在本机。";
            }
            catch (Exception failure)
            {
                Fill(new TextCorrectionSettings());
                status.Text = failure.Message;
            }

            // Loaded can fire more than once, for example when the control is put back into a
            // visual tree. It runs a check only when no other action holds `resourceTask`.
            Loaded += async (s, e) =>
            {
                if (resourceTask != null) return;
                resourceTask = new CancellationTokenSource();
                try { await CheckResourcesAsync(resourceTask.Token); }
                catch (OperationCanceledException) { }
                catch (Exception failure) { status.Text = failure.Message; }
                finally
                {
                    resourceTask.Dispose(); resourceTask = null;
                    // The model, connection and download buttons start disabled and are first
                    // enabled here, after the initial check has finished or failed.
                    fetchModels.IsEnabled = testConnection.IsEnabled = true;
                    foreach (var download in downloads) download.IsEnabled = true;
                    // Reads and clears the queued callback before invoking it, so it runs only
                    // once.
                    var leave = leaveWhenIdle; leaveWhenIdle = null; if (leave != null) leave();
                }
            };
        }

        /// <summary>
        /// Runs `leave` at once when idle. Otherwise it stores `leave` and cancels the running
        /// action, whose finally block then calls it. A second call while busy replaces the stored
        /// callback.
        /// </summary>
        internal void RequestLeave(Action leave)
        {
            if (resourceTask == null) { leave(); return; }
            leaveWhenIdle = leave; resourceTask.Cancel();
        }

        /// <summary>
        /// Marks the view as closing so later progress reports are dropped. It drops any queued
        /// leave callback and cancels the running action without waiting for it.
        /// </summary>
        internal void Shutdown() { closing = true; leaveWhenIdle = null; if (resourceTask != null) resourceTask.Cancel(); }

        /// <summary>
        /// Adds a titled tab whose content is a vertically scrolling stack panel, and returns that
        /// panel for filling.
        /// </summary>
        private static StackPanel Page(TabControl tabs, string title)
        {
            var panel = new StackPanel { Margin = new Thickness(0,0,8,0) };
            TextBlock.SetForeground(panel, TextCorrectionVisuals.Ink);
            TextBlock.SetFontWeight(panel, FontWeights.Normal);
            tabs.Items.Add(new TabItem { Header = title, Content = new ScrollViewer
                { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled } });
            return panel;
        }

        private static void Heading(Panel panel, string text)
        {
            panel.Children.Add(new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold });
        }

        /// <summary>
        /// Adds a small muted wrapping note below the previous element; `top` sets the gap above
        /// it.
        /// </summary>
        private static void Hint(Panel panel, string text, int top)
        {
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap,
                Foreground = TextCorrectionVisuals.Muted, FontSize = 11, Margin = new Thickness(0, top, 0, 0) });
        }

        /// <summary>
        /// Adds a label bound to the field, so its access key focuses the field, and uses the same
        /// text as the field's accessible name.
        /// </summary>
        private static void Field(Panel panel, string label, FrameworkElement field)
        {
            panel.Children.Add(new Label { Content = label, Target = field, Padding = new Thickness(0), Margin = new Thickness(0, 8, 0, 4) });
            AutomationProperties.SetName(field, label);
            panel.Children.Add(field);
        }

        /// <summary>
        /// Approximate screen preview of the CMYK values: each RGB channel is 255 × (1 − ink) × (1
        /// − K). For example C=100, M=Y=K=0 gives (0, 255, 255), and K=50 alone gives 127.5 on each
        /// channel, which rounds to 128. Any channel that is not an integer from 0 to 100 leaves
        /// the swatch unchanged.
        /// </summary>
        private void PreviewColor()
        {
            var values = new int[4];
            for (var index = 0; index < 4; index++)
                if (!int.TryParse(channels[index].Text, out values[index]) || values[index] < 0 || values[index] > 100) return;
            colorPreview.Background = new SolidColorBrush(Color.FromRgb(
                (byte)Math.Round(255 * (1 - values[0] / 100.0) * (1 - values[3] / 100.0)),
                (byte)Math.Round(255 * (1 - values[1] / 100.0) * (1 - values[3] / 100.0)),
                (byte)Math.Round(255 * (1 - values[2] / 100.0) * (1 - values[3] / 100.0))));
        }

        /// <summary>
        /// With no cached catalog it shows the installed family count and offers to collect. Once
        /// fonts are cached it shows the cached face count and offers a refresh.
        /// </summary>
        private void UpdateFontState()
        {
            fontState.Text = CdrFonts.Cached == null ? "按需采集 · 已安装 " + familyNames.Length + " 个字体家族" :
                "已采集 " + CdrFonts.Cached.Count + " 个字面 · 本次 CDR 会话复用";
            collect.Content = CdrFonts.Cached == null ? "采集字库" : "刷新字库";
        }

        /// <summary>
        /// Checks each mode in turn and updates its state text and button label. A ready component
        /// gets a "check" button instead of "download".
        /// </summary>
        private async Task CheckResourcesAsync(CancellationToken token)
        {
            for (var i = 0; i < ocrModes.Length; i++)
            {
                ocrReady[i] = await runtime.CheckAsync(ocrModes[i], token);
                ocrStates[i].Text = ocrReady[i] ? "已准备 · 可离线使用" : "待下载";
                downloads[i].Content = ocrReady[i] ? "检查" : "下载";
            }
        }

        /// <summary>
        /// `mode` names an OCR mode to check and download; null means collecting the local font
        /// catalog. It does nothing if another action is running.
        /// </summary>
        private async Task RunResourceAsync(string mode)
        {
            if (resourceTask != null) return;
            var ocr = mode != null;
            resourceTask = new CancellationTokenSource();
            foreach (var download in downloads) download.IsEnabled = false;
            collect.IsEnabled = save.IsEnabled = fetchModels.IsEnabled = testConnection.IsEnabled = false;
            cancel.Visibility = progress.Visibility = Visibility.Visible; cancel.IsEnabled = true;
            progress.IsIndeterminate = true; status.Text = ocr ? "正在检查识别组件…" : "正在采集本机字体…";
            // Progress<T> is created here on the UI thread, so reports are posted back to it and
            // may update controls. Reports that arrive after cancel, completion or shutdown are
            // dropped.
            var feedback = new Progress<object>(value => {
                if (closing || resourceTask == null || resourceTask.IsCancellationRequested) return;
                // Round-trips the report through JSON so its fields can be read by name, whatever
                // object type the reporter sends.
                var item = Json.ToDict(Json.Encode(value));
                status.Text = Json.Str(item, "message"); var percent = Json.Num(item, "percent", -1);
                var total = Json.Num(item, "total", 0); var done = Json.Num(item, "done", 0);
                // A done/total pair overrides the percent; for example done 3 of total 12 gives 25
                // and appends " 3 / 12". No positive total and no percent leaves -1, which turns
                // the bar indeterminate.
                if (total > 0) { percent = 100 * done / total; status.Text += " " + done + " / " + total; }
                progress.IsIndeterminate = percent < 0;
                if (percent >= 0) progress.Value = percent;
            });
            try
            {
                if (ocr)
                {
                    // Checks first, then ensures the component is present with progress. Finally
                    // all modes are re-checked, so every row shows current readiness.
                    await runtime.CheckAsync(mode, resourceTask.Token);
                    // Report is called through the interface because Progress<T> implements it
                    // explicitly.
                    await runtime.EnsureAsync(mode, resourceTask.Token, value => ((IProgress<object>)feedback).Report(value));
                    await CheckResourcesAsync(resourceTask.Token);
                }
                else
                {
                    await refreshFonts(resourceTask.Token, value => ((IProgress<object>)feedback).Report(value));
                    // Refreshes the catalog text and button label after collection.
                    UpdateFontState();
                }
                status.Text = ocr ? "识别组件已准备。" : "本机字库已更新。";
            }
            catch (OperationCanceledException) { status.Text = "已取消资源准备。"; }
            catch (Exception failure) { status.Text = failure.Message; }
            finally
            {
                // The shared cleanup for every outcome: free the token, hide cancel and progress,
                // re-enable the action buttons, then run any queued leave callback.
                resourceTask.Dispose(); resourceTask = null;
                cancel.Visibility = progress.Visibility = Visibility.Collapsed;
                foreach (var download in downloads) download.IsEnabled = true;
                collect.IsEnabled = save.IsEnabled = fetchModels.IsEnabled = testConnection.IsEnabled = true;
                var leave = leaveWhenIdle; leaveWhenIdle = null; if (leave != null) leave();
            }
        }

        /// <summary>
        /// Copies stored settings into the fields. Values this panel has no control for are kept in
        /// the private fields so they are saved back unchanged.
        /// </summary>
        private void Fill(TextCorrectionSettings settings)
        {
            url.Text = settings.BaseUrl; endpoint.Text = settings.Endpoint; model.Text = settings.Model;
            // The API key is read from the settings' credential store and shown in plain text.
            key.Text = settings.ReadApiKey(); timeout.Text = settings.TimeoutSeconds.ToString();
            legacyOcrUrl = settings.OcrUrl; legacyOcrTimeout = settings.OcrTimeoutSeconds; glossary.Text = settings.GlossaryJson;
            maxChunkChars = settings.MaxChunkChars; maxOutputTokens = settings.MaxOutputTokens; useJsonMode = settings.UseJsonMode;
        }

        /// <summary>
        /// Ignored while busy. It replaces the proofreading fields with the values from the chosen
        /// JSON file. Nothing is saved until `Save` is clicked.
        /// </summary>
        private void Import()
        {
            if (resourceTask != null) return;
            try
            {
                var dialog = new OpenFileDialog { Filter = "JSON 配置|*.json", FileName = "admin_config.json" };
                if (!dialog.ShowDialog(Window.GetWindow(this)).GetValueOrDefault()) return;
                string credential;
                Fill(TextCorrectionSettings.Import(dialog.FileName, out credential));
                // A credential in the imported file replaces the key box only when it is not
                // blank; otherwise the current key stays.
                if (!string.IsNullOrWhiteSpace(credential)) key.Text = credential;
                status.Text = "已导入模型配置与词库。";
            }
            catch (Exception failure) { status.Text = "导入失败：" + failure.Message; }
        }

        /// <summary>
        /// Builds a settings object from the current fields. A timeout that is not an integer
        /// throws, and the callers show the exception message in the status line. Text fields are
        /// trimmed; the glossary is kept as typed.
        /// </summary>
        private TextCorrectionSettings ModelSettings()
        {
            int value; if (!int.TryParse(timeout.Text, out value)) throw new InvalidOperationException("超时应为整数秒。");
            return new TextCorrectionSettings {
                BaseUrl = url.Text.Trim(), Endpoint = endpoint.Text.Trim(), Model = model.Text.Trim(),
                TimeoutSeconds = value, MaxChunkChars = maxChunkChars, MaxOutputTokens = maxOutputTokens,
                UseJsonMode = useJsonMode, OcrUrl = legacyOcrUrl, OcrTimeoutSeconds = legacyOcrTimeout,
                GlossaryJson = glossary.Text };
        }

        /// <summary>
        /// Sends one short proofreading request with the unsaved field values and reports success
        /// with elapsed seconds, or the error. It holds `resourceTask` so it can be cancelled.
        /// </summary>
        private async Task TestConnectionAsync()
        {
            if (resourceTask != null) return;
            resourceTask = new CancellationTokenSource();
            var watch = Stopwatch.StartNew();
            fetchModels.IsEnabled = testConnection.IsEnabled = save.IsEnabled = collect.IsEnabled = false;
            foreach (var download in downloads) download.IsEnabled = false;
            testConnection.Content = "检测中…";
            cancel.Visibility = progress.Visibility = Visibility.Visible; cancel.IsEnabled = true;
            progress.IsIndeterminate = true; status.Text = "正在检测模型连接…";
            try
            {
                var settings = ModelSettings();
                using (var client = createCorrectionClient(settings, key.Text.Trim()))
                    await client.CorrectAsync("连接测试", resourceTask.Token, null);
                status.Text = "连接成功 · " + settings.Model + " · " +
                    watch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " 秒";
            }
            catch (OperationCanceledException) { status.Text = "已取消连接检测。"; }
            catch (Exception failure) { status.Text = "连接失败：" + failure.Message; }
            finally
            {
                resourceTask.Dispose(); resourceTask = null; testConnection.Content = "检测连接";
                cancel.Visibility = progress.Visibility = Visibility.Collapsed;
                testConnection.IsEnabled = save.IsEnabled = collect.IsEnabled = fetchModels.IsEnabled = true;
                foreach (var download in downloads) download.IsEnabled = true;
                var leave = leaveWhenIdle; leaveWhenIdle = null; if (leave != null) leave();
            }
        }

        /// <summary>
        /// Asks the service for its model list using the unsaved fields. The connection fields are
        /// locked during the request, so the list matches the settings that were sent.
        /// </summary>
        private async Task FetchModelsAsync()
        {
            if (resourceTask != null) return;
            resourceTask = new CancellationTokenSource();
            fetchModels.IsEnabled = testConnection.IsEnabled = save.IsEnabled = collect.IsEnabled = false;
            foreach (var download in downloads) download.IsEnabled = false;
            foreach (var control in new Control[] { url, endpoint, model, key, timeout }) control.IsEnabled = false;
            fetchModels.Content = "拉取中…";
            cancel.Visibility = progress.Visibility = Visibility.Visible; cancel.IsEnabled = true;
            progress.IsIndeterminate = true; status.Text = "正在拉取可用模型…";
            try
            {
                var names = await fetchModelNames(ModelSettings(), key.Text.Trim(), resourceTask.Token);
                // An empty list leaves the model box as it was. The return still passes through
                // the finally block, which restores the controls.
                if (names.Count == 0) { status.Text = "服务未返回可用模型，可手动输入模型名称。"; return; }
                var current = model.Text;
                model.ItemsSource = names;
                // Keeps a model name the user already typed, even if it is not in the list;
                // otherwise the first returned name is selected.
                model.Text = string.IsNullOrWhiteSpace(current) ? names[0] : current;
                status.Text = "已拉取 " + names.Count + " 个模型，请下拉选择。";
            }
            catch (OperationCanceledException) { status.Text = "已取消模型拉取。"; }
            catch (Exception failure) { status.Text = "拉取失败：" + failure.Message; }
            finally
            {
                resourceTask.Dispose(); resourceTask = null;
                fetchModels.Content = "拉取模型";
                foreach (var control in new Control[] { url, endpoint, model, key, timeout }) control.IsEnabled = true;
                cancel.Visibility = progress.Visibility = Visibility.Collapsed;
                fetchModels.IsEnabled = testConnection.IsEnabled = save.IsEnabled = collect.IsEnabled = true;
                foreach (var download in downloads) download.IsEnabled = true;
                var leave = leaveWhenIdle; leaveWhenIdle = null; if (leave != null) leave();
            }
        }

        /// <summary>
        /// Ignored while busy. It validates the generation preferences and model settings first,
        /// then writes the credential, the model settings and the preferences, in that order. Any
        /// failure is shown as a save error.
        /// </summary>
        private void Save()
        {
            if (resourceTask != null) return;
            try
            {
                // Null CMYK means no custom colour, so generation keeps the original colour.
                int[] cmyk = null;
                if (customColor.IsChecked.GetValueOrDefault())
                {
                    cmyk = new int[4];
                    for (var index = 0; index < 4; index++)
                        if (!int.TryParse(channels[index].Text, out cmyk[index])) throw new InvalidOperationException("CMYK 四个通道应为 0–100 的整数百分比。");
                }
                // Mode and alignment are not edited here, so they are copied from the stored
                // preferences to avoid overwriting them.
                var previous = TextGenerationSettings.Load();
                var preferences = new TextGenerationSettings { OcrMode = previous.OcrMode, MergeAlignment = previous.MergeAlignment,
                    Font = generationFont.Text == "CDR 默认字体" ? "" : generationFont.Text, Cmyk = cmyk,
                    DeleteAfterRecognition = deleteOriginals[0].IsChecked.GetValueOrDefault(), DeleteAfterCorrection = deleteOriginals[1].IsChecked.GetValueOrDefault(),
                    DeleteAfterMerge = deleteOriginals[2].IsChecked.GetValueOrDefault(), DeleteAfterSplit = deleteOriginals[3].IsChecked.GetValueOrDefault() };
                preferences.Validate();
                // A named font must match an installed family, ignoring case; the placeholder maps
                // to an empty name and skips this check.
                if (preferences.Font.Length > 0 && !familyNames.Any(name => string.Equals(name, preferences.Font, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("所选字体未安装，请选择列表中的字体。");
                var next = ModelSettings(); next.Validate();
                // A blank key box writes nothing, so the previously stored credential stays.
                if (!string.IsNullOrWhiteSpace(key.Text)) TextCorrectionCredentials.Write(next.CredentialTarget, key.Text.Trim());
                next.Save(); preferences.Save();
                status.Text = "设置已保存。"; if (Saved != null) Saved(this, EventArgs.Empty);
            }
            catch (Exception failure) { status.Text = "保存失败：" + failure.Message; }
        }
    }
}
