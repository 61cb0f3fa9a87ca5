/*
 * Serves fixed text bodies over HTTP on the loopback address so tests can make real downloads. The
 * constructor finds a free port, starts an HttpListener on it and leaves the request loop to a
 * background task. Dispose closes the listener, which makes the pending wait in that loop throw
 * and so ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace UnifiedTools.Tests
{
    /// <summary>A small HTTP server on 127.0.0.1 that answers the paths it was given, and 404 to the rest.</summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, string> _answers;

        public LocalHttpServer(Dictionary<string, string> answers)
        {
            _answers = answers;
            // Port 0 makes the OS pick a free port; the probe only reads it back and releases it
            // so the HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(Serve);
        }

        public string BaseUrl { get; }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Closing the listener in Dispose faults the pending wait, so any exception
                    // here ends the loop.
                    return;
                }
                // Matched on the absolute path, so a request for BaseUrl + "a.exe" looks up the
                // key "/a.exe".
                if (_answers.TryGetValue(context.Request.Url.AbsolutePath, out string body))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
