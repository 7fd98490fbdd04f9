// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Written from the add-in's callers; it is not the vendor's library. Curves: subpaths, segments, nodes and
// control points, read and written in the document's current unit; a shape's Curve is a live view.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public interface IVGCurve
    {
        CurveElement[] GetCurveInfo();
        Nodes Nodes { get; }
        Segments Segments { get; }
        SubPaths SubPaths { get; }
    }

    /// <summary>One entry of GetCurveInfo: ElementType 0 starts a path, 1 ends a line, 2 ends a curve,
    /// 3 is a control point; Flags bit 8 on a path's first entry marks it closed.</summary>
    public struct CurveElement
    {
        public double PositionX;
        public double PositionY;
        public int ElementType;
        public int NodeType;
        public int Flags;
    }

    public class Curve : ComObject, IVGCurve
    {
        internal readonly Document Doc;
        readonly Shape owner;
        readonly List<PathData> own;

        internal Curve(Document doc, Shape owner, List<PathData> paths = null) { Doc = doc; this.owner = owner; own = paths ?? new List<PathData>(); }
        internal List<PathData> paths => owner != null ? owner.D.Paths : own;
        internal void Changed() { if (owner != null) Doc.Changed(); }
        internal Pt In(double x, double y) => new Pt(Doc.XToMm(x), Doc.YToMm(y));

        public SubPaths SubPaths => new SubPaths(this);
        public Nodes Nodes => new Nodes(this, () => paths.SelectMany((p, i) => Enumerable.Range(0, p.Nodes.Count).Select(n => new Node(this, i, n))).ToList());
        public Segments Segments => new Segments(this, () => paths.SelectMany((p, i) => Enumerable.Range(0, p.Segs.Count).Select(n => new Segment(this, i, n))).ToList());
        public bool Closed => paths.Count > 0 && paths.All(p => p.Closed);
        public double Length => paths.Sum(p => { var f = p.Flatten(); double l = 0; for (int i = 1; i < f.Count; i++) l += Math.Sqrt(Math.Pow(f[i].X - f[i - 1].X, 2) + Math.Pow(f[i].Y - f[i - 1].Y, 2)); return Doc.FromMm(l); });

        public SubPath CreateSubPath(double x, double y)
        {
            var p = new PathData(); p.Nodes.Add(In(x, y));
            paths.Add(p); Changed();
            return new SubPath(this, paths.Count - 1);
        }

        public void CopyAssign(Curve Source)
        {
            var copy = Source.paths.Select(p => p.Clone()).ToList();
            paths.Clear(); paths.AddRange(copy); Changed();
        }

        public Curve GetCopy() => new Curve(Doc, null, paths.Select(p => p.Clone()).ToList());

        public CurveElement[] GetCurveInfo()
        {
            var list = new List<CurveElement>();
            // NodeType here is fixed (1 for every node entry, 0 for control points) instead of
            // reporting each node's cusp, smooth or symmetrical type as CorelDRAW does, and no
            // flag bits other than the closed bit on a path's first entry are ever set.
            CurveElement E(Pt p, int type, int flags = 0) => new CurveElement { PositionX = Doc.XFromMm(p.X), PositionY = Doc.YFromMm(p.Y), ElementType = type, NodeType = type == 3 ? 0 : 1, Flags = flags };
            foreach (var p in paths)
            {
                if (p.Nodes.Count == 0) continue;
                list.Add(E(p.Nodes[0], 0, p.Closed ? 8 : 0));
                for (int i = 0; i < p.Segs.Count; i++)
                {
                    var s = p.Segs[i];
                    if (s.Curve) { list.Add(E(s.C1, 3)); list.Add(E(s.C2, 3)); list.Add(E(p.SegEnd(i), 2)); }
                    else list.Add(E(p.SegEnd(i), 1));
                }
            }
            return list.ToArray();
        }
    }

    public class SubPaths : ComObject, IEnumerable
    {
        readonly Curve curve;
        internal SubPaths(Curve curve) { this.curve = curve; }
        public int Count => curve.paths.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public SubPath this[int Index] => Item(Index);
        public SubPath Item(int Index) { if (Index < 1 || Index > Count) throw ComObject.Fail("Index " + Index + " is out of range."); return new SubPath(curve, Index - 1); }
        public IEnumerator GetEnumerator() => Enumerable.Range(0, Count).Select(i => new SubPath(curve, i)).ToList().GetEnumerator();
    }

    public class SubPath : ComObject
    {
        readonly Curve curve;
        readonly int index;
        internal SubPath(Curve curve, int index) { this.curve = curve; this.index = index; }
        PathData P => curve.paths[index];
        public int Index => index + 1;
        public bool Closed { get => P.Closed; set { P.SetClosed(value); curve.Changed(); } }
        public Nodes Nodes => new Nodes(curve, () => Enumerable.Range(0, P.Nodes.Count).Select(n => new Node(curve, index, n)).ToList());
        public Segments Segments => new Segments(curve, () => Enumerable.Range(0, P.Segs.Count).Select(n => new Segment(curve, index, n)).ToList());
        public Node StartNode => new Node(curve, index, 0);
        public void GetBoundingBox(out double x, out double y, out double Width, out double Height)
        {
            var b = Box.Empty; foreach (var p in P.AllPoints()) b = b.Add(p);
            x = curve.Doc.XFromMm(b.L); y = curve.Doc.YFromMm(b.B); Width = curve.Doc.FromMm(b.W); Height = curve.Doc.FromMm(b.H);
        }
        public Node EndNode => new Node(curve, index, P.Closed ? 0 : P.Nodes.Count - 1);

        public Segment AppendLineSegment(double x, double y, bool AppendAtBeginning = false) => Append(curve.In(x, y), new SegData(), AppendAtBeginning);

        public Segment AppendCurveSegment2(double x, double y, double StartingControlPointX, double StartingControlPointY, double EndingControlPointX, double EndingControlPointY, bool AppendAtBeginning = false)
        {
            var seg = new SegData { Curve = true, C1 = curve.In(StartingControlPointX, StartingControlPointY), C2 = curve.In(EndingControlPointX, EndingControlPointY) };
            if (AppendAtBeginning) { var t = seg.C1; seg.C1 = seg.C2; seg.C2 = t; }
            return Append(curve.In(x, y), seg, AppendAtBeginning);
        }

        Segment Append(Pt p, SegData seg, bool atBeginning)
        {
            if (P.Closed) throw ComObject.Fail("The subpath is closed.");
            if (atBeginning) { P.Nodes.Insert(0, p); P.Segs.Insert(0, seg); curve.Changed(); return new Segment(curve, index, 0); }
            P.Nodes.Add(p); P.Segs.Add(seg); curve.Changed();
            return new Segment(curve, index, P.Segs.Count - 1);
        }
    }

    public interface IVGSegments
    {
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        Segment this[int Index] { get; }
        int Count { get; }
    }

    public class Segments : ComObject, IVGSegments, IEnumerable
    {
        readonly Func<List<Segment>> list;
        internal Segments(Curve curve, Func<List<Segment>> list) { this.list = list; }
        public int Count => list().Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Segment this[int Index] => Item(Index);
        public Segment Item(int Index) => At(list(), Index);
        public IEnumerator GetEnumerator() => list().GetEnumerator();
    }

    public interface IVGSegment { cdrSegmentType Type { get; set; } }

    public class Segment : ComObject, IVGSegment
    {
        readonly Curve curve;
        readonly int path, index;
        internal Segment(Curve curve, int path, int index) { this.curve = curve; this.path = path; this.index = index; }
        PathData P => curve.paths[path];
        SegData S => P.Segs[index];
        Document Doc => curve.Doc;
        public Node StartNode => new Node(curve, path, index);
        public Node EndNode => new Node(curve, path, (index + 1) % P.Nodes.Count);
        public int Index => index + 1;
        public SubPath SubPath => new SubPath(curve, path);

        public cdrSegmentType Type
        {
            get => S.Curve ? cdrSegmentType.cdrCurveSegment : cdrSegmentType.cdrLineSegment;
            set
            {
                bool curveNow = value == cdrSegmentType.cdrCurveSegment;
                if (curveNow == S.Curve) return;
                Pt a = P.Nodes[index], b = P.SegEnd(index);
                S.Curve = curveNow;
                if (curveNow) { S.C1 = new Pt(a.X + (b.X - a.X) / 3, a.Y + (b.Y - a.Y) / 3); S.C2 = new Pt(a.X + 2 * (b.X - a.X) / 3, a.Y + 2 * (b.Y - a.Y) / 3); }
                curve.Changed();
            }
        }

        Pt C1 => S.Curve ? S.C1 : P.Nodes[index];
        Pt C2 => S.Curve ? S.C2 : P.SegEnd(index);
        void Curvify() { if (!S.Curve) Type = cdrSegmentType.cdrCurveSegment; }
        public double StartingControlPointX { get => Doc.XFromMm(C1.X); set { Curvify(); S.C1 = new Pt(Doc.XToMm(value), S.C1.Y); curve.Changed(); } }
        public double StartingControlPointY { get => Doc.YFromMm(C1.Y); set { Curvify(); S.C1 = new Pt(S.C1.X, Doc.YToMm(value)); curve.Changed(); } }
        public double EndingControlPointX { get => Doc.XFromMm(C2.X); set { Curvify(); S.C2 = new Pt(Doc.XToMm(value), S.C2.Y); curve.Changed(); } }
        public double EndingControlPointY { get => Doc.YFromMm(C2.Y); set { Curvify(); S.C2 = new Pt(S.C2.X, Doc.YToMm(value)); curve.Changed(); } }
    }

    public class Nodes : ComObject, IEnumerable
    {
        readonly Func<List<Node>> list;
        internal Nodes(Curve curve, Func<List<Node>> list) { this.list = list; }
        public int Count => list().Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Node this[int Index] => Item(Index);
        public Node Item(int Index) => At(list(), Index);
        public IEnumerator GetEnumerator() => list().GetEnumerator();
    }

    public class Node : ComObject
    {
        internal readonly Curve curve;
        internal readonly int path, index;
        internal Node(Curve curve, int path, int index) { this.curve = curve; this.path = path; this.index = index; }
        PathData P => curve.paths[path];
        public double PositionX { get => curve.Doc.XFromMm(P.Nodes[index].X); set => SetPosition(value, PositionY); }
        public double PositionY { get => curve.Doc.YFromMm(P.Nodes[index].Y); set => SetPosition(PositionX, value); }
        public int Index => curve.paths.Take(path).Sum(p => p.Nodes.Count) + index + 1;
        public int AbsoluteIndex => Index;
        public SubPath SubPath => new SubPath(curve, path);
        internal void SetPosition(double x, double y)
        {
            var old = P.Nodes[index]; var now = curve.In(x, y); double dx = now.X - old.X, dy = now.Y - old.Y;
            P.Nodes[index] = now;
            // control points attached to the node move with it
            int before = P.Closed ? (index - 1 + P.Segs.Count) % P.Segs.Count : index - 1;
            if (before >= 0 && before < P.Segs.Count && P.Segs[before].Curve) P.Segs[before].C2 = new Pt(P.Segs[before].C2.X + dx, P.Segs[before].C2.Y + dy);
            if (index < P.Segs.Count && P.Segs[index].Curve) P.Segs[index].C1 = new Pt(P.Segs[index].C1.X + dx, P.Segs[index].C1.Y + dy);
            curve.Changed();
        }

        /// <summary>Removes the node; the segments on both sides become one (a line when both were lines).</summary>
        internal void Remove(PathData p, int at)
        {
            int n = p.Nodes.Count;
            if (n <= (p.Closed ? 3 : 2)) throw ComObject.Fail("A subpath keeps at least " + (p.Closed ? 3 : 2) + " nodes.");
            if (!p.Closed && (at == 0 || at == n - 1))
            {
                if (at == 0) { p.Nodes.RemoveAt(0); p.Segs.RemoveAt(0); } else { p.Nodes.RemoveAt(n - 1); p.Segs.RemoveAt(p.Segs.Count - 1); }
                return;
            }
            int inIdx = (at - 1 + n) % n;
            SegData a = p.Segs[inIdx], b = p.Segs[at];
            var merged = a.Curve || b.Curve ? new SegData { Curve = true, C1 = a.Curve ? a.C1 : p.Nodes[inIdx], C2 = b.Curve ? b.C2 : p.SegEnd(at) } : new SegData();
            p.Segs[inIdx] = merged;
            p.Segs.RemoveAt(at); p.Nodes.RemoveAt(at);
        }
    }

    public class NodeRange : ComObject, IEnumerable
    {
        readonly List<Node> nodes = new List<Node>();
        public int Count => nodes.Count;
        public void Add(Node Node) { if (!nodes.Any(n => n.curve.paths == Node.curve.paths && n.path == Node.path && n.index == Node.index)) nodes.Add(Node); }
        public IEnumerator GetEnumerator() => nodes.GetEnumerator();

        /// <summary>Deletes the nodes (highest index first, so earlier indices stay valid).</summary>
        public void Delete()
        {
            foreach (var n in nodes.OrderByDescending(n => n.path).ThenByDescending(n => n.index))
            {
                n.Remove(n.curve.paths[n.path], n.index);
                n.curve.Changed();
            }
            nodes.Clear();
        }
    }
}
