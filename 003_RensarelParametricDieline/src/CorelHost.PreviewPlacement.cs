/*
 * Connects to a running or newly started CorelDRAW over COM, reads the gzip-packed JSON metadata
 * stored on generated dieline shapes, and prepares the data a 3D preview needs.
 * PreviewSelectionRoot picks the dieline root. PreviewPlacement matches the model's source
 * segments against the curves in the document to find a model-to-document placement.
 * ExportPlacedPreview exports the artwork in model space, transforming a throwaway duplicate
 * document when the placement is more than a translation. ProcessSnapshot packs the artwork PNG,
 * placement, plates and revision hashes into one dictionary. App, selected, selectedDoc and the
 * preview caches are instance state shared by these methods.
 */
using Corel.Interop.VGCore;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using ParametricDieline;

namespace Rensarel.ParametricDieline
{
    public sealed partial class CorelHost : IPreparedDocumentHost
    {
        /// <summary>
        /// The artwork is a data URL whose PNG is read for its pixel size and digest. The owner
        /// session id is reused only when the plate context holds the same COM document; otherwise
        /// a fresh GUID is made on each call, so sourceRevision then differs on every call.
        /// </summary>
        private object ProcessSnapshot(object document, string requestId, string instanceToken,
            Dictionary<string, object> model, string artwork, Preview3DPlacement placement,
            Dictionary<string, object> plates = null, object artworkInk = null, object artworkCmyk = null)
        {
            // Decodes everything after the first comma; with no comma IndexOf gives -1, so the
            // whole string is decoded.
            var png = Convert.FromBase64String(artwork.Substring(artwork.IndexOf(',') + 1));
            var pixels = Preview3DTransport.PngDimensions(png);
            int width = pixels[0], height = pixels[1];
            string owner = previewPlateContext != null && PreviewComIdentity.Same(previewPlateContext.Document, document)
                ? previewPlateContext.DocumentSessionId : Guid.NewGuid().ToString("N");
            string digest = PreviewDigest(png);
            string geometryHash = Convert.ToString(model["geometryHash"]);
            string sourceScope = plates == null ? "model-and-artwork-only" : "model-artwork-and-plates";
            // The revision covers owner, instance token, geometry hash, artwork digest, placement
            // matrix and the optional plate and ink data, so a change to any of them gives a new
            // revision.
            string sourceRevision = Preview3DTransport.SourceRevision(owner, instanceToken, geometryHash,
                digest, placement.Values, plates, artworkInk, artworkCmyk);
            // A window hash, when present, is folded in by fingerprinting it together with the
            // revision computed so far.
            if (model.ContainsKey("windowHash"))
                sourceRevision = Preview3DModel.Fingerprint(new Dictionary<string, object> { ["source"] = sourceRevision, ["windows"] = model["windowHash"] });
            // Each snapshot gets a new id, which is also handed to PreviewPlatePages so the pages
            // belong to this snapshot.
            string snapshotId = Guid.NewGuid().ToString("N");
            var pages = PreviewPlatePages((Document)document, snapshotId, instanceToken, geometryHash, owner, placement);
            // Coverage is reported as "explicit-user-input" when plates is null or empty, and as
            // "selected-document-pages" otherwise.
            return new Dictionary<string, object> {
                ["schema"] = "dieline-preview-process/1", ["requestId"] = requestId,
                ["documentSessionId"] = owner, ["instanceToken"] = instanceToken,
                ["geometryHash"] = geometryHash, ["snapshotId"] = snapshotId,
                ["sourceRevision"] = sourceRevision,
                ["sourceRevisionScope"] = sourceScope,
                ["artworkSha256"] = digest, ["modelBoundsMm"] = model["bounds"],
                ["modelOriginDocumentMm"] = placement.Origin,
                ["modelToDocumentMm"] = placement.Values,
                ["grid"] = new { width, height, origin = "top-left", units = "mm" },
                ["pages"] = pages, ["plates"] = plates, ["artworkInk"] = artworkInk, ["artworkCmyk"] = artworkCmyk,
                ["capabilities"] = new { explicitCoverage = true, diagnosticCoverage = true, actualPlateCapture = true,
                    orderedFinishLayers = true, maxFinishLayers = 32,
                    artworkCmykCapture = true,
                    whiteChannel = "any-CMYK", sandChannel = "any-CMYK",
                    foilChannel = "any-CMYK", embossChannel = "any-CMYK",
                    uvChannel = "any-CMYK" },
                ["provenance"] = new { exporter = "CorelDRAW RGB PNG and CMYK TIFF", sourceRevisionScope = sourceScope,
                    coverage = plates == null || plates.Count == 0 ? "explicit-user-input" : "selected-document-pages",
                    colorSpace = "sRGB", coverageSpace = "linear",
                    capturedAt = DateTimeOffset.Now.ToString("o") }
            };
        }

