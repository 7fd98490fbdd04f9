/*
 * Builds string signatures of shape lists so snapshots can be compared by plain string equality,
 * and tests shape trees for bitmap content. Signature picks the overlay form or the leaf form per
 * snapshot. Both forms join, for each item, its id, its bounds formatted by N, and a type code,
 * using ':', ',' and ';' as separators.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CdrSpotOutline.TextRecovery
{
    // Late-bound Corel client: a UI world mirror plus the canvas-space parts.
    internal sealed partial class CdrHost
    {
        // Stable identity signature over shape ids, bounds, part counts and fill types.
        private static string Fingerprint(List<Leaf> leaves, bool cachedBounds = false)
        {
            var sb = new StringBuilder();
            foreach (var l in leaves)
            {
                sb.Append((int)l.Shape.StaticID).Append(':');
                // With cachedBounds set, the stored Box values are used instead of reading bounds
                // from the live shape again.
                foreach (double v in (cachedBounds
                    ? l.Box
                    : Box(l.Shape)))
                    sb.Append(N(v)).Append(',');
                // The part count changes the signature even when the id and bounds stay the same.
                sb.Append(l.Parts.Count).Append(':');
                sb.Append((int)l.Shape.Fill.Type).Append(';');
            }
            return sb.ToString();
        }
        private static string OverlaySignature(List<object> items)
        {
            var sb = new StringBuilder();
            foreach (dynamic it in items)
            {
                sb.Append((int)it.StaticID).Append(':');
                // The name is included, so renaming an item changes its signature.
                sb.Append((string)it.Name).Append(':');
                foreach (double v in Box(it))
                    sb.Append(N(v)).Append(',');
                sb.Append((int)it.Type).Append(';');
            }
            return sb.ToString();
        }
        private static string Signature(Snapshot snap)
        {
            return snap.Overlay ? OverlaySignature(snap.Items)
                : Fingerprint(snap.Leaves);
        }
        // A shape that is, or contains at any depth, a bitmap.
        private static bool HasBitmap(dynamic shape)
        {
            // Errors from late-bound access are swallowed, so an unreadable shape counts as having
            // no bitmap.
            try
            {
                if ((int)shape.Type == 5) return true;
                // Groups are searched depth-first, and the first match found returns true.
                if ((int)shape.Type == Config.GroupShape)
                    foreach (dynamic c in shape.Shapes)
                        if (HasBitmap(c)) return true;
            }
            catch { }
            return false;
        }
    }
}
