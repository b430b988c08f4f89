// Shared by the POS and ordering-website stand-ins: an HttpListener on 127.0.0.1 that hands each
// request to a handler on the thread pool, plus small reply and port helpers.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Hosts
{
    internal sealed class HttpHost : IDisposable
    {
        private readonly Action<HttpListenerContext> handle;
        private HttpListener listener;
        private Thread loop;

        internal HttpHost(Action<HttpListenerContext> handle) { this.handle = handle; }

        internal int Port { get; private set; }

        /// <summary>Listens on http://127.0.0.1:port/ (0 picks a free port).</summary>
        internal void Start(int port)
        {
            if (listener != null) throw new InvalidOperationException("Already started.");
            Port = port == 0 ? FreePort() : port;
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            var running = listener;
            loop = new Thread(() =>
            {
                while (running.IsListening)
                {
                    HttpListenerContext context;
                    try { context = running.GetContext(); }
                    catch (Exception) { return; } // stopped
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { handle(context); }
                        catch (Exception ex) { TryReply(context, 500, Error(ex.GetType().Name + ": " + ex.Message)); }
                    });
                }
            }) { IsBackground = true, Name = "HttpHost " + Port };
            loop.Start();
        }

        internal void Stop()
        {
            var running = listener;
            listener = null;
            if (running == null) return;
            try { running.Stop(); running.Close(); } catch (ObjectDisposedException) { }
            loop.Join(2000);
        }

        public void Dispose() { Stop(); }

        internal static string ReadBody(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>{"errors":[{"message":...}]}, the error body every stand-in here uses.</summary>
        internal static string Error(string message)
        {
            return new Newtonsoft.Json.Linq.JObject { ["errors"] = new Newtonsoft.Json.Linq.JArray(new Newtonsoft.Json.Linq.JObject { ["message"] = message }) }.ToString(Newtonsoft.Json.Formatting.None);
        }

        internal static void Reply(HttpListenerContext context, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static void TryReply(HttpListenerContext context, int status, string json)
        {
            try { Reply(context, status, json); } catch (Exception) { }
        }

        /// <summary>Asks the system for a free loopback port.</summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
