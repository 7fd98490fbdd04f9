/*
 * Hosts a local web page in a WebView2 control inside a WPF tool window and relays the page's
 * requests to another process over a named pipe. Panel creates the browser once, registers the
 * window handle through CallHost, and then navigates to pages served from the "panel" folder under
 * a virtual host name. Page messages for resize and PNG saving are handled locally, and all others
 * are forwarded unchanged to the pipe, with the reply line posted back. PanelWindow hides instead
 * of closing unless it is ending, reacts to two custom window messages, and polls a parent process
 * id. Entry runs the application with one PanelWindow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Rensarel.ParametricDieline;

namespace Rensarel.Cdr
{
    /// <summary>
    /// Browser panel whose pipe connection, reader and writer are shared by every CallHost and live
    /// until an error or Release.
    /// </summary>
    public class Panel : UserControl
    {
        readonly WebView2 web;
        readonly CorelHost host;
        readonly TextBlock message;
        readonly Button retry;
        readonly string root;
        NamedPipeClientStream connection;
        StreamReader reader;
        StreamWriter writer;
        /// <summary>
        /// Set while Initialize runs, so a Loaded event and a retry click cannot start it twice.
        /// </summary>
        bool initializing;
        /// <summary>
        /// Mirrors the result of the latest navigation, so it turns false again if a reload fails.
        /// </summary>
        bool ready;
        readonly Stopwatch startup = Stopwatch.StartNew();
        /// <summary>
        /// Lets only one pipe request be outstanding at a time; CanHide reads its count to see
        /// whether a request is in flight.
        /// </summary>
        readonly SemaphoreSlim requests = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The app argument is cast with "as", so any value that is not a VGCore Application
        /// reaches CorelHost as null.
        /// </summary>
        public Panel(object app = null)
        {
            root = Path.GetDirectoryName(typeof(Panel).Assembly.Location);
            host = new CorelHost(app as Corel.Interop.VGCore.Application);
            var layout = new Grid { Background = new SolidColorBrush(Color.FromRgb(247, 249, 248)) };
            web = new WebView2 { Visibility = Visibility.Hidden };
            layout.Children.Add(web);
            var stack = new StackPanel { Margin = new Thickness(16), VerticalAlignment = VerticalAlignment.Center };
            message = new TextBlock { Text = "正在加载智能刀版…", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(96, 108, 117)) };
            retry = new Button { Content = "重新加载", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12, 6, 12, 6), HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
            retry.Click += async (s, e) => await Initialize();
            stack.Children.Add(message);
            stack.Children.Add(retry);
            layout.Children.Add(stack);
            Content = layout;
            // Loaded can fire again when the window is re-shown, and the ready check stops a
            // second initialization after a successful load.
            Loaded += async (s, e) => { if (!ready) await Initialize(); };
        }

        async Task Initialize()
        {
            if (initializing) return;
            initializing = true;
            retry.Visibility = Visibility.Collapsed;
            message.Text = "正在加载智能刀版…";
            try
            {
                // The environment and event handlers are set up only once; a retry after a later
                // failure repeats only registration and navigation.
                if (web.CoreWebView2 == null)
                {
                    string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rensarel", "CDR", "WebView");
                    string arguments = "";
                    // A port from 1 to 65535 turns on remote debugging and gives the process its
                    // own profile folder, e.g. 9222 yields "--remote-debugging-port=9222".
                    if (int.TryParse(Environment.GetEnvironmentVariable("RENSAREL_TEST_CDP_PORT"), out int port) && port > 0 && port < 65536)
                    {
                        arguments = "--remote-debugging-port=" + port;
                        profile = Path.Combine(profile, "test-" + Process.GetCurrentProcess().Id);
                    }
                    var environment = await CoreWebView2Environment.CreateAsync(null, profile, new CoreWebView2EnvironmentOptions(arguments, null, null, false, null));
                    await web.EnsureCoreWebView2Async(environment);
                    web.CoreWebView2.SetVirtualHostNameToFolderMapping("rensarel.local", Path.Combine(root, "panel"), CoreWebView2HostResourceAccessKind.Allow);
                    web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    web.CoreWebView2.WebMessageReceived += Received;
                    // Navigation is limited to the virtual host and about:blank, and new windows
                    // are suppressed.
                    web.CoreWebView2.NavigationStarting += (s, e) => { if (!e.Uri.StartsWith("https://rensarel.local/", StringComparison.OrdinalIgnoreCase) && e.Uri != "about:blank") e.Cancel = true; };
                    web.CoreWebView2.NewWindowRequested += (s, e) => e.Handled = true;
                    // Each download goes through a PNG save dialog, and cancelling the dialog
                    // cancels the download.
                    web.CoreWebView2.DownloadStarting += (s, e) =>
                    {
                        var save = new SaveFileDialog { Filter = "PNG 图像|*.png", FileName = Path.GetFileName(e.ResultFilePath), DefaultExt = ".png" };
                        if (save.ShowDialog(Window.GetWindow(this)) == true) { e.ResultFilePath = save.FileName; e.Handled = true; }
                        else e.Cancel = true;
                    };
                    web.CoreWebView2.NavigationCompleted += (s, e) =>
                    {
                        ready = e.IsSuccess;
                        web.Visibility = ready ? Visibility.Visible : Visibility.Hidden;
                        message.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
                        if (!ready) { message.Text = "页面加载失败，请重试。"; retry.Visibility = Visibility.Visible; }
                        else Trace("ready " + startup.ElapsedMilliseconds + " ms");
                    };
                }
                // Needs the panel to sit in a window; the handle is sent as a 64-bit number in a
                // request with id 0, and any non-null "error" in the reply aborts before the page
                // is loaded.
                IntPtr hwnd = new WindowInteropHelper(Window.GetWindow(this)).Handle;
                var response = await CallHost(host.Json.Serialize(new { id = 0, method = "registerPanel", args = new object[] { hwnd.ToInt64() }, geometry = (object)null }));
                var reply = CorelHost.Obj(host.Json.DeserializeObject(response));
                if (reply["error"] != null) throw new InvalidOperationException(Convert.ToString(reply["error"]));
                // Navigation comes last, so the NavigationCompleted handler shows the browser only
                // after registration succeeded.
                web.Source = new Uri("https://rensarel.local/client/index.html");
            }
            catch (Exception ex)
            {
                // Any failure, including a missing pipe variable, hides the browser and offers the
                // retry button.
                web.Visibility = Visibility.Hidden;
                message.Visibility = Visibility.Visible;
                message.Text = "面板启动失败：" + ex.Message + "\n请确认已安装 Microsoft Edge WebView2 Runtime。";
                retry.Visibility = Visibility.Visible;
                Trace(ex.ToString());
            }
            finally { initializing = false; }
        }

        /// <summary>
        /// Line protocol: one request line out, one reply line back. Blocking pipe IO runs on the
        /// thread pool under the semaphore; the connection opens lazily with a 5 second timeout and
        /// is reused, while any exception disposes it and clears all three fields so the next call
        /// reconnects.
        /// </summary>
        async Task<string> CallHost(string requestText)
        {
            string pipe = Environment.GetEnvironmentVariable("RENSAREL_PARAMETRIC_PIPE");
            if (string.IsNullOrEmpty(pipe)) throw new InvalidOperationException("请从 CDR 的包装工具栏打开智能刀版。");
            await requests.WaitAsync();
            try
            {
                return await Task.Run(() =>
                {
                    try
                    {
                        if (connection == null)
                        {
                            connection = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.None);
                            connection.Connect(5000);
                            // Reader and writer leave the stream open, so disposing the connection
                            // alone closes the pipe; the writer sends UTF-8 without a BOM and
                            // flushes each line.
                            reader = new StreamReader(connection, Encoding.UTF8, true, 4096, true);
                            writer = new StreamWriter(connection, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
                        }
                        writer.WriteLine(requestText);
                        string text = reader.ReadLine();
                        // A null line means the other end closed the pipe.
                        if (text == null) throw new IOException("CDR 会话已结束，请重新打开智能刀版。");
                        return text;
                    }
                    catch
                    {
                        connection?.Dispose();
                        connection = null;
                        reader = null;
                        writer = null;
                        throw;
                    }
                });
            }
            finally { requests.Release(); }
        }

        /// <summary>
        /// Handles page messages shaped as {id, method, args} and answers local methods and
        /// failures with {id, result, error}; messages from any other origin are ignored.
        /// </summary>
        async void Received(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!e.Source.StartsWith("https://rensarel.local/", StringComparison.OrdinalIgnoreCase)) return;
            // If parsing fails before the id is read, the error reply carries id 0.
            int id = 0; object result = null; string error = null;
            try
            {
                var request = CorelHost.Obj(host.Json.DeserializeObject(e.WebMessageAsJson));
                id = Convert.ToInt32(request["id"]);
                string method = Convert.ToString(request["method"]);
                var args = CorelHost.Arr(request["args"]);
                // The cast throws when the panel is hosted outside a PanelWindow, and the reply
                // then carries that error.
                if (method == "resize")
                {
                    ((PanelWindow)Window.GetWindow(this)).ResizePanel(CorelHost.N(args[0]), CorelHost.N(args[1]));
                    result = "OK";
                }
                else if (method == "savePng")
                {
                    string data = Convert.ToString(args[0]);
                    // The prefix is 22 characters long, so Substring(22) leaves just the base64
                    // payload.
                    if (!data.StartsWith("data:image/png;base64,")) throw new ArgumentException("PNG 数据无效");
                    var save = new SaveFileDialog { Filter = "PNG 图像|*.png", DefaultExt = ".png", FileName = Path.GetFileName(Convert.ToString(args[1])) };
                    if (save.ShowDialog(Window.GetWindow(this)) == true)
                    {
                        File.WriteAllBytes(save.FileName, Convert.FromBase64String(data.Substring(22)));
                        result = save.FileName;
                    }
                    else result = "";
                }
                else
                {
                    var bridge = web.CoreWebView2;
                    // The host's reply line is posted unchanged with no id/result/error wrapping,
                    // while a pipe failure falls to the catch and gets a wrapped error reply.
                    string text = await CallHost(e.WebMessageAsJson);
                    bridge.PostWebMessageAsJson(text);
                    return;
                }
            }
            catch (Exception ex) { error = ex.Message; Trace(ex.ToString()); }
            web.CoreWebView2.PostWebMessageAsJson(host.Json.Serialize(new { id, result, error }));
        }

        /// <summary>
        /// Returns false while a pipe request is in flight, true when no page is loaded or the
        /// script fails, and otherwise whether the page's canHide returned true (ExecuteScriptAsync
        /// yields JSON, so "true" or "false").
        /// </summary>
        public async Task<bool> CanHide()
        {
            if (requests.CurrentCount == 0) return false;
            if (!ready) return true;
            try
            {
                string answer = await web.ExecuteScriptAsync("Boolean(window.PinbanSuite && window.PinbanSuite.canHide())");
                return answer == "true";
            }
            catch { return true; }
        }

        /// <summary>
        /// Passes the changed flag to the page's resume; being async void, it logs errors instead
        /// of throwing them.
        /// </summary>
        public async void Resume(bool changed)
        {
            if (!ready) return;
            try { await web.ExecuteScriptAsync("window.PinbanSuite && window.PinbanSuite.resume(" + (changed ? "true" : "false") + ")"); }
            catch (Exception ex) { Trace(ex.ToString()); }
        }

        /// <summary>
        /// Called from the window's Closed handler.
        /// </summary>
        public void Release()
        {
            connection?.Dispose();
            web.Dispose();
        }

        /// <summary>
        /// Appends a line stamped in sortable "s" format to panel.log and swallows all errors, so
        /// logging never breaks its caller.
        /// </summary>
        static void Trace(string text)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rensarel", "CDR");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "panel.log"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
            }
            catch { }
        }
    }

    /// <summary>
    /// Tool window that hides on close unless ending is set; hiding stops overlapping CanHide
    /// checks.
    /// </summary>
    public class PanelWindow : Window
    {
        readonly Panel panel;
        readonly System.Windows.Threading.DispatcherTimer ownerTimer;
        bool ending;
        bool hiding;

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        static extern bool IsWindow(IntPtr hwnd);

        public PanelWindow(object app = null)
        {
            Title = "智能刀版";
            Width = 378;
            // With a 1000 px work area the height is 920.
            Height = Math.Min(920, SystemParameters.WorkArea.Height - 32);
            MinWidth = 360;
            // Keeps the minimum no larger than the start height, e.g. a 432 px work area gives a
            // height of 400 and a minimum of 400.
            MinHeight = Math.Min(500, Height);
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.ToolWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(247, 249, 248));
            FontFamily = new FontFamily("Microsoft YaHei UI");
            Content = panel = new Panel(app);
            // The owner handle is used only when it parses, is non-zero and still names a window;
            // otherwise the window centers on screen.
            if (long.TryParse(Environment.GetEnvironmentVariable("RENSAREL_PARAMETRIC_OWNER"), out long ownerValue) && ownerValue != 0 && IsWindow(new IntPtr(ownerValue)))
                new WindowInteropHelper(this).Owner = new IntPtr(ownerValue);
            else
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The message hook can be added only once the HWND exists.
            SourceInitialized += (s, e) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(Messages);
            Closing += async (s, e) =>
            {
                if (ending) return;
                // Cancel must be set before the first await, because the close decision is taken
                // when the handler returns; a real close passes only when End has set ending.
                e.Cancel = true;
                if (hiding) return;
                hiding = true;
                try
                {
                    if (await panel.CanHide()) Hide();
                    else Title = "智能刀版 · 正在处理，请稍候";
                }
                finally { hiding = false; }
            };
            ownerTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            Closed += (s, e) => { ownerTimer.Stop(); panel.Release(); };
            ownerTimer.Tick += (s, e) =>
            {
                // Without a parsable parent id the tick does nothing; GetProcessById throws
                // ArgumentException for an unknown id, which also ends the window.
                if (!int.TryParse(Environment.GetEnvironmentVariable("RENSAREL_PARAMETRIC_PARENT"), out int id)) return;
                try { using (var owner = Process.GetProcessById(id)) if (owner.HasExited) End(); }
                catch (ArgumentException) { End(); }
            };
            ownerTimer.Start();
        }

        /// <summary>
        /// 0x802A shows, restores and activates the window, resets the busy title, and resumes the
        /// page only if it was hidden, with a non-zero wparam as the changed flag; 0x802B ends the
        /// window.
        /// </summary>
        IntPtr Messages(IntPtr hwnd, int message, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (message == 0x802A)
            {
                bool wasHidden = !IsVisible;
                Show();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                Title = "智能刀版";
                if (wasHidden) panel.Resume(wparam != IntPtr.Zero);
                handled = true;
            }
            else if (message == 0x802B)
            {
                End();
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Setting ending first lets the Closing handler allow the close.
        /// </summary>
        void End()
        {
            ending = true;
            Close();
        }

        /// <summary>
        /// Adds 18 and 40 to the requested size and clamps to the minimum and the work area, then
        /// keeps the window on screen; e.g. 400×700 on a 1920×1040 area at 0,0 gives 418×740 with
        /// Left clamped between 0 and 1502.
        /// </summary>
        public void ResizePanel(double width, double height)
        {
            var area = SystemParameters.WorkArea;
            Width = Math.Max(MinWidth, Math.Min(width + 18, area.Width - 24));
            Height = Math.Max(MinHeight, Math.Min(height + 40, area.Height - 24));
            Left = Math.Max(area.Left, Math.Min(Left, area.Right - Width));
            Top = Math.Max(area.Top, Math.Min(Top, area.Bottom - Height));
        }
    }

    public static class Entry
    {
        [STAThread]
        public static void Main()
        {
            // Installed, the exe sits in the add-in's ParametricDieline folder and CdrSpotOutline.dll one
            // folder above it, where an assembly not found beside the exe is looked for.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => { string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", new System.Reflection.AssemblyName(e.Name).Name + ".dll"); return File.Exists(file) ? System.Reflection.Assembly.LoadFrom(file) : null; };
            // No app is passed, so the panel's CorelHost receives null.
            new Application().Run(new PanelWindow());
        }
    }
}
