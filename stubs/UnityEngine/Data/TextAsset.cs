// Stand-in for UnityEngine's TextAsset (engine not available here): text or raw bytes loaded as an asset.
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset() : this("") { }

        public TextAsset(string text)
        {
            data = Encoding.UTF8.GetBytes(text ?? "");
        }

        // Stand-in API: a text asset over a file's bytes (for Resources and Addressables).
        public TextAsset(byte[] bytes)
        {
            data = bytes != null ? (byte[])bytes.Clone() : new byte[0];
        }

        public byte[] bytes { get { return (byte[])data.Clone(); } }
        public long dataSize { get { return data.Length; } }

        // Decoded as UTF-8 (or UTF-16/32 when the bytes start with that byte order mark), the mark left out.
        public string text
        {
            get
            {
                using (var reader = new StreamReader(new MemoryStream(data), Encoding.UTF8, true))
                    return reader.ReadToEnd();
            }
        }

        public override string ToString() { return text; }
    }
}
