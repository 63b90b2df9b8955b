/*
 * Drives one clip on a timeline track. A TrackSlider holds the clip's start and end as fractions
 * of the timeline length, and Data holds the same span in timeline time units. Each slider change
 * flows through SliderChangeHandler into SetDataTime, which converts fractions to times and can
 * push the span out of neighbouring clips; the owning TimelineTrack and the shared
 * AquiferTimelineController are then told to refresh. Behaviour branches on the parent prefab
 * instance's name: body-animation variants outside render mode also draw loop lines, one per whole
 * repeat of animLength, and refresh the BodyTrack ramp UI. Awake must run first, since it wires
 * the slider handlers and creates the loop-line container.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;

namespace Aquifer.Flow.UI
{
    using UnityEngine.Events;

    public class TrackObject : MonoBehaviour
    {
        private RectTransform rect;

        [SerializeField]
        TrackSlider m_Slider;

        /// <summary>
        /// The slider's LowValue and HighValue are fractions of
        /// AquiferTimelineController.Instance.TimelineLength, while Data stores the matching times,
        /// so every setter below keeps both sides in step.
        /// </summary>
        public TrackSlider Slider { get { return m_Slider; } private set { m_Slider = value; } }

        [SerializeField] private UnityEngine.GameObject handles;
        /// <summary>
        /// Root of the instantiated prefab. Its name, with the "(Clone)" suffix Instantiate adds,
        /// selects the variant-specific branches, and Delete destroys it, taking this component
        /// with it.
        /// </summary>
        [SerializeField] private UnityEngine.GameObject parent;
        public float priority = 1.0f;

        [SerializeField] protected Color active;
        [SerializeField] protected Color activeHandle;
        [SerializeField] protected Color inactive;

        [SerializeField] protected Image colorImage;
        [SerializeField] public Image trackIcon;

        [SerializeField] private Image busyIcon;
        [SerializeField] private Image progressBar;

        public TrackObject parentTrackObj { get; set; }

        private bool isBusy;
        /// <summary>
        /// Setting this also registers or unregisters the object in the controller's
        /// BusyTrackObjects and swaps the track icon for the busy icon.
        /// </summary>
        public bool IsBusy
        {
            get => isBusy;
            set
            {
                isBusy = value;
                if (isBusy)
                {
                    AquiferTimelineController.Instance.BusyTrackObjects.Add(this);
                    trackIcon.enabled = false;
                    busyIcon.enabled = true;
                }
                else
                {
                    AquiferTimelineController.Instance.BusyTrackObjects.Remove(this);
                    trackIcon.enabled = true;
                    busyIcon.enabled = false;
                }
            }
        }

        private bool showProgressBar;
        /// <summary>
        /// The backing field only mirrors the progress bar's active state; nothing else reads it.
        /// </summary>
        public bool ShowProgressBar
        {
            get => showProgressBar;
            set
            {
                showProgressBar = value;
                progressBar.gameObject.SetActive(showProgressBar);
            }
        }

        public float ProgressFillAmount
        {
            get => progressBar.fillAmount;
            set => progressBar.fillAmount = value;
        }

        /// <summary>
        /// Holds the clip's startTime and stopTime in timeline time units, plus the bound object in
        /// obj. Awake creates an empty one if none was assigned.
        /// </summary>
        public FlowTrackData Data;

        TrackType track;
        bool DepthofField;

        [SerializeField] private GameObject loopLinePrefab;
        [SerializeField] private List<GameObject> loopLines;

        [SerializeField] private GameObject emphasisPrefab;
        [SerializeField] private List<GameObject> emphasisIntervals;

        /// <summary>
        /// Length of one repeat of the clip's animation; while null, no loop lines are drawn.
        /// </summary>
        public Nullable<float> animLength;
        /// <summary>
        /// Overwritten by DrawLoopLines with one fifth of animLength, so the serialized value is
        /// only used until the first draw.
        /// </summary>
        [SerializeField] private float snapRange = 1.0f;

        /// <summary>
        /// Created in Awake only when loopLinePrefab is assigned. DrawLoopLines parents new lines
        /// under it.
        /// </summary>
        private GameObject loopLinesParent;
        public GameObject emphasisParent;

        /// <summary>
        /// The first BodyTrack found in the scene at Awake, or null. The ramp UI it draws depends
        /// on clip spans, so most span changes redraw it.
        /// </summary>
        private BodyTrack bodyTrack;

        /// <summary>
        /// Hook for subclasses. When false, DrawLoopLines still clears old lines but draws no new
        /// ones.
        /// </summary>
        protected virtual bool ShouldDrawLoopLines => true;
        
        protected void Awake()
	    {
            parentTrackObj = null;
            // The container is reset to zero local position and unit scale so loop-line positions
            // are measured in this object's own local space.
            if (loopLinePrefab != null)
            {
                loopLinesParent = new UnityEngine.GameObject("loopLinesParent");
                loopLinesParent.transform.parent = gameObject.transform;
                loopLinesParent.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);
                loopLinesParent.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
            }
            GetComponent<RectTransform>();

            // The slider reports both handle fractions on each change. Its drag start selects this
            // clip, and its drag end pushes the new data to the track and controller.
            Slider.OnValueChanged.AddListener(SliderChangeHandler);

            Slider.OnInteractionStart += SetTrackObject;
            Slider.OnInteractionFinished += ValueChanged;

            if (Data == null)
                Data = new FlowTrackData();
            colorImage.color = inactive;

            // This static subscription is not removed in OnDestroy. That is why TimelineLoaded
            // checks this != null, which Unity's equality reports as true only for live objects.
            AquiferTimelineController.OnTimelineLoaded += TimelineLoaded;
            bodyTrack = FindObjectOfType<BodyTrack>();
        }

        public Transform labelContainer;
        public float maxLabelSize;
        public float targetLabelSize;
        /// <summary>
        /// Becomes true once SetTargetLabelSize has measured the label. From then on, each slider
        /// change re-fits the label.
        /// </summary>
        bool targetSet;

        void TimelineLoaded()
        {
            if (this != null)
            {//null check since object is sometimes destroyed before invoke
                if (parent.name.Equals("TrackObjectPrefab Variant_Face(Clone)") ||
                    parent.name.Equals("TrackObjectPrefab Variant_BodyAnim(Clone)"))
                {
                    DrawEmphasisPoints();
                }
                // Loop lines and the ramp UI are skipped in render mode. Loop lines also need
                // animLength to be known.
                if (parent.name.Equals("TrackObjectPrefab Variant_BodyAnim(Clone)") && (AppMgr.CurrentAppMode != AppMgr.AppMode.Render))
                {
                    if (animLength != null)
                        DrawLoopLines(m_Slider.LowValue, m_Slider.HighValue);
                    if (bodyTrack != null)
                        bodyTrack.DrawRampUI();
                }
                
            }
        }

        protected void OnDestroy()
        {
            Slider.OnInteractionStart -= SetTrackObject;
            Slider.OnInteractionFinished -= ValueChanged;
        }


        /// <summary>
        /// Converts a time into a handle fraction. For example, 5 on a timeline of length 20 gives
        /// 0.25. A zero length gives infinity or NaN under float division rather than an exception.
        /// </summary>
        public static float TimeToHandleConversion(float time)
        {
            return time / AquiferTimelineController.Instance.TimelineLength;
        }

        public void SetTrackObject(PointerEventData eventData)
        {
            // Clicks are ignored while the controller blocks timeline interaction. Otherwise the
            // press position is projected onto the clip's colour image before this clip is marked
            // selected.
            if (!AquiferTimelineController.Instance.GetTimeLineandObjectsInteract()) return;

            Vector2 p;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(colorImage.rectTransform, eventData.position,
                eventData.pressEventCamera, out p))
            {
                TimelineTrack.SetSelectedTrackObject(this);
            }
        }

        /// <summary>
        /// Both the slider and this object learn the owning track; GetTimelineTrack reads it back
        /// from the slider.
        /// </summary>
        public void SetTrack(TimelineTrack t)
        {
            m_Slider.track = t;
            track = t.trackObject;
        }

        public TimelineTrack GetTimelineTrack()
        {
            return m_Slider.track;
        }

        public void SetSliderValues(float low, float high)
        {
            m_Slider.LowValue = low;
            m_Slider.HighValue = high;
        }

        public void SliderChangeHandler(float low, float high)
        {
            // Data is updated here without ValueChanged; the track and controller are refreshed
            // once the drag finishes, through OnInteractionFinished.
            SetDataTime(low, high, false);

            if (animLength != null && parent.name.Equals("TrackObjectPrefab Variant_BodyAnim(Clone)"))
                DrawLoopLines(low, high);

            if (parent.name.Equals("TrackObjectPrefab Variant_Face(Clone)") ||
                parent.name.Equals("TrackObjectPrefab Variant_BodyAnim(Clone)"))
            {
                DrawEmphasisPoints();
            }

            if (targetSet) LabelSizeController();

            // Dragging the high handle to the very end grows the timeline by 2 time units, giving
            // room to extend further. TimelengthChangeHandler then rescales the handles.
            if (high == 1)
            {
                AquiferTimelineController.Instance.SetTimelineLength(AquiferTimelineController.Instance.TimelineLength + 2.0f);
            }

            if (bodyTrack != null && parent.name.Equals("TrackObjectPrefab Variant_BodyAnim(Clone)") && (AppMgr.CurrentAppMode != AppMgr.AppMode.Render))
            {
                bodyTrack.DrawRampUI();
            }

            AquiferTimelineController.Instance.ResetCharacterBlendshapes();
        }

        public void DrawEmphasisPoints()
        {
        }

        public void DrawLoopLines(float low, float high)
        {
            if (!TimelineTrack.enableJump && !AquiferTimelineController.Instance.loading)
            {//show the loop lines when were not loading and when were not moving the track
                // Old lines are removed before the ShouldDrawLoopLines check, so a clip that stops
                // looping also loses its stale lines.
                clearLoopLines();

                // curve does not loop
                if (!ShouldDrawLoopLines)
                    return;

                // Span in time units. For example, with TimelineLength 20, low 0.1 and high 0.5,
                // length is 10 - 2 = 8.
                float length = (high * AquiferTimelineController.Instance.TimelineLength) - (low * AquiferTimelineController.Instance.TimelineLength);
                // Whole repeats inside the span. With animLength 3, amount is (int)(8 / 3) = 2.
                int amount = (int)(length / (float)animLength);
                // Pixel width of one repeat: for a 400-wide rect, 400 / (8 / 3) = 150.
                float width = (GetComponent<RectTransform>().rect.width / (length / (float)animLength));
                float halfWidth = (GetComponent<RectTransform>().rect.width / 2.0f);
                float xPos = width;
                snapRange = (float)animLength / 5.0f;
                // The end time of one more full repeat than fits. For example, 3 * (2 + 1) = 9.
                float totalClipLength = (float)animLength * (amount + 1);
                // Snaps when the span is within snapRange of the next full repeat. For example,
                // length 8.5 with snapRange 0.6 gives 9.1 > 9, so high moves to 0.1 + 9 / 20 =
                // 0.55. The recomputed length is then 9, making amount 3 and width 400 / 3.
                if (AquiferTimelineController.Instance.snapEnabled && (length + snapRange) > totalClipLength)
                {
                    var snapValue = low + TimeToHandleConversion(totalClipLength);
                    SetHighTime(snapValue, GetTimelineTrack(), true);
                    //Update prior to computing the new amount value to account for the snapped value
                    length = (snapValue * AquiferTimelineController.Instance.TimelineLength) - (low * AquiferTimelineController.Instance.TimelineLength);
                    width = (GetComponent<RectTransform>().rect.width / (length / (float)animLength));
                    totalClipLength = length;
                    amount = (int)(length / (float)animLength);
                    halfWidth = (GetComponent<RectTransform>().rect.width / 2.0f);
                    xPos = width;
                }
                if (amount > 0)
                {
                    for (int i = 0; i < amount; i++)
                    {
                        GameObject loopLineInstance = Instantiate(loopLinePrefab, loopLinesParent.transform);
                        loopLines.Add(loopLineInstance);
                        // Line i sits at (i + 1) * width from the left edge. Subtracting halfWidth
                        // turns that into a position relative to the rect's middle. For example,
                        // 150 - 200 = -50, then 100.
                        loopLineInstance.GetComponent<RectTransform>().anchoredPosition = new Vector2(xPos-halfWidth, 0.0f);

                        xPos += width;
                    }
                }
            }
        }

        /// <summary>
        /// Destroys every loop line and empties the list, so a redraw starts from zero.
        /// </summary>
        public void clearLoopLines()
        {
            foreach (GameObject g in loopLines)
            {
                Destroy(g);
            }
            loopLines.Clear();
        }

        public void clearEmphasisIntervals()
        {
            foreach (GameObject e in emphasisIntervals)
            {
                Destroy(e);
            }
            emphasisIntervals.Clear();
        }

        //Transfers new unit time onto the correct new slider placement to line up with the old.
        public void TimelengthChangeHandler()
        {
            // Rebuilds the handles from the stored times, so clips keep their times when the
            // timeline length changes. For example, a start of 5 reads 0.25 at length 20 and about
            // 0.227 at length 22.
            m_Slider.SetLowInit(TimeToHandleConversion(Data.startTime), false);
            m_Slider.SetHighInit(TimeToHandleConversion(Data.stopTime), false);
        }

        /// <summary>
        /// Low and high are handle fractions. They are converted to times only after any overlap
        /// adjustment.
        /// </summary>
        public void SetDataTime(float low, float high, bool callValueChanged = true, bool checkForOverlap = false)
        {
            var newHigh = high;
            var newLow = low;
            if (checkForOverlap && bodyTrack != null)
            {

                // When the clip's start lands inside another clip, it is moved to that clip's
                // stop. The high value is then offset by the clip's length.
                var insertionTrack = bodyTrack.GetTrackObjectAtTime(newLow);
                // For example, with TimelineLength 20, a clip at 0.2–0.4 landing in a clip that
                // stops at 5 moves to 0.25–0.45, keeping its width.
                if (insertionTrack != null && insertionTrack != this)
                {
                    newLow = insertionTrack.Data.stopTime / AquiferTimelineController.Instance.TimelineLength;
                    newHigh = newLow + (high - low);
                }


                // A neighbour found at the new high end clamps high to that neighbour's start.
                // With a start of 8.5, high becomes 0.425, so this clip shrinks rather than moves.
                var fwdTrackObj = bodyTrack.GetTrackObjectAtTime(newHigh);
                if (fwdTrackObj != null && fwdTrackObj != this)
                    newHigh = fwdTrackObj.Data.startTime / AquiferTimelineController.Instance.TimelineLength;


            }


            Data.startTime = newLow * AquiferTimelineController.Instance.TimelineLength;
            Data.stopTime = newHigh * AquiferTimelineController.Instance.TimelineLength;

            // SliderChangeHandler passes false here; it relies on the drag-finished event for the
            // refresh.
            if (callValueChanged)
                ValueChanged();

            // The owning track is told this object changed on every call, whether or not
            // ValueChanged ran.
            GetTimelineTrack().InvalidateTrackObject(this);

            if (parent.name.Equals("TrackObjectPrefab Variant_BodyAnim(Clone)") && (AppMgr.CurrentAppMode != AppMgr.AppMode.Render))
            {
                bodyTrack.DrawRampUI();
            }
        }

        public void SetHighTime(float highTimePercent, TimelineTrack trackToCheck, bool checkForOverlap = false)
        {
            // The high end is worked in time units here, because the track's lookup and the
            // neighbour's startTime are times.
            var newTime = highTimePercent * AquiferTimelineController.Instance.TimelineLength;
            var newHandleVal = highTimePercent;

            if (checkForOverlap)
            {
                if (trackToCheck != null)
                {
                    // A neighbouring clip under the new end clamps it to that neighbour's start.
                    // The time is then converted back into a handle fraction.
                    var fwdTrackObj = trackToCheck.GetTrackObjectAtTime(newTime);
                    if (fwdTrackObj != null && fwdTrackObj != this)
                    {
                        newTime = fwdTrackObj.Data.startTime;
                    }
                }
                newHandleVal = TimeToHandleConversion(newTime);

            }


            Data.stopTime = newTime;
            // The low handle is passed back unchanged. Only the high handle moves, through
            // SetValueWithoutNotify rather than the HighValue setter used by the other overload.
            m_Slider.SetValueWithoutNotify(m_Slider.LowValue, newHandleVal);

            if (bodyTrack != null && parent.name.Equals("TrackObjectPrefab Variant_BodyAnim(Clone)") && (AppMgr.CurrentAppMode != AppMgr.AppMode.Render))
            {
                bodyTrack.DrawRampUI();
            }
        }

        //We do not need to invalidate the track object here for this one
        public void SetHighTime(float highTimePercent)
        {
            Data.stopTime = highTimePercent * AquiferTimelineController.Instance.TimelineLength;
            m_Slider.HighValue = highTimePercent;
         
            if (bodyTrack != null && parent.name.Equals("TrackObjectPrefab Variant_BodyAnim(Clone)") && (AppMgr.CurrentAppMode != AppMgr.AppMode.Render))
            {
                bodyTrack.DrawRampUI();
            }
        }

        /// <summary>
        /// Binds a new object to the clip. With destroyObj, the previous object is destroyed
        /// immediately before being replaced.
        /// </summary>
        public void SetDataObj(UnityEngine.Object obj, bool destroyObj = false)
        {
            if (Data == null)
                Data = new FlowTrackData();
            if (destroyObj)
            {
                if (Data.obj != null)
                {
                    DestroyImmediate(Data.obj);
                }
            }
            Data.obj = obj;
            // The track and controller are refreshed before the visuals are redrawn.
            ValueChanged();
            if (parent.name.Equals("TrackObjectPrefab Variant_Face(Clone)") ||
                parent.name.Equals("TrackObjectPrefab Variant_BodyAnim(Clone)"))
            {
                DrawEmphasisPoints();
            }

            if (bodyTrack != null && parent.name.Equals("TrackObjectPrefab Variant_BodyAnim(Clone)") && (AppMgr.CurrentAppMode != AppMgr.AppMode.Render))
            {
                bodyTrack.DrawRampUI();
            }
        }

        public UnityEngine.Object GetDataObj()
        {
            return Data.obj;
        }

        public void EnableMovement(bool value, bool enableHandles = true)
        {
        }

        /// <summary>
        /// Recolours the clip for selection. Subclasses add to this after calling the base.
        /// </summary>
        public virtual void SetSelectedState(bool value)
        {
                colorImage.color = value ? active : inactive;
                EnableMovement(false);
        }

        //if deleting the trackobject - destory the backend data too
        public void Delete(bool destoryData = false, bool destroyObj = true)
        {
            // Removal happens before ValueChanged, so the refreshed data list and ramp UI no
            // longer include this clip.
            GetTimelineTrack().TrackObjects.Remove(this);
            if (bodyTrack != null && parent.name.Equals("TrackObjectPrefab Variant_BodyAnim(Clone)") && (AppMgr.CurrentAppMode != AppMgr.AppMode.Render))
            {
                bodyTrack.DrawRampUI();
            }
            // Data.obj is destroyed only on request; by default the bound object outlives the
            // clip.
            if (destoryData)
                Destroy(Data.obj);
            ValueChanged();
            // Destroying parent removes the whole prefab instance, this component included.
            if (destroyObj)
                Destroy(parent);
        }

        /// <summary>
        /// The track's data list is rebuilt first, then the controller is told that a track
        /// changed.
        /// </summary>
        public void ValueChanged()
        {
            GetTimelineTrack().UpdateDataList();

            AquiferTimelineController.Instance.OnUpdateTrack();

        }
        public Image GetTrackIcon()
        {
            return trackIcon;
        }
        public GameObject GetParentObject()
        {
            return parent;
        }


        /// <summary>
        /// Fits the label into the clip's width. The clip width is the width of labelContainer's
        /// parent.
        /// </summary>
        public void LabelSizeController()
        {
   
            // When the measured label is wider than the clip, the auto layout is turned off and
            // sizes are forced. For example, a clip width of 160 gives a container of 120 by 17, a
            // text of 90 by 17, and a text x of 60.
            if (targetLabelSize > labelContainer.parent.GetComponent<RectTransform>().rect.width)
            {
                labelContainer.GetComponent<HorizontalLayoutGroup>().enabled = false;
                labelContainer.GetComponent<ContentSizeFitter>().enabled = false;

                var sizeDelta = new Vector2(labelContainer.parent.GetComponent<RectTransform>().rect.width - 40.0f, 17.0f);
                var sizeDelta2 = new Vector2(labelContainer.parent.GetComponent<RectTransform>().rect.width - 70.0f, 17.0f);

                labelContainer.GetComponent<RectTransform>().sizeDelta = sizeDelta;
                labelContainer.GetChild(0).GetComponent<RectTransform>().sizeDelta = sizeDelta2;
                labelContainer.GetChild(0).localPosition = new Vector3(sizeDelta.x / 2.0f, labelContainer.GetChild(0).localPosition.y, labelContainer.GetChild(0).localPosition.z);
            }
            else
            {
                labelContainer.GetComponent<HorizontalLayoutGroup>().enabled = true;
                labelContainer.GetComponent<ContentSizeFitter>().enabled = true;
            }
            // Labels are hidden on clips 100 wide or less, whichever branch ran.
            labelContainer.gameObject.SetActive((labelContainer.parent.GetComponent<RectTransform>().rect.width > 100.0f));
        }

        public IEnumerator UpdateLabelName(string newName)
        {
            // The layout is turned off while the text changes, then turned back on a physics frame
            // later so the fitter measures the new text. The text is found even while a narrow
            // clip hides its label.
            if (!(labelContainer.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text.Equals(newName)))
            {
                // Nothing runs when the text already matches, so repeated calls with the same name
                // do not trigger a re-measure.
                labelContainer.GetComponent<HorizontalLayoutGroup>().enabled = false;
                labelContainer.GetComponent<ContentSizeFitter>().enabled = false;
                labelContainer.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text = newName;

                yield return new WaitForFixedUpdate();
                labelContainer.GetComponent<HorizontalLayoutGroup>().enabled = true;
                labelContainer.GetComponent<ContentSizeFitter>().enabled = true;

                // Measuring is started only after the layout has been re-enabled, so it reads the
                // fitted size.
                StartCoroutine(SetTargetLabelSize());
            }
        }

        public IEnumerator SetTargetLabelSize()
        {
            // Waiting one more physics frame lets the re-enabled layout size the text before its
            // width is read.
            yield return new WaitForFixedUpdate();
            try
            {
                if (labelContainer.GetChild(0).GetComponent<RectTransform>() != null)
                {
                    // The 70 added here matches the 70 that LabelSizeController subtracts when it
                    // forces the text width.
                    targetLabelSize = labelContainer.GetChild(0).GetComponent<RectTransform>().rect.width + 70.0f;
                    LabelSizeController();
                    targetSet = true;
                }
            }
            catch (Exception ex)
            {
                // Errors from a clip destroyed during the wait are logged instead of thrown.
                Debug.Log("Track object was likely destroyed before the label could be updated : " + ex);
            }
        }

       
    }
    /// <summary>
    /// Body-animation clip that behaves like TrackObject, except when Data.obj is an AnimationData
    /// with a smartAnimation. Such clips draw no loop lines and use the smart-animation colours.
    /// </summary>
    public class TrackObjectBodyAnimation : TrackObject
    {
        [SerializeField] private Image outlineImage;
        [SerializeField] private Image labelBackerImage;
       
        [SerializeField] private Image smartAnimationIcon;


        [SerializeField] private Color smartAnimActive;
        [SerializeField] private Color smartAnimActiveHandle;
        [SerializeField] private Color smartAnimInactive;

        protected override bool ShouldDrawLoopLines => !isSmartAnimation;

        /// <summary>
        /// Data.obj is a UnityEngine.Object, so a destroyed object also counts as null here.
        /// </summary>
        private bool isSmartAnimation
        {
            get
            {
                if (Data == null) return false;
                if (Data.obj == null) return false;
                var animData = Data.obj as AnimationData;
                if (animData == null) return false;
                return animData.smartAnimation != null;
            }
        }

        private void SetSmartAnimationVisuals(bool active)
        {
            // The outline and label backer take fixed smart-animation colours; only the fill
            // changes with selection.
            smartAnimationIcon.gameObject.SetActive(true);

            colorImage.color = active ? smartAnimActive : smartAnimInactive;
            outlineImage.color = smartAnimActive;
            labelBackerImage.color = smartAnimInactive;
        }
        
        /// <summary>
        /// The base colours are applied first, and the smart-animation colours then overwrite them
        /// for smart clips.
        /// </summary>
        public override void SetSelectedState(bool value)
        {
            base.SetSelectedState(value);

            if (isSmartAnimation)
            {
                SetSmartAnimationVisuals(value);
            }

        }

    }
}
