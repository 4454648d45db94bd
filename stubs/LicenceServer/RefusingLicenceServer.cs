// Stand-in for the add-in's licensing server (the real one cannot be had here): listens on 127.0.0.1 on a free
// port and refuses every request with 403 and a JSON error, as a licence server that grants nothing would.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LicenceServer
{
    public sealed class RefusingLicenceServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;

        public RefusingLicenceServer()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        /// <summary>The address to hand the licensing client.</summary>
        public string BaseUrl { get; }

        /// <summary>How many requests were refused.</summary>
        public int Requests { get; private set; }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                Requests++;
                byte[] body = Encoding.UTF8.GetBytes("{\"code\":\"licence_refused\",\"message\":\"This server grants no licences.\",\"error\":\"forbidden\"}");
                ctx.Response.StatusCode = 403;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch { }
        }
    }
}
