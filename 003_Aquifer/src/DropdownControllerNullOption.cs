/*
 * Keeps a dropdown item in step with the voices of the first timeline character. An item whose
 * label reads Null is hidden. A Text-to-Speech item is made non-interactable and half transparent
 * while that character has no valid voice. Update polls the voice count and reruns the check only
 * when it changes, and OnEnable runs the check each time the item appears.
 */
using Aquifer.Flow;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DropdownControllerNullOption : MonoBehaviour
{
    private bool previousState = false, voiceFound = false;

    void Update()
    {
        // Assumes the timeline controller has at least one character.
        Character character = Singleton<AquiferTimelineController>.Instance.Characters[0];

        voiceFound = character.ValidCharacterVoices.Count >= 1;
        if (previousState != voiceFound)
        {
            StartCoroutine(DelayRemoveOption());
            previousState = voiceFound;
        }
    }

    private void OnEnable()
    {
        StartCoroutine(DelayRemoveOption());       
    }

    IEnumerator DelayRemoveOption()
    {
        // Waits until the end of the frame so that the label read below reflects this frame's
        // changes.
        yield return new WaitForEndOfFrame();
        gameObject.SetActive(!GetComponentInChildren<TextMeshProUGUI>().text.Equals("Null"));
        if (GetComponentInChildren<TextMeshProUGUI>().text.Equals("Text-to-Speech"))
        {
            GetComponent<Toggle>().interactable = voiceFound;
            GetComponent<CanvasGroup>().alpha = voiceFound ? 1 : 0.5f;
        }
    }
}
