/*
 * Builds parts of a 3D box preview from flat dieline data held in string-keyed dictionaries. The
 * window helpers turn a closed path into a vertex ring and reject rings that cross themselves.
 * They test the ring against a face's contours and against the model's cut, crease, hole and
 * V-groove lines, then add it to each matching face as a hole wound the other way. StandardWindow
 * and MapWindow build and transform that path. BuildSheetAssembly splits inner/outer nested-tube
 * geometry into two local models, builds each one, adjusts their hinges and gives each a root
 * transform; rigid-box geometry goes to kind-specific builders instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline {
    public static partial class Preview3DModel {
        public const string TemplateId = "f15cbd456c1f42c4a849764c881ac713";
        #region 开窗内轮廓
        internal static double[][][] WindowContours(Dictionary<string,object> face) {
            return A(face["contours"]).Select(r=>A(r).Select(P).ToArray()).ToArray();
        }
        /// <summary>
        /// Returns [minX, minY, maxX, maxY], the layout WindowAnchor reads with axis and axis+2.
        /// </summary>
        internal static double[] WindowBounds(double[][] ring) {
            return new[]{ring.Min(p=>p[0]),ring.Min(p=>p[1]),ring.Max(p=>p[0]),ring.Max(p=>p[1])};
        }
        /// <summary>
        /// axis 0 reads x and axis 1 reads y. For example, bounds [10,20,50,80] with axis 1 and
        /// "center" give (20+80)/2 = 50. Any other anchor string throws.
        /// </summary>
        internal static double WindowAnchor(double[] bounds,int axis,string anchor) {
            return anchor=="min"?bounds[axis]:anchor=="center"?(bounds[axis]+bounds[axis+2])/2:anchor=="max"?bounds[axis+2]:throw new InvalidOperationException("请选择盒面定位方式。");
        }
        /// <summary>相邻边或重叠会形成切口；只有真实的非相邻交叉才应拒绝。</summary>
        static bool WindowEdgesMeet(double[] a,double[] b,double[] c,double[] d){
            // The sign tells which side of the line u→v point p lies on; zero means collinear.
            double Cross(double[] u,double[] v,double[] p)=>(v[0]-u[0])*(p[1]-u[1])-(v[1]-u[1])*(p[0]-u[0]);
            const double Tolerance=0.001;
            // Segments whose bounding boxes, padded by the tolerance, do not overlap cannot meet.
            if(Math.Min(a[0],b[0])>Math.Max(c[0],d[0])+Tolerance||Math.Min(c[0],d[0])>Math.Max(a[0],b[0])+Tolerance||Math.Min(a[1],b[1])>Math.Max(c[1],d[1])+Tolerance||Math.Min(c[1],d[1])>Math.Max(a[1],b[1])+Tolerance)return false;
            // An endpoint within tolerance of the other segment counts as meeting, so touching,
            // shared endpoints and collinear overlap all return true. Callers must leave out
            // adjacent edges themselves.
            if(NetSegmentDistance(a,c,d)<=Tolerance||NetSegmentDistance(b,c,d)<=Tolerance||NetSegmentDistance(c,a,b)<=Tolerance||NetSegmentDistance(d,a,b)<=Tolerance)return true;
            // Otherwise a real crossing needs each segment's endpoints to lie strictly on opposite
            // sides of the other segment.
            return Cross(a,b,c)*Cross(a,b,d)<0&&Cross(c,d,a)*Cross(c,d,b)<0;
        }
        internal static double[][] WindowRing(Dictionary<string,object> path) {
            // Vertices are the start points of the flattened segments, after segments shorter than
            // 1e-8 are dropped, so repeated nodes give no zero-length edges.
            var ring=FlattenNetCuts(new[]{path}).Where(s=>Length(s[0],s[1])>1e-8).Select(s=>s[0]).ToArray();
            Need(ring.Length>=3&&Math.Abs(RingArea(ring))>1e-6,"开窗轮廓需要围成有效面积。");
            // Only non-adjacent edge pairs are tested. j starts at i+2, and the first/last pair is
            // skipped because those edges share vertex 0; with four vertices only pairs (0,2) and
            // (1,3) are checked.
            for(int i=0;i<ring.Length;i++)for(int j=i+2;j<ring.Length&&!(i==0&&j==ring.Length-1);j++)Need(!WindowEdgesMeet(ring[i],ring[(i+1)%ring.Length],ring[j],ring[(j+1)%ring.Length]),"开窗轮廓有自交或重叠的边，请修整节点。");
            return ring;
        }
        /// <summary>
        /// The first contour is taken as the face's outer boundary and the others as existing holes
        /// or windows.
        /// </summary>
        internal static bool WindowFits(Dictionary<string,object> face,double[][] ring) {
            var contours=WindowContours(face);
            // Inside-ness is sampled only at the ring's first vertex; the edge tests below cover
            // the rest.
            if(!Contains(contours[0],ring[0][0],ring[0][1]))return false;
            foreach(var contour in contours){
                // Rejects a window that lies inside another inner contour or encloses one.
                if(contour!=contours[0]&&(Contains(contour,ring[0][0],ring[0][1])||Contains(ring,contour[0][0],contour[0][1])))return false;
                // Because touching counts as meeting, the window may not touch the outer boundary
                // or any other contour.
                for(int i=0;i<ring.Length;i++)for(int j=0;j<contour.Length;j++)if(WindowEdgesMeet(ring[i],ring[(i+1)%ring.Length],contour[j],contour[(j+1)%contour.Length]))return false;
            }
            return true;
        }
        internal static void AddWindowRing(Dictionary<string,object> model,string faceId,double[][] ring) {
            // Faces match by their own id or by sourceFace, so every face derived from the chosen
            // one receives the window.
            var faces=A(model["faces"]).Select(O).Where(f=>S(f,"id")==faceId||S(f,"sourceFace")==faceId).ToArray();
            Need(faces.Length>0&&faces.All(f=>WindowFits(f,ring)),"窗口需完整位于盒面内，并与折线、现有孔和其他窗口分开。");
            var features=new[]{"cut","crease","holes"}.Where(model.ContainsKey).SelectMany(k=>A(model[k])).Select(O);
            if(model.TryGetValue("sourceMachining",out var machining)&&O(machining).TryGetValue("vGroove",out var vGroove))features=features.Concat(A(vGroove).Select(O));
            // A feature segment rejects the window if its start point lies inside the ring or if
            // any ring edge meets it.
            foreach(var edge in FlattenNetCuts(features.ToArray()))Need(!Contains(ring,edge[0][0],edge[0][1])&&!Enumerable.Range(0,ring.Length).Any(i=>WindowEdgesMeet(ring[i],ring[(i+1)%ring.Length],edge[0],edge[1])),"窗口与现有刀线、压痕或 V 槽相交，请调整窗形或位置。");
            foreach(var face in faces){
                var contours=WindowContours(face);
                // The hole is wound opposite to each face's outer contour, checked face by face.
                // LINQ Reverse yields a new sequence, so ring keeps its order for the next face.
                var hole=Math.Sign(RingArea(contours[0]))==Math.Sign(RingArea(ring))?ring.Reverse().ToArray():ring;
                face["contours"]=contours.Concat(new[]{hole}).ToArray();
            }
        }
        internal static Dictionary<string,object> StandardWindow(string kind,double width,double height,double radius) {
            Need(width>0&&height>0&&!double.IsInfinity(width)&&!double.IsInfinity(height),"请输入大于零的开窗宽度和高度。");
            Need(kind=="ellipse"||kind=="rectangle"||kind=="rounded","请选择开窗轮廓。");if(kind=="rounded")Need(radius>0&&radius<=Math.Min(width,height)/2,"圆角半径须大于零且不超过短边的一半。");
            // For a rectangle rx is 0 and the corner branch runs, so ry goes unused.
            double rx=kind=="ellipse"?width/2:kind=="rounded"?radius:0,ry=kind=="ellipse"?height/2:radius;
            var nodes=new List<Dictionary<string,object>>();
            Dictionary<string,object> Node(double x,double y){
                // A node at the same anchor as the previous node is reused. This merges coincident
                // endpoints for an ellipse, or when the radius equals half a side, so an ellipse
                // ends with four nodes.
                var p=new[]{x,y};if(nodes.Count>0&&P(nodes.Last()["a"]).SequenceEqual(p))return nodes.Last();
                // Each node holds anchor "a" and handles "l" and "r". Both handles start at the
                // anchor, so any handle left unchanged gives a straight segment.
                var node=new Dictionary<string,object>{["a"]=p,["l"]=p,["r"]=p};nodes.Add(node);return node;
            }
            if(rx==0){Node(0,0);Node(width,0);Node(width,height);Node(0,height);}
            else{
                const double k=0.5522847498307936; // standard cubic Bezier approximation of a quarter circle
                var first=Node(rx,0);
                Node(width-rx,0)["r"]=new[]{width-rx+k*rx,0.0};
                Node(width,ry)["l"]=new[]{width,ry-k*ry};
                Node(width,height-ry)["r"]=new[]{width,height-ry+k*ry};
                Node(width-rx,height)["l"]=new[]{width-rx+k*rx,height};
                Node(rx,height)["r"]=new[]{rx-k*rx,height};
                Node(0,height-ry)["l"]=new[]{0,height-ry+k*ry};
                Node(0,ry)["r"]=new[]{0,ry-k*ry};
                // The first node's incoming handle is set last, because the closing curve into it
                // comes after all the other nodes.
                first["l"]=new[]{rx-k*rx,0.0};
            }
            return new Dictionary<string,object>{["closed"]=true,["points"]=nodes.ToArray()};
        }
        internal static Dictionary<string,object> MapWindow(Dictionary<string,object> path,Func<double,double,double[]> transform) {
            // Every value of each node (anchor and both handles) goes through transform into new
            // dictionaries, leaving the input path unchanged.
            var nodes=A(path["points"]).Select(O).Select(n=>n.ToDictionary(k=>k.Key,k=>{var p=P(k.Value);return (object)transform(p[0],p[1]);})).ToArray();
            return new Dictionary<string,object>{["closed"]=true,["points"]=nodes};
        }
        #endregion
        /// <summary>将上下套几何单次实例转换为两个刚性部件。</summary>
        public static Dictionary<string,object> BuildSheetAssembly(Dictionary<string,object> geometry,string identity) {
            Need(!string.IsNullOrWhiteSpace(identity),"组合刀版缺少生成实例，请重新读取。");
            // Any rigidBox kind not named here falls through to the tray builder.
            if(geometry.ContainsKey("rigidBox")){var rk=S(O(geometry["rigidBox"]),"kind");return rk=="doubleDoor"?BuildRigidDoubleShellAssembly(geometry,identity):rk=="book"?BuildRigidBookAssembly(geometry,identity):rk=="doubleDoorSimple"?BuildRigidDoorAssembly(geometry,identity):rk=="hinged"?BuildRigidHingedAssembly(geometry,identity):rk=="collar"?BuildRigidCollarAssembly(geometry,identity):BuildRigidTrayAssembly(geometry,identity);}
            var template=O(geometry["template"]);
            string tid=S(template,"id").Replace("local:",""); int rev=Convert.ToInt32(template["revision"]);
            // Only one template id, at revision 2 or 3 and with displayPieces, is accepted on this
            // path.
            Need(tid=="085b0a4ef8c955eaae84acc3c8e9a48c"&&(new[]{2,3}.Contains(rev))&&geometry.ContainsKey("displayPieces"),"此多片结构的装配规则正在适配中。");
            var pieces=A(geometry["displayPieces"]).Select(O).ToArray();
            Need(pieces.Length==2&&pieces.Select(p=>S(p,"id")).OrderBy(s=>s).SequenceEqual(new[]{"inner","outer"}),"上下套刀版需要完整的内套与外套。");
            var resolved=O(geometry["resolved"]);
            double t=Convert.ToDouble(resolved["t"]),L=Convert.ToDouble(resolved["L"]),W=Convert.ToDouble(resolved["W"]),H=Convert.ToDouble(resolved["H"]);
            double iL=Convert.ToDouble(resolved["innerL"]),iW=Convert.ToDouble(resolved["innerW"]),ih=Convert.ToDouble(resolved["innerBodyHeight"]);
            // Each side clearance must reach four thicknesses. With t = 0.5 the inner length and
            // width must each be at least 2 mm smaller than the outer ones.
            Need(t>=.1&&t<=1.5&&Math.Min(L-iL,W-iW)>=4*t-1e-5,"上下套的纸厚或套合间隙不足，请将内外套长宽差设为至少四倍纸厚。");
            var comps=new List<Dictionary<string,object>>();
            foreach(var pieceId in new[]{"inner","outer"}){
                var piece=pieces.Single(p=>S(p,"id")==pieceId);bool inner=pieceId=="inner";
                double pl=inner?iL:L,pw=inner?iW:W,ph=inner?ih:H;var b=P(piece["bounds"]);
                // 作用域几何：本片刀线与压痕 + 本片实体 + 本片盒面，生成局部模型。
                var localGeom=new Dictionary<string,object>(geometry);localGeom.Remove("displayPieces");localGeom.Remove("foldJunctions");
                // A cut or crease path stays only if all its anchor points lie within the piece
                // bounds plus 0.001. Nodes may be dictionaries carrying "a" or bare points.
                foreach(var k in new[]{"cut","crease"})localGeom[k]=A(geometry[k]).Select(O).Where(path=>A(path["points"]).Select(n=>P(n is Dictionary<string,object>?O(n)["a"]:n)).All(p=>p[0]>=b[0]-.001&&p[0]<=b[2]+.001&&p[1]>=b[1]-.001&&p[1]<=b[3]+.001)).ToArray();
                localGeom["entities"]=A(geometry["entities"]).Select(O).Where(e=>S(e,"owner")==pieceId).ToArray();localGeom["faces"]=A(geometry["faces"]).Select(O).Where(f=>S(f,"id")==pieceId).ToArray();
                localGeom["bounds"]=b;localGeom["dimensions"]=new Dictionary<string,object>{["length"]=pl,["width"]=pw,["height"]=ph,["thickness"]=t};
                var regions=A(TemplateEngine.ArtworkRegions(localGeom)["regions"]).Select(O).ToList();
                // The copy without creases yields regions bounded by cuts alone, used below as
                // containment domains.
                var outerGeom=new Dictionary<string,object>(localGeom){["crease"]=new object[0]};
                var domains=A(TemplateEngine.ArtworkRegions(outerGeom)["regions"]).Select(O).Select(r=>A(O(A(r["cut"])[0])["points"]).Select(P).ToArray()).ToArray();
                // A region is dropped only when it has a single three-point cut ring whose vertex
                // average lies outside every cut-only domain.
                regions=regions.Where(r=>{var wc=A(r["cut"]).Select(O).ToArray();var ring=A(wc[0]["points"]).Select(P).ToArray();return wc.Length!=1||ring.Length!=3||domains.Any(domain=>Contains(domain,ring.Average(p=>p[0]),ring.Average(p=>p[1])));}).ToList();
                var pr=new Preview3DModel.Profile(tid,rev,"net-mailer",9,"base",new[]{""});
                // The root x sits at the piece's left bound plus the glue width plus half the
                // piece length; the root y is half the piece height.
                pr.RootPoint=new[]{b[0]+Convert.ToDouble(resolved["glueWidth"])+pl/2,ph/2};
                var model=BuildProfile(localGeom,pr,t,regions);ConfigureTube(model,null);
                foreach(var face in A(model["faces"]).Select(O).Where(f=>f["hinge"]!=null)){var cid=S(O(face["hinge"]),"creaseId");var hinge=O(face["hinge"]);
                    // Per-piece crease ids pick out the glue face, which gets inset t, and the
                    // flaps. Their hinge start/end fractions are staggered .35–.55, .55–.75 and
                    // .75–.95.
                    if(cid==pieceId+(inner?"_s21p0/0":"_s57p0/0")){face["role"]="glue";face["inset"]=t;}
                    if(new[]{pieceId+(inner?"_s17p0/0":"_s53p0/0"),pieceId+(inner?"_s19p0/0":"_s55p0/0")}.Contains(cid)){face["role"]="flap";hinge["start"]=.35;hinge["end"]=.55;}
                    if(cid==pieceId+(inner?"_s18p0/0":"_s54p0/0")){hinge["start"]=.55;hinge["end"]=.75;}
                    if(cid==pieceId+(inner?"_s20p0/0":"_s56p0/0")){hinge["start"]=.75;hinge["end"]=.95;}}
                // The hash covers the whole geometry, not the piece-local copy.
                model["geometryHash"]=Fingerprint(geometry);model["sourcePiece"]=pieceId;model["sourceBounds"]=geometry["bounds"];
                // gap = 4.12t + 0.5, so 2.56 for t = 0.5.
                double gap=3.12*t+t+.5,rootX=pr.RootPoint[0];
                // The last four entries hold the translation. For the inner piece the y and z axes
                // are also negated.
                double[] xform=inner?new[]{1.0,0,0,0, 0,-1,0,0, 0,0,-1,0, -rootX,ih,-pw/2,1}:new[]{1.0,0,0,0, 0,1,0,0, 0,0,1,0, -rootX,ih+gap-H,pw/2,1};
                // Each four-value group maps (x,y,z) to (x,z,-y). For example, the outer
                // translation (-rootX, ih+gap-H, pw/2) becomes (-rootX, pw/2, H-ih-gap).
                for(int c=0;c<4;c++){var swap=xform[c*4+1];xform[c*4+1]=xform[c*4+2];xform[c*4+2]=-swap;}
                // Only the lid gets a nonzero opening vector, H+20 along negative z.
                comps.Add(new Dictionary<string,object>{["role"]=inner?"base":"lid",["pieceId"]=pieceId,["label"]=inner?"内套":"外套",["rootTransform"]=xform,["openingVector"]=new[]{0.0,0,inner?0.0:-(H+20)},["model"]=model});
            }
            return new Dictionary<string,object>{["schema"]="dieline-preview-3d-pair/1",["pairId"]=identity,["sourceMode"]="single-instance",["kind"]="nested-tubes",["label"]="上下套平粘盒",["units"]="mm",["components"]=comps.ToArray()};
        }
    }
}
