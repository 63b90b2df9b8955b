// Stand-in for the 3-D balloon-text asset's GravityController (asset not available here): eases the object's tilt about z toward targetRotation each frame.
using UnityEngine;

public class GravityController : MonoBehaviour
{
    public float targetRotation;
    const float Speed = 2f;

    void Update()
    {
        Vector3 angles = transform.localEulerAngles;
        angles.z = Mathf.LerpAngle(angles.z, targetRotation, Mathf.Clamp01(Speed * Time.deltaTime));
        transform.localEulerAngles = angles;
    }
}
