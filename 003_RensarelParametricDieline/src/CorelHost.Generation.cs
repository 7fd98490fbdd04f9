/*
 * Turns geometry dictionaries into grouped CutContour dieline shapes in CorelDRAW, and can measure
 * crease lines on existing output to recover box dimensions. Generate builds or replaces a single
 * dieline, and GenerateLidBasePair builds two linked components. Both work in millimetres inside
 * one CorelDRAW command group, undo that group if they exit before success, and restore the unit
 * and optimization setting afterwards. Each output group gets a state record through Write, which
 * PreviewRecord, SyncMeasured and Parameters read back later. The shared selected and selectedDoc
 * fields point at the most recent output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using ParametricDieline;
namespace Rensarel.ParametricDieline
{
    public sealed partial class CorelHost:IPreparedDocumentHost
    {
        /// <summary>
        /// Routing comes first. Geometry with rigidBox or displayPieces goes to
        /// GenerateComponentGroups, except when updating a root whose stored record has no
        /// assemblyGeometry. In that case a rigidBox geometry falls through to GenerateRigidBook,
        /// and a displayPieces-only geometry continues down the plain path, where displayPieces
        /// later only adds labels.
        /// </summary>
        string Generate(Dictionary<string,object>g,bool update)
        {
            g=TemplateEngine.ConnectFoldJunctions(g);
            if(g.ContainsKey("rigidBox")||g.ContainsKey("displayPieces"))if(!update||Read(Current(Doc(false))).ContainsKey("assemblyGeometry"))return GenerateComponentGroups(g,update);
            if(g.ContainsKey("rigidBox"))return GenerateRigidBook(g,update);
            Validate(g);Document doc=Doc(true);cdrUnit originalUnit=doc.Unit;doc.Unit=cdrUnit.cdrMillimeter;bool originalOptimization=App.Optimization;bool success=false;bool startedGroup=false;Shape outputGroup=null;Shape updateRoot=null;
            Layer dielineLayer=null;ShapeRange prepared=App.CreateShapeRange();
            try
            {
                App.Optimization=true;
                dielineLayer=DefaultDielineLayer(doc);
                // Bounds are read as minX, minY, maxX, maxY, so this centres the cut on the page.
                // For example, a page centre X of 100 with cut x from 10 to 50 gives originX = 100
                // - 30 = 70.
                double[]raw=Bounds(g,"cut");double originX=doc.ActivePage.CenterX-((raw[0]+raw[2])/2),originY=doc.ActivePage.CenterY-((raw[1]+raw[3])/2);
                Dictionary<string,object>oldRoot=null;string groupName="";string oldKey=null;
                if(update)
                {
                    updateRoot=Current(doc);oldRoot=Read(updateRoot);
                    // Custom masters cannot be updated in place. This throws on either side before
                    // any shapes are touched.
                    var oldGeometry=Obj(oldRoot["geometry"]);if(S(oldGeometry,"type","")=="customMaster"||S(g,"type","")=="customMaster")throw new InvalidOperationException("自定义母版请在母版库生成副本；修改画布后可重新导入保存。");
                    var oldBounds=Bounds(oldGeometry,"cut");var oldCut=Enumerable.First(Enumerable.Cast<Shape>(updateRoot.Shapes),s=>s.Name.Contains("DIE_CUT"));
                    // Parametric outputs may only be updated with the same type and the same rule
                    // id or template. Any other kind is checked against the existing DIE_CUT shape
                    // instead.
                    if(S(oldGeometry,"type","")=="parametricMaster"||S(g,"type","")=="parametricMaster"){Need(S(oldGeometry,"type","")==S(g,"type","")&&S(Obj(oldGeometry["rule"]),"id","")==S(Obj(g["rule"]),"id",""),"请选择同一盒型进行更新。");CheckParametricGeometry(updateRoot,oldGeometry);} else if(S(oldGeometry,"type","")=="parametricTemplate"||S(g,"type","")=="parametricTemplate"){Need(S(oldGeometry,"type","")==S(g,"type","")&&SameTemplate(Obj(oldGeometry["template"]),Obj(g["template"])),"请选择同一参数化母版进行更新。");CheckParametricGeometry(updateRoot,oldGeometry);} else CheckUpdateGeometry(oldCut,oldGeometry);
                    // On update the origin comes from the existing cut, so the regenerated dieline
                    // lands where the old one sits rather than at page centre.
                    var updateOrigin=ProcessOrigin(oldCut,oldBounds);originX=updateOrigin[0];originY=updateOrigin[1];
                    groupName=updateRoot.Name;
                    oldKey=SourceIdentity(updateRoot);
                }
                else
                {
                    var pageShapes=Roots(doc);
                    // A new dieline is placed so its left cut edge sits 30 mm right of the
                    // rightmost root shape. For example, RightX 200 and raw[0] of -5 give originX
                    // 235, which puts the left edge at 230.
                    if(pageShapes.Count>0)originX=pageShapes.Max(s=>s.RightX)+30-raw[0];
                    groupName=S(g,"type","")=="customMaster"?S(g,"title","")+" · 母版副本":S(g,"title","")+" "+F(Num(Obj(g["dimensions"]),"length",0))+"×"+F(Num(Obj(g["dimensions"]),"width",0))+"×"+F(Num(Obj(g["dimensions"]),"height",0));
                }
                // Artwork is captured before the command group starts and before the old group is
                // ungrouped. On update it is keyed to the old stored geometry.
                var artwork=CaptureArtwork(doc,updateRoot,oldRoot==null?g:Obj(oldRoot["geometry"]));
                doc.BeginCommandGroup(update?"更新新运刀版生成":"创建新运刀版生成");startedGroup=true;
                // The old root is unlocked so the later UngroupEx and deletions can act on it.
                if(updateRoot!=null)updateRoot.Locked=false;
                var cut=LineSegments(doc,dielineLayer,g,"cut",originX,originY,Spot("CutContour"));prepared.Add(cut);
                Shape crease=null;
                if(Arr(g["crease"]).Length>0){crease=LineSegments(doc,dielineLayer,g,"crease",originX,originY,Spot("CutContour"));prepared.Add(crease);}
                if(IncludeOutputDimensions(g)&&g.ContainsKey("displayPieces"))
                {
                    foreach(var piece in Arr(g["displayPieces"]).Select(Obj))
                    {
                        // Each piece label sits at the piece's left x, 8 mm above its top bound
                        // (index 3).
                        var b=Arr(piece["bounds"]).Select(N).ToArray();
                        prepared.Add(DielineCurveLabel(dielineLayer,originX+b[0],originY+b[3]+8,S(piece,"name",""),"分片名称_DIELINE_LABEL",10f,double.PositiveInfinity));
                    }
                }
                AddDielineHeading(dielineLayer,prepared,g,originX,originY);
                foreach(var helper in new[]{cut,crease}.Where(s=>s!=null))
                {
                    // An old helper is matched by shape name. If one is found, its identity
                    // carries over, and the outline width, colour and overprint of its first curve
                    // are copied onto every new line.
                    var oldHelper=update?updateRoot.Shapes.Cast<Shape>().FirstOrDefault(s=>s.Name==helper.Name):null;
                    LinkIdentity(helper,oldHelper==null?null:SourceIdentity(oldHelper));
                    if(oldHelper!=null)
                    {
                        var oldLine=CurveShapes(oldHelper).First();
                        foreach(var line in CurveShapes(helper)){line.Outline.Width=oldLine.Outline.Width;line.Outline.Color.CopyAssign(oldLine.Outline.Color);line.OverprintOutline=oldLine.OverprintOutline;}
                    }
                }
                if(update)
                {
                    // Windows are regenerated while the old root is still grouped, before the
                    // helper strip below.
                    RegenerateWindows(doc,updateRoot,g,dielineLayer,originX,originY,prepared);
                    // Replace cut lines without destroying user strokes, fills, text or internal group structure.
                    var existingRoot=updateRoot.UngroupEx();ShapeRange preserved=App.CreateShapeRange();
                    // Only children tagged with the Rensarel.Helper property are deleted. All
                    // other children are kept and regrouped with the new lines.
                    foreach(Shape existing in existingRoot){if(existing.Properties.Exists("Rensarel.Helper",0))existing.Delete();else preserved.Add(existing);}
                    foreach(Shape existing in preserved)prepared.Add(existing);
                }
                // The output group holds the new cut, crease, labels, heading and, on update,
                // every preserved child.
                outputGroup=prepared.Group();
                // Parametric masters are renamed with dimensions, rule revision and fit status.
                // This overrides the update-time name taken from the old root.
                if(S(g,"type","")=="parametricMaster")groupName=S(g,"title","")+" "+F(Num(Obj(g["dimensions"]),"length",0))+"×"+F(Num(Obj(g["dimensions"]),"width",0))+"×"+F(Num(Obj(g["dimensions"]),"height",0))+" · R"+S(Obj(g["rule"]),"revision","")+(S(g,"fitStatus","")=="trial"?" · 试算待打样":" · 已记录打样");
                outputGroup.Name=groupName;
                // Parametric templates are named the same way, using the template revision. The
                // name is assigned directly, so groupName is bypassed.
                if(S(g,"type","")=="parametricTemplate")outputGroup.Name=S(g,"title","")+" "+F(Num(Obj(g["dimensions"]),"length",0))+"×"+F(Num(Obj(g["dimensions"]),"width",0))+"×"+F(Num(Obj(g["dimensions"]),"height",0))+" · R"+S(Obj(g["template"]),"revision","")+" · "+(S(g,"fitStatus","")=="trial"?"试算待打样":"已记录打样");
                LinkIdentity(outputGroup,oldKey);
                // baseCutWidth and baseCutHeight record the cut size at generation. A fresh
                // instanceToken is issued on every run, including updates.
                var state=new Dictionary<string,object>{
                    {"geometry",g},
                    {"instanceToken",Guid.NewGuid().ToString("N")},
                    {"originX",originX},{"originY",originY},{"baseCutWidth",cut.SizeWidth},{"baseCutHeight",cut.SizeHeight},
                    {"created",DateTime.UtcNow.ToString("o")}
                };
                Write(outputGroup,state);
                FinishArtwork(doc,outputGroup,g,originX,originY,artwork,false);
                // The new group becomes the tracked selection, and the dieline layer is made
                // active for later drawing.
                selectedDoc=doc;selected=Key(outputGroup);dielineLayer.Activate();
                success=true;
                return "OK|"+selected+"|CutContour 刀线与实线压痕已写入 CorelDRAW";
            }
            finally
            {
                App.Optimization=originalOptimization;
                // Close CorelDRAW's undo group before rollback.
                if(startedGroup)doc.EndCommandGroup();
                // Publish only valid output. Any exit before success rolls back the group.
                if(!success&&startedGroup)try{doc.Undo(1);}catch{}
                // The unit is restored last, after any rollback, on every exit path.
                doc.Unit=originalUnit;
                App.Refresh();
            }
        }
        /// <summary>
        /// Base is built first and lid second. The lid is shifted by the pair's offsetX and
        /// offsetY, and both components share one pairId in their records. They are written
        /// ungrouped from each other, with identities linked fresh and no earlier artwork carried
        /// over.
        /// </summary>
        string GenerateLidBasePair(Dictionary<string,object> pair)
        {
            var baseGeometry=TemplateEngine.ConnectFoldJunctions(Obj(pair["base"]));var lidGeometry=TemplateEngine.ConnectFoldJunctions(Obj(pair["lid"]));Validate(baseGeometry);Validate(lidGeometry);
            // Optional output settings are applied identically to base and lid.
            if(pair.TryGetValue("outputOptions",out var pairOptions)){baseGeometry=WithDielineOutput(baseGeometry,Obj(pairOptions));lidGeometry=WithDielineOutput(lidGeometry,Obj(pairOptions));}
            Document doc=Doc(true);var originalUnit=doc.Unit;var originalOptimization=App.Optimization;bool success=false,startedGroup=false;var previousSelected=selected;var previousDocument=selectedDoc;
            try
            {
                doc.Unit=cdrUnit.cdrMillimeter;App.Optimization=true;var bounds=Arr(pair["bounds"]).Select(N).ToArray();
                // Placement uses the pair's combined bounds, so both bodies share one origin
                // before the lid offset is applied.
                double originX=doc.ActivePage.CenterX-((bounds[0]+bounds[2])/2),originY=doc.ActivePage.CenterY-((bounds[1]+bounds[3])/2);var pageShapes=Roots(doc);if(pageShapes.Count>0)originX=pageShapes.Max(shape=>shape.RightX)+30-bounds[0];
                var dielineLayer=DefaultDielineLayer(doc);var cutColor=Spot("CutContour");doc.BeginCommandGroup(S(pair,"kind","")=="cartonInsert"?"生成外盒与内托组合刀版":S(pair,"kind","")=="drawer"?"生成抽屉盒封套和内盒刀版":"生成天地盒盖底刀版");startedGroup=true;
                var outputs=App.CreateShapeRange();var pairId=Guid.NewGuid().ToString("N");
                foreach(var body in new[]{baseGeometry,lidGeometry})
                {
                    bool isLid=body==lidGeometry;
                    double localX=originX+(isLid?Num(pair,"offsetX",0):0),localY=originY+(isLid?Num(pair,"offsetY",0):0);var prepared=App.CreateShapeRange();
                    var cut=LineSegments(doc,dielineLayer,body,"cut",localX,localY,cutColor);prepared.Add(cut);LinkIdentity(cut,null);
                    if(Arr(body["crease"]).Length>0)
                    {
                        var crease=LineSegments(doc,dielineLayer,body,"crease",localX,localY,cutColor);prepared.Add(crease);LinkIdentity(crease,null);
                    }
                    AddDielineHeading(dielineLayer,prepared,body,localX,localY);
                    var component=prepared.Group();
                    component.Name=S(body,"title","")+" · "+S(body,"pairRole","")+" "+F(Num(Obj(body["dimensions"]),"length",0))+"×"+F(Num(Obj(body["dimensions"]),"width",0))+"×"+F(Num(Obj(body["dimensions"]),"height",0))+" · R"+S(Obj(body["template"]),"revision","")+" · "+(S(body,"fitStatus","")=="trial"?"试算待打样":"已记录打样");
                    LinkIdentity(component,null);
                    Write(component,new Dictionary<string,object>{
                        {"geometry",body},{"instanceToken",Guid.NewGuid().ToString("N")},{"pairId",pairId},
                        {"originX",localX},{"originY",localY},{"baseCutWidth",cut.SizeWidth},{"baseCutHeight",cut.SizeHeight},
                        {"created",DateTime.UtcNow.ToString("o")}
                    });
                    FinishArtwork(doc,component,body,localX,localY,new ArtworkState(),false);
                    outputs.Add(component);
                }
                doc.ClearSelection();
                // outputs[1] is the lid, because it was added second.
                selectedDoc=doc;selected=Key(outputs[1]);dielineLayer.Activate();
                success=true;return S(pair,"kind","")=="cartonInsert"?"OK|外盒与内托已写入 CorelDRAW":S(pair,"kind","")=="drawer"?"OK|抽屉盒封套和内盒已写入 CorelDRAW":"OK|天地盒底盒和上盖已写入 CorelDRAW";
            }
            finally
            {
                if(startedGroup)doc.EndCommandGroup();
                // On rollback the previous selection and document are restored, so they never
                // point at undone shapes.
                if(!success&&startedGroup){try{doc.Undo(1);}catch{}selected=previousSelected;selectedDoc=previousDocument;}
                doc.Unit=originalUnit;App.Optimization=originalOptimization;App.Refresh();
            }
        }
        /// <summary>
        /// Snaps measured values to a whole number within 0.22, else to a half within 0.08, else
        /// rounds to three decimals. For example, 49.8 becomes 50, 49.55 becomes 49.5, and 49.7
        /// stays 49.7.
        /// </summary>
        static double Tidy(double v){double r=Math.Round(v),h=Math.Round(v*2)/2.0;return Math.Abs(v-r)<0.22?r:Math.Abs(v-h)<0.08?h:Math.Round(v,3);}
        /// <summary>
        /// Reconstructs fold-box dimensions from the DIE_CREASE shape's vertical lines, or returns
        /// null for types it does not handle or when four fold columns cannot be found.
        /// </summary>
        Dictionary<string,object> Measure(Shape root,Dictionary<string,object> g)
        {
            string type=S(g,"type","");
            if(g.ContainsKey("engineering")||type=="mailer"||type=="hangBox"||type=="customMaster"||type=="parametricMaster"||type=="parametricTemplate")return null;
            var cut=Enumerable.First(Enumerable.Cast<Shape>(root.Shapes),s=>s.Name.Contains("DIE_CUT"));
            var crease=Enumerable.First(Enumerable.Cast<Shape>(root.Shapes),s=>s.Name.Contains("DIE_CREASE"));
            // The x tolerance is 0.2% of the cut width, with a minimum of about 0.28 mm.
            double halfWidth=Math.Max(0.2822222222222222,cut.SizeWidth*0.002);
            var longSlots=new List<double[]>();
            foreach(var sub in CurvePaths(crease))
            {
                // Only two-node subpaths count, and node indices start at 1.
                if(sub.Nodes.Count!=2)continue;var n1=sub.Nodes[1];var n2=sub.Nodes[2];
                double y1=n1.PositionY,y2=n2.PositionY;double span=Math.Abs(y1-y2);
                // A line is kept only if it is near-vertical and spans at least 22% of the cut
                // height.
                if(Math.Abs(n1.PositionX-n2.PositionX)>halfWidth||span<cut.SizeHeight*0.22)continue;
                longSlots.Add(new[]{(n1.PositionX+n2.PositionX)/2,Math.Min(y1,y2),Math.Max(y1,y2),span});
            }
            var columns=new List<double[]>();
            foreach(var line in longSlots.OrderBy(v=>v[0]))
            {
                // Lines within tolerance in x merge into one column. The column's y range grows to
                // cover both lines, and it takes the x and span of its longest line.
                var existing=columns.FirstOrDefault(v=>Math.Abs(v[0]-line[0])<=halfWidth);
                if(existing==null)columns.Add(line);else
                {
                    if(line[3]>existing[3]){existing[0]=line[0];existing[3]=line[3];}existing[1]=Math.Min(existing[1],line[1]);existing[2]=Math.Max(existing[2],line[2]);
                }
            }
            if(columns.Count<4)return null;
            double longest=columns.Max(v=>v[3]);
            // Short columns below 85% of the longest span are dropped. The leftmost four remaining
            // columns are taken as fold lines.
            var c=columns.Where(v=>v[3]>=longest*0.85).OrderBy(v=>v[0]).Take(4).ToArray();
            if(c.Length<4)return null;var d=Obj(g["dimensions"]);
            bool panel2=S(d,"panelOrder","")=="panel2";var leftGap=c[1][0]-c[0][0];var middleGap=c[2][0]-c[1][0];var rightGap=c[3][0]-c[2][0];
            // For example, columns at x 0, 100, 160 and 260 give gaps of 100, 60 and 100. Default
            // order yields length 100 and width 60; panel2 would yield length 60 and width 100.
            double length=Tidy(panel2?middleGap:(leftGap+rightGap)/2),width=Tidy(panel2?rightGap:middleGap);
            double bottom=Math.Min(c[0][1],Math.Min(c[1][1],Math.Min(c[2][1],c[3][1])));
            double top=Math.Max(c[0][2],Math.Max(c[1][2],Math.Max(c[2][2],c[3][2])));
            // The stored dust-flap-to-length ratio is reused. When it is zero, 0.4 is used.
            double ratio=Num(d,"dustFlapHeight",0)/Math.Max(0.001,Num(d,"length",0));
            return new Dictionary<string,object>{
                {"x0",c[0][0]},{"x1",c[1][0]},{"x2",c[2][0]},{"x3",c[3][0]},
                {"x4",c[3][0]+(panel2?middleGap:Math.Max(1,middleGap-(type=="doubleTuck"?Num(d,"thickness",0):0)))},
                {"yBottom",bottom},{"yTop",top},
                {"length",length},{"width",width},{"height",Tidy(top-bottom)},
                {"dustFlapHeight",Tidy(length*(ratio>0?ratio:0.4))},{"panelOrder",S(d,"panelOrder","panel1")}
            };
        }
        /// <summary>
        /// Returns the stored record with its dimensions overwritten by measured values. When
        /// measurement succeeds, it also adds previewLayout and previewBounds taken from the cut
        /// shape in millimetres.
        /// </summary>
        Dictionary<string,object> PreviewRecord(Document doc,Shape root)
        {
            cdrUnit originalUnit=doc.Unit;doc.Unit=cdrUnit.cdrMillimeter;
            try
            {
                // The instanceToken is replaced with InstanceKey's value for this preview.
                var state=Read(root);state["instanceToken"]=InstanceKey(root,state);var g=Obj(state["geometry"]);var measured=Measure(root,g);
                if(measured!=null)
                {
                    var d=Obj(g["dimensions"]);
                    foreach(string key in new[]{"length","width","height","dustFlapHeight","panelOrder"})d[key]=measured[key];
                    var cut=Enumerable.First(Enumerable.Cast<Shape>(root.Shapes),s=>s.Name.Contains("DIE_CUT"));
                    state["previewLayout"]=measured;state["previewBounds"]=new Dictionary<string,object>{{"minX",cut.LeftX},{"minY",cut.BottomY},{"maxX",cut.RightX},{"maxY",cut.TopY},{"width",cut.SizeWidth},{"height",cut.SizeHeight}};
                }
                return state;
            }
            finally{doc.Unit=originalUnit;}
        }
        /// <summary>
        /// Persists measured dimensions into the root's record inside an undoable command group,
        /// then refreshes the header's dimension field. If nothing could be measured, it writes
        /// nothing.
        /// </summary>
        string SyncMeasured(Document doc,Shape root)
        {
            var state=PreviewRecord(doc,root);
            if(state.ContainsKey("previewLayout"))
            {
                // The preview-only keys are removed, and the token reverts to the stored one,
                // because PreviewRecord replaced it.
                state.Remove("previewLayout");state.Remove("previewBounds");state["instanceToken"]=S(Read(root),"instanceToken","");
                cdrUnit originalUnit=doc.Unit;bool success=false,startedGroup=false;
                try
                {
                    doc.Unit=cdrUnit.cdrMillimeter;doc.BeginCommandGroup("同步刀模实测尺寸");startedGroup=true;Write(root,state);
                    // Only the 字段_1 field inside DIELINE_HEADER groups is refreshed.
                    foreach(Shape child in root.Shapes)if(child.Name.Contains("DIELINE_HEADER")&&child.Type==cdrShapeType.cdrGroupShape)foreach(Shape field in child.Shapes)if(field.Name=="字段_1")RefreshDimensionLabel(field,Obj(state["geometry"]));
                    success=true;
                }
                finally{try{if(startedGroup)doc.EndCommandGroup();if(!success&&startedGroup)try{doc.Undo(1);}catch{}}finally{doc.Unit=originalUnit;}}
            }
            return "OK|"+Enc(Key(root));
        }
        /// <summary>
        /// Replies pipe-delimited with type, length, width, height, thickness, dust flap height,
        /// panelOrder (default panel1), the encoded key and hanger height. Missing numbers are
        /// reported as 0.
        /// </summary>
        string Parameters(Shape root)
        {
            var g=Obj(Read(root)["geometry"]);var d=Obj(g["dimensions"]);return "OK|"+S(g,"type","")+"|"+string.Join("|",new[]{"length","width","height","thickness","dustFlapHeight"}.Select(k=>F(Num(d,k,0))))+"|"+S(d,"panelOrder","panel1")+"|"+Enc(Key(root))+"|"+F(Num(d,"hangerHeight",0));
        }
    }
}
