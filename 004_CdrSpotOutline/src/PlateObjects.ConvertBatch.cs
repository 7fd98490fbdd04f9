/*
 * Walks a shape tree and hands each object to a plate conversion. Plain groups are opened
 * recursively. Simple solid-filled shapes with no outline or transparency are gathered into one
 * range and filled with the ink in a single call at the end. Everything else goes to ConvertCore
 * along with the shared checkpoint. Overprint is switched off on each opened group and gathered
 * shape.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CdrSpotOutline
{
    static partial class PlateObjects
    {
        public static void ConvertBatch(dynamic application, dynamic value, dynamic ink, string channel,
                                        PlateMode mode, double offset, PlateColorSample sample = null,
                                        PlateMode? gradientMode = null, int minimum = 0, Action<int> progress = null,
                                        ISet<int> fillPaths = null, int bitmapMinimum = 0)
        {
            var simple = application.CreateShapeRange();
            var processed = 0;
            // Runs for each plain group and gathered shape and is also passed to ConvertCore;
            // progress is reported only every 32 items, e.g. at 32 and 64, so fewer than 32 items
            // report nothing.
            Action checkpoint = () =>
            {
                PlateOperation.Pulse(false);
                if (++processed % 32 == 0) progress?.Invoke(processed);
            };
            Action<dynamic> collect = null;
            collect = (item) =>
            {
                var type = (int)item.Type;
                // A type 7 item that has transparency or a PowerClip is not opened here and goes
                // to ConvertCore whole.
                bool plainGroup =
                    (type is 7 &&
                     (int)item.Transparency.Type == 0 &&
                     item.PowerClip == null);
                if (plainGroup)
                {
                    checkpoint();
                    item.OverprintFill = false;
                    item.OverprintOutline = false;
                    foreach (dynamic child in Children(item.Shapes)) collect(child);
                    return;
                }
                bool zeroOffset = offset == 0;
                // Any nonzero offset, or a mode other than Outline or Solid, sends every shape to
                // ConvertCore.
                bool plainFill =
                    type is 1 or 2 or 3 or 4 &&
                    zeroOffset &&
                    (mode == PlateMode.Outline || mode == PlateMode.Solid) &&
                    (int)item.Fill.Type == 1 &&
                    (int)item.Outline.Type == 0 &&
                    (int)item.Transparency.Type == 0;
                bool native =
                    plainFill &&
                    item.PowerClip == null;
                if (native)
                {
                    checkpoint();
                    item.OverprintFill = false;
                    item.OverprintOutline = false;
                    simple.Add(item);
                    return;
                }
                PlateObjects.ConvertCore(application, item, ink, channel, mode, offset, sample,
                                         gradientMode, minimum, checkpoint, fillPaths, bitmapMinimum);
            };
            collect(value);
            // An empty range skips the fill call.
            if (simple.Count > 0) simple.ApplyUniformFill(ink);
        }
    }
}
