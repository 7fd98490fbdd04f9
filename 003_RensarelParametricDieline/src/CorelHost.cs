/*
 * Turns a prepared dieline request into CorelDRAW shapes, computing geometry either locally
 * through TemplateEngine or through the cloud rules service in RulesClient. The
 * IPreparedDocumentHost members share one PreparedGeneration state and are called in order:
 * Compute resolves templates and returns a dictionary holding "geometry", "pair" or a cloud result
 * with a "taskId"; BeginCommit journals cloud tasks; Commit rechecks the selected dieline and
 * draws; Complete records the outcome. Compute stores AccountKey on the state, and BeginCommit
 * requires it to be unchanged. Cloud results are checked for shape kind, piece count, template
 * revision and error diagnostics before anything is drawn. A separate path draws a box assembly as
 * one group per component, and two helpers carry the include-dimensions choice into the geometry.
 */
using ParametricDieline;
using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using VGC = Corel.Interop.VGCore;

namespace Rensarel.ParametricDieline
{
    public sealed partial class CorelHost : IPreparedDocumentHost
    {
        /// <summary>
        /// Picks the template model a generation uses. A saved copy from the existing dieline wins
        /// first, then a cloud rule reference, then the local template file. The local path
        /// requires that the template is not in the recycle bin and that its revision still equals
        /// the requested one.
        /// </summary>
        private Dictionary<string, object> ResolveGenerationTemplate(Dictionary<string, object> requested, Dictionary<string, object> saved,
            bool snapshot, bool trial)
        {
            // The saved model is reused only when identity, revision and cloud/local source all
            // match. For example, a request for revision 3 against a saved revision 2 falls
            // through, and a fresh load is used instead.
            if (snapshot && saved != null && SameTemplate(requested, saved) &&
                Num(requested, "revision", 0) == Num(saved, "revision", 0)
                && IsCloudTemplate(requested) == IsCloudTemplate(saved))
            {
                return CheckedGenerationModel(saved, trial);
            }
            // Snapshots go to the cloud only when the requested template is itself a cloud
            // template. Fresh requests also go there when cloud rules are enabled and the id is
            // not a local template id.
            if (IsCloudTemplate(requested) || (!snapshot && RulesClient.CloudRules &&
                !IsLocalTemplateId(S(requested, "id", ""))))
            {
                Need(RulesClient.CloudRules, "当前安装配置尚未启用云端盒型规则。");
                var reference = RuleReference(requested);
                // The returned reference stands in for the model. CheckedGenerationModel is
                // skipped on this path because the cloud geometry is validated later in
                // ValidateCloudResult.
                reference["source"] = "cloud";
                return reference;
            }
            string id = S(requested, "id", "");
            // The deleted-template file is checked before loading, so a binned template is refused
            // rather than loaded.
            Need(!File.Exists(DeletedTemplatePath(id)), "盒型已移入回收站，请恢复或读取已有刀版继续使用。");
            Dictionary<string, object> local = LoadTemplate(id, 0);
            // A revision mismatch means the template was saved again after the request was
            // prepared.
            Need(Num(local, "revision", 0) == Num(requested, "revision", 0), "母版已有新版本，请重新载入。");
            return CheckedGenerationModel(local, trial);
        }

        /// <summary>
        /// Local models must contain "parts" and have state "ready". Their material must be
        /// "sampled" unless this is a trial run. Cloud models are returned unchecked.
        /// </summary>
        private static Dictionary<string, object> CheckedGenerationModel(Dictionary<string, object> model, bool trial)
        {
            if (IsCloudTemplate(model)) return model;
            Need(model.ContainsKey("parts") && S(model, "state", "") == "ready", "请先验证并保存为可生成母版。");
            Need(S(Obj(model["material"]), "status", "") == "sampled" || trial, "请确认生成试算刀版，并按实际材料打样。");
            return model;
        }

