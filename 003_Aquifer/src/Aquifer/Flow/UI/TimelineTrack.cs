/*
 * Places and moves a timeline track's clips, keeps them from overlapping, and manages track and
 * clip selection shared across all tracks. Each track sizes and slides its RectTransform in
 * response to AquiferTimelineController events, so that playhead time maps to a horizontal offset.
 * Clip edits pass through ReorderTrackObjects or ReorderTrackObjectsFixedLength, which push a clip
 * out of same-priority neighbours, enforce a minimum length and re-sort the list before notifying
 * the controller. Selection lives in static lists that every track reads and clears, so selecting
 * on one track can deselect another. Drag-and-jump helpers need SetTrackObjectsOnMovingTrack to
 * fill the moving-track cache first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Aquifer.Events;
using Aquifer.BelvoLio.Studio.UI;
using System.Linq;
using UnityEngine.EventSystems;

namespace Aquifer.Flow.UI
{
    /// <summary>
    /// Selectable supplies the pointer-up callback used for tap and double-tap detection;
    /// IDragHandler is implemented only to flag that a drag happened, so the release that ends a
    /// drag does not count as a tap.
    /// </summary>
    public class TimelineTrack : Selectable, IDragHandler
    {
        /// <summary>
        /// Is Track Selection enabled.
        /// </summary>
        public static bool EnableTrackSelection = true;
        
        /// <summary>
        /// Its TrackDataType result decides which character data list UpdateDataList writes to.
        /// </summary>
        public TrackType trackObject;
        /// <summary>
        /// Ordered by whatever sort ran last: GetTrackData and GetLastTrackObject leave it by start
        /// value, while the reorder methods leave it by descending priority and then by start
        /// value.
        /// </summary>
        protected List<TrackObject> m_TrackObjects = new List<TrackObject>();
        public List<TrackObject> TrackObjects { get { return m_TrackObjects; } 
            private set
            {
                m_TrackObjects = value;
            }
        }
        /// <summary>
        /// Set by TrackObjectSelected; DoneEditting clears the selected clips only when this is
        /// non-null.
        /// </summary>
        protected TrackObject currentTrackObj;

        [SerializeField]
        private UIStateData deselectState;
        [SerializeField]
        protected UIStateData trackSelectedState;
        [SerializeField]
        protected GameObject trackObjectPrefab;
        [SerializeField]
        protected GameObject highlightedUIObject;
        protected RectTransform trackRect;

        /// <summary>
        /// Static, so one list of selected clips is shared by all tracks; Awake on any track
        /// replaces it with a new empty list.
        /// </summary>
        public static List<TrackObject> selectedTrackObjects;
        public List<TrackPlaceHolder> prevFaceTracks = new List<TrackPlaceHolder>();

        /// <summary>
        /// Left end of the slide: the local position at normalized time zero.
        /// </summary>
        private Vector3 origRectPosition { get; set; }
        /// <summary>
        /// Right end of the slide, reached at normalized time one; OnTimelengthChangeHandler and
        /// OnScaleTracksHandler recompute it.
        /// </summary>
        private Vector3 targetRectPosition { get; set; }

        /// <summary>
        /// Static list of tracks that hold a selection, shared like selectedTrackObjects and also
        /// replaced in Awake.
        /// </summary>
        public static List<TimelineTrack> selectedTracks { get; private set; }

        public CharacterTracksController characterTracksController;

        [SerializeField]
        private BoolEvent TrackObjectSelectedEvent;
        public UnityAction<TrackObject> OnTrackObjectSelected, OnTrackObjectDeSelected;

        [SerializeField]
        protected Button trackButton;
        [SerializeField]
        protected Button reseedButton;
        [SerializeField]
        protected Button[] doneButton;
        /// <summary>
        /// Raised for half a second after a tap by tapTimeOut; a second tap inside that window
        /// counts as a double tap.
        /// </summary>
        private bool tapInitiated;
        /// <summary>
        /// Set by OnDrag and cleared by the next OnPointerUp, which then ignores that release.
        /// </summary>
        private bool dragInitiated;
        
        #region Shelf Positions
        /// <summary>
        /// Shelf heights for mobile layouts; both may be overwritten from the saved "ShelfHeight"
        /// preference in CacheShelfPosition.
        /// </summary>
        [Header("Shelf Positions"), Range(-1280, 0)]
        public float SelectedPositon;
        [Range(-1280, 0)]
        public float EditPositon;
        /// <summary>
        /// Lies below the inspector range of the other two positions; DoneEditting uses it to close
        /// the shelf on mobile.
        /// </summary>
        protected float closePositon = -1320;
        #endregion
        
        #region DraggingVariables
        /// <summary>
        /// If enable scrolling is true, currents tracks can scroll
        /// </summary>
        public static bool enableScroll {
            get; set; }
        
        /// <summary>
        /// Can jump over track
        /// </summary>
        public static bool enableJump {
            get; set; }
        
        /// <summary>
        /// direction of track object relative to dragged object
        /// </summary>
        public static Dictionary<TrackObject, int> currentTrackObjectDirections {
            get;
            set; }
        
        /// <summary>
        /// track objects in the currently dragged track
        /// </summary>
        public static List<TrackObject> allObjsInSelectedTrack {
            get; set; }
        
        /// <summary>
        /// track object currently being dragged
        /// </summary>
        public static TrackObject draggingTrackObj {
            get; set; }
        
        /// <summary>
        /// track currently being dragged
        /// </summary>
        public static TimelineTrack draggingTrack { 
            get; set; }

        #endregion
        /// <summary>
        /// Resets the shared drag flags and selection lists each time any track wakes, then
        /// subscribes to controller events that OnDestroy removes again.
        /// </summary>
        protected override void Awake()
        {
            enableScroll = false;
            enableJump = false;

            trackRect = GetComponent<RectTransform>();

            //all track objects in selected track
            allObjsInSelectedTrack = new List<TrackObject>(); //possible candidates for a jump

            // These events are static, so without the matching removals in OnDestroy a destroyed
            // track would still receive them.
            AquiferTimelineController.OnUpdateTrackRect += OnUpdateTrackRectHandler;
            AquiferTimelineController.OnScaleTracks += OnScaleTracksHandler;
            AquiferTimelineController.OnTimelengthChange += OnTimelengthChangeHandler;

            selectedTrackObjects = new List<TrackObject>();
            selectedTracks = new List<TimelineTrack>();
        }

        protected override void OnDestroy()
        {
            AquiferTimelineController.OnUpdateTrackRect -= OnUpdateTrackRectHandler;
            AquiferTimelineController.OnScaleTracks -= OnScaleTracksHandler;
            AquiferTimelineController.OnTimelengthChange -= OnTimelengthChangeHandler;
        }

        protected override void Start()
        {
            base.Start();
            origRectPosition = trackRect.localPosition;

            // Null entries in the array are skipped, so empty inspector slots are allowed.
            if (doneButton.Length > 0)
            {
                for (int d = 0; d < doneButton.Length; d++)
                {
                    if (doneButton[d])
                    {
                        doneButton[d].onClick.AddListener(DoneEditting);
                    }
                }
            }
        }
        
        protected override void OnEnable()
        {
            base.OnEnable();
            // Re-sizes and repositions the track to the current timeline length every time it is
            // enabled.
            OnTimelengthChangeHandler();
        }
        
        protected override void OnDisable()
        {
            // Disabling also restores the track's slide position and clears the selection on every
            // track, because DeSelectAll works on the shared static lists.
            prevFaceTracks.Clear();
            
            trackRect.localPosition = origRectPosition;
            base.OnDisable();
            DeSelectAll();
        }

        public virtual void OnDeleteButtonClick()
        {
            // The list is static, so clips selected on other tracks are also deleted here;
            // removing them from this track's list changes nothing when they are not in it.
            foreach (TrackObject tObj in selectedTrackObjects)
            {//foreach selectedObj
                TrackObjects.Remove(tObj);
                tObj.SetSelectedState(false);
                tObj.Delete(true);
            }
            selectedTrackObjects.Clear();
            DeSelectAll();
            Singleton<AquiferTimelineController>.Instance.OnUpdateTrack();
        }
        
        /// <summary>
        /// Width becomes the timeline's pixel length, and the slide runs from x = length/2 at time
        /// zero to x = -length/2 at the end. For a 1000-pixel track, the origin is 500, the target
        /// is -500, and at a quarter of the timeline the track sits at x = 250.
        /// </summary>
        public void OnTimelengthChangeHandler()
        {
            float newLength = Singleton<AquiferTimelineController>.Instance.GetTrackPixelLength();

            // The handler can run from OnEnable or from an event before trackRect is known, so the
            // component is fetched here when needed.
            if (trackRect == null)
            {
                trackRect = this.GetComponent<RectTransform>();
            }
            trackRect.sizeDelta = new Vector2(newLength, trackRect.sizeDelta.y);

            origRectPosition = new Vector2(newLength / 2, trackRect.localPosition.y);
            Vector3 deltaRect = new Vector3(-newLength, 0, 0);
            targetRectPosition = origRectPosition + deltaRect;
            // Places the track for the current playhead at once, as a fraction of the timeline
            // length.
            OnUpdateTrackRectHandler(Singleton<AquiferTimelineController>.Instance.GetTime() / Singleton<AquiferTimelineController>.Instance.TimelineLength);

            //Call this to trigger slider updates that are tied to timeline length
            foreach (TrackObject tObj in m_TrackObjects)
            {
                tObj.TimelengthChangeHandler();
            }
        }
        
        
        /// <summary>
        /// Multiplies width and height component by component and moves only the slide target; the
        /// origin is kept, so the next OnUpdateTrackRectHandler call lerps toward the new target.
        /// </summary>
        private void OnScaleTracksHandler(Vector3 moveVector, Vector2 sizeDeltaMult)
        {
            trackRect.sizeDelta = trackRect.sizeDelta * sizeDeltaMult;
            targetRectPosition = origRectPosition + moveVector;
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            // A release that ends a drag, or any release while the controller reports that
            // timeline and objects cannot interact, only clears the drag flag.
            if (!Singleton<AquiferTimelineController>.Instance.GetTimeLineandObjectsInteract() || dragInitiated)
            {
                dragInitiated = false;
                return;
            }

            if (RectTransformUtility.RectangleContainsScreenPoint(trackRect, eventData.position, eventData.enterEventCamera))
            {
                Vector2 pos = new Vector2(); 
                // Needed only so that pos holds the press point in the track's local space for
                // TrackPressed.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(trackRect, eventData.position, eventData.pressEventCamera, out pos))
                {
                    if (!EnableTrackSelection) {
                        Debug.Log($"Preventing Track Selection: {this.name ?? ""}");
                        return;
                    }

                    // Each valid tap selects this track with no clip, which clears other
                    // selections unless multi-select is on.
                    SetSelectedTrackAndObject(this, null);

                    // The first tap starts the 0.5-second window, and a second tap inside it calls
                    // TrackPressed. A tap after the window closes starts a new window.
                    if (tapInitiated)
                    {
                        //double tap
                        TrackPressed(pos);
                    }
                    else
                    {
                        StartCoroutine(tapTimeOut(0.5f));
                    }
                }
            }

            base.OnPointerUp(eventData);
        }

        /// <summary>
        /// Overridable hook with no behaviour in this class.
        /// </summary>
        public virtual void InvalidateTrackObject(TrackObject tObj)
        {
        }

        public void OnDrag(PointerEventData eventData)
        {
            dragInitiated = true;
        }
        
        private void OnUpdateTrackRectHandler(float fracTime)
        {
            // fracTime 0 gives origRectPosition and 1 gives targetRectPosition; Vector3.Lerp
            // clamps the fraction, so values outside 0..1 stop at the ends.
            trackRect.localPosition = Vector3.Lerp(origRectPosition, targetRectPosition, fracTime);
        }

        private void CacheShelfPosition()
        {
            // Shelf heights are used only on the mobile layout, so desktop keeps the inspector
            // values.
            if (!PlatformUISelector.IsAquiferMobilePlatform) 
                return;

            if (PlayerPrefs.HasKey("ShelfHeight"))
            {
                // A saved height sets both the selected and the edit position to the same value.
                EditPositon = SelectedPositon = PlayerPrefs.GetFloat("ShelfHeight");
            }

            // Handle situation where previous shelf height is smaller than minimum height
            if (SelectedPositon < ShelfPositioner.Instance.DragMinimumShelfPos)
            {
                EditPositon = SelectedPositon = ShelfPositioner.Instance.DragMinimumShelfPos;
                // The clamped height is written back so that the next load starts at or above the
                // minimum.
                PlayerPrefs.SetFloat("ShelfHeight", SelectedPositon);
            }
        }

        /// <summary>
        /// Update dataList to actual character object
        /// </summary>
        internal void UpdateDataList()
        {
            // If there is no controller the index is null, the lifted comparison below is false,
            // and control falls through to the else branch, where the controller check stops any
            // write.
            int? index = characterTracksController?.GetCharacterIndex();

            if (index > AquiferTimelineController.Instance.Characters.Count - 1)
            {
                Debug.Log("Character not found on update");
            }
            else
            {
                // Replaces the character's list for this track's data type with the track's clips
                // in start order, after filtering out partial entries.
                if (characterTracksController && characterTracksController.TrackCharacter != null)
                {
                    Type type = trackObject.TrackDataType();
                    if (type == typeof(FaceData))
                    {
                        // Partial face entries are kept only when they carry FaceData that has an
                        // audio clip; all non-partial entries are kept.
                        characterTracksController.TrackCharacter.faceTrackData = GetTrackData().Where(x => !x.isPartial || (x.obj != null && ((FaceData)x.obj).audioClip != null)).ToList();
                    }
                    else if (type == typeof(AnimationData))
                    {
                        characterTracksController.TrackCharacter.bodyTrackData = GetTrackData().Where(x => !x.isPartial).ToList();
                    }
                    else if (type == typeof(ExpressionData))
                    {
                        // One expression track feeds two character lists, split by the type of
                        // each entry's object.
                        characterTracksController.TrackCharacter.emoteTrackData = GetTrackData().Where(x => !x.isPartial && x.obj != null && x.obj is EmoteData).ToList();
                        characterTracksController.TrackCharacter.expressionTrackData = GetTrackData().Where(x => !x.isPartial && x.obj != null && x.obj is ExpressionData).ToList();
                    }
                    else if (type == typeof(LookTrackData))
                    {
                        characterTracksController.TrackCharacter.lookTrackData = GetTrackData().Where(x => !x.isPartial && x.obj != null && x.obj is LookTrackData).ToList();
                    }
                    else if (type == typeof(ProcCameraData))
                    {
                    }
                    else if (type == typeof(AudioData))
                    {
                    }
                    else
                    {
                        Debug.LogWarning("UNKNOWN DATATYPE in TimeLine: " + type);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the double-tap window open for tapTime seconds; overlapping runs share the single
        /// flag.
        /// </summary>
        private IEnumerator tapTimeOut(float tapTime)
        {
            tapInitiated = true;
            yield return new WaitForSeconds(tapTime);
            tapInitiated = false;
        }

        /// <summary>
        /// Attaches listeners
        /// </summary>
        protected virtual void EnableListeners()
        {

        }

        /// <summary>
        /// Removes listeners
        /// </summary>
        protected virtual void DisableListeners()
        {

        }

        protected virtual void TrackPressed(Vector2 pos)
        {

        }

        /// <summary>
        /// Sets selected
        /// </summary>
        public virtual void SetSelected(bool changeState = true)
        {
            HighlightTrack();

            EnableListeners();

            if (!selectedTracks.Contains(this))
            {
                selectedTracks.Add(this);
            }

            if (changeState)
            {
                UpdateTrackUI();
            }
        }

        /// <summary>
        /// Deselects one clip. The track stays in selectedTracks and stays highlighted only while
        /// another selected clip still belongs to this track.
        /// </summary>
        public virtual void DeSelect(TrackObject obj)
        {
            obj.SetSelectedState(false);

            if (selectedTrackObjects.Contains(obj))
                selectedTrackObjects.Remove(obj);

            bool done = false;

            foreach (TrackObject tObj in selectedTrackObjects)
            {
                if (TrackObjects.Contains(tObj))
                {
                    done = true;
                    break;
                }
            }
            if (!done)
            {
                selectedTracks.Remove(this);
                UnHighlightTrack();
            }

            DisableListeners();
        }

        /// <summary>
        /// Operates on the shared static lists, so calling it on any track clears the highlight and
        /// selection of every track; it returns early and logs an error if Awake has not created
        /// the lists yet.
        /// </summary>
        public virtual void DeSelectAll()
        {
            if (selectedTracks == null || selectedTrackObjects == null)
            {
                Debug.LogError($"Cannot deselect track objects, selectedTracks or selectedTrackObjects is null");
                return;
            }

            foreach (TimelineTrack track in selectedTracks)
            {
                track.UnHighlightTrack();
            }
            foreach (TrackObject obj in selectedTrackObjects)
            {
                if (obj != null)
                    obj.SetSelectedState(false);
            }
            selectedTrackObjects.Clear();
            selectedTracks.Clear();

            // Tells the properties panel that no clip is selected any more.
            SelectedTrackObjPropertiesPanel.Instance.BaseTrackObjectDeselected();

            DisableListeners();
        }

        /// <summary>
        /// Ends editing: it clears the track selection and, when a clip was current, the clip
        /// selection; it closes the shelf on mobile and applies deselectState.
        /// </summary>
        public virtual void DoneEditting()
        {
            UnHighlightTrack();
            DisableListeners();
            // Every selected track and clip is deselected, not only this track and its clip.
            foreach (TimelineTrack track in selectedTracks)
            {
                track.UnHighlightTrack();
            }
            selectedTracks.Clear();
            if (currentTrackObj != null)
            {
                currentTrackObj.SetSelectedState(false);
                foreach (TrackObject obj in selectedTrackObjects)
                {
                    if (obj != null)
                        obj.SetSelectedState(false);
                }
                selectedTrackObjects.Clear();
            }

            if (PlatformUISelector.IsAquiferMobilePlatform)
            {
                ShelfPositioner.Instance.SetShelfPosition(closePositon);
            }

            FlowUIManager.Instance.SetUIState(deselectState);
        }

        public void ClearTrack()
        {
            // Works on a snapshot, so the loop is not affected if Delete changes m_TrackObjects
            // while it runs.
            foreach (TrackObject tObj in m_TrackObjects.ToList())
            {
                tObj.Delete(false);
            }
        }

        /// <summary>
        /// Records the clip as current, notifies subscribers, and on mobile raises the shelf to
        /// EditPositon when the shelf positioner is active.
        /// </summary>
        protected virtual void TrackObjectSelected(TrackObject curTrackObject)
        {
            currentTrackObj = curTrackObject;
            OnTrackObjectSelected?.Invoke(currentTrackObj);
            if(PlatformUISelector.IsAquiferMobilePlatform && ShelfPositioner.Instance && ShelfPositioner.Instance.isActiveAndEnabled)
            {
                ShelfPositioner.Instance.SetShelfPosition(EditPositon);
            }
        }

        /// <summary>
        /// Forwards a clip update to the first selected track's listeners, so at least one track
        /// must be selected when this is called.
        /// </summary>
        public static void TrackObjectUpdated(TrackObject curTrackObject)
        {
            selectedTracks[0].OnTrackObjectSelected?.Invoke(curTrackObject);
        }

        /// <summary>
        /// low and high are fractions of the timeline (0 to 1). The requested span is pushed out of
        /// any same-priority clip it hits, checked for the minimum length, written to the slider,
        /// and then the list and hierarchy order are refreshed. When jumping is true, the caller's
        /// unclamped values are written instead of the adjusted ones.
        /// </summary>
        public virtual void ReorderTrackObjects(TrackObject trackObject, float low, float high, bool jumping = false)
        {
            float passedHigh = high;
            float passedLow = low;
            // Clamping before passedRange is taken means a request hanging past an edge keeps only
            // its on-track length when it is pushed aside.
            high = Mathf.Clamp01(high);
            low = Mathf.Clamp01(low);

            float passedRange = high - low;
            float minClipLength;

            if (m_TrackObjects.Count > 0)
            {
                // Sorting by start lets the loop visit neighbours left to right, so each push is
                // then tested against clips further right.
                m_TrackObjects = m_TrackObjects.OrderBy(x => x.Slider.LowValue).ToList(); //sorts objs by ascending low slider value
                for (int i = 0; i < m_TrackObjects.Count; i++)
                {
                    if (m_TrackObjects[i].priority == trackObject.priority && m_TrackObjects[i].GetInstanceID() != trackObject.GetInstanceID())
                    {
                        //only check if on same track and not itself
                        //no objs to left or right
                        if (m_TrackObjects[i].Slider.LowValue < low && m_TrackObjects[i].Slider.HighValue < low)
                        {
                            continue;
                        }
                        if (m_TrackObjects[i].Slider.LowValue > high && m_TrackObjects[i].Slider.HighValue > high)
                        {
                            continue;
                        }

                        // A later entry exists, so after a push the next same-priority clip can
                        // cap the new end.
                        if (i + 1 < m_TrackObjects.Count)
                        {
                            //inside this loop, cursor must be on the clip
                            //move obj right if any of the following cases
                            //1. in the middle of two objects OR
                            //2. starting edge of obj
                            if (m_TrackObjects[i].Slider.LowValue == low || high == low)
                            {
                                low = m_TrackObjects[i].Slider.HighValue;
                                high = low + passedRange;
                                int j = i + 1;
                                //find next object on the same track
                                while (m_TrackObjects[j].priority != trackObject.priority && j < m_TrackObjects.Count - 1)
                                {
                                    j++;
                                }
                                //more time on the right object, repel to left if needed
                                if (j < m_TrackObjects.Count && m_TrackObjects[j].priority == m_TrackObjects[i].priority && high > m_TrackObjects[j].Slider.LowValue)
                                {
                                    high = m_TrackObjects[j].Slider.LowValue;
                                }
                            }

                            // A request ending exactly where this clip ends has its end pulled
                            // back to this clip's start.
                            if (m_TrackObjects[i].Slider.HighValue == high && low != high)
                            {
                                high = m_TrackObjects[i].Slider.LowValue;
                            }

                            //move right
                            if (m_TrackObjects[i].Slider.LowValue <= low && m_TrackObjects[i].Slider.HighValue > low)
                            {
                                low = m_TrackObjects[i].Slider.HighValue;
                                high = low + passedRange;
                                int j = i + 1;
                                //find next object on the same track
                                while (m_TrackObjects[j].priority != trackObject.priority && j < m_TrackObjects.Count - 1)
                                {
                                    j++;
                                }
                                //if met, repel to right
                                if (j < m_TrackObjects.Count && m_TrackObjects[j].priority == m_TrackObjects[i].priority && high > m_TrackObjects[j].Slider.LowValue )
                                {
                                    high = m_TrackObjects[j].Slider.LowValue;
                                }
                            }

                            //move left
                            if (m_TrackObjects[i].Slider.LowValue > low && m_TrackObjects[i].Slider.LowValue < high)
                            {
                                high = m_TrackObjects[i].Slider.LowValue;
                            }
                        }
                        else
                        {//last object
                            // Same rules as above, for the last entry, where no following clip can
                            // cap the pushed span.
                            if (m_TrackObjects[i].Slider.LowValue == low || high == low)
                            {
                                low = m_TrackObjects[i].Slider.HighValue;
                                high = low + passedRange;
                            }

                            if (m_TrackObjects[i].Slider.HighValue == high && low != high)
                            {
                                high = m_TrackObjects[i].Slider.LowValue;
                            }

                            //move right
                            if (m_TrackObjects[i].Slider.LowValue <= low && m_TrackObjects[i].Slider.HighValue > low)
                            {
                                low = m_TrackObjects[i].Slider.HighValue;
                                high = low + passedRange;
                            }

                            //move left
                            if (m_TrackObjects[i].Slider.LowValue > low && m_TrackObjects[i].Slider.LowValue < high)
                            {
                                high = m_TrackObjects[i].Slider.LowValue;
                            }
                        }
                    }
                }
            }

            high = Mathf.Clamp01(high);
            low = Mathf.Clamp01(low);

            // After clamping, a span sharing an exact start or end with another clip of the same
            // priority is removed rather than placed.
            foreach (TrackObject tObj in m_TrackObjects)
            {
                if (tObj.GetInstanceID() != trackObject.GetInstanceID())
                {
                    if (high == tObj.Slider.HighValue || low == tObj.Slider.LowValue)//special cases in which end/start is equal to slider boundaries
                    {
                        if (tObj.priority == trackObject.priority)
                        {
                            trackObject.Delete(false);
                            return;
                        }
                    }
                }
            }

            // The minimum is in seconds; fractions are converted by multiplying by TimelineLength.
            // With a 10-second timeline, 0.50–0.51 lasts 0.1 s and is too short.
            minClipLength = .2f;//seconds

            // In Render mode a too-short clip is only logged and then placed anyway; in other
            // modes the selection is cleared and the clip deleted before returning.
            if (high * Singleton<AquiferTimelineController>.Instance.TimelineLength - low * Singleton<AquiferTimelineController>.Instance.TimelineLength < minClipLength || high <= low)
            {
                if (!jumping)
                {
                    //Don't delete TrackObjects in RenderMode(actived timelines)
                    if (AppMgr.CurrentAppMode == AppMgr.AppMode.Render)
                    {
                        Debug.LogWarning($"TrackObject {trackObject.name} (data: {trackObject?.Data?.obj?.name}) smaller than minClipLength: {minClipLength}");
                    }
                    else
                    {
                        Debug.Log("TrackObject Too small, destroying");
                        TrackObject temp = trackObject;
                        DeSelectAll();
                        temp.Delete(false);
                        return;
                    }
                }
            }
            // While jumping, the original request length is tested, because the jump writes the
            // passed values rather than the adjusted ones.
            if (passedHigh * Singleton<AquiferTimelineController>.Instance.TimelineLength - passedLow * Singleton<AquiferTimelineController>.Instance.TimelineLength < minClipLength && jumping)
            {
                if (AppMgr.CurrentAppMode == AppMgr.AppMode.Render)
                {
                    Debug.LogWarning($"TrackObject {trackObject.name} (data: {trackObject?.Data?.obj?.name}) smaller than minClipLength: {minClipLength}");
                }
                else
                {
                    Debug.Log("TrackObject Too small, destroying");
                    TrackObject temp = trackObject;
                    DeSelectAll();
                    temp.Delete(false);
                    return;
                }
            }

            // Not jumping: the adjusted span is written, end first.
            if (!jumping)
            {
                trackObject.Slider.SetHighInit(high);
                trackObject.Slider.SetLowInit(low);
            } else
            {
                // The end that moves outward is set first, so that between the two calls low stays
                // at or below high when the new span is ordered.
                if (trackObject.Slider.HighValue < passedHigh)
                {
                    trackObject.Slider.SetHighInit(passedHigh);
                    trackObject.Slider.SetLowInit(passedLow);
                } else
                {
                    trackObject.Slider.SetLowInit(passedLow);
                    trackObject.Slider.SetHighInit(passedHigh);
                }
            }

            if (!m_TrackObjects.Contains(trackObject))
            {
                m_TrackObjects.Add(trackObject);
            }

            //sorts objs by ascending low
            m_TrackObjects = m_TrackObjects.OrderBy(x => x.Slider.LowValue).ToList(); 
            //sort by descending priority, otherwise takes on sibling index according to low
            m_TrackObjects = m_TrackObjects.OrderBy(x => - x.priority).ToList();
            
            //Update Track Object hierries in the Scene List
            if (AppMgr.CurrentAppMode == AppMgr.AppMode.Production)
            {
                int placeWithNext = -1;
                foreach (var trackObj in m_TrackObjects)
                {
                    var track = trackObj.GetComponentInParent<TrackObjectRoot>();
                    if (placeWithNext == -1)
                    {
                        track.transform.SetAsLastSibling();
                        placeWithNext = track.transform.GetSiblingIndex();
                    } else
                    {
                        track.transform.SetSiblingIndex(placeWithNext);
                    }
                    placeWithNext++;
                }
            }
            
            Singleton<AquiferTimelineController>.Instance.OnUpdateTrack();
        }

        //Funtion to reorder track objects proportionately while also expanding/shrinking the timeline i.e not restricting the length to 1
        public void ReorderTrackObjectsFixedLength(TrackObject trackObject, float low, float high)
        {
            float passedRange = high - low;
            float passedLow = low;
            float passedHigh = high;

            if (m_TrackObjects.Count > 0)
            {
                m_TrackObjects = m_TrackObjects.OrderBy(x => x.Slider.LowValue).ToList(); //sorts objs by ascending low slider value
                for (int i = 0; i < m_TrackObjects.Count; i++)
                {
                    // The sort by start and the growing passedHigh let one pass push the span past
                    // a chain of adjoining clips.
                    if (m_TrackObjects[i].priority == trackObject.priority && m_TrackObjects[i].GetInstanceID() != trackObject.GetInstanceID() && m_TrackObjects[i].Slider.LowValue <= passedHigh)
                    {
                        //only check if on same track and not itself
                        if (m_TrackObjects[i].Slider.LowValue < passedHigh && m_TrackObjects[i].Slider.HighValue > passedLow)
                        {
                            // The gap is the handle value that TimeToHandleConversion gives for
                            // 0.01 seconds; the span keeps its original length.
                            passedLow = m_TrackObjects[i].Slider.HighValue + TrackObject.TimeToHandleConversion(0.01f);
                            passedHigh = passedLow + passedRange;
                        }
                    }
                }
            }

            // Example: with a 10-second timeline, a span at 0.95–1.15 is 9.5–11.5 seconds, so the
            // timeline becomes 10 + 2 + 1 = 13 seconds before the seconds are converted back to
            // handle values.
            if (passedHigh > 1)
            {
                float newHigh = passedHigh * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                float newLow = passedLow * Singleton<AquiferTimelineController>.Instance.TimelineLength;
                Singleton<AquiferTimelineController>.Instance.SetTimelineLength(Singleton<AquiferTimelineController>.Instance.TimelineLength + newHigh - newLow + 1.0f);

                passedHigh = TrackObject.TimeToHandleConversion(newHigh);
                passedLow = TrackObject.TimeToHandleConversion(newLow);
            }

            trackObject.Slider.SetHighInit(passedHigh);
            trackObject.Slider.SetLowInit(passedLow);

            if (!m_TrackObjects.Contains(trackObject))
            {
                m_TrackObjects.Add(trackObject);
            }

            //sorts objs by ascending low
            m_TrackObjects = m_TrackObjects.OrderBy(x => x.Slider.LowValue).ToList();
            //sort by descending priority, otherwise takes on sibling index according to low
            m_TrackObjects = m_TrackObjects.OrderBy(x => -x.priority).ToList();
            
            // Same sibling re-sequencing as in ReorderTrackObjects.
            if (AppMgr.CurrentAppMode == AppMgr.AppMode.Production)
            {
                int placeWithNext = -1;
                foreach (var trackObj in m_TrackObjects)
                {
                    var track = trackObj.GetComponentInParent<TrackObjectRoot>();
                    if (placeWithNext == -1)
                    {
                        track.transform.SetAsLastSibling();
                        placeWithNext = track.transform.GetSiblingIndex();
                    } else
                    {
                        track.transform.SetSiblingIndex(placeWithNext);
                    }
                    placeWithNext++;
                }
            }
        }

        /// <summary>
        /// Resolves overlaps by cascading pushes to the right. After sorting by start, any clip
        /// that begins before its predecessor ends is moved to start at that end, and its end
        /// becomes that start plus its own GetTotalRange. The next pair is then checked against the
        /// moved clip.
        /// </summary>
        protected virtual void UpdateTrackObjectPositions()
        {
            //sort the track objects by low
            m_TrackObjects = m_TrackObjects.OrderBy(x => x.Slider.LowValue).ToList();
            for (int i = 0; i < m_TrackObjects.Count-1; i++)
            {
                TrackObject obj1 = m_TrackObjects[i];
                TrackObject obj2 = m_TrackObjects[i + 1];

                //if obj1 overlaps with obj2, obj2 becomes directly after obj1
                if (obj1.Slider.HighValue > obj2.Slider.LowValue)
                {
                    float highValue = obj1.Slider.HighValue;
                    float lowValue = highValue + obj2.Slider.GetTotalRange();
                    obj2.SetSliderValues(highValue, lowValue);
                    // The slider and the clip's data time are updated together, so that display
                    // and data agree.
                    obj2.SetDataTime(highValue, lowValue);
                }
            }

        }

        /// <summary>
        /// Tracks without a highlight object are allowed; highlighting is then a no-op.
        /// </summary>
        public virtual void HighlightTrack()
        {
            if (highlightedUIObject == null)
            {
                return;
            }
            highlightedUIObject.SetActive(true);
        }

        public virtual void UnHighlightTrack()
        {
            if (highlightedUIObject == null)
            {
                return;
            }
            highlightedUIObject.SetActive(false);
        }

        protected virtual void UpdateTrackUI()
        {
            FlowUIManager.Instance.SetUIState(trackSelectedState);
        }

        /// <summary>
        /// Central selection path for a track with or without a clip. It guards the call, toggles
        /// off a clip that is already selected when multi-select is on, otherwise replaces or
        /// extends the shared selection and updates the track's state and UI.
        /// </summary>
        public static void SetSelectedTrackAndObject(TimelineTrack track, TrackObject trackObject = null, bool changeState = true)
        {
            if (trackObject && trackObject.GetTimelineTrack() != track)
            {
                Debug.LogError("TrackObject and TimelineTrack mismatch!");
                return;
            }

            if (!EnableTrackSelection) {
                Debug.Log($"Preventing Track Selection: {(track != null ? track.name : "")}");
                return;
            }

            // The shelf position is loaded from preferences before any shelf move below.
            if (track != null)
            {
                track.CacheShelfPosition();
            }
            // Clicking a clip that is already selected only deselects it in multi-select mode; in
            // single-select mode the click is ignored.
            if (selectedTrackObjects.Contains(trackObject))
            {//if selectobj is already selected
                if(AquiferTimelineController.Instance.multiSelectEnabled)
                {
                    track.DeSelect(trackObject);
                }
                return;
            }
            
            if (!AquiferTimelineController.Instance.multiSelectEnabled && track != null)
            {//if multiselect not enabled
                track.DeSelectAll();
            }

            if (track)
            {
                // The event carries whether a clip, and not only the track, was selected.
                track.TrackObjectSelectedEvent.Raise(trackObject != null);
            }

            if (trackObject && trackObject.GetTimelineTrack() != track)
            {
                Debug.LogError("TrackObject and TimelineTrack mismatch!");
                return;
            }


            if (track && !selectedTracks.Contains(track))
            {
                selectedTracks.Add(track);
            }
            if (trackObject != null)
            {
                selectedTrackObjects.Add(trackObject);
                trackObject.SetSelectedState(true);
                track.TrackObjectSelected(trackObject);

                // When a clip is selected, the track-level UI state is not applied, so
                // TrackObjectSelected's UI remains.
                changeState = false;
            }
                
            if (track)
            {
                track.SetSelected(changeState);
            }
            
            // Not trackObject, toggle height
            if (track && trackObject == null && !AquiferTimelineController.Instance.multiSelectEnabled && PlatformUISelector.IsAquiferMobilePlatform && ShelfPositioner.Instance) {
                ShelfPositioner.Instance.SetShelfPosition(track.SelectedPositon);
            }
        }

        /// <summary>
        /// Returns the (start, end) of every other clip, leaving out the one that uses curSlider.
        /// </summary>
        public List<Vector2> GetTrackRanges(TrackSlider curSlider)
        {
            List<Vector2> trackRanges = new List<Vector2>();
            foreach (TrackObject tObj in m_TrackObjects)
            {
                if (tObj.Slider != curSlider)
                {
                    trackRanges.Add(new Vector2(tObj.Slider.LowValue, tObj.Slider.HighValue));
                }
            }
            return trackRanges;
        }

        public List<TrackSlider> GetTrackSliders()
        {
            List<TrackSlider> sliders = new List<TrackSlider>();

            foreach (TrackObject tObj in m_TrackObjects)
            {
                sliders.Add(tObj.Slider);
            }

            return sliders;
        }

        /// <summary>
        /// Also re-sorts the stored list by start, so callers that read TrackObjects afterward see
        /// that order.
        /// </summary>
        public List<FlowTrackData> GetTrackData()
        {
            List<FlowTrackData> datas = new List<FlowTrackData>();
            m_TrackObjects = m_TrackObjects.OrderBy(x => x.Slider.LowValue).ToList();

            foreach (var tObj in m_TrackObjects)
            {
                datas.Add(tObj.Data);
            }

            return datas;
        }

        /// <summary>
        /// A null clip forwards null for both track and clip; otherwise the clip's own track is
        /// looked up, so the mismatch check cannot fail.
        /// </summary>
        public static void SetSelectedTrackObject(TrackObject value, bool changeState = true)
        {
            if (value == null)
            {
                SetSelectedTrackAndObject(null, null);
                return;
            }

            SetSelectedTrackAndObject(value.GetTimelineTrack(), value, changeState);
        }

        /// <summary>
        /// Batch form of SetSelectedTrackAndObject. Each clip is toggled off if already selected
        /// with multi-select on, or added to the selection; the shelf is adjusted once at the end.
        /// </summary>
        public static void SetSelectedTrackObjects(List<TrackObject> values, bool changeState = true)
        {
            if (values == null || values.Count == 0)
            {
                SetSelectedTrackAndObject(null, null);
                return;
            }

            if (!EnableTrackSelection) {
                foreach (var val in values) {
                    TimelineTrack track = val.GetTimelineTrack();
                    Debug.Log($"Preventing Track Selection: {track.name ?? ""}");
                }
                return;
            }

            // In single-select mode, earlier selection is cleared once before the batch, using any
            // selected track, since DeSelectAll acts on the shared lists.
            if (!AquiferTimelineController.Instance.multiSelectEnabled && selectedTracks != null && selectedTracks.Count > 0) {
                selectedTracks[0].DeSelectAll();
            }

            foreach (var value in values)
            {
                var track = value.GetTimelineTrack();

                if (track == null)
                {
                    Debug.LogError("TrackObject has no associated TimelineTrack");
                    continue;
                }

                if (selectedTrackObjects.Contains(value))
                {
                    if(AquiferTimelineController.Instance.multiSelectEnabled)
                    {
                        track.DeSelect(value);
                    }
                    continue;
                }

                track.CacheShelfPosition();
                track.TrackObjectSelectedEvent.Raise(true);

                if (!selectedTracks.Contains(track))
                {
                    selectedTracks.Add(track);
                }
                selectedTrackObjects.Add(value);
                value.SetSelectedState(true);
                track.TrackObjectSelected(value);
                track.SetSelected(changeState);
            }
            
            // The shelf moves to SelectedPositon only when the batch left exactly one selected
            // track in single-select mode.
            if (selectedTracks.Count == 1 && !AquiferTimelineController.Instance.multiSelectEnabled) {
                var track = selectedTracks[0];
                
                if (PlatformUISelector.IsAquiferMobilePlatform && ShelfPositioner.Instance) {
                    ShelfPositioner.Instance.SetShelfPosition(track.SelectedPositon);
                }
            }
        }

        /// <summary>
        /// Re-sorts by start and returns the clip that starts last; the track must hold at least
        /// one clip.
        /// </summary>
        public TrackObject GetLastTrackObject()
        {
            m_TrackObjects = m_TrackObjects.OrderBy(x => x.Slider.LowValue).ToList(); //sorts objs by ascending low slider value
            return m_TrackObjects[m_TrackObjects.Count-1];
        }

        public TrackObject GetTrackObjectAtPlayHead()
        {
            if (TrackObjects.Count == 0) {
                return null;
            }

            float time = Singleton<AquiferTimelineController>.Instance.GetTime();

            // Inclusive at both ends, and the first match in the current list order wins, so at a
            // boundary between two clips the result depends on that order.
            return TrackObjects.FirstOrDefault(x => x.Data.startTime <= time && x.Data.stopTime >= time);
        }

        /// <summary>
        /// Same test as GetTrackObjectAtPlayHead, but the last match in list order is returned
        /// instead of the first.
        /// </summary>
        public TrackObject GetTrackObjectAtCurrentTime()
        {
            TrackObject output = null;

            if (TrackObjects.Count == 0)
            {
                return output;
            }
            float time = Singleton<AquiferTimelineController>.Instance.GetTime();

            var query = TrackObjects.Where(x => x.Data.startTime <= time && x.Data.stopTime >= time);
            if (query != null && query.Count() > 0)
            {
                output = query.Last();
            }

            return output;
        }

        /// <summary>
        /// Negative times and empty tracks return null; otherwise the last clip covering time,
        /// inclusive, is returned.
        /// </summary>
        public TrackObject GetTrackObjectAtTime(float time)
        {
            if (time < 0 || TrackObjects.Count == 0)
            {
                return null;
            }

            TrackObject output = null;

            var query = TrackObjects.Where(x => x.Data.startTime <= time && x.Data.stopTime >= time);
            if (query != null && query.Count() > 0)
            {
                output = query.Last();
            }

            return output;
        }
        
        /// <summary>
        /// Returns clips overlapping the closed interval. The result is null, not empty, when the
        /// interval starts below zero, ends past the timeline length, or the track has no clips.
        /// </summary>
        public List<TrackObject> GetTrackObjectsAtTimeInterval(float startTime, float endTime)
        {
            if (startTime < 0 || endTime > Singleton<AquiferTimelineController>.Instance.TimelineLength || TrackObjects.Count == 0)
            {
                return null; 
            }
            return TrackObjects.Where(x => x.Data.startTime <= endTime && x.Data.stopTime >= startTime).ToList();
        }

        /// <summary>
        /// Writes to the first selected clip, so at least one clip must be selected.
        /// </summary>
        public void SetTrackObjectData(UnityEngine.Object obj)
        {
            selectedTrackObjects[0].SetDataObj(obj);
        }

        /// <summary>
        /// Maintains a cache of TrackObject member, children variable
        /// </summary>
        public static void SetTrackObjectsOnMovingTrack()
        {
            allObjsInSelectedTrack.Clear();
            draggingTrack = draggingTrackObj.GetTimelineTrack();
            foreach (TrackObject obj in draggingTrack.GetComponentsInChildren<TrackObject>())
            {
                allObjsInSelectedTrack.Add(obj);
            }
        }

        /// <summary>
        /// Check if sufficient empty space to left at right of skipped trackobj 
        /// </summary>
        public static bool CheckForValidJumpZone(TrackObject movingObj, TrackObject objToSkip, int direction, float buffer=0f)
        {
            List<TrackObject> allObjs = allObjsInSelectedTrack;
            List<TrackObject> otherObjs = new List<TrackObject>();
            // allObjs refers to the shared cache, so the moving clip is removed from
            // allObjsInSelectedTrack itself.
            allObjs.Remove(movingObj);
            foreach (TrackObject obj in allObjs)
            {
                if (obj.priority == movingObj.priority)
                {
                    otherObjs.Add(obj);
                }
            }

            TrackObject prevObj = movingObj;
            // At least one other same-priority clip must exist. The first gap runs from the moving
            // slider's lower limit to the first other clip's start.
            float prevObjectSpace = (otherObjs[0].Equals(movingObj) ? otherObjs[1].Slider.LowValue : otherObjs[0].Slider.LowValue) - movingObj.Slider.limitLow;
            float nextObjectSpace = -1;
            for (int k = 0; k < otherObjs.Count; k++)
            {
                // The gap before each entry is the distance from the previous entry's end, except
                // for the first entry, which keeps the starting gap.
                prevObjectSpace = prevObj.Equals(movingObj) ? prevObjectSpace : otherObjs[k].Slider.LowValue - prevObj.Slider.HighValue;
                
                // The gap after an entry ends at the next entry's start, or at the moving slider's
                // upper limit when there is no next entry or it lies past that limit.
                nextObjectSpace = (k == (otherObjs.Count - 1)) ? movingObj.Slider.limitHigh - otherObjs[k].Slider.HighValue :
                    (otherObjs[k + 1].Slider.LowValue < movingObj.Slider.limitHigh) ? otherObjs[k + 1].Slider.LowValue - otherObjs[k].Slider.HighValue :
                    movingObj.Slider.limitHigh - otherObjs[k].Slider.HighValue;

                prevObj = otherObjs[k];
                // Clips are matched by their data's hash code. Example: limits 0–1, clips at
                // 0.1–0.3 and 0.5–0.7, skipping the second, gives a left gap of 0.2 and a right
                // gap of 0.3.
                if (otherObjs[k].Data.GetHashCode() == objToSkip.Data.GetHashCode())
                {
                    break;
                }
            }

            // -1 tests the space before the skipped clip; any other direction tests the space
            // after it. The buffer adds tolerance.
            if (direction == -1)
            {
                return (prevObjectSpace + buffer) >= movingObj.Slider.GetTotalRange();
            } 
                return (nextObjectSpace + buffer) >= movingObj.Slider.GetTotalRange();
        }

        /// <summary>
        /// GET distance from left or right of trackobj
        /// </summary>
        public static void SetTrackObjectsPositionFromPointer()
        {
            // Rebuilds the shared direction map: -1 when the pointer is left of a clip's screen
            // position, 1 otherwise, including when they are level.
            currentTrackObjectDirections = new Dictionary<TrackObject, int>();
            currentTrackObjectDirections.Clear();
            foreach (TrackObject obj in allObjsInSelectedTrack)
            {
                if (!obj.Equals(draggingTrackObj)) //exclude itself
                {
                    int direction = (Input.mousePosition.x < AquiferTimelineController.Instance.uiCam.WorldToScreenPoint(obj.transform.position).x) ? -1 : 1;
                    currentTrackObjectDirections.Add(obj, direction);
                }
            }
        }
        
        /// <summary>
        /// GET distance from left or right of trackobj
        /// </summary>
        public static Dictionary<TrackObject, int> GetTrackObjectsPositionFromPointer()
        {
            var pairs = new Dictionary<TrackObject, int>();
            foreach (TrackObject obj in allObjsInSelectedTrack)
            {
                if (!obj.Equals(draggingTrackObj)) //exclude itself
                {
                    int direction = (Input.mousePosition.x < AquiferTimelineController.Instance.uiCam.WorldToScreenPoint(obj.transform.position).x) ? -1 : 1;
                    pairs.Add(obj, direction);
                }
            }

            return pairs;
        }

        /// <summary>
        /// Runs the reorder in jump mode on the cached dragging track. This extra update also
        /// covers the early-return paths of ReorderTrackObjects, which skip their own update.
        /// </summary>
        public static void JumpOverTrack(TrackObject track, float low, float high)
        {
            draggingTrack.ReorderTrackObjects(track, low, high, true);
            Singleton<AquiferTimelineController>.Instance.OnUpdateTrack();
        }
        
    }
}
