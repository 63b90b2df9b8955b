using UnityEngine;

namespace Aquifer.Core.Utilities
{
    /// <summary>
    /// T is the Monobehaviour with Singleton pattern. Loosely based on: http://wiki.unity3d.com/index.php/Singleton 
    /// </summary>
    public abstract class Singleton<T> : MonoBehaviour where T : Component
    {
        private static T instance;

        /// <summary>
        /// singleton instance of T.
        /// </summary>
        public static T Instance
        {
            get
            {
                // The lookup runs only while no instance is cached, so the scene search happens
                // once per type until a lookup finds nothing; it then repeats and warns on every
                // access.
                if (instance == null)
                {
                    instance = FindObjectOfType<T>();

                    if (instance == null)
                    {
                        Debug.LogWarning(string.Format("Missing instance of: {0}", typeof(T).Name));
                    }
                }

                return instance;
            }
        }
        /// <summary>
        /// Override this (after performing your own logic) to destroy the gameobject if something already exists 
        /// </summary>
        public virtual void Awake()
        {
            // The first Awake to run, or the copy the getter already found, claims the slot. Later copies are only logged and are neither
            // destroyed nor swapped in, so Instance keeps pointing at the first one.
            if (instance == null || instance == this as T)
            {
    			Debug.Log ("Setting instance of: " + typeof(T).Name);
                instance = this as T;
            }
            else
            {
                Debug.LogError ("Might have duplicate instance: " + typeof(T).Name);
            }
        }
    }
}
