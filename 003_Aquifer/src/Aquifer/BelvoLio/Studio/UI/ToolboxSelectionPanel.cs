/*
 * Builds and filters the studio toolbox list. The Add methods create one UI item for each camera
 * shot, body animation, face capture, mood, emote, audio clip and look, and keep them in
 * allToolboxItems; some kinds also add to search tag lists and to quick-create prompt text. Each
 * tool toggle resets the shared panel state, sets currentState and runs a ToolboxFilter method,
 * which shows every item and then hides items of other kinds, other characters or other
 * categories. Dropdowns are rebuilt when the tool opens, and they rerun the filter and the search
 * through the runSearch flag. Typed searches hide items by name and tag, while the Firebase
 * callable function returns AI-chosen tags that switch matching items back on, and it also serves
 * quick-create requests and rerolls built from a kept message history. Loading a timeline or
 * quitting the flow clears all items and prompt text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Aquifer.BelvoLio.Util;
using static Aquifer.BelvoLio.Util.OpenAITypes;
using Aquifer.Firebase;
using Aquifer.Flow;
using Aquifer.Flow.Audio;
using Aquifer.Flow.UI;
using Firebase.Functions;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Aquifer.BelvoLio.Studio.UI
{
    public class ToolboxSelectionPanel : Singleton<ToolboxSelectionPanel>
    {
        /// <summary>
        /// The kind of item the panel is showing. ResetSpecializations sets it to None before any
        /// tool handler picks its own value; in None, ItemMatchesMode matches nothing and
        /// ToolboxFilterSearch only runs the plain text pass.
        /// </summary>
        private enum Tool
        {
            Face,
            Animation,
            Mood,
            Look,
            Camera,
            Audio,
            None
        }

        [Header("Available Tools")] [SerializeField]
        public Button audioFirstToolboxButton;

        /// <summary>
        /// Awake wires each toggle's value change to its tool handler. Turning a toggle off runs
        /// the same handler, which then hides the whole panel because it passes isOn to SetActive.
        /// </summary>
        [SerializeField] private Toggle faceToolboxToggle;
        [SerializeField] private Toggle moodToolboxToggle;
        [SerializeField] private Toggle lookToolboxToggle;
        [SerializeField] private Toggle animationToolboxToggle;
        [SerializeField] private Toggle cameraToolboxToggle;
        [SerializeField] private Toggle audioToolboxToggle;

        /// <summary>
        /// Extra controls shown under the list: faceSpecialization for the face tool,
        /// audioSpecialization for the audio tool. ResetSpecializations hides both before any tool
        /// shows its own.
        /// </summary>
        [Header("Specialized Tools")]
        [SerializeField] private GameObject faceSpecialization;
        [SerializeField] private GameObject audioSpecialization;
        [SerializeField] private Button audioImport;

        /// <summary>
        /// Only the mood tool uses these tabs: tab1 shows emote items and tab2 shows mood items.
        /// MoodTool adds their click listeners each time it runs, and ResetSpecializations removes
        /// them again so the listeners do not pile up.
        /// </summary>
        [SerializeField] private Button tab1;
        [SerializeField] private Button tab2;
        [SerializeField] private Color tabActive;
        [SerializeField] private Color tabInactive;

        /// <summary>
        /// Taken in Awake as the parent of audioSpecialization. It is shown together with the face
        /// or audio specialization and hidden by ResetSpecializations and ToggleQuickCreate.
        /// </summary>
        private Transform specializationContainer;

        /// <summary>
        /// ResetSpecializations closes the quick-create panel and its background, and
        /// ToggleQuickCreate flips them, so opening any tool closes quick create.
        /// </summary>
        [SerializeField] public GameObject QuickCreatePanel;
        [SerializeField] public GameObject QuickCreateButtonBackground;
        /// <summary>
        /// SetBalloonText reads this text, stores it in balloonText and shows it in the
        /// placeholder.
        /// </summary>
        [SerializeField] private TMP_Text balloonTextInput;
        [SerializeField] public TMP_Text balloonTextPlaceHolder;
        public string balloonText;

        /// <summary>
        /// Handed to each item as it is created, so that item can build its preview from
        /// previewPrefab inside this container.
        /// </summary>
        public Transform previewContainer;
        public TMPro.TextMeshProUGUI title;
        public GameObject previewPrefab;
        /// <summary>
        /// Shared by the face, look, animation and camera tools. Each of them rebuilds the options
        /// and listeners when it opens, with "All" as option 0. Filters read the selected option
        /// text, not the index.
        /// </summary>
        public TMP_Dropdown characterDropdown;
        public TMP_Dropdown categoryDropdown;
        public TMP_InputField searchBar;

        /// <summary>
        /// One prefab per item kind. Each Add method instantiates its prefab under
        /// itemTransformParent, and ClearToolbox empties that parent.
        /// </summary>
        [SerializeField] private GameObject toolboxItemBodyAnimPrefab;
        [SerializeField] private GameObject toolboxItemCameraShotPrefab;
        [SerializeField] private GameObject toolboxItemFaceCapturePrefab;
        [SerializeField] private GameObject toolboxItemAudioPrefab;
        [SerializeField] private GameObject toolboxItemMoodPrefab;
        [SerializeField] private GameObject toolboxItemEmotePrefab;
        [SerializeField] private GameObject toolboxItemLookPrefab;
        [SerializeField] private Transform itemTransformParent;
        /// <summary>
        /// Instantiated at most once by AddLoadIndicator and reused for every AI search after that.
        /// </summary>
        [SerializeField] private GameObject toolboxItemLoadingIndicatorPrefab;

        /// <summary>
        /// TimelineLoaded invokes this delegate with no null check, so it must have a subscriber
        /// before a timeline loads.
        /// </summary>
        public UnityAction OnToolboxRefreshed;

        /// <summary>
        /// Item GameObjects of every kind, in the order they were created. Filters and searches
        /// only switch these on and off; they are never removed one at a time, only all together by
        /// ClearToolbox.
        /// </summary>
        public List<GameObject> allToolboxItems = new List<GameObject>();
        /// <summary>
        /// Used by AddFaceCapture to find duplicates. Only face items go in here.
        /// </summary>
        public List<ToolboxSelectionItemFaceCapture> faceToolboxItems = new List<ToolboxSelectionItemFaceCapture>();

        /// <summary>
        /// Used by AddAudio to find duplicates by clip name.
        /// </summary>
        private List<ToolboxSelectionItemAudio> audioToolboxItems =
            new List<ToolboxSelectionItemAudio>();

        /// <summary>
        /// Compared with GetType().ToString(), which gives the class name with its namespace, so
        /// each string has to match the item's full type name exactly for the filters and Update to
        /// keep that item.
        /// </summary>
        private string itemTypeAnim =
            "Aquifer.BelvoLio.Studio.UI.ToolboxSelectionItemBodyAnim";

        private string itemTypeLook = "Aquifer.BelvoLio.Studio.UI.ToolboxSelectionItemLook";

        private string itemTypeCam =
            "Aquifer.BelvoLio.Studio.UI.ToolboxSelectionItemCameraShot";

        private string itemTypeFace = "ToolboxSelectionItemFaceCapture";
        private string itemTypeExpression = "ToolboxSelectionItemMood"; // formerly known as Moods
        private string itemTypeModifier = "Aquifer.Flow.ToolboxSelectionItemEmote";
        private string itemTypeAudio = "Aquifer.Flow.Audio.ToolboxSelectionItemAudio";

        /// <summary>
        /// Set by each tool handler after ResetSpecializations. It chooses the branch in Update,
        /// ToolboxFilterSearch, ItemMatchesMode and ResetSearch.
        /// </summary>
        private Tool currentState = Tool.None;

        /// <summary>
        /// Which mood tab is active: true for mood items (tab2), false for emote items (tab1).
        /// Clicking a tab changes it; MoodTool invokes tab2 on open, so it is true after every
        /// open.
        /// </summary>
        private bool showExpressions = false;

        /// <summary>
        /// Set by the first listener on a dropdown so the filter listener that follows reruns the
        /// search bar text. The filter clears it before searching, so the filter it calls again
        /// inside ToolboxFilterSearch does not search a second time.
        /// </summary>
        private bool runSearch = false;

        /// <summary>
        /// Built by concatenation as items are added, so a tag shared by several items appears once
        /// per item. Body and emote tags are sent to the AI search as its allowed tags.
        /// </summary>
        private List<string> allBodyAnimTags = new List<string>();
        private List<string> allEmoteTags = new List<string>();
        private List<string> allMoodTags = new List<string>();

        /// <summary>
        /// Quick-create prompt sections. Each Add method appends a newline and the asset's prompt
        /// string. CallGetAiRecommendation joins them under headings, and ClearToolbox resets them.
        /// </summary>
        private string bodyAssetsPrompt = "";
        private string moodAssetsPrompt = "";
        private string emoteAssetsPrompt = "";
        private string lookAssetsPrompt = "";
        /// <summary>
        /// Sub-pose prompt text keyed by sub-pose part index. The key is turned into a section
        /// heading through the "SubposeParts" tag names.
        /// </summary>
        private Dictionary<int, string> subposePrompts = new Dictionary<int, string>();

        /// <summary>
        /// Category filter for body animations; -1 means no filter. The category dropdown listener
        /// in AnimationTool sets it from the option text, and ToolboxFilterAnimation reads it.
        /// </summary>
        [EnumeratedString(Category = "AnimationCategories")]
        public int BodyAnimationFilterCategory = -1;

        /// <summary>
        /// Distinct FilterCategory values of the body animations added so far. The category
        /// dropdown appears only when there are two or more.
        /// </summary>
        private List<int> existingCategories = new List<int>();

        /// <summary>
        /// Messages of the last quick-create conversation. CallGetAiRecommendation replaces it,
        /// AiRecommendationResponse appends each reply, and CallGetAiReroll appends the reroll
        /// request. Rerolls do nothing while it is null or empty.
        /// </summary>
        private List<Dictionary<string, object>> _lastAiRequestHistory = null;

        /// <summary>
        /// User-facing warnings keyed by the number the quick-create reply gives after "error". An
        /// unknown number, or no number at all, falls back to key 1.
        /// </summary>
        public Dictionary<int, string> errorMsgs = new Dictionary<int, string>
        {
            { 1, "Oops--did you mean to type something else? Aquifer is English-only for now. Please try again."},
            { 2, "Currently, this experimental feature works best with short, clear descriptions of a single movement.  Please check your text and try again. We are working hard to support sequenced movements in the future product updates."},
            { 3, "Currently, this experimental feature does not support time duration descriptions. You can adjust time duration in the timeline. We are working hard to improve this feature in future product updates."},
            { 4, "At this time we cannot animate your request. This is an experimental feature and may not give you the exact results you are looking for--but we are working to quickly improve it."},
            { 5, "This is an experimental feature and may not give you the exact results you are looking for--but we are working to quickly improve it."},
            { 6, "Sorry! Your request cannot be animated at this time. Please check your input for any inappropriate language and try again"},
            { 7, "Sorry--your request does not fit within the scope of the prompt. Please try again."}
        };

        /// <summary>
        /// Holds the most recent non-empty quick-create input given to GetAiRecommendation.
        /// </summary>
        private string _quickCreateUserInput = "";
        /// <summary>
        /// The single loading indicator under the item list. It is shown while an AI search runs.
        /// </summary>
        private GameObject _loadIndicator;

        /// <summary>
        /// Subscribes to timeline load and flow quit; OnDestroy removes both subscriptions. It then
        /// wires the toggles and the import button and starts with the panel hidden.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            AquiferTimelineController.OnTimelineLoaded += TimelineLoaded;
            AquiferTimelineController.OnFlowQuit += FlowQuit;

            faceToolboxToggle.onValueChanged.AddListener((a) => FaceTool(faceToolboxToggle));
            moodToolboxToggle.onValueChanged.AddListener((a) => MoodTool(moodToolboxToggle));
            animationToolboxToggle.onValueChanged.AddListener(
                (a) => AnimationTool(animationToolboxToggle)
            );
            lookToolboxToggle.onValueChanged.AddListener((a) => LookToolbox(lookToolboxToggle));
            cameraToolboxToggle.onValueChanged.AddListener(
                (a) => CameraTool(cameraToolboxToggle)
            );
            audioToolboxToggle.onValueChanged.AddListener((a) => AudioTool(audioToolboxToggle));
            // The AudioTrack is looked up once here, and the import button's listener keeps using
            // that same instance.
            AudioTrack audioTrack = FindObjectOfType<AudioTrack>();
            audioImport.onClick.AddListener(() =>
            {
                audioTrack.ImportAudio();
            });


            // Must be set before any tool handler runs, since ResetSpecializations and the face
            // and audio tools switch this container on and off.
            specializationContainer = audioSpecialization.transform.parent;

            // The panel starts hidden; a tool toggle turning on is what shows it.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Update only runs while the panel is active. While the mood tool is open, it hides, every
        /// frame, any item that is not of the current tab's type, so items switched back on
        /// elsewhere stay hidden here. It never shows an item.
        /// </summary>
        public void Update()
        {
            if (currentState == Tool.Mood)
            {
                foreach (var item in allToolboxItems)
                {
                    if (showExpressions)
                    {
                        // On the expressions tab, only mood items may stay visible.
                        if (!item.GetComponent<ToolboxSelectionItem>().GetType()
                                .ToString().Equals(itemTypeExpression))
                        {
                            item.SetActive(false);
                        }
                    }
                    else
                    {
                        // On the modifiers tab, only emote items may stay visible.
                        if (!item.GetComponent<ToolboxSelectionItem>().GetType()
                                .ToString()
                                .Equals(itemTypeModifier)) item.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Hides the panel and turns off all tool toggles. Each toggle that changes runs its own
        /// handler.
        /// </summary>
        private void AudioFirstTool()
        {
            gameObject.SetActive(false);
            ResetToggles();
        }

        /// <summary>
        /// Opens or closes the face tool. When it opens, it shows the face specialization and, with
        /// two or more characters, a character dropdown. The category dropdown is always hidden for
        /// faces.
        /// </summary>
        private void FaceTool(Toggle getState)
        {
            ResetSpecializations();
            gameObject.SetActive(getState.isOn);
            categoryDropdown.transform.parent.gameObject.SetActive(false);
            if (getState.isOn)
            {
                currentState = Tool.Face;
                ToolboxFilterFace();
                specializationContainer.gameObject.SetActive(true);
                faceSpecialization.SetActive(true);
                // With a single character there is nothing to choose, so the dropdown stays hidden
                // and the filter uses "All".
                characterDropdown.transform.parent.gameObject.SetActive(
                    AquiferTimelineController.Instance.Characters.Count > 1
                );
                if (AquiferTimelineController.Instance.Characters.Count > 1)
                {
                    // The options are rebuilt each time so they follow the timeline's current
                    // character list. Option text is the character's name, which ToolboxFilterFace
                    // compares with each item's targetCharacter.
                    characterDropdown.ClearOptions();
                    List<string> options = new List<string>();
                    options.Add("All");
                    foreach (Character c in AquiferTimelineController.Instance.Characters)
                    {
                        options.Add(c.name);
                    }

                    characterDropdown.AddOptions(options);
                    // Clears the listeners left by whichever tool opened last. Then the runSearch
                    // flag is set before the filter runs, because listeners are called in the
                    // order they were added.
                    characterDropdown.onValueChanged.RemoveAllListeners();
                    characterDropdown.onValueChanged.AddListener((a) => { runSearch = true; });
                    characterDropdown.onValueChanged.AddListener(
                        (a) =>
                        {
                            ToolboxFilterFace(characterDropdown.options[characterDropdown.value].text);
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Opens or closes the mood tool with its two tabs. The tab listeners and the forced tab2
        /// click run even while the toggle is turning off; that click applies the expressions
        /// filter and clears the search bar.
        /// </summary>
        private void MoodTool(Toggle getState)
        {
            ResetSpecializations();
            gameObject.SetActive(getState.isOn);
            characterDropdown.transform.parent.gameObject.SetActive(false);
            categoryDropdown.transform.parent.gameObject.SetActive(false);
            tab2.gameObject.SetActive(true);
            // Tints the tabs from the showExpressions value left by the last use. The tab2 click
            // below then marks tab2 active.
            tab1.GetComponent<Image>().color = showExpressions ? tabInactive : tabActive;
            tab2.GetComponent<Image>().color = showExpressions ? tabActive : tabInactive;

            // The modifiers tab: shows only emote items and clears the search text.
            tab1.onClick.AddListener(() =>
            {
                tab1.GetComponent<Image>().color = tabActive;
                tab2.GetComponent<Image>().color = tabInactive;

                showExpressions = false;
                ToolboxFilterModifiers();
                searchBar.text = "";
            });
            tab2.onClick.AddListener(() =>
            {
                tab1.GetComponent<Image>().color = tabInactive;
                tab2.GetComponent<Image>().color = tabActive;

                showExpressions = true;
                ToolboxFilterExpressions();
                searchBar.text = "";
            });
            // tab2 is moved ahead of tab1 and clicked, so the mood tool always opens on mood
            // items. ResetSpecializations moves tab1 back to the front.
            tab2.transform.SetAsFirstSibling();
            tab2.onClick.Invoke();
            // currentState is set only after the tab click, so Update starts enforcing the tab's
            // type from here.
            if (getState.isOn)
            {
                currentState = Tool.Mood;
                if (showExpressions)
                {
                    ToolboxFilterExpressions();
                }
                else
                {
                    ToolboxFilterModifiers();
                }
            }
        }

        /// <summary>
        /// Opens or closes the look tool. It shows a character dropdown when there are two or more
        /// characters, and a category dropdown built from the body animation categories when there
        /// are two or more.
        /// </summary>
        private void LookToolbox(Toggle getState)
        {
            ResetSpecializations();
            gameObject.SetActive(getState.isOn);
            if (getState.isOn)
            {
                currentState = Tool.Look;
                ToolboxFilterLook();

                characterDropdown.transform.parent.gameObject.SetActive(
                    AquiferTimelineController.Instance.Characters.Count > 1
                );
                if (AquiferTimelineController.Instance.Characters.Count > 1)
                {
                    characterDropdown.ClearOptions();
                    List<string> options = new List<string>();
                    options.Add("All");
                    foreach (Character c in AquiferTimelineController.Instance.Characters)
                    {
                        options.Add(c.name);
                    }

                    characterDropdown.AddOptions(options);
                    characterDropdown.onValueChanged.RemoveAllListeners();
                    characterDropdown.onValueChanged.AddListener((a) => { runSearch = true; });
                    characterDropdown.onValueChanged.AddListener(
                        (a) =>
                        {
                            ToolboxFilterLook(characterDropdown.options[characterDropdown.value].text);
                        }
                    );
                }

                // The category options read "Category #" followed by each number in
                // existingCategories, after "All".
                categoryDropdown.transform.parent.gameObject.SetActive(existingCategories.Count > 1);
                if (existingCategories.Count > 1)
                {
                    categoryDropdown.ClearOptions();
                    List<string> options = new List<string>();
                    options.Add("All");
                    foreach (int cat in existingCategories)
                    {
                        options.Add("Category #" + cat);
                    }

                    categoryDropdown.AddOptions(options);
                    categoryDropdown.onValueChanged.RemoveAllListeners();
                    categoryDropdown.onValueChanged.AddListener((a) => { runSearch = true; });
                    categoryDropdown.onValueChanged.AddListener(
                        (a) =>
                        {
                            ToolboxFilterLook(characterDropdown.options.Count > 1 ? characterDropdown.options[characterDropdown.value].text : "All");
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Opens or closes the body animation tool. Its character dropdown filters by the
        /// animation's target character, and its category dropdown sets BodyAnimationFilterCategory
        /// before the filter runs again.
        /// </summary>
        private void AnimationTool(Toggle getState)
        {
            ResetSpecializations();
            gameObject.SetActive(getState.isOn);
            if (getState.isOn)
            {
                currentState = Tool.Animation;
                ToolboxFilterAnimation();

                characterDropdown.transform.parent.gameObject.SetActive(
                    AquiferTimelineController.Instance.Characters.Count > 1
                );
                if (AquiferTimelineController.Instance.Characters.Count > 1)
                {
                    characterDropdown.ClearOptions();
                    List<string> options = new List<string>();
                    options.Add("All");
                    foreach (Character c in AquiferTimelineController.Instance.Characters)
                    {
                        options.Add(c.name);
                    }

                    characterDropdown.AddOptions(options);
                    characterDropdown.onValueChanged.RemoveAllListeners();
                    characterDropdown.onValueChanged.AddListener((a) => { runSearch = true; });
                    characterDropdown.onValueChanged.AddListener(
                        (a) =>
                        {
                            ToolboxFilterAnimation(characterDropdown.options[characterDropdown.value].text);
                        }
                    );
                }

                // Shown only when the added animations use two or more categories. With one
                // category, a previous BodyAnimationFilterCategory value is kept as it is.
                categoryDropdown.transform.parent.gameObject.SetActive(existingCategories.Count > 1);
                if (existingCategories.Count > 1)
                {
                    categoryDropdown.ClearOptions();
                    List<string> options = new List<string>();
                    options.Add("All");
                    foreach (int cat in existingCategories)
                    {
                        options.Add("Category #" + cat);
                    }

                    categoryDropdown.AddOptions(options);
                    categoryDropdown.onValueChanged.RemoveAllListeners();
                    categoryDropdown.onValueChanged.AddListener((a) => { runSearch = true; });
                    categoryDropdown.onValueChanged.AddListener(
                        (a) =>
                        {
                            // The option text is "Category #" followed by the number, and that
                            // prefix is exactly 10 characters, so Substring(10) leaves only the
                            // number. For example, "Category #3" gives 3. "All" (option 0) clears
                            // the filter. This listener has to run before the filter listener
                            // below, so the filter sees the new category.
                            BodyAnimationFilterCategory = categoryDropdown.value == 0 ? -1 : int.Parse(categoryDropdown.options[categoryDropdown.value].text.Substring(10));
                        }
                    );
                    categoryDropdown.onValueChanged.AddListener(
                        (a) =>
                        {
                            // The character dropdown may have no real options when there is only
                            // one character, so "All" is used unless it has more than one option.
                            ToolboxFilterAnimation(characterDropdown.options.Count > 1 ? characterDropdown.options[characterDropdown.value].text : "All");
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Opens or closes the camera tool. It collects the distinct names of the entities that the
        /// camera shots target and offers them as a dropdown when there are two or more.
        /// </summary>
        private void CameraTool(Toggle getState)
        {
            ResetSpecializations();
            gameObject.SetActive(getState.isOn);
            categoryDropdown.transform.parent.gameObject.SetActive(false);
            if (getState.isOn)
            {
                currentState = Tool.Camera;
                ToolboxFilterCamera();

                List<string> cameraTargets = new List<string>();
                foreach (GameObject item in allToolboxItems)
                {
                    if (item.GetComponent<ToolboxSelectionItem>().GetType().ToString().Equals(itemTypeCam))
                    {
                        // cameraShotVecIndex packs two indices: x picks the camera asset and y
                        // picks the CamData entry inside it. Both are cast to int, and that
                        // entry's entity name is the shot's target.
                        string cameraTarget = CameraMgr.Instance.CameraAssets[(int)item.GetComponent<ToolboxSelectionItemCameraShot>().cameraShotVecIndex.x].CamData[(int)item.GetComponent<ToolboxSelectionItemCameraShot>().cameraShotVecIndex.y].entity.name;
                        if (!cameraTargets.Contains(cameraTarget))
                        {
                            cameraTargets.Add(cameraTarget);
                        }
                    }
                }
                // With one target or none, the dropdown is hidden and the options from the last
                // tool stay in it.
                characterDropdown.transform.parent.gameObject.SetActive(cameraTargets.Count > 1);

                if (cameraTargets.Count > 1)
                {
                    characterDropdown.ClearOptions();
                    List<string> options = new List<string>();
                    options.Add("All");
                    // The stage is listed as "Stage", not by its object name. The stage entity is
                    // named after the flow's stage prefab plus "(Clone)", which is Unity's name
                    // for an instantiated copy; for example, a prefab "Room" gives "Room(Clone)".
                    // That name is skipped below and mapped back from "Stage" in
                    // ToolboxFilterCamera.
                    options.Add("Stage");
                    foreach (string ct in cameraTargets)
                    {
                        if (!ct.Equals(AssetLoader.Instance.LoadedFlowData.flowStagePrefab.name + "(Clone)"))
                        {
                            options.Add(ct);
                        }
                    }

                    characterDropdown.AddOptions(options);
                    characterDropdown.onValueChanged.RemoveAllListeners();
                    characterDropdown.onValueChanged.AddListener((a) => { runSearch = true; });
                    characterDropdown.onValueChanged.AddListener(
                        (a) =>
                        {
                            ToolboxFilterCamera(characterDropdown.options[characterDropdown.value].text);
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Opens or closes the audio tool. Both dropdowns are hidden, and the audio specialization
        /// with its import button is shown.
        /// </summary>
        private void AudioTool(Toggle getState)
        {
            ResetSpecializations();
            gameObject.SetActive(getState.isOn);
            characterDropdown.transform.parent.gameObject.SetActive(false);
            categoryDropdown.transform.parent.gameObject.SetActive(false);
            if (getState.isOn)
            {
                currentState = Tool.Audio;
                ToolboxFilterAudio();
                audioSpecialization.SetActive(true);
                specializationContainer.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Applies the search text to the current tool. First the tool's own filter resets
        /// visibility, then SearchNameAndTags hides items that match no term. For body animations
        /// and the modifiers tab, an AI tag search is also started.
        /// </summary>
        public void ToolboxFilterSearch(string search)
        {
            switch (currentState)
            {
                case Tool.Animation:
                    // The AI search is started but not awaited. Its synchronous part shows the
                    // loading indicator and sends the request; the tags it returns are applied
                    // later, after this filter and the text search have run.
                    GetAiSearchResultsBody(search, allBodyAnimTags);
                    // The dropdown index is read only when there are options; otherwise "All" is
                    // used, so the filter keeps every character.
                    ToolboxFilterAnimation(characterDropdown.options.Count > 0 ? characterDropdown.options[characterDropdown.value].text : "All");
                    break;
                case Tool.Audio:
                    ToolboxFilterAudio();
                    break;
                case Tool.Camera:
                    ToolboxFilterCamera(characterDropdown.options.Count > 0 ? characterDropdown.options[characterDropdown.value].text : "All");
                    break;
                case Tool.Face:
                    ToolboxFilterFace(characterDropdown.options.Count > 0 ? characterDropdown.options[characterDropdown.value].text : "All");
                    break;
                case Tool.Look:
                    ToolboxFilterLook(characterDropdown.options.Count > 0 ? characterDropdown.options[characterDropdown.value].text : "All");
                    break;
                // Only the modifiers tab sends an AI search, using the emote tags. The expressions
                // tab uses the plain text search alone.
                case Tool.Mood:
                    if (showExpressions)
                    {
                        ToolboxFilterExpressions();
                    }
                    else
                    {
                        ToolboxFilterModifiers();
                        GetAiSearchResultsBody(search, allEmoteTags);
                    }

                    break;
            }

            // Runs for every state, including None, after the state's filter.
            SearchNameAndTags(search);
        }


        /// <summary>
        /// True when the item's runtime class belongs to the current tool. The mood tool accepts
        /// both mood and emote items. With no tool, nothing matches, so tag matching is skipped and
        /// only the name test below applies.
        /// </summary>
        private bool ItemMatchesMode(ToolboxSelectionItem toolboxItem)
        {
            switch (currentState)
            {
                case Tool.Animation:
                    return toolboxItem is ToolboxSelectionItemBodyAnim;

                case Tool.Audio:
                    return toolboxItem is ToolboxSelectionItemAudio;

                case Tool.Camera:
                    return toolboxItem is ToolboxSelectionItemCameraShot;

                case Tool.Face:
                    return toolboxItem is ToolboxSelectionItemFaceCapture;

                case Tool.Mood:
                    return toolboxItem is ToolboxSelectionItemMood || toolboxItem is ToolboxSelectionItemEmote;

                case Tool.Look:
                    return toolboxItem is ToolboxSelectionItemLook;

                case Tool.None:
                default:
                    return false;
            }
        }

        /// <summary>
        /// With keepExistingResults false, this only hides. Each comma-separated term is tested on
        /// its own, so an item stays visible only if every term matches its tags or its lowercased
        /// label. With true (AI results), it only shows the current tool's items whose tags match
        /// any term and hides nothing.
        /// </summary>
        private void SearchNameAndTags(string search, bool keepExistingResults = false)
        {

            // split search
            string[] searches = search.Split(",");
            // Example: "wave, jump" gives the terms "wave" and "jump". An untagged item labelled
            // "Wave Hello" passes "wave" but fails "jump", so it is hidden. An empty search gives
            // the single term "", which every label contains, so nothing is hidden.
            foreach (string s in searches)
            {
                string sTrimmed = s.Trim();

                foreach (var item in allToolboxItems)
                {
                    ToolboxSelectionItem toolboxItem = item.GetComponent<ToolboxSelectionItem>();
                    string itemText = toolboxItem.itemText.text.ToLower();
                    List<string> tags = toolboxItem.GetSearchTags();
                    // Tag matching is only tried for items of the current tool that have at least
                    // one tag. Every other item falls to the label-only test.
                    if (ItemMatchesMode(toolboxItem) && tags != null && tags.Count > 0)
                    {
                        bool tagFound = false;
                        foreach (string t in tags)
                        {
                            // Only the search term is lowered, so a tag containing capitals never
                            // matches here. The text search only keeps a match as it is; only AI
                            // results show an item again.
                            if (t.Contains(sTrimmed.ToLower()))
                            {
                                tagFound = true;
                                if (keepExistingResults) item.SetActive(true);
                                break;
                            }
                        }

                        // A matching tag is enough to keep the item; the label is checked only
                        // when no tag matched.
                        if (!keepExistingResults && !tagFound)
                        {
                            if (!itemText.Contains(sTrimmed.ToLower()))
                            {
                                item.SetActive(false);
                            }
                        }
                    }
                    else
                    {
                        // Items of other tools are usually hidden already by the tool filter. This
                        // only hides them again when their label lacks the term.
                        if (!keepExistingResults && !itemText.Contains(sTrimmed.ToLower()))
                        {
                            item.SetActive(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks the "search" prompt which of the given tags fit the input, then shows the matching
        /// items through AiSearchResultsResponse. An empty input or an empty tag list returns
        /// before the indicator is shown.
        /// </summary>
        private async Task GetAiSearchResultsBody(string inputText, List<string> systemTags)
        {
            if (string.IsNullOrEmpty(inputText) || systemTags.Count < 1)
                return;

            // The indicator is hidden in AiSearchResultsResponse, or when the call fails.
            AddLoadIndicator();

            Debug.Log("Starting ai search for: " + inputText);
            OpenAIResponse response = null;
            try
            {
                // The callable result's Data is turned into text and parsed as an OpenAIResponse.
                // A failure in the call or in the parsing lands in the catch below.
                HttpsCallableResult callResponse = await CallGetAiSearchResults(inputText, systemTags);
                response = JsonConvert.DeserializeObject<OpenAIResponse>(callResponse.Data.ToString());
                Debug.Log("calling response received " + callResponse);
            }
            catch (Exception e)
            {
                var functionsException = e as FunctionsException;
                // Only an unauthenticated error waits for reauthentication. The search is not sent
                // again.
                if (functionsException != null && functionsException.ErrorCode == FunctionsErrorCode.Unauthenticated)
                {
                    Debug.Log("Firebase Unauthenticated");
                    Debug.Log("Attempting to reauthenticate...");
                    await AuthorizationService.Instance.WaitUntilReauthenticated();
                    // response is still null here, so this call only hides the indicator and shows
                    // nothing.
                    AiSearchResultsResponse(response);
                }
                else
                {
                    // Any other error just hides the indicator and logs the message below.
                    HideLoadIndicator();
                }

                Debug.LogError(e.Message);
                return;
            }

            AiSearchResultsResponse(response);
        }

        /// <summary>
        /// The payload is promptName "search" plus input, which is a JSON string of a messages
        /// array. The array holds a system message listing the allowed tags and a user message with
        /// the search text.
        /// </summary>
        private Task<HttpsCallableResult> CallGetAiSearchResults(string searchInput, List<string> systemTags)
        {
            var callInformation = new Dictionary<string, object>();

            callInformation["promptName"] = "search";
            var callInput = new Dictionary<string, object>();
            var messageList = new List<Dictionary<string, object>>();
            var systemMessage = new Dictionary<string, object>();
            systemMessage.Add("role", "system");
            // The tags are joined with commas and no spaces, for example "system_tags:
            // wave,jump,nod". The list still has duplicates from every item that shares a tag.
            systemMessage.Add("content", "system_tags: " + string.Join(",", systemTags));
            messageList.Add(systemMessage);
            var userMessage = new Dictionary<string, object>();
            userMessage.Add("role", "user");
            userMessage.Add("content", searchInput);
            messageList.Add(userMessage);
            callInput.Add("messages", messageList);
            callInformation["input"] = JsonConvert.SerializeObject(callInput);

            // Each AI request in this panel goes to the same callable function,
            // "getAiResponseFromPrompt". Only promptName and the messages differ.
            return FirebaseFunctions.GetInstance(AuthorizationService.Instance.FirebaseAppInstance)
                .GetHttpsCallable("getAiResponseFromPrompt")
                .CallAsync(callInformation);
        }

        /// <summary>
        /// Hides the indicator first, so a null or empty response still clears it. Only the first
        /// choice's content is used, as a comma-separated search.
        /// </summary>
        public void AiSearchResultsResponse(OpenAIResponse response)
        {
            HideLoadIndicator();

            if (response?.choices is {Length: > 0})
            {
                MonoBehaviour.print(response.choices[0].message.content);
                // Passing true makes SearchNameAndTags add these items to what is already visible
                // instead of narrowing it.
                SearchNameAndTags(response.choices[0].message.content, true);
            }
        }

        /// <summary>
        /// Sends the quick-create request and passes the parsed reply to AiRecommendationResponse.
        /// Any error other than an unauthenticated one ends with a null response there, which shows
        /// the connection warning.
        /// </summary>
        public async Task GetAiRecommendation(string userInputText)
        {
            if (string.IsNullOrEmpty(userInputText))
            {
                return;
            }

            _quickCreateUserInput = userInputText;

            Debug.Log("Starting ai quick search for: " + userInputText);
            OpenAIResponse response = null;
            try
            {
                // CallGetAiRecommendation is not async, so it fills _lastAiRequestHistory with the
                // prompt and user messages before the await. AiRecommendationResponse then appends
                // to that same list.
                HttpsCallableResult callResponse =
                    await CallGetAiRecommendation(userInputText, out _lastAiRequestHistory);
                response = JsonConvert.DeserializeObject<OpenAIResponse>(callResponse.Data.ToString());
                Debug.Log("calling response received " + callResponse);
            }
            catch (Exception e)
            {
                FunctionsException functionsException = e as FunctionsException;
                if (functionsException != null && functionsException.ErrorCode == FunctionsErrorCode.Unauthenticated)
                {
                    Debug.Log("Firebase Unauthenticated");
                    Debug.Log("Attempting to reauthenticate...");
                    await AuthorizationService.Instance.WaitUntilReauthenticated();
                    // After reauthentication, the whole request is made again from the start. That
                    // rebuilds the history and handles the reply; the outer call only returns.
                    await GetAiRecommendation(userInputText);
                    return;
                }

                Debug.LogError(e.Message);
                // A null response shows the connection warning and clears the loading flags.
                AiRecommendationResponse(response);
                return;
            }

            AiRecommendationResponse(response);
        }

        /// <summary>
        /// Builds the quick-create conversation: one message holding every asset section, then the
        /// user's request. The same list is returned through reqMessageList and kept as the reroll
        /// history.
        /// </summary>
        private Task<HttpsCallableResult> CallGetAiRecommendation(string searchInput,
            out List<Dictionary<string, object>> reqMessageList)
        {
            var callInformation = new Dictionary<string, object>();

            callInformation["promptName"] = "quick-create";
            var callInput = new Dictionary<string, object>();
            reqMessageList = new List<Dictionary<string, object>>();

            // construct prompts
            StringBuilder sb = new StringBuilder("");
            // Section order: body animations, one section per sub-pose part, expressions,
            // modifiers, looks. Each asset text starts with its own newline from the Add methods.
            sb.Append("###BODY ANIMATIONS (Do not combine with sub poses)\n" + bodyAssetsPrompt + "\n"); // define body options
            foreach(KeyValuePair<int, string> entry in subposePrompts)
            {
                // The dictionary key is turned into a part name through the "SubposeParts" tag
                // list and upper-cased for the heading, so "###<PART> SUB POSES" follows for each
                // entry.
                string subposePartName = EnumeratedStringManager.Instance.GetNameForTagIndex("SubposeParts", entry.Key);
                sb.Append("###" + subposePartName.ToUpper() + " SUB POSES (Do not combine with body animations)\n " + entry.Value + "\n"); // define subpose options
            }
            sb.Append("###EXPRESSIONS (Do not choose for body animations or sub poses)\n" + moodAssetsPrompt); // define expression options
            sb.Append("###MODIFIERS\n" + emoteAssetsPrompt + "\n"); // define modifier options
            sb.Append("###LOOKS\n" + lookAssetsPrompt + "\n"); // define look options

            // Both messages are sent with the role "user"; the asset list goes first and the
            // request second.
            var systemMessage = new Dictionary<string, object>();
            systemMessage.Add("role", "user");
            systemMessage.Add("content", sb.ToString());
            reqMessageList.Add(systemMessage);

            var userMessage = new Dictionary<string, object>();
            userMessage.Add("role", "user");
            userMessage.Add("content", searchInput);
            reqMessageList.Add(userMessage);

            callInput.Add("messages", reqMessageList);
            callInformation["input"] = JsonConvert.SerializeObject(callInput);

            var test = FirebaseFunctions.GetInstance(AuthorizationService.Instance.FirebaseAppInstance)
                .GetHttpsCallable("getAiResponseFromPrompt")
                .CallAsync(callInformation);
            return test;
        }

        /// <summary>
        /// Turns each reply choice into one QuickCreateItemData and hands the list to
        /// QuickCreateManager. A missing response or empty choices shows the connection warning and
        /// clears both loading flags instead.
        /// </summary>
        public void AiRecommendationResponse(OpenAIResponse response)
        {
            if (response is not {choices: {Length: > 0}})
            {
                QuickCreateManager.Instance.SetWarningText("Oops! Something went wrong! Please check your internet connection and try again later!");
                MonoBehaviour.print("Invalid response received!");
                QuickCreateManager.Instance.loadingSearch = false;
                QuickCreateManager.Instance.loadingReroll = false;
                return;
            }

            List<QuickCreateItemData> addThese = new List<QuickCreateItemData>();

            foreach (OpenAIResponseChoice choice in response.choices)
            {
                MonoBehaviour.print(choice.message.content);
                // Every choice is recorded in the history before it is parsed, so a reroll sends
                // the earlier answers back, including error replies.
                _lastAiRequestHistory.Add(GetDictionaryFromChatMessage(choice.message));
                QuickCreateItemData quickCreateItem = new QuickCreateItemData();

                string input = choice.message.content;
                // Any choice containing "error" anywhere stops the whole response: no preview
                // options are set, and the loading flags are cleared.
                if (input.Contains("error"))
                {
                    // The first run of digits in the text is the error code. For example, "error
                    // 3" gives 3 and shows errorMsgs[3], while "error 12" has no entry and falls
                    // back to errorMsgs[1].
                    Match match = new Regex(@"\d+").Match(input);
                    if (match.Success)
                    {
                        int errorCode = int.Parse(match.Value);
                        if (errorMsgs.ContainsKey(errorCode))
                        {
                            QuickCreateManager.Instance.SetWarningText(errorMsgs[errorCode]);
                        }
                        else
                        {
                            QuickCreateManager.Instance.SetWarningText(errorMsgs[1]);
                        }
                    }
                    else
                    {
                        // error received with no number
                        QuickCreateManager.Instance.SetWarningText(errorMsgs[1]);
                    }

                    QuickCreateManager.Instance.loadingSearch = false;
                    QuickCreateManager.Instance.loadingReroll = false;
                    return;
                }



                // Each pattern takes the text between quotes after its label. Straight or curly
                // quotes are accepted, and the text may not contain a quote. For example, 'anim:
                // "wave"' captures "wave", which is stored below as "anim:wave".
                string individualAnimPattern = "anim:\\s*[“\"]([^“\"]*)[”\"]";
                string individualSubposePattern = "subpose:\\s*[“\"]([^“\"]*)[”\"]";
                string individualExpressionPattern = "expression:\\s*[“\"]([^“\"]*)[”\"]";
                string individualModifierPattern = "modifier:\\s*[“\"]([^“\"]*)[”\"]";
                string individualLookPattern = "look:\\s*[“\"]([^“\"]*)[”\"]";

                string descriptionPattern = "desc:\\s*[“\"]([^“\"]*)[”\"]";

                List<string> anims = new List<string>();
                List<string> subposes = new List<string>();
                List<string> expressions = new List<string>();
                List<string> modifiers = new List<string>();
                List<string> looks = new List<string>();

                string description = string.Empty;

                // Every occurrence is collected, so one choice may name several items of a kind.
                // The prefix tells QuickCreateManager which kind each name is.
                foreach (Match match in Regex.Matches(input, individualAnimPattern))
                {
                    anims.Add("anim:" + match.Groups[1].Value);
                }

                foreach (Match match in Regex.Matches(input, individualSubposePattern))
                {
                    subposes.Add("subpose:" + match.Groups[1].Value);
                }

                foreach (Match match in Regex.Matches(input, individualExpressionPattern))
                {
                    expressions.Add("expression:" + match.Groups[1].Value);
                }

                foreach (Match match in Regex.Matches(input, individualLookPattern))
                {
                    looks.Add("look:" + match.Groups[1].Value);
                }

                foreach (Match match in Regex.Matches(input, individualModifierPattern))
                {
                    modifiers.Add("modifier:" + match.Groups[1].Value);
                }

                // filter out duplicate AI modifiers
                for (int modifierIndex = modifiers.Count - 1; modifierIndex > 0; modifierIndex--)
                {
                    // Only neighbouring repeats are removed, walking from the end. Example: nod,
                    // nod, smile becomes nod, smile, while nod, smile, nod is kept. Modifiers
                    // containing "blink" may repeat.
                    if (modifiers[modifierIndex] == modifiers[modifierIndex - 1] &&
                        !modifiers[modifierIndex].Contains("blink"))
                    {
                        Debug.Log("AI chose the same modifier twice, removing one!");
                        modifiers.RemoveAt(modifierIndex);
                    }
                }

                // Extract the description
                Match descriptionMatch = Regex.Match(input, descriptionPattern);

                // Only the first description is used. Without one, the item gets an empty
                // description and is still added.
                if (descriptionMatch.Success)
                {
                    description = descriptionMatch.Groups[1].Value;
                }
                else
                {
                    Debug.Log("Error parsing AI suggestion description!");
                }

                // Ensure at least one of anim, subpose, expression, or modifier is present
                if (anims.Count == 0 && subposes.Count == 0 && expressions.Count == 0 && modifiers.Count == 0)
                {
                    // A choice that names only looks, or nothing, is skipped. The other choices in
                    // the response still go through.
                    Debug.LogError("Failed to parse any anim, expression, or modifier from content: " + input);
                    continue;
                }

                // This warning is set once for each accepted choice and replaces any earlier
                // warning text.
                QuickCreateManager.Instance.SetWarningText("This is an experimental feature and may not give you the exact results you are looking for--but we are working to quickly improve it.");

                quickCreateItem.description = description;
                // Names go in kind order, anims first and looks last, whatever order the reply
                // used.
                quickCreateItem.toolboxItemNames = new List<string>();
                quickCreateItem.toolboxItemNames.AddRange(anims);
                quickCreateItem.toolboxItemNames.AddRange(subposes);
                quickCreateItem.toolboxItemNames.AddRange(expressions);
                quickCreateItem.toolboxItemNames.AddRange(modifiers);
                quickCreateItem.toolboxItemNames.AddRange(looks);

                addThese.Add(quickCreateItem);
            }

            // Called even when every choice was skipped, in which case the list is empty.
            QuickCreateManager.Instance.SetPreviewOptions(addThese);
        }


        /// <summary>
        /// Reads each public property of the object by reflection into a name-to-value dictionary.
        /// </summary>
        public static Dictionary<string, object> ConvertToDictionary(object obj)
        {
            return obj.GetType()
                .GetProperties()
                .ToDictionary(prop => prop.Name, prop => prop.GetValue(obj));
        }

        /// <summary>
        /// Gives a reply the same role and content shape as the request messages, so it can go back
        /// into the history.
        /// </summary>
        public static Dictionary<string, object> GetDictionaryFromChatMessage(ChatMessage message)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            dictionary.Add("role", message.role);
            dictionary.Add("content", message.content);
            return dictionary;
        }

        /// <summary>
        /// Asks the quick-create prompt for a different answer by resending the kept conversation.
        /// It needs a previous GetAiRecommendation; otherwise it returns at once without clearing
        /// any loading flag.
        /// </summary>
        public async Task RerollAiRecommendationAsync()
        {
            if (_lastAiRequestHistory == null || _lastAiRequestHistory.Count < 1)
            {
                return;
            }

            Debug.Log("Starting ai reroll search...");
            OpenAIResponse response = null;
            try
            {
                HttpsCallableResult callResponse = await CallGetAiReroll();
                response = JsonConvert.DeserializeObject<OpenAIResponse>(callResponse.Data.ToString());
                Debug.Log("calling response received " + callResponse.Data);
            }
            catch (FunctionsException e)
            {
                // On an unauthenticated error, it reauthenticates and tries once more. If that
                // also fails, response stays null.
                if (e.ErrorCode == FunctionsErrorCode.Unauthenticated)
                {
                    try
                    {
                        Debug.Log("Firebase Unauthenticated");
                        Debug.Log("Attempting to reauthenticate...");
                        await AuthorizationService.Instance.WaitUntilReauthenticated();
                        HttpsCallableResult callResponse = await CallGetAiReroll();
                        response = JsonConvert.DeserializeObject<OpenAIResponse>(callResponse.Data.ToString());
                        Debug.Log("calling response received " + callResponse.Data);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogError(exception.Message);
                    }
                }
                else
                {
                    Debug.LogError(e.Message);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.Message);
            }

            // Every path ends here, so a failure reaches the null branch of
            // AiRecommendationResponse and shows the connection warning.
            AiRecommendationResponse(response);
        }

        /// <summary>
        /// The request message is appended to the kept history itself, so each reroll makes the
        /// conversation longer by this message and by the replies added in
        /// AiRecommendationResponse.
        /// </summary>
        private Task<HttpsCallableResult> CallGetAiReroll()
        {
            var callInformation = new Dictionary<string, object>();

            callInformation["promptName"] = "quick-create";
            var callInput = new Dictionary<string, object>();

            var userMessage = new Dictionary<string, object>();
            userMessage.Add("role", "user");
            userMessage.Add("content", "give an alternative result");
            _lastAiRequestHistory.Add(userMessage);

            callInput.Add("messages", _lastAiRequestHistory);
            callInformation["input"] = JsonConvert.SerializeObject(callInput);

            return FirebaseFunctions.GetInstance(AuthorizationService.Instance.FirebaseAppInstance)
                .GetHttpsCallable("getAiResponseFromPrompt")
                .CallAsync(callInformation);
        }

        /// <summary>
        /// Shows only face items, and only those for the given character unless it is "All". Face
        /// items store their character as a name string, which is compared with the dropdown text.
        /// </summary>
        public void ToolboxFilterFace(string character = "All")
        {
            ToolboxFilterNone();
            foreach (var item in allToolboxItems)
            {
                if (!item.GetComponent<ToolboxSelectionItem>().GetType().ToString()
                        .Equals(itemTypeFace))
                {
                    item.SetActive(false);
                    continue;
                }

                // The character test is skipped for "All", so each face item of any character
                // stays visible.
                if (!item.GetComponent<ToolboxSelectionItemFaceCapture>().targetCharacter
                        .Equals(character) && !character.Equals("All"))
                {
                    item.SetActive(false);
                }
            }

            if (!character.Equals("All"))
            {
                title.text = "Voice: " + character;
            }
            else
            {
                title.text = "Voice";
            }

            // The flag is cleared before the search, because ToolboxFilterSearch calls this filter
            // again. Clearing it first stops that inner call from searching a second time.
            if (runSearch)
            {
                runSearch = false;
                ToolboxFilterSearch(searchBar.text);
            }
        }

        /// <summary>
        /// Shows only mood items, the expressions tab of the mood tool. It has no character filter.
        /// </summary>
        public void ToolboxFilterExpressions()
        {
            Debug.Log("ToolboxFilterExpressions");
            ToolboxFilterNone();
            foreach (var item in allToolboxItems)
            {
                if (!item.GetComponent<ToolboxSelectionItem>().GetType().ToString()
                        .Equals(itemTypeExpression))
                {
                    item.SetActive(false);
                }
            }

            title.text = "Modifiers";
            if (runSearch)
            {
                runSearch = false;
                ToolboxFilterSearch(searchBar.text);
            }
        }

        /// <summary>
        /// Shows only emote items, the modifiers tab of the mood tool.
        /// </summary>
        public void ToolboxFilterModifiers()
        {
            Debug.Log("ToolboxFilterModifiers");
            ToolboxFilterNone();
            foreach (var item in allToolboxItems)
            {
                if (!item.GetComponent<ToolboxSelectionItem>().GetType().ToString()
                        .Equals(itemTypeModifier))
                {
                    item.SetActive(false);
                }
            }

            title.text = "Modifiers";
            if (runSearch)
            {
                runSearch = false;
                ToolboxFilterSearch(searchBar.text);
            }
        }

        /// <summary>
        /// Shows body animation items for the chosen character and, when
        /// BodyAnimationFilterCategory is 0 or more, only that category.
        /// </summary>
        public void ToolboxFilterAnimation(string character = "All")
        {
            ToolboxFilterNone();
            foreach (var item in allToolboxItems)
            {
                if (!item.GetComponent<ToolboxSelectionItem>().GetType()
                    .ToString()
                    .Equals(itemTypeAnim))
                {
                    item.SetActive(false);
                    continue;
                }

                var itemBodyAnim = item.GetComponent<ToolboxSelectionItemBodyAnim>();

                // Read as (wrong character and not "All") or (category filter set and category
                // differs). Example: character "All" with category 2 hides an item of category 3
                // and keeps one of category 2 for every character.
                if (
                    !itemBodyAnim.targetCharacter.name.Equals(character)
                    && !character.Equals("All")
                    ||
                    (BodyAnimationFilterCategory >= 0 && itemBodyAnim.animData.FilterCategory != BodyAnimationFilterCategory)
                )
                {
                    item.SetActive(false);
                }
            }

            if (!character.Equals("All"))
            {
                title.text = "Body Animations: " + character;
            }
            else
            {
                title.text = "Body Animations";
            }

            if (runSearch)
            {
                runSearch = false;
                ToolboxFilterSearch(searchBar.text);
            }
        }

        /// <summary>
        /// Shows look items, keeping only those whose target character's name equals the given one
        /// unless it is "All".
        /// </summary>
        public void ToolboxFilterLook(string character = "All")
        {
            Debug.Log("ToolboxFilterLooks");
            ToolboxFilterNone();
            foreach (var item in allToolboxItems)
            {
                if (
                    !item.GetComponent<ToolboxSelectionItem>()
                        .GetType()
                        .ToString()
                        .Equals(itemTypeLook)
                )
                {
                    item.SetActive(false);
                }
                else
                {
                    if (
                        !item.GetComponent<ToolboxSelectionItemLook>()
                            .targetCharacter.name.Equals(character)
                        && !character.Equals("All")
                    )
                    {
                        item.SetActive(false);
                    }
                }
            }

            if (!character.Equals("All"))
            {
                title.text = "Eye Movements: " + character;
            }
            else
            {
                title.text = "Eye Movements";
            }

            if (runSearch)
            {
                runSearch = false;
                ToolboxFilterSearch(searchBar.text);
            }
        }

        /// <summary>
        /// Shows camera shot items whose target entity name equals target. "All" keeps all of them,
        /// and "Stage" is turned back into the stage clone name first.
        /// </summary>
        public void ToolboxFilterCamera(string target = "All")
        {
            ToolboxFilterNone();
            foreach (var item in allToolboxItems)
            {
                if (!item.GetComponent<ToolboxSelectionItem>().GetType().ToString()
                        .Equals(itemTypeCam))
                {
                    item.SetActive(false);
                    continue;
                }

                if (!target.Equals("All"))
                {
                    // "Stage" stands for the stage prefab's name plus "(Clone)", the same name
                    // CameraTool left out of the options.
                    string actualTargetString = target.Equals("Stage") ? AssetLoader.Instance.LoadedFlowData.flowStagePrefab.name + "(Clone)" : target;
                    if (!CameraMgr.Instance.CameraAssets[(int)item.GetComponent<ToolboxSelectionItemCameraShot>().cameraShotVecIndex.x].CamData[(int)item.GetComponent<ToolboxSelectionItemCameraShot>().cameraShotVecIndex.y].entity.name.Equals(actualTargetString))
                    {
                        item.SetActive(false);
                    }
                }
            }

            if (!target.Equals("All"))
            {
                title.text = "Shots: " + target;
            }
            else
            {
                title.text = "Shots";
            }

            if (runSearch)
            {
                runSearch = false;
                ToolboxFilterSearch(searchBar.text);
            }
        }

        /// <summary>
        /// Shows only audio items. There is no character or category filter.
        /// </summary>
        public void ToolboxFilterAudio()
        {
            ToolboxFilterNone();
            foreach (var item in allToolboxItems)
            {
                if (!item.GetComponent<ToolboxSelectionItem>().GetType().ToString()
                        .Equals(itemTypeAudio))
                {
                    item.SetActive(false);
                }
            }

            title.text = "Audio";
            if (runSearch)
            {
                runSearch = false;
                ToolboxFilterSearch(searchBar.text);
            }
        }

        /// <summary>
        /// Switches every item back on. Each ToolboxFilter method starts with this, then hides what
        /// it does not want. The title set here is replaced by the caller.
        /// </summary>
        public void ToolboxFilterNone()
        {
            foreach (var item in allToolboxItems)
            {
                item.SetActive(true);
            }

            title.text = "All Assets";
        }

        /// <summary>
        /// Puts the shared controls back to neutral before a tool opens: no current tool, empty
        /// search, specializations hidden, tab1 first, both tab listener lists cleared, tab2
        /// hidden, and quick create closed.
        /// </summary>
        public void ResetSpecializations()
        {
            currentState = Tool.None;
            searchBar.text = "";
            faceSpecialization.SetActive(false);
            audioSpecialization.SetActive(false);
            specializationContainer.gameObject.SetActive(false);
            tab1.transform.SetAsFirstSibling();
            // Without this, MoodTool would add another pair of tab listeners on each open, and a
            // click would run the filter several times.
            tab1.onClick.RemoveAllListeners();
            tab2.onClick.RemoveAllListeners();
            tab2.gameObject.SetActive(false);
            tab1.GetComponent<Image>().color = tabInactive;
            // Quick create is closed whenever a tool opens or closes.
            if (QuickCreatePanel.activeSelf)
            {
                QuickCreatePanel.SetActive(false);
                QuickCreateButtonBackground.SetActive(false);
            }
        }

        /// <summary>
        /// Clears the search bar and reapplies only the current tool's filter, with the selected
        /// dropdown option or "All". Neither the text search nor the AI search runs.
        /// </summary>
        public void ResetSearch()
        {
            searchBar.text = "";
            switch (currentState)
            {
                case Tool.Animation:
                    ToolboxFilterAnimation(characterDropdown.options.Count > 0 ? characterDropdown.options[characterDropdown.value].text : "All");
                    break;
                case Tool.Audio:
                    ToolboxFilterAudio();
                    break;
                case Tool.Camera:
                    ToolboxFilterCamera(characterDropdown.options.Count > 0 ? characterDropdown.options[characterDropdown.value].text : "All");
                    break;
                case Tool.Face:
                    ToolboxFilterFace(characterDropdown.options.Count > 0 ? characterDropdown.options[characterDropdown.value].text : "All");
                    break;
                case Tool.Look:
                    ToolboxFilterLook(characterDropdown.options.Count > 0 ? characterDropdown.options[characterDropdown.value].text : "All");
                    break;
                case Tool.Mood:
                    if (showExpressions)
                    {
                        ToolboxFilterExpressions();
                    }
                    else
                    {
                        ToolboxFilterModifiers();
                    }

                    break;
            }
        }

        /// <summary>
        /// Turns off every tool toggle, resets the same controls as ResetSpecializations, then
        /// opens quick create if it was closed and closes it if it was open.
        /// </summary>
        public void ToggleQuickCreate()
        {
            // Turning toggles off runs their handlers, which close quick create through
            // ResetSpecializations. The check below then sees it closed and opens it.
            ResetToggles();
            currentState = Tool.None;
            searchBar.text = "";
            faceSpecialization.SetActive(false);
            audioSpecialization.SetActive(false);
            specializationContainer.gameObject.SetActive(false);
            tab1.transform.SetAsFirstSibling();
            tab1.onClick.RemoveAllListeners();
            tab2.onClick.RemoveAllListeners();
            tab2.gameObject.SetActive(false);
            tab1.GetComponent<Image>().color = tabInactive;
            if (QuickCreatePanel.activeSelf)
            {
                QuickCreatePanel.SetActive(false);
                QuickCreateButtonBackground.SetActive(false);
            }
            else
            {
                QuickCreatePanel.SetActive(true);
                QuickCreateButtonBackground.SetActive(true);
            }
        }

        /// <summary>
        /// Setting isOn fires onValueChanged only for toggles whose value changes. So only the tool
        /// that was on runs its handler and hides the panel.
        /// </summary>
        public void ResetToggles()
        {
            faceToolboxToggle.isOn = false;
            moodToolboxToggle.isOn = false;
            animationToolboxToggle.isOn = false;
            cameraToolboxToggle.isOn = false;
            audioToolboxToggle.isOn = false;
            lookToolboxToggle.isOn = false;
        }

        /// <summary>
        /// Adds one camera shot item. cameraVecIndex is stored as given and later read as asset
        /// index in x and CamData index in y. Duplicates are not checked.
        /// </summary>
        public void AddCameraShot(string shotName, Vector2 cameraVecIndex)
        {
            var cameraShotUiElement = Instantiate(
                toolboxItemCameraShotPrefab,
                itemTransformParent
            );
            var cameraShotUiInteractable =
                cameraShotUiElement.GetComponent<ToolboxSelectionItemCameraShot>();
            cameraShotUiInteractable.previewContainer = previewContainer;
            cameraShotUiInteractable.previewPrefab = previewPrefab;
            cameraShotUiInteractable.cameraShotVecIndex = cameraVecIndex;
            cameraShotUiInteractable.SetText(shotName);
            allToolboxItems.Add(cameraShotUiElement);
        }

        /// <summary>
        /// Adds one body animation item for the track's character and records its category, search
        /// tags and prompt text. Duplicates are not checked.
        /// </summary>
        public void AddBodyAnim(string animName, AnimationData animData, BodyTrack track)
        {
            var bodyAnim = Instantiate(toolboxItemBodyAnimPrefab, itemTransformParent);
            var trackInteractable = bodyAnim.GetComponent<ToolboxSelectionItemBodyAnim>();
            trackInteractable.previewContainer = previewContainer;
            trackInteractable.previewPrefab = previewPrefab;
            trackInteractable.Initialize(track);
            trackInteractable.animData = animData;
            trackInteractable.targetCharacter = track.characterTracksController.TrackCharacter;
            trackInteractable.SetText(animName);
            trackInteractable.UpdateVisuals();

            // existingCategories keeps each category once; for example, categories 1, 1, 3 give
            // two entries and show the category dropdown.
            if (!existingCategories.Contains(trackInteractable.animData.FilterCategory)) existingCategories.Add(trackInteractable.animData.FilterCategory);

            allToolboxItems.Add(bodyAnim);
            // Tags are appended without removing repeats, so allBodyAnimTags can hold the same tag
            // several times.
            allBodyAnimTags = allBodyAnimTags.Concat(animData.searchTags).ToList();

            bodyAssetsPrompt += "\n" + animData.GetPromptString();
            // Each animation that uses sub-poses replaces the whole dictionary, so the last such
            // animation added decides the sub-pose sections of the quick-create prompt.
            if (animData.useSubposesInQuickCreate)
            {
                subposePrompts = animData.GetSubposePromptStrings();
            }
        }

        /// <summary>
        /// Makes the indicator the first time it is needed and reuses it after that.
        /// </summary>
        private void AddLoadIndicator()
        {
            // Unity's bool test on an object is false for a destroyed object as well as for null,
            // so a new indicator is made if the old one was destroyed.
            if (!_loadIndicator)
            {
                _loadIndicator = Instantiate(toolboxItemLoadingIndicatorPrefab, itemTransformParent);
            }

            _loadIndicator.SetActive(true);
        }

        /// <summary>
        /// Expects AddLoadIndicator to have run at least once, since _loadIndicator is only set
        /// there.
        /// </summary>
        private void HideLoadIndicator()
        {
            _loadIndicator.SetActive(false);
        }

        /// <summary>
        /// Adds a face capture item unless an equal one exists. Default faces are equal when their
        /// animation names match; other faces are equal when their audio file names match without
        /// extension. A default face never matches a non-default one.
        /// </summary>
        public void AddFaceCapture(
            string captureName,
            FaceData faceData,
            float duration,
            string characterTarget
        )
        {
            bool addNewFace = true;
            foreach (ToolboxSelectionItemFaceCapture item in faceToolboxItems)
            {
                if (faceData.isDefault && item.isDefault)
                {
                    if (faceData.animationName.Equals(item.faceCaptureName))
                    {
                        addNewFace = false;
                        break;
                    }
                }
                else if (!faceData.isDefault && !item.isDefault)
                {
                    // The new face's source path decides which path is compared. If it has none,
                    // audioDataPath is compared; otherwise sourceAudioDataPath, and existing items
                    // without that path are passed over.
                    string[] parts;
                    string[] itemParts;

                    // Some FaceData audio clips might not have a source audio data path--in this case
                    // we need to fall back to the audio clip filename, which would be in the audioDataPath
                    string audioClipName;
                    string itemAudioClipName;
                    if (string.IsNullOrEmpty(faceData.sourceAudioDataPath))
                    {
                        // No audio data; nothing to do with this one
                        if (string.IsNullOrEmpty(item.data.audioDataPath))
                        {
                            continue;
                        }

                        parts = faceData.audioDataPath.Split(System.IO.Path.DirectorySeparatorChar);
                        itemParts =
                            item.data.audioDataPath.Split(
                                System.IO.Path.DirectorySeparatorChar
                            );
                    }
                    else
                    {
                        // An existing item without a source path is skipped here too.
                        if (string.IsNullOrEmpty(item.data.sourceAudioDataPath))
                        {
                            continue;
                        }

                        parts =
                            faceData.sourceAudioDataPath.Split(System.IO.Path.DirectorySeparatorChar);
                        itemParts =
                            item.data.sourceAudioDataPath.Split(
                                System.IO.Path.DirectorySeparatorChar
                            );
                    }

                    // Takes the last path part and cuts it at the first dot. For example, "lines"
                    // + separator + "take1.wav" gives "take1", so the same clip in another folder
                    // counts as a duplicate.
                    audioClipName = parts[parts.Length - 1].Split(".")[0];
                    itemAudioClipName = itemParts[itemParts.Length - 1].Split(".")[0];
                    if (audioClipName.Equals(itemAudioClipName))
                    {
                        addNewFace = false;
                        break;
                    }
                }
            }

            if (addNewFace)
            {
                GameObject faceCapture = Instantiate(toolboxItemFaceCapturePrefab, itemTransformParent);
                ToolboxSelectionItemFaceCapture item = faceCapture.GetComponent<ToolboxSelectionItemFaceCapture>();
                item.previewContainer = previewContainer;
                item.previewPrefab = previewPrefab;
                item.editButton.SetActive(!faceData.isDefault);
                // The item gets its own FaceData object with the fields assigned one by one.
                // Reference fields such as the clips still point at the same objects as faceData.
                FaceData newData = ScriptableObject.CreateInstance<FaceData>();
                newData.animationName = faceData.animationName;
                newData.isDefault = faceData.isDefault;
                newData.animClip = faceData.animClip;
                newData.audioClip = faceData.audioClip;
                newData.audioDataPath = faceData.audioDataPath;
                newData.audioVolume = faceData.audioVolume;
                newData.blendShapeCount = faceData.blendShapeCount;
                newData.expressionIndex = faceData.expressionIndex;
                newData.faceDataPath = faceData.faceDataPath;
                newData.autoGenerated = faceData.autoGenerated;
                newData.renderAudioOffset = faceData.renderAudioOffset;
                newData.runtimeFaceAnimationData = faceData.runtimeFaceAnimationData;
                newData.notSpeakingTimes = faceData.notSpeakingTimes;
                newData.sourceAudioDataPath = faceData.sourceAudioDataPath;
                newData.suppressHeadRotations = faceData.suppressHeadRotations;
                item.data = newData;
                item.faceAudio = newData.audioClip;
                // When no clip is set yet, the timeline controller is asked to find the audio for
                // this data and item.
                if (item.faceAudio == null)
                {
                    AquiferTimelineController.Instance.FindAudioForFaceItems(newData, item);
                }
                item.faceCaptureName = captureName;
                item.duration = duration;
                item.targetCharacter = characterTarget;
                item.isDefault = newData.isDefault;
                item.SetText(captureName);
                allToolboxItems.Add(faceCapture);
                // Kept in faceToolboxItems as well, so later calls can check it for duplicates.
                faceToolboxItems.Add(faceCapture.GetComponent<ToolboxSelectionItemFaceCapture>());
            }
        }

        /// <summary>
        /// Adds a mood item for the track's character unless an item already shows the label
        /// "&lt;character name&gt; &lt;mood name&gt;", for example "Robot Happy". It also collects
        /// the mood's tags and prompt text.
        /// </summary>
        public void AddMood(ExpressionData expresstionTrackData, ExpressionTrack track)
        {
            bool addNewMood = true;
            foreach (var item in allToolboxItems)
            {
                // The check reads the first TextMeshProUGUI under each item of any kind, so it
                // depends on that child being the label set by SetText.
                if (
                    item.GetComponentInChildren<TextMeshProUGUI>()
                        .text.Equals(
                            track.characterTracksController.TrackCharacter.GetName()
                                + " "
                                + expresstionTrackData.moodName
                        )
                )
                {
                    addNewMood = false;
                    break;
                }
            }

            if (addNewMood)
            {
                var mood = Instantiate(toolboxItemMoodPrefab, itemTransformParent);
                ToolboxSelectionItemMood item = mood.GetComponent<ToolboxSelectionItemMood>();
                item.previewContainer = previewContainer;
                item.previewPrefab = previewPrefab;
                item.Initialize(track);
                item.targetCharacter = track.characterTracksController.TrackCharacter.CharacterName;
                item.expressionTrackData = expresstionTrackData;
                item.SetText(
                    track.characterTracksController.TrackCharacter.GetName()
                    + " "
                    + expresstionTrackData.moodName
                );
                allToolboxItems.Add(mood);
                // Only new moods add tags and prompt text, so a duplicate does not repeat them in
                // the quick-create prompt.
                allMoodTags = allMoodTags.Concat(expresstionTrackData.searchTags).ToList();

                moodAssetsPrompt += "\n" + expresstionTrackData.GetPromptString();
            }
        }

        /// <summary>
        /// Adds an emote item, which the toolbox shows under "Modifiers", unless its label already
        /// exists. Its tags feed the modifiers-tab AI search and its text feeds the modifiers
        /// section of the prompt.
        /// </summary>
        public void AddEmote(EmoteData emoteData, ExpressionTrack track)
        {
            bool addNewEmote = true;
            foreach (var item in allToolboxItems)
            {
                // Duplicates are found by the shown label, "<character name> <display name>".
                if (
                    item.GetComponentInChildren<TextMeshProUGUI>()
                        .text.Equals(
                            track.characterTracksController.TrackCharacter.GetName()
                                + " "
                                + emoteData.DisplayName
                        )
                )
                {
                    addNewEmote = false;
                    break;
                }
            }

            if (addNewEmote)
            {
                var mod = Instantiate(toolboxItemEmotePrefab, itemTransformParent);
                ToolboxSelectionItemEmote item = mod.GetComponent<ToolboxSelectionItemEmote>();
                item.previewContainer = previewContainer;
                item.previewPrefab = previewPrefab;
                item.Initialize(track);
                item.targetCharacter = track.characterTracksController.TrackCharacter.CharacterName;
                item.modifierTrackData = emoteData;
                item.SetText(
                    track.characterTracksController.TrackCharacter.GetName()
                    + " "
                    + emoteData.DisplayName
                );
                // Emote tags are the allowed tags for the AI search on the modifiers tab.
                allToolboxItems.Add(mod);allEmoteTags = allEmoteTags.Concat(emoteData.searchTags).ToList();

                emoteAssetsPrompt += "\n" + emoteData.GetPromptString();

            }
        }


        /// <summary>
        /// Adds an audio item unless one with the same clip name exists. The item gets a new
        /// AudioData with the given fields and a volume of 1.
        /// </summary>
        public void AddAudio(string audioName, AudioData data)
        {
            bool addNewAudio = true;
            foreach (var item in audioToolboxItems)
            {
                if (item.clipName.Equals(audioName))
                {
                    addNewAudio = false;
                    break;
                }
            }

            if (addNewAudio)
            {
                AudioData audioData = ScriptableObject.CreateInstance<AudioData>();
                audioData.audioName = audioName;
                audioData.audioDataPath = data.audioDataPath;
                audioData.duration = data.duration;
                audioData.audioClip = data.audioClip;
                audioData.audioWaveform = data.audioWaveform;
                // The volume is set to 1 whatever data.audioVolume holds.
                audioData.audioVolume = 1.0f;
                GameObject audioItem = Instantiate(toolboxItemAudioPrefab, itemTransformParent);
                ToolboxSelectionItemAudio item = audioItem.GetComponent<ToolboxSelectionItemAudio>();
                item.data = audioData;
                if (item.data.audioClip == null)
                {
                    AquiferTimelineController.Instance.FindAudioForAudioItems(audioData, item);
                }
                item.clipName = audioName;
                item.SetText(audioName);
                allToolboxItems.Add(audioItem);

                audioToolboxItems.Add(audioItem.GetComponent<ToolboxSelectionItemAudio>());
            }
        }

        /// <summary>
        /// Adds a look item for the track's character unless an item already shows "&lt;character
        /// name&gt; &lt;display name&gt;", and appends its prompt text for quick create.
        /// </summary>
        public void AddLook(LookTrackData lookTrackData, LookTrack track)
        {
            bool addNewLook = true;
            foreach (var item in allToolboxItems)
            {
                if (
                    item.GetComponentInChildren<TextMeshProUGUI>()
                        .text.Equals(
                            track.characterTracksController.TrackCharacter.GetName()
                                + " "
                                + lookTrackData.displayName
                        )
                )
                {
                    addNewLook = false;
                    break;
                }
            }

            if (addNewLook)
            {
                // The look's fields are copied into a fresh LookTrackData, as a loaded look's are.
                // The prompt string is still taken from the original.
                LookTrackData newLookData = ScriptableObject.CreateInstance<LookTrackData>();
                newLookData.lookAnimHash = lookTrackData.lookAnimHash;
                newLookData.clip = lookTrackData.clip;
                newLookData.displayName = lookTrackData.displayName;
                newLookData.CharacterIndex = lookTrackData.CharacterIndex;
                newLookData.blendInTime = lookTrackData.blendInTime;
                newLookData.searchTags = lookTrackData.searchTags;
                newLookData.defaultTrackLength = lookTrackData.defaultTrackLength;
                var look = Instantiate(toolboxItemLookPrefab, itemTransformParent);
                ToolboxSelectionItemLook item = look.GetComponent<ToolboxSelectionItemLook>();
                item.previewContainer = previewContainer;
                item.previewPrefab = previewPrefab;
                item.lookTrackData = newLookData;
                item.Initialize(track);
                item.UpdateVisuals();
                item.targetCharacter = track.characterTracksController.TrackCharacter;
                item.SetText(
                    track.characterTracksController.TrackCharacter.GetName()
                    + " "
                    + lookTrackData.displayName
                );
                allToolboxItems.Add(look);
                lookAssetsPrompt += "\n" + lookTrackData.GetPromptString();
            }
        }

        /// <summary>
        /// A new timeline drops all items and prompt text, and empties the character dropdown.
        /// Subscribers of OnToolboxRefreshed can then add the new items.
        /// </summary>
        private void TimelineLoaded()
        {
            ClearToolbox();
            characterDropdown.ClearOptions();
            OnToolboxRefreshed();
        }

        /// <summary>
        /// Removes the static event subscriptions made in Awake, so a destroyed panel is not called
        /// again.
        /// </summary>
        private void OnDestroy()
        {
            AquiferTimelineController.OnTimelineLoaded -= TimelineLoaded;
            AquiferTimelineController.OnFlowQuit -= FlowQuit;
        }

        /// <summary>
        /// Leaving the flow empties the toolbox, turns off every tool and hides the panel.
        /// </summary>
        private void FlowQuit()
        {
            ClearToolbox();
            ResetToggles();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Forgets all items, categories and quick-create prompt text, and empties
        /// itemTransformParent. The search tag lists and the last AI conversation are not reset
        /// here.
        /// </summary>
        public void ClearToolbox()
        {
            Debug.Log("ToolboxSelectionPanel::ClearToolbox");
            title.text = "Template Assets";
            allToolboxItems.Clear();
            audioToolboxItems.Clear();
            faceToolboxItems.Clear();
            itemTransformParent.Clear();
            existingCategories.Clear();
            bodyAssetsPrompt = "";
            subposePrompts.Clear();
            moodAssetsPrompt = "";
            emoteAssetsPrompt = "";
            lookAssetsPrompt = "";
        }

        /// <summary>
        /// Returns the file's text when input names an existing file; otherwise it returns input
        /// unchanged. For example, a path to a text file gives that file's contents, and "hello"
        /// gives "hello".
        /// </summary>
        public string GetFileData(string input)
        {
            if (System.IO.File.Exists(input))
            {
                var fileData = System.IO.File.ReadAllText(input);
                return fileData;
            }
            else
            {
                return input;
            }
        }

        /// <summary>
        /// Copies the balloon input text into balloonText and the placeholder, then spawns a
        /// balloon text loader at the flow's set position and rotation when the loaded flow asks
        /// for one.
        /// </summary>
        public void SetBalloonText()
        {
            if (balloonTextInput == null) return;

            balloonText = balloonTextInput.text;
            balloonTextPlaceHolder.text = balloonText;

            // The spawn position and rotation both come from the loaded flow data, so AssetLoader
            // must have a flow loaded before this runs.
            if (AssetLoader.Instance.LoadedFlowData.shouldSpawnBalloonText)
            {
                var balloonSpawnLocation =
                    AssetLoader.Instance.LoadedFlowData.BalloonSpawnLocation;
                var balloonSpawnRotation =
                    AssetLoader.Instance.LoadedFlowData.BalloonSpawnRotation;
                BalloonTextLoader.SpawnBalloonTextLoader(
                    balloonSpawnLocation,
                    balloonSpawnRotation,
                    balloonText
                );
            }
        }
    }
}
