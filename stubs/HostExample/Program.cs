// Host example: a stand-in for the host's part of starting the add-in, and no more (see README).
// It creates the stand-in host Application (stubs/Corel.Interop.VGCore) with a new document and shows a
// window holding the add-in's toolbar, as the host does with CdrSpotOutline.Toolbar.
using System;
using System.Windows;
using System.Windows.Interop;

namespace HostExample
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var host = new Corel.Interop.VGCore.Application();
            host.CreateDocument();
            var window = new Window
            {
                Title = "CorelDRAW (stand-in)",
                SizeToContent = SizeToContent.WidthAndHeight,
                Content = new CdrSpotOutline.Toolbar(host)
            };
            // The add-in's windows take the host's main window as their owner.
            host.AppWindow.Handle = new WindowInteropHelper(window).EnsureHandle().ToInt32();
            new System.Windows.Application().Run(window);
        }
    }
}
