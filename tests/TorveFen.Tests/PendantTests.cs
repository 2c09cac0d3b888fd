using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.Pendant;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>
    /// The phone pendant: its page on the port the settings name, reached on this PC, and the
    /// address the main window shows for it. (MainFormTests follows the status with the program on
    /// the simulated board.)
    /// </summary>
    public class PendantTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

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

        [Fact]
        public void RailQr_MadeAgainOnlyForANewAddress_TooLongShowsAsText()
        {
            // The window as built, not shown: the test makes its ticks and hands it its pendant.
            var f = new MainForm(new HelmSettings(), new NullController(), true, "no board");
            using (var first = new PendantServer(FreePort()))
            using (var moved = new PendantServer(FreePort()))
            try
            {
                NavRail rail = (NavRail)typeof(MainForm).GetField("_rail", Any).GetValue(f);
                Action tick = () => typeof(MainForm).GetMethod("UpdateRailPendantQr", Any).Invoke(f, null);
                FieldInfo pendant = typeof(MainForm).GetField("_pendant", Any);
                pendant.SetValue(f, first);
                tick();
                Image qr = rail.PendantQr;
                Assert.NotNull(qr);
                tick();
                Assert.Same(qr, rail.PendantQr);
                pendant.SetValue(f, moved);
                tick();
                Assert.NotSame(qr, rail.PendantQr);
                Assert.Equal(moved.Url, rail.PendantUrl);

                string longUrl = "http://" + new string('m', 70) + ".workshop.lan:8780/";
                using (var d = new PhoneQrForm(f, longUrl))
                {
                    Assert.Empty(d.Controls.OfType<PictureBox>());
                    Assert.Contains(d.Controls.OfType<HelmButton>(), b => b.Text == longUrl);
                }
            }
            finally
            {
                typeof(MainForm).GetField("_closing", Any).SetValue(f, true);   // ends its poll threads
                f.Dispose();
            }
        }
    }
}
