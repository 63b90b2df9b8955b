using UnityEngine;

/// <summary>
/// Empty placeholder component with no behaviour.
/// </summary>
public class StateChangeButton : MonoBehaviour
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
