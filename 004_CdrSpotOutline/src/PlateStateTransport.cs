/*
 * Sends a "state" message holding only the top-level state keys whose JSON differs from what was
 * last sent, and reports whether anything went out. Publish fills per-key caches of JSON text and
 * object references, which Reset clears so the next call resends every key.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CdrSpotOutline
{
    // Sends only changed top-level plate-state keys.
    internal sealed class PlateStateTransport
    {
        private readonly Dictionary<string, string> sent = new Dictionary<string, string>();
        private readonly Dictionary<string, object> references = new Dictionary<string, object>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        /// <summary>
        /// The layerRevision of the last published state; "layers" may skip serialization only
        /// while the incoming revision equals it, e.g. 5 and 5, but not 6 and 5.
        /// </summary>
        private object treeRevision;

        internal void Reset()
        {
            sent.Clear();
            references.Clear();
            treeRevision = null;
        }

        internal bool Publish(Dictionary<string, object> state, System.Action<string> send)
        {
            Dictionary<string, object> changed = new Dictionary<string, object>();
            Dictionary<string, string> encoded = new Dictionary<string, string>();
            object layerRevision;
            state.TryGetValue("layerRevision", out layerRevision);
            foreach (KeyValuePair<string, object> pair in state)
            {
                object previous;
                // Heavy keys still holding the same object as last time are skipped without being
                // serialized.
                if ((pair.Key == "pages" || pair.Key == "markers" || pair.Key == "overlayImages"
                    || (pair.Key == "layers" && layerRevision != null
                        && object.Equals(layerRevision, treeRevision)))
                    && references.TryGetValue(pair.Key, out previous) && previous == pair.Value)
                    continue;
                string text = json.Serialize(pair.Value);
                string old;
                if (sent.TryGetValue(pair.Key, out old) && old == text)
                    continue;
                changed.Add(pair.Key, pair.Value);
                encoded.Add(pair.Key, text);
            }
            // An empty state, or one with no changes, sends nothing.
            if (changed.Count == 0)
                return false;
            send(json.Serialize(new { type = "state", state = changed }));
            // Caches update only after send returns, so if send throws, the same keys go out again
            // next time.
            foreach (KeyValuePair<string, string> pair in encoded)
                sent[pair.Key] = pair.Value;
            // References are kept for every key, changed or not.
            foreach (KeyValuePair<string, object> pair in state)
                references[pair.Key] = pair.Value;
            if (layerRevision != null)
                treeRevision = layerRevision;
            return true;
        }
    }
}
