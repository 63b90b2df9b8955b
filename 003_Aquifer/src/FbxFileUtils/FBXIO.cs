using System;
using System.IO;

namespace FbxFileUtils
{
    /// <summary>
    /// A utility class for easy reading and writing of Fbx files. 
    /// </summary>
    public static class FbxIO
    {
        /// <summary>
        /// These fixed FileId bytes go into every header that lacks one, and every rebuilt document
        /// shares this one array.
        /// </summary>
        private static readonly byte[] genericFileIdBytes = new byte[] { 0x28, 0xB3, 0x2A, 0xEB, 0xB6, 0x24, 0xCC, 0xC2, 0xBF, 0xC8, 0xB0, 0x2A, 0xA9, 0x2B, 0xFC, 0xF1 };

        /// <summary>
        /// Placeholder timestamp for rebuilt headers. The same node instance is inserted into every
        /// rebuilt document, so a change made through one document shows in all of them.
        /// </summary>
        private static readonly FbxNode genericCreationTimeStamp = new FbxNode()
        {
            Name = "CreationTimeStamp",
            Nodes =
                        {
                            new FbxNode("Version", 1000, false),
                            new FbxNode("Year", 1970, false),
                            new FbxNode("Month", 1, false),
                            new FbxNode("Day", 1, false),
                            new FbxNode("Hour", 10, false),
                            new FbxNode("Minute", 0, false),
                            new FbxNode("Second", 0, false),
                            new FbxNode("Millisecond", 0, false)
                        }
        };

        /// <summary>
        /// Its text matches the fields of genericCreationTimeStamp, so change both together.
        /// </summary>
        private static readonly FbxNode genericCreationTime = new FbxNode()
        {
            Name = "CreationTime",
            Properties = { "1970-01-01 10:00:00:000" }
        };

        private static readonly FbxNode genericFileId = new FbxNode("FileId", genericFileIdBytes);

        /// <summary>
        /// Read an Fbx File Formatted Document (Either ASCII or Binary) using path,
        /// and write it back in the other format.
        /// </summary>
        /// <param name="readPath">Path to the Fbx File or Document to convert</param>
        /// <param name="writePath">Path to write to</param>
        public static void ConvertFbx(string readPath, string writePath = "")
        {
            if (readPath == null)
                throw new ArgumentNullException("readPath");

            bool binary;

            // The header is read here only to choose the output format. ReadFbx then opens the
            // file again from the start.
            using (var readStream = new FileStream(readPath, FileMode.Open))
            {
                //read the header. if this returns true, then we have a Binary FBX Document
                binary = FbxBinary.ReadHeader(readStream);
                readStream.Close();
            }

            //Read document
            FbxDocument fbx = ReadFbx(readPath);

            //Update document
            UpdateFbx(fbx);

            // The output is always in the opposite format to the input.
            if (binary)
            {
                // With no writePath, the last four characters of readPath are dropped, which fits
                // an extension such as ".fbx". For example, model.fbx becomes model-ascii.fbx.
                string writePathBinary = writePath == "" ? readPath.Substring(0, readPath.Length - 4) + "-ascii.fbx" : writePath;
                //write as ascii
                WriteAscii(fbx, writePathBinary);
            }
            else
            {
                // For example, model.fbx becomes model-bin.fbx.
                string writePathAscii = writePath == "" ? readPath.Substring(0, readPath.Length - 4) + "-bin.fbx" : writePath;
                //write as binary
                WriteBinary(fbx, writePathAscii);
            }
        }

