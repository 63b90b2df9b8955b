/*
 * Subscribes to Firebase Cloud Messaging's static token and message events when the component
 * starts, then writes the registration token and, for each incoming message, its sender, type, ID
 * and notification title and body to the Unity log.
 */
using UnityEngine;
using UnityEngine.Events;
using Firebase.Extensions;

using Firebase;
using Firebase.Messaging;

public class NotificationsManager : MonoBehaviour
{
  public void Start()
  {
    FirebaseMessaging.TokenReceived += OnTokenReceived;
    FirebaseMessaging.MessageReceived += OnMessageReceived;
  }

  public void OnTokenReceived(object sender, TokenReceivedEventArgs token) {
    UnityEngine.Debug.Log("Received Registration Token: " + token.Token);
  }

  public void OnMessageReceived(object sender, MessageReceivedEventArgs e) {
    Debug.Log("Received a new message from: " + e.Message.From);
    Debug.Log("Message Type: " + e.Message.MessageType);
    Debug.Log("Message ID: " + e.Message.MessageId);
    Debug.Log("Notification Title: " + e.Message.Notification.Title);
    Debug.Log("Notification Body: " + e.Message.Notification.Body);
  }
}
