/*
 * Defines the plate generation modes, the kinds of object a selection can hold, the states of the
 * last generation, and BitmapSize, which turns pixel sizes, padding and edge radii into buffer
 * lengths. BitmapSize checks each result in long or double arithmetic and throws with a
 * user-facing message rather than letting the value wrap.
 */
using System;

namespace CdrSpotOutline
{
    /// <summary>
    /// 分版的生成方式。Area 与 Outline 都按透明度生成，与 Opacity 同值；
    /// 工作台发来的位图方式 0、2、3 与渐变方式直接转换为本枚举。
    /// </summary>
    public enum PlateMode
    {
        Opacity = 0,
        /// <summary>
        /// Area and Outline are aliases of value 0, so once stored they cannot be told apart from
        /// Opacity.
        /// </summary>
        Area = Opacity,
        Outline = Opacity,
        Solid = 1,
        Grayscale = 2,
        InverseGrayscale = 3
    }

    /// <summary>选区里含有的对象种类，可组合。</summary>
    [Flags]
    public enum PlateSelectionKinds
    {
        None = 0,
        /// <summary>
        /// Values are distinct bits so kinds combine, e.g. Vector | Bitmap = 3.
        /// </summary>
        Vector = 1,
        Bitmap = 2,
        Gradient = 4
    }

    /// <summary>最近一次分版生成的结果；None 表示本次会话还没有生成过。</summary>
    internal enum PlateGenerationOutcome
    {
        None,
        Running,
        Succeeded,
        Cancelled,
        Failed
    }

    /// <summary>位图缓冲区尺寸的计算；超出可处理范围时给出提示，而不是溢出。</summary>
    internal static class BitmapSize
    {
        private const string TooLarge = "图片像素尺寸过大，请缩小选区或降低分辨率后重试。";

        /// <summary>w × h × bytesPerPixel 字节。</summary>
        public static int BufferLength(int width, int height, int bytesPerPixel = 1)
        {
            if (width < 0 || height < 0) throw new InvalidOperationException("图片像素尺寸无效。");
            // The long cast comes before multiplying: 50000 × 50000 = 2.5e9 would wrap in int
            // arithmetic.
            long length = (long)width * height * bytesPerPixel;
            if (length > int.MaxValue) throw new InvalidOperationException(TooLarge);
            return (int)length;
        }

        /// <summary>每像素 CMYK 加透明度 5 字节的 TIFF 像素数据长度。</summary>
        public static uint TiffBytes(int width, int height)
        {
            long length = (long)BufferLength(width, height) * 5;
            // BufferLength first caps width × height at int.MaxValue; the five-byte total must
            // then stay at least 1024 below uint.MaxValue, so 30000 × 30000 × 5 = 4.5e9 throws.
            if (length > uint.MaxValue - 1024) throw new InvalidOperationException(TooLarge);
            return (uint)length;
        }

        /// <summary>两侧各加 padding 像素后的边长。</summary>
        public static int Padded(int size, int padding)
        {
            long value = size + 2L * padding;
            // The check also rejects a negative result, e.g. size 100 with padding -60 gives -20.
            if (value <= 0 || value > int.MaxValue) throw new InvalidOperationException(TooLarge);
            return (int)value;
        }

        /// <summary>边缘半径取整为像素。</summary>
        public static int Radius(double value, MidpointRounding rounding = MidpointRounding.AwayFromZero)
        {
            if (double.IsNaN(value) || value < 0) throw new ArgumentOutOfRangeException("value", "像素边缘半径须为非负数。");
            double radius = Math.Round(value, rounding);
            if (radius > ushort.MaxValue) throw new InvalidOperationException("边缘调整超出图片可处理范围，请减小边缘调整值。");
            return (int)radius;
        }

        /// <summary>导出的像素边长，至少 1 像素。</summary>
        public static int Dimension(double value)
        {
            if (double.IsNaN(value) || value < 0) throw new InvalidOperationException("图片像素尺寸无效。");
            // Math.Round here rounds halves to even, so 2.5 becomes 2, and 0.4 rounds to 0 before
            // being raised to 1.
            double pixels = Math.Max(1, Math.Round(value));
            if (pixels > int.MaxValue) throw new InvalidOperationException(TooLarge);
            return (int)pixels;
        }
    }
}
