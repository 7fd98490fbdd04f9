/*
 * Builds in code a modeless WPF window where the user picks installed fonts or a custom folder,
 * sees a catalogue summary, and starts an index update or applies the choice. The `operation`
 * token source marks the single running task, and SetControls derives every button state from it
 * and from `initializing`. Settings load off the UI thread when the window loads, and summaries
 * and heavy work also run via Task.Run. The `summaryRevision` counter discards stale summary
 * results. Closing during a task only hides the window, while Shutdown forces a real close.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace CdrSpotOutline
{
    // User-facing font library. The index update continues while the modeless
    // window is collapsed.
    public sealed class ImageTextFontLibraryWindow : Window
    {
        /// <summary>
        /// Raised after a successful run only when the stored settings' identity equals the
        /// selection.
        /// </summary>
        public event EventHandler LibraryChanged;
        /// <summary>
        /// Mirrors progress text so a host can show status while the window is hidden.
        /// </summary>
        public event Action<string> TaskStatusChanged;
        private readonly ImageTextFontLibrary library;
        /// <summary>
        /// Non-null only while RunAsync is in progress. The cancel button, Escape and the Closed
        /// handler cancel through it.
        /// </summary>
        private System.Threading.CancellationTokenSource operation;
        /// <summary>
        /// `closed` guards every UI write made after an await. `shuttingDown` lets the Closing
        /// handler allow a real close during a task.
        /// </summary>
        private bool closed, shuttingDown;
        /// <summary>
        /// Each summary request and each run increments this; an awaited summary is written only if
        /// the value is unchanged.
        /// </summary>
        private int summaryRevision;
        /// <summary>
        /// Index 1 is read by Selected as the custom-folder choice, and any other index as
        /// installed fonts.
        /// </summary>
        private readonly ComboBox source = new ComboBox { ItemsSource = new[] { "本机已安装字体（默认）", "自定义文件夹 / NAS" }, MinHeight = 34 };
        private readonly TextBox folder = new TextBox { MinHeight = 34, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        private readonly TextBlock summary = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 22, Margin = new Thickness(0, 10, 0, 8) };
        private readonly TextBlock progress = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 6) };
        private readonly ProgressBar bar = new ProgressBar { Height = 3, IsIndeterminate = true, Visibility = System.Windows.Visibility.Collapsed };
        private readonly Button browse = new Button { Content = "浏览…", MinWidth = 68, Margin = new Thickness(6, 0, 0, 0) };
        private readonly Button update = new Button { Content = "建立 / 更新索引", Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 6, 0) };
        private readonly Button use = new Button { Content = "使用此字库", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 6, 0) };
        private readonly Button cancel = new Button { Content = "关闭", Padding = new Thickness(10, 6, 10, 6) };
        private readonly Button background = new Button { Content = "收起到后台", Margin = new Thickness(6, 0, 0, 0), Visibility = System.Windows.Visibility.Collapsed };
        /// <summary>
        /// True until the Loaded handler finishes reading saved settings; until then the source and
        /// action buttons stay disabled.
        /// </summary>
        private bool initializing = true;
        public ImageTextFontLibraryWindow(ImageTextFontLibrary library = null)
        {
            // With no library supplied, a new one is created from a null argument.
            this.library = library ?? new ImageTextFontLibrary(null);
            this.Title = "字体库"; this.Width = 570; this.Height = 450;
            this.MinWidth = 470; this.MinHeight = 390;
            TextCorrectionVisuals.Configure(this);
            var root = new Grid { Margin = new Thickness(20, 16, 20, 20) };
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            TextCorrectionVisuals.Shell(this, root, null);
            var content = new StackPanel();
            root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            content.Children.Add(new System.Windows.Controls.Label { Content = "识别字体来源", Target = source, Padding = new Thickness(0), Foreground = TextCorrectionVisuals.Muted, Margin = new Thickness(0, 0, 0, 6) });
            content.Children.Add(source);
            var pathRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(browse, Dock.Right); pathRow.Children.Add(browse); pathRow.Children.Add(folder);
            content.Children.Add(pathRow);
            content.Children.Add(new TextBlock { Text = "支持 TTF、OTF、TTC、OTC 及子文件夹，压缩包请先解压。", TextWrapping = TextWrapping.Wrap, Foreground = TextCorrectionVisuals.Muted, Margin = new Thickness(0, 6, 0, 0) });
            content.Children.Add(summary);
            content.Children.Add(new TextBlock { Text = "自定义字库共享一份索引，一人更新后其他用户直接同步。本机只补齐缺少的字体缓存，便于离线匹配与预览。", TextWrapping = TextWrapping.Wrap, Foreground = TextCorrectionVisuals.Muted, LineHeight = 21 });
            content.Children.Add(new TextBlock { Text = "索引在后台加载，可继续操作 CDR。收起后仍会继续，可从“字体库”查看进度。", TextWrapping = TextWrapping.Wrap, Foreground = TextCorrectionVisuals.Muted, Margin = new Thickness(0, 6, 0, 0) });
            content.Children.Add(new TextBlock { Text = "生成可编辑 CDR 文字时，所选字体须已安装并被 CDR 加载。", TextWrapping = TextWrapping.Wrap, Foreground = TextCorrectionVisuals.Muted, Margin = new Thickness(0, 6, 0, 0) });
            var footer = new StackPanel(); Grid.SetRow(footer, 1); root.Children.Add(footer);
            footer.Children.Add(progress);
            footer.Children.Add(bar);
            var buttons = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            buttons.Children.Add(update); buttons.Children.Add(use); buttons.Children.Add(cancel); buttons.Children.Add(background); footer.Children.Add(buttons);
            use.Style = (Style)Resources["PrimaryButton"]; // single primary screen action
            SetName(source, "FontLibrarySource", "字体库来源"); SetName(folder, "FontLibraryFolder", "自定义字体目录"); SetName(browse, "FontLibraryBrowse", "浏览字体目录"); SetName(update, "FontLibraryUpdate", "建立或更新索引"); SetName(use, "FontLibraryUse", "使用此字库"); SetName(cancel, "FontLibraryCancel", "关闭或取消字体任务"); SetName(summary, "FontLibrarySummary", "字体索引状态"); SetName(background, "FontLibraryBackground", "收起窗口并继续后台索引");
            source.SelectedIndex = 0;
            // Changing the source toggles the folder controls and refreshes the summary.
            source.SelectionChanged += async (s, e) => { SetControls(); await ShowSummaryAsync(); };
            // The summary follows the folder text on focus loss rather than on each keystroke.
            folder.LostKeyboardFocus += async (s, e) => await ShowSummaryAsync();
            browse.Click += (s, e) => Browse();
            // Update forces an index rebuild without saving settings; Use saves the selection and
            // hides the window on success.
            update.Click += async (s, e) => await RunAsync(true, false);
            use.Click += async (s, e) => await RunAsync(false, true);
            // During a task, this button cancels and shows the cancelling text at once; otherwise
            // it closes.
            cancel.Click += (s, e) => { if (operation != null) { operation.Cancel(); progress.Text = "正在取消…"; } else Close(); };
            background.Click += (s, e) => Hide();
            this.PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { e.Handled = true; if (operation != null) operation.Cancel(); else Close(); } };
            this.Closed += (s, e) => { closed = true; operation?.Cancel(); };
            this.Closing += (s, e) =>
            {
                // While a scan runs, closing only hides the window and the
                // scan continues in the background.
                if (operation != null && !shuttingDown)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
            this.Loaded += async (s, e) =>
            {
                // The saved settings are read only on the first Loaded.
                if (!initializing) return;
                // Setting SelectedIndex here fires SelectionChanged, but its summary call returns
                // early because `initializing` is still true.
                try { var saved = await System.Threading.Tasks.Task.Run(() => this.library.LoadSettings()); if (closed) return; source.SelectedIndex = saved.CustomFolder ? 1 : 0; folder.Text = saved.Folder; }
                catch (Exception ex) { if (!closed) progress.Text = ex.Message; }
                finally { initializing = false; if (!closed) SetControls(); }
                // After the flag is cleared, this is the one summary shown for the loaded
                // settings.
                if (!closed) await ShowSummaryAsync();
            };
            SetControls();
        }
        /// <summary>
        /// Setting `shuttingDown` first keeps the Closing handler from turning this close into a
        /// hide.
        /// </summary>
        internal void Shutdown() { shuttingDown = true; operation?.Cancel(); Close(); }
        private static void SetName(System.Windows.DependencyObject control, string id, string label) { AutomationProperties.SetAutomationId(control, id); AutomationProperties.SetName(control, label); }
        /// <summary>
        /// The folder text is trimmed before use; CustomFolder is true only for the second source
        /// entry.
        /// </summary>
        private ImageTextFontLibrarySettings Selected() => new ImageTextFontLibrarySettings { CustomFolder = source.SelectedIndex == 1, Folder = folder.Text.Trim() };
        private void SetControls()
        {
            var busy = operation != null;
            // Example: while busy, every input is disabled.
            update.IsEnabled = use.IsEnabled = source.IsEnabled = !busy && !initializing;
            // When idle with installed fonts selected, only the folder box and browse button stay
            // disabled.
            folder.IsEnabled = browse.IsEnabled = !busy && !initializing && source.SelectedIndex == 1;
            cancel.Content = busy ? "取消任务" : "关闭";
            bar.Visibility = busy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            background.Visibility = busy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        private async System.Threading.Tasks.Task ShowSummaryAsync()
        {
            // Skipped during a run, since RunAsync writes the summary itself when it finishes.
            if (initializing || operation != null || closed) return;
            // Example: requests get revisions 3 and 4. When request 3 completes, the counter is 4,
            // so its text is dropped.
            var revision = ++summaryRevision;
            try
            {
                var settings = Selected();
                // A validation failure goes to the catch below and is shown in place of the
                // summary.
                settings.Validate();
                var text = await System.Threading.Tasks.Task.Run(() =>
                {
                    // The catalogue is read on the thread pool; a null result yields the first-use
                    // prompt instead.
                    var cached = library.ReadCatalog(settings);
                    if (cached != null) return Summary(cached);
                    // No catalogue reads are performed on the UI thread. If no shared
                    // index exists yet, the user is invited to build one in background.
                    return "首次使用会在后台读取共享索引，或建立字体索引。";
                });
                if (closed || revision != summaryRevision) return;
                summary.Text = text;
            }
            catch (Exception ex)
            {
                if (!closed && revision == summaryRevision) summary.Text = ex.Message;
            }
        }
        private async System.Threading.Tasks.Task RunAsync(bool updateIndex, bool apply)
        {
            // Re-entry is refused, so at most one task runs per window.
            if (operation != null || initializing || closed) return;
            operation = new System.Threading.CancellationTokenSource();
            // Keeps this run's token source so that callbacks and cleanup still refer to it after
            // `operation` is cleared.
            var pending = operation;
            // Bumping the revision invalidates any summary in flight so it cannot overwrite this
            // run's results.
            summaryRevision++; SetControls();
            progress.Text = "正在后台准备字体索引，可继续操作 CDR…";
            TaskStatusChanged?.Invoke(progress.Text);
            try
            {
                var settings = Selected(); settings.Validate();
                // Created on the UI thread, so messages arrive there. Messages from a stale run or
                // after cancellation are ignored.
                var feedback = new Progress<string>(message => { if (!closed && operation == pending && !pending.IsCancellationRequested) { progress.Text = message; TaskStatusChanged?.Invoke(message); } });
                var catalog = await library.GetAsync(settings, updateIndex, pending.Token, feedback);
                if (updateIndex)
                {
                    // Build the recognition features for the updated index.
                    var fingerprintStatus = await FontFeatureIndex.BuildAsync(catalog, pending.Token, feedback);
                    catalog.Notice = string.IsNullOrWhiteSpace(fingerprintStatus)
                        ? "字体索引与识别特征已就绪。" : fingerprintStatus;
                }
                // Summary text must not enumerate thousands of faces on the UI thread.
                var details = await System.Threading.Tasks.Task.Run(() => new[] { Summary(catalog), string.Join("\n", catalog.Skipped.Take(12)) }, pending.Token);
                // Cancellation requested during the summary step still ends with the cancelled
                // message.
                pending.Token.ThrowIfCancellationRequested();
                if (closed) return;
                // Persisting the shared setting can touch a UNC path and must not
                // hold the plugin on the UI thread while reporting its outcome.
                var saved = await System.Threading.Tasks.Task.Run(() => { pending.Token.ThrowIfCancellationRequested(); if (apply) library.SaveSettings(settings); return library.LoadSettings().Identity == settings.Identity; }, pending.Token);
                if (closed) return;
                summary.Text = details[0];
                // A null catalogue notice falls back to the local-index ready text.
                summary.ToolTip = details[1]; progress.Text = catalog.Notice ?? "本机字体索引已就绪。";
                TaskStatusChanged?.Invoke(progress.Text);
                if (saved) LibraryChanged?.Invoke(this, EventArgs.Empty);
                // Applying hides the window only after every step has succeeded.
                if (apply) Hide();
            }
            catch (OperationCanceledException) { if (!closed) progress.Text = "任务已取消，已完成的缓存可继续使用。"; }
            catch (Exception ex) { if (!closed) progress.Text = ex.Message; }
            finally { pending.Dispose(); operation = null; if (!closed) { SetControls(); TaskStatusChanged?.Invoke(progress.Text); } }
        }
        /// <summary>
        /// Example: faces in families A, A and B give "2" families and "3" styles. BuiltAt is
        /// parsed and shown in local time, and parse errors surface in the callers' catch blocks.
        /// The skipped count is appended only when it is above zero.
        /// </summary>
        private static string Summary(ImageTextFontCatalog c) => c.Faces.Select(f => f.Family).Distinct().Count() + " 个字体家族 · " + c.Faces.Count + " 个字形样式\n更新于 " + DateTimeOffset.Parse(c.BuiltAt).ToLocalTime().ToString("yyyy-MM-dd HH:mm") + (c.Skipped.Count > 0 ? " · 跳过 " + c.Skipped.Count + " 项" : "");
        private void Browse()
        {
            using (var dialog = new Forms.FolderBrowserDialog { Description = "选择字体文件夹或 NAS 共享目录", ShowNewFolderButton = false })
            {
                // The dialog opens at the current folder when one is entered.
                if (!string.IsNullOrWhiteSpace(folder.Text)) dialog.SelectedPath = folder.Text;
                var owner = new WindowInteropHelper(this).Handle;
                // The WPF window's handle owns the dialog. The summary refresh is started without
                // awaiting, and its own catch handles failures.
                if (dialog.ShowDialog(new NativeOwner(owner)) == Forms.DialogResult.OK) { folder.Text = dialog.SelectedPath; ShowSummaryAsync(); }
            }
        }
        /// <summary>
        /// Wraps a raw window handle in the owner interface WinForms dialogs expect.
        /// </summary>
        private sealed class NativeOwner : Forms.IWin32Window { public IntPtr Handle { get; } public NativeOwner(IntPtr handle) { Handle = handle; } }
    }
}
