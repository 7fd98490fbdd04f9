/*
 * Builds a catalog of the machine's non-raster font faces, keyed by face name, and reads details
 * of fonts through GDI. Catalog collects family names from InstalledFontCollection and passes them
 * to Enumerate. For each family, Enumerate asks EnumFontFamiliesExW for its weight/italic
 * variants, creates each variant on one shared memory device context, and reads its PostScript
 * name through PostScript and GetFontData. The result lives in a static dictionary shared by
 * Catalog, Cached, SetCatalog and Invalidate. PostScript and HasGlyph both act on whatever font
 * the caller has already selected into the device context.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CdrSpotOutline.TextRecovery
{
    /// <summary>One installed face: its name, the family, the LOGFONT style name, the weight/italic
    /// and the CorelDRAW style code.</summary>
    internal sealed class CdrFace
    {
        /// <summary>
        /// Catalog key: the PostScript name when one was read, otherwise family + "-" + style;
        /// Enumerate keeps it unique within one run.
        /// </summary>
        public string Name;
        public string Family;
        public string Style;
        public int Weight;
        public bool Italic;
        /// <summary>
        /// Stays -1 when the family has only one variant, or when the weight falls in the 251–350
        /// band, which Style maps to no code.
        /// </summary>
        public int CdrStyle = -1;
    }

    internal static class CdrFonts
    {
        /// The PostScript name (nameID=6) of the font selected into the device context, read from its
        /// 'name' table.
        private const uint NameTable = 0x656D616E; // 'name', byte-swapped for GetFontData

        /// <summary>
        /// Returns the Windows-platform (3) record if there is one, otherwise the last non-empty
        /// record from another platform, otherwise null. It also returns null when the table is
        /// missing, shorter than the 6-byte header or larger than 4 MB.
        /// </summary>
        public static string PostScript(IntPtr hdc)
        {
            // Called with a null buffer and zero length, GetFontData only reports the table size;
            // 0xFFFFFFFF is GDI_ERROR, meaning no such table or no font selected.
            uint length = GetFontData(hdc, NameTable, 0, null, 0);
            if (length == 0xFFFFFFFF || length < 6 || length > 4 * 1024 * 1024) { return null; }
            byte[] table = new byte[length];
            if (GetFontData(hdc, NameTable, 0, table, length) == 0xFFFFFFFF) { return null; }
            // Header fields are big-endian: offset 2 holds the record count and offset 4 the start
            // of the string storage.
            int count = U16(table, 2);
            int strings = U16(table, 4);
            string any = null;
            for (int i = 0; i < count; i++)
            {
                // Records follow the 6-byte header, 12 bytes each: platform, encoding, language,
                // nameID, length and string offset, at +0, +2, +4, +6, +8 and +10. For example,
                // record 2 starts at 6 + 24 = 30.
                int record = 6 + 12 * i;
                if (record + 12 > table.Length) { break; }
                if (U16(table, record + 6) != 6) { continue; }           // nameID 6: PostScript name
                int platform = U16(table, record);
                int nameLength = U16(table, record + 8);
                int at = strings + U16(table, record + 10);
                // A record whose string would run past the end of the table is skipped instead of
                // throwing on the GetString call.
                if (at + nameLength > table.Length) { continue; }
                // Platforms 0 and 3 store UTF-16 big-endian text; every other platform is decoded
                // as ASCII.
                string value = platform == 0 || platform == 3
                    ? Encoding.BigEndianUnicode.GetString(table, at, nameLength)
                    : Encoding.ASCII.GetString(table, at, nameLength);
                value = value.TrimEnd('\0');
                if (value.Length == 0) { continue; }
                if (platform == 3) { return value; }                     // Windows platform is the real one
                // Fallback from a non-Windows record; a later Windows record still returns first.
                any = value;
            }
            return any;
        }

        // ------------------------------------------------------------------ cached catalog
        //
        // Enumerating the machine's faces is slow, so the result is kept.

        private static Dictionary<string, CdrFace> _catalog;

        /// <summary>The catalog if one has been gathered (null otherwise)</summary>
        public static Dictionary<string, CdrFace> Cached { get { return _catalog; } }

        /// <summary>Forget the gathered catalog; the next reader re-enumerates</summary>
        public static void Invalidate() { _catalog = null; }

        /// <summary>Install a catalog gathered off the UI thread</summary>
        public static void SetCatalog(IEnumerable<CdrFace> faces)
        {
            // Ordinal comparison, and the first face with a given name wins; later duplicates are
            // dropped.
            Dictionary<string, CdrFace> catalog = new Dictionary<string, CdrFace>(StringComparer.Ordinal);
            foreach (CdrFace face in faces)
            {
                if (!catalog.ContainsKey(face.Name)) { catalog[face.Name] = face; }
            }
            // The field is assigned only after the dictionary has been filled.
            _catalog = catalog;
        }

        /// <summary>The face catalogue keyed by face name, enumerated from the installed families on first use
        /// and cached</summary>
        public static Dictionary<string, CdrFace> Catalog()
        {
            // Once any catalog is set, even an empty one, it is returned without re-enumerating
            // until Invalidate clears it.
            if (_catalog != null) { return _catalog; }
            List<string> families = new List<string>();
            // If listing the installed families fails, the error is swallowed and the list stays
            // empty, so an empty catalog is built and cached.
            try
            {
                using (InstalledFontCollection installed = new InstalledFontCollection())
                {
                    foreach (var family in installed.Families) { families.Add(family.Name); }
                }
            }
            catch (Exception) { }
            // Runs with no cancellation token and no progress callback, on the calling thread.
            SetCatalog(Enumerate(families));
            return _catalog;
        }

        /// <summary>
        /// Big-endian 16-bit read: bytes 0x01, 0x02 give 258.
        /// </summary>
        private static int U16(byte[] b, int n) { return (b[n] << 8) | b[n + 1]; }

        // ------------------------------------------------------------------ GDI

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LOGFONT
        {
            /// <summary>
            /// Field order and sizes follow the Win32 LOGFONTW layout so the struct can be passed
            /// by ref. lfFaceName is a fixed 32-character buffer, which is why Enumerate drops
            /// family names of 32 characters or more.
            /// </summary>
            public int lfHeight;
            public int lfWidth;
            public int lfEscapement;
            public int lfOrientation;
            public int lfWeight;
            public byte lfItalic;
            public byte lfUnderline;
            public byte lfStrikeOut;
            public byte lfCharSet;
            public byte lfOutPrecision;
            public byte lfClipPrecision;
            public byte lfQuality;
            public byte lfPitchAndFamily;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string lfFaceName;
        }

        /// <summary>
        /// Follows ENUMLOGFONTEXW: the LOGFONT, then a 64-character full name and 32-character
        /// style and script names.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ENUMLOGFONTEX
        {
            public LOGFONT elfLogFont;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string elfFullName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string elfStyle;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string elfScript;
        }

        /// <summary>
        /// Returning non-zero from this callback tells GDI to continue the enumeration.
        /// </summary>
        private delegate int EnumProc(ref ENUMLOGFONTEX font, IntPtr metric, uint type, IntPtr data);

        [DllImport("gdi32.dll", EntryPoint = "EnumFontFamiliesExW", CharSet = CharSet.Unicode)]
        private static extern int EnumFontFamiliesExW(IntPtr hdc, ref LOGFONT font, EnumProc proc, IntPtr data, uint flags);

        [DllImport("gdi32.dll", EntryPoint = "CreateFontIndirectW", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFontIndirectW(ref LOGFONT font);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr obj);

        /// <summary>
        /// The table tag is passed as a DWORD, which is why NameTable holds the tag with its bytes
        /// reversed.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "GetFontData")]
        private static extern uint GetFontData(IntPtr hdc, uint table, uint offset, byte[] buffer, uint length);

        // ------------------------------------------------------------------ font catalogue

        /// GetGlyphIndices: 0xFFFF in every cell for a codepoint the font does not map
        [DllImport("gdi32.dll", EntryPoint = "GetGlyphIndicesW", CharSet = CharSet.Unicode)]
        private static extern uint GetGlyphIndicesW(IntPtr hdc, string text, int count,
                                                    ushort[] glyphs, uint flags);

        /// <summary>Whether the font selected into the device context maps one Unicode scalar.</summary>
        public static bool HasGlyph(IntPtr hdc, int codepoint)
        {
            try
            {
                // Two cells, because a scalar above U+FFFF becomes a surrogate pair of two UTF-16
                // units.
                ushort[] glyph = new ushort[2];
                string text = char.ConvertFromUtf32(codepoint);
                // Flag 0x1 asks GDI to mark unmapped characters with 0xFFFF instead of the default
                // glyph.
                if (GetGlyphIndicesW(hdc, text, text.Length, glyph, 0x1) == 0xFFFFFFFF) { return false; }
                // Each UTF-16 unit must map to a real glyph; index 0 is treated as missing too. An
                // invalid scalar makes ConvertFromUtf32 throw, which the catch turns into false.
                return glyph.Take(text.Length).All(g => g != 0xFFFF && g != 0);
            }
            catch (Exception) { return false; }
        }

        /// CorelDRAW's style code for a weight / italic pair (-1: none)
        private static int Style(int weight, bool italic)
        {
            // Weights fall into 100-wide bands around the usual values: 400 gives 0, 700 gives 1,
            // 100 gives 4, and 300 gives -1.
            int style = weight <= 150 ? 4 : weight <= 250 ? 6 : weight <= 350 ? -1 : weight <= 450 ? 0
                : weight <= 550 ? 8 : weight <= 650 ? 10 : weight <= 750 ? 1 : weight <= 850 ? 12 : 14;
            if (style < 0) { return -1; }
            if (!italic) { return style; }
            // For italic, 1 becomes 3, 0 becomes 2 and any other code adds one; for example,
            // weight 600 italic gives 10, then 11.
            return style == 1 ? 3 : style == 0 ? 2 : style + 1;
        }

        /// <summary>The face catalogue of the given families: one entry per weight/italic of each non-raster
        /// family, named by its PostScript name when the face carries one (family-style otherwise).</summary>
        public static List<CdrFace> Enumerate(IEnumerable<string> families,
                                              CancellationToken token = default(CancellationToken),
                                              Action<object> progress = null)
        {
            // names spans all families, so two families that report the same PostScript name yield
            // only one face.
            List<CdrFace> faces = new List<CdrFace>();
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            // Drops empty names, names starting with '@' and names that could not fit lfFaceName;
            // duplicates are removed before counting the total.
            string[] familyNames = families.Where(f => !string.IsNullOrEmpty(f) && f[0] != '@' && f.Length < 32)
                                     .Distinct().ToArray();
            int done = 0;
            // Progress is reported at most about every 100 ms, plus once after the last family.
            int reported = Environment.TickCount;
            // One memory DC serves both the enumeration and the per-face probing; the finally
            // block deletes it even on cancellation.
            IntPtr memory = CreateCompatibleDC(IntPtr.Zero);
            try
            {
                foreach (string family in familyNames)
                {
                    // Cancellation is checked once per family and throws
                    // OperationCanceledException, so faces already gathered are not returned.
                    token.ThrowIfCancellationRequested();
                    List<KeyValuePair<string, LOGFONT>> styled = new List<KeyValuePair<string, LOGFONT>>();
                    // seen is per family and keyed like "700/True", so each weight/italic pair is
                    // kept once, with the style name of the first entry reported.
                    HashSet<string> seen = new HashSet<string>();
                    EnumProc callback = delegate (ref ENUMLOGFONTEX font, IntPtr metric, uint type, IntPtr data)
                    {
                        LOGFONT logfont = font.elfLogFont;
                        const uint RasterFontType = 0x1;
                        // Raster fonts and entries whose face name differs from the requested
                        // family are ignored, but enumeration continues.
                        if ((type & RasterFontType) != 0 || logfont.lfFaceName != family) { return 1; }
                        if (seen.Add(logfont.lfWeight + "/" + (logfont.lfItalic != 0)))
                        {
                            styled.Add(new KeyValuePair<string, LOGFONT>(font.elfStyle, logfont));
                        }
                        return 1;
                    };
                    // Only the charset and face name are set; the other fields stay zero.
                    LOGFONT key = new LOGFONT { lfCharSet = Config.DefaultCharSet, lfFaceName = family };
                    EnumFontFamiliesExW(memory, ref key, callback, IntPtr.Zero, 0);
                    // Keeps the delegate reachable until EnumFontFamiliesExW has returned, so it
                    // is not collected while native code may still call it.
                    GC.KeepAlive(callback);
                    foreach (var entry in styled)
                    {
                        LOGFONT probe = entry.Value;
                        // A negative height asks for a character height of 64 logical units, and a
                        // width of 0 lets GDI choose the aspect ratio.
                        probe.lfHeight = -64;
                        probe.lfWidth = 0;
                        IntPtr font = CreateFontIndirectW(ref probe);
                        string postScript = null;
                        if (font != IntPtr.Zero)
                        {
                            // The previous object is reselected before the font is deleted, so the
                            // DC never holds a deleted font.
                            IntPtr previous = SelectObject(memory, font);
                            try { postScript = PostScript(memory); }
                            finally { SelectObject(memory, previous); DeleteObject(font); }
                        }
                        string style = String.IsNullOrEmpty(entry.Key) ? "Regular" : entry.Key;
                        // Fallback name, for example "Arial-Bold", or "Arial-Regular" when the
                        // style name is empty.
                        string name = String.IsNullOrEmpty(postScript) ? family + "-" + style : postScript;
                        // Later faces whose name is already taken are skipped.
                        if (!names.Add(name)) { continue; }
                        faces.Add(new CdrFace { Name = name, Family = family, Style = style,
                                                Weight = entry.Value.lfWeight, Italic = entry.Value.lfItalic != 0,
                                                CdrStyle = styled.Count > 1
                                                    ? Style(entry.Value.lfWeight, entry.Value.lfItalic != 0) : -1 });
                    }
                    done++;
                    if (done == familyNames.Length || Environment.TickCount - reported >= 100)
                    {
                        reported = Environment.TickCount;
                        // The progress payload is an anonymous object with message, done, total
                        // and unit members.
                        if (progress != null) { progress(new { message = "正在采集本机字体…", done = done, total = familyNames.Length, unit = "种" }); }
                    }
                }
                return faces;
            }
            finally { DeleteDC(memory); }
        }
    }
}
