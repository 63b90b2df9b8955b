/*
 * Lazily creates one persistent host object so code that is not a MonoBehaviour can start
 * coroutines, which then survive scene loads.
 */
using System.Collections;
using UnityEngine;

namespace Aquifer.BelvoLio.Util
{
    public class CoroutineRunner : MonoBehaviour
    {
        private static CoroutineRunner _instance;
        public static CoroutineRunner Instance
        {
            get
            {
                // Unity's null check also catches a destroyed instance, so a new host is made.
                if (_instance == null)
                {
                    GameObject go = new GameObject("CoroutineRunner");
                    _instance = go.AddComponent<CoroutineRunner>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        public Coroutine StartRoutine(IEnumerator routine) => StartCoroutine(routine);
    }
}
