/*
 * Keeps one component of type T alive across scene loads, finding or creating it on first read of
 * Instance and registering it in Awake.
 */
using UnityEngine;

public abstract class PersistentSingleton<T> : MonoBehaviour where T : Component
{
    private static T instance;
    public static T Instance
    {
        get
        {
            if (instance == null)
            {
                instance = FindObjectOfType<T>();
                if (instance == null)
                {
                    // When the scene has no T, a GameObject named after the type is made;
                    // AddComponent runs Awake, which registers it and calls DontDestroyOnLoad.
                    GameObject obj = new GameObject();
                    obj.name = typeof(T).Name;
                    instance = obj.AddComponent<T>();
                }
            }
            return instance;
        }
    }
    public virtual void Awake()
    {
        if (instance == null || instance == this as T)
        {
            instance = this as T;
            DontDestroyOnLoad(base.gameObject);
            return;
        }
        // A later copy destroys its whole GameObject, so the first registered instance is kept.
        Destroy(base.gameObject);
    }
}
