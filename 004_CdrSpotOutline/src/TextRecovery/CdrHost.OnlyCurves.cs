/*
 * Recursively checks whether a late-bound shape, or every shape nested in a group, is one of the
 * configured path types; text shapes and any access error give false.
 */
using System;

namespace CdrSpotOutline.TextRecovery
{
    sealed partial class CdrHost
    {
        static bool OnlyCurves(dynamic shape)
        {
            try
            {
                int t = (int)shape.Type;
                if (t == Config.GroupShape) // cdrGroupShape
                {
                    foreach (dynamic c in shape.Shapes)
                        if (!OnlyCurves(c)) return false;
                    // An empty group also returns true.
                    return true;
                }
                if (t == Config.TextShape) return false; // cdrTextShape
                return Array.IndexOf(Config.PathShapes, t) >= 0;
            }
            catch { return false; }
        }
    }
}
