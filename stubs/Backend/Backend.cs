// Stand-in replacement of the product's backend (its server can't be had here): the callable functions and the
// product's own HTTP endpoints, doing the real work on this machine's data. Install registers them.
//
// What it reads and writes under StandInEngine.Root:
// - backend.json   settings: {"minVersion": "1.0.0", "recommendedVersion": "1.0.0"} (these defaults when absent);
// - storage/       the Firebase Storage bucket: users/<uid>/render/<flow folder>/<save id>/..., userGroups/<team>/render/...,
//                  backups/<moved folder>, prosody scripts, templates and assets;
// - database.json  the Realtime Database: userGroups/<team>/members (emails), prosodyScripts/<id> {scriptDir, status},
//                  prosodyScriptQueue (ids), prosodyScriptClientAccess (emails); the backend adds analytics/events,
//                  analytics/collect, userEvents/<uid>, exportRequests, prosodyTemplates, prosodyStudioKitAssets;
// - content/       the Addressables content: content/<platform>/<clientId>/catalog.json, and the files that
//                  "addressables/<platform>/..." paths name;
// - accounts.json  the sign-in accounts (or env AQUIFER_STANDIN_ACCOUNTS), read by the heartbeat.
// Billing answers unpaid (Basic) for everyone unless a test calls SetSubscriptionTier; the SG licence always refuses.
using System;
using System.Collections.Generic;
using Firebase.Auth;
using Firebase.Functions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn
{
    public static partial class Backend
    {
        public const int Basic = 1;
        public const int Standard = 2;
        public const int Pro = 3;
        public const int Enterprise = 4;

        public const string HeartbeatHost = "functions.studio.example";
        public const string ProsodyApiHost = "cloud-functions.example";
        public const string AnalyticsHost = "www.google-analytics.com";

        static readonly object gate = new object();
        static readonly Dictionary<string, int> tiers = new Dictionary<string, int>();
        static bool resetHooked;

        // Registers every callable with FunctionsHost and maps the product's hosts; calling it again changes nothing.
        public static void Install()
        {
            lock (gate)
            {
                if (!resetHooked)
                {
                    resetHooked = true;
                    StandInEngine.Resetting += () => { lock (tiers) tiers.Clear(); };
                }
            }

            FunctionsHost.Register("validateAppVersion", ValidateAppVersion, allowAnonymous: true);
            FunctionsHost.Register("getSgKey", GetSgKey);
            FunctionsHost.Register("getSubscriptionTier", GetSubscriptionTier);
            FunctionsHost.Register("getStudioKitUrls", GetStudioKitUrls);
            FunctionsHost.Register("getSignedUrl", GetSignedUrl);
            FunctionsHost.Register("getRenderSyncUrls", GetRenderSyncUrls);
            FunctionsHost.Register("getGroupsForUser", GetGroupsForUser);
            FunctionsHost.Register("backupAndDelete", BackupAndDelete);
            FunctionsHost.Register("exportRender", ExportRender);
            FunctionsHost.Register("getProsodyScriptById", GetProsodyScriptById);
            FunctionsHost.Register("getNextProsodyScript", GetNextProsodyScript);
            FunctionsHost.Register("getProsodyScriptClientAccess", GetProsodyScriptClientAccess);
            FunctionsHost.Register("getAiResponseFromPrompt", GetAiResponseFromPrompt);
            FunctionsHost.Register("sendAnalyticsEvent", SendAnalyticsEvent, allowAnonymous: true);
            FunctionsHost.Register("userTriggeredEvent", UserTriggeredEvent);

            WebHosts.Map(HeartbeatHost, HeartbeatEndpoint);
            WebHosts.Map(ProsodyApiHost, ProsodyApiEndpoint);
            WebHosts.Map(AnalyticsHost, AnalyticsCollector);
            ResembleStandIn.Install();
            DeepMotionStandIn.Install();
        }

        // The app's start installs the backend too (StandInEngine.Start calls this).
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void InstallAtStart() => Install();

        // Billing: the one way to give a user a paid-for tier above Basic. StandInEngine.Reset forgets it.
        public static void SetSubscriptionTier(string uid, int tier)
        {
            if (string.IsNullOrEmpty(uid))
                throw new ArgumentException("uid");
            if (tier < Basic || tier > Enterprise)
                throw new ArgumentOutOfRangeException(nameof(tier));
            lock (tiers)
                tiers[uid] = tier;
        }

        static int TierOf(string uid)
        {
            lock (tiers)
                return tiers.TryGetValue(uid, out int tier) ? tier : Basic;
        }

        // Settings from <Root>/backend.json, with the defaults written here.
        public static string SettingsPath => System.IO.Path.Combine(StandInEngine.Root, "backend.json");

        static string Setting(string name, string fallback)
        {
            var settings = Firebase.LocalStore.ReadJson(SettingsPath) as JObject;
            string value = settings?[name]?.Type == JTokenType.String ? (string)settings[name] : null;
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        static FunctionsException Error(FunctionsErrorCode code, string message) => new FunctionsException(code, message);

        static Dictionary<string, object> Args(object data)
        {
            return data as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        static string Text(Dictionary<string, object> args, string key, bool required = true)
        {
            args.TryGetValue(key, out object value);
            string text = value as string;
            if (required && string.IsNullOrEmpty(text))
                throw Error(FunctionsErrorCode.InvalidArgument, "INVALID_ARGUMENT: '" + key + "' is required");
            return text;
        }

        static long Number(Dictionary<string, object> args, string key, long fallback)
        {
            if (!args.TryGetValue(key, out object value) || value == null)
                return fallback;
            if (value is long l) return l;
            if (value is double d) return (long)d;
            if (value is string s && long.TryParse(s, out long parsed)) return parsed;
            throw Error(FunctionsErrorCode.InvalidArgument, "INVALID_ARGUMENT: '" + key + "' must be a number");
        }
    }
}
