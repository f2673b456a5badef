// Stand-in for Unity's UnityWebRequest (no Unity here), written from the game's calls: real HTTP
// over HttpClient on a background task, and file:// addresses read from disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>One HTTP request: set it up, send it, and read the result once it is done.</summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        /// <summary>How a request ended.</summary>
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler { UseCookies = false, MaxAutomaticRedirections = 32 })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private readonly CancellationTokenSource _abort = new CancellationTokenSource();
        private volatile bool _done;
        private long _received;
        private long _expected = -1;

        internal readonly string Url;
        internal readonly string Method;

        public UnityWebRequest(string url, string method)
        {
            Url = url;
            Method = method;
        }

        /// <summary>A GET whose body is kept in memory.</summary>
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        /// <summary>Seconds before the request gives up; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; }

        public long responseCode { get; private set; }

        public string error { get; private set; }

        /// <summary>How much of the body has arrived, 0 to 1.</summary>
        public float downloadProgress
        {
            get
            {
                if (_done && result == Result.Success) return 1f;
                long expected = Interlocked.Read(ref _expected);
                return expected > 0 ? Math.Min(1f, Interlocked.Read(ref _received) / (float)expected) : 0f;
            }
        }

        internal bool IsFinished => _done;

        /// <summary>Sets a header; Content-Type and other content headers go on the body.</summary>
        public void SetRequestHeader(string name, string value)
        {
            _headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>Starts the request on a background task; yield the operation to wait for it.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Nothing stops a second send here: Unity throws InvalidOperationException when a
            // request is sent twice, while this stub starts another Run on the same object.
            Task.Run(Run);
            return new UnityWebRequestAsyncOperation(this);
        }

        /// <summary>Cancels the request if it is still running.</summary>
        public void Dispose()
        {
            // Dispose only cancels a running request; Unity's Dispose also disposes the download
            // and upload handlers by default and releases the request itself.
            if (!_done) _abort.Cancel();
        }

        private async Task Run()
        {
            using var timer = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
            if (timeout > 0) timer.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                Uri uri = new Uri(Url);
                if (uri.IsFile) ReadFile(uri.LocalPath);
                else await Send(uri, timer.Token);
            }
            catch (Exception e)
            {
                Fail(Result.ConnectionError, ErrorText(e));
            }
            finally
            {
                _done = true;
            }
        }

        private async Task Send(Uri uri, CancellationToken token)
        {
            using var message = new HttpRequestMessage(new HttpMethod(Method), uri);
            if (uploadHandler?.Data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.Data);
                message.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
            }
            foreach (var header in _headers)
            {
                if (message.Headers.TryAddWithoutValidation(header.Key, header.Value) || message.Content == null) continue;
                message.Content.Headers.Remove(header.Key);
                message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            using HttpResponseMessage response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
            int code = (int)response.StatusCode;
            responseCode = code;
            Interlocked.Exchange(ref _expected, response.Content.Headers.ContentLength ?? -1);
            downloadHandler?.Begin(_expected);
            using (Stream body = await response.Content.ReadAsStreamAsync(token))
            {
                byte[] buffer = new byte[81920];
                int n;
                while ((n = await body.ReadAsync(buffer, token)) > 0)
                {
                    downloadHandler?.Receive(buffer, n);
                    Interlocked.Add(ref _received, n);
                }
            }
            Finish(code >= 400 ? "HTTP/1.1 " + code + " " + (new HttpResponseMessage((HttpStatusCode)code).ReasonPhrase ?? response.ReasonPhrase) : null);
        }

        private void ReadFile(string path)
        {
            if (!File.Exists(path))
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
                return;
            }
            byte[] data = File.ReadAllBytes(path);
            responseCode = 200;
            Interlocked.Exchange(ref _expected, data.Length);
            downloadHandler?.Begin(data.Length);
            downloadHandler?.Receive(data, data.Length);
            Interlocked.Exchange(ref _received, data.Length);
            Finish(null);
        }

        /// <summary>The whole body has arrived: the handler completes it, and the result is set.</summary>
        private void Finish(string protocolError)
        {
            downloadHandler?.Complete();
            if (protocolError != null)
            {
                result = Result.ProtocolError;
                error = protocolError;
            }
            else if (downloadHandler?.Error != null)
            {
                result = Result.DataProcessingError;
                error = "Data Processing Error, see Download Handler error";
            }
            else
            {
                result = Result.Success;
            }
        }

        private void Fail(Result failure, string text)
        {
            downloadHandler?.Abort();
            result = failure;
            error = text;
        }

        private string ErrorText(Exception e)
        {
            if (e is OperationCanceledException) return _abort.IsCancellationRequested ? "Request aborted" : "Request timeout";
            if (e is UriFormatException || e is NotSupportedException) return "Cannot resolve destination host";
            if (e is HttpRequestException http)
            {
                switch (http.HttpRequestError)
                {
                    case HttpRequestError.NameResolutionError: return "Cannot resolve destination host";
                    case HttpRequestError.ConnectionError: return "Cannot connect to destination host";
                    case HttpRequestError.SecureConnectionError: return "Unable to complete SSL connection";
                }
            }
            return "Failed to receive data";
        }
    }

    /// <summary>A request being sent; isDone turns true when it has finished.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal readonly UnityWebRequest Request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            Request = request;
        }

        internal override bool IsDone => Request.IsFinished;
    }
}
