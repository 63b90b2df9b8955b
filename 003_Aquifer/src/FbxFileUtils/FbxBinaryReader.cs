/*
 * Parses binary Fbx from a seekable stream into an FbxDocument. Read checks the header with
 * ReadHeader and headerTail, reads the version, then calls ReadNode for each top-level record;
 * ReadNode reads properties through ReadProperty and ReadArray and recurses for children. Offsets
 * count from the stream position where Read began, kept in start, and every read is bounded by
 * length, so truncated data becomes an FbxException with an offset. The version, fixed early in
 * Read, decides between 32- and 64-bit record fields for the rest of the parse, and nodePath names
 * the current node in errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FbxFileUtils
{
    /// <summary>
    /// Reads a binary Fbx document from a stream, starting at the stream's current position.
    /// A node with a nested list gets the null record that closes the list as a trailing null
    /// entry in its Nodes, which is why callers skip null children. Names stored as
    /// "Name\0\x01Class" are read as "Class::Name".
    /// Permissive reads what it can; Checked also fails on records whose stated lengths don't match
    /// their content; Strict also fails on an unknown version, a bad header tail or footer, a
    /// missing null record and trailing bytes.
    /// </summary>
    public class FbxBinaryReader : FbxBinary
    {
        /// <summary>
        /// Created with leaveOpen true, so the caller's stream stays open.
        /// </summary>
        private readonly BinaryReader stream;
        private readonly ErrorLevel errorLevel;
        /// <summary>
        /// Stream position when Read began; node end offsets in the file count from here.
        /// </summary>
        private long start;
        /// <summary>
        /// Bytes from start to the end of the stream; ReadBytes refuses to read past them.
        /// </summary>
        private long length;
        private FbxVersion version;
        /// <summary>
        /// Names of the nodes being read, innermost on top, used only for error messages.
        /// </summary>
        private readonly Stack<string> nodePath = new Stack<string>();

        /// <summary>
        /// Creates a new reader
        /// </summary>
        /// <param name="stream">The stream to read from. One that can't seek is copied to memory first.</param>
        /// <param name="errorLevel">How strictly the input is checked</param>
        public FbxBinaryReader(Stream stream, ErrorLevel errorLevel = ErrorLevel.Checked)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // Read needs Position and Length, and the laxer modes seek past bad regions. The rest
            // of a non-seekable stream is therefore copied into memory, and reading restarts at
            // its beginning.
            if (!stream.CanSeek)
            {
                var memory = new MemoryStream();
                stream.CopyTo(memory);
                memory.Position = 0;
                stream = memory;
            }
            this.stream = new BinaryReader(stream, Encoding.UTF8, true);
            this.errorLevel = errorLevel;
        }

        /// <summary>
        /// Offset relative to start, the frame of node end offsets and of error positions.
        /// </summary>
        private long Position => stream.BaseStream.Position - start;

        /// <summary>
        /// Reads the whole document
        /// </summary>
        /// <returns>The parsed document</returns>
        public FbxDocument Read()
        {
            start = stream.BaseStream.Position;
            length = stream.BaseStream.Length - start;
            try
            {
                if (!ReadHeader(stream.BaseStream))
                    throw new FbxException(0, "Invalid header: not a binary Fbx file");

                // Strict checks only the first two bytes of the tail; the laxer levels read it and
                // ignore it.
                var tail = ReadBytes(headerTail.Length);
                if (errorLevel >= ErrorLevel.Strict && (tail[0] != headerTail[0] || tail[1] != headerTail[1]))
                    throw new FbxException(Position - tail.Length, "Invalid header tail");

                // Read before any node, because ReadLength depends on it. A value outside the enum
                // is kept as it is unless Strict.
                version = (FbxVersion)stream.ReadUInt32();
                if (errorLevel >= ErrorLevel.Strict && !Enum.IsDefined(typeof(FbxVersion), version))
                    throw new FbxException(Position - 4, $"Unknown version {(int)version}");

                var document = new FbxDocument { Version = version };
                bool closed = false;
                // Reads top-level records until a null record or the end of the data. In the laxer
                // modes, a file that simply ends after its last node is accepted.
                while (Position < length)
                {
                    var node = ReadNode();
                    if (node == null)
                    {
                        closed = true;
                        break;
                    }
                    document.Nodes.Add(node);
                }

                // The footer is checked only in Strict, and only after the closing null record has
                // been found.
                if (errorLevel >= ErrorLevel.Strict)
                {
                    if (!closed)
                        throw new FbxException(Position, "Missing null record after the top level nodes");
                    CheckFooter();
                }
                return document;
            }
            catch (EndOfStreamException)
            {
                // Every short read, from ReadBytes or from BinaryReader itself, becomes one
                // FbxException at the offset where reading stopped.
                throw new FbxException(Position, "Unexpected end of stream");
            }
        }

        /// <summary>
        /// Bounds a count by the bytes left, so a corrupt length fails here before anything is
        /// allocated or read.
        /// </summary>
        private byte[] ReadBytes(long count)
        {
            if (count < 0 || count > length - Position)
                throw new EndOfStreamException();
            return stream.ReadBytes((int)count);
        }

        /// <summary>
        /// Record header fields are 64-bit in the versions IsLongFormat picks and unsigned 32-bit
        /// otherwise; both are returned as long.
        /// </summary>
        private long ReadLength()
        {
            return IsLongFormat(version) ? stream.ReadInt64() : stream.ReadUInt32();
        }

        private string NodeName => nodePath.Count > 0 ? nodePath.Peek() : "";

        /// <summary>
        /// Reads one node record, or returns null for a null record.
        /// </summary>
        private FbxNode ReadNode()
        {
            // Record layout: end offset, property count, property list byte length, a one-byte
            // name length, the name, the properties, then the child records.
            long nodeStart = Position;
            long endOffset = ReadLength();
            long numProperties = ReadLength();
            long propertyListLen = ReadLength();
            int nameLen = stream.ReadByte();

            // An end offset of 0 marks a null record, which closes a list of records. Checked also
            // requires its other fields to be zero.
            if (endOffset == 0)
            {
                if (errorLevel >= ErrorLevel.Checked && (numProperties != 0 || propertyListLen != 0 || nameLen != 0))
                    throw new FbxException(nodeStart, "Invalid null record");
                return null;
            }

            // The end must lie after the record's start and within the data at every error level,
            // so parsing can never move backwards.
            if (endOffset <= nodeStart || endOffset > length)
                throw new FbxException(nodeStart, $"Node end offset {endOffset} out of range");
            // The stated property list must fit between here and the node's end.
            if (numProperties < 0 || propertyListLen < 0 || propertyListLen > endOffset - Position)
                throw new FbxException(nodeStart, "Node property list out of range");

            // The name length is one byte, so a name holds at most 255 ASCII characters.
            var node = new FbxNode { Name = Encoding.ASCII.GetString(ReadBytes(nameLen)) };
            // Pushed once the name is known and popped only on a normal return, so property and
            // array errors name this node.
            nodePath.Push(node.Name);

            long propertiesStart = Position;
            for (long i = 0; i < numProperties; i++)
                node.Properties.Add(ReadProperty());

            // The bytes the properties actually took must match the stated list length. Permissive
            // instead seeks to the stated end and carries on.
            if (Position - propertiesStart != propertyListLen)
            {
                if (errorLevel >= ErrorLevel.Checked)
                    throw new FbxException(Position, $"Property list of {node.Name} takes {Position - propertiesStart} bytes, not {propertyListLen}");
                stream.BaseStream.Position = start + propertiesStart + propertyListLen;
            }

            // Bytes left before the end offset hold child records; the null record that closes
            // them is added to Nodes as well.
            if (Position < endOffset)
            {
                bool closed = false;
                while (Position < endOffset)
                {
                    var child = ReadNode();
                    node.Nodes.Add(child);
                    if (child == null)
                    {
                        closed = true;
                        break;
                    }
                }
                if (!closed && errorLevel >= ErrorLevel.Strict)
                    throw new FbxException(Position, $"Missing null record at the end of {node.Name}");
            }

            // Checked and Strict require the records to fill the node exactly. Permissive jumps to
            // the stated end, skipping whatever is left.
            if (Position != endOffset)
            {
                if (errorLevel >= ErrorLevel.Checked)
                    throw new FbxException(Position, $"Node {node.Name} ends at {Position}, not at its end offset {endOffset}");
                stream.BaseStream.Position = start + endOffset;
            }

            nodePath.Pop();
            return node;
        }

        /// <summary>
        /// Reads one type byte, then the value. Scalars are read in place, and S and R carry a
        /// 32-bit length even in 64-bit files.
        /// </summary>
        private object ReadProperty()
        {
            long position = Position;
            char code = (char)stream.ReadByte();
            switch (code)
            {
                case 'Y':
                    return stream.ReadInt16();
                case 'C':
                    // Any nonzero byte is true.
                    return stream.ReadByte() != 0;
                case 'I':
                    return stream.ReadInt32();
                case 'F':
                    return stream.ReadSingle();
                case 'D':
                    return stream.ReadDouble();
                case 'L':
                    return stream.ReadInt64();
                case 'f':
                    return ReadArray<float>(sizeof(float));
                case 'd':
                    return ReadArray<double>(sizeof(double));
                case 'l':
                    return ReadArray<long>(sizeof(long));
                case 'i':
                    return ReadArray<int>(sizeof(int));
                case 'b':
                    // Bool arrays are read as bytes, and any nonzero byte becomes true.
                    return Array.ConvertAll(ReadArray<byte>(1), b => b != 0);
                case 'S':
                    // The bytes are decoded as UTF-8 before FromBinaryName is applied.
                    return FromBinaryName(Encoding.UTF8.GetString(ReadBytes(stream.ReadUInt32())));
                case 'R':
                    // Raw data is returned as a byte[] without decoding.
                    return ReadBytes(stream.ReadUInt32());
                default:
                    throw new FbxException(position, $"Invalid property type '{code}' in {NodeName}");
            }
        }

        /// <summary>
        /// The array header holds the element count, the encoding (0 raw, 1 zlib) and the stored
        /// byte length, each 32 bits in every version. The decoded bytes are copied into T[]
        /// unchanged.
        /// </summary>
        private T[] ReadArray<T>(int elementSize) where T : struct
        {
            long position = Position;
            long arrayLength = stream.ReadUInt32();
            uint encoding = stream.ReadUInt32();
            long compressedLength = stream.ReadUInt32();
            // The count is at most 2^32 - 1 and an element at most 8 bytes, so this long product
            // can't overflow.
            long byteLength = arrayLength * elementSize;
            byte[] data;

            if (encoding == 0)
            {
                // Checked and Strict require the stored size to equal count times element size.
                // Permissive reads all stored bytes and keeps the first byteLength, so 3 ints
                // stored in 14 bytes read 14 and keep 12; it fails only when too few are stored.
                if (compressedLength != byteLength && errorLevel >= ErrorLevel.Checked)
                    throw new FbxException(position, $"Array of {arrayLength} in {NodeName} takes {compressedLength} bytes, not {byteLength}");
                data = ReadBytes(compressedLength);
                if (data.Length < byteLength)
                    throw new FbxException(position, $"Array of {arrayLength} in {NodeName} is too short");
            }
            else if (encoding == 1)
            {
                // zlib expands by at most about 1032 times, so a larger claim is corrupt data.
                if (byteLength > compressedLength * 1100 + 1024 || byteLength > int.MaxValue)
                    throw new FbxException(position, $"Compressed array of {arrayLength} in {NodeName} is too long");
                // Example of the guard above: 10 compressed bytes allow at most 10*1100 + 1024 =
                // 12024 decoded bytes, and the int limit keeps the buffer within one byte[].
                var compressed = ReadBytes(compressedLength);
                data = new byte[byteLength];
                int read = 0;
                try
                {
                    using (var zlib = new ZLibStream(new MemoryStream(compressed), CompressionMode.Decompress))
                    {
                        int n;
                        // Read may return fewer bytes than asked, so the loop continues until the
                        // buffer is full or the zlib data ends.
                        while (read < data.Length && (n = zlib.Read(data, read, data.Length - read)) > 0)
                            read += n;
                        // Strict also requires the zlib data to end exactly at count elements.
                        if (errorLevel >= ErrorLevel.Strict && zlib.ReadByte() >= 0)
                            throw new FbxException(position, $"Compressed array in {NodeName} holds more than {arrayLength} elements");
                    }
                }
                catch (InvalidDataException e)
                {
                    throw new FbxException(position, $"Invalid compressed array in {NodeName}: {e.Message}");
                }
                // Too little decompressed data fails at every error level.
                if (read < data.Length)
                    throw new FbxException(position, $"Compressed array in {NodeName} holds fewer than {arrayLength} elements");
            }
            else
            {
                throw new FbxException(position, $"Invalid array encoding {encoding} in {NodeName}");
            }

            // BlockCopy copies raw bytes, so element values are read in the machine's byte order.
            var array = new T[arrayLength];
            Buffer.BlockCopy(data, 0, array, 0, (int)byteLength);
            return array;
        }

        /// <summary>
        /// The footer: a 16-byte id, zeros up to a 16-byte boundary, the version, 120 zeros and a
        /// fixed 16-byte magic, closing the file.
        /// </summary>
        private void CheckFooter()
        {
            // Everything after the closing null record is read as the footer, so trailing data
            // makes it longer and fails the zero or magic checks.
            long footerStart = Position;
            var footer = ReadBytes(length - footerStart);
            int minimum = footerId.Length + 4 + 1 + 4 + footerZeroes + footerMagic.Length;
            // Anything shorter can't hold the id, the version, the zero block and the magic, and
            // the offsets below would fall outside the array.
            if (footer.Length < minimum)
                throw new FbxException(footerStart, "Footer too short");

            // The magic is located from the end, so padding of any length between the id and the
            // version is accepted as long as it is zero.
            int magicStart = footer.Length - footerMagic.Length;
            for (int i = 0; i < footerMagic.Length; i++)
            {
                if (footer[magicStart + i] != footerMagic[i])
                    throw new FbxException(footerStart + magicStart, "Invalid footer magic");
            }

            // The version sits just before the zero block that precedes the magic.
            int versionStart = magicStart - footerZeroes - 4;
            // Every byte after the id and before the magic must be zero, except the four version
            // bytes; the id itself isn't checked.
            for (int i = footerId.Length; i < footer.Length - footerMagic.Length; i++)
            {
                if (i >= versionStart && i < versionStart + 4)
                    continue;
                if (footer[i] != 0)
                    throw new FbxException(footerStart + i, "Invalid footer: zero bytes expected");
            }

            // The footer version must equal the header's, compared as a 32-bit number.
            if (BitConverter.ToUInt32(footer, versionStart) != (uint)version)
                throw new FbxException(footerStart + versionStart, "Footer version doesn't match the header");
        }
    }
}
