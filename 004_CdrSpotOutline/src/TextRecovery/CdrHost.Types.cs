/*
 * Provides the selection helper and the field-only data classes that the other parts of the
 * partial host class share. Finish leaves the document with the created shapes selected. The
 * nested classes only carry values and have no logic of their own.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CdrSpotOutline.TextRecovery
{
    internal sealed partial class CdrHost
    {
        private static void Finish(dynamic doc, List<object> created)
        {
            // Clearing first means an empty list ends with nothing selected rather than keeping
            // the previous selection.
            doc.ClearSelection();
            for (int i = 0; i < created.Count; i++) {
                dynamic shape = created[i];
                // The first shape starts a new selection and each later one joins it; with three
                // shapes, index 0 creates it and indices 1 and 2 extend it.
                if (i == 0) shape.CreateSelection();
                else shape.AddToSelection();
            }
        }

        private sealed class Leaf
        {
            public dynamic Shape;
            public double[] Box;
            /// <summary>
            /// Starts as an empty list, so a leaf with no parts never holds null here.
            /// </summary>
            public List<double[]> Parts = new List<double[]>();
        }

        private sealed class Snapshot
        {
            public dynamic Doc, Page;
            public List<dynamic> Items;
            public List<Leaf> Leaves;
            public double[] Frame;
            public string Signature, Token;
            public bool Overlay;
            public double[][] SourceBoxes;
            public object[] SourceLayers;
        }

        private sealed class Baseline
        {
            public double Left, Right, Y;
        }

        private sealed class Source
        {
            public dynamic Shape;
            /// <summary>
            /// Only BodyGap gets an initial value; Text and Indent stay null until assigned.
            /// </summary>
            public string Text, Indent, BodyGap = "";
            public bool[] Trimmed;
            public int BodyStart;
            public double BodyLeft;
            public double[] Box;
            public double Left, BaselineY, RowY, Height, Size, ScaleX, ScaleY;
            public int Index;
        }

        private sealed class StyleRun
        {
            public dynamic Range;
            public int Start, End;
            public int VertShift;
            public string Font;
            public string Text;
            public double Size;
        }

        private sealed class MergeStyle
        {
            public dynamic Range, Color;
            public string Font;
            public int Style, Underline, Strikethru, Overscore, FillType, OutlineType;
        }
    }
}
