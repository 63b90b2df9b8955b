// Stand-in for Firebase Auth: a plain local sign-in service that checks email and password against an accounts file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Firebase.Auth
{
    public enum AuthError
    {
        None = 0,
        Failure = 1,
        InvalidCredential = 4,
        InvalidEmail = 11,
        WrongPassword = 12,
        UserNotFound = 14,
        UserMismatch = 22,
        NoSignedInUser = 24,
        MissingEmail = 37,
        MissingPassword = 38
    }

    public sealed class Credential
    {
        internal Credential(string email, string password)
        {
            Email = email;
            Password = password;
        }

        internal string Email { get; }
        internal string Password { get; }
    }

    public static class EmailAuthProvider
    {
        public const string ProviderId = "password";

        public static Credential GetCredential(string email, string password) => new Credential(email, password);
    }

    public sealed class AuthResult
    {
        internal AuthResult(FirebaseUser user) { User = user; }

        public FirebaseUser User { get; }
    }

    public sealed class FirebaseUser
    {
        static int tokenCount;

        internal FirebaseUser(FirebaseAuth auth, string uid, string email, string displayName)
        {
            Auth = auth;
            UserId = uid;
            Email = email;
            DisplayName = displayName;
        }

        internal FirebaseAuth Auth { get; }
        public string UserId { get; }
        public string Email { get; }
        public string DisplayName { get; }

        // A fresh opaque token while this user is the signed-in one.
        public Task<string> TokenAsync(bool forceRefresh)
        {
            if (Auth.CurrentUser != this)
                return Task.FromException<string>(FirebaseAuth.Error(AuthError.NoSignedInUser));
            // forceRefresh is ignored, and each call gives a new counter-numbered string rather
            // than the signed ID token the SDK returns.
            return Task.FromResult("local-token." + UserId + "." + Interlocked.Increment(ref tokenCount));
        }

        public Task<AuthResult> ReauthenticateAndRetrieveDataAsync(Credential credential)
        {
            try
            {
                var account = FirebaseAuth.CheckCredentials(credential.Email, credential.Password);
                if ((string)account["uid"] != UserId)
                    throw FirebaseAuth.Error(AuthError.UserMismatch);
                return Task.FromResult(new AuthResult(this));
            }
            catch (FirebaseException e)
            {
                return Task.FromException<AuthResult>(e);
            }
        }
    }

    public sealed class FirebaseAuth
    {
        public const string AccountsEnvironmentVariable = "AQUIFER_STANDIN_ACCOUNTS";

        static readonly Dictionary<string, FirebaseAuth> instances = new Dictionary<string, FirebaseAuth>();
        FirebaseUser currentUser;

        static FirebaseAuth()
        {
            // The Resetting event has no counterpart in the SDK: it clears each instance's
            // signed-in user and drops every StateChanged handler, so listeners have to subscribe
            // again afterwards.
            StandInEngine.Resetting += () =>
            {
                lock (instances)
                {
                    foreach (var auth in instances.Values)
                    {
                        auth.currentUser = null;
                        auth.StateChanged = null;
                    }
                }
            };
        }

        FirebaseAuth(FirebaseApp app) { App = app; }

        public FirebaseApp App { get; }

        public static FirebaseAuth DefaultInstance => GetAuth(FirebaseApp.DefaultInstance);

        public static FirebaseAuth GetAuth(FirebaseApp app)
        {
            lock (instances)
            {
                if (!instances.TryGetValue(app.Name, out FirebaseAuth auth))
                    instances[app.Name] = auth = new FirebaseAuth(app);
                return auth;
            }
        }

        // Raised on the main thread, a frame after a sign-in or sign-out (after continuations posted meanwhile).
        public event EventHandler StateChanged;

        public FirebaseUser CurrentUser => currentUser;

        // The accounts file: env AQUIFER_STANDIN_ACCOUNTS, else <StandInEngine.Root>/accounts.json;
        // a JSON list of {"email", "password", "uid", "displayName"}.
        public static string AccountsPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(AccountsEnvironmentVariable);
                return string.IsNullOrEmpty(path) ? Path.Combine(StandInEngine.Root, "accounts.json") : path;
            }
        }

        // A round trip, as over the network: the answer comes on the main thread at the start of the next frame, never
        // before the call returns (a caller blocking the main thread on the task before then would wait forever).
        public Task<AuthResult> SignInWithEmailAndPasswordAsync(string email, string password)
        {
            var answer = new TaskCompletionSource<AuthResult>();
            StandInEngine.Post(() =>
            {
                try
                {
                    var account = CheckCredentials(email, password);
                    string uid = (string)account["uid"];
                    if (string.IsNullOrEmpty(uid))
                        uid = (string)account["email"];
                    var user = currentUser != null && currentUser.UserId == uid
                        ? currentUser
                        : new FirebaseUser(this, uid, (string)account["email"], (string)account["displayName"]);
                    SetUser(user);
                    answer.SetResult(new AuthResult(user));
                }
                catch (FirebaseException e)
                {
                    answer.SetException(e);
                }
            });
            return answer.Task;
        }

        public void SignOut() => SetUser(null);

        void SetUser(FirebaseUser user)
        {
            if (user == currentUser)
                return;
            currentUser = user;
            StandInEngine.Post(() => StandInEngine.Post(() => StateChanged?.Invoke(this, EventArgs.Empty)));
        }

        internal static FirebaseException Error(AuthError code)
        {
            string message;
            switch (code)
            {
                case AuthError.MissingEmail: message = "An email address must be provided."; break;
                case AuthError.MissingPassword: message = "A password must be provided."; break;
                case AuthError.InvalidEmail: message = "The email address is badly formatted."; break;
                case AuthError.UserNotFound: message = "There is no user record corresponding to this identifier. The user may have been deleted."; break;
                case AuthError.WrongPassword: message = "The password is invalid or the user does not have a password."; break;
                case AuthError.UserMismatch: message = "The supplied credentials do not correspond to the previously signed in user."; break;
                case AuthError.NoSignedInUser: message = "This operation requires a signed-in user."; break;
                default: message = "An internal error has occurred."; break;
            }
            return new FirebaseException((int)code, message);
        }

        internal static JObject CheckCredentials(string email, string password)
        {
            if (string.IsNullOrEmpty(email))
                throw Error(AuthError.MissingEmail);
            if (string.IsNullOrEmpty(password))
                throw Error(AuthError.MissingPassword);
            int at = email.IndexOf('@');
            if (at <= 0 || at == email.Length - 1 || email.Trim() != email)
                throw Error(AuthError.InvalidEmail);

            JArray accounts;
            try
            {
                accounts = LocalStore.ReadJson(AccountsPath) as JArray;
            }
            catch (Exception e)
            {
                Debug.LogError("Stand-in auth: cannot read " + AccountsPath + ": " + e.Message);
                throw Error(AuthError.Failure);
            }
            if (accounts != null)
            {
                foreach (var entry in accounts)
                {
                    if (entry is JObject account && string.Equals((string)account["email"], email, StringComparison.OrdinalIgnoreCase))
                    {
                        if ((string)account["password"] != password)
                            throw Error(AuthError.WrongPassword);
                        return account;
                    }
                }
            }
            throw Error(AuthError.UserNotFound);
        }
    }
}
