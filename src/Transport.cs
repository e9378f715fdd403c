/*
 * Listens for HTTP on a fixed loopback prefix. Start registers the prefix and serves requests one
 * at a time on a background thread. Each request's "site" query value goes to a new Handler from
 * the factory. The reply is the handler's JSON, or for a ProtoError its message with the error's
 * status code. Stop closes the listener, which makes GetContext throw and ends the loop.
 */
using System;
using System.Net;
using System.Threading;

namespace RenleTo {
    public sealed class Transport {
        public const string Prefix = "http://127.0.0.1:19560/";
        private readonly Func<Handler> factory;
        private readonly HttpListener listener = new HttpListener();

        public Transport(Func<Handler> factory) { this.factory = factory; }

        public void Start() {
            listener.Prefixes.Add(Prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Close(); }

        private void Serve() {
            while (true) {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { return; } // closed by Stop
                string body;
                try {
                    // A missing site query value arrives as null, which Answer rejects with 400.
                    body = factory().Request(c.Request.QueryString["site"]);
                } catch (ProtoError e) {
                    c.Response.StatusCode = e.Code;
                    body = e.Message;
                }
                c.Response.Close(System.Text.Encoding.UTF8.GetBytes(body), false);
            }
        }
    }
}
