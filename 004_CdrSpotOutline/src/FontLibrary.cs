/*
 * Data classes describe a shared font index: a versioned catalogue with a revision and build time,
 * its files with size, modification stamp, hash and contained faces, and each face's family, key,
 * style flags, kind and coverage. A small wrapper throttles progress messages before they reach a
 * real reporter.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;

namespace CdrSpotOutline
{
    // Deployable catalogue shared by a studio.
    public sealed class SharedFontIndex
    {
        public int Version { get; set; } = 1;
        public string Revision { get; set; }
        public string BuiltAt { get; set; }
        public List<SharedFontFile> Files { get; set; } = new List<SharedFontFile>();
        public List<string> Skipped { get; set; } = new List<string>();
    }

    public sealed class SharedFontFile
    {
        public string RelativePath { get; set; }
        public long Bytes { get; set; }
        public long Modified { get; set; }
        public string Hash { get; set; }
        public List<SharedFontFace> Faces { get; set; } = new List<SharedFontFace>();
    }

    public sealed class SharedFontFace
    {
        public string Family { get; set; }
        public string Key { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public int FamilyKind { get; set; }
        public int[] Coverage { get; set; }
    }

    internal sealed class FontLibraryProgress : IProgress<string>
    {
        private readonly IProgress<string> target;
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Subtracting this from an elapsed time of 0 gives 200, which is not below the 200 ms gap.
        /// </summary>
        private long last = -200; // first report passes immediately
        internal FontLibraryProgress(IProgress<string> target) { this.target = target; }
        public void Report(string value)
        {
            // A message is dropped, not queued, when fewer than 200 ms have passed since the last
            // forwarded one. For example, reports at 0, 150 and 210 ms forward only the first and
            // third.
            if (clock.ElapsedMilliseconds - last < 200) return;
            last = clock.ElapsedMilliseconds;
            // A null target is accepted; messages then pass the throttle and are discarded.
            target?.Report(value);
        }
    }
}