        /// <summary>
        /// Returns null when nothing is selected. With several roots, all must share one identity:
        /// assemblyId if the first root has assemblyGeometry, otherwise pairId. An empty identity
        /// fails even when every root matches it.
        /// </summary>
        private Shape PreviewSelectionRoot(Document document)
        {
            var shapes = SelectedDielineRoots(document);
            if (shapes.Length == 0) return null;
            if (shapes.Length > 1)
            {
                var first = Read(shapes[0]);
                string key = first.ContainsKey("assemblyGeometry") ? "assemblyId" : "pairId";
                string identity = S(first, key);
                Need(identity.Length > 0 && shapes.All(shape => S(Read(shape), key) == identity),
                    "请选中同一套组合盒的组件群组后读取 3D。");
            }
            return shapes[0];
        }

        /// <summary>
        /// For each source group, collects the model segments and the matching document segments,
        /// each as an eight-number row of start, two control points and end, plus optional anchor
        /// pairs. Preview3DPlacement.Find then solves the placement. Entry i of modelPoints pairs
        /// with entry i of documentPoints.
        /// </summary>
        private Preview3DPlacement PreviewPlacement(Shape root, Dictionary<string, object> geometry)
        {
            var modelPoints = new List<double[][]>();
            var documentPoints = new List<double[][]>();
            var modelAnchors = new List<double[]>();
            var documentAnchors = new List<double[]>();
            var sourceGroups = Preview3DSourceGroups.Build(geometry);
            // For a rigid box, the number of direct children carrying PieceIdentity must equal the
            // number of distinct piece ids in the source groups.
            if (geometry.ContainsKey("rigidBox"))
            {
                Need(root.Shapes.Cast<Shape>().Count(child => child.Properties.Exists(PieceIdentity)) ==
                    sourceGroups.Select(group => group.PieceId).Distinct().Count(),
                    "\u7cbe\u54c1\u76d2\u5206\u7247\u6570\u91cf\u5df2\u53d8\u5316\uff0c\u8bf7\u4f7f\u7528\u5b8c\u6574\u7684\u751f\u6210\u5b9e\u4f8b\u3002");
            }
            foreach (var group in sourceGroups)
            {
                // Groups with an empty PieceId are searched directly under the root.
                Shape scope = root;
                if (group.PieceId.Length > 0)
                {
                    scope = BookPiece(root, group.PieceId);
                    Need(scope != null && scope.Type == cdrShapeType.cdrGroupShape,
                        "\u7cbe\u54c1\u76d2\u5206\u7247\u5df2\u53d8\u5316\uff0c\u8bf7\u4f7f\u7528\u5b8c\u6574\u7684\u751f\u6210\u5b9e\u4f8b\u3002");
                }
                // Only direct children of the scope whose helper property equals the group's
                // process are matched.
                var matches = scope.Shapes.Cast<Shape>()
                    .Where(child => child.Properties.Exists("Rensarel.Helper") &&
                        Convert.ToString(child.Properties["Rensarel.Helper", 0]) == group.Process)
                    .ToArray();
                Need(matches.Length <= 1, "同一分片的加工线组重复，请使用完整的生成实例。");
                var cut = matches.FirstOrDefault();
                var paths = group.Paths;
                // A missing process curve is allowed only when the group has no source paths.
                Need(cut != null || paths.Length == 0, "刀线或压痕已被删除，请使用完整的已生成刀版。");
                var segments = group.Segments;
                int closedCount = group.ClosedCount;
                var curvePoints = new List<double[]>();
                if (cut != null)
                {
                    var curves = CurvePaths(cut).ToArray();
                    bool complete = cut.Properties.Exists("Rensarel.Dieline.Segments");
                    // With a "Rensarel.Dieline.Segments" record, each source segment must be its
                    // own open single-segment curve. Without one, the curve count and the
                    // closed-path count must match the source paths.
                    Need(complete ? curves.Length == segments.Length && curves.All(path => !path.Closed && path.Segments.Count == 1)
                        : curves.Length == paths.Length && curves.Count(path => path.Closed) == closedCount,
                        "刀版路径或闭合状态已变化，请使用完整的已生成刀版。");
                    foreach (var curve in curves)
                        foreach (Segment segment in curve.Segments)
                        {
                            // Straight segments use their end points as control points, so every
                            // row keeps eight values; a line from (0,0) to (10,0) becomes
                            // [0,0,0,0,10,0,10,0].
                            double[] start = new[] { segment.StartNode.PositionX, segment.StartNode.PositionY },
                                end = new[] { segment.EndNode.PositionX, segment.EndNode.PositionY },
                                cp1 = segment.Type == cdrSegmentType.cdrCurveSegment
                                    ? new[] { segment.StartingControlPointX, segment.StartingControlPointY } : start,
                                cp2 = segment.Type == cdrSegmentType.cdrCurveSegment
                                    ? new[] { segment.EndingControlPointX, segment.EndingControlPointY } : end;
                            curvePoints.Add(start.Concat(cp1).Concat(cp2).Concat(end).ToArray());
                        }
                    // Each curve under a segment-recorded cut must carry a start record that lies
                    // within 0.001 of the first point of some source segment. Its document
                    // counterpart is the first node of the first subpath, since COM collections
                    // count from 1.
                    if (complete) foreach (var child in CurveShapes(cut))
                    {
                        Need(child.Properties.Exists("Rensarel.Dieline.Start"),
                            "刀版生成定位记录不完整，请按参数重新生成。");
                        double[] anchor = Arr(Json.DeserializeObject(Convert.ToString(
                            child.Properties["Rensarel.Dieline.Start", 0]))).Select(N).ToArray();
                        Need(anchor.Length == 2 && segments.Any(segment =>
                            Math.Abs(segment[0] - anchor[0]) < 0.001 && Math.Abs(segment[1] - anchor[1]) < 0.001),
                            "刀版定位记录与生成来源不一致，请重新生成。");
                        var node = child.Curve.SubPaths[1].Nodes[1];
                        modelAnchors.Add(anchor);
                        documentAnchors.Add(new[] { node.PositionX, node.PositionY });
                    }
                }
                // Added even when no cut was found, which leaves an empty document list for that
                // group and keeps the two lists index-aligned.
                modelPoints.Add(segments.ToArray());
                documentPoints.Add(curvePoints.ToArray());
            }
            // When no anchors were collected, null is passed for both anchor arrays instead of
            // empty ones.
            return Preview3DPlacement.Find(modelPoints.ToArray(), documentPoints.ToArray(),
                modelAnchors.Count == 0 ? null : modelAnchors.ToArray(),
                modelAnchors.Count == 0 ? null : documentAnchors.ToArray());
        }

