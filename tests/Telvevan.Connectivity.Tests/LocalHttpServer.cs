/*
 * Runs a small HTTP server on a free loopback port, records every request it receives and answers
 * each one with whatever the supplied handler returns. The constructor starts the listener and
 * then a background loop. The loop waits for a request, queues a snapshot of it, calls the handler
 * and writes the reply. It repeats until Dispose stops the listener, which makes the pending wait
 * throw and ends the loop. Requests are served one at a time, in arrival order.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Telvevan.Connectivity.Tests
{
    /// <summary>
    /// A peer on 127.0.0.1 for the HTTP jobs: answers each request with what the handler returns
    /// (status, content type, body) and keeps the requests it got.
    /// </summary>
    public class LocalHttpServer : IDisposable
    {
        /// <summary>
        /// Holds the fields of one request. Server is this instance's Url. Query keeps the leading
        /// '?' as Uri.Query returns it, and is empty when the request has no query.
        /// </summary>
        public class Request
        {
            public string Server;
            public string Method;
            public string Path;
            public string Query;
            /// <summary>
            /// Null when the request carries no Authorization header, because the header
            /// collection's indexer returns null for a missing name.
            /// </summary>
            public string Authorization;
            public string Body;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<Request, (int status, string contentType, string body)> _handler;

        public LocalHttpServer(Func<Request, (int status, string contentType, string body)> handler)
        {
            _handler = handler;
            Url = $"http://127.0.0.1:{ConnectivityHost.FreePort()}";
            // HttpListener prefixes must end in '/', so one is appended here while Url itself
            // keeps no trailing slash.
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The loop runs on the thread pool, so the constructor returns at once; the listener
            // has already started, so connections are accepted from then on.
            Task.Run(Loop);
        }

        public string Url { get; }

        /// <summary>
        /// A concurrent queue, because the loop enqueues on its own thread while tests read from
        /// theirs.
        /// </summary>
        public ConcurrentQueue<Request> Requests { get; } = new ConcurrentQueue<Request>();

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose stops or closes the listener, this wait throws; catching any
                // exception ends the loop quietly.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var request = new Request
                {
                    Server = Url,
                    Method = context.Request.HttpMethod,
                    Path = context.Request.Url.AbsolutePath,
                    Query = context.Request.Url.Query,
                    Authorization = context.Request.Headers["Authorization"],
                    Body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd(),
                };
                // The request is recorded before the handler runs, so the queue follows arrival
                // order.
                Requests.Enqueue(request);
                var (status, contentType, body) = _handler(request);
                // A null body becomes an empty reply with Content-Length 0.
                var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                // The length must be set before the first write, because the headers are sent at
                // that point.
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Close completes the reply; the next request is accepted only after this.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Stop ends the pending wait in the loop, and Close then releases the listener.
            _listener.Stop();
            _listener.Close();
        }
    }
}
