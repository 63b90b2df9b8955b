/*
 * Turns a range slider into a timeline clip whose low and high values are fractions of the
 * timeline controller's length in seconds, and drags every selected clip as one group. Pointer
 * down records, for the pressed slider and for each other selected slider, its width in seconds
 * and its offset from the pressed slider. Each drag event then has DragObject compute a clamped
 * target for the pressed slider from the cursor delta and derive every follower's target from it;
 * MoveObject applies the targets through the overridden SetLow and SetHigh. Those overrides keep
 * each clip at a minimum width and stop it at the nearest neighbour of equal priority on the same
 * track. If a clip is blocked, the group is aligned to it instead, and a target reaching the end
 * of the timeline extends the timeline by 30 seconds in a coroutine.
 */
using TypeReferences;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UnityEngine.EventSystems;
using Slider = UnityEngine.UI.Slider;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using TMPro;
using DG.Tweening;
using Aquifer.BelvoLio.Studio.UI;

namespace Aquifer.Flow.UI
{
    public class TrackSlider : RangeSlider
    {
        /// <summary>
        /// Minimum clip width of half a second, expressed as a fraction of the timeline; for
        /// example, a 60 s timeline gives 0.5 / 60 ≈ 0.0083. SetLow and SetHigh start from this
        /// value and replace it for some data types.
        /// </summary>
        private float minSliderWidth { 
            get {
                return 0.5f / Singleton<AquiferTimelineController>.Instance.TimelineLength;
            }
        }
        /// <summary>
        /// Track whose GetTrackSliders list supplies the neighbours; SetLow, SetHigh and DragObject
        /// look this slider up in that list by index.
        /// </summary>
        public TimelineTrack track;
        /// <summary>
        /// Set by every drag event and cleared on pointer up; a press that is released while this
        /// is still false counts as a plain click.
        /// </summary>
        private bool dragInitiated;
        public UnityAction<PointerEventData>    OnInteractionStart;
        public UnityAction                      OnInteractionFinished;
        /// <summary>
        /// Normalized cursor x from the previous drag event, or -1 so that the first event of a
        /// drag yields a zero delta.
        /// </summary>
        private float lastNormalClickPos = -1f;
        /// <summary>
        /// Extra normalized bounds that can only tighten the neighbour limits in SetLow, SetHigh
        /// and DragObject. Both are reset to 0 and 1 on pointer down and on pointer up, so narrower
        /// values only apply if they are set during a press.
        /// </summary>
        public float limitLow = 0f, limitHigh = 1f;
        public float saveSnippetStart = -1f;
        public bool dragOnly;

        // Information that is used whenever the user grabs multiple track objects at once
        public Vector2 startingTimes = new Vector2(-1f,-1f);   // For holding the initial low/high times of each TrackObject (for use in OnDrag)
        private Vector3 targetTimes = new Vector3(-1f,-1f,-1f);      // Target low/high times during a drag (x, y) and the object's width in seconds (z)
        /// <summary>
        /// Set on followers as the pressed slider's value minus the follower's own value. A
        /// follower's target is the pressed target minus this offset: with the pressed low at 30 s
        /// and the follower's low at 18 s, the offset is 12 s.
        /// </summary>
        private Vector2 distanceFromClicked = new Vector2(-1f,-1f);  // Offset in seconds of the low/high values from those of the clicked TrackObject
        /// <summary>
        /// isBlocked is rewritten by DragObject on each event and turns true when the computed
        /// target touches or passes a limit. updatingTimelineLength stays true while the
        /// length-extending coroutine runs, and no clip is moved during that time.
        /// </summary>
        private bool isBlocked = false, updatingTimelineLength = false;

