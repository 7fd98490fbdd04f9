/*
 * Reads, checks and applies the optional material, rule-check and seam-layout sections of a
 * template held as nested string-keyed dictionaries, and builds a starter template.
 * ValidateMaterials checks profiles against the materialProfile enum parameter and the ranges of
 * the parameters they set. MaterialDefaults runs that check, then returns the chosen profile's
 * values; MaterialStructureMode picks a mode from the input, from "base", or from the profile. The
 * small helpers M, O, A, S, N, B, Id and Need do dictionary building, casting, reading with
 * fallbacks and throwing TemplateFault for every method here. NewTemplate defines no profiles or
 * modes, so the material methods take their early-return paths for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline
{
    public static partial class TemplateEngine
    {
        /// <summary>
        /// Gives an empty array when the key is absent; otherwise each entry is cast to a
        /// dictionary, and A accepts object[], any other Array, or an ArrayList.
        /// </summary>
        static Dictionary<string, object>[] MaterialProfiles(Dictionary<string, object> template)
        {
            return !template.ContainsKey("materialProfiles") ? new Dictionary<string, object>[0] : A(template["materialProfiles"]).Select(O).ToArray();
        }
        /// <summary>
        /// A materialProfile key in the input wins over the parameter's stored value.
        /// SingleOrDefault throws if two parameters or two profiles share the matched id, and gives
        /// null when no profile has the selected id. Templates with profiles must also carry
        /// "parameters".
        /// </summary>
        static Dictionary<string, object> MaterialProfile(Dictionary<string, object> template, Dictionary<string, object> input)
        {
            if (!template.ContainsKey("materialProfiles")) return null;
            var parameter = A(template["parameters"]).Select(O)
                .SingleOrDefault(definition => Id(definition) == "materialProfile");
            string selected = input != null && input.ContainsKey("materialProfile")
                ? S(input, "materialProfile") : S(parameter, "value");
            return MaterialProfiles(template).SingleOrDefault(candidate => Id(candidate) == selected);
        }
        /// <summary>
        /// Precedence is: no structureModes gives activeMode; an explicit input mode must be a key
        /// of structureModes or a fault is thrown; otherwise "base" or the profile's mode as below.
        /// A profile with a blank or missing structureMode, or no matching profile, falls back to
        /// activeMode.
        /// </summary>
        static string MaterialStructureMode(Dictionary<string, object> template, Dictionary<string, object> input)
        {
            if (!template.ContainsKey("structureModes")) return S(template, "activeMode");
            var modes = O(template["structureModes"]);
            if (input != null && input.ContainsKey("structureMode"))
            {
                var selected = S(input, "structureMode");
                Need(modes.ContainsKey(selected), "structureMode", "mode", "请选择有效的结构模式。");
                return selected;
            }
            // Unless defaultMaterialMode is true, an input that picks no material gets "base" when
            // it exists. For example, with modes {base, sleeve} and input {}, the result is "base"
            // even if the default profile names sleeve; input {materialProfile:"x"} uses x's mode.
            if (!B(template, "defaultMaterialMode") && (input == null || !input.ContainsKey("materialProfile")) &&
                modes.ContainsKey("base")) return "base";
            var profile = MaterialProfile(template, input);
            var requested = profile == null ? "" : S(profile, "structureMode");
            var activeMode = S(template, "activeMode");
            Need(requested == "" || modes.ContainsKey(requested), "materialProfile", "material", "材质方案引用了无效的结构模式。");
            return requested == "" ? activeMode : requested;
        }
        static void ValidateMaterials(Dictionary<string, object> template)
        {
            if (!template.ContainsKey("materialProfiles")) return;
            var profiles = MaterialProfiles(template);
            // ToDictionary throws ArgumentException if two parameters share an id under ordinal
            // comparison.
            var parameters = A(template["parameters"]).Select(O).ToDictionary(Id, StringComparer.Ordinal);
            Dictionary<string, object> selector;
            // A selector with no "mode" key counts as fixed.
            Need(parameters.TryGetValue("materialProfile", out selector) && S(selector, "type") == "enum" &&
                 S(selector, "mode", "fixed") == "fixed", "materialProfile", "material",
                "材质方案需要对应的材质选项参数。");
            Need(profiles.Length != 0 && profiles.Length <= 30 &&
                 profiles.Select(Id).Distinct().Count() == profiles.Length, "materialProfile", "material",
                "材质方案编号需唯一，数量为 1–30 项。");
            // Both sides are sorted the same way before comparing, so order does not matter but
            // counts do: options [a, a, b] against profiles a, b fail on length.
            Need(A(selector["options"]).Select(Convert.ToString).OrderBy(value => value)
                .SequenceEqual(profiles.Select(Id).OrderBy(value => value)),
                "materialProfile", "material", "材质选项需与盒型材质方案一致。");
            foreach (var profile in profiles)
            {
                // The name is trimmed only for the emptiness test; the 80-character limit applies
                // to the raw text. A missing revision reads as 0 and fails; 2 passes, 1.5 fails.
                Need(Id(profile).Length > 0 && S(profile, "name").Trim().Length > 0 && S(profile, "name").Length <= 80 &&
                     N(profile, "revision") >= 1 && N(profile, "revision") == Math.Floor(N(profile, "revision")),
                    "materialProfile", "material", "材质方案需填写编号、名称和正整数版本。");
                object values;
                // Faults from here on carry the profile's id, or the parameter key, rather than
                // "materialProfile".
                Need(profile.TryGetValue("values", out values) && values is Dictionary<string, object>,
                    Id(profile), "material", "材质方案需包含参数默认值。");
                if (template.ContainsKey("structureModes"))
                {
                    var structureMode = S(profile, "structureMode");
                    Need(structureMode == "" || O(template["structureModes"]).ContainsKey(structureMode),
                        Id(profile), "material", "材质方案引用了无效的结构模式。");
                }
                foreach (var item in O(values))
                {
                    Dictionary<string, object> definition;
                    // Profiles may not set L, W, H or either selector, and each key must name a
                    // declared parameter.
                    Need(!new[] { "L", "W", "H", "materialProfile", "structureMode" }.Contains(item.Key) &&
                         parameters.TryGetValue(item.Key, out definition), Id(profile), "material",
                        "材质方案引用了无效的材料或细节参数：" + item.Key);
                    definition = parameters[item.Key];
                    // Only fixed-mode numeric parameters can take material values; enums and
                    // formula parameters are rejected.
                    Need(S(definition, "mode", "fixed") == "fixed" &&
                         new[] { "length", "ratio", "number", "angle" }.Contains(S(definition, "type")),
                        item.Key, "material", "材质默认值需对应固定数值参数。");
                    double value;
                    // The value goes through an invariant string before parsing, so the number 0.8
                    // and the string "0.8" both pass. It must be finite and inside the parameter's
                    // [min, max]; a missing bound reads as 0.
                    Need(double.TryParse(
                            Convert.ToString(item.Value, CultureInfo.InvariantCulture),
                            NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                         Finite(value) && value >= N(definition, "min") && value <= N(definition, "max"),
                        item.Key, "material", "材质参数默认值需在参数的有效范围内。");
                }
            }
        }
        /// <summary>
        /// The whole material section is validated again on every call. With no profiles the result
        /// is an empty dictionary, not null; otherwise a selection matching no profile throws.
        /// </summary>
        static Dictionary<string, object> MaterialDefaults(Dictionary<string, object> template, Dictionary<string, object> input)
        {
            ValidateMaterials(template);
            if (!template.ContainsKey("materialProfiles")) return new Dictionary<string, object>();
            var profile = MaterialProfile(template, input);
            Need(profile != null, "materialProfile", "material", "请选择此盒型支持的材质。");
            return O(profile["values"]);
        }
        /// <summary>
        /// Lazy iterator that validates nothing. Each profile gets one sample per structure mode,
        /// e.g. 2 profiles and 3 modes give 6 samples named "profile / mode", or one sample per
        /// profile when no modes exist.
        /// </summary>
        static IEnumerable<Dictionary<string, object>> MaterialSamples(Dictionary<string, object> template)
        {
            foreach (var profile in MaterialProfiles(template))
            {
                if (template.ContainsKey("structureModes"))
                    foreach (var structureMode in O(template["structureModes"]).Keys)
                        yield return M("name", S(profile, "name") + " / " + structureMode,
                            "input", M("materialProfile", Id(profile), "structureMode", structureMode));
                else yield return M("name", S(profile, "name"), "input", M("materialProfile", Id(profile)));
            }
        }
        /// <summary>
        /// Arguments alternate key, value. An odd count throws IndexOutOfRangeException on the last
        /// key, a repeated key throws ArgumentException from Add, and a non-string key throws
        /// InvalidCastException.
        /// </summary>
        internal static Dictionary<string, object> M(params object[] pairs)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) d.Add((string)pairs[i], pairs[i + 1]);
            return d;
        }
        /// <summary>
        /// Plain cast: any non-dictionary object throws InvalidCastException.
        /// </summary>
        internal static Dictionary<string, object> O(object x) { return (Dictionary<string, object>)x; }
        /// <summary>
        /// object[] is returned as is, other arrays are boxed element by element, and anything else
        /// must be an ArrayList or the cast throws.
        /// </summary>
        internal static object[] A(object x)
        {
            if (x is object[]) return (object[])x;
            if (x is Array) return ((Array)x).Cast<object>().ToArray();
            return ((ArrayList)x).ToArray();
        }
        /// <summary>
        /// The fallback applies only to an absent key; a present null value converts to an empty
        /// string.
        /// </summary>
        internal static string S(Dictionary<string, object> d, string key, string fallback = "")
        {
            return d.ContainsKey(key) ? Convert.ToString(d[key], CultureInfo.InvariantCulture) : fallback;
        }
        /// <summary>
        /// Strings are parsed with invariant culture, so "0.5" gives 0.5 whatever the machine
        /// locale; a present null gives 0.
        /// </summary>
        internal static double N(Dictionary<string, object> d, string key, double fallback = 0)
        {
            return d.ContainsKey(key) ? Convert.ToDouble(d[key], CultureInfo.InvariantCulture) : fallback;
        }
        /// <summary>
        /// Accepts a bool or the text "true"/"false"; other strings throw FormatException.
        /// </summary>
        internal static bool B(Dictionary<string, object> d, string key, bool fallback = false)
        {
            return d.ContainsKey(key) ? Convert.ToBoolean(d[key]) : fallback;
        }
        internal static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        /// <summary>
        /// Single assertion point: id names the offending object, code is the fault category,
        /// message is shown to users.
        /// </summary>
        internal static void Need(bool ok, string id, string code, string message)
        {
            if (!ok) throw new TemplateFault(id, code, message);
        }
        /// <summary>
        /// A dictionary without "id" gives "", which the validators treat as invalid where they
        /// require ids.
        /// </summary>
        internal static string Id(Dictionary<string, object> d) { return S(d, "id"); }
        /// <summary>
        /// A null formula makes a fixed parameter; otherwise mode is "formula" with that text. Step
        /// is always 0.1, and options start empty.
        /// </summary>
        static Dictionary<string, object> Param(string id, string name, string type, object value,
            string formula, double min, double max, bool exposed, string group)
        {
            return M("id", id, "name", name, "type", type, "value", value,
                "mode", formula == null ? "fixed" : "formula", "formula", formula ?? "",
                "min", min, "max", max, "step", 0.1, "group", group, "description", "",
                "exposed", exposed, "options", new object[0]);
        }

        /// <summary>
        /// Group is chosen from kind and id: glue parts get the glue group, ids starting with "top"
        /// the top group, all else the bottom group. Dust and glue parts get the bevel expression
        /// "bevel", others "0".
        /// </summary>
        static Dictionary<string, object> Part(string id, string name, string kind,
            string parent, string edge, string width, string height, string radius = "0")
        {
            return M("id", id, "name", name,
                "group", kind == "glue" ? "粘口" : (id.StartsWith("top") ? "上盖组" : "下盖组"),
                "kind", kind, "parent", parent, "edge", edge, "align", "center", "offset", "0",
                "width", width, "height", height, "radius", radius,
                "bevel", kind == "dust" || kind == "glue" ? "bevel" : "0");
        }
        /// <summary>
        /// ValidateCondition runs on every check before the count, uniqueness and field rules.
        /// Missing unit and severity default to length and error; missing min and max both read as
        /// 0, which passes.
        /// </summary>
        static void ValidateRuleChecks(Dictionary<string, object> t)
        {
            if (!t.ContainsKey("ruleChecks")) return;
            var checks = A(t["ruleChecks"]).Select(O).ToArray();
            foreach (var check in checks) ValidateCondition(check, t);
            Need(checks.Length <= 100 && checks.Select(Id).Distinct().Count() == checks.Length,
                "ruleChecks", "schema", "结构校验最多 100 项，编号须唯一。");
            foreach (var check in checks)
                Need(Id(check).Length > 0 && S(check, "objectId").Length > 0 && S(check, "formula").Length > 0 &&
                     Finite(N(check, "min")) && Finite(N(check, "max")) && N(check, "min") <= N(check, "max") &&
                     new[] { "length", "ratio", "angle", "number" }.Contains(S(check, "unit", "length")) &&
                     new[] { "error", "warning" }.Contains(S(check, "severity", "error")) &&
                     S(check, "message").Length > 0 && S(check, "message").Length <= 1200,
                    Id(check), "schema", "结构校验的公式、范围或提示无效。");
        }
        /// <summary>
        /// On the first failing error check, strict mode throws a "fit" fault at once; otherwise
        /// every failure, warnings included, becomes a diagnostic and evaluation continues.
        /// </summary>
        static void ApplyRuleChecks(Dictionary<string, object> t, Parameters p, bool strict, List<object> diagnostics)
        {
            if (!t.ContainsKey("ruleChecks")) return;
            foreach (var check in A(t["ruleChecks"]).Select(O))
            {
                if (!ConditionEnabled(check, p)) continue;
                var value = p.Eval(S(check, "formula"), S(check, "objectId"), S(check, "unit", "length"), null);
                // A tolerance of 1e-9 widens both bounds, so 9.9999999995 passes min 10. The
                // negated form makes a NaN result count as out of range.
                if (!(value >= N(check, "min") - 0.000000001) || !(value <= N(check, "max") + 0.000000001))
                {
                    var severity = S(check, "severity", "error");
                    var objectId = S(check, "objectId");
                    var message = S(check, "message");
                    if (strict && severity == "error") throw new TemplateFault(objectId, "fit", message);
                    diagnostics.Add(M("severity", severity, "objectId", objectId, "code", "fit",
                        "checkId", Id(check), "value", value, "message", message));
                }
            }
        }

        /// <summary>
        /// Requires structureModes whenever seamLayout exists, since it is read without a check.
        /// </summary>
        static void ValidateSeamLayout(Dictionary<string, object> template)
        {
            if (!template.ContainsKey("seamLayout")) return;
            var layout = O(template["seamLayout"]);
            Need(!layout.ContainsKey("preserveSideDirection") || layout["preserveSideDirection"] is bool,
                "seamLayout", "direction", "侧翼方向设置必须为开关值。");
            var modes = O(template["structureModes"]);
            Need(A(layout["modes"]).Length != 0 &&
                 A(layout["modes"]).Select(Convert.ToString).All(modes.ContainsKey),
                "seamLayout", "mode", "接缝换位需要引用已有结构模式。");
            foreach (var mode in A(layout["modes"]).Select(Convert.ToString))
            {
                var parts = A(O(modes[mode])["parts"]).Select(O).Select(Id).ToArray();
                // A missing role key reads as "", so two missing roles collide and fail the
                // distinct count of 4.
                Need(new[] { "side", "glue", "leading", "trailing" }.Select(key => S(layout, key)).Distinct().Count() == 4 &&
                     new[] { "side", "glue", "leading", "trailing" }.All(key => parts.Contains(S(layout, key))),
                    "seamLayout", "parts", "接缝换位需要侧面、粘口及两端大面。");
            }
            // The side parameter is optional, but if named it must be an enum whose options
            // include "right".
            if (layout.ContainsKey("sideParameter"))
                Need(A(template["parameters"]).Select(O).Any(parameter => Id(parameter) == S(layout, "sideParameter") &&
                     S(parameter, "type") == "enum" && A(parameter["options"]).Select(Convert.ToString).Contains("right")),
                    "seamLayout", "parameter", "接缝换位需要左右粘口选项。");
        }

        public static Dictionary<string, object> NewTemplate()
        {
            var p = new List<object>
            {
                Param("L","成品外长","length",100,null,15,800,true,"基本尺寸"),
                Param("W","成品外宽","length",50,null,15,800,true,"基本尺寸"),
                Param("H","成品外高","length",200,null,15,800,true,"基本尺寸"),
                Param("t","纸厚","length",0.5,null,0.1,3,true,"材料"),
                Param("lossL","长向合计补偿","length",0.5,"t",0,20,false,"材料"),
                Param("lossW","宽向合计补偿","length",0.5,"t",0,20,false,"材料"),
                Param("lossH","高向合计补偿","length",0.5,"t",0,20,false,"材料"),
                Param("seam","接缝让位","length",0.5,"t",0,20,false,"材料"),
                Param("Lc","长压线","length",99.5,"L-lossL",1,1100,false,"计算结果"),
                Param("Wc","宽压线","length",49.5,"W-lossW",1,1100,false,"计算结果"),
                Param("Hc","高压线","length",199.5,"H-lossH",1,1100,false,"计算结果"),
                Param("glue","粘口宽","length",15,null,1,150,true,"结构"),
                Param("fitGap","盖片间隙","length",0.3,null,0,10,true,"结构"),
                Param("tuck","插舌深","length",15,null,1,150,true,"细节"),
                Param("inset","插舌两侧内缩","length",0.3,null,0,20,false,"细节"),
                Param("radius","舌尖圆角","length",3,null,0,30,true,"细节"),
                Param("dustRatio","防尘翼比例","ratio",0.5,null,0.01,1,false,"结构"),
                Param("dustGap","两翼预留间隙","length",1,null,0,20,false,"结构"),
                Param("bevel","斜口尺寸","length",2,null,0,20,false,"细节"),
                Param("orientation","上下盖关系","enum","reverse",null,0,0,true,"结构"),
                Param("glueSide","粘口位置","enum","right",null,0,0,true,"结构"),
                Param("dustPolicy","防尘翼空间不足","enum","reject",null,0,0,false,"结构")
            };
            // Indices 19–21 are orientation, glueSide and dustPolicy in list order; reordering the
            // list above would attach these options to the wrong parameters.
            O(p[19])["options"] = new[] { "reverse", "straight" };
            O(p[20])["options"] = new[] { "right", "left" };
            O(p[21])["options"] = new[] { "reject", "cap" };
            // Appended after the index-based option assignments so those indices stay valid.
            p.Add(Param("dustInset","防尘翼两侧让位","length",0.3,null,0,10,false,"结构"));

            var parts = new List<object>();
            // Body panels run sideA, front, sideB, back; only sideA is narrowed by seam, and all
            // take Hc as height.
            foreach (var sideName in new[]{ new[]{"sideA","侧面 A","Wc-seam"}, new[]{"front","正面","Lc"},
                     new[]{"sideB","侧面 B","Wc"}, new[]{"back","背面","Lc"} })
                parts.Add(M("id", sideName[0], "name", sideName[1], "group", "盒身", "kind", "body",
                    "width", sideName[2], "height", "Hc", "parent", "", "edge", "top", "align", "start",
                    "offset", "0", "radius", "0", "bevel", "0"));
            // Lids hang from the top of front and the bottom of back, and each tuck hangs from its
            // lid.
            parts.Add(Part("topLid","上盖片","lid","front","top","w","Wc-fitGap"));
            parts.Add(Part("topTuck","上插舌","tuck","topLid","top","w-2*inset","tuck","radius"));
            parts.Add(Part("bottomLid","下盖片","lid","back","bottom","w","Wc-fitGap"));
            parts.Add(Part("bottomTuck","下插舌","tuck","bottomLid","top","w-2*inset","tuck","radius"));
            // Adds four dust flaps, top and bottom on sideA and sideB, each Wc*dustRatio high.
            foreach (var edge in new[] { "top", "bottom" })
            {
                parts.Add(Part(edge+"DustsideA", (edge=="top"?"上":"下")+"侧 A 防尘翼", "dust", "sideA", edge, "w-2*dustInset", "Wc*dustRatio"));
                parts.Add(Part(edge+"DustsideB", (edge=="top"?"上":"下")+"侧 B 防尘翼", "dust", "sideB", edge, "w-2*dustInset", "Wc*dustRatio"));
            }
            // The glue tab sits on the right edge of back.
            parts.Add(Part("glueTab","粘口","glue","back","right","h","glue"));

            // Stored values match their formulas at defaults, e.g. Lc 99.5 = L 100 − lossL 0.5.
            // The first sample has empty input and so uses every default.
            return M("format","rensarel.parametric-template","schema",1,"id","","revision",0,
                "name","双插盒参数母版","state","draft",
                "parameters",p.ToArray(),"parts",parts.ToArray(),"features",new object[0],"bindings",new object[0],
                "material", M("name","待填写材料","grain","unknown","status","trial","note",""),
                "samples",new object[]{
                    M("name","基准","input",new Dictionary<string,object>()),
                    M("name","加长","input",M("L",120)),
                    M("name","加宽","input",M("W",60)),
                    M("name","加高","input",M("H",220)),
                    M("name","小尺寸","input",M("L",40,"W",20,"H",30)),
                    M("name","大尺寸","input",M("L",160,"W",80,"H",300))
                });
        }
    }
}
