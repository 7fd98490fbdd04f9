/*
 * Shows the setup window. In the main build, when started with exactly the two arguments
 * "--update-corel" and a directory, it starts an update into that directory once the window is
 * first shown.
 */
using System;
using System.Windows.Forms;

namespace CdrSpotOutlineSetup
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SetupWindow window = new SetupWindow();
            if (!Installer.IsOcrComponent && args.Length == 2 && args[0] == "--update-corel")
                window.Shown += async delegate { await window.StartOnlineUpdate(args[1]); };
            Application.Run(window);
        }
    }
}
