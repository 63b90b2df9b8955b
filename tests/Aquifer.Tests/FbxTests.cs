/*
 * Exercises FBX reading and writing in FbxFileUtils, together with the export that writes a face
 * TXT's curves into a model's take. Round-trip tests write a document built with N and C, read it
 * back, and compare it node by node through SameNodes. Malformed-file tests patch bytes or text
 * and expect FbxException. Export tests write FaceTxt and a FaceModel document to a fresh folder,
 * read the TXT on its own thread, wait for NodeData.AnimationLoaded, export, wait for
 * ExportFbx.ExportComplete, and then follow the output's connections from the take's stack down to
 * one curve with TakeCurve. The last two tests drive the export scene and the model loader through
 * their UI objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FbxFileUtils;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Aquifer.Tests
{
    // FBX export and the FBX reading and writing it rests on (FbxFileUtils).
    public class FbxTests
    {
        /// <summary>
        /// Both binary versions are covered, since 7500 files use 64-bit offsets in node records
        /// and 7400 files use 32-bit ones.
        /// </summary>
        [Theory]
        [InlineData(FbxVersion.v7400)]
        [InlineData(FbxVersion.v7500)]
        public void WriteBinaryThenReadBinaryGivesTheSameNodesAndValues(FbxVersion version)
        {
            StandInEngine.Reset();
            string path = Path.Combine(Application.temporaryCachePath, "roundtrip.fbx");
            FbxDocument doc = Sample(version);

            FbxIO.WriteBinary(doc, path);
            FbxDocument back = FbxIO.ReadBinary(path);

            Assert.Equal(version, back.Version);
            // The binary format keeps each property's exact type, so a value must match in type
            // and value, and arrays element by element.
            SameNodes(doc.Nodes, back.Nodes, "", (w, r) => w.GetType() == r.GetType()
                && (w is Array a ? a.Cast<object>().SequenceEqual(((Array)r).Cast<object>()) : w.Equals(r)));
        }

        [Fact]
        public void WriteAsciiThenReadAsciiGivesTheSameNodesAndValues()
        {
            StandInEngine.Reset();
            string path = Path.Combine(Application.temporaryCachePath, "roundtrip-ascii.fbx");
            FbxDocument doc = Sample(FbxVersion.v7400);

            FbxIO.WriteAscii(doc, path);
            // Reads with the ASCII reader, whose value types differ from what was written, hence
            // the mapping below.
            FbxDocument back = FbxIO.ReadAscii(path);

            // ASCII keeps integers as long, reals as double and bytes as base64 text.
            Assert.Equal(FbxVersion.v7400, back.Version);
            // Each written type is mapped to what ASCII reading returns: floats and float arrays
            // must round back from double to the same float, and any other array, bools included,
            // compares as doubles element by element.
            SameNodes(doc.Nodes, back.Nodes, "", (w, r) => w switch
            {
                short or int or long => r is long l && l == Convert.ToInt64(w),
                float f => r is double d && (float)d == f,
                byte[] b => r is string s && s == Convert.ToBase64String(b),
                float[] fa => r is double[] da && da.Select(x => (float)x).SequenceEqual(fa),
                Array a => r is Array ra && a.Cast<object>().Select(Convert.ToDouble).SequenceEqual(ra.Cast<object>().Select(Convert.ToDouble)),
                _ => w.Equals(r)
            });
        }

        [Fact]
        public void MalformedBinaryFilesRaiseFbxException()
        {
            StandInEngine.Reset();
            string path = Path.Combine(Application.temporaryCachePath, "bad.fbx");
            // Every malformed case starts from a valid file written here.
            FbxIO.WriteBinary(Sample(FbxVersion.v7400), path);
            byte[] good = File.ReadAllBytes(path);
            // Lands just past the 10-byte name Compressed and the 13 header bytes of its first
            // array, at the start of that array's stored data.
            int compressed = IndexOf(good, "Compressed") + 10 + 13; // type code, length, encoding, size
            // Each case breaks one thing: half the file; the type code right after the 16-byte
            // name FBXHeaderVersion, set to Q; byte 27, where the first node record's end offset
            // starts after the 27-byte header; byte 35, that record's property list length; 40
            // bytes of compressed data XOR-ed from its third byte on; and an ASCII file handed to
            // the binary reader.
            var bad = new Dictionary<string, byte[]>
            {
                ["truncated"] = good.Take(good.Length / 2).ToArray(),
                ["unknown property type"] = Patch(good, IndexOf(good, "FBXHeaderVersion") + 16, (byte)'Q'),
                ["wrong end offset"] = Patch(good, 27, (byte)(good[27] + 1)),
                ["wrong property list length"] = Patch(good, 35, (byte)(good[35] + 1)),
                ["corrupt compressed array"] = Enumerable.Range(2, 40).Aggregate(good, (b, i) => Patch(b, compressed + i, (byte)(b[compressed + i] ^ 0x5A))),
                ["ascii text"] = Encoding.ASCII.GetBytes("; FBX 7.4.0 project file\nA: 1\n"),
            };
            // Any exception other than FbxException escapes Throws and fails the test on its own.
            foreach (var kv in bad)
            {
                File.WriteAllBytes(path, kv.Value);
                // The case name is the failure message.
                Assert.True(Throws(() => FbxIO.ReadBinary(path)), kv.Key);
            }
        }

        [Fact]
        public void MalformedAsciiFilesRaiseFbxException()
        {
            StandInEngine.Reset();
            string path = Path.Combine(Application.temporaryCachePath, "bad-ascii.fbx");
            // Each body breaks one rule of the text grammar: quotes, array counts, braces, bare
            // words, colons, or element types.
            var bad = new Dictionary<string, string>
            {
                ["unterminated string"] = "A: \"abc\n",
                ["array count differs"] = "A: *3 {\n a: 1,2\n}\n",
                ["unclosed brace"] = "A: 1 {\n B: 2\n",
                ["unknown bare word"] = "A: 1, zork\n",
                ["stray close"] = "A: 1\n}\n",
                ["missing colon"] = "A 1\n",
                ["text in an array"] = "A: *2 {\n a: 1,\"x\"\n}\n",
            };
            foreach (var kv in bad)
            {
                // A valid header line is put in front, so each error lies in the body.
                File.WriteAllText(path, "; FBX 7.4.0 project file\n" + kv.Value);
                Assert.True(Throws(() => FbxIO.ReadAscii(path)), kv.Key);
            }
        }

        [Fact]
        public void ExportFbxFileWritesTheFaceTxtAsBlendshapeCurvesInTake001()
        {
            // Prefix mouth, output name result, and text output rather than binary.
            FbxDocument doc = Export(FaceModel(false), "mouth", "result", false);
            // The blend shape channel is found under its new name, with mouth in place of the
            // model's bs.
            FbxNode curve = TakeCurve(doc, "Take 001", "SubDeformer::mouth.jawOpen", "DeformPercent", "d|DeformPercent");
            // TXT times of 0, 0.5 and 1 s, expressed in FBX ticks at 46186158000 per second.
            Assert.Equal(new[] { 0L, 23093079000L, 46186158000L }, curve["KeyTime"].Value);
            // Weights of 0, 0.5 and 1 become percentages.
            Assert.Equal(new[] { 0.0, 50.0, 100.0 }, curve["KeyValueFloat"].Value);
            Assert.Equal("Take 001", doc.GetRelative("Takes/Current").Value);
        }

        [Fact]
        public void ExportFbxFileUpdatesTheHeadsOwnRotationCurvesAndDropsUnusedOnes()
        {
            // The animated model, with no prefix and binary output.
            FbxDocument doc = Export(FaceModel(true), "", "result", true);
            FbxNode x = TakeCurve(doc, "Take 001", "Model::Head", "Lcl Rotation", "d|X");
            // A curve's Value is its id: 31 is the head's existing X curve, reused rather than
            // replaced.
            Assert.Equal(31L, x.Value);
            // The X components 0.5 and 0.25 of the two head rows, stored as 50 and 25.
            Assert.Equal(new[] { 50f, 25f }, x["KeyValueFloat"].Value);
            // The model's translation curve is not in the TXT: it goes, and so do its connections.
            var ids = doc["Objects"].Nodes.Where(n => n != null).Select(n => n.Value).Append(0L).ToList();
            // No connection's child id points at an object that was removed.
            Assert.All(doc["Connections"].Nodes.Where(c => c != null), c => Assert.Contains(c.Properties[1], ids));
        }

        // The face TXT read and the model exported in a fresh folder; the file written (named after the model's file when
        // the name is empty).
        static FbxDocument Export(FbxDocument model, string prefix, string name, bool binary)
        {
            StandInEngine.Reset();
            // Fresh empties the folder, so files from earlier runs cannot be read back by mistake.
            string dir = Fresh(Path.Combine(Application.temporaryCachePath, "fbxexport"));
            Directory.CreateDirectory(dir + "/out");
            File.WriteAllText(dir + "/face.txt", FaceTxt);
            FbxIO.WriteBinary(model, dir + "/face.fbx");
            // The TXT is read on its own thread, and SpinUntil waits up to 10 s for the flag.
            NodeData.ReadAnimCurves(dir + "/face.txt");
            Assert.True(SpinUntil(() => NodeData.AnimationLoaded));

            // Starts the export, which reports its end through ExportComplete.
            ExportFbx.ExportFbxFile("Take 001", prefix, dir + "/face.fbx", dir + "/out", name, "Head", "Neck", "Twist", binary);

            Assert.True(SpinUntil(() => ExportFbx.ExportComplete));
            // ReadFbx is used here for both the binary and the text output.
            return FbxIO.ReadFbx(dir + "/out/" + (name == "" ? "face" : name) + ".fbx");
        }

        // No output name, a prefix, a skin beside the blend shapes, and a channel whose curve node has no curve.
        [Fact]
        public void ExportFbxFileWithoutANameBindsANewCurveToAnEmptyChannelAndRenamesOnlyBlendShapes()
        {
            FbxDocument model = FaceModel(true);
            // Extra objects: a DeformPercent curve node with no curve under it, a Skin deformer,
            // and a Cluster sub-deformer.
            model["Objects"].Nodes.AddRange(new[] {
                N("AnimationCurveNode", 50L, "AnimCurveNode::DeformPercent", ""),
                N("Deformer", 60L, "Deformer::Skin", "Skin"), N("Deformer", 61L, "SubDeformer::Cluster Head", "Cluster") });
            // Node 50 drives channel 13's DeformPercent and sits in layer 20; the skin hangs off
            // geometry 10, the cluster off the skin, and Head 15 off the cluster.
            model["Connections"].Nodes.AddRange(new[] { C("OP", 50, 13, "DeformPercent"), C("OO", 50, 20), C("OO", 60, 10), C("OO", 61, 60), C("OO", 15, 61) });

            // An empty name, so the output file is named face.fbx after the model's file.
            FbxDocument doc = Export(model, "mouth", "", false);
            FbxNode curve = TakeCurve(doc, "Take 001", "SubDeformer::mouth.jawOpen", "DeformPercent", "d|DeformPercent");
            // The channel's curve is now reached through node 50, which held no curve before.
            Assert.Equal(new[] { 0.0, 50.0, 100.0 }, curve["KeyValueFloat"].Value);
            var names = doc["Objects"].Nodes.Where(n => n != null && n.Name == "Deformer").ToDictionary(n => (long)n.Value, n => n.Properties[1]);
            // The skin and cluster names are left as they were, while only the blend shape channel
            // took the prefix.
            Assert.Equal(("Deformer::Skin", "SubDeformer::Cluster Head"), (names[60], names[61]));
        }

        [Fact]
        public void TheFbxTestSceneExportsTheTxtAndModelDroppedInItsInbox()
        {
            StandInEngine.Reset();
            string root = Application.persistentDataPath;
            // input and Inbox start empty, and the output folder lies under dataPath.
            Fresh(root + "/input");
            Fresh(root + "/Inbox");
            string output = Fresh(Application.dataPath + "/Exports");
            // The TXT and the model are dropped into the Inbox for the scene to pick up.
            File.WriteAllText(root + "/Inbox/face.txt", FaceTxt);
            FbxIO.WriteBinary(FaceModel(false), root + "/Inbox/face.fbx");
            // The scene's helpers are added first, then the manager's UI fields are assigned by
            // hand.
            Scenes.Add<FileUtils>("FileUtils");
            Scenes.Add<ObjExporter>("Exporter");
            var scene = Scenes.Add<testSceneMgr>("TestSceneMgr");
            scene.waitingLoadingText = Scenes.Ui("Waiting");
            scene.prefixInput = Scenes.Add<InputField>("Prefix");
            scene.ModelSelect = Scenes.Add<Dropdown>("Models");
            scene.AnimSelect = Scenes.Add<Dropdown>("Anims");
            scene.ExportButton = Scenes.Add<Button>("Export");
            scene.ReadFileButton = Scenes.Add<Button>("Read");
            scene.UpdateFileList = Scenes.Add<Button>("Refresh");
            scene.OutputName = Scenes.Add<InputField>("OutputName");
            scene.OutputPath = Scenes.Add<InputField>("OutputPath");
            scene.TakeNameInput = Scenes.Add<InputField>("Take");
            var errors = new List<string>();
            // Both errors and exceptions are collected, so a failure inside a button handler shows
            // up in the assertion below.
            Application.LogCallback log = (m, s, t) => { if (t == LogType.Exception || t == LogType.Error) errors.Add(m); };
            Application.logMessageReceived += log;
            try
            {
                // One frame lets the manager start before its fields are filled in.
                StandInEngine.Frame();
                // A relative path, which ends up under dataPath as the read at the end shows.
                scene.OutputPath.text = "Exports";
                scene.OutputName.text = "result";
                scene.ReadFileButton.onClick.Invoke();
                // Up to 5000 frames for the TXT to load.
                Assert.True(StandInEngine.RunUntil(() => NodeData.AnimationLoaded, 5000));
                scene.ExportButton.onClick.Invoke();
                // The exporter clears the loaded curves once the file is written.
                Assert.True(StandInEngine.RunUntil(() => ExportFbx.ExportComplete && !NodeData.AnimationLoaded, 5000));
            }
            finally
            {
                Application.logMessageReceived -= log;
            }

            Assert.Empty(errors);
            FbxDocument doc = FbxIO.ReadFbx(output + "/result.fbx");
            // No prefix was entered, so the channel keeps the model's bs name.
            Assert.Equal(new[] { 0f, 50f, 100f }, TakeCurve(doc, "Take 001", "SubDeformer::bs.jawOpen", "DeformPercent", "d|DeformPercent")["KeyValueFloat"].Value);
            // Clears input so that later tests find it empty.
            Fresh(root + "/input");
        }

        // Shape rows: name,value,seconds; rotation rows: localRotation,joint,x,y,z,weight,seconds.
        const string FaceTxt = "jawOpen,0.0,0.0\njawOpen,0.5,0.5\njawOpen,1.0,1.0\n"
            + "localRotation,head,0.5,0.25,0,1,0.0\nlocalRotation,head,0.25,0.25,0,1,1.0\n";

        // A face mesh with one blend shape channel (jawOpen) and a head bone; animated, the head
        // already has rotation curves (30: X, Y, Z curves 31-33) and a translation curve (41).
        static FbxDocument FaceModel(bool animated)
        {
            // Ids: 10 face geometry, 11 face model, 12 blend shape deformer, 13 its jawOpen
            // channel, 14 the shape geometry, 15 the head, 16 its attribute.
            var doc = new FbxDocument(FbxVersion.v7400);
            doc.Nodes.Add(N("FBXHeaderExtension", N("FBXHeaderVersion", 1003), N("FBXVersion", 7400)));
            doc.Nodes.Add(N("Definitions", N("Version", 100), N("Count", 7),
                N("ObjectType", "Model", N("Count", 2)), N("ObjectType", "Geometry", N("Count", 2)),
                N("ObjectType", "Deformer", N("Count", 2)), N("ObjectType", "NodeAttribute", N("Count", 1))));
            var objects = N("Objects",
                N("Geometry", 10L, "Geometry::Face", "Mesh", N("Vertices", new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }), N("PolygonVertexIndex", new[] { 0, 1, -3 })),
                N("Model", 11L, "Model::Face", "Mesh", N("Version", 232)),
                N("Model", 15L, "Model::Head", "LimbNode", N("Version", 232)),
                N("NodeAttribute", 16L, "NodeAttribute::Head", "LimbNode", N("TypeFlags", "Skeleton")),
                N("Deformer", 12L, "Deformer::bs", "BlendShape", N("Version", 100)),
                N("Deformer", 13L, "SubDeformer::bs.jawOpen", "BlendShapeChannel", N("Version", 100), N("DeformPercent", 0.0)),
                N("Geometry", 14L, "Geometry::jawOpen", "Shape", N("Indexes", new[] { 2 }), N("Vertices", new double[] { 0, -0.5, 0 })));
            // The face model and the head sit on root 0, the geometry under the model, the
            // deformer under the geometry, the channel under the deformer, and the shape under the
            // channel.
            var connections = N("Connections", C("OO", 11, 0), C("OO", 10, 11), C("OO", 12, 10), C("OO", 13, 12), C("OO", 14, 13),
                C("OO", 15, 0), C("OO", 16, 15));
            if (animated)
            {
                // An old stack 21 with its layer 20, plus curve nodes 30 for rotation and 40 for
                // translation.
                objects.Nodes.AddRange(new[] {
                    N("AnimationStack", 21L, "AnimStack::Old", ""), N("AnimationLayer", 20L, "AnimLayer::BaseLayer", ""),
                    N("AnimationCurveNode", 30L, "AnimCurveNode::R", ""), N("AnimationCurveNode", 40L, "AnimCurveNode::T", "") });
                // Each curve holds one key with value 1 at time 0.
                foreach (long id in new[] { 31L, 32L, 33L, 41L })
                    objects.Nodes.Add(N("AnimationCurve", id, "AnimCurve::", "", N("KeyTime", new[] { 0L }), N("KeyValueFloat", new[] { 1f })));
                // Node 30 drives Lcl Rotation with curves 31 to 33 for X to Z, and node 40 drives
                // Lcl Translation with curve 41 only.
                connections.Nodes.AddRange(new[] {
                    C("OO", 20, 21), C("OP", 30, 15, "Lcl Rotation"), C("OO", 30, 20), C("OP", 31, 30, "d|X"), C("OP", 32, 30, "d|Y"),
                    C("OP", 33, 30, "d|Z"), C("OP", 40, 15, "Lcl Translation"), C("OO", 40, 20), C("OP", 41, 40, "d|X") });
            }
            doc.Nodes.Add(objects);
            doc.Nodes.Add(connections);
            return doc;
        }

        // Every kind of property the formats hold, nested nodes, an array long enough to be
        // compressed, and a node with neither properties nor children.
        static FbxDocument Sample(FbxVersion version)
        {
            var doc = new FbxDocument(version);
            // The version is stored as an int, matching the header the writer is given.
            doc.Nodes.Add(N("FBXHeaderExtension", N("FBXHeaderVersion", 1003), N("FBXVersion", (int)version)));
            doc.Nodes.Add(N("FileId", new byte[] { 0x28, 0xB3, 0, 255 }));
            // Scalars holds short, bool, int, float, double, long and strings, one with a quote
            // and one empty; Arrays holds each array kind, including an empty one; Compressed
            // holds 200 doubles and 100 ints.
            doc.Nodes.Add(N("Objects",
                N("Model", 15L, "Model::Head", "LimbNode", N("Version", 232), N("Shading", true)),
                N("Scalars", (short)-7, false, 42, -1.5f, Math.PI, long.MinValue, "quote\"d", ""),
                N("Arrays", new[] { 1f, 2.5f }, new[] { 46186158000L }, new[] { -3, 4 }, new[] { true, false }, new double[0]),
                N("Compressed", Enumerable.Range(0, 200).Select(i => i * 0.5).ToArray(), Enumerable.Range(0, 100).ToArray()),
                N("Deep", N("L1", N("L2", "x::y::z")))));
            // A node with neither properties nor children.
            doc.Nodes.Add(N("Empty"));
            return doc;
        }

        /// <summary>
        /// Splits the items: FbxNode items become children and everything else becomes properties,
        /// each keeping its order.
        /// </summary>
        static FbxNode N(string name, params object[] items) => new FbxNode
        {
            Name = name,
            Properties = items.Where(i => !(i is FbxNode)).ToList(),
            Nodes = items.OfType<FbxNode>().ToList()
        };

        /// <summary>
        /// A connection row: OO links object to object and OP links object to a named property,
        /// followed by the child id, the parent id and, for OP, the property name.
        /// </summary>
        static FbxNode C(string type, long child, long parent, string property = null) =>
            property == null ? N("C", type, child, parent) : N("C", type, child, parent, property);

        // The objects connected under parentId (through property, when given).
        static IEnumerable<FbxNode> Linked(FbxDocument doc, object parentId, string property = null) =>
            doc["Connections"].Nodes.Where(c => c != null && c.Properties[2].Equals(parentId)
                    && (property == null || c.Properties.Count > 3 && (string)c.Properties[3] == property))
                .Select(c => doc["Objects"].Nodes.FirstOrDefault(o => o != null && o.Value.Equals(c.Properties[1])));

        // The curve of target's property channel that the take's stack reaches through its layer.
        static FbxNode TakeCurve(FbxDocument doc, string take, string target, string property, string channel)
        {
            // Null entries are skipped.
            var objects = doc["Objects"].Nodes.Where(n => n != null).ToList();
            // The stack is found by its AnimStack:: name.
            var stack = objects.Single(n => n.Name == "AnimationStack" && n.Properties[1] as string == "AnimStack::" + take);
            // The target is found by its full name in Properties[1], and its Value is its id.
            var targetId = objects.Single(n => n.Properties[1] as string == target).Value;
            // Layers under the stack, then curve nodes under each layer; the match is the node
            // that also drives the target through the property, and Single fails on none or
            // several.
            var curveNode = Linked(doc, stack.Value).SelectMany(layer => Linked(doc, layer.Value))
                .Single(cn => Linked(doc, targetId, property).Contains(cn));
            // The one curve wired to the curve node through the channel name.
            return Linked(doc, curveNode.Value, channel).Single();
        }

        static void SameNodes(List<FbxNode> want, List<FbxNode> got, string path, Func<object, object, bool> same)
        {
            // Null entries are dropped from both lists before the nodes are compared by position.
            var w = want.Where(n => n != null).ToList();
            var g = got.Where(n => n != null).ToList();
            Assert.True(w.Count == g.Count, $"{path}: {g.Count} nodes, not {w.Count}");
            for (int i = 0; i < w.Count; i++)
            {
                string at = path + "/" + w[i].Name;
                Assert.Equal(w[i].Name, g[i].Name);
                Assert.True(w[i].Properties.Count == g[i].Properties.Count, at + ": property count");
                // Each property pair goes through same, and on failure the message names the read
                // value and its type.
                for (int j = 0; j < w[i].Properties.Count; j++)
                    Assert.True(same(w[i].Properties[j], g[i].Properties[j]), $"{at}[{j}]: {g[i].Properties[j]} ({g[i].Properties[j].GetType().Name})");
                // Recurses into the children with the path extended by this node's name.
                SameNodes(w[i].Nodes, g[i].Nodes, at, same);
            }
        }

        // The export and the TXT reading run on threads of their own.
        static bool SpinUntil(Func<bool> done) => SpinWait.SpinUntil(done, 10000);

        static string Fresh(string dir)
        {
            // Deletes the folder with its contents, then recreates it empty.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            return dir;
        }

        static bool Throws(Action read)
        {
            // Only FbxException counts, so a read that returns normally gives false.
            try { read(); return false; }
            catch (FbxException) { return true; }
        }

        static byte[] Patch(byte[] bytes, int index, byte value)
        {
            // Patches a copy, so the valid bytes stay intact for the other cases.
            var copy = (byte[])bytes.Clone();
            copy[index] = value;
            return copy;
        }

        static int IndexOf(byte[] bytes, string text)
        {
            byte[] needle = Encoding.ASCII.GetBytes(text);
            // A linear search that returns the first match, or -1 if the text never occurs.
            for (int i = 0; i <= bytes.Length - needle.Length; i++)
                if (needle.Select((b, j) => bytes[i + j] == b).All(x => x)) return i;
            return -1;
        }

        // ----- the tools' first start and a user's own FBX, with a face text played on it -----

        [Fact]
        public void TheToolStartsWithNoInboxAndAUsersOwnFbxLoadsByName()
        {
            StandInEngine.Reset();
            string root = Application.persistentDataPath;
            // Removing Inbox makes this a first start with no inbox folder.
            if (Directory.Exists(root + "/Inbox")) Directory.Delete(root + "/Inbox", true);
            // The face model as an exporter writes it: each model with its properties, the mesh with its material layer.
            FbxDocument model = FaceModel(false);
            // An empty Properties70 under each Model and a material layer on the first object, the
            // face geometry.
            foreach (FbxNode node in model["Objects"].Nodes.Where(n => n.Name == "Model")) node.Nodes.Add(N("Properties70"));
            model["Objects"].Nodes[0].Nodes.Add(N("LayerElementMaterial", 0, N("Materials", new[] { 0 })));
            // The model is written under input/models, where the loader later reports its path.
            FbxIO.WriteBinary(model, Fresh(root + "/input/models") + "/face.fbx");
            var tool = Scenes.Add<testSceneMgr>("TestSceneMgr");
            Scenes.Wire(tool);
            // The loader gets a model parent on its private field, and the player gets the loader
            // and a legacy Idle clip.
            var loader = Scenes.Set(new GameObject("VideoRender").AddComponent<ModelLoader>(), "_modelParent", new GameObject("ModelParent"));
            var player = Scenes.Set(Scenes.Set(loader.gameObject.AddComponent<VideoRenderAnimationMgr>(), "modelLoader", loader), "idle", new AnimationClip { name = "Idle", legacy = true });

            // Runs the steps and returns the messages logged as errors during them.
            var errors = TestScene.Watch(() =>
            {
                StandInEngine.Frame();
                // Loads by the bare name face, without the extension.
                loader.StartCoroutine(loader.FBXLoading("face"));
                StandInEngine.RunUntil(() => loader.CurModel != null);
                // jawOpen goes from 0.2 at 0 s to 0.6 at 1 s.
                player.PlayAnim("jawOpen,0.2,0\njawOpen,0.6,1\n");
                StandInEngine.Frames(15);   // half a second
            });

            Assert.True(errors.Count == 0, string.Join("\n", errors));
            // The picker lists the single model file.
            Assert.Equal("face.fbx", tool.ModelSelect.options.Single().text);
            Assert.Equal("face", loader.CurModel.name);
            Assert.Equal("jawOpen", loader.faceSkinnedMeshRenderer.sharedMesh.GetBlendShapeName(0));
            Assert.Equal(root + "/input/models/face.fbx", loader.GetCurrentModelPath().Replace('\\', '/'));
            // A face text plays on it over the looping idle, though the model came with no Animation or Character.
            var anim = loader.CurModel.GetComponent<Animation>();
            Assert.True(anim.IsPlaying("testAnimName") && anim.IsPlaying("Idle"));
            // Halfway through, the 20 to 60 ramp on the 100 scale interpolates to about 40.
            Assert.InRange(loader.faceSkinnedMeshRenderer.GetBlendShapeWeight(0), 35f, 45f);
            Fresh(root + "/input");
        }
    }
}
