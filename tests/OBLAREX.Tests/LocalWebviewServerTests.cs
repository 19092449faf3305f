using System;
using System.IO;
using System.Net.Http;
using solbeto.Helper;
using Xunit;

namespace OBLAREX.Tests
{
    public class LocalWebviewServerTests
    {
        [Fact]
        public async System.Threading.Tasks.Task StartServer_ServesTheWebappOnLoopback()
        {
            // The server is one shared instance. The other test reuses it, so each test stops it
            // in finally.
            var server = LocalWebviewServer.Instance;
            var dir = Path.Combine(Path.GetTempPath(), "webcontent-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "index.html"), "<html>local webapp</html>");
            server.Host = "127.0.0.1";
            // Port 0 leaves the choice of port to the system, so BaseUrl must carry the port
            // actually bound.
            server.Port = 0;
            server.ContentDirectory = dir;
            try
            {
                // Content counts as available once index.html exists in ContentDirectory.
                Assert.True(server.IsContentAvailable());
                server.StartServer();
                Assert.True(server.IsRunning);
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    // A route of the webapp gets its index page.
                    var body = await client.GetStringAsync(server.BaseUrl + "shop/sale");
                    Assert.Equal("<html>local webapp</html>", body);
                    // A path naming a missing file gets 404, not the index page that routes get.
                    var missing = await client.GetAsync(server.BaseUrl + "missing.js");
                    Assert.Equal(404, (int)missing.StatusCode);
                }
            }
            finally
            {
                // This runs even when an assertion fails, so a running singleton is not left for
                // the next test.
                server.StopServer();
                Directory.Delete(dir, true);
            }
            Assert.False(server.IsRunning);
        }

        [Fact]
        public void WebviewAddress_WhileTheServerRuns_ComesFromIt()
        {
            var server = LocalWebviewServer.Instance;
            server.Host = "127.0.0.1";
            server.Port = 0;
            server.StartServer();
            try
            {
                // The format's five slots are token, device, shop, a query suffix appended as
                // given, and a last slot that adds nothing when empty.
                var address = string.Format(Utility.Instance.GetBaseUrlWebview(), "t", "windows", "db", "&clear=true", "");
                Assert.Equal(server.BaseUrl + "auth/login?token=t&device=windows&shop=db&clear=true", address);
            }
            finally
            {
                server.StopServer();
            }
        }
    }
}
