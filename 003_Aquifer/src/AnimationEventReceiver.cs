/*
 * Holds empty LoopStart and LoopEnd handlers; calling either does nothing.
 */
using UnityEngine;

public class AnimationEventReceiver : MonoBehaviour
{

    public void LoopStart()
    {
    }
    public void LoopEnd()
    {
    }
}
