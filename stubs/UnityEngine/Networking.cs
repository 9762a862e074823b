// Stand-in for UnityWebRequest (UnityEngine.UnityWebRequestModule), over HttpClient: GET, POST
// and other methods, headers, timeout, download to memory or to a file while downloadedBytes
// grows. The fixed hosts the plugin names (api.nexusmods.com, api.github.com, github.com, image
// hosts) are sent to the local web stand-in when NOMAD_WEB holds its address
// (e.g. http://127.0.0.1:5080): https://api.github.com/x becomes NOMAD_WEB/api.github.com/x.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal MemoryStream Buffer;
        public byte[] data => Buffer?.ToArray();
        public string text => Buffer == null ? "" : Encoding.UTF8.GetString(Buffer.ToArray());
        internal virtual Stream Open() => Buffer = new MemoryStream();
        internal virtual void Close(Stream s) { }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string _path;
        private readonly bool _append;
        public DownloadHandlerFile(string path, bool append) { _path = path; _append = append; }
        internal override Stream Open() => new FileStream(_path, _append ? FileMode.Append : FileMode.Create, FileAccess.Write);
        internal override void Close(Stream s) => s.Dispose();
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] Data;
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { Data = data; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task Work;
        public override bool isDone => Work.IsCompleted;
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };
        private readonly System.Collections.Generic.List<(string, string)> _headers = new System.Collections.Generic.List<(string, string)>();
        private long _got;

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _got);

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET", new DownloadHandlerBuffer(), null);

        public void SetRequestHeader(string name, string value) => _headers.Add((name, value));

        /// <summary>The address actually asked: a remote host goes to the local web stand-in when one is set.</summary>
        public static string Route(string address)
        {
            string local = Environment.GetEnvironmentVariable("NOMAD_WEB");
            if (string.IsNullOrEmpty(local) || !Uri.TryCreate(address, UriKind.Absolute, out Uri u) || u.IsLoopback) return address;
            return local.TrimEnd('/') + "/" + u.Host + u.PathAndQuery;
        }

        /// <summary>
        /// Unity completes a request on the main thread between frames; here Send runs on a
        /// thread-pool task, so isDone, result, responseCode and downloadedBytes change whenever
        /// that task gets there.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { Work = Task.Run(Send) };

        private async Task Send()
        {
            var cts = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
            try
            {
                var msg = new HttpRequestMessage(new HttpMethod(method), Route(url));
                string type = null;
                foreach ((string n, string v) in _headers)
                    if (n.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) type = v;
                    else msg.Headers.TryAddWithoutValidation(n, v);
                if (uploadHandler != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.Data ?? new byte[0]);
                    if (type != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                }
                using HttpResponseMessage resp = await Http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                responseCode = (long)resp.StatusCode;
                if (downloadHandler != null)
                {
                    Stream to = downloadHandler.Open();
                    try
                    {
                        using Stream from = await resp.Content.ReadAsStreamAsync(cts.Token);
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = await from.ReadAsync(buf, 0, buf.Length, cts.Token)) > 0)
                        {
                            to.Write(buf, 0, n);
                            Interlocked.Add(ref _got, n);
                        }
                    }
                    finally { downloadHandler.Close(to); }
                }
                if (responseCode >= 400) { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase; }
                else result = Result.Success;
            }
            catch (OperationCanceledException) { result = Result.ConnectionError; error = "Request timeout"; }
            catch (Exception e) { result = Result.ConnectionError; error = "Cannot connect to destination host (" + e.GetBaseException().Message + ")"; }
        }

        /// <summary>
        /// Dispose does nothing in this stub, whereas Unity's Dispose releases the request and, by
        /// default, its handlers; a request in flight here runs on.
        /// </summary>
        public void Dispose() { }
    }
}
