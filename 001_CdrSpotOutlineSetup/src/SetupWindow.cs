/*
 * Builds a borderless installer window for the add-on. The user picks a detected installation or
 * types a directory, then installs into, or uninstalls from, "Programs64\Addons\CdrSpotOutline"
 * under that root. The path box holds the target; each edit runs RefreshTarget, which reselects
 * the matching entry in versions. Run checks the directory and, when installing the main tool,
 * polls until every running instance of the host exits, with cancelWait as the signal that cancels
 * the wait. RunCore then deploys on a worker thread and reports progress back to the UI thread.
 * The busy flag, set through SetBusy, blocks any second operation and also blocks closing the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CdrSpotOutlineSetup
{
    public sealed class SetupWindow : Form
    {
        /// <summary>
        /// Lists the detected installations. Choosing an entry copies its root into path.
        /// </summary>
        readonly SetupSelect versions = new SetupSelect
        {
            Dock = DockStyle.Fill,
            AccessibleName = "CorelDRAW 版本",
            Margin = Padding.Empty
        };
        /// <summary>
        /// Holds the target directory. Each text change runs RefreshTarget, which selects the entry
        /// whose root matches, or no entry for a custom directory.
        /// </summary>
        readonly TextBox path = new TextBox { Dock = DockStyle.Fill };
        readonly RichTextBox status = new RichTextBox
        {
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            DetectUrls = false,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            BackColor = InstallerVisuals.Surface,
            ForeColor = InstallerVisuals.Muted,
            Margin = Padding.Empty,
            Dock = DockStyle.Fill,
            AccessibleName = "安装状态与处理说明"
        };
        readonly SetupButton closeCdr = new SetupButton
        {
            Text = "结束 CDR 进程…",
            Width = 136,
            Height = 34,
            AccessibleName = "强制结束所有 CDR 进程"
        };
        readonly SetupButton install = new SetupButton
        {
            Text = "安装 / 更新",
            Width = 144,
            Height = 38,
            Primary = true,
            AccessibleName = "安装或更新插件"
        };
        readonly SetupButton uninstall = new SetupButton { Text = "卸载插件", Width = 96, Height = 38, AccessibleName = "卸载插件" };
        readonly SetupButton browse = new SetupButton
        {
            Text = "浏览…",
            Dock = DockStyle.Fill,
            AccessibleName = "浏览 CorelDRAW 安装目录"
        };
        readonly Label runtimeStatus = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(550, 0)
        };
        readonly LinkLabel runtimeDownload = new LinkLabel
        {
            Text = "微软官方下载",
            AutoSize = true,
            LinkColor = InstallerVisuals.Accent,
            ActiveLinkColor = InstallerVisuals.Accent,
            VisitedLinkColor = InstallerVisuals.Accent,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = Padding.Empty,
            AccessibleName = "微软官网下载 WebView2 运行环境"
        };
        /// <summary>
        /// Runs from 0 to 100. Reported percentages are clamped into that range before they are
        /// shown.
        /// </summary>
        readonly ProgressBar progress = new SetupProgress
        {
            Dock = DockStyle.Fill,
            Height = 6,
            Minimum = 0,
            Maximum = 100,
            ForeColor = InstallerVisuals.Accent,
            AccessibleName = "安装进度",
            Margin = Padding.Empty
        };
        readonly Label phase = InstallerVisuals.Label("准备安装", 10F, true, null);
        readonly Label percentage = InstallerVisuals.Label("", 9.75F, false, InstallerVisuals.Muted);
        /// <summary>
        /// Returns a description of the installed runtime. Null or empty counts as not installed.
        /// </summary>
        readonly Func<string> detectRuntime;
        /// <summary>
        /// True while RunCore or CloseCdrCore is working. While it is set, no other operation
        /// starts and the window cannot close.
        /// </summary>
        bool busy;
        /// <summary>
        /// Set while RefreshTarget changes versions.SelectedIndex, so the selection handler does
        /// not write path back and start another refresh.
        /// </summary>
        bool updatingTarget;
        /// <summary>
        /// Non-null only while Run waits for the host to exit. Completing it ends the wait.
        /// Meanwhile the install button acts as "cancel wait" and uninstall is disabled.
        /// </summary>
        TaskCompletionSource<bool> cancelWait;

        /// <summary>
        /// Uses the real detection routines. The internal constructors take replacement functions
        /// in their place.
        /// </summary>
        public SetupWindow()
            : this(WebViewRuntime.Detect)
        {
        }

        internal SetupWindow(Func<string> detectRuntime)
            : this(detectRuntime, Installer.Detect)
        {
        }

        /// <summary>
        /// Builds the header, content and footer rows, fills versions, and then wires the events.
        /// Filling and selecting versions happens before path.TextChanged is attached, so the first
        /// selection fills path without running RefreshTarget.
        /// </summary>
        internal SetupWindow(Func<string> detectRuntime, Func<List<CorelInstallation>> detectInstallations)
        {
            this.detectRuntime = detectRuntime;
            Text = (Installer.IsOcrComponent ? "OCR 与字体识别 · 安装程序 " : "包装工具 · 安装程序 ") +
                Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            ClientSize = new Size(640, 590);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            Font = InstallerVisuals.Font(9.75F);
            BackColor = Color.White;
            ForeColor = InstallerVisuals.Ink;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Padding = new Padding(1);

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 164F));
            layout.Controls.Add(InstallerVisuals.Header(
                this,
                Installer.IsOcrComponent ? "OCR 与字体识别组件" : "包装工具安装",
                "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3)), 0, 0);

            TableLayoutPanel content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(28, 18, 28, 12),
                ColumnCount = 1,
                RowCount = 9,
                Margin = Padding.Empty
            };
            // The nine heights belong to content rows 0 to 8, in the order the controls are added
            // below.
            foreach (int height in new[] { 32, 24, 42, 24, 36, 32, 36, 44, 38 })
                content.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            content.Controls.Add(InstallerVisuals.Label(
                Installer.IsOcrComponent ? "安装 OCR 与字体识别" : "安装包装工具",
                18F,
                true), 0, 0);
            content.Controls.Add(InstallerVisuals.Label(
                "CorelDRAW 2020 及以上 · 64 位",
                9.75F,
                false,
                InstallerVisuals.Muted), 0, 1);
            Label summary = InstallerVisuals.Label(
                Installer.IsOcrComponent
                    ? "PP-OCRv6 · RapidOCR · FontCLIP 字体匹配\n安装到与包装工具相同的 CorelDRAW 目录"
                    : "智能刀版 · 分版分色 · 文字工作台\n刀线专色 · 印刷角线 · 共享素材库",
                9.75F,
                false,
                InstallerVisuals.Muted);
            summary.Margin = new Padding(0, 2, 0, 0);
            content.Controls.Add(summary, 0, 2);
            Label version = InstallerVisuals.Label("安装到 CorelDRAW", 9.75F, true);
            version.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            version.Margin = new Padding(0, 0, 0, 6);
            content.Controls.Add(version, 0, 3);
            content.Controls.Add(versions, 0, 4);
            Label input = InstallerVisuals.Label("CorelDRAW 安装目录", 9.75F, false, InstallerVisuals.Muted);
            input.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            input.Margin = new Padding(0, 0, 0, 6);
            content.Controls.Add(input, 0, 5);
            TableLayoutPanel pathRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                Margin = Padding.Empty
            };
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8F));
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76F));
            pathRow.Controls.Add(new SetupField(path) { Dock = DockStyle.Fill }, 0, 0);
            pathRow.Controls.Add(browse, 2, 0);
            content.Controls.Add(pathRow, 0, 6);
            path.AccessibleName = "CorelDRAW 安装目录";
            TableLayoutPanel statusRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Margin = new Padding(0, 12, 0, 0)
            };
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            runtimeStatus.Margin = Padding.Empty;
            runtimeStatus.Dock = DockStyle.Fill;
            runtimeStatus.MaximumSize = Size.Empty;
            statusRow.Controls.Add(runtimeStatus, 0, 0);
            statusRow.Controls.Add(runtimeDownload, 1, 0);
            content.Controls.Add(statusRow, 0, 7);
            TableLayoutPanel tools = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty
            };
            tools.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tools.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            closeCdr.Anchor = AnchorStyles.Right;
            Label note = InstallerVisuals.Label("安装前，请保存文档并退出 CorelDRAW。",
                9F, false, InstallerVisuals.Muted);
            note.Anchor = AnchorStyles.Left;
            tools.Controls.Add(note, 0, 0);
            tools.Controls.Add(closeCdr, 1, 0);
            content.Controls.Add(tools, 0, 8);
            layout.Controls.Add(content, 0, 1);

            TableLayoutPanel footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = InstallerVisuals.Surface,
                Padding = new Padding(28, 16, 28, 18),
                ColumnCount = 1,
                RowCount = 5,
                Margin = Padding.Empty
            };
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 6F));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 10F));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            TableLayoutPanel progressHeader = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Margin = Padding.Empty
            };
            progressHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            progressHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            progressHeader.Controls.Add(phase, 0, 0);
            progressHeader.Controls.Add(percentage, 1, 0);
            footer.Controls.Add(progressHeader, 0, 0);
            footer.Controls.Add(progress, 0, 1);
            footer.Controls.Add(status, 0, 3);
            TableLayoutPanel actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Margin = Padding.Empty
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actions.Controls.Add(uninstall, 0, 0);
            actions.Controls.Add(install, 1, 0);
            footer.Controls.Add(actions, 0, 4);

            layout.Controls.Add(footer, 0, 2);
            Controls.Add(layout);

            if (Installer.IsOcrComponent)
            {
                uninstall.Text = "卸载组件";
                uninstall.AccessibleName = "卸载 OCR 与字体识别组件";
                install.AccessibleName = "安装或更新 OCR 与字体识别组件";
            }
            status.Text = "选择版本与目录后，点击“安装 / 更新”。";
            // Keeps the order in which the installations were detected, so the first detected one
            // becomes the default selection.
            foreach (CorelInstallation installation in detectInstallations()) versions.Items.Add(installation);
            versions.SelectedIndexChanged += delegate
            {
                // Skipped while RefreshTarget is changing the selection. Otherwise a choice sets
                // path, and its TextChanged runs RefreshTarget, which finds this same entry again.
                if (updatingTarget) return;
                CorelInstallation installation = versions.SelectedItem as CorelInstallation;
                if (installation != null) path.Text = installation.Root;
            };
            // When nothing is detected, the selection stays at -1 and path stays empty until the
            // user fills it.
            if (versions.Items.Count > 0) versions.SelectedIndex = 0;
            else status.Text = "请选择 CorelDRAW 2020 或更高版本的安装目录。";

            browse.Click += delegate
            {
                // During an exit wait, RefreshTarget ends the wait (through EndExitWait) before
                // the folder dialog opens.
                if (cancelWait != null) RefreshTarget();
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "选择 CorelDRAW 安装目录";
                    dialog.SelectedPath = path.Text;
                    if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.SelectedPath;
                }
            };
            install.Click += async delegate
            {
                // While waiting for the host to exit, this button is "cancel wait": RefreshTarget
                // ends the wait and no new run starts.
                if (cancelWait != null) { RefreshTarget(); return; }
                await Run(false);
            };
            uninstall.Click += async delegate
            {
                // Ignored while busy. Otherwise it asks for confirmation and then runs the
                // uninstall path of Run.
                if (busy) return;
                if (InstallerVisuals.Confirm(this,
                        Installer.IsOcrComponent ? "卸载 OCR 与字体识别组件？" : "卸载包装工具？",
                        Installer.IsOcrComponent
                            ? "将移除所选目录中的 OCR 引擎、模型与字体识别运行文件。包装工具、字体索引和用户缓存会保留。"
                            : "将移除所选目录中的包装工具插件。已安装的 OCR 与字体识别组件、设计文档和用户文件会保留。",
                        Installer.IsOcrComponent ? "卸载组件" : "卸载插件",
                        true))
                    await Run(true);
            };
            closeCdr.Click += async delegate
            {
                await CloseCdr();
            };
            runtimeDownload.LinkClicked += delegate
            {
                OpenRuntimeDownload();
            };
            // Detects the runtime again on each activation, so a runtime installed elsewhere shows
            // up when the user comes back.
            Activated += delegate
            {
                RefreshRuntimeStatus();
            };
            // Closing is refused only while busy. During an exit wait busy is false, so the window
            // can close, and FormClosed then completes the wait signal.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (!busy) return;
                e.Cancel = true;
                status.Text = "正在处理，请等待当前操作完成后关闭。";
            };
            FormClosed += delegate { CancelCorelWait(); };
            Paint += delegate(object s, PaintEventArgs e)
            {
                // Draws a one-pixel frame around the borderless form, inside the Padding(1) set
                // above.
                using (Pen pen = new Pen(InstallerVisuals.Line)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };
            path.TextChanged += delegate
            {
                RefreshTarget();
            };
            RefreshRuntimeStatus();
        }

        /// <summary>
        /// Setting path triggers RefreshTarget, which selects the matching entry or none. Then a
        /// normal install runs for that directory.
        /// </summary>
        internal Task StartOnlineUpdate(string requestedRoot)
        {
            path.Text = requestedRoot;
            return Run(false);
        }

        /// <summary>
        /// Builds a key for comparing paths: trims the text, makes it a full path, and strips
        /// trailing separators, so " C:\Corel\ " and "C:\Corel" give the same key. Blank input
        /// gives "". If the path is rejected, the trimmed raw text is used.
        /// </summary>
        static string TargetKey(string value)
        {
            if (String.IsNullOrWhiteSpace(value)) return "";
            try
            {
                string full = Path.GetFullPath(value.Trim());
                return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch (ArgumentException) { return value.Trim(); }
            catch (NotSupportedException) { return value.Trim(); }
            catch (System.IO.PathTooLongException) { return value.Trim(); }
        }

        /// <summary>
        /// Does nothing while busy or while already refreshing. Changing the target ends any
        /// pending exit wait. The method then reselects versions, picks the prompt, and resets the
        /// progress display to its idle state.
        /// </summary>
        void RefreshTarget()
        {
            if (busy || updatingTarget) return;
            if (cancelWait != null) EndExitWait();
            updatingTarget = true;
            try
            {
                string current = TargetKey(path.Text);
                int selected = -1;
                for (int index = 0; index < versions.Items.Count; index += 1)
                {
                    CorelInstallation installation = (CorelInstallation)versions.Items[index];
                    // Compares keys without regard to case. The first matching root wins and the
                    // loop stops there.
                    if (!String.Equals(current, TargetKey(installation.Root),
                        StringComparison.OrdinalIgnoreCase)) continue;
                    selected = index;
                    break;
                }
                // This caption shows when no entry is selected: a prompt when path is empty,
                // otherwise a note that the custom directory will be checked at install time.
                versions.EmptyCaption = current.Length == 0
                    ? "请选择版本或填写安装目录"
                    : "自定义目录 · 安装时核对版本";
                versions.SelectedIndex = selected;
                versions.Invalidate();
                phase.Text = "准备安装";
                percentage.Text = "";
                progress.Value = 0;
                progress.Invalidate();
                status.ForeColor = InstallerVisuals.Muted;
                status.Text = selected >= 0
                    ? "确认版本与目录后，点击“安装 / 更新”。"
                    : "选择 CorelDRAW 安装目录，安装前将核对该目录的版本。";
            }
            finally { updatingTarget = false; }
        }

        void RefreshRuntimeStatus()
        {
            // The OCR component needs no WebView2 runtime, so the runtime line shows a fixed note
            // and the download link is hidden.
            if (Installer.IsOcrComponent)
            {
                runtimeStatus.Text = "本地 CPU 运行 · 模型随组件安装";
                runtimeStatus.ForeColor = InstallerVisuals.Muted;
                runtimeDownload.Visible = false;
                return;
            }
            string installed = detectRuntime();
            // An empty result shows the "needs installing" text in red. Any other result shows the
            // reported runtime in the accent color.
            runtimeStatus.Text = String.IsNullOrEmpty(installed)
                ? "WebView2 待安装 · 插件面板需要此组件"
                : "WebView2 已就绪 · " + installed;
            runtimeStatus.ForeColor = String.IsNullOrEmpty(installed)
                ? Color.Firebrick
                : InstallerVisuals.Accent;
        }

        /// <summary>
        /// Opens the runtime download page through the shell and tells the user which installer to
        /// choose. If the start fails, it shows the exception message in red instead.
        /// </summary>
        void OpenRuntimeDownload()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download",
                    UseShellExecute = true
                });
                status.Text =
                    "请先安装 Microsoft Edge WebView2 Runtime。点击微软下载入口，选择 Evergreen Standalone Installer 的 x64 版本；安装完成后返回这里，再点击“安装 / 更新”。";
            }
            catch (Exception ex)
            {
                phase.Text = "打开下载页面未完成";
                status.Text = "请访问微软 WebView2 下载页面。" + ex.Message;
                status.ForeColor = Color.Firebrick;
            }
        }

        /// <summary>
        /// Passes the real confirmation dialog and the real force-close routine to CloseCdrCore.
        /// </summary>
        async Task CloseCdr()
        {
            await CloseCdrCore(
                delegate
                {
                    return InstallerVisuals.Confirm(this,
                        "强制结束所有 CDR？",
                        "将强制结束本机所有版本的 CorelDRAW（CorelDRW.exe）进程，包括后台进程。\n\n未保存的文件和修改将丢失，不会弹出 CDR 保存提示。\n\n确认强制结束所有 CDR？",
                        "强制结束",
                        true);
                },
                CorelProcessCloser.ForceCloseAll);
        }

        /// <summary>
        /// Sets busy before the confirmation, so the controls stay disabled while the dialog is
        /// open. If the user declines, the finally block still clears busy. The force-close runs on
        /// the thread pool, and the window may be disposed when the await returns. While busy is
        /// set, Run's exit-wait loop keeps polling instead of installing.
        /// </summary>
        internal async Task CloseCdrCore(Func<bool> confirm, Func<ForceCloseResult> forceClose)
        {
            if (busy) return;
            try
            {
                SetBusy(true);
                if (!confirm()) return;
                phase.Text = "正在结束 CDR 进程";
                percentage.Text = "";
                closeCdr.Text = "正在强制结束…";
                status.Text = "正在强制结束所有版本及后台 CDR 进程…";
                ForceCloseResult result = await Task.Run(forceClose);
                if (IsDisposed) return;
                status.Text = result.Message;
                // During an exit wait the phase stays "waiting", because Run's loop continues once
                // the processes are gone. Otherwise Remaining 0 with no errors counts as checked;
                // anything else asks the user to check.
                phase.Text = cancelWait != null
                    ? "等待 CorelDRAW 退出"
                    : result.Remaining == 0 && result.Errors.Count == 0 ? "CDR 进程已检查" : "请检查 CDR 进程";
                status.ForeColor = result.Remaining == 0 && result.Errors.Count == 0
                    ? InstallerVisuals.Accent
                    : Color.Firebrick;
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    phase.Text = cancelWait != null ? "等待 CorelDRAW 退出" : "请检查 CDR 进程";
                    status.Text = "强制结束未完成：" + ex.Message;
                    status.ForeColor = Color.Firebrick;
                }
            }
            finally
            {
                if (!IsDisposed)
                {
                    closeCdr.Text = "结束 CDR 进程…";
                    SetBusy(false);
                }
            }
        }

        /// <summary>
        /// Turns the controls off while busy. Uninstall also stays disabled during an exit wait.
        /// </summary>
        void SetBusy(bool value)
        {
            busy = value;
            foreach (Control control in new Control[] { versions, path, browse, closeCdr, install, runtimeDownload })
                control.Enabled = !busy;
            uninstall.Enabled = !busy && cancelWait == null;
        }

        /// <summary>
        /// Requires cancelWait to be set. Completing the signal wakes Run's loop, which then
        /// returns without installing. The button texts are then restored.
        /// </summary>
        void EndExitWait()
        {
            cancelWait.TrySetResult(true);
            cancelWait = null;
            install.Text = "安装 / 更新";
            install.AccessibleName = "安装或更新插件";
            uninstall.Enabled = true;
        }

        /// <summary>
        /// Returns if an operation or an exit wait is already active. The path is read once here,
        /// so edits made later do not change this run's target. Only a main-tool install waits for
        /// the host to exit. If the inspection fails, the error is shown and nothing runs.
        /// </summary>
        async Task Run(bool uninstall)
        {
            if (busy || cancelWait != null) return;
            string selectedPath = path.Text;
            if (!uninstall && !Installer.IsOcrComponent)
            {
                try
                {
                    CorelInstallation installation = Installer.Inspect(selectedPath);
                    if (Installer.RunningCount(installation) > 0)
                    {
                        // With asynchronous continuations, completing the signal from EndExitWait
                        // does not run the loop's continuation inline inside that caller.
                        TaskCompletionSource<bool> signal =
                            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        cancelWait = signal;
                        install.Text = "取消等待";
                        install.AccessibleName = "取消等待 CorelDRAW 退出";
                        this.uninstall.Enabled = false;
                        phase.Text = "等待 CorelDRAW 退出";
                        status.Text = "保存图稿并退出 " + installation.Label +
                            " 后会自动安装。更换目录或点击“取消等待”可停止本次更新。";
                        try
                        {
                            do
                            {
                                // Wakes when the signal completes or after one second. Polling
                                // goes on while busy, while the versions drop-down is open, or
                                // while any instance is still running.
                                await Task.WhenAny(signal.Task, Task.Delay(1000));
                                if (signal.Task.IsCompleted || IsDisposed || Disposing) return;
                            } while (busy || versions.DropDownOpen || Installer.RunningCount(installation) > 0);
                        }
                        finally
                        {
                            // Clears the wait only if this signal is still the active one. If
                            // RefreshTarget or CancelCorelWait has already cleared it, nothing
                            // happens.
                            if (ReferenceEquals(cancelWait, signal) && !IsDisposed) EndExitWait();
                        }
                    }
                }
                catch (Exception ex)
                {
                    phase.Text = "请检查安装环境";
                    status.Text = ex.Message;
                    status.ForeColor = Color.Firebrick;
                    return;
                }
            }
            // Runs on a worker thread inside RunCore. It inspects the directory again, checks that
            // the host is closed, and deploys under the root. The returned label goes into the
            // success message.
            await RunCore(uninstall, delegate(IProgress<InstallProgress> progressSink)
            {
                CorelInstallation installation = Installer.Inspect(selectedPath);
                Installer.CheckClosed(installation);
                Installer.DeployWithProgress(
                    Path.Combine(installation.Root, "Programs64", "Addons", "CdrSpotOutline"),
                    uninstall,
                    progressSink);
                return installation.Label;
            });
        }

        /// <summary>
        /// Returns if busy. It resets the display, checks the WebView2 runtime, runs the deployment
        /// off the UI thread, and shows success or the exception message. Busy is cleared in
        /// finally unless the window is gone.
        /// </summary>
        internal async Task RunCore(bool uninstall, Func<IProgress<InstallProgress>, string> deployment)
        {
            if (busy) return;
            try
            {
                SetBusy(true);
                progress.Value = 0;
                progress.Invalidate();
                status.ForeColor = InstallerVisuals.Muted;
                percentage.Text = "0%";
                phase.Text = uninstall ? "正在卸载" : "正在安装";
                install.Text = uninstall ? "安装 / 更新" : "正在安装…";
                status.Text = uninstall ? "正在准备卸载…" : "正在检查安装环境…";
                RefreshRuntimeStatus();
                // Runs on the UI thread before deployment. An exception here goes to the catch
                // below, and its message is shown in the status box.
                if (!Installer.IsOcrComponent) WebViewRuntime.EnsureAvailable(uninstall, detectRuntime);
                // Created on the UI thread, so reports are posted back to it. Reports that arrive
                // after busy is cleared are dropped. A report of 120 shows 100%, and one of -5
                // shows 0%.
                Progress<InstallProgress> updates = new Progress<InstallProgress>(delegate(InstallProgress state)
                {
                    if (IsDisposed || !busy) return;
                    progress.Value = Math.Max(0, Math.Min(100, state.Percent));
                    progress.Invalidate();
                    percentage.Text = progress.Value + "%";
                    phase.Text = state.Stage;
                    status.Text = state.Stage + " · " + progress.Value + "%";
                });
                // Deployment runs on the thread pool so the window stays responsive. Its
                // exceptions are rethrown here and shown by the catch.
                string label = await Task.Run(() => deployment(updates));
                progress.Value = 100;
                progress.Invalidate();
                percentage.Text = "100%";
                phase.Text = uninstall ? "卸载完成" : "安装完成";
                status.Text = Installer.IsOcrComponent
                    ? uninstall
                        ? "已卸载 OCR 与字体识别组件。包装工具、字体索引和用户缓存已保留。"
                        : "组件安装完成。启动 " + label + "，在包装工具的“文字工作台”中使用。"
                    : uninstall
                        ? "已卸载包装工具。已安装的 OCR 与字体识别组件已保留。"
                        : "安装完成。启动 " + label + "，使用“包装工具”工具栏。图片识别需安装 OCR 与字体识别组件。";
                status.ForeColor = InstallerVisuals.Accent;
            }
            catch (Exception ex)
            {
                phase.Text = uninstall ? "卸载未完成" : "安装未完成";
                status.Text = ex.Message;
                status.ForeColor = Color.Firebrick;
            }
            finally
            {
                if (!IsDisposed)
                {
                    SetBusy(false);
                    install.Text = "安装 / 更新";
                }
            }
            // Moves focus to the download link only when the final status equals the runtime
            // instruction text exactly, so changing that wording needs the same change here.
            if (status.Text == "请先安装 Microsoft Edge WebView2 Runtime。点击微软下载入口，选择 Evergreen Standalone Installer 的 x64 版本；安装完成后返回这里，再点击“安装 / 更新”。")
                runtimeDownload.Focus();
        }

        /// <summary>
        /// Runs on FormClosed. It clears the field before completing the signal, so Run's finally
        /// block sees a different reference and does not touch controls after closing.
        /// </summary>
        void CancelCorelWait()
        {
            TaskCompletionSource<bool> signal = cancelWait;
            cancelWait = null;
            if (signal != null) signal.TrySetResult(true);
        }
    }
}
