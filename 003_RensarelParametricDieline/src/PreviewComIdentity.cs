/*
 * Compares and keys COM objects from the Corel VGCore interop by their IUnknown pointer, which is
 * the same for every wrapper of one COM object. The Page overload instead matches pages by
 * tree-node handle together with the owning document. Each helper releases every pointer it
 * obtains in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using Corel.Interop.VGCore;

namespace Rensarel.ParametricDieline
{
    /// <summary>Stable identity for Corel-owned COM references.</summary>
    internal static class PreviewComIdentity
    {
        internal static string Key(object value)
        {
            var unknown = Marshal.GetIUnknownForObject(value);
            try
            {
                // The key is the pointer value in hex; the reference taken by GetIUnknownForObject
                // is released before returning.
                return unchecked((long)unknown).ToString("x");
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }
        internal static bool Same(Page first, Page second)
        {
            if (first == null || second == null) return false;
            var left = ((IVGPage)first).TreeNode;
            var right = ((IVGPage)second).TreeNode;
            // A zero handle never counts as a match, and equal handles also require the same
            // owning document, checked through the object overload.
            return ((IVGTreeNode)left).Handle != 0
                && ((IVGTreeNode)left).Handle == ((IVGTreeNode)right).Handle
                && Same(((IVGTreeNode)left).Document, ((IVGTreeNode)right).Document);
        }
        internal static bool Same(object first, object second)
        {
            if (first == null || second == null) return false;
            if (ReferenceEquals(first, second)) return true;
            // Distinct objects that are not both COM wrappers are treated as different.
            if (!Marshal.IsComObject(first) || !Marshal.IsComObject(second)) return false;
            var firstUnknown = IntPtr.Zero;
            var secondUnknown = IntPtr.Zero;
            try
            {
                firstUnknown = Marshal.GetIUnknownForObject(first);
                secondUnknown = Marshal.GetIUnknownForObject(second);
                return firstUnknown == secondUnknown;
            }
            finally
            {
                // Only pointers actually obtained are released, so a failure on the second lookup
                // still releases the first.
                if (secondUnknown != IntPtr.Zero) Marshal.Release(secondUnknown);
                if (firstUnknown != IntPtr.Zero) Marshal.Release(firstUnknown);
            }
        }
    }
}
