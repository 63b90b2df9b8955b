// Stand-in for UnityEngine.Networking's upload and download handlers (engine not available here): they keep the
// bytes sent and received; the texture handler decodes the image into a Texture2D.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] bytes;

        public byte[] data => bytes;
        public string contentType { get; set; }
        public float progress { get; internal set; }

        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            bytes = data == null ? new byte[0] : (byte[])data.Clone();
        }
    }

    /// <summary>
    /// Unlike Unity, which streams the file from disk during the upload, this stub reads the whole
    /// file into memory in the constructor.
    /// </summary>
    public sealed class UploadHandlerFile : UploadHandler
    {
        public UploadHandlerFile(string filePath)
        {
            bytes = File.ReadAllBytes(filePath);
        }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] received;
        internal string contentType;
        internal string requestUrl;
        internal string errorText;

        public bool isDone { get; internal set; }
        public byte[] data => GetData();
        public string text => GetText();
        public string error => errorText;
        public byte[] nativeData => GetData();

        protected virtual byte[] GetData() => received;

        protected virtual string GetText()
        {
            byte[] bytes = GetData();
            if (bytes == null) return null;
            Encoding encoding = Encoding.UTF8;
            int charset = contentType?.IndexOf("charset=", StringComparison.OrdinalIgnoreCase) ?? -1;
            if (charset >= 0)
            {
                try { encoding = Encoding.GetEncoding(contentType.Substring(charset + 8).Split(';')[0].Trim().Trim('"')); }
                catch (ArgumentException) { }
            }
            string s = encoding.GetString(bytes);
            return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
        }

        // On the worker thread, with the whole body.
        internal virtual void Receive(byte[] body, string type, long code, string url)
        {
            received = body;
            contentType = type;
            requestUrl = url;
        }

        // On the main thread, before the request turns done: builds engine objects.
        internal virtual void FinishOnMainThread() { }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }

        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;

        public DownloadHandlerFile(string path) { this.path = path; }
        public DownloadHandlerFile(string path, bool append) { this.path = path; this.append = append; }

        public bool removeFileOnAbort { get; set; }
        readonly bool append;

        internal override void Receive(byte[] body, string type, long code, string url)
        {
            base.Receive(body, type, code, url);
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The body is written in one go, on the worker thread, only after the whole transfer
            // has ended, whereas Unity writes to the file as data arrives.
            using (var stream = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write))
                stream.Write(body, 0, body.Length);
        }

        protected override byte[] GetData() => throw new NotSupportedException("Raw data access is not supported");
        protected override string GetText() => throw new NotSupportedException("String access is not supported");
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        readonly bool readable;
        Texture2D result;

        public DownloadHandlerTexture() : this(true) { }
        public DownloadHandlerTexture(bool readable) { this.readable = readable; }

        public Texture2D texture => result;

        internal override void FinishOnMainThread()
        {
            if (received == null || received.Length == 0) return;
            var tex = new Texture2D(2, 2);
            if (tex.LoadImage(received, !readable)) result = tex;
            else errorText = "Failed to decode texture";
        }

        public static Texture2D GetContent(UnityWebRequest www) => ((DownloadHandlerTexture)www.downloadHandler).texture;
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
        public static UnityWebRequest GetTexture(Uri uri) => GetTexture(uri.OriginalString, false);
        public static UnityWebRequest GetTexture(Uri uri, bool nonReadable) => GetTexture(uri.OriginalString, nonReadable);
    }
}
