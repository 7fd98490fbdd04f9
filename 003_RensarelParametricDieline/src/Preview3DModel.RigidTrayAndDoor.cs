/*
 * Builds 3D preview assembly descriptions for two rigid-box kinds: a telescopic tray with lid, and
 * a double-door case with an inner tray and two door liners. Each builder accepts only one
 * template id and set of revisions, and requires an exact set of piece ids. It checks board and
 * paper thickness against the fit and height allowances before folding anything. Each piece then
 * becomes an AssembledPiece, is folded by AssembleTray, AssembleBookTrayPaper or hand-placed
 * patches, and is wrapped in a component dictionary. From revision 7 ("complete wrap"), paper
 * models are linked afterwards to the board models that support them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Rensarel.ParametricDieline
{
    public static partial class Preview3DModel
    {
        static Dictionary<string, object> BuildRigidTrayAssembly(Dictionary<string, object> geometry, string identity) {
            var template = O(geometry["template"]); var rigid = O(geometry["rigidBox"]);
            // Accepts one template id (with any "local:" prefix removed), revisions 3 through 7,
            // and a telescopic rigid box.
            Need(S(template, "id").Replace("local:", "") == "a1ea4b7bb601569cb6fb87c0e6a78ada" && new[] { 3, 4, 5, 6, 7 }.Contains(Convert.ToInt32(template["revision"])) && S(rigid, "kind") == "telescopic", "此精品盒需要对应修订的裱贴装配规则。");
            // Revision 7 sends paper pieces through the book-tray folding path and adds the
            // paper-to-board links after the loop.
            bool completeWrap = Convert.ToInt32(template["revision"]) >= 7;
            var pieces = A(rigid["pieces"]).Select(O).ToDictionary(p => S(p, "id"));
            // Sorting makes the check independent of input order, so a missing or extra piece
            // fails it.
            Need(pieces.Keys.OrderBy(s => s).SequenceEqual(new[] { "baseBoard", "baseWrap", "lidBoard", "lidWrap" }), "精品天地盖需要完整的四片物料。");
            var r = O(geometry["resolved"]);
            Func<string, double> d = key => Convert.ToDouble(r[key]);
            var bt=d("boardThickness"); var t=d("t"); var outerH=d("outerH");
            Need(!completeWrap || Math.Abs(t - .5) < .00001, "天地盖完整包纸使用 0.5 mm 面纸。");
            // Required allowances grow with paper thickness: with t = 0.5, complete wrap needs
            // fitAllowance ≥ 12·0.5+0.3 = 6.3 and heightAllowance ≥ 7·0.5+0.2 = 3.7, while earlier
            // revisions need 2.1 and 0.6; the small slack absorbs floating-point rounding.
            Need(bt>=1.5&&bt<=3&&t>0&&t<=.5&&d("fitAllowance")>=(completeWrap?12*t+0.3:4*t+0.1)-.00001&&d("heightAllowance")>=(completeWrap?7*t+0.2:t+0.1)-1e-5, "精品天地盖需要为灰板裱纸保留套合间隙。");
            // A lid turn-in longer than the lid wall's inner height (lidHeight − bt − t) reaches
            // the lid's inner top, so the height allowance must then hold three paper layers plus
            // 0.1 mm.
            Need(d("lidWrapTurnIn") <= d("lidHeight")-bt-t || d("heightAllowance")>=3*t+0.1-.00001, "上盖内折延伸到盖内顶面时，高向配合余量需容纳三层面纸及 0.1 mm 间隙。");
            var components = new List<Dictionary<string, object>>();
            // The fixed order keeps component order stable whatever order the pieces arrive in.
            foreach (var id in new[] { "baseBoard", "baseWrap", "lidBoard", "lidWrap" }) {
                var lid=id.StartsWith("lid",StringComparison.Ordinal); bool board=id.EndsWith("Board",StringComparison.Ordinal);
                // Lid pieces use outer dimensions and lid height; base pieces use tray dimensions
                // and tray height.
                string prefix=lid?"lid":"base"; double L=d(lid?"outerL":"trayL"), W=d(lid?"outerW":"trayW"), H=d(lid?"lidHeight":"trayH");
                var p=new AssembledPiece(geometry,pieces[id],board?bt:t);
                if (completeWrap && !board) {
                    // The part of the turn-in that runs past the wall onto the inner face must
                    // stay below half the shorter side less one board and two paper layers.
                    // Example: L=100, W=60, H=30, bt=2, t=0.5 gives a limit of 27; a 35 mm turn-in
                    // overshoots by 35−27.5 = 7.5 and passes.
                    Need(Math.Max(0,d(prefix+"WrapTurnIn")-(H-bt-t))<Math.Min(L,W)/2-bt-2*t,"天地盖内折需要为对边和底面保留搭接空间，请缩短面纸内折高度。");
                    // The paper folds around the board's outer size, L and W each grown by one
                    // paper layer per side, with the margin reduced by t.
                    AssembleBookTrayPaper(p,L+2*t,W+2*t,H,bt,t,d(prefix+"WrapMargin")-t,d(prefix+"WrapTurnIn"),false,(double?)(d(prefix+"WrapMargin")-t),.5);
                } else {
                    // Boards fold with a margin equal to their full height and no turn-in.
                    AssembleTray(p,L,W,H,bt,t,board?H:d(prefix+"WrapMargin"),board?0:d(prefix+"WrapTurnIn"),board);
                }
                var m=p.Model(); if(board) m["detachedOffcuts"]=p.DetachedOffcuts();
                // The lid's root transform negates y and z and drops it by outerH, turning it
                // upside down over the base; its opening vector moves it outerH+30 along z. The
                // base board's role is "base"; other pieces use their id.
                components.Add(new Dictionary<string,object>{{"role",id=="baseBoard"?"base":id},{"pieceId",id},{"label",pieces[id]["name"]},{"rootTransform",lid?new[]{1.0,0,0,0,0,-1,0,0,0,0,-1,0,0,0,-outerH,1.0}:new[]{1.0,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1.0}},{"openingVector",new[]{0.0,0,lid?-(outerH+30):0}},{"model",m}});
            }
            if(completeWrap) {
                foreach(var prefix in new[]{"base","lid"}) {
                    // Single relies on the four-piece check, which guarantees exactly one
                    // component per piece id.
                    var wrapModel=O(components.Single(c=>S(c,"pieceId")==prefix+"Wrap")["model"]);var boardModel=O(components.Single(c=>S(c,"pieceId")==prefix+"Board")["model"]);
                    wrapModel["rigidTray"]=new Dictionary<string,object>{{"kind","paper"},{"support",boardModel}};
                }
            }
            return new Dictionary<string,object>{{"schema","dieline-preview-3d-pair/1"},{"pairId",identity},{"sourceMode","single-instance"},{"kind","rigid-telescopic"},{"label",rigid["name"]},{"units","mm"},{"components",components.ToArray()}};
        }

        static Dictionary<string, object> BuildRigidDoorAssembly(Dictionary<string, object> geometry, string identity) {
            var template = O(geometry["template"]); var rigid = O(geometry["rigidBox"]);
            // Accepts one template id and revisions 4 through 7.
            Need(S(template, "id").Replace("local:", "") == "7906bab0a6065a5e8de2ec6afcc8173e" && new[] { 4, 5, 6, 7 }.Contains(Convert.ToInt32(template["revision"])), "此对开门盒需要对应修订的裱贴装配规则。");
            // Revision 6 adds paper layers to the allowances and adds edge turn-ins on the shell
            // wrap; revision 7 replaces those with continuous paper.
            bool completeWrap = Convert.ToInt32(template["revision"]) >= 7, reverseEnd=Convert.ToInt32(template["revision"])>=6;
            var pieces = A(rigid["pieces"]).Select(O).ToDictionary(p => S(p, "id"));
            Need(pieces.Keys.OrderBy(s => s).SequenceEqual(new[] { "leftLiner", "rightLiner", "shellBoard", "shellWrap", "trayBoard", "trayWrapFull" }), "平盖对开门盒需要完整的六片物料。");
            var r = O(geometry["resolved"]);
            Func<string, double> d = key => Convert.ToDouble(r[key]);
            double L=d("outerL"), W=d("outerW"), H=d("outerH"), bt=d("boardThickness"), t=d("t");
            // Layer counts depend on revision: fit needs 12t+0.3, 6t+0.1 or 4t+0.1, and height
            // needs 9t+0.3, 5t+0.1 or 3t+0.1, for revision 7, revision 6 and revisions 4–5
            // respectively. With t = 0.5 at revision 7 that is 6.3 and 4.8; complete wrap also
            // pins t to 0.5.
            Need(bt>=1.5&&bt<=3&&(completeWrap?Math.Abs(t-.5)<1e-6:t>0&&t<=.5)&&d("fitAllowance")>=(completeWrap?12:(reverseEnd?6:4))*t+(completeWrap?.3:.1)-1e-5&&d("heightAllowance")>=(completeWrap?9:(reverseEnd?5:3))*t+(completeWrap?.3:.1)-1e-5, "对开门盒需要为内斗、包边和内衬纸层保留配合间隙。");
            if(completeWrap){
                Need(new[]{"shellWrapTurnIn","leftLinerTurnIn","rightLinerTurnIn","trayTurnIn"}.All(id=>d(id)>=7.99999),"完整包纸的各片内折高度至少为 8 mm。");
                // The shell turn-in plus two paper layers must leave 0.1 mm within half the width
                // and a quarter of the length outside the seam, both liner turn-ins must fit in
                // H−bt−8t, and the wall height must keep 0.1 mm after two board-plus-eight-layer
                // ends and the hinge allowance.
                Need(Math.Min(W/2,(L-d("doorSeam"))/4)-d("shellWrapTurnIn")-2*t>=.09999&&H-bt-8*t-Math.Max(d("leftLinerTurnIn"),d("rightLinerTurnIn"))>=-.00001&&H-2*(bt+8*t)-d("hingeAllowance")>=.09999,"对开门完整包纸需要在端部和侧壁留出裱贴及铰接过渡区域。");
            }
            var components = new List<Dictionary<string, object>>();
            var xAxis = new[] { 1.0, 0, 0 }; var yAxis = new[] { 0.0, 1, 0 }; var zAxis = new[] { 0.0, 0, 1 };
            var rootTransform = new[] { 1.0,0,0,0, 0,1,0,0, 0,0,1,0, 0,0,0,1 };
            foreach (var id in new[] { "trayBoard", "shellBoard", "shellWrap", "leftLiner", "rightLiner", "trayWrapFull" }) {
                bool board=id.EndsWith("Board",StringComparison.Ordinal);
                var p = new AssembledPiece(geometry, pieces[id], board ? bt : t);
                var b=p.Bounds;
                Dictionary<string,object> model;
                if(id=="trayBoard"||id=="trayWrapFull") {
                    if(completeWrap&&!board)AssembleBookTrayPaper(p,d("trayL")+2*t,d("trayW")+2*t,d("trayH"),bt,t,d("trayWrapFullMargin")-t+.0002,d("trayTurnIn"),false,(double?)(d("trayWrapFullMargin")+t),.5);
                    else AssembleTray(p,d("trayL"),d("trayW"),d("trayH"),bt,t,board?d("trayH"):d("trayWrapFullMargin"),board?0:d("trayTurnIn"),board);
                    model=p.Model();if(board)model["detachedOffcuts"]=p.DetachedOffcuts();
                    // Each tray face drops along z by one board plus 1, 2 or 3 paper layers by
                    // revision, plus 0.1 mm in complete wrap, seating the tray inside the shell;
                    // with bt=2 and t=0.5 at revision 7 that is 3.6.
                    foreach(var f in A(model["faces"]).Select(O)){var transform=P(f["assembledTransform"]);transform[14] -= bt+(completeWrap?3:reverseEnd?2:1)*t+(completeWrap?.1:0);f["assembledTransform"]=transform;}
                    components.Add(new Dictionary<string,object>{{"role",id=="trayBoard"?"base":id},{"pieceId",id},{"label",pieces[id]["name"]},{"rootTransform",rootTransform},{"openingVector",new[]{0.0,0,0}},{"model",model}});
                } else {
                    if(id=="shellBoard"||id=="shellWrap"){
                        double turn=board?0:d("shellWrapTurnIn");
                        // Panels run along x from the turn-in inset: left door, left wall, base,
                        // hinge allowance (wraps only), right wall, right door. Example: x=0,
                        // L=200, H=50, hinge 3 gives left wall 100–150, base 153–353, right wall
                        // 353–403. Paper faces sit t outward from the board.
                        double x=b[0]+turn, y=b[1]+turn,offX=board?0:t,rightCap=board?0:d("hingeAllowance");
                        double leftWallStart=x+L/2,baseStart=leftWallStart+H+rightCap,rightWallStart=baseStart+L,rightDoorStart=rightWallStart+H;
                        p.Patch("base",new[]{baseStart,y,baseStart+L,y+W},new[]{-L/2,-W/2,offX},xAxis,yAxis,board?new[]{bt,0,bt,0}:null);
                        p.Patch("left-wall",new[]{leftWallStart,y,leftWallStart+H,y+W},new[]{-L/2-offX,-W/2,-H},zAxis,yAxis,board?new[]{bt,0,bt,0}:null);
                        p.Patch("right-wall",new[]{rightWallStart,y,rightDoorStart,y+W},new[]{L/2+offX,-W/2,0},new[]{0,0,-1.0},yAxis,board?new[]{bt,0,bt,0}:null);
                        // Each door spans half the length less half the door seam, leaving a
                        // doorSeam gap where the doors meet.
                        double hw=d("doorSeam")/2; p.Patch("left-door",new[]{x+hw,y,leftWallStart,y+W},new[]{-hw,-W/2,-H-offX},new[]{-1.0,0,0},yAxis,board?new[]{0,0,bt,0}:null);p.Patch("right-door",new[]{rightDoorStart,y,rightDoorStart+L/2-hw,y+W},new[]{L/2,-W/2,-H-offX},new[]{-1.0,0,0},yAxis,board?new[]{bt,0,0,0}:null);
                        // The doors swing 110° in opposite directions about y-axes at the two
                        // ends.
                        p.Opening("left-door",new[]{-L/2,0,-H-(completeWrap?0:t)},yAxis,110);p.Opening("right-door",new[]{L/2,0,-H-(completeWrap?0:t)},yAxis,-110);
                        if(!board&&reverseEnd&&!completeWrap){
                            double overlap=bt+2*t,outerInset=turn-bt-t-(Math.PI-2)*t*.64;Need(outerInset>.1&&W>2*(outerInset+t),"对开门皮壳面纸需要跨过灰板厚度并保留内折粘接空间。");
                            // Panel spans are shortened by one board plus two paper layers at each
                            // fold, so front and rear turn-in strips stop short of the corners;
                            // the doors' outer ends are not shortened.
                            foreach(var w in new[]{new{Id="left-door",Start=x+hw,End=leftWallStart-overlap},new{Id="left-wall",Start=leftWallStart+overlap,End=leftWallStart+H-overlap},new{Id="base",Start=baseStart+overlap,End=baseStart+L-overlap},new{Id="right-wall",Start=rightWallStart+overlap,End=rightDoorStart-overlap},new{Id="right-door",Start=rightDoorStart+overlap,End=rightDoorStart+L/2-hw}})foreach(int outer in new[]{-1,1}){
                                double outerY=outer<0?y:y+W;double[] span=p.StraightCutSpan(1,outer);
                                p.EdgeWrap(w.Id+"-turn-"+(outer<0?"front":"rear"),w.Id,new[]{Math.Max(w.Start,span[0]),outer<0?b[1]:outerY,Math.Min(w.End,span[1]),outer<0?outerY:b[3]},1,outer,outerY,bt);
                            }
                            // The door ends get their own turn-ins, inset from both long edges by
                            // outerInset plus t.
                            p.EdgeWrap("left-door-turn-end","left-door",new[]{b[0],y+outerInset+t,x+hw,y+W-outerInset-t},0,-1,x+hw,bt);
                            double rightDoorEnd=rightDoorStart+L/2-hw;p.EdgeWrap("right-door-turn-end","right-door",new[]{rightDoorEnd,y+outerInset+t,b[2],y+W-outerInset-t},0,1,rightDoorEnd,bt);
                        }
                    }
                    else{
                        bool left=id=="leftLiner";double turn=d(left?"leftLinerTurnIn":"rightLinerTurnIn");
                        double bottomY=b[1], x0=left?b[0]+turn:b[0], x1=left?b[2]:b[2]-turn;
                        // y0 (one board plus one or two paper layers) sets the liner's distance
                        // from the shell; its excess over linerSideInset shifts the liner's inner
                        // edge and narrows the glued area.
                        double y0=bt+(reverseEnd?2:1)*t;
                        double shift=y0-d("linerSideInset");
                        double mainWidth=x1-x0-shift;
                        if(left)x0+=shift;else x1-=shift;
                        double z0=-d(left?"leftLinerHeight":"rightLinerHeight")/2;
                        Need(mainWidth>0,"对开门内衬缩边后需要保留有效裱贴区域。");
                        p.Patch("door-liner",new[]{x0,bottomY,x1,b[3]},new[]{left?-L/2+y0:d("doorSeam")/2,z0,-H+y0},xAxis,yAxis);
                        // Liners use the doors' hinge points and angles, so they swing with the
                        // doors.
                        p.Opening("door-liner",new[]{left?-L/2:L/2,0,-H-(completeWrap?0:t)},yAxis,left?110:-110);
                    }
                    model=p.Model();
                    if(completeWrap&&(id=="shellWrap"||id=="leftLiner"||id=="rightLiner")){
                        // In complete wrap the folded faces become supports, and the model is
                        // replaced by one flat patch over the whole piece bounds at t/2, carrying
                        // the board thickness and supports under doorCase or doorLiner.
                        var support=model["faces"];var wrapPiece=new AssembledPiece(geometry,pieces[id],t);wrapPiece.Patch("continuous-paper",b,new[]{b[0],b[1],t/2},xAxis,yAxis);model=wrapPiece.Model();model[id=="shellWrap"?"doorCase":"doorLiner"]=new Dictionary<string,object>{{"boardThickness",bt},{"supports",support}};
                    }
                    components.Add(new Dictionary<string,object>{{"role",id},{"pieceId",id},{"label",pieces[id]["name"]},{"rootTransform",rootTransform},{"openingVector",new[]{0.0,0,0}},{"model",model}});
                }
            }
            if(completeWrap){
                var tray=O(components.Single(c=>S(c,"pieceId")=="trayWrapFull")["model"]);var trayBoard=O(components.Single(c=>S(c,"pieceId")=="trayBoard")["model"]);tray["rigidTray"]=new Dictionary<string,object>{{"kind","paper"},{"support",trayBoard}};
                // Each liner's doorLiner entry gets the shell wrap model as caseSupport.
                foreach(var id in new[]{"leftLiner","rightLiner"})O(O(components.Single(c=>S(c,"pieceId")==id)["model"])["doorLiner"])["caseSupport"]=O(components.Single(c=>S(c,"pieceId")=="shellWrap")["model"]);
            }
            return new Dictionary<string,object>{{"schema","dieline-preview-3d-pair/1"},{"pairId",identity},{"sourceMode","single-instance"},{"kind","rigid-double-door"},{"label",rigid["name"]},{"units","mm"},{"components",components.ToArray()}};
        }
    }
}
