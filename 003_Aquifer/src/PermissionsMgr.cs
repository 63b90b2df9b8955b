/*
 * Handles the microphone permission prompt and subscribes to Firebase messaging events. The
 * presence of the "PermissionsGranted" key in PlayerPrefs lets permissionsGranted stay true across
 * sessions once microphone access has been seen. The mic button asks for authorization through a
 * coroutine and then rechecks the flag; Start shows the mobile prompt and hooks the Firebase token
 * and message events, which OnDisable unhooks.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Firebase.Messaging;

public class PermissionsMgr : MonoBehaviour
{
    [SerializeField] private Button micButton;
    [SerializeField] private Text promptText;
    [SerializeField] private string mobilePrompt;
    [SerializeField] private string desktopPrompt;
    public bool permissionsGranted;

    public void Awake()
    {
        micButton.onClick.AddListener(MicPermission);
        // The button is clickable only while microphone access is not yet authorized.
        micButton.interactable = !Application.HasUserAuthorization(UnityEngine.UserAuthorization.Microphone);
        CheckPermissionsGranted();
    }

    private void Start()
    {
        promptText.text = mobilePrompt;

        NotificationPermission();
    }

    public void CheckPermissionsGranted(bool microphoneGranted = false, bool cameraGranted = false)
    {
        // Only the key's presence counts; its stored value is never read.
        permissionsGranted = PlayerPrefs.HasKey("PermissionsGranted");

        if(microphoneGranted || Application.HasUserAuthorization(UnityEngine.UserAuthorization.Microphone))
        {
            permissionsGranted = true;
            PlayerPrefs.SetString("PermissionsGranted", "true");
        }
    }

    void MicPermission()
    {
        RequestPermission("Microphone", micButton);
        // Disabled right after the request starts, whatever the user answers; nothing in this
        // class turns it back on.
        micButton.interactable = false;
    }

    void NotificationPermission()
    {
        RequestPermission("Notification");
    }

    void RequestPermission(string permission, Button button = null)
    {
        // Any permission name other than these two cases does nothing.
        switch(permission)
        {
            case "Microphone":
                StartCoroutine(_RequestPermission(UnityEngine.UserAuthorization.Microphone, button));
                break;
            case "Notification":
                InitNotifications();
                break;
        }
    }

    IEnumerator _RequestPermission(UnityEngine.UserAuthorization authorization, Button button)
    {
        // Yielding the AsyncOperation waits for the authorization request to finish; a further 0.5
        // s passes before the result is read.
        yield return Application.RequestUserAuthorization(authorization);
        yield return new WaitForSeconds(0.5f);

        if (Application.HasUserAuthorization(authorization))
        {
            button.interactable = false;
            // Rechecks so that the granted authorization is stored in PlayerPrefs.
            CheckPermissionsGranted();
        }
        else
        {
            Debug.Log("Microphone not found");
        }
    }

    #region --Notifications--

    void InitNotifications()
    {
        FirebaseMessaging.TokenReceived += OnTokenReceived;
        FirebaseMessaging.MessageReceived += OnMessageReceived;
    }

    void OnDisable()
    {
        FirebaseMessaging.TokenReceived -= OnTokenReceived;
        FirebaseMessaging.MessageReceived -= OnMessageReceived;
    }

    void OnTokenReceived(object sender, TokenReceivedEventArgs token)
    {
        UnityEngine.Debug.Log("Received Registration Token");
    }

    void OnMessageReceived(object sender, MessageReceivedEventArgs e)
    {
        UnityEngine.Debug.Log("Received a new message from: " + e.Message.From);
        UnityEngine.Debug.Log("Message Type: " + e.Message.MessageType);
        UnityEngine.Debug.Log("Message ID: " + e.Message.MessageId);
        UnityEngine.Debug.Log("Notification Title: " + e.Message.Notification.Title);
        UnityEngine.Debug.Log("Notification Body: " + e.Message.Notification.Body);
    }

    #endregion
}
