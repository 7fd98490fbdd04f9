/*
 * Labels the faces of several carton nets with fold roles and checks that each variant has a full
 * set of parts. BuildRingLockNet builds its model from the net topology, then cleans contours and
 * assigns roles. The Configure methods change an already built model in place: each sets
 * face["role"] from the hinge crease id or the hinge position, checks the role counts with Need,
 * copies sizes from geometry["resolved"] and sets foldProfile. Faces that match no rule keep the
 * role they already had, so the count checks also depend on roles set before these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline {
    public static partial class Preview3DModel {
        static Dictionary<string,object> BuildRingLockNet(Dictionary<string,object> geometry){
            // The 16-region check below depends on the region list that this call returns.
            var topology = PrepareNetTopology(geometry, true);
            var template = O(geometry["template"]);
            var regions = Enumerable.ToList(Enumerable.Select(A(topology["regions"]), O));
            double thickness = Convert.ToDouble(O(geometry["dimensions"])["thickness"]);
            Need(regions.Count==16,"环折锁扣盒需要完整的盒壁、锁片、防尘翼、承托盖和粘口。");
            var profile=new Profile("1b881ffa176d55d6b0933eb4519486a2",Convert.ToInt32(template["revision"]),"net-bag",16,"base",new[]{""}) {RootPoint=P(topology["rootPoint"])};
            // The copy is shallow, so replacing "faces" with only the first entry changes what
            // BuildProfile sees, while the original geometry stays whole for Fingerprint below.
            var geometryWithinner=new Dictionary<string,object>(geometry);
            geometryWithinner["faces"]=new object[]{A(geometry["faces"])[0]};
            var model=BuildProfile(geometryWithinner,profile,thickness,regions);ConfigureTube(model,null);
            var faces=Enumerable.ToArray(Enumerable.Select(A(model["faces"]),O));
            foreach(var face in faces){
                face["contours"]=Enumerable.ToArray(Enumerable.Select(Enumerable.Select(A(face["contours"]),A),r=>CleanAssemblyRing(Enumerable.ToList(Enumerable.Select((IEnumerable<object>)r,P))).ToArray()));
                // The crease id is cut at "/segment", so "blank_s158p0/0/segment2" becomes
                // "blank_s158p0/0"; a face with no hinge gets "" and falls through to "body".
                string creaseId=face["hinge"]==null?"":S(O(face["hinge"]),"creaseId").Split(new[]{"/segment"},StringSplitOptions.None)[0];
                face["role"]=Enumerable.Contains(new[]{"blank_s158p0/0","blank_s221p0/0"},creaseId)?"lock-flap":Enumerable.Contains(new[]{"blank_s182p0/0","blank_s243p0/0","blank_s184p0/0","blank_s245p0/0"},creaseId)?"dust-flap":Enumerable.Contains(new[]{"blank_s183p0/0","blank_s244p0/0"},creaseId)?"cover":creaseId=="blank_s255p0/0"?"glue":"body";
            }
            // Body faces are not counted; only the 2 lock flaps, 4 dust flaps, 2 covers and 1 glue
            // face must be present.
            Need(Enumerable.Count(faces,f=>S(f,"role")=="lock-flap")==2&&Enumerable.Count(faces,f=>S(f,"role")=="dust-flap")==4&&Enumerable.Count(faces,f=>S(f,"role")=="cover")==2&&Enumerable.Count(faces,f=>S(f,"role")=="glue")==1,"环折锁扣盒的双锁片和四片防尘翼需要完整连接。");
            model["foldProfile"]="net-ring-lock";model["geometryHash"]=Fingerprint(geometry);
            model["displayCreaseExtensions"]=topology["extensions"];model["displayCutConnections"]=topology["cutConnections"];model["cutOutRegions"]=topology["cutouts"];
            model["outsideCutRegions"]=topology["outsideCutRegions"];
            model["displayPartitions"]=topology["partitions"];model["displayMaterialMerges"]=topology["merges"];return model;
        }
        static void ConfigureSunkenGift(Dictionary<string,object> model,Dictionary<string,object> geometry) {
            var dim=O(model["dimensions"]);double l=Convert.ToDouble(dim["length"]),w=Convert.ToDouble(dim["width"]),h=Convert.ToDouble(dim["height"]);
            var faces=A(model["faces"]).Select(O).ToArray();var byId=faces.ToDictionary(f=>S(f,"id"));
            foreach(var face in faces){
                if(face["hinge"]==null){face["role"]="body";continue;}
                var hinge=O(face["hinge"]);var a=P(hinge["a"]);var b=P(hinge["b"]);
                // A vertical hinge longer than 0.7 of the height is a wall crease: with h=100, a
                // hinge from (0,0) to (0,80) qualifies. The side of x=0 where the contour's
                // average lies decides between glue and body.
                if(Math.Abs(a[0]-b[0])<1e-3&&Math.Abs(a[1]-b[1])>h*.7){
                    var points=A(A(face["contours"])[0]).Select(P).ToArray();
                    face["role"]=Enumerable.Average(points,p=>p[0])<0?"glue":"body";
                }
                else if(Math.Min(a[1],b[1])>=h-1e-3){
                    // Hinges at or above the height line are top parts, and the hinge midpoint x
                    // picks the panel: with l=120 and w=80, x=60 and x=260 are outer, and x=160 is
                    // not.
                    var x=(a[0]+b[0])/2;var outer=x<l||x>l+w&&x<2*l+w;
                    // The parent's role is read as assigned so far, so a tongue is found only when
                    // its lid parent comes earlier in the faces array.
                    face["role"]=outer&&Math.Abs(a[1]-h)<1e-3?"lid":outer&&S(byId[S(face,"parent")],"role")=="lid"?"tongue":"flap";
                }
            }
            foreach(var face in faces.Where(f=>f["hinge"]!=null)){
                var hinge=O(face["hinge"]);var a=P(hinge["a"]);var b=P(hinge["b"]);
                // This second pass overrides the first one for hinges lying on y≈0. With l=120 and
                // w=80, midpoints 60, 160, 260 and 360 give receiver, side, insert and side.
                if(Math.Abs(a[1])<=.1&&Math.Abs(b[1])<=.1){var x=(a[0]+b[0])/2;face["role"]=x<l?"bottom-receiver":x<l+w?"bottom-side":x<2*l+w?"bottom-insert":"bottom-side";}
            }
            // The total face count expected depends on the template id: 17 for that one template,
            // 19 for any other.
            int expected=S(model,"templateId")=="81ca640e817252ba8bcee7830b93298f"?17:19;
            Need(faces.Length==expected&&Enumerable.Count(faces,f=>S(f,"role")=="body")==4&&Enumerable.Count(faces,f=>S(f,"role")=="glue")==1&&Enumerable.Count(faces,f=>S(f,"role")=="lid")==2&&Enumerable.Count(faces,f=>S(f,"role")=="tongue")==2&&Enumerable.Count(faces,f=>S(f,"role")=="bottom-side")==2&&Enumerable.Count(faces,f=>S(f,"role")=="bottom-receiver")==1&&Enumerable.Count(faces,f=>S(f,"role")=="bottom-insert")==1,"沉头礼盒需要完整的四壁、回折边、双层盖面、插舌及四片扣底。");
            // bottomHookDepth takes the BottomTongueWidth value as it stands.
            var resolved=O(geometry["resolved"]);model["bottomHookDepth"]=resolved["BottomTongueWidth"];model["bottomTongueHeight"]=resolved["BottomTongueHeight"];
            model["foldProfile"]="net-sunken-gift";
        }
        static void ConfigureOpposedCarton(Dictionary<string,object> model,Dictionary<string,object> geometry) {
            var faces=A(model["faces"]).Select(O).ToArray();
            foreach(var face in faces.Where(f=>f["hinge"]!=null)){
                var creaseId=S(O(face["hinge"]),"creaseId");
                // These are ordinal prefix tests, so segmented ids such as "cad39_0/0..." match as
                // well. The glue test below needs an exact id.
                if(creaseId.StartsWith("cad39_0/0",StringComparison.Ordinal)) face["role"]="bottom-receiver";
                if(creaseId.StartsWith("cad40_0/0",StringComparison.Ordinal)|| creaseId.StartsWith("cad42_0/0",StringComparison.Ordinal)) face["role"]="bottom-side";
                if(creaseId.StartsWith("cad41_0/0",StringComparison.Ordinal)) face["role"]="bottom-insert";
                if(creaseId=="cad38_1/0") face["role"]="glue";
            }
            Need(faces.Length==17&&Enumerable.Count(faces,f=>S(f,"role")=="body")==4&&Enumerable.Count(faces,f=>S(f,"role")=="glue")==1&&Enumerable.Count(faces,f=>S(f,"role")=="lid")==2&&Enumerable.Count(faces,f=>S(f,"role")=="tongue")==2&&Enumerable.Count(faces,f=>S(f,"role")=="flap")==4&&Enumerable.Count(faces,f=>S(f,"role")=="bottom-receiver")==1&&Enumerable.Count(faces,f=>S(f,"role")=="bottom-side")==2&&Enumerable.Count(faces,f=>S(f,"role")=="bottom-insert")==1,"对插盒需要完整的四壁、两组对插盖、四片防尘翼及双槽扣底材料。");
            var dim=O(geometry["dimensions"]);var r=O(geometry["resolved"]);
            // Half the width minus P119: a width of 80 with P119 of 2 gives a lidDepth of 38.
            model["lidDepth"]=Convert.ToDouble(dim["width"])/2-Convert.ToDouble(r["P119"]);
            model["bottomHookDepth"]=r["BottomTongueWidth"];
            model["bottomTongueHeight"]=r["BottomTongueHeight"];
            model["foldProfile"]="net-opposed-snap";
        }
        static void ConfigureLiner(Dictionary<string,object> model,Dictionary<string,object> geometry) {
            var faces=A(model["faces"]).Select(O).ToArray();
            foreach(var face in faces){
                face["contours"]=Enumerable.ToArray(Enumerable.Select(Enumerable.Select(A(face["contours"]),A),r=>CleanAssemblyRing(Enumerable.ToList(Enumerable.Select((IEnumerable<object>)r,P))).ToArray()));
            }
            foreach(var face in faces.Where(f=>f["hinge"]!=null)){
                var creaseId=S(O(face["hinge"]),"creaseId");
                // A p96 id cannot match this line, so the check on the p96 line reads the role the
                // face carried before this loop.
                if(creaseId.StartsWith("insert-group1-innerSlot-bridge-")||creaseId=="p83/0"||creaseId=="p95/0")face["role"]="body";
                if(creaseId=="p20/0"||creaseId=="p74/0")face["role"]="lid";
                if(creaseId=="p21/0"||creaseId=="p75/0")face["role"]="tongue";
                if(creaseId.StartsWith("p16/0")||creaseId.StartsWith("p70/0")||creaseId=="p29/0"||creaseId=="p91/0")face["role"]="flap";
                if(creaseId.StartsWith("p96/0"))face["role"]=S(face,"role")=="body"?"liner-return":"liner-lock";
                if(creaseId=="p94/0")face["role"]="liner-front";
                if(creaseId=="p84/0")face["role"]="glue";
            }
            var r=O(geometry["resolved"]);model["linerParameters"]=new Dictionary<string,object>();
            // Every one of these five keys is read straight from resolved.
            foreach(var key in new[]{"glueWidth","slotInset","lockRoot","lockDepth","slotFit"})O(model["linerParameters"])[key]=r[key];
            model["foldProfile"]="net-lined-tube";
            // At least one liner-lock is required, and there is no check on the total face count.
            Need(Enumerable.Count(faces,f=>S(f,"role")=="body")==4&&Enumerable.Count(faces,f=>S(f,"role")=="glue")==1&&Enumerable.Count(faces,f=>S(f,"role")=="liner-front")==1&&Enumerable.Count(faces,f=>S(f,"role")=="liner-return")==1&&Enumerable.Count(faces,f=>S(f,"role")=="liner-lock")>=1,"气垫盒需要完整的四壁、粘口、双层内衬及卡舌。");
        }
        static void ConfigureSnapCarton(Dictionary<string,object> model) {
            var faces=A(model["faces"]).Select(O).ToArray();
            foreach(var face in faces.Where(f=>f["hinge"]!=null)){
                var hinge=O(face["hinge"]);var creaseId=S(hinge,"creaseId");
                if(creaseId=="cad23_1/0")face["role"]="glue";
                if(Enumerable.Contains(new[]{"cad16_0/0","cad17_0/0","cad18_0/0"},creaseId))face["role"]="body";
                if(Enumerable.Contains(new[]{"cad19_0/0","cad20_0/0"},creaseId))face["role"]="lid";
                if(Enumerable.Contains(new[]{"cad21_0/0","cad22_0/0"},creaseId))face["role"]="flap";
                // The three bottom parts get consecutive hinge windows, 0.55–0.70, 0.70–0.85 and
                // 0.85–1, in the order receiver, side, insert.
                if(creaseId=="cad27_0/0"){face["role"]="bottom-receiver";hinge["start"]=.55;hinge["end"]=.70;}
                if(Enumerable.Contains(new[]{"cad26_0/0","cad24_0/0"},creaseId)){face["role"]="bottom-side";hinge["start"]=.70;hinge["end"]=.85;}
                if(creaseId=="cad25_0/0"){face["role"]="bottom-insert";hinge["start"]=.85;hinge["end"]=1;}
            }
            // Each face is listed in the message as role:creaseId, with "base" in place of the
            // crease id for a face that has no hinge.
            Need(faces.Length==13&&Enumerable.Count(faces,f=>S(f,"role")=="body")==4&&Enumerable.Count(faces,f=>S(f,"role")=="glue")==1&&Enumerable.Count(faces,f=>S(f,"role")=="lid")==2&&Enumerable.Count(faces,f=>S(f,"role")=="flap")==2&&Enumerable.Count(faces,f=>S(f,"role")=="bottom-receiver")==1&&Enumerable.Count(faces,f=>S(f,"role")=="bottom-side")==2&&Enumerable.Count(faces,f=>S(f,"role")=="bottom-insert")==1,"上箱下扣需要完整的四壁、粘口、四片上摇盖及四片扣底材料："+string.Join(",",Enumerable.Select(faces,f=>S(f,"role")+":"+(f["hinge"]==null?"base":S(O(f["hinge"]),"creaseId"))))); 
            model["foldProfile"]="net-slotted-snap";
        }
    }
}
