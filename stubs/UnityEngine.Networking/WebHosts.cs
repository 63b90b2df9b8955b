// Stand-in for the network that UnityWebRequest and WWW reach (engine not available here): maps the hosts of the
// servers that stand-ins replace to in-process handlers or to local base URLs; every other host is unreachable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace UnityEngine.Networking
{
    // What a mapped host's handler receives.
    public sealed class WebRequestData
    {
        public string method;
        public Uri uri;
        public Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] body = new byte[0];
        internal string rawUrl;

        public string url => rawUrl ?? uri?.ToString();
        public string host => uri.Host;
        public string path => uri.AbsolutePath;
        public string contentType => GetHeader("Content-Type");
        public string text => Encoding.UTF8.GetString(body ?? new byte[0]);

        public string GetHeader(string name) => headers.TryGetValue(name, out string v) ? v : null;

        public Dictionary<string, string> query
        {
            get
            {
                var result = new Dictionary<string, string>();
                string q = uri.Query.TrimStart('?');
                foreach (string part in q.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = part.IndexOf('=');
                    string key = Uri.UnescapeDataString((eq < 0 ? part : part.Substring(0, eq)).Replace('+', ' '));
                    string value = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                    result[key] = value;
                }
                return result;
            }
        }
    }

    // What a mapped host's handler answers.
    public sealed class WebResponseData
    {
        public long statusCode = 200;
        public Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] body = new byte[0];

        public static WebResponseData Bytes(byte[] body, string contentType = "application/octet-stream", long statusCode = 200)
        {
            var r = new WebResponseData { statusCode = statusCode, body = body ?? new byte[0] };
            if (contentType != null) r.headers["Content-Type"] = contentType;
            return r;
        }

        public static WebResponseData Text(string text, long statusCode = 200, string contentType = "text/plain; charset=utf-8")
            => Bytes(Encoding.UTF8.GetBytes(text ?? ""), contentType, statusCode);

        public static WebResponseData Json(string json, long statusCode = 200)
            => Text(json, statusCode, "application/json; charset=utf-8");
    }

    // Host mapping. A host is mapped in code with Map (an in-process handler, run on a thread-pool thread) or
    // with Map(host, baseUrl) / <StandInEngine.Root>/hosts.json ({"api.example.com": "http://127.0.0.1:8080"}),
    // which sends the request to that local server instead. "*.example.com" covers every sub-domain.
    // Loopback hosts (localhost, 127.0.0.1, ::1) are reached directly. Mappings outlive StandInEngine.Reset.
    public static class WebHosts
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, Func<WebRequestData, Task<WebResponseData>>> handlers = new Dictionary<string, Func<WebRequestData, Task<WebResponseData>>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> baseUrls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string, string> fileUrls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static string filePath;
        static DateTime fileStamp;

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true, UseCookies = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        public static string HostsFile => Path.Combine(StandInEngine.Root, "hosts.json");

        // While requests are in flight, each frame waits (up to Time.deltaTime of wall-clock time since the last
        // frame) for one to end, so frames don't outrun the network: game time and transfer time stay in step.
        static readonly object flight = new object();
        static int inFlight;
        static bool paced;
        static DateTime lastFrame = DateTime.UtcNow;

        internal static void BeginRequest()
        {
            lock (flight)
            {
                inFlight++;
                if (paced) return;
                paced = true;
            }
            StandInEngine.BeforeUpdate += Pace;
        }

        internal static void EndRequest()
        {
            lock (flight)
            {
                inFlight--;
                Monitor.PulseAll(flight);
            }
        }

        static void Pace()
        {
            DateTime now = DateTime.UtcNow;
            lock (flight)
            {
                if (inFlight > 0)
                {
                    int remaining = (int)(Time.deltaTime * 1000f - (now - lastFrame).TotalMilliseconds);
                    if (remaining > 0) Monitor.Wait(flight, remaining);
                }
            }
            lastFrame = DateTime.UtcNow;
        }

        public static void Map(string host, Func<WebRequestData, WebResponseData> handler)
        {
            if (handler == null) { Unmap(host); return; }
            MapAsync(host, request => Task.FromResult(handler(request)));
        }

        public static void MapAsync(string host, Func<WebRequestData, Task<WebResponseData>> handler)
        {
            lock (gate)
            {
                baseUrls.Remove(host);
                if (handler == null) handlers.Remove(host);
                else handlers[host] = handler;
            }
        }

        public static void Map(string host, string baseUrl)
        {
            lock (gate)
            {
                handlers.Remove(host);
                if (string.IsNullOrEmpty(baseUrl)) baseUrls.Remove(host);
                else baseUrls[host] = baseUrl.TrimEnd('/');
            }
        }

        public static void Unmap(string host)
        {
            lock (gate)
            {
                handlers.Remove(host);
                baseUrls.Remove(host);
            }
        }

        public static void Clear()
        {
            lock (gate)
            {
                handlers.Clear();
                baseUrls.Clear();
                filePath = null;
            }
        }

        public static bool IsMapped(string host) => IsLoopback(host) || Find(host, out _, out _);

        static bool IsLoopback(string host)
        {
            host = host.Trim('[', ']');
            return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "::1" || host.StartsWith("127.", StringComparison.Ordinal);
        }

        static bool Find(string host, out Func<WebRequestData, Task<WebResponseData>> handler, out string baseUrl)
        {
            lock (gate)
            {
                LoadFile();
                foreach (string key in Candidates(host))
                {
                    if (handlers.TryGetValue(key, out handler)) { baseUrl = null; return true; }
                    if (baseUrls.TryGetValue(key, out baseUrl)) { handler = null; return true; }
                    if (fileUrls.TryGetValue(key, out baseUrl)) { handler = null; return true; }
                }
            }
            handler = null;
            baseUrl = null;
            return false;
        }

        static IEnumerable<string> Candidates(string host)
        {
            yield return host;
            string rest = host;
            int dot;
            while ((dot = rest.IndexOf('.')) >= 0)
            {
                rest = rest.Substring(dot + 1);
                yield return "*." + rest;
            }
        }

        static void LoadFile()
        {
            string path = HostsFile;
            DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (path == filePath && stamp == fileStamp) return;
            filePath = path;
            fileStamp = stamp;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (stamp != DateTime.MinValue)
            {
                try
                {
                    var read = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
                    if (read != null) foreach (var kv in read) map[kv.Key] = kv.Value.TrimEnd('/');
                }
                catch (Exception e) { Debug.LogWarning("hosts.json can't be read: " + e.Message); }
            }
            fileUrls = map;
        }

        // The transport: file:// from disk, http(s) to a mapped host or loopback, everything else unreachable.
        internal sealed class Outcome
        {
            public long code;
            public Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] body;
            public string transportError;
        }

        internal static async Task<Outcome> Send(WebRequestData request, int timeoutSeconds, CancellationToken cancel)
        {
            Uri uri = request.uri;
            try
            {
                string raw = request.rawUrl ?? uri?.OriginalString ?? "";
                if (raw.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return ReadFile(request, raw);
                if (uri == null) return Fail("Cannot resolve destination host");
                string scheme = uri.Scheme.ToLowerInvariant();
                if (scheme != "http" && scheme != "https") return Fail("Unsupported Protocol");

                Func<WebRequestData, Task<WebResponseData>> handler = null;
                string baseUrl = null;
                Uri target = uri;
                if (!IsLoopback(uri.Host))
                {
                    if (!Find(uri.Host, out handler, out baseUrl)) return Fail("Cannot resolve destination host");
                    if (handler == null) target = new Uri(baseUrl + uri.PathAndQuery);
                }

                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                {
                    if (timeoutSeconds > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                    try
                    {
                        if (handler != null) return await CallHandler(handler, request, cts.Token).ConfigureAwait(false);
                        return await SendHttp(request, target, uri.Host, cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return Fail(cancel.IsCancellationRequested ? "Request aborted" : "Request timeout");
                    }
                }
            }
            catch (HttpRequestException)
            {
                return Fail("Cannot connect to destination host");
            }
            catch (Exception e)
            {
                return Fail(e.Message);
            }
        }

        static Outcome Fail(string error) => new Outcome { transportError = error };

        static Outcome ReadFile(WebRequestData request, string url)
        {
            string raw = url.Substring("file://".Length);
            if (raw.StartsWith("localhost/", StringComparison.OrdinalIgnoreCase)) raw = raw.Substring("localhost".Length);
            string path = raw;
            if (!File.Exists(path))
            {
                string unescaped = Uri.UnescapeDataString(raw);
                if (File.Exists(unescaped)) path = unescaped;
                else return Fail("Cannot connect to destination host");
            }
            if (request.method == UnityWebRequest.kHttpVerbPUT || request.method == UnityWebRequest.kHttpVerbPOST)
            {
                File.WriteAllBytes(path, request.body ?? new byte[0]);
                return new Outcome { code = 200, body = new byte[0] };
            }
            byte[] bytes = request.method == UnityWebRequest.kHttpVerbHEAD ? new byte[0] : File.ReadAllBytes(path);
            return new Outcome { code = 200, body = bytes };
        }

        static async Task<Outcome> CallHandler(Func<WebRequestData, Task<WebResponseData>> handler, WebRequestData request, CancellationToken cancel)
        {
            WebResponseData response;
            try
            {
                Task<WebResponseData> task = Task.Run(() => handler(request), cancel);
                response = await task.WaitAsync(cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                Debug.LogError("Handler for " + request.host + " failed: " + e);
                response = WebResponseData.Text(e.Message, 500);
            }
            if (response == null) response = WebResponseData.Text("Not Found", 404);
            var outcome = new Outcome { code = response.statusCode, body = response.body ?? new byte[0] };
            foreach (var kv in response.headers) outcome.headers[kv.Key] = kv.Value;
            return outcome;
        }

        static async Task<Outcome> SendHttp(WebRequestData request, Uri target, string originalHost, CancellationToken cancel)
        {
            using (var message = new HttpRequestMessage(new HttpMethod(request.method), target))
            {
                bool hasBody = request.body != null && (request.body.Length > 0 || request.method == "POST" || request.method == "PUT");
                if (hasBody) message.Content = new ByteArrayContent(request.body);
                foreach (var kv in request.headers)
                {
                    if (message.Headers.TryAddWithoutValidation(kv.Key, kv.Value)) continue;
                    if (message.Content == null) message.Content = new ByteArrayContent(new byte[0]);
                    message.Content.Headers.Remove(kv.Key);
                    message.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }
                // Unlike a real network, a rerouted request reaches the local server with that
                // server's own host in the Host header, so the host the caller asked for travels
                // in X-Forwarded-Host instead. Loopback requests keep their host and get no such
                // header, and handler-mapped hosts never reach this method.
                if (target.Host != originalHost) message.Headers.TryAddWithoutValidation("X-Forwarded-Host", originalHost);
                using (HttpResponseMessage response = await client.SendAsync(message, cancel).ConfigureAwait(false))
                {
                    var outcome = new Outcome { code = (long)response.StatusCode };
                    outcome.body = await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
                    foreach (var h in response.Headers) outcome.headers[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in response.Content.Headers) outcome.headers[h.Key] = string.Join(", ", h.Value);
                    return outcome;
                }
            }
        }
    }
}
