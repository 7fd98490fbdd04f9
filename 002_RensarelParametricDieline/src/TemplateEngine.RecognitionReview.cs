/*
 * Turns a reviewed recognition result into a new imported-curve template. ApplyImportedRecognition
 * builds a fresh template from the imported source and carries over the basis, material and base
 * parameter values. It then checks the review against a fresh RecognizeImportedTemplate run. Kept
 * faces become parts placed relative to their parent, curve reviews set each source rule's role,
 * and each rule gets one owning part. Curved edges joined at their start points are grouped and
 * given per-axis anchor modes, and the remaining edges get per-endpoint formula bindings built by
 * RecognitionCoordinate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline
{
    public static partial class TemplateEngine
    {
        /// <summary>
        /// Turns an offset inside a parent extent into formula text over the axis name. An explicit
        /// mode wins; otherwise the value snaps to 0, the full axis, a fixed margin from either
        /// end, or a ratio. The margin is min(10, 20% of original): with original 100, 95 gives "w
        /// - 5" and 40 gives "w * 0.4". With original 20 the margin is only 4.
        /// </summary>
        private static string RecognitionCoordinate(double value, double original, string axis, string mode)
        {
            if (mode == "end") return axis + " - " + Lit(original - value);
            if (mode == "center") return axis + " / 2 + " + Lit(value - original/2);
            if (mode == "start") return Lit(value);
            // A value within 0.001 of zero is treated as exactly zero, so tiny source noise does
            // not become a literal.
            if (Math.Abs(value) < 0.001) return "0";
            if (Math.Abs(value-original) < 0.001) return axis;
            if (value >= 0 && value <= Math.Min(10,original*0.2)) return Lit(value);
            if (value <= original && original-value <= Math.Min(10,original*0.2)) return axis + " - " + Lit(original-value);
            return axis + " * " + Lit(value/original);
        }
        public static Dictionary<string,object> ApplyImportedRecognition(Dictionary<string,object> template,Dictionary<string,object> review)
        {
            Need(IsImported(template),"source","schema","请先导入刀版。");
            // Serializing and then deserializing builds new nested objects, so the result does not
            // share source or basis dictionaries with the input template.
            var serializer=new JavaScriptSerializer{MaxJsonLength=33554432,RecursionLimit=160};
            var result=NewImportedTemplate(O(serializer.DeserializeObject(serializer.Serialize(template["source"]))));
            result["name"]=S(review,"name","自动分析盒型");
            result["basis"]=O(serializer.DeserializeObject(serializer.Serialize(template["basis"])));
            O(result["material"])["name"]=S(O(template["material"]),"name","");
            O(result["material"])["grain"]=S(O(template["material"]),"grain","unknown");
            Need(B(O(result["basis"]),"confirmed",false),"basis","basis","请先确认基准尺寸、纸厚和尺寸口径。");
            // The parameters from NewImportedTemplate take the input template's values by id.
            // Enumerable.First throws if the input has no parameter with that id.
            foreach(var parameter in A(result["parameters"]).Select(O)) {
                var old=Enumerable.First(A(template["parameters"]).Select(O),item=>S(item,"id")==S(parameter,"id"));
                parameter["value"]=old["value"];
            }
            // Recognition is run again on the input template so that the review can be checked
            // against the current candidates rather than stale ones.
            var recognition=RecognizeImportedTemplate(template);
            Need(A(recognition["referenceConnections"]).Length==0 || B(review,"referenceConnectionsConfirmed",false),"recognition","references","请核对分面参考连接后再建立草稿。");
            var candidates=Enumerable.ToDictionary(A(recognition["faces"]).Select(O),Id);
            var faces=A(review["faces"]).Select(O).ToArray();
            // The review must name every candidate face exactly once, with no duplicates and no
            // unknown ids.
            Need(faces.Length==candidates.Count && faces.Select(Id).Distinct().Count()==faces.Length && faces.All(face=>candidates.ContainsKey(Id(face))),"recognition","review","识别候选发生变化，请重新分析。");
            var kept=faces.Where(face=>S(face,"action")=="keep").ToArray();
            Need(kept.Length!=0,"recognition","parts","请至少保留一个部位。");
            // The check that at least one face is kept runs before every action is validated, so
            // an all-invalid review reports the kept-face rule first.
            Need(faces.All(face=>new[]{"keep","ignore","manual"}.Contains(S(face,"action"))),"recognition","review","请逐个确认部位的尺寸规则，或将候选标为待人工处理。");
            var parts=new List<Dictionary<string,object>>();
            var parameters=A(result["parameters"]).ToList();
            foreach(var face in kept){
                var bounds=A(candidates[Id(face)]["bounds"]).Select(Convert.ToDouble).ToArray();
                var parent=S(face,"parent");
                var widthExpression=S(face,"width");var heightExpression=S(face,"height");
                Need(parent=="" || kept.Any(keeper=>Id(keeper)==parent),Id(face),"parent","请选择保留的父部位。");
                foreach(var dim in new[]{"width","height"}){
                    double value;
                    // A width or height that parses as an invariant-culture number becomes its own
                    // length parameter, ranging from 0.001 to 5000. The part then refers to that
                    // parameter id. For example, face "lid" with height "30" adds "lidDepth" with
                    // value 30.
                    if(double.TryParse(S(face,dim),NumberStyles.Float,CultureInfo.InvariantCulture,out value)){
                        Need(Finite(value)&&value>.001,Id(face),"size","固定尺寸必须大于 0.001 mm。");
                        var id=Id(face)+(dim=="width"?"Width":"Depth");
                        parameters.Add(Param(id,S(face,"name")+(dim=="width"?"宽度":"深度"),"length",value,null,.001,5000,B(face,"exposed",true),"部位尺寸"));
                        if(dim=="width")widthExpression=id;else heightExpression=id;
                    }
                }
                // Bounds are read as [minX, minY, maxX, maxY]. A part with no parent is placed at
                // its absolute source minimum corner.
                var part=M("id",Id(face),"name",S(face,"name"),"kind","sourceFace","group",S(face,"kind")=="detail"?"孔与内部细节":"自动识别部位",
                    "sourceBounds",bounds,"parent",parent,"attachment",parent==""?"position":S(face,"attachment","position"),
                    "width",widthExpression,"height",heightExpression,"connectionCurve","",
                    "x",Lit(bounds[0]),"y",Lit(bounds[1]));
                if(parent!=""){
                    var b=A(candidates[parent]["bounds"]).Select(Convert.ToDouble).ToArray();
                    var attachment=S(part,"attachment");
                    var dl=bounds[0]-b[0];var dt=bounds[1]-b[1];var width=bounds[2]-bounds[0];var height=bounds[3]-bounds[1];
                    var pW=b[2]-b[0];var pH=b[3]-b[1];
                    // With left attachment, x is the child's right edge minus the parent's left
                    // edge; with right attachment, it is the child's left edge minus the parent's
                    // right edge. Any other attachment passes the plain left offset to
                    // RecognitionOffset.
                    part["x"]=attachment=="left"?Lit(bounds[2]-b[0]):attachment=="right"?Lit(bounds[0]-b[2]):RecognitionOffset(dl,width,pW,widthExpression,"w");
                    part["y"]=attachment=="top"?Lit(bounds[1]-b[3]):attachment=="bottom"?Lit(bounds[3]-b[1]):RecognitionOffset(dt,height,pH,heightExpression,"h");
                }
                parts.Add(part);
            }
            result["parameters"]=parameters.ToArray();result["parts"]=parts.ToArray();
            var rules=Enumerable.ToDictionary(A(result["sourceRules"]).Select(O),Id);
            var curves=Enumerable.ToDictionary(A(recognition["curves"]).Select(O),Id);
            var curveReviews=A(review["curves"]).Select(O).ToArray();
            // Curve reviews must cover every source rule exactly once before any role is written.
            Need(curveReviews.Length==rules.Count && curveReviews.Select(Id).Distinct().Count()==rules.Count && curveReviews.All(item=>rules.ContainsKey(Id(item))),"recognition","role","请确认完整的加工用途列表。");
            foreach(var item in curveReviews){Need(new[]{"cut","crease","aux","unassigned"}.Contains(S(item,"role")),Id(item),"role","加工用途无效。");rules[Id(item)]["role"]=S(item,"role");}
            var keptIds=new HashSet<string>(kept.Select(Id));
            var owners=new Dictionary<string,Dictionary<string,object>>();
            foreach(var rule in rules.Values){
                // Only candidate faces that are still kept can own a curve.
                var touching=A(curves[Id(rule)]["candidates"]).Select(Convert.ToString).Where(keptIds.Contains).ToArray();
                // A curve with no kept candidate, or one flagged as needing a split, gets no owner
                // and no binding. If its role is aux, it is marked globalFixed instead.
                if(touching.Length==0 || B(curves[Id(rule)],"needsSplit",false)){if(S(rule,"role")=="aux")rule["globalFixed"]=true;continue;}
                // The owner is the kept face whose four bound values have the largest sum; ties
                // are broken by id order.
                string owner=touching.OrderByDescending(id=>A(candidates[id]["bounds"]).Select(Convert.ToDouble).Sum()).ThenBy(x=>x).First();
                rule["owner"]=owner;owners[Id(rule)]=parts.First(part=>S(part,"id")==owner);
            }
            var sourceEdges=SourceEdges(result);var processed=new HashSet<string>();
            foreach(var edge in sourceEdges.Where(e=>owners.ContainsKey(e.Id) && e.Curve)){
                if(processed.Contains(edge.Id))continue;
                var owner=kept.First(part=>Id(part)==S(rules[edge.Id],"owner"));
                // When the owner sets preserveCurves to false, its curves are not grouped and fall
                // through to the per-point bindings loop.
                if(!B(owner,"preserveCurves",true))continue;
                var group=new List<Edge>{edge};processed.Add(edge.Id);
                // The group grows while it is being iterated, so any unprocessed edge whose start
                // point is near the start point of any member joins it, one step at a time.
                // Joining edges can be straight or unowned.
                for(int i=0;i<group.Count;i++) foreach(var other in sourceEdges.Where(e=>!processed.Contains(e.Id) && e.Id!=group[i].Id && Near(e.A,group[i].A))){processed.Add(other.Id);group.Add(other);}
                var b=ExactBounds(group);var ob=A(owners[edge.Id]["sourceBounds"]).Select(Convert.ToDouble).ToArray();
                // Per axis, the group's centre is compared with the owner's centre using a 0.01
                // tolerance. For example, a group centre of 20 against an owner centre of 50 gives
                // "start".
                for(int axis=0;axis<2;axis++){var bc=(b[axis]+b[axis+2])/2;var oc=(ob[axis]+ob[axis+2])/2;
                    var mode=Math.Abs(bc-oc)<0.01?"center":bc<oc?"start":"end";
                    foreach(var geometry in group)rules[geometry.Id][axis==0?"modeX":"modeY"]=mode;}
                foreach(var geometry in group)rules[geometry.Id]["detailGroup"]=S(owner,"name")+" · 曲线组 "+edge.Id;
            }
            var bindings=new List<object>();var registered=new HashSet<string>();
            // Cut edges come first, then crease edges, then the rest in ordinal id order. Because
            // each node is bound only once, cut edges claim any nodes they share with other edges.
            foreach(var edge in sourceEdges.Where(e=>owners.ContainsKey(e.Id) && !processed.Contains(e.Id)).OrderByDescending(e=>S(rules[e.Id],"role")=="cut").ThenByDescending(e=>S(rules[e.Id],"role")=="crease").ThenBy(e=>e.Id,StringComparer.Ordinal)){
                var b=A(owners[edge.Id]["sourceBounds"]).Select(Convert.ToDouble).ToArray();var rule=rules[edge.Id];
                foreach(var first in new[]{true,false}){
                    // A node that is already registered is skipped, so a later edge sharing that
                    // node adds no binding for it.
                    var node=first?edge.NodeA:edge.NodeB;if(!registered.Add(node))continue;
                    var p=first?edge.A:edge.B;
                    for(int axis=0;axis<2;axis++){
                        var distance=(axis==0?p.X:p.Y)-b[axis];
                        // Grouped edges are excluded from this loop, so the test reduces to
                        // edge.Curve. Such curves always scale proportionally: a distance of 25 in
                        // an extent of 100 gives "w * 0.25".
                        var expression=edge.Curve && !processed.Contains(edge.Id)?(axis==0?"w":"h")+" * "+Lit(distance/(b[axis+2]-b[axis])):
                            RecognitionCoordinate(distance,b[axis+2]-b[axis],axis==0?"w":"h",S(rule,axis==0?"modeX":"modeY"));
                        bindings.Add(M("objectId",edge.Id,"point",first?"a":"b","axis",axis==0?"x":"y","formula",expression));
                    }
                }
            }
            // The reference-use flag defaults to true when the input template does not set it.
            result["recognitionUseReferences"]=B(template,"recognitionUseReferences",true);result["bindings"]=bindings.ToArray();
            result["recognitionReview"]=M("schema",1,"faces",faces,"curves",curveReviews,"referenceConnections",recognition["referenceConnections"],"referenceConnectionsConfirmed",B(review,"referenceConnectionsConfirmed",false),"note","已确认的识别建议；加工几何与试算仍由统一引擎验证。");
            // Each sample scales one base dimension by 1.1 and leaves the others alone, for
            // example L 100 becomes 110.
            result["samples"]=new[]{
                M("name","仅改变盒长 +10%","input",M("L",N(Enumerable.First(A(result["parameters"]).Select(O),item=>S(item,"id")=="L"),"value")*1.1)),
                M("name","仅改变盒宽 +10%","input",M("W",N(Enumerable.First(A(result["parameters"]).Select(O),item=>S(item,"id")=="W"),"value")*1.1)),
                M("name","仅改变盒高 +10%","input",M("H",N(Enumerable.First(A(result["parameters"]).Select(O),item=>S(item,"id")=="H"),"value")*1.1))};
            // The finished template is validated before it is returned.
            ValidateTemplate(result);return result;
        }
        public static bool IsImported(Dictionary<string,object> t){return S(t,"engine")=="source-curves";}
        /// <summary>
        /// Prints up to nine decimals in invariant culture and drops trailing zeros, so 2.0 gives
        /// "2" and 0.25 gives "0.25".
        /// </summary>
        private static string Lit(double value){return value.ToString("0.#########",CultureInfo.InvariantCulture);}
        public static Dictionary<string,object> NewImportedTemplate(Dictionary<string,object> master)
        {
            // Each analysed entity becomes a source rule with an empty owner, stretch modes on
            // both axes and zero offsets.
            var analysis=AnalyzeSelection(master);
            var template=NewTemplate();
            template["engine"]="source-curves";template["name"]="导入刀版参数母版";template["source"]=master;
            template["parameters"]=new[]{Param("L","基准盒长","length",100,null,.01,5000,true,"成品尺寸"),Param("W","基准盒宽","length",50,null,.01,5000,true,"成品尺寸"),
                Param("H","基准盒高","length",200,null,.01,5000,true,"成品尺寸"),Param("t","纸厚","length",.5,null,0,10,true,"材料")};
            // The basis starts unconfirmed, and ApplyImportedRecognition rejects a template until
            // its basis has been marked confirmed.
            template["basis"]=M("confirmed",false,"mode","outside");
            template["parts"]=new object[0];template["samples"]=new object[0];
            template["sourceRules"]=A(analysis["entities"]).Select(O).Select(e=>M("id",Id(e),"owner","","role",S(e,"role"),"modeX","stretch","modeY","stretch","offsetX","0","offsetY","0",
                "globalFixed",false,"intentionalOpen",false)).ToArray();
            return template;
        }
    }
}
