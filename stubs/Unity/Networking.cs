// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through HttpClient. Not Unity.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
    }
    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override float progress => webRequest.downloadProgress;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient http = new HttpClient();
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        long received, total = -1;
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer());

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        public float downloadProgress => isDone ? 1f : total > 0 ? (float)received / total : 0f;
        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            // Unity advances the request inside the engine and updates it on the main thread, but
            // here it runs on a thread-pool task, so result, error, responseCode and isDone are
            // written from that task and the body is stored only after the whole read ends.
            Task.Run(async () =>
            {
                try
                {
                    var req = new HttpRequestMessage(new HttpMethod(method), url);
                    foreach (var h in headers) req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using var cts = timeout > 0 ? new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new System.Threading.CancellationTokenSource();
                    using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    responseCode = (long)resp.StatusCode;
                    total = resp.Content.Headers.ContentLength ?? -1;
                    using var stream = await resp.Content.ReadAsStreamAsync();
                    var ms = new System.IO.MemoryStream();
                    var buf = new byte[16384];
                    int n;
                    while ((n = await stream.ReadAsync(buf, 0, buf.Length, cts.Token)) > 0) { ms.Write(buf, 0, n); received += n; }
                    if (downloadHandler != null) downloadHandler.bytes = ms.ToArray();
                    if (resp.IsSuccessStatusCode) result = Result.Success;
                    else { result = Result.ProtocolError; error = $"HTTP/1.1 {responseCode} {resp.ReasonPhrase}"; }
                }
                catch (Exception ex)
                {
                    result = Result.ConnectionError;
                    error = ex is TaskCanceledException ? "Request timeout" : "Cannot connect to destination host";
                }
                isDone = true;
                op.Complete();
            });
            return op;
        }

        /// <summary>
        /// Does nothing in this stub, while Unity's Dispose releases the request's native
        /// resources.
        /// </summary>
        public void Dispose() { }
    }
}
