using UnityEngine;

public class Dropdown_CanvasOverride : MonoBehaviour
{
    /// <summary>
    /// Runs on every enable, so the setting is reapplied each time the dropdown list is created or
    /// shown.
    /// </summary>
    private void OnEnable()
    {
        // Fix dropdown items appearing behind sibling images when opened until Unity fixes this behavior.
        GetComponent<Canvas>().overrideSorting = false;
    }
}
