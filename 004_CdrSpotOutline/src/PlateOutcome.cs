/*
 * Holds the run state of one plate generation and turns a loosely typed parameter map into a
 * checked request. Parse reads and range-checks each value. Create then maps the request and a
 * category name onto PlateSettings, using different rules for the two white categories, the two
 * varnish categories, and the named process plates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CdrSpotOutline
{
    internal sealed class PlateGenerationState
    {
        internal PlateGenerationOutcome Outcome;
        internal string Message = "";
        internal int Progress;
        internal bool IsSuccess { get { return Outcome == PlateGenerationOutcome.Succeeded; } }

        /// <summary>
        /// Resets the outcome, progress and message. Finish does not touch Progress.
        /// </summary>
        internal void Begin()
        {
            Outcome = PlateGenerationOutcome.Running;
            Progress = 0;
            Message = "准备分版";
        }

        internal void Finish(PlateGenerationOutcome outcome, string message)
        {
            Outcome = outcome;
            Message = message;
        }
    }

    internal sealed class PlateGenerationRequest
    {
        internal int Ink, Minimum, BitmapMinimum, BitmapMode, GradientMode;
        internal double Offset;
        internal string Write;

        internal static PlateGenerationRequest Parse(IDictionary<string, object> values)
        {
            if (values == null) throw new ArgumentException("工作台参数缺失。");
            var request = new PlateGenerationRequest
                          {
                              Ink = Integer(values, "ink"),
                              Minimum = Integer(values, "minimum"),
                              BitmapMode = Integer(values, "bitmapMode"),
                              GradientMode = Integer(values, "gradientMode")
                          };
            // bitmapMinimum is the only optional key and defaults to 0. Every other key must be
            // present and non-null.
            request.BitmapMinimum = values.ContainsKey("bitmapMinimum") ? Integer(values, "bitmapMinimum") : 0;
            object offsetValue, writeValue;
            // A null write value becomes an empty string after conversion, so it then fails the
            // allowed-values check.
            if (!values.TryGetValue("offset", out offsetValue) || offsetValue == null ||
                !values.TryGetValue("write", out writeValue))
                throw new ArgumentException("工作台参数缺失。");
            request.Offset = Convert.ToDouble(offsetValue, CultureInfo.InvariantCulture);
            request.Write = Convert.ToString(writeValue, CultureInfo.InvariantCulture);
            // Ink, Minimum and BitmapMinimum must be 0–100, BitmapMode 0, 2 or 3, GradientMode
            // 0–2, and Offset a finite value within ±5.
            if (request.Ink < 0 || request.Ink > 100 ||
                request.Minimum < 0 || request.Minimum > 100 || request.BitmapMinimum < 0 ||
                request.BitmapMinimum > 100 ||
                request.BitmapMode != 0 && request.BitmapMode != 2 && request.BitmapMode != 3 ||
                request.GradientMode < 0 || request.GradientMode > 2 ||
                double.IsNaN(request.Offset) || double.IsInfinity(request.Offset) ||
                Math.Abs(request.Offset) > 5)
                throw new ArgumentException("请检查墨量、转换方式和边缘调整值。墨量为 0–100%，边缘为 -5 至 5 mm。");
            if (request.Write != "update" && request.Write != "append" && request.Write != "replace")
                throw new ArgumentException("请选择生成方式。");
            return request;
        }

        private static int Integer(IDictionary<string, object> values, string name)
        {
            object raw;
            if (!values.TryGetValue(name, out raw) || raw == null) throw new ArgumentException("工作台参数缺失。");
            // Any value that converts to a whole double is accepted, such as 3, 3.0 or "3"; 2.5 is
            // rejected.
            double value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            if (double.IsNaN(value) || double.IsInfinity(value) || value != Math.Truncate(value) ||
                value < int.MinValue || value > int.MaxValue)
                throw new ArgumentException("墨量与转换方式请输入有效的整数。");
            return (int)value;
        }

        internal PlateSettings Create(string category, bool edgeEnabled)
        {
            bool white = category == "垫白" || category == "漏银";
            bool varnish = category == "过砂" || category == "光油";
            if (!white && !varnish && Array.IndexOf(new[] { "击凸版", "烫金版", "UV胶片", "深压版" }, category) < 0)
                throw new ArgumentException("请选择有效的分版分类。");
            // GradientMode 1 becomes PlateMode value 2, 2 becomes 3, and 0 stays 0. BitmapMode
            // applies only to white categories; others use Area. The offset applies only to white
            // categories with the edge enabled. "update" and "replace" both update existing items,
            // and only "replace" also replaces the category.
            return new PlateSettings
                   {
                       White = white, Varnish = varnish, ProcessPlateName = white || varnish ? null : category,
                       WhiteKnockout = category == "漏银", VarnishKnockout = category == "光油",
                       WhiteInkPercent = Ink, Mode = white ? (PlateMode)BitmapMode : PlateMode.Area,
                       GradientMode = (PlateMode)(GradientMode == 1 ? 2 : GradientMode == 2 ? 3 : 0),
                       GradientMinimum = Minimum, BitmapMinimum = BitmapMinimum,
                       WhiteOffsetMm = white && edgeEnabled ? Offset : 0,
                       UpdateExisting = Write != "append", ReplaceCategory = Write == "replace"
                   };
        }
    }
}
