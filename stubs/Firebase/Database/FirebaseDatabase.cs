// Stand-in for Firebase Realtime Database: the tree is the JSON file <StandInEngine.Root>/database.json, read on each query.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    public sealed class FirebaseDatabase
    {
        static readonly Dictionary<string, FirebaseDatabase> instances = new Dictionary<string, FirebaseDatabase>();

        FirebaseDatabase(FirebaseApp app) { App = app; }

        public FirebaseApp App { get; }

        public static FirebaseDatabase DefaultInstance => GetInstance(FirebaseApp.DefaultInstance);

        public static FirebaseDatabase GetInstance(FirebaseApp app)
        {
            lock (instances)
            {
                if (!instances.TryGetValue(app.Name, out FirebaseDatabase db))
                    instances[app.Name] = db = new FirebaseDatabase(app);
                return db;
            }
        }

        public static string FilePath => LocalStore.UnderRoot("database.json");

        public DatabaseReference RootReference => new DatabaseReference("");
    }

    public sealed class DatabaseReference
    {
        readonly string path;

        internal DatabaseReference(string path) { this.path = path; }

        public string Key => path.Length == 0 ? null : path.Substring(path.LastIndexOf('/') + 1);

        public DatabaseReference Child(string pathString) => new DatabaseReference(DataSnapshot.Join(path, pathString));

        public Task<DataSnapshot> GetValueAsync()
        {
            try
            {
                JToken root = LocalStore.ReadJson(FirebaseDatabase.FilePath);
                // The file is read on the calling thread and the task is already complete. A
                // missing or empty file gives a snapshot that does not exist, not an error.
                return Task.FromResult(new DataSnapshot(Key, DataSnapshot.Find(root, path)));
            }
            catch (Exception e)
            {
                return Task.FromException<DataSnapshot>(new DatabaseException(e.Message));
            }
        }
    }

    public class DatabaseException : Exception
    {
        public DatabaseException(string message) : base(message) { }
    }

    public sealed class DataSnapshot
    {
        readonly JToken token;

        internal DataSnapshot(string key, JToken token)
        {
            Key = key;
            this.token = token;
        }

        public string Key { get; }

        public bool Exists => token != null && token.Type != JTokenType.Null;

        // Maps as Dictionary<string, object>, lists as List<object>, numbers long or double; null when absent.
        public object Value => Exists ? LocalStore.Plain(token, false) : null;

        public DataSnapshot Child(string path)
        {
            string joined = Join("", path);
            return new DataSnapshot(joined.Length == 0 ? Key : joined.Substring(joined.LastIndexOf('/') + 1), Find(token, joined));
        }

        internal static string Join(string parent, string child)
        {
            var parts = new List<string>();
            foreach (string p in (parent + "/" + child).Split('/'))
                if (p.Length > 0)
                    parts.Add(p);
            return string.Join("/", parts);
        }

        internal static JToken Find(JToken node, string path)
        {
            if (path.Length == 0)
                return node;
            foreach (string key in path.Split('/'))
            {
                if (node is JObject obj)
                    node = obj[key];
                else if (node is JArray arr && int.TryParse(key, out int i) && i >= 0 && i < arr.Count)
                    node = arr[i];
                else
                    return null;
            }
            return node;
        }
    }
}