        /// <summary>
        /// Applies placement.Inverse to a shape. When mirrored, the horizontal flip about the
        /// shape's centre followed by a move of -2·centre mirrors it across x = 0; a centre at 30
        /// ends at -30. The angle comes from elements 0 and 1, multiplied by the determinant sign,
        /// and the rotation is about (0,0). The translation comes from elements 4 and 5.
        /// </summary>
        private static void NormalizePreviewShape(Shape shape, Preview3DPlacement placement)
        {
            double[] inverse = placement.Inverse;
            double determinant = placement.Mirrored ? -1 : 1;
            if (placement.Mirrored)
            {
                double center = shape.CenterX;
                shape.Flip(cdrFlipAxes.cdrFlipHorizontal);
                shape.Move(-2 * center, 0);
            }
            double angle = Math.Atan2(determinant * inverse[1],
                determinant * inverse[0]) * 180 / Math.PI;
            // Angles within 1e-10 degrees of zero are skipped, so shapes that need no rotation are
            // not rotated.
            if (Math.Abs(angle) > 0.0000000001) shape.RotateEx(angle, 0, 0);
            shape.Move(inverse[4], inverse[5]);
        }

        /// <summary>
        /// The model bounds are [minX, minY, maxX, maxY]. A translation-only placement exports
        /// straight from the source with the window offset by the placement origin; bounds
        /// [0,0,200,100] with origin [50,20] give minX 50, minY 20, width 200 and height 100.
        /// Otherwise a duplicate is normalized into model space and the window keeps the raw model
        /// bounds.
        /// </summary>
        private string ExportPlacedPreview(Document source, Shape root,
            Dictionary<string, object> model, Preview3DPlacement placement)
        {
            var bounds = Arr(model["bounds"]).Select(N).ToArray();
            double[] origin = placement.TranslationOnly ? placement.Origin : new double[2];
            var exportOptions = new Dictionary<string, object> {
                ["documentCoordinates"] = true,
                ["bounds"] = new Dictionary<string, object> {
                    ["minX"] = origin[0] + bounds[0], ["minY"] = origin[1] + bounds[1],
                    ["width"] = bounds[2] - bounds[0], ["height"] = bounds[3] - bounds[1]
                }
            };
            if (placement.TranslationOnly)
                return Export(exportOptions, true, root);
            // Active page, layer and selection are saved first so the finally block can restore
            // the user's view.
            Page activePage = source.ActivePage; Layer activeLayer = source.ActiveLayer;
            ShapeRange selection = App.ActiveSelectionRange; Document working = null;
            try
            {
                working = source.Duplicate();
                working.Unit = cdrUnit.cdrMillimeter;
                // The duplicate must be a distinct COM object with the same page count, because
                // the page is looked up by the active page's index.
                Need(!PreviewComIdentity.Same(working, source) && working.Pages.Count == source.Pages.Count,
                    "预览工作副本文档不完整。");
                Page page = working.Pages[activePage.Index]; page.Activate();
                // The shapes are copied into an array before they are transformed. Each layer is
                // made editable and each shape unlocked first, so the moves and rotations are not
                // refused; guidelines are left untouched.
                foreach (Shape shape in page.Shapes.Cast<Shape>().ToArray())
                    if (shape.Type != cdrShapeType.cdrGuidelineShape)
                    { shape.Layer.Editable = true; shape.Locked = false; NormalizePreviewShape(shape, placement); }
                return Export(exportOptions, true, root);
            }
            finally
            {
                // The duplicate is marked clean before closing so that no save prompt appears. The
                // nested finally restores the source document, page, layer and selection even if
                // closing throws.
                try { if (working != null) { working.Dirty = false; working.Close(); } }
                finally { source.Activate(); activePage.Activate(); activeLayer.Activate(); selection.CreateSelection(); }
            }
        }