        /// <summary>
        /// The cancellation token is checked once on entry and then passed to the cloud call. Box
        /// assemblies take the first branch; single and lid/base requests take the second.
        /// </summary>
        object IPreparedDocumentHost.Compute(object state, System.Threading.CancellationToken cancellation)
        {
            var capture = (PreparedGeneration)state;
            cancellation.ThrowIfCancellationRequested();
            if (capture.Assembly != null)
            {
                Dictionary<string, object> priorLid = null;
                Dictionary<string, object> priorBase = null;
                // A prior record from a box assembly stores both templates. Any other prior record
                // stores one template, which then serves as the saved copy for both lid and base.
                if (capture.Snapshot)
                {
                    if (capture.Prior.ContainsKey("boxAssembly"))
                    {
                        Dictionary<string, object> priorAssembly = Obj(capture.Prior["boxAssembly"]);
                        priorLid = Obj(priorAssembly["lidTemplate"]);
                        priorBase = Obj(priorAssembly["baseTemplate"]);
                    }
                    else
                        priorLid = priorBase = Obj(capture.Prior["template"]);
                }
                Dictionary<string, object> assembly = capture.Assembly;
                Dictionary<string, object> lid = ResolveGenerationTemplate(Obj(assembly["lidTemplate"]), priorLid, capture.Snapshot, capture.Trial);
                Dictionary<string, object> bottom = ResolveGenerationTemplate(Obj(assembly["baseTemplate"]), priorBase, capture.Snapshot, capture.Trial);
                // Both halves must share one source, because a single cloud request or a single
                // local call builds the whole pair.
                Need(IsCloudTemplate(lid) == IsCloudTemplate(bottom), "组合双方请选择同为云端或同为本地的盒型。");
                // The resolved templates are written back into capture.Assembly.
                // ValidateCloudResult reads its expected templates from there, so this must happen
                // before the cloud call.
                assembly["lidTemplate"] = lid;
                assembly["baseTemplate"] = bottom;
                if (IsCloudTemplate(lid))
                {
                    var cloud = new Dictionary<string, object> { { "kind", "boxAssembly" }, { "assembly", CloudAssembly(assembly) } };
                    // The account used for the request is kept on the state, and BeginCommit
                    // refuses to journal if the account has changed since.
                    capture.AccountKey = RulesClient.AccountKey;
                    cloud["requestId"] = capture.RequestId;
                    cloud["trial"] = capture.Trial;
                    var boxResult = RulesClient.GenerateRules(cloud, capture.AccountKey, cancellation);
                    // A cloud reply is accepted only if "ok" is true, the status is "computed",
                    // the taskId is non-empty and the requestId echoes ours.
                    Need(boxResult.ContainsKey("ok") && Convert.ToBoolean(boxResult["ok"]) &&
                        S(boxResult, "status", "") == "computed" && S(boxResult, "taskId", "") != "" &&
                        S(boxResult, "requestId", "") == capture.RequestId, "云端任务响应无效。");
                    ValidateCloudResult(capture, boxResult);
                    return boxResult;
                }
                return new Dictionary<string, object>
                {
                    { "pair", TemplateEngine.GenerateBoxAssembly(lid, bottom, Obj(assembly["outer"]),
                        Obj(assembly["lidInput"]), Obj(assembly["baseInput"]), Obj(assembly["options"])) }
                };
            }
            // With no prior record, prior is null, and ResolveGenerationTemplate skips the
            // saved-copy reuse.
            var prior = capture.Prior == null ? null : Obj(capture.Prior["template"]);
            // Replacing capture.Model matters because ValidateCloudResult compares the returned
            // template against it.
            capture.Model = ResolveGenerationTemplate(capture.Model, prior, capture.Snapshot, capture.Trial);
            // An update must stay on the same template. A revision change or a switch between
            // cloud and local is allowed only when the caller confirmed an upgrade.
            if (capture.Update)
            {
                Need(SameTemplate(capture.Model, prior), "更新需要同一母版，其他母版请生成副本。");
                Need(Num(capture.Model, "revision", 0) == Num(prior, "revision", 0) || capture.Upgrade,
                    "请确认将刀版升级到当前母版版本。");
                Need(IsCloudTemplate(capture.Model) == IsCloudTemplate(prior) || capture.Upgrade, "盒型计算来源变化，请确认升级后更新。");
            }
            if (IsCloudTemplate(capture.Model))
            {
                // The presence of Options selects the lid/base kind; without Options the request
                // is a single dieline.
                var cloud = new Dictionary<string, object>
                {
                    { "kind", capture.Options == null ? "single" : "lidBase" },
                    { "template", RuleReference(capture.Model) },
                    { "input", capture.Input },
                    { "options", capture.Options ?? new Dictionary<string, object>() }
                };
                capture.AccountKey = RulesClient.AccountKey;
                cloud["requestId"] = capture.RequestId; cloud["trial"] = capture.Trial;
                var result = RulesClient.GenerateRules(cloud, capture.AccountKey, cancellation);
                Need(result.ContainsKey("ok") && Convert.ToBoolean(result["ok"]) &&
                    S(result, "status", "") == "computed" && S(result, "taskId", "") != "" &&
                    S(result, "requestId", "") == capture.RequestId, "云端任务响应无效。");
                ValidateCloudResult(capture, result);
                return result;
            }
            // The local lid/base and single paths return the same "pair"/"geometry" keys that the
            // cloud path returns, so Commit treats both sources alike.
            if (capture.Options != null)
                return new Dictionary<string, object> { { "pair", TemplateEngine.GenerateLidBase(capture.Model, capture.Input,
                    capture.Options) } };
            return new Dictionary<string, object> { { "geometry", TemplateEngine.GenerateTemplate(capture.Model, capture.Input) } };
        }
        /// <summary>
        /// A pair is expected whenever an assembly or lid/base options were requested. The reply
        /// must then contain exactly one of "pair" and "geometry", matching that expectation.
        /// </summary>
        private void ValidateCloudResult(PreparedGeneration capture, Dictionary<string, object> result)
        {
            bool pair = capture.Assembly != null || capture.Options != null;
            Need(result.ContainsKey(pair ? "pair" : "geometry") && !result.ContainsKey(pair ? "geometry" : "pair"),
                "云端返回的刀版类型不匹配。");
            // Pieces are ordered base first, then lid, and the loop below relies on index 0 being
            // the base.
            Dictionary<string, object>[] pieces = pair
                ? new[] { Obj(Obj(result["pair"])["base"]), Obj(Obj(result["pair"])["lid"]) }
                : new[] { Obj(result["geometry"]) };
            // A piece with rigidBox counts its listed pieces, one with displayPieces counts those,
            // and any other piece counts as one; each count is at least 1. For example, a base
            // with a rigidBox of 3 pieces plus a plain lid expects a pieceCount of 4.
            int expectedPieces = pieces.Sum(piece =>
                piece.ContainsKey("rigidBox") ? Math.Max(1, Arr(Obj(piece["rigidBox"])["pieces"]).Length) :
                piece.ContainsKey("displayPieces") ? Math.Max(1, Arr(piece["displayPieces"]).Length) : 1);
            Need(Num(result, "pieceCount", 0) == expectedPieces, "云端返回的刀版片数不匹配。");
            for (int i = 0; i < pieces.Length; i++)
            {
                Dictionary<string, object> geometry = pieces[i];
                Validate(geometry);
                // Without an assembly, both lid/base pieces are compared against the same
                // capture.Model.
                Dictionary<string, object> expected =
                    capture.Assembly == null ? capture.Model :
                    Obj(capture.Assembly[i == 0 ? "baseTemplate" : "lidTemplate"]);
                Dictionary<string, object> template = Obj(geometry["template"]);
                Need(IsCloudTemplate(template) && SameTemplate(template, expected) &&
                    Num(template, "revision", 0) == Num(expected, "revision", 0),
                    "云端返回的盒型版本不匹配。");
                Need(!Arr(geometry["diagnostics"]).Select(Obj).Any(entry => S(entry, "severity", "") == "error"),
                    "云端刀版存在生成错误。");
                // Each piece is stamped with the task id, request id and total piece count, so the
                // drawn shapes keep a link to the cloud task.
                geometry["cloudTask"] = new Dictionary<string, object> {
                    { "taskId", S(result, "taskId", "") }, { "requestId", capture.RequestId },
                    { "pieceCount", expectedPieces } };
            }
        }

