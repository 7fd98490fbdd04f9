using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    /// <summary>
    /// One Bitmap the design references: which side carries it, whether it sits
    /// inside a PowerClip, and the exact index chain that reaches it.
    ///
    /// The exact chain is the point — we never say "image #2", we keep the walk
    /// from root shapes down to the image, captured at scan time, so acting on
    /// image k is looking up a path rather than rediscovering "the kth image".
    /// </summary>
    public sealed partial class PlateBitmapSelection
    {
        /// <summary>
        /// Walks the recorded index chain from the document's root shapes and
        /// returns a record for the first group or PowerClip holder met on the
        /// way, or this record when the chain passes through none.
        /// </summary>
        internal PlateBitmapSelection Container()
        {
            dynamic node = Root;
            var walked = new List<Tuple<bool, int>>();
            foreach (var step in path)
            {
                // Tested before each descent, so the first hit is the outermost holder; the image
                // itself, reached after the last step, is never tested.
                if ((int)node.Type == (int)cdrShapeType.cdrGroupShape || node.PowerClip != null)
                    return new PlateBitmapSelection(Root, node, walked);
                // Item1 true steps into the PowerClip's contents instead of group children.
                node = step.Item1 ? node.PowerClip.Shapes.Item(step.Item2) : node.Shapes.Item(step.Item2);
                walked.Add(step);
            }
            // An empty path also lands here.
            return this;
        }
    }
}
