// Stand-in for UnityEngine.PlayerPrefs (engine not available here): kept in <StandInEngine.Root>/prefs.json.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, JValue> values;
        static string loadedFrom;

        static string FilePath => Path.Combine(StandInEngine.Root, "prefs.json");

        static Dictionary<string, JValue> Values
        {
            get
            {
                string path = FilePath;
                if (values != null && loadedFrom == path) return values;
                values = new Dictionary<string, JValue>();
                loadedFrom = path;
                if (File.Exists(path))
                {
                    try
                    {
                        foreach (var p in JObject.Parse(File.ReadAllText(path)).Properties())
                            if (p.Value is JValue v) values[p.Name] = v;
                    }
                    catch (JsonException e) { Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + e.Message); }
                }
                return values;
            }
        }

        /// <summary>
        /// Every Set, DeleteKey and DeleteAll writes the whole file at once. Unity instead keeps
        /// changes in memory until Save is called or the application quits.
        /// </summary>
        static void Set(string key, JValue value)
        {
            lock (gate)
            {
                Values[key] = value;
                Write();
            }
        }

        static void Write()
        {
            var o = new JObject();
            foreach (var kv in Values) o[kv.Key] = kv.Value;
            File.WriteAllText(FilePath, o.ToString(Formatting.Indented));
        }

        public static void SetInt(string key, int value) => Set(key, new JValue(value));
        public static void SetFloat(string key, float value) => Set(key, new JValue(value));
        public static void SetString(string key, string value) => Set(key, new JValue(value ?? ""));

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out JValue v) && v.Type == JTokenType.Integer ? v.Value<int>() : defaultValue;
        }

        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out JValue v) && v.Type == JTokenType.Float ? v.Value<float>() : defaultValue;
        }

        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out JValue v) && v.Type == JTokenType.String ? v.Value<string>() : defaultValue;
        }

        public static bool HasKey(string key)
        {
            lock (gate) return Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (gate)
            {
                if (Values.Remove(key)) Write();
            }
        }

        public static void DeleteAll()
        {
            lock (gate)
            {
                Values.Clear();
                Write();
            }
        }

        public static void Save()
        {
            lock (gate) Write();
        }

        internal static void ClearCache()
        {
            lock (gate) values = null;
        }
    }
}
