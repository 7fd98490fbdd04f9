/*
 * Part of a folding-preview model: methods that add a wrapped edge's faces, find a straight cut's
 * extent, list offcuts and tag opening faces, plus small data holders for joints, profiles, panels
 * and fold edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline {
public static partial class Preview3DModel {
sealed partial class AssembledPiece {
    /// <summary>
    /// Only faces appended after the starting count are returned, so this assumes the rebuilt model
    /// keeps earlier faces first and in order.
    /// </summary>
    public Dictionary<string, object>[] WrapEdge(string name,string parent,double[] a,double[] b,double width,double board){int before=faces.Count;var piece=Model();AddShellPaperEdge(geometry,this.piece,piece,name,parent,a,b,width,board,null);faces.Clear();faces.AddRange(A(piece["faces"]).Select(O));return faces.Skip(before).ToArray();}
    /// <summary>
    /// Side below zero reads Bounds[axis], otherwise Bounds[axis+2]. Outer-ring points within 1e-5
    /// of that edge give the other coordinate's range, e.g. ys 10 and 40 give [10,40].
    /// </summary>
    public double[] StraightCutSpan(int axis,int side){double edge=Bounds[axis+(side<0?0:2)];var points=domains.SelectMany(d=>d[0]).Where(p=>Math.Abs(p[axis]-edge)<1e-5).Select(p=>p[1-axis]).ToArray();Need(points.Length>=2,"包边需要明确的直边裁切端点。");return new[]{points.Min(),points.Max()};}
    /// <summary>
    /// Source domains missing from domains are numbered from 1 in source order, with area summed
    /// over their rings.
    /// </summary>
    public Dictionary<string,object>[] DetachedOffcuts()=>sourceDomains.Where(domain=>!domains.Contains(domain)).Select((domain,index)=>new Dictionary<string,object>{["id"]="source-offcut-"+(index+1),["area"]=domain.Sum(RingArea),["cut"]=domain.Select(ring=>new Dictionary<string,object>{["closed"]=true,["points"]=ring}).ToArray<object>()}).Concat(DetachedOffcutRegions(domains,faces)).ToArray();
    /// <summary>
    /// Matches the exact id or the name plus a hyphen, so "lid" tags "lid-2" but not "lidflap",
    /// replacing any earlier opening.
    /// </summary>
    public void Opening(string name,double[] pivot,double[] axis,double angle){foreach(var f in faces.Where(f=>S(f,"id")==name||S(f,"id").StartsWith(name+"-",StringComparison.Ordinal)))f["assemblyOpening"]=new Dictionary<string,object>{["pivot"]=pivot,["axis"]=axis,["angle"]=angle};}
}
sealed class Joint{public string Id,Parent,Crease;public double Angle,Start,End;public Joint(string id,string parent,string crease,double angle,double start,double end){Id=id;Parent=parent;Crease=crease;Angle=angle;Start=start;End=end;}}

sealed class Profile { public string Id, Family, Root; public double[] RootPoint;
    public int Revision, Faces; public string[] Modes;
    public Profile(string id, int revision, string family, int faces, string root, params string[] modes) { Id=id; Revision=revision; Family=family; Faces=faces; Root=root; Modes=modes; } }
sealed class Panel { public string Id, Name; public double[][][] Contours; public double Area; public double[] Centre; }
sealed class FoldEdge { public string First, Second, Crease; public double[] Start, End; public readonly List<object> Segments = new List<object>(); }
}
}
