// Stand-in for the host's interop assembly Corel.Interop.VGCore (CorelDRAW's object model), see README.
// Internal geometry of the stand-in: paths in millimetres on the page, affine transforms, bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    internal struct Pt
    {
        public double X, Y;
        public Pt(double x, double y) { X = x; Y = y; }
    }

    /// <summary>Segment i runs from node i to node i+1 (the last one of a closed path back to node 0).</summary>
    internal sealed class SegData
    {
        public bool Curve; public Pt C1, C2;
        public SegData Clone() => (SegData)MemberwiseClone();
    }

    internal sealed class PathData
    {
        public List<Pt> Nodes = new List<Pt>();
        public List<SegData> Segs = new List<SegData>();
        public bool Closed;
        public PathData Clone() => new PathData { Nodes = Nodes.ToList(), Segs = Segs.Select(s => s.Clone()).ToList(), Closed = Closed };

        public Pt SegEnd(int i) => Nodes[(i + 1) % Nodes.Count];

        public void SetClosed(bool closed)
        {
            if (closed == Closed) return;
            if (closed)
            {
                if (Nodes.Count > 1 && Near(Nodes[0], Nodes[Nodes.Count - 1])) Nodes.RemoveAt(Nodes.Count - 1);
                else Segs.Add(new SegData());
                while (Segs.Count > Nodes.Count) Segs.RemoveAt(Segs.Count - 1);
                Closed = Nodes.Count > 0;
            }
            else { Nodes.Add(Nodes[0]); Closed = false; }
        }

        static bool Near(Pt a, Pt b) => Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9;

        public static PathData Rectangle(double x, double y, double w, double h)
        {
            var p = new PathData();
            p.Nodes.AddRange(new[] { new Pt(x, y), new Pt(x + w, y), new Pt(x + w, y + h), new Pt(x, y + h) });
            for (int i = 0; i < 4; i++) p.Segs.Add(new SegData());
            p.Closed = true;
            return p;
        }

        public static PathData Ellipse(double cx, double cy, double rx, double ry)
        {
            const double k = 0.5522847498;
            var p = new PathData { Closed = true };
            p.Nodes.AddRange(new[] { new Pt(cx + rx, cy), new Pt(cx, cy + ry), new Pt(cx - rx, cy), new Pt(cx, cy - ry) });
            p.Segs.Add(new SegData { Curve = true, C1 = new Pt(cx + rx, cy + k * ry), C2 = new Pt(cx + k * rx, cy + ry) });
            p.Segs.Add(new SegData { Curve = true, C1 = new Pt(cx - k * rx, cy + ry), C2 = new Pt(cx - rx, cy + k * ry) });
            p.Segs.Add(new SegData { Curve = true, C1 = new Pt(cx - rx, cy - k * ry), C2 = new Pt(cx - k * rx, cy - ry) });
            p.Segs.Add(new SegData { Curve = true, C1 = new Pt(cx + k * rx, cy - ry), C2 = new Pt(cx + rx, cy - k * ry) });
            return p;
        }

        public IEnumerable<Pt> AllPoints()
        {
            foreach (var n in Nodes) yield return n;
            foreach (var s in Segs) if (s.Curve) { yield return s.C1; yield return s.C2; }
        }

        public void Transform(Matrix m)
        {
            for (int i = 0; i < Nodes.Count; i++) Nodes[i] = m.Apply(Nodes[i]);
            foreach (var s in Segs) if (s.Curve) { s.C1 = m.Apply(s.C1); s.C2 = m.Apply(s.C2); }
        }

        /// <summary>Points along the path (curves flattened), for area tests and outlines.</summary>
        public List<Pt> Flatten(int steps = 16)
        {
            var list = new List<Pt>();
            if (Nodes.Count == 0) return list;
            list.Add(Nodes[0]);
            for (int i = 0; i < Segs.Count; i++)
            {
                Pt a = Nodes[i], b = SegEnd(i); var s = Segs[i];
                if (!s.Curve) { list.Add(b); continue; }
                for (int k = 1; k <= steps; k++)
                {
                    double t = k / (double)steps, u = 1 - t;
                    list.Add(new Pt(u * u * u * a.X + 3 * u * u * t * s.C1.X + 3 * u * t * t * s.C2.X + t * t * t * b.X,
                                    u * u * u * a.Y + 3 * u * u * t * s.C1.Y + 3 * u * t * t * s.C2.Y + t * t * t * b.Y));
                }
            }
            return list;
        }
    }

    internal struct Box
    {
        public double L, B, R, T;
        public static readonly Box Empty = new Box { L = double.MaxValue, B = double.MaxValue, R = double.MinValue, T = double.MinValue };
        public bool IsEmpty => L > R;
        public double W => IsEmpty ? 0 : R - L;
        public double H => IsEmpty ? 0 : T - B;
        public Box Add(Pt p) => new Box { L = Math.Min(L, p.X), B = Math.Min(B, p.Y), R = Math.Max(R, p.X), T = Math.Max(T, p.Y) };
        public Box Union(Box o) => o.IsEmpty ? this : IsEmpty ? o : new Box { L = Math.Min(L, o.L), B = Math.Min(B, o.B), R = Math.Max(R, o.R), T = Math.Max(T, o.T) };
    }

    /// <summary>x' = A*x + C*y + E; y' = B*x + D*y + F (d11 d21 / d12 d22 / tx ty).</summary>
    internal struct Matrix
    {
        public double A, B, C, D, E, F;
        public static readonly Matrix Identity = new Matrix { A = 1, D = 1 };
        public Pt Apply(Pt p) => new Pt(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);
        /// <summary>This one first, then <paramref name="m"/>.</summary>
        public Matrix Then(Matrix m) => new Matrix
        {
            A = m.A * A + m.C * B, B = m.B * A + m.D * B,
            C = m.A * C + m.C * D, D = m.B * C + m.D * D,
            E = m.A * E + m.C * F + m.E, F = m.B * E + m.D * F + m.F
        };
        public Matrix Inverse()
        {
            double det = A * D - B * C;
            if (Math.Abs(det) < 1e-15) throw ComObject.Fail("The transformation cannot be inverted.");
            return new Matrix { A = D / det, B = -B / det, C = -C / det, D = A / det, E = (C * F - D * E) / det, F = (B * E - A * F) / det };
        }
        public static Matrix Translate(double dx, double dy) => new Matrix { A = 1, D = 1, E = dx, F = dy };
        public static Matrix Scale(double sx, double sy, double cx, double cy) => new Matrix { A = sx, D = sy, E = cx - sx * cx, F = cy - sy * cy };
        public static Matrix Rotate(double degrees, double cx, double cy)
        {
            double r = degrees * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
            return new Matrix { A = c, B = s, C = -s, D = c, E = cx - c * cx + s * cy, F = cy - s * cx - c * cy };
        }
        public bool IsRotatedOrSkewedOrMirrored => Math.Abs(B) > 1e-9 || Math.Abs(C) > 1e-9 || A < 0 || D < 0;
    }
}
