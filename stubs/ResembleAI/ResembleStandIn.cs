// A plain stand-in of the ResembleAI service (its servers can't be had here, and no served package synthesises speech).
// Install maps p.cluster.resemble.ai and app.resemble.ai in UnityEngine.Networking.WebHosts (StandIn.Backend.Install
// and the app's start call it). It answers in the shapes ResembleAIClient reads:
// - POST p.cluster.resemble.ai/synthesize {data, voice_uuid, sample_rate}: base64 audio_content of a 16-bit mono WAV at
//   the asked rate; text gives silence whose length follows the text (60 ms a character), and
//   <resemble:convert src="file URL"> gives the source audio back unchanged;
// - GET app.resemble.ai/api/v2/voices: the voices in <StandInEngine.Root>/resemble.json ({"voices":[{"uuid","name"}]}),
//   or Voice A (voice-a) and Voice B (voice-b) when that file is absent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn
{
    public static class ResembleStandIn
    {
        public const string SynthesisHost = "p.cluster.resemble.ai";
        public const string ApiHost = "app.resemble.ai";
        public const float SecondsPerCharacter = 0.06f;

        public static string SettingsPath => Path.Combine(StandInEngine.Root, "resemble.json");

        public static void Install()
        {
            WebHosts.Map(SynthesisHost, Synthesize);
            WebHosts.Map(ApiHost, Api);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void InstallAtStart() => Install();

        static WebResponseData Failure(long code, string issue)
            => WebResponseData.Json(JsonConvert.SerializeObject(new { success = false, issues = new[] { issue } }), code);

        static WebResponseData Synthesize(WebRequestData request)
        {
            if (request.method != "POST" || request.path != "/synthesize")
                return Failure(404, "Not found");
            JObject args;
            try { args = JObject.Parse(request.text); }
            catch (JsonException) { return Failure(400, "The body is not JSON"); }
            string data = (string)args["data"];
            if (string.IsNullOrEmpty(data)) return Failure(400, "'data' is required");
            if (string.IsNullOrEmpty((string)args["voice_uuid"])) return Failure(400, "'voice_uuid' is required");
            int rate = args["sample_rate"]?.Type == JTokenType.Integer ? (int)args["sample_rate"] : 22050;

            byte[] wav;
            Match convert = Regex.Match(data, "<resemble:convert\\s+src=\"([^\"]*)\"");
            if (convert.Success)
            {
                string source = WebUtility.HtmlDecode(convert.Groups[1].Value);
                string path = source.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(source).LocalPath : source;
                if (!File.Exists(path)) return Failure(400, "The source audio can't be fetched: " + source);
                wav = File.ReadAllBytes(path);
            }
            else
            {
                string text = Regex.Replace(data, "<[^>]*>", "");
                wav = SilentWav(Mathf.CeilToInt(Math.Max(1, text.Trim().Length) * SecondsPerCharacter * rate), rate);
            }
            return WebResponseData.Json(JsonConvert.SerializeObject(new { success = true, audio_content = Convert.ToBase64String(wav), output_format = "wav" }));
        }

        static WebResponseData Api(WebRequestData request)
        {
            if (request.method != "GET" || request.path != "/api/v2/voices")
                return Failure(404, "Not found");
            var items = Voices().Select(v => new
            {
                uuid = (string)v["uuid"],
                name = (string)v["name"],
                status = "finished"
            }).ToList();
            request.query.TryGetValue("page_size", out string size);
            return WebResponseData.Json(JsonConvert.SerializeObject(new
            {
                success = true,
                page = 1,
                num_pages = 1,
                page_size = int.TryParse(size, out int n) ? n : items.Count,
                items
            }));
        }

        static IEnumerable<JToken> Voices()
        {
            if (File.Exists(SettingsPath) && JObject.Parse(File.ReadAllText(SettingsPath))["voices"] is JArray voices)
                return voices;
            return new JArray(
                new JObject { ["uuid"] = "voice-a", ["name"] = "Voice A" },
                new JObject { ["uuid"] = "voice-b", ["name"] = "Voice B" });
        }

        static byte[] SilentWav(int frames, int rate)
        {
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream))
            {
                int bytes = frames * 2;
                w.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
                w.Write(36 + bytes);
                w.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(rate);
                w.Write(rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
                w.Write(bytes);
                w.Write(new byte[bytes]);
                w.Flush();
                return stream.ToArray();
            }
        }
    }
}
