/*
 * Adds window cut-outs to dieline faces in a CorelDRAW document and collects the data for a 3D
 * preview of those dielines. GetDieline3DPreview picks a root shape and passes it to one of three
 * capture paths: tray, sheet assembly, or a single part built with CapturePreviewPart. A capture
 * stores its result in previewPlateContext, plus previewPairContexts and previewPairId for
 * assemblies. DielineWindow later checks those cached contexts against the live shapes, so a
 * preview must be read before a window can be placed. Every entry point switches the document to
 * millimetres and restores the old unit in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using CdrApplication = global::Corel.Interop.VGCore.Application;
using CdrAngleUnit = global::Corel.Interop.VGCore.cdrAngleUnit;
using CdrArrowHead = global::Corel.Interop.VGCore.ArrowHead;
using CdrImportFilter = global::Corel.Interop.VGCore.cdrImportFilter;
using CdrExportFilter = global::Corel.Interop.VGCore.cdrExportFilter;
using CdrTextSizeUnit = global::Corel.Interop.VGCore.cdrTextSizeUnit;
using CdrTriState = global::Corel.Interop.VGCore.cdrTriState;
using CdrUnit = global::Corel.Interop.VGCore.cdrUnit;
using CdrFont = global::Corel.Interop.VGCore.Font;
using CdrDocument = global::Corel.Interop.VGCore.Document;
using CdrFrame = global::Corel.Interop.VGCore.Frame;
using CdrPage = global::Corel.Interop.VGCore.Page;
using CdrRect = global::Corel.Interop.VGCore.Rect;
using CdrShape = global::Corel.Interop.VGCore.Shape;
using CdrShapeType = global::Corel.Interop.VGCore.cdrShapeType;
using CdrShapeRange = global::Corel.Interop.VGCore.ShapeRange;
using CdrSpot = global::Corel.Interop.VGCore.Spot;
using CdrTransformationType = global::Corel.Interop.VGCore.cdrTransformationType;
using CdrOutlineLineCaps = global::Corel.Interop.VGCore.cdrOutlineLineCaps;
using CdrOutlineLineJoin = global::Corel.Interop.VGCore.cdrOutlineLineJoin;
using CdrOutlineStyle = global::Corel.Interop.VGCore.OutlineStyle;
using CdrVertexType = global::Corel.Interop.VGCore.cdrVertexType;
using CdrPropertyType = global::Corel.Interop.VGCore.cdrPropertyType;
using ParametricDieline;

namespace Rensarel.ParametricDieline
{
    public sealed partial class CorelHost : IPreparedDocumentHost
    {
        /// <summary>
        /// A call with commit false is a dry run that returns a stamp and the fitted ring without
        /// editing anything. A call with commit true draws or adopts the window shape, and when
        /// args[1] is present it must equal the stamp from the dry run.
        /// </summary>
        object DielineWindow(object[] args, bool commit)
        {
            var doc = Doc();
            // A preview must already have been read from this same document, because every
            // candidate below comes from the cached contexts.
            Need(previewPlateContext != null && PreviewComIdentity.Same(doc, previewPlateContext.Document),
                "请先读取需要开窗的刀版。");
            var req = Obj(args[0]);
            var kind = S(req, "kind");
            var usingSelection = kind == "selected";
            // A single plate is wrapped under the key "single", so a "part" filter in the request
            // only matches that plate when it is "single" or empty.
            var targets = previewPairContexts.Count > 0
                ? previewPairContexts
                : new Dictionary<string, PreviewPlateContext> { { "single", previewPlateContext } };
            // The finally block uses these flags: group means a command group is open, changed
            // means the document was edited, and committed means the edit finished.
            var oldUnit = doc.Unit;
            var group = false;
            var changed = false;
            var committed = false;
            try
            {
                doc.Unit = CdrUnit.cdrMillimeter;
                CdrShape authoredSelection = null;
                if (usingSelection)
                {
                    authoredSelection = SelectedWindowShape();
                    // The selection id from the dry run must still match, so a commit cannot act
                    // on a shape selected after the check.
                    if (req.ContainsKey("selectionId"))
                        Need(authoredSelection.StaticID.ToString() == S(req, "selectionId"),
                            "选中的图形已变化。请选好窗形再点击开窗。");
                }
                // Tuple items: 1 part key, 2 context, 3 loaded model with existing windows, 4
                // face, 5 window path after any shift, 6 shifted ring, 7 placement.
                var candidates = new List<Tuple<string, PreviewPlateContext, Dictionary<string, object>,
                    Dictionary<string, object>, Dictionary<string, object>, double[][], Preview3DPlacement>>();
                foreach (var target in targets)
                {
                    if (S(req, "part") != "" && S(req, "part") != target.Key) continue;
                    var context = target.Value;
                    var root = context.Root;
                    // Only plates on the active page can receive the window.
                    if (!PreviewComIdentity.Same(root.Page, doc.ActivePage)) continue;
                    var record = Read(root);
                    // The instance key and geometry fingerprint must still equal the values stored
                    // at capture time, or the cached faces no longer describe the shape.
                    Need(record != null
                        && InstanceKey(root, record) == context.InstanceToken
                        && Preview3DModel.Fingerprint(Obj(record["geometry"])) == context.GeometryHash,
                        "目标刀版已更新，请重新读取。");
                    if (usingSelection)
                    {
                        // Walks up to the nearest group that carries a record. If that group is a
                        // different dieline, this target is skipped. A loose shape with no such
                        // group leaves every target on the page as a candidate.
                        var groupNode = authoredSelection.ParentGroup;
                        while (groupNode != null && Read(groupNode) == null) groupNode = groupNode.ParentGroup;
                        if (groupNode != null && !PreviewComIdentity.Same(groupNode, root)) continue;
                    }
                    var placement = RegisteredPreviewPlacement(root, Obj(record["geometry"]));
                    // The model is loaded with the windows already in the document, so the fit
                    // test below also checks against existing openings.
                    var loadedModel = ApplyDocumentWindows(root, context.WindowSource, placement);
                    var windowModel = usingSelection
                        ? ReadWindowPath(authoredSelection, placement)
                        : Preview3DModel.StandardWindow(kind, Num(req, "width"), Num(req, "height"), Num(req, "radius"));
                    var outer = Preview3DModel.WindowRing(windowModel);
                    var opening = Preview3DModel.WindowBounds(outer);
                    foreach (var faceModel in Arr(loadedModel["faces"]).Select(Obj))
                    {
                        var faceId = S(faceModel, "id");
                        // Faces with sourceCopy above zero are skipped, so only original faces are
                        // tested.
                        if (Num(faceModel, "sourceCopy") > 0) continue;
                        if (S(req, "face") != "" && S(req, "face") != faceId) continue;
                        // The face's first contour gives the bounds used to anchor the window.
                        var bounds = Preview3DModel.WindowBounds(Preview3DModel.WindowContours(faceModel)[0]);
                        var mapped = windowModel;
                        var ring = outer;
                        // Standard windows are always positioned. A selected shape is positioned
                        // only when the request sets "positioned", and positioning needs both a
                        // face and a part.
                        if (!usingSelection || Convert.ToBoolean(req["positioned"]))
                        {
                            Need(S(req, "face") != "" && S(req, "part") != "",
                                "请在展开图点选要定位的盒面。");
                            var delta = new double[2];
                            for (var axis = 0; axis < 2; axis++)
                            {
                                var anchor = S(req, axis == 0 ? "horizontal" : "vertical");
                                // Shift per axis = face anchor − opening anchor ± offset, where
                                // the offset is subtracted for "max". Example: face anchor 40,
                                // opening anchor 15, anchor "max", offset 3 gives 40 − 15 − 3 =
                                // 22.
                                delta[axis] = Preview3DModel.WindowAnchor(bounds, axis, anchor)
                                    - Preview3DModel.WindowAnchor(opening, axis, anchor)
                                    + (anchor == "max" ? -1 : 1) * Num(req, axis == 0 ? "x" : "y");
                            }
                            // The path and its ring are shifted by the same delta, so the fit test
                            // and the shape drawn later agree.
                            mapped = Preview3DModel.MapWindow(windowModel,
                                (x, y) => new[] { x + delta[0], y + delta[1] });
                            ring = outer
                                .Select(p => new[] { p[0] + delta[0], p[1] + delta[1] })
                                .ToArray();
                        }
                        // A face becomes a candidate only if the shifted ring fits inside it.
                        if (Preview3DModel.WindowFits(faceModel, ring))
                            candidates.Add(Tuple.Create(target.Key, context, loadedModel, faceModel, mapped, ring, placement));
                    }
                }
                // Exactly one candidate is accepted: none fails here, and several overlapping
                // faces fail on the next line and ask the user to choose a part and face.
                Need(candidates.Count > 0, "窗口必须完整落在当前页面的一张盒面内。请检查位置、折线和已有开孔。");
                Need(candidates.Count == 1, "这里有多个盒面重叠。请展开“窗形与定位”，选择部件和目标盒面。");
                var selected = candidates[0];
                var parentShape = selected.Item2.Root;
                var face = S(selected.Item4, "id");
                // Records the new ring on the selected face of the loaded model.
                Preview3DModel.AddWindowRing(selected.Item3, face, selected.Item6);
                var metadata = new Dictionary<string, object>
                {
                    { "face", face },
                    { "piece", S(selected.Item3, "sourcePiece") },
                    { "horizontal", S(req, "horizontal") },
                    { "vertical", S(req, "vertical") }
                };
                // The stamp covers the root, instance, selection id, anchor metadata and path. A
                // change to any of them between the check and the commit makes the comparison
                // against args[1] fail.
                var fingerprint = Preview3DModel.Fingerprint(new Dictionary<string, object>
                {
                    { "root", parentShape.StaticID },
                    { "instance", selected.Item2.InstanceToken },
                    { "selection", authoredSelection == null ? (int?)null : authoredSelection.StaticID },
                    { "window", metadata },
                    { "path", selected.Item5 }
                });
                var result = new
                {
                    stamp = fingerprint,
                    part = selected.Item1,
                    face,
                    ring = selected.Item6,
                    bounds = Preview3DModel.WindowBounds(selected.Item6)
                };
                // A dry run returns here, before any command group or edit, so the finally block
                // only restores the unit.
                if (!commit) return result;
                if (args.Length > 1)
                    Need(fingerprint == Convert.ToString(args[1]), "窗形或参数已变化，请重新检查窗位。");
                // Window creation becomes a single undo step. The group flag is set right away so
                // the finally block always closes the group.
                doc.BeginCommandGroup("添加盒面开窗");
                group = true;
                var wasLocked = parentShape.Locked;
                // The parent is unlocked so the window can be inserted into it, and the old lock
                // state is put back once the edits are done.
                if (wasLocked) { parentShape.Locked = false; changed = true; }
                CdrShape window;
                if (usingSelection)
                {
                    // The selected shape is re-read under the chosen placement. It is then moved
                    // by the difference between where its first point lands and where the checked
                    // path's first point lands, and moves below 1e-8 mm are skipped.
                    var authored = ReadWindowPath(authoredSelection, selected.Item7);
                    var authoredFirst = Point(Arr(authored["points"])[0], "a");
                    var authoredTarget = selected.Item7.Apply(authoredFirst[0], authoredFirst[1]);
                    var liveFirst = Point(Arr(selected.Item5["points"])[0], "a");
                    var liveTarget = selected.Item7.Apply(liveFirst[0], liveFirst[1]);
                    window = authoredSelection;
                    if (window.Type != CdrShapeType.cdrCurveShape) { window.ConvertToCurves(); changed = true; }
                    if (Math.Abs(liveTarget[0] - authoredTarget[0])
                        + Math.Abs(liveTarget[1] - authoredTarget[1]) > 0.00000001)
                        { window.Move(liveTarget[0] - authoredTarget[0], liveTarget[1] - authoredTarget[1]); changed = true; }
                }
                else
                {
                    // A standard window is mapped through the placement into document coordinates
                    // and drawn as new curves on the parent's layer with the CutContour spot
                    // colour.
                    var finalModel = Preview3DModel.MapWindow(selected.Item5, selected.Item7.Apply);
                    window = Curves(doc, parentShape.Layer,
                        new Dictionary<string, object> { { "cut", new[] { finalModel } } },
                        "cut", 0, 0, Spot("CutContour"));
                    changed = true;
                }
                // The window is put before the parent group's first child and then checked to make
                // sure it really joined that group.
                if (!PreviewComIdentity.Same(window.ParentGroup, parentShape))
                {
                    Need(window.TreeNode.MoveBefore(((CdrShape)parentShape.Shapes[1]).TreeNode),
                        "未能将窗形加入当前刀版群组。");
                    changed = true;
                    Need(PreviewComIdentity.Same(window.ParentGroup, parentShape),
                        "窗形未进入目标刀版群组。");
                }
                window.Fill.ApplyNoFill(); changed = true;
                // Sets the outline to the CutContour spot colour and leaves the remaining outline
                // attributes undefined.
                window.Outline.SetProperties(0.17638888888888887, null, Spot("CutContour"), null, null,
                    CdrTriState.cdrUndefined, CdrTriState.cdrUndefined, CdrOutlineLineCaps.cdrOutlineUndefinedLineCaps,
                    CdrOutlineLineJoin.cdrOutlineUndefinedLineJoin, -9999, 0, -1, 0, 0);
                var outlineStyles = new object[0];
                window.Outline.Style = App.CreateOutlineStyle(0, ref outlineStyles);
                window.Name = "开窗刀线";
                // These properties tag the shape as a helper window with the cut role, and store
                // the face, piece and anchor metadata as JSON.
                window.Properties["Rensarel.Helper", 0] = "window";
                window.Properties["Pinban.Dieline.Role", 0] = "cut";
                window.Properties[WindowProperty, 0] = Json.Serialize(metadata);
                parentShape.Locked = wasLocked;
                committed = true;
                return result;
            }
            finally
            {
                // The order matters: the group is closed first, so Undo(1) then reverts the whole
                // uncommitted edit, and the unit is restored last.
                if (group) doc.EndCommandGroup();
                if (changed && !committed) doc.Undo(1);
                doc.Unit = oldUnit;
            }
        }

        // ---- 3D preview ----
        object GetDieline3DPreview(object[] args)
        {
            // The operation in args[1] is "release", "render" (a refresh of the cached source),
            // "window", "process", "plates" or empty.
            var operation = args.Length > 1 ? Convert.ToString(args[1]) : "";
            if (operation == "release") { ReleasePreview(); return new { released = true }; }
            var doc = Doc();
            var selection = App.ActiveSelectionRange;
            var oldUnit = doc.Unit;
            // The dirty flag is saved and restored, so creating capture pages and exports does not
            // mark the document as modified.
            var oldDirty = doc.Dirty;
            try
            {
                doc.Unit = CdrUnit.cdrMillimeter;
                PreparePreviewCache(doc);
                // Application events stay suspended for the whole capture, and the inner finally
                // resumes them even if restoring the unit or dirty flag throws.
                previewPageCache.SuspendApplicationEvents();
                var refresh = operation == "render";
                if (refresh)
                    Need(previewPlateContext != null && PreviewComIdentity.Same(previewPlateContext.Document, doc), "当前文档已切换，请点击“读取所选刀版”选择预览来源。");
                var authoredWindow = operation == "window" ? SelectedWindowShape() : null;
                // The root comes from the selected window's dieline, from the cached root on a
                // render, or otherwise from the current selection.
                var root = authoredWindow != null ? WindowSelectionRoot(doc, authoredWindow)
                    : refresh ? previewPlateContext.Root : PreviewSelectionRoot(doc);
                Need(root != null, "请在 CDR 中选中插件生成的刀版或对应盒面底色，再读取 3D 预览。");
                var record = Read(root);
                var geometry = Obj(record["geometry"]);
                if (authoredWindow != null)
                {
                    // The caller's array is cloned before it is changed, and a window read is
                    // captured as a "process" operation.
                    args = (object[])args.Clone();
                    args[1] = "process";
                }
                // Dispatch order: tray geometry first, then sheet assemblies, then a plain single
                // part, which also clears the stored pair state.
                if (geometry.ContainsKey("lidBase") || geometry.ContainsKey("boxAssembly"))
                {
                    var tray = CaptureTrayPreview(doc, root, record, args, refresh);
                    if (authoredWindow != null) tray["windowSelectionId"] = authoredWindow.StaticID.ToString();
                    return tray;
                }
                if (record.ContainsKey("assemblyGeometry") || geometry.ContainsKey("displayPieces") ||
                    geometry.ContainsKey("rigidBox"))
                {
                    var assembly = CaptureSheetAssemblyPreview(doc, root, record, args, refresh);
                    if (authoredWindow != null) assembly["windowSelectionId"] = authoredWindow.StaticID.ToString();
                    return assembly;
                }
                previewPairContexts.Clear();
                previewPairId = null;
                var plain = CapturePreviewPart(doc, root, geometry, Preview3DModel.Build(geometry), args, refresh, true);
                if (authoredWindow != null) plain["windowSelectionId"] = authoredWindow.StaticID.ToString();
                return plain;
            }
            finally
            {
                try
                {
                    doc.Unit = oldUnit;
                    // Restores the user's original selection, and a failure to reselect is
                    // ignored.
                    try { selection.CreateSelection(); } catch { }
                    doc.Dirty = oldDirty;
                }
                finally { previewPageCache.ResumeApplicationEvents(); }
            }
        }

        /// <summary>
        /// Supports two modes. An authored assembly (record has assemblyGeometry) gives each
        /// component its own group root, keyed by pieceId. Otherwise every component is built from
        /// the one root's geometry.
        /// </summary>
        Dictionary<string, object> CaptureSheetAssemblyPreview(CdrDocument doc, CdrShape root,
            Dictionary<string, object> record, object[] args, bool refresh)
        {
            var authoredAssembly = record.ContainsKey("assemblyGeometry");
            var assemblyId = authoredAssembly ? S(record, "assemblyId") : InstanceKey(root, record);
            var assemblySource = Obj(record[authoredAssembly ? "assemblyGeometry" : "geometry"]);
            var assembly = Preview3DModel.BuildSheetAssembly(assemblySource, assemblyId);
            var parts = Arr(assembly["components"]).Select(Obj).ToArray();
            // A refresh is valid only if the cached pair has the same id, the same component
            // count, a base entry, and a base snapshot equal to args[3].
            if (refresh)
                Need(previewPairId == assemblyId && previewPairContexts.Count == parts.Length
                    && previewPairContexts.ContainsKey("base")
                    && args.Length > 3 && Convert.ToString(args[3]) == previewPairContexts["base"].SnapshotId,
                    "组合刀版来源已变化，请重新读取。");
            // Roots are keyed by pieceId, and ToDictionary throws if two component groups share an
            // id.
            var refreshedRoots = authoredAssembly
                ? (refresh ? previewPairContexts.Values.Select(context => context.Root).ToArray()
                    : ComponentRoots(doc, root, record))
                    .ToDictionary(shape => S(Read(shape), "pieceId"))
                : null;
            var assemblyHash = Preview3DModel.Fingerprint(assemblySource);
            if (authoredAssembly)
            {
                assembly["sourceMode"] = "component-groups";
                assembly["assemblyHash"] = assemblyHash;
            }
            var originalContext = previewPlateContext;
            var captured = new Dictionary<string, PreviewPlateContext>();
            var components = new List<Dictionary<string, object>>();
            try
            {
                // Each piece is captured in turn, and the context left in previewPlateContext
                // afterwards is recorded under that piece's role.
                foreach (var piece in parts)
                {
                    var role = S(piece, "role");
                    var shape = authoredAssembly ? refreshedRoots[S(piece, "pieceId")] : root;
                    var liveRecord = Read(shape);
                    var geometry = authoredAssembly ? Obj(liveRecord["geometry"]) : assemblySource;
                    var model = Obj(piece["model"]);
                    if (authoredAssembly)
                    {
                        model["geometryHash"] = Preview3DModel.Fingerprint(geometry);
                        model["assemblyId"] = assemblyId;
                        model["assemblyHash"] = assemblyHash;
                    }
                    if (refresh)
                    {
                        Need(previewPairContexts.ContainsKey(role), "组合部件已变化，请重新读取。");
                        previewPlateContext = previewPairContexts[role];
                        Need(PreviewComIdentity.Same(previewPlateContext.Root, shape),
                            "组合来源已替换，请重新读取。");
                        // Non-base roles reuse the base pages, which relies on the base role being
                        // captured before the others.
                        if (role != "base") previewPlateContext.Pages = new Dictionary<string, CdrPage>(captured["base"].Pages);
                    }
                    var commandArgs = (object[])args.Clone();
                    // Each role refreshes against its own snapshot id. The length check above
                    // guarantees args[3] exists.
                    if (refresh) commandArgs[3] = previewPlateContext.SnapshotId;
                    var preview = CapturePreviewPart(doc, shape, geometry, model, commandArgs, refresh, false);
                    captured.Add(role, previewPlateContext);
                    var component = new Dictionary<string, object>(piece);
                    component.Remove("model");
                    component["preview"] = preview;
                    components.Add(component);
                }
                // After every piece is captured, each one is re-checked for document, instance,
                // geometry, assembly and placement, so a change during capture fails the whole
                // assembly.
                foreach (var context in captured.Values)
                {
                    var contextRecord = Read(context.Root);
                    var contextGeometry = Obj(contextRecord["geometry"]);
                    Need(PreviewComIdentity.Same(context.Root.Page.TreeNode.Document, doc)
                        && InstanceKey(context.Root, contextRecord) == context.InstanceToken
                        && Preview3DModel.Fingerprint(contextGeometry) == context.GeometryHash,
                        "组合刀版在采集期间变化，请重新读取。");
                    if (authoredAssembly)
                        Need(S(contextRecord, "assemblyId") == assemblyId
                            && Preview3DModel.Fingerprint(Obj(contextRecord["assemblyGeometry"])) == assemblyHash,
                            "组合盒参数已变化，请重新读取。");
                    Need(context.Placement.Equivalent(RegisteredPreviewPlacement(context.Root, contextGeometry)),
                        "组合刀版在采集期间移动，请重新读取。");
                }
                // The first component's preview becomes the top-level result, with the full pair
                // description attached to it.
                var result = Obj(components[0]["preview"]);
                components[0].Remove("preview");
                var pair = new Dictionary<string, object>(assembly);
                pair["components"] = components.ToArray();
                result["pair"] = pair;
                result["name"] = assembly["label"];
                // The shared pair state is replaced only after everything succeeds, and the catch
                // puts back the original previewPlateContext before rethrowing.
                previewPairId = assemblyId;
                previewPairContexts = captured;
                previewPlateContext = captured["base"];
                return result;
            }
            catch { previewPlateContext = originalContext; throw; }
        }

        /// <summary>
        /// Returns one part's preview. When allowUnchanged is set on a refresh and the caller's
        /// revision matches, it returns a shorter "unchanged" reply instead.
        /// </summary>
        Dictionary<string, object> CapturePreviewPart(CdrDocument doc, CdrShape root,
            Dictionary<string, object> geometry, Dictionary<string, object> model, object[] args,
            bool refresh, bool allowUnchanged)
        {
            var operation = args.Length > 1 ? Convert.ToString(args[1]) : "";
            var instanceToken = InstanceKey(root, Read(root));
            var placement = RegisteredPreviewPlacement(root, geometry);
            var originalSource = model;
            // The source model without document windows is kept, and later stored as WindowSource
            // so DielineWindow can apply the live windows to it again.
            model = ApplyDocumentWindows(root, model, placement);
            model["mirrored"] = placement.Mirrored;
            var requestId = args.Length != 0 ? Convert.ToString(args[0]) : "";
            // Plate capture and a process snapshot run for "plates", "process" and refresh. Other
            // operations only export the placed artwork.
            var placementChanged = operation == "plates" || refresh || operation == "process";
            var processSnapshot = placementChanged;
            // "process" starts a new set of plate pages with a new snapshot id, reuses the session
            // id when the cached context belongs to this document, and rebuilds args with fixed
            // channel settings and a default quality of "high".
            if (operation == "process")
            {
                PreviewPlatePages(doc, Guid.NewGuid().ToString("N"), instanceToken,
                    Convert.ToString(model["geometryHash"]),
                    previewPlateContext != null && PreviewComIdentity.Same(previewPlateContext.Document, doc)
                        ? previewPlateContext.DocumentSessionId : Guid.NewGuid().ToString("N"),
                    placement);
                previewPlateContext.Root = root;
                args = new object[] {
                    requestId, operation,
                    "{\"white\":\"constant:0\",\"sand\":\"constant:0\"}",
                    previewPlateContext.SnapshotId, args.Length > 4 ? args[4] : "high"
                };
            }
            if (refresh)
            {
                // A refresh requires the same instance, then updates the cached hash and placement
                // to the current values.
                Need(instanceToken == previewPlateContext.InstanceToken, "刀版来源已变化，请重新读取所选刀版。");
                previewPlateContext.GeometryHash = Convert.ToString(model["geometryHash"]);
                previewPlateContext.Placement = placement;
            }
            var plateCapture = placementChanged ? CapturePreviewPlates(doc, root, model, instanceToken, placement, args) : null;
            var artworkPath = plateCapture == null
                ? ExportPlacedPreview(doc, root, model, placement) : plateCapture.Artwork;
            var finalRecord = Read(root);
            // After capture, the root must still be in this document with the same instance and
            // geometry, and its placement must be unchanged; otherwise the capture is rejected.
            Need(PreviewComIdentity.Same(root.Page.TreeNode.Document, doc) && finalRecord != null
                && InstanceKey(root, finalRecord) == instanceToken
                && Preview3DModel.Fingerprint(Obj(finalRecord["geometry"])) == Convert.ToString(model["geometryHash"]),
                "刀版已变化，请刷新 3D。");
            Need(placement.Equivalent(RegisteredPreviewPlacement(root, geometry)), "刀版位置在采集期间已变化，请刷新 3D。");
            object process = processSnapshot ? ProcessSnapshot(doc, requestId, instanceToken, model,
                artworkPath, placement, plateCapture != null ? plateCapture.Plates : null, null,
                plateCapture != null ? plateCapture.ArtworkCmyk : null) : null;
            if (previewPlateContext != null) previewPlateContext.WindowSource = originalSource;
            var capture = new
            {
                capturedPages = plateCapture != null ? plateCapture.CapturedPages : 0,
                reusedPages = plateCapture != null ? plateCapture.ReusedPages : 0,
                quality = args.Length > 4 ? Convert.ToString(args[4]) : "high"
            };
            // Because refresh implies a process snapshot, process is non-null here. If args[5]
            // equals its sourceRevision, only the snapshot id, pages and capture counts are
            // returned.
            if (allowUnchanged && refresh && args.Length > 5)
            {
                var processRecord = Obj(process);
                if (Convert.ToString(args[5]) == Convert.ToString(processRecord["sourceRevision"]))
                    return new Dictionary<string, object> {
                        { "requestId", requestId }, { "unchanged", true },
                        { "snapshotId", processRecord["snapshotId"] }, { "pages", processRecord["pages"] }, { "capture", capture }
                    };
            }
            // Models built from source copies get a suffix on the name marking them as two-piece
            // assemblies.
            var name = root.Name + (model.ContainsKey("sourceCopies") ? " · 同稿双片组装" : "");
            return new Dictionary<string, object>
            {
                { "requestId", requestId }, { "instanceToken", instanceToken }, { "name", name },
                { "model", model },
                { "artwork", new
                    {
                        dataUrl = artworkPath,
                        bounds = model["bounds"],
                        geometryHash = model["geometryHash"],
                        instanceToken,
                        origin = "top-left",
                        outside = true
                    } },
                { "process", process }, { "capture", capture }
            };
        }
    }
}
