/*
 * Lets PlateObjects get the items of a shapes value as a List of objects by passing it to
 * PlateShapeTree.Items.
 */
using System.Collections.Generic;

namespace CdrSpotOutline
{
    internal static partial class PlateObjects
    {
        private static List<object> Children(object shapes) { return PlateShapeTree.Items(shapes); }
    }
}
