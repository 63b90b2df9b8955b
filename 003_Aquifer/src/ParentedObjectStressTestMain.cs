/*
 * At Start, spawns a NumObjects.x by y by z grid of Object copies centred on the world origin,
 * spreading each axis evenly across a span set by the count and Spacing.
 */
using UnityEngine;

public class ParentedObjectStressTestMain : MonoBehaviour
{
    // gameobject that will be instantiated
    public GameObject Object;
    // how many should be instanced in each dimension
    public Vector3 NumObjects;
    // spacing between each instance
    public Vector3 Spacing;
    
    public void Start()
    {
        for (int i = 0; i < (int)NumObjects.x; i++)
            for (int j = 0; j < (int)NumObjects.y; j++)
                for (int k = 0; k < (int)NumObjects.z; k++) {
                    var go = GameObject.Instantiate(Object);
                    // Each index becomes t = i/(N-1) in 0..1, then 2(t-0.5) in -1..1, then is
                    // scaled by N*Spacing: with N=3 and Spacing 1, i = 0, 1, 2 land at -3, 0, 3. A
                    // count of 1 uses t = 0.5, which puts that axis at 0.
                    go.transform.position = 2.0f * ((NumObjects.x != 1 ? i / (NumObjects.x - 1) : 0.5f) - 0.5f) * NumObjects.x * Spacing.x * Vector3.right
                                           + 2.0f * ((NumObjects.y != 1 ? j / (NumObjects.y - 1) : 0.5f) - 0.5f) * NumObjects.y * Spacing.y * Vector3.up
                                           + 2.0f * ((NumObjects.z != 1 ? k / (NumObjects.z - 1) : 0.5f) - 0.5f) * NumObjects.z * Spacing.z * Vector3.forward;
                } 
    }
}
