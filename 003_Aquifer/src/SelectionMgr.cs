/*
 * Builds two horizontal snap-scroll carousels from the current studio kit, one of stages and one
 * of characters, and tracks which entry of each is chosen. Awake wires the start button and fills
 * both lists once. After each snap, the matching handler highlights that entry, and a stage change
 * also loads that stage through AssetLoader. OnEnable reapplies the stored indices, so the
 * highlights and the loaded stage match again whenever the object is re-enabled.
 */
using System.Collections.Generic;
using Aquifer.Flow;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;


public class SelectionMgr : MonoBehaviour
{
    [SerializeField] StudioKitMgr kitMgr;
    [SerializeField] GameObject stageSelectionPrefab;
    [SerializeField] GameObject characterSelectionPrefab;
    [SerializeField] HorizontalScrollSnap stageScrollSnap;
    [SerializeField] HorizontalScrollSnap characterScrollSnap;
    [SerializeField] Button startButton;

    /// <summary>
    /// Kept in the same order as kitMgr.StudioKit.Stages, so a snap index maps directly to a stage.
    /// </summary>
    List<StageScrollSelection> stageSelections = new List<StageScrollSelection>();
    /// <summary>
    /// Character entries reuse the StageScrollSelection component; their order matches
    /// StudioKit.Characters.
    /// </summary>
    List<StageScrollSelection> characterSelections = new List<StageScrollSelection>();

    /// <summary>
    /// Defaults to 0, so the first enable highlights and loads the first stage.
    /// </summary>
    int curStageIndex;
    int curCharacterIndex;
    public Stage CurStage { get; set; }

    private void Awake()
    {
        startButton.onClick.AddListener(FinishSelection);
        PopulateScroll();
        Debug.LogWarning("THIS NEEDS TO BE REFACTORED TO USE FLOWDATA");
    }

    void PopulateScroll()
    {
        foreach (StageData stageData in kitMgr.StudioKit.Stages)
        {
            // Each instance is parented to the scroll rect's content so the snap scroller lays it
            // out; every entry starts deselected.
            var stageSelection = Instantiate(stageSelectionPrefab, stageScrollSnap._scroll_rect.content).GetComponent<StageScrollSelection>();
            stageSelection.text.text = stageData.stageName;
            stageSelection.image.sprite = stageData.previewSprite;
            stageSelection.Deselect();
            stageSelections.Add(stageSelection);
        }
        // The listener is added after all entries exist, so every index it reports has a matching
        // entry.
        stageScrollSnap.OnSelectionChangeEndEvent.AddListener(UpdateSelectedStage);

        foreach (CharacterData characterData in kitMgr.StudioKit.Characters)
        {
            var stageSelection = Instantiate(characterSelectionPrefab, characterScrollSnap._scroll_rect.content).GetComponent<StageScrollSelection>();
            stageSelection.text.text = characterData.characterName;
            stageSelection.image.sprite = characterData.previewSprite;
            stageSelection.Deselect();
            characterSelections.Add(stageSelection);
        }
        characterScrollSnap.OnSelectionChangeEndEvent.AddListener(UpdateSelectedCharacter);
    }

    private void OnEnable() {
        UpdateSelectedStage(curStageIndex);
        UpdateSelectedCharacter(curCharacterIndex);
    }

    void UpdateSelectedStage(int index)
    {
        SetSelections(stageSelections, index);
        curStageIndex = index;
        // The index is used directly on Stages, so it must lie in 0..Count-1.
        AssetLoader.Instance.LoadStage(kitMgr.StudioKit.Stages[index]);
    }

    void UpdateSelectedCharacter(int index)
    {
        SetSelections(characterSelections, index);
        curCharacterIndex = index;
    }

    /// <summary>
    /// Highlights the entry at index and deselects all others; an index outside the list leaves
    /// every entry deselected.
    /// </summary>
    void SetSelections(List<StageScrollSelection> selections, int index)
    {
        int i = 0;
        foreach (StageScrollSelection sel in selections)
        {
            if (i == index)
            {
                sel.Select();
            }
            else
            {
                sel.Deselect();
            }
            i++;
        }
    }

    /// <summary>
    /// Only logs the click.
    /// </summary>
    void FinishSelection()
    {
        Debug.Log("Start Button Clicked");
    }
}
