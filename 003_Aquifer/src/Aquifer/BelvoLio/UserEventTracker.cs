/*
 * Sends a named user event to a Firebase callable function at most once per device. ThrowUserEvent
 * makes sure a persistent tracker object exists and checks a PlayerPrefs flag. It then starts a
 * coroutine that calls the function and waits on the main thread for the reply before logging it.
 */
using System.Collections;
using UnityEngine;
using Aquifer.Firebase;
using Firebase.Extensions;
using System.Collections.Generic;
using Firebase.Functions;
using System.Threading.Tasks;

namespace Aquifer.BelvoLio
{
    public class UserEventTracker : Singleton<UserEventTracker>
    {
        public override void Awake()
        {
            base.Awake();

            // Keeps the tracker, and any coroutine it runs, alive across scene loads.
            DontDestroyOnLoad(gameObject);
        }

        public static void ConfirmInstanceExists()
        {
            if (!Instance)
            {
                var obj = new GameObject("User");
                obj.AddComponent<UserEventTracker>();
            }
        }

        public static void ThrowUserEvent( string name)
        {
            ConfirmInstanceExists();
            // For name "Tutorial", the flag key is "UserEvent_Tutorial".
            string keyName = "UserEvent_" + name;
            Debug.Log($"Attempting to throw: {keyName}");
            if (!PlayerPrefs.HasKey(keyName))
            {
                Instance.TriggerUserEvent(name);
                // The flag is written as soon as the call starts, before any reply, so this event
                // is not sent again from this device even if the call fails.
                PlayerPrefs.SetInt(keyName, 1);
            }
            else
            {
                Debug.LogWarning(keyName + " already previously triggered");
            }
        }

        public void TriggerUserEvent(string eventName)
        {
            StartCoroutine(UserTriggeredEvent(eventName));
        }

        private IEnumerator UserTriggeredEvent(string eventName)
        {
            bool isDone = false;
            string result = null;

            // The try only covers starting the call; failures reported later reach the
            // continuation instead.
            try
            {
                // ContinueWithOnMainThread runs the callback on Unity's main thread, where it sets
                // result and isDone for the coroutine to see.
                CallUserTriggeredEvent(eventName).ContinueWithOnMainThread(task =>
                {
                    if (task.IsFaulted)
                    {
                        Debug.LogError(task.Exception.Message);

                        foreach (var exception in task.Exception.InnerExceptions)
                        {
                            if (exception is FunctionsException firebaseEx)
                            {
                                var errorCode = firebaseEx.ErrorCode;
                                Debug.LogError(exception.Message);
                            }
                        }

                        isDone = true;
                        // isDone is set before this throw, so the coroutine still resumes; result
                        // stays null and the error branch below runs.
                        throw task.Exception;
                    }

                    Debug.Log("calling response recieved " + task.Result.Data);

                    result = task.Result.Data.ToString();
                    isDone = true;
                });

            }
            catch (System.Exception e)
            {
                Debug.LogError("An error occurred: " + e.Message);
            }
            yield return new WaitUntil(() => isDone);

            //Use the result

            if (result != null)
            {
                UserTriggeredEventResponse(result);

            }
            else
            {
                Debug.LogError("An error occurred ...");
            }

        }

        private Task<HttpsCallableResult> CallUserTriggeredEvent(string eventName)
        {
            Dictionary<string, System.Object> d = new Dictionary<string, System.Object>();
            // The function receives a single eventName field.
            d["eventName"] = eventName;

            return global::Firebase.Functions.FirebaseFunctions.GetInstance(Aquifer.Firebase.AuthorizationService.Instance.FirebaseAppInstance).GetHttpsCallable("userTriggeredEvent").CallAsync(d);
        }

        public void UserTriggeredEventResponse(string result)
        {
            Debug.Log("UserTriggeredEventResponse " + result);
        }
    }
}
