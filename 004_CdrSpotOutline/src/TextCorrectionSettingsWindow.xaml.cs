/*
 * Hosts the settings view in a sized window. Saving ends the dialog with a true result, closing is
 * held back while the view is busy until the view agrees to leave, and the view is shut down once
 * the window has closed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using CdrSpotOutline.TextRecovery;

namespace CdrSpotOutline
{
    public sealed class TextCorrectionSettingsWindow : Window
    {
        internal readonly TextCorrectionSettingsView View;

        public TextCorrectionSettingsWindow() : this(null)
        {
        }

        internal TextCorrectionSettingsWindow(RecoveryService recovery)
        {
            Title = "文字工作台设置";
            Width = 350; Height = 500; MinWidth = 300; MinHeight = 350;
            TextCorrectionVisuals.Configure(this); View = new TextCorrectionSettingsView(recovery); TextCorrectionVisuals.Shell(this,View,null);
            // When shown with ShowDialog, setting DialogResult also closes the window.
            View.Saved += delegate{ DialogResult=true; };
            Closing += delegate(object s,CancelEventArgs e)
            {
                // Close is queued through BeginInvoke so it runs after this Closing handler
                // returns, rather than re-entering it.
                if(View.IsBusy){e.Cancel=true;View.RequestLeave(delegate{Dispatcher.BeginInvoke((Action)Close);});}
            };
            Closed += delegate{View.Shutdown();};
        }
    }
}
