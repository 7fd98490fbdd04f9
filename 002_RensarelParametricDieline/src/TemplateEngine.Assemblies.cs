/*
 * Builds a pair of matching dielines from two templates: a lid with a base, a carton with an inner
 * insert, or a drawer sleeve with an inner box. Each path takes outer L/W/H, subtracts board
 * thickness times layer counts, end and closure allowances and fit clearances to get the inner
 * part's size, then runs GenerateTemplate on both parts. Both results share one boxAssembly record
 * and a pairRole label. The second part is placed to the right of the first and top-aligned.
 * Failed Need checks surface as TemplateFault, which PreviewBoxAssembly turns into one error
 * diagnostic; condition checks and extension drafting sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline {
    public static partial class TemplateEngine {
        /// <summary>
        /// Dispatch depends only on marker keys in lidTemplate, and cartonInsert wins over
        /// drawerSleeve. For a lid pair with L=200, W=150, H=80, t=1 for both parts and one layer
        /// each, the lid input becomes 198×148×79 and the base height becomes 78. If the generated
        /// lid reports length 200 and has no spines, the cavity is 198 and the base L is 198−1−2 =
        /// 195.
        /// </summary>
        public static Dictionary<string,object> GenerateBoxAssembly(Dictionary<string,object> lidTemplate, Dictionary<string,object> baseTemplate, Dictionary<string,object> outer, Dictionary<string,object> lidInput, Dictionary<string,object> baseInput, Dictionary<string,object> options) {
            if (SupportsCartonInsert(lidTemplate)) return GenerateCartonInsert(lidTemplate, baseTemplate, outer, lidInput, baseInput, options);
            if (SupportsDrawerSleeve(lidTemplate)) return GenerateDrawerAssembly(lidTemplate, baseTemplate, outer, lidInput, baseInput, options);
            Need(SupportsBoxAssembly(lidTemplate) && SupportsBoxAssembly(baseTemplate), "assembly", "structure", "请选择支持盖底组合的盒型。");
            outer = outer ?? new Dictionary<string,object>(); options = options ?? new Dictionary<string,object>();
            // Works on copies, so the caller's input dictionaries are not changed when L/W/H are
            // written below.
            lidInput = new Dictionary<string,object>(lidInput ?? new Dictionary<string,object>()); baseInput = new Dictionary<string,object>(baseInput ?? new Dictionary<string,object>());
            Parameters lidSource = new Parameters(lidTemplate,lidInput), baseSource = new Parameters(baseTemplate,baseInput);
            // Values in outer take priority; when a value is absent, the lid template's own
            // resolved L/W/H is used.
            double L = AssemblyNumber(outer,"L",lidSource.Number("L"),false), W=AssemblyNumber(outer,"W",lidSource.Number("W"),false), H=AssemblyNumber(outer,"H",lidSource.Number("H"),false);
            double lidT=lidSource.Number("t"), baseT=baseSource.Number("t");
            Need(Finite(lidT)&&lidT>0&&Finite(baseT)&&baseT>0,"t","fit","上盖和底盒纸厚必须为有效正数。");
            // lidDepth defaults to the full outer height, so by default the lid covers the whole
            // box.
            double clearance=AssemblyNumber(options,"clearance",.5,true), spacing=AssemblyNumber(options,"spacing",30,false), lidDepth=AssemblyNumber(options,"lidDepth",H,false);
            Need(lidDepth<=H,"lidDepth","lidHeight","上盖外高不能超过整盒外高。");
            double lidOuter=AssemblyNumber(options,"lidOuterLayers",1,false), lidInner=AssemblyNumber(options,"lidInnerLayers",1,false), baseOuter=AssemblyNumber(options,"baseOuterLayers",1,false);
            // The lid is sized as an inside dimension: the outer size minus its wall thickness on
            // both sides for each outer layer, and the depth minus one thickness for the top
            // panel.
            lidInput["L"]=L-2*lidOuter*lidT; lidInput["W"]=W-2*lidOuter*lidT; lidInput["H"]=lidDepth-lidT;
            Need(N(lidInput,"L",0)>0&&N(lidInput,"W",0)>0&&N(lidInput,"H",0)>0,"assembly","fit","整盒尺寸不足以容纳上盖纸厚，请核对外尺寸和材质。");
            Dictionary<string,object> lid=GenerateTemplate(lidTemplate,lidInput); Dictionary<string,object> lidDims=O(lid["dimensions"]), lidRes=O(lid["resolved"]);
            // Spine widths come from the lid's resolved values, defaulting to 0, and are doubled
            // because a spine sits on each side.
            double lengthSpine=AssemblyNumber(lidRes,"LongSpine",0,true), shortSpine=AssemblyNumber(lidRes,"ShortSpine",0,true), lengthDeduction=2*lengthSpine, widthDeduction=2*shortSpine;
            // The cavity is measured from the dimensions the generated lid reports, not from
            // lidInput, so any geometry the template adds is respected.
            double cavityL=N(lidDims,"length",0)-lengthDeduction-2*lidInner*lidT;
            double cavityW=N(lidDims,"width",0)-widthDeduction-2*lidInner*lidT;
            // The base's outside must fit inside the cavity, with the clearance and the base's
            // outer wall thickness taken off each side.
            baseInput["L"]=cavityL-2*clearance-2*baseOuter*baseT;
            baseInput["W"]=cavityW-2*clearance-2*baseOuter*baseT;
            // The base height is the overall height minus the lid's top panel and the base's
            // bottom panel.
            baseInput["H"]=H-lidT-baseT;
            Need(N(baseInput,"L",0)>0&&N(baseInput,"W",0)>0&&N(baseInput,"H",0)>0,"assembly","fit","扣除上盖背脊、纸厚及配合间隙后，底盒尺寸不足，请调整外尺寸或结构参数。");
            Dictionary<string,object> bas=GenerateTemplate(baseTemplate,baseInput);
            Dictionary<string,object> used=M("lidDepth",lidDepth,"clearance",clearance,"spacing",spacing,"lidOuterLayers",lidOuter,"lidInnerLayers",lidInner,"baseOuterLayers",baseOuter,"lidThickness",lidT,"baseThickness",baseT,"cavityLength",cavityL,"cavityWidth",cavityW,"lengthSpineDeduction",lengthDeduction,"widthSpineDeduction",widthDeduction);
            // The assembly record stores the derived inputs and a shallow copy of the options,
            // next to both templates.
            Dictionary<string,object> assembly=M("version",2,"outer",M("L",L,"W",W,"H",H),"lidTemplate",lidTemplate,"baseTemplate",baseTemplate,"lidInput",lidInput,"baseInput",baseInput,"options",new Dictionary<string,object>(options));
            // Both parts point to the same assembly dictionary instance; the role label is chosen
            // by reference identity with the lid.
            foreach (Dictionary<string,object> part in new[]{lid,bas}) { part["pairRole"]=ReferenceEquals(part,lid)?"上盖":"底盒"; part["boxAssembly"]=assembly; }
            // Bounds are read as minX, minY, maxX, maxY.
            double[] baseBounds=A(bas["bounds"]).Select(Convert.ToDouble).ToArray(), lidBounds=A(lid["bounds"]).Select(Convert.ToDouble).ToArray();
            // Example: base bounds [0,0,400,300], lid bounds [0,0,380,280] and spacing 30 give
            // offsetX 430 and offsetY 0, so the combined bounds are [0,0,810,300].
            double offsetX=baseBounds[2]+spacing-lidBounds[0], offsetY=baseBounds[1]-lidBounds[1];
            return M("base",bas,"lid",lid,"outer",assembly["outer"],"options",used,"offsetX",offsetX,"offsetY",offsetY,"bounds",new double[]{baseBounds[0],baseBounds[1],lidBounds[2]+offsetX,Math.Max(baseBounds[3],lidBounds[3]+offsetY)});
        }
        public static Dictionary<string,object> PreviewBoxAssembly(Dictionary<string,object> lidTemplate, Dictionary<string,object> baseTemplate, Dictionary<string,object> outer, Dictionary<string,object> lidInput, Dictionary<string,object> baseInput, Dictionary<string,object> options) {
            // Only TemplateFault is caught; any other exception passes through to the caller.
            try { return M("ok",true,"pair",GenerateBoxAssembly(lidTemplate,baseTemplate,outer,lidInput,baseInput,options)); }
            catch (TemplateFault e) { return M("ok",false,"diagnostics",new[]{M("severity","error","objectId",e.ObjectId,"code",e.Code,"message",e.Message)}); }
        }

        /// <summary>
        /// The presence of the key alone selects the carton-insert path; its value is read later as
        /// the allowance rule.
        /// </summary>
        public static bool SupportsCartonInsert(Dictionary<string,object> template) { return template.ContainsKey("cartonInsert"); }
        public static bool IsInnerInsert(Dictionary<string,object> template) { return template.ContainsKey("innerInsert"); }

        /// <summary>
        /// The carton fills the lid slot of the result and the insert fills the base slot.
        /// </summary>
        static Dictionary<string,object> GenerateCartonInsert(Dictionary<string,object> cartonTemplate, Dictionary<string,object> insertTemplate, Dictionary<string,object> outer, Dictionary<string,object> cartonInput, Dictionary<string,object> insertInput, Dictionary<string,object> options) {
            Need(IsInnerInsert(insertTemplate),"assembly","structure","请选择内托刀模。");
            outer=outer??new Dictionary<string,object>(); options=options??new Dictionary<string,object>();
            cartonInput=new Dictionary<string,object>(cartonInput??new Dictionary<string,object>()); insertInput=new Dictionary<string,object>(insertInput??new Dictionary<string,object>());
            // A snapshot taken before any derived values are written; the assembly record stores
            // this snapshot as baseInput, so it keeps what was requested.
            Dictionary<string,object> requestedInsertInput=new Dictionary<string,object>(insertInput);
            Parameters cartonSource=new Parameters(cartonTemplate,cartonInput);
            // Outer values override the carton's L/W/H, with the carton template's own values as
            // the fallback.
            foreach(string axis in new[]{"L","W","H"}) cartonInput[axis]=AssemblyNumber(outer,axis,cartonSource.Number(axis),false);
            Dictionary<string,object> carton=GenerateTemplate(cartonTemplate,cartonInput);
            // cartonParameters is rebuilt after the axes are set, so expressions see the final
            // carton size. insertParameters sees only the requested insert input, so its
            // Number("H") is the requested or template value.
            Parameters cartonParameters=new Parameters(cartonTemplate,cartonInput), insertParameters=new Parameters(insertTemplate,insertInput);
            Dictionary<string,object> rule=O(cartonTemplate["cartonInsert"]), innerInsert=O(insertTemplate["innerInsert"]);
            double cartonT=cartonParameters.Number("t"), insertT=insertParameters.Number("t");
            Need(cartonT>0&&insertT>0,"t","fit","外盒与内托纸厚必须为正数。");
            // Each allowance is an expression in the carton rule, evaluated against the carton
            // parameters; a same-named option overrides it.
            Func<string,double> allowanceOf=key=>AssemblyNumber(options,key,cartonParameters.Eval(S(rule,key,""),key,"length"),true);
            double lengthAllowance=allowanceOf("lengthAllowance"),widthAllowance=allowanceOf("widthAllowance"),topAllowance=allowanceOf("topAllowance"),bottomAllowance=allowanceOf("bottomAllowance");
            double clearance=AssemblyNumber(options,"clearance",N(rule,"clearance",.5),true), heightClearance=AssemblyNumber(options,"heightClearance",.5,true), spacing=AssemblyNumber(options,"spacing",30,false);
            // Length and width lose their allowance once, not once per side; height loses both the
            // top and the bottom allowance.
            double cavityL=N(cartonInput,"L",0)-lengthAllowance,cavityW=N(cartonInput,"W",0)-widthAllowance,cavityH=N(cartonInput,"H",0)-topAllowance-bottomAllowance;
            bool hasHeightDeduction=innerInsert.ContainsKey("heightDeduction");
            bool outsideBasis=S(innerInsert,"dimensionMode","")=="outside";
            // In outside mode the insert's L/W already describe its outer size, so no wall
            // thickness is taken off; otherwise two insert thicknesses are.
            double wallAllowance=outsideBasis?0:2*insertT;
            // Example without heightDeduction: carton H 100, top 10, bottom 5, heightClearance .5,
            // insert t 1 gives cavityH 85 and availableH 83.5. With heightDeduction the value is
            // subtracted directly from carton H.
            double availableH=hasHeightDeduction?N(cartonInput,"H",0)-AssemblyNumber(innerInsert,"heightDeduction",3,true):cavityH-heightClearance-insertT;
            Need(availableH>0,"insertHeight","fit","外盒扣除封口占位后，没有足够的内托高度。");
            insertInput["L"]=cavityL-2*clearance-wallAllowance; insertInput["W"]=cavityW-2*clearance-wallAllowance;
            // An explicit insertHeight option wins. Otherwise, with heightDeduction the full
            // available height is used; without it, the smaller of the insert's own H and the
            // available height.
            insertInput["H"]=AssemblyNumber(options,"insertHeight",hasHeightDeduction?availableH:Math.Min(insertParameters.Number("H"),availableH),false);
            Need(N(insertInput,"L",0)>0&&N(insertInput,"W",0)>0,"assembly","fit","内托长宽超出外盒可用空间，请调整整盒尺寸、纸厚或配合间隙。");
            // The small tolerance lets a height equal to availableH pass despite floating-point
            // rounding.
            Need(N(insertInput,"H",0)<=availableH+.000001,"insertHeight","insertHeight","内托总高度超过外盒可用高度，请减小总高度或调整整盒高度和顶部余量。");
            Dictionary<string,object>[] insertDefinitions=A(insertTemplate["parameters"]).Select(O).ToArray();
            // The locator diameter is derived only when the caller did not set it. The
            // max-diameter expression is evaluated with the current insertInput, so it sees the
            // derived L/W/H.
            if(insertTemplate.ContainsKey("locatorHole")) {
                Dictionary<string,object> locator=O(insertTemplate["locatorHole"]);string parameter=S(locator,"input","");
                if(!insertInput.ContainsKey(parameter)) {
                    Parameters insertRuleParameters=new Parameters(insertTemplate,insertInput);
                    double maxDiameter=insertRuleParameters.Eval(S(locator,"maxDiameter",""),parameter,"length");double allowance=N(locator,"diameterAllowance",0);
                    insertInput[parameter]=Math.Min(insertParameters.Number(parameter),maxDiameter-allowance);
                }
            } else if(insertDefinitions.Any(definition=>Id(definition)=="holeDiameter") && !insertInput.ContainsKey("holeDiameter")) {
                // Without a locator rule, the hole diameter is capped at the smaller of the
                // insert's L and W minus 4.
                insertInput["holeDiameter"]=Math.Min(insertParameters.Number("holeDiameter"),Math.Min(N(insertInput,"L",0),N(insertInput,"W",0))-4);
            }
            bool accountForTopDrop=insertDefinitions.Any(definition=>Id(definition)=="topDrop");
            bool directPadding=S(innerInsert,"paddingMode","")=="direct";
            // Padding is only allowed for inserts with a topDrop parameter. In direct mode topDrop
            // equals the padding and must be below H; otherwise topDrop = H − padding and the
            // padding may equal H. With H 40 and padding 10, topDrop is 10 in direct mode and 30
            // otherwise. Without the option, topDrop defaults to the smaller of the template value
            // and H/2.
            if(options.ContainsKey("paddingHeight")) {
                Need(accountForTopDrop,"paddingHeight","structure","当前内托只有总高度，请选择撑高式内托设置垫高。");
                double padding=AssemblyNumber(options,"paddingHeight",0,false);
                Need(directPadding?padding<N(insertInput,"H",0):padding<=N(insertInput,"H",0),"paddingHeight",directPadding?"paddingHeightStrict":"paddingHeight",directPadding?"垫高高度应大于 0 且小于内托总高度。":"垫高高度应大于 0，且不超过内托总高度。");
                insertInput["topDrop"]=directPadding?padding:N(insertInput,"H",0)-padding;
            } else if(accountForTopDrop && !insertInput.ContainsKey("topDrop")) insertInput["topDrop"]=Math.Min(insertParameters.Number("topDrop"),N(insertInput,"H",0)/2);
            Dictionary<string,object> insert=GenerateTemplate(insertTemplate,insertInput);
            Dictionary<string,object> used=M("clearance",clearance,"heightClearance",heightClearance,"lengthAllowance",lengthAllowance,"widthAllowance",widthAllowance,"topAllowance",topAllowance,"bottomAllowance",bottomAllowance,"cavityLength",cavityL,"cavityWidth",cavityW,"cavityHeight",cavityH,"availableHeight",availableH,"insertHeight",N(insertInput,"H",0),"cartonThickness",cartonT,"insertThickness",insertT,"spacing",spacing,"insertDimensionMode",outsideBasis?"outside":"panel","insertWallAllowance",wallAllowance);
            // The reported padding is recalculated from the final topDrop, so it also appears when
            // topDrop came from a default.
            if(accountForTopDrop) used["paddingHeight"]=directPadding?N(insertInput,"topDrop",0):N(insertInput,"H",0)-N(insertInput,"topDrop",0);
            if(hasHeightDeduction) used["heightDeduction"]=N(innerInsert,"heightDeduction",0);
            // The carton fills the lid fields, and the insert's requested input, not the derived
            // one, is stored as baseInput.
            Dictionary<string,object> assembly=M("version",2,"kind","cartonInsert","outer",M("L",N(cartonInput,"L",0),"W",N(cartonInput,"W",0),"H",N(cartonInput,"H",0)),"lidTemplate",cartonTemplate,"baseTemplate",insertTemplate,"lidInput",cartonInput,"baseInput",requestedInsertInput,"options",new Dictionary<string,object>(options));
            foreach(Dictionary<string,object> part in new[]{carton,insert}){part["pairRole"]=ReferenceEquals(part,carton)?"外盒":"内托";part["boxAssembly"]=assembly;}
            double[] insertBounds=A(insert["bounds"]).Select(Convert.ToDouble).ToArray(), cartonBounds=A(carton["bounds"]).Select(Convert.ToDouble).ToArray();
            // The insert stays in place and the carton is laid out to its right, top edges
            // aligned.
            double offsetX=insertBounds[2]+spacing-cartonBounds[0], offsetY=insertBounds[1]-cartonBounds[1];
            return M("kind","cartonInsert","base",insert,"lid",carton,"outer",assembly["outer"],"options",used,"offsetX",offsetX,"offsetY",offsetY,"bounds",new double[]{insertBounds[0],insertBounds[1],cartonBounds[2]+offsetX,Math.Max(insertBounds[3],cartonBounds[3]+offsetY)});
        }

        /// <summary>
        /// enabledWhen is read as groups of terms, with 1–8 groups of 1–8 terms each. An equals
        /// term must name an enum parameter and one of its options; any other term needs a numeric
        /// parameter type and a finite min ≤ max. ToDictionary throws if two parameters share an
        /// id.
        /// </summary>
        static void ValidateCondition(Dictionary<string,object> item, Dictionary<string,object> template) {
            if(!item.ContainsKey("enabledWhen")) return;
            Dictionary<string,Dictionary<string,object>> definitions=A(template["parameters"]).Select(O).ToDictionary(Id);
            object[] groups=A(item["enabledWhen"]);
            Need(groups.Length>0 && groups.Length<=8,Id(item),"condition","曲线适用条件需要 1–8 组选项。");
            foreach(object group in groups) { object[] terms=A(group); Need(terms.Length>0 && terms.Length<=8,Id(item),"condition","每组适用条件需要 1–8 项。");
            foreach(object raw in terms) { Dictionary<string,object> term=O(raw); string parameter=S(term,"parameter","");
                Need(definitions.ContainsKey(parameter),Id(item),"condition","适用条件引用了不存在的参数："+parameter);
                if(term.ContainsKey("equals")) Need(S(definitions[parameter],"type","")=="enum" && A(definitions[parameter]["options"]).Select(Convert.ToString).Contains(S(term,"equals","")),Id(item),"condition","适用条件的选项无效。");
                else Need(new[]{"length","ratio","number","angle"}.Contains(S(definitions[parameter],"type","")) && term.ContainsKey("min") && term.ContainsKey("max") && Finite(N(term,"min",0)) && Finite(N(term,"max",0)) && N(term,"min",0)<=N(term,"max",0),Id(item),"condition","适用条件的数值范围无效。");
            } }
        }
        /// <summary>
        /// With no enabledWhen the item is enabled. Otherwise any group passes when all its terms
        /// pass. Bounds are inclusive unless minExclusive or maxExclusive is set; for example, with
        /// min 10 exclusive and max 20, a value of 10 fails and 20 passes.
        /// </summary>
        static bool ConditionEnabled(Dictionary<string,object> item, Parameters p) { return !item.ContainsKey("enabledWhen") || A(item["enabledWhen"]).Any(group=>A(group).Select(O).All(term=>term.ContainsKey("equals")?p.Choice(S(term,"parameter",""))==S(term,"equals",""):(B(term,"minExclusive",false)?p.Number(S(term,"parameter",""))>N(term,"min",0):p.Number(S(term,"parameter",""))>=N(term,"min",0)) && (B(term,"maxExclusive",false)?p.Number(S(term,"parameter",""))<N(term,"max",0):p.Number(S(term,"parameter",""))<=N(term,"max",0))));

        }

        public static bool SupportsDrawerSleeve(Dictionary<string,object> template) { return template.ContainsKey("drawerSleeve"); }

         /// <summary>
         /// The sleeve fills the lid slot and must be paired with a base that supports box
         /// assembly.
         /// </summary>
         static Dictionary<string,object> GenerateDrawerAssembly(Dictionary<string,object> sleeveTemplate, Dictionary<string,object> baseTemplate, Dictionary<string,object> outer, Dictionary<string,object> sleeveInput, Dictionary<string,object> baseInput, Dictionary<string,object> options) {
            Need(SupportsBoxAssembly(baseTemplate),"assembly","structure","请选择天地盒底盒作为抽屉内盒。");
            outer=outer??new Dictionary<string,object>(); options=options??new Dictionary<string,object>();
            sleeveInput=new Dictionary<string,object>(sleeveInput??new Dictionary<string,object>()); baseInput=new Dictionary<string,object>(baseInput??new Dictionary<string,object>());
            Parameters sleeveSource=new Parameters(sleeveTemplate,sleeveInput), baseSource=new Parameters(baseTemplate,baseInput);
            double L=AssemblyNumber(outer,"L",sleeveSource.Number("L"),false), W=AssemblyNumber(outer,"W",sleeveSource.Number("W"),false), H=AssemblyNumber(outer,"H",sleeveSource.Number("H"),false);
            // The final outer size is written into the sleeve input, and the parameters are
            // rebuilt so thickness and expressions resolve against it.
            sleeveInput["L"]=L; sleeveInput["W"]=W; sleeveInput["H"]=H;
            sleeveSource=new Parameters(sleeveTemplate,sleeveInput);
            Dictionary<string,object> drawer=O(sleeveTemplate["drawerSleeve"]);
            // The default of -1 makes a missing closedEnds fail the check below.
            double declaredClosedEnds=N(drawer,"closedEnds",-1);
            Need(declaredClosedEnds==0 || declaredClosedEnds==1 || declaredClosedEnds==2,"drawerSleeve","structure","封套需设置零、一或两个封闭端。");
            double sleeveT=sleeveSource.Number("t"), innerT=baseSource.Number("t");
            Need(Finite(sleeveT)&&sleeveT>0&&Finite(innerT)&&innerT>0,"t","fit","封套和内盒纸厚必须为有效正数。");
            double clearance=AssemblyNumber(options,"clearance",.5,true), heightClearance=AssemblyNumber(options,"heightClearance",.5,true), spacing=AssemblyNumber(options,"spacing",30,false);
            Dictionary<string,object> drawerRule=O(sleeveTemplate["drawerSleeve"]);
            bool outsideBasis=S(drawerRule,"fitBasis","")=="outer";
            // End layers default to 1 on the outer fit basis and 2 otherwise; glue layers count
            // only on the outer basis.
            double sleeveOuter=AssemblyNumber(options,"sleeveWallLayers",1,false), sleeveEnds=AssemblyNumber(options,"sleeveEndLayers",outsideBasis?1:2,false), innerOuter=AssemblyNumber(options,"baseOuterLayers",1,false), outerFitOuter=outsideBasis?AssemblyNumber(options,"sleeveGlueLayers",1,true):0;
            // The closure inset expression is evaluated only when at least one end is closed.
            double requestedClosureInset=declaredClosedEnds>0&&drawerRule.ContainsKey("closureInset")?sleeveSource.Eval(S(drawerRule,"closureInset",""),"drawerSleeve","length"):0;
            Need(Finite(requestedClosureInset)&&requestedClosureInset>=0,"drawerSleeve","fit","端盖插舌占用高度必须为有效非负数。");
            double upperClosureInset=declaredClosedEnds>0?requestedClosureInset:0;
            double lowerClosureInset=declaredClosedEnds==2?requestedClosureInset:0;
            // Example: L 200, two closed ends, two end layers and t 0.5 give cavityL 198. Height
            // loses both walls plus the upper and lower insets.
            double cavityL=L-declaredClosedEnds*sleeveEnds*sleeveT,cavityW=W-2*sleeveOuter*sleeveT,cavityH=H-2*sleeveOuter*sleeveT-upperClosureInset-lowerClosureInset;
            // These are the panel-basis sizes; the outer basis below overwrites them.
            baseInput["L"]=cavityL-2*clearance-2*innerOuter*innerT; baseInput["W"]=cavityW-2*clearance-2*innerOuter*innerT; baseInput["H"]=cavityH-heightClearance-innerT;
            Dictionary<string,object> innerExternal=null;
            if(outsideBasis) {
                // On the outer basis the inset is at least the end-layer thickness, the lower
                // inset mirrors the upper one when both ends are closed, and width also loses the
                // glue layers.
                upperClosureInset=declaredClosedEnds>0?Math.Max(sleeveEnds*sleeveT,requestedClosureInset):0;
                lowerClosureInset=declaredClosedEnds==2?upperClosureInset:0;
                cavityW=W-2*sleeveOuter*sleeveT-outerFitOuter*sleeveT;cavityH=H-2*sleeveOuter*sleeveT-upperClosureInset-lowerClosureInset;
                // The gate is the inner box's outside size; length keeps the earlier cavityL minus
                // one clearance per closed end. For example, cavityL 198 with two closed ends and
                // clearance .5 gives 197.
                double gateL=cavityL-declaredClosedEnds*clearance,gateW=cavityW-2*clearance,gateH=cavityH-2*heightClearance;
                innerExternal=M("L",gateL,"W",gateW,"H",gateH);
                baseInput["L"]=gateL-2*innerOuter*innerT;
                // On the crease basis the inner width is the gate width itself, with no wall
                // deduction.
                baseInput["W"]=gateW-(S(drawerRule,"innerWidthBasis","")=="crease"?0:2*innerOuter*innerT);
                baseInput["H"]=gateH-innerT;
            }
            Need(N(baseInput,"L",0)>0&&N(baseInput,"W",0)>0&&N(baseInput,"H",0)>0,"assembly","fit","封套内空不足以容纳内盒纸厚和抽拉间隙，请调整外尺寸或配合参数。");
            Dictionary<string,object> sleeve=GenerateTemplate(sleeveTemplate,sleeveInput), bas=GenerateTemplate(baseTemplate,baseInput);
            Dictionary<string,object> assembly=M("version",2,"kind","drawer","outer",M("L",L,"W",W,"H",H),"lidTemplate",sleeveTemplate,"baseTemplate",baseTemplate,"lidInput",sleeveInput,"baseInput",baseInput,"options",new Dictionary<string,object>(options));
            // Insets are recorded only when the template declares closureInset, even if they were
            // computed as zero.
            if(drawerRule.ContainsKey("closureInset")) assembly["closureInsets"]=M("upper",upperClosureInset,"lower",lowerClosureInset);
            if(outsideBasis) assembly["innerOuter"]=innerExternal;
            foreach(Dictionary<string,object> part in new[]{sleeve,bas}) { part["pairRole"]=ReferenceEquals(part,sleeve)?"封套":"内盒"; part["boxAssembly"]=assembly; }
            double[] lower=A(bas["bounds"]).Select(Convert.ToDouble).ToArray(), upper=A(sleeve["bounds"]).Select(Convert.ToDouble).ToArray();
            double offsetX=lower[2]+spacing-upper[0], offsetY=lower[1]-upper[1];
            // On the outer basis, the reported cavity width and height are the recomputed values.
            Dictionary<string,object> result=M("kind","drawer","base",bas,"lid",sleeve,"outer",assembly["outer"],"options",M("clearance",clearance,"heightClearance",heightClearance,"spacing",spacing,"sleeveWallLayers",sleeveOuter,"sleeveEndLayers",sleeveEnds,"baseOuterLayers",innerOuter,"closedEnds",declaredClosedEnds,"sleeveThickness",sleeveT,"baseThickness",innerT,"cavityLength",cavityL,"cavityWidth",cavityW,"cavityHeight",cavityH,"upperClosureInset",upperClosureInset,"lowerClosureInset",lowerClosureInset),"offsetX",offsetX,"offsetY",offsetY,"bounds",new double[]{lower[0],lower[1],upper[2]+offsetX,Math.Max(lower[3],upper[3]+offsetY)});
            if(outsideBasis) { result["innerOuter"]=innerExternal; O(result["options"])["sleeveGlueLayers"]=outerFitOuter; }
            return result;
        }

        /// <summary>
        /// A JSON round trip gives a deep copy, so nested dictionaries are not shared with the
        /// source template.
        /// </summary>
        static Dictionary<string,object> CopyTemplate(Dictionary<string,object> t) { JavaScriptSerializer s=new JavaScriptSerializer{MaxJsonLength=33554432,RecursionLimit=160}; return O(s.DeserializeObject(s.Serialize(t))); }
        /// <summary>
        /// Returns an empty array when the template has no extensions.
        /// </summary>
        static Dictionary<string,object>[] Extensions(Dictionary<string,object> t) {
            return t.ContainsKey("extensions")?A(t["extensions"]).Select(O).ToArray():new Dictionary<string,object>[0];
        }
        /// <summary>
        /// Falls back to "default" when no activeMode is set.
        /// </summary>
        static string ExtensionMode(Dictionary<string,object> t) { return S(t,"activeMode","default"); }

        // New drafts cannot inherit identity or publication claims.
        public static Dictionary<string,object> NewExtensionTemplate(Dictionary<string,object> original) {
            // Validation runs before copying, so an invalid template never yields a draft.
            ValidateTemplate(original);
            Dictionary<string,object> result=CopyTemplate(original);
            // The source's id, revision and name are kept in derivedFrom before those fields are
            // reset.
            result["derivedFrom"]=M("id",S(original,"id",""),"revision",N(original,"revision",0),"name",S(original,"name",""));
            result["id"]=""; result["revision"]=0; result["state"]="draft";
            // The name keeps at most its first 50 characters, followed by the extension suffix.
            result["name"]=S(original,"name","").Substring(0,Math.Min(50,S(original,"name","").Length))+" · 扩展";
            result.Remove("verification"); result.Remove("libraryHidden");
            // The material entry must already exist as an object; it is set to trial status with
            // an empty note.
            O(result["material"])["status"]="trial"; O(result["material"])["note"]="";
            return result;
        }
    }
}
