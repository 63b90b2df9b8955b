using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FbxFileUtils
{
    /// <summary>
    /// Writes a document as binary Fbx, in the document's version (see FbxBinary.WriteVersion).
    /// Property types map as short Y, bool C, int I, float F, double D, long L, string S, byte[] R,
    /// and float[] f, double[] d, long[] l, int[] i, bool[] b; any other type throws FbxException.
    /// A node gets a nested list, closed by a null record, when its Nodes list has any entry (a
    /// null or empty entry only asks for the null record) or when it has no properties. Strings
    /// of the form "Class::Name" are stored as "Name\0\x01Class". Arrays of 128 bytes or more are
    /// zlib-compressed when that makes them smaller.
    /// </summary>
    public class FbxBinaryWriter : FbxBinary
    {
        private readonly Stream output;
        private BinaryWriter stream;
        private long start;
        private FbxVersion version;
        private readonly Stack<string> nodePath = new Stack<string>();

        /// <summary>
        /// Creates a new writer
        /// </summary>
        /// <param name="stream">The stream to write to. One that can't seek gets the document after it is built in memory.</param>
        public FbxBinaryWriter(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            output = stream;
        }

        private long Position => stream.BaseStream.Position - start;

        /// <summary>
        /// Writes a whole document, from the header to the footer
        /// </summary>
        /// <param name="document">The document to write</param>
        public void Write(FbxDocument document)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            version = WriteVersion(document);
            var target = output.CanSeek ? output : new MemoryStream();
            using (stream = new BinaryWriter(target, Encoding.UTF8, true))
            {
                start = target.Position;
                stream.Write(headerMagic);
                stream.Write(headerTail);
                stream.Write((uint)version);

                foreach (var node in document.Nodes)
                {
                    if (node != null && !node.IsEmpty)
                        WriteNode(node);
                }
                WriteNullRecord();
                WriteFooter();
                stream.Flush();
            }

            if (target != output)
            {
                target.Position = 0;
                target.CopyTo(output);
            }
            output.Flush();
        }

        private void WriteLength(long value)
        {
            if (IsLongFormat(version))
            {
                stream.Write(value);
                return;
            }
            if (value > uint.MaxValue)
                throw new FbxException(nodePath, -1, $"Offset {value} is too large for version {(int)version}");
            stream.Write((uint)value);
        }

        private void WriteNullRecord()
        {
            stream.Write(new byte[NullRecordSize(version)]);
        }

        private void WriteNode(FbxNode node)
        {
            nodePath.Push(node.Name ?? "");
            var name = Encoding.ASCII.GetBytes(node.Name ?? "");
            if (name.Length > byte.MaxValue)
                throw new FbxException(nodePath, -1, "Node name is longer than 255 bytes");

            var properties = node.Properties ?? new List<object>();
            var children = node.Nodes ?? new List<FbxNode>();

            long nodeStart = Position;
            WriteLength(0);
            WriteLength(properties.Count);
            WriteLength(0);
            stream.Write((byte)name.Length);
            stream.Write(name);

            long propertiesStart = Position;
            for (int i = 0; i < properties.Count; i++)
                WriteProperty(properties[i], i);
            long propertyListLen = Position - propertiesStart;

            if (children.Count > 0 || properties.Count == 0)
            {
                foreach (var child in children)
                {
                    if (child != null && !child.IsEmpty)
                        WriteNode(child);
                }
                WriteNullRecord();
            }

            long endOffset = Position;
            stream.BaseStream.Position = start + nodeStart;
            WriteLength(endOffset);
            WriteLength(properties.Count);
            WriteLength(propertyListLen);
            stream.BaseStream.Position = start + endOffset;
            nodePath.Pop();
        }

        private void WriteProperty(object value, int id)
        {
            switch (value)
            {
                case short v:
                    stream.Write((byte)'Y');
                    stream.Write(v);
                    break;
                case bool v:
                    stream.Write((byte)'C');
                    stream.Write((byte)(v ? 1 : 0));
                    break;
                case int v:
                    stream.Write((byte)'I');
                    stream.Write(v);
                    break;
                case float v:
                    stream.Write((byte)'F');
                    stream.Write(v);
                    break;
                case double v:
                    stream.Write((byte)'D');
                    stream.Write(v);
                    break;
                case long v:
                    stream.Write((byte)'L');
                    stream.Write(v);
                    break;
                case string v:
                    var text = Encoding.UTF8.GetBytes(ToBinaryName(v));
                    stream.Write((byte)'S');
                    stream.Write((uint)text.Length);
                    stream.Write(text);
                    break;
                case byte[] v:
                    stream.Write((byte)'R');
                    stream.Write((uint)v.Length);
                    stream.Write(v);
                    break;
                case float[] v:
                    WriteArray('f', v, sizeof(float));
                    break;
                case double[] v:
                    WriteArray('d', v, sizeof(double));
                    break;
                case long[] v:
                    WriteArray('l', v, sizeof(long));
                    break;
                case int[] v:
                    WriteArray('i', v, sizeof(int));
                    break;
                case bool[] v:
                    WriteArray('b', Array.ConvertAll(v, b => (byte)(b ? 1 : 0)), 1);
                    break;
                case null:
                    throw new FbxException(nodePath, id, "Null property");
                default:
                    throw new FbxException(nodePath, id, $"Unsupported property type {value.GetType()}");
            }
        }

        private void WriteArray(char code, Array array, int elementSize)
        {
            var data = new byte[array.Length * elementSize];
            Buffer.BlockCopy(array, 0, data, 0, data.Length);
            uint encoding = 0;

            if (data.Length >= compressionThreshold)
            {
                var compressed = new MemoryStream();
                using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                {
                    zlib.Write(data, 0, data.Length);
                }
                if (compressed.Length < data.Length)
                {
                    data = compressed.ToArray();
                    encoding = 1;
                }
            }

            stream.Write((byte)code);
            stream.Write((uint)array.Length);
            stream.Write(encoding);
            stream.Write((uint)data.Length);
            stream.Write(data);
        }

        /// <summary>
        /// The footer id, four zeros, zeros up to a 16-byte boundary (1 to 16 of them), the version,
        /// 120 zeros and the closing magic.
        /// </summary>
        private void WriteFooter()
        {
            stream.Write(footerId);
            stream.Write(new byte[4]);
            stream.Write(new byte[FooterPadding(Position)]);
            stream.Write((uint)version);
            stream.Write(new byte[footerZeroes]);
            stream.Write(footerMagic);
        }
    }
}
