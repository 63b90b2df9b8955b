/*
 * Sends usage events to a Firebase callable function named sendAnalyticsEvent. Each event carries
 * a client id saved on this device, the signed-in user id where there is one, and a session id
 * made fresh every run. Start makes both ids and sends the session-start event, and the public
 * methods build event-specific parameters for SendEvent, which sends them asynchronously in a
 * coroutine.
 */
using Aquifer.Core.Utilities;
using Aquifer.Firebase;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.BelvoLio
{
    public class AquiferFirebaseAnalytics : Singleton<AquiferFirebaseAnalytics>
    {
        private string _clientId;
        private string _sessionId;

        /// <summary>
        /// Both ids are set here, so events sent before Start runs carry a null client and session
        /// id.
        /// </summary>
        void Start()
        {
            _clientId = GetClientId();
            _sessionId = GenerateSessionId();
            SendSessionStartEvent();
        }

        /// <summary>
        /// This returns right away. The call runs in a coroutine on this component and only logs
        /// its outcome.
        /// </summary>
        public void SendEvent(string clientId, string userId, string eventName, object eventParams)
        {
            StartCoroutine(CallSendAnalyticsEvent(clientId, userId, eventName, eventParams));
        }

        /// <summary>
        /// The four keys are the payload the callable function receives. The coroutine polls the
        /// task each frame until it completes, then logs either its exception or its result data.
        /// </summary>
        private IEnumerator CallSendAnalyticsEvent(string clientId, string userId, string eventName, object eventParams)
        {
            var data = new Dictionary<string, object>
            {
                { "client_id", clientId },
                { "user_id", userId },
                { "event_name", eventName },
                { "event_params", eventParams }
            };

            var callable = AuthorizationService.Instance.Functions.GetHttpsCallable("sendAnalyticsEvent");

            var task = callable.CallAsync(data);

            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                Debug.LogError($"Error sending event to GA4: {task.Exception}");
            }
            else
            {
                Debug.Log($"Event sent successfully: {task.Result.Data}");
            }
        }

        /// <summary>
        /// This is the only event sent without a user id, since it goes out at startup before any
        /// login.
        /// </summary>
        private void SendSessionStartEvent()
        {
            var eventParams = new Dictionary<string, object>
            {
                { "session_id", _sessionId }
            };

            SendEvent(_clientId, null, "studio_start", eventParams);
        }

        /// <summary>
        /// The user id is read from AuthorizationService when this is called, so a user must
        /// already be signed in. The same holds for the scene and quick-create events below.
        /// </summary>
        public void SendLoginEvent() {
            var uid = AuthorizationService.Instance.User.UserId;
            var eventParams = new Dictionary<string, object>
            {
                { "session_id", _sessionId }
            };

            SendEvent(_clientId, uid, "studio_login", eventParams);
        }

        public void SendSceneOpenedEvent(string sceneName, string studiokitName, bool wasSave) {
            var uid = AuthorizationService.Instance.User.UserId;
            var eventParams = new Dictionary<string, object>
            {
                { "session_id", _sessionId },
                { "scene_name", sceneName },
                { "studiokit_name", studiokitName },
                { "was_save", wasSave }
            };

            SendEvent(_clientId, uid, "studio_scene_opened", eventParams);
        }

        public void SendRenderedSceneEvent(string studiokitName, string sceneName, string format, string aspectRatio) {
            var uid = AuthorizationService.Instance.User.UserId;
            var eventParams = new Dictionary<string, object>
            {
                { "session_id", _sessionId },
                { "studiokit_name", studiokitName },
                { "scene_name", sceneName },
                { "format", format },
                { "aspect_ratio", aspectRatio }
            };

            SendEvent(_clientId, uid, "studio_scene_rendered", eventParams);
        }

        public void SendQuickCreateQueriedEvent(string query, bool wasReroll, string studiokitName) {
            var uid = AuthorizationService.Instance.User.UserId;
            var eventParams = new Dictionary<string, object>
            {
                { "session_id", _sessionId },
                { "query", query },
                { "was_reroll", wasReroll },
                { "studiokit_name", studiokitName }
            };

            SendEvent(_clientId, uid, "studio_quickcreate_queried", eventParams);
        }

        public void SendQuickCreatePlacedEvent(string studiokitName) {
            var uid = AuthorizationService.Instance.User.UserId;
            var eventParams = new Dictionary<string, object>
            {
                { "session_id", _sessionId },
                { "studiokit_name", studiokitName }
            };

            SendEvent(_clientId, uid, "studio_quickcreate_placed", eventParams);
        }

        /// <summary>
        /// The first run saves the device identifier under ClientId and flushes PlayerPrefs. Later
        /// runs reuse that saved value, so the id stays the same across sessions.
        /// </summary>
        private string GetClientId() {
            if (PlayerPrefs.HasKey("ClientId")) {
                return PlayerPrefs.GetString("ClientId");
            } else {
                var uniqueClientId = SystemInfo.deviceUniqueIdentifier;
                PlayerPrefs.SetString("ClientId", uniqueClientId);
                PlayerPrefs.Save();
                return uniqueClientId;
            }
        }

        /// <summary>
        /// A new GUID is made per run, so every event from one run shares a session id.
        /// </summary>
        private string GenerateSessionId()
        {
            return System.Guid.NewGuid().ToString();
        }
    }
}
