/*
 * Builds 3D preview captures for dieline plates in a Corel document and caches placement lookups
 * by page version and geometry fingerprint. CaptureTrayPreview finds the two shapes on a page that
 * share a pairId and splits them into base and lid by pairRole. It captures each one through
 * CapturePreviewPart, then re-checks both roots before it stores the pair contexts.
 * PreparePreviewCache and ReleasePreview manage the shared page cache and the previewRegistrations
 * dictionary, which RegisteredPreviewPlacement and RegisteredPreviewPage read. PreviewPlatePages
 * builds a new plate context, and PreviewFinishSources turns finish selections into a validated
 * source map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Corel.Interop.VGCore;
using ParametricDieline;

namespace Rensarel.ParametricDieline
{
    public sealed partial class CorelHost : IPreparedDocumentHost
    {
        /// <summary>
        /// Returns the base component's preview with a "pair" entry that lists both components.
        /// Shared preview state changes only when every capture and check succeeds.
        /// </summary>
        private Dictionary<string, object> CaptureTrayPreview(
            Document doc,
            Shape selectedRoot,
            Dictionary<string, object> record,
            object[] args,
            bool refresh)
        {
            string identity = S(record, "pairId", "");
            Need(identity.Length > 0, "天地盖缺少配对记录，请重新生成盖底刀版。");
            // A refresh must target the pair captured last, with both role contexts still stored
            // and args[3] equal to the base snapshot id; otherwise the caller must read the
            // dieline again.
            if (refresh)
                Need(
                    identity == previewPairId &&
                    previewPairContexts.Count == 2 &&
                    args.Length > 3 &&
                    Convert.ToString(args[3]) == previewPairContexts["base"].SnapshotId,
                    "盖底来源已变化，请重新读取刀版。");
            // Read returns null for shapes without a record, so only shapes carrying this pairId
            // are kept.
            Shape[] partners = Walk(selectedRoot.Page.Shapes).Where(delegate(Shape shape)
            {
                var candidate = Read(shape);
                return candidate != null && S(candidate, "pairId", "") == identity;
            }).ToArray();
            // Exactly two partners are allowed; a duplicated plate with the same pairId makes
            // three and fails here.
            Need(partners.Length == 2, "当前页面需要同一组天地盖的上盖与底盒，请检查配对刀版。");
            // A shape whose pairRole is in neither role set leaves one of the two lists empty, and
            // the check below rejects it.
            Shape[] bases = partners.Where(delegate(Shape shape)
            {
                return new[] { "底盒", "内盒", "内托" }.Contains(S(Obj(Read(shape)["geometry"]), "pairRole", ""));
            }).ToArray();
            Shape[] lids = partners.Where(delegate(Shape shape)
            {
                return new[] { "上盖", "封套", "外盒" }.Contains(S(Obj(Read(shape)["geometry"]), "pairRole", ""));
            }).ToArray();
            Need(bases.Length == 1 && lids.Length == 1, "盖底配对角色重复，请检查当前页面的刀版。");
            var pair = Preview3DModel.BuildTrayPair(
                Obj(Read(bases[0])["geometry"]), Obj(Read(lids[0])["geometry"]), identity);
            // Saved so the catch block can restore the current plate context if any capture or
            // check throws part-way.
            PreviewPlateContext originalContext = previewPlateContext;
            Dictionary<string, PreviewPlateContext> contexts =
                new Dictionary<string, PreviewPlateContext>();
            var captures = new List<Dictionary<string, object>>();
            try
            {
                foreach (var component in Arr(pair["components"]).Select(Obj))
                {
                    string role = S(component, "role", "");
                    Shape plate = role == "base" ? bases[0] : lids[0];
                    if (refresh)
                    {
                        // On refresh, each role's stored context becomes current before capture,
                        // and its root must still be the same COM object as the plate found on the
                        // page.
                        previewPlateContext = previewPairContexts[role];
                        Need(
                            PreviewComIdentity.Same(previewPlateContext.Root, plate),
                            "盖底部件已替换，请重新读取刀版。");
                        // The lid takes a copy of the base's page map, so on refresh the base
                        // component must come first in pair components; otherwise contexts has no
                        // "base" key and the lookup throws.
                        if (role == "lid")
                            previewPlateContext.Pages = new Dictionary<string, Page>(
                                contexts["base"].Pages);
                    }
                    // Cloned so that overriding index 3 with this role's snapshot id does not leak
                    // into the next component's arguments.
                    var captureArgs = (object[])args.Clone();
                    if (refresh)
                        captureArgs[3] = previewPlateContext.SnapshotId;
                    var preview = CapturePreviewPart(
                        doc, plate, Obj(Read(plate)["geometry"]), Obj(component["model"]),
                        captureArgs, refresh, false);
                    // Stores whatever plate context is current after the capture; a repeated role
                    // makes Add throw, which the catch then handles.
                    contexts.Add(role, previewPlateContext);
                    var capture = new Dictionary<string, object>
                    {
                        { "role", role },
                        { "rootTransform", component["rootTransform"] },
                        { "preview", preview }
                    };
                    // Optional component fields are copied only when the model supplies them.
                    foreach (string key in new[] {
                        "label", "openingVector", "openingStart", "openingHinges",
                        "seatAboveFloorMm"
                    })
                        if (component.ContainsKey(key)) capture[key] = component[key];
                    captures.Add(capture);
                }
                // This second pass runs after both captures, so a change to either plate made
                // while the other was being captured is still detected.
                foreach (var capture in captures)
                {
                    string role = S(capture, "role", "");
                    var context = contexts[role];
                    var current = Read(context.Root);
                    var geometry = Obj(current["geometry"]);
                    Need(
                        PreviewComIdentity.Same(context.Root.Page.TreeNode.Document, doc) &&
                        InstanceKey(context.Root, current) == context.InstanceToken &&
                        S(current, "pairId", "") == identity &&
                        Preview3DModel.Fingerprint(geometry) == context.GeometryHash &&
                        context.Placement.Equivalent(RegisteredPreviewPlacement(context.Root, geometry)),
                        "盖底刀版在采集期间变化，请重新渲染。");
                }
                // The first component's preview becomes the top-level result and is removed from
                // that component so it is not stored twice.
                var result = Obj(captures[0]["preview"]);
                captures[0].Remove("preview");
                result["pair"] = new Dictionary<string, object> {
                    { "schema", pair["schema"] },
                    { "pairId", identity },
                    { "components", captures.ToArray() }
                };
                if (pair.ContainsKey("kind")) Obj(result["pair"])["kind"] = pair["kind"];
                if (pair.ContainsKey("label")) Obj(result["pair"])["label"] = pair["label"];
                // Uses the pair label when one is present; otherwise the name depends on whether
                // kind is "drawer".
                result["name"] = S(pair, "label",
                    S(pair, "kind", "") == "drawer" ? "抽屉盒 · 封套与内盒" : "天地盖 · 上盖与底盒");
                // The new pair state is stored only here, after all validation passes, and the
                // base context becomes current.
                previewPairId = identity;
                previewPairContexts = contexts;
                previewPlateContext = contexts["base"];
                return result;
            }
            catch
            {
                previewPlateContext = originalContext;
                throw;
            }
        }

        /// <summary>
        /// Records the document's color profiles, rendering intent, blend model and drawing origin
        /// as one JSON string. If that string differs from the last one, or the cache is not
        /// listening, or events are disabled, all page versions and registrations are dropped.
        /// </summary>
        private void PreparePreviewCache(Document document)
        {
            previewPageCache.Attach(document);
            ColorContext colors = document.ColorContext;
            string context = Json.Serialize(new
            {
                rgb = colors.RGBColorProfile.ID,
                cmyk = colors.CMYKColorProfile.ID,
                gray = colors.GrayscaleColorProfile.ID,
                colors.RenderingIntent,
                colors.BlendingColorModel,
                document.DrawingOriginX,
                document.DrawingOriginY
            });
            if (!previewPageCache.Listening || !App.EventsEnabled || previewCaptureContext != context)
            {
                previewPageCache.Invalidate(0);
                previewRegistrations.Clear();
            }
            previewCaptureContext = context;
        }

        private Preview3DPlacement RegisteredPreviewPlacement(
            Shape root,
            Dictionary<string, object> geometry)
        {
            // The key combines page index and StaticID, so the same shape on another page gets its
            // own entry.
            string key = "root:" + root.Page.Index + ":" + root.StaticID;
            string version = previewPageCache.Version(root.Page.Index);
            string geometryHash = Preview3DModel.Fingerprint(geometry);
            PreviewRegistration previous;
            // A cached placement is reused only while the cache listens and events are enabled,
            // and only if both the page version and the geometry fingerprint still match; any
            // other case recomputes the placement and overwrites the entry.
            if (previewPageCache.Listening && App.EventsEnabled &&
                previewRegistrations.TryGetValue(key, out previous) &&
                previous.Version == version && previous.Geometry == geometryHash)
                return previous.Placement;
            var placement = PreviewPlacement(root, geometry);
            previewRegistrations[key] = new PreviewRegistration
            {
                Version = version,
                Geometry = geometryHash,
                Root = root,
                Placement = placement
            };
            return placement;
        }

        /// <summary>
        /// Same caching rule as for roots, keyed by "page:" plus index; on a miss it resolves the
        /// plate root and gets its placement through the root-level cache.
        /// </summary>
        private PreviewRegistration RegisteredPreviewPage(Page page, string geometryHash)
        {
            string key = "page:" + page.Index;
            string version = previewPageCache.Version(page.Index);
            PreviewRegistration previous;
            if (previewPageCache.Listening && App.EventsEnabled &&
                previewRegistrations.TryGetValue(key, out previous) &&
                previous.Version == version && previous.Geometry == geometryHash)
                return previous;
            Shape root = PreviewPlateRoot(page, geometryHash);
            Preview3DPlacement placement = RegisteredPreviewPlacement(
                root, Obj(Read(root)["geometry"]));
            var result = new PreviewRegistration
            {
                Version = version,
                Geometry = geometryHash,
                Root = root,
                Placement = placement
            };
            previewRegistrations[key] = result;
            return result;
        }

        /// <summary>
        /// Disposes the page cache and clears every piece of preview state, so the next capture
        /// starts from nothing.
        /// </summary>
        internal void ReleasePreview()
        {
            previewPageCache.Dispose();
            previewPlateContext = null;
            previewPairContexts.Clear();
            previewPairId = null;
            previewRegistrations.Clear();
            previewCaptureContext = null;
        }

        /// <summary>
        /// Returns one row per page with a token, index and name, and makes a new plate context
        /// whose Pages map resolves those tokens back to pages.
        /// </summary>
        private object[] PreviewPlatePages(
            Document document, string snapshotId, string token,
            string geometryHash, string session, Preview3DPlacement placement)
        {
            PreviewPlateContext oldContext = previewPlateContext;
            // Context data is carried over only when the previous context belongs to the same COM
            // document; the root and page tokens are kept, and a different document gets fresh
            // ones.
            bool reusable = oldContext != null &&
                PreviewComIdentity.Same(oldContext.Document, document);
            var context = new PreviewPlateContext
            {
                Document = document,
                Root = reusable ? oldContext.Root : null,
                SnapshotId = snapshotId,
                InstanceToken = token,
                GeometryHash = geometryHash,
                DocumentSessionId = session,
                Placement = placement
            };
            var rows = new List<object>();
            foreach (Page page in document.Pages)
            {
                // When no stored page is the same COM object, FirstOrDefault yields a default pair
                // whose Key is null, so a new token is issued below.
                string id = reusable
                    ? oldContext.Pages.FirstOrDefault(delegate(
                            KeyValuePair<string, Page> pair)
                        { return PreviewComIdentity.Same(pair.Value, page); }).Key
                    : null;
                // The "N" format gives 32 hex digits with no hyphens.
                if (id == null) id = Guid.NewGuid().ToString("N");
                context.Pages.Add(id, page);
                rows.Add(new
                {
                    token = id,
                    index = page.Index,
                    name = page.Name
                });
            }
            // The old context is replaced only after every page has been listed.
            previewPlateContext = context;
            return rows.ToArray();
        }

        private static Dictionary<string, string> PreviewFinishSources(
            Dictionary<string, object> selections)
        {
            // White and sand must both be present, even when the choice is not to use them; the
            // other fixed keys are optional.
            Need(
                selections.ContainsKey("white") && selections.ContainsKey("sand"),
                "请确认白墨和逆向磨砂设置，可选择不使用。");
            var sources = new Dictionary<string, string>();
            foreach (string key in new string[] {
                "white", "sand", "foil", "emboss", "uv"
            })
                if (selections.ContainsKey(key))
                    sources.Add(key, Convert.ToString(selections[key]));
            if (selections.ContainsKey("layers"))
            {
                var layers = Arr(selections["layers"]);
                // At most 32 custom finish layers are accepted.
                Need(layers.Length <= 32, "工艺版最多支持 32 个。");
                foreach (object listed in layers)
                {
                    var layer = Obj(listed);
                    Need(
                        layer.ContainsKey("id") && layer.ContainsKey("role") &&
                        layer.ContainsKey("source"), "工艺版编号、类型和页面不能为空。");
                    string id = Convert.ToString(layer["id"]);
                    string role = Convert.ToString(layer["role"]);
                    string source = Convert.ToString(layer["source"]);
                    // The id must be 1 to 48 letters, digits, underscores or hyphens, and the role
                    // must be foil, emboss or uv. A repeated id fails because its key, such as
                    // "finish-gold_1" for id "gold_1", already exists.
                    Need(
                        Regex.IsMatch(id, @"\A[a-zA-Z0-9_-]{1,48}\z") &&
                        new[] { "foil", "emboss", "uv" }.Contains(role) &&
                        !sources.ContainsKey("finish-" + id),
                        "工艺版类型或编号无效，请重新添加。");
                    // The source must name a page: "page:3" passes, while a bare "page:" fails the
                    // length check.
                    Need(
                        source.StartsWith("page:", StringComparison.Ordinal) &&
                        source.Length > 5,
                        "请为启用的工艺版选择输出页面。");
                    sources.Add("finish-" + id, source);
                }
            }
            return sources;
        }
    }
}
