/*
 * Samples a colour at a page point in the host application through late-bound calls and returns it
 * as a PlateColorSample. It takes the shape at the point and, while that shape's Type is 7,
 * descends to the inner shape found at the same point. It then rejects PowerClip shapes. A bitmap
 * is sampled from its pixel data, and any other shape is sampled from its outline or uniform fill.
 * Every unsupported case throws InvalidOperationException with a message for the user.
 */
using System;

namespace CdrSpotOutline
{
    public static partial class PlateColorFilter
    {
        public static PlateColorSample SampleAtPoint(object application, double x, double y)
        {
            dynamic app = application;
            dynamic document = app.ActiveDocument;
            dynamic shape = document.ActivePage.FindShapeAtPoint(x, y, false);
            if (shape == null) throw new InvalidOperationException("请吸取对象中的颜色。");
            // Each pass asks the current shape for the shape under the point. A null result, or a
            // result with the same StaticID, stops the loop with an error instead of spinning
            // forever.
            while (Convert.ToInt32(shape.Type) == 7)
            {
                dynamic inner = shape.FindShapeAtPoint(x, y, false);
                if (inner == null || Convert.ToInt64(inner.StaticID) == Convert.ToInt64(shape.StaticID))
                    throw new InvalidOperationException("请进入群组选择具体对象后吸色。");
                shape = inner;
            }
            if (Convert.ToBoolean(shape.PowerClip != null)) throw new InvalidOperationException("请进入容器编辑状态后吸取内容颜色。");

            if (Convert.ToInt32(shape.Type) == 5)
            {
                dynamic imageNodes = shape.Bitmap.BoundingBoxPath.Nodes;
                dynamic imagePoint1 = imageNodes.Item(1);
                dynamic imagePoint2 = imageNodes.Item(2);
                dynamic imagePoint4 = imageNodes.Item(4);
                double dx = (double)imagePoint2.PositionX - (double)imagePoint1.PositionX;
                double dy = (double)imagePoint2.PositionY - (double)imagePoint1.PositionY;
                double ex = (double)imagePoint4.PositionX - (double)imagePoint1.PositionX;
                double ey = (double)imagePoint4.PositionY - (double)imagePoint1.PositionY;
                double px = x - (double)imagePoint1.PositionX;
                double py = y - (double)imagePoint1.PositionY;
                // Cramer's rule solves p = u*d + v*e, with d running from node 1 to node 2 and e
                // from node 1 to node 4. For example, d=(10,0), e=(0,5) and p=(5,1) give a
                // denominator of 50, imageX=25/50=0.5 and imageY=10/50=0.2.
                double denominator = dx * ey - dy * ex;
                // A near-zero determinant means the two edges are parallel or zero-length, so the
                // point cannot be mapped into the image.
                if (Math.Abs(denominator) < 0.000000000001)
                    throw new InvalidOperationException("图片尺寸无效。");
                double imageX = (px * ey - py * ex) / denominator;
                double imageY = (dx * py - dy * px) / denominator;
                if (imageX < 0 || imageX >= 1 || imageY < 0 || imageY >= 1)
                    throw new InvalidOperationException("请在图片区域内吸色。");
                dynamic bitmap = shape.Bitmap.Image.GetCopy();
                int imageWidth = Convert.ToInt32(bitmap.Width);
                int imageHeight = Convert.ToInt32(bitmap.Height);
                // The clamp keeps a rounding result of exactly the image width inside the image. A
                // width of 100 with imageX 0.5 gives column 50.
                int imagePixelX = Math.Min(imageWidth - 1, (int)(imageX * imageWidth));
                int imagePixelY = Math.Min(imageHeight - 1, (int)(imageY * imageHeight));
                if (Convert.ToBoolean(shape.Bitmap.Transparent))
                {
                    byte[] alpha = NativeBitmapMask.ReadAlpha(shape.Bitmap.ImageAlpha.GetCopy());
                    // The alpha mask is indexed row-major as row times width plus column.
                    if (alpha[imagePixelY * imageWidth + imagePixelX] == 0)
                        throw new InvalidOperationException("该像素完全透明，请吸取有颜色的区域。");
                }
                // PixelAt receives the row counted from the other end of the image,
                // height-1-imagePixelY.
                byte[] imagePixel = PixelAt(bitmap, imagePixelX, imageHeight - 1 - imagePixelY);
                int imageType = Convert.ToInt32(bitmap.Type);
                dynamic imageColor = app.CreateColor();
                // For type 4 the pixel bytes are read in reverse order, so bytes [2],[1],[0]
                // become red, green and blue. For type 5 the bytes are joined into a CMYK255
                // colour string.
                if (imageType == 4) imageColor.RGBAssign(imagePixel[2], imagePixel[1], imagePixel[0]);
                else if (imageType == 5) imageColor.StringAssign("CMYK255,USER," + string.Join(",", imagePixel) + ",100,00000000-0000-0000-0000-000000000000");
                else if (imageType == 2) imageColor.GrayAssign(imagePixel[0]);
                else throw new InvalidOperationException("位图吸色支持 RGB、CMYK 和灰度模式。");

                // ImageType and Pixel are filled only on this bitmap path.
                return new PlateColorSample { Color = imageColor, Label = Label(imageColor), ImageType = imageType, Pixel = imagePixel };
            }

            dynamic color = null;
            // The outline wins when the point lies within half the outline width of the stroke. A
            // width of 1 gives a tolerance of 0.5.
            if (Convert.ToInt32(shape.Outline.Type) != 0 &&
                Convert.ToInt32(shape.IsOnShape(x, y, Convert.ToDouble(shape.Outline.Width) / 2)) == 1)
                color = shape.Outline.Color.GetCopy();
            else if (Convert.ToInt32(shape.Fill.Type) == 1)
                color = shape.Fill.UniformColor.GetCopy();

            // Color stays null when the point is off the outline and the fill Type is not 1.
            if (color == null)
                throw new InvalidOperationException("请吸取均匀填充、轮廓或位图中的颜色；渐变区域可用整组选区的灰度方式分版。");
            return new PlateColorSample { Color = color, Label = Label(color) };
        }
    }
}
