/*
 * Holds a captured OCR selection: its document, page, unit and source ids, plus the position, size
 * and description of a region and a file path.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Corel.Interop.VGCore;
using Page = Corel.Interop.VGCore.Page;

namespace CdrSpotOutline
{
public sealed class OcrSelectionSnapshot : IDisposable
{
    internal Document Document;
    internal Page Page;
    internal cdrUnit Unit;
    internal int[] SourceIds;
    public string FilePath { get; internal set; }
    public double LeftX { get; internal set; }
    public double BottomY { get; internal set; }
    public double Width { get; internal set; }
    public double Height { get; internal set; }
    public string Description { get; internal set; }

    /// <summary>
    /// Deletes the file at FilePath if one is set. IO and access errors are ignored, and the
    /// document objects are left untouched.
    /// </summary>
    public void Dispose()
    {
        if (FilePath != null)
        {
            try { System.IO.File.Delete(FilePath); }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
}
