/*
 * Finds the shape under a point by recursing through containers and PowerClip contents, recording
 * each step as a (PowerClip flag, child index) pair. The first shape hit ends the search even when
 * it yields no selection, so it hides everything after it in Ordered order.
 */
using System;
using System.Collections.Generic;

namespace CdrSpotOutline
{
	public sealed partial class PlateBitmapSelection
	{
		private static PlateBitmapSelection Find(object root, object value, double x, double y, List<Tuple<bool, int>> route, out bool hit, bool gradient)
		{
			hit = false;
			dynamic obj = value;
			// Cheap bounding-box rejection before IsOnShape; hit stays false so the caller keeps
			// searching.
			if (x < Convert.ToDouble(obj.LeftX) || x > Convert.ToDouble(obj.RightX) || y < Convert.ToDouble(obj.BottomY) || y > Convert.ToDouble(obj.TopY))
			{
				return null;
			}
			if (Convert.ToInt32(obj.Type) == 5)
			{
				if (Convert.ToInt32(obj.IsOnShape(x, y, -1)) == 0)
				{
					return null;
				}
				hit = true;
				// Type 5 shapes are returned only outside gradient mode, yet still block later
				// shapes.
				if (!gradient)
				{
					return new PlateBitmapSelection(root, value, route);
				}
				return null;
			}
			bool powerClip = obj.PowerClip != null;
			if (!powerClip && Convert.ToInt32(obj.Type) != 7)
			{
				hit = Convert.ToInt32(obj.IsOnShape(x, y, -1)) != 0;
				if (hit & gradient && Convert.ToInt32(obj.Fill.Type) == 2)
				{
					return new PlateBitmapSelection(root, value, route);
				}
				return null;
			}
			if (powerClip && Convert.ToInt32(obj.IsOnShape(x, y, -1)) == 0)
			{
				return null;
			}
			object children = (powerClip ? obj.PowerClip.Shapes : obj.Shapes);
			foreach (int item in Ordered(children))
			{
				// Each child gets its own route copy, so sibling paths never accumulate.
				List<Tuple<bool, int>> list = new List<Tuple<bool, int>>(route);
				list.Add(Tuple.Create(powerClip, item));
				object child = ((dynamic)children).Item(item);
				PlateBitmapSelection result = Find(root, child, x, y, list, out hit, gradient);
				// The first child hit returns its result, even null.
				if (hit)
				{
					return result;
				}
			}
			if (powerClip)
			{
				// A PowerClip missed by its contents still counts as hit when its own fill or
				// outline type is nonzero.
				hit = Convert.ToInt32(obj.Fill.Type) != 0 || Convert.ToInt32(obj.Outline.Type) != 0;
			}
			if (hit & gradient && Convert.ToInt32(obj.Fill.Type) == 2)
			{
				return new PlateBitmapSelection(root, value, route);
			}
			return null;
		}
	}
}
