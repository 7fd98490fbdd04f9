/*
 * Captures a plate's page and selection as pixels, and moves those pixels between memory and a
 * pixels.bin file in the plate's directory. Materialize switches the host to the plate's page and
 * selection, captures at 600 with events off and optimization on, then restores the user's page,
 * selection and settings. StorePixels caches Pixels to file, then releases them. LoadPixels reads
 * them back after checking the length.
 */
using System;
using System.Drawing.Imaging;
using System.IO;

namespace CdrSpotOutline
{
    public sealed partial class PlateRaster : IDisposable
    {
        internal PlateRaster Materialize(object application)
        {
            dynamic app = application;
            dynamic document = Document;
            object originalPage = document.ActivePage;
            // Snapshot of the user's selection, because selecting the plate's shapes replaces it.
            dynamic selectionCopy = app.CreateShapeRange();
            selectionCopy.AddRange(app.ActiveSelectionRange);
            bool eventsEnabled = app.EventsEnabled;
            bool optimization = app.Optimization;
            try
            {
                app.EventsEnabled = false;
                app.Optimization = true;
                if (!object.Equals(originalPage, Page)) ((dynamic)Page).Activate();
                ((dynamic)Selection).CreateSelection();
                return Capture(application, 600, true, false, false);
            }
            finally
            {
                // The nested finally restores events and optimization even if reactivating the
                // page or reselecting throws.
                try
                {
                    if (!object.Equals((object)document.ActivePage, originalPage)) ((dynamic)originalPage).Activate();
                    selectionCopy.CreateSelection();
                }
                finally
                {
                    app.EventsEnabled = eventsEnabled;
                    app.Optimization = optimization;
                }
            }
        }

        void StorePixels()
        {
            if (Pixels == null) return;
            // With a VectorRange, pixels are dropped and no cache file is written.
            if (VectorRange != null)
            {
                Pixels = null;
                return;
            }
            string path = Path.Combine(directory, "pixels.bin");
            File.WriteAllBytes(path, Pixels);
            pixelCachePath = path;
            Pixels = null;
        }

        bool LoadPixels()
        {
            // Returns true only when this call loaded pixels from the file.
            if (Pixels != null) return false;
            if (pixelCachePath == null) throw new InvalidOperationException("图片数据不可用，请重新读取选区。");
            int expectedLength = BitmapSize.BufferLength(PixelWidth, PixelHeight, 4);
            // The size is checked before reading, and the read length is checked again after it.
            if (new FileInfo(pixelCachePath).Length != expectedLength) throw new InvalidOperationException("图片缓存长度不一致，请重新读取选区。");
            byte[] pixels = File.ReadAllBytes(pixelCachePath);
            if (pixels.Length != expectedLength) throw new InvalidOperationException("图片缓存读取不完整，请重新读取选区。");
            Pixels = pixels;
            return true;
        }
    }
}
