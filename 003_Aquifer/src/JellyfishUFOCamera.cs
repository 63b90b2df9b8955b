/*
 * Keeps the camera where it is and turns it each physics step to face a spring-smoothed copy of
 * Target's position, so fast target movement is followed with a lag.
 */
using UnityEngine;
using BoingKit;

public class JellyfishUFOCamera : MonoBehaviour
{
    public Transform Target = null; // the jellyfish ufo
    // stored positions to enable dampening
    private Vector3Spring m_spring;

    private void Start()
    {
        if (Target == null)
            return;

        // Seeds the spring at the target's current position so tracking starts from there.
        m_spring.Reset(Target.transform.position);
    }

    void FixedUpdate()
    {
        if (Target == null)
            return;

        m_spring.TrackExponential(Target.transform.position, 0.5f, Time.fixedDeltaTime);
        Vector3 direction = (m_spring.Value - transform.position).normalized;
        transform.rotation = Quaternion.LookRotation(direction);
    }
}
