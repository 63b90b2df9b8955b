// Stand-in for Firebase Analytics: events and the user id are written to the log.
using UnityEngine;

namespace Firebase.Analytics
{
    public static class FirebaseAnalytics
    {
        public static void SetUserId(string userId) => Debug.Log("[Analytics] user id: " + userId);

        public static void LogEvent(string name) => Debug.Log("[Analytics] event: " + name);

        public static void LogEvent(string name, string parameterName, int parameterValue) =>
            Debug.Log("[Analytics] event: " + name + " " + parameterName + "=" + parameterValue);
    }
}
