/*
 * Each listed object is shown while the toggle is on and hidden while it is off; Start applies
 * this once.
 */
using UnityEngine;
using UnityEngine.UI;

public class ToggleBehavior : MonoBehaviour
{
    [SerializeField] private Toggle toggle;
    [SerializeField] private GameObject[] objectsToDisable;

    private void Start()
    {
        UpdateState();
    }

    public void UpdateState()
    {
        for(int i = 0; i < objectsToDisable.Length; i++)
        {
            objectsToDisable[i].SetActive(toggle.isOn);
        }
    }
}
