using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Rensarel.ParametricDieline;

namespace CdrSpotOutline
{
    /// <summary>
    /// Drives the toolbar's 更新 button through SoftwareUpdates: a quiet check when the toolbar
    /// loads, the status in the button's tooltip, and on click a fresh check, then, once the user
    /// agrees, the verified installer download and its start with the CorelDRAW folder.
    /// </summary>
    internal sealed class PluginUpdateNotifier
    {
        internal PluginUpdateNotifier(FrameworkElement owner, Button button)
        {
            this.button = button;
            owner.Loaded += async delegate { await Check(false, false); };
            button.Click += async delegate { await Run(); };
        }

        /// <summary>
        /// Shows the result of a check on the button. A quiet check keeps its failures to the
        /// tooltip; a check the user asked for reports them in a message box.
        /// </summary>
        private async Task<Dictionary<string, object>> Check(bool force, bool report)
        {
            try
            {
                var status = Read(await updates.CheckAsync(force));
                Show(status);
                return status;
            }
            catch (Exception ex)
            {
                Show("检查更新失败：" + ex.Message);
                if (report) MessageBox.Show(ex.Message, "包装工具更新", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
        }

        private async Task Run()
        {
            if (busy) return;
            busy = true;
            button.IsEnabled = false;
            button.Opacity = 0.45;
            var previousCursor = Mouse.OverrideCursor;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var status = await Check(true, true);
                if (status == null) return;
                if (!(bool)status["configured"])
                {
                    MessageBox.Show("此版本未配置在线更新，请联系供应商获取新版安装包。", "包装工具更新", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (!(bool)status["available"])
                {
                    MessageBox.Show("当前已是最新版本 " + status["currentVersion"] + "。", "包装工具更新", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                Mouse.OverrideCursor = previousCursor;
                if (MessageBox.Show("发现新版本 " + status["latestVersion"] + "（当前 " + status["currentVersion"] + "）。\n\n" + status["notes"] + "\n\n下载并安装新版本？安装前请保存文档。", "包装工具更新", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                Mouse.OverrideCursor = Cursors.Wait;
                Show("正在下载新版本 " + status["latestVersion"] + "…");
                // The installer is started only after its size and SHA-256 match the signed
                // manifest.
                string installer = await updates.DownloadInstallerAsync();
                SoftwareUpdates.StartInstaller(installer);
                Show("安装程序已启动，请按提示完成更新。");
            }
            catch (Exception ex)
            {
                Show("更新失败：" + ex.Message);
                MessageBox.Show(ex.Message, "包装工具更新", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = previousCursor;
                button.IsEnabled = true;
                button.Opacity = 1;
                busy = false;
            }
        }

        private void Show(Dictionary<string, object> status)
        {
            if (!(bool)status["configured"]) Show("检查包装工具更新（此版本未配置在线更新）");
            else if ((bool)status["available"])
            {
                button.Content = "更新 " + status["latestVersion"];
                Show("发现新版本 " + status["latestVersion"] + "，点击下载安装");
            }
            else Show("已是最新版本 " + status["currentVersion"]);
        }

        private void Show(string text)
        {
            button.ToolTip = text;
            AutomationProperties.SetHelpText(button, text);
        }

        /// <summary>
        /// Status is an anonymous or private type, so its fields are read through its JSON form.
        /// </summary>
        private static Dictionary<string, object> Read(object status)
        {
            var json = new JavaScriptSerializer();
            return json.Deserialize<Dictionary<string, object>>(json.Serialize(status));
        }

        private readonly SoftwareUpdates updates = new SoftwareUpdates();
        private readonly Button button;
        private bool busy;
    }
}
