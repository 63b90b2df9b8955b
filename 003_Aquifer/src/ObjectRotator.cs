/*
 * Spins its object about the local z axis by rotationspeed degrees per second; choosing ClockWise
 * negates the speed once in Start.
 */
using UnityEngine;

public class ObjectRotator : MonoBehaviour
{
    [SerializeField] private enum RotationDirection { ClockWise, CounterClockWise};

    [SerializeField] private float rotationDeg = 360, rotationspeed = 10;

    [SerializeField] private RotationDirection rotationDirection;

    private void Start()
    {
        if (rotationDirection == RotationDirection.ClockWise)
            rotationspeed *= -1;
    }

    void Update()
    {
        float dt = rotationspeed * Time.deltaTime;

        // A counter grows by each step while under 360; once it is at or above 360, that frame
        // turns by the counter's value and resets it to 0. At speed 10 and 0.02 s frames a step is
        // 0.2°.
        if (rotationDeg < 360)
            rotationDeg += dt;
        else
        {
            dt = rotationDeg;
            rotationDeg = 0;
        }

        transform.Rotate(0,0, dt);
    }
}
