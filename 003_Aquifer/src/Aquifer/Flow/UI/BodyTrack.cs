/*
 * Manages a timeline track of body animation clips for one character: it creates, replaces, loads
 * and auto-generates clip objects on the track, keeps each clip's AnimationData and timing in
 * step, and draws transition ramps between neighbouring clips. Clips come in through four routes.
 * The add button or a mobile tap places the first animation at the playhead. A chosen animation
 * goes through CreateTrackObject and its desktop wrapper. Saved data goes through LoadTrackData.
 * Audio-driven generation places keyword matches first and lets a tag state machine fill the
 * remaining time. Selecting a clip stores its data in CurAnimData and switches the UI to
 * editState, and leaving that state runs Cleanup, which undoes the selection setup.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using Aquifer.BelvoLio.Studio.UI;
using Aquifer.BelvoLio.Studio;
using System;
using Aquifer.Audio;
using System.Linq;
using Aquifer.BelvoLio;
using Poser = Aquifer.BelvoLio.Poser;

namespace Aquifer.Flow.UI
{
    public class BodyTrack : TimelineTrack
    {
        /// <summary>
        /// Prefab that DrawRampUI instantiates once for each gap between neighbouring clips.
        /// </summary>
        [Header("Smart Anim Ramp UI:")]
        [SerializeField] GameObject PoseTransitionRamp;
        
        [Header("Options")]

        [SerializeField] private UIStateData editState;
        /// <summary>
        /// Both buttons are optional, so EnableListeners and DisableListeners check each one before
        /// wiring or unwiring it.
        /// </summary>
        [SerializeField] private Button deleteButton = null;
        [SerializeField] private Button addButton = null;

        /// <summary>
        /// Set only by the data-driven CreateTrackObject overload, and read by
        /// CreateTrackObjectDesktop to select the clip that was just made.
        /// </summary>
        TrackObject curTrackObj = null;
        /// <summary>
        /// Data of the selected clip. It is set before OnTrackObjectSelected fires so listeners can
        /// read it through GetCurrentAnimData, and Cleanup resets it to null.
        /// </summary>
        private AnimationData CurAnimData
        { get; set; }

        /// <summary>
        /// Instance ID of the selected clip, kept so Cleanup can find that object again in
        /// m_TrackObjects.
        /// </summary>
        private int CurTrackObjID
        { get; set; }

        //body track dependent
        public RuntimeAnimatorController animatorController = null;

        Animator characterAnimator;

        /// <summary>
        /// Ramp instances owned by this track; ClearPoseTransitions destroys all of them before
        /// each redraw.
        /// </summary>
        private List<GameObject> PoseTransitions = new List<GameObject>(); 

        /// <summary>
        /// Menu component found on the same GameObject and initialized with this track in Awake.
        /// </summary>
        private IBodyTrackMenu _menu;

        /// <summary>
        /// Raised at the end of each clip-creation path, after placement and the label are set.
        /// </summary>
        public UnityEvent OnTrackObjectCreated;
        public UnityEvent OnTrackObjectSelected;

        /// <summary>
        /// Subscribes to timeline scrolling before base.Awake so that scrolling stops a running
        /// preview. The menu is also initialized with this track before the base setup runs.
        /// </summary>
        protected override void Awake()
        {
            AquiferTimelineController.OnTimelineScroll += StopAnimationPreview;

            _menu = this.gameObject.GetInterface<IBodyTrackMenu>();
            _menu.Initialize(this);

            base.Awake();

            //hide irrelevant options for this track type
            this.trackButton.gameObject.SetActive(false);
            // Reseeding regenerates this character's tracks up to the clip end time; of the four
            // flags passed, only the first is true.
            reseedButton.onClick.AddListener(() => 
            { 
                FindObjectOfType<AutoGenerateTrack>(true).RegenerateTracks(true, false, false, false, characterTracksController.TrackCharacter, Singleton<AquiferTimelineController>.Instance.ClipEndTime);
            });

            AquiferTimelineController.OnTimelineLoaded += TimelineLoaded;
        }

        private void TimelineLoaded()
        {
        }

        /// <summary>
        /// Removes the scroll handler so the static event no longer calls into this destroyed
        /// track.
        /// </summary>
        protected override void OnDestroy()
        {
            AquiferTimelineController.OnTimelineScroll -= StopAnimationPreview;
            base.OnDestroy();
        }

        protected override void EnableListeners()
        {
            if (deleteButton)
            {
                deleteButton.onClick.AddListener(OnDeleteButtonClick);   
            }

            if (addButton)
            {
                addButton.onClick.AddListener(CreateTrackObject);
            }
        }

        protected override void DisableListeners()
        {
            if (deleteButton)
            {
                deleteButton.onClick.RemoveListener(OnDeleteButtonClick);   
            }

            if (addButton)
            {
                addButton.onClick.RemoveListener(CreateTrackObject);
            }
        }

        /// <summary>
        /// On mobile, a tap on the track itself creates a clip after the base press handling has
        /// run.
        /// </summary>
        protected override void TrackPressed(Vector2 pos)
        {
            base.TrackPressed(pos);
            if (PlatformUISelector.IsAquiferMobilePlatform)
            {
                //Make a new Track Object at the location
                CreateTrackObject(pos);
            }
        }

        /// <summary>
        /// Stops any preview before deleting, then redraws the ramps because removing a clip
        /// changes which clips are neighbours.
        /// </summary>
        public override void OnDeleteButtonClick()
        {
            StopAnimationPreview();
            base.OnDeleteButtonClick();
            DrawRampUI();
        }

        //Called when they deselect a Track Object
        public override void DeSelect(TrackObject obj)
        {
            // The preview is stopped before the base deselect, and the properties panel is
            // notified afterwards.
            StopAnimationPreview();
            base.DeSelect(obj);
            Singleton<SelectedTrackObjPropertiesPanel>.Instance.BodyTrackObjectDeselected();
        }

        public override void DoneEditting()
        {
            StopAnimationPreview();
            base.DoneEditting();
        }

        protected override void TrackObjectSelected(TrackObject curTrackObject)
        {
            //Fix bug where track objects have no parent left and you try to select them
            if(selectedTrackObjects.Count == 0)
            {
                return;
            }

            // Order matters here. The ID and data are stored first, then listeners run, then the
            // UI switches to editState and the state-change handler is hooked, so leaving
            // editState later runs Cleanup.
            CurTrackObjID = curTrackObject.GetInstanceID();
           
            curTrackObject.EnableMovement(true);
            CurAnimData = (AnimationData)curTrackObject.GetDataObj();
            //We've set up the CurAnimData to edit
            OnTrackObjectSelected.Invoke();
            Singleton<FlowUIManager>.Instance.SetUIState(editState);

            FlowUIManager.OnUIStateChange += this.OnEditStateChange;

            base.TrackObjectSelected(curTrackObject);
        }

        /// <summary>
        /// Clears the clip's emphasis points and redraws them before the base invalidation, so the
        /// invalidated clip carries no emphasis from its old timing.
        /// </summary>
        public override void InvalidateTrackObject(TrackObject tObj)
        {
            var anim = tObj.Data.obj as AnimationData;
            if (anim != null)
            {
                anim.animationEmphasisPoints = new List<AnimationData.EmphasisTime>();
                tObj.DrawEmphasisPoints();
            }
            base.InvalidateTrackObject(tObj);
               
        }

        /// <summary>
        /// Swaps the data of the first selected clip. When the new clip length differs, the end
        /// handle moves to start plus the new length; e.g. a clip starting at 4 s given a 3 s
        /// animation gets its high handle at handle(4 s) plus handle(3 s). The new animation is
        /// then previewed. At least one clip must be selected.
        /// </summary>
        public void SetCurrentAnimData(AnimationData animData)
        {
            CurAnimData = animData;
            selectedTrackObjects[0].SetDataObj(CurAnimData);
            if (selectedTrackObjects[0].animLength != CurAnimData.ClipLength)
            {
                float newHigh = TrackObject.TimeToHandleConversion(selectedTrackObjects[0].Data.startTime) + TrackObject.TimeToHandleConversion(CurAnimData.ClipLength);
                selectedTrackObjects[0].animLength = CurAnimData.ClipLength;
                selectedTrackObjects[0].SetHighTime(newHigh, this, true);
                UpdateTrackObjectPositions();
            }
            PlayAnimationPreview(CurAnimData);
        }

        public AnimationData GetCurrentAnimData()
        {
            return CurAnimData;
        }

        /// <summary>
        /// Stops timeline playback and asks the controller to refresh the tracks. It runs on
        /// timeline scroll and before delete, deselect and finishing edits.
        /// </summary>
        public void StopAnimationPreview()
        {
            Singleton<AquiferTimelineController>.Instance.Stop();
            Singleton<AquiferTimelineController>.Instance.OnUpdateTrack(true);
        }

        /// <summary>
        /// Previews the whole animation on the character through a throwaway FlowTrackData spanning
        /// 0 to the clip length, regardless of where the clip sits on the timeline.
        /// </summary>
        public void PlayAnimationPreview(AnimationData data)
        {
            FlowTrackData ftd = new FlowTrackData();
            ftd.startTime = 0;
            ftd.stopTime = data.ClipLength;
            ftd.obj = data;
            ftd.isPartial = false;
            AquiferTimelineController tc = Singleton<AquiferTimelineController>.Instance;
            tc.PreviewAnimation(characterTracksController.TrackCharacter, ftd);
        }

        //Resolve smart animation for each
        public void ResolveSmartAnimations()
        {
            foreach (TrackObject tObj in TrackObjects)
            {
                AnimationData data = tObj.GetDataObj() as AnimationData;
                // The negation uses Unity's object truth test, so a smart animation that is
                // missing or destroyed counts as absent and its clip is skipped.
                if(data is null || !data.smartAnimation)
                {
                    continue;
                }

                // Each smart animation is resized to its clip's span on the track before it
                // resolves; e.g. a clip from 2 s to 5.5 s resolves with Duration 3.5.
                data.smartAnimation.Duration = tObj.Data.stopTime - tObj.Data.startTime;
                data.smartAnimation.Resolve();
            }
        }


        public void CreateTrackObject()
        {
            // Makes this track the selected track before the new clip is selected on it.
            SetSelectedTrackAndObject(this);
            GameObject obj = Instantiate(trackObjectPrefab, gameObject.transform);
            TrackObject sliderGroup = obj.GetComponentInChildren<TrackObject>();

            //Get Low and High slider positions
            float low = TrackObject.TimeToHandleConversion(Singleton<AquiferTimelineController>.Instance.GetTime());

            var characterData = characterTracksController.TrackCharacter;
            // The default clip is the first entry of the character's own animation list, used at
            // its full length.
            AnimationData clipData = characterData.AnimData[0];
            // The end handle is the start handle plus the clip length converted to handle units.
            float high = low + TrackObject.TimeToHandleConversion(clipData.ClipLength);
            
            Debug.LogFormat("Track Slider Pos: {0}, {1} ", low, high);
            sliderGroup.SetTrack(this);
            sliderGroup.animLength = clipData.ClipLength;
            // ReorderTrackObjects runs with the computed handles before the data object and data
            // time are set on the new clip.
            ReorderTrackObjects(sliderGroup, low, high, false);
            sliderGroup.SetDataObj(clipData);
            
            sliderGroup.SetDataTime(low, high);

            SetSelectedTrackObject(sliderGroup, true);
            UpdateTrackObjectPositions();
            sliderGroup.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = clipData.animationName;

            // Label sizing runs as a coroutine, so it finishes after this method returns.
            StartCoroutine(sliderGroup.SetTargetLabelSize());

            OnTrackObjectCreated.Invoke();
            DrawRampUI();
        }

        //Overload to support touchscreen
        protected void CreateTrackObject(Vector2 pos)
        {
            // Follows the same steps as the parameterless overload used by the add button, except
            // that it does not first make this track the selected track.
            GameObject obj = Instantiate(trackObjectPrefab, gameObject.transform);
            TrackObject sliderGroup = obj.GetComponentInChildren<TrackObject>();

            //Get Low and High slider positions
            float low = TrackObject.TimeToHandleConversion(Singleton<AquiferTimelineController>.Instance.GetTime());

            var characterData = characterTracksController.TrackCharacter;
            AnimationData clipData = characterData.AnimData[0];
            float high = low + TrackObject.TimeToHandleConversion(clipData.ClipLength);

            Debug.LogFormat("Track Slider Pos: {0}, {1} ", low, high);
            sliderGroup.SetTrack(this);
            sliderGroup.animLength = clipData.ClipLength;
            ReorderTrackObjects(sliderGroup, low, high, false);
            sliderGroup.SetDataObj(clipData);
            
            sliderGroup.SetDataTime(low, high);

            SetSelectedTrackObject(sliderGroup, true);
            UpdateTrackObjectPositions();
            sliderGroup.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = clipData.animationName;

            StartCoroutine(sliderGroup.SetTargetLabelSize());

            OnTrackObjectCreated.Invoke();
            DrawRampUI();
        }

        public TrackObject CreateTrackObject(AnimationData animData, float? startTime = null, float? endTime = null)
        {
            // Returns null without creating anything when the character's tracks are closed. With
            // both times given, the clip spans them. Otherwise it starts at the playhead and lasts
            // the clip length. Before placement, the clip is shifted or trimmed against the
            // existing animations on this track.
            if (!characterTracksController.isClosed)
            {
                GameObject obj = Instantiate(trackObjectPrefab, gameObject.transform);
                TrackObject sliderGroup = obj.GetComponentInChildren<TrackObject>();
                
                //Get Low and High slider positions
                float low = 0;
                float high = 0;

                // An explicit end past the timeline grows the timeline to that end plus one second
                // before conversion, so the handles are computed against the new length.
                if (endTime.HasValue && endTime.Value > Singleton<AquiferTimelineController>.Instance.TimelineLength)
                {
                    Singleton<AquiferTimelineController>.Instance.SetTimelineLength(endTime.Value + 1f);
                }
                
                if (startTime.HasValue && endTime.HasValue)
                {
                    low = TrackObject.TimeToHandleConversion(startTime.Value);
                    high = TrackObject.TimeToHandleConversion(endTime.Value);
                }
                else
                {
                    //Instead, create an animation at the green line position, set to the time of the animation in the body track library
                    
                    float time = Singleton<AquiferTimelineController>.Instance.GetTime();
                    low = TrackObject.TimeToHandleConversion(time);
                    float clipLength = animData.ClipLength;

                    high = low + TrackObject.TimeToHandleConversion(clipLength);
                    // The code turns handles back into seconds by multiplying by the timeline
                    // length, so high >= 1 means the clip runs past the end. The timeline is then
                    // set to playhead + clip + 1 s and both handles are recomputed; e.g. a 10 s
                    // timeline, playhead at 8 s and a 4 s clip give high 1.2, so the length
                    // becomes 13 s and the clip spans 8/13 to 12/13.
                    if(high >= 1)
                    {
                        //extend timeline
                        float newLength = Singleton<AquiferTimelineController>.Instance.GetTime() + clipLength + 1f;
                        Singleton<AquiferTimelineController>.Instance.SetTimelineLength(newLength);
                        low = TrackObject.TimeToHandleConversion(time);
                        high = low + TrackObject.TimeToHandleConversion(clipLength);
                    }
                }
                sliderGroup.animLength = animData.ClipLength;

                sliderGroup.SetTrack(this);

                //fix overlapping track objects 
                float sliderSize = high - low;
                // Walks every existing animation on the track. Each overlap either trims the new
                // clip's end or moves the clip after the existing one, and later entries are
                // tested against the adjusted position.
                foreach (FlowTrackData ftd in GetTrackData())
                {
                    if (ftd.obj as AnimationData != null)
                    {
                        float existingAnimMin = TrackObject.TimeToHandleConversion(ftd.startTime);
                        float existingAnimMax = TrackObject.TimeToHandleConversion(ftd.stopTime);

                        // Handles are converted back into seconds so they can be compared with the
                        // stored start and stop times.
                        float newAnimMin = low * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                        float newAnimMax = high * Singleton<AquiferTimelineController>.Instance.TimelineLength;

                        if ((newAnimMin <= ftd.stopTime && newAnimMax >= ftd.startTime) || // check for intersection between new animation and the current one
                            (ftd.startTime <= newAnimMax && ftd.stopTime >= newAnimMin))
                        {
                            //if the insertion point at the current pulsar is overlapping with a current animation
                            float insertStart = Mathf.Max(newAnimMin, ftd.startTime);
                            float insertEnd = Mathf.Min(newAnimMax, ftd.stopTime);

                            // If at least half a second of the new clip comes before the overlap,
                            // its end is cut to where the existing clip starts; e.g. new 2–5 s
                            // over existing 3–6 s keeps 2–3 s. Otherwise the clip jumps to the
                            // existing clip's end at its original width; e.g. new 2–5 s over
                            // existing 1.8–4 s moves to 4–7 s.
                            if(insertStart - newAnimMin >= .5f)
                            {
                                newAnimMax = insertStart;
                                high = TrackObject.TimeToHandleConversion(insertStart);
                            }
                            else
                            {
                                low = existingAnimMax;
                                high = low + sliderSize;
                            }
                        }
                    }
                }

                // Placement happens once, with the adjusted handles, before the data object and
                // label are set.
                ReorderTrackObjects(sliderGroup, low, high, false);
                sliderGroup.SetDataObj(animData);
                sliderGroup.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = animData.animationName;

                StartCoroutine(sliderGroup.SetTargetLabelSize());

                // Remembered so that CreateTrackObjectDesktop can select the clip it just created.
                curTrackObj = sliderGroup;
                UpdateTrackObjectPositions();
                OnTrackObjectCreated.Invoke();
                DrawRampUI();

                return sliderGroup;

            }

            return null;
        }

        //Like CreateTrackObject, but: If there is a track object already selected, set the track object to the new AnimationData
        //If none exists, for each one in the track, create a new track object
        public TrackObject CreateTrackObjectDesktop(AnimationData animData, Character targetCharacter, float? startTime = null, float? endTime = null)
        {
            // Returns the new clip, else the selected clip, else null. With more than one clip
            // selected, nothing is created or replaced, but the first selected clip is still
            // returned.
            TrackObject newTrackObject = null;

            TrackObject selectedTrackObj = null;
            if(selectedTrackObjects.Count > 0)
            {
                selectedTrackObj = selectedTrackObjects[0];
            }

            //instantiate animation data and the smart animation(if there is one)
            animData = Instantiate(animData);
            // The asset and its smart animation are copied first, so edits made through this clip
            // go to the copies rather than to the library asset.
            if(animData.smartAnimation != null)
            {
               animData.smartAnimation = Instantiate(animData.smartAnimation);
            }

            if(selectedTrackObjects.Count <= 1)
            {
                // Replacement happens only when a clip is selected, the first selected track is a
                // BodyTrack by exact type name, and that track belongs to the target character.
                // Otherwise a new clip is created at the given times or at the playhead.
                if(selectedTrackObj != null && selectedTracks[0].GetType().ToString().Equals("Aquifer.Flow.UI.BodyTrack")  && selectedTracks[0].characterTracksController.TrackCharacter.Equals(targetCharacter))
                {
                    SetCurrentAnimData(animData);                 
                    Singleton<SelectedTrackObjPropertiesPanel>.Instance.BodyTrackObjectSelected();
                    StartCoroutine(selectedTrackObj.UpdateLabelName(animData.animationName));
                    StopAnimationPreview();
                }
                else
                {
                    newTrackObject = CreateTrackObject(animData, startTime, endTime);
                    //make CurTrackObj the new selected track object
                    SetSelectedTrackObject(curTrackObj, true);
                    StopAnimationPreview();
                }
                
            }
            // Ramps are redrawn on every path, including when nothing was created or replaced.
            DrawRampUI();
            if(newTrackObject != null)
            {
                return newTrackObject;
            }
            else if(selectedTrackObj != null)
            {
                return selectedTrackObj;
            }
            else
            {
                return null;
            }
        }

        public void GenerateAudioFirstBodyTracks(Character targetCharacter, Mood mood, float maxTime, List<List<WordTiming>> allWordTimings = null, List<TagStateMachine.DurationObject> existingTrackDurations = null)
        {
            // Builds the body track from audio. Keyword matches from the word timings are placed
            // first and recorded as occupied time, then a tag state machine fills the rest up to
            // maxTime. Nothing happens when maxTime is not positive or mood is null. A
            // caller-supplied duration list gains the keyword entries.
            if (maxTime <= 0)
            {
                Debug.Log("invalid time!");
                return;
            }

            if(mood is null)
            {
                Debug.LogError("No mood when generating scene wizard body track");
                return;
            }

            if(existingTrackDurations == null)
            {
                existingTrackDurations = new List<TagStateMachine.DurationObject>();
            }

            //Look for keyword matches
            if (allWordTimings != null) 
            {
                foreach (var wordTiming in allWordTimings)
                {
                    foreach (WordTiming time in wordTiming)
                    {
                        AnimationData anim = null;
                        // The character's own animations are searched before the shared ones, and
                        // the first animation with a script tag equal to the keyword wins;
                        // string.Compare here is case-sensitive.
                        foreach (AnimationData animData in targetCharacter.AnimData)
                        {
                            foreach (string scriptTag in animData.scriptTags)
                            {

                                if (string.Compare(scriptTag, time.keyword) == 0)
                                {
                                    anim = animData;
                                    break;

                                }
                            }

                            if (anim != null)
                            {
                                break;
                            }
                        }

                        if (anim is null)
                        {
                            foreach (SharedAnimationData sharedList in targetCharacter.SharedAnimations)
                            {
                                foreach (AnimationData animData in sharedList.Animations)
                                {
                                    foreach (string scriptTag in animData.scriptTags)
                                    {

                                        if (string.Compare(scriptTag, time.keyword) == 0)
                                        {
                                            anim = animData;
                                            break;

                                        }
                                    }

                                    if (anim != null)
                                    {
                                        break;
                                    }
                                }
                                if (anim != null)
                                {
                                    break;
                                }
                            }
                        }


                        if (anim != null)
                        { 
                            float animTime = time.time;
                            float highTime = animTime + anim.ClipLength;
                            // A match is skipped when its start or end lands inside an occupied
                            // span, with the span's start exclusive and its end inclusive; e.g.
                            // with a span at 2 s lasting 3 s, a 1.5 s clip at 4 s is skipped while
                            // one at 5.5 s is kept.
                            if(existingTrackDurations.Any(x => animTime > x.StartTime && animTime <= (x.StartTime + x.Duration)
                                                            || (highTime > x.StartTime && highTime <= (x.StartTime + x.Duration))))
                            {
                                // Only this word is skipped; the later words still get theirs.
                                continue;
                            }

                            // The accepted match is recorded so that later words and the state
                            // machine both treat its span as occupied.
                            TagStateMachine.DurationObject durObj = new TagStateMachine.DurationObject();
                            durObj.Object = anim;
                            durObj.Duration = anim.ClipLength;
                            durObj.StartTime = animTime;
                            existingTrackDurations.Add(durObj);
                        }
                    }
                }
            }

            //fill in the rest of the time with animations
            AnimTagStateMachine stateMachine = Singleton<Aquifer.Flow.AssetLoader>.Instance.LoadedFlowData.AnimStateMachine;
            // When no state machine is loaded, a basic one is created for this call only and
            // destroyed at the end through needsDelete.
            bool needsDelete = false;
            if (stateMachine is null)
            {
                stateMachine = ScriptableObject.CreateInstance<AnimTagStateMachine>();
                stateMachine.SetUpBasic(null, true);
                needsDelete = true;
            }
    
            // Maps each animation tag index to its candidate clips and their lengths; each preset
            // tag option gets a list up front, even if it stays empty.
            var tagAnimationData = new Dictionary<int, List<TagStateMachine.DurationObject>>();
            // If the tag category cannot be counted, the exception is logged and the dictionary is
            // filled only from tags found on animations.
            try
            {
                for (int i = 0; i < Singleton<EnumeratedStringManager>.Instance.GetOptionCountForCategory("AnimationTags"); i++)
                {
                    tagAnimationData.Add(i, new List<TagStateMachine.DurationObject>());
                }
            }
            catch(Exception e)
            {
                Debug.Log(e);
            }

            // Each animation is listed once under every tag it carries, and tags outside the
            // preset range get a list on first use.
            foreach (AnimationData animData in targetCharacter.AnimData)
            {
                foreach (int tag in animData.Tags)
                {
                    if (!tagAnimationData.ContainsKey(tag))
                    {
                        tagAnimationData.Add(tag, new List<TagStateMachine.DurationObject>());
                    }
                  
                    tagAnimationData[tag].Add(new TagStateMachine.DurationObject() { Object = animData, Duration = animData.ClipLength });

                }
            }

            foreach (SharedAnimationData sharedList in targetCharacter.SharedAnimations)
            {
                foreach (AnimationData animData in sharedList.Animations)
                {

                    foreach (int tag in animData.Tags)
                    {
                        if (!tagAnimationData.ContainsKey(tag))
                        {
                            tagAnimationData.Add(tag, new List<TagStateMachine.DurationObject>());
                        }
            
                        tagAnimationData[tag].Add(new TagStateMachine.DurationObject() { Object = animData, Duration = animData.ClipLength });

                    }
                }
            }

            // Generate receives the controller's random handle, the tag map, the mood's tags,
            // maxTime and the recorded durations. It returns pairs of start time and chosen
            // animation.
            List<KeyValuePair<float, object>> stateData = stateMachine.Generate(Singleton<AquiferTimelineController>.Instance.RandomHandle, tagAnimationData, mood.animationTags, maxTime, existingTrackDurations: existingTrackDurations);

            for (int i = 0; i < stateData.Count; ++i)
            {

                float startTime = stateData[i].Key;

                // Each result is copied, so the emphasis points added below go onto this clip's
                // copy and not onto the asset.
                AnimationData animData = Instantiate((AnimationData)stateData[i].Value);
                float highTime = startTime + animData.ClipLength;


                // For clips that allow overlays, emphasis animations matching any mood tag are
                // fitted to the audio emphasis detected in the clip's window, one after another.
                if (animData.canOverlayEmphasis)
                {
                    List<EmphasisData> possibleEmphasis = new List<EmphasisData>();
                    animData.animationEmphasisPoints = new List<AnimationData.EmphasisTime>();
                    foreach (int moodTag in mood.animationTags)
                    {
                        possibleEmphasis.AddRange(targetCharacter.Emphasis.Where(x => x.Tags.Contains(moodTag)));
                    }

                    Dictionary<float, float> audioEmphasisPoints = characterTracksController.TrackCharacter.faceTrack.EmphasisDetection(startTime, highTime);
                
                    float currentGenTime = startTime;
                    foreach (KeyValuePair<float, float> emphasisTime in audioEmphasisPoints)
                    {
                        // A candidate fits when it starts after the previous pick ends and
                        // finishes by the clip end. E.g. for a clip at 10–14 s, an emphasis at 11
                        // s with offset 0.2 s and length 1 s runs from 10.8 s to 11.8 s, so it
                        // fits and is stored at 0.8 s into the clip. The next pick must then start
                        // after 11.8 s.
                        List<EmphasisData> spaceEmphasis = possibleEmphasis.Where(x => emphasisTime.Key - x.TimeOffset > currentGenTime && emphasisTime.Key + x.Animation.length - x.TimeOffset <= highTime).ToList();
                        if (spaceEmphasis.Count > 0)
                        {
                            // The choice is drawn from the same controller random handle that was
                            // passed to the state machine.
                            int choice = BelvoLio.RandomUtility.GenerateInt(Singleton<AquiferTimelineController>.Instance.RandomHandle, 0, spaceEmphasis.Count);
                            EmphasisData chosenEmphasis = spaceEmphasis[choice];
                            animData.animationEmphasisPoints.Add(new AnimationData.EmphasisTime() { Emphasis = chosenEmphasis, startTime = (emphasisTime.Key - startTime) - chosenEmphasis.TimeOffset});
                            currentGenTime = (emphasisTime.Key - chosenEmphasis.TimeOffset) + chosenEmphasis.Animation.length;
                        }
                    }
                }
                   
                // Each generated clip goes through CreateTrackObject with explicit times, so
                // timeline growth and overlap adjustment apply to it as well.
                TrackObject newTrackObject = CreateTrackObject(animData, startTime, highTime);

            }

            // Only the temporary state machine created above is destroyed; a loaded one is left in
            // place.
            if (needsDelete)
            {
                DestroyImmediate(stateMachine);
            }
        }

        public void DrawRampUI()
        {
            // Does nothing in Render mode. Otherwise it rebuilds one ramp for each consecutive
            // pair of clips ordered by start time, and leaves no ramps when there are fewer than
            // two clips.
            if (AppMgr.CurrentAppMode is AppMgr.AppMode.Render)
            {
                return;
            }

            ClearPoseTransitions();

            if(TrackObjects.Count <= 1)
            {
                return;
            }

            //sort track objects
            List<TrackObject> tracks = TrackObjects.OrderBy(x => x.Data.startTime).ToList();


            for(int i = 0; i < tracks.Count - 1; ++i)
            {
                //place between i and i+1
                RectTransform firstRect = tracks[i].GetComponent<RectTransform>();
                RectTransform secondRect = tracks[i + 1].GetComponent<RectTransform>();

                Vector3[] firstCorners = new Vector3[4]; 
                firstRect.GetWorldCorners(firstCorners);
                //0 = Bottom Left, 1 = Top Left, Top Right, then Bottom Right 

                Vector3[] secondCorners = new Vector3[4];
                secondRect.GetWorldCorners(secondCorners);

                // The ramp starts at the first clip's right edge, taken from the x of its
                // bottom-right corner, at that clip's y and z.
                Vector3 pos = new Vector3(firstCorners[3].x, firstRect.transform.position.y, firstRect.transform.position.z);
                Vector3 pos2 = new Vector3(secondCorners[0].x, secondRect.transform.position.y, secondRect.transform.position.z);

                Vector3 localScale = gameObject.transform.lossyScale;

                // The world-space gap to the next clip's left edge is divided by the track's lossy
                // x scale to get a local width; e.g. a 50-unit gap at scale 0.5 gives width 100.
                var xWidth = Mathf.Abs((secondCorners[0].x - firstCorners[3].x) * (1/localScale.x));

                GameObject newTransition = Instantiate(PoseTransitionRamp, pos, Quaternion.identity, gameObject.transform);
                
                var rTransform = newTransition.GetComponent<RectTransform>();
                // Left-middle anchors and pivot make the ramp extend rightwards from its start
                // point; its height is half the track's height.
                rTransform.anchorMin = new Vector2(0, .5f);
                rTransform.anchorMax = new Vector2(0, .5f);
                rTransform.pivot = new Vector2(0, .5f);

                rTransform.sizeDelta = new Vector2(xWidth, GetComponent<RectTransform>().sizeDelta.y / 2);

                PoseTransitions.Add(newTransition);
            }

        }

        public void ClearPoseTransitions()
        {
            foreach (GameObject obj in PoseTransitions)
            {
                Destroy(obj);
            }
            PoseTransitions.Clear();
        }

        public void LoadTrackData(SerializableBodyTrackData data)
        {

            // Rebuilds one saved clip. The animation is resolved by asset hash, or by shared name
            // when the index is negative, or by index, with the character's first animation as the
            // fallback. Saved emphasis and smart pose blackboard values are then reapplied, and
            // the clip is placed unselected.
            GameObject obj = Instantiate(trackObjectPrefab, gameObject.transform);
            TrackObject sliderGroup = obj.GetComponentInChildren<TrackObject>();
            sliderGroup.SetTrack(this);
            //Get Low and High slider positions
            float low = TrackObject.TimeToHandleConversion(data.startTime);
            float high = TrackObject.TimeToHandleConversion(data.stopTime);
            AnimationData animData = null;

            if (!data.assetHash.IsEmpty)
            {
                if (characterTracksController.TrackCharacter.AnimData.Count > 0)
                {
                    // Default copy that stays in use when no hash matches below.
                    animData = Instantiate(characterTracksController.TrackCharacter.AnimData[0]);
                }

                // Shared animations are checked first and own animations second, and every match
                // reassigns, so the last matching own animation wins over any shared match.
                if(!data.assetHash.IsEmpty)
                {
                    foreach(var collectionData in characterTracksController.TrackCharacter.SharedAnimations)
                    {
                        foreach(var anim in collectionData.Animations)
                        {
                            if(!anim.animHash.IsEmpty && anim.animHash.Equals(data.assetHash))
                            {
                                animData = Instantiate(anim);
                            }
                        }
                    }
                    foreach (AnimationData anim in characterTracksController.TrackCharacter.AnimData)
                    {
                        if (anim == null)
                            continue;
                        if (!anim.animHash.IsEmpty && anim.animHash.Equals(data.assetHash))
                        {
                            animData = Instantiate(anim);
                            
                        }
                    }
                }
                
            }
            else if(data.animIndex < 0 && !string.IsNullOrEmpty(data.sharedAnimName))
            {
                // Name matching ignores case and the last match wins; with no match, the first own
                // animation is used.
                foreach (var collectionData in characterTracksController.TrackCharacter.SharedAnimations)
                {
                    foreach (var anim in collectionData.Animations)
                    {
                        if (String.Equals(anim.animationName, data.sharedAnimName, StringComparison.OrdinalIgnoreCase))
                        {
                            animData = Instantiate(anim);
                        }
                    }
                }

                if(animData is null)
                {
                    animData = Instantiate(characterTracksController.TrackCharacter.AnimData[0]);
                }
            }

            else if (characterTracksController.TrackCharacter.AnimData.Count <= data.animIndex)
            {
                // A saved index at or past the end of the list falls back to the first animation.
                animData = Instantiate(characterTracksController.TrackCharacter.AnimData[0]);

            }   
            else
            {
                animData = Instantiate(characterTracksController.TrackCharacter.AnimData[data.animIndex]);

            }

            // Emphasis points are rebuilt by matching each saved hash against the character's
            // emphasis list, and saved entries with no match are dropped.
            if (data.emphasisAnims != null)
            {
                animData.animationEmphasisPoints = new List<AnimationData.EmphasisTime>();
                foreach (var serialEmphasisData in data.emphasisAnims)
                {
                    foreach (var emphasisData in characterTracksController.TrackCharacter.Emphasis)
                    {
                        AssetHash animHash = serialEmphasisData.hash;
                        if (animHash.Equals(emphasisData.EmphasisHash))
                        {
                            animData.animationEmphasisPoints.Add(new AnimationData.EmphasisTime() { Emphasis = emphasisData, startTime = serialEmphasisData.startTime });
                        }
                    }
                }
            }

            if (animData.smartAnimation != null)
            {
                // The smart animation is copied before its blackboard is written, so the saved
                // values go only into this clip's copy.
                animData.smartAnimation = Instantiate(animData.smartAnimation);
                if(data.smartPoseBlackboard.Count() > 0)
                {
                    if(animData.smartAnimation.Blackboard == null)
                    {
                        animData.smartAnimation.Blackboard = new Poser.PoserBlackboard();
                    }
                    foreach(var serialEntry in data.smartPoseBlackboard)
                    {
                        switch(serialEntry.Kind)
                        {
                            // Subpose entries restore the option, among the key's choices, whose
                            // hash equals the saved reference. Number entries restore the float
                            // value, and None entries are ignored.
                            case Poser.PoserBlackboard.ValueKind.Subpose:
                                foreach(var subPose in animData.smartAnimation.Blackboard.GetObjectOptions((Poser.BlackboardKey)serialEntry.Key))
                                {
                                    Poser.Subpose serialSubpose = subPose as Poser.Subpose;
                                    if (serialSubpose.SubposeHash.Equals(serialEntry.ObjectRefHash))
                                    {
                                        animData.smartAnimation.Blackboard.SetObject((Poser.BlackboardKey)serialEntry.Key, serialSubpose);
                                    }
                                }
                                break;
                            case Poser.PoserBlackboard.ValueKind.Number:
                                animData.smartAnimation.Blackboard.Set((Poser.BlackboardKey)serialEntry.Key, serialEntry.FloatValue);
                                break;
                            case Poser.PoserBlackboard.ValueKind.None:
                                break;
                        }
                    }
                }
            }

            sliderGroup.animLength = animData.ClipLength;
            ReorderTrackObjects(sliderGroup, low, high, false);
            sliderGroup.SetDataObj(animData);
            sliderGroup.SetDataTime(low, high);
            // Loaded clips start unselected, and ValueChanged then runs the clip's change handling
            // with its new data and time.
            sliderGroup.SetSelectedState(false);
            sliderGroup.labelContainer.GetComponentInChildren<TextMeshProUGUI>().text = animData.animationName;
            StartCoroutine(sliderGroup.SetTargetLabelSize());
            sliderGroup.ValueChanged();
            DrawRampUI();
        }

        public void SetEmphasisData(TrackObject obj, AnimationData data)
        {
            // Stores the audio emphasis detected in the clip's span as clip-relative start and end
            // pairs; e.g. a clip starting at 10 s with detection {12: 12.5} stores {2: 2.5}. The
            // data is then set back on the clip and each pair is logged.
            Dictionary<float, float> emphasisTimes = new Dictionary<float, float>();
            
            emphasisTimes = characterTracksController.TrackCharacter.faceTrack.EmphasisDetection(obj.Data.startTime, obj.Data.stopTime);
            
            data.audioEmphasisPoints = new Dictionary<float, float>();
            foreach (float timePos in emphasisTimes.Keys)
            {
               data.audioEmphasisPoints.Add(timePos - obj.Data.startTime, emphasisTimes[timePos] - obj.Data.startTime);
            }
            obj.SetDataObj(data);

            foreach (float timePos in data.audioEmphasisPoints.Keys)
            {
                Debug.Log("Body Track: Emphasis points found between times " + timePos + " and " + data.audioEmphasisPoints[timePos]);
            }
        }

        private void OnBackClick()
        {
            SetSelectedTrackAndObject(this);
        }

        private void Cleanup()
        {

            // Undoes what TrackObjectSelected set up: it stops movement of the clip found by the
            // stored ID, if that clip still exists, clears CurAnimData and unhooks the
            // state-change handler.
            var obj = m_TrackObjects.FirstOrDefault(x => x.GetInstanceID() == CurTrackObjID);

            if (obj)
            {
                obj.EnableMovement(false);
            }
            
            CurAnimData = null;

            FlowUIManager.OnUIStateChange -= this.OnEditStateChange;
        }

        private void OnEditStateChange(UIStateData newState)
        {
            // Any state other than editState ends the editing session.
            if (newState != editState)
            {
                Cleanup();
            }
        }
    }

}
