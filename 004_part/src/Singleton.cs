using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
///     Singleton implementation as a MonoBehavior. Includes support for re-loading of AppDomain's (Enter Play Mode
///     Settings).
///     Logs an error if an instance is present in a scene before it's Awake method is called. Add preceding scripts in
///     the
///     Script Execution Order.
///     You can let multiple instances live in one scene or make them destroyed by overriding OnAwake and destroying
///     instances.
///     Includes a CreatePersistentInstance method to create an instance in the DontDestroyOnLoad scene.
///     <example>
///         [DefaultExecutionOrder(-3)]
///         public class $Object$ : Singleton&lt;$Object$>
///     </example>
/// </summary>
public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T> {
    private const string dontDestroyOnLoadSceneName = "DontDestroyOnLoad";
    private static T instance;
    private bool awoken;

    // ReSharper disable once UnusedMember.Local
    static Singleton() {
        SceneManager.sceneUnloaded += scene => {
            // A cast to object compares the raw reference, so a destroyed instance still passes
            // here and is handled below.
            if ((object) instance == null) return;

            // Unity's overloaded equality treats a destroyed object as null, so a destroyed
            // instance is cleared even though the reference remains.
            bool instanceIsGoneOrOutsideDontDestroyOnLoadScene =
                instance == null
                || instance.gameObject.scene.name != dontDestroyOnLoadSceneName;

            if (instanceIsGoneOrOutsideDontDestroyOnLoadScene)
                instance = null;
        };
    }

    [PublicAPI]
    protected Singleton() { }

    [PublicAPI]
    public static T Instance {
        get {
            if (instance == null) {
                T found = findInScene();

                // Nothing was found, so this returns whatever instance holds, which may be a
                // destroyed object or null.
                if ((object) found == null) return instance;

                // Reaching here means the copy exists but its Awake has not run yet, so the script
                // order decides too late.
                if (!found.awoken)
                    Debug.LogError(
                        $"{typeof(T)} instance was found in a scene before {typeof(T)}.{nameof(Awake)}(). Please specify order of creation explicitly.\n"
                    );

                instance = found;
            }

            return instance;
        }
    }

    [CanBeNull]
    private static T findInScene() {
        T[] components = GetAllObjectsOnlyInScene<T>().ToArray();

        switch (components.Length) {
            case 0:    return null;
            case 1:    return components.Single();
            // Two or more copies in loaded scenes are an error rather than a silent pick.
            default: throw new Exception($"More than one instance of {typeof(T)}.");
        }
    }

    // Include inactive objects, but not objects in resources and objects with HideAndDontSave.
    private static IEnumerable<TComponent> GetAllObjectsOnlyInScene<TComponent>() where TComponent : Component {
        foreach (TComponent component in Resources.FindObjectsOfTypeAll<TComponent>())
            if (component.hideFlags != HideFlags.NotEditable
                && component.hideFlags != HideFlags.HideAndDontSave
                && component.gameObject.scene.IsValid())
                yield return component;
    }

    protected void Awake() {
        awoken = true;

        // The first copy to wake keeps the slot; later copies wake normally and OnAwake may
        // destroy them.
        if (instance == null)
            instance = (T) this;

        OnAwake();
    }

    [PublicAPI]
    protected virtual void OnAwake() { }

    /// <summary>
    ///     Creates an instance of this class and places it in the DontDestroyOnLoad Scene.
    /// </summary>
    [PublicAPI]
    public static void CreatePersistentInstance() {
        var gameObject = new GameObject(typeof(T).Name);
        // The object is moved before AddComponent so that Awake already sees it in the
        // DontDestroyOnLoad scene.
        DontDestroyOnLoad(gameObject);
        gameObject.AddComponent<T>();
    }

    [System.Diagnostics.Conditional("_")]
    private static void log(object message) { print(message); }
}
