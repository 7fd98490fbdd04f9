using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using ParametricDieline;
using Rensarel.ParametricDieline;
using Xunit;

namespace CdrSpotOutline.Tests
{
    // The panel page (005_RensarelCdr/panel/client/index.html) posts {id, method, args, geometry}; Panel forwards the
    // line unchanged over the pipe to ModuleSession.Execute and posts the reply line back to the page.
    public class PanelTests
    {
        static ModuleSession Session()
        {
            var app = new Corel.Interop.VGCore.Application();
            var host = new CorelHost(app, Path.Combine(Path.GetTempPath(), "panel-" + Guid.NewGuid().ToString("N")));
            host.MasterRoot = Path.Combine(host.TempRoot, "Masters");
            return new ModuleSession(app, Dispatcher.CurrentDispatcher, null, host);
        }

        static Dictionary<string, object> Ask(ModuleSession session, string request)
            => (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(session.Execute(request));

        [Fact]
        public void PageStartupRequestsAreAnswered()
        {
            var session = Session();
            var version = Ask(session, "{\"id\":1,\"method\":\"getVersion\",\"args\":[],\"geometry\":null}");
            Assert.Equal(1, version["id"]);
            Assert.Equal(typeof(ModuleSession).Assembly.GetName().Version.ToString(3), version["result"]);
            Assert.Null(version["error"]);
            // listDielines runs on the document path; with no document open the list is empty.
            var list = Ask(session, "{\"id\":2,\"method\":\"listDielines\",\"args\":[],\"geometry\":null}");
            Assert.Equal(2, list["id"]);
            Assert.Equal("OK||", list["result"]);
        }

        [Fact]
        public void LibraryRequestsReachTheHostAndRefusalsKeepTheirId()
        {
            var session = Session();
            var rules = Ask(session, "{\"id\":3,\"method\":\"listBoxRules\",\"args\":[],\"geometry\":null}");
            Assert.Null(rules["error"]);
            Assert.Empty((object[])((Dictionary<string, object>)rules["result"])["items"]);
            var refused = Ask(session, "{\"id\":4,\"method\":\"loadMaster\",\"args\":[\"" + Guid.NewGuid().ToString("N") + "\"],\"geometry\":null}");
            Assert.Equal(4, refused["id"]);
            Assert.Null(refused["result"]);
            Assert.Equal("母版文件不存在", refused["error"]);
        }
    }
}
