/*
 * Starts a session for the avatar prefab when the scene starts and spawns the avatar only if that
 * succeeds. On quit it tears down audio, session and library in order.
 */
using UnityEngine;

public class SG_App : MonoBehaviour {
    public GameObject avatarPrefab;

    private void Awake() {
    }

    // Initialise the engine and UI
    void Start() {
        if (SG_Singleton<SGComState>.Instance.StartSession(avatarPrefab)) {
            SG_Singleton<SG_Avatar>.Instance.LoadAvatar(avatarPrefab);
        }
    }

    // Called every frame
    void Update() {

    }

    private void OnApplicationQuit() {
        Debug.Log("Cleaning up resources");
        // The audio worker stops first because it ticks the engine handle that EndSession destroys
        // next. The library shuts down last.
        SG_SingletonBehaviour<SG_AudioInput>.Instance.ShutDown();
        SG_Singleton<SGComState>.Instance.OnDestroy();
        SG_Singleton<SGComState>.Instance.ShutDownAPIs();
    }
}
