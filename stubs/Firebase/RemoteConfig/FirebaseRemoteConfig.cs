// Stand-in for Firebase Remote Config: defaults set by the app plus values fetched from <StandInEngine.Root>/remoteconfig.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Firebase.RemoteConfig
{
    public enum LastFetchStatus { Success, Failure, Pending }

    public enum FetchFailureReason { Invalid, Throttled, Error }

    public sealed class ConfigInfo
    {
        public DateTime FetchTime { get; internal set; }
        public DateTime ThrottledEndTime { get; internal set; }
        public LastFetchStatus LastFetchStatus { get; internal set; } = LastFetchStatus.Pending;
        public FetchFailureReason LastFetchFailureReason { get; internal set; } = FetchFailureReason.Invalid;
    }

    public struct ConfigValue
    {
        readonly string text;

        internal ConfigValue(string text) { this.text = text; }

        public string StringValue => text ?? "";

        public bool BooleanValue
        {
            get
            {
                switch (StringValue.Trim().ToLowerInvariant())
                {
                    case "1": case "true": case "t": case "yes": case "y": case "on": return true;
                    case "0": case "false": case "f": case "no": case "n": case "off": case "": return false;
                    default: throw new FormatException("ConfigValue '" + StringValue + "' is not a boolean value");
                }
            }
        }
    }

    // The remote file is one JSON object {"key": value}; a missing file is an empty fetch, bad JSON a failed one.
    public sealed class FirebaseRemoteConfig
    {
        static FirebaseRemoteConfig instance;

        readonly Dictionary<string, string> defaults = new Dictionary<string, string>();
        Dictionary<string, string> fetched;
        readonly Dictionary<string, string> active = new Dictionary<string, string>();

        static FirebaseRemoteConfig()
        {
            StandInEngine.Resetting += () => instance = null;
        }

        public static FirebaseRemoteConfig DefaultInstance => instance ?? (instance = new FirebaseRemoteConfig());

        public static string FilePath => LocalStore.UnderRoot("remoteconfig.json");

        public ConfigInfo Info { get; } = new ConfigInfo();

        static string Text(object value)
        {
            switch (value)
            {
                case null: return null;
                case JValue v: return v.Type == JTokenType.String ? (string)v : Text(v.Value);
                case JToken t: return t.ToString(Newtonsoft.Json.Formatting.None);
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public Task SetDefaultsAsync(IDictionary<string, object> defaults)
        {
            this.defaults.Clear();
            foreach (var pair in defaults)
                this.defaults[pair.Key] = Text(pair.Value);
            return Task.CompletedTask;
        }

        /// <summary>
        /// cacheExpiration is ignored. Every call rereads the file and no fetch is ever throttled,
        /// while the SDK serves cached values until they expire.
        /// </summary>
        public Task FetchAsync(TimeSpan cacheExpiration)
        {
            try
            {
                var values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                {
                    var root = LocalStore.ReadJson(FilePath);
                    if (root != null && !(root is JObject))
                        throw new FormatException("remoteconfig.json must hold one JSON object");
                    if (root != null)
                        foreach (var p in (JObject)root)
                            values[p.Key] = Text(p.Value);
                }
                fetched = values;
                Info.LastFetchStatus = LastFetchStatus.Success;
                Info.FetchTime = DateTime.Now;
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Stand-in remote config: cannot read " + FilePath + ": " + e.Message);
                Info.LastFetchStatus = LastFetchStatus.Failure;
                Info.LastFetchFailureReason = FetchFailureReason.Error;
                return Task.FromException(new FirebaseException(1, "Fetch failed: " + e.Message));
            }
        }

        public Task<bool> ActivateAsync()
        {
            if (fetched == null)
                return Task.FromResult(false);
            active.Clear();
            foreach (var p in fetched)
                active[p.Key] = p.Value;
            fetched = null;
            return Task.FromResult(true);
        }

        public Task<bool> FetchAndActivateAsync()
        {
            Task fetch = FetchAsync(TimeSpan.Zero);
            if (fetch.IsFaulted)
                return Task.FromException<bool>(fetch.Exception.InnerException);
            return ActivateAsync();
        }

        public ConfigValue GetValue(string key)
        {
            if (active.TryGetValue(key, out string value))
                return new ConfigValue(value);
            if (defaults.TryGetValue(key, out value))
                return new ConfigValue(value);
            return new ConfigValue(null);
        }
    }
}
