using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Aquifer.Firebase;
using UnityEngine;
using Xunit;

// Builds what a scene would hold: objects, components and their serialized fields.
public static class TestScene
{
    public static GameObject Ui(string name, Transform parent = null)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    public static T Add<T>(string name, Transform parent = null) where T : Component => Ui(name, parent).AddComponent<T>();

    // A prefab as the scene holds it: built while inactive, then made an asset.
    public static GameObject Prefab(string name, System.Action<GameObject> build)
    {
        var holder = Ui("PrefabHolder");
        holder.SetActive(false);
        var go = Ui(name, holder.transform);
        build(go);
        Resources.RegisterAsset("Prefabs/" + name, go);
        return go;
    }

    // Sets a serialized field, private ones included, as the inspector does.
    public static T Set<T>(T target, string field, object value)
    {
        SerializedField(target, field).SetValue(target, value);
        return target;
    }

    // Reads a serialized field, private ones included.
    public static T Get<T>(object target, string field) => (T)SerializedField(target, field).GetValue(target);

    static FieldInfo SerializedField(object target, string field)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var f = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (f != null) return f;
        }
        throw new System.MissingFieldException(target.GetType().Name, field);
    }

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
        Assert.True(AuthorizationService.Instance.Auth.SignInWithEmailAndPasswordAsync(email, password).Wait(5000));
        PlayerPrefs.SetString("email", email);   // as the login screen records it
    }

    public static void WriteAccount(string uid, string email, string password) =>
        File.WriteAllText(Path.Combine(StandInEngine.Root, "accounts.json"),
            "[{\"email\":\"" + email + "\",\"password\":\"" + password + "\",\"uid\":\"" + uid + "\",\"displayName\":\"" + uid + "\"}]");
}
