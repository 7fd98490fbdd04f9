/*
 * Provides helpers for driving the drawing application through COM: running work inside the active
 * document with its unit switched to points, reading shape bounds, parsing coordinate values,
 * timing named phases, and loading the font catalog. Fonts come from the CdrFonts cache or from
 * enumerating the application's FontList, and are kept in a dictionary keyed by exact name that
 * Face searches. RefreshFontsAsync reads font names on the dispatcher thread, enumerates faces on
 * a worker, and then resets the default face and the keepsFont set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CdrSpotOutline.TextRecovery
{
    sealed partial class CdrHost
    {
        /// <summary>
        /// Throws if no document is open; the previous unit is restored in finally even when work
        /// throws, and errors from restoring it are ignored.
        /// </summary>
        object InDocument(Func<object, object> work)
        {
            dynamic app = App();
            if ((int)app.Documents.Count == 0) throw new Exception("请先打开 CorelDRAW 文档。");
            dynamic doc = app.ActiveDocument;
            int unit = (int)doc.Unit;
            doc.Unit = Config.UnitPoints;
            try { return work(doc); }
            finally { try { doc.Unit = unit; } catch (Exception) { } }
        }

        static double[] Box(dynamic shape)
        {
            double x, y, w, h;
            shape.GetBoundingBox(out x, out y, out w, out h, false);
            // Turns x, y, width and height into left, top, right, bottom with y growing upward,
            // e.g. 10, 20, 30, 40 gives [10, 60, 40, 20].
            return new double[] { x, y + h, x + w, y };
        }

        /// <summary>
        /// Invariant culture keeps the decimal separator a dot whatever the locale.
        /// </summary>
        static string N(double v) { return Math.Round(v, 3).ToString(CultureInfo.InvariantCulture); }

        static double Median(IEnumerable<double> values)
        {
            var ordered = values.OrderBy(x => x).ToList();
            if (ordered.Count == 0) return double.NaN;
            // For an even count this takes the upper middle value without averaging, e.g. [1, 2,
            // 3, 4] gives 3.
            return ordered[ordered.Count / 2];
        }

        static double Number(object v)
        {
            if (v == null || v is string || v is bool) throw new Exception("坐标格式无效。");
            double n = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            if (double.IsNaN(n) || double.IsInfinity(n)) throw new Exception("坐标无效。");
            return n;
        }

        static double[] Rect(object v)
        {
            var rows = v as IEnumerable;
            // A string is itself an IEnumerable of chars, so it is excluded; the result is null
            // unless there are exactly four numbers.
            if (rows == null || v is string) return null;
            double[] r = rows.Cast<object>().Select(Number).ToArray();
            return r.Length == 4 ? r : null;
        }

        void Step(string name)
        {
            if (timer != null)
            {
                long now = timer.ElapsedMilliseconds;
                // Elapsed time is charged to the previous step, with " digits" removed so "page 1"
                // and "page 2" add up under "page"; an empty step counts as "prepare".
                string key = Regex.Replace(step.Length == 0 ? "prepare" : step, " \\d+", "");
                phaseMs[key] = (phaseMs.ContainsKey(key) ? phaseMs[key] : 0) + now - lastStepMs;
                lastStepMs = now;
            }
            step = name;
        }

        public async Task<object> RefreshFontsAsync(CancellationToken token,
            Action<object> progress)
        {
            List<string> families = await dispatcher.InvokeAsync(() =>
            {
                var values = new List<string>();
                foreach (var value in (IEnumerable)App().FontList) values.Add((string)value);
                return values;
            }).Task;
            // Cancellation is checked again after enumeration so no cached state changes once
            // cancelled.
            List<CdrFace> faceList = await Task.Run(
                () => CdrFonts.Enumerate(families, token, progress), token);
            token.ThrowIfCancellationRequested();
            faces = faceList.ToDictionary(f => f.Name, f => f, StringComparer.Ordinal);
            defaultFace = null;
            keepsFont.Clear();
            CdrFonts.SetCatalog(faceList);
            return FontRows();
        }

        object Fonts()
        {
            if (faces == null) faces = CdrFonts.Cached;   // no COM needed
            if (faces != null) return FontRows();
            // Fallback enumeration runs synchronously with no cancellation or progress reporting.
            dynamic app = App();
            var values = new List<string>();
            foreach (var value in (IEnumerable)app.FontList) values.Add((string)value);
            var list = CdrFonts.Enumerate(values, CancellationToken.None, null);
            faces = list.ToDictionary(f => f.Name, f => f, StringComparer.Ordinal);
            CdrFonts.SetCatalog(list);
            return FontRows();
        }

        object FontRows()
        {
            return faces.Values.Select(f => (object)new Dictionary<string, object>
            {
                { "name", f.Name }, { "family", f.Family }, { "style", f.Style }
            }).ToArray();
        }

        CdrFace Face(string name)
        {
            if (defaultFace != null && (name == defaultFace.Name || name == defaultFace.Family)) return defaultFace;
            // Loads faces lazily before any lookup.
            if (faces == null) Fonts();
            if (name == null) return null;
            CdrFace exact;
            // Exact names match ordinally; otherwise family matches ignore case and score distance
            // from weight 400 plus 1000 for italic, so an upright 700 (300) beats an italic 400
            // (1000).
            if (faces.TryGetValue(name, out exact)) return exact;
            // Upright regular is far more likely than an italic when the
            // drawing stored only a family plus style text.
            return faces.Values
                .Where(f => string.Equals(f.Family, name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Math.Abs(f.Weight - 400) + (f.Italic ? 1000 : 0)).FirstOrDefault();
        }
    }
}