        /// <summary>
        /// A new journal object is built on every access, rooted at a DrawTasks folder under the
        /// rules client's state root.
        /// </summary>
        private CloudDrawJournal DrawJournal => new CloudDrawJournal(Path.Combine(RulesClient.StateRoot, "DrawTasks"));

        /// <summary>
        /// Only cloud results, which carry a taskId, are journaled; locally computed results pass
        /// through untouched.
        /// </summary>
        void IPreparedDocumentHost.BeginCommit(object state, object computation)
        {
            var capture = (PreparedGeneration)state;
            Dictionary<string, object> result = Obj(computation);
            if (result.ContainsKey("taskId"))
            {
                Need(RulesClient.AccountKey == capture.AccountKey, "账号已变化，请重新发起操作。");
                DrawJournal.Begin(capture.AccountKey, S(result, "taskId", ""), capture.RequestId,
                    Convert.ToInt32(result["pieceCount"]));
            }
        }

        /// <summary>
        /// For snapshots and updates, the dieline is read again and must still match both the token
        /// and the serialized geometry captured when the request was prepared. This rejects edits
        /// made while Compute ran. The drawing step then merges the output options into the
        /// geometry.
        /// </summary>
        object IPreparedDocumentHost.Commit(object state, object computation)
        {
            var capture = (PreparedGeneration)state;
            Dictionary<string, object> result = Obj(computation);
            if (capture.Snapshot || capture.Update)
            {
                Shape current = SelectedTemplate(Doc(false), capture.Token);
                Dictionary<string, object> info = Read(current);
                Need(InstanceKey(current, info) == capture.Token, "选中刀版已变化，请重新读取。");
                Need(Json.Serialize(info["geometry"]) == capture.PriorJson, "刀版参数已变化，请重新读取后生成。");
                if (capture.Update) CheckParametricGeometry(current, Obj(info["geometry"]));
            }
            return result.ContainsKey("pair")
                ? GenerateLidBasePair(WithDielineOutput(Obj(result["pair"]), capture.OutputOptions))
                : Generate(WithDielineOutput(Obj(result["geometry"]), capture.OutputOptions), capture.Update);
        }

