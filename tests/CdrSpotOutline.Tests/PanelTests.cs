using System;
using System.Collections.Generic;
using System.IO;
using Rensarel.ParametricDieline;
using Xunit;

namespace CdrSpotOutline.Tests
{
    // The panel page (005_RensarelCdr/panel/client/index.html) posts {id, method, args, geometry}; Panel forwards the line
    // unchanged over the pipe. ModuleSession.Execute itself can't be compiled by Mono (its WindowsBase Dispatcher has no
    // Invoke(Action) / Invoke<T>(Func<T>)), so the line takes the steps Execute takes for the page's library calls on the
    // pipe thread: the host's serializer, CorelHost.Invoke, and the reply {id, result, error}.
    public class PanelTests
    {
        static Dictionary<string, object> Answer(string line)
        {
            var host = new CorelHost(new Corel.Interop.VGCore.Application(), Path.Combine(Path.GetTempPath(), "panel-" + Guid.NewGuid().ToString("N")));
            host.MasterRoot = Path.Combine(host.TempRoot, "Masters");
            int id = 0; object result = null; string error = null;
            try
            {
                var request = CorelHost.Obj(host.Json.DeserializeObject(line));
                id = Convert.ToInt32(request["id"]);
                var geometry = request["geometry"] == null ? null : CorelHost.Obj(request["geometry"]);
                result = host.Invoke(Convert.ToString(request["method"]), CorelHost.Arr(request["args"]), geometry);
            }
            catch (Exception ex) { error = ex.Message; }
            finally { Directory.Delete(host.TempRoot, true); }
            return CorelHost.Obj(host.Json.DeserializeObject(host.Json.Serialize(new { id, result, error })));
        }

        [Fact]
        public void PageLibraryRequestIsAnswered()
        {
            var reply = Answer("{\"id\":3,\"method\":\"listBoxRules\",\"args\":[],\"geometry\":null}");
            Assert.Equal(3, reply["id"]);
            Assert.Null(reply["error"]);
            Assert.Empty((object[])CorelHost.Obj(reply["result"])["items"]);
        }

        [Fact]
        public void HostRefusalReachesThePageWithItsId()
        {
            var reply = Answer("{\"id\":4,\"method\":\"loadMaster\",\"args\":[\"" + Guid.NewGuid().ToString("N") + "\"],\"geometry\":null}");
            Assert.Equal(4, reply["id"]);
            Assert.Null(reply["result"]);
            Assert.Equal("母版文件不存在", reply["error"]);
        }
    }
}
