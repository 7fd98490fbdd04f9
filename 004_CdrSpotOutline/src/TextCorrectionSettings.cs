/*
 * Stores, checks and persists the app's text-generation and text-correction preferences as JSON
 * files in the data directory, and reads and writes the model API key through Windows Credential
 * Manager. It also provides a review window where a user can turn individual automatic corrections
 * back on or off. Both settings classes validate before saving and after loading, so a bad value
 * surfaces as an InvalidOperationException with a user-facing message. The correction settings
 * derive the request address, models address and credential target from BaseUrl and Endpoint, so a
 * key can only be looked up once those form a valid HTTPS address. Importing reads an external
 * config file plus a glossary file in the same folder, then looks for the key in Credential
 * Manager and falls back to an encoded bundle file.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CdrSpotOutline
{
    /// <summary>
    /// Modal-style review of one corrected paragraph: shows an optional crop of the source image,
    /// then one row per edit with a checkbox that flips that edit's Accepted flag in place on the
    /// entry.
    /// </summary>
    internal sealed class TextCorrectionReviewWindow : Window
    {
        /// <summary>
        /// The remember callback runs before any Accepted flag changes, and refresh runs after, so
        /// the owner sees the state both before and after each toggle or bulk restore.
        /// </summary>
        public TextCorrectionReviewWindow(TextCorrectionEntry entry, BitmapSource image, Action remember, Action refresh)
        {
            Title = "段落修改核对";
            Width = 700;
            Height = 680;
            MinWidth = 520;
            MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            TextCorrectionVisuals.Configure(this);

            DockPanel root = new DockPanel { Margin = new Thickness(16) };
            TextBlock intro = new TextBlock
            {
                Text = "自动纠错已应用。逐处取消勾选可恢复原文。AI 理由依据文字上下文，请结合原图判断。",
                TextWrapping = TextWrapping.Wrap,
                Foreground = TextCorrectionVisuals.Muted,
                Margin = new Thickness(0, 0, 0, 12)
            };
            DockPanel.SetDock(intro, Dock.Top);
            root.Children.Add(intro);

            // The image preview appears only when both a page image and the entry's image block
            // exist; otherwise the window shows just the text rows.
            if (image != null && entry.ImageBlock != null)
            {
                // Starts from Rect.Empty so that Union yields the tight box around all text lines;
                // with no lines it stays empty and the block's own bounds are used instead.
                Rect bounds = Rect.Empty;
                foreach (ImageTextRegion line in entry.ImageBlock.Lines)
                    bounds.Union(line.Bounds);
                if (bounds.IsEmpty)
                    bounds = entry.ImageBlock.Bounds;
                // Adds a 6-pixel margin on every side, then clips to the image, e.g. lines
                // spanning x 2..50 become -4..56 and are clipped to 0..56.
                bounds.Inflate(6, 6);
                bounds.Intersect(new Rect(0, 0, image.PixelWidth, image.PixelHeight));
                // After clipping the box can be empty or thinner than one pixel; CroppedBitmap
                // needs a positive integer size, so such cases skip the preview.
                if (!bounds.IsEmpty && bounds.Width >= 1 && bounds.Height >= 1)
                {
                    // Casting truncates the coordinates, e.g. X 10.7 becomes 10 and width 40.9
                    // becomes 40, so the crop may lose a fraction of a pixel at the edges.
                    CroppedBitmap crop = new CroppedBitmap(image, new Int32Rect(
                        (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height));
                    // Freezing makes the cropped bitmap read-only, so WPF can render it without
                    // tracking changes.
                    crop.Freeze();
                    Image img = new Image
                    {
                        Source = crop,
                        Stretch = Stretch.None,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top
                    };
                    System.Windows.Automation.AutomationProperties.SetName(img, "此段原图，保留原稿字形与标点");
                    ScrollViewer sourceView = new ScrollViewer
                    {
                        Content = img,
                        MaxHeight = 160,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                    };
                    // Shrinks the preview to 70 pixels tall when the window is shorter than 540
                    // pixels, leaving room for the edit list.
                    SizeChanged += delegate { sourceView.MaxHeight = ActualHeight < 540 ? 70 : 160; };
                    Expander sourceExpander = new Expander
                    {
                        Header = "原图对照",
                        IsExpanded = true,
                        Margin = new Thickness(0, 0, 0, 12),
                        Content = sourceView
                    };
                    DockPanel.SetDock(sourceExpander, Dock.Top);
                    root.Children.Add(sourceExpander);
                }
            }

            DockPanel footer = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            TextBlock count = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = TextCorrectionVisuals.Muted
            };
            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Button restore = new Button
            {
                Content = "全部恢复原文",
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0)
            };
            Button close = new Button
            {
                Content = "完成",
                IsDefault = true,
                IsCancel = true,
                Padding = new Thickness(12, 5, 12, 5)
            };
            close.Click += delegate { Close(); };
            buttons.Children.Add(restore);
            buttons.Children.Add(close);
            // The buttons are docked right and added before the count text, so the count, as the
            // DockPanel's last child, fills the remaining width on the left.
            DockPanel.SetDock(buttons, Dock.Right);
            footer.Children.Add(buttons);
            footer.Children.Add(count);
            // The footer is docked at the bottom before the list is added; the list, as the root's
            // last child, takes all space left between the top items and the footer.
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            List<Row> rows = new List<Row>();
            Action update = null;
            // Refreshes the footer, e.g. "2 / 3 处已应用", and disables the restore-all button once no
            // edit is still accepted.
            update = delegate
            {
                count.Text = entry.Edits.Count(e => e.Accepted) + " / " +
                    entry.Edits.Count + " 处已应用";
                restore.IsEnabled = entry.Edits.Any(e => e.Accepted);
            };
            foreach (TextCorrectionEdit edit in entry.Edits)
            {
                // Each row's texts are fixed when it is built; Start is zero-based, so an edit at
                // Start 0 is labelled as character 1. Before and After are both drawn from the
                // original text, so they do not change when the edit is toggled.
                rows.Add(new Row
                {
                    Edit = edit,
                    Title = "第 " + (edit.Start + 1) + " 字符 · " +
                        TextCorrectionEvidence.Kind(edit),
                    Before = "原文  " + TextCorrectionEvidence.Context(
                        entry.Original, edit, false),
                    After = "修改  " + TextCorrectionEvidence.Context(
                        entry.Original, edit, true),
                    Change = delegate(Row row, bool value)
                    {
                        remember();
                        row.Edit.Accepted = value;
                        row.Notify();
                        refresh();
                        update();
                    }
                });
            }
            // Restores every edit with a single remember call and a single refresh, instead of one
            // per row, so the owner sees one bulk change.
            restore.Click += delegate
            {
                remember();
                foreach (Row row in rows)
                {
                    row.Edit.Accepted = false;
                    row.Notify();
                }
                refresh();
                update();
            };

            // The rows list is built once and never changes length, so a plain List works as the
            // source; only each row's properties raise change notices.
            ListBox list = new ListBox
            {
                ItemsSource = rows,
                BorderThickness = new Thickness(0),
                Background = Brushes.White,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // Disabling horizontal scrolling forces items to the list's width so the wrapped
            // TextBlocks in the template actually wrap.
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
            // Recycling reuses item containers for different rows while scrolling; the template
            // binds everything to Row properties, so a reused container shows the new row's
            // values.
            VirtualizingPanel.SetIsVirtualizing(list, true);
            VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
            Style itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(
                Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            list.ItemContainerStyle = itemStyle;
            // The template is parsed from XAML at runtime. The checkbox binds two-way to Applied
            // with the PropertyChanged trigger, so each click calls the Row setter at once; State
            // and Reason are shown read-only under the before and after lines.
            list.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
                @"<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>
              <Border BorderBrush='#CCD5E0' BorderThickness='0,0,0,1' Padding='0,10,8,12'>
                <StackPanel>
                  <DockPanel Margin='0,0,0,6'>
                    <CheckBox DockPanel.Dock='Right' Content='应用此处修改' IsChecked='{Binding Applied, Mode=TwoWay, UpdateSourceTrigger=PropertyChanged}' AutomationProperties.Name='{Binding Title}'/>
                    <TextBlock Text='{Binding Title}' FontSize='12' Foreground='#5E6D81' VerticalAlignment='Center'/>
                  </DockPanel>
                  <TextBlock Text='{Binding Before}' TextWrapping='Wrap' Margin='0,0,0,4'/>
                  <TextBlock Text='{Binding After}' TextWrapping='Wrap' Foreground='#1E795A' Margin='0,0,0,6'/>
                  <TextBlock Text='{Binding Reason}' TextWrapping='Wrap' Foreground='#5E6D81' FontSize='12'/>
                  <TextBlock Text='{Binding State}' Foreground='#5E6D81' FontSize='12' Margin='0,4,0,0'/>
                </StackPanel>
              </Border>
            </DataTemplate>");
            System.Windows.Automation.AutomationProperties.SetAutomationId(
                list, "ImageChangeDetails");
            System.Windows.Automation.AutomationProperties.SetName(list, "逐处修改及 AI 理由");
            System.Windows.Automation.AutomationProperties.SetAutomationId(
                restore, "ImageChangesRestoreAll");
            root.Children.Add(list);

            // Hands the assembled root to TextCorrectionVisuals.Shell; the footer is then filled
            // once so the count is correct before any toggle.
            TextCorrectionVisuals.Shell(this, root, null);
            update();
        }

        /// <summary>
        /// Binding adapter for one edit. It reads and writes the edit's Accepted flag directly, so
        /// closing the window leaves every choice on the entry itself.
        /// </summary>
        internal sealed class Row : System.ComponentModel.INotifyPropertyChanged
        {
            internal TextCorrectionEdit Edit;
            internal Action<Row, bool> Change;
            public string Title { get; set; }
            public string Before { get; set; }
            public string After { get; set; }
            public string Reason { get { return TextCorrectionEvidence.Explanation(Edit); } }
            public bool Applied
            {
                get { return Edit.Accepted; }
                // The setter never assigns Accepted itself; it only forwards real changes to
                // Change, which does the assignment. Setting the same value again does nothing, so
                // remember and refresh are not triggered.
                set { if (Edit.Accepted != value) Change(this, value); }
            }
            public string State { get { return Edit.Accepted ? "已应用" : "已恢复原文"; } }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Only Applied and State depend on Accepted here, so only those two are re-announced;
            /// the text properties were fixed when the row was built.
            /// </summary>
            internal void Notify()
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("Applied"));
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("State"));
                }
            }
        }
    }

    /// <summary>
    /// Local editable text-generation preferences.
    /// </summary>
    public sealed class TextGenerationSettings
    {
        /// <summary>
        /// Derived from OcrMode on every Validate call and left out of Save. It is read from the
        /// file only to work out OcrMode when that key is missing.
        /// </summary>
        public bool StrongRecognition { get; set; }
        /// <summary>
        /// Null means no colour is set; otherwise Validate requires exactly four channel
        /// percentages, each 0–100.
        /// </summary>
        public int[] Cmyk { get; set; }
        public bool DeleteAfterRecognition { get; set; }
        public bool DeleteAfterCorrection { get; set; }
        public bool DeleteAfterMerge { get; set; }
        public bool DeleteAfterSplit { get; set; }
        public string Font { get; set; } = "";
        public string OcrMode { get; set; } = "standard";
        public string MergeAlignment { get; set; } = "layout";

        public static string FilePath
        {
            get { return Path.Combine(Settings.DataDirectory, "text-generation.json"); }
        }

        /// <summary>
        /// Normalizes as well as checks: StrongRecognition is forced to match OcrMode, and a null
        /// Font becomes an empty string after trimming.
        /// </summary>
        public void Validate()
        {
            if (OcrMode != "quick" && OcrMode != "standard" && OcrMode != "strong")
                throw new InvalidOperationException("请选择快速、标准或强力识别模式。");
            StrongRecognition = OcrMode == "strong";
            if (MergeAlignment != "layout" && MergeAlignment != "start")
                throw new InvalidOperationException("请选择保留布局或行首对齐合并方式。");
            Font = (Font ?? "").Trim();
            if (Font.Length > 200)
                throw new InvalidOperationException("请填写有效的字体名称。");
            if (Cmyk != null &&
                (Cmyk.Length != 4 || Cmyk.Any(value => value < 0 || value > 100)))
                throw new InvalidOperationException("CMYK 四个通道应为 0–100 的整数百分比。");
        }

        /// <summary>
        /// A missing file yields the defaults. The text is deserialized twice, once into the typed
        /// object and once as a dictionary, because only the dictionary shows which keys were
        /// really present.
        /// </summary>
        public static TextGenerationSettings Load()
        {
            if (!File.Exists(FilePath)) return new TextGenerationSettings();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string raw = File.ReadAllText(FilePath);
            TextGenerationSettings loaded = serializer.Deserialize<TextGenerationSettings>(raw);
            Dictionary<string, object> document =
                serializer.Deserialize<Dictionary<string, object>>(raw);
            // Without an OcrMode key the typed object keeps the "standard" default, so the mode is
            // taken from the StrongRecognition flag instead.
            if (!document.ContainsKey("OcrMode"))
                loaded.OcrMode = loaded.StrongRecognition ? "strong" : "standard";
            object legacyColor;
            // Converts a "#RRGGBB" Color value into CMYK only when no Cmyk array was stored. For
            // "#FF8000": r=1, g=128/255≈0.502, b=0, max=1, giving C 0, M round(49.8)=50, Y 100, K
            // 0.
            if (loaded.Cmyk == null && document.TryGetValue("Color", out legacyColor))
            {
                string hex = legacyColor as string;
                // Any other Color form, such as a name or a three-digit hex, is ignored and Cmyk
                // stays null.
                if (hex != null && Regex.IsMatch(hex, "^#[0-9a-fA-F]{6}$"))
                {
                    double r = Convert.ToInt32(hex.Substring(1, 2), 16) / 255.0;
                    double g = Convert.ToInt32(hex.Substring(3, 2), 16) / 255.0;
                    double b = Convert.ToInt32(hex.Substring(5, 2), 16) / 255.0;
                    double max = Math.Max(r, Math.Max(g, b));
                    // Pure black has max 0, so it gets a fixed 0/0/0/100 and the division by max
                    // is avoided.
                    loaded.Cmyk = max == 0
                        ? new[] { 0, 0, 0, 100 }
                        : new[]
                        {
                            (int)Math.Round((max - r) / max * 100),
                            (int)Math.Round((max - g) / max * 100),
                            (int)Math.Round((max - b) / max * 100),
                            (int)Math.Round((1 - max) * 100)
                        };
                }
            }
            // Validation runs after the conversions, so converted or defaulted values are checked
            // too; an invalid file throws instead of loading.
            loaded.Validate();
            return loaded;
        }

        /// <summary>
        /// Validates first, so an invalid object is never written. The anonymous object writes only
        /// the listed keys; StrongRecognition and any Color value are not stored again.
        /// </summary>
        public void Save()
        {
            Validate();
            Directory.CreateDirectory(Settings.DataDirectory);
            // UTF8Encoding(false) writes the JSON without a byte-order mark; the file is
            // overwritten in place.
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(new
            {
                Font,
                Cmyk,
                OcrMode,
                MergeAlignment,
                DeleteAfterRecognition,
                DeleteAfterCorrection,
                DeleteAfterMerge,
                DeleteAfterSplit
            }), new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Local, editable text-correction preferences. The API key is intentionally absent.
    /// </summary>
    public sealed class TextCorrectionSettings
    {
        public string BaseUrl { get; set; } = "https://api.deepseek.com";
        public string Endpoint { get; set; } = "/chat/completions";
        public string Model { get; set; } = "deepseek-flash";
        public int TimeoutSeconds { get; set; } = 60;
        public int MaxChunkChars { get; set; } = 3000;
        public int MaxOutputTokens { get; set; } = 4096;
        public bool UseJsonMode { get; set; } = true;
        public string OcrUrl { get; set; } = "http://127.0.0.1:1224/api/ocr";
        public int OcrTimeoutSeconds { get; set; } = 45;
        /// <summary>
        /// Kept as a raw JSON string and parsed on demand by Glossary, so it must hold a JSON
        /// object with the optional protected_terms and corrections keys.
        /// </summary>
        public string GlossaryJson { get; set; } = "{\"protected_terms\":[],\"corrections\":[]}";

        public static string FilePath
        {
            get { return Path.Combine(Settings.DataDirectory, "text-correction.json"); }
        }

        public Uri RequestUri
        {
            get
            {
                string requestPath = (Endpoint ?? "").Trim().TrimStart('/');
                Uri endpoint;
                if (!Uri.TryCreate((BaseUrl ?? "").Trim().TrimEnd('/') + "/" + requestPath,
                        UriKind.Absolute, out endpoint) ||
                    endpoint.Scheme != Uri.UriSchemeHttps ||
                    !string.IsNullOrEmpty(endpoint.UserInfo) ||
                    !string.IsNullOrEmpty(endpoint.Query) ||
                    !string.IsNullOrEmpty(endpoint.Fragment))
                    throw new InvalidOperationException("请填写 HTTPS 模型服务地址和请求路径。");
                return endpoint;
            }
        }

        /// <summary>
        /// Swaps the last path part for "/models" while keeping scheme, host and port.
        /// "/v1/chat/completions" becomes "/v1/models", "/v1/generate" becomes "/v1/models", and
        /// "/generate" becomes "/models".
        /// </summary>
        public Uri ModelsUri
        {
            get
            {
                Uri endpoint = RequestUri;
                string apiPath = endpoint.AbsolutePath.TrimEnd('/');
                apiPath = apiPath.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)
                    ? apiPath.Substring(0, apiPath.Length - "/chat/completions".Length)
                    : apiPath.Substring(0, Math.Max(0, apiPath.LastIndexOf('/')));
                return new UriBuilder(endpoint) { Path = apiPath + "/models" }.Uri;
            }
        }

        /// <summary>
        /// Names the stored key after the SHA-256 of the full request address in uppercase hex. Any
        /// change to BaseUrl or Endpoint therefore points at a different entry, and a key saved
        /// under the old address is no longer found.
        /// </summary>
        public string CredentialTarget
        {
            get
            {
                using (SHA256 sha = SHA256.Create())
                    return "CdrSpotOutline.TextCorrection." +
                        BitConverter.ToString(sha.ComputeHash(
                            Encoding.UTF8.GetBytes(RequestUri.AbsoluteUri))).Replace("-", "");
            }
        }

        /// <summary>
        /// Reading RequestUri is done only for its exception; the numeric ranges here are
        /// inclusive, e.g. TimeoutSeconds 5 and 180 both pass.
        /// </summary>
        public void Validate()
        {
            Uri unused = RequestUri;
            if (string.IsNullOrWhiteSpace(Model) || Model.Length > 160)
                throw new InvalidOperationException("请填写模型名称。");
            if (TimeoutSeconds < 5 || TimeoutSeconds > 180)
                throw new InvalidOperationException("请求超时应为 5–180 秒。");
            if (MaxChunkChars < 200 || MaxChunkChars > 12000)
                throw new InvalidOperationException("单次检查长度应为 200–12000 字符。");
            if (MaxOutputTokens < 256 || MaxOutputTokens > 8192)
                throw new InvalidOperationException("模型输出上限应为 256–8192 Token。");
            if (OcrTimeoutSeconds < 5 || OcrTimeoutSeconds > 120)
                throw new InvalidOperationException("OCR 超时应为 5–120 秒。");
            Glossary();
        }

        /// <summary>
        /// JavaScriptSerializer maps JSON objects to dictionaries and arrays to object[], which is
        /// what the type checks rely on. Both keys are optional; a valid rule looks like
        /// {"correct":"X","variants":["Y"]}.
        /// </summary>
        public Dictionary<string, object> Glossary()
        {
            Dictionary<string, object> document =
                new JavaScriptSerializer().DeserializeObject(GlossaryJson ?? "{}")
                    as Dictionary<string, object>;
            // A null GlossaryJson is read as "{}" and passes; a JSON array, string or number at
            // the top level is rejected here.
            if (document == null)
                throw new InvalidOperationException("业务词库应为 JSON 对象。");

            object value;
            if (document.TryGetValue("protected_terms", out value))
            {
                object[] terms = value as object[];
                if (terms == null || terms.Any(term => !(term is string)))
                    throw new InvalidOperationException("protected_terms 应为文字数组。");
            }
            if (document.TryGetValue("corrections", out value))
            {
                object[] rules = value as object[];
                if (rules == null)
                    throw new InvalidOperationException("corrections 应为规则数组。");
                foreach (var rule in rules)
                {
                    Dictionary<string, object> typed = rule as Dictionary<string, object>;
                    object correct;
                    // A rule fails if it is not an object, lacks a non-blank string "correct", or
                    // lacks "variants"; an empty variants array is accepted.
                    if (typed == null || !typed.TryGetValue("correct", out correct) ||
                        !(correct is string) || string.IsNullOrWhiteSpace((string)correct) ||
                        !typed.TryGetValue("variants", out value))
                        throw new InvalidOperationException("词库规则需要 correct 文字和 variants 数组。");
                    object[] variants = value as object[];
                    if (variants == null || variants.Any(variant => !(variant is string)))
                        throw new InvalidOperationException("词库规则需要 correct 文字和 variants 数组。");
                }
            }
            return document;
        }

        /// <summary>
        /// The casts cannot fail because Glossary has already checked every element. Every
        /// correction's correct value is protected as well; duplicates are kept as is.
        /// </summary>
        public IEnumerable<string> ProtectedTerms()
        {
            Dictionary<string, object> glossary = Glossary();
            List<string> terms = new List<string>();
            object value;
            if (glossary.TryGetValue("protected_terms", out value))
                terms.AddRange(((object[])value).Cast<string>());
            if (glossary.TryGetValue("corrections", out value))
                terms.AddRange(((object[])value).Cast<Dictionary<string, object>>()
                    .Select(rule => (string)rule["correct"]));
            return terms;
        }

        /// <summary>
        /// A missing file yields the defaults. A file whose JSON is null throws here, and any
        /// loaded values must pass Validate before use.
        /// </summary>
        public static TextCorrectionSettings Load()
        {
            if (!File.Exists(FilePath)) return new TextCorrectionSettings();
            TextCorrectionSettings loaded = new JavaScriptSerializer()
                .Deserialize<TextCorrectionSettings>(File.ReadAllText(FilePath));
            if (loaded == null)
                throw new InvalidOperationException("文字纠错配置为空，请重新保存模型设置。");
            loaded.Validate();
            return loaded;
        }

        /// <summary>
        /// The API key is never part of this document. The text is written to a uniquely named temp
        /// file first, then swapped in with File.Replace, or moved when no file exists yet, so the
        /// settings file is replaced in one step.
        /// </summary>
        public void Save()
        {
            Validate();
            Directory.CreateDirectory(Settings.DataDirectory);
            var document = new
            {
                BaseUrl,
                Endpoint,
                Model,
                TimeoutSeconds,
                MaxChunkChars,
                MaxOutputTokens,
                UseJsonMode,
                OcrUrl,
                OcrTimeoutSeconds,
                GlossaryJson
            };
            string temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(document),
                    new UTF8Encoding(false));
                if (File.Exists(FilePath))
                    File.Replace(temp, FilePath, null);
                else
                    File.Move(temp, FilePath);
            }
            finally
            {
                // Runs whether or not the write succeeded; after a successful Replace or Move the
                // temp file is gone and nothing is deleted.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Returns an empty string when no key is stored. The fixed fallback target is tried only
        /// when the request address is exactly the default one.
        /// </summary>
        public string ReadApiKey()
        {
            string key = TextCorrectionCredentials.Read(CredentialTarget);
            if (string.IsNullOrEmpty(key) &&
                RequestUri.AbsoluteUri == "https://api.deepseek.com/chat/completions")
                key = TextCorrectionCredentials.Read("Company.ChineseOcrCorrector.ApiKey");
            return key;
        }

        /// <summary>
        /// Maps the external snake_case keys onto a fresh settings object; keys that are absent
        /// keep the defaults, and the OCR address and timeout are never imported. Numbers are
        /// clamped rather than rejected, e.g. timeout_seconds 300 becomes 120 and 1 becomes 5.
        /// </summary>
        public static TextCorrectionSettings Import(string path, out string key)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> source =
                serializer.Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(path, Encoding.UTF8));
            if (source == null)
                throw new InvalidOperationException("OCR 配置为空。");
            TextCorrectionSettings settings = new TextCorrectionSettings();
            object value;
            if (source.TryGetValue("base_url", out value))
                settings.BaseUrl = Convert.ToString(value);
            if (source.TryGetValue("endpoint", out value))
                settings.Endpoint = Convert.ToString(value);
            if (source.TryGetValue("model", out value))
                settings.Model = Convert.ToString(value);
            if (source.TryGetValue("timeout_seconds", out value))
                settings.TimeoutSeconds = Math.Max(5, Math.Min(120, Convert.ToInt32(value)));
            if (source.TryGetValue("max_chunk_chars", out value))
                settings.MaxChunkChars = Math.Max(200, Math.Min(12000, Convert.ToInt32(value)));
            if (source.TryGetValue("max_output_tokens", out value))
                settings.MaxOutputTokens = Math.Max(256, Math.Min(8192, Convert.ToInt32(value)));
            if (source.TryGetValue("use_json_mode", out value))
                settings.UseJsonMode = Convert.ToBoolean(value);
            // The glossary is looked up beside the imported file; if it is absent the default
            // empty glossary stays.
            string glossaryPath = Path.Combine(Path.GetDirectoryName(path),
                "business_glossary.json");
            if (File.Exists(glossaryPath))
                settings.GlossaryJson = File.ReadAllText(glossaryPath, Encoding.UTF8);
            // Validation runs before any credential lookup, so an unusable config throws without
            // touching Credential Manager.
            settings.Validate();
            string target = source.TryGetValue("credential_target", out value)
                ? Convert.ToString(value) : "Company.ChineseOcrCorrector.ApiKey";
            // Prefers the Credential Manager entry named by credential_target, or a fixed default
            // name, and reads the bundle file in the same folder only when that entry is missing
            // or empty.
            key = TextCorrectionCredentials.Read(target);
            if (string.IsNullOrEmpty(key))
                key = TextCorrectionCredentials.ReadOcrBundle(
                    Path.Combine(Path.GetDirectoryName(path), "model_credential.dat"));
            return settings;
        }
    }

    /// <summary>
    /// Windows Credential Manager adapter. The key is never serialized by settings.
    /// </summary>
    public static class TextCorrectionCredentials
    {
        /// <summary>
        /// Type 1 passed to these calls is the generic credential type; SetLastError lets
        /// GetLastWin32Error report why a call failed.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref Credential credential, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredFree")]
        private static extern void CredFree(IntPtr credential);

        /// <summary>
        /// Sequential Unicode layout matching the native CREDENTIALW structure, so the field order
        /// must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Credential
        {
            public uint Flags;
            public uint Type;
            [MarshalAs(UnmanagedType.LPWStr)] public string TargetName;
            [MarshalAs(UnmanagedType.LPWStr)] public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            [MarshalAs(UnmanagedType.LPWStr)] public string TargetAlias;
            [MarshalAs(UnmanagedType.LPWStr)] public string UserName;
        }

        /// <summary>
        /// Error 1168 (not found) is treated as no key and returns an empty string; any other
        /// failure throws a Win32Exception.
        /// </summary>
        public static string Read(string target)
        {
            IntPtr credential;
            if (!CredRead(target, 1, 0, out credential))
            {
                int error = Marshal.GetLastWin32Error();
                if (error == 1168) return "";
                throw new System.ComponentModel.Win32Exception(error, "读取模型凭据失败。");
            }
            try
            {
                // The blob holds UTF-16 text, so the byte size is halved to get the character
                // count; CredFree in the finally releases the native buffer on every path.
                Credential loaded = (Credential)Marshal.PtrToStructure(credential, typeof(Credential));
                return Marshal.PtrToStringUni(loaded.CredentialBlob,
                    (int)loaded.CredentialBlobSize / 2) ?? "";
            }
            finally { CredFree(credential); }
        }

        /// <summary>
        /// Rejects blank keys and keys over 5 KB when encoded as UTF-16, before anything is
        /// written.
        /// </summary>
        public static void Write(string target, string key)
        {
            if (string.IsNullOrWhiteSpace(key) ||
                Encoding.Unicode.GetByteCount(key) > 5 * 1024)
                throw new InvalidOperationException("API 密钥长度无效。");
            IntPtr blob = Marshal.StringToCoTaskMemUni(key);
            try
            {
                // Persist 2 stores the entry for the local machine. The blob size is the UTF-16
                // byte count without a terminating null, which matches how Read halves it.
                Credential credential = new Credential
                {
                    Type = 1,
                    TargetName = target,
                    Persist = 2,
                    UserName = "CDR Text Correction",
                    CredentialBlob = blob,
                    CredentialBlobSize = (uint)Encoding.Unicode.GetByteCount(key)
                };
                if (!CredWrite(ref credential, 0))
                    throw new System.ComponentModel.Win32Exception(
                        Marshal.GetLastWin32Error(), "保存模型凭据失败。");
            }
            finally { Marshal.ZeroFreeCoTaskMemUnicode(blob); }
        }

        /// <summary>
        /// Reads a base64 bundle laid out as 16 bytes of salt, 16 bytes of check value, then the
        /// encoded payload. A missing file returns an empty string; 33 bytes is the minimum because
        /// at least one payload byte must follow the 32-byte header.
        /// </summary>
        internal static string ReadOcrBundle(string path)
        {
            if (!File.Exists(path)) return "";
            byte[] bundle = Convert.FromBase64String(File.ReadAllText(path).Trim());
            if (bundle.Length < 33 || bundle.Length > 8192)
                throw new InvalidOperationException("OCR 凭据文件格式无效。");
            byte[] salt = bundle.Take(16).ToArray();
            using (SHA256 sha = SHA256.Create())
            {
                // The seed is the SHA-256 of a fixed label plus the salt; every keystream block
                // and the check value are derived from it.
                byte[] seed = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "ChineseOcrCorrector/v1/bundled-credential").Concat(salt.Take(16)).ToArray());
                // Decodes 32 bytes per block by XOR with SHA-256(seed plus a 4-byte big-endian
                // counter). A 70-byte bundle gives a 38-byte payload: block 0 covers 32 bytes and
                // block 1 only the last 6.
                byte[] key = new byte[bundle.Length - 32];
                for (int offset = 0; offset < key.Length; offset += 32)
                {
                    int counter = offset / 32;
                    byte[] stream = sha.ComputeHash(seed.Concat(new byte[]
                    {
                        (byte)(counter >> 24), (byte)(counter >> 16),
                        (byte)(counter >> 8), (byte)counter
                    }).ToArray());
                    for (int i = 0; i < 32 && offset + i < key.Length; i++)
                        key[offset + i] = (byte)(bundle[32 + offset + i] ^ stream[i]);
                }
                try
                {
                    // The first 16 bytes of SHA-256(seed plus decoded payload) must equal the
                    // stored check value, and the payload must start with "DSK1:"; otherwise the
                    // file is rejected.
                    if (!sha.ComputeHash(seed.Concat(key).ToArray()).Take(16)
                            .SequenceEqual(bundle.Skip(16).Take(16)) ||
                        !Encoding.UTF8.GetString(key).StartsWith("DSK1:", StringComparison.Ordinal))
                        throw new InvalidOperationException("OCR 凭据文件校验失败。");
                    // Returns the text after the 5-byte prefix; the finally block then zeroes the
                    // decoded bytes, so they do not stay in that array.
                    return Encoding.UTF8.GetString(key, 5, key.Length - 5);
                }
                finally { Array.Clear(key, 0, key.Length); }
            }
        }
    }
}
