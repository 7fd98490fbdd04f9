/*
 * Holds the parameters for one plate generation run and walks CorelDRAW shape trees through late
 * binding. PlateSettings is filled in by the caller and checked by Validate. During the run,
 * Checkpoint reports progress and aborts if cancellation is requested. PlateShapeTree copies each
 * live COM collection into a list before use. It locates a shape's container, whether a group or a
 * PowerClip carrier, and can cache the answer by StaticID. Visit drives a depth-first walk over
 * groups and PowerClip contents.
 */
using System;
using System.Collections.Generic;

namespace CdrSpotOutline
{
    /// <summary>暂存一次分版生成所需的参数。</summary>
    public sealed class PlateSettings
    {
        /// <summary>实际生成的分版。</summary>
        public bool White { get; set; } = true;
        public bool Varnish { get; set; } = true;
        public bool WhiteKnockout { get; set; }
        public bool VarnishKnockout { get; set; }

		/// <summary>选中的工艺分类名称；为 null 时不使用工艺分类。</summary>
		public string ProcessPlateName { get; set; }

		/// <summary>渐变生成方式；null 表示沿用默认规则。</summary>
		public PlateMode? GradientMode { get; set; }
		/// <summary>渐变的最低墨量，范围 0 至垫白墨量。</summary>
		public int GradientMinimum { get; set; }

		/// <summary>位图渐变最低墨量，范围 0 至垫白墨量。</summary>
		public int BitmapMinimum { get; set; }

		public PlateRaster Raster { get; set; }
		public PlateColorSample ColorSample { get; set; }
		public PlateBitmapSelection BitmapSelection { get; set; }
        public PlateMode Mode { get; set; }
        /// <summary>
        /// The setter only chooses between Opacity and Grayscale, so writing false to it also
        /// replaces an InverseGrayscale mode.
        /// </summary>
        public bool UseOpacity
        {
            get { return Mode == PlateMode.Opacity; }
            set { Mode = value ? PlateMode.Opacity : PlateMode.Grayscale; }
        }
        public int WhiteInkPercent { get; set; } = 100;
        public int Dpi { get; set; } = 600;
        public bool UpdateExisting { get; set; } = true;
        /// <summary>白墨专属外扩/内缩量，单位毫米；只影响白版，不影响印刷外形版。</summary>
        public double WhiteOffsetMm { get; set; }
        public bool ReplaceCategory { get; set; }

        public PlateCaptureGuard SourceGuard { get; set; }

        public Action<int, string> Progress { get; set; }
        public Func<bool> IsCancellationRequested { get; set; }

        /// <summary>
        /// Progress is reported before the cancellation check, so the message for a step still
        /// reaches the caller even when that step then throws OperationCanceledException.
        /// </summary>
        internal void Checkpoint(int progress, string message)
        {
            if (Progress != null) Progress(progress, message);
            if (IsCancellationRequested != null && IsCancellationRequested())
            {
                throw new OperationCanceledException("已取消本次生成，原稿和已有版保留。");
            }
        }

