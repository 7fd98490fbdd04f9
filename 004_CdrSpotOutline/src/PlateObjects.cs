/*
 * Checks CorelDRAW shapes for a plate: Validate and ValidateAncestor both hand off to ValidateCore
 * with different flags, and CanFillClosedPath accepts only unfilled, non-PowerClip shapes whose
 * curve is closed.
 */
using System;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
internal static partial class PlateObjects
{
internal const string EmptyPaintMessage = "所选路径没有可填充的封闭区域。请先在原稿闭合路径，再重新读取选区。";

public static bool Validate(object value, PlateSettings settings, ref int vectors, ref int bitmaps)
{
return ValidateCore(value, settings, ref vectors, ref bitmaps, true, false);
}

internal static bool CanFillClosedPath(object value)
{
dynamic shape = value;
int type = (int)shape.Type;
// Types outside 1 to 4, or any nonzero fill type, count as filled and are rejected.
bool filled = type < 1 || type > 4 || (int)shape.Fill.Type != 0;
if (filled || shape.PowerClip != null)
{
return false;
}
dynamic curve = type == 3 ? shape.Curve : shape.DisplayCurve;
return curve != null && (bool)curve.Closed;
}

internal static void ValidateAncestor(object value, PlateSettings settings, bool clip)
{
int vectors = 0;
int bitmaps = 0;
ValidateCore(value, settings, ref vectors, ref bitmaps, false, clip);
}
}
}
