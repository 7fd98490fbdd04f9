/*
 * Loads an image from the host selection, the clipboard or a file, runs OCR on it, and shows each
 * recognized text region as an editable overlay on the image. A side panel edits each region's
 * text and style, for one line, one paragraph or all regions. Context correction and local font
 * matching can then run side by side, and the result is sent to the host through ImageTextHost.
 * All handlers share the current Session, the selected region, a busy flag with one cancellation
 * source, a loading flag that mutes change handlers during programmatic updates, and an undo stack
 * of region snapshots. Every load goes through SetSession before RecognizeAsync. Every async step
 * sits between Begin and End, so buttons stay disabled and Cancel or Escape reaches it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace CdrSpotOutline;

public sealed class ImageTextWindow : Window
{
    /// <summary>
    /// Opaque host application object, passed on to the host wrapper, to selection loading and to
    /// the correction window.
    /// </summary>
    readonly object application;
    readonly LocalFontMatcher matcher;
    /// <summary>
    /// Null when the host gives no font map. The font list is then left unfiltered and ApplyStyle
    /// skips the host check.
    /// </summary>
    readonly Dictionary<string, string>? hostFonts;
    readonly ImageTextHost host;
    /// <summary>
    /// Injected through the internal constructor, so a different clipboard reader can be supplied.
    /// It must honour the token passed from PasteAsync.
    /// </summary>
    readonly Func<CancellationToken, Task<BitmapSource>> readClipboard;
    readonly ImageOcrEngine engine = new();
    /// <summary>
    /// Undo snapshots, newest on top, each a full copy of the region list. Remember keeps at most
    /// 40.
    /// </summary>
    readonly Stack<List<ImageTextRegion>> history = new();
    /// <summary>
    /// Overlay sits in the same stage grid as the image. Both are sized to the image's pixel
    /// dimensions, so canvas coordinates are image pixel coordinates.
    /// </summary>
    readonly Canvas overlay = new();
    /// <summary>
    /// Fill stretches the bitmap exactly onto a stage sized to its pixel width and height, keeping
    /// it aligned with the overlay.
    /// </summary>
    readonly Image image = new()
    {
        Stretch = Stretch.Fill
    };
    readonly Grid stage = new();
    readonly ScrollViewer viewport = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Background = new SolidColorBrush(Color.FromRgb(232, 236, 234))
    };
    readonly TextBlock empty = new()
    {
        Text = "把图片放进来，文字在原图上编辑\n\n读取 CDR 选区  ·  粘贴图片 Ctrl+V  ·  导入图片",
        TextAlignment = TextAlignment.Center,
        Foreground = Visuals.Muted,
        FontSize = 16,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(24),
        TextWrapping = TextWrapping.Wrap
    };
    readonly TextBlock status = Label("选择图片后开始识别。", 13), source = Label("图片文字", 18),
        fontHeading = Label("本机字体", 14),
        correctionStatus = Label("上下文纠错待开始", 12), fontStatus = Label("字体匹配待开始", 12),
        original = Label("点击图上的文字进行核对", 12), suggestion = Label("", 12), regionStatus = Label("", 12);
    readonly ListBox lines = new() { Height = 116, BorderThickness = new Thickness(1), BorderBrush = Brushes.LightGray, Margin = new Thickness(0, 4, 0, 8) };
    readonly TextBox editor = new()
    {
        MinHeight = 62,
        MaxHeight = 120,
        TextWrapping = TextWrapping.Wrap,
        AcceptsReturn = false,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        MaxLength = 12000
    };
    readonly ComboBox candidates = new()
    {
        MinHeight = 30,
        Margin = new Thickness(0, 4, 0, 4),
        IsEditable = true,
        IsReadOnly = true,
        Text = "识别后显示相似字体候选"
    };
    readonly ComboBox fonts = new()
    {
        IsEditable = true,
        IsTextSearchEnabled = true,
        MinHeight = 30,
        MaxDropDownHeight = 240,
        Margin = new Thickness(0, 4, 0, 4)
    };
    /// <summary>
    /// Style inputs are plain text. ApplyStyle parses them with invariant culture and rejects
    /// out-of-range values.
    /// </summary>
    readonly TextBox fontSize = new(), widthScale = new(), color = new(),
        outputWidth = new() { Width = 70, Text = "180", Padding = new Thickness(6, 4, 6, 4) };
    readonly CheckBox bold = new() { Content = "粗体", Margin = new Thickness(0, 6, 12, 6) },
        italic = new() { Content = "斜体", Margin = new Thickness(0, 6, 12, 6) },
        include = new() { Content = "生成此行", IsChecked = true, Margin = new Thickness(0, 6, 0, 6) },
        visibleText = new() { Content = "显示文字", IsChecked = true, Margin = new Thickness(8), VerticalAlignment = VerticalAlignment.Center },
        autoCorrect = new() { Content = "上下文纠错", IsChecked = true, Margin = new Thickness(6), VerticalAlignment = VerticalAlignment.Center },
        autoFonts = new() { Content = "匹配本机字体", IsChecked = true, Margin = new Thickness(6), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Assigned in Build. SyncState reads them, so it may only run after Build.
    /// </summary>
    Button generate, cancel, accept, skip, correct, match, recognize, undo,
        styleCurrent, styleParagraph, styleAll;
    TextCorrectionWindow? nativeWindow;
    /// <summary>
    /// Slider range clamps both Ctrl+wheel zoom and Fit. Fit also caps itself at 2.
    /// </summary>
    readonly Slider zoom = new()
    {
        Minimum = .15,
        Maximum = 4,
        Value = 1,
        Width = 110,
        Margin = new Thickness(8),
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Buttons that make sense only while no operation runs. SyncState disables them while busy.
    /// </summary>
    readonly List<Button> idleButtons = [];
    /// <summary>
    /// One cancellation source per busy operation. Begin replaces it, and Cancel, Escape, undo and
    /// window close all cancel it.
    /// </summary>
    CancellationTokenSource? operation;
    ImageTextRegion? current;
    TextBox? inlineEditor;
    /// <summary>
    /// loading mutes change handlers while code fills controls. fitting marks zoom changes made by
    /// Fit, so they keep fitToWindow on. closed stops status writes after the window is gone.
    /// </summary>
    bool loading, busy, closed, fitting, fitToWindow = true;
    /// <summary>
    /// With lastEditAt, this groups quick consecutive edits to one region into a single undo
    /// snapshot.
    /// </summary>
    string? lastEditId;
    DateTime lastEditAt;
    public ImageTextSession? Session { get; private set; }
    public bool HostClosing { get; set; }

    static TextBlock Label(string text, double size = 12) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = Visuals.Muted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 3, 0, 3)
    };
    static void Named(DependencyObject control, string id, string name)
    {
        AutomationProperties.SetAutomationId(control, id);
        AutomationProperties.SetName(control, name);
    }
    /// <summary>
    /// Styles come from Resources, so the constructor must assign Resources before Build. Actions
    /// run through Safe, so an exception becomes status text instead of escaping the click handler.
    /// </summary>
    Button Button(string text, string id, Action action, bool primary = false, bool idleOnly = false)
    {
        var b = new Button
        {
            Content = text,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 6, 0),
            Style = (Style)Resources[primary ? "PrimaryButton" : "ActionButton"]
        };
        Named(b, id, text);
        b.Click += (_, _) => Safe(action);
        if (idleOnly) idleButtons.Add(b);
        return b;
    }
    public ImageTextWindow(object application)
        : this(application, ImageClipboard.ReadAsync) {}
    /// <summary>
    /// Order matters: the host font map feeds both the matcher and the font list built in Build,
    /// Resources must exist before Build creates buttons, and SyncState needs the buttons Build
    /// assigns.
    /// </summary>
    internal ImageTextWindow(object application, Func<CancellationToken, Task<BitmapSource>> readClipboard)
    {
        this.application = application;
        this.readClipboard = readClipboard;
        host = new(application);
        hostFonts = host.GetFontMap();
        matcher = new(hostFonts?.Keys);
        Title = "图片文字 · 识别与编辑";
        Width = 1080;
        Height = 760;
        MinWidth = 820;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new("Microsoft YaHei UI");
        FontSize = 13;
        Foreground = Visuals.Ink;
        Background = Brushes.White;
        Resources = Visuals.Resources();
        Build();
        PreviewKeyDown += OnKey;
        // On close: block further status writes, cancel any running work, dispose the OCR engine
        // and session, and close the correction window with HostClosing set.
        Closed += (_, _) =>
        {
            closed = true;
            operation?.Cancel();
            engine.Dispose();
            Session?.Dispose();
            if (nativeWindow is not null)
            {
                nativeWindow.HostClosing = true;
                nativeWindow.Close();
            }
        };
        // Fitting waits until first render because Fit does nothing while the viewport is narrower
        // than 50 pixels, as it is before layout.
        ContentRendered += (_, _) => Fit();
        SyncState();
    }
    /// <summary>
    /// Four rows: header, toolbar, body and footer. The body splits into the zoomable image on the
    /// left and a 300-pixel inspector on the right.
    /// </summary>
    void Build()
    {
        var root = new Grid();
        Content = root;
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new());
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var header = new DockPanel { Margin = new Thickness(16, 10, 10, 6) };
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(right, Dock.Right);
        right.Children.Add(Button("文字对象校对", "ImageNativeText", OpenNative));
        right.Children.Add(Button("服务设置", "ImageSettings",
            () => new TextCorrectionSettingsWindow { Owner = this }.ShowDialog(), idleOnly: true));
        header.Children.Add(right);
        source.Foreground = Visuals.Ink;
        header.Children.Add(source);
        root.Children.Add(header);

        var tools = new WrapPanel { Margin = new Thickness(16, 0, 10, 10) };
        Grid.SetRow(tools, 1);
        root.Children.Add(tools);
        tools.Children.Add(Button("读取选区", "ImageSelection",
            () => StartLoad(() => ImageTextSession.FromSelection(application)), idleOnly: true));
        tools.Children.Add(Button("粘贴图片", "ImagePaste", () => PasteAsync(), idleOnly: true));
        tools.Children.Add(Button("导入图片", "ImageImport", Import, idleOnly: true));
        undo = Button("撤销编辑", "ImageUndo", UndoEdit);
        tools.Children.Add(undo);
        // Re-recognition runs with enhancements on, so correction and font matching follow when
        // their checkboxes are ticked.
        recognize = Button("重新识别", "ImageRecognize", () => _ = RecognizeAsync(true), idleOnly: true);
        tools.Children.Add(recognize);
        tools.Children.Add(autoCorrect);
        tools.Children.Add(autoFonts);
        // Collapsed except while busy, per SyncState.
        cancel = Button("取消", "ImageCancel", () => operation?.Cancel());
        tools.Children.Add(cancel);

        var body = new Grid();
        body.ColumnDefinitions.Add(new());
        body.ColumnDefinitions.Add(new() { Width = new GridLength(300) });
        Grid.SetRow(body, 2);
        root.Children.Add(body);

        var left = new Grid();
        left.RowDefinitions.Add(new() { Height = GridLength.Auto });
        left.RowDefinitions.Add(new());
        body.Children.Add(left);
        var stageTools = new WrapPanel { Margin = new(8, 0, 6, 0) };
        stageTools.Children.Add(visibleText);
        stageTools.Children.Add(Button("适合窗口", "ImageFit", Fit));
        stageTools.Children.Add(zoom);
        // Has no click action. Holding the mouse or Space hides the overlay to show the bare
        // image. Releasing goes through ShowOverlay, so the overlay reappears only if "visible
        // text" is still ticked. Mouse capture keeps the release event coming even when the
        // pointer leaves the button.
        var compare = Button("按住看原图", "ImageCompare", () => { });
        compare.PreviewMouseLeftButtonDown += (_, _) =>
        {
            overlay.Visibility = Visibility.Hidden;
            compare.CaptureMouse();
        };
        compare.PreviewMouseLeftButtonUp += (_, _) =>
        {
            compare.ReleaseMouseCapture();
            ShowOverlay();
        };
        compare.LostMouseCapture += (_, _) => ShowOverlay();
        compare.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Space)
            {
                overlay.Visibility = Visibility.Hidden;
                e.Handled = true;
            }
        };
        compare.PreviewKeyUp += (_, e) =>
        {
            if (e.Key == Key.Space) ShowOverlay();
        };
        stageTools.Children.Add(compare);
        left.Children.Add(stageTools);
        var surface = new Grid { Margin = new Thickness(8) };
        Grid.SetRow(surface, 1);
        left.Children.Add(surface);
        surface.Children.Add(viewport);
        surface.Children.Add(empty);
        stage.Children.Add(image);
        stage.Children.Add(overlay);
        viewport.Content = stage;
        stage.HorizontalAlignment = HorizontalAlignment.Left;
        stage.VerticalAlignment = VerticalAlignment.Top;
        stage.Margin = new Thickness(16);
        // Any zoom change not made by Fit turns window-fitting off. LayoutTransform, unlike
        // RenderTransform, changes the measured size, so the scroll extents follow the zoom.
        zoom.ValueChanged += (_, _) =>
        {
            if (!fitting) fitToWindow = false;
            stage.LayoutTransform = new ScaleTransform(zoom.Value, zoom.Value);
        };
        viewport.SizeChanged += (_, _) =>
        {
            if (fitToWindow) Fit();
        };
        Named(zoom, "ImageZoom", "图片缩放，Ctrl 加滚轮");
        Named(image, "ImageSource", "用于文字识别的原图");
        visibleText.Checked += (_, _) => ShowOverlay();
        visibleText.Unchecked += (_, _) => ShowOverlay();
        // Ctrl+wheel scales the zoom by 1.15 per notch up or 1/1.15 per notch down, e.g. 1 to 1.15
        // to 1.3225. The slider clamps the result to its range.
        viewport.PreviewMouseWheel += (_, e) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                zoom.Value *= e.Delta > 0 ? 1.15 : 1 / 1.15;
                e.Handled = true;
            }
        };

        var inspector = new StackPanel { Margin = new Thickness(12, 8, 16, 12) };
        var inspectorScroll = new ScrollViewer
        {
            Content = inspector,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            BorderThickness = new(1, 0, 0, 0),
            BorderBrush = new SolidColorBrush(Color.FromRgb(224, 230, 226))
        };
        Grid.SetColumn(inspectorScroll, 1);
        body.Children.Add(inspectorScroll);
        inspector.Children.Add(Label("文字区域", 14));
        inspector.Children.Add(lines);
        Named(lines, "ImageRegions", "图片中的文字区域");
        // RefreshLines and Select set SelectedItem in code while loading is true, which keeps this
        // handler from re-entering Select.
        lines.SelectionChanged += (_, _) =>
        {
            if (!loading) Select(lines.SelectedItem as ImageTextRegion);
        };
        inspector.Children.Add(original);
        inspector.Children.Add(editor);
        Named(editor, "ImageRegionText", "当前区域文字");
        // Select writes editor.Text while loading is true, so only user typing reaches Edit.
        editor.TextChanged += (_, _) =>
        {
            if (!loading && current is not null) Edit(current, editor.Text);
        };
        inspector.Children.Add(include);
        // Takes a snapshot before the change so it can be undone. The generate button's state
        // depends on included regions, hence SyncState.
        include.Click += (_, _) =>
        {
            if (current is not null)
            {
                Remember();
                current.Included = include.IsChecked == true;
                RefreshLines();
                Draw();
                SyncState();
            }
        };
        inspector.Children.Add(suggestion);
        var choices = new WrapPanel { Margin = new(0, 4, 0, 8) };
        // Clearing lastEditId makes Edit take a fresh snapshot instead of merging into a recent
        // typing burst. Select then reloads the editor with the accepted text.
        accept = Button("采纳建议", "ImageAccept", () =>
        {
            if (current?.Suggestion is { } replacement)
            {
                lastEditId = null;
                Edit(current, replacement);
                Select(current);
            }
        });
        // Snapshot first, then drop the suggestion. Select hides the suggestion panel and disables
        // Accept and Skip.
        skip = Button("跳过", "ImageSkip", () =>
        {
            if (current is not null)
            {
                Remember();
                current.Suggestion = null;
                Select(current);
            }
        });
        choices.Children.Add(accept);
        choices.Children.Add(skip);
        // Restores the OCR text through Edit, so it gets its own undo step and a new Revision.
        choices.Children.Add(Button("恢复识别", "ImageRestore", () =>
        {
            if (current is not null)
            {
                lastEditId = null;
                Edit(current, current.Original);
                Select(current);
            }
        }));
        inspector.Children.Add(choices);
        inspector.Children.Add(fontHeading);
        inspector.Children.Add(candidates);
        Named(candidates, "ImageFontCandidates", "本段相似字体候选");
        // Applies the chosen candidate to every paragraph member. Bumping StyleRevision marks them
        // as manually styled, so a later font match keeps their style.
        candidates.SelectionChanged += (_, _) =>
        {
            if (!loading && current is not null && candidates.SelectedItem is FontMatchCandidate candidate)
            {
                Remember();
                foreach (var member in ImageTextParagraphs.Members(Session, current))
                {
                    ApplyCandidate(member, candidate);
                    member.StyleRevision++;
                }
                Select(current);
                Draw();
                Report("候选字体已应用到本段。");
            }
        };
        candidates.ToolTip = "本段相似字体候选；选择后整段统一预览";
        // Lists installed families sorted by name, keeping only those in the host font map when
        // one exists.
        fonts.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source)
            .Where(name => hostFonts is null || hostFonts.ContainsKey(name))
            .OrderBy(name => name).ToArray();
        inspector.Children.Add(fonts);
        Named(fonts, "ImageFont", "已安装且 CDR 可用的字体");
        var numbers = new Grid();
        numbers.ColumnDefinitions.Add(new());
        numbers.ColumnDefinitions.Add(new());
        var size = new StackPanel { Margin = new(0, 0, 6, 0) };
        size.Children.Add(Label("字号（图像像素）", 12));
        size.Children.Add(fontSize);
        numbers.Children.Add(size);
        var width = new StackPanel();
        width.Children.Add(Label("文字宽度（%）", 12));
        width.Children.Add(widthScale);
        Grid.SetColumn(width, 1);
        numbers.Children.Add(width);
        inspector.Children.Add(numbers);
        Named(fontSize, "ImageFontSize", "字号，图像像素");
        Named(widthScale, "ImageTextWidth", "文字宽度百分比");
        Named(color, "ImageTextColor", "文字颜色，十六进制");
        var boldItalic = new StackPanel { Orientation = Orientation.Horizontal };
        boldItalic.Children.Add(bold);
        boldItalic.Children.Add(italic);
        inspector.Children.Add(boldItalic);
        inspector.Children.Add(Label("文字颜色", 12));
        inspector.Children.Add(color);
        var styleActions = new WrapPanel { Margin = new(0, 8, 0, 4) };
        // ApplyStyle(all, paragraph): paragraph scope keeps each line's colour. Current scope
        // changes only the selected region.
        styleParagraph = Button("应用本段", "ImageStyleParagraph", () => ApplyStyle(false, true));
        styleParagraph.ToolTip = "统一本段的字体、字号和文字宽度，各行颜色保留";
        styleCurrent = Button("应用当前行", "ImageStyleCurrent", () => ApplyStyle(false));
        styleActions.Children.Add(styleParagraph);
        styleActions.Children.Add(styleCurrent);
        inspector.Children.Add(styleActions);
        styleAll = Button("字体应用全部", "ImageStyleAll", () => ApplyStyle(true));
        styleAll.HorizontalAlignment = HorizontalAlignment.Left;
        inspector.Children.Add(styleAll);
        inspector.Children.Add(regionStatus);
        inspector.Children.Add(Label("按段匹配相似字体，同段统一字号；选择候选应用到本段。", 12));
        var staged = new WrapPanel { Margin = new(0, 8, 0, 0) };
        // Each staged button runs one enhancement on its own, outside recognition.
        correct = Button("上下文纠错", "ImageCorrect",
            () => _ = EnhanceAsync(true, false), idleOnly: true);
        match = Button("匹配字体", "ImageMatch", () => _ = EnhanceAsync(false, true), idleOnly: true);
        staged.Children.Add(correct);
        staged.Children.Add(match);
        inspector.Children.Add(staged);
        // Inserted at the top so the two enhancement status lines lead the inspector.
        inspector.Children.Insert(0, correctionStatus);
        inspector.Children.Insert(1, fontStatus);
        inspector.Children.Add(Label("OCR 与字体匹配在本机处理；校对发送整图识别文字。", 12));

        var footer = new Grid { Margin = new Thickness(16, 8, 10, 12) };
        footer.ColumnDefinitions.Add(new());
        footer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);
        footer.Children.Add(status);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(actions, 1);
        footer.Children.Add(actions);
        var widthLabel = Label("图片宽 mm", 12);
        widthLabel.VerticalAlignment = VerticalAlignment.Center;
        actions.Children.Add(widthLabel);
        actions.Children.Add(outputWidth);
        outputWidth.Margin = new(6, 0, 12, 0);
        Named(outputWidth, "ImageOutputWidth", "生成图片宽度，毫米");
        generate = Button("生成到 CDR", "ImageGenerate", Generate, true);
        actions.Children.Add(generate);
    }

    /// <summary>
    /// Routes exceptions from UI actions, including ApplyStyle and Generate validation, into the
    /// status line.
    /// </summary>
    void Safe(Action action)
    {
        try { action(); }
        catch (Exception exception) { Report(exception.Message); }
    }
    /// <summary>
    /// After closing, status is left untouched.
    /// </summary>
    void Report(string message)
    {
        if (!closed) status.Text = message;
    }
    void ShowOverlay() => overlay.Visibility = visibleText.IsChecked == true
        ? Visibility.Visible : Visibility.Hidden;
    /// <summary>
    /// Keeps one correction window. Its Closed handler clears the field, so the next click opens a
    /// new one instead of activating a closed window.
    /// </summary>
    void OpenNative()
    {
        if (nativeWindow is null)
        {
            nativeWindow = new TextCorrectionWindow(application) { Owner = this };
            nativeWindow.Closed += (_, _) => nativeWindow = null;
            nativeWindow.Show();
        }
        else
        {
            nativeWindow.Activate();
        }
    }
    /// <summary>
    /// Ctrl+V counts as handled even when busy, so it never reaches other controls. Ctrl+Z outside
    /// text boxes undoes window edits, leaving text boxes their own undo. Escape cancels only while
    /// busy, and only when the key was not Ctrl+Z.
    /// </summary>
    void OnKey(object sender, KeyEventArgs e)
    {
        if (ShouldPasteImage(e.Key, Keyboard.Modifiers, Keyboard.FocusedElement))
        {
            e.Handled = true;
            if (!busy) _ = PasteAsync();
        }
        if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) != 0 &&
            Keyboard.FocusedElement is not TextBoxBase)
        {
            e.Handled = true;
            UndoEdit();
        }
        else if (e.Key == Key.Escape && busy) operation?.Cancel();
    }
    /// <summary>
    /// True only for Ctrl+V while focus is not in a text or password box. Ctrl+V on the region list
    /// gives true; in the editor it gives false, so normal text paste still works.
    /// </summary>
    internal static bool ShouldPasteImage(Key key, ModifierKeys modifiers, IInputElement? focused) =>
        key == Key.V && (modifiers & ModifierKeys.Control) != 0 &&
        focused is not TextBoxBase && focused is not PasswordBox;
    /// <summary>
    /// The load runs fire-and-forget. LoadFileAsync reports its own errors.
    /// </summary>
    void Import()
    {
        var dialog = new OpenFileDialog
        {
            Title = "导入要识别的图片",
            Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif"
        };
        if (dialog.ShowDialog(this) == true)
            _ = LoadFileAsync(dialog.FileName);
    }
    /// <summary>
    /// async void, so every failure must be caught here. The busy check is inside the try, and
    /// load() runs on the UI thread before recognition starts.
    /// </summary>
    async void StartLoad(Func<ImageTextSession> load)
    {
        try
        {
            if (busy) return;
            SetSession(load());
            await RecognizeAsync();
        }
        catch (Exception exception)
        {
            Report(exception.Message);
        }
    }
    /// <summary>
    /// enhance is forwarded to RecognizeAsync, so a caller can load without correction or font
    /// matching.
    /// </summary>
    public async Task LoadFileAsync(string path, bool enhance = true)
    {
        if (busy) return;
        try
        {
            SetSession(ImageTextSession.FromFile(path));
            await RecognizeAsync(enhance);
        }
        catch (Exception exception)
        {
            Report(exception.Message);
        }
    }
    /// <summary>
    /// Begin gives the clipboard read a cancellable token. finally runs End before RecognizeAsync,
    /// which returns at once while busy. The return in catch skips recognition after a failed or
    /// cancelled paste, and finally still runs.
    /// </summary>
    public async Task PasteAsync()
    {
        if (busy) return;
        Begin();
        try
        {
            SetSession(ImageTextSession.FromBitmap(await readClipboard(operation!.Token), "粘贴图片"));
        }
        catch (Exception exception)
        {
            Report(exception is OperationCanceledException ? "已取消粘贴。" : exception.Message);
            return;
        }
        finally { End(); }
        await RecognizeAsync();
    }
    /// <summary>
    /// Replaces all per-image state. History is cleared because its snapshots belong to the old
    /// regions. The stage and overlay take the bitmap's pixel size so region coordinates map
    /// one-to-one. The output width can be edited only when the session has no Source, the only
    /// case in which Generate reads it.
    /// </summary>
    public void SetSession(ImageTextSession session)
    {
        inlineEditor = null;
        Session?.Dispose();
        Session = session;
        current = null;
        history.Clear();
        lastEditId = null;
        generate.Content = "生成到 CDR";
        image.Source = session.Image;
        stage.Width = session.Image.PixelWidth;
        stage.Height = session.Image.PixelHeight;
        overlay.Width = stage.Width;
        overlay.Height = stage.Height;
        empty.Visibility = Visibility.Collapsed;
        source.Text = "图片文字 · " + session.Description;
        outputWidth.Text = session.OutputWidthMm.ToString("0.##", CultureInfo.InvariantCulture);
        outputWidth.IsEnabled = session.Source is null;
        correctionStatus.Text = "上下文纠错待开始";
        fontStatus.Text = "字体匹配待开始";
        RefreshLines();
        Select(null);
        Draw();
        Fit();
        SyncState();
    }
    /// <summary>
    /// Disposes the previous source before making a new one. Earlier captured tokens stay valid.
    /// </summary>
    void Begin()
    {
        busy = true;
        operation?.Dispose();
        operation = new();
        SyncState();
    }
    void End()
    {
        busy = false;
        SyncState();
    }
    /// <summary>
    /// Generate needs at least one included region with non-blank text. Correct and Match need any
    /// region. Undo follows history alone, so it stays enabled while busy.
    /// </summary>
    void SyncState()
    {
        foreach (var button in idleButtons) button.IsEnabled = !busy;
        recognize.IsEnabled = !busy && Session is not null;
        generate.IsEnabled = !busy && Session?.Regions.Any(
            region => region.Included && !string.IsNullOrWhiteSpace(region.Text)) == true;
        correct.IsEnabled = match.IsEnabled = !busy && Session?.Regions.Count is > 0;
        cancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        autoCorrect.IsEnabled = autoFonts.IsEnabled = !busy;
        undo.IsEnabled = history.Count > 0;
    }
    /// <summary>
    /// Session and token are captured once, so later steps work on this session even if the
    /// property changes. A snapshot is taken only when regions already exist, so re-recognition can
    /// be undone. Text colour is sampled from each region's pixels; an ArgumentException leaves
    /// that region's colour unchanged. Enhancements are awaited inside the same busy span, so
    /// Cancel reaches them too.
    /// </summary>
    public async Task RecognizeAsync(bool enhance = true)
    {
        if (busy || Session is null) return;
        Begin();
        var session = Session;
        var token = operation!.Token;
        try
        {
            Report("准备识别图片…");
            var json = await engine.RecognizeAsync(session.FilePath, token, new Progress<string>(Report));
            token.ThrowIfCancellationRequested();
            var parsed = ImageTextSession.Parse(json, session.Image.PixelWidth, session.Image.PixelHeight);
            if (session.Regions.Count > 0) Remember();
            session.Regions = parsed;
            foreach (var region in session.Regions)
            {
                try
                {
                    region.ColorHex = LocalFontMatcher.Rasterize(session.Image, region.Bounds).ColorHex;
                }
                catch (ArgumentException)
                {
                }
            }
            RefreshLines();
            Select(session.Regions.FirstOrDefault());
            Draw();
            Report(session.Regions.Count == 0
                ? "未发现可识别文字，请换用更清晰的图片。"
                : $"已识别 {session.Regions.Count} 行，双击图上文字可直接编辑。");
            if (autoCorrect.IsChecked != true) correctionStatus.Text = "上下文纠错已关闭";
            if (autoFonts.IsChecked != true) fontStatus.Text = "自动字体匹配已关闭";
            if (enhance && session.Regions.Count > 0)
                await RunEnhancements(autoCorrect.IsChecked == true, autoFonts.IsChecked == true, token);
        }
        catch (OperationCanceledException)
        {
            Report("已取消，已完成的识别与编辑结果保留。");
        }
        catch (Exception exception)
        {
            Report(exception.Message);
        }
        finally { End(); }
    }
    /// <summary>
    /// No-op while busy, without a session, or with zero regions. It shares Begin/End and
    /// cancellation with recognition.
    /// </summary>
    public async Task EnhanceAsync(bool correction, bool font)
    {
        if (busy || Session?.Regions.Count == 0 || Session is null) return;
        Begin();
        try { await RunEnhancements(correction, font, operation!.Token); }
        catch (OperationCanceledException) { Report("已取消，已完成的结果保留。"); }
        finally { End(); }
    }
    /// <summary>
    /// Runs correction and font matching concurrently on the UI context. Each catches its own
    /// failures and writes its own status line, so one failing does not stop the other.
    /// </summary>
    Task RunEnhancements(bool correction, bool font, CancellationToken token) =>
        Task.WhenAll(
            correction ? CorrectAsync(token) : Task.CompletedTask,
            font ? MatchFontsAsync(token) : Task.CompletedTask);
    /// <summary>
    /// Captures each region's Id, Revision and Text before the request. After the reply, a region
    /// edited meanwhile is skipped, since its Revision or Text no longer matches. A suggestion is
    /// stored only if IsCurrent accepts it for that region. For example, with three regions, one
    /// edited during the call and one matching suggestion, the status reports 1.
    /// </summary>
    async Task CorrectAsync(CancellationToken token)
    {
        try
        {
            correctionStatus.Text = "正在根据整图上下文校对…";
            var settings = TextCorrectionSettings.Load();
            var input = ImageContextCorrection.Capture(Session!.Regions);
            var session = Session!;
            using var service = new ImageContextCorrection(settings, settings.ReadApiKey());
            var suggestions = await service.CorrectAsync(input, token);
            token.ThrowIfCancellationRequested();
            var suggested = 0;
            foreach (var region in session.Regions)
            {
                var planned = input.First(item => item.Id == region.Id);
                if (region.Revision != planned.Revision || region.Text != planned.Text) continue;
                region.Suggestion = null;
                var suggestion = suggestions.FirstOrDefault(
                    correction => correction.Id == region.Id);
                if (suggestion is not null && suggestion.IsCurrent(region))
                {
                    region.Suggestion = suggestion.Text;
                    region.SuggestionReason = suggestion.Reason;
                    suggested++;
                }
            }
            correctionStatus.Text = suggested == 0
                ? "校对完成 · 当前没有待采纳建议" : $"校对完成 · {suggested} 行建议待核对";
            RefreshLines();
            UpdateSuggestion();
            Draw();
        }
        catch (OperationCanceledException)
        {
            correctionStatus.Text = "上下文纠错已取消";
        }
        catch (Exception exception)
        {
            correctionStatus.Text = exception.Message;
        }
    }
    /// <summary>
    /// Builds paragraph groups and matches each group in turn. Each region's StyleRevision is
    /// recorded before any await. A group counts as manual if any member had a nonzero revision at
    /// the start or changed during matching. Only non-manual groups get the top candidate applied;
    /// for example, after fresh recognition every revision is 0, so the best match is applied.
    /// </summary>
    async Task MatchFontsAsync(CancellationToken token)
    {
        try
        {
            var session = Session!;
            var completed = 0;
            // Paragraphs are assigned only when some region lacks one. Existing paragraph ids are
            // kept otherwise.
            if (session.Regions.Any(region => string.IsNullOrEmpty(region.ParagraphId)))
                ImageTextParagraphs.Assign(session.Regions);
            var groups = session.Regions.GroupBy(region => region.ParagraphId).Select(g => g.ToArray()).ToArray();
            var revisions = session.Regions.ToDictionary(region => region.Id, region => region.StyleRevision);
            foreach (var group in groups)
            {
                token.ThrowIfCancellationRequested();
                fontStatus.Text = $"按段匹配字体 {++completed} / {groups.Length}";
                var candidates = await matcher.MatchParagraphAsync(session, group, token);
                token.ThrowIfCancellationRequested();
                // Stops quietly if the session was replaced or the region list swapped, for
                // example by undo, while awaiting.
                if (!ReferenceEquals(Session, session) ||
                    group.Any(region => !session.Regions.Contains(region))) return;
                var manual = group.Any(region =>
                    revisions[region.Id] != 0 || region.StyleRevision != revisions[region.Id]);
                foreach (var region in group)
                {
                    region.FontCandidates = candidates;
                    region.FontStatus = candidates.Count == 0
                        ? "本机没有覆盖本段文字的字体，请手动选择"
                        : (manual ? "手动样式已保留 · " : "本段相似候选 · ") +
                            candidates[0].Similarity.ToString("P0");
                    if (!manual && candidates.Count > 0) ApplyCandidate(region, candidates[0]);
                }
                // The inspector is refreshed only when no input field or inline editor has focus,
                // so a match arriving mid-typing does not overwrite the user's entry.
                if (group.Contains(current) && inlineEditor is null &&
                    !editor.IsKeyboardFocusWithin && !fonts.IsKeyboardFocusWithin &&
                    !fontSize.IsKeyboardFocusWithin && !widthScale.IsKeyboardFocusWithin &&
                    !color.IsKeyboardFocusWithin)
                    Select(current);
                Draw();
            }
            fontStatus.Text = $"字体匹配完成 · {groups.Length} 段";
        }
        catch (OperationCanceledException)
        {
            fontStatus.Text = "字体匹配已取消";
        }
        catch (Exception exception)
        {
            fontStatus.Text = "字体匹配：" + exception.Message;
        }
    }
    /// <summary>
    /// Copies the font family, bold, italic, pixel size and width scale. Colour and StyleRevision
    /// stay untouched; callers bump the revision themselves when needed.
    /// </summary>
    static void ApplyCandidate(ImageTextRegion region, FontMatchCandidate candidate)
    {
        region.FontFamily = candidate.Family;
        region.Bold = candidate.Bold;
        region.Italic = candidate.Italic;
        region.FontPixels = candidate.FontPixels;
        region.WidthScale = candidate.WidthScale;
    }
    /// <summary>
    /// Validates before Remember, so rejected input leaves no undo step. The family must be
    /// installed (case-insensitive) and present in the host map when one exists. Size must be 4–500
    /// px and width 50–200%, stored as a fraction, so 120 becomes 1.2. ColorConverter accepts names
    /// or hex, and the alpha channel is dropped from the stored hex. Every bad value throws to
    /// Safe.
    /// </summary>
    void ApplyStyle(bool all, bool paragraph = false)
    {
        if (current is null) return;
        var family = fonts.Text.Trim();
        if (!Fonts.SystemFontFamilies.Any(f =>
                f.Source.Equals(family, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("请从本机已安装字体中选择。");
        if (hostFonts is not null && !hostFonts.ContainsKey(family))
            throw new InvalidOperationException("CDR 尚未加载此字体，请从列表中选择可用字体。");
        if (!double.TryParse(fontSize.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var pixels) ||
            pixels is < 4 or > 500 ||
            !double.TryParse(widthScale.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) ||
            scale is < 50 or > 200)
            throw new InvalidOperationException("字号范围 4–500 像素，文字宽度范围 50–200%。");
        var rgb = (Color)ColorConverter.ConvertFromString(color.Text);
        var hexText = "#" + rgb.R.ToString("X2") + rgb.G.ToString("X2") + rgb.B.ToString("X2");
        Remember();
        var regions = all ? Session!.Regions
            : paragraph ? ImageTextParagraphs.Members(Session!, current)
            : new List<ImageTextRegion> { current };
        // Scope rules: all changes family, bold and italic everywhere, but size, width and colour
        // only on the current line. Paragraph also unifies size and width, keeping each line's own
        // colour. Current-only changes everything on that line. StyleRevision marks each touched
        // region as manual.
        foreach (var region in regions)
        {
            region.FontFamily = family;
            region.Bold = bold.IsChecked == true;
            region.Italic = italic.IsChecked == true;
            region.StyleRevision++;
            if (!all || ReferenceEquals(region, current))
            {
                region.FontPixels = pixels;
                region.WidthScale = scale / 100;
                if (!paragraph || ReferenceEquals(region, current)) region.ColorHex = hexText;
            }
        }
        Select(current);
        Draw();
        Report(all ? "字体已应用到全部文字，各行尺寸和颜色保留。"
            : paragraph ? "本段字体、字号和文字宽度已统一。" : "当前行样式已更新。");
    }
    /// <summary>
    /// Strips line breaks, since region text is a single line. Identical text returns without a
    /// snapshot. A snapshot is taken when the region differs from the last edited one or more than
    /// 800 ms have passed. Quick typing of "abc" gives one undo step; a pause of one second starts
    /// another. The Revision bump makes any pending correction for this region stale.
    /// </summary>
    void Edit(ImageTextRegion region, string value)
    {
        value = value.Replace("\r", "").Replace("\n", "");
        if (region.Text == value) return;
        if (lastEditId != region.Id || (DateTime.UtcNow - lastEditAt).TotalMilliseconds > 800) Remember();
        lastEditId = region.Id;
        lastEditAt = DateTime.UtcNow;
        region.Text = value;
        region.Revision++;
        region.Suggestion = null;
        RefreshLines();
        if (ReferenceEquals(region, current))
        {
            suggestion.Text = "";
            accept.IsEnabled = skip.IsEnabled = false;
        }
        Draw();
        SyncState();
    }
    /// <summary>
    /// Resetting ItemsSource to null forces the list to re-read items that changed in place.
    /// loading keeps the reselection from triggering Select.
    /// </summary>
    void RefreshLines()
    {
        loading = true;
        lines.ItemsSource = null;
        lines.ItemsSource = Session?.Regions;
        lines.SelectedItem = current;
        loading = false;
    }
    /// <summary>
    /// Loads every inspector control from the region, or defaults when null. loading keeps
    /// TextChanged and SelectionChanged from treating this as user edits. A candidate is
    /// preselected only if its family, bold and italic all match; otherwise placeholder text shows.
    /// Paragraph styling is enabled only for paragraphs of more than one line.
    /// </summary>
    void Select(ImageTextRegion? region)
    {
        current = region;
        loading = true;
        lines.SelectedItem = region;
        fontHeading.Text = region is null ? "本机字体"
            : $"本机字体 · 本段 {ImageTextParagraphs.Members(Session, region).Count} 行";
        styleCurrent.IsEnabled = styleAll.IsEnabled = region is not null;
        styleParagraph.IsEnabled = region is not null && ImageTextParagraphs.Members(Session, region).Count > 1;
        editor.IsEnabled = include.IsEnabled = candidates.IsEnabled = fonts.IsEnabled =
            fontSize.IsEnabled = widthScale.IsEnabled = color.IsEnabled = region is not null;
        editor.Text = region?.Text ?? "";
        original.Text = region is null ? "点击图上的文字进行核对" : "识别原文：" + region.Original;
        UpdateSuggestion();
        include.IsChecked = region?.Included ?? false;
        candidates.ItemsSource = region?.FontCandidates;
        candidates.SelectedItem = region?.FontCandidates.FirstOrDefault(c =>
            c.Family == region.FontFamily && c.Bold == region.Bold && c.Italic == region.Italic);
        if (candidates.SelectedIndex < 0)
            candidates.Text = region?.FontCandidates.Count > 0
                ? "选择相似字体候选" : "识别后显示相似字体候选";
        candidates.ToolTip = "选择候选应用到本段。" + candidates.SelectedItem;
        fonts.Text = region?.FontFamily ?? "Microsoft YaHei";
        fontSize.Text = region?.FontPixels.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        widthScale.Text = region is null ? "" : (region.WidthScale * 100).ToString("0.##", CultureInfo.InvariantCulture);
        color.Text = region?.ColorHex ?? "#000000";
        bold.IsChecked = region?.Bold ?? false;
        italic.IsChecked = region?.Italic ?? false;
        regionStatus.Text = region is null ? ""
            : $"本段 {ImageTextParagraphs.Members(Session, region).Count} 行 · {region.FontStatus}";
        loading = false;
        Draw();
    }
    /// <summary>
    /// Shows the suggestion and its reason, and enables Accept and Skip, only while the current
    /// region has a suggestion.
    /// </summary>
    void UpdateSuggestion()
    {
        suggestion.Text = current?.Suggestion is null
            ? "" : $"建议：{current.Suggestion}\n{current.SuggestionReason}";
        suggestion.Visibility = current?.Suggestion is null ? Visibility.Collapsed : Visibility.Visible;
        accept.IsEnabled = skip.IsEnabled = current?.Suggestion is not null;
    }
    /// <summary>
    /// At 40 entries, the top 39 are kept. Take returns them newest-first, so they are reversed and
    /// pushed oldest-first to keep their order; the oldest is dropped and the new push brings the
    /// count back to 40. The snapshot holds new region objects built from the current field values.
    /// Clearing lastEditId makes the next text edit start a new undo step.
    /// </summary>
    void Remember()
    {
        if (Session is null) return;
        if (history.Count >= 40)
        {
            var kept = history.Take(39).Reverse().ToArray();
            history.Clear();
            foreach (var item in kept) history.Push(item);
        }
        history.Push(Session.Regions.Select(r => new ImageTextRegion
        {
            Id = r.Id, ParagraphId = r.ParagraphId, Original = r.Original, Text = r.Text,
            Suggestion = r.Suggestion, SuggestionReason = r.SuggestionReason, Score = r.Score,
            Polygon = r.Polygon, Words = r.Words, WordBounds = r.WordBounds, Bounds = r.Bounds, Angle = r.Angle,
            FontFamily = r.FontFamily, Bold = r.Bold, Italic = r.Italic,
            FontPixels = r.FontPixels, WidthScale = r.WidthScale, ColorHex = r.ColorHex,
            Included = r.Included, Revision = r.Revision, StyleRevision = r.StyleRevision,
            FontCandidates = r.FontCandidates, FontStatus = r.FontStatus
        }).ToList());
        lastEditId = null;
        undo.IsEnabled = history.Count > 0;
    }
    /// <summary>
    /// Cancels running work first, because it would write into a list about to be replaced. Each
    /// restored region gets Revision and StyleRevision one above both its snapshot and live values;
    /// for example snapshot 2 and live 5 give 6. Stale corrections are then rejected and font
    /// matching treats the region as manual. Selection is kept by Id, falling back to the first
    /// region.
    /// </summary>
    void UndoEdit()
    {
        if (Session is null || history.Count == 0) return;
        operation?.Cancel();
        var selectedId = current?.Id;
        var old = history.Pop();
        foreach (var region in old)
        {
            var existing = Session.Regions.FirstOrDefault(r => r.Id == region.Id);
            region.Revision = Math.Max(region.Revision, existing?.Revision ?? 0) + 1;
            region.StyleRevision = Math.Max(region.StyleRevision, existing?.StyleRevision ?? 0) + 1;
        }
        Session.Regions = old;
        current = old.FirstOrDefault(r => r.Id == selectedId) ?? old.FirstOrDefault();
        RefreshLines();
        Select(current);
        SyncState();
        Report("已撤销上一步编辑。");
    }
    /// <summary>
    /// Skipped while an inline editor is open, since clearing the overlay would remove it. Each
    /// region draws as a border at Polygon[0], as wide as the Polygon[0] to Polygon[1] edge (at
    /// least 10) and as high as the Polygon[0] to Polygon[3] edge (at least 8), rotated by Angle
    /// around its top-left corner. Selected regions get a green border, regions with suggestions
    /// orange, excluded ones 25% opacity.
    /// </summary>
    void Draw()
    {
        if (inlineEditor is not null) return;
        overlay.Children.Clear();
        if (Session is null) return;
        foreach (var item in Session.Regions)
        {
            var region = item;
            var height = (item.Polygon[3] - item.Polygon[0]).Length;
            var glyph = new ImageTextGlyph(item, height);
            var border = new Border
            {
                Child = glyph,
                BorderBrush = ReferenceEquals(item, current) ? Visuals.Green
                    : item.Suggestion is null ? Brushes.Transparent : Brushes.DarkOrange,
                BorderThickness = new Thickness(ReferenceEquals(item, current) ? 1 : .5),
                Background = Brushes.Transparent,
                Width = Math.Max(10, (item.Polygon[1] - item.Polygon[0]).Length),
                Height = Math.Max(8, height),
                Opacity = item.Included ? 1 : .25,
                ToolTip = item.Text + (item.Suggestion is null ? "" : " · 有纠错建议"),
                Cursor = Cursors.IBeam,
                RenderTransform = new RotateTransform(item.Angle)
            };
            // A single click selects the region. A double click also opens the inline editor over
            // it. Handled stops the click from reaching the scroll viewer.
            border.MouseLeftButtonDown += (_, e) =>
            {
                Select(region);
                if (e.ClickCount > 1) BeginInline(region);
                e.Handled = true;
            };
            Canvas.SetLeft(border, item.Polygon[0].X);
            Canvas.SetTop(border, item.Polygon[0].Y);
            overlay.Children.Add(border);
        }
    }
    /// <summary>
    /// Places a transparent TextBox styled like the region over the same origin and hides the
    /// region's glyph, found by matching canvas position. Enter or focus loss commits the text;
    /// Escape discards it. The committed flag stops a second commit when Enter moves focus to the
    /// side editor and LostKeyboardFocus fires too. inlineEditor is cleared before Edit or Select,
    /// so their Draw rebuilds the overlay and removes the box.
    /// </summary>
    void BeginInline(ImageTextRegion region)
    {
        var box = new TextBox
        {
            Text = region.Text,
            Background = Brushes.Transparent,
            Foreground = (Brush)new BrushConverter().ConvertFromString(region.ColorHex)!,
            FontFamily = new(region.FontFamily),
            FontSize = region.FontPixels,
            FontWeight = region.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = region.Italic ? FontStyles.Italic : FontStyles.Normal,
            Padding = new Thickness(0),
            MinWidth = region.Bounds.Width,
            BorderBrush = Visuals.Green,
            BorderThickness = new Thickness(1),
            RenderTransform = new RotateTransform(region.Angle),
            MaxLength = 12000
        };
        var border = overlay.Children.OfType<Border>().FirstOrDefault(b =>
            Canvas.GetLeft(b) == region.Polygon[0].X && Canvas.GetTop(b) == region.Polygon[0].Y);
        if (border is not null) border.Child.Visibility = Visibility.Hidden;
        Canvas.SetLeft(box, region.Polygon[0].X);
        Canvas.SetTop(box, region.Polygon[0].Y);
        overlay.Children.Add(box);
        inlineEditor = box;
        var committed = false;
        var commit = new Action(() =>
        {
            if (committed) return;
            committed = true;
            inlineEditor = null;
            Edit(region, box.Text);
            Select(region);
        });
        box.LostKeyboardFocus += (_, _) => commit();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return) { commit(); editor.Focus(); e.Handled = true; }
            if (e.Key == Key.Escape)
            {
                committed = true;
                inlineEditor = null;
                Select(region);
                e.Handled = true;
            }
        };
        box.Focus();
        box.CaretIndex = box.Text.Length;
    }
    /// <summary>
    /// Sets fit mode even when it cannot measure yet. Zoom is the smaller of the two
    /// viewport-to-image ratios, after 40 px of margin, capped at 2. For example, an 840×640
    /// viewport and a 2000×1000 image give min(0.4, 0.6) = 0.4. fitting keeps the zoom handler from
    /// turning fit mode off.
    /// </summary>
    void Fit()
    {
        fitToWindow = true;
        if (Session is null || viewport.ActualWidth < 50) return;
        fitting = true;
        zoom.Value = Math.Min(2, Math.Min(
            (viewport.ActualWidth - 40) / Session.Image.PixelWidth,
            (viewport.ActualHeight - 40) / Session.Image.PixelHeight));
        fitting = false;
    }
    /// <summary>
    /// The typed width is used only when the session has no Source; it must be above 0 and at most
    /// 5000 mm. The host's returned message goes to the status line. The button then reads as an
    /// update until SetSession resets it.
    /// </summary>
    void Generate()
    {
        if (Session!.Source is null)
        {
            if (!double.TryParse(outputWidth.Text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var width) || width <= 0 || width > 5000)
                throw new InvalidOperationException("请填写有效的图片宽度（mm）。");
            Session.OutputWidthMm = width;
        }
        Report(host.Generate(Session));
        generate.Content = "更新到 CDR";
    }
}
