/*
 * Holds the event names and parameter keys that AquiferAnalytics sends: an event name becomes the
 * en query value, and a parameter key becomes the name after ep.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace Aquifer.Core.Analytics
{
    internal static class AquiferAnalyticsEvents
    {
        public static readonly string PluginStarted = "CoreStart";
        public static readonly string RenderStarted = "CoreRender";
        public static readonly string SceneWizardGeneration = "CoreSceneWizard";
    }
    
    internal static class AquiferAnalyticsParams
    {
        public static readonly string KitName = "KitName";
        public static readonly string Duration = "Duration";
    }
}
