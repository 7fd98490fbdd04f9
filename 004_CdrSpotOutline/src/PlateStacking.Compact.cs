using System;
using System.Collections.Generic;

namespace CdrSpotOutline {
    // Compacts each CorelDRAW plate's finished shapes by collapsing plain
    // group containers. A group is disposable when it has no transparency,
    // no effects and no PowerClip contents. Such a group is ungrouped when
    // it still holds shapes, otherwise it is deleted. The shape enumeration
    // is delegated to PlateShapeTree.
    internal sealed partial class PlateStacking {
        // Collects every plain group (shape type 7, no transparency, no
        // effects, no PowerClip) in the shape tree, then ungroups the ones
        // that still hold children and deletes the empty ones.
        internal static void CompactFiltered(dynamic shapes) {
            List<dynamic> unwrap = new List<dynamic>();
            Action<dynamic> visit = null;
            visit = value => {
                bool plainPassGroup = (int)value.Type == 7 && (int)value.Transparency.Type == 0
                    && (int)value.Effects.Count == 0;
                if (plainPassGroup && value.PowerClip == null) {
                    unwrap.Add(value);
                }
                // Children are walked even under kept groups, so plain groups nested inside a
                // transparent or clipped group are still collected.
                foreach (dynamic child in PlateShapeTree.Children(value)) {
                    visit(child);
                }
            };
            foreach (dynamic value in PlateShapeTree.Items(shapes)) {
                visit(value);
            }
            // Changes wait until the walk ends, so no group is ungrouped or deleted while its tree
            // is being enumerated. The list is in pre-order, so an outer group is handled before
            // the groups nested in it.
            foreach (dynamic group in unwrap) {
                if ((int)group.Shapes.Count > 0) {
                    group.Ungroup();
                } else {
                    group.Delete();
                }
            }
        }
    }
}
