/*
 * Exposes one scene component of type T, registered in Awake or found lazily on first read of
 * Instance, but never creates one when it is missing. A missing instance is warned about once per
 * calling method, and a duplicate is only reported, not destroyed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

public abstract class Singleton<T> : MonoBehaviour where T : Component
{
    /// <summary>
    /// Methods already warned about a missing instance; it is static per closed type T, so each
    /// call site logs its warning once.
    /// </summary>
    private static HashSet<MethodBase> previouslyWarnedCallers;
    private static T instance;
    public static T Instance
    {
        get
        {
            if (instance == null)
            {
                try
                {
                    instance = FindObjectOfType<T>();
                }
                catch (UnityException)
                {
                    // A UnityException from the lookup is logged as a call off the main thread,
                    // and instance stays null.
                    Debug.LogWarning(string.Format("Singleton.Instance called from thread which is not the main thread ({0})", typeof(T).Name));
                }
                if (instance == null)
                {
                    // Frame 1 of the stack trace is the method that read Instance, and its type
                    // and name appear in the warning.
                    MethodBase method = new StackTrace().GetFrame(1).GetMethod();
                    if (previouslyWarnedCallers == null)
                    {
                        previouslyWarnedCallers = new HashSet<MethodBase>();
                    }
                    if (!previouslyWarnedCallers.Contains(method))
                    {
                        Debug.LogWarning("Missing instance of: " + typeof(T).Name + ", called from " + method.ReflectedType.FullName + "." + method.Name);
                        previouslyWarnedCallers.Add(method);
                    }
                }
            }
            return instance;
        }
    }
    public virtual void Awake()
    {
        if (instance == null || instance == this as T)
        {
            Debug.Log("Setting instance of: " + typeof(T).Name);
            instance = this as T;
            return;
        }
        // A second Awake only logs an error; the existing instance stays registered and the
        // newcomer remains alive.
        Debug.LogError("Might have duplicate instance: " + typeof(T).Name);
    }
}
