/*
 * Refills a dropdown with the timeline controller's character names each time it is enabled. The
 * image, caption and arrow are shown only when there is more than one character.
 */
using Aquifer.Flow;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Dropdown_CharacterOptions : MonoBehaviour
{
    public GameObject arrow;
    public int focusCharacter = -1;

    private void Start()
    {
    }

    private void Update()
    {
    }

    private void OnEnable()
    {
        Dropdown dropdown = GetComponent<Dropdown>();
        // Clearing first stops repeated enables from adding duplicate options. With zero or one
        // character the dropdown stays empty and hidden.
        dropdown.ClearOptions();
        if (AquiferTimelineController.Instance.Characters.Count > 1)
        {
            GetComponent<Image>().enabled = true;
            dropdown.captionText.enabled = true;
            arrow.SetActive(true);

            List<Dropdown.OptionData> charOptions = new List<Dropdown.OptionData>();

            for (int i = 0; i < AquiferTimelineController.Instance.Characters.Count; ++i)
            {
                Dropdown.OptionData item = new Dropdown.OptionData(AquiferTimelineController.Instance.Characters[i].CharacterName);
                charOptions.Add(item);
            }
            dropdown.AddOptions(charOptions);

            // -1 means no preset choice. Otherwise the index is set without firing onValueChanged,
            // so listeners don't react to this setup.
            if(focusCharacter != -1)
                dropdown.SetValueWithoutNotify(focusCharacter);
        }
        else
        {
            GetComponent<Image>().enabled = false;
            dropdown.captionText.enabled = false;
            arrow.SetActive(false);
        }
    }
}
