/*
 * Splits a combined dieline geometry into one geometry per piece, each a shallow copy of the whole
 * with piece-specific layers, entities and faces. Rigid box data supplies each piece's own layers;
 * otherwise shared layer paths are assigned by testing their points against the piece bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rensarel.ParametricDieline;

namespace Rensarel.ParametricDieline
{
/// <summary>
/// Projects each piece of a piece atlas into an independent
/// per-component view.
/// </summary>
public static class DielineComponentGeometry
{
    /// <summary>
    /// Returns one printable per-component dieline_v2 view for each
    /// persistent atlas member. A rigid wall-stamp fixture provides
    /// exact topology; the live editable path remains a bounds filter.
    /// </summary>
    public static Dictionary<string,object>[] Split(Dictionary<string,object> geometry)
    {
        bool rigid=geometry.ContainsKey("rigidBox");
        // rigidBox takes precedence when both piece lists are present.
        var pieces=(rigid?
            CorelHost.Obj(geometry["rigidBox"])["pieces"]:
            geometry["displayPieces"]);
        return CorelHost.Arr(pieces).Select(CorelHost.Obj).ToArray().Select(piece=>{
            string id=Convert.ToString(piece["id"]);
            double[] bounds=CorelHost.Arr(piece["bounds"]).Select(CorelHost.N).ToArray();
            // The copy is shallow, so untouched values are shared with the source and with every
            // other piece.
            var child=new Dictionary<string,object>(geometry);
            foreach(var key in new[]{"rigidBox","displayPieces","foldJunctions"}) child.Remove(key);
            child["componentId"]=id; child["componentName"]=piece["name"]; child["bounds"]=piece["bounds"];
            foreach(string layer in new[]{"cut","crease","holes","bleed","vGroove","reference"})
            {
                if(rigid) child[layer]=piece.ContainsKey(layer)?piece[layer]:new object[0];
                else child[layer]=!geometry.ContainsKey(layer)?new object[0]:
                    CorelHost.Arr(geometry[layer]).Select(CorelHost.Obj).Where(path=>CorelHost.Arr(path["points"]).All(value=>{
                        // A point is either a coordinate array or a dictionary whose a entry holds
                        // the coordinates.
                        double[] point=CorelHost.Arr(value is Dictionary<string,object>?CorelHost.Obj(value)["a"]:value).Select(CorelHost.N).ToArray();
                        // Bounds read as minX, minY, maxX, maxY with 0.001 slack: for bounds
                        // 0,0,100,50, x 100.0005 passes and x 100.002 fails. A path is kept only
                        // if every point passes, so a path with no points is kept, and one on a
                        // shared edge can go to both pieces.
                        return point[0]>=bounds[0]-.001 && point[0]<=bounds[2]+.001 && point[1]>=bounds[1]-.001 && point[1]<=bounds[3]+.001;
                    })).ToArray();
            }
            // Entities are matched by owner id, and faces by their own id, against the piece id.
            child["entities"]=CorelHost.Arr(geometry["entities"]).Select(CorelHost.Obj).Where(e=>Convert.ToString(e["owner"])==id).ToArray();
            child["faces"]=CorelHost.Arr(geometry["faces"]).Select(CorelHost.Obj).Where(f=>Convert.ToString(f["id"])==id).ToArray();
            return child;
        }).ToArray();
    }
}
}
