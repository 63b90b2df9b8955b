using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Aquifer.Firebase;
using UnityEngine;
using Xunit;

// The tests' set-up: errors logged while a job runs, and a signed-in user. (Scenes are built by the start's builders:
// example/Scenes.cs.)
public static class TestScene
{
    // The errors and exceptions logged while the action runs.
    public static List<string> Watch(System.Action action)
    {
        var errors = new List<string>();
        void Log(string message, string trace, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error) errors.Add(message + "\n" + trace);
        }
        Application.logMessageReceived += Log;
        try { action(); }
        finally { Application.logMessageReceived -= Log; }
        return errors;
    }

    // A fresh engine and a user in the sign-in stand-in's accounts file, signed in.
    public static void SignIn(string uid, string email = null, string password = "secret")
    {
        email ??= uid + "@example.com";
        WriteAccount(uid, email, password);
        SignInAs(email, password);
    }

    // Signs in an account of the accounts file (the sign-in answers on a later frame) and records its email as the
    // login screen does.
    public static void SignInAs(string email, string password)
    {
        var signIn = AuthorizationService.Instance.Auth.SignInWithEmailAndPasswordAsync(email, password);
        Assert.True(StandInEngine.RunUntil(() => signIn.IsCompleted, 10) && signIn.IsCompletedSuccessfully);
        PlayerPrefs.SetString("email", email);
    }

    public static void WriteAccount(string uid, string email, string password) =>
        File.WriteAllText(Path.Combine(StandInEngine.Root, "accounts.json"),
            "[{\"email\":\"" + email + "\",\"password\":\"" + password + "\",\"uid\":\"" + uid + "\",\"displayName\":\"" + uid + "\"}]");
}
