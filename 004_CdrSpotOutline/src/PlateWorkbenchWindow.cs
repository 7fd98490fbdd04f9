/*
 * Two cooperating classes host a workbench web page in a WPF window. PlateWindowLayout sizes and
 * places a window inside its monitor's work area, keeps a separate remembered size for compact and
 * expanded modes, and refits after certain window messages or a move onto another monitor.
 * PlateWorkbenchWindow loads the page into WebView2 from a local folder through a virtual host,
 * using a per-process browser profile, and shows a retry panel if startup fails. It pushes
 * PlateWorkspaceSession state to the page as JSON web messages and runs page commands one at a
 * time on the dispatcher. Closing is deferred while work is running: the work is cancelled and
 * Close is issued again once the running command finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CdrSpotOutline
{
    /// <summary>
    /// Keeps one window sized to fit its work area in compact or expanded mode, refitting on
    /// display-related messages and monitor changes.
    /// </summary>
    internal sealed class PlateWindowLayout
    {
        private readonly Window window;
        private HwndSource source;
        /// <summary>
        /// True while the window is in expanded (canvas) mode; selects minimums, fallback sizes and
        /// which remembered size is used.
        /// </summary>
        private bool expanded;
        /// <summary>
        /// Re-entrancy guard: Apply sets Left and Top, which raises LocationChanged, and that must
        /// not queue another fit.
        /// </summary>
        private bool applying;
        /// <summary>
        /// Coalesces bursts of refit requests into a single queued Apply.
        /// </summary>
        private bool queued;
        private bool closed;
        /// <summary>
        /// Work area measured by the last Apply; LocationChanged compares against it to detect that
        /// the window reached another monitor.
        /// </summary>
        private System.Windows.Rect workArea;
        /// <summary>
        /// Remembered sizes per mode; they stay 0 x 0 until SetExpanded records one, which makes
        /// ResolveSize fall back to its defaults.
        /// </summary>
        private System.Windows.Size basicSize;
        private System.Windows.Size canvasSize;

        internal PlateWindowLayout(Window window)
        {
            this.window = window;
            // Manual placement so the Left and Top written by Apply are honored.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.SourceInitialized += delegate
            {
                // The HwndSource exists only after SourceInitialized, so the message hook and the
                // first centered placement, measured on the owner's monitor, happen here.
                source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                source.AddHook(WindowMessage);
                Apply(true, true);
            };
            window.LocationChanged += delegate
            {
                // Refits only when the new position lies in a different work area; moves made by
                // Apply itself are skipped through the applying flag.
                if (!applying && source != null && CurrentWorkArea(false) != workArea)
                {
                    QueueFit();
                }
            };
            window.Closed += delegate
            {
                closed = true;
                if (source != null)
                {
                    source.RemoveHook(WindowMessage);
                }
            };
        }

        /// <summary>
        /// Picks the saved size if it is positive and finite, else a per-mode fallback, raises it
        /// to the mode minimum, then caps it at the available size minus 32 (never below 1).
        /// Example, compact with nothing saved on 1920 x 1040: width 390, height 720. Expanded with
        /// 1360 x 900 saved on 1000 x 600: capped to 968 x 568, so the cap wins over the minimum.
        /// </summary>
        internal static System.Windows.Size ResolveSize(System.Windows.Size available, bool expanded, System.Windows.Size saved)
        {
            double fallbackWidth = expanded ? 1360 : 390;
            double fallbackHeight = expanded ? 900 : 720;
            double width = Valid(saved.Width) ? saved.Width : fallbackWidth;
            double height = Valid(saved.Height) ? saved.Height : fallbackHeight;
            double minimumWidth = expanded ? 820 : 360;
            double minimumHeight = expanded ? 440 : 400;
            return new System.Windows.Size(Math.Min(Math.Max(1, available.Width - 32),
                Math.Max(minimumWidth, width)),
                Math.Min(Math.Max(1, available.Height - 32), Math.Max(minimumHeight, height)));
        }

        /// <summary>
        /// Centers when asked or when the position is NaN or infinite, then clamps so the window
        /// stays inside the area. Example: area 0 to 1920, width 390, X 1800 gives min(1800, 1530)
        /// = 1530; a window wider than the area is pinned to its left edge.
        /// </summary>
        internal static System.Windows.Rect Place(System.Windows.Rect work, System.Windows.Size size, System.Windows.Point position, bool center)
        {
            double left = center || !ValidCoordinate(position.X)
                ? work.Left + (work.Width - size.Width) / 2
                : position.X;
            double top = center || !ValidCoordinate(position.Y)
                ? work.Top + (work.Height - size.Height) / 2
                : position.Y;
            return new System.Windows.Rect(new System.Windows.Point(
                Math.Max(work.Left, Math.Min(left, work.Right - size.Width)),
                Math.Max(work.Top, Math.Min(top, work.Bottom - size.Height))), size);
        }

        /// <summary>
        /// Before switching modes on a live window, remembers the size of the mode being left,
        /// taken from RestoreBounds when maximized or minimized. Before the handle exists it only
        /// records the mode and places the window centered.
        /// </summary>
        internal void SetExpanded(bool value)
        {
            bool changed = expanded != value;
            if (changed && source != null)
            {
                Rect restore = window.WindowState == WindowState.Normal
                    ? new Rect(window.Left, window.Top, window.Width, window.Height)
                    : window.RestoreBounds;
                if (expanded)
                {
                    canvasSize = restore.Size;
                }
                else
                {
                    basicSize = restore.Size;
                }
            }

            expanded = value;
            if (source == null || changed)
            {
                Apply(source == null, false);
            }
        }

        /// <summary>
        /// Measures the work area of the window's monitor, or of the owner's when owner is true and
        /// an owner exists, in device pixels and converts it to WPF units with TransformFromDevice.
        /// It falls back to the primary work area until a composition target is available.
        /// </summary>
        private System.Windows.Rect CurrentWorkArea(bool owner)
        {
            if (source == null || source.CompositionTarget == null)
            {
                return SystemParameters.WorkArea;
            }

            var helper = new WindowInteropHelper(window);
            System.Drawing.Rectangle screen = System.Windows.Forms.Screen.FromHandle(
                owner && helper.Owner != IntPtr.Zero ? helper.Owner : helper.Handle)
                .WorkingArea;
            Matrix transform = source.CompositionTarget.TransformFromDevice;
            return new System.Windows.Rect(
                transform.Transform(new System.Windows.Point(screen.Left, screen.Top)),
                transform.Transform(new System.Windows.Point(screen.Right, screen.Bottom)));
        }

        /// <summary>
        /// Central placement step. It recomputes the work area and minimum sizes, which are capped
        /// so they never exceed the area minus 32. It then resolves a size and position and writes
        /// them. With keepSize, used by queued refits, the current size and position are kept and
        /// only clamped into the new area, and a maximized or minimized window is left as is.
        /// </summary>
        private void Apply(bool center, bool owner, bool keepSize = false)
        {
            if (applying || closed)
            {
                return;
            }

            applying = true;
            try
            {
                workArea = CurrentWorkArea(owner);
                window.MinWidth = Math.Min(expanded ? 820 : 360, Math.Max(1, workArea.Width - 32));
                window.MinHeight = Math.Min(expanded ? 440 : 400, Math.Max(1, workArea.Height - 32));
                if (keepSize && window.WindowState != WindowState.Normal)
                {
                    return;
                }

                System.Windows.Size current = keepSize
                    ? new System.Windows.Size(window.Width, window.Height)
                    : expanded ? canvasSize : basicSize;
                System.Windows.Size size = ResolveSize(workArea.Size, expanded, current);
                System.Windows.Rect position = Place(workArea, size,
                    new System.Windows.Point(window.Left, window.Top), center);
                // Size and position apply to the restored window, so any other state is reset to
                // Normal first.
                if (window.WindowState != WindowState.Normal)
                {
                    window.WindowState = WindowState.Normal;
                }

                window.Width = position.Width;
                window.Height = position.Height;
                window.Left = position.Left;
                window.Top = position.Top;
            }
            finally
            {
                applying = false;
            }
        }

        /// <summary>
        /// Three window messages trigger a queued refit; handled is never set, so default
        /// processing still runs.
        /// </summary>
        private IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam,
            ref bool handled)
        {
            if (message == 0x007E || message == 0x001A || message == 0x02E0)
            {
                QueueFit();
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Defers the refit to Background priority so it runs after the pending message handling,
        /// keeping the current size.
        /// </summary>
        private void QueueFit()
        {
            if (queued || closed)
            {
                return;
            }

            queued = true;
            window.Dispatcher.BeginInvoke(new Action(delegate
            {
                queued = false;
                Apply(false, false, true);
            }), DispatcherPriority.Background);
        }

        private static bool Valid(double value)
        {
            return value > 0 && ValidCoordinate(value);
        }

        private static bool ValidCoordinate(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    public sealed class PlateWorkbenchWindow : Window
    {
        [DllImport("user32.dll")]
        private static extern bool EnableWindow(IntPtr handle, bool enabled);

        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr handle);

        private readonly PlateWorkspaceSession controller;
        private readonly PlateWindowLayout layout;
        private IntPtr disabledOwner;
        /// <summary>
        /// Replaced on every Initialize attempt, so WebView2 event handlers compare against the
        /// instance they were attached to.
        /// </summary>
        private WebView2 web = new WebView2();
        private readonly bool preview;
        /// <summary>
        /// commandBusy allows one page command at a time; closeRequested records a Close that was
        /// cancelled while work was running.
        /// </summary>
        private bool ready, commandBusy, closed, closeRequested, initializing;
        /// <summary>
        /// While the page is ready, republishes state every 1.25 s.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1250)
        };
        private readonly JavaScriptSerializer json = new JavaScriptSerializer
        {
            MaxJsonLength = 64 * 1024 * 1024
        };
        private readonly PlateStateTransport transport = new PlateStateTransport();
        private static readonly string startupDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CdrSpotOutline", "PlateWorkbench");
        /// <summary>
        /// Process id plus the process start time in UTC ticks, unique per run even if an id is
        /// reused; PruneProfiles parses this "id-ticks" folder name format.
        /// </summary>
        private static readonly string session =
            System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)
            + "-" + System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime()
                .Ticks.ToString(CultureInfo.InvariantCulture);
        private string startupProfile = "";
        private string startupRuntime = "";

        public PlateWorkbenchWindow(object application, bool previewMode = false)
        {
            preview = previewMode;
            controller = new PlateWorkspaceSession(application);
            controller.WorkbenchChanged = delegate { Publish(); };
            controller.WorkbenchProgressChanged = delegate { PublishProgress(); };
            // Lets the controller yield: a nested dispatcher frame runs until a queued Background
            // item ends it, so pending UI work drains first.
            controller.Pump = delegate
            {
                var frame = new DispatcherFrame();
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                {
                    frame.Continue = false;
                }));
                Dispatcher.PushFrame(frame);
            };
            // Disables the owner window during work and re-enables only an owner this window
            // disabled itself; an owner already disabled is left untouched.
            controller.HostEnabled = delegate(bool enabled)
            {
                if (enabled)
                {
                    if (disabledOwner != IntPtr.Zero)
                    {
                        EnableWindow(disabledOwner, true);
                    }

                    disabledOwner = IntPtr.Zero;
                    return;
                }

                IntPtr owner = new WindowInteropHelper(this).Owner;
                if (owner != IntPtr.Zero && IsWindowEnabled(owner))
                {
                    disabledOwner = owner;
                    EnableWindow(owner, false);
                }
            };
            Title = "分版 " + typeof(PlateWorkbenchWindow).Assembly.GetName().Version
                .ToString(3);
            Icon = Visuals.PlateImage();
            layout = new PlateWindowLayout(this);
            // Runs before the handle exists, so the window starts compact and centered on the
            // primary work area, then is re-centered on the owner's monitor in SourceInitialized.
            SizeWorkspace(false);
            ShowInTaskbar = preview;
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 247, 250));
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI");
            AutomationProperties.SetAutomationId(this, "PlateWorkbenchWindow");
            Content = new TextBlock
            {
                Text = "正在打开分版工作台…",
                Margin = new Thickness(32),
                FontSize = 16
            };
            Loaded += async delegate { await Initialize(); };
            // Skips polling while a command runs; Execute publishes itself when it finishes.
            timer.Tick += delegate { if (!commandBusy && !preview) Publish(); };
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args)
            {
                // Cancels the running work and refuses this close; Execute's finally calls Close
                // again once the command is done.
                if (controller.WorkbenchRunning || commandBusy)
                {
                    closeRequested = true;
                    controller.WorkbenchCancel();
                    args.Cancel = true;
                }
            };
            Closed += delegate
            {
                closed = true;
                timer.Stop();
                // Re-enables the owner and detaches the callbacks before disposing, so no publish
                // reaches a disposed control.
                controller.HostEnabled(true);
                controller.WorkbenchChanged = null;
                controller.WorkbenchProgressChanged = null;
                controller.Dispose();
                web.Dispose();
            };
        }

        private void SizeWorkspace(bool expanded)
        {
            layout.SetExpanded(expanded);
        }

        /// <summary>
        /// Guards against overlapping or repeated starts, for example from the retry button. The
        /// stage text names the current step for the failure report and log.
        /// </summary>
        private async Task Initialize()
        {
            if (initializing || ready || closed)
            {
                return;
            }

            initializing = true;
            string stage = "检查工作台资源";
            try
            {
                timer.Stop();
                transport.Reset();
                Content = null;
                // Each attempt starts from a fresh WebView2, and the transport is reset.
                web.Dispose();
                web = new WebView2();
                string root = Path.Combine(Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location), "PlateWorkbench");
                if (!File.Exists(Path.Combine(root, "index.html")))
                {
                    throw new FileNotFoundException("分版工作台资源缺失，请运行完整安装包。");
                }

                Content = web;
                // Profile folder is unique per process run and split by mode under Sessions, where
                // PruneProfiles removes stale ones.
                startupProfile = Path.Combine(startupDirectory, "WebView", "Sessions", session,
                    preview ? "Preview" : "CorelDRAW");
                PruneProfiles();
                stage = "创建浏览器环境";
                startupRuntime = CoreWebView2Environment.GetAvailableBrowserVersionString();
                CoreWebView2Environment environment =
                    await CoreWebView2Environment.CreateAsync(userDataFolder: startupProfile);
                // The window may close during an await, so later steps are skipped after each one.
                if (closed)
                {
                    return;
                }

                startupProfile = environment.UserDataFolder;
                startupRuntime = environment.BrowserVersionString;
                stage = "创建窗口控件";
                await web.EnsureCoreWebView2Async(environment);
                if (closed)
                {
                    return;
                }

                stage = "加载工作台页面";
                WebView2 initializedWeb = web;
                CoreWebView2 core = web.CoreWebView2;
                // Page files and preview resources are served from two virtual hosts; DenyCors
                // blocks cross-origin reads between them.
                core.SetVirtualHostNameToFolderMapping("plate.cdr.local", root,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                core.SetVirtualHostNameToFolderMapping("preview.cdr.local",
                    controller.PreviewResources.DirectoryPath,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                // Only navigation within the page host is allowed; new windows are swallowed and
                // downloads cancelled.
                core.NavigationStarting += delegate(object sender,
                    CoreWebView2NavigationStartingEventArgs args)
                {
                    if (!args.Uri.StartsWith(
                        "https://plate.cdr.local/", System.StringComparison.Ordinal))
                    {
                        args.Cancel = true;
                    }
                };
                core.NewWindowRequested += delegate(object sender,
                    CoreWebView2NewWindowRequestedEventArgs args) { args.Handled = true; };
                core.DownloadStarting += delegate(object sender,
                    CoreWebView2DownloadStartingEventArgs args) { args.Cancel = true; };
                core.WebMessageReceived += Receive;
                // A browser process failure stops work and polling, then shows the failure panel
                // from a later dispatcher turn; events from a replaced control are ignored.
                core.ProcessFailed += delegate(object sender,
                    CoreWebView2ProcessFailedEventArgs args)
                {
                    if (closed || !object.ReferenceEquals(web, initializedWeb))
                    {
                        return;
                    }

                    controller.WorkbenchCancel();
                    ready = false;
                    timer.Stop();
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        ShowStartupFailure(new InvalidOperationException(
                            "浏览器进程已退出：" + args.ProcessFailedKind), "恢复工作台");
                    }));
                };
                core.NavigationCompleted += delegate(object sender,
                    CoreWebView2NavigationCompletedEventArgs args)
                {
                    if (closed || !object.ReferenceEquals(web, initializedWeb))
                    {
                        return;
                    }

                    // The transport is reset again so the new page gets a full state, then polling
                    // starts.
                    if (args.IsSuccess)
                    {
                        transport.Reset();
                        ready = true;
                        TraceStartup("就绪");
                        Publish();
                        timer.Start();
                    }
                    else
                    {
                        ShowStartupFailure(new InvalidOperationException(
                            "工作台页面加载失败：" + args.WebErrorStatus), "加载工作台页面");
                    }
                };
                core.Navigate("https://plate.cdr.local/index.html" + (preview ? "?preview=1" : ""));
            }
            catch (Exception ex)
            {
                if (!closed)
                {
                    ShowStartupFailure(ex, stage);
                }
            }
            finally
            {
                initializing = false;
            }
        }

        private void ShowStartupFailure(Exception ex, string stage)
        {
            // The hint depends on the error: a missing runtime, one specific HResult, or a generic
            // retry message.
            ready = false;
            timer.Stop();
            TraceStartup(stage, ex);
            string next = ex is WebView2RuntimeNotFoundException
                ? "请安装 Microsoft Edge WebView2 Runtime 后重新打开。"
                : ex.HResult == unchecked((int)0x8007139F)
                    ? "浏览器环境发生冲突，请点击重新打开以创建独立环境。"
                    : "请点击重新打开；若仍失败，可查看启动记录。";
            var panel = new StackPanel { Margin = new Thickness(32) };
            AutomationProperties.SetAutomationId(panel, "PlateWorkbenchStartupError");
            panel.Children.Add(new TextBlock
            {
                Text = "分版工作台启动失败",
                FontSize = 20,
                FontWeight = FontWeights.SemiBold
            });
            panel.Children.Add(new TextBlock
            {
                Text = stage + "（0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)
                    + "）\n" + ex.Message + "\n" + next,
                Margin = new Thickness(0, 16, 0, 16),
                TextWrapping = TextWrapping.Wrap
            });
            var retry = new Button
            {
                Content = "重新打开",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(16, 8, 16, 8)
            };
            AutomationProperties.SetAutomationId(retry, "PlateWorkbenchRetry");
            // The button disables itself so one click starts exactly one new attempt.
            retry.Click += async delegate { retry.IsEnabled = false; await Initialize(); };
            panel.Children.Add(retry);
            panel.Children.Add(new TextBlock
            {
                Text = "启动记录：" + Path.Combine(startupDirectory, "startup.log"),
                Margin = new Thickness(0, 16, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            Content = panel;
        }

        /// <summary>
        /// Appends one line per event with local sortable time, process, version, mode, stage,
        /// runtime, profile and the profile override environment variable, followed by any
        /// exception text. Every failure is swallowed so logging cannot break startup.
        /// </summary>
        private void TraceStartup(string stage, Exception error = null)
        {
            try
            {
                Directory.CreateDirectory(startupDirectory);
                File.AppendAllText(Path.Combine(startupDirectory, "startup.log"),
                    DateTime.Now.ToString("s", CultureInfo.InvariantCulture)
                    + " pid=" + Process.GetCurrentProcess().Id
                    + " host=" + Process.GetCurrentProcess().ProcessName
                    + " version=" + GetType().Assembly.GetName().Version
                    + " preview=" + preview + " stage=" + stage
                    + " runtime=" + startupRuntime + " profile=" + startupProfile
                    + " profileOverride=" + Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER")
                    + Environment.NewLine + (error == null ? "" : error + Environment.NewLine));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes session profiles only when the name parses as "id-ticks" with a positive id, it
        /// is not this run's, it is not a reparse point, its last write is over 7 days old, and no
        /// live process has that id. A running process with that id, even an unrelated one, keeps
        /// the folder.
        /// </summary>
        private static void PruneProfiles()
        {
            try
            {
                string root = Path.Combine(startupDirectory, "WebView", "Sessions");
                if (!Directory.Exists(root))
                {
                    return;
                }

                foreach (string path in Directory.GetDirectories(root))
                {
                    string name = Path.GetFileName(path);
                    string[] parts = name.Split('-');
                    int owner;
                    long started;
                    if (name == session || parts.Length != 2 || !int.TryParse(parts[0], out owner)
                        || owner <= 0 || !long.TryParse(parts[1], out started)
                        || (File.GetAttributes(path) & FileAttributes.ReparsePoint)
                            != 0
                        || Directory.GetLastWriteTimeUtc(path) > DateTime.UtcNow.AddDays(-7))
                    {
                        continue;
                    }

                    try
                    {
                        // GetProcessById throws ArgumentException when no process has the id; that
                        // case falls through to deletion.
                        using (Process existing = Process.GetProcessById(owner))
                        {
                            if (!existing.HasExited)
                            {
                                continue;
                            }
                        }
                    }
                    catch (ArgumentException)
                    {
                    }

                    try
                    {
                        // Folders still in use or denied are skipped and retried on a later start.
                        Directory.Delete(path, true);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends the controller's full state through the transport, which decides what is posted. A
        /// failure is reported to the page as an error message without an id.
        /// </summary>
        private void Publish()
        {
            if (!ready || closed || preview)
            {
                return;
            }

            try
            {
                Dictionary<string, object> state = controller.WorkbenchState();
                transport.Publish(state, delegate(string message)
                {
                    web.CoreWebView2.PostWebMessageAsJson(message);
                });
            }
            catch (Exception ex)
            {
                web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object>
                {
                    { "type", "error" },
                    { "message", ex.Message }
                }));
            }
        }

        /// <summary>
        /// During generation, sends a busy snapshot with progress and status that turns off
        /// generate and undo on the page.
        /// </summary>
        private void PublishProgress()
        {
            if (!ready || closed || preview)
            {
                return;
            }

            PlateGenerationState state = controller.Generation;
            try
            {
                transport.Publish(new Dictionary<string, object>
                {
                    { "busy", true },
                    { "progress", state.Progress },
                    { "status", state.Message },
                    { "error", false },
                    { "canGenerate", false },
                    { "canUndo", false }
                }, delegate(string message)
                {
                    web.CoreWebView2.PostWebMessageAsJson(message);
                });
            }
            catch (Exception ex)
            {
                TraceStartup("发送进度", ex);
            }
        }

        /// <summary>
        /// Accepts messages only from the page host and at most 8 * 1024 characters of JSON. A
        /// missing id or command raises an error that is returned with whatever id was read,
        /// possibly empty.
        /// </summary>
        private void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (closed || !args.Source.StartsWith(
                "https://plate.cdr.local/", System.StringComparison.Ordinal))
            {
                return;
            }

            string id = "";
            string command;
            Dictionary<string, object> values;
            try
            {
                string request = args.WebMessageAsJson;
                if (request.Length > 8 * 1024)
                {
                    throw new ArgumentException("工作台请求超出大小限制。");
                }

                var message = json.Deserialize<Dictionary<string, object>>(request);
                id = Convert.ToString(message["id"]);
                command = Convert.ToString(message["command"]);
                // Preview mode only resizes for canvas requests and ignores every other command.
                if (preview)
                {
                    if (command == "canvas")
                    {
                        SizeWorkspace(Convert.ToBoolean(
                            ((Dictionary<string, object>)message["args"])["expanded"]));
                    }
                    return;
                }
                // Cancel skips the busy check, so it reaches a command that is still running.
                if (command == "cancel")
                {
                    controller.WorkbenchCancel();
                    return;
                }

                if (commandBusy)
                {
                    throw new InvalidOperationException("当前操作仍在进行，请稍候。");
                }

                // A missing args entry becomes an empty dictionary; args that are not an object
                // are rejected.
                values = message.ContainsKey("args")
                    ? message["args"] as Dictionary<string, object>
                    : new Dictionary<string, object>();
                if (values == null)
                {
                    throw new ArgumentException("工作台参数无效。");
                }

                // Marks busy before deferring, so a second command arriving before Execute runs is
                // rejected.
                commandBusy = true;
                Dispatcher.BeginInvoke(new Action(delegate { Execute(id, command, values); }),
                    DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                web.CoreWebView2.PostWebMessageAsJson(json.Serialize(
                    new Dictionary<string, object>
                    {
                        { "type", "error" },
                        { "id", id },
                        { "message", ex.Message }
                    }));
            }
        }

        /// <summary>
        /// Runs one page command, resizes the window when the command can change the canvas mode,
        /// and replies with a complete message. For generate the outcome comes from the generation
        /// state, and the write mode is included only on success. Any failure is replied as an
        /// error with the same id.
        /// </summary>
        private void Execute(string id, string command,
            Dictionary<string, object> values)
        {
            try
            {
                if (closed || closeRequested)
                {
                    return;
                }

                controller.WorkbenchCommand(command, values);
                if (command == "canvas" || command == "alignment" || command == "view")
                {
                    SizeWorkspace(controller.WorkbenchCanvas);
                }

                Publish();
                string result = command == "generate"
                    ? controller.Generation.Outcome.ToString().ToLowerInvariant() : "succeeded";
                web.CoreWebView2.PostWebMessageAsJson(json.Serialize(
                    new Dictionary<string, object>
                    {
                        { "type", "complete" },
                        { "id", id },
                        { "outcome", result },
                        { "write",
                            command == "generate" && controller.Generation.IsSuccess
                            ? controller.WorkbenchWriteMode : null }
                    }));
            }
            catch (Exception ex)
            {
                if (!closed && web.CoreWebView2 != null)
                {
                    web.CoreWebView2.PostWebMessageAsJson(json.Serialize(
                        new Dictionary<string, object>
                        {
                            { "type", "error" },
                            { "id", id },
                            { "message", ex.Message }
                        }));
                }
            }
            finally
            {
                // Busy is cleared in every case; then either the deferred Close is repeated or the
                // state is published once more.
                commandBusy = false;
                if (closeRequested)
                {
                    Dispatcher.BeginInvoke(new Action(Close));
                }
                else
                {
                    Publish();
                }
            }
        }
    }
}
