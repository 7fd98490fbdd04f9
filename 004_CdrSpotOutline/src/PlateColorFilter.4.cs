using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace CdrSpotOutline
{
    public static partial class PlateColorFilter
    {
        internal static PlateColorSample SampleShape(dynamic value, double x, double y)
        {
            dynamic fill = null;
            // The stroke is centred on the path, so half its width is the hit tolerance; the
            // outline takes priority over the fill.
            if ((int)value.Outline.Type != 0 && (int)value.IsOnShape(x, y, (double)value.Outline.Width / 2d) == 1)
                fill = value.Outline.Color.GetCopy();
            else if ((int)value.Fill.Type == 1)
                fill = value.Fill.UniformColor.GetCopy();
            if (fill == null)
                throw new InvalidOperationException("请点击均匀填充或轮廓取色；渐变对象可按整个对象进行灰度分版。");
            // Only this copy is converted, so the stored Color keeps its original colour model.
            dynamic color = fill.GetCopy();
            color.ConvertToRGB();
            PlateColorSample sample = new PlateColorSample
            {
                Color = fill,
                Label = Label(fill),
                ImageType = -1,
                Pixel = new byte[] { (byte)color.RGBBlue, (byte)color.RGBGreen, (byte)color.RGBRed }
            };
            return sample;
        }
    }
}
