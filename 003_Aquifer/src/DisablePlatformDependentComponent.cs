/*
 * On Awake, destroys every listed component when the running platform appears in
 * disabledPlatforms; on any other platform nothing changes.
 */
using UnityEngine;
using System.Collections.Generic;

public class DisablePlatformDependentComponent : MonoBehaviour
{
    [SerializeField] private List<RuntimePlatform> disabledPlatforms = new List<RuntimePlatform>();
    [SerializeField] private List<MonoBehaviour> components;
    
    private void Awake()
    {
        foreach (var platform in disabledPlatforms)
        {
            if (Application.platform == platform)
            {
                foreach (MonoBehaviour component in components)
                    Destroy(component);
            }
        }
    }
}
