using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline
{
    /// <summary>
    /// A rigid model-to-document transform in millimetres, possibly mirrored. Values are
    /// (a, b, c, d, e, f): x' = a·x + c·y + e and y' = b·x + d·y + f, so (e, f) is where the model
    /// origin lies in the document. Inverse maps document points back to the model.
    /// </summary>
    public sealed class Preview3DPlacement
    {
        // Segment coordinates must agree within this distance for a placement to fit.
        const double Tolerance = 0.005;

        public readonly double[] Values;
        public readonly double[] Inverse;

        public Preview3DPlacement(double[] affine)
        {
            if (affine == null || affine.Length != 6 || affine.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                throw new ArgumentException("刀版定位矩阵无效。");
            double a = affine[0], b = affine[1], c = affine[2], d = affine[3], e = affine[4], f = affine[5];
            double det = a * d - b * c;
            if (Math.Abs(det) < 1e-12) throw new ArgumentException("刀版定位矩阵不可逆。");
            Values = (double[])affine.Clone();
            Inverse = new[] { d / det, -b / det, -c / det, a / det, (c * f - d * e) / det, (b * e - a * f) / det };
        }

        public double[] Origin { get { return new[] { Values[4], Values[5] }; } }
        public bool Mirrored { get { return Values[0] * Values[3] - Values[1] * Values[2] < 0; } }
        public bool TranslationOnly { get { return Values[0] == 1 && Values[1] == 0 && Values[2] == 0 && Values[3] == 1; } }

        public double[] Apply(double x, double y)
        {
            return new[] { Values[0] * x + Values[2] * y + Values[4], Values[1] * x + Values[3] * y + Values[5] };
        }

        /// <summary>
        /// The linear part must agree within 1e-6 and the offsets within 0.001 mm.
        /// </summary>
        public bool Equivalent(Preview3DPlacement other)
        {
            if (other == null) return false;
            for (int i = 0; i < 6; i++)
                if (Math.Abs(Values[i] - other.Values[i]) > (i < 4 ? 1e-6 : 0.001)) return false;
            return true;
        }

        /// <summary>
        /// Model bounds (minX, minY, maxX, maxY) → document box (x, y, width, height) around the
        /// four transformed corners.
        /// </summary>
        public double[] Window(double[] bounds)
        {
            var corners = new[] { Apply(bounds[0], bounds[1]), Apply(bounds[2], bounds[1]), Apply(bounds[2], bounds[3]), Apply(bounds[0], bounds[3]) };
            double x = corners.Min(p => p[0]), y = corners.Min(p => p[1]);
            return new[] { x, y, corners.Max(p => p[0]) - x, corners.Max(p => p[1]) - y };
        }

        /// <summary>
        /// Finds the rigid placement that carries every model segment onto a drawn segment of the
        /// same group (groups aligned by index; curve order, start points and direction may
        /// differ). Candidates come from the longest model segment laid on each drawn segment of
        /// equal length, both ways round, plain and mirrored. Anchors, when given, must land on
        /// their drawn nodes too. Throws when nothing fits.
        /// </summary>
        public static Preview3DPlacement Find(double[][][] modelSegments, double[][][] documentSegments,
            double[][] modelAnchors, double[][] documentAnchors)
        {
            if (modelSegments == null || documentSegments == null || modelSegments.Length != documentSegments.Length)
                throw new InvalidOperationException("刀版加工线与生成来源不对应，请使用完整的已生成刀版。");
            for (int g = 0; g < modelSegments.Length; g++)
                if (modelSegments[g].Length != documentSegments[g].Length)
                    throw new InvalidOperationException("刀版线段数量已变化，请使用完整的已生成刀版。");
            var reference = Enumerable.Range(0, modelSegments.Length)
                .SelectMany(g => modelSegments[g].Select(s => new { Group = g, Segment = s, Length = Chord(s) }))
                .OrderByDescending(item => item.Length).FirstOrDefault();
            if (reference == null || reference.Length < 1e-6)
                throw new InvalidOperationException("刀版缺少可定位的加工线。");
            double[] p0 = { reference.Segment[0], reference.Segment[1] }, p1 = { reference.Segment[6], reference.Segment[7] };
            var fits = new List<Preview3DPlacement>();
            foreach (var drawn in documentSegments[reference.Group])
            {
                if (Math.Abs(Chord(drawn) - reference.Length) > Tolerance * 2) continue;
                double[] q0 = { drawn[0], drawn[1] }, q1 = { drawn[6], drawn[7] };
                foreach (var ends in new[] { new[] { q0, q1 }, new[] { q1, q0 } })
                    foreach (var mirrored in new[] { false, true })
                    {
                        var candidate = Through(p0, p1, ends[0], ends[1], mirrored);
                        if (Fits(candidate, modelSegments, documentSegments, modelAnchors, documentAnchors)) fits.Add(candidate);
                    }
            }
            // A symmetric outline fits several ways; the unmirrored one with the least rotation
            // (largest cosine, Values[3]) is taken.
            var best = fits.OrderBy(candidate => candidate.Mirrored).ThenByDescending(candidate => candidate.Values[3]).FirstOrDefault();
            if (best == null) throw new InvalidOperationException("无法确定刀版在文档中的位置，请使用完整的已生成刀版。");
            return best;
        }

        static double Chord(double[] segment)
        {
            return Math.Sqrt(Math.Pow(segment[6] - segment[0], 2) + Math.Pow(segment[7] - segment[1], 2));
        }

        /// <summary>
        /// The rigid map taking p0 to q0 and the direction p0→p1 onto q0→q1; mirrored flips the
        /// model x axis first. A rotation within 1e-9 of none is snapped to an exact translation.
        /// </summary>
        static Preview3DPlacement Through(double[] p0, double[] p1, double[] q0, double[] q1, bool mirrored)
        {
            double sign = mirrored ? -1 : 1;
            double angle = Math.Atan2(q1[1] - q0[1], q1[0] - q0[0]) - Math.Atan2(p1[1] - p0[1], sign * (p1[0] - p0[0]));
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            if (!mirrored && Math.Abs(sin) < 1e-9 && cos > 0) { cos = 1; sin = 0; }
            double a = sign * cos, b = sign * sin, c = -sin, d = cos;
            return new Preview3DPlacement(new[] { a, b, c, d, q0[0] - (a * p0[0] + c * p0[1]), q0[1] - (b * p0[0] + d * p0[1]) });
        }

        static bool Fits(Preview3DPlacement placement, double[][][] modelSegments, double[][][] documentSegments,
            double[][] modelAnchors, double[][] documentAnchors)
        {
            if (modelAnchors != null)
                for (int i = 0; i < modelAnchors.Length; i++)
                    if (!Near(placement.Apply(modelAnchors[i][0], modelAnchors[i][1]), documentAnchors[i])) return false;
            for (int g = 0; g < modelSegments.Length; g++)
            {
                // Each drawn segment may answer only one model segment.
                var free = new List<double[]>(documentSegments[g]);
                foreach (var segment in modelSegments[g])
                {
                    var points = Enumerable.Range(0, 4).Select(i => placement.Apply(segment[2 * i], segment[2 * i + 1])).ToArray();
                    int match = free.FindIndex(drawn => Same(points, drawn, false) || Same(points, drawn, true));
                    if (match < 0) return false;
                    free.RemoveAt(match);
                }
            }
            return true;
        }

        static bool Same(double[][] points, double[] drawn, bool reversed)
        {
            for (int i = 0; i < 4; i++)
            {
                int j = reversed ? 3 - i : i;
                if (!Near(points[i], new[] { drawn[2 * j], drawn[2 * j + 1] })) return false;
            }
            return true;
        }

        static bool Near(double[] first, double[] second)
        {
            return Math.Abs(first[0] - second[0]) < Tolerance && Math.Abs(first[1] - second[1]) < Tolerance;
        }
    }
}
