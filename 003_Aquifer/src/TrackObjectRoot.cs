using UnityEngine;

/// <summary>
/// Has no behaviour; it can only serve as a marker component.
/// </summary>
public class TrackObjectRoot : MonoBehaviour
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
