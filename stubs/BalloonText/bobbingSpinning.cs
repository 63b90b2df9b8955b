// Stand-in for the 3-D balloon-text asset's bobbingSpinning (asset not available here): bobs the object up and down and spins it.
using UnityEngine;

public class bobbingSpinning : MonoBehaviour
{
    public float power = 0.01f;
    public float frequency = 1f;
    public Vector3 rotationSpeed = Vector3.zero;

    Vector3 origin;

    void Start() => origin = transform.localPosition;

    void Update()
    {
        transform.localPosition = origin + new Vector3(0f, Mathf.Sin(Time.time * frequency * 2f * Mathf.PI) * power, 0f);
        transform.Rotate(rotationSpeed * Time.deltaTime);
    }
}
