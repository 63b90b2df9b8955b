/*
 * Builds analytics events and sends each one as a single HTTP POST to the Google Analytics collect
 * endpoint, with every value carried in the query string. The public Emit methods fill a parameter
 * dictionary using the event-name and parameter-key constants, then pass it to SendEventRequest.
 * SendEventRequest adds the client name, serializes each value to JSON, URL-escapes it and appends
 * it as an ep. parameter. The request is started but not awaited, and its response is never read.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace Aquifer.Core.Analytics
{
    public static class AquiferAnalytics
    {
        private const string clientName = "Aquifer";
        private const string measurementID = "YOUR_MEASUREMENT_ID";
        private const string clientID = "YOUR_CLIENT_ID";
        
        static LinkedList<UnityWebRequestAsyncOperation> EventsInFlight = new LinkedList<UnityWebRequestAsyncOperation>();

        static void SendEventRequest(string name, Dictionary<string, object> parameters = null)
        {
            if (parameters == null)
            {
                parameters = new Dictionary<string, object>();
            }
            // The caller's dictionary is changed in place, and Add throws if a ClientName key is
            // already in it.
            parameters.Add("ClientName", clientName);

            // Google Analytics
            var param = "";
            foreach (var item in parameters)
            {
                // Values go through JSON first, so Duration 2.5 becomes "&ep.Duration=2.5", while
                // kit name Forest is serialized with quotes and escaped to
                // "&ep.KitName=%22Forest%22".
                param += $"&ep.{item.Key}={System.Uri.EscapeDataString(JsonConvert.SerializeObject(item.Value))}";
            }
            // The body is empty because the event name and all parameters are already in the URL.
            var req = UnityWebRequest.Post($"https://www.google-analytics.com/g/collect?v=2&tid={measurementID}&cid={clientID}&en={name}{param}", "");

            // Send request to reporter
            var op = req.SendWebRequest();
        }

        public static void EmitStartupEvent()
        {
            SendEventRequest(AquiferAnalyticsEvents.PluginStarted);
        }
        
        public static void EmitRenderStartedEvent(float renderSeconds, string kitName = null)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { AquiferAnalyticsParams.Duration, renderSeconds },
            };
            // A null or empty kit name leaves the KitName key out of the event entirely, so no
            // empty value is sent.
            if (!string.IsNullOrEmpty(kitName))
            {
                parameters.Add(AquiferAnalyticsParams.KitName, kitName);
            }
            SendEventRequest(AquiferAnalyticsEvents.RenderStarted, parameters);
        }

        public static void EmitSceneWizardGenerationEvent(float sceneWizardSeconds, string kitName = null)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { AquiferAnalyticsParams.Duration, sceneWizardSeconds }
            };
            if (!string.IsNullOrEmpty(kitName))
            {
                parameters.Add(AquiferAnalyticsParams.KitName, kitName);
            }
            SendEventRequest(AquiferAnalyticsEvents.SceneWizardGeneration, parameters);
        }
    }
}
