// Stand-in replacement of the product's backend: its server-side access to the local Realtime Database file, the
// local Storage bucket folder and the sign-in accounts, and who may reach which stored path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Firebase;
using Firebase.Auth;
using Firebase.Functions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public static partial class Backend
    {
        static readonly object dbGate = new object();
        static int pushCount;

        static string DatabasePath => Firebase.Database.FirebaseDatabase.FilePath;

        // A copy of the value at a database path, or null.
        static JToken DbGet(string path)
        {
            lock (dbGate)
            {
                JToken node = LocalStore.ReadJson(DatabasePath);
                foreach (string key in Segments(path))
                {
                    if (node is JObject obj) node = obj[key];
                    else if (node is JArray arr && int.TryParse(key, out int i) && i >= 0 && i < arr.Count) node = arr[i];
                    else return null;
                }
                return node == null || node.Type == JTokenType.Null ? null : node.DeepClone();
            }
        }

        // Reads the tree, lets change edit it, and writes it back whole (through a temporary file).
        static void DbUpdate(Action<JObject> change)
        {
            lock (dbGate)
            {
                JToken read = LocalStore.ReadJson(DatabasePath);
                if (read != null && !(read is JObject))
                    throw new InvalidOperationException("database.json does not hold an object");
                var root = (JObject)read ?? new JObject();
                change(root);
                string temp = DatabasePath + ".tmp";
                File.WriteAllText(temp, root.ToString(Formatting.Indented));
                File.Move(temp, DatabasePath, true);
            }
        }

        static void DbSet(JObject root, string path, JToken value)
        {
            var keys = Segments(path).ToList();
            JObject node = root;
            for (int i = 0; i < keys.Count - 1; i++)
            {
                if (!(node[keys[i]] is JObject child))
                    node[keys[i]] = child = new JObject();
                node = child;
            }
            if (value == null) node.Remove(keys[keys.Count - 1]);
            else node[keys[keys.Count - 1]] = value;
        }

        // Adds a child under a new time-ordered key, as the database's push does; returns the key.
        static string DbPush(string path, JToken value)
        {
            string key = "-" + DateTime.UtcNow.Ticks.ToString("x16") + (Interlocked.Increment(ref pushCount) & 0xffff).ToString("x4");
            DbUpdate(root => DbSet(root, path + "/" + key, value));
            return key;
        }

        // A database key may not hold . # $ [ ] or /.
        static string DbKey(string text)
        {
            var chars = text.Select(c => ".#$[]/".IndexOf(c) >= 0 ? '_' : c).ToArray();
            return new string(chars);
        }

        static IEnumerable<string> Segments(string path) => (path ?? "").Split('/').Where(s => s.Length > 0);

        static string Now() => DateTime.UtcNow.ToString("o");

        // Strings of a list, or of an object's values (the two shapes a list takes in the database).
        static List<string> Strings(JToken token)
        {
            IEnumerable<JToken> items = token is JArray arr ? arr : token is JObject obj ? obj.Properties().Select(p => p.Value) : Enumerable.Empty<JToken>();
            return items.Where(t => t.Type == JTokenType.String).Select(t => (string)t).ToList();
        }

        // ----- storage -----

        static string BucketFolder => Firebase.Storage.FirebaseStorage.BucketFolder;

        // A clean relative storage path ("a/b/c"); anything that could leave the bucket is refused.
        static string CleanPath(string path)
        {
            if (path == null || path.Contains("\\") || path.Contains(":"))
                throw Error(FunctionsErrorCode.InvalidArgument, "INVALID_ARGUMENT: bad storage path '" + path + "'");
            var parts = Segments(path).ToList();
            if (parts.Count == 0 || parts.Any(p => p == "." || p == ".."))
                throw Error(FunctionsErrorCode.InvalidArgument, "INVALID_ARGUMENT: bad storage path '" + path + "'");
            return string.Join("/", parts);
        }

        static string StorageFile(string cleanPath) => Path.Combine(BucketFolder, cleanPath.Replace('/', Path.DirectorySeparatorChar));

        static string Bucket(FirebaseUser caller)
        {
            string bucket = caller?.Auth?.App?.Options?.StorageBucket;
            return string.IsNullOrEmpty(bucket) ? "local-bucket" : bucket;
        }

        static string GsUrl(FirebaseUser caller, string cleanPath) => "gs://" + Bucket(caller) + "/" + cleanPath;

        static string FileUrl(string fullPath) => new Uri(Path.GetFullPath(fullPath)).AbsoluteUri;

        // ----- who may reach what -----

        // The teams whose member list (userGroups/<team>/members in the database) holds this email.
        static List<string> TeamsOf(string email)
        {
            var teams = new List<string>();
            if (string.IsNullOrEmpty(email))
                return teams;
            if (DbGet("userGroups") is JObject groups)
                foreach (var team in groups.Properties())
                    if (Strings(team.Value?["members"]).Any(m => string.Equals(m.Trim(), email, StringComparison.OrdinalIgnoreCase)))
                        teams.Add(team.Name);
            return teams;
        }

        // A user reaches users/<own uid>/... and userGroups/<a team of theirs>/...; nothing else.
        static void CheckAccess(string cleanPath, FirebaseUser caller)
        {
            var parts = cleanPath.Split('/');
            if (parts.Length >= 2 && parts[0] == "users" && parts[1] == caller.UserId)
                return;
            if (parts.Length >= 2 && parts[0] == "userGroups" && TeamsOf(caller.Email).Contains(parts[1]))
                return;
            throw Error(FunctionsErrorCode.PermissionDenied, "PERMISSION_DENIED: " + cleanPath + " is not yours");
        }

        // The accounts entry for an email, or null.
        static JObject Account(string email)
        {
            var accounts = LocalStore.ReadJson(FirebaseAuth.AccountsPath) as JArray;
            return accounts?.OfType<JObject>().FirstOrDefault(a => string.Equals((string)a["email"], email, StringComparison.OrdinalIgnoreCase));
        }
    }
}
