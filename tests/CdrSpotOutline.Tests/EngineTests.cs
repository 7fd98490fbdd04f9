/*
 * Exercises the parametric dieline engine through TemplateEngine's static calls, passing and
 * reading loosely typed dictionaries and arrays. Small helpers build key/value dictionaries, cast
 * results back to dictionaries, arrays and doubles, and build path records from flat coordinate
 * lists. The tests cover generating from a new template, preview diagnostics, verification, lid
 * and base pairs, recognising and reviewing an imported outline, adding an extension, splitting
 * artwork regions, and closing fold junctions. The last two tests cover the faults raised for a
 * bad value and for an unknown parameter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rensarel.ParametricDieline;
using Xunit;

namespace CdrSpotOutline.Tests
{
    /// <summary>The parametric dieline engine (002), called through TemplateEngine as 003's CorelHost calls it.</summary>
    public class EngineTests
    {
        /// <summary>
        /// Builds a dictionary from alternating key/value arguments. An odd count reads past the
        /// end of kv and throws, and a repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, object> D(params object[] kv) { var d = new Dictionary<string, object>(); for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1]; return d; }
        static Dictionary<string, object> O(object x) => (Dictionary<string, object>)x;
        /// <summary>
        /// Accepts any IEnumerable, so object[], double[] and list results all read the same way.
        /// </summary>
        static object[] A(object x) => ((IEnumerable)x).Cast<object>().ToArray();
        static double[] P(object x) => A(x).Select(Convert.ToDouble).ToArray();
        /// <summary>
        /// All three entries of the node hold the same (x, y) pair.
        /// </summary>
        static object Node(double x, double y) => D("a", new[] { x, y }, "l", new[] { x, y }, "r", new[] { x, y });
        /// <summary>
        /// xy holds flat x,y pairs, so a trailing odd value is dropped by the integer division. The
        /// id is reused as the name.
        /// </summary>
        static object Path(string id, string role, bool closed, params double[] xy) =>
            D("id", id, "name", id, "role", role, "closed", closed, "points", Enumerable.Range(0, xy.Length / 2).Select(i => Node(xy[2 * i], xy[2 * i + 1])).ToArray());

        [Fact]
        public void NewTemplateGeneratesCutCreaseAndBoundsForTheGivenSize()
        {
            // Overrides L, W and H. The result echoes them back under length, width and height.
            var g = TemplateEngine.GenerateTemplate(TemplateEngine.NewTemplate(), D("L", 120.0, "W", 60.0, "H", 150.0));
            var dims = O(g["dimensions"]);
            Assert.Equal(new[] { 120.0, 60.0, 150.0 }, new[] { "length", "width", "height" }.Select(k => Convert.ToDouble(dims[k])));
            Assert.Single(A(g["cut"]));
            Assert.True(Convert.ToBoolean(O(A(g["cut"])[0])["closed"]));
            Assert.NotEmpty(A(g["crease"]));
            // Bounds read as [minX, minY, maxX, maxY], so b[2] − b[0] is the width and b[3] − b[1]
            // is the height.
            var b = P(g["bounds"]);
            // The four walls stand side by side, so the blank is wider than 2L + 2W and taller than H.
            Assert.True(b[2] - b[0] > 2 * 120 + 2 * 60 && b[3] - b[1] > 150);
            Assert.True(O(g).ContainsKey("foldJunctions"));
        }

        [Fact]
        public void PreviewReportsDiagnosticsInsteadOfThrowing()
        {
            // Only L is overridden, so the template's own values fill in the other parameters.
            var ok = TemplateEngine.PreviewTemplate(TemplateEngine.NewTemplate(), D("L", 80.0));
            Assert.True((bool)ok["ok"]);
            // Unlike GenerateTemplate, which throws TemplateFault for a bad value, preview turns a
            // zero length into ok = false with an error diagnostic whose objectId is the
            // parameter's name.
            var bad = TemplateEngine.PreviewTemplate(TemplateEngine.NewTemplate(), D("L", 0.0));
            Assert.False((bool)bad["ok"]);
            var d = O(A(bad["diagnostics"])[0]);
            Assert.Equal("error", d["severity"]);
            Assert.Equal("L", d["objectId"]);
        }

        [Fact]
        public void DefaultTemplatePassesVerification()
        {
            // The reported count must agree with the number of case records returned.
            var v = TemplateEngine.VerifyTemplate(TemplateEngine.NewTemplate());
            Assert.True((bool)v["passed"]);
            Assert.Equal(A(v["cases"]).Length, Convert.ToInt32(v["count"]));
        }

        [Fact]
        public void LidAndBaseComeFromOneTemplate()
        {
            var t = TemplateEngine.NewTemplate();
            // The layer counts and the clearance are set on the template itself, under lidBase,
            // before the pair is generated.
            t["lidBase"] = D("baseOuterLayers", 1, "lidInnerLayers", 1, "clearance", .5);
            var pair = TemplateEngine.GenerateLidBase(t, D("L", 100.0, "W", 60.0, "H", 40.0), null);
            var lid = O(O(pair["lid"])["dimensions"]);
            // Length and width grow by 2 × (2 layers × t 0.5 + clearance 0.5) = 3.
            Assert.Equal(103.0, Convert.ToDouble(lid["length"]), 6);
            Assert.Equal(63.0, Convert.ToDouble(lid["width"]), 6);
            // Only length and width carry the growth of 3. The asserted lid height is 20 for an H
            // of 40.
            Assert.Equal(20.0, Convert.ToDouble(lid["height"]), 6);
            // Each half of the pair carries a pairRole, so callers can tell the base and the lid
            // apart.
            Assert.Equal("底盒", O(pair["base"])["pairRole"]);
            Assert.Equal("上盖", O(pair["lid"])["pairRole"]);
        }

        [Fact]
        public void BoxAssemblyFitsTheBaseInsideTheLid()
        {
            var t = TemplateEngine.NewTemplate();
            t["lidBase"] = D("baseOuterLayers", 1, "lidInnerLayers", 1);
            // The same template serves as both halves. The 200 × 120 × 80 size is stepped inward
            // to the lid, the cavity and then the base, as the comment below traces.
            var pair = TemplateEngine.GenerateBoxAssembly(t, t, D("L", 200.0, "W", 120.0, "H", 80.0), null, null, null);
            var options = O(pair["options"]);
            // Lid L = 200 − 2 × 0.5 = 199, cavity 199 − 2 × 0.5 = 198, base 198 − 1 − 1 = 196.
            Assert.Equal(198.0, Convert.ToDouble(options["cavityLength"]), 6);
            Assert.Equal(196.0, Convert.ToDouble(O(O(pair["base"])["dimensions"])["length"]), 6);
            // The base height is one less than H: 80 − 1 = 79.
            Assert.Equal(79.0, Convert.ToDouble(O(O(pair["base"])["dimensions"])["height"]), 6);
        }

        [Fact]
        public void RectangleWithAnExtraNodeOnOneSideIsOneFace()
        {
            // The extra node at (60, 0) splits the bottom edge into two collinear segments, yet
            // recognition must still see one face.
            var master = D("paths", new object[] { Path("p1", "cut", true, 0, 0, 60, 0, 100, 0, 100, 50, 0, 50) });
            var t = TemplateEngine.NewImportedTemplate(master);
            var r = TemplateEngine.RecognizeImportedTemplate(t);
            var face = O(Assert.Single(A(r["faces"])));
            Assert.Equal(new[] { 0.0, 0.0, 100.0, 50.0 }, P(face["bounds"]));
            // The path is closed, so no diagnostic may carry the code open.
            Assert.DoesNotContain(A(r["diagnostics"]).Select(O), d => (string)d["code"] == "open");
        }

        // Body 0..100 × 0..50, a second body to its right and a 30 deep lid above the first.
        static Dictionary<string, object> ImportedBox()
        {
            var master = D("paths", new object[] {
                Path("outline", "cut", true, 0, 0, 100, 0, 200, 0, 200, 50, 100, 50, 100, 80, 0, 80, 0, 50),
                Path("fold1", "crease", false, 100, 0, 100, 50),
                Path("fold2", "crease", false, 0, 50, 100, 50) });
            var t = TemplateEngine.NewImportedTemplate(master);
            // The confirmed flag is set in place on the template's basis dictionary before
            // recognition runs.
            O(t["basis"])["confirmed"] = true;
            var r = TemplateEngine.RecognizeImportedTemplate(t);
            Assert.Equal(3, A(r["faces"]).Length);
            // The review keeps all three faces and binds their sizes to parameters. The second
            // face attaches to the right of the first, the third sits on top with a fixed height
            // of 30, and every recognised curve keeps the role it was recognised with.
            var review = D("name", "测试盒", "faces", new object[] {
                D("id", "autoFace1", "action", "keep", "name", "正面", "kind", "face", "width", "L", "height", "W", "parent", ""),
                D("id", "autoFace2", "action", "keep", "name", "背面", "kind", "face", "width", "L", "height", "W", "parent", "autoFace1", "attachment", "right"),
                D("id", "autoFace3", "action", "keep", "name", "盖片", "kind", "face", "width", "L", "height", "30", "parent", "autoFace1", "attachment", "top") },
                "curves", A(r["curves"]).Select(O).Select(c => (object)D("id", c["id"], "role", c["role"])).ToArray());
            // Returns the template built from the review. The extension test below builds on it.
            return TemplateEngine.ApplyImportedRecognition(t, review);
        }

        [Fact]
        public void TopLockExtensionAddsTabAndSlot()
        {
            // The extension comes back from generation as a single row, topLock, in detailPairs.
            var t = TemplateEngine.AddTopLockExtension(ImportedBox());
            var g = TemplateEngine.GenerateTemplate(t, D("L", 120.0));
            var row = O(Assert.Single(A(g["detailPairs"])));
            Assert.Equal("topLock", row["id"]);
            // Entity ids join the detail part's name and the element with a slash, for example
            // topLock_tab/rootFold.
            var entities = A(g["entities"]).Select(O).Select(e => (string)e["id"]).ToArray();
            Assert.Contains("topLock_tab/rootFold", entities);
            Assert.Contains("topLock_slot/slit", entities);
            // The tab (30 wide) sits centred on the second body, 120 wide from x = 120.
            var tip = O(A(g["entities"]).Select(O).First(e => (string)e["id"] == "topLock_tab/tip"));
            Assert.Equal(180.0, (P(tip["a"])[0] + P(tip["b"])[0]) / 2, 6);
        }

        [Fact]
        public void ArtworkRegionsGiveOneMaterialFacePerPanel()
        {
            // Null parameters generate the template with no overrides.
            var g = TemplateEngine.GenerateTemplate(TemplateEngine.NewTemplate(), null);
            var regions = A(TemplateEngine.ArtworkRegions(g)["regions"]).Select(O).ToArray();
            Assert.Equal(A(g["faces"]).Length, regions.Length);
            // Only the length of each key is checked, not its content.
            Assert.All(regions, r => Assert.Equal(64, ((string)r["key"]).Length));
            // Without creases the whole blank is one material domain with the same area.
            var blank = new Dictionary<string, object>(g) { ["crease"] = new object[0] };
            var domain = O(Assert.Single(A(TemplateEngine.ArtworkRegions(blank)["regions"])));
            // The face areas must sum to the single domain's area within three decimals, so the
            // creases split the blank without gaps or overlap.
            Assert.Equal(regions.Sum(r => Convert.ToDouble(r["area"])), Convert.ToDouble(domain["area"]), 3);
            // A resize keeps the face keys.
            var resized = TemplateEngine.GenerateTemplate(TemplateEngine.NewTemplate(), D("L", 130.0));
            // Keys are compared as sorted sequences, so the order of faces may differ after the
            // resize, but each face's key must not depend on L.
            Assert.Equal(regions.Select(r => r["key"]).OrderBy(k => k), A(TemplateEngine.ArtworkRegions(resized)["regions"]).Select(O).Select(r => r["key"]).OrderBy(k => k));
        }

        [Fact]
        public void ArtworkRegionsLeaveHandleHolesOutUnlessCompleteHandle()
        {
            // A 100 × 50 outer cut with a closed 20 × 10 inner cut and no creases.
            var g = D("cut", new object[] { Path("outer", "cut", true, 0, 0, 100, 0, 100, 50, 0, 50), Path("hole", "cut", true, 40, 20, 60, 20, 60, 30, 40, 30) },
                "crease", new object[0]);
            var region = O(Assert.Single(A(TemplateEngine.ArtworkRegions(g)["regions"])));
            Assert.Equal(2, A(region["cut"]).Length);
            // The area is 5000 − 200 = 4800: the inner cut is subtracted, and it stays in the
            // region's cut list.
            Assert.Equal(5000.0 - 200.0, Convert.ToDouble(region["area"]), 6);
            // Passing true makes the inner cut come back as a region of its own, giving two
            // regions.
            Assert.Equal(2, A(TemplateEngine.ArtworkRegions(g, true)["regions"]).Length);
        }

        [Fact]
        public void FoldJunctionsCloseCreaseGapsForRegions()
        {
            var g = D("cut", new object[] { Path("outer", "cut", true, 0, 0, 100, 0, 100, 50, 0, 50) },
                "crease", new object[] { Path("fold", "crease", false, 50, 0.3, 50, 49.7) });
            Assert.Single(A(TemplateEngine.ArtworkRegions(g)["regions"]));
            // ConnectFoldJunctions writes foldJunctions into g in place, and two come back for the
            // two gapped crease ends. After that the crease splits the blank into two regions.
            TemplateEngine.ConnectFoldJunctions(g);
            Assert.Equal(2, A(g["foldJunctions"]).Length);
            Assert.Equal(2, A(TemplateEngine.ArtworkRegions(g)["regions"]).Length);
        }

        [Fact]
        public void InvalidDimensionGivesFaultWithObjectIdAndCode()
        {
            // GenerateTemplate throws rather than reporting diagnostics. The fault carries the
            // parameter name as ObjectId and value as Code.
            var fault = Assert.Throws<TemplateFault>(() => TemplateEngine.GenerateTemplate(TemplateEngine.NewTemplate(), D("H", -5.0)));
            Assert.Equal("H", fault.ObjectId);
            Assert.Equal("value", fault.Code);
        }

        [Fact]
        public void UnknownParameterGivesOverrideFault()
        {
            // A key the template doesn't define is refused with an override fault instead of being
            // ignored.
            var fault = Assert.Throws<TemplateFault>(() => TemplateEngine.GenerateTemplate(TemplateEngine.NewTemplate(), D("depth", 10.0)));
            Assert.Equal("depth", fault.ObjectId);
            Assert.Equal("override", fault.Code);
        }
    }
}
