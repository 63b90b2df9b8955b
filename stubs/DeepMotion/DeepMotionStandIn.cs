// A plain stand-in of the DeepMotion service (its servers can't be had here, and no served package turns video into
// facial animation). Install maps service.deepmotion.com in UnityEngine.Networking.WebHosts (StandIn.Backend.Install
// and the app's start call it). It answers in the shapes DeepMotionClient reads; nothing is analysed:
// - GET /session/auth with any Basic clientId:clientSecret: {} (401 without Basic credentials);
// - GET /character/listModels: one model {count, list:[{id, name, ...}]};
// - GET /upload?name=: {"url"} of /files/<rid>/<name>, where the video is PUT (kept in <StandInEngine.Root>/deepmotion/
//   <rid>/) and the GLB is later fetched;
// - POST /process {url, processor, params:["model=..", ..]}: {"rid"}; the stand-in MP4 placeholder's "at F fps" and
//   "N frames" give the length, and a GLB is built at once: one face mesh whose morph targets carry ARKit's 52
//   blendshape names (the names the app's characters carry) and one animation keying every weight at 0 each 1/F s
//   from 0 to N/F s; a video without those figures fails;
// - GET /status/<rid>: SUCCESS (or FAILURE with the reason); GET /download/<rid>: the glb's URL under the model's id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpGLTF.Schema2;
using UnityEngine;
using UnityEngine.Networking;
using GltfMesh = SharpGLTF.Schema2.Mesh;
using NVector3 = System.Numerics.Vector3;

namespace StandIn
{
    /// <summary>
    /// Routes every request for the service's host through one handler that matches the method and
    /// path. A job's state lives only on disk, in a folder named by its 32-hex rid under Folder;
    /// UploadUrl creates that folder, and StoredFile requires it before accepting a PUT. Process
    /// reads the uploaded file and writes job.json with the model, the sizes and either the GLB's
    /// name or an error; Status and Download only read that file back. Calls must therefore come in
    /// this order: upload URL, PUT, process, then status or download. An unknown rid gives empty
    /// lists, not an error.
    /// </summary>
    public static class DeepMotionStandIn
    {
        public const string Host = "service.deepmotion.com";
        public const string ModelId = "stand-in-face";

        static readonly string[] ShapeNames =
        {
            "eyeBlink_L", "eyeLookDown_L", "eyeLookIn_L", "eyeLookOut_L", "eyeLookUp_L", "eyeSquint_L", "eyeWide_L",
            "eyeBlink_R", "eyeLookDown_R", "eyeLookIn_R", "eyeLookOut_R", "eyeLookUp_R", "eyeSquint_R", "eyeWide_R",
            "jawForward", "jawLeft", "jawRight", "jawOpen",
            "mouthClose", "mouthFunnel", "mouthPucker", "mouthLeft", "mouthRight",
            "mouthSmile_L", "mouthSmile_R", "mouthFrown_L", "mouthFrown_R", "mouthDimple_L", "mouthDimple_R",
            "mouthStretch_L", "mouthStretch_R", "mouthRollLower", "mouthRollUpper", "mouthShrugLower", "mouthShrugUpper",
            "mouthPress_L", "mouthPress_R", "mouthLowerDown_L", "mouthLowerDown_R", "mouthUpperUp_L", "mouthUpperUp_R",
            "browDown_L", "browDown_R", "browInnerUp", "browOuterUp_L", "browOuterUp_R",
            "cheekPuff", "cheekSquint_L", "cheekSquint_R", "noseSneer_L", "noseSneer_R",
            "tongueOut"
        };

        public static string Folder => Path.Combine(StandInEngine.Root, "deepmotion");