        // When an interaction with the TrackSlider is detected, this method
        // handles the beginning of this interaction
        public override void OnPointerDown(PointerEventData eventData)
        {
            // Playback is stopped first, so the playhead does not advance while clips are being
            // edited.
            if (Singleton<AquiferTimelineController>.Instance.IsPlaying) {
                Singleton<AquiferTimelineController>.Instance.Stop();
            }
            saveSnippetStart = -1f;
            TimelineTrack.enableScroll = true;
            GetComponentInChildren<TrackObject>().SetSelectedState(true);
            limitLow = 0f;
            limitHigh = 1f;

            // Initializing information for whenever the user grabs multiple track objects at once
            distanceFromClicked.x = 0f;
            distanceFromClicked.y = 0f;
            // The width is captured in seconds once per press; DragObject keeps the clip at
            // exactly this width for the whole drag.
            targetTimes.z = (HighValue - LowValue) * Singleton<AquiferTimelineController>.Instance.TimelineLength;
            startingTimes.x = LowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
            startingTimes.y = HighValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;

            base.OnPointerDown(eventData);
            // Disabled for the duration of the press and re-enabled in OnPointerUp.
            GetComponentInParent<CursorControllerEditor>().switchEnabled = false;

            // Sets the distance from clicked properties in each other TrackObject that is being dragged at the same time
            foreach (TrackObject trackObj in Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects()) {
                if (trackObj.GetComponentInParent<TrackSlider>().GetInstanceID() != this.GetInstanceID()) {
                    trackObj.GetComponentInParent<TrackSlider>().distanceFromClicked.x = (LowValue - trackObj.GetComponentInParent<TrackSlider>().LowValue) * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    trackObj.GetComponentInParent<TrackSlider>().distanceFromClicked.y = (HighValue - trackObj.GetComponentInParent<TrackSlider>().HighValue) * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    trackObj.GetComponentInParent<TrackSlider>().targetTimes.z = (trackObj.GetComponentInParent<TrackSlider>().HighValue - trackObj.GetComponentInParent<TrackSlider>().LowValue) * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    trackObj.GetComponentInParent<TrackSlider>().startingTimes.x = trackObj.GetComponentInParent<TrackSlider>().LowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    trackObj.GetComponentInParent<TrackSlider>().startingTimes.y = trackObj.GetComponentInParent<TrackSlider>().HighValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                }
            }
        }

        // When the user is interacting with the TrackSlider, detects when the
        // interaction has ended
        public override void OnPointerUp(PointerEventData eventData)
        {
            // These TimelineTrack flags are static and shared across tracks. Clearing enableJump
            // lets the first event of the next drag run the one-time setup at the end of
            // OnDrag(Vector2).
            TimelineTrack.enableJump = false;
            TimelineTrack.enableScroll = false;
            limitLow = 0f;
            limitHigh = 1f;
            // A press that ends without any drag event is treated as a click and raises
            // OnInteractionStart with the pointer data.
            if (!dragInitiated) 
            {
                OnInteractionStart?.Invoke(eventData);
            } 
            dragInitiated = false;
            // Resetting this sentinel makes the next drag start with a zero delta, instead of
            // jumping by the distance between the two presses.
            lastNormalClickPos = -1f;
            base.OnPointerUp(eventData);
            GetComponentInParent<CursorControllerEditor>().switchEnabled = true;
        }

        // When the user drags their pointer, indicates that an interaction with
        // the TrackSlider has been initiated and calls the track's method to move
        // the TrackObject along it.
        public override void OnDrag(PointerEventData eventData)
        {
            dragInitiated = true;
            // Dragging an unselected clip first selects it through TimelineTrack, so the group
            // loops in OnDrag(Vector2) and DragObject include it.
            if (!Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Contains(GetComponentInChildren<TrackObject>())) {
                TimelineTrack.SetSelectedTrackAndObject(track, GetComponentInChildren<TrackObject>(), true);
            }
            base.OnDrag(eventData);
        }

        // Returns distance between low and high values (HighValue - LowValue)
        public float GetTotalRange()
        {
            // Normalized width; multiply by TimelineLength to get seconds.
            return Mathf.Abs(HighValue - LowValue);
        }

        // Specific methods for building the track at the start of the timeline
        public void SetLowInit(float input, bool sendCallback = true) 
        {
            // Calls the base implementation directly, skipping the neighbour clamp, the
            // minimum-width clamp and the expression snippet regeneration done by the overrides
            // below.
            base.SetLow(input, sendCallback);
        }

        public void SetHighInit(float input, bool sendCallback = true) 
        {
            base.SetHigh(input, sendCallback);
        }

