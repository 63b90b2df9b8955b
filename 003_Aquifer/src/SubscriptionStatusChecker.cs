/*
 * Checks the signed-in user's paid status in Firebase Realtime Database each time the app resumes
 * from pause. Awake caches the default auth instance and turns the check on. OnApplicationPause
 * starts CheckPaidStatus only on resume and only with a current user. The coroutine reads
 * users/<uid>/roles/paidUser and logs the parsed isPaid value.
 */
using Firebase.Auth;
using Firebase.Database;
using Firebase.Extensions;
using System.Collections;
using UnityEngine;

public class SubscriptionStatusChecker : MonoBehaviour
{
    private FirebaseAuth auth;
    [SerializeField] private bool enableCheck = true;

    void Awake()
    {
        auth = FirebaseAuth.DefaultInstance;
        // Forces the check on, overriding the inspector value.
        enableCheck = true;
    }

    void OnDisable() { StopAllCoroutines(); }

    private void OnApplicationPause(bool pause)
    {
        // pause is false when the app returns from being paused, so the check runs on resume only.
        if (!pause && enableCheck)
        {
            Debug.Log("auth null: " + (auth == null));
            Debug.Log("currentuser null: " +(auth.CurrentUser == null));
            if (auth != null && auth.CurrentUser != null)
            {
                StartCoroutine(CheckPaidStatus());
            }
        }
    }

    IEnumerator CheckPaidStatus()
    {
        Debug.Log("Checking Paid Status");
        FirebaseDatabase db = FirebaseDatabase.DefaultInstance;

        // ContinueWithOnMainThread runs the continuation on Unity's main thread, so Unity logging
        // can be used inside it.
        yield return db.RootReference.Child("users/" + auth.CurrentUser.UserId + "/roles/paidUser").GetValueAsync().ContinueWithOnMainThread(task =>
        {
            if (task.IsFaulted)
            {
                Debug.LogWarning("Error Finding User Info");
            }
            else if (task.IsCompleted)
            {
                DataSnapshot snapshot = task.Result;

                Debug.Log("Result:" + snapshot.Child("isPaid").Value);

                // A missing isPaid child logs a warning and ends the check.
                if (snapshot == null || snapshot.Child("isPaid").Value == null) {
                    Debug.LogWarning("Couldnt obtain paid user status");
                    return;
                }

                // Parses the value's string form, so "True" or "false" in any letter case parse,
                // while other values such as numbers are reported as unparsed; the result is only
                // logged.
                if (bool.TryParse(snapshot.Child("isPaid").Value.ToString(), out bool result))
                {
                    if (result)
                    {
                        Debug.Log("Paid User: True");
                    }
                    else
                    {
                        Debug.Log("Paid User: False");
                    }
                }
                else
                {
                    Debug.Log("No result found or couldn't parse string.");
                }
            }
        });
    }
}
