/*
 * Runs the setup program's SetupWindow and Installer against a temporary CorelDRAW-style folder,
 * and checks what ends up on disk and in the status box. The constructor builds root\Programs64
 * with a CorelDRW.exe copied from the test output. It points XDG_DATA_HOME under root so install
 * backups land there, and Dispose undoes all of this. Window tests call Open, then Click, which
 * confirms any dialog and pumps messages until the install button is enabled again, then read
 * Status. Tests that need a different payload compile the setup sources with Build and run the
 * install through SetupRun in its own AppDomain, where the executable's file name selects the
 * mode.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CdrSpotOutlineSetup;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace CdrSpotOutline.Tests
{
    /// <summary>
    /// The setup program (001) against a stand-in CorelDRAW installation in a temporary folder whose
    /// Programs64\CorelDRW.exe is stubs/CorelDRW (file version 24).
    /// </summary>
    public sealed class SetupTests : IDisposable
    {
        /// <summary>
        /// Folder of the test assembly: CorelDRW.exe is copied from here, and Repository climbs
        /// upward from here.
        /// </summary>
        static readonly string TestDir = Path.GetDirectoryName(typeof(SetupTests).Assembly.Location);
        /// <summary>
        /// A new folder for each test, since xUnit creates a fresh instance per test; format "N"
        /// gives 32 hex digits without hyphens.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "cdr-setup-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Where the installer deploys: root\Programs64\Addons\CdrSpotOutline. Tests compare the
        /// payload and receipts against this folder.
        /// </summary>
        readonly string target;
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the caller's value
        /// before the constructor replaces it, and Dispose can restore it.
        /// </summary>
        readonly string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// Processes a test launches; Dispose kills any that are still running.
        /// </summary>
        readonly List<Process> started = new List<Process>();

        public SetupTests()
        {
            // As Program.Main starts: the display connection is opened before the tests start
            // child processes (under Mono a child's exit signal can interrupt opening it).
            Application.EnableVisualStyles();
            // The Programs64 folder with CorelDRW.exe inside is the layout Inspect and Detect
            // treat as an installation root.
            Directory.CreateDirectory(Path.Combine(root, "Programs64"));
            File.Copy(Path.Combine(TestDir, "CorelDRW.exe"), Path.Combine(root, "Programs64", "CorelDRW.exe"));
            target = Path.Combine(root, "Programs64", "Addons", "CdrSpotOutline");
            // Mono keeps LocalApplicationData, where the install backups go, under XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        }

        public void Dispose()
        {
            // Each process is disposed and, if still alive, killed and waited for, so it has ended
            // before its files under root are deleted.
            foreach (Process process in started) using (process) if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
            // A null saved value removes the variable again, as it was before the test.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            // Recursive delete of everything the test created: payload, backups, builds and copied
            // binaries.
            Directory.Delete(root, true);
        }

        [Fact]
        public void DetectListsTheRegisteredHostAndPicksItsRoot()
        {
            // Registered as CorelDRAW registers its COM server. Mono stores key names lower-cased, so
            // a folder with the registered spelling is added for the listing Detect matches on.
            string clsid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            // The ProgID's CLSID default value, which leads to the LocalServer32 key below.
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CorelDRAW.Application.24\CLSID")) key.SetValue("", clsid);
            // LocalServer32 holds the quoted server path plus -Embedding; Detect must reduce this
            // path to root, the folder above Programs64.
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid + @"\LocalServer32")) key.SetValue("", "\"" + Path.Combine(root, "Programs64", "CorelDRW.exe") + "\" -Embedding");
            // Creating this folder needs write access to /etc/mono/registry; the finally block
            // removes it.
            string listed = Directory.CreateDirectory("/etc/mono/registry/ClassesRoot/CorelDRAW.Application.24").FullName;
            try
            {
                // Building the window runs detection; it does not have to be shown.
                using (var window = new SetupWindow())
                {
                    // The selector's item is the CorelInstallation Detect chose; Major 24 matches
                    // both the ProgID suffix and the copied executable.
                    var picked = (CorelInstallation)Find<SetupSelect>(window).SelectedItem;
                    Assert.Equal(root, picked.Root);
                    Assert.Equal(24, picked.Major);
                    // The path box is filled with the chosen root, so a following install would
                    // aim there.
                    Assert.Equal(root, Find<TextBox>(window).Text);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so no registration leaks into other tests.
                Directory.Delete(listed);
                Registry.ClassesRoot.DeleteSubKeyTree("CorelDRAW.Application.24");
                Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + clsid);
            }
        }

        [Fact]
        public void InstallWritesThePayloadAndItsReceipt()
        {
            using (SetupWindow window = Open())
            {
                // Click returns only after the install button is enabled again, so the status read
                // next is final.
                Click(window, "安装或更新插件");
                Assert.StartsWith("安装完成", Status(window));
                // Every payload entry must be byte-for-byte equal to the file deployed under its
                // relative name.
                foreach (KeyValuePair<string, byte[]> file in Installer.Payload()) Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(target, file.Key)));
                // The receipt lists exactly Installer.Files; sorting both sides makes the
                // comparison independent of order.
                Assert.Equal(Installer.Files.OrderBy(n => n), File.ReadAllLines(Path.Combine(target, "installed-files.txt")).OrderBy(n => n));
            }
        }

        [Fact]
        public void UpdateReplacesAChangedFileAndBacksItUp()
        {
            using (SetupWindow window = Open())
            {
                Click(window, "安装或更新插件");
                // Any payload file works; the first is altered so the second install has something
                // to replace.
                string name = Installer.Files.First();
                File.WriteAllText(Path.Combine(target, name), "changed");
                // The second install finds a file that differs from the payload, which must be
                // backed up before it is overwritten.
                Click(window, "安装或更新插件");
                Assert.StartsWith("安装完成", Status(window));
                Assert.Equal(Installer.Payload()[name], File.ReadAllBytes(Path.Combine(target, name)));
                // Backups go under root\data because of XDG_DATA_HOME. Single requires exactly one
                // backup folder after both runs.
                string backup = Directory.GetDirectories(Path.Combine(root, "data", "CdrSpotOutline", "InstallBackups")).Single();
                Assert.Equal("changed", File.ReadAllText(Path.Combine(backup, name)));
            }
        }

        [Fact]
        public void UpdateCorelArgumentInstallsIntoTheGivenRoot()
        {
            // A non-empty version from the provider makes the window treat WebView2 as present.
            // The window is neither shown nor given a path here.
            using (var window = new SetupWindow(() => "120.0.2210.91"))
            {
                // What Program.Main runs on Shown for "--update-corel <root>".
                Task update = window.StartOnlineUpdate(root);
                // Pumps window messages until the task ends; Pump fails the test after 60 seconds.
                Pump(() => update.IsCompleted);
                Assert.StartsWith("安装完成", Status(window));
                // A receipt in the given root proves the install used the argument, not a detected
                // installation.
                Assert.True(File.Exists(Path.Combine(target, "installed-files.txt")));
            }
        }

        [Fact]
        public void UninstallAfterConfirmingRemovesTheAddinFiles()
        {
            // Installs the payload directly, without the window, so there is a receipt for the
            // uninstall to read.
            Installer.Deploy(target, false);
            using (SetupWindow window = Open())
            {
                // The uninstall asks for confirmation; Click's timer answers it with OK.
                Click(window, "卸载插件");
                Assert.StartsWith("已卸载包装工具", Status(window));
                // Only files are deleted; the payload's subfolders (ParametricDieline\…) stay empty,
                // so the folder, removed only when nothing is left in it, stays too (as on Windows).
                Assert.Empty(Directory.GetFiles(target, "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void RunningHostStopsTheUninstallAndHoldsTheInstallUntilItExits()
        {
            Installer.Deploy(target, false);
            // Windows file names ignore case, and so does the installer's match on process name and
            // main module: a copy of the mono binary named Programs64\coreldrw.exe running the
            // stand-in is the installation's running host here.
            string runtime = Path.Combine(root, "Programs64", "coreldrw.exe");
            // The copy keeps the runtime binary's behaviour under a name that differs from
            // CorelDRW.exe only in case.
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, runtime);
            // UseShellExecute false starts the binary itself with the quoted executable path as
            // its argument.
            Process host = Process.Start(new ProcessStartInfo(runtime, "\"" + Path.Combine(root, "Programs64", "CorelDRW.exe") + "\"") { UseShellExecute = false });
            started.Add(host);
            // Waits until the host is listed under the name CorelDRW, so the installer's process
            // check can see it.
            Pump(() => Process.GetProcessesByName("CorelDRW").Any(p => p.Id == host.Id));
            using (SetupWindow window = Open())
            {
                Click(window, "卸载插件");
                // The uninstall is refused while the host runs, and the receipt, read here, is
                // left in place.
                Assert.Equal("请先保存文件并退出 CorelDRAW v24 · 64 位，也可使用“一键强制结束所有 CDR”后重试。", Status(window));
                Assert.True(File.Exists(Path.Combine(target, "installed-files.txt")));
                // The install waits instead of failing. Click returns, so the install button must
                // already be enabled again while it waits.
                Click(window, "安装或更新插件");
                Assert.StartsWith("保存图稿并退出 CorelDRAW v24 · 64 位 后会自动安装。", Status(window));
                host.Kill();
                // Ending the host lets the held install finish on its own; this waits up to 60
                // seconds for that.
                Pump(() => Status(window).StartsWith("安装完成"));
            }
        }

        [Fact]
        public void OcrInstallerInstallsTheComponentUnderItsOwnReceipt()
        {
            Installer.Deploy(target, false);
            // The build's OcrInstaller.exe (same slot as this test build), whose manifest must match
            // its own version.
            string slot = Path.GetDirectoryName(TestDir).Substring(Path.Combine(Repository, "tests", "CdrSpotOutline.Tests").Length + 1);
            // Null means the OCR installer's run raised no error.
            Assert.Null(InOwnDomain(Path.Combine(Repository, "001_CdrSpotOutlineSetup", slot, "OcrInstaller", "OcrInstaller.exe")));
            string[] receipt = File.ReadAllLines(Path.Combine(target, "ocr-installed-files.txt"));
            Assert.Contains("ocr-component-release.json", receipt);
            // Every name in the OCR receipt must exist under the target; the name is the assertion
            // message.
            Assert.All(receipt, name => Assert.True(File.Exists(Path.Combine(target, name)), name));
            // The add-in's own receipt survives, so the OCR component keeps separate bookkeeping.
            Assert.True(File.Exists(Path.Combine(target, "installed-files.txt")));
        }

        [Fact]
        public void ForceCloseEndsTheRunningHost()
        {
            // Under Mono a managed program runs as the mono binary; started through a copy of it named
            // CorelDRW, the stand-in gets the host's process name.
            string runtime = Path.Combine(root, "runtime", "CorelDRW");
            Directory.CreateDirectory(Path.GetDirectoryName(runtime));
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, runtime);
            Process host = Process.Start(new ProcessStartInfo(runtime, "\"" + Path.Combine(root, "Programs64", "CorelDRW.exe") + "\"") { UseShellExecute = false });
            started.Add(host);
            using (SetupWindow window = Open())
            {
                Click(window, "强制结束所有 CDR 进程");
                // Force close must end the host within five seconds.
                Assert.True(host.WaitForExit(5000));
                // The count of 1 holds only if no other CorelDRW process runs on the machine.
                Assert.Equal("已强制结束 1 个 CDR 进程。", Status(window));
            }
        }

        [Fact]
        public void WebViewStatusShowsTheRegisteredRuntimeAndInstallWithoutItPointsToTheDownload()
        {
            // An empty version from the provider makes the window treat WebView2 as missing.
            using (var window = new SetupWindow(() => ""))
            {
                window.Show();
                // The window is shown and given the path so the install button can be clicked.
                Find<TextBox>(window).Text = root;
                Click(window, "安装或更新插件");
                Assert.Equal("请先安装 Microsoft Edge WebView2 Runtime。点击微软下载入口，选择 Evergreen Standalone Installer 的 x64 版本；安装完成后返回这里，再点击“安装 / 更新”。", Status(window));
                Assert.Equal("WebView2 待安装 · 插件面板需要此组件", Find<Label>(window, l => l.Text.StartsWith("WebView2")).Text);
                // The refused install creates nothing, not even the target folder.
                Assert.False(Directory.Exists(target));
            }
            // A per-user client key with a pv value; the default constructor reads the version
            // from the registry.
            const string client = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(client)) key.SetValue("pv", "120.0.2210.91");
            try
            {
                // Only constructed, not shown, because the label text is set during construction.
                using (var window = new SetupWindow()) Assert.Equal("WebView2 已就绪 · 120.0.2210.91", Find<Label>(window, l => l.Text.StartsWith("WebView2")).Text);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(client); }
        }

        [Fact]
        public void PayloadPathOutsideTheTargetIsRejected()
        {
            // A zip entry name that climbs out of the target folder.
            string setup = Build("Setup.exe", new Dictionary<string, string> { { "../evil.dll", "x" } });
            // The message shows the name with backslashes, so it is normalized before the check.
            Assert.Equal("组件路径校验失败：..\\evil.dll", InOwnDomain(setup));
            // Nothing was written, not even the Addons folder.
            Assert.False(Directory.Exists(Path.Combine(root, "Programs64", "Addons")));
        }

        [Fact]
        public void FailedUpdateKeepsOrRestoresTheOldFiles()
        {
            // An existing install with a known old a.dll.
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "a.dll"), "old a");
            // A manifest hash that does not match stops before any file is replaced.
            string mismatch = Build("Setup.exe", new Dictionary<string, string> { { "a.dll", "new a" }, { "release-manifest.json", Manifest("\"a.dll\":\"" + new string('0', 64) + "\"") } });
            // The hash check fails before anything is written, so a.dll keeps its old text.
            Assert.Equal("安装文件校验失败：a.dll", InOwnDomain(mismatch));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(target, "a.dll")));
            // b.dll cannot be written (a folder has its name) after a.dll was replaced: a.dll comes
            // back from the backup.
            Directory.CreateDirectory(Path.Combine(target, "b.dll"));
            string blocked = Build("Setup.exe", new Dictionary<string, string> { { "a.dll", "new a" }, { "b.dll", "new b" } });
            // Any error message is accepted; the point is what happens to a.dll.
            Assert.NotNull(InOwnDomain(blocked));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(target, "a.dll")));
        }

        [Fact]
        public void ReceiptNamingAFileOutsideTheTargetIsRefused()
        {
            string outside = Path.Combine(root, "Programs64", "Addons", "keep.txt");
            Directory.CreateDirectory(target);
            File.WriteAllText(outside, "keep");
            // A receipt naming a file one level above the target, with a Windows line break.
            File.WriteAllText(Path.Combine(target, "installed-files.txt"), "..\\keep.txt\r\n");
            // Deploy checks the old receipt's names before it removes them, and throws rather than
            // deleting outside the target.
            Assert.Equal("组件路径校验失败：..\\keep.txt", Assert.Throws<InvalidOperationException>(() => Installer.Deploy(target, true)).Message);
            Assert.True(File.Exists(outside));
        }

        [Fact]
        public void OcrInstallerRefusesAManifestOfAnotherVersion()
        {
            // The file name OcrInstaller.exe selects the OCR installer mode inside the built
            // program.
            string ocr = Build("OcrInstaller.exe", new Dictionary<string, string>
            {
                { "Ocr/model.bin", "m" },
                { "ocr-component-release.json", "{\"product\":\"CdrSpotOutline.OcrRuntime\",\"schemaVersion\":1,\"runtimeContract\":1,\"componentVersion\":\"0.9.0\"," + Manifest("\"Ocr/model.bin\":\"" + Sha("m") + "\"").Substring(1) }
            });
            Assert.Equal("OCR 与字体识别组件版本不兼容。", InOwnDomain(ocr));
            // The version check runs before any OCR file is written.
            Assert.False(Directory.Exists(Path.Combine(target, "Ocr")));
        }

        static string Repository
        {
            // Walks parent folders from TestDir until one contains 001_CdrSpotOutlineSetup. If
            // none does, dir becomes null and Path.Combine throws.
            get
            {
                string dir = TestDir;
                while (!Directory.Exists(Path.Combine(dir, "001_CdrSpotOutlineSetup"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>
        /// Depth-first walk: each control comes before its own descendants, to any depth.
        /// </summary>
        static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }

        /// <summary>
        /// Single throws on zero or several matches, so each lookup depends on the window holding
        /// exactly one matching control.
        /// </summary>
        static T Find<T>(Form window, Func<T, bool> match = null) where T : Control { return All(window).OfType<T>().Single(match ?? (c => true)); }

        static string Status(Form window) { return Find<RichTextBox>(window).Text; }

        /// <summary>
        /// Polls every 10 ms while pumping the message loop, so timers, posted callbacks and window
        /// updates keep running. The final assert fails instead of hanging after 60 seconds.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(60)) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done());
        }

        /// <summary>The setup window on screen (buttons only click while visible), aimed at the stand-in, with WebView2 present.</summary>
        SetupWindow Open()
        {
            // Any non-empty version counts as WebView2 being present, so the install is not
            // refused for that reason.
            var window = new SetupWindow(() => "120.0.2210.91");
            window.Show();
            Find<TextBox>(window).Text = root;
            return window;
        }

        /// <summary>
        /// Clicks a button, confirms any SetupConfirmWindow it opens, and waits until the window is
        /// no longer busy.
        /// </summary>
        static void Click(SetupWindow window, string button)
        {
            // Captured before the click. While a job runs the install button is disabled, and Pump
            // waits until it is enabled again.
            SetupButton install = Find<SetupButton>(window, b => b.AccessibleName == "安装或更新插件");
            // A Windows Forms timer fires on the UI thread whenever messages are pumped, including
            // inside the modal loop of a confirmation dialog.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // ToList copies the open forms first, because setting DialogResult closes the
                // dialog and changes Application.OpenForms.
                timer.Tick += delegate { foreach (Form dialog in Application.OpenForms.OfType<SetupConfirmWindow>().ToList()) dialog.DialogResult = DialogResult.OK; };
                timer.Start();
                // PerformClick only acts on a visible, enabled button; this is why Open shows the
                // window.
                Find<SetupButton>(window, b => b.AccessibleName == button).PerformClick();
                Pump(() => install.Enabled);
            }
        }

        static string Sha(string text)
        {
            // Lowercase hex SHA-256 of the UTF-8 bytes, 64 characters long, the form the manifests
            // compare against.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>{"files":[…]} from "path":"sha256" pairs.</summary>
        static string Manifest(params string[] files)
        {
            // For example "a.dll":"00…" becomes {"path":"a.dll","sha256":"00…"}; all entries are
            // joined with commas inside the files array.
            return "{\"files\":[" + string.Join(",", files.Select(f => "{\"path\":" + f.Replace("\":\"", "\",\"sha256\":\"") + "}")) + "]}";
        }

        /// <summary>
        /// Builds the setup program from its sources under the given file name, embedding the
        /// payload as Payload.targets does (same assembly version as the build).
        /// </summary>
        string Build(string fileName, IDictionary<string, string> payload)
        {
            // A fresh folder for each build under root, so Dispose removes it.
            string dir = Directory.CreateDirectory(Path.Combine(root, "build-" + Guid.NewGuid().ToString("N"))).FullName;
            string zip = Path.Combine(dir, "Payload.zip");
            // Entry names are used exactly as given, including "../evil.dll"; each writer closes
            // its entry before the archive is finished.
            using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
                foreach (KeyValuePair<string, string> file in payload) using (var writer = new StreamWriter(archive.CreateEntry(file.Key).Open())) writer.Write(file.Value);
            string version = Path.Combine(dir, "Version.cs");
            // Gives the compiled program the same assembly version as the referenced setup
            // assembly.
            File.WriteAllText(version, "[assembly: System.Reflection.AssemblyVersion(\"" + typeof(Installer).Assembly.GetName().Version + "\")]");
            // The framework assemblies the setup sources need. The output goes into dir under the
            // requested file name.
            var options = new CompilerParameters(new[] { "System.dll", "System.Core.dll", "System.Drawing.dll", "System.Windows.Forms.dll", "System.IO.Compression.dll", "System.Web.Extensions.dll" }, Path.Combine(dir, fileName)) { GenerateExecutable = true };
            // Embedded under the name Payload.zip, where the compiled Installer reads its payload.
            options.EmbeddedResources.Add(zip);
            // Every source file of the setup project, plus Version.cs.
            string[] sources = Directory.GetFiles(Path.Combine(Repository, "001_CdrSpotOutlineSetup", "src"), "*.cs").Concat(new[] { version }).ToArray();
            using (var compiler = new CSharpCodeProvider())
            {
                CompilerResults results = compiler.CompileAssemblyFromFile(options, sources);
                // On failure the assertion message lists every compiler error.
                Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>()));
            }
            // The path of the compiled executable, passed next to InOwnDomain.
            return options.OutputAssembly;
        }

        /// <summary>
        /// Runs a setup binary's install in its own AppDomain, so its file name decides its mode;
        /// returns the error message, or null.
        /// </summary>
        string InOwnDomain(string exe)
        {
            // ApplicationBase is the executable's folder, so the compiled program's dependencies
            // are resolved from there.
            AppDomain domain = AppDomain.CreateDomain("setup", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(exe) });
            // SetupRun derives from MarshalByRefObject, so the call runs inside the new domain
            // through a proxy; the domain is unloaded even if the call throws.
            try { return ((SetupRun)domain.CreateInstanceFromAndUnwrap(typeof(SetupRun).Assembly.Location, typeof(SetupRun).FullName)).Install(exe, root); }
            finally { AppDomain.Unload(domain); }
        }
    }

    /// <summary>The deployment SetupWindow.Run hands to its worker: inspect, check closed, deploy.</summary>
    public sealed class SetupRun : MarshalByRefObject
    {
        /// <summary>
        /// Works by reflection because the compiled assembly's Installer is a different type from
        /// the one this test project references. Inspect, then CheckClosed, then DeployWithProgress
        /// into root's add-in folder, with null in the third argument. Exceptions raised inside
        /// these calls arrive wrapped in TargetInvocationException and are returned as their inner
        /// message.
        /// </summary>
        public string Install(string exe, string root)
        {
            Type installer = Assembly.LoadFrom(exe).GetType("CdrSpotOutlineSetup.Installer");
            try
            {
                object installation = installer.GetMethod("Inspect").Invoke(null, new object[] { root });
                installer.GetMethod("CheckClosed").Invoke(null, new[] { installation });
                installer.GetMethod("DeployWithProgress").Invoke(null, new object[] { Path.Combine(root, "Programs64", "Addons", "CdrSpotOutline"), false, null });
                return null;
            }
            catch (TargetInvocationException e) { return e.InnerException.Message; }
        }
    }
}
