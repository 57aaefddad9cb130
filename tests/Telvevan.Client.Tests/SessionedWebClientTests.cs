/*
 * Tests the HTTP clients against a short-lived HttpListener that Serve starts for each test. Its
 * handler records the request and writes a canned answer. The checks cover the session cookie and
 * token headers that SessionedWebClient sends, and how error bodies and status 401 become response
 * errors, null results and UnauthorizeAccessEvent. They also cover which $type names in an answer
 * may be bound, and how string bodies and file uploads are posted. UserInfo.SessionID is static,
 * so tests that depend on the cookie set it before creating the client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.FibroViewLite.Client;
using Xunit;

namespace Telvevan.Client.Tests
{
    public class SessionedWebClientTests
    {
        /// <summary>A tiny local HTTP server answering every request with the given handler.</summary>
        private static HttpListener Serve(Action<HttpListenerContext> handle, out string url)
        {
            // Binding a TcpListener to port 0 lets the OS pick a free port, which is released
            // straight away so the HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Requests are served one at a time on a background task for as long as the listener
            // keeps listening.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once the using block stops the listener, and that throw
                    // ends the loop.
                    try { ctx = listener.GetContext(); } catch { return; }
                    handle(ctx);
                    // The response is closed after the handler runs, so handlers only set the
                    // status and body; a handler that writes nothing sends its status with an
                    // empty body.
                    ctx.Response.Close();
                }
            });
            return listener;
        }

        private static void Write(HttpListenerContext ctx, int status, string body)
        {
            // Status and content type are set before any body bytes are written, because the
            // headers go out with the first bytes of the body.
            ctx.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        [Fact]
        public async Task Get_SendsSessionCookieAndToken_AndReadsTheJsonBody()
        {
            string cookie = null, auth = null;
            using (Serve(ctx => { cookie = ctx.Request.Headers["Cookie"]; auth = ctx.Request.Headers["Authorization"]; Write(ctx, 200, "{\"a\":1}"); }, out var url))
            {
                UserInfo.SessionID = "session-1";
                IWebClient client = new SessionedWebClient(url);

                // The token is passed per call and is expected to arrive unchanged as the
                // Authorization header.
                var response = await client.Get<Dictionary<string, int>>(url + "licenseinfo", "token-1");

                Assert.False(response.HasError, response.Error);
                Assert.Equal(1, response.Value["a"]);
                // The static session ID set above is sent as a cookie named _SessionID.
                Assert.Equal("_SessionID=session-1", cookie);
                Assert.Equal("token-1", auth);
            }
        }

        [Fact]
        public async Task ServerErrors_BecomeResponseErrors_And401RaisesUnauthorizeAccess()
        {
            using (Serve(ctx =>
            {
                switch (ctx.Request.Url.AbsolutePath)
                {
                    // A 200 answer whose JSON has an __error__ member is expected to surface that
                    // text as the response's Error.
                    case "/custom": Write(ctx, 200, "{\"__error__\":\"boom\"}"); break;
                    // For a 500 in ASP.NET Web API's error shape, the ExceptionMessage value is
                    // expected as Error, not the general Message.
                    case "/webapi": Write(ctx, 500, "{\"Message\":\"An error has occurred.\",\"ExceptionMessage\":\"bad id\",\"ExceptionType\":\"System.Exception\"}"); break;
                    default: ctx.Response.StatusCode = 401; break;
                }
            }, out var url))
            {
                UserInfo.SessionID = string.Empty;
                var sessioned = new SessionedWebClient(url);
                var unauthorized = 0;
                sessioned.UnauthorizeAccessEvent += () => unauthorized++;
                IWebClient client = sessioned;

                Assert.Equal("boom", (await client.Get<object>(url + "custom")).Error);
                Assert.Equal("bad id", (await client.Post<object>(url + "webapi", new { id = 1 })).Error);
                // Delete and the last Get both reach the 401 branch. Each returns null and each
                // raises UnauthorizeAccessEvent once, which gives the count of 2.
                Assert.Null(await client.Delete(url + "deleteexam/1"));
                Assert.Null(await client.Get<object>(url + "licenseinfo"));
                Assert.Equal(2, unauthorized);
            }
        }

        /// <summary>A $type in an answer names the suite's own messages (in a BCL collection); a type from elsewhere is refused.</summary>
        [Fact]
        public async Task TypeNamesInAnswers_BindOnlyTheSuitesOwnTypes()
        {
            using (Serve(ctx => Write(ctx, 200, ctx.Request.Url.AbsolutePath == "/own"
                ? "{\"$type\":\"System.Collections.Generic.Dictionary`2[[System.String, mscorlib],[System.Object, mscorlib]], mscorlib\",\"p\":{\"$type\":\"Telvevan.Core.Data.PatientChange, Telvevan.Core.Data\",\"PatientID\":\"P1\"}}"
                : "{\"$type\":\"System.Text.StringBuilder, mscorlib\",\"Capacity\":16}"), out var url))
            {
                IWebClient client = new SessionedWebClient(url);

                // The outer $type names a BCL generic Dictionary and the inner one a type from the
                // suite's data assembly, and both are expected to bind.
                var own = await client.Get<object>(url + "own");
                Assert.Equal("P1", ((Telvevan.Core.Data.PatientChange)((Dictionary<string, object>)own.Value)["p"]).PatientID);
                // StringBuilder is not one of the suite's types, so binding is refused and
                // reported through HasError instead of an exception.
                Assert.True((await client.Get<object>(url + "other")).HasError);
            }
        }

        [Fact]
        public async Task StringBodiesArriveUnchanged_AndFileUploadsArePosts()
        {
            var seen = new List<string>();
            var file = System.IO.Path.GetTempFileName();
            // A temp file with a short known text gives the upload a body that the handler can
            // compare.
            System.IO.File.WriteAllText(file, "fibx");
            // The handler records the method and the URL-decoded body of every request, so an
            // encoded form body can be compared with the original text.
            using (Serve(ctx => { seen.Add(ctx.Request.HttpMethod + " " + WebUtility.UrlDecode(new System.IO.StreamReader(ctx.Request.InputStream).ReadToEnd())); Write(ctx, 200, "true"); }, out var url))
            {
                IWebClient core = new Telvevan.Core.WebClient();
                await core.UploadFile<bool>(url + "uploadexamfile/a.fibx", file);
                // A string body goes out as a form value with an empty name. After URL decoding
                // the server sees =a+b&c%, which shows that +, & and % were encoded on the way.
                await core.Post<bool>(url + "value", "a+b&c%");
                await ((IWebClient)new SessionedWebClient(url)).Post<bool>(url + "value", "a+b&c%");
            }
            System.IO.File.Delete(file);
            // The upload is expected to POST the file's raw content, and both clients to send the
            // same body for the same string.
            Assert.Equal(new[] { "POST fibx", "POST =a+b&c%", "POST =a+b&c%" }, seen);
        }
    }
}