        /// <summary>
        /// Clamps a requested low edge, works out the minimum width for the clip's data type, and
        /// limits the edge to the nearest same-priority clip on the left and to limitLow. It then
        /// stores the value, optionally raises the change event, and always refreshes the
        /// properties panel.
        /// </summary>
        protected override void SetLow(float input, bool sendCallback)
        {
            float newValue = Mathf.Clamp(input, MinValue, HighValue);
            if (WholeNumbers) {
                newValue = Mathf.Round(newValue);
            }
            // An unchanged value returns early, so no callback is raised and the panel is not
            // refreshed.
            if (m_LowValue == newValue) {
                return;
            }

            //Type logic for looktrack track object
            Type type = null;
            // Any exception while reading the data type leaves type null, which takes the generic
            // branch with the default half-second minimum.
            try {
                type = track.trackObject.TrackDataType();
            } catch (Exception) {}

            float limit = minSliderWidth;

            // Finds the TrackObject bound to this slider, or null if there is none; its data
            // supplies the type-specific minimum widths.
            IEnumerable<TrackObject> trackObjects = track.TrackObjects.Where(x => x.Slider == this);
            TrackObject trackObj = null;

            if (trackObjects.Any()) {
                trackObj = trackObjects.First();
            }

            // For an animation with a smart animation, its minimum duration in seconds becomes the
            // minimum width, converted to a fraction of the timeline.
            if(type == typeof(AnimationData) && trackObj != null) {
                AnimationData animData = trackObj.GetDataObj() as AnimationData;
                if (animData != null && animData.smartAnimation != null)
                    limit = animData.smartAnimation.GetMinimumDuration() / Singleton<AquiferTimelineController>.Instance.TimelineLength; 
            } 

            // Look track clips use a quarter-second minimum instead of the default.
            if(type == typeof(LookTrackData) && trackObj != null) {
                limit = 0.25f / Singleton<AquiferTimelineController>.Instance.TimelineLength; 
            } 

            // For expression tracks, the layer snippets are regenerated using the requested start
            // time, computed before the neighbour clamp further down is applied.
            if (type != null && type == typeof(ExpressionData)) {

                if (trackObj != null) {
                    float startTime = newValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    float endTime = HighValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;

                    ExpressionData expressionData = trackObj.GetDataObj() as ExpressionData;
                    if (expressionData != null) {
                        expressionData.layerSnippets = AquiferSGHelper.RegenerateFaceLayerSnippets(startTime, endTime, expressionData.moodName, 0, expressionData.layerSnippets);
                    }

                    EmoteData emoteData = trackObj.GetDataObj() as EmoteData;
                    if (emoteData != null) {
                        AnimationEvent loopStartEvent = emoteData.FaceAnimation.events.FirstOrDefault(ev => ev.functionName == "LoopStart");
                        AnimationEvent loopEndEvent = emoteData.FaceAnimation.events.FirstOrDefault(ev => ev.functionName == "LoopEnd");

                        // Emote data replaces the minimum width with its minTrackDuration in
                        // seconds, converted to a fraction.
                        limit = emoteData.minTrackDuration / Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    }
                }

                List<TrackSlider> sliders = track.GetTrackSliders();
                int index = sliders.FindIndex(x => x == this);
                float leftLimit = 0f;
                // The low edge must stay at least limit below this slider's own high; with high
                // 0.5 on a 60 s timeline and the default limit, the edge can go no higher than ≈
                // 0.4917.
                float rightLimit = sliders[index].HighValue - limit;

                var ft = GetComponentInParent<FaceTrack>();
                // Outside a FaceTrack, the loop walks left to the nearest slider with the same
                // priority, whose high edge becomes the floor. The loop stops at index 0 either
                // way, so the equality check decides whether a match was found; without one, the
                // floor stays 0.
                if(index > 0 && ft == null) {
                    int i = index - 1;
                    while(sliders[i].GetComponentInChildren<TrackObject>().priority != sliders[index].GetComponentInChildren<TrackObject>().priority && i > 0)
                        i--;
                    if(i >= 0 && sliders[i].GetComponentInChildren<TrackObject>().priority == sliders[index].GetComponentInChildren<TrackObject>().priority) 
                        leftLimit = sliders[i].HighValue;
                }

                // limitLow can only raise the floor, never lower it.
                if(limitLow > leftLimit)
                    leftLimit = limitLow;

                newValue = Mathf.Clamp(newValue, leftLimit, rightLimit);
            } else {
                // Applies the same neighbour and width clamping as the expression branch, without
                // regenerating snippets.
                List<TrackSlider> sliders = track.GetTrackSliders();
                int index = sliders.FindIndex(x => x == this);
                float leftLimit = 0f;
                float rightLimit = sliders[index].HighValue - limit;

                var ft = GetComponentInParent<FaceTrack>();
                if(index > 0 && ft == null) {
                    int i = index - 1;
                    while(sliders[i].GetComponentInChildren<TrackObject>().priority != sliders[index].GetComponentInChildren<TrackObject>().priority && i > 0)
                        i--;
                    if(i >= 0 && sliders[i].GetComponentInChildren<TrackObject>().priority == sliders[index].GetComponentInChildren<TrackObject>().priority) 
                        leftLimit = sliders[i].HighValue;
                }

                if(limitLow > leftLimit)
                    leftLimit = limitLow;

                newValue = Mathf.Clamp(newValue, leftLimit, rightLimit);
            }

            m_LowValue = newValue;
            UpdateVisuals();

            if (sendCallback) {
                UISystemProfilerApi.AddMarker("RangeSlider.lowValue", this);
                m_OnValueChanged.Invoke(newValue, HighValue);
            }
            // The properties panel is refreshed even when sendCallback is false.
            Singleton<SelectedTrackObjPropertiesPanel>.Instance.UpdateInputValues();
        }

