using UnityEngine;
using Unity.Services.Analytics;
using Unity.Services.Core;
using Unity.Services.Core.Environments;

namespace Aquifer.BelvoLio
{
    /// <summary>
    /// Starts Unity Services with a fixed environment name, then turns on analytics collection for
    /// the session.
    /// </summary>
    public class InitUnityAnalytics : MonoBehaviour
    {
        const string EnvironmentName = "production";

        async void Awake()
        {
            //create a new environment options object and set it to production
            var options = new InitializationOptions();
            options.SetEnvironmentName(EnvironmentName);

            //Initialize with it to override the setting in project settings
            await UnityServices.InitializeAsync(options);
            AnalyticsService.Instance.StartDataCollection();
        }
    }
}
