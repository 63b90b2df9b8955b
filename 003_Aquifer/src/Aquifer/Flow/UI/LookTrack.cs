/*
 * Manages a timeline track of look animations for one character: it creates or replaces look
 * clips, restores saved ones, previews them and offers every loaded character's looks in the
 * toolbox. New clips go through CreateOrReplaceTrackObject, which either reuses the selected look
 * clip of the same character or calls CreateTrackObject to place a new clip and shift it around
 * existing look clips. Selecting a clip switches the UI to editState and keeps a state-change
 * handler until the UI leaves that state, when the clip's movement is switched off again. Toolbox
 * refreshes fill the toolbox from a cached character list, waiting frame by frame for the loaded
 * flow's selected characters while that list is empty.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Aquifer.BelvoLio.Studio.UI;
using System;
using System.Linq;

namespace Aquifer.Flow.UI
{
    public class LookTrack : TimelineTrack
    {
        // Assets 
        public LookTrackData curLookTrackData;
        /// <summary>
        /// Instance ID of the last selected clip. Cleanup looks the clip up by this ID in
        /// m_TrackObjects, so a clip that has since left that list is skipped.
        /// </summary>
        private int CurTrackObjID { get; set; }
        private TrackObject curTrackObj;
        [SerializeField] UIStateData editState;

        /// <summary>
        /// Characters whose looks are offered in the toolbox. WaitforCharacterData fills this once,
        /// and later refreshes reuse it.
        /// </summary>
        List<CharacterData> characterDatas = new List<CharacterData>();

        protected override void Awake()
        {
            base.Awake();
            Singleton<ToolboxSelectionPanel>.Instance.OnToolboxRefreshed += ToolboxRefreshed;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Unity's object test treats a destroyed panel as false, so unsubscribing is skipped
            // when the panel is already gone.
            if (Singleton<ToolboxSelectionPanel>.Instance)
                Singleton<ToolboxSelectionPanel>.Instance.OnToolboxRefreshed -= ToolboxRefreshed;
        }

        /// <summary>
        /// Check if there are any selected Look Track Objects.
        /// If so, replace their looks with the provided look
        /// Create a new Look Track Object if nothing is selected
        /// </summary>
        /// <param name="lookData"></param>
        /// <param name="targetCharacter"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public TrackObject CreateOrReplaceTrackObject(LookTrackData lookData, Character targetCharacter,
            float? startTime = null, float? endTime = null)
        {
            TrackObject newTrackObj = null;
            TrackObject replaceTrackObj = null;

            // The first selected object is the replacement candidate. It is also returned when
            // nothing new is created, including when two or more objects are selected and no
            // change is made.
            if (TimelineTrack.selectedTrackObjects.Count > 0)
            {
                replaceTrackObj = TimelineTrack.selectedTrackObjects[0];
            }

            // Check if a Look Track Obj is selected 
            lookData = Instantiate(lookData);
            // lookData is a clone at this point, so later edits do not reach the asset passed in.
            // With two or more objects selected, neither branch runs.
            if (selectedTrackObjects.Count <= 1)
            {
                // Replacement needs three things: a selected object, a first selected track whose
                // runtime type name is exactly LookTrack (subclasses fail the string match), and a
                // track for the same character. Otherwise a new clip is created on this track.
                if (replaceTrackObj != null && selectedTracks[0].GetType().ToString().Equals("Aquifer.Flow.UI.LookTrack") &&
                    selectedTracks[0].characterTracksController.TrackCharacter.Equals(targetCharacter))
                {
                    // SetCurrentLookData writes to selectedTrackObjects[0], which is the same
                    // object as replaceTrackObj.
                    SetCurrentLookData(lookData);

                    Singleton<SelectedTrackObjPropertiesPanel>.Instance.LookTrackObjectSelected();

                    StartCoroutine(replaceTrackObj.UpdateLabelName(lookData.displayName));
                }
                else
                {
                    newTrackObj = CreateTrackObject(lookData, startTime, endTime);
                    curTrackObj = newTrackObj;
                    SetSelectedTrackObject(newTrackObj, true);
                }
            }

            // A newly created clip is returned first, then the first selected object. Null is
            // returned only when nothing was selected and CreateTrackObject returned null.
            if (newTrackObj != null)
                return newTrackObj;
            else if (replaceTrackObj != null)
                return replaceTrackObj;
            else
                return null;
        }

        /// <summary>
        /// Create a new Look Track Object
        /// </summary>
        /// <param name="lookTrackData"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public TrackObject CreateTrackObject(LookTrackData lookTrackData, float? startTime = null, float? endTime = null)
        {
            // A closed character controller takes no new clips, and the caller gets null.
            if (characterTracksController.isClosed)
                return null;

            TrackObject newTrackObj = Instantiate(trackObjectPrefab, this.gameObject.transform)
                    .GetComponentInChildren<TrackObject>();

            float startHandle = 0;
            float endHandle = 0;

            // An explicit end past the timeline's length first grows the timeline to end + 1 s.
            // For example, an end of 12 s on a 10 s timeline gives a 13 s timeline.
            if (endTime != null && endTime > Singleton<AquiferTimelineController>.Instance.TimelineLength)
                Singleton<AquiferTimelineController>.Instance.SetTimelineLength((float)endTime + 1);

            // The given times are used only when both are present. With just one, the clip starts
            // at the playhead and uses the look's default length.
            if (startTime != null && endTime != null)
            {
                startHandle = TrackObject.TimeToHandleConversion((float)startTime);
                endHandle = TrackObject.TimeToHandleConversion((float)endTime);
            }
            else
            {
                float time = Singleton<AquiferTimelineController>.Instance.GetTime();
                startHandle = TrackObject.TimeToHandleConversion(time);
                float defaultAnimLength = lookTrackData.defaultTrackLength;
                endHandle = startHandle + TrackObject.TimeToHandleConversion(defaultAnimLength);

                // Handles are treated as fractions of the timeline: they are checked against 1
                // here and multiplied by TimelineLength below. If a default-length clip would run
                // past the end, the timeline grows to playhead + default length + 1 s and both
                // handles are recomputed. For example, at 9 s on a 10 s timeline with a 3 s
                // default, the timeline becomes 13 s.
                if (endHandle >= 1)
                {
                    float timelineLength_In_Seconds = Singleton<AquiferTimelineController>.Instance.GetTime() +
                        defaultAnimLength + 1;

                    Singleton<AquiferTimelineController>.Instance.SetTimelineLength(timelineLength_In_Seconds);
                    startHandle = TrackObject.TimeToHandleConversion(time);
                    endHandle = startHandle + TrackObject.TimeToHandleConversion(defaultAnimLength);
                }
            }

            // animLength takes the clip's own length, which can differ from the span placed
            // between the handles.
            newTrackObj.animLength = lookTrackData.clip.length;

            newTrackObj.SetTrack(this);

            // Span of the new clip in handle units. It is kept so that a clip moved past an
            // overlapping one keeps its length.
            float lengthOfClip = endHandle - startHandle;

            List<FlowTrackData> trackData = GetTrackData();
            foreach (var data in trackData)
            {
                // Only existing look clips on this track are checked for overlap.
                if (data.obj as LookTrackData != null)
                {
                    float dataStartHandle = TrackObject.TimeToHandleConversion(data.startTime);
                    float dataEndHandle = TrackObject.TimeToHandleConversion(data.stopTime);
                    float newObjectStart = startHandle * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    float newObjectEnd = endHandle * Singleton<AquiferTimelineController>.Instance.TimelineLength;

                    // Two clips count as overlapping when their time spans in seconds intersect,
                    // touching ends included.
                    bool isInBetween = newObjectStart <= data.stopTime && newObjectEnd >= data.startTime;
                    bool isOverlap = data.startTime <= newObjectEnd && data.stopTime >= newObjectStart;

                    if (isInBetween || isOverlap)
                    {
                        // pushlimit is the later of the two starts. Example: a new clip at 2–5 s
                        // over an existing one at 4–6 s leaves a 2 s gap, so the new clip is cut
                        // to 2–4 s. A new clip at 2–4 s over an existing one at 1–3 s leaves no
                        // gap, so it moves to 3–5 s and keeps its length.
                        float pushlimit = Mathf.Max(newObjectStart, data.startTime);
                        float topush = Mathf.Min(newObjectEnd, data.stopTime);

                        // If the free gap before the overlapping clip is at least 0.5 s, the new
                        // end moves to the gap's end. Otherwise the clip moves to start where the
                        // existing one ends. Both branches update the handles passed on.
                        if (pushlimit - newObjectStart >= 0.5f)
                        {
                            newObjectEnd = pushlimit;
                            endHandle = TrackObject.TimeToHandleConversion(pushlimit);
                        }
                        else
                        {
                            startHandle = dataEndHandle;
                            endHandle = startHandle + lengthOfClip;
                        }
                    }
                }
            }

            // The clip is placed with the handles left after every overlap check. Its data, label
            // text and label size are set afterwards, and positions are refreshed last.
            ReorderTrackObjects(newTrackObj, startHandle, endHandle, false);

            newTrackObj.SetDataObj(lookTrackData, false);
            newTrackObj.labelContainer.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = lookTrackData.displayName;

            StartCoroutine(newTrackObj.SetTargetLabelSize());

            curTrackObj = newTrackObj;
            UpdateTrackObjectPositions();
            return newTrackObj;
        }

        public void SetCurrentLookData(LookTrackData data)
        {
            curLookTrackData = data;
            // At least one object must be selected; the data goes to the first one.
            selectedTrackObjects[0].SetDataObj(curLookTrackData, false);
        }

        void PopulateToolboxLook()
        {
            // An exception while adding looks is logged and ends the loop early, without reaching
            // the refresh caller.
            try
            {
                if (characterDatas.Count > 0)
                {
                    foreach (CharacterData c in characterDatas)
                    {
                        // Looks of every cached character are added, each one tied to this track.
                        foreach (LookTrackData l in c.Looks)
                        {
                            Singleton<ToolboxSelectionPanel>.Instance.AddLook(l, this);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Log(ex);
            }
        }

        #region SelectionStuff

        protected override void TrackObjectSelected(TrackObject curTrackObject)
        {
            // An empty selection returns early, so editState and the state-change handler are set
            // only for an actual selection.
            if (selectedTrackObjects.Count == 0)
                return;

            CurTrackObjID = curTrackObject.GetInstanceID();

            curTrackObject.EnableMovement(true, true);
            curLookTrackData = curTrackObject.GetDataObj() as LookTrackData;
            Singleton<FlowUIManager>.Instance.SetUIState(editState);

            // The handler stays subscribed until a state other than editState arrives. Cleanup
            // then turns movement off and unsubscribes.
            FlowUIManager.OnUIStateChange += OnEditStateChange;

            Singleton<SelectedTrackObjPropertiesPanel>.Instance.LookTrackObjectSelected();

            base.TrackObjectSelected(curTrackObject);
        }

        void Cleanup()
        {
            var trackobj = m_TrackObjects.FirstOrDefault((TrackObject x) => x.GetInstanceID() == CurTrackObjID);
            
            if (trackobj != null)
                trackobj.EnableMovement(false, true);

            FlowUIManager.OnUIStateChange -= OnEditStateChange;
        }
        void OnEditStateChange(UIStateData newState)
        {
            if (newState != editState)
                Cleanup();
        }

        #endregion

        public void LoadTrackData(SerializableLookTrackData data, CharacterData charData, Character character)
        {
            bool useDisplayName = false;
            // Missing looks are only logged, and execution carries on to the lookup below.
            if (charData.Looks == null || charData.Looks.Count < 1)
            {
                Debug.Log("charData not found!");
            }

            // A save without an animation hash is matched by display name; otherwise the hash
            // decides the match.
            if (data.lookAnimHash.IsEmpty)
            {
                Debug.Log("Look track data anim hash is empty!");
                useDisplayName = true;
            }

            // A fresh instance receives the matched look's fields, so the character's own look
            // asset is not handed to the track.
            LookTrackData lookTData = ScriptableObject.CreateInstance<LookTrackData>();
            
            IEnumerable<LookTrackData> query;
            if (useDisplayName)
                query = charData.Looks.Where(x => x.displayName.Equals(data.displayName));
            else
                query = charData.Looks.Where(x => x.lookAnimHash.Equals(data.lookAnimHash));

            if (query.Count() > 0)
            {
                Debug.Log("Look data found!");
                // When several looks match, the first one is used.
                LookTrackData source = query.First();
                lookTData.lookAnimHash = source.lookAnimHash;
                lookTData.clip = source.clip;
                lookTData.displayName = source.displayName;
                lookTData.CharacterIndex = source.CharacterIndex;
                lookTData.blendInTime = source.blendInTime;
                lookTData.searchTags = source.searchTags;
                lookTData.defaultTrackLength = source.defaultTrackLength;

                // With the selection empty, CreateOrReplaceTrackObject has nothing to replace and
                // takes its create path, placing a new clip at the saved start and stop times. A
                // null result is logged and ends the load.
                DeSelectAll();
                if (CreateOrReplaceTrackObject(lookTData, character, data.startTime, data.stopTime) == null)
                {
                    Debug.Log("Problem creating look track obj : " + lookTData.displayName);
                    return;
                }

                Debug.Log("Successfully created look track obj : " + lookTData.displayName);
            }
            else
            {
                Debug.Log("No Look data found that matches saved data!");
            }
        }

        public void PlayAnimationPreview(LookTrackData data)
        {
            // The preview bundles the look as a 0–1 s clip with two sets of data found within one
            // second of the playhead: body animations from the body track, and expression or emote
            // data from the expression track. All of it plays together on this track's character.
            List<FlowTrackData> tracks = new List<FlowTrackData>();
            var lookTrack = new FlowTrackData()
            {
                startTime = 0,
                stopTime = 1,
                obj = data,
                isPartial = false
            };
            tracks.Add(lookTrack);

            var bodyObjs = characterTracksController.TrackCharacter.bodyTrack
                            .GetTrackObjectsAtTimeInterval(
                                    Singleton<AquiferTimelineController>.Instance.GetTime(),
                                    Singleton<AquiferTimelineController>.Instance.GetTime() + 1);
            if (bodyObjs != null && bodyObjs.Count > 0)
                foreach (var t in bodyObjs)
                {
                    if (t.Data.obj as AnimationData != null)
                        tracks.Add(t.Data);
                }

            var expObjs = characterTracksController.TrackCharacter.expressionTrack
                            .GetTrackObjectsAtTimeInterval(
                                    Singleton<AquiferTimelineController>.Instance.GetTime(),
                                    Singleton<AquiferTimelineController>.Instance.GetTime() + 1);
            if (expObjs != null && expObjs.Count > 0)
                foreach (var t in expObjs)
                {
                    ExpressionData exp = t.Data.obj as ExpressionData;
                    EmoteData emote = t.Data.obj as EmoteData;
                    if (exp != null || emote != null)
                        tracks.Add(t.Data);
                }

            Singleton<AquiferTimelineController>.Instance.PreviewAnimation(characterTracksController.TrackCharacter, tracks);
        }

        public void StopAnimationPreview()
        {
            // Counterpart of PlayAnimationPreview: playback stops first, then the timeline's track
            // update runs.
            Singleton<AquiferTimelineController>.Instance.Stop();
            Singleton<AquiferTimelineController>.Instance.OnUpdateTrack(true);
        }

        void ToolboxRefreshed()
        {
            // A refresh with no cached characters hands off to a coroutine. Once characterDatas is
            // filled, later refreshes use it without re-reading the character locations.
            if (characterDatas.Count == 0)
            {
                StartCoroutine(WaitforCharacterData());
                return;
            }

            PopulateToolboxLook();
        }

        IEnumerator WaitforCharacterData()
        {
            List<CharacterLocation> characterLocations = null;

            // Polls once per frame until the loaded flow has at least one selected character
            // location. There is no timeout.
            while(characterLocations == null)
            {
                if(Singleton<AssetLoader>.Instance.LoadedFlowData.selectedCharacterLocations.Count <= 0)
                {
                    yield return null;
                }
                else
                {
                    characterLocations = Singleton<AssetLoader>.Instance.LoadedFlowData.selectedCharacterLocations;
                }
            }

            // The list is rebuilt with one CharacterData per location before the toolbox is
            // filled.
            if (characterDatas.Count > 0)
                characterDatas.Clear();
            foreach (CharacterLocation chLoc in characterLocations)
            {
                characterDatas.Add(chLoc.character);
            }
            PopulateToolboxLook();
        }
    }
}
