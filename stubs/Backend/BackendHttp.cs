// Stand-in replacement of the product's backend: its own HTTP endpoints, reached through the web request stand-in's
// host mapping: the account heartbeat, the prosody template and kit-asset uploads, and the analytics collector.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Firebase.Functions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;

namespace StandIn
{
    public static partial class Backend
    {
        static JObject JsonBody(WebRequestData request)
        {
            try { return JObject.Parse(request.text); }
            catch (JsonException) { return null; }
        }

        // POST https://functions.studio.example/heartbeat {email} → "valid" for a known account, "invalid" for a
        // disabled one, "not found" otherwise.
        static WebResponseData HeartbeatEndpoint(WebRequestData request)
        {
            if (request.path.TrimEnd('/') != "/heartbeat")
                return WebResponseData.Text("Not Found", 404);
            if (request.method != UnityWebRequest.kHttpVerbPOST)
                return WebResponseData.Text("Method Not Allowed", 405);
            string email = (string)JsonBody(request)?["email"];
            if (string.IsNullOrEmpty(email))
                return WebResponseData.Text("email is required", 400);
            JObject account = Account(email);
            if (account == null)
                return WebResponseData.Text("not found");
            return WebResponseData.Text(account["disabled"]?.Type == JTokenType.Boolean && (bool)account["disabled"] ? "invalid" : "valid");
        }

        // POST https://cloud-functions.example/addProsodyTemplate {templateName, studioKit, template} and
        // /addProsodyStudioKitAsset {assetName, studioKit, assetTags, wavFile (base64)}: the file goes to storage
        // (prosodyTemplates/<kit>/<name>.json, prosodyAssets/<kit>/<name>.wav) and an entry to the database.
        static WebResponseData ProsodyApiEndpoint(WebRequestData request)
        {
            string path = request.path.TrimEnd('/');
            if (path != "/addProsodyTemplate" && path != "/addProsodyStudioKitAsset")
                return WebResponseData.Text("Not Found", 404);
            if (request.method != UnityWebRequest.kHttpVerbPOST)
                return WebResponseData.Text("Method Not Allowed", 405);
            JObject body = JsonBody(request);
            if (body == null)
                return WebResponseData.Text("the body is not JSON", 400);
            try
            {
                return path == "/addProsodyTemplate" ? AddProsodyTemplate(body) : AddProsodyStudioKitAsset(body);
            }
            catch (FunctionsException e)
            {
                return WebResponseData.Text(e.Message, 400);
            }
        }

        static string Field(JObject body, string name)
        {
            string value = body[name]?.Type == JTokenType.String ? (string)body[name] : null;
            if (string.IsNullOrWhiteSpace(value))
                throw Error(FunctionsErrorCode.InvalidArgument, name + " is required");
            return value;
        }

        static WebResponseData AddProsodyTemplate(JObject body)
        {
            string name = Field(body, "templateName"), kit = Field(body, "studioKit"), template = Field(body, "template");
            try { JObject.Parse(template); }
            catch (JsonException) { throw Error(FunctionsErrorCode.InvalidArgument, "template is not JSON"); }
            string stored = CleanPath("prosodyTemplates/" + DbKey(kit) + "/" + DbKey(name) + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(StorageFile(stored)));
            File.WriteAllText(StorageFile(stored), template);
            DbUpdate(root => DbSet(root, "prosodyTemplates/" + DbKey(kit) + "/" + DbKey(name), new JObject
            {
                ["templateName"] = name,
                ["studioKit"] = kit,
                ["path"] = stored,
                ["addedAt"] = Now()
            }));
            return WebResponseData.Json(new JObject { ["stored"] = stored }.ToString(Formatting.None));
        }

        static WebResponseData AddProsodyStudioKitAsset(JObject body)
        {
            string name = Field(body, "assetName"), kit = Field(body, "studioKit"), wav = Field(body, "wavFile");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(wav); }
            catch (FormatException) { throw Error(FunctionsErrorCode.InvalidArgument, "wavFile is not base64"); }
            if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                throw Error(FunctionsErrorCode.InvalidArgument, "wavFile is not a WAV file");
            var tags = (body["assetTags"] as JArray)?.Where(t => t.Type == JTokenType.String).Select(t => (string)t) ?? Enumerable.Empty<string>();
            string stored = CleanPath("prosodyAssets/" + DbKey(kit) + "/" + DbKey(name) + ".wav");
            Directory.CreateDirectory(Path.GetDirectoryName(StorageFile(stored)));
            File.WriteAllBytes(StorageFile(stored), bytes);
            DbUpdate(root => DbSet(root, "prosodyStudioKitAssets/" + DbKey(kit) + "/" + DbKey(name), new JObject
            {
                ["assetName"] = name,
                ["studioKit"] = kit,
                ["assetTags"] = new JArray(tags),
                ["path"] = stored,
                ["addedAt"] = Now()
            }));
            return WebResponseData.Json(new JObject { ["stored"] = stored }.ToString(Formatting.None));
        }

        // https://www.google-analytics.com/g/collect?v=2&tid=..&cid=..&en=<event>&ep.<name>=<value>: recorded under
        // analytics/collect; answered 204 as the collector does.
        static WebResponseData AnalyticsCollector(WebRequestData request)
        {
            if (request.path.TrimEnd('/') != "/g/collect")
                return WebResponseData.Text("Not Found", 404);
            var query = request.query;
            if (!query.TryGetValue("en", out string name) || string.IsNullOrEmpty(name))
                return WebResponseData.Text("en is required", 400);
            var parameters = new JObject();
            foreach (var kv in query.Where(kv => kv.Key.StartsWith("ep.", StringComparison.Ordinal) || kv.Key.StartsWith("epn.", StringComparison.Ordinal)))
            {
                JToken value;
                try { value = JToken.Parse(kv.Value); }
                catch (JsonException) { value = kv.Value; }
                parameters[kv.Key.Substring(kv.Key.IndexOf('.') + 1)] = value;
            }
            DbPush("analytics/collect", new JObject
            {
                ["event"] = name,
                ["measurementId"] = query.TryGetValue("tid", out string tid) ? tid : null,
                ["clientId"] = query.TryGetValue("cid", out string cid) ? cid : null,
                ["params"] = parameters,
                ["receivedAt"] = Now()
            });
            return WebResponseData.Bytes(new byte[0], null, 204);
        }
    }
}
