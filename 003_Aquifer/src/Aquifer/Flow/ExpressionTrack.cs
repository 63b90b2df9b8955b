/*
 * Drives one character's expression row on the timeline editor. It holds mood clips, whose face
 * layer snippets blend faces over time, and emote clips, which play face and body animations. On
 * each toolbox refresh it gathers the characters from the loaded flow data, waiting frame by frame
 * if they are not there yet, and then publishes every character's moods and emotes to the toolbox
 * and to AquiferSGHelper. Clips are created from the toolbox, restored from saved data or
 * generated automatically; each path builds a data object, instantiates a prefab, places it with
 * one of the base track's reorder methods and then calls ValueChanged. Random faces come from the
 * timeline controller's RandomHandle, while random lengths, gaps and intensities come from this
 * track's own generator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aquifer.BelvoLio;
using Aquifer.BelvoLio.Studio.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Aquifer.Flow.UI;
using UnityEngine.Playables;
using TMPro;

namespace Aquifer.Flow
{
    /// <summary>
    /// A TimelineTrack row holding both mood clips (ExpressionData on trackObjectPrefab instances)
    /// and emote clips (EmoteData copies on secondaryTrackObject instances). Its GameObject needs a
    /// CanvasGroup, because Awake reads one and every visibility change writes to it.
    /// </summary>
    public class ExpressionTrack : TimelineTrack
    {
        /// <summary>
        /// AutoGenerateExpressionTrack appends each expression it builds to this list, and no
        /// method of this class removes entries from it.
        /// </summary>
        public List<ExpressionData> expressionTrackDatas = new List<ExpressionData>(); //This has the mood track snippets
        public List<EmoteData> emoteTrackDatas = new List<EmoteData>();
        private ExpressionData CurExpressionData { get; set; }
        /// <summary>
        /// Rebuilt by PopulateToolboxEmote with every non-empty catch phrase from every loaded
        /// character's emotes, in character order; duplicates are kept.
        /// </summary>
        public List<string> allCatchPhrases = new List<string>();

        /// <summary>
        /// The CanvasGroup on this GameObject, cached in Awake. Alpha 0 with raycast blocking
        /// turned off hides the row and stops it taking clicks.
        /// </summary>
        private CanvasGroup hiddenSettings;

        [Header("Options")]
        public GameObject secondaryTrackObject;
        [SerializeField] public Toggle hiddenToggle;

        /// <summary>
        /// Visibility applied when Awake runs; HiddenState replaces it at run time.
        /// </summary>
        [SerializeField] private bool hidden = false;
        public int characterIndex = 0;
        public string expressionName;
        public int layeringSeed = 0;

        public float snippetBuffer = 0.01f; // The amount of time between expression snippets on the same layer to avoid unexpected behavior
        /// <summary>
        /// Created in Awake with no seed given and used only by getRandomFloat. Snippet lengths,
        /// gaps and intensities are therefore not tied to the controller's RandomHandle, which the
        /// face picks use.
        /// </summary>
        System.Random random;

        /// <summary>
        /// Moods of this track's own character, taken from characterDatas at the index the
        /// characterTracksController reports. Both CreateTrackObject overloads search only this
        /// list, so it stays empty and matches nothing until the toolbox has been populated.
        /// </summary>
        List<Mood> curMoods = new List<Mood>();
        /// <summary>
        /// Every non-default mood across all characters, shared by reference with
        /// AquiferSGHelper.allMoods. Because it is cleared and refilled in place, the helper sees
        /// the same list empty and refill on each refresh.
        /// </summary>
        List<Mood> allMoods = new List<Mood>();
        /// <summary>
        /// Reassigned to each character's emote list while PopulateToolboxEmote loops, so
        /// afterwards it refers to the last character's emotes.
        /// </summary>
        List<EmoteData> curEmotes = new List<EmoteData>();
        /// <summary>
        /// Every emote of every character, shared by reference with AquiferSGHelper.allEmotes and
        /// refilled in place on each toolbox refresh.
        /// </summary>
        List<EmoteData> allEmotes = new List<EmoteData>();
        /// <summary>
        /// Characters taken from the loaded flow data's selected character locations, in that
        /// order. Its Count doubles as the flag that tells ToolboxRefreshed whether loading still
        /// has to be waited for.
        /// </summary>
        List<CharacterData> characterDatas = new List<CharacterData>();

        /// <summary>
        /// Runs the base setup, creates the generator getRandomFloat depends on, applies the
        /// serialized hidden flag and then listens for toolbox refreshes. If no CanvasGroup is
        /// present, GetComponent yields null and the alpha writes below throw.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            random = new System.Random();

            hiddenSettings = GetComponent<CanvasGroup>();
            if (hidden)
            {
                hiddenSettings.alpha = 0f;
                hiddenSettings.blocksRaycasts = false;
            }
            else
            {
                hiddenSettings.alpha = 1f;
                hiddenSettings.blocksRaycasts = true;
            }

            // Each ExpressionTrack adds its own handler, so every track instance repopulates its
            // lists on each refresh; OnDestroy removes the handler again.
            Singleton<ToolboxSelectionPanel>.Instance.OnToolboxRefreshed += ToolboxRefreshed;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The Unity null check skips the unsubscribe when the singleton no longer exists at
            // teardown.
            if (Singleton<ToolboxSelectionPanel>.Instance)
            {
                Singleton<ToolboxSelectionPanel>.Instance.OnToolboxRefreshed -= ToolboxRefreshed;
            }
        }

        /// <summary>
        /// An empty characterDatas means the flow data has not been read yet, so the coroutine
        /// waits for it and populates afterwards. Otherwise both toolbox lists are rebuilt at once
        /// from the cached characters.
        /// </summary>
        void ToolboxRefreshed()
        {
            if (characterDatas.Count == 0)
            {
                StartCoroutine(WaitforCharacterData());
            }
            else
            {
                PopulateToolboxMood();
                PopulateToolboxEmote();
            }
        }

        /// <summary>
        /// Rebuilds allMoods and sends one lightweight ExpressionData per mood to the toolbox. The
        /// character index from characterTracksController must lie within characterDatas, or the
        /// indexing below throws before any mood is added.
        /// </summary>
        void PopulateToolboxMood()
        {
            Debug.Log("MoodTrack::PopulateToolboxMood");

            //get datas and add to toolbox. will overwrite and update if already added
            allMoods.Clear();
            // curMoods holds this track's own character's moods. CreateTrackObject looks there.
            curMoods = characterDatas[characterTracksController.GetCharacterIndex()].Moods;
            foreach (var character in characterDatas)
            {
                if (character.Moods.Count > 0)
                {
                    foreach (var data in character.Moods)
                    {
                        // A mood is skipped when it is its character's default mood, and every
                        // mood is skipped when the character has no default mood at all. For
                        // example, a character with moods A, B and C and default B sends only A
                        // and C.
                        if (character.defaultMood == null || data.Equals(character.defaultMood))
                        {
                            continue;
                        }

                        // The toolbox entry carries only the mood's name and search tags, with no
                        // times or snippets. CreateTrackObject later builds a separate
                        // ExpressionData from the chosen name.
                        var expressionData = ScriptableObject.CreateInstance<ExpressionData>();
                        expressionData.moodName = data.Name;
                        expressionData.searchTags = data.searchTags;
                        Singleton<ToolboxSelectionPanel>.Instance.AddMood(expressionData, this);
                        allMoods.Add(data);
                    }
                }
            }

            // Assigns the list object itself, not a copy, so the helper's view follows every later
            // Clear and Add on allMoods.
            AquiferSGHelper.allMoods = allMoods;
        }

        /// <summary>
        /// Rebuilds allEmotes and allCatchPhrases from every character and adds each emote to the
        /// toolbox. Unlike moods, no emote is filtered out, and a character without a default still
        /// contributes.
        /// </summary>
        void PopulateToolboxEmote()
        {
            Debug.Log("MoodTrack::PopulateToolboxEmote");

            //get datas and add to toolbox
            allCatchPhrases.Clear();
            allEmotes.Clear();

            foreach (var character in characterDatas)
            {
                curEmotes = character.Emotes;
                if (curEmotes.Count > 0)
                {
                    foreach (var data in curEmotes)
                    {
                        // Object.Instantiate hands the toolbox a separate copy of the emote asset,
                        // while allEmotes keeps the original; changes to the copy's own fields do
                        // not reach the original.
                        Singleton<ToolboxSelectionPanel>.Instance.AddEmote(UnityEngine.Object.Instantiate<EmoteData>(data), this);
                        allEmotes.Add(data);

                        if (!string.IsNullOrEmpty(data.CatchPhrase))
                        {
                            allCatchPhrases.Add(data.CatchPhrase);
                        }
                    }
                }
            }

            // The same shared-reference hand-off as for moods.
            AquiferSGHelper.allEmotes = allEmotes;
        }

        /// <summary>
        /// Polls once per frame until the loaded flow data lists at least one selected character
        /// location. It then copies each location's character into characterDatas and populates
        /// both toolbox lists. If no location ever appears, the coroutine keeps yielding until this
        /// component is destroyed.
        /// </summary>
        IEnumerator WaitforCharacterData()
        {
            List<CharacterLocation> characterLocations = null;
            while (characterLocations == null)
            {
                if (Singleton<AssetLoader>.Instance.LoadedFlowData.selectedCharacterLocations.Count <= 0)
                {
                    yield return null; //wait for this to be added after datas are assigned in CharacterTrackController
                }
                else
                {
                    // Keeps the list reference itself; the characters are read from it once the
                    // loop ends.
                    characterLocations = Singleton<AssetLoader>.Instance.LoadedFlowData.selectedCharacterLocations;
                }
            }

            // Clearing first stops a second run from appending duplicates of characters already
            // held.
            if (characterDatas.Count > 0)
            {
                characterDatas.Clear();
            }

            foreach (var loc in characterLocations)
            {
                characterDatas.Add(loc.character);
            }

            PopulateToolboxMood();
            PopulateToolboxEmote();
        }

        /// <summary>
        /// Sets the row's visibility and mirrors it onto every clip. The row's CanvasGroup gets
        /// both alpha and raycast blocking, while each clip's TrackObjectRoot parent and first
        /// child get only alpha, so hidden clips keep their raycast settings.
        /// </summary>
        public void HiddenState(bool state)
        {
            hidden = state;

            if (state)
            {
                hiddenSettings.alpha = 0f;
                hiddenSettings.blocksRaycasts = false;
            }
            else
            {
                hiddenSettings.alpha = 1f;
                hiddenSettings.blocksRaycasts = true;
            }

            foreach (var trackObj in TrackObjects)
            {
                // Destroyed clips still in TrackObjects fail Unity's boolean check and are
                // skipped.
                if (trackObj)
                {
                    // Each clip must sit under a TrackObjectRoot that has a CanvasGroup and must
                    // have a first child with a CanvasGroup; otherwise these lookups come back
                    // null and the alpha writes throw.
                    TrackObjectRoot parentRoot = trackObj.GetComponentInParent<TrackObjectRoot>();
                    parentRoot.GetComponent<CanvasGroup>().alpha = state ? 0f : 1f; //show/hide the parent obj too

                    trackObj.transform.GetChild(0).GetComponent<CanvasGroup>().alpha = state ? 0f : 1f; //hide the child obj too so it does not show up on timeline
                }
            }
        }

        /// <summary>
        /// Adds a mood clip for the mood named moodName and selects it. It returns null without
        /// creating anything when the name is null or empty. setLow and setHigh are slider
        /// positions; -1 means use the playhead and a 5 second length. The clip is shifted past
        /// existing mood clips it would overlap, gets layer snippets from AquiferSGHelper for its
        /// final times, and is placed by ReorderTrackObjects.
        /// </summary>
        public TrackObject CreateTrackObject(string moodName, float setLow = -1, float setHigh = -1)
        {
            if (string.IsNullOrEmpty(moodName))
            {
                Debug.Log("Need a mood name to create expression track.");
                return null;
            }

            Mood mood = null;
            // The mood is looked up in curMoods, this track's character's moods. If no name
            // matches, mood stays null and is later dereferenced for mood.Name.
            mood = curMoods.Find(x => x.Name == moodName);

            AquiferTimelineController.Instance.ResetCharacterBlendshapes();

            // The TrackObject is searched for among the instantiated prefab's children, so it need
            // not sit on the prefab root.
            var trObj = Instantiate(trackObjectPrefab, gameObject.transform).GetComponentInChildren<TrackObject>();

            // create start and stop times for the track object slider
            float timelineProgress = (setLow == -1) ? TrackObject.TimeToHandleConversion(AquiferTimelineController.Instance.GetTime()) : setLow;
            // With setHigh left at -1, the clip spans 5 seconds of timeline from its start,
            // converted into slider units. Any value other than exactly -1, including 0, is taken
            // as a slider position as it stands.
            float calculatedStopTime = (setHigh == -1) ? timelineProgress + TrackObject.TimeToHandleConversion(5.0f) : setHigh;

            Debug.LogFormat("Track Slider Pos: {0}, {1} ", timelineProgress, calculatedStopTime);

            // set to move and duplicate if possible
            var trackSpace = calculatedStopTime - timelineProgress;

            // Checks the new clip against each existing mood clip in turn, turning slider
            // positions into seconds by multiplying by TimelineLength; emote clips on this track
            // are ignored. The seconds are recomputed from timelineProgress on every pass, so
            // later clips are tested against any shift already made.
            foreach (var item in GetTrackData())
            {
                if (item.obj as ExpressionData != null)
                {
                    var data = item.obj as ExpressionData;

                    var startTimeSlider = TrackObject.TimeToHandleConversion(item.startTime);
                    var stopTimeSlider = TrackObject.TimeToHandleConversion(item.stopTime);

                    var drawnTimeStart = timelineProgress * AquiferTimelineController.Instance.TimelineLength;
                    var drawnTimeStop = calculatedStopTime * AquiferTimelineController.Instance.TimelineLength;


                    // if new track data overlaps existing
                    if ((drawnTimeStart <= item.stopTime && drawnTimeStop >= item.startTime) || (item.startTime <= drawnTimeStop && item.stopTime >= drawnTimeStart))
                    {
                        // The overlap begins at the later of the two starts.
                        float overlapStart = Mathf.Max(drawnTimeStart, item.startTime);
                        float overlapEnd = Mathf.Min(drawnTimeStop, item.stopTime);

                        // If the existing clip starts at least half a second into the new one,
                        // only the local stop is trimmed. Otherwise the new clip is pushed to
                        // begin where the existing one ends, keeping its length: with trackSpace
                        // 0.25 and an existing clip ending at slider 0.4, the new clip becomes 0.4
                        // to 0.65.
                        if (overlapStart - drawnTimeStart >= 0.5f)
                        {
                            drawnTimeStop = overlapStart;
                        }
                        else
                        {
                            timelineProgress = stopTimeSlider;
                            calculatedStopTime = timelineProgress + trackSpace;
                        }
                    }
                }

            }

            // SetTrack runs before SetDataTime. The clip's start and stop are then read back from
            // trObj.Data rather than taken from the slider values passed in.
            trObj.SetTrack(this);
            trObj.SetDataTime(timelineProgress, calculatedStopTime); // Set the slider position

            // get real time values from slider
            var startTime = trObj.Data.startTime;
            var stopTime = trObj.Data.stopTime;

            // Length in seconds: a start of 5 and a stop of 10 give 5.
            var calculatedLength = stopTime - startTime;

            Debug.LogFormat("Start Time: {0}, endTime {1}, Length : {2}", startTime, stopTime, calculatedLength);

            // create new data and add to object
            var expressionData = ScriptableObject.CreateInstance<ExpressionData>();
            expressionData.startTime = startTime;
            expressionData.length = calculatedLength;
            expressionData.moodName = mood.Name;
            // This overload asks the helper for snippets by mood name; the AssetHash overload asks
            // by mood hash.
            expressionData.layerSnippets = AquiferSGHelper.RegenerateFaceLayerSnippets(startTime, stopTime, mood.Name, 0, null);

            trObj.SetDataObj(expressionData);
            // The data object is attached before ReorderTrackObjects places the clip at the
            // adjusted slider positions. ValueChanged follows once placement and label are done.
            ReorderTrackObjects(trObj, timelineProgress, calculatedStopTime);
            trObj.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = expressionData.moodName;
            StartCoroutine(trObj.SetTargetLabelSize());

            trObj.ValueChanged();

            // since we are going to edit the clip set it as the selected clip
            TimelineTrack.SetSelectedTrackObject(trObj);

            return trObj;
        }

        /// <summary>
        /// Hash-based variant of mood clip creation that returns nothing. It looks the mood up in
        /// curMoods by hash and requires the mood to offer at least one face. It then follows the
        /// same placement and overlap steps as the name-based overload; every early return comes
        /// before anything is instantiated, so the track stays unchanged.
        /// </summary>
        public void CreateTrackObject(AssetHash moodHash, float setLow = -1, float setHigh = -1)
        {
            if (moodHash.IsEmpty)
            {
                Debug.Log("Need a valid mood hash to create expression track.");
                return;
            }

            // Matching is against curMoods, this track's character's moods.
            var res = from x in curMoods where x.MoodHash.Equals(moodHash) select x;
            if (res.Count() <= 0)
            {
                Debug.Log("No mood found with given hash!");
                return;
            }

            // Face choice: with several MoodFaces, one is picked at random through the
            // controller's RandomHandle; a single face is used directly; a null or empty list
            // falls back to BaseFace. With neither, the method returns before anything is created.
            Mood mood = res.First();
            string faceName = "";
            if (mood.MoodFaces != null && mood.MoodFaces.Count > 0)
            {
                if (mood.MoodFaces.Count > 1)
                {
                    var idx = RandomUtility.GenerateInt(AquiferTimelineController.Instance.RandomHandle, 0, mood.MoodFaces.Count - 1);
                    faceName = mood.MoodFaces[idx].name;
                }
                else
                {
                    faceName = mood.MoodFaces[0].name;
                }

                Debug.Log("Using face " + faceName);
            }
            else if (mood.BaseFace != null)
            {
                faceName = mood.BaseFace.name;
                Debug.Log("Using base face " + faceName);
            }
            else
            {
                Debug.Log("Mood " + mood.name + " does not contain any faces to use!");
                return;
            }

            // A face whose name is empty also stops creation here.
            if (string.IsNullOrEmpty(faceName))
            {
                Debug.Log("Unable to find face to use");
                return;
            }

            AquiferTimelineController.Instance.ResetCharacterBlendshapes();

            var trObj = Instantiate(trackObjectPrefab, gameObject.transform).GetComponentInChildren<TrackObject>();

            // create start and stop times for the track object slider
            float timelineProgress = (setLow == -1) ? TrackObject.TimeToHandleConversion(AquiferTimelineController.Instance.GetTime()) : setLow;
            float calculatedStopTime = (setHigh == -1) ? timelineProgress + TrackObject.TimeToHandleConversion(5.0f) : setHigh;

            Debug.LogFormat("Track Slider Pos: {0}, {1} ", timelineProgress, calculatedStopTime);

            // set to move and duplicate if possible
            var trackSpace = calculatedStopTime - timelineProgress;

            foreach (var item in GetTrackData())
            {
                if (item.obj as ExpressionData != null)
                {
                    var data = item.obj as ExpressionData;

                    var startTimeSlider = TrackObject.TimeToHandleConversion(item.startTime);
                    var stopTimeSlider = TrackObject.TimeToHandleConversion(item.stopTime);

                    var drawnTimeStart = timelineProgress * AquiferTimelineController.Instance.TimelineLength;
                    var drawnTimeStop = calculatedStopTime * AquiferTimelineController.Instance.TimelineLength;

                    // if new track data overlaps existing
                    if ((drawnTimeStart <= item.stopTime && drawnTimeStop >= item.startTime) || (item.startTime <= drawnTimeStop && item.stopTime >= drawnTimeStart))
                    {
                        float overlapStart = Mathf.Max(drawnTimeStart, item.startTime);
                        float overlapEnd = Mathf.Min(drawnTimeStop, item.stopTime);

                        if (overlapStart - drawnTimeStart >= 0.5f)
                        {
                            drawnTimeStop = overlapStart;
                        }
                        else
                        {
                            timelineProgress = stopTimeSlider;
                            calculatedStopTime = timelineProgress + trackSpace;
                        }
                    }
                }

            }

            trObj.SetTrack(this);
            trObj.SetDataTime(timelineProgress, calculatedStopTime); // Set the slider position

            // get real time values from slider
            var startTime = trObj.Data.startTime;
            var stopTime = trObj.Data.stopTime;

            var calculatedLength = stopTime - startTime;

            Debug.LogFormat("Start Time: {0}, endTime {1}, Length : {2}", startTime, stopTime, calculatedLength);

            // create new data and add to object
            var expressionData = ScriptableObject.CreateInstance<ExpressionData>();
            expressionData.startTime = startTime;
            expressionData.length = calculatedLength;
            expressionData.moodName = mood.Name;
            // Snippets are generated from the mood hash rather than from its name.
            expressionData.layerSnippets = AquiferSGHelper.RegenerateFaceLayerSnippets(startTime, stopTime, mood.MoodHash, 0);

            trObj.SetDataObj(expressionData);
            ReorderTrackObjects(trObj, timelineProgress, calculatedStopTime);
            trObj.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = expressionData.moodName;
            StartCoroutine(trObj.SetTargetLabelSize());

            trObj.ValueChanged();

            // since we are going to edit the clip set it as the selected clip
            TimelineTrack.SetSelectedTrackObject(trObj);
        }

        /// <summary>
        /// Adds an emote clip built from a copy of emote, using the secondary prefab, then selects
        /// and returns it. It applies the same start, 5 second default and overlap shift as mood
        /// clips, but tests only against existing emote clips. The emote's face animation events
        /// then decide between fixed and resizable placement.
        /// </summary>
        public TrackObject CreateTrackObjectEmote(TrackObject parentObj, EmoteData emote, float setLow = -1, float setHigh = -1)
        {
            AquiferTimelineController.Instance.ResetCharacterBlendshapes();

            Debug.Log("Create Emote Track Object");

            // The copy gives the clip its own EmoteData; the loop and overlay checks below read
            // this copy, not the toolbox entry.
            var expressionData = UnityEngine.Object.Instantiate<EmoteData>(emote);

            var trObj = Instantiate(secondaryTrackObject, gameObject.transform).GetComponentInChildren<TrackObject>();

            // create start and stop times for the track object slider
            float timelineProgress = (setLow == -1) ? TrackObject.TimeToHandleConversion(AquiferTimelineController.Instance.GetTime()) : setLow;
            float calculatedStopTime = (setHigh == -1) ? timelineProgress + TrackObject.TimeToHandleConversion(5.0f) : setHigh;

            Debug.LogFormat("Track Slider Pos: {0}, {1} ", timelineProgress, calculatedStopTime);

            // Here SetTrack runs before the overlap pass, whereas the mood overloads call it
            // after.
            trObj.SetTrack(this);
            // set to move and duplicate if possible
            var trackSpace = calculatedStopTime - timelineProgress;

            // Only EmoteData clips are tested, so an emote may overlap mood clips on this track.
            foreach (var item in GetTrackData())
            {
                if (item.obj as EmoteData != null)
                {
                    var data = item.obj as EmoteData;

                    var startTimeSlider = TrackObject.TimeToHandleConversion(item.startTime);
                    var stopTimeSlider = TrackObject.TimeToHandleConversion(item.stopTime);

                    var drawnTimeStart = timelineProgress * AquiferTimelineController.Instance.TimelineLength;
                    var drawnTimeStop = calculatedStopTime * AquiferTimelineController.Instance.TimelineLength;

                    // if new track data overlaps existing
                    if ((drawnTimeStart <= item.stopTime && drawnTimeStop >= item.startTime) || (item.startTime <= drawnTimeStop && item.stopTime >= drawnTimeStart))
                    {
                        float overlapStart = Mathf.Max(drawnTimeStart, item.startTime);
                        float overlapEnd = Mathf.Min(drawnTimeStop, item.stopTime);

                        if (overlapStart - drawnTimeStart >= 0.5f)
                        {
                            drawnTimeStop = overlapStart;
                        }
                        else
                        {
                            timelineProgress = stopTimeSlider;
                            calculatedStopTime = timelineProgress + trackSpace;
                        }
                    }
                }

            }

            // The new clip is put into m_TrackObjects here, before placement; the mood overloads
            // do not add it directly.
            m_TrackObjects.Add(trObj);

            // An emote loops only if its face clip has both a LoopStart and a LoopEnd event, so an
            // emote with no face clip is fixed.
            AnimationEvent anim = expressionData.FaceAnimation == null ? null : expressionData.FaceAnimation.events.FirstOrDefault(ev => ev.functionName == "LoopStart");
            AnimationEvent anim2 = expressionData.FaceAnimation == null ? null : expressionData.FaceAnimation.events.FirstOrDefault(ev => ev.functionName == "LoopEnd");

            // If emote cannot be looped Change to fixed
            if (anim == null || anim2 == null || expressionData.fixedLength)
            {
                // A fixed emote, including one flagged fixedLength even though its face clip
                // loops, loses its drag handles. They are deactivated and the slider's references
                // cleared, so the clip shows no resize handles, and ReorderTrackObjectsFixedLength
                // places it.
                TrackSlider slider = trObj.GetComponentInParent<TrackSlider>();
                if (slider != null)
                {
                    slider.LowHandleRect.gameObject.SetActive(false);
                    slider.HighHandleRect.gameObject.SetActive(false);
                    slider.LowHandleRect = null;
                    slider.HighHandleRect = null;
                }
                ReorderTrackObjectsFixedLength(trObj, timelineProgress, calculatedStopTime);
            }
            else
            {
                ReorderTrackObjects(trObj, timelineProgress, calculatedStopTime);
            }
            
            // For emotes SetDataObj runs after placement, the reverse of the order in the mood
            // overloads.
            trObj.SetDataObj(expressionData);

            trObj.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = expressionData.DisplayName;
            StartCoroutine(trObj.SetTargetLabelSize());

            // Children named FaceOverlay and BodyOverlay are turned off when the copy lacks the
            // matching animation, so an emote with only a body animation shows only the body
            // overlay.
            foreach (Transform child in trObj.transform)
            {
                if (child.name.Equals("FaceOverlay"))
                {
                    if (expressionData.FaceAnimation == null)
                    {
                        child.gameObject.SetActive(false);
                    }
                }

                if (child.name.Equals("BodyOverlay"))
                {
                    if (expressionData.BodyAnimation == null)
                    {
                        child.gameObject.SetActive(false);
                    }
                }
            }

            trObj.ValueChanged();

            // since we are going to edit the clip set it as the selected clip
            TimelineTrack.SetSelectedTrackObject(trObj);

            return trObj;



        }
        /// <summary>
        /// Shifts dependent clips by an amount in seconds given per parent. Every clip whose
        /// parentTrackObj is one of the keys moves by that key's value divided by TimelineLength.
        /// With TimelineLength 20 and a shift of 2, a clip at 0.3 to 0.5 becomes 0.4 to 0.6.
        /// </summary>
        public void AutoGenMoveExisting(Dictionary<TrackObject, float> updatedTrackObjects)
        {
            Debug.Log("Updating Moved Track Objects");
            // Each clip's parentTrackObj is compared by instance ID against every key, so that
            // field must be set on every clip in TrackObjects.
            for (var i = TrackObjects.Count - 1; i >= 0; i--)
            {
                foreach (var item in updatedTrackObjects.Keys)
                {
                    if (TrackObjects[i].parentTrackObj.GetInstanceID() == item.GetInstanceID())
                    {
                        // The high value is raised before the low value, so for a forward shift
                        // the low end never passes the high end in between.
                        TrackObjects[i].SetSliderValues(TrackObjects[i].Slider.LowValue, TrackObjects[i].Slider.HighValue + updatedTrackObjects[item] / AquiferTimelineController.Instance.TimelineLength);
                        TrackObjects[i].SetSliderValues(TrackObjects[i].Slider.LowValue + updatedTrackObjects[item] / AquiferTimelineController.Instance.TimelineLength, TrackObjects[i].Slider.HighValue);
                    }
                }
            }
        }
        /// <summary>
        /// Deletes every clip whose parentTrackObj is parentObj, matched by instance ID, then calls
        /// ValueChanged on the parent.
        /// </summary>
        public void DeleteTrackObjects(TrackObject parentObj)
        {
            Debug.Log("Deleting Mood Data");

            List<TrackObject> trObjToRemove = new List<TrackObject>();

            var oldParentTrack = parentObj.GetTimelineTrack();
            var oldParentData = parentObj.GetDataObj();

            foreach (var trObj in TrackObjects)
            {
                if (trObj.parentTrackObj.GetInstanceID() == parentObj.GetInstanceID())
                {
                    trObjToRemove.Add(trObj);
                }
            }

            // Deletions run in a second loop over the collected list, so TrackObjects is not being
            // enumerated while clips are deleted.
            foreach (var trObj in trObjToRemove)
            {
                trObj.Delete(false, true);
            }

            parentObj.ValueChanged();
        }

        /// <summary>
        /// After the base delete, the character's blend shapes are reset.
        /// </summary>
        public override void OnDeleteButtonClick()
        {
            base.OnDeleteButtonClick();

            AquiferTimelineController.Instance.ResetCharacterBlendshapes();
        }

        /// <summary>
        /// Recreates one saved clip. The saved data is loaded as a mood clip when it has no emote
        /// hash or the character has no emotes, and as an emote clip otherwise. Either path fills
        /// data2, start, stop and trObj, and a shared tail places and attaches the clip; if no
        /// track object was made, only an error is logged.
        /// </summary>
        public void LoadTrackData(SerializableExpressionTrackData data, CharacterData character)
        {
            if (character.Emotes == null) Debug.Log("No emotes found on load of expression track");
            if (character.Moods == null) Debug.Log("No moods found on load of expression track");

            Debug.Log("Data to Load: ");
            Debug.Log("Expression Name: " + data.expressionName);
            Debug.Log("Expression Layering Seed: " + data.layeringSeed);
            Debug.Log("Expression Mood Name : " + data.moodName);
            Debug.Log("Expression start time : " + data.startTime);
            Debug.Log("Expression stop time : " + data.endTime);
            Debug.Log("Expression Snippets count : " + data.layerSnippets.Count);

            Debug.Log("Emote Hash : " + data.emoteHash);
            Debug.Log("Emote Hash : " + data.moodHash);

            Debug.Log("CharacterData : ");
            Debug.Log("Character Name: " + character.characterName);
            Debug.Log("Character Emotes count: " + character.Emotes.Count);
            Debug.Log("Character Moods count: " + character.Moods.Count);

            ScriptableObject data2 = null;
            float start = 0f, stop = 0f;
            bool setFixed = false;
            TrackObject trObj = null;

            // The emote hash is checked first, but a saved emote on a character with an empty
            // emote list still takes the mood path.
            if (data.emoteHash.IsEmpty || character.Emotes == null || character.Emotes.Count == 0)
            {
                Debug.Log("No character emotes found, creating expression track from data");

                //loading expression track
                ExpressionData expressionData = ScriptableObject.CreateInstance<ExpressionData>();

                // The mood hash is matched against all of the character's moods, not curMoods. On
                // a match the stored hash and current name are used; otherwise the saved name is
                // kept and the hash stays unset.
                if (!data.moodHash.IsEmpty)
                {
                    var res = from x in character.Moods where x.MoodHash.Equals(data.moodHash) select x;

                    if (res.Count() > 0)
                    {
                        Debug.Log("Mood found with hash!");
                        expressionData.moodHash = res.First().MoodHash;
                        expressionData.moodName = res.First().Name;
                    }
                    else
                    {
                        Debug.Log("Invalid hash - No mood found with that hash!");
                        expressionData.moodName = data.moodName;
                    }
                }
                else
                {
                    Debug.Log("Invalid hash - No mood found with that hash!");
                    expressionData.moodName = data.moodName;
                }

                // A saved clip whose mood is the character's default mood is not recreated. trObj
                // stays null and the load logs an error. A character with no default mood recreates it.
                if (!expressionData.moodName.Equals(character.defaultMood?.Name))
                {
                    expressionData.characterIndex = data.characterIndex;
                    expressionData.expressionName = data.expressionName;
                    expressionData.layeringSeed = data.layeringSeed;
                    expressionData.length = data.length;
                    expressionData.startTime = data.startTime;

                    // Snippets are rebuilt field by field into new FaceLayerSnippet objects, so
                    // the clip does not share them with the saved data.
                    expressionData.layerSnippets = new List<FaceLayerSnippet>();

                    foreach (var item in data.layerSnippets)
                    {
                        FaceLayerSnippet snip = new FaceLayerSnippet();
                        snip.blendSpeed = item.blendSpeed;
                        snip.faceName = item.faceName;
                        snip.length = item.length;
                        snip.moodName = item.moodName;
                        snip.startTime = item.startTime;
                        snip.intensity = item.intensity;

                        expressionData.layerSnippets.Add(snip);
                    }

                    // The saved times are in seconds; the shared tail turns them into slider
                    // positions.
                    data2 = expressionData;
                    start = data.startTime;
                    stop = data.endTime;

                    trObj = Instantiate(trackObjectPrefab, gameObject.transform).GetComponentInChildren<TrackObject>();

                    // The label shows the saved mood name, even when the hash matched a mood whose
                    // current name differs.
                    trObj.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = data.moodName;
                    StartCoroutine(trObj.SetTargetLabelSize());
                }

            }
            else
            {
                //loading emote track
                Debug.Log("Loading character emotes ");

                if (character.Emotes != null && character.Emotes.Count > 0)
                {
                    // The emote is matched by hash. A match is copied so the clip owns its
                    // EmoteData, and the saved character index is written onto the copy.
                    var res2 = from x in character.Emotes where x.EmoteHash.Equals(data.emoteHash) select x;

                    EmoteData eData2 = null;
                    if (res2.Any())
                    {
                        eData2 = UnityEngine.Object.Instantiate<EmoteData>(res2.First());
                        eData2.CharacterIndex = data.characterIndex;
                        data2 = eData2;
                        start = data.startTime;
                        stop = data.endTime;
                    }

                    // The secondary prefab is created even when no emote matched; data2 then stays
                    // null, and start and stop stay 0.
                    trObj = Instantiate(secondaryTrackObject, gameObject.transform).GetComponentInChildren<TrackObject>();
                    
                    if (eData2 != null)
                    {
                        // This follows the same loopability rule as emote creation: an emote with
                        // no face clip is fixed.
                        AnimationEvent anim = eData2.FaceAnimation == null ? null : eData2.FaceAnimation.events.FirstOrDefault(ev => ev.functionName == "LoopStart");
                        AnimationEvent anim2 = eData2.FaceAnimation == null ? null : eData2.FaceAnimation.events.FirstOrDefault(ev => ev.functionName == "LoopEnd");

                        // If track cannot be looped Set to fixed
                        if (anim == null || anim2 == null || eData2.fixedLength)
                        {
                            // The same fixed rule as in CreateTrackObjectEmote; setFixed defers
                            // the handle removal to the shared tail.
                            setFixed = true;
                        }
                        trObj.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = eData2.DisplayName;

                        foreach (Transform child in trObj.transform)
                        {
                            if (child.name.Equals("FaceOverlay"))
                            {
                                if (eData2.FaceAnimation == null)
                                {
                                    child.gameObject.SetActive(false);
                                }
                            }

                            if (child.name.Equals("BodyOverlay"))
                            {
                                if (eData2.BodyAnimation == null)
                                {
                                    child.gameObject.SetActive(false);
                                }
                            }
                        }
                    }
                    else
                    {
                        Debug.Log("Error with emote data occurred. Elements on timeline and in video may be effected.");
                    }

                    StartCoroutine(trObj.SetTargetLabelSize());
                }
                else
                {
                    Debug.Log("No emotes found on character!");
                }

            }

            // Add the data to new track object
            if (trObj != null)
            {
                Debug.Log("setting up expression track object");
                // Handle removal happens before placement, as in CreateTrackObjectEmote.
                if (setFixed)
                {
                    TrackSlider slider = trObj.GetComponentInParent<TrackSlider>();
                    if (slider != null)
                    {
                        slider.LowHandleRect.gameObject.SetActive(false);
                        slider.HighHandleRect.gameObject.SetActive(false);
                        slider.LowHandleRect = null;
                        slider.HighHandleRect = null;
                    }
                }

                // The saved seconds are converted to slider positions, which are used for both
                // placement and SetDataTime.
                var low = TrackObject.TimeToHandleConversion(start);
                var high = TrackObject.TimeToHandleConversion(stop);

                Debug.Log("Low :" + low.ToString() + " High " + high.ToString());
                Debug.Log("LoadTrackData -> gameObject: " + gameObject);
                Debug.Log("LoadTrackData -> trackObject: " + trObj);
                trObj.SetTrack(this);

                if (setFixed)
                {
                    ReorderTrackObjectsFixedLength(trObj, low, high);
                }
                else
                {
                    ReorderTrackObjects(trObj, low, high);
                }

                // Unlike creation, the data object and times are set after placement, and
                // SetSelectedState(false) leaves loaded clips unselected.
                trObj.SetDataObj(data2);
                trObj.SetDataTime(low, high);

                trObj.SetSelectedState(false);
                trObj.ValueChanged();

                Debug.Log("LoadTrackData -> m_TrackObjects: " + m_TrackObjects);
                foreach (var trObj2 in m_TrackObjects)
                {
                    Debug.Log("LoadTrackData -> trObj: " + trObj2);
                    Debug.Log("LoadTrackData -> trObj.Slider: " + trObj2.Slider);
                }

                // Force order to update as ReorderTrackObjects seems to move them around still
                m_TrackObjects = m_TrackObjects.OrderBy(x => x.Slider.LowValue).ToList();
            }
            else
            {
                Debug.Log("Error loading track data. Track object was not created.");
            }
        }

        /// <summary>
        /// On platforms other than mobile, opens the properties panel that matches the first
        /// selected clip's data type before the base selection runs. With nothing selected, or data
        /// of another type, no panel call is made.
        /// </summary>
        public override void SetSelected(bool changeState = true)
        {

            if(!PlatformUISelector.IsAquiferMobilePlatform)
            {
                if (TimelineTrack.selectedTrackObjects.Count > 0)
                {
                    if (TimelineTrack.selectedTrackObjects[0].GetDataObj() is ExpressionData)
                    {
                        SelectedTrackObjPropertiesPanel.Instance.MoodTrackObjectSelected();
                    }
                    else if (TimelineTrack.selectedTrackObjects[0].GetDataObj() is EmoteData)
                    {
                        SelectedTrackObjPropertiesPanel.Instance.EmoteTrackObjectSelected();
                    }
                }
            }

            base.SetSelected(changeState);
        }

        /// <summary>
        /// After the base deselect, it calls the mood deselect on the panel and resets blend
        /// shapes; the same panel call is made whether the clip held a mood or an emote.
        /// </summary>
        public override void DeSelect(TrackObject obj)
        {
            base.DeSelect(obj);

            SelectedTrackObjPropertiesPanel.Instance.MoodTrackObjectDeselected();

            AquiferTimelineController.Instance.ResetCharacterBlendshapes();
        }

        /// <summary>
        /// Builds an ExpressionData for mood over startTime to startTime plus clipLength, in
        /// seconds. It stores it in expressionTrackDatas, creates a track object, widens the
        /// timeline if needed and places the clip with fixed length. Snippets: with randomized
        /// layering and silent periods, one per period; with randomized layering alone, a run
        /// separated by a fixed random gap; otherwise one BaseFace snippet, or none without a base
        /// face. Both randomized paths index mood.MoodFaces, so they need at least one face.
        /// </summary>
        public void AutoGenerateExpressionTrack(float startTime, float clipLength, Mood mood, Character character, List<NotSpeakingSnippet> notTalkingTimes = null)
        {
            if (mood == null)
            {
                Debug.Log("Mood is null!");
                return;
            }

            ExpressionData expr = ScriptableObject.CreateInstance<ExpressionData>();
            expr.moodName = mood.Name;
            expr.expressionName = mood.name;
            expr.layerSnippets = new List<FaceLayerSnippet>();

            if (mood.randomizeLayering && notTalkingTimes != null && notTalkingTimes.Count > 0)
            {
                string snippetString = " Not talking times: \n";
                foreach (var item in notTalkingTimes)
                {
                    snippetString += " " + item.start + " to " + item.end + "\n";
                }
                Debug.Log(snippetString);

                // Each silent period becomes one snippet covering exactly that period; intensity
                // is random within the mood's range when RandomizeIntensity is set, else 1.
                foreach (var item in notTalkingTimes)
                {
                    FaceLayerSnippet snip = new FaceLayerSnippet();
                    snip.startTime = item.start;
                    snip.length = item.duration;

                    // Faces are drawn through the controller's RandomHandle, with the face count
                    // as the upper argument.
                    var faceIdx = RandomUtility.GenerateInt(AquiferTimelineController.Instance.RandomHandle, 0, mood.MoodFaces.Count);
                    snip.faceName = mood.MoodFaces[faceIdx].name;

                    snip.moodName = mood.Name;
                    snip.blendSpeed = mood.blendSpeed;

                    if (mood.RandomizeIntensity)
                    {
                        snip.intensity = getRandomFloat(mood.minRandomIntensity, mood.maxRandomIntensity);
                    }
                    else
                    {
                        snip.intensity = 1.0f;
                    }

                    expr.layerSnippets.Add(snip);
                }
            }
            else if (mood.randomizeLayering)
            {
                //randomize the layering system...

                float start = startTime;

                // If mood seems out of date, set to default settings
                if (mood.randomizedlayerRateMax == 0.0f)
                {
                    // Zero rates are replaced with defaults, and the change is written into the
                    // Mood itself, so later calls with the same mood see the new values.
                    mood.randomizedlayerRateMax = 2.0f;
                }

                if (mood.randomizedlayerRateMin == 0.0f)
                {
                    mood.randomizedlayerRateMin = 4.0f;
                }


                // The gap is drawn once and reused between every pair of snippets, while each
                // snippet's own length is drawn again on every pass of the loop.
                float randomTimeRange = getRandomFloat(mood.randomizedlayerRateMin, mood.randomizedlayerRateMax);

                Debug.Log("Layering every " + mood.maxLayerSnippetLength + " seconds");
                // Snippets are placed from startTime up to the clip's end. Example: startTime 3,
                // clipLength 10, snippet 1.5s and gap 3s gives starts 3, 7.5 and 12.
                while (start <= startTime + clipLength)
                {
                    float oneSnipLength = getRandomFloat(mood.minLayerSnippetLength, mood.maxLayerSnippetLength);
                    FaceLayerSnippet snip = new FaceLayerSnippet();
                    snip.startTime = start;
                    snip.length = oneSnipLength;
                    var faceIdx = RandomUtility.GenerateInt(AquiferTimelineController.Instance.RandomHandle, 0, mood.MoodFaces.Count);
                    snip.faceName = mood.MoodFaces[faceIdx].name;
                    snip.moodName = mood.Name;
                    snip.blendSpeed = mood.blendSpeed;

                    if (mood.RandomizeIntensity)
                    {
                        snip.intensity = getRandomFloat(mood.minRandomIntensity, mood.maxRandomIntensity);
                    }
                    else
                    {
                        snip.intensity = 1.0f;
                    }

                    expr.layerSnippets.Add(snip);

                    // The next snippet starts after this one's length plus the gap, so with a
                    // positive gap the snippets never overlap.
                    start += oneSnipLength + randomTimeRange;
                }
            }
            else if (mood.BaseFace != null)
            {
                //don't randomize the layers.
                FaceLayerSnippet snip = new FaceLayerSnippet();
                // Without randomized layering, a single base face snippet spans the whole clip.
                snip.startTime = startTime;
                snip.length = clipLength;
                snip.faceName = mood.BaseFace.name;
                snip.moodName = mood.Name;
                snip.blendSpeed = mood.blendSpeed;

                expr.layerSnippets.Add(snip);
            }

            expressionTrackDatas.Add(expr);

            var trObj = GameObject.Instantiate(trackObjectPrefab, gameObject.transform).GetComponentInChildren<TrackObject>();
            // isPartial is cleared before SetTrack.
            trObj.Data.isPartial = false;
            trObj.SetTrack(this);

            // The timeline grows to the clip's end plus a 1s margin when the clip's end reaches
            // past it.
            if (startTime + clipLength >= AquiferTimelineController.Instance.TimelineLength)
            {
                AquiferTimelineController.Instance.SetTimelineLength(startTime + clipLength + 1.0f);
            }

            // A second check looks at the last clip in m_TrackObjects: if its stop time plus
            // clipLength exceeds the timeline length, the timeline grows by clipLength plus 1. For
            // a length of 20, a last stop of 15 and a clipLength of 8, 23 exceeds 20, so the
            // length becomes 29.
            if (m_TrackObjects.Count >= 1 && m_TrackObjects[m_TrackObjects.Count - 1].Data.stopTime + clipLength > AquiferTimelineController.Instance.TimelineLength)
            {
                AquiferTimelineController.Instance.SetTimelineLength(AquiferTimelineController.Instance.TimelineLength + clipLength + 1.0f);
            }

            // The seconds are converted to slider positions only after the timeline length may
            // have changed.
            var low = TrackObject.TimeToHandleConversion(startTime);
            var high = TrackObject.TimeToHandleConversion(startTime + clipLength);

            trObj.SetDataTime(low, high);
            // The data times are set before the data object here, the reverse of the interactive
            // creation paths.
            trObj.SetDataObj(expr, true);

            trObj.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = expr.moodName;

            ReorderTrackObjectsFixedLength(trObj, low, high);
            // After the reorder has put the clip on the track, so the character's data holds it.
            trObj.ValueChanged();
        }

        /// <summary>
        /// Builds an ExpressionData by the same snippet rules as AutoGenerateExpressionTrack,
        /// returning null when mood is null. It neither stores the result nor creates a track
        /// object. The random draws still advance both generators, and zero rates are still written
        /// back into the Mood.
        /// </summary>
        public ExpressionData GenerateHiddenExpressionData(float startTime, float clipLength, Mood mood, Character character, List<NotSpeakingSnippet> notTalkingTimes = null)
        {
            if (mood == null)
            {
                Debug.Log("Mood is null!");
                return null;
            }

            ExpressionData expr = ScriptableObject.CreateInstance<ExpressionData>();
            expr.moodName = mood.Name;
            expr.expressionName = mood.name;
            expr.layerSnippets = new List<FaceLayerSnippet>();

            if (mood.randomizeLayering && notTalkingTimes != null && notTalkingTimes.Count > 0)
            {
                string snippetString = " Not talking times: \n";
                foreach (var item in notTalkingTimes)
                {
                    snippetString += " " + item.start + " to " + item.end + "\n";
                }
                Debug.Log(snippetString);

                foreach (var item in notTalkingTimes)
                {
                    FaceLayerSnippet snip = new FaceLayerSnippet();
                    snip.startTime = item.start;
                    snip.length = item.duration;
                    
                    var faceIdx = RandomUtility.GenerateInt(AquiferTimelineController.Instance.RandomHandle, 0, mood.MoodFaces.Count);
                    snip.faceName = mood.MoodFaces[faceIdx].name;
                    
                    snip.moodName = mood.Name;
                    snip.blendSpeed = mood.blendSpeed;

                    if (mood.RandomizeIntensity)
                    {
                        snip.intensity = getRandomFloat(mood.minRandomIntensity, mood.maxRandomIntensity);
                    }
                    else
                    {
                        snip.intensity = 1.0f;
                    }

                    expr.layerSnippets.Add(snip);
                }
            }
            else if (mood.randomizeLayering)
            {
                //randomize the layering system...

                float start = startTime;

                // If mood seems out of date, set to default settings
                if (mood.randomizedlayerRateMax == 0.0f)
                {
                    mood.randomizedlayerRateMax = 2.0f;
                }

                if (mood.randomizedlayerRateMin == 0.0f)
                {
                    mood.randomizedlayerRateMin = 4.0f;
                }


                float randomTimeRange = getRandomFloat(mood.randomizedlayerRateMin, mood.randomizedlayerRateMax);

                Debug.Log("Layering every " + mood.maxLayerSnippetLength + " seconds");
                while (start <= startTime + clipLength)
                {
                    float oneSnipLength = getRandomFloat(mood.minLayerSnippetLength, mood.maxLayerSnippetLength);
                    FaceLayerSnippet snip = new FaceLayerSnippet();
                    snip.startTime = start;
                    snip.length = oneSnipLength;
                    var faceIdx = RandomUtility.GenerateInt(AquiferTimelineController.Instance.RandomHandle, 0, mood.MoodFaces.Count);
                    snip.faceName = mood.MoodFaces[faceIdx].name;
                    snip.moodName = mood.Name;
                    snip.blendSpeed = mood.blendSpeed;

                    if (mood.RandomizeIntensity)
                    {
                        snip.intensity = getRandomFloat(mood.minRandomIntensity, mood.maxRandomIntensity);
                    }
                    else
                    {
                        snip.intensity = 1.0f;
                    }

                    expr.layerSnippets.Add(snip);

                    start += oneSnipLength + randomTimeRange;
                }
            }
            else if (mood.BaseFace != null)
            {
                //don't randomize the layers.
                FaceLayerSnippet snip = new FaceLayerSnippet();
                snip.startTime = startTime;
                snip.length = clipLength;
                snip.faceName = mood.BaseFace.name;
                snip.moodName = mood.Name;
                snip.blendSpeed = mood.blendSpeed;

                expr.layerSnippets.Add(snip);
            }

            // The caller receives the new ScriptableObject; this track keeps no reference to it.
            return expr;
        }

        /// <summary>
        /// Maps NextDouble, which lies in [0, 1), onto the span from min toward max: min 2 and max
        /// 4 with a draw of 0.25 give 2.5. When min exceeds max the result counts down from min,
        /// and when they are equal it is exactly min.
        /// </summary>
        float getRandomFloat(float min, float max)
        {
            double val = (random.NextDouble() * ((double)max - min) + min);
            return (float)val;
        }

        /// <summary>
        /// Previews an emote on this track's character from 0 to its defaultTrackDuration through a
        /// throwaway FlowTrackData that is never added to the track.
        /// </summary>
        public void PlayAnimationPreview(EmoteData data)
        {
            FlowTrackData trackData = new FlowTrackData();
            trackData.startTime = 0.0f;
            trackData.stopTime = data.defaultTrackDuration;
            trackData.obj = data;
            trackData.isPartial = false;

            AquiferTimelineController.Instance.PreviewAnimation(characterTracksController.TrackCharacter, trackData);
        }
        /// <summary>
        /// Mood previews always run for a fixed 2 seconds.
        /// </summary>
        public void PlayAnimationPreview(ExpressionData data)
        {
            FlowTrackData trackData = new FlowTrackData();
            trackData.startTime = 0.0f;
            trackData.stopTime = 2.0f;
            trackData.obj = data;
            trackData.isPartial = false;

            AquiferTimelineController.Instance.PreviewAnimation(characterTracksController.TrackCharacter, trackData);
        }

        /// <summary>
        /// Ends a preview started by either PlayAnimationPreview overload: playback stops before
        /// OnUpdateTrack(true) runs.
        /// </summary>
        public void StopAnimationPreview()
        {
            AquiferTimelineController.Instance.Stop();
            AquiferTimelineController.Instance.OnUpdateTrack(true);
        }    
    }
}
