/*
 * Stores generated SVG or PNG previews in a per-instance temp directory, keeping one current file
 * per key and returning a preview URL named after it. Save writes the new file, checks the size
 * budgets, records it, and only then deletes the key's previous file, so both exist briefly. Clear
 * deletes all recorded files, and Dispose also removes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CdrSpotOutline
{
    /// <summary>
    /// Owns the current temporary WebView2 preview resources.
    /// A new set can be saved before the previous set is deleted, but each individual
    /// resource is capped to prevent unbounded growth while a dialog remains open.
    /// </summary>
    internal sealed class PlatePreviewResources : IDisposable
    {
        internal const long MaximumResourceBytes = 64L * 1024L * 1024L;
        /// <summary>
        /// Budget for the sum of every key's current file, counting the new file in place of the
        /// one it replaces.
        /// </summary>
        private const long MaximumTotalBytes = 256L * 1024L * 1024L;

        private readonly Dictionary<string, string> files = new Dictionary<string, string>();
        internal readonly string DirectoryPath = Path.Combine(Path.GetTempPath(), "CdrPlateResources-" + Guid.NewGuid().ToString("N"));

        internal PlatePreviewResources()
        {
            Directory.CreateDirectory(DirectoryPath);
        }

        internal string Save(string key, string extension, Action<Stream> write)
        {
            if (extension != "svg" && extension != "png")
            {
                throw new ArgumentException("预览格式无效。");
            }
            string name = Guid.NewGuid().ToString("N") + "." + extension;
            string path = Path.Combine(DirectoryPath, name);
            string oldPath;
            // oldPath stays null when the key has no file yet.
            files.TryGetValue(key, out oldPath);
            try
            {
                using (FileStream stream = File.Create(path))
                {
                    write(stream);
                }
                long created = new FileInfo(path).Length;
                long total = created;
                // Sums the other keys' files only; for example, a 60 MB new file beside 200 MB of
                // other files totals 260 MB and fails the check.
                foreach (string old in files.Values)
                {
                    if (old != oldPath && File.Exists(old))
                    {
                        total += new FileInfo(old).Length;
                    }
                }
                if (created > MaximumResourceBytes || total > MaximumTotalBytes)
                {
                    throw new InvalidOperationException("当前预览超过资源预算，请使用像素预览或减少叠加页面。");
                }
                // Reached only after both checks pass, so a failed save keeps the key's previous
                // file and entry.
                files[key] = path;
                if (oldPath != null)
                {
                    TryDelete(oldPath);
                }
                return "https://preview.cdr.local/" + name;
            }
            catch
            {
                // Removes the half-written or over-budget file before rethrowing.
                TryDelete(path);
                throw;
            }
        }

        internal void Clear()
        {
            foreach (string path in files.Values)
            {
                TryDelete(path);
            }
            files.Clear();
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public void Dispose()
        {
            Clear();
            // Non-recursive, so it fails if any unrecorded file remains, and that failure is
            // ignored.
            try { Directory.Delete(DirectoryPath, recursive: false); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
