/*
 * Runs the Quick Create panel around ToolboxSelectionPanel's AI recommendation. The search and
 * reroll buttons start a request and raise loadingSearch or loadingReroll; SetPreviewOptions
 * clears both flags and instantiates one item per suggestion; Update mirrors the flags onto the
 * panel, spinner and buttons every frame. FindToolboxData maps a suggestion's names onto toolbox
 * items, giving track data for one character, and AddToSceneButtonClicked copies that data onto
 * the character's timeline tracks. Other code reaches the manager through the static Instance set
 * in Awake.
 */
using System.Collections.Generic;
using System.Linq;
using Aquifer.BelvoLio;
using Aquifer.BelvoLio.Poser;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Quick Create panel: sends the typed request to the AI recommendation, shows one QuickCreateItem
/// per suggestion, and turns a suggestion's "type:name" entries into toolbox track data for one
/// character, which it places on the timeline at the playhead.
/// </summary>
public class QuickCreateManager : MonoBehaviour
{
    /// <summary>
    /// Set by the latest Awake and cleared only by the instance that holds it.
    /// </summary>
    public static QuickCreateManager Instance;

    [SerializeField] private TMP_InputField searchInput;
    [SerializeField] private Button searchButton;
    [SerializeField] private Button rerollButton;
    [SerializeField] private TMP_Text warningText;
    [SerializeField] private GameObject quickCreateItemPrefab;
    [SerializeField] private Transform quickCreateItemParent;
    [SerializeField] private GameObject previewOptionsPanel;
    [SerializeField] private GameObject loadingIndicator;

    /// <summary>
    /// Items currently shown; ResetUI destroys them and empties the list.
    /// </summary>
    public List<GameObject> instantiatedQuickCreateItems = new List<GameObject>();
    /// <summary>
    /// Set while a request runs. Either flag blocks new requests until SetPreviewOptions clears
    /// both.
    /// </summary>
    public bool loadingSearch;
    public bool loadingReroll;
    /// <summary>
    /// Whether suggestions are shown; Update shows the panel and enables reroll from it.
    /// </summary>
    public bool showPreviewOptions;

