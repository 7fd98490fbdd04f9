/*
 * Plans how recognised text lines are merged: each line's rectangle is matched to the snapshot
 * item it overlaps most, and lines are grouped by that item's layer and their vertical flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CdrSpotOutline.TextRecovery {
    internal sealed partial class CdrHost {
        /// <summary>
        /// Boxes are read as left, top, right, bottom with y growing upward, and rects as x, top,
        /// width, height. The chosen item has the largest overlap area, and ties go to the nearest
        /// centre. Boxes and layers are cached on the snapshot on the first call.
        /// </summary>
        static int[] SourceIndices(Snapshot snap,double[][] rects){ if(snap.SourceBoxes==null){snap.SourceBoxes=snap.Items.Select(item=>(double[])Box(item)).ToArray();snap.SourceLayers=snap.Items.Select(item=>(object)item.Layer).ToArray();} return rects.Select(r=>Enumerable.Range(0,snap.Items.Count).OrderByDescending(j=>Math.Max(0,Math.Min(r[0]+r[2],snap.SourceBoxes[j][2])-Math.Max(r[0],snap.SourceBoxes[j][0]))*Math.Max(0,Math.Min(r[1],snap.SourceBoxes[j][1])-Math.Max(r[1]-r[3],snap.SourceBoxes[j][3]))).ThenBy(j=>Math.Abs(r[0]+r[2]/2-(snap.SourceBoxes[j][0]+snap.SourceBoxes[j][2])/2)+Math.Abs(r[1]-r[3]/2-(snap.SourceBoxes[j][1]+snap.SourceBoxes[j][3])/2)).First()).ToArray(); }
        object MergePlan(Dictionary<string,object> p){ var snap=snapshots.Values.FirstOrDefault(s=>s.Token==Json.Str(p,"token")); if(snap==null) throw new Exception("识别记录已失效，请重新识别选区。"); var lines=Json.Array(p,"lines").Cast<Dictionary<string,object>>().ToArray(); if(lines.Length<1||lines.Length>500) throw new Exception("需要 1–500 行文字。"); var rects=lines.Select(line=>Rect(line["rect"])??throw new Exception("坐标格式无效。")).ToArray(); var src=SourceIndices(snap,rects); var layers=snap.SourceLayers.Select(layer=>(int)((dynamic)layer).AbsoluteIndex).ToArray(); return src.Select((source,i)=>(source,vertical:Json.Bool(lines[i],"vertical",false),layer:layers[source])).Select((key,i)=>(key.layer,key.vertical,index:i)).GroupBy(row=>(row.layer,row.vertical)).Select(group=>group.Select(row=>row.index).ToArray()).ToArray(); } } }
