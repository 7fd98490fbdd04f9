/*
 * Builds and maintains rigid-box dielines in a CorelDRAW document, along with the per-face
 * background fills ("artwork") tied to each dieline group. GenerateRigidBook draws the cut,
 * V-groove and reference strokes of every piece, groups them with a metadata record, and then
 * calls FinishArtwork. On an update it first uses CheckRigidBookGeometry to confirm the drawn
 * lines still match the stored geometry, and reuses the measured origin. PrepareDielineArtwork
 * runs FinishArtwork with face creation forced for an existing dieline. Each editing entry point
 * switches the document to millimetres and turns optimization on, wraps its edits in one command
 * group, and restores the unit and optimization in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Corel.Interop.VGCore;
using Application = Corel.Interop.VGCore.Application;

namespace Rensarel.ParametricDieline
{
    public sealed partial class CorelHost : global::ParametricDieline.IPreparedDocumentHost
    {
        /// <summary>
        /// Moves untagged content onto the default dieline layer. It then rebuilds face fills from
        /// TemplateEngine.ArtworkRegions, carrying over each prior fill by region key, deletes the
        /// prior fill shapes and records an "artwork" entry in the root's metadata. Both callers
        /// set millimetres, so fill sizes and origins are in mm.
        /// </summary>
        private void FinishArtwork(Document document, Shape root, Dictionary<string, object> geometry,
            double originX, double originY, ArtworkState prior, bool createFaces = false)
        {
            Layer dielineLayer = DefaultDielineLayer(document);
            root.Locked = false;
            // The children are copied to an array first, so the loop does not walk a live
            // collection while shapes change layer.
            foreach (Shape item in root.Shapes.Cast<Shape>().ToArray())
            {
                // Untagged children move to the dieline layer. A "rigid-piece" group is entered
                // one level so its untagged members move too. Other helper-tagged shapes stay
                // where they are.
                if (!item.Properties.Exists("Rensarel.Helper"))
                {
                    item.MoveToLayer(dielineLayer);
                }
                else if (Convert.ToString(item.Properties["Rensarel.Helper"]) == "rigid-piece")
                {
                    foreach (Shape member in item.Shapes.Cast<Shape>().ToArray())
                    {
                        if (!member.Properties.Exists("Rensarel.Helper"))
                        {
                            member.MoveToLayer(dielineLayer);
                        }
                    }
                }
            }
            // A layer is matched on both its index and its master flag, and the root is moved only
            // when either differs.
            if (root.Layer.Index != dielineLayer.Index || root.Layer.Master != dielineLayer.Master)
            {
                root.MoveToLayer(dielineLayer);
            }
            root.OrderToFront();

            // When faces are not requested and no fills existed before, an empty artwork record
            // (faces 0) is written and ArtworkRegions is never called. A fresh generation
            // therefore creates no fills.
            if (!createFaces && prior.Shapes.Count == 0)
            {
                Dictionary<string, object> emptyMetadata = Read(root);
                emptyMetadata["artwork"] = new Dictionary<string, object>
                {
                    ["version"] = 1, ["owner"] = root.StaticID.ToString(), ["faces"] = 0, ["notice"] = ""
                };
                Write(root, emptyMetadata);
                document.ClearSelection();
                dielineLayer.Activate();
                return;
            }

            Dictionary<string, object> plan = null;
            string notice = "";
            // A TemplateFault does not abort: plan stays null, regions become empty, and the fault
            // text goes into the notice that asks for manual fills.
            try { plan = TemplateEngine.ArtworkRegions(geometry); }
            catch (TemplateFault fault) { notice = "此刀版的分面底色需手工创建：" + fault.Message; }
            // If fills already existed, a plan is required. This throws before any prior fill is
            // deleted, so existing fills are never lost without replacements.
            Need(prior.Shapes.Count == 0 || plan != null, "当前尺寸未能完整重建盒面底色，请调整尺寸，或生成独立副本。");
            var regions = plan == null ? new Dictionary<string, object>[0] : Arr(plan["regions"]).Select(Obj).ToArray();
            var keys = new HashSet<string>(regions.Select(region => S(region, "key")));
            // Every prior fill key must still be a region key. For example, prior fills "front"
            // and "lid" against new regions {"front"} throw here.
            Need(prior.Fills.Keys.All(keys.Contains), "当前结构的盒面划分已变化，请生成独立副本后调整底色。");
            int created = 0;
            foreach (Dictionary<string, object> region in regions)
            {
                // Each region is drawn through Curves as a "cut" path, then stripped of its helper
                // and role properties so later passes treat it as ordinary artwork. It gets no
                // outline and a white CMYK (0,0,0,0) fill unless a prior fill with the same key is
                // copied over it.
                Shape fill = Curves(document, dielineLayer, region, "cut", originX, originY,
                    App.CreateRGBColor(0, 0, 0));
                fill.Properties.Delete("Rensarel.Helper");
                fill.Properties.Delete("Pinban.Dieline.Role");
                fill.Outline.SetNoOutline();
                fill.Fill.ApplyUniformFill(App.CreateCMYKColor(0, 0, 0, 0));
                string key = S(region, "key");
                Fill before;
                if (prior.Fills.TryGetValue(key, out before)) { fill.Fill.CopyAssign(before); }
                // The counter is incremented before use, so names number from 1, followed by the
                // width and height in mm.
                fill.Name = "盒面底色 " + (++created) + " · " + F(fill.SizeWidth) + "×" + F(fill.SizeHeight) + " mm";
                // Owner (root StaticID), face key and a fingerprint against the origin link the
                // fill back to this dieline.
                fill.Properties[ArtworkOwner, 0] = root.StaticID.ToString();
                fill.Properties[ArtworkFace, 0] = key;
                fill.Properties[ArtworkStamp, 0] = ArtworkFingerprint(fill, originX, originY);
                // Fills go to the back, while the root was brought to the front earlier, so the
                // dieline stays above its fills.
                fill.OrderToBack();
            }
            // Old fills are deleted only after every new fill is built and all checks have passed.
            foreach (Shape old in prior.Shapes) { old.Delete(); }
            // A TemplateFault notice takes precedence; the generic notice applies only when no
            // regions were produced without a fault.
            if (regions.Length == 0 && notice == "") { notice = "此刀版尚未形成封闭盒面，可按实际结构手工创建底色。"; }
            Dictionary<string, object> metadata = Read(root);
            metadata["artwork"] = new Dictionary<string, object>
            {
                ["version"] = 1, ["owner"] = root.StaticID.ToString(), ["faces"] = created, ["notice"] = notice
            };
            Write(root, metadata);
            root.Locked = false;
            document.ClearSelection();
            dielineLayer.Activate();
        }

        /// <summary>
        /// Accepts a selected dieline or one of its fills, resolved through ArtworkRoot. It creates
        /// fills for the dieline and returns the resulting artwork record.
        /// </summary>
        private object PrepareDielineArtwork()
        {
            Document document = Doc();
            Shape root = ArtworkRoot(document, document.ActiveShape);
            Need(root != null, "请选中刀版或对应的盒面底色。");
            cdrUnit originalUnit = document.Unit;
            bool originalOptimization = App.Optimization;
            bool undoOpen = false, completed = false;
            try
            {
                document.Unit = cdrUnit.cdrMillimeter;
                App.Optimization = true;
                Dictionary<string, object> geometry = Obj(Read(root)["geometry"]);
                Dictionary<string, object> cutGeometry = new Dictionary<string, object>(geometry);
                // Holes are appended to the cut paths only in a copy used for the geometry check;
                // FinishArtwork still receives the unmodified geometry.
                if (geometry.ContainsKey("holes")) { cutGeometry["cut"] = System.Linq.Enumerable.ToArray(Arr(geometry["cut"]).Concat(Arr(geometry["holes"]))); }
                CheckParametricGeometry(root, cutGeometry);
                double[] origin = ArtworkOrigin(root, geometry);
                ArtworkState prior = CaptureArtwork(document, root, geometry);
                DefaultDielineLayer(document);
                document.BeginCommandGroup("创建独立盒面底色"); undoOpen = true;
                FinishArtwork(document, root, geometry, origin[0], origin[1], prior, true);
                completed = true;
                // Remembers the document and the root's key as the current selection for later
                // calls.
                selectedDoc = document; selected = Key(root);
                return Obj(Read(root)["artwork"]);
            }
            finally
            {
                // The group is closed before Undo(1), so one undo step reverts everything done
                // inside it.
                if (undoOpen) document.EndCommandGroup();
                // completed becomes true only after FinishArtwork returns. A throw inside
                // it therefore undoes the partial command group.
                if (undoOpen && !completed) document.Undo(1);
                document.Unit = originalUnit;
                App.Optimization = originalOptimization;
                App.Refresh();
            }
        }

        /// <summary>
        /// Locks or unlocks every dieline root on the current page as a single undoable command.
        /// Locking also clears the selection. It returns the new state and how many roots changed.
        /// </summary>
        private object SetDielineArtworkLocked(bool locked)
        {
            Document document = Doc();
            List<Shape> roots = Roots(document);
            Need(roots.Count > 0, "当前页面还没有生成刀版。");
            document.BeginCommandGroup(locked ? "锁定本页刀线" : "解锁本页刀线");
            try
            {
                foreach (Shape root in roots) { root.Locked = locked; }
                if (locked) { document.ClearSelection(); }
            }
            finally
            {
                document.EndCommandGroup();
            }
            return new Dictionary<string, object> { ["locked"] = locked, ["count"] = roots.Count };
        }

        /// <summary>
        /// Searches direct children only. SingleOrDefault returns null when no child has the id,
        /// and throws if two children share it.
        /// </summary>
        private Shape BookPiece(Shape root, string id)
        {
            return root.Shapes.Cast<Shape>().SingleOrDefault(shape => shape.Properties.Exists(PieceIdentity) &&
                Convert.ToString(shape.Properties[PieceIdentity]) == id);
        }

        /// <summary>
        /// Finds the direct child of a piece group tagged with the given process name, with the
        /// same null and duplicate behaviour as BookPiece.
        /// </summary>
        private Shape BookProcess(Shape piece, string process)
        {
            return piece.Shapes.Cast<Shape>().SingleOrDefault(shape => shape.Properties.Exists("Rensarel.Helper") &&
                Convert.ToString(shape.Properties["Rensarel.Helper"]) == process);
        }

        /// <summary>
        /// Recursively hides visible helper-tagged shapes and appends each one to hidden so the
        /// caller can restore them. Rigid-piece groups are descended into rather than hidden.
        /// Untagged or already-hidden shapes are skipped, so the list holds only shapes this call
        /// changed.
        /// </summary>
        private void HidePreviewHelpers(Shapes shapes, List<Shape> hidden)
        {
            foreach (Shape shape in shapes)
            {
                if (!shape.Visible || !shape.Properties.Exists("Rensarel.Helper")) continue;
                if (Convert.ToString(shape.Properties["Rensarel.Helper"]) == "rigid-piece") { HidePreviewHelpers(shape.Shapes, hidden); continue; }
                shape.Visible = false; hidden.Add(shape);
            }
        }

        /// <summary>
        /// Derives the drawing origin by comparing the first piece's drawn cut shape with that
        /// piece's stored cut bounds through ProcessOrigin. This fails when the piece or its cut
        /// line has been deleted.
        /// </summary>
        private double[] BookOrigin(Shape root, Dictionary<string, object> geometry)
        {
            Dictionary<string, object> first = Obj(Arr(Obj(geometry["rigidBox"])["pieces"])[0]);
            Shape piece = BookPiece(root, S(first, "id"));
            Need(piece != null, "书型盒分片已被删除，请重新生成。");
            Shape cut = BookProcess(piece, "cut");
            Need(cut != null, "书型盒刀线已被删除，请重新生成。");
            double[] bounds = Bounds(new Dictionary<string, object> { ["cut"] = first["cut"] }, "cut");
            return ProcessOrigin(cut, bounds);
        }

        /// <summary>
        /// Requires the same number of piece groups as stored pieces, each still a group. Each
        /// process shape must exist unless its node list is empty, and each existing shape's
        /// geometry is checked against the measured origin.
        /// </summary>
        private void CheckRigidBookGeometry(Shape root, Dictionary<string, object> geometry)
        {
            double[] origin = BookOrigin(root, geometry);
            Dictionary<string, object>[] pieces = Arr(Obj(geometry["rigidBox"])["pieces"])
                .Select(Obj).ToArray();
            Need(root.Shapes.Cast<Shape>().Count(shape => shape.Properties.Exists(PieceIdentity)) == pieces.Length,
                "书型盒分片数量已变化，请重新生成。");
            foreach (Dictionary<string, object> part in pieces)
            {
                Shape piece = BookPiece(root, S(part, "id"));
                Need(piece != null && piece.Type == cdrShapeType.cdrGroupShape,
                    "书型盒分片已被编辑，请重新生成。");
                foreach (string process in new[] { "cut", "vGroove", "reference" })
                {
                    object[] nodes = Arr(part[process]);
                    Shape shape = BookProcess(piece, process);
                    Need(shape != null || nodes.Length == 0, "书型盒加工线或定位线已被删除，请重新生成。");
                    if (shape != null) { CheckProcessGeometry(shape, nodes, origin[0], origin[1]); }
                }
            }
        }

        /// <summary>
        /// Draws a new rigid-box dieline, or redraws the current one in place when update is true,
        /// and returns "OK|&lt;selection key&gt;|&lt;message&gt;".
        /// </summary>
        private string GenerateRigidBook(Dictionary<string, object> geometry, bool update)
        {
            Validate(geometry);
            Dictionary<string, object> rigid = Obj(geometry["rigidBox"]);
            Dictionary<string, object>[] pieces = Arr(rigid["pieces"]).Select(Obj).ToArray();
            string kind = S(rigid, "kind");
            // Kind "book" needs exactly 5 pieces. The other five listed kinds need 2 to 20 pieces,
            // and any other kind fails.
            Need(kind == "book" ? pieces.Length == 5 :
                (new[] { "telescopic", "collar", "doubleDoor", "doubleDoorSimple", "hinged" }.Contains(kind) &&
                    pieces.Length >= 2 && pieces.Length <= 20),
                "精品盒分片定义不完整。");
            string type = S(Obj(geometry["template"]), "name");
            string structure = kind == "book" ? "五片" : pieces.Length + " 片";
            Document document = Doc(true);
            cdrUnit originalUnit = document.Unit;
            bool originalOptimization = App.Optimization;
            bool undoOpen = false, commandGroupOpen = false, completed = false;
            Document beforeDocument = selectedDoc;
            string beforeSelected = selected;
            Shape root = null;
            string lineage = null;
            Layer dielineLayer = null;
            try
            {
                document.Unit = cdrUnit.cdrMillimeter;
                App.Optimization = true;
                dielineLayer = DefaultDielineLayer(document);
                double[] bounds = Bounds(geometry, "cut");
                // Centres the cut bounds on the page. For example, bounds [0,0,200,100] on a page
                // centred at (150,120) give an origin of (50,70).
                double originX = document.ActivePage.CenterX - (bounds[0] + bounds[2]) / 2;
                double originY = document.ActivePage.CenterY - (bounds[1] + bounds[3]) / 2;
                if (update)
                {
                    root = Current(document);
                    Dictionary<string, object> priorGeometry = Obj(Read(root)["geometry"]);
                    Need(priorGeometry.ContainsKey("rigidBox") && SameTemplate(Obj(priorGeometry["template"]), Obj(geometry["template"])),
                        "请选择同一书型盒刀版进行更新。");
                    CheckRigidBookGeometry(root, priorGeometry);
                    // An update reuses the position measured from the drawn shapes, so the redrawn
                    // box lands where the old one currently sits even if it was moved.
                    double[] priorOrigin = BookOrigin(root, priorGeometry);
                    originX = priorOrigin[0]; originY = priorOrigin[1];
                    lineage = SourceIdentity(root);
                }
                else
                {
                    List<Shape> existing = Roots(document);
                    if (existing.Count > 0)
                    {
                        // A new box is placed 30 mm to the right of the rightmost existing root.
                        // For example, RightX 400 and bounds[0] −10 give originX 440, which puts
                        // the cut's left edge at 430.
                        originX = existing.Max(shape => shape.RightX) + 30 - bounds[0];
                    }
                }
                // Prior fills are captured against the old geometry on update, or against the new
                // geometry when there is no root.
                ArtworkState priorArtwork = CaptureArtwork(document, root,
                    root == null ? geometry : Obj(Read(root)["geometry"]));
                document.BeginCommandGroup((update ? "更新" : "生成") + type + structure + "刀版");
                undoOpen = true; commandGroupOpen = true;
                if (root != null) { root.Locked = false; }
                ShapeRange body = App.CreateShapeRange();
                bool tags = IncludeOutputDimensions(geometry);
                foreach (Dictionary<string, object> part in pieces)
                {
                    ShapeRange pieceShapes = App.CreateShapeRange();
                    foreach (string role in new[] { "cut", "vGroove", "reference" })
                    {
                        if (Arr(part[role]).Length == 0) continue;
                        // Cut uses the CutContour spot colour. V-groove is RGB (0,70,220) and
                        // reference is RGB (0,150,70). Roles with no nodes are skipped entirely.
                        Color color = role == "cut" ? Spot("CutContour") :
                            App.CreateRGBColor(0, role == "reference" ? 150 : 70, role == "vGroove" ? 220 : 70);
                        Shape drawing = LineSegments(document, dielineLayer, part, role, originX, originY, color);
                        drawing.Name = role == "cut" ? "裁切_DIE_CUT" :
                            role == "vGroove" ? "V槽开槽_V_GROOVE" : "裱贴定位_PAPER_REFERENCE";
                        drawing.Properties["Pinban.Dieline.Role", 0] = role;
                        LinkIdentity(drawing, null);
                        pieceShapes.Add(drawing);
                    }
                    double[] b = Arr(part["bounds"]).Select(N).ToArray();
                    if (tags)
                    {
                        string note = S(part, "name") + " · " + F(b[2] - b[0]) + "×" + F(b[3] - b[1]) + " mm";
                        // The size label sits at the piece's left edge, 8 mm above its top bound.
                        Shape tag = DielineCurveLabel(dielineLayer, originX + b[0], originY + b[3] + 8,
                            note, "分片名称_RIGID_LABEL", 10f, double.PositiveInfinity);
                        pieceShapes.Add(tag);
                    }
                    Shape piece = pieceShapes.Group();
                    piece.Name = S(part, "name");
                    piece.Properties[PieceIdentity, 0] = S(part, "id");
                    piece.Properties["Rensarel.Helper", 0] = "rigid-piece";
                    body.Add(piece);
                }
                AddDielineHeading(dielineLayer, body, geometry, originX, originY);
                if (update)
                {
                    // After windows are regenerated, the old root is ungrouped. Helper members
                    // inside piece groups and top-level helpers are deleted, while untagged user
                    // shapes join the new body, so user additions survive the redraw.
                    RegenerateWindows(document, root, geometry, dielineLayer, originX, originY, body);
                    foreach (Shape child in root.UngroupEx())
                    {
                        if (child.Properties.Exists(PieceIdentity))
                        {
                            foreach (Shape member in child.UngroupEx())
                            {
                                if (member.Properties.Exists("Rensarel.Helper")) { member.Delete(); } else { body.Add(member); }
                            }
                        }
                        else if (child.Properties.Exists("Rensarel.Helper"))
                        {
                            child.Delete();
                        }
                        else
                        {
                            body.Add(child);
                        }
                    }
                }
                Shape group = body.Group();
                var outer = Obj(rigid["outer"]);
                // For example "<type> 300×200×50 · <structure> · R3"; a missing axis shows as 0.
                group.Name = type + " " + string.Join("×", new[] { "L", "W", "H" }.Select(axis => F(Num(outer, axis, 0)))) +
                    " · " + structure + " · R" + S(Obj(geometry["template"]), "revision");
                LinkIdentity(group, lineage);
                // Each generation stores a fresh instance token, the origin, the base cut size and
                // a UTC round-trip ("o") timestamp alongside the geometry.
                Write(group, new Dictionary<string, object>
                {
                    ["geometry"] = geometry, ["instanceToken"] = Guid.NewGuid().ToString("N"), ["originX"] = originX,
                    ["originY"] = originY, ["baseCutWidth"] = bounds[2] - bounds[0], ["baseCutHeight"] = bounds[3] - bounds[1],
                    ["created"] = DateTime.UtcNow.ToString("o")
                });
                // With createFaces false, fills are rebuilt here only if the dieline already had
                // some.
                FinishArtwork(document, group, geometry, originX, originY, priorArtwork);
                selectedDoc = document; selected = Key(group);
                document.ClearSelection();
                dielineLayer.Activate();
                completed = true;
                return "OK|" + selected + "|" + type + structure + "刀版已生成：CutContour 裁切、V 槽开槽及裱贴定位分别标注。";
            }
            finally
            {
                if (commandGroupOpen) document.EndCommandGroup();
                // On failure the group is undone and the remembered selection restored. An
                // exception from Undo is swallowed so the unit and optimization are still
                // restored.
                if (undoOpen && !completed)
                {
                    try { document.Undo(1); } catch { }
                    selectedDoc = beforeDocument; selected = beforeSelected;
                }
                document.Unit = originalUnit;
                App.Optimization = originalOptimization;
                App.Refresh();
            }
        }

        /// <summary>
        /// Turns a failed check into an ArgumentException carrying the user-facing message.
        /// </summary>
        private static void Need(bool condition, string message)
        {
            if (!condition) throw new ArgumentException(message);
        }

        /// <summary>
        /// Requires exactly two coordinates, each neither NaN nor infinite.
        /// </summary>
        private static void ValidPoint(object value)
        {
            object[] pair = Arr(value);
            Need(pair.Length == 2 && pair.All(v => !double.IsNaN(N(v)) && !double.IsInfinity(N(v))), "母版坐标必须为有限数值");
        }
    }
}
