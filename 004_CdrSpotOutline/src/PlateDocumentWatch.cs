/*
 * Tracks change counters for one COM document by hooking numbered event dispatch IDs through
 * ComEventsHelper on a fixed event-interface GUID. Attach swaps documents and bumps both counters,
 * so a caller comparing saved values sees a change; event 27 bumps only SelectionRevision, and
 * every other bound ID bumps Revision. Dispose unhooks each recorded handler and forgets the
 * document.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CdrSpotOutline
{
    internal sealed class PlateDocumentWatch : IDisposable
    {
        private readonly List<Tuple<int, Delegate>> handlers = new List<Tuple<int, Delegate>>();
        private readonly Guid events = new Guid("B05800C6-9AA4-44FD-9547-4F91EB757AC4");
        private object document;

        internal int Revision { get; private set; }
        internal int SelectionRevision { get; private set; }
        internal bool Listening { get { return handlers.Count > 0; } }

        internal bool Attach(object value)
        {
            // Re-attaching the same document returns false and leaves the counters and hooks as
            // they are.
            if (object.Equals(document, value)) return false;
            Dispose();
            document = value;
            Revision++;
            SelectionRevision++;
            if (document == null) return true;
            try
            {
                Bind(27, (Action)(() => SelectionRevision++));
                Bind(6, (Action)(() => Revision++));
                foreach (int id in new[] { 14, 18, 22 }) Bind(id, (Action<int>)(_ => Revision++));
                foreach (int id in new[] { 13, 16, 17, 20, 21, 23, 24, 25 }) Bind(id, (Action<object>)(_ => Revision++));
                Bind(26, (Action<object, int>)((_, scope) => Revision++));
            }
            catch
            {
                // If any Bind throws, the hooks already made are removed, but the document is
                // kept. Revision still changes through Attach and Invalidate, and Listening
                // reports false.
                Dispose();
                document = value;
            }
            return true;
        }

        private void Bind(int id, Delegate callback)
        {
            ComEventsHelper.Combine(document, events, id, callback);
            // A handler is recorded only after Combine succeeds, so Dispose removes only hooks
            // that were actually made.
            handlers.Add(Tuple.Create(id, callback));
        }

        internal void Invalidate() { Revision++; }

        public void Dispose()
        {
            foreach (Tuple<int, Delegate> item in handlers)
                try { ComEventsHelper.Remove(document, events, item.Item1, item.Item2); } catch { }
            handlers.Clear();
            document = null;
        }
    }
}
