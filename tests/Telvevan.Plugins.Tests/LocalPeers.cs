/*
 * Two loopback servers for the plugin tests. HttpPeer serves requests on a background loop,
 * answers each with the JSON the test's function gives for its path, and queues the method, path
 * with query, and body for NextRequest to take in arrival order. FtpPeer accepts control
 * connections on a port the OS picks and runs each session on its own task. A session records the
 * user, takes the client's data address from PORT, and on STOR connects out to that address and
 * keeps the bytes it receives in Files. Disposing either peer stops its listener, which makes the
 * pending accept throw and ends its serve loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Telvevan.Plugins.Tests
{
    /// <summary>
    /// An HTTP peer on 127.0.0.1 (ES Cloud, the app tracker): records each request and answers
    /// with the JSON the test gives for its path.
    /// </summary>
    sealed class HttpPeer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<string, string> _answer;

        public HttpPeer(Func<string, string> answer)
        {
            _answer = answer;
            // The port comes from briefly binding a listener to port 0, and the prefix must end in
            // "/" for HttpListener.
            Url = "http://127.0.0.1:" + FtpPeer.FreePort();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        /// <summary>
        /// The serve loop adds requests from another thread, so a BlockingCollection lets
        /// NextRequest wait for one.
        /// </summary>
        private BlockingCollection<(string Method, string PathAndQuery, string Body)> Requests { get; } = new BlockingCollection<(string, string, string)>();

        /// <summary>The next request received, waiting up to ten seconds for it.</summary>
        public (string Method, string PathAndQuery, string Body) NextRequest()
        {
            // If nothing arrives within ten seconds the test fails, with a message naming this
            // peer's URL.
            Xunit.Assert.True(Requests.TryTake(out var request, TimeSpan.FromSeconds(10)), "no request reached " + Url);
            return request;
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is closed, and returning ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                string body;
                // The body is read in full before answering, so the recorded request is complete.
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                // The answer is looked up by path only, without the query. A null answer is sent
                // as the JSON literal null.
                var bytes = Encoding.UTF8.GetBytes(_answer(ctx.Request.Url.AbsolutePath) ?? "null");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
                // The request is queued only after the response is closed, so a request seen by
                // NextRequest has already been answered.
                Requests.Add((ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery, body));
            }
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// The smallest FTP server FtpWebRequest uploads to in active mode (032 FtpClient): login, PWD,
    /// TYPE, PORT and STOR; stored files are kept in memory by name.
    /// </summary>
    sealed class FtpPeer : IDisposable
    {
        private readonly TcpListener _control = new TcpListener(IPAddress.Loopback, 0);

        public FtpPeer()
        {
            _control.Start();
            Task.Run(Serve);
        }

        public string Url => "ftp://127.0.0.1:" + ((IPEndPoint)_control.LocalEndpoint).Port;

        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();

        public string User { get; private set; }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port, which is read back before the listener stops.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _control.AcceptTcpClientAsync(); } catch { return; }
                // The session task is discarded, not awaited, so several control connections can
                // run at once.
                _ = Task.Run(() => Session(client));
            }
        }

        private async Task Session(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                // FTP replies end in CRLF, and AutoFlush sends each reply as soon as it is
                // written.
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                IPEndPoint dataPeer = null;
                // The 220 greeting must come first, because the client waits for it before sending
                // USER.
                await writer.WriteLineAsync("220 ready");
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    var space = line.IndexOf(' ');
                    // The command is upper-cased to match the cases below, while the argument
                    // keeps its case.
                    var cmd = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                    var arg = space < 0 ? "" : line.Substring(space + 1);
                    switch (cmd)
                    {
                        case "USER": User = arg; await writer.WriteLineAsync("331 password please"); break;
                        case "PASS": await writer.WriteLineAsync("230 logged in"); break;
                        case "PWD": await writer.WriteLineAsync("257 \"/\" is the current directory"); break;
                        case "PORT":
                            var n = arg.Split(',').Select(int.Parse).ToArray();
                            dataPeer = new IPEndPoint(IPAddress.Parse(string.Join(".", n.Take(4))), n[4] * 256 + n[5]);
                            await writer.WriteLineAsync("200 PORT ok");
                            break;
                        case "STOR":
                            // The 150 reply goes out before connecting. CopyToAsync reads until
                            // the client closes the data connection, so 226 is sent only after the
                            // whole file has arrived.
                            await writer.WriteLineAsync("150 opening data connection");
                            using (var conn = new TcpClient())
                            using (var content = new MemoryStream())
                            {
                                await conn.ConnectAsync(dataPeer.Address, dataPeer.Port);
                                await conn.GetStream().CopyToAsync(content);
                                // The leading slash is trimmed, so "/a.txt" is stored as "a.txt",
                                // and a second upload under the same name replaces the first.
                                Files[arg.TrimStart('/')] = content.ToArray();
                            }
                            await writer.WriteLineAsync("226 stored");
                            break;
                        // Returning leaves the using block, which closes the control connection.
                        case "QUIT": await writer.WriteLineAsync("221 bye"); return;
                        // Any other command, such as TYPE, gets a plain 200 so that the upload can
                        // go on.
                        default: await writer.WriteLineAsync("200 ok"); break;
                    }
                }
            }
        }

        /// <summary>
        /// Stopping the listener makes AcceptTcpClientAsync throw, which ends Serve. Connections
        /// already accepted are not closed by this.
        /// </summary>
        public void Dispose() => _control.Stop();
    }
}
