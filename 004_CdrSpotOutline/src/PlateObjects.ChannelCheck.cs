/*
 * Checks that a plate colour is a non-spot CMYK colour with ink only in the channel given by name,
 * and throws otherwise.
 */
using System;

namespace CdrSpotOutline
{
    /// <summary>
    /// 对分版颜色做 IsSpot / IsCMYK 及 CMYK 通道校验。
    /// </summary>
    internal static partial class PlateObjects
    {
        private static void CheckColor(dynamic value, string name)
        {
            dynamic v = value;
            // Yellow must always be zero. For name "M", cyan and black must be zero and magenta
            // may be any value. Any name other than C, M or K requires every channel to be zero.
            if ((bool)(v.IsSpot) || !(bool)(v.IsCMYK)
                || (int)v.CMYKYellow != 0
                || (name != "K" && (int)v.CMYKBlack != 0)
                || (name != "M" && (int)v.CMYKMagenta != 0)
                || (name != "C" && (int)v.CMYKCyan != 0))
            {
                throw new InvalidOperationException("分版颜色通道校验失败：" + name + "（类型 " + v.Type + "，C" + v.CMYKCyan + " M" + v.CMYKMagenta + " Y" + v.CMYKYellow + " K" + v.CMYKBlack + "）。");
            }
        }
    }
}
