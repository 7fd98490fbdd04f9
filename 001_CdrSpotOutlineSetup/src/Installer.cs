/*
 * Installs or uninstalls a CorelDRAW plugin's files in a target folder from a zip archive embedded
 * as a manifest resource. It also finds eligible CorelDRAW installations through their COM
 * registration and counts or closes their running processes. Deployment holds a per-target named
 * mutex while it checks archive entries against a SHA-256 release manifest, hashes existing files
 * to skip unchanged ones, stages new content in a sibling folder, backs up each file it is about
 * to replace or delete, and then applies the changes with receipts last. Two receipt files record
 * which files each scope owns: the main plugin, or the OCR runtime (paths under Ocr\ plus its
 * release json). The running executable's name decides which scope this process handles, and
 * changes already applied are restored from the backups in reverse if applying fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace CdrSpotOutlineSetup {
public static class Installer {
    /// <summary>
    /// The scope is fixed once per process: an assembly file named OcrInstaller, in any case,
    /// handles only the OCR component, and any other name handles everything outside it.
    /// </summary>
    public static readonly bool IsOcrComponent = string.Equals(Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location), "OcrInstaller", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Each scope keeps its own receipt and release manifest name, so the two installers can share
    /// one target folder without overwriting each other's records.
    /// </summary>
    private static string Receipt { get { return IsOcrComponent ? "ocr-installed-files.txt" : "installed-files.txt"; } }
    private static string ReleaseManifest { get { return IsOcrComponent ? "ocr-component-release.json" : "release-manifest.json"; } }
    /// <summary>
    /// The match uses a backslash, so callers normalise '/' to '\' before asking.
    /// </summary>
    private static bool IsRuntime(string name) { return name.StartsWith("Ocr\\", StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// The OCR scope is its runtime folder plus its release json; the OCR receipt itself is not in
    /// this set.
    /// </summary>
    private static bool IsComponentFile(string name) { return IsRuntime(name) || name.Equals("ocr-component-release.json", StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Returns the receipt's lines with '/' turned into '\', or an empty array when the file is
    /// absent. Files over 4194304 bytes (4 MiB) are refused, and every line must pass CheckedPath
    /// under target, so a blank line or a ".." segment makes the whole read throw.
    /// </summary>
    private static string[] ReadReceipt(string target, string receipt) {
        string path = CheckedPath(target, receipt);
        if (!File.Exists(path)) return new string[0];
        if (new FileInfo(path).Length > 4194304L) throw new InvalidDataException("已安装组件清单大小无效。");
        string[] result = File.ReadAllLines(path).Select(n => n.Replace('/', '\\')).ToArray();
        foreach (string name in result) CheckedPath(target, name);
        return result;
    }
    /// <summary>
    /// Each read opens and disposes the archive; because Entries applies the scope check, the list
    /// holds only files the current scope may install.
    /// </summary>
    public static string[] Files {
        get {
            using (Stream raw = OpenPayload()) using (var archive = new ZipArchive(raw, ZipArchiveMode.Read)) return Entries(archive).Keys.ToArray();
        }
    }

    /// <summary>
    /// Throws a readable error instead of handing a null stream to ZipArchive.
    /// </summary>
    private static Stream OpenPayload() {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.zip") ?? throw new InvalidDataException("安装文件缺失，请重新下载安装包。");
    }
    /// <summary>
    /// Maps normalised entry names to entries with case-insensitive keys, skipping directory
    /// entries, whose Name is empty.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> Entries(ZipArchive archive) {
        var result = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry entry in archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name))) {
            string name = entry.FullName.Replace('/', '\\');
            // The temp folder only anchors the path shape check; nothing is written there, and the
            // real target is checked later.
            CheckedPath(Path.Combine(Path.GetTempPath(), "CdrSpotOutline"), name);
            // Receipts are generated during deployment, so an entry with either receipt name
            // fails, as does a second entry differing only by case or slash direction.
            if (name.Equals("installed-files.txt", StringComparison.OrdinalIgnoreCase) || name.Equals("ocr-installed-files.txt", StringComparison.OrdinalIgnoreCase) || result.ContainsKey(name)) throw new InvalidDataException("安装包存在重复组件路径。");
            // Entries outside the current scope fail, e.g. Ocr\model.bin inside the main installer
            // or CdrSpotOutline.dll inside the OCR installer.
            if (IsOcrComponent ? !IsComponentFile(name) : IsComponentFile(name)) throw new InvalidDataException("安装包组件范围不匹配：" + name);
            result.Add(name, entry);
        }
        return result;
    }
    /// <summary>
    /// Accepts the install root, its Programs64 folder, or a file inside either, after trimming
    /// whitespace and surrounding quotes; e.g. "...\Programs64\CorelDRW.exe" resolves to the folder
    /// above Programs64. Only layouts with Programs64\CorelDRW.exe and a file major version of 22
    /// or higher pass.
    /// </summary>
    public static CorelInstallation Inspect(string path) {
        path = Path.GetFullPath(path.Trim().Trim('"'));
        if (File.Exists(path)) path = Path.GetDirectoryName(path);
        if (string.Equals(Path.GetFileName(path), "Programs64", StringComparison.OrdinalIgnoreCase)) path = Path.GetDirectoryName(path);
        string exe = Path.Combine(path, "Programs64", "CorelDRW.exe");
        if (!File.Exists(exe)) throw new InvalidOperationException("请选择包含 Programs64\\CorelDRW.exe 的 CorelDRAW 安装目录。");
        // The major number comes from the executable's version resource, not from the registry or
        // folder name.
        int major = FileVersionInfo.GetVersionInfo(exe).FileMajorPart;
        if (major < 22) throw new InvalidOperationException("此安装包适用于 CorelDRAW 2020（v22）及以上的 64 位版本。");
        return new CorelInstallation { Root = path, Exe = exe, Major = major };
    }
    /// <summary>
    /// Scans ProgIDs of the form CorelDRAW.Application.N in both registry views, follows each to
    /// its CLSID's LocalServer32 command and takes the path, quoted or not, up to CorelDRW.exe.
    /// Results are keyed by root, so one installation registered in both views appears once.
    /// </summary>
    public static List<CorelInstallation> Detect() {
        var result = new Dictionary<string, CorelInstallation>(StringComparer.OrdinalIgnoreCase);
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
            using (RegistryKey classes = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, view)) {
                foreach (string name in classes.GetSubKeyNames().Where(n => Regex.IsMatch(n, @"^CorelDRAW\.Application\.\d+$"))) {
                    try {
                        using (RegistryKey clsid = classes.OpenSubKey(name + "\\CLSID"))
                        using (RegistryKey server = classes.OpenSubKey("CLSID\\" + clsid?.GetValue("")?.ToString() + "\\LocalServer32")) {
                            string command = server?.GetValue("") as string;
                            if (command == null) continue;
                            // The lazy match stops at the first CorelDRW.exe, dropping any
                            // command-line switches after it.
                            Match match = Regex.Match(command, "^\\s*\"?(.+?CorelDRW\\.exe)", RegexOptions.IgnoreCase);
                            if (!match.Success) continue;
                            CorelInstallation installation = Inspect(match.Groups[1].Value);
                            result[installation.Root] = installation;
                        }
                    } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException || e is ArgumentException) {}
                }
            }
        }
        // Version 22 sorts first, then the rest newest first; e.g. majors 24, 22, 25 come out as
        // 22, 25, 24.
        return result.Values.OrderBy(i => i.Major == 22 ? 0 : 1).ThenByDescending(i => i.Major).ToList();
    }
    /// <summary>
    /// Reads every file entry into memory under its normalised name with the same shape check, but
    /// without the scope and receipt-name checks of Entries; keys here compare case-sensitively,
    /// and a repeated name makes Add throw.
    /// </summary>
    public static Dictionary<string, byte[]> Payload() {
        var result = new Dictionary<string, byte[]>();
        using (Stream raw = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.zip"))
        using (var archive = new ZipArchive(raw, ZipArchiveMode.Read)) {
            foreach (ZipArchiveEntry e in archive.Entries) if (!string.IsNullOrEmpty(e.Name)) {
                string name = e.FullName.Replace('/', '\\');
                CheckedPath(Path.Combine(Path.GetTempPath(), "CdrSpotOutline"), name);
                using (Stream stream = e.Open())
                using (var memory = new MemoryStream()) { stream.CopyTo(memory); result.Add(name, memory.ToArray()); }
            }
        }
        return result;
    }
    /// <summary>
    /// Rejects names that could leave root: blank names, any colon (drive letters or stream names),
    /// empty segments from leading, trailing or doubled separators, "." and "..", and segments
    /// ending in a dot or space, which Windows trims silently. Returns the full combined path.
    /// </summary>
    private static string CheckedPath(string root, string name) {
        if (string.IsNullOrWhiteSpace(name) || name.Contains(':') || name.Split('\\', '/').Any(p => p.Length == 0 || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ")))
            throw new InvalidOperationException("组件路径校验失败：" + name);
        string full = Path.GetFullPath(Path.Combine(root, name));
        // Trimming and re-adding the separator makes roots with and without a trailing slash
        // compare alike, keeps a root "a" from matching "ab\x", and means root itself never
        // qualifies.
        if (Path.IsPathRooted(name) || !full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("组件路径校验失败：" + name);
        return full;
    }
    /// <summary>
    /// Returns only processes whose main module is this installation's executable; the caller owns
    /// the returned objects and must dispose them. A process whose module cannot be read is fatal
    /// only while it is still alive, since an exited one no longer matters.
    /// </summary>
    private static List<Process> RunningProcesses(CorelInstallation installation) {
        var matches = new List<Process>();
        Process[] candidates = Process.GetProcessesByName("CorelDRW");
        try {
            foreach (Process process in candidates) {
                try {
                    if (!process.HasExited && string.Equals(process.MainModule.FileName, Path.GetFullPath(installation.Exe), StringComparison.OrdinalIgnoreCase)) matches.Add(process);
                } catch (Exception e) when (e is Win32Exception || e is InvalidOperationException) {
                    if (!process.HasExited) throw new InvalidOperationException("无法确认 CorelDRAW 进程所属版本，请保存文件并手动退出后重试。", e);
                }
            }
            return matches;
        } catch {
            foreach (Process match in matches) match.Dispose();
            throw;
        } finally {
            foreach (Process process in candidates) if (!matches.Contains(process)) process.Dispose();
        }
    }
    /// <summary>
    /// Disposes every matched process even though only the count is returned.
    /// </summary>
    public static int RunningCount(CorelInstallation installation) {
        List<Process> processes = RunningProcesses(installation);
        try { return processes.Count; }
        finally { foreach (Process process in processes) process.Dispose(); }
    }
    /// <summary>
    /// Asks each matching process to close its main window, which lets the application prompt for
    /// unsaved work, and counts those where the request could not be sent, such as a process with
    /// no main window. It does not wait for exits, and an InvalidOperationException from a process
    /// that has just exited is ignored.
    /// </summary>
    public static int RequestClose(CorelInstallation installation) {
        List<Process> processes = RunningProcesses(installation);
        int failed = 0;
        try {
            foreach (Process process in processes) {
                try { if (!process.HasExited && !process.CloseMainWindow()) failed++; }
                catch (InvalidOperationException) { if (!process.HasExited) throw; }
            }
            return failed;
        } finally {
            foreach (Process process in processes) process.Dispose();
        }
    }
    public static void CheckClosed(CorelInstallation installation) {
        // Any live matching process blocks, and the message names the installation through its
        // Label.
        if (RunningCount(installation) > 0) throw new InvalidOperationException("请先保存文件并退出 " + installation.Label + "，也可使用“一键强制结束所有 CDR”后重试。");
    }
    /// <summary>
    /// Reads source in 128 KiB blocks, optionally copies each block to destination, hashes all
    /// bytes with SHA-256 and reports the running byte total after every block. It returns 64
    /// uppercase hex digits; with a null destination it only hashes.
    /// </summary>
    private static string Transfer(Stream source, Stream destination, Action<long> progress = null) {
        byte[] buffer = new byte[128 * 1024];
        long copied = 0;
        using (SHA256 sha = SHA256.Create()) {
            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
                if (destination != null) destination.Write(buffer, 0, count);
                // The input buffer doubles as the output buffer; a hash transform copies input to
                // output unchanged, so the data is not altered.
                sha.TransformBlock(buffer, 0, count, buffer, 0);
                copied += count;
                if (progress != null) progress(copied);
            }
            // The empty final block completes the hash, so an empty source still yields the digest
            // of zero bytes.
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return BitConverter.ToString(sha.Hash).Replace("-", "");
        }
    }
    /// <summary>
    /// Maps each path in the scope's release manifest to its sha256 string. Without a manifest the
    /// main scope goes on with an empty map and no hash checks, while the OCR scope fails.
    /// </summary>
    private static Dictionary<string, string> ExpectedHashes(Dictionary<string, ZipArchiveEntry> entries) {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ZipArchiveEntry manifest; if (!entries.TryGetValue(ReleaseManifest, out manifest)) { if (IsOcrComponent) throw new InvalidDataException("OCR 与字体识别组件安装清单缺失。"); return result; }
        if (manifest.Length > 4194304L) throw new InvalidDataException("安装清单大小无效。");
        using (Stream stream = manifest.Open()) using (var reader = new StreamReader(stream)) {
            Dictionary<string, object> json = new JavaScriptSerializer { MaxJsonLength = 4194304 }.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            if (IsOcrComponent) { object p, s, r, v; if (!json.TryGetValue("product", out p) || !Equals(p, "CdrSpotOutline.OcrRuntime") || !json.TryGetValue("schemaVersion", out s) || !Equals(s, 1) || !json.TryGetValue("runtimeContract", out r) || !Equals(r, 1) || !json.TryGetValue("componentVersion", out v) || !Equals(v, Assembly.GetExecutingAssembly().GetName().Version.ToString(3))) throw new InvalidDataException("OCR 与字体识别组件版本不兼容。"); }
            foreach (Dictionary<string, object> file in (System.Collections.IEnumerable)json["files"]) {
                string path = ((string)file["path"]).Replace('/', '\\'), hash = (string)file["sha256"];
                // Each listed path must be an archive entry, appear once and carry exactly 64 hex
                // digits.
                if (!entries.ContainsKey(path) || !Regex.IsMatch(hash, "^[a-fA-F0-9]{64}$") || result.ContainsKey(path)) throw new InvalidDataException("安装清单校验失败。");
                result.Add(path, hash);
            }
        }
        // Every archive entry except the manifest itself must have a hash, so an unlisted file
        // fails before anything is touched.
        if (entries.Keys.Any(n => !n.Equals(ReleaseManifest, StringComparison.OrdinalIgnoreCase) && !result.ContainsKey(n))) throw new InvalidDataException("安装清单缺少组件。");
        return result;
    }
    /// <summary>
    /// Discards the InstallResult and reports no progress.
    /// </summary>
    public static void Deploy(string target, bool uninstall) { DeployWithProgress(target, uninstall, null); }
    public static InstallResult DeployWithProgress(string target, bool uninstall, IProgress<InstallProgress> progress) {
        // Backups go under the user's local application data, outside the plugin folder being
        // changed.
        return DeployCore(target, uninstall, progress, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CdrSpotOutline", "InstallBackups"));
    }
    internal static InstallResult DeployCore(string target, bool uninstall, IProgress<InstallProgress> progress, string backupRoot) {
        // The lock name holds a SHA-256 of the upper-cased full path, so spellings that differ
        // only in case share one lock and the name holds only hex digits after its prefix.
        string targetKey; using (var sha = SHA256.Create()) targetKey = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(target).ToUpperInvariant()))).Replace("-", "");
        using (var mutex = new Mutex(false, @"Local\CdrSpotOutlineInstall" + targetKey)) {
            bool ownsMutex;
            // WaitOne(0) does not wait, so a second operation on the same folder fails at once; an
            // abandoned mutex means the earlier holder ended without releasing it, and ownership
            // passes here anyway.
            try { ownsMutex = mutex.WaitOne(0); } catch (AbandonedMutexException) { ownsMutex = true; }
            if (!ownsMutex) throw new InvalidOperationException("此目录正在安装或卸载，请等待当前操作完成。");
            try { return DeployFiles(target, uninstall, progress, backupRoot); } finally { mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// The target must be a folder named CdrSpotOutline. Progress runs from 0 to 20% while existing
    /// files are scanned, 20 to 60% while staging, 60 to 80% while backing up, 80 to 99% while
    /// applying, and 100% at the end.
    /// </summary>
    private static InstallResult DeployFiles(string target, bool uninstall, IProgress<InstallProgress> progress, string backupRoot) {
        target = Path.GetFullPath(target);
        if (!string.Equals(Path.GetFileName(target), "CdrSpotOutline", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("插件目录校验失败。");
        var report = new Reporter(progress);
        report.Send("检查现有组件", 0);
        using (Stream raw = OpenPayload())
        using (var archive = new ZipArchive(raw, ZipArchiveMode.Read)) {
            // Extract and verify every component first. A corrupt installer
            // must not delete an existing installation.
            Dictionary<string, ZipArchiveEntry> entries = Entries(archive);
            // Uninstall needs no hashes, so a missing or mismatched manifest does not block
            // removal.
            Dictionary<string, string> expectedHashes = uninstall ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : ExpectedHashes(entries);
            string receiptPath = Path.Combine(target, Receipt);
            // Both receipts are read whatever the scope, because OCR files may be listed in the
            // main receipt; those entries are treated as OCR-owned.
            string[] previousReceipt = ReadReceipt(target, "installed-files.txt");
            string[] previousOcrReceipt = ReadReceipt(target, "ocr-installed-files.txt");
            // The OCR receipt may hold only OCR component paths.
            if (previousOcrReceipt.Any(n => !IsComponentFile(n))) throw new InvalidDataException("OCR 与字体识别组件的已安装清单范围无效。");
            string[] previousComponents = previousReceipt.Where(IsComponentFile).ToArray();
            // The OCR scope owns its receipt plus OCR files from the main receipt; the main scope
            // owns main-receipt entries that are neither OCR files nor the OCR receipt.
            string[] ownedComponents = IsOcrComponent
                ? previousOcrReceipt.Concat(previousComponents).ToArray()
                : previousReceipt.Where(n => !IsComponentFile(n) && !n.Equals("ocr-installed-files.txt", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Owned names are this payload, earlier owned names and this scope's receipt, plus
            // CdrSpotOutline.dll for the main scope. On install an owned name missing from the
            // payload is deleted; on uninstall every owned file present is deleted.
            string[] owned = entries.Keys
                .Concat(ownedComponents)
                .Concat(IsOcrComponent ? new[] { Receipt } : new[] { "CdrSpotOutline.dll", Receipt })
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Every name is checked against the real target before any file is opened or changed.
            foreach (string name in owned) CheckedPath(target, name);
            var result = new InstallResult();
            var unchanged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The floor of 1 keeps the percentage division from dividing by zero when no owned
            // file exists yet.
            long scanTotal = Math.Max(1, owned.Sum(n => File.Exists(CheckedPath(target,n)) ? new FileInfo(CheckedPath(target,n)).Length : 0));
            long scanned = 0;
            foreach (string name in owned) {
                string path = CheckedPath(target, name);
                // Opening for ReadWrite with FileShare.None fails while any other process holds
                // the file open, so a file in use stops the run here, before staging or backup.
                if (File.Exists(path)) using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                    string expected;
                    // A file counts as unchanged only when it has a manifest hash, its length
                    // equals the entry's, and its content hash matches; the length test avoids
                    // hashing files that cannot match.
                    if (!uninstall && expectedHashes.TryGetValue(name, out expected) && entries[name].Length == stream.Length &&
                        Transfer(stream, null, n => report.Send("检查现有组件", 20 * (scanned + n) / scanTotal)).Equals(expected, StringComparison.OrdinalIgnoreCase)) unchanged.Add(name);
                    scanned += stream.Length;
                }
                report.Send("检查现有组件", 20 * scanned / scanTotal);
            }
            // Staging beside the target keeps the later Move and Replace calls within one volume;
            // the GUID keeps separate runs from sharing a stage folder.
            string staging = Path.Combine(Path.GetDirectoryName(target), ".CdrSpotOutline-stage-" + Guid.NewGuid().ToString("N"));
            // A staged value is the path of new content, or null to mean delete; backups map names
            // to backup copies, and completed records applied names in order for rollback.
            var staged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var backups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var completed = new List<string>();
            try {
                long prepareTotal = Math.Max(1, entries.Where(p => !unchanged.Contains(p.Key)).Sum(p => p.Value.Length));
                long prepared = 0;
                foreach (string name in owned) {
                    if (name.Equals(Receipt, StringComparison.OrdinalIgnoreCase)) continue;
                    string path = CheckedPath(target, name);
                    // Entries already found unchanged are counted and skipped without being
                    // extracted.
                    if (!uninstall && entries.ContainsKey(name)) {
                        if (unchanged.Contains(name)) { result.Unchanged++; continue; }
                        string stagedPath = CheckedPath(staging, name); Directory.CreateDirectory(Path.GetDirectoryName(stagedPath));
                        string hash, expected; bool destinationCurrent;
                        using (Stream source = entries[name].Open()) using (var destination = File.Create(stagedPath))
                            hash = Transfer(source, destination, n => report.Send("准备安装文件", 20 + 40 * (prepared + n) / prepareTotal));
                        // The staged copy must match the entry's length and, when listed, its
                        // manifest hash.
                        if (new FileInfo(stagedPath).Length != entries[name].Length || (expectedHashes.TryGetValue(name, out expected) && !hash.Equals(expected, StringComparison.OrdinalIgnoreCase))) throw new IOException("安装文件校验失败：" + name);
                        prepared += entries[name].Length;
                        // Hashing the staged file again from disk catches a write that differs
                        // from the bytes hashed while copying.
                        using (var verify = File.OpenRead(stagedPath)) if (!Transfer(verify, null).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new IOException("安装文件写入校验失败：" + name);
                        destinationCurrent = false;
                        // Even without a manifest hash, a destination whose length and content
                        // already match the staged copy is left alone and counted as unchanged.
                        if (File.Exists(path) && new FileInfo(path).Length == entries[name].Length) using (var current = File.OpenRead(path)) destinationCurrent = Transfer(current, null).Equals(hash, StringComparison.OrdinalIgnoreCase);
                        if (destinationCurrent) result.Unchanged++; else staged.Add(name, stagedPath);
                    } else if (File.Exists(path)) staged.Add(name, null);
                }
                // Stages a receipt with distinct names, one per line plus a trailing newline, in
                // UTF-8 without a BOM. An empty list stages deletion of an existing receipt, and
                // identical content stages nothing; the stage folder is created here because no
                // other file may have been staged.
                Action<string, IEnumerable<string>> writeReceipt = (receipt, names) => {
                    string receiptFile = CheckedPath(target, receipt);
                    string[] distinct = names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    if (distinct.Length == 0) { if (File.Exists(receiptFile)) staged.Add(receipt, null); return; }
                    string content = string.Join(Environment.NewLine, distinct) + Environment.NewLine;
                    if (!File.Exists(receiptFile) || File.ReadAllText(receiptFile) != content) { Directory.CreateDirectory(staging); string stagedReceipt = Path.Combine(staging, receipt); File.WriteAllText(stagedReceipt, content, new UTF8Encoding(false)); staged.Add(receipt, stagedReceipt); }
                };
                if (!uninstall) writeReceipt(Receipt, entries.Keys);
                else if (File.Exists(receiptPath)) staged.Add(Receipt, null);
                // When the main receipt still lists OCR files, both receipts are rewritten to move
                // them: e.g. with CdrSpotOutline.dll and Ocr\a.bin in the main receipt, the main
                // installer adds Ocr\a.bin to the OCR receipt and writes its own receipt with only
                // its payload.
                if (previousComponents.Length > 0) {
                    if (IsOcrComponent) writeReceipt("installed-files.txt", previousReceipt.Where(n => !IsComponentFile(n) && !n.Equals("ocr-installed-files.txt", StringComparison.OrdinalIgnoreCase)));
                    else writeReceipt("ocr-installed-files.txt", previousOcrReceipt.Concat(previousComponents));
                }
                long backupTotal = Math.Max(1, staged.Keys.Sum(n => File.Exists(CheckedPath(target,n)) ? new FileInfo(CheckedPath(target,n)).Length : 0));
                long backedUp = 0;
                foreach (string name in staged.Keys) {
                    string destinationPath = CheckedPath(target, name);
                    if (File.Exists(destinationPath)) {
                        // The backup folder is created on the first existing file, named by local
                        // time plus a GUID, and records the target path and every staged name,
                        // including ones with no current file.
                        if (result.BackupDirectory == null) {
                            result.BackupDirectory = Path.Combine(backupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                            Directory.CreateDirectory(result.BackupDirectory);
                            File.WriteAllText(Path.Combine(result.BackupDirectory, "installation.txt"), target);
                            File.WriteAllLines(Path.Combine(result.BackupDirectory, "changed-files.txt"), staged.Keys);
                        }
                        string backupPath = CheckedPath(result.BackupDirectory, name);
                        Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                        // Reopening exclusively makes a file opened elsewhere since the scan fail
                        // here, before it is replaced.
                        using (var source = new FileStream(destinationPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        using (var destination = File.Create(backupPath)) { Transfer(source, destination, n => report.Send("备份更新文件", 60 + 20 * (backedUp + n) / backupTotal)); backedUp += source.Length; }
                        backups.Add(name, backupPath);
                    }
                }
                report.Send(uninstall ? "卸载组件" : "安装组件", 80);
                // Both receipt names end in installed-files.txt, so they sort after all other
                // changes, which keep their staged order; receipts change only once the files are
                // in place.
                foreach (var change in staged.OrderBy(c => c.Key.EndsWith("installed-files.txt", StringComparison.OrdinalIgnoreCase) ? 1 : 0)) {
                    string path = CheckedPath(target, change.Key);
                    if (change.Value == null) { File.Delete(path); result.Removed++; }
                    else { Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // Replace swaps an existing file in place with no extra backup, while Move
                        // covers new files; both consume the staged copy.
                        if (File.Exists(path)) File.Replace(change.Value, path, null); else File.Move(change.Value, path);
                        result.Written++; }
                    completed.Add(change.Key);
                    report.Send(uninstall ? "卸载组件" : "安装组件", 80 + (19.0 * completed.Count / Math.Max(1, staged.Count)));
                }
                // The folder is removed only when empty, so files of the other scope or unrelated
                // files keep it in place.
                if (uninstall && Directory.Exists(target) && !Directory.EnumerateFileSystemEntries(target).Any()) Directory.Delete(target);
                report.Send(uninstall ? "卸载完成" : "安装完成", 100);
                return result;
            } catch (Exception first) {
                var recovery = new List<Exception>();
                foreach (string name in completed.AsEnumerable().Reverse()) try {
                    string path = CheckedPath(target, name);
                    string backup;
                    if (backups.TryGetValue(name, out backup)) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.Copy(backup, path, true); }
                    else if (File.Exists(path)) File.Delete(path);
                } catch (Exception failure) { recovery.Add(failure); }
                // If any restore fails, the error names the backup folder and wraps the first
                // error with every restore error; otherwise the first error is rethrown unchanged.
                if (recovery.Count > 0) throw new IOException("安装未完成，部分文件需要从备份恢复：" + result.BackupDirectory, new AggregateException(new[] { first }.Concat(recovery)));
                throw;
            } finally { try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
    /// <summary>
    /// Clamps and truncates percent to 0–100, e.g. 37.9 becomes 37. A report repeating the last
    /// stage and percent within 150 ms is dropped, while any change of stage or percent is sent at
    /// once.
    /// </summary>
    private sealed class Reporter {
        private readonly IProgress<InstallProgress> progress;
        private string lastStage;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private int lastPercent = -1;
        public Reporter(IProgress<InstallProgress> progress) { this.progress = progress; }
        public void Send(string stage, double percent) {
            int value = Math.Max(0, Math.Min(100, (int)percent));
            if (stage == lastStage && value == lastPercent && clock.ElapsedMilliseconds < 150) return;
            lastStage = stage; lastPercent = value; clock.Restart();
            if (progress != null) progress.Report(new InstallProgress { Stage = stage, Percent = value });
        }
    }
}
}
