// Stand-in for the licence server, which can't be had here: a small HTTP listener on 127.0.0.1 at a
// free port that refuses every activation and release with HTTP 404 {"ok":false,"error":"not_found"}.
// It holds no keys and makes no tokens. The tests point the app at it through JALVEZA_LICENSE_API.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BrivoLio.Windows.Stubs
{
    public sealed class LicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _requests;

        public LicenseServer()
        {
            // A port the OS reports free, then handed to HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "licence stand-in" }.Start();
        }

        /// <summary>Address without a trailing slash, as the app's ApiBase is written.</summary>
        public string BaseUrl { get; private set; }

        /// <summary>Path of the last POST to /api/activate or /api/deactivate.</summary>
        public string LastRequestPath { get; private set; }

        /// <summary>Body of the last POST to /api/activate or /api/deactivate.</summary>
        public string LastRequestBody { get; private set; }

        /// <summary>How many such POSTs have arrived.</summary>
        public int Requests { get { return _requests; } }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                if (context.Request.HttpMethod == "POST" && (path == "/api/activate" || path == "/api/deactivate"))
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        LastRequestBody = reader.ReadToEnd();
                    LastRequestPath = path;
                    Interlocked.Increment(ref _requests);
                }
                byte[] body = Encoding.UTF8.GetBytes("{\"ok\":false,\"error\":\"not_found\"}");
                context.Response.StatusCode = 404;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
