// Stand-in for the Unity engine: UnityWebRequest, doing real HTTP with HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public byte[] data => payload;
        public void Dispose() { }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes = Array.Empty<byte>();
        public byte[] data => bytes;
        public string text => Encoding.UTF8.GetString(bytes);
        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// Every request gets a fixed 30-second limit from this shared client. In Unity the timeout
        /// defaults to 0, meaning no limit, and can be set per request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private static int inFlight;
        private static Task queue = Task.CompletedTask;
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        /// <summary>Anfragen, die gerade unterwegs sind (der Spieler wartet auf sie).</summary>
        public static int InFlight => inFlight;

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, "DELETE");

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Interlocked.Increment(ref inFlight);
            // Eine Verbindung zum Server: die Anfragen gehen in der Reihenfolge hinaus, in der das Spiel sie schickt
            // (zwei schnell nacheinander gesendete Stände derselben Instanz kommen nicht vertauscht an).
            lock (Http)
                queue = queue.ContinueWith(async _ =>
                {
                    try { await Send(); }
                    finally
                    {
                        Interlocked.Decrement(ref inFlight);
                        Engine.Context.Post(_ => op.Complete(), null);
                    }
                }, TaskScheduler.Default).Unwrap();
            return op;
        }

        private async Task Send()
        {
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.payload ?? Array.Empty<byte>());
                    if (headers.TryGetValue("Content-Type", out var type)) request.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                }
                foreach (var h in headers)
                    if (h.Key != "Content-Type") request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using var response = await Http.SendAsync(request);
                byte[] body = await response.Content.ReadAsByteArrayAsync();
                responseCode = (long)response.StatusCode;
                if (downloadHandler != null) downloadHandler.bytes = body;
                if (responseCode >= 400)
                {
                    error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                    result = Result.ProtocolError;
                }
                else result = Result.Success;
            }
            catch (Exception e)
            {
                // Every failure other than a timeout is reported with this one message, including
                // a host name that cannot be resolved. Unity uses separate messages, such as
                // Cannot resolve destination host.
                error = e is TaskCanceledException ? "Request timeout" : "Cannot connect to destination host";
                result = Result.ConnectionError;
            }
        }

        public void Dispose() { }
    }
}
