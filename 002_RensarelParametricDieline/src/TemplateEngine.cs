/*
 * Expresses a size as an L, W or H parameter plus any small offset, or as a plain literal when no
 * single parameter is close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline
{
    public static partial class TemplateEngine
    {
        private static string RecognitionDimension(double size, Dictionary<string, object> template)
        {
            // Tolerance is 2.5% of size, clamped to 0.1–2.0, so size 100 allows 2.0.
            var candidates = A(template["parameters"])
                .Select(O)
                .Where(p => new[] { "L", "W", "H" }.Contains(Id(p))
                    && Math.Abs(N(p, "value", 0) - size) <= Math.Min(2.0, Math.Max(0.1, size * 0.025)))
                .ToArray();
            // No match or several matches fall back to the literal.
            if (candidates.Length != 1)
                return Lit(size);
            var delta = size - N(candidates[0], "value", 0);
            return Id(candidates[0]) + (Math.Abs(delta) < 0.000001 ? "" : delta < 0 ? " - " + Lit(-delta) : " + " + Lit(delta));
        }
    }
}