        public static void Install()
        {
            WebHosts.Map(Host, Handle);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void InstallAtStart() => Install();

        static WebResponseData Json(object value, long code = 200) => WebResponseData.Json(JsonConvert.SerializeObject(value), code);

        static WebResponseData Failure(long code, string message) => Json(new { error = message }, code);

        static WebResponseData Handle(WebRequestData request)
        {
            string[] parts = request.path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string route = request.method + " /" + parts[0];
            if (route == "GET /session" && parts.Length == 2 && parts[1] == "auth") return Authenticate(request);
            if (route == "GET /character" && parts.Length == 2 && parts[1] == "listModels")
                return Json(new { count = 1, list = new[] { new { id = ModelId, name = "Stand-in Face", thumb = "", rigId = "", faceDataType = 1, ctime = 0, mtime = 0 } } });
            if (route == "GET /upload" && parts.Length == 1) return UploadUrl(request);
            if (parts[0] == "files" && parts.Length == 3 && IsJobId(parts[1])) return StoredFile(request, parts[1], Path.GetFileName(parts[2]));
            if (route == "POST /process" && parts.Length == 1) return Process(request);
            if (route == "GET /status" && parts.Length == 2) return Status(parts[1]);
            if (route == "GET /download" && parts.Length == 2) return Download(parts[1]);
            return Failure(404, "Not found");
        }

        static WebResponseData Authenticate(WebRequestData request)
        {
            string header = request.GetHeader("Authorization") ?? "";
            if (!header.StartsWith("Basic ", StringComparison.Ordinal)) return Failure(401, "Basic credentials are required");
            try
            {
                if (Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Contains(':')) return Json(new { });
            }
            catch (FormatException) { }
            return Failure(401, "The credentials are not clientId:clientSecret");
        }

        static bool IsJobId(string rid) => Regex.IsMatch(rid ?? "", "^[0-9a-f]{32}$");

        static string JobFolder(string rid) => Path.Combine(Folder, rid);

        static string FileUrl(string rid, string name) => $"https://{Host}/files/{rid}/{Uri.EscapeDataString(name)}";

        static WebResponseData UploadUrl(WebRequestData request)
        {
            request.query.TryGetValue("name", out string name);
            name = Path.GetFileName(name ?? "");
            if (name == "") return Failure(400, "'name' is required");
            string rid = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(JobFolder(rid));
            return Json(new { url = FileUrl(rid, name) });
        }

        static WebResponseData StoredFile(WebRequestData request, string rid, string name)
        {
            string path = Path.Combine(JobFolder(rid), name);
            if (request.method == "PUT" && Directory.Exists(JobFolder(rid)))
            {
                System.IO.File.WriteAllBytes(path, request.body ?? new byte[0]);
                return WebResponseData.Text("");
            }
            if (request.method == "GET" && System.IO.File.Exists(path) && name != "job.json")
                return WebResponseData.Bytes(System.IO.File.ReadAllBytes(path), name.EndsWith(".glb") ? "model/gltf-binary" : "application/octet-stream");
            return Failure(404, "Not found");
        }

        static WebResponseData Process(WebRequestData request)
        {
            JObject args;
            try { args = JObject.Parse(request.text); }
            catch (JsonException) { return Failure(400, "The body is not JSON"); }
            Match url = Regex.Match((string)args["url"] ?? "", "/files/([0-9a-f]{32})/([^/?]+)$");
            string rid = url.Groups[1].Value;
            string video = url.Success ? Path.Combine(JobFolder(rid), Path.GetFileName(Uri.UnescapeDataString(url.Groups[2].Value))) : null;
            if (video == null || !System.IO.File.Exists(video)) return Failure(400, "No video was uploaded to " + args["url"]);
            string model = (args["params"] as JArray)?.Select(p => (string)p).FirstOrDefault(p => p.StartsWith("model="))?.Substring(6) ?? ModelId;

            var job = new JObject { ["model"] = model, ["video"] = Path.GetFileName(video), ["size"] = new FileInfo(video).Length };
            string text = Encoding.UTF8.GetString(System.IO.File.ReadAllBytes(video));
            Match fps = Regex.Match(text, @"at ([0-9]+(?:[.,][0-9]+)?) fps");
            Match frames = Regex.Match(text, @"\b([0-9]+) frames\b");
            float rate = fps.Success ? float.Parse(fps.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture) : 0f;
            int count = frames.Success ? int.Parse(frames.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            if (rate <= 0f || count <= 0)
            {
                job["error"] = "The video has no frames that can be read";
            }
            else
            {
                string glb = Path.GetFileNameWithoutExtension(video) + ".glb";
                System.IO.File.WriteAllBytes(Path.Combine(JobFolder(rid), glb), FaceGlb(count, rate));
                job["glb"] = glb;
                job["duration"] = count / rate;
            }
            System.IO.File.WriteAllText(Path.Combine(JobFolder(rid), "job.json"), job.ToString());
            return Json(new { rid });
        }

        static JObject Job(string rid)
        {
            string path = IsJobId(rid) ? Path.Combine(JobFolder(rid), "job.json") : null;
            return path != null && System.IO.File.Exists(path) ? JObject.Parse(System.IO.File.ReadAllText(path)) : null;
        }

        static WebResponseData Status(string rid)
        {
            JObject job = Job(rid);
            if (job == null) return Json(new { count = 0, status = new object[0] });
            if (job["error"] != null)
                return Json(new { count = 1, status = new[] { new { rid, status = "FAILURE", details = new { exc_message = new[] { (string)job["error"] }, exc_type = "VideoError" } } } });
            return Json(new { count = 1, status = new[] { new { rid, status = "SUCCESS" } } });
        }

        static WebResponseData Download(string rid)
        {
            JObject job = Job(rid);
            if (job == null || job["glb"] == null) return Json(new { count = 0, links = new object[0] });
            string model = (string)job["model"];
            return Json(new
            {
                count = 1,
                links = new[]
                {
                    new
                    {
                        rid,
                        name = (string)job["video"],
                        size = (long)job["size"],
                        duration = (long)Math.Round((double)job["duration"]),
                        input = FileUrl(rid, (string)job["video"]),
                        modelId = model,
                        urls = new[] { new { name = model, files = new[] { new Dictionary<string, string> { ["glb"] = FileUrl(rid, (string)job["glb"]) } } } }
                    }
                }
            });
        }

        // One quad named Face whose morph targets all move nothing, and an animation holding every weight at 0.
        static byte[] FaceGlb(int frames, float rate)
        {
            ModelRoot model = ModelRoot.CreateModel();
            var positions = new[] { new NVector3(-0.1f, 1.5f, 0), new NVector3(0.1f, 1.5f, 0), new NVector3(0.1f, 1.8f, 0), new NVector3(-0.1f, 1.8f, 0) };
            Accessor position = Vec3Accessor(model, positions);
            Accessor delta = Vec3Accessor(model, new NVector3[positions.Length]);
            Accessor indices = model.CreateAccessor();
            indices.SetIndexData(model.UseBufferView(Bytes(new ushort[] { 0, 1, 2, 0, 2, 3 }), 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0, 6, IndexEncodingType.UNSIGNED_SHORT);

            GltfMesh mesh = model.CreateMesh("Face");
            MeshPrimitive primitive = mesh.CreatePrimitive();
            primitive.SetVertexAccessor("POSITION", position);
            primitive.SetIndexAccessor(indices);
            for (int i = 0; i < ShapeNames.Length; i++)
                primitive.SetMorphTargetAccessors(i, new Dictionary<string, Accessor> { ["POSITION"] = delta });
            mesh.SetMorphWeights(new float[ShapeNames.Length]);
            mesh.Extras = new JsonObject { ["targetNames"] = new JsonArray(ShapeNames.Select(n => (JsonNode)n).ToArray()) };

            Node face = model.UseScene("Scene").CreateNode("Face");
            face.Mesh = mesh;
            var keys = new Dictionary<float, float[]>();
            for (int k = 0; k <= frames; k++) keys[k / rate] = new float[ShapeNames.Length];
            model.CreateAnimation("Face").CreateMorphChannel(face, keys, ShapeNames.Length, true);
            return model.WriteGLB().ToArray();
        }

        static Accessor Vec3Accessor(ModelRoot model, NVector3[] values)
        {
            Accessor accessor = model.CreateAccessor();
            accessor.SetVertexData(model.UseBufferView(Bytes(values.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray()), 0, null, 0, BufferMode.ARRAY_BUFFER),
                0, values.Length, DimensionType.VEC3, EncodingType.FLOAT, false);
            return accessor;
        }

        static byte[] Bytes<T>(T[] values) where T : unmanaged
        {
            byte[] bytes = new byte[System.Buffer.ByteLength(values)];
            System.Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
