using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FbxFileUtils
{
    /// <summary>
    /// Writes a document as ASCII Fbx (UTF-8, tab indented), in the form FbxAsciiReader reads.
    /// Integers (short, int, long) are written as integers and so read back as long; float and
    /// double always carry a decimal point or exponent and read back as double; bool is T or F;
    /// strings are quoted with '"' written as "&amp;quot;"; byte[] is a quoted base64 string;
    /// arrays are <c>*N { a: ... }</c>, with bool[] written as 0 and 1. A node gets braces when
    /// its Nodes list has any entry (null or empty entries are not written) or when it has no
    /// properties, as the binary writer gives it a null record.
    /// </summary>
    public class FbxAsciiWriter
    {
        private readonly Stream stream;
        private TextWriter writer;
        private readonly Stack<string> nodePath = new Stack<string>();

        /// <summary>
        /// Creates a new writer
        /// </summary>
        /// <param name="stream">The stream to write to</param>
        public FbxAsciiWriter(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            this.stream = stream;
        }

        /// <summary>
        /// Writes a whole document
        /// </summary>
        /// <param name="document">The document to write</param>
        public void Write(FbxDocument document)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));

            int version = (int)FbxBinary.WriteVersion(document);
            using (writer = new StreamWriter(stream, new UTF8Encoding(false), 65536, true))
            {
                writer.NewLine = "\n";
                writer.WriteLine($"; FBX {version / 1000}.{version / 100 % 10}.{version / 10 % 10} project file");
                writer.WriteLine("; ----------------------------------------------------");

                foreach (var node in document.Nodes)
                {
                    if (node == null || node.IsEmpty)
                        continue;
                    writer.WriteLine();
                    WriteNode(node, 0);
                }
            }
            stream.Flush();
        }

        private void WriteNode(FbxNode node, int level)
        {
            nodePath.Push(node.Name ?? "");
            var indent = new string('\t', level);
            var properties = node.Properties ?? new List<object>();
            var children = node.Nodes ?? new List<FbxNode>();

            writer.Write(indent);
            writer.Write(node.Name);
            writer.Write(": ");
            for (int i = 0; i < properties.Count; i++)
            {
                if (i > 0)
                    writer.Write(", ");
                WriteProperty(properties[i], i, indent);
            }

            if (children.Count > 0 || properties.Count == 0)
            {
                writer.WriteLine(" {");
                foreach (var child in children)
                {
                    if (child != null && !child.IsEmpty)
                        WriteNode(child, level + 1);
                }
                writer.Write(indent);
                writer.WriteLine("}");
            }
            else
            {
                writer.WriteLine();
            }
            nodePath.Pop();
        }

        private static string Real(double value, string text)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || text.IndexOfAny(new[] { '.', 'E', 'e' }) >= 0)
                return text;
            return text + ".0";
        }

        private static string Format(float value)
        {
            return Real(value, value.ToString("R", CultureInfo.InvariantCulture));
        }

        private static string Format(double value)
        {
            return Real(value, value.ToString("R", CultureInfo.InvariantCulture));
        }

        private void WriteProperty(object value, int id, string indent)
        {
            switch (value)
            {
                case string v:
                    writer.Write("\"" + v.Replace("\"", "&quot;") + "\"");
                    break;
                case bool v:
                    writer.Write(v ? "T" : "F");
                    break;
                case short v:
                    writer.Write(v.ToString(CultureInfo.InvariantCulture));
                    break;
                case int v:
                    writer.Write(v.ToString(CultureInfo.InvariantCulture));
                    break;
                case long v:
                    writer.Write(v.ToString(CultureInfo.InvariantCulture));
                    break;
                case float v:
                    writer.Write(Format(v));
                    break;
                case double v:
                    writer.Write(Format(v));
                    break;
                case byte[] v:
                    writer.Write("\"" + Convert.ToBase64String(v) + "\"");
                    break;
                case float[] v:
                    WriteArray(Array.ConvertAll(v, Format), indent);
                    break;
                case double[] v:
                    WriteArray(Array.ConvertAll(v, Format), indent);
                    break;
                case long[] v:
                    WriteArray(Array.ConvertAll(v, x => x.ToString(CultureInfo.InvariantCulture)), indent);
                    break;
                case int[] v:
                    WriteArray(Array.ConvertAll(v, x => x.ToString(CultureInfo.InvariantCulture)), indent);
                    break;
                case bool[] v:
                    WriteArray(Array.ConvertAll(v, x => x ? "1" : "0"), indent);
                    break;
                case null:
                    throw new FbxException(nodePath, id, "Null property");
                default:
                    throw new FbxException(nodePath, id, $"Unsupported property type {value.GetType()}");
            }
        }

        private void WriteArray(string[] values, string indent)
        {
            writer.Write("*" + values.Length.ToString(CultureInfo.InvariantCulture) + " {");
            writer.WriteLine();
            writer.Write(indent);
            writer.Write("\ta: ");
            writer.WriteLine(string.Join(",", values));
            writer.Write(indent);
            writer.Write("}");
        }
    }
}
