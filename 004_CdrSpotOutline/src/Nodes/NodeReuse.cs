using System;
using System.Collections.Generic;

namespace CdrSpotOutline.Nodes {
/// <summary>
/// Curves deletes nodes within the tolerance; Symbols replaces repeated shapes by symbol instances.
/// </summary>
public enum NodeOptimizationMode { Curves, Symbols }
public sealed class NodeReusePiece { internal Int32 Owner, Path; internal Double[][] Before, After; internal Int32 Nodes; internal NodeReuseGroup Group; }
public sealed class NodeReuseGroup {
    /// <summary>
    /// Master is the first piece, so Pieces must be non-empty first.
    /// </summary>
    internal NodeReusePiece Master { get { return Pieces[0]; } }
    internal readonly List<NodeReusePiece> Pieces = new List<NodeReusePiece>();
}
}