        /// <summary>
        /// Mirrors SetLow for the high edge: clamps against this slider's own low plus the minimum
        /// width, the nearest same-priority clip on the right, and limitHigh.
        /// </summary>
        protected override void SetHigh(float input, bool sendCallback)
        {
            float newValue = Mathf.Clamp(input, LowValue, MaxValue);
            if (WholeNumbers) {
                newValue = Mathf.Round(newValue);
            }
            if (m_HighValue == newValue) {
                return;
            }

            //Type logic for looktrack track object
            Type type = null;
            try {
                type = track.trackObject.TrackDataType();
            } catch (Exception) {}

            float limit = minSliderWidth;

            IEnumerable<TrackObject> trackObjects = track.TrackObjects.Where(x => x.Slider == this);
            TrackObject trackObj = null;

            if (trackObjects.Any()) {
                trackObj = trackObjects.First();
            }

            if(type == typeof(AnimationData) && trackObj != null) {
                AnimationData animData = trackObj.GetDataObj() as AnimationData;
                if (animData != null && animData.smartAnimation != null)
                    limit = animData.smartAnimation.GetMinimumDuration() / Singleton<AquiferTimelineController>.Instance.TimelineLength; 
            } 

            if(type == typeof(LookTrackData) && trackObj != null) {
                limit = 0.25f / Singleton<AquiferTimelineController>.Instance.TimelineLength; 
            } 

            // Snippets are regenerated from the current low to the requested high, before the
            // neighbour clamp is applied.
            if (type == typeof(ExpressionData)) { 
                if (trackObj != null) {
                    ExpressionData expressionData = trackObj.GetDataObj() as ExpressionData;
                    if (expressionData != null) {
                        float startTime = LowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                        float endTime = newValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                        expressionData.layerSnippets = AquiferSGHelper.RegenerateFaceLayerSnippets(startTime, endTime, expressionData.moodName, 0, expressionData.layerSnippets);
                    }

                    EmoteData emoteData = trackObj.GetDataObj() as EmoteData;
                    if (emoteData != null) {
                        AnimationEvent loopStartEvent = emoteData.FaceAnimation.events.FirstOrDefault(ev => ev.functionName == "LoopStart");
                        AnimationEvent loopEndEvent = emoteData.FaceAnimation.events.FirstOrDefault(ev => ev.functionName == "LoopEnd");
                            
                        limit = emoteData.minTrackDuration / Singleton<AquiferTimelineController>.Instance.TimelineLength;
                    }
                }
            
                List<TrackSlider> sliders = track.GetTrackSliders();
                int index = sliders.FindIndex(x => x == this);
                // If the slider is missing from its track's list, a message is logged and the
                // value is left unchanged.
                if (index == -1)
                {
                    Debug.Log("Slider not found in list!");
                    return;
                }

                // The high edge must stay at least limit above this slider's own low.
                float leftLimit = sliders[index].LowValue + limit;
                float rightLimit =  1f;

                var ft = GetComponentInParent<FaceTrack>();
                // Outside a FaceTrack, the loop walks right to the nearest slider with the same
                // priority, whose low edge becomes the cap; without a match, the cap stays 1.
                if (index < sliders.Count - 1 && ft == null) {
                    int i = index + 1;
                    while(sliders[i].GetComponentInChildren<TrackObject>().priority != sliders[index].GetComponentInChildren<TrackObject>().priority && i < sliders.Count - 1)
                        i++;
                    if(i < sliders.Count && sliders[i].GetComponentInChildren<TrackObject>().priority == sliders[index].GetComponentInChildren<TrackObject>().priority) 
                        rightLimit = sliders[i].LowValue;
                }

                // limitHigh can only lower the cap, never raise it.
                if(limitHigh < rightLimit)
                    rightLimit = limitHigh;

                newValue = Mathf.Clamp(newValue, leftLimit, rightLimit);
            } else {
                // Applies the same clamping as the expression branch, without regenerating
                // snippets.
                List<TrackSlider> sliders = track.GetTrackSliders();
                int index = sliders.FindIndex(x => x == this);
                if (index == -1)
                {
                    Debug.Log("Slider not found in list!");
                    return;
                }

                float leftLimit = sliders[index].LowValue + limit;
                float rightLimit =  1f;

                var ft = GetComponentInParent<FaceTrack>();
                if (index < sliders.Count - 1 && ft == null) {
                    int i = index + 1;
                    while(sliders[i].GetComponentInChildren<TrackObject>().priority != sliders[index].GetComponentInChildren<TrackObject>().priority && i < sliders.Count - 1)
                        i++;
                    if(i < sliders.Count && sliders[i].GetComponentInChildren<TrackObject>().priority == sliders[index].GetComponentInChildren<TrackObject>().priority) 
                        rightLimit = sliders[i].LowValue;
                }

                if(limitHigh < rightLimit)
                    rightLimit = limitHigh;

                newValue = Mathf.Clamp(newValue, leftLimit, rightLimit);
            }

            m_HighValue =  newValue;
            UpdateVisuals(); 
 
            if (sendCallback) {
                UISystemProfilerApi.AddMarker("RangeSlider.highValue", this);
                m_OnValueChanged.Invoke(LowValue, newValue);
            }
            Singleton<SelectedTrackObjPropertiesPanel>.Instance.UpdateInputValues();
        }

