/*
 * Stand-in for UnityEngine.Networking: UnityWebRequest does real HTTP through HttpClient on a
 * worker task, while the caller polls isDone once a frame. Redirects are not followed.
 */
using System.Net.Http.Headers;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Each SendWebRequest starts a task on the shared HttpClient that records headers and status,
    /// streams the body into the download handler while counting bytes, then sets result and
    /// finally isDone, which callers poll; a timeout in seconds or Abort cancels the transfer and
    /// gives ConnectionError.
    /// </summary>
    public sealed class UnityWebRequest(string url, string method) : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource abort = new();
        private readonly Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        private HttpContent? body;
        private long received;
        public string method { get; set; } = method;
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public DownloadHandler downloadHandler { get; set; } = new();
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);
        public long responseCode { get; private set; }
        public Result result { get; private set; }

        public static UnityWebRequest Get(string url) => new(url, "GET");

        public static UnityWebRequest Post(string url, string data, string contentType) =>
            new(url, "POST") { body = new StringContent(data, Encoding.UTF8, MediaTypeHeaderValue.Parse(contentType)) };

        public static UnityWebRequest Post(string url, List<IMultipartFormSection> sections)
        {
            MultipartFormDataContent form = [];
            foreach (IMultipartFormSection section in sections) section.AddTo(form);
            return new(url, "POST") { body = form };
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new();
            Task.Run(async () =>
            {
                try
                {
                    if (timeout > 0) abort.CancelAfter(TimeSpan.FromSeconds(timeout));
                    using HttpRequestMessage request = new(new HttpMethod(method), url) { Content = body };
                    using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, abort.Token);
                    foreach (var header in response.Headers.Concat(response.Content.Headers))
                        headers[header.Key] = string.Join(", ", header.Value);
                    responseCode = (long)response.StatusCode;
                    using Stream input = await response.Content.ReadAsStreamAsync(abort.Token);
                    using Stream output = downloadHandler.Open();
                    byte[] buffer = new byte[81920];
                    for (int read; (read = await input.ReadAsync(buffer, abort.Token)) > 0;)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), abort.Token);
                        Interlocked.Add(ref received, read);
                    }
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                }
                catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
                {
                    result = Result.ConnectionError;
                    downloadHandler.Aborted();
                }
                finally
                {
                    operation.isDone = true;
                }
            });
            return operation;
        }

        public void Abort() => abort.Cancel();

        public string? GetResponseHeader(string name) => headers.GetValueOrDefault(name);

        /// <summary>
        /// Dispose only cancels a transfer in flight here; Unity's Dispose also frees the request
        /// and its handlers.
        /// </summary>
        public void Dispose() => abort.Cancel();
    }

    public sealed class UnityWebRequestAsyncOperation
    {
        public volatile bool isDone;
    }

    /// <summary>Keeps the body in memory.</summary>
    public class DownloadHandler
    {
        private readonly MemoryStream data = new();
        public string text => Encoding.UTF8.GetString(data.ToArray());
        internal virtual Stream Open() => data;
        internal virtual void Aborted() { }
    }

    public sealed class DownloadHandlerFile(string path) : DownloadHandler
    {
        public bool removeFileOnAbort { get; set; }
        internal override Stream Open() => File.Create(path);
        internal override void Aborted()
        {
            if (removeFileOnAbort) File.Delete(path);
        }
    }

    public interface IMultipartFormSection
    {
        internal void AddTo(MultipartFormDataContent form);
    }

    public sealed class MultipartFormDataSection(string name, string data) : IMultipartFormSection
    {
        void IMultipartFormSection.AddTo(MultipartFormDataContent form) => form.Add(new StringContent(data), name);
    }

    public sealed class MultipartFormFileSection(string name, byte[] data, string fileName, string contentType) : IMultipartFormSection
    {
        void IMultipartFormSection.AddTo(MultipartFormDataContent form)
        {
            ByteArrayContent content = new(data);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            form.Add(content, name, fileName);
        }
    }
}
