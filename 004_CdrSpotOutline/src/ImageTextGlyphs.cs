/*
 * Keeps glyph raster features in memory, one page per text, and stores each page in a binary file
 * named by the SHA-256 hash of that text. The file also holds the settings, face, file and catalog
 * types of a font library. Get returns a page from memory or loads it from disk, and any load
 * failure yields an empty page. Flush writes only pages whose Dirty flag is set, going through a
 * temp file, and then Trim evicts the least recently used pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Media;
using System.Web.Script.Serialization;
using System.Windows;

namespace CdrSpotOutline
{
    /// <summary>
    /// Pages are keyed by their full text, and the shared sequence counter stamps each access so
    /// that Trim can evict in recency order.
    /// </summary>
    internal sealed class ImageTextFontGlyphCache
    {
        /// <summary>
        /// Values maps a codes string to its raster, and Used holds the sequence stamp of the last
        /// Get.
        /// </summary>
        internal sealed class Page
        {
            internal string Text;
            internal bool Dirty;
            internal long Used;
            internal readonly Dictionary<string, FontRaster> Values = new Dictionary<string, FontRaster>();
        }
        readonly string directory;
        readonly Dictionary<string, Page> pages = new Dictionary<string, Page>();
        long sequence;
        internal ImageTextFontGlyphCache(string directory) { this.directory = directory; }
        /// <summary>
        /// BitConverter gives "AB-CD-..." for the 32 hash bytes, so removing the dashes leaves 64
        /// uppercase hex characters and a fixed-length name for any text.
        /// </summary>
        string PathFor(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return Path.Combine(directory, BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(text))).Replace("-", "") + ".bin");
        }
        /// <summary>
        /// A hit only bumps Used. A miss builds a new page and fills it from disk.
        /// OperationCanceledException is not in the catch filter, so cancellation propagates and
        /// the page is not registered.
        /// </summary>
        internal Page Get(string text, CancellationToken token)
        {
            Page page;
            if (pages.TryGetValue(text, out page))
            {
                page.Used = ++sequence;
                return page;
            }
            page = new Page { Text = text, Used = ++sequence };
            try
            {
                string path = PathFor(text);
                // A missing file or one over 64 MiB leaves the page empty without reading it.
                if (File.Exists(path) && new FileInfo(path).Length <= 64L * 1024 * 1024)
                    using (FileStream stream = File.OpenRead(path))
                    using (BinaryReader reader =
                        new BinaryReader(stream, Encoding.UTF8))
                    {
                        // The layout is an Int32 version 3 and an Int32 count, then for each entry
                        // a length-prefixed string, six doubles and 768 shape bytes, which is 816
                        // bytes after the string.
                        if (reader.ReadInt32() != 3) throw new InvalidDataException();
                        int count = reader.ReadInt32();
                        if (count < 0 || count > 50000)
                            throw new InvalidDataException();
                        for (int i = 0; i < count; i++)
                        {
                            token.ThrowIfCancellationRequested();
                            string codes = reader.ReadString();
                            if (codes.Length > 4096) throw new InvalidDataException();
                            FontRaster value = new FontRaster
                            {
                                Aspect = reader.ReadDouble(),
                                InkHeight = reader.ReadDouble(),
                                InkWidth = reader.ReadDouble(),
                                InkLeft = reader.ReadDouble(),
                                InkTop = reader.ReadDouble(),
                                InkDensity = reader.ReadDouble(),
                                ColorHex = "#000000", BackgroundHex = "#FFFFFF",
                                Shape = reader.ReadBytes(768)
                            };
                            // ReadBytes returns fewer bytes at end of stream, so the 768 length
                            // check catches truncation. The colours are not stored and are always
                            // reset to black on white.
                            if (value.Shape.Length != 768 ||
                                !Finite(value.Aspect) || !Finite(value.InkHeight) ||
                                !Finite(value.InkWidth) || !Finite(value.InkLeft) ||
                                !Finite(value.InkTop) || !Finite(value.InkDensity) ||
                                value.Aspect <= 0 || value.InkHeight <= 0 ||
                                value.InkWidth <= 0 || value.InkDensity < 0 ||
                                value.InkDensity > 1) throw new InvalidDataException();
                            page.Values[codes] = value;
                        }
                        // Trailing bytes reject the whole file, just as a short file does.
                        if (stream.Position != stream.Length)
                            throw new InvalidDataException();
                    }
            }
            catch (Exception error) when (CacheError(error) || error is InvalidDataException) { page.Values.Clear(); }
            // An empty page is registered even after a failure, so the file is not read again
            // until the page is evicted.
            pages[text] = page;
            return page;
        }
        static bool Finite(double number)
        {
            return !double.IsNaN(number) && !double.IsInfinity(number);
        }
        static bool CacheError(Exception e)
        {
            return e is IOException || e is UnauthorizedAccessException ||
                e is ArgumentException;
        }
        /// <summary>
        /// Each dirty page is written on its own, and IO errors skip just that page. Trim runs in
        /// the finally block, even after cancellation.
        /// </summary>
        internal void Flush(CancellationToken token)
        {
            try
            {
                foreach (Page page in pages.Values.Where(p => p.Dirty))
                {
                    token.ThrowIfCancellationRequested();
                    string temp = null;
                    try
                    {
                        Directory.CreateDirectory(directory);
                        string path = PathFor(page.Text);
                        // The temp file sits beside the target, so Replace or Move stays within
                        // one directory.
                        temp = path + "." + Guid.NewGuid().ToString("N");
                        using (FileStream stream = File.Create(temp))
                        using (BinaryWriter writer = new BinaryWriter(stream, new UTF8Encoding(false)))
                        {
                            writer.Write(3);
                            writer.Write(page.Values.Count);
                            foreach (KeyValuePair<string, FontRaster> item in page.Values)
                            {
                                token.ThrowIfCancellationRequested();
                                FontRaster value = item.Value;
                                writer.Write(item.Key);
                                writer.Write(value.Aspect); writer.Write(value.InkHeight);
                                writer.Write(value.InkWidth); writer.Write(value.InkLeft);
                                writer.Write(value.InkTop); writer.Write(value.InkDensity);
                                writer.Write(value.Shape);
                            }
                        }
                        // File.Replace needs an existing destination, so a first write uses Move
                        // instead.
                        if (File.Exists(path)) File.Replace(temp, path, null);
                        else File.Move(temp, path);
                        // Dirty is cleared only after the file is in place, so a failed write is
                        // retried on the next Flush.
                        page.Dirty = false;
                    }
                    catch (Exception error) when (CacheError(error)) { }
                    finally
                    {
                        // After a successful Replace or Move the temp file is gone, so this only
                        // removes leftovers from failed writes.
                        try { if (temp != null && File.Exists(temp)) File.Delete(temp); }
                        catch (Exception error) when (CacheError(error)) { }
                    }
                }
            }
            finally { Trim(); }
        }
        /// <summary>
        /// Removes pages in ascending Used order until the total entries are at most 20000 and
        /// there are at most 24 pages. For example, 26 pages holding 15000 entries lose the two
        /// oldest.
        /// </summary>
        internal void Trim()
        {
            int count = pages.Values.Sum(p => p.Values.Count);
            // ToArray snapshots the order, because removing from the dictionary while enumerating
            // it would throw.
            foreach (Page page in pages.Values.OrderBy(p => p.Used).ToArray())
            {
                if (count <= 20000 && pages.Count <= 24) break;
                pages.Remove(page.Text); count -= page.Values.Count;
            }
        }
    }
    public sealed class ImageTextFontLibrarySettings
    {
        public bool CustomFolder { get; set; }
        /// <summary>
        /// With a custom folder this is the full path, upper-cased and with its trailing separator
        /// cut, so "d:\fonts\" and "D:\Fonts" give the same identity.
        /// </summary>
        public string Identity
        {
            get
            {
                if (!CustomFolder) return "installed";
                return Path.GetFullPath(Folder.Trim()).TrimEnd(Path.DirectorySeparatorChar)
                    .ToUpperInvariant();
            }
        }
        public string Folder { get; set; } = "";
        /// <summary>
        /// Only custom folders are checked. An empty, relative or URL-like path throws, with a
        /// message giving example local and share paths.
        /// </summary>
        public void Validate()
        {
            if (!CustomFolder) return;
            if (string.IsNullOrWhiteSpace(Folder) || !Path.IsPathRooted(Folder.Trim()) ||
                Folder.Contains("://"))
                throw new InvalidOperationException(
                    "请输入本地文件夹或 NAS 共享路径，例如 D:\\字体库 或 \\\\NAS\\Fonts。");
            // Reading Identity here makes GetFullPath errors for a malformed path surface during
            // validation.
            _ = Identity;
        }
    }
    public sealed class ImageTextFontFace
    {
        public string Family { get; set; }
        public string Source { get; set; }
        public string File { get; set; }
        public string Key { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public int FamilyKind { get; set; }
        public int[] Coverage { get; set; }
        /// <summary>
        /// Coverage is a flat array of inclusive [start, end] pairs sorted ascending, searched by
        /// binary search over the pairs. With {65,90,97,122}, 'c' (99) is above 90 at n=0, so lo
        /// becomes 1, and n=1 finds it inside 97..122.
        /// </summary>
        public bool Contains(char c)
        {
            int lo = 0, hi = Coverage.Length / 2 - 1;
            while (lo <= hi)
            {
                int n = (lo + hi) / 2;
                if (c < Coverage[n * 2]) hi = n - 1;
                else if (c > Coverage[n * 2 + 1]) lo = n + 1;
                else return true;
            }
            return false;
        }
        /// <summary>
        /// Throws IOException when the cached File is missing, yet the typeface itself is built
        /// from Source.
        /// </summary>
        public Typeface Typeface()
        {
            if (!System.IO.File.Exists(File))
                throw new IOException("字体缓存文件不可用，请在字体库中更新索引：" + Family);
            return new Typeface(new FontFamily(Source),
                Italic ? FontStyles.Italic : FontStyles.Normal,
                Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        }
    }
    public sealed class ImageTextFontFile
    {
        public string Path { get; set; }
        public long Bytes { get; set; }
        public long Modified { get; set; }
        public string Hash { get; set; }
        public string LocalFile { get; set; }
        public List<ImageTextFontFace> Faces { get; set; } = new List<ImageTextFontFace>();
    }
    /// <summary>
    /// Properties marked ScriptIgnore are left out by JavaScriptSerializer, so they exist only at
    /// runtime.
    /// </summary>
    public sealed class ImageTextFontCatalog
    {
        public int Version { get; set; } = 1;
        public string Identity { get; set; }
        public string BuiltAt { get; set; }
        public bool CustomFolder { get; set; }
        public int ReusedFiles { get; set; }
        public int UpdatedFiles { get; set; }
        public string SharedRevision { get; set; }
        [ScriptIgnore] public string Notice { get; set; }
        [ScriptIgnore] public string FeatureDirectory { get; set; }
        [ScriptIgnore] public string SharedFeatureDirectory { get; set; }
        public List<string> Skipped { get; set; } = new List<string>();
        public List<ImageTextFontFile> Files { get; set; } = new List<ImageTextFontFile>();
        /// <summary>
        /// Rebuilt on each access: faces from all files, deduplicated by Key, keeping the first one
        /// in file order.
        /// </summary>
        [ScriptIgnore] public List<ImageTextFontFace> Faces =>
            Files.SelectMany(f => f.Faces).GroupBy(f => f.Key)
                .Select(g => g.First()).ToList();
    }
}