        /// <summary>
        /// Fields shared by the preview methods in this class.
        /// </summary>
        private Dictionary<string, PreviewPlateContext> previewPairContexts =
            new Dictionary<string, PreviewPlateContext>();
        private readonly Preview3DPageCache previewPageCache = new Preview3DPageCache();
        private readonly Dictionary<string, PreviewRegistration> previewRegistrations =
            new Dictionary<string, PreviewRegistration>();
        /// <summary>
        /// Serializer limits are raised to 64 MiB of JSON and a nesting depth of 160, because
        /// snapshots can be large.
        /// </summary>
        public readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 160 };
        private string selected = "";
        /// <summary>
        /// The GUID gives each host its own temp folder unless the constructor is passed another
        /// path.
        /// </summary>
        public string TempRoot = Path.Combine(Path.GetTempPath(), "Rensarel-ParametricDieline-" + Guid.NewGuid().ToString("N"));
        public string MasterRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rensarel", "ParametricDieline", "Masters");

        /// <summary>
        /// boundApplication records whether an application was supplied; EnsureApp then refuses to
        /// reconnect to a different one. The temp folder is created at once.
        /// </summary>
        public CorelHost(Application app = null, string tempRoot = null)
        {
            App = app;
            boundApplication = app != null;
            if (tempRoot != null) TempRoot = Path.GetFullPath(tempRoot);
            Directory.CreateDirectory(TempRoot);
        }
        /// <summary>
        /// Running instances are tried first, in the fixed ProgID order. Then the registry's
        /// versioned ProgIDs are tried from the highest numeric suffix down, with non-numeric
        /// suffixes ranked as 0, so "CorelDRAW.Application.26" comes before ".22". While CorelDRW
        /// processes are running, a ProgID is created only if its LocalServer32 command contains
        /// one of their executable paths.
        /// </summary>
        public static Application Connect()
        {
            string[] ids = { "CorelDRAW.Application.22", "CorelDRAW.Application.26", "CorelDRAW.Application" };
            foreach (var id in ids)
            {
                try { return (Application)Marshal.GetActiveObject(id); }
                catch (COMException) { }
            }
            IOrderedEnumerable<string> versions = Registry.ClassesRoot.GetSubKeyNames().Where(n => n.StartsWith("CorelDRAW.Application."))
                .OrderByDescending(n => int.TryParse(n.Split('.').Last(), out var v) ? v : 0);
            var workers = Process.GetProcessesByName("CorelDRW");
            foreach (var prog in versions)
            {
                try
                {
                    var type = Type.GetTypeFromProgID(prog);
                    if (type == null) continue;
                    if (workers.Length > 0)
                    {
                        using (var key = Registry.ClassesRoot.OpenSubKey("CLSID\\" + type.GUID.ToString("B") + "\\LocalServer32"))
                        {
                            var exe = Convert.ToString(key == null ? null : key.GetValue(""));
                            if (!workers.Any(p => { try { return exe.IndexOf(p.MainModule.FileName, StringComparison.OrdinalIgnoreCase) >= 0; } catch { return false; } })) continue;
                        }
                    }
                    return (Application)Activator.CreateInstance(type);
                }
                catch (COMException) { }
            }
            throw new InvalidOperationException("未能连接 CorelDRAW，请先启动已安装的 64 位 CorelDRAW。");
        }
        /// <summary>
        /// Checks the cached application by reading Version. A bound application that fails raises
        /// an error. An unbound one is dropped, along with the remembered selection, only for the
        /// two listed COM error codes; any other COM error is rethrown. Reconnection happens lazily
        /// through Connect.
        /// </summary>
        public Application EnsureApp()
        {
            if (App != null)
            {
                try { _ = App.Version; }
                catch (COMException error)
                {
                    if (boundApplication)
                        throw new InvalidOperationException(
                            "此 CDR 会话已结束或暂时不可用，请回到原窗口重试。", error);
                    if (error.ErrorCode != unchecked((int)0x800706BA) &&
                        error.ErrorCode != unchecked((int)0x80010108)) throw;
                    App = null; spotColor = null; selectedDoc = null; selected = "";
                }
            }
            return App ?? (App = Connect());
        }
        /// <summary>
        /// With no open documents, throws unless create is set, in which case a new document is
        /// returned.
        /// </summary>
        private Document Doc(bool create = false)
        {
            EnsureApp();
            if (App.Documents.Count == 0) { if (!create) throw new InvalidOperationException("请先打开 CorelDRAW 文档"); return App.CreateDocument(); }
            return App.ActiveDocument;
        }
        public static Dictionary<string, object> Obj(object v) { return (Dictionary<string, object>)v; }
        /// <summary>
        /// Accepts object[], any other Array, or an ArrayList as produced by JavaScriptSerializer;
        /// any other type fails the final cast.
        /// </summary>
        public static object[] Arr(object v)
        { if (v is object[]) return (object[])v; if (v is Array) return ((Array)v).Cast<object>().ToArray(); return ((ArrayList)v).ToArray(); }
        public static double N(object v) { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        public static double Num(Dictionary<string, object> d, string k, double def = 0) { return d.ContainsKey(k) ? N(d[k]) : def; }
        private static string S(Dictionary<string, object> d, string k, string def = "") { return d.ContainsKey(k) ? Convert.ToString(d[k], CultureInfo.InvariantCulture) : def; }
        /// <summary>
        /// Keeps up to three decimals with invariant culture: 12.34567 gives "12.346" and 2.0 gives
        /// "2".
        /// </summary>
        public static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        public static string Enc(string s) { return Uri.EscapeDataString(s); }
        private static string Dec(string s) { return Uri.UnescapeDataString(s); }
        /// <summary>
        /// The GZip stream is opened with leaveOpen so that disposing it flushes the data while the
        /// memory stream stays readable. The prefix marks the value as packed.
        /// </summary>
        public static string EncodeSnapshot(string json)
        {
            using (var output = new MemoryStream())
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true)) gzip.Write(bytes, 0, bytes.Length);
                return SnapshotPrefix + Convert.ToBase64String(output.ToArray());
            }
        }
        /// <summary>
        /// Values without the prefix are returned unchanged, so plain JSON metadata is still read.
        /// </summary>
        public static string DecodeSnapshot(string value)
        {
            if (!value.StartsWith(SnapshotPrefix, StringComparison.Ordinal)) return value;
            using (var input = new MemoryStream(Convert.FromBase64String(value.Substring(SnapshotPrefix.Length))))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8)) return reader.ReadToEnd();
        }
        /// <summary>
        /// Returns null when the shape has no metadata or COM throws; JSON parse errors are not
        /// caught here.
        /// </summary>
        private Dictionary<string, object> Read(Shape s)
        {
            try { if (s.Properties.Exists(Meta)) return Obj(Json.DeserializeObject(DecodeSnapshot(Convert.ToString(s.Properties[Meta])))); }
            catch (COMException) { return null; }
            return null;
        }
        private void Write(Shape s, Dictionary<string, object> d) { s.Properties[Meta] = EncodeSnapshot(Json.Serialize(d)); }
        /// <summary>
        /// Depth-first walk that descends into a group only when the group itself has no metadata,
        /// so the children of a dieline root are not yielded.
        /// </summary>
        private IEnumerable<Shape> Walk(Shapes shapes)
        {
            foreach (Shape s in shapes) { yield return s; if (s.Type == cdrShapeType.cdrGroupShape && Read(s) == null) foreach (var c in Walk(s.Shapes)) yield return c; }
        }
        /// <summary>
        /// Roots are shapes with metadata, excluding any that carry the
        /// "ParametricDieline.Source.1" property.
        /// </summary>
        private List<Shape> Roots(Document d)
        {
            return Walk(d.ActivePage.Shapes).Where(s => Read(s) != null && !s.Properties.Exists("ParametricDieline.Source.1")).ToList();
        }
        
        private string Key(Shape s) { return s.Name + " [" + s.StaticID + "]"; }
        /// <summary>
        /// The remembered selection is cleared when the document changes. The choice order is the
        /// root of the active shape, then the previously chosen key, then the first root. The
        /// chosen root's key is stored for the next call.
        /// </summary>
        private Shape Current(Document d)
        {
            if (!ReferenceEquals(selectedDoc, d)) { selected = ""; selectedDoc = d; }
            var list = Roots(d); Shape current = null;
            try { current = ArtworkRoot(d, d.ActiveShape); } catch (COMException) { }
            var found = current ?? list.FirstOrDefault(s => Key(s) == selected) ?? list.FirstOrDefault(); if (found == null) throw new InvalidOperationException("请先创建刀模"); selected = Key(found); return found;
        }
        /// <summary>
        /// A dictionary point is read through the requested handle, falling back to "a" when that
        /// handle is absent.
        /// </summary>
        private static double[] Point(object v, string handle = "a")
        {
            if (v is Dictionary<string, object>)
            {
                var p = Obj(v);
                v = p.ContainsKey(handle) ? p[handle] : p["a"];
            }
            return Arr(v).Select(N).ToArray();
        }
        /// <summary>
        /// Parametric template cuts use their stored bounds. Otherwise every point of every path in
        /// g[kind] is scanned; points (0,0) and (10,5) give [0,0,10,5]. No points, or zero width or
        /// height, raise an error.
        /// </summary>
        public static double[] Bounds(Dictionary<string, object> g, string kind = "cut")
        {
            if (kind == "cut" && S(g, "type") == "parametricTemplate" && g.ContainsKey("bounds"))
                return Arr(g["bounds"]).Select(N).ToArray();
            double x1 = double.PositiveInfinity, y1 = x1, x2 = -1.0 / 0, y2 = x2;
            foreach (var p in Arr(g[kind]).Select(Obj).SelectMany(p => Arr(p["points"]))) { var a = Point(p); x1 = Math.Min(x1, a[0]); y1 = Math.Min(y1, a[1]); x2 = Math.Max(x2, a[0]); y2 = Math.Max(y2, a[1]); }
            if (new[] { x1, y1, x2, y2 }.Any(z => double.IsNaN(z) || double.IsInfinity(z)) || x2 <= x1 || y2 <= y1) throw new InvalidOperationException("刀模几何边界无效");
            return new[] { x1, y1, x2, y2 };
        }
    }
}
