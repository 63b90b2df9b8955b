// Stand-in replacement of the product's backend: the callable functions (version check, licence, billing, content
// catalogs, saved renders, teams, export, prosody scripts, event recording), each answering in the shape its caller reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Firebase.Auth;
using Firebase.Functions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace StandIn
{
    public static partial class Backend
    {
        static readonly string[] Platforms = { "iOS", "StandaloneWindows", "RenderWindows", "StandaloneLinux64", "StandaloneOSX" };

        // ----- version, licence, billing -----

        // {appVersion} → JSON text {upgradeRequired, upgradeRecommended, minVersion, recommendedVersion}.
        static object ValidateAppVersion(object data, FirebaseUser caller)
        {
            string version = Text(Args(data), "appVersion");
            string min = Setting("minVersion", "1.0.0");
            string recommended = Setting("recommendedVersion", "1.0.0");
            return JsonConvert.SerializeObject(new
            {
                upgradeRequired = CompareVersions(version, min) < 0,
                upgradeRecommended = CompareVersions(version, recommended) < 0,
                minVersion = min,
                recommendedVersion = recommended
            });
        }

        // Dotted versions compared part by part: numbers as numbers, other parts as text, missing parts as 0.
        static int CompareVersions(string a, string b)
        {
            string[] x = a.Trim().Split('.'), y = b.Trim().Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                string p = i < x.Length ? x[i] : "0", q = i < y.Length ? y[i] : "0";
                int c = long.TryParse(p, out long m) && long.TryParse(q, out long n) ? m.CompareTo(n) : string.CompareOrdinal(p, q);
                if (c != 0) return Math.Sign(c);
            }
            return 0;
        }

        // The SG Com licence server: no licence can be issued here, so it always refuses.
        static object GetSgKey(object data, FirebaseUser caller)
        {
            throw Error(FunctionsErrorCode.PermissionDenied, "PERMISSION_DENIED: no SG Com licence is issued to this account");
        }

        // Billing: the caller's tier as a number (1 Basic, 2 Standard, 3 Pro, 4 Enterprise).
        static object GetSubscriptionTier(object data, FirebaseUser caller) => (long)TierOf(caller.UserId);

        // ----- content -----

        // {platform} → [{url, clientId}], one per content/<platform>/<clientId>/catalog.json.
        static object GetStudioKitUrls(object data, FirebaseUser caller)
        {
            string platform = Text(Args(data), "platform");
            if (!Platforms.Contains(platform))
                throw Error(FunctionsErrorCode.InvalidArgument, "INVALID_ARGUMENT: unknown platform " + platform);
            var result = new List<object>();
            string folder = Path.Combine(StandInEngine.Root, "content", platform);
            if (!Directory.Exists(folder))
                return result;
            foreach (string client in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
            {
                string catalog = Path.Combine(client, "catalog.json");
                if (File.Exists(catalog))
                    result.Add(new Dictionary<string, object> { { "url", FileUrl(catalog) }, { "clientId", Path.GetFileName(client) } });
            }
            return result;
        }

        // {path: "addressables/<rest>"} → a file:// URL of content/<rest>, which the web request and Addressables stand-ins read.
        static object GetSignedUrl(object data, FirebaseUser caller)
        {
            string path = Text(Args(data), "path");
            int query = path.IndexOf('?');
            if (query >= 0) path = path.Substring(0, query);
            string clean = CleanPath(Uri.UnescapeDataString(path));
            if (!clean.StartsWith("addressables/", StringComparison.Ordinal))
                throw Error(FunctionsErrorCode.InvalidArgument, "INVALID_ARGUMENT: only addressables/ paths are signed");
            string file = Path.Combine(StandInEngine.Root, "content", clean.Substring("addressables/".Length).Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(file))
                throw Error(FunctionsErrorCode.NotFound, "NOT_FOUND: " + clean);
            return FileUrl(file);
        }

        // ----- saved renders -----

        // {uid, page, pageSize, render?}: the saves (folders holding files) under the user's render folder, or under the
        // given folder (a path below users/<uid>/render, or a full users/... or userGroups/... path), newest first, paged.
        // A team's whole render folder (userGroups/<team>/render) is answered as the bare list that SyncUserGroupFiles
        // reads; everything else as JSON text {data:[{folderPath, renderName, renderFiles:[{fileName, url}]}], pagination}.
        static object GetRenderSyncUrls(object data, FirebaseUser caller)
        {
            var args = Args(data);
            string uid = Text(args, "uid", false);
            if (!string.IsNullOrEmpty(uid) && uid != caller.UserId)
                throw Error(FunctionsErrorCode.PermissionDenied, "PERMISSION_DENIED: uid is not the caller's");
            string render = Text(args, "render", false);
            string basePath;
            if (string.IsNullOrEmpty(render))
                basePath = "users/" + caller.UserId + "/render";
            else if (render.StartsWith("users/", StringComparison.Ordinal) || render.StartsWith("userGroups/", StringComparison.Ordinal))
                basePath = CleanPath(render);
            else
                basePath = CleanPath("users/" + caller.UserId + "/render/" + render);
            CheckAccess(basePath, caller);

            long page = Math.Max(1, Number(args, "page", 1));
            long pageSize = Math.Max(1, Number(args, "pageSize", int.MaxValue));
            var saves = ListSaves(basePath, caller);
            long totalPages = (saves.Count + pageSize - 1) / pageSize;
            long skip = (page - 1) * pageSize;
            var pageItems = skip >= saves.Count ? new List<object>() : saves.Skip((int)skip).Take((int)Math.Min(pageSize, int.MaxValue)).ToList();

            var parts = basePath.Split('/');
            if (parts.Length == 3 && parts[0] == "userGroups" && parts[2] == "render")
                return pageItems;
            return JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "data", pageItems },
                { "pagination", new Dictionary<string, object> { { "page", page }, { "pageSize", pageSize }, { "totalPages", totalPages }, { "totalItems", (long)saves.Count } } }
            });
        }

        static List<object> ListSaves(string basePath, FirebaseUser caller)
        {
            string root = StorageFile(basePath);
            var saves = new List<(DateTime newest, string path, Dictionary<string, object> entry)>();
            if (!Directory.Exists(root))
                return new List<object>();
            foreach (string dir in new[] { root }.Concat(Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)))
            {
                var files = new DirectoryInfo(dir).GetFiles().Where(f => !f.Name.EndsWith(".tmp", StringComparison.Ordinal)).OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
                if (files.Count == 0)
                    continue;
                string rel = Path.GetRelativePath(root, dir).Replace(Path.DirectorySeparatorChar, '/');
                string folderPath = rel == "." ? basePath : basePath + "/" + rel;
                var renderFiles = files.Select(f => (object)new Dictionary<string, object>
                {
                    { "fileName", f.Name },
                    { "url", GsUrl(caller, folderPath + "/" + f.Name) }
                }).ToList();
                saves.Add((files.Max(f => f.LastWriteTimeUtc), folderPath, new Dictionary<string, object>
                {
                    { "folderPath", folderPath },
                    { "renderName", folderPath.Substring(folderPath.LastIndexOf('/') + 1) },
                    { "renderFiles", renderFiles }
                }));
            }
            return saves.OrderByDescending(s => s.newest).ThenBy(s => s.path, StringComparer.Ordinal).Select(s => (object)s.entry).ToList();
        }

        // {email} → the names of the caller's teams.
        static object GetGroupsForUser(object data, FirebaseUser caller)
        {
            string email = Text(Args(data), "email");
            if (!string.Equals(email, caller.Email, StringComparison.OrdinalIgnoreCase))
                throw Error(FunctionsErrorCode.PermissionDenied, "PERMISSION_DENIED: not the caller's email");
            return TeamsOf(email).Cast<object>().ToList();
        }

        // {render} (or {renderDir}) → the folder is moved to backups/<same path> (a time suffix when that is taken).
        static object BackupAndDelete(object data, FirebaseUser caller)
        {
            var args = Args(data);
            string path = CleanPath(Text(args, "render", false) ?? Text(args, "renderDir"));
            CheckAccess(path, caller);
            string source = StorageFile(path);
            if (!Directory.Exists(source))
                throw Error(FunctionsErrorCode.NotFound, "NOT_FOUND: " + path);
            string backup = "backups/" + path;
            if (Directory.Exists(StorageFile(backup)))
                backup += "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            string target = StorageFile(backup);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            Directory.Move(source, target);
            return new Dictionary<string, object> { { "backupPath", backup } };
        }

        // {uid, renderDir, renderName} → an export request recorded in exportRequests for the render workers.
        static object ExportRender(object data, FirebaseUser caller)
        {
            var args = Args(data);
            string dir = CleanPath(Text(args, "renderDir"));
            string name = Text(args, "renderName", false) ?? "";
            CheckAccess(dir, caller);
            if (!Directory.Exists(StorageFile(dir)))
                throw Error(FunctionsErrorCode.NotFound, "NOT_FOUND: " + dir);
            string key = DbPush("exportRequests", new JObject
            {
                ["uid"] = caller.UserId,
                ["renderDir"] = dir,
                ["renderName"] = name,
                ["status"] = "requested",
                ["requestedAt"] = Now()
            });
            return new Dictionary<string, object> { { "requestId", key }, { "status", "requested" } };
        }

        // ----- prosody scripts -----

        static bool HasScriptAccess(string email) =>
            !string.IsNullOrEmpty(email) && Strings(DbGet("prosodyScriptClientAccess")).Any(e => string.Equals(e.Trim(), email, StringComparison.OrdinalIgnoreCase));

        // {email} → whether that account is on the script access list.
        static object GetProsodyScriptClientAccess(object data, FirebaseUser caller)
        {
            string email = Text(Args(data), "email", false) ?? caller.Email;
            return HasScriptAccess(email);
        }

        // {Id, ShouldDequeue} → {scriptDir (a URL of the script's storage folder), status}.
        static object GetProsodyScriptById(object data, FirebaseUser caller)
        {
            var args = Args(data);
            string id = Text(args, "Id");
            bool dequeue = args.TryGetValue("ShouldDequeue", out object d) && d is bool b && b;
            if (!HasScriptAccess(caller.Email))
                throw Error(FunctionsErrorCode.PermissionDenied, "PERMISSION_DENIED: no script access");
            return Script(id, dequeue);
        }

        // {} → the storage folder URL of the first queued script, which leaves the queue.
        static object GetNextProsodyScript(object data, FirebaseUser caller)
        {
            if (!HasScriptAccess(caller.Email))
                throw Error(FunctionsErrorCode.PermissionDenied, "PERMISSION_DENIED: no script access");
            string id = Strings(DbGet("prosodyScriptQueue")).FirstOrDefault();
            if (id == null)
                throw Error(FunctionsErrorCode.NotFound, "NOT_FOUND: the script queue is empty");
            return Script(id, true)["scriptDir"];
        }

        static Dictionary<string, object> Script(string id, bool dequeue)
        {
            string key = DbKey(id);
            var entry = DbGet("prosodyScripts/" + key) as JObject;
            if (entry == null)
                throw Error(FunctionsErrorCode.NotFound, "NOT_FOUND: no script " + id);
            string dir = CleanPath((string)entry["scriptDir"] ?? "prosodyScripts/" + key);
            if (!File.Exists(Path.Combine(StorageFile(dir), "script.json")))
                throw Error(FunctionsErrorCode.NotFound, "NOT_FOUND: " + dir + "/script.json");
            string status = (string)entry["status"] ?? "queued";
            if (dequeue)
            {
                status = "dequeued";
                DbUpdate(root =>
                {
                    var queue = Strings(root["prosodyScriptQueue"]).Where(q => q != id).ToList();
                    DbSet(root, "prosodyScriptQueue", new JArray(queue));
                    DbSet(root, "prosodyScripts/" + key + "/status", status);
                });
            }
            return new Dictionary<string, object> { { "scriptDir", FileUrl(StorageFile(dir)) }, { "status", status } };
        }

        // ----- events -----

        // {client_id, user_id, event_name, event_params}, from anyone (the session start is sent before sign-in) → recorded
        // under analytics/events; answers a line for the log.
        static object SendAnalyticsEvent(object data, FirebaseUser caller)
        {
            var args = Args(data);
            string name = Text(args, "event_name");
            var record = JObject.FromObject(args);
            record["caller"] = caller?.UserId;
            record["receivedAt"] = Now();
            return "recorded " + name + " as analytics/events/" + DbPush("analytics/events", record);
        }

        // {eventName} → recorded under userEvents/<uid>; answers a line for the log.
        static object UserTriggeredEvent(object data, FirebaseUser caller)
        {
            string name = Text(Args(data), "eventName");
            string key = DbPush("userEvents/" + DbKey(caller.UserId), new JObject { ["eventName"] = name, ["receivedAt"] = Now() });
            return "recorded " + name + " as userEvents/" + DbKey(caller.UserId) + "/" + key;
        }
    }
}