    private void Awake()
    {
        Instance = this;
        if (searchButton)
            searchButton.onClick.AddListener(SearchButtonClicked);
        if (rerollButton)
            rerollButton.onClick.AddListener(RerollButtonClicked);
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// The UI is set from the flags every frame, so code that flips a flag sees the change on the
    /// next frame.
    /// </summary>
    private void Update()
    {
        bool loading = loadingSearch || loadingReroll;
        if (previewOptionsPanel)
            previewOptionsPanel.SetActive(showPreviewOptions);
        if (loadingIndicator)
            loadingIndicator.SetActive(loading);
        if (searchButton)
            searchButton.interactable = !loading;
        if (rerollButton)
            rerollButton.interactable = !loading && showPreviewOptions;
    }

    public void SearchButtonClicked()
    {
        // Ignores the click while a request runs, or when the input field is missing or empty.
        if (loadingSearch || loadingReroll || searchInput == null || string.IsNullOrEmpty(searchInput.text))
            return;

        // Old suggestions are removed before the request starts, and a running preview is stopped.
        ResetUI(true);
        loadingSearch = true;
        if (AquiferFirebaseAnalytics.Instance != null)
            AquiferFirebaseAnalytics.Instance.SendQuickCreateQueriedEvent(searchInput.text, false, AssetLoader.Instance.LoadedKitname);
        // The returned task is discarded, so the handler returns at once and errors from the
        // request aren't observed here.
        _ = ToolboxSelectionPanel.Instance.GetAiRecommendation(searchInput.text);
    }

    public void RerollButtonClicked()
    {
        // Reroll needs no input text; the analytics event uses an empty query when the field is
        // missing.
        if (loadingSearch || loadingReroll)
            return;

        ResetUI(true);
        loadingReroll = true;
        if (AquiferFirebaseAnalytics.Instance != null)
            AquiferFirebaseAnalytics.Instance.SendQuickCreateQueriedEvent(searchInput != null ? searchInput.text : "", true, AssetLoader.Instance.LoadedKitname);
        _ = ToolboxSelectionPanel.Instance.RerollAiRecommendationAsync();
    }

    public void SetWarningText(string text)
    {
        if (warningText)
            warningText.text = text;
    }

    /// <summary>
    /// Shows one item per suggestion; an item whose names match nothing removes itself.
    /// </summary>
    public void SetPreviewOptions(List<QuickCreateItemData> options)
    {
        // Clears the old items without stopping a preview, then ends the loading state.
        ResetUI();
        loadingSearch = false;
        loadingReroll = false;
        showPreviewOptions = true;

        foreach (QuickCreateItemData option in options)
        {
            GameObject item = Instantiate(quickCreateItemPrefab, quickCreateItemParent);
            instantiatedQuickCreateItems.Add(item);
            item.GetComponent<QuickCreateItem>().SetDataAndDescription(option.description, option.toolboxItemNames);
        }
    }

    /// <summary>
    /// Removes the shown suggestions; with stopPreview set, a running preview is stopped too.
    /// </summary>
    public void ResetUI(bool stopPreview = false)
    {
        foreach (GameObject item in instantiatedQuickCreateItems)
        {
            // An item may already be destroyed, which Unity's null check reports as null.
            if (item != null)
                Destroy(item);
        }
        instantiatedQuickCreateItems.Clear();

        // After the preview stops, OnUpdateTrack(true) refreshes the timeline.
        if (stopPreview && AquiferTimelineController.Instance != null && AquiferTimelineController.Instance.previewing)
        {
            AquiferTimelineController.Instance.Stop();
            AquiferTimelineController.Instance.OnUpdateTrack(true);
        }
    }

    /// <summary>
    /// Looks up "anim:", "subpose:", "expression:", "modifier:" and "look:" names among the toolbox
    /// items. The character is the one of the first name found; names of other characters' items
    /// are skipped. Each track data starts at 0 and lasts its clip's length. Returns false when
    /// nothing was found.
    /// </summary>
    public bool FindToolboxData(List<string> toolboxItemNames, out List<FlowTrackData> trackDatas, out Character targetCharacter)
    {
        // The outputs are set first, so every return leaves them valid, with an empty list when
        // nothing matches.
        trackDatas = new List<FlowTrackData>();
        targetCharacter = null;
        // At most one copied pose per call, holding all the subposes the suggestion names.
        AnimationData subposeAnim = null;

        foreach (string itemName in toolboxItemNames ?? new List<string>())
        {
            // Entries without a colon are ignored. "anim: Wave" gives type "anim" and name "Wave";
            // only the name is trimmed, so " anim:Wave" matches no type.
            int colon = itemName.IndexOf(':');
            if (colon < 0)
                continue;
            string type = itemName.Substring(0, colon);
            string name = itemName.Substring(colon + 1).Trim();

            // The first toolbox item that matches and belongs to the chosen character is taken,
            // and the scan stops there.
            foreach (GameObject toolboxItem in ToolboxSelectionPanel.Instance.allToolboxItems)
            {
                Object data = null;
                Character character = null;
                float length = 0;

                if (type == "anim" && toolboxItem.TryGetComponent(out ToolboxSelectionItemBodyAnim anim) && anim.animData != null && anim.animData.animationName == name)
                {
                    data = anim.animData;
                    character = anim.targetCharacter;
                    length = anim.animData.ClipLength;
                }
                else if (type == "subpose" && subposeAnim == null && toolboxItem.TryGetComponent(out ToolboxSelectionItemBodyAnim poseAnim) && (targetCharacter == null || poseAnim.targetCharacter == targetCharacter) && TryGetSubpose(poseAnim.animData, name, out _))
                {
                    // The subposes of one suggestion are set on one copy of the pose that offers
                    // them.
                    subposeAnim = Instantiate(poseAnim.animData);
                    // The smart animation is copied too, so setting subposes changes neither the
                    // toolbox pose nor its smart animation.
                    subposeAnim.smartAnimation = Instantiate(poseAnim.animData.smartAnimation);
                    data = subposeAnim;
                    character = poseAnim.targetCharacter;
                    length = subposeAnim.ClipLength;
                }
                else if (type == "expression" && toolboxItem.TryGetComponent(out ToolboxSelectionItemMood mood) && mood.expressionTrackData != null && mood.expressionTrackData.moodName == name)
                {
                    data = mood.expressionTrackData;
                    // Expression and modifier items name their character, which is looked up among
                    // the timeline's characters; anim, subpose and look items hold the character
                    // directly.
                    character = FindCharacter(mood.targetCharacter);
                    // A length of 0 or less falls back to 5 seconds.
                    length = mood.expressionTrackData.length > 0 ? mood.expressionTrackData.length : 5f;
                }
                else if (type == "modifier" && toolboxItem.TryGetComponent(out ToolboxSelectionItemEmote emote) && emote.modifierTrackData != null && emote.modifierTrackData.DisplayName == name)
                {
                    data = emote.modifierTrackData;
                    character = FindCharacter(emote.targetCharacter);
                    length = emote.modifierTrackData.defaultTrackDuration;
                }
                else if (type == "look" && toolboxItem.TryGetComponent(out ToolboxSelectionItemLook look) && look.lookTrackData != null && look.lookTrackData.displayName == name)
                {
                    data = look.lookTrackData;
                    character = look.targetCharacter;
                    // Without a clip, a look lasts 1 second.
                    length = look.lookTrackData.clip != null ? look.lookTrackData.clip.length : 1f;
                }

                // Skips matches without a character and, once one is chosen, any other character's
                // items, so all the track data targets one character.
                if (data == null || character == null || (targetCharacter != null && character != targetCharacter))
                    continue;

                targetCharacter = character;
                if (type != "subpose" || trackDatas.All(x => x.obj != data))
                    trackDatas.Add(new FlowTrackData { startTime = 0, stopTime = length, obj = data });
                break;
            }

            // Runs for every subpose name. For "subpose: A" then "subpose: B", the pose is copied
            // while matching A and A is set on the copy here; for B the loop matches nothing
            // because a copy exists, and B is set on the same copy if that pose offers it.
            if (type == "subpose" && subposeAnim != null && TryGetSubpose(subposeAnim, name, out BlackboardKey key, out Subpose subpose))
                subposeAnim.smartAnimation.Blackboard.SetObject(key, subpose);
        }

        return trackDatas.Count > 0;
    }

    /// <summary>
    /// Places copies of the track data on the character's tracks, starting at the playhead.
    /// </summary>
    public void AddToSceneButtonClicked(List<FlowTrackData> trackDatas, Character character)
    {
        // Does nothing without track data or a character.
        if (trackDatas == null || trackDatas.Count == 0 || character == null)
            return;

        AquiferTimelineController timeline = AquiferTimelineController.Instance;
        if (timeline.previewing)
            timeline.Stop();

        float start = timeline.GetTime();
        // With the playhead at 10 and a longest track of 4 seconds, end is 14; a 12-second
        // timeline then grows to 15.
        float end = start + trackDatas.Max(x => x.stopTime - x.startTime);
        if (end > timeline.TimelineLength)
            timeline.SetTimelineLength(end + 1);

        foreach (FlowTrackData trackData in trackDatas)
        {
            // Each track is offset by the playhead; FindToolboxData gives startTime 0, so its
            // tracks begin at the playhead.
            float low = start + trackData.startTime;
            float high = start + trackData.stopTime;
            if (trackData.obj is AnimationData animData)
            {
                // The clip and its smart animation, when present, are placed as copies, so
                // timeline edits don't touch the toolbox data.
                AnimationData copy = Instantiate(animData);
                if (copy.smartAnimation != null)
                    copy.smartAnimation = Instantiate(copy.smartAnimation);
                character.bodyTrack.CreateTrackObject(copy, low, high);
            }
            else if (trackData.obj is ExpressionData expressionData)
            {
                // An empty hash places the mood by name. The expression track takes handle
                // positions converted from seconds, while body and look tracks take seconds.
                if (expressionData.moodHash.IsEmpty)
                    character.expressionTrack.CreateTrackObject(expressionData.moodName, TrackObject.TimeToHandleConversion(low), TrackObject.TimeToHandleConversion(high));
                else
                    character.expressionTrack.CreateTrackObject(expressionData.moodHash, TrackObject.TimeToHandleConversion(low), TrackObject.TimeToHandleConversion(high));
            }
            else if (trackData.obj is EmoteData emoteData)
            {
                // Modifiers go on the expression track as emotes.
                character.expressionTrack.CreateTrackObjectEmote(null, emoteData, TrackObject.TimeToHandleConversion(low), TrackObject.TimeToHandleConversion(high));
            }
            else if (trackData.obj is LookTrackData lookData)
            {
                character.lookTrack.CreateTrackObject(Instantiate(lookData), low, high);
            }
        }

        // After placement, blendshapes are reset and the timeline refreshed; then the suggestions
        // are cleared and the options panel hidden.
        timeline.ResetCharacterBlendshapes();
        timeline.OnUpdateTrack(true);
        if (AquiferFirebaseAnalytics.Instance != null)
            AquiferFirebaseAnalytics.Instance.SendQuickCreatePlacedEvent(AssetLoader.Instance.LoadedKitname);

        ResetUI();
        showPreviewOptions = false;
    }

    /// <summary>
    /// Matches on CharacterName. It returns null when no timeline character has that name, which
    /// makes FindToolboxData skip the item.
    /// </summary>
    private static Character FindCharacter(string characterName)
    {
        return AquiferTimelineController.Instance.Characters.Find(x => x.CharacterName == characterName);
    }

    private static bool TryGetSubpose(AnimationData animData, string displayName, out Subpose subpose)
    {
        return TryGetSubpose(animData, displayName, out _, out subpose);
    }

    /// <summary>
    /// Only poses that are flagged for Quick Create subposes and are single-pose smart animations
    /// qualify. It returns the first Subpose option, across the subpose entries of the blackboard,
    /// whose DisplayName matches, together with the key of its entry.
    /// </summary>
    private static bool TryGetSubpose(AnimationData animData, string displayName, out BlackboardKey key, out Subpose subpose)
    {
        key = default;
        subpose = null;
        if (animData == null || !animData.useSubposesInQuickCreate || !animData.IsSinglePoseSmartAnim)
            return false;

        foreach (BlackboardKey entry in animData.smartAnimation.Blackboard)
        {
            // Entries of other kinds are skipped.
            if (animData.smartAnimation.Blackboard.GetEntryKind(entry) != PoserBlackboard.ValueKind.Subpose)
                continue;
            foreach (Object option in animData.smartAnimation.Blackboard.GetObjectOptions(entry))
            {
                if (option is Subpose found && found.DisplayName == displayName)
                {
                    key = entry;
                    subpose = found;
                    return true;
                }
            }
        }
        return false;
    }
}
