/*
 * Shows the world and local position of targetTransform every frame in a UI Text on the same
 * GameObject.
 */
using UnityEngine;

public class DebugPosition : MonoBehaviour
{
    public Transform targetTransform;

    private UnityEngine.UI.Text debugText;
    void Start()
    {
        debugText = GetComponent<UnityEngine.UI.Text>();
    }

    // Update is called once per frame
    void Update()
    {
        // When no target is assigned, the text keeps its last value.
        if (targetTransform != null)
        {
            debugText.text = $"Positions x:{targetTransform.position.x} y:{targetTransform.position.y} z:{targetTransform.position.z}" +
                $"\nLocal Position x:{targetTransform.localPosition.x} y:{targetTransform.localPosition.y} z:{targetTransform.localPosition.z}";
        }
    }
}
