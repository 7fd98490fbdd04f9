/*
 * Holds one text object's correction state: original text, edit list and status label, with
 * FinalText recomputed from Original and Edits by TextCorrectionDiff.Apply on every read.
 */
using System.Collections.Generic;
using Corel.Interop.VGCore;

namespace CdrSpotOutline
{
    public sealed class TextCorrectionEntry
    {
        public string Label { get; internal set; }
        public string Original { get; internal set; }
        public string DraftText { get; set; }
        public ImageTextBlock ImageBlock { get; set; }
        internal OcrSelectionSnapshot OcrSource { get; set; }
        public bool IsExtracted => OcrSource != null && Shape == null;
        /// <summary>
        /// Throws when an edit no longer matches Original at its position.
        /// </summary>
        public string FinalText => TextCorrectionDiff.Apply(Original, Edits);
        public List<TextCorrectionEdit> Edits { get; set; } = new List<TextCorrectionEdit>();
        public string Status { get; set; } = "待检查";
        public override string ToString() => Label + " · " + Status;
        internal Shape Shape;
        internal int Id;
    }
}
