// Stand-in for UnityEngine.Networking's UnityWebRequest (engine not available here): real requests on a
// thread-pool thread (http(s) through HttpClient to the hosts WebHosts maps), file:// read from disk at once; the
// operation turns done on the main thread at the start of a later frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }

        // Polling on the main thread finishes a request whose transfer has ended (callers may busy-wait on it).
        public override bool isDone
        {
            get
            {
                if (!base.isDone) webRequest?.Pump();
                return base.isDone;
            }
        }

        internal bool Finished => base.isDone;
        internal void Finish() => Complete();
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        UnityWebRequestAsyncOperation operation;
        CancellationTokenSource abort;
        string urlValue;
        bool disposed;

        public UnityWebRequest() { method = kHttpVerbGET; }
        public UnityWebRequest(string url) : this() { this.url = url; }
        public UnityWebRequest(Uri uri) : this() { this.uri = uri; }
        public UnityWebRequest(string url, string method) : this(url) { this.method = method; }
        public UnityWebRequest(Uri uri, string method) : this(uri) { this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url
        {
            get => urlValue;
            set => urlValue = Normalize(value);
        }

        public Uri uri
        {
            get => urlValue == null ? null : Uri.TryCreate(urlValue, UriKind.Absolute, out Uri u) ? u : null;
            set => urlValue = value?.OriginalString;
        }

        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>
        /// Unlike Unity, which hands it HTTPS certificates to validate, this stub stores the
        /// handler but never passes it to the transfer.
        /// </summary>
        public CertificateHandler certificateHandler { get; set; }
        public int timeout { get; set; }
        /// <summary>
        /// redirectLimit, chunkedTransfer and useHttpContinue are stored but never passed to
        /// WebHosts.Send, so they change nothing in this stub, whereas Unity applies them to the
        /// request.
        /// </summary>
        public int redirectLimit { get; set; } = 32;
        public bool chunkedTransfer { get; set; }
        public bool useHttpContinue { get; set; } = true;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => operation != null && operation.isDone;
        public bool isModifiable => operation == null;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        /// <summary>
        /// In this stub progress is only -1 before sending, 0 while in flight and 1 once done,
        /// unlike Unity, which reports the fraction transferred so far.
        /// </summary>
        public float downloadProgress => isDone ? 1f : operation == null ? -1f : 0f;
        public float uploadProgress => isDone ? 1f : operation == null ? -1f : 0f;
        public ulong downloadedBytes { get; private set; }
        public ulong uploadedBytes { get; private set; }

        static string Normalize(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            if (value.Contains("://") || value.StartsWith("jar:", StringComparison.OrdinalIgnoreCase) || value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return value;
            return "http://" + value;
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out string v) ? v : null;

        public string GetResponseHeader(string name) => responseHeaders != null && responseHeaders.TryGetValue(name, out string v) ? v : null;

        public Dictionary<string, string> GetResponseHeaders() => responseHeaders == null ? null : new Dictionary<string, string>(responseHeaders);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; don't call SendWebRequest more than once");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            abort = new CancellationTokenSource();

            var data = new WebRequestData { method = method ?? kHttpVerbGET, rawUrl = urlValue, uri = uri };
            byte[] body = uploadHandler?.data;
            if (body != null) data.body = body;
            if (uploadHandler != null && uploadHandler.contentType != null) data.headers["Content-Type"] = uploadHandler.contentType;
            foreach (var kv in requestHeaders) data.headers[kv.Key] = kv.Value;

            DownloadHandler handler = downloadHandler;
            int seconds = timeout;
            CancellationToken token = abort.Token;
            // A local file is read at once (the request turns done when next polled or at the next frame's start), so
            // loads sent in one frame end in the order they were sent, not as thread-pool threads happen to finish.
            if (data.url != null && data.url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                Received(WebHosts.Send(data, seconds, token).GetAwaiter().GetResult(), data, handler);
                return operation;
            }
            WebHosts.BeginRequest();
            Task.Run(async () =>
            {
                try { Received(await WebHosts.Send(data, seconds, token).ConfigureAwait(false), data, handler); }
                finally { WebHosts.EndRequest(); }
            });
            return operation;
        }

        void Received(WebHosts.Outcome outcome, WebRequestData data, DownloadHandler handler)
        {
            string handlerError = null;
            if (outcome.transportError == null && handler != null)
            {
                try { handler.Receive(outcome.body, outcome.headers.TryGetValue("Content-Type", out string ct) ? ct : null, outcome.code, data.url); }
                catch (Exception e) { handlerError = handler.errorText = e.Message; }
            }
            lock (requestHeaders) ended = () => Finish(operation, outcome, handler, handlerError, data.body.Length);
            StandInEngine.Post(Pump);
        }

        [Obsolete("Use SendWebRequest")]
        public UnityWebRequestAsyncOperation Send() => SendWebRequest();

        Action ended;

        // On the main thread: applies the transfer's outcome once it has ended.
        internal void Pump()
        {
            if (!StandInEngine.IsMainThread) return;
            Action finish;
            lock (requestHeaders)
            {
                finish = ended;
                ended = null;
            }
            finish?.Invoke();
        }

        void Finish(UnityWebRequestAsyncOperation op, WebHosts.Outcome outcome, DownloadHandler handler, string handlerError, int sentBytes)
        {
            if (op.Finished) return;
            if (outcome.transportError != null)
            {
                result = Result.ConnectionError;
                error = outcome.transportError;
                responseCode = 0;
            }
            else
            {
                responseCode = outcome.code;
                responseHeaders = outcome.headers;
                downloadedBytes = (ulong)(outcome.body?.Length ?? 0);
                uploadedBytes = (ulong)sentBytes;
                if (handler != null && handlerError == null)
                {
                    try { handler.FinishOnMainThread(); }
                    catch (Exception e) { handlerError = handler.errorText = e.Message; }
                }
                if (handlerError == null && handler != null) handlerError = handler.error;
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + ReasonPhrase(responseCode);
                }
                else if (handlerError != null)
                {
                    result = Result.DataProcessingError;
                    error = handlerError;
                }
                else result = Result.Success;
            }
            if (handler != null) handler.isDone = true;
            op.Finish();
        }

        static string ReasonPhrase(long code)
        {
            string name = Enum.IsDefined(typeof(System.Net.HttpStatusCode), (int)code) ? ((System.Net.HttpStatusCode)(int)code).ToString() : "";
            var sb = new StringBuilder();
            foreach (char c in name)
            {
                if (char.IsUpper(c) && sb.Length > 0) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        public void Abort()
        {
            if (operation == null || operation.Finished) return;
            lock (requestHeaders) ended = null;
            abort?.Cancel();
            result = Result.ConnectionError;
            error = "Request aborted";
            operation.Finish();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (operation != null && !operation.Finished) abort?.Cancel();
            // Unlike Unity, which also disposes certificateHandler when
            // disposeCertificateHandlerOnDispose is true, this stub never disposes it.
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.OriginalString);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Delete(Uri uri) => Delete(uri.OriginalString);

        public static UnityWebRequest Put(string uri, byte[] bodyData)
            => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));
        public static UnityWebRequest Put(Uri uri, byte[] bodyData) => Put(uri.OriginalString, bodyData);

        // Post(url, string) sends the string form-escaped as application/x-www-form-urlencoded.
        public static UnityWebRequest Post(string uri, string postData)
        {
            byte[] body = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(postData) ? "" : EscapeURL(postData));
            var upload = new UploadHandlerRaw(body) { contentType = "application/x-www-form-urlencoded" };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var upload = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var upload = new UploadHandlerRaw(formData.data) { contentType = formData.headers["Content-Type"] };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            var form = new WWWForm();
            foreach (var kv in formFields) form.AddField(kv.Key, kv.Value);
            return Post(uri, form);
        }

        public static UnityWebRequest PostWwwForm(string uri, string form) => Post(uri, form);

        public static string EscapeURL(string s) => EscapeURL(s, Encoding.UTF8);

        public static string EscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            var sb = new StringBuilder();
            foreach (byte b in e.GetBytes(s))
            {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '*') sb.Append(c);
                else if (c == ' ') sb.Append('+');
                else sb.Append('%').Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        public static string UnEscapeURL(string s) => s == null ? null : Uri.UnescapeDataString(s.Replace('+', ' '));
        /// <summary>
        /// The encoding argument is ignored here, and Uri.UnescapeDataString always reads percent
        /// escapes as UTF-8, whereas Unity decodes with the given encoding.
        /// </summary>
        public static string UnEscapeURL(string s, Encoding e) => UnEscapeURL(s);
    }

    public class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        public void Dispose() { }
    }
}
