// Stand-in for Firebase Cloud Messaging: the events exist and the stand-in never raises them (no push service here).
using System;
using UnityEngine;

namespace Firebase.Messaging
{
    public sealed class FirebaseNotification
    {
        public string Title { get; set; }
        public string Body { get; set; }
    }

    public sealed class FirebaseMessage
    {
        public string From { get; set; }
        public string MessageType { get; set; }
        public string MessageId { get; set; }
        public FirebaseNotification Notification { get; set; }
    }

    public sealed class TokenReceivedEventArgs : EventArgs
    {
        public TokenReceivedEventArgs(string token) { Token = token; }

        public string Token { get; }
    }

    public sealed class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(FirebaseMessage message) { Message = message; }

        public FirebaseMessage Message { get; }
    }

    public static class FirebaseMessaging
    {
        static FirebaseMessaging()
        {
            // Resetting drops every handler, so listeners have to subscribe again after it.
            StandInEngine.Resetting += () =>
            {
                TokenReceived = null;
                MessageReceived = null;
            };
        }

        public static event EventHandler<TokenReceivedEventArgs> TokenReceived;
        public static event EventHandler<MessageReceivedEventArgs> MessageReceived;
    }
}
