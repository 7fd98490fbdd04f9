namespace Rensarel.ParametricDieline
{
    /// <summary>
    /// One process group of a dieline (cut, crease, vGroove or reference), for one rigid-box piece
    /// or, with an empty PieceId, for a flat dieline. Segments hold eight numbers each: start
    /// anchor, outgoing handle, incoming handle, end anchor.
    /// </summary>
    public sealed class Preview3DSourceGroup
    {
        public string PieceId;
        public string Process;
        public object[] Paths;
        public double[][] Segments;
        public int ClosedCount;
    }
}
