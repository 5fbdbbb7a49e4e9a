/*
 * Serves HTTP for the tests on a loopback port. An HttpListener is started in the constructor, and
 * Serve runs on a background task, taking one request at a time. Serve records each request under
 * a lock on Requests, then replies with the current Status, Body and SetCookie. These fields are
 * read at each reply, so a test can change them between calls. Dispose closes the listener, which
 * makes the blocked GetContext throw and ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>
    /// An HTTP endpoint of the tests on 127.0.0.1 and a free port: it records each request and answers
    /// with Status and Body (and Set-Cookie when SetCookie is given).
    /// </summary>
    public sealed class LocalHttpServer : IDisposable
    {
        public class Received
        {
            /// <summary>
            /// Body is the whole request body, read as UTF-8.
            /// </summary>
            public string Method, PathAndQuery, Body;
            public NameValueCollection Headers;
            public CookieCollection Cookies;
        }

        private readonly HttpListener _listener = new HttpListener();
        public readonly List<Received> Requests = new List<Received>();
        /// <summary>
        /// Read on each reply, so setting it mid-test affects only later requests.
        /// </summary>
        public int Status = 200;
        public string Body = string.Empty;
        public string SetCookie;
        public string BaseUrl { get; }

        public LocalHttpServer()
        {
            // The port comes from FreePort; the listener must use the same host and port in its
            // prefix, with a trailing slash.
            BaseUrl = "http://127.0.0.1:" + FreePort();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public static int FreePort()
        {
            // Port 0 makes the system choose a free port, which is read back and then released for
            // HttpListener to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose has closed the listener, and the loop then ends
                // quietly.
                try { ctx = _listener.GetContext(); } catch { return; }
                var req = ctx.Request;
                // The lock pairs with the one in Last, which test threads read while this task
                // adds entries.
                lock (Requests)
                {
                    // The body is read to the end before the reply is written.
                    Requests.Add(new Received
                    {
                        Method = req.HttpMethod,
                        PathAndQuery = req.Url.PathAndQuery,
                        Headers = req.Headers,
                        Cookies = req.Cookies,
                        Body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd()
                    });
                }
                ctx.Response.StatusCode = Status;
                // The same cookie is sent on every reply while SetCookie is set.
                if (SetCookie != null) ctx.Response.Headers.Add("Set-Cookie", SetCookie);
                byte[] body = Encoding.UTF8.GetBytes(Body);
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                // Closing the response sends it and ends that exchange.
                ctx.Response.Close();
            }
        }

        public Received Last
        {
            // Null when no request has arrived yet.
            get { lock (Requests) return Requests.Count == 0 ? null : Requests[Requests.Count - 1]; }
        }

        public void Dispose() => _listener.Close();
    }
}
