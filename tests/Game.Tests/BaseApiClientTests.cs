/*
 * Tests how BaseApiClient handles status codes, using an HttpListener whose answer is spelled out
 * in the request path. Serve runs on a pool thread, answers each request and records the last
 * Authorization header and body, which the tests read after Frames.Await returns. The constructor
 * reserves a free port, starts the listener and points the client at it. Dispose stops the
 * listener, which ends Serve, and clears the token.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Game.Tests
{
    /// <summary>BaseApiClient gegen einen kleinen Loopback-Server, der feste Statuscodes und Bodies liefert.</summary>
    public class BaseApiClientTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private string lastAuthorization, lastBody;

        public BaseApiClientTests()
        {
            Frames.Fresh();
            // A TcpListener on port 0 finds a free port, which is released again so that
            // HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            prefix = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Serve);
            // The trailing slash is dropped, and the requests below use paths without a leading
            // slash.
            BaseApiClient.Instance.BaseUrl = prefix.TrimEnd('/');
            BaseApiClient.Instance.JwtToken = "";
        }

        // Pfad /status/<code>/<body> antwortet mit diesem Code und Body.
        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is stopped, which ends the loop.
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                lastAuthorization = ctx.Request.Headers["Authorization"];
                using (var reader = new StreamReader(ctx.Request.InputStream)) lastBody = reader.ReadToEnd();
                // Splitting into at most four parts keeps any slashes inside the body:
                // /status/409/x gives "", status, 409 and x.
                string[] parts = ctx.Request.Url.AbsolutePath.Split('/', 4);
                ctx.Response.StatusCode = int.Parse(parts[2]);
                // Without a body segment, as in /status/200, the answer is empty.
                byte[] body = Encoding.UTF8.GetBytes(parts.Length > 3 ? Uri.UnescapeDataString(parts[3]) : "");
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
            BaseApiClient.Instance.JwtToken = "";
        }

        private class Answer { public string Name { get; set; } public int Count { get; set; } }

        [Fact]
        public void Success_is_parsed_and_the_token_and_body_are_sent()
        {
            BaseApiClient.Instance.JwtToken = "abc";
            var answer = Frames.Await(() => BaseApiClient.Instance.PostAsync<Answer>("status/200/" + Uri.EscapeDataString("{\"Name\":\"Anna\",\"Count\":3}"), new { Name = "x" }));
            Assert.Equal("Anna", answer.Name);
            Assert.Equal(3, answer.Count);
            Assert.Equal("Bearer abc", lastAuthorization);
            // The anonymous object is sent as JSON.
            Assert.Equal("{\"Name\":\"x\"}", lastBody);
        }

        [Fact]
        public void Unauthorized_gives_the_default_value()
        {
            Assert.Null(Frames.Await(() => BaseApiClient.Instance.GetAsync<Answer>("status/401/" + Uri.EscapeDataString("{\"Name\":\"x\"}"))));
        }

        [Fact]
        public void Conflict_and_upgrade_required_read_their_body_and_an_empty_body_gives_default()
        {
            var conflict = Frames.Await(() => BaseApiClient.Instance.PostAsync<Answer>("status/409/" + Uri.EscapeDataString("{\"Name\":\"taken\"}"), new { }));
            Assert.Equal("taken", conflict.Name);
            var outdated = Frames.Await(() => BaseApiClient.Instance.PostAsync<Answer>("status/426/" + Uri.EscapeDataString("{\"Name\":\"old\"}"), new { }));
            Assert.Equal("old", outdated.Name);
            // A 409 without a body yields null.
            Assert.Null(Frames.Await(() => BaseApiClient.Instance.PostAsync<Answer>("status/409", new { })));
        }

        [Fact]
        public void Other_errors_and_an_unreachable_server_throw()
        {
            // A 500 throws a plain Exception whose message includes the status code.
            var error = Assert.Throws<Exception>(() => Frames.Await(() => BaseApiClient.Instance.GetAsync<Answer>("status/500/boom")));
            Assert.Contains("500", error.Message);
            listener.Stop();
            // With the listener stopped, the connection fails, which also surfaces as an
            // Exception.
            Assert.Throws<Exception>(() => Frames.Await(() => BaseApiClient.Instance.GetAsync<Answer>("status/200")));
        }

        [Fact]
        public void An_empty_success_gives_default_and_delete_completes()
        {
            Assert.Null(Frames.Await(() => BaseApiClient.Instance.GetAsync<Answer>("status/200")));
            // DeleteAsync returns no value, so the lambda returns true to fit Frames.Await<T>.
            Frames.Await(async () => { await BaseApiClient.Instance.DeleteAsync("status/200"); return true; });
        }
    }
}