        /// <summary>
        /// Records success or the error code for cloud tasks, closing the journal entry opened in
        /// BeginCommit.
        /// </summary>
        void IPreparedDocumentHost.Complete(object state, object computation, bool succeeded, string errorCode)
        {
            var capture = (PreparedGeneration)state;
            Dictionary<string, object> result = Obj(computation);
            if (result.ContainsKey("taskId"))
                DrawJournal.Finish(capture.AccountKey, S(result, "taskId", ""), succeeded, errorCode);
        }
        void IPreparedDocumentHost.RetryAcknowledgements(System.Threading.CancellationToken cancellation)
        { DrawJournal.Retry(RulesClient, cancellation); }
        /// <summary>
        /// Collects the dieline roots behind the current selection. For a group that is not itself
        /// artwork, every descendant carrying a dieline record is added. If nothing is found, the
        /// active shape is tried. Duplicates are removed by StaticID, keeping the first.
        /// </summary>
        private Shape[] SelectedDielineRoots(Document document)
        {
            var result = new List<Shape>();
            foreach (Shape shape in App.ActiveSelectionRange)
            {
                Shape artwork = ArtworkRoot(document, shape);
                if (artwork != null) result.Add(artwork);
                else if (shape.Type == cdrShapeType.cdrGroupShape)
                    result.AddRange(Walk(shape.Shapes).Where(child => Read(child) != null));
            }
            if (result.Count == 0 && document.ActiveShape != null)
            {
                Shape artwork = ArtworkRoot(document, document.ActiveShape);
                if (artwork != null) result.Add(artwork);
            }
            return result.GroupBy(shape => shape.StaticID).Select(group => group.First()).ToArray();
        }
        /// <summary>
        /// Finds every component group of the assembly that root belongs to. All candidates must be
        /// on the same page, carry the same assemblyId, and have the same assembly geometry
        /// fingerprint. Their pieceIds, once sorted, must equal the stored component ids exactly.
        /// </summary>
        private Shape[] ComponentRoots(Document document, Shape root, Dictionary<string, object> record)
        {
            string identity = S(record, "assemblyId", "");
            Shape[] selected = SelectedDielineRoots(document);
            // The selection is used only when it holds more than one dieline including root.
            // Selecting a single component therefore falls back to scanning root's page for the
            // same assemblyId.
            Shape[] candidates = selected.Length > 1 && selected.Any(shape => shape.StaticID == root.StaticID)
                ? selected
                : Walk(root.Page.Shapes).Where(shape =>
                {
                    Dictionary<string, object> item = Read(shape);
                    return item != null && S(item, "assemblyId", "") == identity;
                }).ToArray();
            string[] stored = DielineComponentGeometry.Split(Obj(record["assemblyGeometry"]))
                .Select(g => S(g, "componentId", "")).OrderBy(id => id).ToArray();
            string hash = Preview3DModel.Fingerprint(Obj(record["assemblyGeometry"]));
            Need(candidates.Length == stored.Length && candidates.Select(shape => S(Read(shape), "pieceId", ""))
                .OrderBy(id => id).SequenceEqual(stored), "请选中同套组合盒的全部组件群组，或在当前页面保留一套完整组件。");
            Need(candidates.All(shape => shape.Page.Index == root.Page.Index &&
                S(Read(shape), "assemblyId", "") == identity &&
                Preview3DModel.Fingerprint(Obj(Read(shape)["assemblyGeometry"])) == hash),
                "所选组件需要来自同一套组合盒和同一参数版本。");
            return candidates;
        }
        /// <summary>
        /// Draws each component of an assembly as its own group, working in millimetres with
        /// optimization on. All changes go into one command group. If the work does not complete,
        /// that group is undone and the previous selection restored. Units and optimization are
        /// restored in every case.
        /// </summary>
        private string GenerateComponentGroups(Dictionary<string, object> geometry, bool update)
        {
            Validate(geometry);
            Dictionary<string, object>[] components = DielineComponentGeometry.Split(geometry);
            Document doc = Doc(true);
            cdrUnit oldUnits = doc.Unit;
            bool oldOptimization = App.Optimization;
            bool changed = false, complete = false;
            Document originalDocument = selectedDoc;
            string originalSelection = selected;
            try
            {
                doc.Unit = cdrUnit.cdrMillimeter; App.Optimization = true;
                Layer layer = DefaultDielineLayer(doc);
                // The offset centres the cut bounds on the page; indices 0 and 2 are the x
                // extents, 1 and 3 the y extents. For example, cut x from 0 to 200 on a page
                // centred at 150 gives dx = 50.
                double[] cutBounds = Bounds(geometry, "cut"); double dx = doc.ActivePage.CenterX - (cutBounds[0] + cutBounds[2]) / 2.0;
                double dy = doc.ActivePage.CenterY - (cutBounds[1] + cutBounds[3]) / 2.0;
                var existing = new Dictionary<string, Shape>();
                var origins = new Dictionary<string, double[]>();
                var artwork = new Dictionary<string, ArtworkState>();
                // An update keys the existing groups by pieceId, and the component set must be
                // unchanged. Each group's origin and artwork state are captured before anything is
                // redrawn.
                if (update)
                {
                    Shape first = Current(doc); Dictionary<string, object> record = Read(first);
                    Need(SameTemplate(Obj(Obj(record["assemblyGeometry"])["template"]), Obj(geometry["template"])), "请选择同一组合盒进行更新。");
                    existing = ComponentRoots(doc, first, record).ToDictionary(shape => S(Read(shape), "pieceId", ""));
                    Need(existing.Keys.OrderBy(id => id).SequenceEqual(components.Select(g => S(g, "componentId", "")).OrderBy(id => id)),
                        "当前参数改变了组件数量，请生成一套新的组合盒刀版。");
                    foreach (var item in existing)
                    {
                        var componentGeometry = Obj(Read(item.Value)["geometry"]); CheckParametricGeometry(item.Value, componentGeometry);
                        origins.Add(item.Key, ArtworkOrigin(item.Value, componentGeometry));
                        artwork.Add(item.Key, CaptureArtwork(doc, item.Value, componentGeometry));
                    }
                }
                else
                {
                    var existingRoots = Roots(doc);
                    // New assemblies are placed 30 mm right of the rightmost existing root while
                    // staying vertically centred. For example, a right edge at 400 and a cut left
                    // of 10 give dx = 420.
                    if (existingRoots.Count > 0) dx = existingRoots.Max(shape => shape.RightX) + 30 - cutBounds[0];
                }
                // A fresh assemblyId is issued on every run, updates included, so only the pieces
                // written in this call share it.
                string assemblyId = Guid.NewGuid().ToString("N");
                var result = App.CreateShapeRange();
                // changed is set right after the command group opens, so the finally block always
                // closes it.
                doc.BeginCommandGroup(update ? "更新组合盒组件刀版" : "生成组合盒组件刀版"); changed = true;
                foreach (var component in components)
                {
                    string pieceId = S(component, "componentId", "");
                    Shape previous; existing.TryGetValue(pieceId, out previous);
                    // Updated pieces keep their stored origins, while new components all use the
                    // same offset dx, dy.
                    double px = previous == null ? dx : origins[pieceId][0];
                    double py = previous == null ? dy : origins[pieceId][1];
                    string sourceIdentity = previous == null ? null : SourceIdentity(previous);
                    if (previous != null) previous.Locked = false;
                    var pieceShapes = App.CreateShapeRange();
                    Shape cut = null;
                    // Zones are drawn in this fixed order, and empty zones are skipped. Cut and
                    // crease use the CutContour spot colour; vGroove is RGB(0,70,220) and
                    // reference is RGB(0,150,70).
                    foreach (string zone in new[] { "cut", "crease", "vGroove", "reference" })
                    {
                        if (Arr(component[zone]).Length == 0) continue;
                        Color color = zone == "cut" || zone == "crease" ? Spot("CutContour") : App.CreateRGBColor(0, zone == "reference" ? 150 : 70, zone == "vGroove" ? 220 : 70);
                        Shape line = LineSegments(doc, layer, component, zone, px, py, color);
                        if (zone == "cut") cut = line;
                        if (zone == "vGroove") line.Name = "V槽开槽_V_GROOVE";
                        if (zone == "reference") line.Name = "裱贴定位_PAPER_REFERENCE";
                        // When updating, each new zone takes the outline width, colour and
                        // overprint of the first curve in the previous piece's matching zone.
                        Shape book = previous == null ? null : BookProcess(previous, zone);
                        LinkIdentity(line, book == null ? null : SourceIdentity(book));
                        if (book != null)
                        {
                            Shape geometryPath = CurveShapes(book).First();
                            foreach (Shape mark in CurveShapes(line))
                            {
                                mark.Outline.Width = geometryPath.Outline.Width;
                                mark.Outline.Color.CopyAssign(geometryPath.Outline.Color);
                                mark.OverprintOutline = geometryPath.OverprintOutline;
                            }
                        }
                        pieceShapes.Add(line);
                    }
                    var pieceGeometry = new Dictionary<string, object>(component)
                    {
                        ["title"] = S(geometry, "title", "") + " · " + S(component, "componentName", "")
                    };
                    AddDielineHeading(layer, pieceShapes, pieceGeometry, px, py);
                    RegenerateWindows(doc, previous, geometry, layer, px, py, pieceShapes);
                    // The old group is dissolved. Children marked as helpers are deleted, and the
                    // rest are kept in the new group.
                    if (previous != null) foreach (Shape child in previous.UngroupEx())
                        {
                            if (child.Properties.Exists("Rensarel.Helper", 0)) child.Delete();
                            else pieceShapes.Add(child);
                        }
                    Shape piece = pieceShapes.Group();
                    piece.Name = S(geometry, "title", "") + " · " + S(component, "componentName", "") + " · R" + S(Obj(geometry["template"]), "revision", "");
                    LinkIdentity(piece, sourceIdentity);
                    // The record stores the full assembly geometry alongside this component.
                    // Storing the whole assembly is what lets ComponentRoots and the 3D view work
                    // from any one piece.
                    Write(piece, new Dictionary<string, object>
                    {
                        ["geometry"] = component, ["assemblyGeometry"] = geometry, ["assemblyId"] = assemblyId,
                        ["pieceId"] = pieceId, ["instanceToken"] = Guid.NewGuid().ToString("N"),
                        ["originX"] = px, ["originY"] = py, ["baseCutWidth"] = cut.SizeWidth, ["baseCutHeight"] = cut.SizeHeight,
                        ["created"] = DateTime.UtcNow.ToString("o")
                    });
                    FinishArtwork(doc, piece, component, px, py, previous == null ? new ArtworkState() : artwork[pieceId], false);
                    result.Add(piece);
                }
                // ShapeRange items are 1-based, so result[1] is the first generated piece, which
                // becomes the remembered selection.
                selectedDoc = doc; selected = Key(result[1]); doc.ClearSelection(); layer.Activate();
                complete = true;
                return "OK|" + selected + "|组合盒已按组件分别生成群组，可选择任一组件读取整套 3D。";
            }
            finally
            {
                if (changed) doc.EndCommandGroup();
                if (changed && !complete)
                {
                    // A failing undo is ignored, so that the selection and the document settings
                    // are still restored.
                    try { doc.Undo(1); } catch { }
                    selectedDoc = originalDocument; selected = originalSelection;
                }
                doc.Unit = oldUnits; App.Optimization = oldOptimization; App.Refresh();
            }
        }
        /// <summary>
        /// Reads the output choice from the last argument. It returns null when there is no
        /// "dielineOutput". Otherwise that entry must hold exactly one key, a boolean
        /// "includeDimensions", and a fresh copy of it is returned.
        /// </summary>
        private static Dictionary<string, object> DielineOutputOptions(object[] args)
        {
            var final = args.LastOrDefault() as Dictionary<string, object>;
            if (final == null || !final.ContainsKey("dielineOutput")) return null;
            var outputOptions = final["dielineOutput"] as Dictionary<string, object>;
            object value;
            Need(outputOptions != null && outputOptions.Count == 1 &&
                outputOptions.TryGetValue("includeDimensions", out value) && value is bool,
                "请选择是否生成尺寸信息。");
            return new Dictionary<string, object> { { "includeDimensions", outputOptions["includeDimensions"] } };
        }

        /// <summary>
        /// Returns a shallow copy with "outputOptions" added, so the caller's geometry is not
        /// modified.
        /// </summary>
        private static Dictionary<string, object> WithDielineOutput(Dictionary<string, object> geometry,
            Dictionary<string, object> options)
        {
            if (options == null) return geometry;
            return new Dictionary<string, object>(geometry) {
                ["outputOptions"] = new Dictionary<string, object>(options) };
        }

        /// <summary>
        /// Dimensions are included by default whenever no boolean choice was recorded.
        /// </summary>
        private static bool IncludeOutputDimensions(Dictionary<string, object> geometry)
        {
            object value;
            if (geometry.TryGetValue("outputOptions", out value) && value is Dictionary<string, object> options &&
                options.TryGetValue("includeDimensions", out value) && value is bool)
                return (bool)value;
            return true;
        }
    }
}