        /// <summary>
        /// Throws ArgumentException at the first failed rule, in this order. With WhiteInkPercent
        /// 150 and GradientMinimum 120, the minimum check passes and the later percent check
        /// rejects the input.
        /// </summary>
        public void Validate()
        {
            // Only REQUESTING a replacement enables atomic replacement. Users
            // who merely allow/prepare updates retain the append default.
            if (ReplaceCategory && !UpdateExisting)
                throw new ArgumentException("重建分类需要启用更新模式。");
            if (!Enum.IsDefined(typeof(PlateMode), Mode))
                throw new ArgumentException("请选择有效的生成方式。");
            if (!White && !Varnish && ProcessPlateName == null) throw new ArgumentException("请选择分版分类。");
            if (ProcessPlateName != null &&
                Array.IndexOf(new[] { "击凸版", "烫金版", "UV胶片", "深压版" }, ProcessPlateName) < 0)
                throw new ArgumentException("请选择有效的工艺分类。");
			if (GradientMode.HasValue && GradientMode.Value != PlateMode.Opacity &&
				GradientMode.Value != PlateMode.Grayscale &&
				GradientMode.Value != PlateMode.InverseGrayscale)
				throw new ArgumentException("请选择有效的渐变方式。");
			// The minimum is only range-checked when white is generated without knockout and the
			// gradient mode is not Opacity. For example, WhiteInkPercent 80 with GradientMinimum
			// 90 throws.
			if (White && !WhiteKnockout && GradientMode.HasValue &&
				GradientMode.Value != PlateMode.Opacity &&
				(GradientMinimum < 0 || GradientMinimum > WhiteInkPercent))
				throw new ArgumentException("最低墨量须为 0 至最高墨量之间的整数。");
			if (White && !WhiteKnockout &&
				(Mode == PlateMode.Grayscale || Mode == PlateMode.InverseGrayscale) &&
				(BitmapMinimum < 0 || BitmapMinimum > WhiteInkPercent))
				throw new ArgumentException("位图最低墨量须为 0 至垫白墨量之间的整数。");
            if (WhiteInkPercent < 0 || WhiteInkPercent > 100)
                throw new ArgumentException("垫白墨量请输入 0–100 的整数百分比。");
            if (Dpi != 300 && Dpi != 600 && Dpi != 1200)
                throw new ArgumentException("请选择 300、600 或 1200 dpi。");
            // NaN is tested explicitly because Math.Abs(NaN) > 5.0 is false, so NaN would
            // otherwise pass the range test.
            if (double.IsNaN(WhiteOffsetMm) || double.IsInfinity(WhiteOffsetMm) ||
                Math.Abs(WhiteOffsetMm) > 5.0)
                throw new ArgumentException("白墨边缘调整范围为 -5 至 5 mm；负数内缩，正数外扩。");
        }
    }

	/// <summary>
	/// Operates directly on CorelDRAW shape handles through late binding. Shapes
	/// are compared by StaticID, since repeated accesses yield different RCWs.
	/// </summary>
	internal static class PlateShapeTree
	{
		/// <summary>
		/// Returns the PowerClip carrier when the shape is listed among that carrier's contents,
		/// otherwise ParentGroup, falling back to the carrier when there is no group. Listing the
		/// carrier's contents caches every sibling at once, so later lookups for those siblings
		/// skip COM calls.
		/// </summary>
		internal static object Parent(object value, Dictionary<int, object> cache = null)
		{
			dynamic shape = value;
			int key = (int)shape.StaticID;
			object found;
			if (cache != null && cache.TryGetValue(key, out found)) return found;
			object parent = shape.ParentGroup;
			object owner = shape.PowerClipParent;
			if (owner == null)
			{
				if (cache != null) cache[key] = parent;
				return parent;
			}

			bool containsValue = false;
			foreach (object child in Items((object)((dynamic)owner).PowerClip.Shapes))
			{
				int childKey = (int)((dynamic)child).StaticID;
				if (cache != null) cache[childKey] = owner;
				if (childKey == key) containsValue = true;
			}
			if (containsValue) return owner;

			// The shape has a PowerClipParent but is not among its contents, so the group wins
			// when one exists.
			if (cache != null) cache[key] = parent ?? owner;
			return parent ?? owner;
		}

		/// <summary>
		/// Materialize once per level. RCW enumerator Reset forwards to COM, and
		/// Corel's IShapeEnumerator raises E_FAIL, so callers must not reiterate a
		/// live collection proxy.
		/// </summary>
		internal static List<object> Items(object collection)
		{
			dynamic source = collection;
			int n = (int)source.Count;
			var list = new List<object>(n);
			// COM collections are indexed from 1 to Count inclusive, and Pulse runs once per item
			// fetched.
			for (int i = 1; i <= n; i++) { PlateOperation.Pulse(false); list.Add((object)source.Item(i)); }
			return list;
		}

		internal static IEnumerable<object> Children(object value)
		{
			dynamic shape = value;
			if ((int)shape.Type == 7)
				foreach (object c in Items((object)shape.Shapes)) yield return c;

			// PowerClip contents live in the carrier's PowerClip, not in its Shapes.
			object powerClip = shape.PowerClip;
			if (powerClip != null)
				foreach (object c in Items((object)((dynamic)powerClip).Shapes)) yield return c;
		}

		/// <summary>
		/// Walks in pre-order, depth first. Returning false from visit skips that shape's children,
		/// and recursion depth follows the nesting depth.
		/// </summary>
		internal static void Visit(object value, Func<object, bool> visit)
		{
			PlateOperation.Pulse(false);
			if (!visit(value)) return;
			foreach (object child in Children(value)) Visit(child, visit);
		}
	}
}
