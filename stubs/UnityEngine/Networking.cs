// Stand-in for Unity's web requests: real HTTP(S) through HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking {
    public class UnityWebRequest : IDisposable {
        /// <summary>Only Success is named; anything else is a failure.</summary>
        public enum Result { Success = 1 }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; }
        public DownloadHandler downloadHandler { get; set; }
        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Task.Run(Send) };

        async Task Send() {
            try {
                using var limit = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                foreach (var header in headers) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                if (method == "POST") message.Content = new ByteArrayContent(Array.Empty<byte>());
                using var response = await client.SendAsync(message, limit.Token);
                var body = await response.Content.ReadAsByteArrayAsync(limit.Token);
                if (downloadHandler != null) downloadHandler.data = body;
                responseCode = (long)response.StatusCode;
                if (response.IsSuccessStatusCode) result = Result.Success;
            } catch (Exception) {
                responseCode = 0;
            }
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler {
        internal byte[] data = Array.Empty<byte>();
        public string text => Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }
}
