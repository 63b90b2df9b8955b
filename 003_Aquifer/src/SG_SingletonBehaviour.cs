/*
 * Two singleton bases: SG_Singleton creates its plain-object instance lazily on first Instance
 * access and runs PostConstructor once, while SG_SingletonBehaviour only records a scene component
 * found during Awake and forgets it on destroy.
 */
using System;
using UnityEngine;

public abstract class SG_Singleton<Type> where Type : SG_Singleton<Type>, new()
{
    private static Type sInstance;
    private static object sLock = new object();

    protected String mTag;

    protected virtual void PostConstructor()
    {
        mTag = GetType().Name;
    }

    public static Type Instance
    {
        get
        {
            if (sInstance == null)
            {
                lock (sLock)
                {
                    // Checked again inside the lock so that two threads which both saw null still
                    // create only one instance.
                    if (sInstance == null)
                    {
                        sInstance = new Type();
                        sInstance.PostConstructor();
                    }
                }
            }

            return sInstance;
        }
    }
}

public abstract class SG_SingletonBehaviour<Type> : MonoBehaviour where Type : MonoBehaviour
{
    private static Type sInstance;

    private void Awake()
    {
        // If there is no instance, try to find it
        if (sInstance == null)
        {
            // The object found may be a different component than this one.
            sInstance = FindObjectOfType<Type>();
        }

        // If we are still not initialised, kill this game object, otherwise, initialise subclass
        if (sInstance == null)
        {
            Destroy(this);
        }
        else
        {
            onAwake();
        }
    }

    public static Type Instance
    {
        get
        {
            return sInstance;
        }
    }

    protected virtual void OnDestroy()
    {
        // Any destroyed subclass clears the shared reference, so isInitialized returns false until
        // another Awake finds one.
        sInstance = null;
    }

    protected virtual void onAwake()
    {
    }

    public static bool isInitialized()
    {
        return sInstance != null;
    }
}
