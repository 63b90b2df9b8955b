// Stand-in helper for the local Firebase replacements: files under StandInEngine.Root and JSON-to-plain-value conversion.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Firebase
{
    internal static class LocalStore
    {
        // Reads a JSON file; null when it is missing or empty. Bad JSON throws.
        public static JToken ReadJson(string path)
        {
            if (!File.Exists(path))
                return null;
            string text = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(text))
                return null;
            return JToken.Parse(text, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
        }

        public static string UnderRoot(string relative) => Path.Combine(StandInEngine.Root, relative);

        // What a value looks like after a trip through JSON: maps become Dictionary<string, object>
        // (or Dictionary<object, object> when objectKeys), arrays List<object>, numbers long or double.
        public static object Plain(object value, bool objectKeys)
        {
            if (value == null)
                return null;
            JToken token = value as JToken ?? JToken.FromObject(value, JsonSerializer.CreateDefault());
            return Plain(token, objectKeys);
        }

        public static object Plain(JToken token, bool objectKeys)
        {
            if (token == null)
                return null;
            switch (token.Type)
            {
                case JTokenType.Object:
                    if (objectKeys)
                    {
                        var map = new Dictionary<object, object>();
                        foreach (var p in (JObject)token)
                            map[p.Key] = Plain(p.Value, true);
                        return map;
                    }
                    else
                    {
                        var map = new Dictionary<string, object>();
                        foreach (var p in (JObject)token)
                            map[p.Key] = Plain(p.Value, false);
                        return map;
                    }
                case JTokenType.Array:
                    var list = new List<object>();
                    foreach (var item in (JArray)token)
                        list.Add(Plain(item, objectKeys));
                    return list;
                case JTokenType.Integer:
                    return token.Value<long>();
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.Date:
                    return ((DateTime)token).ToString("o");
                default:
                    return token.ToString();
            }
        }
    }
}
