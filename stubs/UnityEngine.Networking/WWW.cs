// Stand-in for UnityEngine's WWW and WWWForm (engine not available here): WWW fetches through the same transport
// as UnityWebRequest, and its isDone turns true on the worker thread (callers may busy-wait on it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<(string name, byte[] value, string fileName, string mimeType)> fields = new List<(string, byte[], string, string)>();
        readonly string boundary = "----StandInBoundary" + Guid.NewGuid().ToString("N").Substring(0, 16);
        bool multipart;

        public void AddField(string fieldName, string value) => AddField(fieldName, value, Encoding.UTF8);
        public void AddField(string fieldName, string value, Encoding e) => fields.Add((fieldName, e.GetBytes(value ?? ""), null, null));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());

        public void AddBinaryData(string fieldName, byte[] contents) => AddBinaryData(fieldName, contents, null, null);
        public void AddBinaryData(string fieldName, byte[] contents, string fileName) => AddBinaryData(fieldName, contents, fileName, null);
        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            multipart = true;
            fields.Add((fieldName, contents ?? new byte[0], fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));
        }

        public Dictionary<string, string> headers => new Dictionary<string, string>
        {
            { "Content-Type", multipart ? "multipart/form-data; boundary=\"" + boundary + "\"" : "application/x-www-form-urlencoded" }
        };

        public byte[] data
        {
            get
            {
                var stream = new MemoryStream();
                if (!multipart)
                {
                    string body = string.Join("&", fields.Select(f => UnityWebRequest.EscapeURL(f.name) + "=" + UnityWebRequest.EscapeURL(Encoding.UTF8.GetString(f.value))));
                    return Encoding.UTF8.GetBytes(body);
                }
                void Write(string s) { byte[] b = Encoding.UTF8.GetBytes(s); stream.Write(b, 0, b.Length); }
                foreach (var f in fields)
                {
                    Write("--" + boundary + "\r\n");
                    if (f.fileName == null) Write("Content-Disposition: form-data; name=\"" + f.name + "\"\r\n\r\n");
                    else Write("Content-Disposition: form-data; name=\"" + f.name + "\"; filename=\"" + f.fileName + "\"\r\nContent-Type: " + f.mimeType + "\r\n\r\n");
                    stream.Write(f.value, 0, f.value.Length);
                    Write("\r\n");
                }
                Write("--" + boundary + "--\r\n");
                return stream.ToArray();
            }
        }
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        volatile bool done;
        byte[] body;
        string errorText;
        Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();

        public WWW(string url) : this(url, (byte[])null, null) { }
        public WWW(string url, WWWForm form) : this(url, form.data, form.headers) { }
        public WWW(string url, byte[] postData) : this(url, postData, null) { }

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            var request = new WebRequestData { method = postData == null ? "GET" : "POST", rawUrl = url, body = postData ?? new byte[0] };
            Uri.TryCreate(url, UriKind.Absolute, out request.uri);
            if (postData != null) request.headers["Content-Type"] = "application/x-www-form-urlencoded";
            if (headers != null) foreach (var kv in headers) request.headers[kv.Key] = kv.Value;
            WebHosts.BeginRequest();
            Task.Run(async () =>
            {
                try
                {
                    WebHosts.Outcome outcome = await WebHosts.Send(request, 0, cancel.Token).ConfigureAwait(false);
                    if (outcome.transportError != null) errorText = outcome.transportError;
                    else
                    {
                        body = outcome.body;
                        this.headers = outcome.headers.ToDictionary(kv => kv.Key.ToUpperInvariant(), kv => kv.Value);
                        if (outcome.code >= 400) errorText = outcome.code + " " + (System.Net.HttpStatusCode)(int)outcome.code;
                    }
                }
                catch (Exception e) { errorText = e.Message; }
                finally
                {
                    done = true;
                    WebHosts.EndRequest();
                }
            });
        }

        public string url { get; }
        public bool isDone => done;
        /// <summary>
        /// Progress jumps straight from 0 to 1 when the transfer ends, while Unity's WWW reports
        /// fractional values between 0 and 1 as the download goes on.
        /// </summary>
        public float progress => done ? 1f : 0f;
        public string error => done ? errorText : null;
        public byte[] bytes => done ? body ?? new byte[0] : new byte[0];
        public int bytesDownloaded => bytes.Length;
        /// <summary>
        /// Always decoded as UTF-8 in this stub, while Unity's WWW picks the encoding from the
        /// charset in the response's Content-Type header and falls back to UTF-8 only when none is
        /// given.
        /// </summary>
        public string text => Encoding.UTF8.GetString(bytes);
        public Dictionary<string, string> responseHeaders => done ? headers : new Dictionary<string, string>();
        public override bool keepWaiting => !done;

        public Texture2D texture
        {
            get
            {
                var tex = new Texture2D(2, 2);
                tex.LoadImage(bytes);
                return tex;
            }
        }

        public static string EscapeURL(string s) => UnityWebRequest.EscapeURL(s);
        public static string UnEscapeURL(string s) => UnityWebRequest.UnEscapeURL(s);

        public void Dispose() => cancel.Cancel();
    }
}
