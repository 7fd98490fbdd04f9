/*
 * Generates a parametric die-line from an imported drawing whose source curves have been assigned
 * to faces by rules. It evaluates parameters and places every face frame in dependency order, then
 * maps each source curve into its owner frame. Next it applies coordinate bindings, snaps shared
 * endpoints and checks fold lines. It then runs extension, flap, seam, mirroring and insert steps
 * and returns one result dictionary. Soft checks go through a closure that throws TemplateFault in
 * strict mode and otherwise collects error diagnostics. Two small predicates report rigid-book and
 * rigid-assembly templates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensarel.ParametricDieline
{
    public static partial class TemplateEngine
    {
        /// <summary>
        /// Stages must run in this order: frames before curves, because curves are mapped through
        /// frames. Endpoint bindings come before shared-endpoint snapping, and control-point
        /// bindings come after it. Geometric edits come before cut paths are joined. Stages that
        /// use Need rather than check are enforced the same way in both modes.
        /// </summary>
        private static Dictionary<string, object> GenerateImported(Dictionary<string, object> t, Dictionary<string, object> input, bool strict)
        {
            var p = new Parameters(t, input);
            var source = SourceEdges(t);
            // Indices 2−0 and 3−1 are used below as the drawing's width and height, so this array
            // holds minimum x, minimum y, maximum x and maximum y.
            var sourceBounds = ExactBounds(source);
            var diagnostics = new List<object>();
            ApplyRuleChecks(t, p, strict, diagnostics);
            // Every soft rule goes through this closure. In strict mode the first failure aborts
            // generation; otherwise the failure is appended to diagnostics and work continues with
            // the geometry as it is.
            Action<bool, string, string, string> check = (ok, id, code, message) =>
            {
                if (ok)
                {
                    return;
                }
                if (strict)
                {
                    throw new TemplateFault(id, code, message);
                }
                diagnostics.Add(M(
                    "severity", "error",
                    "objectId", id,
                    "code", code,
                    "message", message));
            };
            check(B(O(t["basis"]), "confirmed"), "basis", "basis", "请填写并确认原图的基准长、宽、高、纸厚和尺寸口径。");
            // ToDictionary throws if two parts share an id, so duplicate part ids stop generation
            // before any frame is built.
            var partsById = A(t["parts"]).Select(O).ToDictionary(Id);
            var frames = new Dictionary<string, Frame>();
            check(partsById.Count > 0, "parts", "parts", "请选择曲线建立所属面，设置宽高与定位规则。");
            var pairs = DetailPairs(t);
            var pending = partsById.Values.ToList();
            // Worklist placement by dependency order. Each pass places every part whose parent
            // frame and detail-pair references already exist. For example, with A as root, B under
            // C and C under A, the first pass places A, skips B and places C; the second pass
            // places B.
            while (pending.Count > 0)
            {
                var progressed = false;
                // Iterates over a snapshot because placed parts are removed from pending inside
                // the loop.
                foreach (var d in pending.ToArray())
                {
                    var parentId = S(d, "parent", "");
                    if (parentId != string.Empty && !frames.ContainsKey(parentId))
                    {
                        continue;
                    }
                    // A part waits while it is a member of any detail pair whose shared reference
                    // is unplaced, or whose member-specific reference is unplaced; a member's
                    // reference defaults to the pair's.
                    var waitsForReference = pairs.Any(q => A(q["members"]).Select(O).Any(m => S(m, "part", "")
                        == Id(d))
                        && (!frames.ContainsKey(S(q, "reference", ""))
                        || A(q["members"]).Select(O).Any(m => S(m, "part", "")
                        == Id(d)
                        && !frames.ContainsKey(S(m, "reference", S(q, "reference", ""))))));
                    if (waitsForReference)
                    {
                        continue;
                    }
                    // Root parts are placed against a virtual parent the size of the source
                    // drawing, so their formulas see the drawing's width and height.
                    var parent = parentId == string.Empty
                        ? new Frame { W = sourceBounds[2] - sourceBounds[0], H = sourceBounds[3] - sourceBounds[1] }
                        : frames[parentId];
                    var f = new Frame
                    {
                        Id = Id(d),
                        Def = d,
                        W = p.Eval(S(d, "width", ""), Id(d), "length", parent.Locals()),
                        H = p.Eval(S(d, "height", ""), Id(d), "length", parent.Locals())
                    };
                    // Rejects zero or negative faces before any curve is scaled into them.
                    Need(f.W > .001 && f.H > .001, Id(d), "size", "面宽高必须大于 0.001 mm。");
                    var x = p.Eval(S(d, "x", "0"), Id(d), "length", parent.Locals());
                    var y = p.Eval(S(d, "y", "0"), Id(d), "length", parent.Locals());
                    var mode = S(d, "attachment", "position");
                    Need(new[] { "position", "right", "left", "top", "bottom" }.Contains(mode), Id(d),
                        "attachment", "面连接方式无效。");
                    // Edge attachments shift the evaluated offset so that the child touches the
                    // parent. With parent W=100, child W=30 and x=0, "right" gives x=100, so the
                    // child's left edge is on the parent's right edge. "Left" gives x=−30, so the
                    // child's right edge is on the parent's left edge.
                    if (mode != "position")
                    {
                        Need(parentId != string.Empty, Id(d), "attachment", "边连接需要选择父面。");
                        if (mode == "right")
                        {
                            x += parent.W;
                        }
                        else if (mode == "left")
                        {
                            x -= f.W;
                        }
                        else if (mode == "top")
                        {
                            y += parent.H;
                        }
                        else
                        {
                            y -= f.H;
                        }
                    }
                    f.Origin = parent.At(x, y);
                    // Paired frames are adjusted after the plain origin is computed but before
                    // registration, so dependants always see the final placement.
                    PositionPairedFrame(f, pairs, frames, p);
                    frames.Add(f.Id, f);
                    pending.Remove(d);
                    progressed = true;
                }
                // A pass that places nothing means a missing parent or reference, or a cycle. The
                // first still-pending part is reported.
                Need(progressed, pending.Count > 0 ? Id(pending[0]) : "parts", "parent",
                    "面连接引用不存在或存在循环，请检查连接到的面。");
            }
            // Every source curve must have a rule with a matching id; a missing rule throws on
            // lookup at rules[s.Id].
            var rules = A(t["sourceRules"]).Select(O).ToDictionary(Id);
            var edges = new List<Edge>();
            var ownerByEdge = new Dictionary<string, Frame>();
            var excluded = new HashSet<string>();
            foreach (var s in source)
            {
                var r = rules[s.Id];
                // Disabled curves are dropped from geometry but remembered, so bindings naming
                // them stay valid and are skipped.
                if (!ConditionEnabled(r, p))
                {
                    excluded.Add(s.Id);
                    continue;
                }
                var ownerId = S(r, "owner", "");
                Frame ownerFrame;
                var assigned = frames.TryGetValue(ownerId, out ownerFrame);
                Dictionary<string, object> d;
                if (assigned)
                {
                    d = partsById[ownerId];
                }
                else
                {
                    // An unknown owner id is a hard error, while an empty owner falls back to a
                    // frame covering the whole drawing. Its bounds start at zero with each span
                    // clamped to at least 0.01.
                    Need(ownerId == string.Empty, s.Id, "owner", "曲线所属面不存在。");
                    ownerFrame = new Frame { Id = "source", W = sourceBounds[2] - sourceBounds[0], H = sourceBounds[3] - sourceBounds[1] };
                    d = M("sourceBounds", new double[] { 0.0, 0.0, Math.Max(.01, ownerFrame.W), Math.Max(.01, ownerFrame.H) });
                }
                // The check passes when the curve is owned or marked globalFixed. In non-strict
                // mode an unowned curve is still generated in source coordinates.
                check(assigned || B(r, "globalFixed"), s.Id, "owner", "曲线 " + s.Id + " 尚未归属面；请选择所属面，或明确设为全局固定曲线。");
                check(S(r, "role", "") != "unassigned", s.Id, "role", "曲线 " + s.Id + " 的刀线／压痕用途待确认。");
                var b = A(d["sourceBounds"]).Select(Convert.ToDouble).ToArray();
                var locals = ImportedLocals(ownerFrame, d);
                var dx = p.Eval(S(r, "offsetX", "0"), s.Id, "length", locals);
                var dy = p.Eval(S(r, "offsetY", "0"), s.Id, "length", locals);
                // Owned curves are measured from the owner's sourceBounds minimum and rescaled per
                // axis from the source span to the frame size, using modeX and modeY. The offsets
                // are then added and the point is placed through the owner frame. Unowned curves
                // are only translated by the offsets.
                Func<V2, V2> map = v => assigned
                    ? ownerFrame.At(AxisMap(v.X - b[0], b[2] - b[0], ownerFrame.W, S(r, "modeX", "")) + dx,
                    AxisMap(v.Y - b[1], b[3] - b[1], ownerFrame.H, S(r, "modeY", "")) + dy)
                    : v + new V2(dx, dy);
                var e = new Edge(s.Id, assigned ? ownerId : "source", map(s.A), map(s.B))
                {
                    C1 = map(s.C1),
                    C2 = map(s.C2),
                    Curve = s.Curve,
                    Role = S(r, "role", ""),
                    Open = B(r, "intentionalOpen"),
                    NodeA = s.NodeA,
                    NodeB = s.NodeB
                };
                edges.Add(e);
                ownerByEdge[e.Id] = ownerFrame;
            }
            // Holds only enabled curves; excluded ids are absent here.
            var edgesById = edges.ToDictionary(e => e.Id);
            var sharedPoints = new Dictionary<string, V2>();
            var bindingsByTarget = new Dictionary<string, Dictionary<string, object>>();
            var drivenTargets = new HashSet<string>();
            foreach (var bind in A(t["bindings"]).Select(O))
            {
                var id = S(bind, "objectId", "");
                var point = S(bind, "point", "");
                var axis = S(bind, "axis", "");
                Need((edgesById.ContainsKey(id) || excluded.Contains(id))
                    && new[] { "a", "b", "c1", "c2" }.Contains(point) && new[] { "x", "y" }.Contains(axis), id, "binding", "曲线驱动目标无效。");
                // The key is id:point:axis, and it is registered before the excluded skip, so a
                // duplicate driver fails even for a disabled curve.
                Need(drivenTargets.Add(id + ":" + point + ":" + axis), id, "driver", "同一属性只能有一个驱动规则。");
                if (excluded.Contains(id))
                {
                    continue;
                }
                var e = edgesById[id];
                var frame = ownerByEdge[id];
                var v = point == "a" ? e.A : point == "b" ? e.B : point == "c1" ? e.C1 : e.C2;
                // Formulas are evaluated in the owner frame's local coordinates, with x and y
                // preset to the point's current local position. Owned curves also get bw and bh,
                // the source-bound span of the part.
                var from = frame.Local(v);
                var locals = frame.Locals();
                locals["x"] = from.X;
                locals["y"] = from.Y;
                if (partsById.ContainsKey(e.Owner))
                {
                    var b = A(partsById[e.Owner]["sourceBounds"]).Select(Convert.ToDouble).ToArray();
                    locals["bw"] = b[2] - b[0];
                    locals["bh"] = b[3] - b[1];
                }
                var key = id + ":" + point;
                Dictionary<string, object> d;
                // The first binding for a point seeds both axes with the current local values, so
                // a binding for x alone leaves y where it was.
                if (!bindingsByTarget.TryGetValue(key, out d))
                {
                    bindingsByTarget[key] = d = M("x", from.X, "y", from.Y);
                }
                d[axis] = p.Eval(S(bind, "formula", ""), id, "length", locals);
            }
            var driverValues = new Dictionary<string, double>();
            // Endpoint drivers are resolved onto node keys so that every edge sharing a node moves
            // together. An undriven axis keeps the position of the first edge seen for that node.
            foreach (var kv in bindingsByTarget)
            {
                // LastIndexOf splits off only the trailing point name, so an edge id containing
                // colons still resolves.
                var split = kv.Key.LastIndexOf(':');
                var edgeId = kv.Key.Substring(0, split);
                var edge = edgesById[edgeId];
                var point = kv.Key.Substring(split + 1);
                if (point == "a" || point == "b")
                {
                    var target = ownerByEdge[edge.Id].At(N(kv.Value, "x"), N(kv.Value, "y"));
                    var nodeKey = point == "a" ? edge.NodeA : edge.NodeB;
                    V2 shared;
                    if (!sharedPoints.TryGetValue(nodeKey, out shared))
                    {
                        shared = point == "a" ? edge.A : edge.B;
                    }
                    foreach (var axis in new[] { "x", "y" })
                    {
                        if (!drivenTargets.Contains(edgeId + ":" + point + ":" + axis))
                        {
                            continue;
                        }
                        var value = axis == "x" ? target.X : target.Y;
                        double previous;
                        var valueKey = nodeKey + ":" + axis;
                        // Two edges driving the same axis of a shared node must agree within 0.001
                        // mm in world coordinates; otherwise the conflict is reported.
                        Need(!driverValues.TryGetValue(valueKey, out previous)
                            || Math.Abs(previous - value) < .001, edge.Id, "driver",
                            "共用端点存在互相冲突的坐标驱动。");
                        driverValues[valueKey] = value;
                        if (axis == "x")
                        {
                            shared.X = value;
                        }
                        else
                        {
                            shared.Y = value;
                        }
                    }
                    sharedPoints[nodeKey] = shared;
                }
            }
            // Groups every edge end by node key; the boolean is true for the A end and false for
            // the B end.
            var endpointGroups = new Dictionary<string, List<System.Tuple<Edge, bool>>>();
            foreach (var edge in edges)
            {
                foreach (var first in new[] { true, false })
                {
                    var key = first ? edge.NodeA : edge.NodeB;
                    List<System.Tuple<Edge, bool>> list;
                    if (!endpointGroups.TryGetValue(key, out list))
                    {
                        endpointGroups[key] = list = new List<System.Tuple<Edge, bool>>();
                    }
                    list.Add(System.Tuple.Create(edge, first));
                }
            }
            foreach (var item in endpointGroups)
            {
                V2 shared;
                // For nodes without a driver, all ends must already coincide within 0.001 mm. A
                // mismatch is reported and that node's ends are left untouched.
                if (!sharedPoints.TryGetValue(item.Key, out shared))
                {
                    var first = item.Value[0];
                    shared = first.Item2 ? first.Item1.A : first.Item1.B;
                    var broken = item.Value.FirstOrDefault(other =>
                        !Near(shared, other.Item2 ? other.Item1.A : other.Item1.B, .001));
                    if (broken != null)
                    {
                        check(false, broken.Item1.Id, "connection",
                            "共用端点断开：" + first.Item1.Id + " 与 " + broken.Item1.Id
                            + " 的所属面或定位规则不一致。请统一定位或设置共用端点驱动。");
                        continue;
                    }
                }
                foreach (var connection in item.Value)
                {
                    var edge = connection.Item1;
                    if (connection.Item2)
                    {
                        // Moving the control point with its endpoint keeps the tangent handle. For
                        // A from (0,0) to (1,0) with C1 at (2,1), C1 becomes (3,1).
                        edge.C1 += shared - edge.A;
                        edge.A = shared;
                    }
                    else
                    {
                        edge.C2 += shared - edge.B;
                        edge.B = shared;
                    }
                }
            }
            // Control-point bindings are applied after snapping so their absolute targets are not
            // shifted by endpoint moves. A bound control point turns the edge into a curve.
            foreach (var kv in bindingsByTarget)
            {
                var split = kv.Key.LastIndexOf(':');
                var point = kv.Key.Substring(split + 1);
                if (point == "a" || point == "b")
                {
                    continue;
                }
                var edge = edgesById[kv.Key.Substring(0, split)];
                var target = ownerByEdge[edge.Id].At(N(kv.Value, "x"), N(kv.Value, "y"));
                if (point == "c1")
                {
                    edge.C1 = target;
                }
                else
                {
                    edge.C2 = target;
                }
                edge.Curve = true;
            }
            foreach (var e in edges)
            {
                // Straight edges get control points collapsed onto their endpoints, so the
                // exported c1 and c2 equal a and b.
                if (!e.Curve)
                {
                    e.C1 = e.A;
                    e.C2 = e.B;
                }
                Need(new[] { e.A, e.B, e.C1, e.C2 }.All(v => Finite(v.X) && Finite(v.Y)), e.Id, "coordinates", "生成坐标无效。");
                // The zero-length check applies only when linework normalization is off.
                if (!B(t, "normalizeLinework"))
                {
                    check(e.Curve || !Near(e.A, e.B, 1e-6), e.Id, "length", "曲线长度变为零，请检查尺寸规则。");
                }
            }
            // Each part with a connection curve must have it as a straight crease lying on one
            // side of both its own frame and its parent's frame.
            foreach (var d in partsById.Values.Where(d => S(d, "connectionCurve", "") != string.Empty))
            {
                var curveId = S(d, "connectionCurve", "");
                var parentId = S(d, "parent", "");
                Need(edgesById.ContainsKey(curveId) && frames.ContainsKey(parentId), Id(d), "fold", "连接折线或父面不存在。");
                var e = edgesById[curveId];
                var child = frames[Id(d)];
                var parent = frames[parentId];
                // True when both endpoints sit on the same side line of the frame, within 0.001
                // mm, and within that side's extent.
                Func<Frame, bool> shared = f =>
                {
                    var a = f.Local(e.A);
                    var b = f.Local(e.B);
                    return (Math.Abs(a.X) < .001 && Math.Abs(b.X) < .001
                            && Math.Min(a.Y, b.Y) >= -.001 && Math.Max(a.Y, b.Y) <= f.H + .001)
                        || (Math.Abs(a.X - f.W) < .001 && Math.Abs(b.X - f.W) < .001
                            && Math.Min(a.Y, b.Y) >= -.001 && Math.Max(a.Y, b.Y) <= f.H + .001)
                        || (Math.Abs(a.Y) < .001 && Math.Abs(b.Y) < .001
                            && Math.Min(a.X, b.X) >= -.001 && Math.Max(a.X, b.X) <= f.W + .001)
                        || (Math.Abs(a.Y - f.H) < .001 && Math.Abs(b.Y - f.H) < .001
                            && Math.Min(a.X, b.X) >= -.001 && Math.Max(a.X, b.X) <= f.W + .001);
                };
                check(!e.Curve && e.Role == "crease" && shared(child) && shared(parent),
                    Id(d), "fold", "连接折线 " + curveId + " 需位于当前面和父面的共同边界，请检查宽高及定位。");
            }
            var extensionGeometry = ApplyExtensions(t, frames, edges, p);
            // Detail and extension geometry is collected before the mirroring steps so its points
            // are reflected with the edges.
            var detailGeometry = CheckDetailPairs(pairs, frames, edges, check).Concat(extensionGeometry).ToArray();
            ApplySideFlaps(t, p, edges);
            RoundFlapCorners(t, p, edges);
            // Glue-side mirroring runs only when the seam layout step returns false and the
            // requested glue side differs from the source side.
            if (!ApplySeamLayout(t, p, frames, edges, detailGeometry)
                && t.ContainsKey("sourceGlueSide") && p.Choice("glueSide") != S(t, "sourceGlueSide", ""))
            {
                // Reflect the generated template so the selected glue allowance
                // stays on the required side.
                var extent = p.Number("glueWidth") + 2 * p.Number("L") + 2 * p.Number("W") - p.Number("seamRelief");
                Func<V2, V2> reflect = v => new V2(extent - v.X, v.Y);
                foreach (var g in detailGeometry.Select(O))
                {
                    g["points"] = A(g["points"]).Select(v => reflect(Vec(v)).Array()).ToArray();
                }
                foreach (var e in edges)
                {
                    e.A = reflect(e.A); e.B = reflect(e.B);
                    e.C1 = reflect(e.C1); e.C2 = reflect(e.C2);
                }
                foreach (var f in frames.Values)
                {
                    f.Origin = reflect(f.Origin);
                    // Frame axes are mirrored with the origin so the face corners exported at the
                    // end match the mirrored edges.
                    f.U = new V2(-f.U.X, f.U.Y);
                    f.V = new V2(-f.V.X, f.V.Y);
                }
            }
            if (B(t, "sourceVerticalFlip"))
            {
                // The flip height is a formula defaulting to "H", and it is evaluated without
                // frame locals.
                var height = p.Eval(S(t, "sourceVerticalFlipHeight", "H"),
                    "sourceVerticalFlipHeight", "length");
                Func<V2, V2> reflect = v => new V2(v.X, height - v.Y);
                foreach (var g in detailGeometry.Select(O))
                {
                    g["points"] = A(g["points"]).Select(v => reflect(Vec(v)).Array()).ToArray();
                }
                foreach (var e in edges)
                {
                    e.A = reflect(e.A); e.B = reflect(e.B);
                    e.C1 = reflect(e.C1); e.C2 = reflect(e.C2);
                }
                foreach (var f in frames.Values)
                {
                    f.Origin = reflect(f.Origin);
                    f.U = new V2(f.U.X, -f.U.Y);
                    f.V = new V2(f.V.X, -f.V.Y);
                }
            }
            // Insert corners, insert locks and the tear strip are applied after both flips, so
            // they work on the final orientation.
            RoundInsertCorners(t, p, edges);
            var insertLocks = ApplyInsertLocks(t, p, edges);
            ApplyTearStrip(t, p, edges);
            if (B(t, "normalizeLinework"))
            {
                // Normalization may replace the edge list, so cut and crease sets are taken only
                // afterwards.
                edges = NormalizeLinework(edges);
            }
            var cut = edges.Where(e => e.Role == "cut").ToList();
            check(cut.Count > 0, "source", "cut", "请至少标记一条刀线。");
            List<Dictionary<string, object>> paths = null;
            // Edge and join failures go through check, so strict mode still aborts. Non-strict
            // mode keeps paths null and falls back below.
            try
            {
                CheckEdges(edges.Where(e => e.Role != "unassigned").ToList());
                paths = Join(cut.Where(e => !e.Open).ToList(), true, "source-contour");
            }
            catch (TemplateFault ex)
            {
                check(false, ex.ObjectId, ex.Code, ex.Message);
            }
            // Without joined contours, each closed cut edge becomes its own path; intentionally
            // open cuts are always single-edge paths.
            var ownedPaths = paths ?? cut.Where(e => !e.Open).Select(e => Path(new[] { e }, false, e.Id)).ToList();
            ownedPaths.AddRange(cut.Where(e => e.Open).Select(e => Path(new[] { e }, false, e.Id)));
            var bounds = ExactBounds(edges);
            // Bounds are taken over all edges, creases included, after every edit.
            Need(bounds.All(Finite) && Finite(bounds[2] - bounds[0]) && Finite(bounds[3] - bounds[1]), "geometry", "bounds", "展开尺寸必须为有限数值。");
            // Dimensions come from the L, W, H and t parameters. Bleed is always empty and every
            // entity reports radius 0. Face corners are the frame's four corners evaluated through
            // At, in the order (0,0), (W,0), (W,H), (0,H).
            return M(
                "type", "parametricTemplate",
                "insertLocks", insertLocks,
                "detailPairs", detailGeometry,
                "title", S(t, "name", ""),
                "dimensions", M("length", p.Number("L"), "width", p.Number("W"), "height", p.Number("H"), "thickness", p.Number("t")),
                "cut", ownedPaths.ToArray(),
                "crease", edges.Where(e => e.Role == "crease").Select(e => Path(new[] { e }, false, e.Id)).ToArray(),
                "bleed", new object[0],
                "template", t,
                "input", input,
                "resolved", p.Values,
                "bounds", bounds,
                "fitStatus", S(O(t["material"]), "status", ""),
                "diagnostics", diagnostics.ToArray(),
                "faces", frames.Values.Select(f => M("id", f.Id, "name", S(f.Def, "name", ""),
                "width", f.W, "height", f.H, "parent", S(f.Def, "parent", ""), "corners",
                new[] { f.At(0, 0).Array(), f.At(f.W, 0).Array(), f.At(f.W, f.H).Array(), f.At(0, f.H).Array() })).ToArray(),
                "entities", edges.Select(e => M("id", e.Id, "owner", e.Owner, "role", e.Role,
                    "curve", e.Curve, "primitive", e.Curve ? "bezier" : "line", "radius", 0, "open", e.Open,
                    "nodeA", e.NodeA, "nodeB", e.NodeB,
                "a", e.A.Array(), "b", e.B.Array(), "c1", e.C1.Array(), "c2", e.C2.Array())).ToArray());
        }

        /// <summary>
        /// Only the presence of the key matters; its value, even null, is not inspected.
        /// </summary>
        public static bool IsRigidBook(Dictionary<string, object> template)
        {
            return template.ContainsKey("rigidBook");
        }

        /// <summary>
        /// Like IsRigidBook, tests only for the presence of the key.
        /// </summary>
        private static bool IsRigidAssembly(Dictionary<string, object> template)
        {
            return template.ContainsKey("rigidAssembly");
        }

    }
}
