/*
 * Holds one shared progress value, clamped to the range 0 to 1.
 */
using UnityEngine;


public class OperationProgress : MonoBehaviour
{
    public static float Progress = 0;

    public static void UpdateProgress(float value)
    {
        Progress = Mathf.Clamp01(value);
    }

}
