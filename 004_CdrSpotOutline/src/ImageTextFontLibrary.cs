/*
 * Indexes fonts and keeps a JSON catalog of them on local disk, with one catalog per settings
 * identity. Each usable face is recorded with its Basic Multilingual Plane character coverage as
 * pairs of ranges. GetAsync is the entry point. It serializes work per catalog path with an
 * in-process semaphore, runs on a below-normal-priority pool thread, and then returns the stored
 * catalog, rebuilds it, or takes the custom-folder path. For a custom folder, the fonts are copied
 * into a local cache named by content hash, and a shared index inside that folder lets several
 * users reuse a single scan under an exclusive lock file. Every JSON file is written to a
 * temporary file first and then moved or replaced into place.
 */
using System.Linq;

namespace CdrSpotOutline
{
    public sealed partial class ImageTextFontLibrary
    {
        /// <summary>
        /// Local working directory. It holds settings.json, the catalog-*.json files, the
        /// hash-named font copies under "files" and the "features" directory.
        /// </summary>
        readonly string root;
        /// <summary>
        /// Name of the subdirectory created inside a custom font folder. It holds the shared index
        /// and the update lock, and Enumerate never descends into it.
        /// </summary>
        const string SharedDirectory = ".cdr-font-library";
        /// <summary>
        /// One single-slot semaphore per catalog path, keyed case-insensitively. Because the field
        /// is static, every instance in the process waits on the same gate for the same catalog.
        /// Entries are never removed.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string,
            System.Threading.SemaphoreSlim> gates = new System.Collections.Concurrent.ConcurrentDictionary<
                string, System.Threading.SemaphoreSlim>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When no directory is given, the library lives in a FontLibrary folder under
        /// Settings.DataDirectory.
        /// </summary>
        public ImageTextFontLibrary(string directory = null)
        {
            root = directory ?? System.IO.Path.Combine(
                Settings.DataDirectory, "FontLibrary"
            );
        }
        /// <summary>
        /// A new serializer is created on every call. The default JSON length limit is raised to
        /// 128 MiB, the same 1 &lt;&lt; 27 bytes used as the file and index size limit elsewhere.
        /// </summary>
        static System.Web.Script.Serialization.JavaScriptSerializer Json()
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = 128 * 1024 * 1024
            };
        }
        /// <summary>
        /// Returns the SHA-256 digest as 64 uppercase hex characters with the dashes that
        /// BitConverter inserts removed.
        /// </summary>
        static string Hash(byte[] data)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return System.BitConverter.ToString(sha.ComputeHash(data))
                    .Replace("-", "");
        }
        /// <summary>
        /// The identity is hashed so that the file name has a fixed length and safe characters
        /// whatever the folder path contains. The same path also keys the gates dictionary.
        /// </summary>
        public string IndexPath(ImageTextFontLibrarySettings settings)
        {
            settings.Validate();
            return System.IO.Path.Combine(
                root, "catalog-" + Hash(System.Text.Encoding.UTF8.GetBytes(
                    settings.Identity)) + ".json"
            );
        }
        /// <summary>
        /// A missing settings file is not an error and yields default settings. A file that exists
        /// but cannot be read, parsed or validated is reported as a single
        /// InvalidOperationException carrying the original as its inner exception.
        /// </summary>
        public ImageTextFontLibrarySettings LoadSettings()
        {
            string file = System.IO.Path.Combine(root, "settings.json");
            if (!System.IO.File.Exists(file))
                return new ImageTextFontLibrarySettings();
            try
            {
                var value = Json().Deserialize<
                    ImageTextFontLibrarySettings>(
                    System.IO.File.ReadAllText(file));
                value.Validate();
                return value;
            }
            catch (System.Exception exc) when (
                exc is System.IO.IOException
                || exc is System.ArgumentException
                || exc is System.InvalidOperationException
                || exc is System.UnauthorizedAccessException)
            {
                // The ArgumentException and InvalidOperationException cases also cover failures
                // thrown by the serializer and by Validate.
                throw new System.InvalidOperationException(
                    "字体库设置无法读取，请在“字体库”中重新选择来源。", exc
                );
            }
        }
        /// <summary>
        /// Settings are validated before writing so that an invalid object is never saved and
        /// LoadSettings does not reject it later.
        /// </summary>
        public void SaveSettings(ImageTextFontLibrarySettings settings)
        {
            settings.Validate();
            Write(System.IO.Path.Combine(root, "settings.json"),
                Json().Serialize(settings));
        }
        /// <summary>
        /// Returns null whenever the stored catalog cannot be used as is, so that callers treat it
        /// like a missing catalog and rebuild. Read or parse errors also yield null instead of an
        /// exception.
        /// </summary>
        public ImageTextFontCatalog ReadCatalog(
            ImageTextFontLibrarySettings settings)
        {
            string file = IndexPath(settings);
            if (!System.IO.File.Exists(file)) return null;
            try
            {
                var catalog = Json().Deserialize<ImageTextFontCatalog>(
                    System.IO.File.ReadAllText(file));
                // The catalog is accepted only if it has version 1, the same identity as the
                // settings, a file list, and on every face a coverage array of even length, since
                // coverage is stored as start/end pairs.
                if (catalog?.Version != 1 || catalog.Identity != settings.Identity
                    || catalog.Files == null || catalog.Files.Any(f =>
                        f.Faces == null || f.Faces.Any(x => x.Coverage == null
                            || x.Coverage.Length % 2 != 0)))
                    return null;
                // The feature directories are recomputed from the current root and settings rather
                // than taken from the file.
                return FeaturePaths(catalog, settings);
            }
            catch (System.Exception exc) when (
                exc is System.IO.IOException
                || exc is System.ArgumentException
                || exc is System.InvalidOperationException
                || exc is System.UnauthorizedAccessException)
            {
                return null;
            }
        }
        /// <summary>
        /// The token cancels both the wait for the gate and the work itself. With update false, a
        /// stored catalog is returned for installed fonts, and a shared index is preferred for a
        /// custom folder.
        /// </summary>
        public async System.Threading.Tasks.Task<ImageTextFontCatalog> GetAsync(
            ImageTextFontLibrarySettings settings, bool update,
            System.Threading.CancellationToken token,
            System.IProgress<string> progress = null)
        {
            // Only CustomFolder and Folder are carried into a fresh settings object. The caller's
            // object is never changed, and any other property it holds cannot affect identity or
            // validation here.
            settings = new ImageTextFontLibrarySettings
            {
                CustomFolder = settings.CustomFolder,
                Folder = settings.Folder
            };
            settings.Validate();
            // Calls for the same catalog path run one at a time, so two rebuilds of one catalog
            // never race on its files within this process.
            var gate = gates.GetOrAdd(IndexPath(settings),
                _ => new System.Threading.SemaphoreSlim(1, 1));
            // The wait comes before the try block, so Release runs only after the gate was
            // actually taken. A cancelled wait releases nothing.
            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                return await System.Threading.Tasks.Task.Run(() =>
                {
                    // Thread-pool threads are reused, so the original priority is saved here and
                    // restored in the finally block.
                    var thread = System.Threading.Thread.CurrentThread;
                    var oldPriority = thread.Priority;
                    try
                    {
                        thread.Priority = System.Threading.ThreadPriority
                            .BelowNormal;
                        token.ThrowIfCancellationRequested();
                        // The previous catalog is read inside the gate, so it reflects any rebuild
                        // that finished while this call was waiting.
                        var previous = ReadCatalog(settings);
                        var report = new FontLibraryProgress(progress);
                        if (settings.CustomFolder)
                            return FeaturePaths(GetCustom(settings, previous,
                                update, token, report), settings);
                        // For installed fonts without update, the stored catalog is returned
                        // directly. ReadCatalog has already set its feature paths.
                        if (!update && previous != null)
                        {
                            report.Report("读取本机字体缓存…");
                            return previous;
                        }
                        return FeaturePaths(Build(settings, previous, token,
                            report), settings);
                    }
                    finally { thread.Priority = oldPriority; }
                }, token).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }
        /// <summary>
        /// Sets the local feature directory on every catalog. The shared feature directory exists
        /// only for custom folders and lives beside the shared index; it is null otherwise.
        /// </summary>
        ImageTextFontCatalog FeaturePaths(ImageTextFontCatalog catalog,
            ImageTextFontLibrarySettings settings)
        {
            catalog.FeatureDirectory = System.IO.Path.Combine(root, "features");
            catalog.SharedFeatureDirectory = settings.CustomFolder
                ? System.IO.Path.Combine(settings.Folder, SharedDirectory, "features")
                : null;
            return catalog;
        }
        /// <summary>
        /// Builds a full catalog, reusing entries from previous whose size and last-write time are
        /// unchanged. With persist false, the caller is responsible for writing the result.
        /// </summary>
        ImageTextFontCatalog Build(ImageTextFontLibrarySettings settings,
            ImageTextFontCatalog previous, System.Threading.CancellationToken token,
            System.IProgress<string> progress, bool persist = true)
        {
            var catalog = new ImageTextFontCatalog
            {
                Identity = settings.Identity,
                CustomFolder = settings.CustomFolder,
                BuiltAt = System.DateTimeOffset.Now.ToString("o")
            };
            // Earlier records keyed by source path. They are looked up case-insensitively, like
            // Windows paths.
            var old = (previous?.Files ?? new System.Collections.Generic.List<
                ImageTextFontFile>()).ToDictionary(
                    f => f.Path, System.StringComparer.OrdinalIgnoreCase);
            // Used only for installed fonts. It maps a font file to the single record built for
            // it, because several typefaces can come from one file.
            var pathCache = new System.Collections.Generic.Dictionary<
                string, ImageTextFontFile>(
                    System.StringComparer.OrdinalIgnoreCase);
            // Used only for custom folders. It maps a content hash to the first record with that
            // content, so identical files found under different paths are parsed once.
            var hashCache = new System.Collections.Generic.Dictionary<
                string, ImageTextFontFile>(
                    System.StringComparer.OrdinalIgnoreCase);
            if (settings.CustomFolder)
            {
                // An unreachable folder ends the build before anything is written, so the stored
                // catalog stays in place.
                if (!System.IO.Directory.Exists(settings.Folder))
                    throw new System.IO.IOException(
                        "字体库目录不可访问，请检查路径或 NAS 连接。已建立的缓存仍可使用。"
                    );
                int scanned = 0;
                foreach (var path in Enumerate(settings.Folder, token))
                {
                    token.ThrowIfCancellationRequested();
                    if (progress != null)
                        progress.Report("建立字体索引 " +
                            ++scanned + " · " +
                            System.IO.Path.GetFileName(path));
                    try
                    {
                        var info = new System.IO.FileInfo(path);
                        ImageTextFontFile record;
                        // A record is reused only if it has at least one face and the file's
                        // length and UTC write ticks match exactly. Any change forces a fresh copy
                        // and parse.
                        if (old.TryGetValue(path, out record) && record.Faces.Count > 0
                            && record.Bytes == info.Length
                            && record.Modified == info.LastWriteTimeUtc.Ticks)
                        {
                            // The record is reused, but its local copy may have been deleted.
                            // EnsureCached restores the copy and checks it against the recorded
                            // hash.
                            EnsureCached(record, token);
                            catalog.Files.Add(record);
                            hashCache[record.Hash] = record;
                            catalog.ReusedFiles++;
                            continue;
                        }
                        // This check rejects files already known to be over 128 MiB before any
                        // bytes are copied. CopyFont checks again while copying in case the file
                        // grows.
                        if (info.Length > (1L << 27))
                            throw new System.IO.InvalidDataException("字体文件超过 128 MB");
                        // The font is parsed from the local copy, not from the source path, so a
                        // slow or network folder is read only once.
                        record = CopyFont(info, token);
                        ImageTextFontFile same;
                        hashCache.TryGetValue(record.Hash, out same);
                        if (same != null)
                            record.Faces = same.Faces;
                        else
                        {
                            // WPF resolves the font file against a base directory URI, so the
                            // directory needs its trailing separator. Without it, the last folder
                            // name would be treated as a file.
                            var sourceDirectory =
                                System.IO.Path.GetDirectoryName(record.LocalFile)
                                + System.IO.Path.DirectorySeparatorChar;
                            foreach (var family in System.Windows.Media.Fonts.GetFontFamilies(
                                new System.Uri(sourceDirectory),
                                System.IO.Path.GetFileName(record.LocalFile)))
                                AddFaces(record, family, true, token);
                        }
                        // A file in which no face passes the AddFace filters is listed as skipped
                        // and left out of the catalog.
                        if (record.Faces.Count == 0)
                        {
                            catalog.Skipped.Add(System.IO.Path.GetFileName(path)
                                + "：未找到可用的文字字体");
                            continue;
                        }
                        catalog.Files.Add(record);
                        hashCache[record.Hash] = record;
                        catalog.UpdatedFiles++;
                    }
                    catch (System.Exception exc) when (FontError(exc))
                    {
                        // A font error affects only the current file. The scan goes on, and the
                        // file name and error message are added to Skipped.
                        catalog.Skipped.Add(System.IO.Path.GetFileName(path)
                            + "：" + exc.Message);
                    }
                }
            }
            else
            {
                // WPF already decodes the installed fonts.  Avoid parsing the
                // same files a second time.
                if (progress != null) progress.Report("建立本机字体索引…");
                // For installed fonts, each typeface WPF reports is traced back to its file
                // through the glyph typeface's FontUri. Fonts that are not backed by a local file
                // are ignored.
                foreach (var family in System.Windows.Media.Fonts.SystemFontFamilies)
                {
                    token.ThrowIfCancellationRequested();
                    foreach (var face in family.GetTypefaces())
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            System.Windows.Media.GlyphTypeface glyph;
                            if (!face.TryGetGlyphTypeface(out glyph)
                                || !glyph.FontUri.IsFile)
                                continue;
                            string source = glyph.FontUri.LocalPath;
                            ImageTextFontFile record;
                            // The first typeface seen from a file creates or reuses that file's
                            // record. Later typefaces from the same file attach to that record.
                            if (!pathCache.TryGetValue(source, out record))
                            {
                                var info = new System.IO.FileInfo(source);
                                ImageTextFontFile oldRecord;
                                // An unchanged installed file keeps its old record, including its
                                // faces. Otherwise the file is hashed in place, since installed
                                // fonts are not copied.
                                if (old.TryGetValue(source, out oldRecord)
                                    && oldRecord.Bytes == info.Length
                                    && oldRecord.Modified
                                        == info.LastWriteTimeUtc.Ticks)
                                {
                                    record = oldRecord;
                                    catalog.ReusedFiles++;
                                }
                                else
                                {
                                    record = new ImageTextFontFile
                                    {
                                        Path = source,
                                        LocalFile = source,
                                        Bytes = info.Length,
                                        Modified = info.LastWriteTimeUtc.Ticks,
                                        Hash = HashFile(source, token)
                                    };
                                    catalog.UpdatedFiles++;
                                }
                                pathCache[source] = record;
                                catalog.Files.Add(record);
                            }
                            // When the record is the old one taken over unchanged, its faces are
                            // already present, so adding faces is skipped for every typeface of
                            // that file.
                            ImageTextFontFile reused;
                            if (old.TryGetValue(source, out reused)
                                && reused == record)
                                continue;
                            // For installed fonts, the family's Source serves as both the display
                            // name and the source string.
                            AddFace(record, family.Source, family.Source,
                                face, glyph);
                        }
                        catch (System.Exception exc) when (FontError(exc))
                        {
                            catalog.Skipped.Add(family.Source + "："
                                + exc.Message);
                        }
                    }
                }
            }
            token.ThrowIfCancellationRequested();
            // A catalog with no faces at all is treated as failure and is not written, so the
            // previous catalog stays usable.
            if (catalog.Faces.Count == 0)
                throw new System.InvalidOperationException(
                    "目录中没有可用字体。支持 TTF、OTF、TTC、OTC 文件及子文件夹；压缩包请先解压。"
                );
            // The catalog is written only after the whole scan succeeded and was not cancelled.
            if (persist) Write(IndexPath(settings), Json().Serialize(catalog));
            return catalog;
        }
        /// <summary>
        /// Lists the exception types treated as a problem with one font. They lead to a skip entry,
        /// while any other exception ends the whole build.
        /// </summary>
        static bool FontError(System.Exception e)
        {
            return e is System.IO.IOException
                || e is System.IO.InvalidDataException
                || e is System.ArgumentException
                || e is System.NotSupportedException
                || e is System.UnauthorizedAccessException
                || e is System.IO.FileFormatException;
        }
        /// <summary>
        /// Walks the folder tree depth-first using a stack and yields files lazily, so the caller
        /// can report progress and cancel during the scan. Files with .ttf, .otf, .ttc or .otc
        /// extensions, in any letter case, are returned.
        /// </summary>
        static System.Collections.Generic.IEnumerable<string> Enumerate(
            string folder, System.Threading.CancellationToken token)
        {
            var pending = new System.Collections.Generic.Stack<string>();
            // The root is made absolute so that every yielded path is absolute. ToShared relies on
            // this to cut paths down to relative ones.
            pending.Push(System.IO.Path.GetFullPath(folder));
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                var current = pending.Pop();
                // All matching files of a directory are yielded before its subdirectories are
                // queued. Subdirectories come out of the stack in reverse order of discovery.
                foreach (var file in System.IO.Directory.EnumerateFiles(current))
                {
                    token.ThrowIfCancellationRequested();
                    if (new[] { ".ttf", ".otf", ".ttc", ".otc" }.Contains(
                        System.IO.Path.GetExtension(file),
                        System.StringComparer.OrdinalIgnoreCase))
                        yield return file;
                }
                foreach (var directory in System.IO.Directory.EnumerateDirectories(current))
                    // Never enter reparse points, which also avoids cycles.
                    if (!string.Equals(System.IO.Path.GetFileName(directory),
                            SharedDirectory, System.StringComparison.OrdinalIgnoreCase)
                        && (System.IO.File.GetAttributes(directory)
                        & System.IO.FileAttributes.ReparsePoint) == 0)
                        pending.Push(directory);
            }
        }
        /// <summary>
        /// Copies a font into the cache under root\files, named by the SHA-256 of the copied bytes
        /// plus the lowercase extension. With expectedHash given, a copy whose content differs from
        /// it is rejected.
        /// </summary>
        ImageTextFontFile CopyFont(System.IO.FileInfo info,
            System.Threading.CancellationToken token, string expectedHash = null)
        {
            var output = System.IO.Path.Combine(root, "files");
            System.IO.Directory.CreateDirectory(output);
            // The copy goes first to a uniquely named .tmp file, so a partial copy never appears
            // under a hash name.
            var temp = System.IO.Path.Combine(output,
                System.Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // Size and write time are taken before the copy. They are compared again
                // afterwards to detect a source that changed during the copy.
                long expectedBytes = info.Length;
                long expectedModified = info.LastWriteTimeUtc.Ticks;
                using (var source = info.OpenRead())
                using (var copy = System.IO.File.Create(temp))
                {
                    // Data is copied in 128 KiB blocks, and cancellation is checked between
                    // blocks.
                    var buffer = new byte[1 << 17]; long copied = 0;
                    int count;
                    // Stop once the copy exceeds the accepted limit so a
                    // corrupt font cannot keep filling local storage.
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        copied += count;
                        if (copied > (1L << 27))
                            throw new System.IO.InvalidDataException(
                                "字体文件超过 128 MB");
                        copy.Write(buffer, 0, count);
                    }
                }
                // Hash the already copied file, not the remote path. This avoids
                // a second read of the source.
                string hash = HashFile(temp, token);
                string local = System.IO.Path.Combine(
                    output, hash + info.Extension.ToLowerInvariant());
                // Refresh re-reads the file's metadata. A change in length, in write ticks, or in
                // hash when an expected hash is given means the copy may not match the indexed
                // font, so an IOException is thrown.
                info.Refresh();
                if (info.Length != expectedBytes || info.LastWriteTimeUtc.Ticks
                    != expectedModified || (expectedHash != null
                    && !string.Equals(hash, expectedHash,
                        System.StringComparison.OrdinalIgnoreCase)))
                    throw new System.IO.IOException(
                        "字体文件已变化，请更新共享索引后重试。");
                token.ThrowIfCancellationRequested();
                // An existing file with this hash and the same length is kept, and the finally
                // block deletes the temporary copy. A file of a different length under that name
                // is replaced.
                if (!System.IO.File.Exists(local))
                    System.IO.File.Move(temp, local);
                else if (new System.IO.FileInfo(local).Length != expectedBytes)
                    System.IO.File.Replace(temp, local, null);
                return new ImageTextFontFile
                {
                    Path = info.FullName,
                    LocalFile = local,
                    Hash = hash,
                    Bytes = expectedBytes,
                    Modified = expectedModified
                };
            }
            finally
            {
                // Removes the temporary file after a failure, or when it was not moved into place.
                if (System.IO.File.Exists(temp))
                    System.IO.File.Delete(temp);
            }
        }
        /// <summary>
        /// Hashes the file as a stream in 128 KiB blocks, checking cancellation between blocks. The
        /// result uses the same uppercase, 64-character form as Hash.
        /// </summary>
        static string HashFile(string path, System.Threading.CancellationToken token)
        {
            using (var input = System.IO.File.OpenRead(path))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var buffer = new byte[1 << 17]; int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, count, null, 0);
                }
                // The final empty block completes the digest, so that sha.Hash can be read.
                sha.TransformFinalBlock(System.Array.Empty<byte>(), 0, 0);
                return System.BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }
        /// <summary>
        /// Adds every typeface of a family found in a custom-folder file. The custom flag decides
        /// whether the source string points at the cached file or uses the family's own Source.
        /// </summary>
        static void AddFaces(ImageTextFontFile record,
            System.Windows.Media.FontFamily family, bool custom,
            System.Threading.CancellationToken token)
        {
            string name;
            // The English (en-us) family name is preferred. Otherwise the first name the font
            // provides is used.
            string display = family.FamilyNames.TryGetValue(
                System.Windows.Markup.XmlLanguage.GetLanguage("en-us"), out name)
                ? name : family.FamilyNames.Values.First();
            // For custom fonts, the source is the cached file's URI followed by "#" and the family
            // name. Localize and EnsureCached build sources in the same form.
            string sourceFamily = custom
                ? new System.Uri(record.LocalFile).AbsoluteUri + "#" + display
                : family.Source;
            foreach (var face in family.GetTypefaces())
            {
                token.ThrowIfCancellationRequested();
                System.Windows.Media.GlyphTypeface glyph;
                if (face.TryGetGlyphTypeface(out glyph))
                    AddFace(record, display, sourceFamily, face, glyph);
            }
        }
        /// <summary>
        /// Adds one face to the record only if it is a plain upright or true-italic face of Normal
        /// or Bold weight and Normal stretch, with no symbol encoding and no simulated oblique.
        /// </summary>
        static void AddFace(ImageTextFontFile record, string family,
            string source, System.Windows.Media.Typeface face,
            System.Windows.Media.GlyphTypeface glyph)
        {
            if (glyph.Symbol || face.IsObliqueSimulated
                || face.Stretch != System.Windows.FontStretches.Normal
                || (face.Weight != System.Windows.FontWeights.Normal
                && face.Weight != System.Windows.FontWeights.Bold)) return;
            int kind = LocalFontMatcher.FontFamilyKind(record.LocalFile);
            // The kind is computed from the file, so it is the same for every face of that file.
            // Kind 5 leaves out all of them.
            if (kind == 5) return;
            // The key combines the hash, family, weight and style, so a face already recorded for
            // this record is not added twice.
            string key = record.Hash + "|" + family + "|" +
                face.Weight + "|" + face.Style;
            if (record.Faces.Any(f => f.Key == key)) return;
            // Code points above 0xFFFF are dropped, and the rest are sorted and merged into
            // inclusive start/end pairs. For example, 65, 66, 67 and 70 become [65, 67, 70, 70].
            var ranges = new System.Collections.Generic.List<int>();
            int first = -1, last = -1;
            foreach (var codepoint in glyph.CharacterToGlyphMap.Keys.Where(
                c => c <= 0xffff).OrderBy(c => c))
            {
                if (first < 0) first = codepoint;
                else if (codepoint > last + 1)
                {
                    ranges.Add(first); ranges.Add(last);
                    first = codepoint;
                }
                last = codepoint;
            }
            // The last open range is closed here. A face with no code points at all gets an empty
            // coverage array.
            if (first >= 0) { ranges.Add(first); ranges.Add(last); }
            // Bold is true for OpenType weight 600 or more. Because the filter admits only Normal
            // (400) and Bold (700), this matches the Bold weight. Any style other than Normal
            // counts as italic.
            record.Faces.Add(new ImageTextFontFace
            {
                Family = family, Source = source, File = record.LocalFile,
                Key = key, Bold = face.Weight.ToOpenTypeWeight() >= 600,
                Italic = face.Style != System.Windows.FontStyles.Normal,
                FamilyKind = kind, Coverage = ranges.ToArray()
            });
        }
        /// <summary>
        /// Writes the text to a uniquely named temporary file beside the target, then moves or
        /// replaces it into place, so readers do not see a half-written file.
        /// </summary>
        static void Write(string path, string value)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            var temp = path + "." + System.Guid.NewGuid().ToString("N");
            try
            {
                // UTF-8 is written without a byte order mark.
                System.IO.File.WriteAllText(temp, value,
                    new System.Text.UTF8Encoding(false));
                if (System.IO.File.Exists(path))
                    System.IO.File.Replace(temp, path, null);
                else System.IO.File.Move(temp, path);
            }
            finally
            {
                // Removes the temporary file only if the move or replace did not consume it, for
                // example after a failure.
                if (System.IO.File.Exists(temp))
                    System.IO.File.Delete(temp);
            }
        }
        /// <summary>
        /// The shared index sits in the SharedDirectory folder of the trimmed, absolute custom
        /// folder. Requesting it without a custom folder throws ArgumentException.
        /// </summary>
        public string SharedIndexPath(ImageTextFontLibrarySettings settings)
        {
            settings.Validate();
            if (!settings.CustomFolder)
                throw new System.ArgumentException("共享索引用于自定义字体目录。");
            return System.IO.Path.Combine(System.IO.Path.GetFullPath(
                settings.Folder.Trim()), SharedDirectory, "catalog-v1.json");
        }
        /// <summary>
        /// Returns null when no shared index exists. An index that cannot be parsed, or that breaks
        /// any rule checked below, raises InvalidDataException, so that invalid content is never
        /// used.
        /// </summary>
        SharedFontIndex ReadShared(ImageTextFontLibrarySettings settings,
            System.Threading.CancellationToken token)
        {
            SharedFontIndex index;
            try
            {
                // The file is opened while allowing other processes to write to it or delete it,
                // so reading never blocks a user who is updating the index.
                string file = SharedIndexPath(settings);
                // Readers deliberately share writers.
                using (var stream = new System.IO.FileStream(file,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                using (var reader = new System.IO.StreamReader(stream,
                    System.Text.Encoding.UTF8))
                {
                    // Index files over 128 MiB are refused before the text is read into memory.
                    if (stream.Length > (1L << 27))
                        throw new System.IO.InvalidDataException(
                            "共享索引过大，请检查字体库。");
                    token.ThrowIfCancellationRequested();
                    index = Json().Deserialize<SharedFontIndex>(
                        reader.ReadToEnd());
                }
            }
            catch (System.IO.FileNotFoundException) { return null; }
            catch (System.IO.DirectoryNotFoundException) { return null; }
            catch (System.Exception exc) when (
                exc is System.ArgumentException
                || exc is System.InvalidOperationException)
            {
                // Parse errors from the serializer are reported as invalid data, like the format
                // checks below.
                throw new System.IO.InvalidDataException(
                    "共享索引无法读取，请更新索引后重试。", exc);
            }
            System.Guid parsedRevision;
            System.DateTimeOffset parsedBuiltAt;
            // The header must have version 1, a revision that is a 32-digit Guid in "N" format, a
            // parseable build time, and non-null file and skip lists.
            if (index == null || index.Version != 1
                || !System.Guid.TryParseExact(index.Revision, "N",
                    out parsedRevision)
                || !System.DateTimeOffset.TryParse(index.BuiltAt,
                    out parsedBuiltAt)
                || index.Files == null || index.Skipped == null)
                throw new System.IO.InvalidDataException(
                    "共享索引格式不兼容，请更新索引后重试。");
            var shared = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var record in index.Files)
            {
                token.ThrowIfCancellationRequested();
                // Each record must resolve to a safe font path that no earlier record uses, have a
                // size between 1 byte and 128 MiB, a 64-character hex hash, and at least one face.
                if (record == null || !shared.Add(ResolveFontPath(settings,
                    record.RelativePath))
                    || record.Bytes <= 0 || record.Bytes > (1L << 27)
                    || record.Hash == null || record.Hash.Length != 64
                    || record.Hash.Any(c => !System.Uri.IsHexDigit(c))
                    || record.Faces == null || record.Faces.Count == 0)
                    throw new System.IO.InvalidDataException(
                        "共享索引包含无效字体记录，请更新索引。");
                foreach (var face in record.Faces)
                {
                    if (face == null || string.IsNullOrWhiteSpace(face.Family)
                        || string.IsNullOrEmpty(face.Key)
                        || face.Coverage == null
                        || face.Coverage.Length % 2 != 0)
                        throw new System.IO.InvalidDataException(
                            "共享字体信息不完整，请更新索引。");
                    // Coverage pairs must have start no greater than end, end no greater than
                    // 0xFFFF, and each start beyond the previous end. For example, [65, 67, 68,
                    // 70] passes, while [65, 67, 67, 70] fails.
                    int previous = -1;
                    for (int i = 0; i < face.Coverage.Length; i += 2)
                    {
                        if (face.Coverage[i] <= previous
                            || face.Coverage[i + 1] < face.Coverage[i]
                            || face.Coverage[i + 1] > 0xffff)
                            throw new System.IO.InvalidDataException(
                                "共享字体字符范围无效，请更新索引。");
                        previous = face.Coverage[i + 1];
                    }
                }
            }
            return index;
        }
        /// <summary>
        /// Turns a relative path stored in the shared index into an absolute path inside the custom
        /// folder. Anything that could point outside that folder is rejected.
        /// </summary>
        static string ResolveFontPath(ImageTextFontLibrarySettings settings,
            string relative)
        {
            // Rejected paths include rooted paths, any colon, ".", ".." and empty segments (which
            // also rules out leading, trailing or doubled separators), and segments with invalid
            // file name characters.
            if (string.IsNullOrWhiteSpace(relative) || System.IO.Path.IsPathRooted(relative)
                || relative.IndexOf(':') >= 0 || relative.Split('/', '\\').Any(
                    s => s == ".." || s == "." || s.Length == 0
                        || s.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0))
                throw new System.IO.InvalidDataException(
                    "共享索引中的字体路径无效，请更新索引。");
            if (!new[] { ".ttf", ".otf", ".ttc", ".otc" }.Contains(
                System.IO.Path.GetExtension(relative),
                System.StringComparer.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException(
                    "共享索引包含不支持的字体类型。");
            // Forward slashes from the index are converted to the local directory separator before
            // the path is combined with the absolute folder.
            return System.IO.Path.Combine(System.IO.Path.GetFullPath(
                settings.Folder.Trim()), relative.Replace('/',
                System.IO.Path.DirectorySeparatorChar));
        }
        /// <summary>
        /// Returns an exclusive handle on update.lock in the shared directory. The lock is held
        /// until the caller disposes the stream, and other users wait for it across processes and
        /// machines.
        /// </summary>
        System.IO.FileStream AcquireSharedLock(
            ImageTextFontLibrarySettings settings,
            System.Threading.CancellationToken token,
            System.IProgress<string> progress)
        {
            string folder = System.IO.Path.GetDirectoryName(
                SharedIndexPath(settings));
            // Creating the shared directory requires write access to the font folder. Without it,
            // the error tells the user that someone with permission must build the index.
            try { System.IO.Directory.CreateDirectory(folder); }
            catch (System.UnauthorizedAccessException exc)
            {
                throw new System.UnauthorizedAccessException(
                    "建立共享索引需要字库目录的写入权限，请由有权限的用户更新后再使用。",
                    exc);
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // FileShare.None makes the open itself the lock. A second opener gets a
                    // sharing or lock violation until the holder closes the stream.
                    return new System.IO.FileStream(System.IO.Path.Combine(
                            folder, "update.lock"),
                        System.IO.FileMode.OpenOrCreate,
                        System.IO.FileAccess.ReadWrite,
                        System.IO.FileShare.None);
                }
                catch (System.UnauthorizedAccessException exc)
                {
                    throw new System.UnauthorizedAccessException(
                        "更新共享索引需要写入权限，可点击“使用此字库”读取已建立的索引。",
                        exc);
                }
                catch (System.IO.IOException exc) when ((exc.HResult & 0xffff) == 32
                    || (exc.HResult & 0xffff) == 33)
                {
                    // Keep the wait bounded so the user sees a retryable
                    // failure instead of a permanently blocked UI.
                    if (watch.Elapsed.TotalMinutes >= 2.0)
                        throw new System.IO.IOException(
                            "其他用户正在更新共享索引，请稍后重试；已有缓存可继续使用。", exc);
                    // Low words 32 and 33 are the Win32 sharing and lock violations, meaning
                    // another user holds the lock. The method retries every 200 ms and gives up
                    // after two minutes.
                    if (progress != null)
                        progress.Report("等待其他用户完成共享索引，可继续操作 CDR…");
                    // Waiting on the token's handle ends the pause early on cancellation, and the
                    // loop then throws at its next check.
                    token.WaitHandle.WaitOne(200);
                }
            }
        }
        /// <summary>
        /// Turns a validated shared index into a local catalog without touching any font data. Each
        /// file is given the cache path that CopyFont would produce for its hash, and its faces
        /// point at that path.
        /// </summary>
        ImageTextFontCatalog Localize(ImageTextFontLibrarySettings settings,
            SharedFontIndex shared, System.Threading.CancellationToken token)
        {
            var catalog = new ImageTextFontCatalog
            {
                Identity = settings.Identity,
                CustomFolder = true,
                SharedRevision = shared.Revision,
                BuiltAt = shared.BuiltAt,
                Skipped = shared.Skipped.ToList()
            };
            foreach (var record in shared.Files)
            {
                token.ThrowIfCancellationRequested();
                string source = ResolveFontPath(settings, record.RelativePath);
                // The hash is uppercased and the extension lowercased to match the names CopyFont
                // creates. A file already cached by anyone on this machine is then found under the
                // same name.
                string local = System.IO.Path.Combine(root, "files",
                    record.Hash.ToUpperInvariant() + System.IO.Path.GetExtension(source)
                        .ToLowerInvariant());
                catalog.Files.Add(new ImageTextFontFile
                {
                    Path = source,
                    Bytes = record.Bytes,
                    Modified = record.Modified,
                    Hash = record.Hash.ToUpperInvariant(),
                    LocalFile = local,
                    Faces = record.Faces.Select(face => new ImageTextFontFace
                    {
                        Family = face.Family,
                        Key = face.Key,
                        Bold = face.Bold,
                        Italic = face.Italic,
                        FamilyKind = face.FamilyKind,
                        Coverage = face.Coverage,
                        File = local,
                        Source = new System.Uri(local).AbsoluteUri + "#" + face.Family
                    }).ToList()
                });
            }
            return catalog;
        }
        /// <summary>
        /// Brings the local cache in line with the shared index. The previous catalog is kept as is
        /// when it already reflects the same revision and all of its cached copies exist with the
        /// recorded sizes.
        /// </summary>
        ImageTextFontCatalog Synchronize(ImageTextFontLibrarySettings settings,
            SharedFontIndex shared, ImageTextFontCatalog previous,
            System.Threading.CancellationToken token,
            System.IProgress<string> progress)
        {
            // A null previous catalog fails this check, because a validated shared revision is
            // never null.
            if (previous?.SharedRevision == shared.Revision
                && previous.Files.All(Cached))
            {
                previous.Notice = "共享索引已同步，使用本机字体缓存。";
                return previous;
            }
            // Otherwise the catalog is rebuilt from the shared index, and only missing or
            // wrong-sized cache files are copied from the folder.
            var synced = Localize(settings, shared, token);
            int index = 0;
            foreach (var file in synced.Files)
            {
                token.ThrowIfCancellationRequested();
                if (progress != null)
                    progress.Report("后台同步字体缓存 " + ++index + " / " +
                        synced.Files.Count + " · " + System.IO.Path.GetFileName(file.Path));
                if (Cached(file))
                {
                    synced.ReusedFiles++;
                    continue;
                }
                // The copy is checked against the shared hash. A source file changed since the
                // index was built makes the whole synchronization fail with an IOException.
                EnsureCached(file, token);
                synced.UpdatedFiles++;
            }
            token.ThrowIfCancellationRequested();
            // The local catalog is written only after every file is cached, so an interrupted sync
            // leaves the old catalog and revision in place.
            Write(IndexPath(settings), Json().Serialize(synced));
            synced.Notice = "已复用共享索引，字体缓存就绪。";
            return synced;
        }
        /// <summary>
        /// A custom folder is indexed once for every user of it. Without update an existing shared
        /// index is synchronized into the local cache. Otherwise, or when there is none yet, the
        /// folder is indexed under the shared lock and both the shared index and the local catalog
        /// are written. A shared index finished by another user while this one waited is used as is.
        /// </summary>
        ImageTextFontCatalog GetCustom(ImageTextFontLibrarySettings settings,
            ImageTextFontCatalog previous, bool update,
            System.Threading.CancellationToken token,
            System.IProgress<string> progress)
        {
            // Without update, the shared index is first read without the lock. This is the common
            // case, and it never waits on other users.
            SharedFontIndex shared = update ? null : ReadShared(settings, token);
            if (shared != null) return Synchronize(settings, shared, previous, token, progress);
            // The lock is taken only when an index must be built, and it is held through both
            // writes.
            using (AcquireSharedLock(settings, token, progress))
            {
                // The index is read again under the lock, because another user may have finished
                // an index while this call was waiting.
                shared = update ? null : ReadShared(settings, token);
                if (shared != null) return Synchronize(settings, shared, previous, token, progress);
                // Build does not persist here, because the catalog first needs a new revision,
                // which must also appear in the shared index.
                var catalog = Build(settings, previous, token, progress, false);
                catalog.SharedRevision = System.Guid.NewGuid().ToString("N");
                // The shared index is written before the local catalog. The local copy therefore
                // never carries a revision that the shared index lacks.
                Write(SharedIndexPath(settings), Json().Serialize(ToShared(settings, catalog)));
                Write(IndexPath(settings), Json().Serialize(catalog));
                catalog.Notice = "已更新共享索引，字体缓存就绪。";
                return catalog;
            }
        }
        /// <summary>
        /// Treats a cached copy as present when it exists and its length equals the recorded byte
        /// count. Its content is not rehashed.
        /// </summary>
        static bool Cached(ImageTextFontFile file)
        {
            var info = new System.IO.FileInfo(file.LocalFile);
            return info.Exists && info.Length == file.Bytes;
        }
        /// <summary>
        /// Restores a missing or wrong-sized cached copy, checking it against the recorded hash.
        /// Because the cache name comes from that hash, the paths on the record and its faces
        /// normally keep their value.
        /// </summary>
        void EnsureCached(ImageTextFontFile file, System.Threading.CancellationToken token)
        {
            if (Cached(file)) return;
            var cachedCopy = CopyFont(new System.IO.FileInfo(file.Path), token, file.Hash);
            file.LocalFile = cachedCopy.LocalFile;
            foreach (var face in file.Faces)
            {
                face.File = cachedCopy.LocalFile;
                face.Source = new System.Uri(cachedCopy.LocalFile).AbsoluteUri + "#" + face.Family;
            }
        }
        /// <summary>
        /// Converts a built custom-folder catalog into the shared form. Paths become relative to
        /// the folder and use forward slashes, local cache paths and face sources are dropped, and
        /// skip entries keep only the part before the full-width colon.
        /// </summary>
        static SharedFontIndex ToShared(ImageTextFontLibrarySettings settings,
            ImageTextFontCatalog catalog)
        {
            // Trailing separators are trimmed and one separator is added back, so the prefix has
            // exactly one before it is cut from each absolute file path.
            string root = System.IO.Path.GetFullPath(settings.Folder.Trim())
                .TrimEnd(System.IO.Path.DirectorySeparatorChar);
            string prefix = root + System.IO.Path.DirectorySeparatorChar;
            return new SharedFontIndex
            {
                Revision = catalog.SharedRevision,
                BuiltAt = catalog.BuiltAt,
                Skipped = catalog.Skipped.Select(s => s.Split('：')[0]
                    + "：字体暂不可用").ToList(),
                Files = catalog.Files.Select(file => new SharedFontFile
                {
                    RelativePath = file.Path.Substring(prefix.Length)
                        .Replace('\\', '/'),
                    Bytes = file.Bytes,
                    Modified = file.Modified,
                    Hash = file.Hash,
                    Faces = file.Faces.Select(face => new SharedFontFace
                    {
                        Family = face.Family,
                        Key = face.Key,
                        Bold = face.Bold,
                        Italic = face.Italic,
                        FamilyKind = face.FamilyKind,
                        Coverage = face.Coverage
                    }).ToList()
                }).ToList()
            };
        }
    }
}
