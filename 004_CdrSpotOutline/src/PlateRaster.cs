/*
 * Records where the host application's current selection sits, without rendering any pixels:
 * CaptureMetadata reads the selection's bounding box, the page origin and a unit factor through
 * late-bound dynamic calls, and marks the result Deferred. VectorScope builds a second instance
 * from those same fields and points VectorRange at the captured selection. ResolutionLabel picks a
 * display string from whichever of Parts, OriginalPixels or Dpi is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CdrSpotOutline
{
    public sealed partial class PlateRaster : IDisposable
    {
        public object Document;
        public object Page;
        public object Selection;
        public object VectorRange;
        public double X, Y, Width, Height;
        public double PageLeft, PageBottom, UnitsPerMm;
        public int PixelWidth, PixelHeight, Dpi;
        public byte[] Pixels;
        public bool OriginalPixels;
        public List<PlateRaster> Parts;
        internal PlateSourceSnapshot Structure;
        public bool Deferred { get; private set; }
        public string ResolutionLabel
        {
            get
            {
                // Once Parts is set, the fixed label takes priority over both the pixel size and
                // the dpi.
                if (Parts != null) return "位图沿用原分辨率";
                return OriginalPixels ? "原图 " + PixelWidth + " × " + PixelHeight + " px" : Dpi + " dpi";
            }
        }
        string directory;
        string pixelCachePath;
        public string PreviewPath { get; private set; }

        public static PlateRaster CaptureMetadata(object application)
        {
            dynamic app = application;
            // Any of the three conditions throws before a document or page is read, so an empty
            // selection never yields a raster.
            if (app == null || (int)app.Documents.Count == 0 || (int)app.ActiveSelectionRange.Count == 0)
                throw new InvalidOperationException("请先在画布选择需要分版的对象。");
            var document = app.ActiveDocument;
            var page = document.ActivePage;
            // Copying into a new range keeps the captured shapes even if the active selection
            // changes later.
            var shapes = app.CreateShapeRange();
            shapes.AddRange(app.ActiveSelectionRange);
            var r = new PlateRaster { Document = document, Page = page, Selection = shapes, Deferred = true, Dpi = 600, Structure = new PlateSourceSnapshot(shapes) };
            shapes.GetBoundingBox(out r.X, out r.Y, out r.Width, out r.Height, true);
            r.PageLeft = (double)page.LeftX;
            r.PageBottom = (double)page.BottomY;
            r.UnitsPerMm = (double)app.ConvertUnits(1, 3, (int)document.Unit);
            r.PixelWidth = 1000;
            // Width stays 1000 and height follows the aspect ratio: for a 50 × 20 box, 1000 × 20 /
            // 50 = 400. The tiny floor avoids division by zero, and Max keeps at least 1 row.
            r.PixelHeight = Math.Max(1, (int)Math.Round(1000 * r.Height / Math.Max(r.Width, .000001)));
            return r;
        }
        internal static PlateRaster VectorScope(object application, PlateRaster source)
        {
            if (source == null) source = CaptureMetadata(application);
            // Pixels, Parts, Structure and OriginalPixels are not copied, and Deferred stays
            // false.
            return new PlateRaster
            {
                Document = source.Document, Page = source.Page, Selection = source.Selection,
                VectorRange = source.Selection, X = source.X, Y = source.Y, Width = source.Width,
                Height = source.Height, PageLeft = source.PageLeft, PageBottom = source.PageBottom,
                UnitsPerMm = source.UnitsPerMm, PixelWidth = source.PixelWidth,
                PixelHeight = source.PixelHeight, Dpi = source.Dpi
            };
        }
    }
}