        /// <summary>
        /// Update Fbx FeaderExtension values that get converted when 
        /// exported through MB. Only update if not all nodes exist in header,
        /// as it is safe to assume it is an MB fbx, and these values are only
        /// required in a complete fbx header.
        /// </summary>
        /// <param name="fbx">Fbx document to update</param>
        private static FbxDocument UpdateFbx(FbxDocument fbx)
        {
            // These lookups run before any change, so the removals below act on the nodes present
            // on entry. Each lookup returns null when the node is absent.
            FbxNode fbxHeaderExtension = fbx["FBXHeaderExtension"];
            FbxNode creationTime = fbx["CreationTime"];
            FbxNode creator = fbx["Creator"];
            // sceneInfo may be null. It is then added to the new header as a null child, which the
            // name and id indexers skip.
            FbxNode sceneInfo = fbx.GetRelative("FBXHeaderExtension/SceneInfo");

            //if the document doesn't contain a fileId node,
            //it is an incomplete FBX Header
            if (fbx["FileId"] == null)
            {
                // A missing FileId marks the header as incomplete, so the whole FBXHeaderExtension
                // is replaced. A document that already has FileId is returned unchanged.
                fbx.Nodes.Remove(fbxHeaderExtension);

                // Create a new generic FBXHeaderExtension node with values known to work well
                FbxNode newFbxHeaderExtension = new FbxNode()
                {
                    Name = "FBXHeaderExtension",
                    Nodes =
                    {
                        new FbxNode("FBXHeaderVersion", 1003, false),
                        new FbxNode("FBXVersion", 7500, false),
                        new FbxNode("EncryptionType", 0, false),
                        FbxIO.genericCreationTimeStamp,
                        new FbxNode("Creator", "Nornevel Motion", false),
                        sceneInfo
                   }
                };

                // Order matters here. Creator, CreationTime and FileId are each inserted at index
                // 1, so the top-level order ends as FBXHeaderExtension, FileId, CreationTime,
                // Creator, then the remaining nodes.
                fbx.Nodes.Insert(0, newFbxHeaderExtension);

                //remove/add Fbx creator
                if (creator != null)
                {
                    // The old node is removed first so that it is not kept alongside the generic
                    // one.
                    fbx.Nodes.Remove(creator);
                }
                fbx.Nodes.Insert(1, new FbxNode("Creator", "Nornevel Motion", false));


                //remove/add CreationTime node
                if (creationTime != null)
                {
                    fbx.Nodes.Remove(creationTime);
                }
                fbx.Nodes.Insert(1, FbxIO.genericCreationTime);

                // Add generic fileId node
                fbx.Nodes.Insert(1, FbxIO.genericFileId);
            }

            // This is the same instance that was passed in, modified in place.
            return fbx;
        }

        /// <summary>
        /// Write an FBX file from an FbxDocument to a specified path.<br/>
        /// The file can be written to ascii or binary depending on the specified format.
        /// </summary>
        /// <param name="document">The document to write</param>
        /// <param name="path">The full file path to write to</param>
        /// <param name="binary">whether or not to write as binary FBX</param>
        public static void WriteFbx(FbxDocument document, string path, bool binary)
        {
            //Update doc
            FbxDocument fbx = UpdateFbx(document);

            // UpdateFbx changes the caller's document in place, so the caller's object gains the
            // generic header too.
            if (binary)
            {
                WriteBinary(fbx, path);
                return;
            }

            WriteAscii(fbx, path);
        }

        /// <summary>
        /// Attempts to read an Fbx File Formatted Document
        /// </summary>
        /// <returns>Returns the Parsed Document</returns>
        /// <param name="path">Path to the Fbx File or Document</param>
        public static FbxDocument ReadFbx(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            bool binary;

            // The file is opened twice: once to inspect the header, and again by the chosen reader
            // from the start.
            using (var readStream = new FileStream(path, FileMode.Open))
            {
                //read the header. if this returns true, then we have a Binary FBX Document
                binary = FbxBinary.ReadHeader(readStream);
                readStream.Close();
            }

            if (!binary)
                return ReadAscii(path);

            return ReadBinary(path);
        }

        /// <summary>
        /// Attempts to read an Fbx File Binary Formatted Document
        /// </summary>
        /// <returns>Returns the Parsed Document</returns>
        /// <param name="path">Path to the Fbx File or Document</param>
        public static FbxDocument ReadBinary(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            using (FileStream readStream = new FileStream(path, FileMode.Open))
            {
                // The reader must finish within this block, because the stream is disposed as soon
                // as Read returns.
                FbxBinaryReader reader = new FbxBinaryReader(readStream, ErrorLevel.Checked);
                return reader.Read();
            }
        }

        /// <summary>
        /// Attempts to read an Fbx File ASCII Formatted Document
        /// </summary>
        /// <returns>Returns the Parsed Document</returns>
        /// <param name="path">Path to the Fbx File or Document</param>
        public static FbxDocument ReadAscii(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            using (FileStream readStream = new FileStream(path, FileMode.Open))
            {
                FbxAsciiReader reader = new FbxAsciiReader(readStream, ErrorLevel.Checked);
                return reader.Read();
            }
        }

        /// <summary>
        /// Attempts to write an Fbx Document out to a binary format and save it to a document.
        /// </summary>
        /// <param name="document">the fbx document to write to file</param>
        /// <param name="path">the path to write to</param>
        public static void WriteBinary(FbxDocument document, string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            // FileMode.Create creates the target file, or truncates it if it already exists.
            using (FileStream writeStream = new FileStream(path, FileMode.Create))
            {
                FbxBinaryWriter writer = new FbxBinaryWriter(writeStream);
                writer.Write(document);
            }
        }

        /// <summary>
        /// Attempts to write an FBX Document out to an ascii format and save it to a document.
        /// </summary>
        /// <param name="document">the fbx document to write to file</param>
        /// <param name="path">the path to write to</param>
        public static void WriteAscii(FbxDocument document, string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            using (FileStream writeStream = new FileStream(path, FileMode.Create))
            {
                FbxAsciiWriter writer = new FbxAsciiWriter(writeStream);
                writer.Write(document);
            }
        }
    }
}
