/*
 * A WPF window that lets the user correct text in two modes. In text-object mode, text objects are
 * read from the host application. They are checked in one batch by a correction client, reviewed
 * as per-edit checkboxes beside an original/result comparison, and then written back. In image
 * mode, an image from a file, the selection or the clipboard is recognized into regions and
 * grouped into paragraph blocks. Those blocks are drawn over the image, edited in place, restyled,
 * font-matched and generated as text. The two modes share `host.Entries` and one `cancel` source.
 * A non-null `cancel` means an operation is running, and `Refresh` derives every enabled state
 * from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace CdrSpotOutline
{
    /// <summary>
    /// Whether a session exists decides which mode is shown. `imageSession` is non-null only in
    /// image mode, and most handlers branch on that field rather than on a separate mode flag.
    /// </summary>
    public sealed class TextCorrectionWindow : Window
    {
        private static readonly System.Windows.Media.Brush Surface = TextCorrectionVisuals.Surface;
        private static readonly System.Windows.Media.Brush Line = TextCorrectionVisuals.Line;
        /// <summary>
        /// The open on-image editor. While it is non-null, `DrawImageBlocks` does nothing, so the
        /// overlay is not rebuilt underneath the editor.
        /// </summary>
        private TextBox inlineEditor;
        /// <summary>
        /// The entry being edited inline. It is cleared together with `inlineEditor` in
        /// `FinishInlineEdit`.
        /// </summary>
        private TextCorrectionEntry inlineEntry;
        /// <summary>
        /// The caret offset from the last finished inline edit. It is measured in normalized text,
        /// and `SplitBlock` uses it as the split position.
        /// </summary>
        private int inlineCaret;
        /// <summary>
        /// Owns the entry list shown in the source list. Both modes read and replace `host.Entries`
        /// directly.
        /// </summary>
        private readonly TextCorrectionHost host;
        /// <summary>
        /// The recognition engine. It is disposed when the window closes.
        /// </summary>
        private readonly ImageOcrEngine imageEngine = new ImageOcrEngine();
        private readonly ImageTextHost imageHost;
        /// <summary>
        /// Built by `EnsureImageFontsAsync` from the installed families and the catalog. It is
        /// replaced and the old one disposed whenever fonts are prepared again.
        /// </summary>
        private LocalFontMatcher imageMatcher;
        private ImageTextFontCatalog imageFontCatalog;
        private ImageTextFontLibraryWindow fontLibraryWindow;
        /// <summary>
        /// Bumped when the font library changes. Async font work captures this value and discards
        /// its results if it no longer matches.
        /// </summary>
        private int imageFontRevision;
        /// <summary>
        /// Stops the drop-down handler from starting a second font-list load while one is already
        /// running.
        /// </summary>
        private bool fontListLoading;
        /// <summary>
        /// Set once fonts and the matcher are prepared. It is reset by a library change, so the
        /// next preparation reloads.
        /// </summary>
        private bool imageFontsReady;
        private ImageTextSession imageSession;
        private readonly ImageTextFontLibrary fontLibrary = new ImageTextFontLibrary(null);
        /// <summary>
        /// Admits one font preparation at a time. Callers that wait re-check `imageFontsReady`
        /// after they enter.
        /// </summary>
        private readonly SemaphoreSlim fontPreparationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled when the window closes. It is linked into every font preparation, so
        /// background font loading stops with the window.
        /// </summary>
        private readonly CancellationTokenSource fontLifetime = new CancellationTokenSource();
        /// <summary>
        /// Supplies the pasted bitmap. It defaults to the clipboard reader and takes the current
        /// operation's token, so a paste can be cancelled.
        /// </summary>
        private Func<CancellationToken, Task<BitmapSource>> readImage = ImageClipboard.ReadAsync;
        /// <summary>
        /// Holds `sourceImage` and `blockOverlay` at the image's pixel size. Zooming scales this
        /// grid through its `LayoutTransform`.
        /// </summary>
        private readonly Grid imageStage = new Grid();
        /// <summary>
        /// The canvas holding one border per paragraph block, the change markers and, while
        /// editing, the inline editor.
        /// </summary>
        private readonly Canvas blockOverlay = new Canvas();
        private readonly Image sourceImage = new Image { Stretch = Stretch.Fill };
        private readonly ScrollViewer imageViewport = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = TextCorrectionVisuals.Surface };
        /// <summary>
        /// When checked, a recognition run with `enhance` set goes straight on to a correction
        /// check once it finishes.
        /// </summary>
        private readonly CheckBox imageAutoCheck = new CheckBox { Content = "识别后校对", IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6) };
        /// <summary>
        /// When checked, a recognition run with `enhance` set also matches fonts for every block
        /// inside the same cancellable operation.
        /// </summary>
        private readonly CheckBox imageAutoFonts = new CheckBox { Content = "匹配字体", IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6) };
        private readonly CheckBox showImageText = new CheckBox { Content = "显示文字", IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 4) };
        /// <summary>
        /// Mirrors the current block's `Included` flag. Only included blocks are sent for checking
        /// and make the apply button usable.
        /// </summary>
        private readonly CheckBox includeBlock = new CheckBox { Content = "生成此段", IsChecked = true, FontSize = 12 };
        /// <summary>
        /// Editable so a family can be typed. Its item list begins with one default family and is
        /// replaced by the full sorted list when fonts are prepared.
        /// </summary>
        private readonly ComboBox blockFont = new ComboBox { IsEditable = true, MinHeight = 34, MaxDropDownHeight = 200 };
        private readonly ComboBox blockCandidates = new ComboBox { MinHeight = 34, Tag = "匹配后显示候选" };
        private readonly TextBox blockSize = new TextBox();
        private readonly TextBox blockLeading = new TextBox();
        private readonly TextBox blockWidth = new TextBox();
        private readonly TextBox blockColor = new TextBox();
        private readonly TextBox blockTracking = new TextBox();
        private readonly TextBox blockLabelGap = new TextBox();
        private readonly TextBox blockAngle = new TextBox();
        /// <summary>
        /// Index 0 means horizontal and index 1 means vertical. `ShowBlockStyle` and
        /// `ApplyBlockStyle` both rely on this mapping.
        /// </summary>
        private readonly ComboBox blockDirection = new ComboBox { MinHeight = 34, ItemsSource = new[] { "横排", "竖排 · 从上到下" }, Margin = new Thickness(0, 0, 0, 4) };
        /// <summary>
        /// Index 0 limits accept or skip-all to the current entry, and index 1 applies it to every
        /// entry.
        /// </summary>
        private readonly ComboBox acceptanceScope = new ComboBox { MinWidth = 104, MinHeight = 30, Margin = new Thickness(0, 0, 8, 0) };
        /// <summary>
        /// The output width in millimetres. `SetImageSession` overwrites the default from the
        /// session, and it is read back only when the session has no `Source`.
        /// </summary>
        private readonly TextBox imageWidth = new TextBox { Text = "180", Width = 62, Padding = new Thickness(4), Margin = new Thickness(4) };
        private readonly CheckBox blockBold = new CheckBox { Content = "粗体", Margin = new Thickness(0, 2, 16, 2) };
        private readonly CheckBox blockItalic = new CheckBox { Content = "斜体", Margin = new Thickness(0, 2, 0, 2) };
        private readonly TextBlock blockMatchStatus = new TextBlock { Foreground = TextCorrectionVisuals.Muted, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 11, Margin = new Thickness(0, 4, 0, 4) };
        private readonly TextBlock blockStyleTitle = new TextBlock { Text = "段落样式", FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Creates a new client for each check. Settings and the key are loaded again each time, so
        /// changes from the settings window apply to the next run.
        /// </summary>
        private Func<TextCorrectionClient> createCorrectionClient = () =>
        {
            TextCorrectionSettings settings = TextCorrectionSettings.Load();
            return new TextCorrectionClient(settings, settings.ReadApiKey());
        };
        private FrameworkElement imageArea;
        private FrameworkElement blockActions;
        private Border blockStyle;
        private ScrollViewer blockStyleFields;
        private Button mergeBlocks;
        private Button splitBlock;
        private Button undoBlocks;
        private Button matchBlocks;
        private Button applyBlockStyle;
        /// <summary>
        /// True while `ShowBlockStyle` fills the style controls. Their change handlers check it, so
        /// filling the controls is not mistaken for a user edit.
        /// </summary>
        private bool blockLoading;
        private Button copyOriginal;
        private Button copyResult;
        private Button retry;
        private Grid comparison;
        private Grid work;
        private DockPanel changes;
        private FrameworkElement originalPane;
        private FrameworkElement resultPane;
        private FrameworkElement emptyView;
        /// <summary>
        /// The operation that the retry button re-runs. `Failure` sets it and `ClearFailure` drops
        /// it.
        /// </summary>
        private Func<Task> retryAction;
        /// <summary>
        /// Copies text to the clipboard given the window handle and a token. It reports false when
        /// the clipboard could not be taken.
        /// </summary>
        private readonly Func<string, nint, CancellationToken, Task<bool>> copyText;
        /// <summary>
        /// The undo stack of deep copies of the entry list, capped at 40 snapshots by
        /// `RememberBlocks`.
        /// </summary>
        private readonly Stack<List<TextCorrectionEntry>> blockHistory =
            new Stack<List<TextCorrectionEntry>>();
        /// <summary>
        /// True while the view follows the viewport size. Ctrl+wheel zooming turns it off and
        /// `FitImage` turns it back on.
        /// </summary>
        private bool imageFit = true;
        private readonly TextBlock sourceCount = new TextBlock();
        private readonly TextBlock selectionSummary = new TextBlock();
        private readonly TextBlock suggestionEmpty = new TextBlock();
        private readonly ProgressBar progress = new ProgressBar { Height = 3,
            IsIndeterminate = true, Visibility = Visibility.Collapsed };
        private readonly ListBox list = new ListBox { MinWidth = 150 };
        private readonly TextBox original = new TextBox { IsReadOnly = true, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly TextBox result = new TextBox { AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly StackPanel edits = new StackPanel();
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock objectStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        /// <summary>
        /// Every button made by `Button` is added here and disabled while an operation runs. The
        /// fit and compare buttons are taken out again so they stay usable.
        /// </summary>
        private readonly List<Button> idleButtons = new List<Button>();
        private readonly Image preview = new Image { Width = 170, Height = 88, Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 8),
            Visibility = Visibility.Collapsed };
        private Button check;
        private Button stop;
        private Button apply;
        private Button locate;
        private Button accept;
        private Button reject;
        private Button useEdited;
        private Button extract;
        /// <summary>
        /// Both the busy flag and the cancel source for the single running operation. Each long
        /// operation creates it, and its `finally` block disposes it and sets it to null.
        /// </summary>
        private CancellationTokenSource cancel;
        /// <summary>
        /// The cancel source of the latest clipboard copy. A new copy cancels the previous one.
        /// </summary>
        private CancellationTokenSource copyCancel;
        /// <summary>
        /// Suppresses `result.TextChanged` while code rather than the user sets the result text, so
        /// no draft is recorded.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Set in the `Closed` handler. Async continuations check it before touching the UI.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Opens a text box over a block's position, styled like the block, so the user can edit
        /// text on the image.
        /// </summary>
        private void BeginInlineEdit(TextCorrectionEntry entry)
        {
            // Commits any editor already open, so at most one editor exists and its changes are
            // kept.
            FinishInlineEdit(true);
            // Editing is refused while an operation runs or when the entry has no image block.
            if (cancel != null || entry?.ImageBlock == null) return;
            list.SelectedItem = entry;
            ImageTextBlock block = entry.ImageBlock;
            inlineEntry = entry; inlineEditor = new TextBox
            {
                Text = entry.FinalText, AcceptsReturn = true, AcceptsTab = true, MaxLength = 12000,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily(block.Style.RenderFont), FontSize = block.Style.FontPixels,
                FontWeight = block.Style.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = block.Style.Italic ? FontStyles.Italic : FontStyles.Normal,
                Foreground = (Brush)new BrushConverter().ConvertFromString(block.Style.ColorHex),
                Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderBrush = Visuals.Green, BorderThickness = new Thickness(1),
                Padding = new Thickness(0), Width = Math.Max(block.Bounds.Width, block.Style.FontPixels * 2),
                MinHeight = block.FrameHeight,
                RenderTransform = new RotateTransform(block.Angle),
                VerticalContentAlignment = VerticalAlignment.Top
            };
            // The line height is never smaller than the font size, which keeps lines from
            // overlapping in the editor.
            TextBlock.SetLineHeight(inlineEditor, Math.Max(block.Style.FontPixels,
                block.LineHeight));
            NamedBlock(inlineEditor, "ImageInlineEditor", "原图段落编辑；Ctrl+Enter 完成，Esc 取消");
            // A vertical block is still edited as horizontal text in a readable box. For example,
            // a 50 px font gives a width of max(220, 300) = 300, a font size of 24 and a line
            // height of 33.6.
            if (block.Vertical)
            {
                inlineEditor.Width = Math.Max(220, block.Style.FontPixels * 6);
                inlineEditor.FontSize = Math.Min(24, block.Style.FontPixels);
                inlineEditor.MinHeight = 60; TextBlock.SetLineHeight(inlineEditor, inlineEditor.FontSize * 1.4);
            }
            // Hides the overlay border that sits at the block's anchor, so the old text does not
            // show under the editor. A match counts when both coordinates differ by less than
            // 0.01.
            foreach (Border old in blockOverlay.Children.OfType<Border>().Where(x =>
                Math.Abs(Canvas.GetLeft(x) - block.Anchor.X) < .01 &&
                Math.Abs(Canvas.GetTop(x) - block.Anchor.Y) < .01)) old.Visibility = Visibility.Hidden;
            Canvas.SetLeft(inlineEditor, block.Anchor.X);
            Canvas.SetTop(inlineEditor, block.Anchor.Y);
            blockOverlay.Children.Add(inlineEditor);
            // Escape discards the edit and Ctrl+Enter commits it. A plain Enter inserts a newline
            // because the box accepts returns.
            inlineEditor.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; FinishInlineEdit(false); }
                else if (e.Key == Key.Return &&
                    (Keyboard.Modifiers & ModifierKeys.Control) != 0) { e.Handled = true; FinishInlineEdit(); }
            };
            // The local copy lets the deferred focus handler tell whether this editor is still the
            // active one.
            var editor = inlineEditor;
            // The check runs at Background priority, after focus has settled. Focus moving inside
            // the editor then does not close it, while a real departure commits the edit.
            editor.LostKeyboardFocus += (s, e) => Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if (ReferenceEquals(inlineEditor, editor) && !editor.IsKeyboardFocusWithin)
                    FinishInlineEdit();
            }));
            // Places the caret at the end of the text, ready for typing.
            editor.Focus(); editor.CaretIndex = editor.Text.Length;
            status.Text = block.Vertical
                ? "正在编辑竖排段落，完成后按原位竖排。Ctrl+Enter 完成，Esc 取消。"
                : "直接编辑图上文字；点击空白处或 Ctrl+Enter 完成，Esc 取消。";
        }
        /// <summary>
        /// Closes the inline editor and, when asked, saves its text into the entry. It then resyncs
        /// the result box and redraws the overlay.
        /// </summary>
        private void FinishInlineEdit(bool save = true)
        {
            // Does nothing when no editor is open. This is why every caller can call it freely
            // before acting.
            if (inlineEditor == null) return;
            TextBox editor = inlineEditor;
            TextCorrectionEntry entry = inlineEntry;
            // The fields are cleared before any further work. A re-entrant call from list
            // refreshes or focus loss then returns at the guard above.
            inlineEditor = null; inlineEntry = null;
            // The caret offset is taken as the length of the normalized text before the caret, so
            // it indexes the normalized text and can be reused by `SplitBlock`. It is recorded
            // even when the edit is discarded.
            inlineCaret = ImageTextBlock.Normalize(editor.Text.Substring(0,
                Math.Min(editor.CaretIndex, editor.Text.Length))).Length;
            string replacement = ImageTextBlock.Normalize(editor.Text);
            // Only a real change is saved. The undo snapshot is taken first, so an undo restores
            // the text from before the edit.
            if (save && replacement != entry.FinalText)
            {
                RememberBlocks();
                // Edits are rebuilt against the untouched original, keeping the comparison between
                // original and corrected text consistent.
                entry.Edits = TextCorrectionEvidence.Rebuild(entry.Original, replacement,
                    entry.Edits, null);
                entry.DraftText = null;
                entry.ImageBlock.Text = replacement;
                entry.Status = "已编辑 · 点击图上标记查看修改";
                entry.Label = BlockLabel(entry.ImageBlock, host.Entries.IndexOf(entry) + 1);
                list.Items.Refresh();
            }
            blockOverlay.Children.Remove(editor);
            // Updating the result box under `loading` stops `TextChanged` from turning this
            // programmatic update into a draft.
            loading = true;
            try { if (ReferenceEquals(Current, entry))
                { result.Text = entry.FinalText; result.CaretIndex = Math.Min(
                    inlineCaret, result.Text.Length); } }
            finally { loading = false; }
            // `DrawImageBlocks` runs only now, because it does nothing while `inlineEditor` is
            // set.
            Refresh(); DrawImageBlocks();
        }
        /// <summary>
        /// Places a clickable marker at a block's corner that opens the per-edit review.
        /// </summary>
        private void AddChangeMarker(TextCorrectionEntry entry, Point point)
        {
            Button marker = new Button
            {
                Content = entry.Edits.Any(x => x.Accepted)
                    ? "已改 " + entry.Edits.Count(x => x.Accepted) : "修改记录",
                FontSize = 11, MinHeight = 22, Padding = new Thickness(4, 2, 4, 2),
                Background = Brushes.White,
                Foreground = new SolidColorBrush(Color.FromRgb(154, 83, 11)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(195, 119, 36)),
                BorderThickness = new Thickness(1),
                ToolTip = "逐处查看原文、修改及理由，可恢复原文"
            };
            NamedBlock(marker, "ImageChanges_" + entry.ImageBlock.Id, "查看段落修改");
            marker.Click += (s, e) => ShowImageChanges(entry);
            // Keeps the marker within the image width, allowing 70 px for the button. For example,
            // with an 800 px image and a point X of 790, the left edge becomes 730.
            Canvas.SetLeft(marker, Math.Max(0, Math.Min(
                imageSession.Image.PixelWidth - 70, point.X)));
            // Lifts the marker 24 px above the point, without going above the top. A point Y of 10
            // gives 0.
            Canvas.SetTop(marker, Math.Max(0, point.Y - 24));
            blockOverlay.Children.Add(marker);
        }
        /// <summary>
        /// Opens the modal review window for one entry's edits. It passes a callback that snapshots
        /// undo history and another that copies the final text back into the block and redraws.
        /// </summary>
        private void ShowImageChanges(TextCorrectionEntry entry)
        {
            // Any open inline edit is committed first, so the review sees current text. The review
            // is not opened while an operation runs.
            FinishInlineEdit(); if (cancel != null) return;
            new TextCorrectionReviewWindow(entry, imageSession?.Image, () => RememberBlocks(),
                () => { entry.DraftText = null; entry.ImageBlock.Text = entry.FinalText;
                    entry.Status = "已核对修改 · 图上查看"; list.Items.Refresh();
                    ShowEntry(); })
            { Owner = this }.ShowDialog();
        }
        /// <summary>
        /// Sends the text of every included block to the correction client in one batch. Each
        /// block's text is then replaced with its corrected version.
        /// </summary>
        private async Task CheckImageAsync()
        {
            FinishInlineEdit();
            if (cancel != null) return;
            // Only blocks marked for generation are sent. The array keeps the same order as
            // `input`, so `results[i]` belongs to `entries[i]`.
            var entries = host.Entries.Where(e => e.ImageBlock.Included).ToArray();
            if (entries.Length == 0) { status.Text = "请先选择需要校对的段落。"; return; }
            List<string> input = entries.Select(e => e.FinalText).ToList();
            // The session is captured so results that arrive after the image was replaced are
            // dropped.
            ImageTextSession session = imageSession;
            TextCorrectionClient client = null;
            try
            {
                ClearFailure();
                client = createCorrectionClient();
                cancel = new CancellationTokenSource(); Refresh();
                status.Text = "正在结合整图上下文校对，完成后直接更新图上段落…";
                var results = await client.CorrectBatchAsync(input, cancel.Token,
                    new Progress<string>(m => { if (!closed) status.Text = m; }));
                // A cancellation that comes just after the call completes still counts as
                // cancelled, and the results are not applied.
                cancel.Token.ThrowIfCancellationRequested();
                if (closed || imageSession != session) return;
                // The total count of edits over all blocks. For example, per-block counts of 2, 0
                // and 1 give 3. One undo snapshot is taken only when something changes.
                int changed = results.Sum(r => r.Count);
                if (changed > 0) RememberBlocks();
                for (int i = 0; i < entries.Length; i++)
                {
                    // Applies the returned edits to the text that was sent, then rebuilds edit
                    // evidence from the original recognized text with those results.
                    string corrected = TextCorrectionDiff.Apply(input[i], results[i]);
                    TextCorrectionEntry entry = entries[i];
                    entry.Edits = TextCorrectionEvidence.Rebuild(entry.Original,
                        corrected, entry.Edits, results[i]);
                    entry.DraftText = null; entry.ImageBlock.Text = corrected;
                    entry.Label = BlockLabel(entry.ImageBlock, host.Entries.IndexOf(entry) + 1);
                    entry.Status = results[i].Count > 0 ? "已校对修改 · 图上查看" : "已校对 · 请结合原稿复核";
                }
                status.Text = changed > 0
                    ? "校对完成，已在图上修改 " + changed + " 处。点击橙色标记逐处查看原文、修改及理由。"
                    : "校对完成，本次未检出修改。可双击图上段落继续编辑。";
            }
            catch (OperationCanceledException)
            {
                if (!closed) status.Text = "校对已取消，当前文字保留。";
            }
            catch (Exception error)
            {
                // Any other failure is shown with a retry that runs the whole check again.
                if (!closed) Failure(error, () => CheckImageAsync());
            }
            finally
            {
                client?.Dispose();
                // Clearing `cancel` here ends the busy state for `Refresh` and lets new operations
                // start.
                cancel?.Dispose(); cancel = null;
                if (!closed) { list.Items.Refresh(); ShowEntry(); }
            }
        }
        public ImageTextSession ImageSession => imageSession;
        /// <summary>
        /// Installs window-level shortcuts for image mode and for cancelling.
        /// </summary>
        private void InitializeImageInput()
        {
            PreviewKeyDown += async (s, e) =>
            {
                // F2 starts inline editing of the selected block, but only when idle and in image
                // mode.
                if (e.Key == Key.F2 && imageSession != null && Current != null && cancel == null)
                {
                    e.Handled = true;
                    BeginInlineEdit(Current);
                }
                // Ctrl+V pastes an image only when focus is outside text and password boxes, so
                // ordinary text paste still works there.
                if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0 &&
                    !(Keyboard.FocusedElement is TextBoxBase) &&
                    !(Keyboard.FocusedElement is PasswordBox))
                {
                    e.Handled = true;
                    await PasteImageAsync();
                }
                // Ctrl+Z undoes block edits only outside text boxes, leaving text-box undo alone.
                if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) != 0 &&
                    !(Keyboard.FocusedElement is TextBoxBase) && imageSession != null)
                {
                    e.Handled = true;
                    Safe(UndoBlocks);
                }
                // Escape cancels whatever operation is running. It does nothing when idle.
                if (e.Key == Key.Escape) cancel?.Cancel();
            };
        }
        /// <summary>
        /// Builds the merge, split and undo buttons. Each runs through `Safe`, so a thrown
        /// validation message appears in the status line.
        /// </summary>
        private FrameworkElement BuildBlockActions()
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            mergeBlocks = Button("合并所选", "ImageMergeBlocks", () => Safe(MergeBlocks));
            mergeBlocks.ToolTip = "按住 Ctrl 或 Shift 选择文本框，合并后共用一套文字样式";
            splitBlock = Button("光标处拆分", "ImageSplitBlock", () => Safe(SplitBlock));
            undoBlocks = Button("撤销编辑", "ImageUndoBlocks", () => Safe(UndoBlocks));
            foreach (var button in new[] { mergeBlocks, splitBlock, undoBlocks })
            {
                button.Margin = new Thickness(0, 0, 0, 6); panel.Children.Add(button);
            }
            panel.Children.Add(new TextBlock { Text = "Ctrl / Shift 多选段落", FontSize = 11,
                Foreground = TextCorrectionVisuals.Muted, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0) });
            blockActions = panel; return panel;
        }
        /// <summary>
        /// Builds the side panel that shows and edits the current block's style. Its controls are
        /// filled by `ShowBlockStyle` and read by `ApplyBlockStyle`.
        /// </summary>
        private FrameworkElement BuildBlockStyle()
        {
            StackPanel panel = new StackPanel();
            // Toggling inclusion is undoable and redraws at once. The overlay shows excluded
            // blocks at reduced opacity.
            includeBlock.Click += (s, e) =>
            {
                if (Current?.ImageBlock == null) return;
                RememberBlocks();
                Current.ImageBlock.Included = includeBlock.IsChecked == true;
                DrawImageBlocks(); Refresh();
            };
            panel.Children.Add(StyleLabel("相似字体候选"));
            panel.Children.Add(blockCandidates);
            NamedBlock(blockCandidates, "BlockFontCandidates", "整段相似字体候选");
            // Choosing a candidate applies it at once. `StyleRevision` is bumped so later
            // automatic matching treats the style as user-chosen and leaves it alone.
            blockCandidates.SelectionChanged += (s, e) =>
            {
                if (blockLoading || Current?.ImageBlock == null ||
                    blockCandidates.SelectedItem is not FontMatchCandidate c) return;
                RememberBlocks();
                ApplyBlockCandidate(Current.ImageBlock, c);
                Current.ImageBlock.Style.StyleRevision++;
                ShowBlockStyle(); DrawImageBlocks();
            };
            blockFont.ItemsSource = new[] { "Microsoft YaHei" };
            // A virtualizing, recycling panel keeps the drop-down responsive once it holds the
            // full installed-font list.
            var fontItemsPanel = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
            blockFont.ItemsPanel = new ItemsPanelTemplate(fontItemsPanel);
            VirtualizingPanel.SetIsVirtualizing(blockFont, true);
            VirtualizingPanel.SetVirtualizationMode(blockFont, VirtualizationMode.Recycling);
            ScrollViewer.SetCanContentScroll(blockFont, true);
            // The full font list is loaded lazily, the first time the drop-down opens.
            blockFont.DropDownOpened += async (s, e) => await LoadImageFontListAsync();
            panel.Children.Add(StyleLabel("段落字体", true));
            panel.Children.Add(blockFont);
            NamedBlock(blockFont, "BlockFont", "段落字体");
            blockFont.Margin = new Thickness(0, 0, 0, 4);
            Grid directionGrid = new Grid();
            directionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            directionGrid.ColumnDefinitions.Add(new ColumnDefinition());
            StackPanel directionPanel = new StackPanel();
            directionPanel.Children.Add(StyleLabel("排列方向"));
            directionPanel.Children.Add(blockDirection);
            directionGrid.Children.Add(directionPanel);
            StackPanel anglePanel = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            anglePanel.Children.Add(StyleLabel("旋转角度 °"));
            anglePanel.Children.Add(blockAngle);
            Grid.SetColumn(anglePanel, 1); directionGrid.Children.Add(anglePanel);
            panel.Children.Add(directionGrid);
            NamedBlock(blockDirection, "BlockDirection", "文字排列方向");
            NamedBlock(blockAngle, "BlockAngle", "整段旋转角度，正值为顺时针");
            blockAngle.ToolTip = "整行旋转填 90 或 -90；字形直立的竖排选择“竖排”";
            // The label-gap field only applies to horizontal text, so it is disabled when vertical
            // is chosen.
            blockDirection.SelectionChanged += (s, e) =>
                { if (!blockLoading) blockLabelGap.IsEnabled = blockDirection.SelectedIndex == 0; };
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < 3; i++) grid.RowDefinitions.Add(
                new RowDefinition { Height = GridLength.Auto });
            TextBox[] numbers = { blockSize, blockLeading, blockTracking, blockLabelGap,
                blockWidth, blockColor };
            string[] labels = { "字号 px", "行 / 列距 px", "字距增量 px", "标签后间距 px",
                "文本框宽 px", "文字颜色" };
            string[] ids = { "BlockSize", "BlockLeading", "BlockTracking", "BlockLabelGap",
                "BlockWidth", "BlockColor" };
            // Lays the six fields out in two columns. Column is index % 2 and row is index / 2, so
            // index 3 (label gap) lands in column 1, row 1.
            for (int index = 0; index < numbers.Length; index++)
            {
                StackPanel field = new StackPanel
                {
                    Margin = new Thickness(index % 2 == 0 ? 0 : 8, 0, 0, 4)
                };
                field.Children.Add(StyleLabel(labels[index]));
                field.Children.Add(numbers[index]);
                NamedBlock(numbers[index], ids[index], labels[index]);
                Grid.SetColumn(field, index % 2); Grid.SetRow(field, index / 2);
                grid.Children.Add(field);
            }
            // These two fields also accept a keyword meaning automatic, which `AutoNumber` reads
            // as null.
            blockTracking.ToolTip = "在字体默认字距上增减像素；填“自动”按原图估计";
            blockLabelGap.ToolTip = "调整【标签】与正文之间的间隔；填“自动”保留识别间隔";
            foreach (var box in numbers.Concat(new[] { blockAngle }))
            {
                box.Padding = new Thickness(9, 5, 9, 5); box.MinHeight = 34;
            }
            panel.Children.Add(grid);
            WrapPanel boldItalic = new WrapPanel();
            boldItalic.Children.Add(blockBold); boldItalic.Children.Add(blockItalic);
            panel.Children.Add(boldItalic);
            WrapPanel buttons = new WrapPanel();
            applyBlockStyle = Button("应用段落样式", "BlockApplyStyle", () => Safe(ApplyBlockStyle));
            buttons.Children.Add(applyBlockStyle);
            matchBlocks = Button("匹配字体", "BlockMatchFonts", async () =>
                await MatchImageFontsAsync());
            buttons.Children.Add(matchBlocks);
            panel.Children.Add(blockMatchStatus);
            blockMatchStatus.MaxHeight = 32;
            // Binds the tooltip to the status text, so a status trimmed to two lines can still be
            // read in full.
            blockMatchStatus.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(
                nameof(TextBlock.Text)) { Source = blockMatchStatus });
            DockPanel styleHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(includeBlock, Dock.Right);
            styleHeader.Children.Add(includeBlock);
            styleHeader.Children.Add(blockStyleTitle);
            DockPanel layout = new DockPanel();
            DockPanel.SetDock(styleHeader, Dock.Top); layout.Children.Add(styleHeader);
            // Docking the header at the top and the buttons at the bottom before adding the scroll
            // viewer makes the fields fill the remaining space and scroll.
            DockPanel.SetDock(buttons, Dock.Bottom); layout.Children.Add(buttons);
            blockStyleFields = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            layout.Children.Add(blockStyleFields);
            blockStyle = new Border
            {
                Child = layout, Background = Brushes.White, Padding = new Thickness(12, 0, 0, 0),
                Margin = new Thickness(12, 0, 0, 0),
                BorderBrush = Line, BorderThickness = new Thickness(1, 0, 0, 0)
            };
            return blockStyle;
        }
        /// <summary>
        /// Creates a small muted field label. `gap` adds 4 px above it to separate groups.
        /// </summary>
        private static TextBlock StyleLabel(string text, bool gap = false) =>
            new TextBlock { Text = text, FontSize = 12, Foreground = TextCorrectionVisuals.Muted,
                Margin = new Thickness(0, gap ? 4 : 0, 0, 3) };
        /// <summary>
        /// Sets the automation id and accessible name used by UI automation and screen readers.
        /// </summary>
        private static void NamedBlock(DependencyObject d, string id, string name)
        {
            AutomationProperties.SetAutomationId(d, id);
            AutomationProperties.SetName(d, name);
        }
        /// <summary>
        /// Builds the image view: a toolbar, the zoomable image with its overlay, and the
        /// output-width row.
        /// </summary>
        private FrameworkElement BuildImageArea()
        {
            DockPanel panel = new DockPanel();
            WrapPanel toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(toolbar, Dock.Top);
            panel.Children.Add(toolbar);
            var fit = Button("适合窗口", "BlockFitImage", FitImage);
            // The fit button is taken out of `idleButtons`, so it stays usable during long
            // operations.
            toolbar.Children.Add(fit); idleButtons.Remove(fit);
            toolbar.Children.Add(showImageText);
            showImageText.Click += (s, e) => blockOverlay.Visibility =
                showImageText.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
            var compare = Button("按住看原图", "BlockCompare", () => { });
            compare.Margin = new Thickness(0, 0, 0, 4);
            idleButtons.Remove(compare); toolbar.Children.Add(compare);
            // Pressing the compare button hides the text overlay to reveal the original image.
            // Mouse capture makes the release arrive here even off the button.
            compare.PreviewMouseLeftButtonDown += (s, e) =>
            { blockOverlay.Visibility = Visibility.Hidden; compare.CaptureMouse(); };
            compare.PreviewMouseLeftButtonUp += (s, e) => compare.ReleaseMouseCapture();
            // The overlay is restored when capture ends, however it ends, following the show-text
            // checkbox.
            compare.LostMouseCapture += (s, e) => blockOverlay.Visibility = showImageText.IsChecked == true
                ? Visibility.Visible : Visibility.Hidden;
            // Holding Space on the focused compare button does the same as holding the mouse.
            compare.PreviewKeyDown += (s, e) => { if (e.Key == Key.Space) blockOverlay.Visibility = Visibility.Hidden; };
            compare.PreviewKeyUp += (s, e) => { if (e.Key == Key.Space) blockOverlay.Visibility = showImageText.IsChecked == true
                ? Visibility.Visible : Visibility.Hidden; };
            WrapPanel sizeRow = new WrapPanel();
            sizeRow.Children.Add(new TextBlock { Text = "输出图片宽 mm", VerticalAlignment = VerticalAlignment.Center,
                Foreground = TextCorrectionVisuals.Muted });
            sizeRow.Children.Add(imageWidth);
            NamedBlock(imageWidth, "BlockOutputWidth", "输出图片宽度，毫米");
            DockPanel.SetDock(sizeRow, Dock.Bottom); panel.Children.Add(sizeRow);
            imageStage.Children.Add(sourceImage);
            imageStage.Children.Add(blockOverlay);
            imageStage.HorizontalAlignment = HorizontalAlignment.Center;
            imageStage.VerticalAlignment = VerticalAlignment.Center;
            imageStage.Margin = new Thickness(12);
            imageViewport.Content = imageStage; panel.Children.Add(imageViewport);
            // The view refits on resize only while in fit mode, so a manual zoom is kept.
            imageViewport.SizeChanged += (s, e) => { if (imageFit) FitImage(); };
            // Clicking bare image commits the inline edit. Block borders mark their own clicks
            // handled, so they do not reach here.
            sourceImage.MouseLeftButtonDown += (s, e) => FinishInlineEdit();
            imageViewport.PreviewMouseWheel += (s, e) =>
            {
                // Only Ctrl+wheel zooms. A plain wheel scrolls the viewport as usual.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
                double scale = (imageStage.LayoutTransform as ScaleTransform)?.ScaleX ?? 1;
                imageFit = false;
                // Each notch scales by 1.15 up or down, limited to 0.1 to 5. For example, 1.0
                // becomes 1.15 and then 1.3225.
                scale = Math.Max(.1, Math.Min(5, scale * (e.Delta > 0 ? 1.15 : 1 / 1.15)));
                imageStage.LayoutTransform = new ScaleTransform(scale, scale); e.Handled = true;
            };
            NamedBlock(sourceImage, "BlockSourceImage", "原图和段落文本预览");
            return panel;
        }
        /// <summary>
        /// Scales the stage to fit the viewport, less a 28 px allowance, with the scale limited to
        /// 0.1 to 2.
        /// </summary>
        private void FitImage()
        {
            // Fit mode is turned on even when the scale cannot be computed yet, so a later resize
            // applies it.
            imageFit = true;
            if (imageSession == null || imageViewport.ActualWidth < 40) return;
            // Takes the smaller ratio. A 1000×700 viewport and a 2000×1000 stage give
            // min(972/2000, 672/1000) = 0.486.
            double scale = Math.Min(2, Math.Min(
                (imageViewport.ActualWidth - 28) / imageStage.Width,
                (imageViewport.ActualHeight - 28) / imageStage.Height));
            imageStage.LayoutTransform = new ScaleTransform(Math.Max(.1, scale), Math.Max(.1, scale));
        }
        /// <summary>
        /// Makes `session` the active image and resets the view and entries around it.
        /// </summary>
        public void SetImageSession(ImageTextSession session)
        {
            FinishInlineEdit();
            // The previous session is disposed here, so the window owns the session it is given.
            imageSession?.Dispose(); imageSession = session;
            // Old snapshots refer to blocks of the previous image, so the undo history is cleared.
            blockHistory.Clear();
            // A session arriving without blocks gets them built from its recognized regions.
            if (session.Blocks.Count == 0)
                session.Blocks = ImageTextBlocks.Build(session.Regions);
            sourceImage.Source = session.Image;
            // The stage, image and overlay all take the pixel size, so block coordinates in pixels
            // line up with the picture.
            imageStage.Width = session.Image.PixelWidth;
            imageStage.Height = session.Image.PixelHeight;
            sourceImage.Width = session.Image.PixelWidth;
            sourceImage.Height = session.Image.PixelHeight;
            sourceImage.HorizontalAlignment = HorizontalAlignment.Left;
            sourceImage.VerticalAlignment = VerticalAlignment.Top;
            blockOverlay.Width = imageStage.Width;
            blockOverlay.Height = imageStage.Height;
            imageWidth.Text = session.OutputWidthMm.ToString(
                "0.##", CultureInfo.InvariantCulture);
            BindBlocks(null);
            AdaptComparison(); FitImage();
        }
        /// <summary>
        /// Rebuilds `host.Entries` with one entry per session block and selects the block with
        /// `selectedId`, or else the first block.
        /// </summary>
        private void BindBlocks(string selectedId = null)
        {
            host.Entries.Clear();
            foreach (ImageTextBlock block in imageSession.Blocks)
                host.Entries.Add(new TextCorrectionEntry
                {
                    ImageBlock = block, Original = block.Original,
                    Edits = TextCorrectionDiff.Build(block.Original, block.Text,
                        CancellationToken.None), Label = BlockLabel(block, host.Entries.Count + 1),
                    Status = block.Included ? "段落文本 · 可编辑" : "识别待复核 · 勾选后生成"
                });
            // Extended selection lets Ctrl or Shift pick several blocks to merge.
            list.SelectionMode = SelectionMode.Extended;
            // Setting the source to null first forces the list to rebind to the same collection.
            list.ItemsSource = null; list.ItemsSource = host.Entries;
            list.SelectedItem = host.Entries.FirstOrDefault(e => e.ImageBlock.Id == selectedId)
                ?? host.Entries.FirstOrDefault(); ShowEntry();
        }
        /// <summary>
        /// Makes a one-line list label of the form "n. text", with carriage returns turned into
        /// spaces. Text longer than 24 characters is cut to 24 and followed by an ellipsis.
        /// </summary>
        private static string BlockLabel(ImageTextBlock block, int number)
        {
            string text = block.Text.Replace('\r', ' ');
            return number + ". " + (text.Length > 24 ? text.Substring(0, 24) + "…" : text);
        }
        /// <summary>
        /// Loads an image file as the new session and recognizes it. It is refused while busy or
        /// when the user declines to replace current work.
        /// </summary>
        public async Task LoadImageAsync(string path, bool enhance = true)
        {
            if (cancel != null || !ReplaceWork()) return;
            try
            {
                SetImageSession(ImageTextSession.FromFile(path));
                await RecognizeImageAsync(enhance);
            }
            catch (Exception error)
            {
                Failure(error);
            }
        }
        private async Task LoadSelectionImageAsync()
        {
            if (cancel != null || !ReplaceWork()) return;
            try
            {
                // The image is taken from the current selection in the host application.
                SetImageSession(ImageTextSession.FromSelection(host.Application));
                await RecognizeImageAsync();
            }
            catch (Exception error) { Failure(error); }
        }
        /// <summary>
        /// Reads a bitmap from the clipboard as the new session and then recognizes it.
        /// </summary>
        public async Task PasteImageAsync()
        {
            if (cancel != null || !ReplaceWork()) return;
            // Sets `cancel` during the clipboard read, so it can be cancelled and the UI shows
            // busy.
            cancel = new CancellationTokenSource(); Refresh();
            bool loaded = false;
            try { SetImageSession(ImageTextSession.FromBitmap(await readImage(cancel.Token), "粘贴图片"));
                loaded = true; }
            catch (OperationCanceledException) { status.Text = "已取消粘贴。"; }
            catch (Exception error) { Failure(error); }
            finally { cancel.Dispose(); cancel = null; Refresh(); }
            if (loaded) await RecognizeImageAsync();
        }
        /// <summary>
        /// Recognizes the session image, turns the result into regions and paragraph blocks, and
        /// can then match fonts and start a check.
        /// </summary>
        public async Task RecognizeImageAsync(bool enhance = true)
        {
            if (cancel != null || imageSession == null) return;
            cancel = new CancellationTokenSource();
            CancellationToken token = cancel.Token; Refresh();
            bool completed = false;
            try
            {
                ClearFailure();
                ImageTextSession session = imageSession;
                // Recognition reads the session's file path. Progress text goes to the status line
                // unless the window has closed.
                string text = await imageEngine.RecognizeAsync(session.FilePath, token,
                    new Progress<string>(s => { if (!closed) status.Text = s; }));
                token.ThrowIfCancellationRequested();
                // Parses the engine output into regions, scaled to the image's pixel size.
                session.Regions = ImageTextSession.Parse(text, session.Image.PixelWidth,
                    session.Image.PixelHeight);
                foreach (ImageTextRegion region in session.Regions)
                {
                    try
                    {
                        // Samples each region to estimate text colour, background colour and the
                        // tight ink box. A region that fails with `ArgumentException` is kept
                        // without these values.
                        FontRaster raster = LocalFontMatcher.Rasterize(session.Image, region.Bounds);
                        region.ColorHex = raster.ColorHex;
                        region.BackgroundHex = raster.BackgroundHex;
                        // The ink box is measured inside the region, so it is offset by the region
                        // origin. For example, a region at (100, 50) with ink at (3, 2) becomes
                        // (103, 52).
                        region.InkBounds = new Rect(region.Bounds.Left + raster.InkLeft,
                            region.Bounds.Top + raster.InkTop, raster.InkWidth, raster.InkHeight);
                    }
                    catch (ArgumentException) { }
                }
                session.Blocks = ImageTextBlocks.Build(session.Regions);
                BindBlocks();
                status.Text = "整图识别完成 · 已整理为 " + session.Blocks.Count +
                    " 个段落文本框。可合并、拆分并整段编辑。";
                // Font matching shares this operation's token, so Stop or Escape cancels both
                // steps together.
                if (enhance && imageAutoFonts.IsChecked == true)
                    await MatchImageFontsCore(token);
                completed = true;
            }
            catch (OperationCanceledException)
            {
                status.Text = "已取消，已识别的段落保留。";
            }
            catch (Exception error)
            {
                // The retry repeats recognition with the same `enhance` setting.
                Failure(error, () => RecognizeImageAsync(enhance));
            }
            finally { cancel.Dispose(); cancel = null; Refresh(); }
            // The automatic check runs only after `cancel` has been cleared, because `CheckAsync`
            // would otherwise return at once.
            if (completed && enhance && imageAutoCheck.IsChecked == true &&
                host.Entries.Count > 0) await CheckAsync();
        }
        /// <summary>
        /// Runs font matching as its own cancellable operation, started from the match button.
        /// </summary>
        public async Task MatchImageFontsAsync()
        {
            if (cancel != null || imageSession == null) return;
            cancel = new CancellationTokenSource(); Refresh();
            try { await MatchImageFontsCore(cancel.Token); }
            catch (OperationCanceledException) { status.Text = "已取消字体匹配，段落样式保留。"; }
            catch (Exception error) { Failure(error); }
            finally { cancel.Dispose(); cancel = null; Refresh(); }
        }
        /// <summary>
        /// For each block, asks the matcher for similar installed fonts and stores the candidates.
        /// The top candidate is applied to blocks whose style the user never revised.
        /// </summary>
        private async Task MatchImageFontsCore(CancellationToken token)
        {
            await EnsureImageFontsAsync(token);
            token.ThrowIfCancellationRequested();
            // The session, matcher and library revision are captured up front. Each is re-checked
            // after every await to detect a replaced image or a changed library.
            ImageTextSession session = imageSession;
            LocalFontMatcher matcher = imageMatcher;
            int libraryRevision = imageFontRevision;
            int done = 0;
            HashSet<string> fontNotices = new HashSet<string>();
            // Iterates over a copy, because the block list can be replaced while awaiting.
            foreach (ImageTextBlock block in session.Blocks.ToArray())
            {
                // This block's revision before matching. A user edit during the await changes it,
                // and the result is then not auto-applied.
                int revision = block.Style.StyleRevision;
                string stage = "匹配段落字体 " + (++done) + " / " + session.Blocks.Count;
                status.Text = stage; bool matching = true;
                // Progress messages are shown only while this block is being matched and nothing
                // has changed, so late reports do not overwrite newer status.
                Progress<string> progress = new Progress<string>(message =>
                { if (matching && !closed && !token.IsCancellationRequested &&
                        ReferenceEquals(session, imageSession) && libraryRevision ==
                        imageFontRevision) status.Text = stage + " · " + message; });
                List<FontMatchCandidate> candidates;
                try { candidates = await matcher.MatchParagraphAsync(session, block.Lines,
                        token, progress, block.Text); }
                finally { matching = false; }
                // Retrieval notices are collected once each and joined into the final status.
                if (!string.IsNullOrWhiteSpace(matcher.RetrievalNotice))
                    fontNotices.Add(matcher.RetrievalNotice.Trim());
                token.ThrowIfCancellationRequested();
                // A library change during matching stops the whole run, because candidates from
                // the old library are stale.
                if (libraryRevision != imageFontRevision)
                {
                    status.Text = "字库已更新，可重新匹配段落字体。";
                    return;
                }
                // A replaced session or a block removed by merge, split or undo ends the run
                // quietly.
                if (!ReferenceEquals(session, imageSession) ||
                    !session.Blocks.Contains(block)) return;
                block.Style.FontCandidates = candidates;
                // Automatic application happens only for a style never revised (revision 0) that
                // was not edited meanwhile.
                if (revision == 0 && block.Style.StyleRevision == revision && candidates.Count > 0)
                    ApplyBlockCandidate(block, candidates[0]);
                block.Style.FontStatus = candidates.Count > 0
                    ? "整段相似字体 · " + candidates[0].Similarity.ToString("P0") : "请手动选择本机字体";
                // The panel is not refreshed while the user is typing in it, so their input is not
                // overwritten.
                if (!blockStyle.IsKeyboardFocusWithin) ShowBlockStyle();
                DrawImageBlocks();
            }
            ImageTextBlocks.ApplyMatchedFonts(session.Blocks);
            ShowBlockStyle(); DrawImageBlocks();
            status.Text = "段落字体匹配完成；每个文本框共用一套字体属性。" + string.Join(" ", fontNotices);
        }
        /// <summary>
        /// Prepares the font catalog, the font-family list and the matcher once. Later calls return
        /// at once until the library changes.
        /// </summary>
        private async Task EnsureImageFontsAsync(CancellationToken token)
        {
            if (imageFontsReady) return;
            // Linking with `fontLifetime` makes closing the window cancel preparation, whoever
            // started it.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, fontLifetime.Token);
            await fontPreparationGate.WaitAsync(linked.Token);
            try
            {
                // A second check after entering the gate lets a caller that waited reuse the work
                // of the one before it.
                if (imageFontsReady) return;
                int revision = imageFontRevision;
                Progress<string> progress = new Progress<string>(message =>
                {
                    if (!closed && revision == imageFontRevision && !imageFontsReady)
                        blockMatchStatus.Text = message;
                });
                // Settings are loaded on a worker thread to keep the UI responsive.
                ImageTextFontLibrarySettings settings = await Task.Run(
                    () => fontLibrary.LoadSettings(), linked.Token);
                ImageTextFontCatalog catalog = await fontLibrary.GetAsync(
                    settings, false, linked.Token, progress);
                // With a custom font folder, the installed fonts are loaded separately under
                // default settings. The matcher's family list then still reflects installed fonts.
                ImageTextFontCatalog installed = catalog.CustomFolder
                    ? await fontLibrary.GetAsync(
                        new ImageTextFontLibrarySettings(), false, linked.Token, progress)
                    : catalog;
                linked.Token.ThrowIfCancellationRequested();
                // Distinct installed families, compared case-insensitively.
                string[] available = await Task.Run(() => installed.Faces
                    .Select(f => f.Family).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                    linked.Token);
                // The drop-down list holds installed families plus any custom-folder families,
                // deduplicated and sorted.
                string[] names = await Task.Run(() => available.Concat(catalog.CustomFolder
                        ? catalog.Faces.Select(f => f.Family) : Array.Empty<string>())
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name).ToArray(),
                    linked.Token);
                linked.Token.ThrowIfCancellationRequested();
                // A library change during loading cancels this preparation rather than installing
                // a stale list.
                if (revision != imageFontRevision)
                    throw new OperationCanceledException("字库已更新，请重新加载。", linked.Token);
                // The typed text is kept across the list swap. `blockLoading` is raised to silence
                // change handlers, then restored to its earlier value.
                string text = blockFont.Text; bool wasLoading = blockLoading;
                blockLoading = true;
                try { blockFont.ItemsSource = names; blockFont.Text = text; }
                finally { blockLoading = wasLoading; }
                imageFontCatalog = catalog;
                // The old matcher is disposed before its replacement is stored.
                imageMatcher?.Dispose();
                imageMatcher = new LocalFontMatcher(available, catalog);
                imageFontsReady = true;
                blockMatchStatus.Text = catalog.Notice ?? "本机字库就绪。";
            }
            finally { fontPreparationGate.Release(); }
        }
        /// <summary>
        /// Opens the font-library window, creating it on first use and reusing it while it is open.
        /// </summary>
        private void ConfigureFontLibrary()
        {
            Safe(() =>
            {
                if (fontLibraryWindow == null)
                {
                    var window = new ImageTextFontLibraryWindow(fontLibrary) { Owner = this };
                    fontLibraryWindow = window;
                    window.Closed += (s, e) =>
                    {
                        // The field is cleared only if it still refers to this window, so a newer
                        // window is not forgotten.
                        if (ReferenceEquals(fontLibraryWindow, window)) fontLibraryWindow = null;
                    };
                    window.TaskStatusChanged += message =>
                    {
                        // Library task messages reach the status line only when no operation is
                        // running.
                        if (!closed && cancel == null) status.Text = message;
                    };
                    window.LibraryChanged += (s, e) =>
                    {
                        if (closed) return;
                        // Bumping the revision makes running font work discard its results.
                        // Clearing `imageFontsReady` forces the next preparation to reload.
                        imageFontRevision++; imageFontsReady = false;
                        foreach (ImageTextBlock block in imageSession?.Blocks
                            ?? new List<ImageTextBlock>())
                        {
                            block.Style.FontCandidates.Clear();
                            block.Style.FontStatus = "字库已更新，可重新匹配";
                        }
                        ShowBlockStyle();
                        if (cancel == null) status.Text = "字体库已就绪，下次匹配使用更新后的字库。";
                    };
                }
                fontLibraryWindow.Show(); fontLibraryWindow.Activate();
            });
        }
        /// <summary>
        /// Loads the font list when the drop-down opens, separately from the busy-operation
        /// mechanism.
        /// </summary>
        private async Task LoadImageFontListAsync()
        {
            if (imageFontsReady || fontListLoading || closed) return;
            fontListLoading = true;
            try
            {
                // Uses only the window-lifetime token, so Stop does not cancel it and it can run
                // beside another operation.
                await EnsureImageFontsAsync(fontLifetime.Token);
                if (!closed && cancel == null) status.Text = blockMatchStatus.Text;
            }
            catch (OperationCanceledException)
            {
                if (!closed)
                {
                    blockMatchStatus.Text = "字体列表加载已取消，再次展开可重试。";
                    if (cancel == null) status.Text = blockMatchStatus.Text;
                }
            }
            catch (Exception error)
            {
                if (!closed)
                {
                    blockMatchStatus.Text = error.Message;
                    // A running operation's status is not replaced by this error. The message
                    // still shows in the style panel.
                    if (cancel == null) Failure(error);
                }
            }
            finally
            {
                fontListLoading = false;
                if (!closed) Refresh();
            }
        }
        /// <summary>
        /// Copies a candidate's family, source, size, weight, slant and width scale into the block.
        /// `Measure` is then called so layout reflects the new font.
        /// </summary>
        private static void ApplyBlockCandidate(ImageTextBlock block, FontMatchCandidate c)
        {
            block.Style.FontFamily = c.Family; block.Style.FontSource = c.FontSource;
            block.Style.FontPixels = c.FontPixels; block.Style.Bold = c.Bold;
            block.Style.Italic = c.Italic; block.Style.WidthScale = c.WidthScale;
            block.Measure();
        }
        /// <summary>
        /// Fills the style panel from the current block, or disables the panel when there is none.
        /// </summary>
        private void ShowBlockStyle()
        {
            if (blockStyle == null) return;
            // `blockLoading` suppresses the control change handlers while values are set. The
            // `finally` block resets it even after the early return.
            blockLoading = true;
            try
            {
                ImageTextBlock block = Current?.ImageBlock;
                blockStyle.IsEnabled = block != null;
                blockStyleTitle.Text = "段落样式";
                if (block == null) return;
                var style = block.Style;
                // Before the full list is loaded, the block's own family is appended, so the
                // editable box can show it and `ApplyBlockStyle` accepts it.
                if (!imageFontsReady && !blockFont.Items.Cast<string>().Contains(style.FontFamily))
                    blockFont.ItemsSource = blockFont.Items.Cast<string>().Concat(
                        new[] { style.FontFamily }).ToArray();
                blockFont.Text = style.FontFamily;
                blockSize.Text = style.FontPixels.ToString("0.##", CultureInfo.InvariantCulture);
                blockLeading.Text = block.LineHeight.ToString("0.##", CultureInfo.InvariantCulture);
                blockWidth.Text = block.Bounds.Width.ToString("0.##", CultureInfo.InvariantCulture);
                blockColor.Text = style.ColorHex; blockBold.IsChecked = style.Bold;
                blockItalic.IsChecked = style.Italic;
                // A null spacing or gap shows as the automatic keyword that `AutoNumber` reads
                // back as null.
                blockTracking.Text = block.CharacterSpacingPixels?.ToString(
                    "0.##", CultureInfo.InvariantCulture) ?? "自动";
                blockLabelGap.Text = block.LabelGapPixels?.ToString(
                    "0.##", CultureInfo.InvariantCulture) ?? "自动";
                blockDirection.SelectedIndex = block.Vertical ? 1 : 0;
                blockAngle.Text = block.Angle.ToString("0.##", CultureInfo.InvariantCulture);
                blockLabelGap.IsEnabled = !block.Vertical;
                includeBlock.IsChecked = block.Included;
                blockCandidates.ItemsSource = style.FontCandidates;
                // Selects the candidate that matches the current family, source, weight and slant.
                // Otherwise nothing is selected.
                blockCandidates.SelectedItem = style.FontCandidates.FirstOrDefault(
                    c => c.Family == style.FontFamily && c.FontSource == style.FontSource &&
                        c.Bold == style.Bold && c.Italic == style.Italic);
                // The hint appears when the laid-out frame is more than one line taller than the
                // recognized box. For example, with a height of 100, a line height of 30 and a
                // frame of 140, the hint is shown.
                blockMatchStatus.Text = style.FontStatus +
                    (block.FrameHeight > block.Bounds.Height + block.LineHeight
                        ? "\n文字已向下延伸，可调整框宽、字号或行距。" : "");
            }
            finally { blockLoading = false; }
        }
        /// <summary>
        /// Parses a field with the invariant culture and enforces min..max, throwing a message that
        /// `Safe` shows. "12,5" is rejected because `NumberStyles.Float` allows no group
        /// separators. NaN and infinity are rejected explicitly.
        /// </summary>
        private static double Number(TextBox box, double min, double max, string label)
        {
            if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture,
                out double value) || double.IsNaN(value) || double.IsInfinity(value) ||
                value < min || value > max)
                throw new InvalidOperationException(label + "范围为 " + min + "–" + max + "。");
            return value;
        }
        /// <summary>
        /// A blank field or the automatic keyword yields null. Anything else must pass `Number`.
        /// </summary>
        private static double? AutoNumber(TextBox box, double min, double max, string label) =>
            string.IsNullOrWhiteSpace(box.Text) || box.Text.Trim() == "自动"
                ? (double?)null : Number(box, min, max, label);
        /// <summary>
        /// Validates every style field and then writes them into the current block as one undoable
        /// change.
        /// </summary>
        private void ApplyBlockStyle()
        {
            FinishInlineEdit();
            ImageTextBlock block = Current?.ImageBlock;
            if (block == null) return;
            string family = blockFont.Text.Trim();
            // The family must be in the drop-down list, which holds only families the catalog or
            // the block already knows.
            if (!blockFont.Items.Cast<string>().Contains(family))
                throw new InvalidOperationException("请从已安装且 CDR 可用的字体中选择。");
            double size = Number(blockSize, 4, 500, "字号");
            double leading = Number(blockLeading, 4, 1000, "行距");
            double width = Number(blockWidth, 10, imageSession.Image.PixelWidth * 2, "文本框宽度");
            // Tracking is limited relative to the size. A size of 20 allows -4 to 20.
            double? tracking = AutoNumber(blockTracking, -size * .2, size, "字距增量");
            double? labelGap = AutoNumber(blockLabelGap, 0, size * 8, "标签后间距");
            double angle = Number(blockAngle, -180, 180, "旋转角度");
            // An unparseable colour makes the converter throw before anything has changed.
            System.Windows.Media.Color color = (System.Windows.Media.Color)System.Windows.Media
                .ColorConverter.ConvertFromString(blockColor.Text);
            // The snapshot comes after all validation, so a rejected input leaves neither an undo
            // entry nor a partial change.
            RememberBlocks();
            // A change in font, size, width, weight or slant stops the block from using its source
            // layout.
            if (block.Style.FontFamily != family || Math.Abs(block.Style.FontPixels - size) > .02 ||
                Math.Abs(block.Bounds.Width - width) > .02 ||
                block.Style.Bold != (blockBold.IsChecked == true) ||
                block.Style.Italic != (blockItalic.IsChecked == true)) block.UseSourceLayout = false;
            ImageTextRegion style = block.Style;
            // The width scale was fitted to the previous font and size, so it is reset when either
            // changes.
            if (style.FontFamily != family || Math.Abs(style.FontPixels - size) > .02)
                style.WidthScale = 1;
            // With a custom folder, the face of that family whose weight and slant match is
            // preferred, because `true` sorts first under `OrderByDescending`.
            if (imageFontCatalog?.CustomFolder == true)
                style.FontSource = imageFontCatalog.Faces.Where(f => f.Family == family)
                    .OrderByDescending(f => f.Bold == (blockBold.IsChecked == true) &&
                        f.Italic == (blockItalic.IsChecked == true)).FirstOrDefault()?.Source;
            else if (style.FontFamily != family) style.FontSource = null;
            style.FontFamily = family; style.FontPixels = size;
            style.Bold = blockBold.IsChecked == true; style.Italic = blockItalic.IsChecked == true;
            // Stored as #RRGGBB without alpha. "Red" becomes #FF0000.
            style.ColorHex = "#" + color.R.ToString("X2") + color.G.ToString("X2") +
                color.B.ToString("X2");
            // The revision bump marks the style as user-set, so automatic matching will not
            // replace it.
            style.StyleRevision++; style.Vertical = blockDirection.SelectedIndex == 1;
            block.Angle = angle; block.CharacterSpacingPixels = tracking;
            block.LabelGapPixels = labelGap;
            // The line height is never below the font size.
            block.LineHeight = Math.Max(leading, size);
            // Only the width changes. The box stays anchored at `Anchor` and keeps its height.
            block.Bounds = new Rect(block.Anchor, new Size(width, block.Bounds.Height));
            block.Measure(); ShowBlockStyle(); DrawImageBlocks(); status.Text = "文本框的字体、方向和间距已更新。";
        }
        /// <summary>
        /// Sets visibility and enabled state of the image-mode controls from the session, busy
        /// state, selection and history.
        /// </summary>
        private void RefreshImageControls()
        {
            if (blockStyle == null) return;
            bool hasImage = imageSession != null, busy = cancel != null;
            blockStyle.Visibility = blockActions.Visibility =
                hasImage ? Visibility.Visible : Visibility.Collapsed;
            blockStyle.IsEnabled = Current?.ImageBlock != null && !busy;
            imageAutoCheck.IsEnabled = imageAutoFonts.IsEnabled = !busy;
            // Merge needs more than one selected entry.
            mergeBlocks.IsEnabled = !busy && list.SelectedItems.Count > 1;
            splitBlock.IsEnabled = !busy && Current?.ImageBlock != null;
            undoBlocks.IsEnabled = hasImage && blockHistory.Count > 0 && !busy;
            matchBlocks.IsEnabled = hasImage && !busy;
            applyBlockStyle.IsEnabled = Current?.ImageBlock != null && !busy;
            // The output width is editable only for a session without a `Source`, matching when
            // `GenerateImageBlocksAsync` reads it.
            imageWidth.IsEnabled = hasImage && imageSession.Source == null && !busy;
            AdaptComparison();
        }
        /// <summary>
        /// Rebuilds the overlay from the entries and grows the stage when text extends past the
        /// image.
        /// </summary>
        private void DrawImageBlocks()
        {
            // Skipped while an inline editor is open, because clearing the canvas would remove the
            // editor.
            if (imageSession == null || inlineEditor != null) return;
            blockOverlay.Children.Clear();
            double maxWidth = imageSession.Image.PixelWidth;
            double maxHeight = imageSession.Image.PixelHeight;
            foreach (TextCorrectionEntry entry in host.Entries
                .Where(e => e.ImageBlock != null))
            {
                ImageTextBlock block = entry.ImageBlock;
                // Copies each entry's draft or final text into its block. This keeps block text in
                // step with the entry before measuring, merging, splitting or generating.
                block.Text = ImageTextBlock.Normalize(entry.DraftText ?? entry.FinalText);
                block.Measure();
                bool changed = entry.Edits.Any(x => x.Accepted);
                Border border = new Border
                {
                    Width = block.Bounds.Width,
                    Height = block.FrameHeight,
                    BorderThickness = new Thickness(ReferenceEquals(entry, Current) || changed
                        ? 1 : .5),
                    BorderBrush = ReferenceEquals(entry, Current) ? Visuals.Green
                        : (changed ? Brushes.DarkOrange : Brushes.Transparent),
                    Background = Brushes.Transparent,
                    Opacity = block.Included ? 1 : .25,
                    Child = new ImageBlockGlyph(block),
                    RenderTransform = new RotateTransform(block.Angle),
                    ToolTip = "双击编辑整个文本框",
                    Cursor = Cursors.IBeam
                };
                // A click selects the block. A double-click opens the inline editor when idle.
                // Handling the event stops the image's click handler from committing an edit.
                border.MouseLeftButtonDown += (s, e) =>
                {
                    list.SelectedItem = entry;
                    if (e.ClickCount > 1 && cancel == null) BeginInlineEdit(entry);
                    e.Handled = true;
                };
                Canvas.SetLeft(border, block.Anchor.X); Canvas.SetTop(border, block.Anchor.Y);
                blockOverlay.Children.Add(border);
                // Rotation is about the top-left corner, and `TransformBounds` gives the rotated
                // frame's axis-aligned box used for the marker and the extent.
                RotateTransform rotation = new RotateTransform(block.Angle);
                Rect tight = rotation.TransformBounds(new Rect(0, 0, block.Bounds.Width,
                    block.FrameHeight));
                if (entry.Edits.Count > 0)
                    AddChangeMarker(entry, new Point(Math.Max(0, block.Anchor.X + tight.Right),
                        Math.Max(0, block.Anchor.Y + tight.Top)));
                // The extent covers rotated text that leaves the image. For example, an 800 px
                // image with a block at X 700 that spans 150 px after rotation gives a width of
                // 850.
                maxWidth = Math.Max(maxWidth, block.Anchor.X + tight.Right);
                maxHeight = Math.Max(maxHeight, block.Anchor.Y + tight.Bottom);
            }
            bool resized = Math.Abs(imageStage.Width - maxWidth) > 1 ||
                Math.Abs(imageStage.Height - maxHeight) > 1;
            imageStage.Width = blockOverlay.Width = maxWidth;
            imageStage.Height = blockOverlay.Height = maxHeight;
            // The view refits only when the size changed by more than 1 px and fit mode is on.
            if (resized && imageFit) FitImage();
        }
        /// <summary>
        /// Pushes a deep copy of all entries and blocks onto the undo stack. With `discardDraft`
        /// set, the copies keep no draft text.
        /// </summary>
        private void RememberBlocks(bool discardDraft = false)
        {
            if (imageSession == null) return;
            // At 40 snapshots, the newest 39 are kept. `Take` returns them newest first, and
            // `Reverse` pushes them back oldest first, so order survives and the new push brings
            // the count back to 40.
            if (blockHistory.Count >= 40)
            {
                var items = blockHistory.Take(39).Reverse().ToArray();
                blockHistory.Clear();
                foreach (var item in items) blockHistory.Push(item);
            }
            blockHistory.Push(host.Entries.Select(e => new TextCorrectionEntry
            {
                ImageBlock = e.ImageBlock.Clone(), Original = e.Original,
                DraftText = discardDraft ? null : e.DraftText,
                Label = e.Label, Status = e.Status,
                Edits = e.Edits.Select(x => new TextCorrectionEdit
                {
                    Start = x.Start, Length = x.Length, Original = x.Original,
                    Replacement = x.Replacement, Accepted = x.Accepted, Reason = x.Reason,
                    Source = x.Source
                }).ToList()
            }).ToList());
            RefreshImageControls();
        }
        /// <summary>
        /// Restores the most recent snapshot as the live entries and blocks.
        /// </summary>
        private void UndoBlocks()
        {
            FinishInlineEdit();
            if (blockHistory.Count == 0 || imageSession == null) return;
            // A running operation is cancelled, since its captured blocks no longer belong to the
            // session.
            cancel?.Cancel();
            List<TextCorrectionEntry> entries = blockHistory.Pop();
            // Bumping each restored style's revision marks it as revised, so later automatic
            // matching does not replace its font.
            foreach (var entry in entries) entry.ImageBlock.Style.StyleRevision++;
            host.Entries.Clear();
            host.Entries.AddRange(entries);
            // The session's block list is rebuilt from the restored entries, keeping both in the
            // same order.
            imageSession.Blocks = entries.Select(e => e.ImageBlock).ToList();
            list.ItemsSource = null; list.ItemsSource = host.Entries;
            list.SelectedIndex = 0; ShowEntry(); status.Text = "已撤销段落编辑。";
        }
        /// <summary>
        /// Merges the selected blocks into one entry at the position of the earliest one.
        /// </summary>
        private void MergeBlocks()
        {
            FinishInlineEdit();
            TextCorrectionEntry[] entries = list.SelectedItems.Cast<TextCorrectionEntry>()
                .Where(e => e.ImageBlock != null).ToArray();
            if (entries.Length < 2) throw new InvalidOperationException(
                "请按住 Ctrl 选择要合并的文本框。");
            // Drawing first copies current entry text, including drafts, into the blocks being
            // merged.
            DrawImageBlocks();
            ImageTextBlock merged = ImageTextBlocks.Merge(entries.Select(e => e.ImageBlock));
            // The snapshot is taken before the entry list changes, so undo brings back the
            // separate blocks.
            RememberBlocks();
            int index = entries.Min(e => host.Entries.IndexOf(e));
            foreach (var entry in entries) host.Entries.Remove(entry);
            // The merged text becomes the new original, so the merged entry starts with no edits.
            TextCorrectionEntry replacement = new TextCorrectionEntry
            {
                ImageBlock = merged, Original = merged.Text,
                Label = BlockLabel(merged, index + 1), Status = "已合并 · 整段统一样式"
            };
            host.Entries.Insert(index, replacement);
            // Session blocks follow entry order, which is what generation and redraws read.
            imageSession.Blocks = host.Entries.Select(e => e.ImageBlock).ToList();
            list.Items.Refresh(); list.SelectedItem = replacement; ShowEntry();
            status.Text = "已合并为一个段落文本框，可整段编辑。";
        }
        /// <summary>
        /// Splits the current block in two at the caret saved by the last inline edit, measured in
        /// normalized text.
        /// </summary>
        private void SplitBlock()
        {
            TextCorrectionEntry entry = Current;
            if (entry?.ImageBlock == null) return;
            // Commits an open editor first, so `inlineCaret` reflects where its caret was.
            FinishInlineEdit();
            string text = result.Text.Substring(0, Math.Min(inlineCaret, result.Text.Length));
            DrawImageBlocks();
            var parts = ImageTextBlocks.Split(entry.ImageBlock,
                ImageTextBlock.Normalize(text).Length);
            RememberBlocks();
            int index = host.Entries.IndexOf(entry);
            host.Entries.Remove(entry);
            // Inserting the parts in reverse at the same index leaves them in order. Parts [A, B]
            // at index 2 end as A at 2 and B at 3.
            foreach (var part in parts.Reverse())
                host.Entries.Insert(index, new TextCorrectionEntry
                {
                    ImageBlock = part, Original = part.Text,
                    Label = BlockLabel(part, index + 1), Status = "已拆分 · 可独立编辑"
                });
            imageSession.Blocks = host.Entries.Select(e => e.ImageBlock).ToList();
            list.Items.Refresh(); list.SelectedIndex = index; ShowEntry();
            status.Text = "已在光标处拆分文本框。";
        }
        /// <summary>
        /// Generates or updates the paragraph text in the host application from the current
        /// session.
        /// </summary>
        private async Task GenerateImageBlocksAsync()
        {
            FinishInlineEdit();
            if (cancel != null || closed) return;
            cancel = new CancellationTokenSource(); Refresh();
            try
            {
                ClearFailure();
                // Fonts must be prepared first, since generation uses the catalog and matcher that
                // preparation installs.
                await EnsureImageFontsAsync(cancel.Token); cancel.Token.ThrowIfCancellationRequested();
                if (imageSession.Source == null)
                    imageSession.OutputWidthMm = Number(imageWidth, .1, 5000, "输出图片宽度");
                // Drawing first syncs every block's text from its entry before the session is
                // handed to `imageHost`.
                DrawImageBlocks(); status.Text = imageHost.Generate(imageSession);
            }
            catch (OperationCanceledException) { if (!closed) status.Text = "已取消生成，段落内容保留。"; }
            catch (Exception error) { if (!closed) Failure(error); }
            finally { cancel.Dispose(); cancel = null; if (!closed) Refresh(); }
        }
        /// <summary>
        /// Builds the whole layout. The header holds the settings buttons, then come the toolbar,
        /// the body (source list, work area and empty view) and the footer with progress, status
        /// and actions.
        /// </summary>
        private void BuildView()
        {
            Title = "文字工作台";
            Width = 1140; Height = 780; MinWidth = 900; MinHeight = 640;
            TextCorrectionVisuals.Configure(this);
            Grid root = new Grid { Margin = new Thickness(12) };
            foreach (var height in new[]
                { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                root.RowDefinitions.Add(new RowDefinition { Height = height });
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 12, 0) };
            Button settings = Button("服务设置", "CorrectionSettings", Configure);
            Button fontLibrary = Button("字体库", "CorrectionFontLibrary", ConfigureFontLibrary);
            header.Children.Add(fontLibrary);
            header.Children.Add(settings);
            foreach (Button button in new[] { fontLibrary, settings })
            {
                button.Style = (Style)Resources["QuietButton"];
                button.Margin = new Thickness(0);
            }
            WrapPanel toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(toolbar, 1); root.Children.Add(toolbar);
            extract = Button("识别选区", "CorrectionOcr", async () => await ExtractOcrAsync());
            extract.ToolTip = "将选中的转曲文字或图片导出后，用内置离线 OCR 提取文字。";
            toolbar.Children.Add(extract);
            toolbar.Children.Add(Button("导入图片", "CorrectionImportImage",
                async () => await ImportImageAsync()));
            toolbar.Children.Add(Button("粘贴图片", "CorrectionPasteImage",
                async () => await PasteImageAsync()));
            toolbar.Children.Add(Button("读取文字", "CorrectionCapture", Capture));
            toolbar.Children.Add(new Border { Width = 1, Height = 22, Background = Line,
                Margin = new Thickness(4, 6, 12, 0) });
            check = Button("整段校对", "CorrectionCheck", async () => await CheckAsync());
            check.ToolTip = "所读文字联合参与上下文校对，结果按原对象展示。文字将发送至配置的模型服务。";
            toolbar.Children.Add(check);
            // Stop disables itself after cancelling, so repeated clicks do nothing. The
            // operation's `finally` block calls `Refresh` to reset it.
            stop = Button("取消", "CorrectionStop", () =>
            {
                cancel?.Cancel();
                status.Text = "正在取消，请稍候…";
                stop.IsEnabled = false;
            });
            toolbar.Children.Add(stop);
            toolbar.Children.Add(imageAutoCheck);
            toolbar.Children.Add(imageAutoFonts);
            Grid body = new Grid();
            // Three body columns: a 164 px source list, a 12 px gap and the work area.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(164) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(body, 2); root.Children.Add(body);
            DockPanel sourcePanel = new DockPanel();
            sourceCount.Text = "来源 · 0"; sourceCount.FontWeight = FontWeights.SemiBold;
            sourceCount.Margin = new Thickness(0, 5, 0, 12);
            DockPanel.SetDock(sourceCount, Dock.Top); sourcePanel.Children.Add(sourceCount);
            DockPanel.SetDock(preview, Dock.Top); sourcePanel.Children.Add(preview);
            // In image mode, locate refits and redraws the view. Otherwise it asks the host to
            // locate the current object.
            locate = Button("定位到画布", "CorrectionLocate", () => Safe(() =>
            {
                if (Current?.ImageBlock != null) { FitImage(); DrawImageBlocks(); }
                else host.Locate(Current);
            })); locate.Margin = new Thickness(0, 8, 0, 0);
            DockPanel.SetDock(locate, Dock.Bottom); sourcePanel.Children.Add(locate);
            list.MinWidth = 0; list.BorderThickness = new Thickness(0);
            list.Background = Brushes.Transparent;
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            list.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Each list item shows the entry's `Label` and, below it, its `Status` in muted text.
            list.ItemTemplate = (DataTemplate)XamlReader.Parse(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel><TextBlock Text='{Binding Label}' TextWrapping='Wrap' FontSize='12' LineHeight='19'/>" +
                "<TextBlock Text='{Binding Status}' TextWrapping='Wrap' Foreground='{DynamicResource WorkbenchMuted}' FontSize='11' Margin='0,5,0,0' LineHeight='17'/></StackPanel></DataTemplate>");
            FrameworkElement actions = BuildBlockActions();
            DockPanel.SetDock(actions, Dock.Bottom);
            sourcePanel.Children.Add(actions);
            sourcePanel.Children.Add(list);
            body.Children.Add(sourcePanel);
            work = new Grid();
            work.ColumnDefinitions.Add(new ColumnDefinition());
            // The second column holds the style panel. It has zero width until `AdaptComparison`
            // enters image mode and gives it 310 px.
            work.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
            Grid.SetColumn(work, 2); body.Children.Add(work);
            work.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
            work.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            work.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            comparison = new Grid();
            comparison.ColumnDefinitions.Add(new ColumnDefinition());
            comparison.ColumnDefinitions.Add(new ColumnDefinition());
            comparison.RowDefinitions.Add(new RowDefinition());
            // The zero-height second row is used when the text panes stack vertically in a narrow
            // window.
            comparison.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
            foreach (TextBox box in new[] { original, result })
            {
                box.FontSize = 14; box.Padding = new Thickness(12);
                box.AcceptsTab = true; box.VerticalContentAlignment = VerticalAlignment.Top;
            }
            copyOriginal = Button("复制原文", "CorrectionCopyOriginal",
                () => _ = CopyTextAsync(original));
            copyResult = Button("复制结果", "CorrectionCopy", () => _ = CopyTextAsync(result));
            originalPane = TextPane("原文", original, copyOriginal);
            resultPane = TextPane("确认结果 · 可编辑", result, copyResult);
            comparison.Children.Add(originalPane);
            comparison.Children.Add(resultPane);
            work.Children.Add(comparison);
            objectStatus.Margin = new Thickness(0, 8, 0, 6);
            Grid.SetRow(objectStatus, 1); work.Children.Add(objectStatus);
            changes = new DockPanel();
            Grid.SetRow(changes, 2); work.Children.Add(changes);
            FrameworkElement styleSurface = BuildBlockStyle();
            Grid.SetColumn(styleSurface, 1); Grid.SetRowSpan(styleSurface, 3);
            work.Children.Add(styleSurface);
            WrapPanel buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            acceptanceScope.Items.Add("当前对象"); acceptanceScope.Items.Add("全部对象");
            acceptanceScope.SelectedIndex = 0;
            AutomationProperties.SetAutomationId(acceptanceScope, "CorrectionAcceptanceScope");
            AutomationProperties.SetName(acceptanceScope, "批量确认范围");
            acceptanceScope.SelectionChanged += (s, e) => Refresh();
            buttons.Children.Add(acceptanceScope);
            accept = Button("全部接受", "CorrectionAcceptAll", () => SetAccepted(true));
            reject = Button("全部跳过", "CorrectionRejectAll", () => SetAccepted(false));
            buttons.Children.Add(accept); buttons.Children.Add(reject);
            useEdited = Button("确认编辑", "CorrectionUseEdited", UseEdited);
            buttons.Children.Add(useEdited);
            DockPanel.SetDock(buttons, Dock.Top); changes.Children.Add(buttons);
            Grid suggestionPane = new Grid { Background = Brushes.White };
            suggestionPane.Children.Add(new ScrollViewer { Content = edits,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(8) });
            suggestionEmpty.TextWrapping = TextWrapping.Wrap;
            suggestionEmpty.Foreground = TextCorrectionVisuals.Muted;
            suggestionEmpty.Margin = new Thickness(14);
            suggestionEmpty.IsHitTestVisible = false;
            suggestionPane.Children.Add(suggestionEmpty);
            changes.Children.Add(suggestionPane);
            imageArea = BuildImageArea();
            // The image area spans all three work rows, over the area the text-mode controls
            // occupy.
            Grid.SetRowSpan(imageArea, 3); work.Children.Add(imageArea);
            StackPanel empty = new StackPanel { MaxWidth = 400, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24) };
            empty.Children.Add(new TextBlock { Text = "识别图片，在原图上编辑", FontSize = 20,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
            empty.Children.Add(new TextBlock
            {   TextWrapping = TextWrapping.Wrap, LineHeight = 24,
                Text = "选择 CDR 中的图片后点击“识别选区”，\n也可导入图片，或按 Ctrl+V 粘贴。"
            });
            WrapPanel emptyActions = new WrapPanel { Margin = new Thickness(0, 16, 0, 16) };
            emptyActions.Children.Add(Button("粘贴图片", "CorrectionWelcomePaste",
                async () => await PasteImageAsync()));
            emptyActions.Children.Add(Button("导入图片", "CorrectionWelcomeImport",
                async () => await ImportImageAsync()));
            empty.Children.Add(emptyActions);
            empty.Children.Add(new TextBlock { Text = "识别结果整理为段落，双击图上文字即可编辑。\n可编辑的 CDR 文字对象，请使用“读取文字”。",
                Foreground = TextCorrectionVisuals.Muted, TextWrapping = TextWrapping.Wrap,
                LineHeight = 22 });
            emptyView = new Border { Background = TextCorrectionVisuals.Surface, CornerRadius = new CornerRadius(6),
                Child = empty };
            // The empty view shares column 2 with the work area. `Refresh` shows it only when
            // there are no entries and no session.
            Grid.SetColumn(emptyView, 2); body.Children.Add(emptyView);
            Grid bottom = new Grid { Margin = new Thickness(0, 10, 0, 0) }; Grid.SetRow(bottom, 3);
            root.Children.Add(bottom);
            bottom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bottom.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bottom.Children.Add(progress);
            DockPanel footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            Grid.SetRow(footer, 1); bottom.Children.Add(footer);
            apply = Button("写回 CDR", "CorrectionApply", Apply);
            apply.Style = (Style)Resources["PrimaryButton"]; DockPanel.SetDock(apply, Dock.Right);
            footer.Children.Add(apply);
            // Retry re-runs the action saved by the last `Failure`, if any.
            retry = Button("重试", "CorrectionRetry", async () =>
            {
                if (retryAction != null) await retryAction();
            });
            DockPanel.SetDock(retry, Dock.Right); footer.Children.Add(retry);
            StackPanel footerStatus = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            selectionSummary.Foreground = TextCorrectionVisuals.Muted;
            selectionSummary.Margin = new Thickness(0, 0, 0, 3);
            selectionSummary.TextWrapping = TextWrapping.Wrap;
            footerStatus.Children.Add(selectionSummary);
            footerStatus.Children.Add(status);
            footer.Children.Add(footerStatus);
            AutomationProperties.SetName(original, "原文，只读");
            AutomationProperties.SetName(result, "确认结果，可编辑");
            AutomationProperties.SetName(list, "文字来源列表");
            AutomationProperties.SetName(preview, "OCR 来源图片预览");
            AutomationProperties.SetAutomationId(status, "CorrectionStatus");
            // A polite live setting lets screen readers announce status changes.
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            TextCorrectionVisuals.Shell(this, root, header);
            SizeChanged += (s, e) => AdaptComparison();
            AdaptComparison();
        }
        /// <summary>
        /// Wraps a text box with a title and a right-docked copy button.
        /// </summary>
        private FrameworkElement TextPane(string title, TextBox box, Button copy)
        {
            DockPanel panel = new DockPanel();
            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            copy.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(copy, Dock.Right); header.Children.Add(copy);
            header.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold });
            DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
            panel.Children.Add(box);
            return panel;
        }
        /// <summary>
        /// Switches the work area between image layout and text layout. In the text layout the
        /// panes sit side by side, or stack when the window is narrower than 860.
        /// </summary>
        private void AdaptComparison()
        {
            if (imageArea == null) return;
            bool visual = imageSession != null;
            imageArea.Visibility = visual ? Visibility.Visible : Visibility.Collapsed;
            // In image mode the image area fills column 0, the style panel gets 310 px, and the
            // text-mode comparison is collapsed.
            work.ColumnDefinitions[1].Width = visual ? new GridLength(310) : new GridLength(0);
            comparison.Visibility = changes.Visibility = objectStatus.Visibility = visual ? Visibility.Collapsed : Visibility.Visible;
            Grid.SetColumn(comparison, visual ? 1 : 0);
            Grid.SetColumn(objectStatus, visual ? 1 : 0);
            Grid.SetColumn(changes, visual ? 1 : 0);
            originalPane.Visibility = visual ? Visibility.Collapsed : Visibility.Visible;
            if (visual)
            {
                comparison.ColumnDefinitions[1].Width = new GridLength(0);
                comparison.RowDefinitions[1].Height = new GridLength(0);
                Grid.SetColumn(resultPane, 0); Grid.SetRow(resultPane, 0);
                resultPane.Margin = new Thickness(12, 0, 0, 0);
                changes.Margin = new Thickness(12, 0, 0, 0);
                objectStatus.Margin = new Thickness(12, 8, 0, 6);
                return;
            }
            changes.Margin = new Thickness(0);
            objectStatus.Margin = new Thickness(0, 8, 0, 6);
            // Below 860 wide, the result pane moves under the original instead of beside it.
            bool stacked = Width < 860;
            comparison.ColumnDefinitions[1].Width = new GridLength(stacked ? 0 : 1, GridUnitType.Star);
            comparison.RowDefinitions[1].Height = new GridLength(stacked ? 1 : 0, GridUnitType.Star);
            Grid.SetColumn(resultPane, stacked ? 0 : 1); Grid.SetRow(resultPane, stacked ? 1 : 0);
            originalPane.Margin = stacked ? new Thickness(0, 0, 0, 8) : new Thickness(0, 0, 6, 0);
            resultPane.Margin = stacked ? new Thickness(0) : new Thickness(6, 0, 0, 0);
        }
        /// <summary>
        /// Shows an error in red and stores the action the retry button should run. A null action
        /// hides retry.
        /// </summary>
        private void Failure(Exception error, Func<Task> action = null)
        {
            status.Text = error.Message; status.Foreground = System.Windows.Media.Brushes.Firebrick;
            retryAction = action; Refresh();
        }
        private void ClearFailure()
        {
            retryAction = null;
            status.Foreground = TextCorrectionVisuals.Ink;
        }
        /// <summary>
        /// Set when the host closes the window, which skips the confirmation prompt.
        /// </summary>
        internal bool HostClosing { get; set; }
        /// <summary>
        /// The selected entry, or null when nothing is selected. Many handlers act on this value.
        /// </summary>
        private TextCorrectionEntry Current => list.SelectedItem as TextCorrectionEntry;
        public TextCorrectionWindow(object application) : this(application,
            ClipboardText.CopyAsync)
        { }
        /// <summary>
        /// Builds the view before installing shortcuts, since the handlers use controls created
        /// there.
        /// </summary>
        internal TextCorrectionWindow(object application, Func<string, nint, CancellationToken, Task<bool>> copyText)
        {
            this.copyText = copyText ?? throw new ArgumentNullException(nameof(copyText));
            host = new TextCorrectionHost(application); imageHost = new ImageTextHost(application);
            BuildView(); InitializeImageInput();
            AutomationProperties.SetAutomationId(this, "TextCorrectionWindow");
            AutomationProperties.SetAutomationId(original, "CorrectionOriginal");
            AutomationProperties.SetAutomationId(result, "CorrectionFinal");
            AutomationProperties.SetAutomationId(list, "CorrectionEntries");
            // Changing the selection commits any inline edit before showing the new entry.
            list.SelectionChanged += (s, e) => { FinishInlineEdit(); ShowEntry(); };
            foreach (TextBox box in new[] { original, result })
                CommandManager.AddPreviewExecutedHandler(box, async (s, e) =>
                {
                    if (!ReferenceEquals(e.Command, ApplicationCommands.Copy)) return;
                    e.Handled = true;
                    await CopyTextAsync((TextBox)s, selectionOnly: true);
                });
            // Typing in the result box (not `loading`) keeps the text as a draft. The overlay
            // redraws to show it, and apply stays blocked until the draft is confirmed.
            result.TextChanged += (s, e) =>
            {
                if (!loading && Current != null)
                {
                    Current.DraftText = result.Text;
                    objectStatus.Text = "编辑草稿 · 点击“确认编辑”生成建议后再写回。";
                    Refresh(); DrawImageBlocks();
                }
            };
            Closing += (s, e) =>
            {
                // Closing asks for confirmation only when the user closes the window and there is
                // work to lose.
                if (!HostClosing && HasWork() && !TextCorrectionVisuals.Confirm(this,
                    "结束本次工作？", "关闭后，工作台中的识别结果和编辑内容将结束。已生成到 CDR 的文字会保留。", "关闭工作台")) e.Cancel = true;
            };
            // On close, all cancel sources are triggered and the matcher, font window, engine and
            // session are released.
            Closed += (s, e) => { closed = true; cancel?.Cancel(); copyCancel?.Cancel(); fontLifetime.Cancel();
                imageMatcher?.Dispose(); fontLibraryWindow?.Shutdown();
                imageEngine.Dispose(); imageSession?.Dispose(); };
            status.Text = "选中相关文字一起读取，可获得完整上下文。";
            Refresh();
        }
        /// <summary>
        /// Creates a button with automation id and name, runs `action` on click, and registers it
        /// in `idleButtons`.
        /// </summary>
        private Button Button(string text, string id, Action action)
        {
            Button button = new Button { Content = text, Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 8, 4), MinHeight = 34 };
            AutomationProperties.SetAutomationId(button, id);
            AutomationProperties.SetName(button, text);
            button.Click += (s, e) => action();
            idleButtons.Add(button); return button;
        }
        /// <summary>
        /// Runs an action with the failure state cleared, shows any exception in the status line,
        /// and always refreshes.
        /// </summary>
        private void Safe(Action action)
        {
            try { ClearFailure(); action(); }
		    catch (Exception error) { Failure(error); }
            Refresh();
        }
        /// <summary>
        /// Copies the whole text or the selection of a box, and reports the result unless a newer
        /// copy or closing has superseded it.
        /// </summary>
        private async Task CopyTextAsync(TextBox source, bool selectionOnly = false)
        {
            if (closed) return;
            // A newer copy cancels the older one, so only the latest reports status.
            copyCancel?.Cancel();
            string text = selectionOnly ? source.SelectedText : source.Text;
            if (text.Length == 0) { status.Text = "没有可复制的文字。"; return; }
            CancellationTokenSource pending = new CancellationTokenSource();
            copyCancel = pending;
            try
            {
                status.Text = "正在复制…";
                bool copied = await copyText(
                    text, new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle(), pending.Token);
                if (closed || pending.IsCancellationRequested) return;
                status.Text = copied
                    ? (selectionOnly ? "已复制所选文字。" : ReferenceEquals(source, original) ? "已复制原文。" : "已复制结果。")
                    : "剪贴板正被其他程序占用，请稍后再点复制。文字已保留。";
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                if (!closed && !pending.IsCancellationRequested)
                    status.Text = "复制未完成，请稍后重试。文字已保留。";
            }
            finally
            {
                // The field is cleared only if it still holds this copy's source. A newer copy
                // keeps its own.
                if (ReferenceEquals(copyCancel, pending)) copyCancel = null;
                pending.Dispose();
            }
        }
        /// <summary>
        /// Runs an action on the UI thread, invoking synchronously when called from another thread.
        /// </summary>
        private void Ui(Action action)
        {
            if (Dispatcher.CheckAccess()) action(); else Dispatcher.Invoke(action);
        }
        /// <summary>
        /// Work exists when there are image blocks, extracted entries, drafts or edits. This
        /// decides whether closing or replacing needs confirmation.
        /// </summary>
        private bool HasWork() => host.Entries.Any(e => e.ImageBlock != null ||
            e.IsExtracted || e.DraftText != null || e.Edits.Count > 0);
        /// <summary>
        /// Asks before discarding work. With `keepExtracted`, only drafts and edits count, so
        /// re-checking freshly read text does not prompt.
        /// </summary>
        private bool ReplaceWork(bool keepExtracted = false)
        {
            FinishInlineEdit();
            return !(keepExtracted ? host.Entries.Any(e => e.DraftText != null ||
                e.Edits.Count > 0) : HasWork()) || TextCorrectionVisuals.Confirm(this,
                "重新读取内容？", "继续后将替换工作台中的识别结果、校对建议和编辑草稿。已生成到 CDR 的文字会保留。", "重新读取");
        }
        /// <summary>
        /// Reads text objects from the host application, leaving image mode, and shows them in the
        /// list.
        /// </summary>
        private void Capture()
        {
            if (cancel != null || !ReplaceWork()) return;
            Safe(() =>
            {
                TextCorrectionEntry[] old = host.Entries.ToArray();
                try
                {
                    // Image mode ends only after a successful capture. The session is disposed and
                    // the undo history, which belongs to it, is cleared.
                    host.Capture();imageSession?.Dispose();imageSession=null; blockHistory.Clear();
                    list.SelectionMode = SelectionMode.Single;
                    preview.Source = null; preview.Visibility = Visibility.Collapsed;
                    status.Text = "已读取 " + host.Entries.Count + " 个文字对象，跳过 " +
                        host.Skipped + " 个对象。";
                }
                catch
                {
                    // If capture failed while a session still exists, the previous entries are put
                    // back before rethrowing to `Safe`.
                    if (imageSession != null) { host.Entries.Clear();
                        host.Entries.AddRange(old); }
                    throw;
                }
                finally
                {
                    // Rebinding in `finally` keeps the list in step with `host.Entries` whether
                    // capture succeeded or not.
                    list.ItemsSource = null; list.ItemsSource = host.Entries;
                    list.SelectedIndex = host.Entries.Count > 0 ? 0 : -1; ShowEntry();
                }
            });
        }
        private void Configure()
        {
            Safe(() =>
            {
                new TextCorrectionSettingsWindow { Owner = this }.ShowDialog();
            });
        }
        private Task ExtractOcrAsync() => LoadSelectionImageAsync();
        private async Task ImportImageAsync()
        {
            if (cancel != null) return;
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff", Title = "选择要识别的图片"
            };
            if (dialog.ShowDialog(this) == true) await LoadImageAsync(dialog.FileName);
        }
        /// <summary>
        /// Checks all text objects together. In image mode it hands over to the block check.
        /// </summary>
        private async Task CheckAsync()
        {
            if (imageSession != null) { await CheckImageAsync(); return; }
            if (cancel != null || !ReplaceWork(true)) return;
            TextCorrectionClient client = null;
            try
            {
                ClearFailure();
                // The host validates the originals before anything is sent.
                if (imageSession == null) host.ValidateOriginals();
                client = createCorrectionClient(); cancel = new CancellationTokenSource(); Refresh();
                foreach (var entry in host.Entries)
                {
                    // Old edits and drafts are cleared and each entry is tagged with the
                    // in-progress status. The catch blocks later match that exact status to find
                    // entries left unfinished.
                    entry.Edits.Clear(); entry.DraftText = null; entry.Status = "联合检查中";
                }
                status.Text = "正在结合上下文检查 " + host.Entries.Count + " 个文字对象…";
                list.Items.Refresh(); ShowEntry();
                var results = await client.CorrectBatchAsync(
                    host.Entries.Select(e => e.Original).ToList(), cancel.Token,
                    new Progress<string>(m => Ui(() =>
                    { if (!closed && cancel != null) status.Text = m; })));
                if (closed) return;
                for (int i = 0; i < host.Entries.Count; i++)
                {
                    var entry = host.Entries[i];
                    // Results are used as returned and lined up with entries by index.
                    entry.Edits = results[i];
                    entry.Status = entry.Edits.Count > 0 ? entry.Edits.Count + " 处建议" : "本次未检出建议 · 请复核";
                }
                status.Text = "检查完成：" + host.Entries.Count + " 个文字对象，" +
                    results.Sum(r => r.Count) + " 处建议。请逐项确认。";
            }
            catch (OperationCanceledException)
            {
                if (!closed)
                {
                    // After cancellation, entries still tagged as in progress are marked stopped.
                    // The other entries keep their results.
                    foreach (var entry in host.Entries.Where(e =>
                        e.Status == "联合检查中")) entry.Status = "已停止";
                    status.Text = "检查已停止，原文已保留。";
                }
            }
            catch (Exception error)
            {
                if (!closed)
                {
                    foreach (var entry in host.Entries.Where(e =>
                        e.Status == "联合检查中")) entry.Status = "检查未完成";
                    Failure(error, () => CheckAsync());
                }
            }
            finally
            {
                client?.Dispose(); cancel?.Dispose(); cancel = null;
                if (!closed) { list.Items.Refresh(); ShowEntry(); }
            }
        }
        /// <summary>
        /// Loads the current entry into the comparison panes and builds one checkbox per edit.
        /// </summary>
        private void ShowEntry()
        {
            // `loading` keeps the result update from being recorded as a draft.
            loading = true;
            try
            {
                var entry = Current; original.Text = entry?.Original ?? "";
                // A pending draft is shown in preference to the final text, so unconfirmed typing
                // survives reselection.
                result.Text = entry?.DraftText ?? entry?.FinalText ?? "";
                edits.Children.Clear(); objectStatus.Text = entry?.DraftText == null
                    ? entry?.Status ?? "读取选区后查看建议。" : "编辑草稿 · 点击“确认编辑”生成建议。";
                if (entry != null) foreach (TextCorrectionEdit edit in entry.Edits)
                {
                    TextBlock text = new TextBlock { TextWrapping = TextWrapping.Wrap };
                    // The original span is struck through in red, or shown as an insertion label
                    // when empty. Carriage returns are replaced with a visible symbol.
                    text.Inlines.Add(new System.Windows.Documents.Run(
                        edit.Original.Length == 0 ? "（插入）" : edit.Original.Replace("\r", "↵"))
                    { Foreground = Brushes.Firebrick, TextDecorations = TextDecorations.Strikethrough });
                    text.Inlines.Add(new System.Windows.Documents.Run("  →  "));
                    text.Inlines.Add(new System.Windows.Documents.Run(
                        edit.Replacement.Length == 0 ? "（删除）" : edit.Replacement.Replace("\r", "↵"))
                    { Foreground = new SolidColorBrush(Color.FromRgb(30, 121, 90)) });
                    // Positions are shown from 1. An edit at `Start` 0 shows as character 1.
                    text.Inlines.Add(new System.Windows.Documents.Run("    第 " +
                        (edit.Start + 1) + " 字符") { Foreground = TextCorrectionVisuals.Muted,
                        FontSize = 12 });
                    CheckBox check = new CheckBox { IsChecked = edit.Accepted, Content = text,
                        ToolTip = TextCorrectionEvidence.Explanation(edit),
                        Margin = new Thickness(3, 5, 3, 5), MinHeight = 28,
                        VerticalContentAlignment = VerticalAlignment.Center };
                    // Focusing a suggestion selects its span in the original and scrolls to its
                    // line.
                    check.GotKeyboardFocus += (s, a) => { original.Select(edit.Start, edit.Length);
                        original.ScrollToLine(Math.Max(0, original.GetLineIndexFromCharacterIndex(edit.Start))); };
                    AutomationProperties.SetName(check, edit.Description);
                    // Handlers are attached after `IsChecked` is set, so creating a checkbox does
                    // not trigger `ChangeAccepted`.
                    check.Checked += (s, a) => ChangeAccepted(entry, edit, true);
                    check.Unchecked += (s, a) => ChangeAccepted(entry, edit, false);
                    edits.Children.Add(check);
                }
            }
            finally { loading = false; Refresh(); ShowBlockStyle(); DrawImageBlocks(); }
        }
        /// <summary>
        /// Records the user's accept choice and recomputes the result text from the accepted edits,
        /// without creating a draft.
        /// </summary>
        private void ChangeAccepted(TextCorrectionEntry entry, TextCorrectionEdit edit,
            bool accepted)
        {
            edit.Accepted = accepted;
            loading = true;
            try { result.Text = entry.FinalText; }
            finally { loading = false; }
            Refresh(); DrawImageBlocks();
        }
        /// <summary>
        /// Accepts or skips every edit of the current entry, or of all entries, according to the
        /// scope box. The checkboxes are then rebuilt.
        /// </summary>
        private void SetAccepted(bool value)
        {
            if (Current == null) return;
            IEnumerable<TextCorrectionEntry> targets = acceptanceScope.SelectedIndex == 1
                ? host.Entries : new[] { Current };
            foreach (TextCorrectionEntry entry in targets)
                foreach (TextCorrectionEdit item in entry.Edits) item.Accepted = value;
            ShowEntry();
        }
        /// <summary>
        /// Turns the draft in the result box into edits against the original and clears the draft.
        /// </summary>
        private void UseEdited()
        {
            if (Current == null) return;
            Safe(() =>
            {
                // The snapshot drops drafts, so undo returns to the confirmed state rather than to
                // a half-typed draft.
                RememberBlocks(true);
                Current.Edits = TextCorrectionEvidence.Rebuild(Current.Original,
                    result.Text.Replace("\r\n", "\r").Replace("\n", "\r"), Current.Edits, null);
                Current.DraftText = null;
                Current.Status = "手动编辑 · 待应用";
                list.Items.Refresh(); ShowEntry();
            });
        }
        /// <summary>
        /// Writes the result out. In image mode it generates paragraph text. Otherwise it applies
        /// accepted edits through the host.
        /// </summary>
        private async void Apply()
        {
            FinishInlineEdit();
            // Applying is refused while any entry has an unconfirmed draft.
            if (host.Entries.Any(e => e.DraftText != null))
            { status.Text = "请先逐项采用编辑草稿，再应用修改。"; return; }
            if (imageSession != null) { await GenerateImageBlocksAsync(); return; }
            Safe(() =>
            {
                // The delete-after-correction setting is read fresh on every apply.
                string message = host.Apply(
                    TextGenerationSettings.Load().DeleteAfterCorrection);
                list.Items.Refresh(); ShowEntry(); status.Text = message;
            });
        }
        /// <summary>
        /// Derives every button's enabled state, visibility and caption, plus the summaries, from
        /// the busy flag, the mode and the entries.
        /// </summary>
        private void Refresh()
        {
            // Returns until `BuildView` has created these buttons, since `Refresh` can be reached
            // during construction.
            if (check == null || retry == null) return;
            bool busy = cancel != null;
            bool hasDraft = Current?.DraftText != null;
            bool anyDraft = host.Entries.Any(e => e.DraftText != null);
            foreach (Button button in idleButtons) button.IsEnabled = !busy;
            check.IsEnabled = !busy && host.Entries.Count > 0;
            stop.IsEnabled = busy;
            stop.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            retry.Visibility = !busy && retryAction != null ? Visibility.Visible : Visibility.Collapsed;
            apply.Content = imageSession != null
                ? (imageSession.GeneratedGroupId == 0 ? "生成段落文本" : "更新段落文本")
                : (host.Entries.Any(e => e.IsExtracted) ? "新建 CDR 文字" : "写回 CDR");
            // Apply needs an included block, an extracted entry or an accepted edit, with no
            // drafts pending.
            apply.IsEnabled = !busy && !anyDraft && host.Entries.Any(
                e => (e.ImageBlock?.Included ?? false) || e.IsExtracted ||
                    e.Edits.Any(x => x.Accepted));
            apply.ToolTip = anyDraft ? "请先确认各对象的编辑草稿。"
                : "整批应用为一次 CDR 撤销操作。";
            // Locating needs an image block, a captured (non-extracted) object, or an extracted
            // entry that has source ids.
            locate.IsEnabled = !busy && Current != null &&
                (Current.ImageBlock != null || !Current.IsExtracted ||
                    Current.OcrSource.SourceIds?.Length > 0);
            bool allEntries = acceptanceScope.SelectedIndex == 1;
            accept.IsEnabled = reject.IsEnabled = !busy && !(allEntries ? anyDraft : hasDraft) &&
                (allEntries ? host.Entries.Any(e => e.Edits.Count > 0)
                    : Current?.Edits.Count > 0);
            acceptanceScope.IsEnabled = !busy && Current != null; useEdited.IsEnabled = !busy && hasDraft;
            useEdited.Visibility = hasDraft ? Visibility.Visible : Visibility.Collapsed;
            result.IsReadOnly = busy || Current == null;
            copyOriginal.IsEnabled = original.Text.Length > 0;
            copyResult.IsEnabled = result.Text.Length > 0;
            // Suggestion checkboxes lock while a draft exists, because accepting would recompute
            // text the draft has already changed.
            foreach (CheckBox item in edits.Children.OfType<CheckBox>()) item.IsEnabled = !busy && !hasDraft;
            emptyView.Visibility = host.Entries.Count == 0 && imageSession == null
                    ? Visibility.Visible : Visibility.Collapsed;
            sourceCount.Text = (imageSession == null ? "文字对象 · " : "段落文本框 · ") + host.Entries.Count;
            int suggestionCount = host.Entries.Sum(e => e.Edits.Count);
            int acceptedCount = host.Entries.Sum(e => e.Edits.Count(x => x.Accepted));
            selectionSummary.Text = imageSession != null
                ? host.Entries.Count + " 个段落 · " + acceptedCount + " 处修改 · 双击图上文字编辑"
                : (host.Entries.Count == 0 ? "读取 → 校对 → 确认 → 写回 / 复制"
                : host.Entries.Count + " 个对象 · " + host.Entries.Sum(e => e.Original.Length) +
                    " 字符 · 接受 " + acceptedCount + " / " + suggestionCount + " 处建议");
            suggestionEmpty.Visibility = edits.Children.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            // The empty-list hint changes when the current status text contains the marker for no
            // suggestions.
            suggestionEmpty.Text = busy ? "正在检查整段上下文，可随时取消。"
                : Current?.Status.Contains("未检出") == true ? "本次未检出修改建议，请结合原稿复核。"
                : "校对建议将在此列出。确认后可写回 CDR 或复制结果。";
            RefreshImageControls();
        }
    }
}
