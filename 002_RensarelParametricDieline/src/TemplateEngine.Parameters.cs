/*
 * Evaluates template parameters and rule formulas for a parametric template, tracking length and
 * angle units alongside each value. Parameters checks the template's parameter definitions and any
 * generation-time overrides, then resolves every non-enum parameter through Get. Get caches each
 * result and evaluates formulas with Expression, passing itself as the name lookup so that
 * referenced parameters resolve recursively. A visiting set catches dependency cycles, and Values
 * collects the plain results read by Number, Choice and Eval. The Edge helpers build a reversed
 * copy of an edge or a proportional slice of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rensarel.ParametricDieline {
public static partial class TemplateEngine {
internal sealed partial class Edge { public Edge Reverse(){return new Edge(Id,Owner,B,A){C1=C2,C2=C1,Curve=Curve,Role=Role,Open=Open};} public Edge Slice(double lo,double hi,int index){return new Edge(Id+"/segment"+index,Owner,A+(B-A)*lo,A+(B-A)*hi){Role=Role,Open=Open};} }
/// <summary>
/// V is the magnitude, and L and G are the exponents of length and angle, so an area has L=2 and a
/// ratio has L=0. Literal marks a bare number, which takes on the units of whatever it is added to
/// or compared with.
/// </summary>
internal struct Quantity { public double V; public int L,G; public bool Literal; public Quantity(double v,int l=0,int g=0,bool literal=false){V=v;L=l;G=g;Literal=literal;} }
/// <summary>
/// Recursive-descent evaluator that computes the result while it parses. Sum handles + and -,
/// Product handles * and /, and Primary handles signs, parentheses, numbers, names and calls, so *
/// binds tighter than + and both associate to the left.
/// </summary>
internal sealed class Expression {
/// <summary>
/// pos is the read cursor into source, and count tallies Primary calls across the whole formula to
/// cap the total work.
/// </summary>
string source,owner; Func<string,Quantity> lookup; int pos,count;
/// <summary>
/// The length cap is checked at construction, before any parsing starts.
/// </summary>
public Expression(string text,string id,Func<string,Quantity> get){source=text;owner=id;lookup=get;TemplateEngine.Need(text.Length<=1000,id,"formula","公式最多 1000 字符。");}
/// <summary>
/// Take skips whitespace before matching, so whitespace is allowed between any two tokens.
/// </summary>
void Space(){while(pos<source.Length&&char.IsWhiteSpace(source[pos]))pos++;}bool Take(char c){Space();if(pos<source.Length&&source[pos]==c){pos++;return true;}return false;}Exception Error(string s){return new TemplateFault(owner,"formula",s+"（"+owner+"）");}
/// <summary>
/// A unitless literal adopts the other operand's units, so in L+2 the 2 counts as a length; after
/// that, both exponents must agree. The result stays literal only if both inputs were literal.
/// chooseMin takes precedence over chooseMax, and with neither set the two values are added.
/// </summary>
Quantity Compatible(Quantity a,Quantity b,bool chooseMax,bool chooseMin=false){if(a.Literal&&a.L==0&&a.G==0){a.L=b.L;a.G=b.G;}if(b.Literal&&b.L==0&&b.G==0){b.L=a.L;b.G=a.G;}if(a.L!=b.L||a.G!=b.G)throw Error("公式单位不匹配");return new Quantity(chooseMin?Math.Min(a.V,b.V):chooseMax?Math.Max(a.V,b.V):a.V+b.V,a.L,a.G,a.Literal&&b.Literal);}
/// <summary>
/// Recursion deeper than 40 levels or more than 500 primaries in total is rejected. A name followed
/// by ( is a call whose comma-separated arguments are full expressions, while a bare name goes to
/// lookup. Numbers are parsed in the invariant culture and become unitless literals.
/// </summary>
Quantity Primary(int depth){if(depth>40||++count>500)throw Error("公式过于复杂");Space();if(Take('+'))return Primary(depth+1);if(Take('-')){Quantity q=Primary(depth+1);q.V=-q.V;return q;}if(Take('(')){Quantity q=Sum(depth+1);if(!Take(')'))throw Error("公式缺少右括号");return q;}Match num=Regex.Match(source.Substring(pos),@"^(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?");if(num.Success){pos+=num.Length;double d;if(!double.TryParse(num.Value,NumberStyles.Float,CultureInfo.InvariantCulture,out d)||!TemplateEngine.Finite(d))throw Error("无效数字");return new Quantity(d,0,0,true);}Match id=Regex.Match(source.Substring(pos),@"^[A-Za-z_][A-Za-z_0-9]*");if(!id.Success)throw Error("公式包含无法识别的内容");pos+=id.Length;string name=id.Value;if(!Take('('))return lookup(name);List<Quantity> args=new List<Quantity>();if(!Take(')')){do args.Add(Sum(depth+1));while(Take(','));if(!Take(')'))throw Error("函数缺少右括号");}
 // clamp(x, lo, hi) computes max(x, lo) and then takes the min with hi; for example, clamp(5, 10,
 // 20) gives 10. sqrt halves the exponents, so sqrt(L*L) is a length. floor rejects any nonzero
 // exponent. An unknown name or a wrong argument count ends at the final error.
 if(name=="abs"&&args.Count==1){Quantity q=args[0];q.V=Math.Abs(q.V);return q;} if(name=="floor"&&args.Count==1){Quantity q=args[0];if(q.L!=0||q.G!=0)throw Error("floor 需要无单位数值，请先除以对应单位基准");q.V=Math.Floor(q.V);return q;} if(name=="sqrt"&&args.Count==1){Quantity q=args[0];if(q.V<0)throw Error("sqrt 不能对负数开平方");if(q.L%2!=0||q.G%2!=0)throw Error("sqrt 的单位指数必须为偶数");return new Quantity(Math.Sqrt(q.V),q.L/2,q.G/2,q.Literal);} if((name=="min"||name=="max")&&args.Count>=2){Quantity r=args[0];foreach(Quantity q in args.Skip(1))r=Compatible(r,q,name=="max",name=="min");return r;} if(name=="clamp"&&args.Count==3){if(args[1].V>args[2].V)throw Error("clamp 下限大于上限");return Compatible(Compatible(args[0],args[1],true),args[2],false,true);} throw Error("函数仅支持 min、max、abs、clamp、sqrt、floor；请检查函数名与参数数量");}
/// <summary>
/// Multiplying adds the exponents and dividing subtracts them, so L/W is a unitless ratio. A
/// divisor within 1e-12 of zero is rejected.
/// </summary>
Quantity Product(int d){Quantity a=Primary(d);while(true){bool div;if(Take('*'))div=false;else if(Take('/'))div=true;else return a;Quantity b=Primary(d);if(div&&Math.Abs(b.V)<1e-12)throw Error("公式除数为零");a=new Quantity(div?a.V/b.V:a.V*b.V,a.L+(div?-b.L:b.L),a.G+(div?-b.G:b.G),a.Literal&&b.Literal);}}
/// <summary>
/// Subtraction adds the negated right operand, so it goes through the same unit check in
/// Compatible.
/// </summary>
Quantity Sum(int d){Quantity a=Product(d);while(true){bool sub;if(Take('+'))sub=false;else if(Take('-'))sub=true;else return a;Quantity b=Product(d);if(sub)b.V=-b.V;a=Compatible(a,b,false);}}
/// <summary>
/// Any text left over after the top-level sum, such as an extra ), is rejected, and so is an
/// infinite or NaN result.
/// </summary>
public Quantity Run(){Quantity a=Sum(0);Space();if(pos!=source.Length)throw Error("公式尾部有无效内容");if(!TemplateEngine.Finite(a.V))throw Error("公式结果不是有限数值");return a;}
}
/// <summary>
/// Every non-enum parameter is resolved in the constructor, so later Number calls for defined ids
/// read from the cache.
/// </summary>
public sealed class Parameters{
 /// <summary>
 /// cache holds resolved quantities by id, and visiting holds the ids whose resolution is in
 /// progress. Values holds the plain result for each id: a string for enums, a bool for switches
 /// and a double for everything else.
 /// </summary>
 readonly Dictionary<string,Dictionary<string,object>> defs=new Dictionary<string,Dictionary<string,object>>(); readonly Dictionary<string,object> overrides; readonly Dictionary<string,object> materialDefaults; readonly Dictionary<string,Quantity> cache=new Dictionary<string,Quantity>(); readonly HashSet<string> visiting=new HashSet<string>(); public readonly Dictionary<string,object> Values=new Dictionary<string,object>();
 /// <summary>
 /// Checks run in order: each definition's id, name, type, mode and text lengths, then where
 /// defaultFormula may appear, then which overrides are allowed, then the values. An override is
 /// accepted only for an exposed fixed parameter, or for a non-exposed enum named structureMode.
 /// Enums are checked here against their options and never pass through Get.
 /// </summary>
 public Parameters(Dictionary<string,object> template,Dictionary<string,object> input){overrides=input??new Dictionary<string,object>();object[] ps=A(template["parameters"]);Need(ps.Length<=1000,"parameters","limit","参数最多 1000 个。");foreach(object item in ps){Dictionary<string,object>p=O(item);string id=Id(p);Need(Regex.IsMatch(id,@"^[A-Za-z_][A-Za-z0-9_]{0,39}$")&&!new[]{"min","max","abs","clamp","sqrt","x","y","w","h","bw","bh"}.Contains(id),id,"id","参数编号使用字母开头的字母、数字和下划线，且不能使用保留名称。");Need(!defs.ContainsKey(id),id,"duplicate","参数编号重复："+id);Need(S(p,"name","").Trim().Length>0&&S(p,"name","").Length<=80,id,"name","请填写参数名称（最多 80 字）。");Need(new[]{"length","angle","ratio","number","bool","enum"}.Contains(S(p,"type","")),id,"type","参数类型无效。");Need(new[]{"fixed","formula"}.Contains(S(p,"mode","fixed")),id,"mode","参数驱动方式无效。");Need(S(p,"description","").Length<=1200&&S(p,"group","").Length<=80,id,"text","参数说明或分组过长。");defs.Add(id,p);}foreach(Dictionary<string,object>p in defs.Values)if(p.ContainsKey("defaultFormula"))Need(S(p,"mode","fixed")=="fixed"&&new[]{"length","angle","ratio","number"}.Contains(S(p,"type","")) && S(p,"defaultFormula","").Length>0 && S(p,"defaultFormula","").Length<=1000,Id(p),"formula","联动默认值需要使用固定数值参数和有效公式。");materialDefaults=MaterialDefaults(template,overrides);foreach(string key in overrides.Keys)Need(defs.ContainsKey(key)&&(key=="structureMode"&&defs.ContainsKey(key)&&S(defs[key],"type","")=="enum"&&!B(defs[key],"exposed",false) || B(defs[key],"exposed",false)&&S(defs[key],"mode","fixed")=="fixed"),key,"override","此参数不允许在生成界面覆盖："+key);foreach(Dictionary<string,object>p in defs.Values){string id=Id(p);if(S(p,"type","")=="enum"){Need(S(p,"mode","fixed")=="fixed",id,"enum","选项参数使用固定选项。");string[]opts=A(p["options"]).Select(Convert.ToString).ToArray();string v=Convert.ToString(overrides.ContainsKey(id)?overrides[id]:p["value"]);Need(opts.Length>0&&opts.Length<=30&&opts.Distinct().Count()==opts.Length&&opts.Contains(v),id,"enum","参数选项无效："+S(p,"name",""));Values[id]=v;}else Get(id);}}
 /// <summary>
 /// Enums cannot appear in formulas. If an id is already in visiting, the formula chain has looped
 /// back to it; the finally clause removes the id even when evaluation fails. The length type sets
 /// L=1 and angle sets G=1, while ratio and number stay unitless.
 /// </summary>
 Quantity Get(string id){Quantity q;if(cache.TryGetValue(id,out q))return q;Need(defs.ContainsKey(id),id,"missing","引用了不存在的参数："+id);Dictionary<string,object>p=defs[id];Need(S(p,"type","")!="enum",id,"unit","选项参数不能参与数值公式："+id);Need(visiting.Add(id),id,"cycle","参数存在循环依赖："+id);try{string t=S(p,"type",""),m=S(p,"mode","fixed");int l=t=="length"?1:0,g=t=="angle"?1:0;
 // Parameters driven by L, W or H, either directly or through formulas, skip the min/max checks
 // but still need a positive step.
 if(t=="bool"){Need(m=="fixed",id,"bool","开关参数使用固定值。");object ov=overrides.ContainsKey(id)?overrides[id]:p["value"];Need(ov is bool,id,"bool","开关值必须为开或关。");q=new Quantity(Convert.ToBoolean(ov)?1:0,0,0,false);Values[id]=Convert.ToBoolean(ov);}else{bool dimension=IsDimension(id);bool driven=DimensionDriven(id,new HashSet<string>());Need(Finite(N(p,"step",0))&&N(p,"step",0)>0,id,"range","参数步长无效："+S(p,"name",""));bool hasMax=p.ContainsKey("max");if(!driven)Need(Finite(N(p,"min",0))&&(!hasMax||Finite(N(p,"max",0))&&N(p,"min",0)<=N(p,"max",0)),id,"range","参数范围无效："+S(p,"name",""));
 // A formula-mode parameter takes its formula. Otherwise the value comes from an override, then a
 // material default, then defaultFormula, then the template value, in that order. A formula result
 // must match the parameter's units unless it is a bare literal, and it is then given those units.
 // Dimensions must be positive, and the bounds allow a 1e-9 tolerance.
 bool useDefaultFormula=m=="fixed"&&p.ContainsKey("defaultFormula")&&!overrides.ContainsKey(id)&&!materialDefaults.ContainsKey(id);if(m=="formula"||useDefaultFormula){q=new Expression(S(p,useDefaultFormula?"defaultFormula":"formula",""),id,Get).Run();Need(q.Literal||(q.L==l&&q.G==g),id,"unit","公式结果单位与参数类型不匹配："+S(p,"name",""));q.L=l;q.G=g;q.Literal=false;}else{double d;Need(double.TryParse(Convert.ToString(overrides.ContainsKey(id)?overrides[id]:materialDefaults.ContainsKey(id)?materialDefaults[id]:p["value"],CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out d)&&Finite(d),id,"value","请输入有效数字："+S(p,"name",""));q=new Quantity(d,l,g,false);}if(dimension)Need(q.V>0,id,"value",S(p,"name","")+" 必须为有效正数。");if(!driven)Need(q.V>=N(p,"min",0)-1e-9&&(!hasMax||q.V<=N(p,"max",0)+1e-9),id,"range",S(p,"name","")+(hasMax?" 应在 "+N(p,"min",0)+"–"+N(p,"max",0)+" 范围内。":" 至少为 "+N(p,"min",0)+"。"));Values[id]=q.V;}cache.Add(id,q);return q;}finally{visiting.Remove(id);}}
 /// <summary>
 /// Only formula-mode parameters are followed, scanning every identifier token in their formula.
 /// The seen set stops repeat visits, and a token with no definition returns false.
 /// </summary>
 static bool IsDimension(string id){return id=="L"||id=="W"||id=="H";} bool DimensionDriven(string id,HashSet<string> seen){if(IsDimension(id))return true;Dictionary<string,object> p;if(!seen.Add(id)||!defs.TryGetValue(id,out p)||S(p,"mode","fixed")!="formula")return false;return Regex.Matches(S(p,"formula",""),@"[A-Za-z_][A-Za-z_0-9]*").Cast<Match>().Any(token=>DimensionDriven(token.Value,seen));}
 /// <summary>
 /// Names in locals take precedence over parameters and are read as lengths. The result must match
 /// the requested unit: length and angle each mean one exponent, and any other unit means unitless.
 /// </summary>
 public double Eval(string source,string id,string unit="length",Dictionary<string,object> locals=null){Quantity q=new Expression(source,id,key=>locals!=null&&locals.ContainsKey(key)?new Quantity(N(locals,key,0),1,0,false):Get(key)).Run();int l=unit=="length"?1:0,g=unit=="angle"?1:0;Need(q.Literal||(q.L==l&&q.G==g),id,"unit","规则的结果单位不匹配："+id);Need(Finite(q.V),id,"value","规则结果必须为有限数值："+id);return q.V;}
 /// <summary>
 /// Choice returns the stored value as a string, so it works for any resolved id, not only enums.
 /// </summary>
 public double Number(string id){return Get(id).V;} public string Choice(string id){Need(Values.ContainsKey(id),id,"missing","缺少结构参数："+id);return Convert.ToString(Values[id]);}
}
}
}
