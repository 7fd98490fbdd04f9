using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Corel.Interop.VGCore;
using ParametricDieline;
using Rensarel.ParametricDieline;
using Xunit;

namespace CdrSpotOutline.Tests
{
    /// <summary>
    /// The dieline document host (003) on the host stand-in, called through CorelHost.Invoke the way
    /// ModuleSession calls it. Libraries live under a temporary folder. No PackagingCloud.Config
    /// ships, so generation is refused at the licence gate; the generation tests start behind it,
    /// on the prepared path ModuleSession takes after Authorize.
    /// </summary>
    public sealed class DielineHostTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "dieline-host-" + Guid.NewGuid().ToString("N"));
        readonly Application app = new Application();
        readonly CorelHost host;

        public DielineHostTests()
        {
            app.CreateDocument();
            host = new CorelHost(app, Path.Combine(root, "temp")) { MasterRoot = Path.Combine(root, "Masters") };
        }

        public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

        object Call(string method, params object[] args) => host.Invoke(method, args, null);
        // Replies travel as JSON (some are JSON text already); reading them back gives plain dictionaries.
        Dictionary<string, object> Json(object value) => (Dictionary<string, object>)host.Json.DeserializeObject(value as string ?? host.Json.Serialize(value));

        Dictionary<string, object> SavedTemplate()
        {
            var draft = (Dictionary<string, object>)Call("newParametricTemplate");
            return (Dictionary<string, object>)Call("saveParametricTemplate", draft, true);
        }

        // The prepared steps ModuleSession runs once Authorize has passed.
        object Prepared(string method, object[] args, Action afterCapture = null)
        {
            var prepared = (IPreparedDocumentHost)host;
            var capture = prepared.Capture(method, args);
            afterCapture?.Invoke();
            var computed = prepared.Compute(capture, CancellationToken.None);
            prepared.BeginCommit(capture, computed);
            var ok = false;
            try { var result = prepared.Commit(capture, computed); ok = true; return result; }
            finally { prepared.Complete(capture, computed, ok, ok ? "" : "draw_failed"); }
        }

        string Generated()
        {
            var template = SavedTemplate();
            return (string)Prepared("generateParametricTemplate", new object[] { template["id"], template["revision"], new Dictionary<string, object>(), true });
        }

        Shape Dieline() => app.ActiveDocument.ActivePage.Shapes.Cast<Shape>().Single(shape => shape.Properties.Exists("Rensarel.ParametricDieline.v1"));

        [Fact]
        public void TemplateLibraryKeepsTemplatesVersionsAndRecycleBinUnderItsFolder()
        {
            var saved = SavedTemplate();
            var id = (string)saved["id"];
            Assert.Equal("ready", saved["state"]);
            Assert.True(File.Exists(Path.Combine(root, "Masters", "Templates", id + ".json")));
            Assert.Contains(((IEnumerable<object>)Json(Call("listParametricTemplates"))["items"]).Cast<Dictionary<string, object>>(), item => (string)item["id"] == id);
            Assert.Equal(id, ((Dictionary<string, object>)Call("loadParametricTemplate", id))["id"]);
            Assert.Single((Array)Call("parametricTemplateVersions", id));
            Assert.True((bool)((Dictionary<string, object>)Call("previewParametricTemplate", saved, new Dictionary<string, object>()))["ok"]);
            Assert.True((bool)((Dictionary<string, object>)Call("verifyParametricTemplate", saved))["passed"]);
            var deleted = Json(Call("deleteParametricTemplate", id, 1));
            Assert.Single((IEnumerable<object>)Json(Call("listDeletedParametricTemplates"))["items"]);
            Assert.Empty((IEnumerable<object>)Json(Call("listParametricTemplates"))["items"]);
            Call("restoreParametricTemplate", id, deleted["token"]);
            Assert.Single((IEnumerable<object>)Json(Call("listParametricTemplates"))["items"]);
        }

        // A four-wall tube master: glue 15, front 100, side 50, back 100, side 50, all 200 high.
        static Dictionary<string, object> TubeMaster()
        {
            Func<double, double, object> node = (x, y) => new Dictionary<string, object> { ["a"] = new[] { x, y }, ["l"] = new[] { x, y }, ["r"] = new[] { x, y } };
            var paths = new List<object> { new Dictionary<string, object> { ["id"] = "outline", ["role"] = "cut", ["closed"] = true, ["points"] = new[] { node(0, 0), node(315, 0), node(315, 200), node(0, 200) } } };
            var edges = new[] { 0.0, 15, 115, 165, 265, 315 };
            foreach (var x in edges.Skip(1).Take(4))
                paths.Add(new Dictionary<string, object> { ["id"] = "fold" + x, ["role"] = "crease", ["closed"] = false, ["points"] = new[] { node(x, 0), node(x, 200) } });
            var roles = new[] { "glue", "front", "side", "back", "side" };
            var regions = roles.Select((role, i) => (object)new Dictionary<string, object> { ["role"] = role, ["points"] = new object[] { new[] { edges[i], 0.0 }, new[] { edges[i + 1], 0.0 }, new[] { edges[i + 1], 200.0 }, new[] { edges[i], 200.0 } } }).ToArray();
            return new Dictionary<string, object> { ["schema"] = 1, ["id"] = "", ["revision"] = 0, ["name"] = "筒式母版", ["paths"] = paths.ToArray(), ["regions"] = regions };
        }

        [Fact]
        public void MastersAndBoxRulesAreKeptVersionedAndPreviewed()
        {
            var master = (Dictionary<string, object>)Call("saveMaster", TubeMaster());
            var masterId = (string)master["id"];
            Assert.Single((IEnumerable<object>)Json(Call("listMasters"))["items"]);
            Assert.Equal(1, Convert.ToInt32(((Dictionary<string, object>)Call("loadMaster", masterId))["revision"]));
            var rule = (Dictionary<string, object>)Call("newBoxRule", masterId, 1);
            rule["confirmed"] = true;
            Assert.True(Convert.ToBoolean(Json(Call("verifyBoxRule", rule))["passed"]));
            var saved = (Dictionary<string, object>)Call("saveBoxRule", rule);
            var ruleId = (string)saved["id"];
            Assert.Single((IEnumerable<object>)Json(Call("listBoxRules"))["items"]);
            Assert.Equal(ruleId, ((Dictionary<string, object>)Call("loadBoxRule", ruleId))["id"]);
            Assert.Equal(1, Convert.ToInt32(Json(Call("boxRuleVersions", ruleId))["currentRevision"]));
            var size = new Dictionary<string, object> { ["length"] = 120.0, ["width"] = 60.0, ["height"] = 180.0, ["thickness"] = 0.5 };
            var preview = Json(Call("previewBoxRule", saved, size));
            Assert.NotEmpty((IEnumerable<object>)preview["cut"]);
        }

        [Fact]
        public void GenerationBehindTheGateDrawsCutAndCreaseInTheCutContourSpot()
        {
            var reply = Generated();
            Assert.StartsWith("OK|", reply);
            var dieline = Dieline();
            var cut = dieline.Shapes.Cast<Shape>().Single(shape => shape.Name.Contains("DIE_CUT"));
            Assert.Contains(dieline.Shapes.Cast<Shape>(), shape => shape.Name.Contains("DIE_CREASE"));
            var line = cut.Shapes.Cast<Shape>().First();
            Assert.Equal("CutContour", line.Outline.Color.Name);
            Assert.StartsWith("HGPD:GZIP:1:", Convert.ToString(dieline.Properties["Rensarel.ParametricDieline.v1"]));
        }

        [Fact]
        public void CurrentDielineIsListedSelectedRenamedReadSyncedKeptOnTopAndExported()
        {
            Generated();
            var list = ((string)Call("listDielines")).Split('|');
            Assert.Equal("OK", list[0]);
            Assert.Equal(list[1], list[2]);
            Assert.StartsWith("OK|", (string)Call("selectDieline", list[2]));
            var renamed = ((string)Call("renameCurrentDieline", Uri.EscapeDataString("样盒"))).Split('|');
            Assert.StartsWith("样盒 [", Uri.UnescapeDataString(renamed[1]));
            var parameters = ((string)Call("getCurrentDielineParameters")).Split('|');
            Assert.Equal(new[] { "OK", "parametricTemplate", "100", "50", "200" }, parameters.Take(5));
            Assert.Contains("\"geometry\"", (string)Call("getCurrentDielineData"));
            Assert.StartsWith("OK|", (string)Call("syncCurrentDielineMeasuredMetadata"));
            Assert.Equal("OK", Call("keepDielinesOnTop"));
            var geometry = (Dictionary<string, object>)Json(Call("getCurrentDielineData"))["geometry"];
            // 4 asks for artwork only; with none on the page that is a blank WPF-encoded PNG, so the lines are exported.
            var png = (string)host.Invoke("exportPreview", new object[] { 1 }, geometry);
            Assert.StartsWith("data:image/png;base64,", png);
        }

        [Fact]
        public void ArtworkIsPreparedAndTheDielinesLockAndUnlock()
        {
            Generated();
            Dieline().CreateSelection();
            var artwork = Json(Call("prepareDielineArtwork"));
            Assert.NotEmpty(artwork);
            Call("setDielineArtworkLocked", true);
            Assert.True(Dieline().Locked);
            Call("setDielineArtworkLocked", false);
            Assert.False(Dieline().Locked);
        }

        [Fact]
        public void ASelectedDrawingIsImportedAndRecognisedAsATemplate()
        {
            var layer = app.ActiveDocument.ActiveLayer;
            var range = app.CreateShapeRange();
            range.Add(layer.CreateRectangle2(0, 0, 200, 50));
            range.Add(layer.CreateCurveSegment(100, 0, 100, 50));
            range.Item(1).Name = "刀线_DIE_CUT";
            range.Item(2).Name = "压痕线_DIE_CREASE";
            range.CreateSelection();
            var master = (Dictionary<string, object>)Call("importMasterSelection");
            var template = (Dictionary<string, object>)Call("newImportedTemplate", master);
            var recognition = (Dictionary<string, object>)Call("recognizeImportedTemplate", template);
            // The crease splits the rectangle into two faces.
            Assert.Equal(2, ((Array)recognition["faces"]).Length);
        }

        [Fact]
        public void The3DPreviewAnswersOnlyForAdaptedTemplatesAndWindowsNeedARead()
        {
            Assert.Equal(true, Json(Call("getDieline3DPreview", "r1", "release"))["released"]);
            Generated();
            Dieline().CreateSelection();
            // A template of one's own is not among the official ids and revisions the 3D builders know.
            var error = Assert.ThrowsAny<Exception>(() => Call("getDieline3DPreview", "r2", ""));
            Assert.Equal("此盒型或修订正在适配中，暂不能生成成型预览。", error.Message);
            var window = new Dictionary<string, object> { ["kind"] = "rect", ["width"] = 20.0, ["height"] = 10.0 };
            foreach (var method in new[] { "previewDielineWindow", "addDielineWindow" })
                Assert.Equal("请先读取需要开窗的刀版。", Assert.ThrowsAny<Exception>(() => Call(method, window)).Message);
        }

        [Fact]
        public void AChopstickNetKeepsItsGlueAndLidRoles()
        {
            // Base -100..0 × 0..50 with a glue flap left of it, a lid right of it and a flap above.
            Func<double, double, object> at = (x, y) => new Dictionary<string, object> { ["a"] = new[] { x, y }, ["l"] = new[] { x, y }, ["r"] = new[] { x, y } };
            Func<string, double, double, double, double, object> crease = (id, x1, y1, x2, y2) => new Dictionary<string, object> { ["id"] = id, ["closed"] = false, ["points"] = new[] { at(x1, y1), at(x2, y2) } };
            var geometry = new Dictionary<string, object>
            {
                ["type"] = "parametricTemplate",
                ["template"] = new Dictionary<string, object> { ["id"] = "fccda7f38e8a4fa99cc8262fc2af6249", ["revision"] = 2 },
                ["resolved"] = new Dictionary<string, object> { ["structureMode"] = "" },
                ["dimensions"] = new Dictionary<string, object> { ["length"] = 100.0, ["width"] = 30.0, ["height"] = 50.0, ["thickness"] = 0.5 },
                ["bounds"] = new[] { -115.0, 0, 100, 80 },
                ["faces"] = new object[] { new Dictionary<string, object> { ["id"] = "net" } },
                ["cut"] = new object[] { new Dictionary<string, object> { ["id"] = "outline", ["closed"] = true, ["points"] = new[] { at(-115, 0), at(100, 0), at(100, 50), at(0, 50), at(0, 80), at(-100, 80), at(-100, 50), at(-115, 50) } } },
                ["crease"] = new object[] { crease("path3/0", -100, 0, -100, 50), crease("path4/0", 0, 0, 0, 50), crease("path5/0", -100, 50, 0, 50) }
            };
            var roles = ((object[])Preview3DModel.Build(geometry)["faces"]).Cast<Dictionary<string, object>>().Where(face => face["hinge"] != null)
                .ToDictionary(face => (string)((Dictionary<string, object>)face["hinge"])["creaseId"], face => face["role"]);
            Assert.Equal("glue", roles["path3/0"]);
            Assert.Equal("lid", roles["path4/0"]);
            Assert.Equal("flap", roles["path5/0"]);
        }

        [Fact]
        public void CloudAnswersThatItIsNotConfigured()
        {
            Assert.False((bool)Json(Call("cloudStatus"))["configured"]);
            Assert.Equal("当前安装包尚未配置云服务。", Assert.ThrowsAny<Exception>(() => Call("cloudLogin", "user", "password")).Message);
        }

        [Fact]
        public void GenerationIsRefusedWithoutALicence()
        {
            var template = SavedTemplate();
            var error = Assert.ThrowsAny<Exception>(() => Call("generateParametricTemplate", template["id"], template["revision"], new Dictionary<string, object>(), true));
            Assert.Contains("登录并激活设备", error.Message);
            Assert.ThrowsAny<Exception>(() => ((IPreparedDocumentHost)host).Authorize("generateParametricTemplate"));
        }

        [Theory]
        [InlineData("boxOfSomethingElse", 100.0, "未知盒型")]
        [InlineData("doubleTuck", double.NaN, "尺寸必须为有效正数")]
        public void GenerateRejectsUnknownTypesAndNonFiniteSizes(string type, double length, string message)
        {
            var geometry = new Dictionary<string, object>
            {
                ["type"] = type,
                ["dimensions"] = new Dictionary<string, object> { ["length"] = length, ["width"] = 50.0, ["height"] = 50.0, ["thickness"] = 0.5 },
                ["cut"] = new object[] { new Dictionary<string, object> { ["closed"] = true, ["points"] = new object[] { new[] { 0.0, 0 }, new[] { 10.0, 0 }, new[] { 10.0, 10 } } } },
                ["crease"] = new object[0], ["bleed"] = new object[0]
            };
            // Generate is what Invoke("generate") calls once the licence gate has passed.
            var generate = typeof(CorelHost).GetMethod("Generate", BindingFlags.Instance | BindingFlags.NonPublic);
            var error = Assert.Throws<TargetInvocationException>(() => generate.Invoke(host, new object[] { geometry, false }));
            Assert.Equal(message, error.InnerException.Message);
        }

        [Fact]
        public void AGenerationThatFailsAfterTheCutIsDrawnIsUndone()
        {
            var geometry = new Dictionary<string, object>
            {
                ["type"] = "doubleTuck",
                ["dimensions"] = new Dictionary<string, object> { ["length"] = 100.0, ["width"] = 50.0, ["height"] = 50.0, ["thickness"] = 0.5 },
                ["cut"] = new object[] { new Dictionary<string, object> { ["closed"] = true, ["points"] = new object[] { new[] { 0.0, 0 }, new[] { 10.0, 0 }, new[] { 10.0, 10 } } } },
                // A one-point crease draws nothing, which fails after the cut is on the page.
                ["crease"] = new object[] { new Dictionary<string, object> { ["points"] = new object[] { new[] { 5.0, 5 } } } },
                ["bleed"] = new object[0]
            };
            var generate = typeof(CorelHost).GetMethod("Generate", BindingFlags.Instance | BindingFlags.NonPublic);
            var error = Assert.Throws<TargetInvocationException>(() => generate.Invoke(host, new object[] { geometry, false }));
            Assert.Equal("刀版加工线为空，请检查盒型参数。", error.InnerException.Message);
            Assert.Equal(0, app.ActiveDocument.ActivePage.Shapes.Count);
        }

        [Fact]
        public void ADielineWhosePathsLeaveOutClosedIsCheckedAndUpdated()
        {
            var geometry = new Dictionary<string, object>
            {
                ["type"] = "doubleTuck",
                ["dimensions"] = new Dictionary<string, object> { ["length"] = 100.0, ["width"] = 50.0, ["height"] = 50.0, ["thickness"] = 0.5 },
                // Without "closed" the cut is drawn open.
                ["cut"] = new object[] { new Dictionary<string, object> { ["points"] = new object[] { new[] { 0.0, 0 }, new[] { 10.0, 0 }, new[] { 10.0, 10 } } } },
                ["crease"] = new object[0],
                ["bleed"] = new object[0]
            };
            var generate = typeof(CorelHost).GetMethod("Generate", BindingFlags.Instance | BindingFlags.NonPublic);
            generate.Invoke(host, new object[] { geometry, false });
            Dieline().CreateSelection();
            Assert.StartsWith("OK|", (string)generate.Invoke(host, new object[] { geometry, true }));
        }

        [Fact]
        public void AnUnknownMethodIsRefused()
        {
            Generated();
            var error = Assert.Throws<InvalidOperationException>(() => Call("noSuchMethod"));
            Assert.Equal("未知 CDR 操作：noSuchMethod", error.Message);
        }

        [Fact]
        public void AnUpdateIsRefusedWhenTheDielineChangedAfterCapture()
        {
            Generated();
            var dieline = Dieline();
            dieline.CreateSelection();
            var data = Json(Call("getCurrentDielineData"));
            var template = (Dictionary<string, object>)((Dictionary<string, object>)data["geometry"])["template"];
            var token = Convert.ToString(data["instanceToken"]);
            var error = Assert.ThrowsAny<Exception>(() => Prepared("updateParametricTemplate",
                new object[] { template["id"], template["revision"], new Dictionary<string, object>(), true, token },
                () =>
                {
                    // The stored geometry is edited between capture and commit.
                    var record = Json(host.Json.DeserializeObject(CorelHost.DecodeSnapshot(Convert.ToString(dieline.Properties["Rensarel.ParametricDieline.v1"]))));
                    ((Dictionary<string, object>)record["geometry"])["title"] = "changed";
                    dieline.Properties["Rensarel.ParametricDieline.v1"] = CorelHost.EncodeSnapshot(host.Json.Serialize(record));
                }));
            Assert.Equal("刀版参数已变化，请重新读取后生成。", error.Message);
        }
    }
}
