/*
 * Validates a parametric folding-box template and, for non-imported templates, turns it plus user
 * input into cut and crease geometry. GenerateTemplate validates first, lays out four body panels
 * along X, attaches the other parts to them, and sizes dust flaps. It then shapes and merges
 * edges, applies features and bindings, and checks arcs. After an optional mirror it assigns
 * shared node ids and runs CheckEdges before building the result document. Every failed Need
 * aborts the run, and PreviewTemplate turns that TemplateFault into an error diagnostic instead.
 * Imported templates are handed to GenerateImportedFamily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rensarel.ParametricDieline {
    public static partial class TemplateEngine {
        /// <summary>
        /// Non-aux edges are broken into straight pieces, and limits apply both before and after
        /// flattening. The pieces are then sorted by their minimum X and swept pairwise. A
        /// collinear overlap longer than 1e-7 of the first piece fails as a duplicate. So does a
        /// proper crossing where at least one of the two pieces is a cut line.
        /// </summary>
        private static void CheckEdges(List<Edge> edges) {
            Need(edges.Count <= 6000, "geometry", "limit", "曲线段超过 6000，请简化模板。");
            var flattened = new List<Edge>();
            foreach (Edge e in edges.Where(e => e.Role != "aux")) {
                // p is seeded with the start point, so each consecutive pair in p becomes one
                // piece. Pieces shorter than 1e-6 are dropped. Each piece keeps the source Id,
                // Owner, Role and Open, so a fault names the original edge.
                var p = new List<V2>{e.A}; Flat(e,p,0,0.002); for(int i=1;i<p.Count;i++) if(!Near(p[i-1],p[i],1e-6)) flattened.Add(new Edge(e.Id,e.Owner,p[i-1],p[i]){Role=e.Role,Open=e.Open});
            }
            Need(flattened.Count <= 18000, "geometry", "limit", "曲线离散段过多，请简化细节。");
            var lines = flattened.OrderBy(e => Math.Min(e.A.X, e.B.X)).ToArray();
            for (int i = 0; i < lines.Length; i++) {
                Edge a = lines[i];
                for (int j = i+1; j < lines.Length; j++) {
                    Edge b = lines[j];
                    // Because pieces are sorted by minimum X, once b starts right of a's maximum
                    // X, no later piece can overlap a either.
                    if (Math.Min(b.A.X,b.B.X) > Math.Max(a.A.X,a.B.X)+1e-7) break;
                    if (Math.Max(a.A.Y,a.B.Y) < Math.Min(b.A.Y,b.B.Y)-1e-7 || Math.Max(b.A.Y,b.B.Y) < Math.Min(a.A.Y,a.B.Y)-1e-7) continue;
                    V2 d1 = a.B-a.A, d2 = b.B-b.A; double denominator = Cross(d1,d2);
                    if (Math.Abs(denominator) < 1e-10) {
                        if (Math.Abs(Cross(d1,b.A-a.A)) < 1e-7*d1.Length) {
                            // u1 and u2 place b's endpoints on a's parameter line. The overlap is
                            // their span clipped to [0,1]. For u1=0.5 and u2=1.5 the overlap is
                            // 0.5, which fails. For u1=1 and u2=2 it is 0, so pieces that only
                            // touch end to end pass.
                            double u1 = Dot(b.A-a.A,d1)/Dot(d1,d1), u2 = Dot(b.B-a.A,d1)/Dot(d1,d1);
                            Need(Math.Min(1,Math.Max(u1,u2))-Math.Max(0,Math.Min(u1,u2)) < 1e-7, a.Owner, "duplicate", "加工线重合：" + a.Id + " 与 " + b.Id);
                        }
                    } else {
                        // u1 is the parameter along a and u2 along b. Both must lie strictly
                        // inside (1e-7, 0.9999999), so shared endpoints between consecutive pieces
                        // are never flagged. Crossings between two non-cut lines are allowed.
                        double u1 = Cross(b.A-a.A,d2)/denominator, u2 = Cross(b.A-a.A,d1)/denominator;
                        Need(!(u1>1e-7&&u1<.9999999&&u2>1e-7&&u2<.9999999 && (a.Role=="cut"||b.Role=="cut")), a.Owner, "crossing", "加工线内部交叉：" + a.Id + " 与 " + b.Id);
                    }
                }
            }
        }
        /// <summary>
        /// Returns [minX, minY, maxX, maxY] from every endpoint plus each cubic's interior
        /// extremes. For each axis, a, b and c are the Bezier derivative's quadratic coefficients
        /// with the common factor 3 dropped. When a is near zero the single linear root is used.
        /// Only roots strictly inside (0,1) are evaluated.
        /// </summary>
        private static double[] ExactBounds(IEnumerable<Edge> edges){var pts=new List<V2>();foreach(Edge e in edges){pts.Add(e.A);pts.Add(e.B);if(e.Curve)foreach(bool x in new[]{true,false}){double p0=x?e.A.X:e.A.Y,p1=x?e.C1.X:e.C1.Y,p2=x?e.C2.X:e.C2.Y,p3=x?e.B.X:e.B.Y,a=-p0+3*p1-3*p2+p3,b=2*(p0-2*p1+p2),c=p1-p0;var roots=new List<double>();if(Math.Abs(a)<1e-12){if(Math.Abs(b)>1e-12)roots.Add(-c/b);}else{double d=b*b-4*a*c;if(d>=0){roots.Add((-b+Math.Sqrt(d))/(2*a));roots.Add((-b-Math.Sqrt(d))/(2*a));}}foreach(double u in roots.Where(v=>v>0&&v<1))pts.Add(Bezier(e,u));}}return new[]{pts.Min(p=>p.X),pts.Min(p=>p.Y),pts.Max(p=>p.X),pts.Max(p=>p.Y)};}

        public static void ValidateTemplate(Dictionary<string, object> t) {
            ValidateRigidBook(t);
            ValidateMaterials(t);
            ValidateFamily(t);
            ValidateRuleChecks(t);
            ValidateExtensions(t);
            // Schema 1 is accepted for any template, while schemas 2 to 4 are accepted only for
            // imported ones.
            Need(S(t,"format","")=="rensarel.parametric-template" && (N(t,"schema",0)==1||((N(t,"schema",0)==2||N(t,"schema",0)==3||N(t,"schema",0)==4)&&IsImported(t))),"template","schema","参数化母版格式或版本不支持。");
            Need(S(t,"name","").Trim().Length>0 && S(t,"name","").Length<=60 && !S(t,"name","").Contains("|"),"template","name","母版名称应为 1–60 字。");
            // Non-imported templates need at least four parts, the four body panels
            // GenerateTemplate requires.
            Need(A(t["parts"]).Length >= (IsImported(t)?0:4) && A(t["parts"]).Length <= 100, "parts", "limit", "部位数量超出允许范围（最多 100 个）。");
            if (IsImported(t)) ValidateImported(t);
            Need(A(t["features"]).Length <= 200 && A(t["bindings"]).Length <= (IsImported(t)?24000:1000), "features", "limit", "细节或绑定数量超出限制。");
            var ids = new HashSet<string>();
            // Parts and features share one id namespace. HashSet.Add returns false on a repeat, so
            // the second holder of an id fails.
            foreach (Dictionary<string,object> o in A(t["parts"]).Concat(A(t["features"])).Select(O)) { Need(Regex.IsMatch(Id(o),"^[A-Za-z][A-Za-z0-9_-]{0,59}$") && ids.Add(Id(o)),Id(o),"id","部位／细节编号重复或无效。"); Need(S(o,"name","").Trim().Length>0 && S(o,"name","").Length<=80,Id(o),"name","部位名称不能为空或超过 80 字。"); }
            Need(A(t["samples"]).Length<=100,"samples","limit","最多保存 100 组验证尺寸。");
            // A sampled status requires a note of at least 5 characters after trimming. A missing
            // grain value counts as unknown.
            var material=O(t["material"]); Need(new[]{"trial","sampled"}.Contains(S(material,"status","")),  "material","status","打样状态无效。"); Need(S(material,"status","")!="sampled"||S(material,"note","").Trim().Length>=5,"material","sample","请填写样品尺寸、材料、日期和打样结论。"); Need(new[]{"unknown","horizontal","vertical"}.Contains(S(material,"grain","unknown")),"material","grain","纸纹方向无效。");
        }

        public static Dictionary<string, object> GenerateTemplate(Dictionary<string, object> template, Dictionary<string, object> input) {
            ValidateTemplate(template);
            // Imported templates return here, passing true, whereas PreviewTemplate passes false.
            if (IsImported(template)) return GenerateImportedFamily(template, input, true);
            var p = new Parameters(template, input);
            var parts = A(template["parts"]).Select(O).ToArray();
            var frames = new Dictionary<string, Frame>();
            var edges = new List<Edge>(); var auxiliary = new List<Edge>(); var curves = new List<Edge>();
            var diagnostics = new List<object>();
            var curveActions = new List<Action>();

            var bodies = parts.Where(d => S(d, "kind", "") == "body").ToArray();
            Need(bodies.Length == 4, "parts", "body", "双插盒骨架需要四个盒身面。");
            // cursor places each body at the running sum of earlier widths. Its final value is the
            // total body width, which later serves as the mirror axis.
            double cursor = 0;
            foreach (var d in bodies) {
                var frame = new Frame { Id = Id(d), Def = d,
                    W = p.Eval(S(d,"width",""),Id(d),"length",null), H = p.Eval(S(d,"height",""),Id(d),"length",null), Origin = new V2(cursor,0) };
                Need(frame.W>1&&frame.H>1,frame.Id,"body","盒身面尺寸不足。"); frames.Add(frame.Id,frame); cursor += frame.W;
            }
            Need(bodies.Max(d => frames[Id(d)].H)-bodies.Min(d => frames[Id(d)].H)<.001,"parts","body","盒身四个面高度需要一致。");
            Need(Math.Abs(frames[Id(bodies[1])].W-frames[Id(bodies[3])].W)<.001,"parts","opposite","相对大面宽度需要一致。");
            // The seam allowance ties body 0 to body 2. For example, body 2 at 60 with seam 0.5
            // needs body 0 at 59.5.
            Need(Math.Abs(frames[Id(bodies[0])].W+p.Number("seam")-frames[Id(bodies[2])].W)<.001,"parts","seam","侧面宽度与接缝让位不匹配。");
            string orientation=p.Choice("orientation"),glueSide=p.Choice("glueSide"),dustPolicy=p.Choice("dustPolicy");
            Need(new[]{"straight","reverse"}.Contains(orientation)&&new[]{"left","right"}.Contains(glueSide)&&new[]{"cap","reject"}.Contains(dustPolicy),"structure","option","双插结构选项无效。");
            var pending = parts.Where(d => S(d,"kind","") != "body").ToList();
            // Each pass attaches every part whose parent frame already exists, so parts may be
            // listed in any order. A pass with no progress means a cycle or a missing parent.
            while (pending.Count > 0) {
                bool progress = false;
                foreach (var d0 in pending.ToArray()) {
                    // The part is copied so writing resolvedParent does not change the template's
                    // own part definition.
                    var d = new Dictionary<string,object>(d0); string parent=S(d,"parent","");
                    // bottomLid takes topLid's body index, shifted by two when reversed. With
                    // topLid on body 1, a reverse orientation puts bottomLid on body 3, since
                    // (1+2)%4 is 3.
                    if (Id(d)=="bottomLid" && B(d,"followOrientation",true)) { var top=parts.FirstOrDefault(x=>Id(x)=="topLid"); Need(top!=null,Id(d),"parent","缺少上盖片定义。"); int j=Array.FindIndex(bodies,x=>Id(x)==S(top,"parent","")); Need(j>=0,Id(d),"parent","上盖片需连接盒身面。"); parent=Id(bodies[(j + (orientation=="reverse"?2:0))%4]); }
                    Frame source; if (!frames.TryGetValue(parent, out source)) continue;
                    Need(new[]{"lid","tuck","dust","glue","panel"}.Contains(S(d,"kind","")),Id(d),"kind","部位类型无效。");
                    Frame frame = Attach(source, d, p, S(d,"edge","top")); d["resolvedParent"]=parent; frames.Add(frame.Id,frame); pending.Remove(d0); progress=true;
                }
                Need(progress,"parts","cycle","部位连接存在循环或引用了不存在的面。");
            }
            // Two top and two bottom dust flaps share a finite mouth opening.  Auto
            // shortening preserves their relative depths; rejection remains strict.
            foreach(string side in new[]{"top","bottom"}){
                Frame[] flaps=frames.Values.Where(f=>S(f.Def,"kind","")=="dust"&&S(f.Def,"edge","")==side).ToArray();
                if(flaps.Length==0)continue;
                Need(flaps.Length==2,"dust","pair","每侧防尘翼应成对设置。");
                // The limit is the narrower of bodies 1 and 3 minus the gap. With 70 and a gap of
                // 2 the limit is 68. Depths 40 and 36 total 76, so under the cap policy both scale
                // by 68/76 to about 35.79 and 32.21.
                double available=Math.Min(frames[Id(bodies[1])].W,frames[Id(bodies[3])].W), total=flaps.Sum(f=>f.H), gap=p.Number("dustGap"), limit=available-gap;
                Need(limit>0,"dustGap","closure","预留间隙超过盒口空间。");
                if(total>limit+1e-9){
                    Need(dustPolicy=="cap",flaps[0].Id,"closure","两片"+(side=="top"?"上":"下")+"防尘翼总深度 "+total.ToString("0.###")+" mm 超过可用空间 "+limit.ToString("0.###")+" mm。请缩短翼片或选择自动缩短。");
                    foreach(Frame f in flaps)f.H*=limit/total;
                    diagnostics.Add(M("severity","info","objectId",flaps[0].Id,"code","dust-cap","message","防尘翼已按相同比例缩短，预留 "+gap+" mm。"));
                }
            }
            foreach (Frame f in frames.Values) {
                // A glue flap must be narrower than the narrowest body, and a tuck shallower than
                // body 0's height.
                Need(S(f.Def,"kind","")!="glue" || f.H < bodies.Min(d => frames[Id(d)].W),f.Id,"glue","粘口宽度达到或超过最窄盒身面，请减小粘口宽度。");
                Need(S(f.Def,"kind","")!="tuck" || f.H < frames[Id(bodies[0])].H,f.Id,"tuck","插舌深度达到或超过盒身高度。");
                Shape(edges, f, p);
            }
            // edges is replaced by the merged result, and auxiliary later becomes the crease
            // paths.
            edges = MergeBoundaries(edges, auxiliary, frames);
            foreach (object raw in A(template["features"])) {
                Dictionary<string,object> d = O(raw);
                // enabled is an expression that defaults to "1". Only a result of exactly 0 skips
                // the feature.
                string enabledText = S(d,"enabled","1"); if (p.Eval(enabledText,Id(d),"number",null)==0) continue;
                Need(frames.TryGetValue(S(d,"owner",""),out Frame f),Id(d),"owner","细节所属面不存在。");
                if (S(d,"kind","")=="notch") Notch(edges,f,d,p);
                else if (S(d,"kind","")=="curve") ImportFeature(edges,curves,f,d,p,curveActions);
                else throw new TemplateFault(Id(d),"feature","未知细节类型。");
            }
            var all = edges.Concat(auxiliary).Concat(curves).ToList();
            Bind(all,frames,A(template["bindings"]),p);
            // Actions queued by ImportFeature run only after Bind has applied bindings to all
            // edges.
            foreach(Action act in curveActions)act();
            foreach (Edge arc in all.Where(e=>e.Radius>0)) {
                // Thirty-three samples along each arc must all stay within 1e-3 of its radius from
                // ArcCenter.
                for (int i=0;i<=32;i++) { V2 q=Bezier(arc,i/32.0)-arc.ArcCenter; Need(Math.Abs(q.Length-arc.Radius)<1e-3,arc.Owner,"radius","圆角端点或控制柄偏离半径规则，请修改圆角参数，或调整冲突的曲线驱动。"); }
                foreach (Edge neighbor in all.Where(e=>e.Role=="cut" && e!=arc)) foreach (V2 shared in new[]{arc.A,arc.B}) {
                    // At each arc endpoint touching a cut edge, the normalized cross product of
                    // the two end tangents must be near zero. A neighbor that does not touch
                    // yields a zero vector and is skipped.
                    V2 fromArc=Near(shared,arc.A,1e-6)?arc.C1-arc.A:arc.B-arc.C2;
                    V2 fromNeighbor=Near(shared,neighbor.A,1e-6)?(neighbor.Curve?neighbor.C1-neighbor.A:neighbor.B-neighbor.A):Near(shared,neighbor.B,1e-6)?(neighbor.Curve?neighbor.B-neighbor.C2:neighbor.B-neighbor.A):default(V2);
                    if(fromNeighbor.Length>1e-8)Need(Math.Abs(Cross(fromArc,fromNeighbor))/(fromArc.Length*fromNeighbor.Length)<1e-6,arc.Owner,"tangent","圆角与相邻曲线不相切，请检查端点和控制柄规则。");
                }
            }
            // x becomes cursor minus x, which mirrors the layout within [0, cursor]. This runs
            // before node keys and checks, so they see the final coordinates.
            if (glueSide=="left") foreach(Edge e in all){e.A=new V2(cursor-e.A.X,e.A.Y);e.B=new V2(cursor-e.B.X,e.B.Y);e.C1=new V2(cursor-e.C1.X,e.C1.Y);e.C2=new V2(cursor-e.C2.X,e.C2.Y);e.ArcCenter=new V2(cursor-e.ArcCenter.X,e.ArcCenter.Y);}
            var keys = new Dictionary<string,string>();
            // Each coincident point gets the ordinally smallest "id:a" or "id:b" label. Node names
            // therefore do not depend on edge order.
            foreach (Edge e in all) foreach (var item in new[]{new{Key=Key(e.A),Id=e.Id+":a"},new{Key=Key(e.B),Id=e.Id+":b"}}) if(!keys.ContainsKey(item.Key)||string.CompareOrdinal(item.Id,keys[item.Key])<0)keys[item.Key]=item.Id;
            foreach(Edge e in all){e.NodeA=keys[Key(e.A)];e.NodeB=keys[Key(e.B)];}
            CheckEdges(all);
            // The outer edges must join into exactly one path. Feature cut curves are joined per
            // id prefix before '/', and closed only when none of them is open.
            var cut = Join(edges,true,"outer");Need(cut.Count==1,"parts","connection","部位需要连接为一个完整盒型外轮廓。");foreach(var group in curves.Where(e=>e.Role=="cut").GroupBy(e=>e.Id.Split('/')[0])){cut.AddRange(Join(group.ToList(),!group.Any(e=>e.Open),"feature-"+group.Key));}
            var folds = auxiliary.Concat(curves.Where(e=>e.Role=="crease")).Select(e=>Path(new[]{e},false,e.Id)).ToArray();
            // Face corners get the same mirror as the edges.
            var faces = frames.Values.Select(f=>{var pts=new[]{f.At(0,0),f.At(f.W,0),f.At(f.W,f.H),f.At(0,f.H)};if(glueSide=="left")pts=pts.Select(v=>new V2(cursor-v.X,v.Y)).ToArray();return M("id",f.Id,"name",S(f.Def,"name",""),"width",f.W,"height",f.H,"parent",S(f.Def,"resolvedParent",""),"edge",S(f.Def,"edge",""),"corners",pts.Select(v=>v.Array()).ToArray());}).ToArray();
            Dictionary<string,object> document = M("type","parametricTemplate","title",S(template,"name",""),
                "dimensions",M("length",p.Number("L"),"width",p.Number("W"),"height",p.Number("H"),"thickness",p.Number("t")),
                "cut",cut.ToArray(),"crease",folds,"bleed",new object[]{},"template",template,"input",input,"resolved",p.Values,"faces",faces,
                "entities",all.Select(e=>M("id",e.Id,"owner",e.Owner,"role",e.Role,"curve",e.Curve,"primitive",e.Radius>0?"arc":(e.Curve?"bezier":"line"),"radius",e.Radius,"center",e.ArcCenter.Array(),"open",e.Open,"nodeA",e.NodeA,"nodeB",e.NodeB,"a",e.A.Array(),"b",e.B.Array(),"c1",e.C1.Array(),"c2",e.C2.Array())).ToArray(),
                "diagnostics",diagnostics.ToArray(),"fitStatus",S(O(template["material"]),"status",""));
            // Bounds come only from cut edges, and every coordinate, including control points and
            // the bounds, must be finite.
            double[] b=ExactBounds(all.Where(e=>e.Role=="cut"));Need(b.All(Finite)&&Finite(b[2]-b[0])&&Finite(b[3]-b[1]),"geometry","bounds","展开尺寸必须为有限数值。");foreach(Edge e in all)Need(new[]{e.A,e.B,e.C1,e.C2}.All(v=>Finite(v.X)&&Finite(v.Y)),e.Owner,"coordinates","生成坐标无效。");document["bounds"]=b;
            return ConnectFoldJunctions(document);
        }

        public static Dictionary<string, object> PreviewTemplate(Dictionary<string, object> template, Dictionary<string, object> input) {
            // For a non-imported template, validation runs again inside GenerateTemplate. Any
            // fault becomes ok=false with one error diagnostic.
            try { ValidateTemplate(template); return M("ok",true,"geometry",IsImported(template)?GenerateImportedFamily(template,input,false):GenerateTemplate(template,input)); }
            catch (TemplateFault err) { return M("ok",false,"diagnostics",new[]{M("severity","error","objectId",err.ObjectId,"code",err.Code,"message",err.Message)}); }
        }
    }
}
