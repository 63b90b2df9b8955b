// A stand-in of the ResembleAI service (its servers can't be had here): the espeak-ng program (Debian's espeak-ng) speaks.
// Install maps p.cluster.resemble.ai and app.resemble.ai in UnityEngine.Networking.WebHosts (StandIn.Backend.Install
// and the app's start call it). It answers in the shapes ResembleAIClient reads:
// - POST p.cluster.resemble.ai/synthesize {data, voice_uuid, sample_rate}: base64 audio_content of a 16-bit mono WAV at
//   the asked rate; text is spoken by espeak-ng in the voice's espeak-ng voice (DefaultEspeakVoice when it names none)
//   and resampled to that rate, and <resemble:convert src="file URL"> gives the source audio back unchanged (plain);
// - GET app.resemble.ai/api/v2/voices: the voices in <StandInEngine.Root>/resemble.json
//   ({"voices":[{"uuid","name","espeak"}]}), or Voice A (voice-a, en-gb) and Voice B (voice-b, en-us) when that file is absent.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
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
        public const string DefaultEspeakVoice = "en";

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
                string voice = (string)Voices().FirstOrDefault(v => (string)v["uuid"] == (string)args["voice_uuid"])?["espeak"] ?? DefaultEspeakVoice;
                (short[] samples, int rate) speech;
                try { speech = Speak(text, voice); }
                catch (Win32Exception) { return Failure(500, "espeak-ng can't be run: install it (apt-get install espeak-ng)"); }
                if (speech.samples == null) return Failure(400, "espeak-ng can't speak in the voice " + voice);
                wav = Wav(speech, rate);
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
                new JObject { ["uuid"] = "voice-a", ["name"] = "Voice A", ["espeak"] = "en-gb" },
                new JObject { ["uuid"] = "voice-b", ["name"] = "Voice B", ["espeak"] = "en-us" });
        }

        // The text spoken by espeak-ng in the given voice, as 16-bit samples at their rate read from its WAV (none when it fails).
        static (short[] samples, int rate) Speak(string text, string voice)
        {
            var start = new ProcessStartInfo("espeak-ng") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string arg in new[] { "-v", voice, "--stdout", "--", text }) start.ArgumentList.Add(arg);
            byte[] wav;
            using (Process espeak = Process.Start(start))
            using (var output = new MemoryStream())
            {
                espeak.StandardOutput.BaseStream.CopyTo(output);
                espeak.WaitForExit();
                if (espeak.ExitCode != 0) return (null, 0);
                wav = output.ToArray();
            }
            // On stdout the RIFF and data sizes are left unknown: the data runs to the end.
            int rate = BitConverter.ToInt32(wav, 24), data = 12;
            while (data + 8 <= wav.Length && System.Text.Encoding.ASCII.GetString(wav, data, 4) != "data")
                data += 8 + BitConverter.ToInt32(wav, data + 4);
            var samples = new short[Math.Max(0, wav.Length - data - 8) / 2];
            Buffer.BlockCopy(wav, data + 8, samples, 0, samples.Length * 2);
            return (samples, rate);
        }

        // A 16-bit mono WAV of the samples, resampled (linearly) to the given rate.
        static byte[] Wav((short[] samples, int rate) speech, int rate)
        {
            short[] source = speech.samples;
            int frames = (int)((long)source.Length * rate / speech.rate);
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
                for (int i = 0; i < frames; i++)
                {
                    double at = (double)i * speech.rate / rate;
                    int j = (int)at;
                    int next = Math.Min(j + 1, source.Length - 1);
                    w.Write((short)Math.Round(source[j] + (source[next] - source[j]) * (at - j)));
                }
                w.Flush();
                return stream.ToArray();
            }
        }
    }
}
