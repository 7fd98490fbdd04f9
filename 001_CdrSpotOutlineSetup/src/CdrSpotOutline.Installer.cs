/*
 * Defines a borderless confirmation dialog for the setup program and small data types describing
 * install progress, install results and a detected CorelDRAW installation. The dialog grows with
 * its message, shows a header, the message, and a confirm button (closes with OK) beside a cancel
 * button (closes with Cancel). Cancel is both the default and the escape button, so only an
 * explicit click on the confirm button returns OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace CdrSpotOutlineSetup
{
    internal sealed class SetupConfirmWindow : Form
    {
        internal SetupConfirmWindow(string title, string message, string action, bool destructive)
        {
            Text = title;
            Font = InstallerVisuals.Font(9.75F);
            ForeColor = InstallerVisuals.Ink;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(460, 258);
            Padding = new Padding(1);
            // The 418-pixel wrap width is the 460-pixel client width minus the 1-pixel form
            // padding and the 20-pixel body padding on each side, so the measurement matches where
            // the label wraps.
            int messageHeight = TextRenderer.MeasureText(message, Font, new Size(418, int.MaxValue), TextFormatFlags.WordBreak).Height;
            // Short messages keep the 258-pixel minimum; a message measuring 150 pixels tall gives
            // 140 + 150 = 290.
            ClientSize = new Size(460, Math.Max(258, 140 + messageHeight));
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Margin = Padding.Empty };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            layout.Controls.Add(InstallerVisuals.Header(this, title), 0, 0);
            Label body = InstallerVisuals.Label(message, 9.75F);
            body.Dock = DockStyle.Fill;
            body.AutoSize = false;
            body.Padding = new Padding(20, 16, 20, 8);
            layout.Controls.Add(body, 0, 1);
            // With right-to-left flow the first control added sits at the right edge, so confirm
            // ends up right of cancel.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(20, 8, 20, 16), WrapContents = false };
            var confirm = new SetupButton { Text = action, AccessibleName = action, Primary = true, Destructive = destructive, Width = 132, DialogResult = DialogResult.OK };
            var cancel = new SetupButton { Text = "取消", AccessibleName = "取消并保留当前状态", Width = 88, Margin = new Padding(0, 0, 8, 0), DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(confirm);
            buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons, 0, 2);
            Controls.Add(layout);
            // Pressing Enter triggers cancel rather than the action, and focus moves to cancel
            // once the window is shown.
            AcceptButton = cancel;
            CancelButton = cancel;
            Shown += delegate { cancel.Focus(); };
            // The form has no system border, so a 1-pixel outline is drawn here; the 1-pixel
            // padding keeps child controls from covering it.
            Paint += delegate(object sender, PaintEventArgs e) { using (var border = new Pen(InstallerVisuals.Line)) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1); };
        }
    }

    public sealed class InstallProgress
    {
        public string Stage { get; set; }
        public int Percent { get; set; }
    }

    public sealed class InstallResult { public int Written { get; set; } public int Unchanged { get; set; } public int Removed { get; set; } public string BackupDirectory { get; set; } }
    public sealed class CorelInstallation { public string Root { get; set; } public string Exe { get; set; } public int Major { get; set; }
        /// <summary>
        /// Majors 22, 20 and 27 map to named releases; any other major is shown as "v" plus the
        /// number, e.g. 24 gives "CorelDRAW v24 · 64 位".
        /// </summary>
        public string Label { get { return "CorelDRAW " + (Major == 22 ? "2020" : Major == 20 ? "2018（v20）" : Major == 27 ? "2026" : "v" + Major) + " · 64 位"; } }
        public override string ToString() { return Label + " — " + Root; } }
}
