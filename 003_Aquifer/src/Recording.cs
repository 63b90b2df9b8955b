/*
 * Blinks a record icon while the component is enabled. A coroutine started in OnEnable turns the
 * icon on and off every blinkTime seconds until OnDisable stops it.
 */
using UnityEngine;
using System.Collections;

public class Recording : MonoBehaviour
{
    [SerializeField] private float blinkTime = 0.5f;
    [SerializeField] private GameObject recordIcon;

    private void OnEnable() {
        StartCoroutine(StartRecordAnim());
    }
    
    private void OnDisable()
    {
        StopAllCoroutines();
    }

    private IEnumerator StartRecordAnim()
    {
        while (true) {
            //Turn light on
            recordIcon.SetActive(true);
            yield return new WaitForSeconds(blinkTime);
            //Turn light off
            recordIcon.SetActive(false);
            yield return new WaitForSeconds(blinkTime);
            
            // Each cycle adds one frame, so a blinkTime of 0.5 gives a period of about one second
            // plus a frame.
            yield return null;
        }
    }
}
