using UnityEngine;

/// <summary>
/// Marker used to find pooled pointers, so the pointer prefab must carry this component.
/// </summary>
public class PreviewPointer : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
