using UnityEngine;

/// <summary>
/// Holds a reference to a compatibility message; Start does nothing yet.
/// </summary>
public class CheckDeviceCompatibility : MonoBehaviour
{
    [SerializeField] private GameObject compatibilityMessage;

    // Start is called before the first frame update
    void Start()
    {
    }
}
