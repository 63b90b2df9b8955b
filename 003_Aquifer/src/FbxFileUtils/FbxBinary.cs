using System;
using System.IO;
using System.Text;

namespace FbxFileUtils
{
    /// <summary>
    /// What the binary reader and writer share: the header magic, the footer bytes, the sizes that
    /// change with the version, and the two forms of object names. A binary file stores a name as
    /// "Name\0\x01Class" where the ASCII form and this library's nodes use "Class::Name".
    /// </summary>
    public abstract class FbxBinary
    {
        /// <summary>
        /// "Kaydara FBX Binary", two spaces and a NUL, followed in the file by 0x1A 0x00 and the
        /// version as a little-endian uint32.
        /// </summary>
        protected static readonly byte[] headerMagic = Encoding.ASCII.GetBytes("Kaydara FBX Binary  \0");

        protected static readonly byte[] headerTail = { 0x1A, 0x00 };

        /// <summary>
        /// Magic, the two tail bytes and the version.
        /// </summary>
        protected const int headerSize = 27;

        /// <summary>
        /// The 16 bytes that open the footer. Readers don't check them; this library writes these.
        /// </summary>
        protected static readonly byte[] footerId = { 0xFA, 0xBC, 0xAB, 0x09, 0xD0, 0xC8, 0xD4, 0x66, 0xB1, 0x76, 0xFB, 0x83, 0x1C, 0xF7, 0x26, 0x7E };

        /// <summary>
        /// The 16 bytes that close every binary file.
        /// </summary>
        protected static readonly byte[] footerMagic = { 0xF8, 0x5A, 0x8C, 0x6A, 0xDE, 0xF5, 0xD9, 0x7E, 0xEC, 0xE9, 0x0C, 0xE3, 0x75, 0x8F, 0x29, 0x0B };

        /// <summary>
        /// Zero bytes between the version in the footer and the closing magic.
        /// </summary>
        protected const int footerZeroes = 120;

        /// <summary>
        /// Arrays whose data takes at least this many bytes are written zlib-compressed.
        /// </summary>
        protected const int compressionThreshold = 128;

        protected const string asciiSeparator = "::";

        protected const string binarySeparator = "\0\u0001";

        /// <summary>
        /// Reads the magic at the stream's current position, which is left past it. False for an
        /// ASCII file, or for any stream shorter than the magic.
        /// </summary>
        /// <param name="stream">the stream to read from</param>
        /// <returns>true if the stream holds a binary Fbx document</returns>
        public static bool ReadHeader(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            var buffer = new byte[headerMagic.Length];
            int read = 0;
            int n;
            while (read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0)
                read += n;

            if (read < buffer.Length)
                return false;

            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] != headerMagic[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// From 7500 on, end offsets, property counts and property list lengths are 64-bit.
        /// </summary>
        protected static bool IsLongFormat(FbxVersion version)
        {
            return (int)version >= (int)FbxVersion.v7500;
        }

        /// <summary>
        /// The size of the null record that closes a nested node list.
        /// </summary>
        protected static int NullRecordSize(FbxVersion version)
        {
            return IsLongFormat(version) ? 25 : 13;
        }

        /// <summary>
        /// The version a document is written with: its own, else the one its
        /// FBXHeaderExtension/FBXVersion names, else 7400.
        /// </summary>
        internal static FbxVersion WriteVersion(FbxDocument document)
        {
            if (Enum.IsDefined(typeof(FbxVersion), document.Version))
                return document.Version;

            var headerVersion = document.GetRelative("FBXHeaderExtension/FBXVersion")?.Value;
            if (headerVersion != null)
            {
                try
                {
                    var version = (FbxVersion)Convert.ToInt32(headerVersion);
                    if (Enum.IsDefined(typeof(FbxVersion), version))
                        return version;
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
                {
                }
            }
            return FbxVersion.v7400;
        }

        /// <summary>
        /// "Cube\0\x01Model" becomes "Model::Cube". Strings without the separator are unchanged.
        /// </summary>
        protected static string FromBinaryName(string value)
        {
            int index = value.IndexOf(binarySeparator, StringComparison.Ordinal);
            if (index < 0)
                return value;
            return value.Substring(index + binarySeparator.Length) + asciiSeparator + value.Substring(0, index);
        }

        /// <summary>
        /// "Model::Cube" becomes "Cube\0\x01Model", split at the first "::".
        /// </summary>
        protected static string ToBinaryName(string value)
        {
            int index = value.IndexOf(asciiSeparator, StringComparison.Ordinal);
            if (index < 0)
                return value;
            return value.Substring(index + asciiSeparator.Length) + binarySeparator + value.Substring(0, index);
        }

        /// <summary>
        /// Zero bytes written after the footer id and its four zeros, so that the version lands on
        /// a 16-byte boundary; a full 16 when the position is aligned already.
        /// </summary>
        protected static int FooterPadding(long position)
        {
            int pad = (int)(((position + 15) & ~15L) - position);
            return pad == 0 ? 16 : pad;
        }
    }
}
