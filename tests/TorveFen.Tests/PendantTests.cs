using System;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using TorveFen.Pendant;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>The phone pendant: the status page on the port the settings name, reached on this PC.</summary>
    public class PendantTests
    {
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void StatusJsonAndPageOnTheSettingsPort()
        {
            var cfg = new HelmSettings { PendantPort = FreePort() };
            string at = "http://127.0.0.1:" + cfg.PendantPort + "/";
            using (var p = new PendantServer(cfg.PendantPort))
            {
                Assert.EndsWith(":" + cfg.PendantPort + "/", p.Url);
                var st = new PendantStatus { State = "RUNNING", File = "part.nc" };
                st.Pos[0] = 12.5;
                p.Publish(st);
                var j = new JavaScriptSerializer().Deserialize<PendantStatus>(new WebClient().DownloadString(at + "status"));
                Assert.Equal("RUNNING", j.State);
                Assert.Equal("part.nc", j.File);
                Assert.Equal(12.5, j.Pos[0]);
                Assert.Contains("fetch('status'", new WebClient().DownloadString(at));
            }
            Assert.ThrowsAny<WebException>(() => new WebClient().DownloadString(at + "status"));
        }
    }
}
