// Stand-in for Unity's UnityEngine.Networking (UnityWebRequest and its download handlers):
// the HTTP work runs over HttpClient on a background task; the game's coroutine polls the result.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        /// <summary>
        /// Redirects follow HttpClient's default limit of 50 hops. Unity's redirectLimit defaults
        /// to 32, and this stub does not offer it.
        /// </summary>
        static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        readonly string _url;
        readonly string _method;
        readonly object _gate = new object();
        CancellationTokenSource _cts;
        Task _task;
        bool _sent, _disposed;
        volatile bool _aborted;
        volatile bool _done;
        long _bytes;
        long _length = -1;
        // Written by the worker before _done is set, read after _done is seen.
        Result _result = Result.InProgress;
        string _error;
        long _responseCode;

        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Whole-request timeout in seconds; 0 means none.</summary>
        public int timeout { get; set; }

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = string.IsNullOrEmpty(method) ? kHttpVerbGET : method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };
        }

        public bool isDone => _done;

        public Result result => _done ? _result : Result.InProgress;

        /// <summary>Null on success and while in progress.</summary>
        public string error => _done ? _error : null;

        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _bytes);

        /// <summary>-1 before sending, 0..1 while the length is known (0 when unknown), 1 when done.</summary>
        public float downloadProgress
        {
            get
            {
                if (_done) return 1f;
                if (!_sent) return -1f;
                long len = Interlocked.Read(ref _length);
                if (len <= 0) return 0f;
                return Math.Min(1f, (float)((double)Interlocked.Read(ref _bytes) / len));
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            lock (_gate)
            {
                if (_sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be changed");
                _sent = true;
                var op = new UnityWebRequestAsyncOperation(this);
                if (_aborted)
                {
                    Complete(Result.ConnectionError, "Request aborted");
                    return op;
                }
                _cts = new CancellationTokenSource();
                if (timeout > 0) _cts.CancelAfter(TimeSpan.FromSeconds(timeout));
                CancellationToken token = _cts.Token;
                _task = Task.Run(() => RunAsync(token));
                return op;
            }
        }

        public void Abort()
        {
            Task t;
            lock (_gate)
            {
                if (_done) return;
                _aborted = true;
                if (!_sent) return;
                _cts.Cancel();
                t = _task;
            }
            // Like Unity, the request is finished when Abort returns.
            try { t.Wait(TimeSpan.FromSeconds(5)); } catch { }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_sent && !_done) Abort();
            // The handler is always disposed with the request. Unity does so only while
            // disposeDownloadHandlerOnDispose is true, which is its default.
            downloadHandler?.Dispose();
        }

        async Task RunAsync(CancellationToken token)
        {
            DownloadHandler handler = downloadHandler;
            try
            {
                using (var req = new HttpRequestMessage(new HttpMethod(_method), _url))
                using (HttpResponseMessage resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    int code = (int)resp.StatusCode;
                    Interlocked.Exchange(ref _responseCode, code);
                    long? len = resp.Content.Headers.ContentLength;
                    if (len.HasValue) Interlocked.Exchange(ref _length, len.Value);
                    try
                    {
                        handler?.Begin(len ?? -1);
                    }
                    catch (Exception e)
                    {
                        FinishFailed(handler, Result.DataProcessingError, e.Message);
                        return;
                    }
                    using (Stream body = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                    {
                        var buf = new byte[81920];
                        while (true)
                        {
                            int n = await body.ReadAsync(buf, 0, buf.Length, token).ConfigureAwait(false);
                            if (n <= 0) break;
                            try
                            {
                                handler?.Receive(buf, n);
                            }
                            catch (Exception e)
                            {
                                FinishFailed(handler, Result.DataProcessingError, e.Message);
                                return;
                            }
                            Interlocked.Add(ref _bytes, n);
                        }
                    }
                    handler?.End(false);
                    if (code >= 400) Complete(Result.ProtocolError, "HTTP/1.1 " + code + " " + Reason(resp));
                    else Complete(Result.Success, null);
                }
            }
            catch (OperationCanceledException)
            {
                FinishFailed(handler, Result.ConnectionError, _aborted ? "Request aborted" : "Request timeout");
            }
            catch (Exception e)
            {
                if (token.IsCancellationRequested) FinishFailed(handler, Result.ConnectionError, _aborted ? "Request aborted" : "Request timeout");
                else FinishFailed(handler, Result.ConnectionError, Innermost(e).Message);
            }
        }

        void FinishFailed(DownloadHandler handler, Result r, string err)
        {
            try { handler?.End(true); } catch { }
            Complete(r, err);
        }

        void Complete(Result r, string err)
        {
            _result = r;
            _error = err;
            _done = true;
        }

        static Exception Innermost(Exception e)
        {
            // HttpClient wraps socket errors; the inner one names the cause.
            if (e is HttpRequestException && e.InnerException != null) return e.InnerException;
            return e;
        }

        static string Reason(HttpResponseMessage resp)
        {
            // Standard phrase from the status name ("NotFound" -> "Not Found"), else the server's.
            string name = resp.StatusCode.ToString();
            if (int.TryParse(name, out _)) return resp.ReasonPhrase ?? "";
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i])) sb.Append(' ');
                sb.Append(name[i]);
            }
            return sb.ToString();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }

        public override bool isDone => webRequest.isDone;
    }

    public abstract class DownloadHandler : IDisposable
    {
        public virtual string text => null;

        // Called from the request's worker: before the body, per chunk, and once at the end.
        internal virtual void Begin(long length)
        {
        }

        internal abstract void Receive(byte[] buffer, int count);

        internal virtual void End(bool failed)
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream _buffer = new MemoryStream();

        internal override void Receive(byte[] buffer, int count)
        {
            _buffer.Write(buffer, 0, count);
        }

        public override string text
        {
            get
            {
                string s = Encoding.UTF8.GetString(_buffer.GetBuffer(), 0, (int)_buffer.Length);
                return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
            }
        }
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string _path;
        FileStream _file;

        public DownloadHandlerFile(string path)
        {
            _path = path;
        }

        /// <summary>Delete the file when the download is aborted or fails to finish.</summary>
        public bool removeFileOnAbort { get; set; }

        public override string text => throw new NotSupportedException("Raw data access is not supported");

        internal override void Begin(long length)
        {
            _file = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        internal override void Receive(byte[] buffer, int count)
        {
            _file.Write(buffer, 0, count);
        }

        internal override void End(bool failed)
        {
            // Closed before the request reports done, so the caller can move the file at once.
            _file?.Dispose();
            _file = null;
            if (failed && removeFileOnAbort)
            {
                try { if (File.Exists(_path)) File.Delete(_path); } catch { }
            }
        }

        public override void Dispose()
        {
            _file?.Dispose();
            _file = null;
        }
    }
}
