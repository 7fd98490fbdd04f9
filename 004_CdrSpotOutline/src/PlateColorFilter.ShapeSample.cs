/*
 * Samples a shape's color at a point, preferring its outline over a uniform fill, and returns it
 * with a label and pixel bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace CdrSpotOutline
{
    public static partial class PlateColorFilter
    {
        internal static PlateColorSample SampleShape(dynamic value, double x, double y)
        {
            dynamic picked = null;
            // Half the outline width is the hit tolerance, so a click anywhere on the stroke
            // counts.
            if ((int)value.Outline.Type != 0 && (int)value.IsOnShape(x, y, (double)value.Outline.Width / 2d) == 1)
                picked = value.Outline.Color.GetCopy();
            else if ((int)value.Fill.Type == 1)
                picked = value.Fill.UniformColor.GetCopy();
            if (picked == null)
                throw new InvalidOperationException("请点击均匀填充或轮廓取色；渐变对象可按整个对象进行灰度分版。");
            // Converting a second copy keeps Color in its own color model.
            dynamic rgb = picked.GetCopy();
            rgb.ConvertToRGB();
            return new PlateColorSample
            {
                Color = picked,
                Label = Label(picked),
                ImageType = -1,
                Pixel = new byte[] { (byte)rgb.RGBBlue, (byte)rgb.RGBGreen, (byte)rgb.RGBRed }
            };
        }
    }
}