        // When the TrackObject is moved, this calls the track movement method
        // on this clip.
        protected override void CalculateBarDrag(PointerEventData eventData, Camera cam)
        {
            // Bar drags from the base slider are routed to the position-based OnDrag, which moves
            // the whole selection rather than this range alone.
            OnDrag(eventData.position);
        }

        /// <summary>
        /// Turns a screen position into group movement: computes targets for the pressed and
        /// following clips, then either moves all of them, aligns the group to a blocked clip, or
        /// extends the timeline.
        /// </summary>
        public void OnDrag(Vector2 position)
        {
            RectTransform clickRect = m_FillContainerRect;
            if (clickRect != null)
            {
                // A zero-width container is skipped, because DragObject divides by this width.
                if (clickRect.rect.size[0] > 0)
                {
                    // The conversion uses the timeline's UI camera; if it fails, the event is
                    // ignored.
                    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(clickRect, position, Singleton<AquiferTimelineController>.Instance.uiCam, out Vector2 localCursor))
                        return;
                    // Shifts the point so that x is measured from the rect's left edge, matching
                    // DragObject's division by the rect width.
                    localCursor -= clickRect.rect.position;

                    if (NormalizedLowValue >= 0f && NormalizedHighValue <= 1f)
                    {
                        bool moveObj = true;
                        TrackObject trackObject = GetComponentInChildren<TrackObject>();

                        // The pressed slider's target is computed first, because every follower's
                        // target is derived from its targetTimes.
                        DragObject(clickRect, localCursor, this);
                        if (isBlocked)
                            moveObj = false;

                        // The pressed clip is itself in the selection, so it is checked for
                        // blocking here too, but only the other clips get new targets.
                        foreach (TrackObject trackObj in Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects()) {
                            if (trackObj.GetComponentInParent<TrackSlider>().GetInstanceID() != this.GetInstanceID()) {
                                DragObject(clickRect, localCursor, trackObj.GetComponentInParent<TrackSlider>(), true);
                            }

                            // Checks whether any of the TrackObjects being dragged have reached the left or right boundary
                            if (trackObj.GetComponentInParent<TrackSlider>().isBlocked) {
                                moveObj = false;
                                // When several clips are blocked, the one whose current low is
                                // closest to its target is kept. For example, a clip 0.1 s from
                                // its target wins over one that is 0.5 s away.
                                if (trackObject != GetComponentInChildren<TrackObject>()) {

                                    // In the case that multiple TrackObjects are being dragged, and one has reached the left boundary
                                    // and another has reached the right boundary, this determines which boundary has been hit by a
                                    // TrackObject first and determines stopping the whole drag group there
                                    TrackSlider currentDrag = trackObject.GetComponentInParent<TrackSlider>();
                                    float t1 = Mathf.Abs(currentDrag.LowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength - currentDrag.targetTimes.x);
                                    
                                    if (Mathf.Abs(trackObj.GetComponentInParent<TrackSlider>().LowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength - trackObj.GetComponentInParent<TrackSlider>().targetTimes.x) < t1) {
                                        trackObject = trackObj;
                                    }
                                } else {
                                    trackObject = trackObj;
                                }
                                
                            }
                        }


                        // While the timeline is being extended, no clip is moved.
                        if (!updatingTimelineLength) {
                            if (moveObj) {
                                // If nothing is blocked, the pressed clip moves first and then
                                // each follower.
                                MoveObject(this);

                                foreach (TrackObject trackObj in Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects()) {
                                    if (trackObj.GetComponentInParent<TrackSlider>().GetInstanceID() != this.GetInstanceID()) {
                                        MoveObject(trackObj.GetComponentInParent<TrackSlider>());
                                    }
                                }
                            } else {
                                // If the blocked clip's target high reaches the full timeline
                                // length, the timeline is extended instead of moving anything.
                                if (trackObject.GetComponentInParent<TrackSlider>().targetTimes.y / Singleton<AquiferTimelineController>.Instance.TimelineLength >= 1f) {
                                    StartCoroutine(UpdateTimelineLength());
                                } else {
                                    // Otherwise the blocked clip moves to its clamped target. The
                                    // pressed clip is then placed at the blocked clip's position
                                    // plus the blocked clip's offset; for example, a blocked low
                                    // of 0.2 with an offset of 12 s on a 60 s timeline gives 0.4.
                                    MoveObject(trackObject.GetComponentInParent<TrackSlider>());

                                    float t1 = trackObject.GetComponentInParent<TrackSlider>().LowValue + trackObject.GetComponentInParent<TrackSlider>().distanceFromClicked.x / Singleton<AquiferTimelineController>.Instance.TimelineLength;
                                    float t2 = trackObject.GetComponentInParent<TrackSlider>().HighValue + trackObject.GetComponentInParent<TrackSlider>().distanceFromClicked.y / Singleton<AquiferTimelineController>.Instance.TimelineLength;

                                    // Moving left, or staying put, sets the low edge first; moving
                                    // right sets the high edge first. This keeps the minimum-width
                                    // clamp against the old opposite edge from holding the clip
                                    // back, the same rule MoveObject uses.
                                    if (LowValue >= t1) {
                                        SetLow(t1, true);
                                        SetHigh(t2, true);
                                    } else {
                                        SetHigh(t2, true);
                                        SetLow(t1, true);
                                    }
                                    

                                    // The pressed clip's targets are reset to its actual position,
                                    // so the followers recomputed below line up with the blocked
                                    // clip.
                                    targetTimes.x = LowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                                    targetTimes.y = HighValue * Singleton<AquiferTimelineController>.Instance.TimelineLength;

                                    foreach (TrackObject trackObj in Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects()) {
                                        if (trackObj.GetComponentInParent<TrackSlider>().GetInstanceID() != this.GetInstanceID() && trackObj.GetComponentInParent<TrackSlider>().GetInstanceID() != trackObject.GetComponentInParent<TrackSlider>().GetInstanceID()) {
                                            DragObject(clickRect, localCursor, trackObj.GetComponentInParent<TrackSlider>(), true);
                                            MoveObject(trackObj.GetComponentInParent<TrackSlider>());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Runs once per drag, because OnPointerUp clears enableJump again.
            if (!TimelineTrack.enableJump) {
                TimelineTrack.draggingTrackObj = GetComponentInChildren<TrackObject>();
                TimelineTrack.enableJump = true;
                TimelineTrack.SetTrackObjectsOnMovingTrack();
                TimelineTrack.SetTrackObjectsPositionFromPointer();
            }
        }

        // Calculates target position for the TrackObject as it is being dragged along the TimelineTrack. Cannot
        // actually move the object, because in case of group dragging, the movement would not work correctly.
        private void DragObject(RectTransform clickRect, Vector2 localCursor, TrackSlider trackSlider, bool otherObj = false) {
            trackSlider.isBlocked = false;

            float midpoint = (NormalizedHighValue + NormalizedLowValue) / 2f;
            float normalizedClickPos = Mathf.Clamp01((localCursor[0] / clickRect.rect.size[0]));
           
            // Delta since the previous event in normalized units; it is 0 on the first event of a
            // press.
            float delta = lastNormalClickPos >= 0f ? normalizedClickPos - lastNormalClickPos : 0f;
            lastNormalClickPos = normalizedClickPos;

            // Clamps the value of the delta to the edges of the TimelineTrack
            if (NormalizedLowValue + delta < 0f) {
                delta = -NormalizedLowValue;
            } else if (NormalizedHighValue + delta > 1f) {
                delta = 1f - NormalizedHighValue;
            }

            List<TrackSlider> sliders = trackSlider.track.GetTrackSliders();
            int index = sliders.FindIndex(x => x == trackSlider);

            // Width as a fraction, taken from the seconds captured at press time.
            float width = trackSlider.targetTimes.z / Singleton<AquiferTimelineController>.Instance.TimelineLength;
            // For the pressed clip, the target is its current position plus the delta. For a
            // follower, it is the pressed target minus the follower's offset, as a fraction: (30 s
            // - 12 s) / 60 s = 0.3.
            float t1 = !otherObj ? trackSlider.LowValue + delta : (targetTimes.x - trackSlider.distanceFromClicked.x) / Singleton<AquiferTimelineController>.Instance.TimelineLength;
            float t2 = !otherObj ? trackSlider.HighValue + delta : (targetTimes.y - trackSlider.distanceFromClicked.y) / Singleton<AquiferTimelineController>.Instance.TimelineLength;

            float leftLimit = 0f;
            float rightLimit = 1f;

            // The neighbour scan skips clips with a different priority and clips that are
            // selected, since selected clips move with the group and cannot block it.
            int i = index;
            // For the first slider only the right side is checked; a slider that is alone on its
            // track keeps the limits 0 and 1.
            if (index == 0) {
                if (sliders.Count > 1) {
                    leftLimit = 0f;

                    i = index + 1;
                    while ((sliders[i].GetComponentInChildren<TrackObject>().priority != sliders[index].GetComponentInChildren<TrackObject>().priority || Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Contains(sliders[i].GetComponentInChildren<TrackObject>())) && i < sliders.Count - 1)
                        i++;
                    if (i < sliders.Count && sliders[i].GetComponentInChildren<TrackObject>().priority == sliders[index].GetComponentInChildren<TrackObject>().priority) 
                        rightLimit = sliders[i].LowValue;
                    // If the scan ends on the last slider and that slider is selected, nothing
                    // blocks on the right.
                    if (i == sliders.Count - 1 && Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Contains(sliders[i].GetComponentInChildren<TrackObject>())) {
                        rightLimit = 1f;
                    }
                }
            } else if (index == sliders.Count - 1 && sliders.Count > 1) {
                i = index - 1;
                while ((sliders[i].GetComponentInChildren<TrackObject>().priority != sliders[index].GetComponentInChildren<TrackObject>().priority || Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Contains(sliders[i].GetComponentInChildren<TrackObject>())) && i > 0)
                    i--;
                // This branch accepts the left neighbour when its parent transform's name matches,
                // rather than comparing priority.
                if(i >= 0 && sliders[i].transform.parent.ToString().Equals(sliders[index].transform.parent.ToString())) 
                    leftLimit = sliders[i].HighValue;
                if (i == 0 && Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Contains(sliders[i].GetComponentInChildren<TrackObject>())) {
                    leftLimit = 0f;
                }
            } else {
                // For a slider in the middle of the list, both sides are checked.
                i = index - 1;
                while ((sliders[i].GetComponentInChildren<TrackObject>().priority != sliders[index].GetComponentInChildren<TrackObject>().priority || Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Contains(sliders[i].GetComponentInChildren<TrackObject>())) && i > 0)
                    i--;
                if(i >= 0 && sliders[i].GetComponentInChildren<TrackObject>().priority == sliders[index].GetComponentInChildren<TrackObject>().priority) 
                    leftLimit = sliders[i].HighValue;
                if (i == 0 && Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Contains(sliders[i].GetComponentInChildren<TrackObject>())) {
                    leftLimit = 0f;
                }

                i = index + 1;
                while ((sliders[i].GetComponentInChildren<TrackObject>().priority != sliders[index].GetComponentInChildren<TrackObject>().priority || Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Contains(sliders[i].GetComponentInChildren<TrackObject>())) && i < sliders.Count - 1)
                    i++;
                if (i < sliders.Count && sliders[i].GetComponentInChildren<TrackObject>().priority == sliders[index].GetComponentInChildren<TrackObject>().priority) 
                    rightLimit = sliders[i].LowValue;
                if (i == sliders.Count - 1 && Singleton<AquiferTimelineController>.Instance.GetSelectedTrackObjects().Contains(sliders[i].GetComponentInChildren<TrackObject>())) {
                    rightLimit = 1f;
                }
            }

            // The user limits only tighten the bounds when they have been moved away from their
            // defaults.
            if (limitLow != 0f) {
                leftLimit = limitLow > leftLimit ? limitLow : leftLimit;
            }

            if (limitHigh != 1f) {
                rightLimit = limitHigh < rightLimit ? limitHigh : rightLimit;
            }

            // Touching a limit counts as blocked, not only crossing it; the check uses t1 and t2
            // before they are clamped.
            if (t1 <= leftLimit || t2 >= rightLimit) {
                trackSlider.isBlocked = true;
            }

            // Clamps the value so that the TrackObject stops movement when it reaches the edges of it's sequence
            t1 = Mathf.Clamp(t1, leftLimit, rightLimit - width);
            t2 = Mathf.Clamp(t2, leftLimit + width, rightLimit);

            // If the TrackObject does not have the same seconds width as it should have based on the animation, then it is
            // immediately modified to have the correct width
            float newWidth = t2 - t1;
            if (newWidth != width) {
                // For example, t1 0.2, t2 0.35 and width 0.1 give t2 0.3; a clip that is too
                // narrow moves t1 left instead.
                if (newWidth > width) {
                    t2 -= newWidth - width;
                } else if (newWidth < width) {
                    t1 -= width - newWidth;
                }
            }

            // Targets are stored in seconds; MoveObject converts them back into fractions.
            trackSlider.targetTimes.x = t1 * Singleton<AquiferTimelineController>.Instance.TimelineLength;
            trackSlider.targetTimes.y = t2 * Singleton<AquiferTimelineController>.Instance.TimelineLength;
        }

        // Function that actually moves the TrackObject along the sequence
        private void MoveObject(TrackSlider trackSlider) {
            // The comparison is made in seconds, rounded to six decimals, so float noise does not
            // flip the order. Moving left sets low then high, and moving right sets high then low.
            // For a clip at 10–12 s moving to 15–17 s, setting low first would be clamped below
            // the old high minus the minimum width.
            if (Math.Round(trackSlider.LowValue * Singleton<AquiferTimelineController>.Instance.TimelineLength, 6) >= Math.Round(trackSlider.targetTimes.x, 6)) {
                trackSlider.SetLow(trackSlider.targetTimes.x / Singleton<AquiferTimelineController>.Instance.TimelineLength, true);
                trackSlider.SetHigh(trackSlider.targetTimes.y / Singleton<AquiferTimelineController>.Instance.TimelineLength, true);
            } else {
                trackSlider.SetHigh(trackSlider.targetTimes.y / Singleton<AquiferTimelineController>.Instance.TimelineLength, true);
                trackSlider.SetLow(trackSlider.targetTimes.x / Singleton<AquiferTimelineController>.Instance.TimelineLength, true);
            }
        }

        /// <summary>
        /// Extends the timeline by 30 seconds while keeping the playhead at the same time in
        /// seconds, with each step placed after a frame end.
        /// </summary>
        private IEnumerator UpdateTimelineLength() {
            // While this flag is set, OnDrag(Vector2) skips all movement.
            updatingTimelineLength = true;
            // The playhead time is saved before the length changes, so it can be restored
            // afterwards.
            var currentTime = Singleton<AquiferTimelineController>.Instance.GetTime();
            yield return new WaitForEndOfFrame();
            Singleton<AquiferTimelineController>.Instance.SetTimelineLength(Singleton<AquiferTimelineController>.Instance.TimelineLength + 30f);
            yield return new WaitForEndOfFrame();
            // Restores the saved playhead time once the new length has taken effect.
            Singleton<AquiferTimelineController>.Instance.SetPlayheadTime(currentTime);
            yield return new WaitForEndOfFrame();
            updatingTimelineLength = false;
        }
    }
}
