using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline
{
    /// <summary>
    /// Page captures of the 3D preview, kept while the document's change events say nothing has
    /// changed. The event half is the add-in's PlateDocumentWatch: every document event bumps its
    /// Revision, and with it the version of every page. Invalidate(0) drops everything; a page
    /// number drops that page only. Nothing in the host application is switched off here, so
    /// App.EventsEnabled stays as the user left it while a capture runs.
    /// </summary>
    internal sealed class Preview3DPageCache : IDisposable
    {
        internal sealed class Capture
        {
            public string Artwork, CoverageHash, CmykHash;
            public Preview3DTransport.Coverage Coverage, Cmyk;
        }

        private readonly CdrSpotOutline.PlateDocumentWatch watch = new CdrSpotOutline.PlateDocumentWatch();
        private readonly Dictionary<int, int> pageRevisions = new Dictionary<int, int>();
        private readonly Dictionary<string, Tuple<int, string, Capture>> captures = new Dictionary<string, Tuple<int, string, Capture>>();
        private int invalidations;

        public bool Listening { get { return watch.Listening; } }
        public int Revision { get { return watch.Revision + invalidations; } }

        /// <summary>
        /// Attaching another document drops every capture of the old one.
        /// </summary>
        public void Attach(Corel.Interop.VGCore.Document document)
        {
            if (watch.Attach(document)) Clear();
        }

        public string Version(int page)
        {
            int local;
            pageRevisions.TryGetValue(page, out local);
            return Revision + "." + local;
        }

        public void Invalidate(int page)
        {
            if (page == 0) { invalidations++; Clear(); return; }
            int local;
            pageRevisions.TryGetValue(page, out local);
            pageRevisions[page] = local + 1;
            foreach (var key in captures.Where(item => item.Value.Item1 == page).Select(item => item.Key).ToArray()) captures.Remove(key);
        }

        /// <summary>
        /// A capture is returned only while its page still has the version it was stored under.
        /// </summary>
        public Capture Get(string key)
        {
            Tuple<int, string, Capture> entry;
            if (!captures.TryGetValue(key, out entry)) return null;
            if (entry.Item2 == Version(entry.Item1)) return entry.Item3;
            captures.Remove(key);
            return null;
        }

        public void Put(string key, int page, Capture capture)
        {
            captures[key] = Tuple.Create(page, Version(page), capture);
        }

        /// <summary>
        /// Brackets the host's own preview work. The document events are left running (and
        /// App.EventsEnabled untouched), so an edit during capture still makes the capture stale.
        /// </summary>
        public void SuspendApplicationEvents() { }
        public void ResumeApplicationEvents() { }

        public void Dispose()
        {
            // The watch forgets its document, so a later Attach binds the events again.
            watch.Dispose();
            Clear();
        }

        private void Clear()
        {
            captures.Clear();
            pageRevisions.Clear();
        }
    }
}
