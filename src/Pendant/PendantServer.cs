using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorveFen.Pendant
{
    /// <summary>
    /// The phone pendant: a read-only page on the shop network. GET / is a plain page that refreshes
    /// itself from GET /status, the latest published PendantStatus as JSON. Nothing a phone sends
    /// reaches the machine.
    /// </summary>
    public sealed class PendantServer : IDisposable
    {
        readonly HttpListener _http;
        // The UI tick hands over a fresh status each time and never changes it afterwards, so the
        // server thread can serialize whichever one it last saw.
        volatile PendantStatus _status = new PendantStatus();

        /// <summary>The page's address as a phone on the same network opens it.</summary>
        public readonly string Url;

        public PendantServer(int port)
        {
            // Every interface, so a phone can reach it. Windows refuses the wildcard to a user
            // without a URL reservation; the page then serves this PC only.
            _http = Listen("http://+:" + port + "/");
            if (_http != null) Url = "http://" + LanAddress() + ":" + port + "/";
            else
            {
                _http = Listen("http://localhost:" + port + "/");
                if (_http == null) throw new InvalidOperationException("port " + port + " is not free");
                Url = "http://localhost:" + port + "/";
            }
            new Thread(Serve) { IsBackground = true, Name = "Pendant" }.Start();
        }

        public void Publish(PendantStatus s) { _status = s; }

        public void Dispose() { _http.Close(); }

        static HttpListener Listen(string prefix)
        {
            HttpListener h = new HttpListener();
            h.Prefixes.Add(prefix);
            try { h.Start(); return h; }
            catch (Exception) { h.Close(); return null; }
        }

        /// <summary>The first IPv4 address of a live network card; the host name when there is none.</summary>
        static string LanAddress()
        {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork) return a.Address.ToString();
            }
            return Dns.GetHostName();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _http.GetContext(); }
                catch (Exception) { return; }   // closed at exit
                try
                {
                    string path = c.Request.Url.AbsolutePath, body = "not found", type = "text/plain";
                    if (path == "/status") { body = new JavaScriptSerializer().Serialize(_status); type = "application/json"; }
                    else if (path == "/") { body = Page; type = "text/html; charset=utf-8"; }
                    else c.Response.StatusCode = 404;
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    c.Response.ContentType = type;
                    c.Response.Headers["Cache-Control"] = "no-store";
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                }
                catch (Exception) { }   // a phone that went away mid-reply
                finally { try { c.Response.Close(); } catch (Exception) { } }
            }
        }

        // Positions arrive in mm; the page shows them in the units the operator's screen shows.
        const string Page = @"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>TorveFen</title>
<style>body{background:#15171a;color:#e8e8e8;font:18px sans-serif;margin:16px}
#st{font-size:28px;font-weight:bold;color:#f5b942}#al{color:#ff6b6b}pre{font-size:26px}</style></head>
<body><div id=""st"">…</div><div id=""fi""></div><div id=""eta""></div><div id=""al""></div><pre id=""pos""></pre><div id=""ov""></div>
<script>
function $(i){return document.getElementById(i);}
function show(s){
  $('st').textContent=s.State+(s.Demo?' (DEMO)':'');
  $('fi').textContent=(s.File||'no program')+(s.Running||s.Held?' · line '+(s.Line+1):'');
  $('eta').textContent=Math.round(s.Progress*100)+' %'+(s.LeftSecs>=0?' · '+Math.floor(s.LeftSecs/60)+' min left':'')+(s.FinishAt?' · done '+s.FinishAt:'');
  $('al').textContent=(s.Alarm?s.AlarmText:'')+(s.ToolChangeDue?' TOOL CHANGE '+s.ToolChangeText:'');
  var t=s.Wcs+'\n';
  for(var i=0;i<6;i++) if(i<3||s.En[i]) t+='XYZABC'[i]+(s.Homed[i]?' ':'?')+' '+(s.MetricDisplay?s.Pos[i].toFixed(3):(s.Pos[i]/25.4).toFixed(4))+'\n';
  $('pos').textContent=t;
  $('ov').textContent='FEED '+Math.round(s.FeedOverride*100)+' % · SPINDLE '+(s.SpindleOn?'ON ':'OFF ')+Math.round(s.SpindleOverride*100)+' %';
}
function poll(){
  fetch('status',{cache:'no-store'}).then(function(r){return r.json();}).then(show)
    .catch(function(){$('st').textContent='NO LINK TO TORVEFEN';});
}
poll();setInterval(poll,1000);
</script></body></html>";
    }
}
