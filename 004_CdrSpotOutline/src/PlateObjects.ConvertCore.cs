/*
 * Recolors one drawing object, and anything nested in it, to a single plate ink. Objects of type 7
 * recurse into their children, and type 5 objects go to PlateContainedBitmap.Convert. Other shapes
 * get their uniform fill, fountain stops and outline remapped through MapColor. A nonzero offsetMm
 * builds a contour, recolors one piece of it through a recursive call and returns early. PowerClip
 * contents are processed last, with zero offset.
 */
using System;
using System.Collections.Generic;

namespace CdrSpotOutline
{
    internal static partial class PlateObjects
    {
        private static void ConvertCore(object application, object value, object ink, string name,
            PlateMode mode, double offsetMm, PlateColorSample sample, PlateMode? gradientMode,
            int minimum, Action checkpoint, ISet<int> fillPaths = null, int bitmapMinimum = 0)
        {
            // Runs once per object visited, including every recursive call.
            if (checkpoint != null) { checkpoint(); }
            PlateOperation.Object(value);
            dynamic app = application;
            dynamic obj = value;
            // Read before any step can replace the object, so that converted, welded or contoured
            // results can get the same value back through Write.
            string link = PlateOutputLink.Read(value);
            obj.OverprintFill = false;
            obj.OverprintOutline = false;
            if ((int)obj.Transparency.Type != 0) { obj.Transparency.MergeMode = 0; }
            if ((int)obj.Type == 6) { obj.ConvertToCurves(); PlateOutputLink.Write(obj, link); }
            if ((int)obj.Type == 7)
                foreach (dynamic nested in Children(obj.Shapes)) {
                    ConvertCore(application, nested, ink, name, mode, offsetMm, sample, gradientMode, minimum, checkpoint, fillPaths, bitmapMinimum);
                }
            else
            {
                if ((int)obj.Type == 5)
                {
                    // Any image reached with a nonzero offset aborts the whole conversion with an
                    // exception. When Convert returns false, the image is deleted and nothing
                    // further runs for it.
                    if (offsetMm != 0) { throw new InvalidOperationException("容器或透明群组内的图片请使用 0 mm 边缘调整。"); }
                    if (!PlateContainedBitmap.Convert(application, value, ink, mode, sample, bitmapMinimum)) { obj.Delete(); return; }
                }
                else
                {
                    // A shape is filled only if CanFillClosedPath accepts it and either no sample
                    // is given or its StaticID is in fillPaths. Filling also removes the outline,
                    // so the offset branch below is skipped for it.
                    bool filled = (sample == null || (fillPaths != null && fillPaths.Contains((int)obj.StaticID))) && CanFillClosedPath(obj);
                    if (filled) { obj.Fill.ApplyUniformFill(ink); obj.Outline.Type = 0; }
                    if (offsetMm != 0 && (int)obj.Outline.Type != 0) {
                        string shapeName = obj.Name; long original = obj.StaticID; bool hasFill = (int)obj.Fill.Type != 0;
                        dynamic curve = obj.Outline.ConvertToObject();
                        // With a fill, the outline curve is welded into the shape. Without one,
                        // the curve replaces the shape, and the original is deleted only when
                        // ConvertToObject produced an object with a different StaticID.
                        if (hasFill) { obj = curve.Weld(obj, false, false); }
                        else { if ((long)curve.StaticID != original) { obj.Delete(); } obj = curve; }
                        obj.Name = shapeName; obj.Outline.Type = 0;
                        PlateOutputLink.Write(obj, link);
                    }
                    int fillType = (int)obj.Fill.Type;
                    if (fillType == 1 && !filled)
                    {
                        // Any gradientMode forces Opacity mapping for a uniform fill, with minimum
                        // 0 and no position.
                        obj.Fill.UniformColor.CopyAssign(MapColor(obj.Fill.UniformColor, ink, gradientMode.HasValue ? PlateMode.Opacity : mode, 0, (double?)null));
                    }
                    else if (fillType == 2)
                    {
                        dynamic fountain = obj.Fill.Fountain;
                        int count = (int)fountain.Colors.Count;
                        int[] levels = null;
                        int low = 255, high = 0;
                        // The grayscale modes first collect every stop's gray level to find the
                        // range used for positions.
                        if (gradientMode.GetValueOrDefault() == PlateMode.Grayscale || gradientMode.GetValueOrDefault() == PlateMode.InverseGrayscale)
                        {
                            levels = new int[count];
                            for (int i = 0; i < count; i++)
                            {
                                levels[i] = GrayLevel(fountain.Colors.Item(i).Color);
                                low = Math.Min(low, levels[i]);
                                high = Math.Max(high, levels[i]);
                            }
                        }
                        for (int i = 0; i < count; i++)
                        {
                            dynamic stop = fountain.Colors.Item(i);
                            double? position = null;
                            if (levels != null && high > low)
                                position = (double)(gradientMode.GetValueOrDefault() == PlateMode.Grayscale ? high - levels[i] : levels[i] - low) / (high - low);
                            stop.Color.CopyAssign(MapColor(stop.Color, ink, gradientMode.GetValueOrDefault(mode), minimum, position));
                            // In Solid mode any visible stop becomes fully opaque, while stops at
                            // opacity 0 keep it.
                            if (gradientMode.GetValueOrDefault(mode) == PlateMode.Solid && (double)stop.Opacity > 0) { stop.Opacity = 100; }
                        }
                        fountain.BlendType = 0;
                        fountain.MergeMode = 0;
                    }
                }
                if ((int)obj.Outline.Type != 0)
                {
                    obj.Outline.Color.CopyAssign(MapColor(obj.Outline.Color, ink, gradientMode.HasValue ? PlateMode.Opacity : mode, 0, (double?)null));
                }
                obj.OverprintFill = false;
                obj.OverprintOutline = false;
                if (offsetMm != 0 && (int)obj.Type != 5) {
                    // The offset's absolute value is converted from unit code 3 into the active
                    // document's unit, and its sign chooses the contour direction below.
                    double distance = (double)app.ConvertUnits(Math.Abs(offsetMm), 3, (int)app.ActiveDocument.Unit);
                    object contourColor = obj.Fill.UniformColor.GetCopy();
                    dynamic fattened = obj.CreateContour(offsetMm > 0 ? 1 : 0, distance, 1, 0, contourColor, contourColor, contourColor);
                    // Exactly two separated pieces are required. The first is kept as the trap and
                    // the second is deleted.
                    dynamic pieces = fattened.Separate(); if ((int)pieces.Count != 2) { throw new InvalidOperationException("矢量边缘调整未生成完整轮廓，请减少调整量。"); }
                    object trap = pieces.Item(1); dynamic border = pieces.Item(2); border.Delete();
                    PlateOutputLink.Write(trap, link);
                    // The trap is recolored with its own fill color as ink, in Opacity mode and
                    // with zero offset, so no further contour is made. The return skips the
                    // PowerClip and transparency steps for this object.
                    ConvertCore(application, trap, contourColor, name, PlateMode.Opacity, 0, null, null, 0, checkpoint, null, 0);
                    return;
                }
            }
            dynamic legacyClip = obj.PowerClip; if (legacyClip != null) {
                foreach (dynamic contained in Children(legacyClip.Shapes)) { ConvertCore(application, contained, ink, name, mode, 0, sample, gradientMode, minimum, checkpoint, fillPaths, bitmapMinimum); }
            }
            // Solid mode removes uniform transparency whose Uniform value is below 100.
            if (mode == PlateMode.Solid && (int)obj.Transparency.Type == 1 && (int)obj.Transparency.Uniform < 100) { obj.Transparency.ApplyNoTransparency(); }
        }
    }
}
