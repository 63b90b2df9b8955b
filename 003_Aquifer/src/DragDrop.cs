/*
 * Lets a toolbox entry be dragged onto a timeline track. While the pointer moves it shows either a
 * new preview track object or a relabelled existing object that would be replaced, and it commits
 * that choice on release. At drag start the original entry becomes the dragged icon and a
 * configured clone takes its slot in the toolbox panel. DetermineTargetTypeAndCharacter then fixes
 * the item kind, the target track and, where one applies, the character. OnDrag turns the pointer
 * into a timeline time and keeps either trackObjToReplace or createdPreviewTrackObj up to date,
 * and OnEndDrag turns that state into the final object. The end-of-drag, aborted-drag and
 * invalid-item paths all destroy the dragged object, and its OnDestroy runs ResetDragDropPreview
 * once more.
 */
using System.Collections.Generic;
using UnityEngine;
using Aquifer.Flow.UI;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Aquifer.BelvoLio.Studio.UI;
using NatSuite.Recorders;
using Aquifer.Flow;
using Aquifer.Flow.Audio;
using static UnityEngine.RectTransform;

/// <summary>
/// Sits on a toolbox entry that also carries one ToolboxSelectionItem subtype. The subtype found on
/// the object decides which track receives the drop and how the dropped object is built.
/// </summary>
public class DragDrop : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IEndDragHandler, IDragHandler
{
    /// <summary>
    /// -1 means no recognised item type; otherwise it holds a ToolboxItemType value cast to int,
    /// set by DetermineTargetTypeAndCharacter and switched on throughout the drag.
    /// </summary>
    public int toolboxItemType = -1;

    private Canvas _canvas;

    /// <summary>
    /// Awake fills this and _draggedInstanceRectTransform from the same RectTransform on this
    /// object; this one gives the clone its spawn pose, the other is resized and moved as the
    /// dragged icon.
    /// </summary>
    private RectTransform _rectTransform;
    private RectTransform _draggedInstanceRectTransform;
    /// <summary>
    /// Faded and made to ignore raycasts during the drag; every exit path sets alpha back to 1 and
    /// blocksRaycasts back to true.
    /// </summary>
    private CanvasGroup _draggedInstanceCanvasGroup;
    /// <summary>
    /// Disabled at drag start so the toolbox layout no longer sizes the icon.
    /// </summary>
    private LayoutElement _layoutElement;

    public Character targetCharacter;
    public UnityEngine.Events.UnityAction OnItemDropped;
    /// <summary>
    /// World corners of this rect define the span that the pointer's x position maps onto timeline
    /// time in OnDrag.
    /// </summary>
    public RectTransform targetTimelineRectTransform;
    public TimelineTrack targetTimelineTrack;

    /// <summary>
    /// After DetermineTargetTypeAndCharacter, each of these is non-null only if that component type
    /// is on this object.
    /// </summary>
    public ToolboxSelectionItemCameraShot cameraToolboxItem;
    public ToolboxSelectionItemBodyAnim bodyToolboxItem;
    public ToolboxSelectionItemFaceCapture faceToolboxItem;
    public ToolboxSelectionItemMood moodToolboxItem;
    public ToolboxSelectionItemEmote emoteToolboxItem;
    public ToolboxSelectionItemAudio audioToolboxItem;
    public ToolboxSelectionItemLook lookToolboxItem;

    /// <summary>
    /// Passed to TimelineTrack.SetSelectedTrackAndObject in OnEndDrag when previousTrackObj is set.
    /// </summary>
    private TimelineTrack previousTrack;
    private TrackObject previousTrackObj;
    /// <summary>
    /// Cached cast of the controller's camera track, filled lazily wherever the camera case needs
    /// it.
    /// </summary>
    private CameraTrackBase _cameraTrackBase;
    /// <summary>
    /// True from OnBeginDrag until OnEndDrag; Update uses it to detect a button release whose end
    /// event never arrived.
    /// </summary>
    private bool dragStarted;
    /// <summary>
    /// Label of trackObjToReplace before it was swapped for the dragged item's name, kept so the
    /// label can be restored when the pointer moves off that object.
    /// </summary>
    string replacedTrackName = "";
    /// <summary>
    /// Rect of the object tagged DropArea; when it is known, the pointer must also be inside it
    /// before any preview or replacement is shown.
    /// </summary>
    private RectTransform visibleTimelineAreaRectTransform;
    /// <summary>
    /// Length of the preview object in timeline time, used to trim or push its span around existing
    /// objects.
    /// </summary>
    float previewTrackDuration = 0;
    /// <summary>
    /// Existing object under the pointer that a drop would replace; finding one deletes the
    /// preview, so the two are not kept together.
    /// </summary>
    TrackObject trackObjToReplace = null;
    /// <summary>
    /// Object created on the track as a live preview; if the drag ends with no replacement target,
    /// it stays on the track as the dropped result.
    /// </summary>
    TrackObject createdPreviewTrackObj = null;
    /// <summary>
    /// Copy left in the toolbox panel in place of the original, which is the object being dragged.
    /// </summary>
    GameObject clonedToolboxItem = null;

    void Awake()
    {
        // The nearest parent Canvas becomes the icon's parent during the drag, and its scaleFactor
        // converts pointer deltas.
        _canvas = GetComponentInParent<Canvas>();

        _rectTransform = GetComponent<RectTransform>();

        _draggedInstanceRectTransform = GetComponent<RectTransform>();
        // Must be present, because Update, OnBeginDrag and OnEndDrag use it without a null check.
        _draggedInstanceCanvasGroup = GetComponent<CanvasGroup>();
        _layoutElement = GetComponent<LayoutElement>();
    }

    /// <summary>
    /// Watchdog for a drag whose OnEndDrag never fired: once the left button is up while
    /// dragStarted is still set, it restores the icon's look and destroys it. OnDestroy then runs
    /// ResetDragDropPreview without deleting any preview.
    /// </summary>
    public void Update()
    {
        if(dragStarted && !Input.GetMouseButton(0))
        {
            Debug.Log("Drag started, but mouse button was released and On Drag End was never called! Aborting Drag");
            dragStarted = false;
            _draggedInstanceCanvasGroup.alpha = 1;
            _draggedInstanceCanvasGroup.blocksRaycasts = true;
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Copies the body data, preview references, tracks and target character from the dragged
    /// original onto its clone. Assigning name renames the clone's GameObject, which Instantiate
    /// leaves with a "(Clone)" suffix.
    /// </summary>
    private void SetUpCloneBody(ToolboxSelectionItemBodyAnim newItem, ToolboxSelectionItemBodyAnim oldItem)
    {
        newItem.previewContainer = oldItem.previewContainer;
        newItem.previewPrefab = oldItem.previewPrefab;
        newItem.name = oldItem.name;
        newItem.animData = oldItem.animData;
        newItem.SetTracks(oldItem.GetTrack());
        newItem.targetCharacter = oldItem.targetCharacter;
    }

    /// <summary>
    /// Camera clones carry only preview references, name and cameraShotVecIndex, whose x and y pick
    /// the camera asset and the shot inside it (see OnDrag).
    /// </summary>
    private void SetUpCloneCam(ToolboxSelectionItemCameraShot newItem, ToolboxSelectionItemCameraShot oldItem)
    {
        newItem.previewContainer = oldItem.previewContainer;
        newItem.previewPrefab = oldItem.previewPrefab;
        newItem.name = oldItem.name;
        newItem.cameraShotVecIndex = oldItem.cameraShotVecIndex;
    }

    /// <summary>
    /// Face clones also need duration and faceAudio, because the face track object is built from
    /// data and duration when it is dropped.
    /// </summary>
    private void SetUpCloneFace(ToolboxSelectionItemFaceCapture newItem, ToolboxSelectionItemFaceCapture oldItem)
    {
        newItem.previewContainer = oldItem.previewContainer;
        newItem.previewPrefab = oldItem.previewPrefab;
        newItem.name = oldItem.name;
        newItem.data = oldItem.data;
        newItem.duration = oldItem.duration;
        newItem.faceAudio = oldItem.faceAudio;
        newItem.targetCharacter = oldItem.targetCharacter;
    }

    /// <summary>
    /// Mood clones keep the expression data whose moodName becomes the preview object's label.
    /// </summary>
    private void SetUpCloneMood(ToolboxSelectionItemMood newItem, ToolboxSelectionItemMood oldItem)
    {
        newItem.previewContainer = oldItem.previewContainer;
        newItem.previewPrefab = oldItem.previewPrefab;
        newItem.name = oldItem.name;
        newItem.expressionTrackData = oldItem.expressionTrackData;
        newItem.SetTracks(oldItem.GetTrack());
        newItem.animData = oldItem.animData;
    }

    /// <summary>
    /// Emote clones carry the modifier data whose defaultTrackDuration and fixedLength drive
    /// preview placement.
    /// </summary>
    private void SetUpCloneEmote(ToolboxSelectionItemEmote newItem, ToolboxSelectionItemEmote oldItem)
    {
        newItem.previewContainer = oldItem.previewContainer;
        newItem.previewPrefab = oldItem.previewPrefab;
        newItem.name = oldItem.name;
        newItem.modifierTrackData = oldItem.modifierTrackData;
        newItem.SetTracks(oldItem.GetTrack());
    }

    /// <summary>
    /// Audio clones carry the audio data whose duration sets the preview length.
    /// </summary>
    private void SetUpCloneAudio(ToolboxSelectionItemAudio newItem, ToolboxSelectionItemAudio oldItem)
    {
        newItem.previewContainer = oldItem.previewContainer;
        newItem.previewPrefab = oldItem.previewPrefab;
        newItem.name = oldItem.name;
        newItem.data = oldItem.data;
        newItem.clipName = oldItem.clipName;
    }

    /// <summary>
    /// Look clones carry the look data whose defaultTrackLength sets the preview length.
    /// </summary>
    private void SetUpCloneLook(ToolboxSelectionItemLook newItem, ToolboxSelectionItemLook oldItem)
    {
        newItem.previewContainer = oldItem.previewContainer;
        newItem.previewPrefab = oldItem.previewPrefab;
        newItem.name = oldItem.name;
        newItem.lookTrackData = oldItem.lookTrackData;
        newItem.SetTracks(oldItem.GetTrack());
    }

    /// <summary>
    /// Checks the components in the fixed order camera, body, face, mood, emote, audio, look, and
    /// the first one found wins. It then sets toolboxItemType, targetCharacter, targetTimelineTrack
    /// and that track's RectTransform.
    /// </summary>
    public void DetermineTargetTypeAndCharacter()
    {
        cameraToolboxItem = GetComponent<ToolboxSelectionItemCameraShot>();
        bodyToolboxItem = GetComponent<ToolboxSelectionItemBodyAnim>();
        faceToolboxItem = GetComponent<ToolboxSelectionItemFaceCapture>();
        moodToolboxItem = GetComponent<ToolboxSelectionItemMood>();
        emoteToolboxItem = GetComponent<ToolboxSelectionItemEmote>();
        audioToolboxItem = GetComponent<ToolboxSelectionItemAudio>();
        lookToolboxItem = GetComponent<ToolboxSelectionItemLook>();

        if (cameraToolboxItem != null)
        {
            toolboxItemType = (int)ToolboxItemType.Camera;
            if (_cameraTrackBase == null)
            {
                // Camera items go to the single controller-wide camera track and do not change
                // targetCharacter.
                _cameraTrackBase = (CameraTrackBase)AquiferTimelineController.Instance.cameraTrack;
            }
            targetTimelineRectTransform = _cameraTrackBase.GetComponent<RectTransform>();
            targetTimelineTrack = AquiferTimelineController.Instance.cameraTrack;
        }
        else if (bodyToolboxItem != null)
        {
            toolboxItemType = (int)ToolboxItemType.Body;
            foreach (Character c in AquiferTimelineController.Instance.Characters)
            {
                // Picks the first character whose body track's character name equals the item's
                // target character name; the else branch's continue only moves to the next
                // character.
                if (c.bodyTrack.characterTracksController.TrackCharacter.GetName().Equals(bodyToolboxItem.targetCharacter.CharacterName))
                {
                    targetCharacter = c;
                    break;
                }
                else
                {
                    continue;
                }
            }

            targetTimelineRectTransform = targetCharacter.bodyTrack.GetComponent<RectTransform>();
            targetTimelineTrack = targetCharacter.bodyTrack;
        }
        else if (faceToolboxItem != null)
        {
            toolboxItemType = (int)ToolboxItemType.Face;
            foreach (Character c in AquiferTimelineController.Instance.Characters)
            {
                // Face, mood and emote items compare the name against their targetCharacter value
                // directly, while body and look items compare against
                // targetCharacter.CharacterName.
                if (c.faceTrack.characterTracksController.TrackCharacter.GetName().Equals(faceToolboxItem.targetCharacter))
                {
                    targetCharacter = c;
                    break;
                }
                else
                {
                    continue;
                }
            }

            targetTimelineRectTransform = targetCharacter.faceTrack.GetComponent<RectTransform>();
            targetTimelineTrack = targetCharacter.faceTrack;
        }
        else if (moodToolboxItem != null)
        {
            toolboxItemType = (int)ToolboxItemType.Mood;
            foreach (Character c in AquiferTimelineController.Instance.Characters)
            {
                if (c.expressionTrack.characterTracksController.TrackCharacter.GetName().Equals(moodToolboxItem.targetCharacter))
                {
                    targetCharacter = c;
                    break;
                }
                else
                {
                    continue;
                }
            }

            targetTimelineRectTransform = targetCharacter.expressionTrack.GetComponent<RectTransform>();
            targetTimelineTrack = targetCharacter.expressionTrack;
        }
        else if (emoteToolboxItem != null)
        {
            // Emotes share the character's expression track with moods; OnDrag tells the two apart
            // by the data type of each track object.
            toolboxItemType = (int)ToolboxItemType.Emote;
            foreach (Character c in AquiferTimelineController.Instance.Characters)
            {
                if (c.expressionTrack.characterTracksController.TrackCharacter.GetName().Equals(emoteToolboxItem.targetCharacter))
                {
                    targetCharacter = c;
                    break;
                }
                else
                {
                    continue;
                }
            }

            targetTimelineRectTransform = targetCharacter.expressionTrack.GetComponent<RectTransform>();
            targetTimelineTrack = targetCharacter.expressionTrack;
        }
        else if (audioToolboxItem != null)
        {
            toolboxItemType = (int)ToolboxItemType.Audio;
            targetCharacter = null;
            // Audio goes to the single controller-wide audio track and has no character.
            targetTimelineTrack = AquiferTimelineController.Instance.audioTrack;
            targetTimelineRectTransform = targetTimelineTrack.GetComponent<RectTransform>();
        }
        else if (lookToolboxItem != null)
        {
            toolboxItemType = (int)ToolboxItemType.Look;
            foreach (Character c in AquiferTimelineController.Instance.Characters)
            {
                if (c.lookTrack.characterTracksController.TrackCharacter.GetName().Equals(lookToolboxItem.targetCharacter.CharacterName))
                {
                    targetCharacter = c;
                    break;
                }
                else
                {
                    continue;
                }
            }

            targetTimelineRectTransform = targetCharacter.lookTrack.GetComponent<RectTransform>();
            targetTimelineTrack = targetCharacter.lookTrack;
        }
        else
        {
            // In this branch targetTimelineTrack keeps whatever value it already had.
            toolboxItemType = -1;
            targetCharacter = null;
            Debug.Log("no valid toolbox item found!");
        }

        // Clears any selection on the target track so that the preview or replacement selection
        // starts from nothing.
        targetTimelineTrack.DeSelectAll();
    }

    /// <summary>
    /// Turns this object into the dragged icon and leaves a configured clone in its toolbox slot.
    /// It then resolves the target track, finds the drop area and flags every editor cursor.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        dragStarted = true;
        // Timeline scrolling stays enabled for the length of the drag; the invalid-item path and
        // OnEndDrag's finally block switch it off again.
        TimelineTrack.enableScroll = true;

        try
        {
            // Stops any preview sound. A missing ToolboxSelectionItem or previewContainer throws
            // here and ends in the catch, which logs the same message as a missing AudioSource.
            AudioSource audioSrc = GetComponent<ToolboxSelectionItem>().previewContainer.GetComponent<AudioSource>();
            if (audioSrc != null)
            {
                audioSrc.Stop();
            } else
            {
                Debug.Log("AudioSource not found on previewContainer " );
            }
        }
        catch (System.Exception e)
        {
            Debug.Log("AudioSource not found on previewContainer ");
        }

        // Deselects only through the first selected track; ResetDragDropPreview later empties the
        // static selection lists themselves.
        if (TimelineTrack.selectedTracks.Count > 0)
        {
            TimelineTrack.selectedTracks[0].DeSelectAll();
        }

        // The clone is placed under the original's parent with the same position and rotation, and
        // then takes the original's sibling index so the toolbox order looks unchanged.
        clonedToolboxItem = Instantiate(gameObject, _rectTransform.position, _rectTransform.rotation, transform.parent);

        // Read before SetParent, because moving this object out of the toolbox list changes its
        // index.
        int item_siblingIndex = transform.GetSiblingIndex();

        // Reparenting to the canvas lets the icon move over the whole canvas, outside the toolbox
        // layout.
        transform.SetParent(_canvas.transform);

        _layoutElement.enabled = false;
        // With the layout element off, the icon is fixed at 100 by 100 units for the drag.
        _draggedInstanceRectTransform.SetSizeWithCurrentAnchors(Axis.Horizontal, 100);
        _draggedInstanceRectTransform.SetSizeWithCurrentAnchors(Axis.Vertical, 100);

        // Semi-transparent and ignoring raycasts, so pointer raycasts reach the UI under the icon
        // instead of the icon itself.
        _draggedInstanceCanvasGroup.alpha = .6f;
        _draggedInstanceCanvasGroup.blocksRaycasts = false;

        //editing the cloned one in the toolbox panel here so  that the item that moves with the mouse is the same as the one that gets dropped and creates the track in the timeline

        clonedToolboxItem.transform.SetSiblingIndex(item_siblingIndex);

        // Copies runtime data onto the clone for whichever item type it carries, checked in this
        // order.
        if (clonedToolboxItem.GetComponent<ToolboxSelectionItemBodyAnim>() != null)
        {
            SetUpCloneBody(clonedToolboxItem.GetComponent<ToolboxSelectionItemBodyAnim>(), GetComponent<ToolboxSelectionItemBodyAnim>());
        }
        else if (clonedToolboxItem.GetComponent<ToolboxSelectionItemFaceCapture>() != null)
        {
            SetUpCloneFace(clonedToolboxItem.GetComponent<ToolboxSelectionItemFaceCapture>(), GetComponent<ToolboxSelectionItemFaceCapture>());
        }
        else if (clonedToolboxItem.GetComponent<ToolboxSelectionItemMood>() != null)
        {
            SetUpCloneMood(clonedToolboxItem.GetComponent<ToolboxSelectionItemMood>(), GetComponent<ToolboxSelectionItemMood>());
        }
        else if (clonedToolboxItem.GetComponent<ToolboxSelectionItemEmote>() != null)
        {
            SetUpCloneEmote(clonedToolboxItem.GetComponent<ToolboxSelectionItemEmote>(), GetComponent<ToolboxSelectionItemEmote>());
        }
        else if (clonedToolboxItem.GetComponent<ToolboxSelectionItemCameraShot>() != null)
        {
            SetUpCloneCam(clonedToolboxItem.GetComponent<ToolboxSelectionItemCameraShot>(), GetComponent<ToolboxSelectionItemCameraShot>());
        }
        else if (clonedToolboxItem.GetComponent<ToolboxSelectionItemAudio>() != null)
        {
            SetUpCloneAudio(clonedToolboxItem.GetComponent<ToolboxSelectionItemAudio>(), GetComponent<ToolboxSelectionItemAudio>());
        }
        else if (clonedToolboxItem.GetComponent<ToolboxSelectionItemLook>() != null)
        {
            SetUpCloneLook(clonedToolboxItem.GetComponent<ToolboxSelectionItemLook>(), GetComponent<ToolboxSelectionItemLook>());
        }
        else
        {
            // An object with no specific item type is abandoned: the clone still replaces it in
            // the panel list, and this object is restored and destroyed before any target track is
            // resolved.
            Debug.Log("Something went wrong, the cloned toolbox item does not have specific type! Toolbox items need to be either: Body, Look, FaceCapture, Expression (mood), Modifier (emote), Camera, or Audio!");

            ResetDragDropPreview();

            //cleaning up and deleting the added stuff: replacing "this" gameobject that was removed from the toolbox panel and then destroyed before being fully implemented with the cloned gameobject
            ToolboxSelectionPanel.Instance.allToolboxItems.Remove(this.gameObject);
            ToolboxSelectionPanel.Instance.allToolboxItems.Add(clonedToolboxItem.gameObject);

            _draggedInstanceCanvasGroup.alpha = 1;
            _draggedInstanceCanvasGroup.blocksRaycasts = true;
            TimelineTrack.enableScroll = false;
            Destroy(gameObject);

            return;
            
        }

        ///cleaning up and deleting the added stuff: replacing "this" gameobject that was removed from the toolbox panel and then destroyed before being fully implemented with the cloned gameobject
        ToolboxSelectionPanel.Instance.allToolboxItems.Remove(this.gameObject);
        ToolboxSelectionPanel.Instance.allToolboxItems.Add(clonedToolboxItem.gameObject);
        ///end of fun part

        DetermineTargetTypeAndCharacter();

        //find drop area
        if (visibleTimelineAreaRectTransform == null)
        {
            GameObject obj = GameObject.FindGameObjectWithTag("DropArea");
            // Looked up only while the cached rect is null, so later drag starts on the same
            // component reuse it.
            visibleTimelineAreaRectTransform = obj.GetComponent<RectTransform>();
        }

        //make it so destroying the target when dragging over it doesnt break stuff
        CursorControllerEditor[] cursors = FindObjectsOfType<CursorControllerEditor>();
        // The flag is cleared again in OnEndDrag's finally block.
        foreach (CursorControllerEditor cursor in cursors)
        {
            cursor.draggingFromToolbox = true;
        }
    }

    /// <summary>
    /// Runs on each pointer move. It moves the icon, maps the pointer to a timeline time, and keeps
    /// either a replacement target or a placed preview. Any exception is logged and the rest of
    /// that move is skipped.
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {
        try
        {
            // Dividing by scaleFactor turns screen pixels into canvas units; with scaleFactor 2, a
            // 10 pixel move shifts the icon by 5 units.
            _draggedInstanceRectTransform.anchoredPosition += eventData.delta / _canvas.scaleFactor;
            
            Vector3[] corners = new Vector3[4];
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right in that order,
            // so [0] and [2] give the track's minimum and maximum x and y.
            targetTimelineRectTransform.GetWorldCorners(corners);

            Vector3 mousePos = Input.mousePosition;
            // The depth for ScreenToWorldPoint comes from the track's corner z, so the converted
            // pointer can be compared directly with the corners.
            mousePos.z = corners[0].z;

            Vector3 mousePosWorldSpace = AquiferTimelineController.Instance.uiCam.ScreenToWorldPoint(mousePos);

            bool insideAreaContained = true;
            bool insideTimelineArea;

            if (visibleTimelineAreaRectTransform != null)
            {
                Vector3[] containedCorners = new Vector3[4];
                visibleTimelineAreaRectTransform.GetWorldCorners(containedCorners);
                // Inclusive bounds test; a pointer exactly on an edge counts as inside.
                insideAreaContained = mousePosWorldSpace.x >= containedCorners[0].x && mousePosWorldSpace.x <= containedCorners[2].x && mousePosWorldSpace.y >= containedCorners[0].y && mousePosWorldSpace.y <= containedCorners[2].y;
            } else
            {
                Debug.Log("Drop Area Not found! Skipping check for visible area!");
            }
            insideTimelineArea = mousePosWorldSpace.x >= corners[0].x && mousePosWorldSpace.x <= corners[2].x && mousePosWorldSpace.y >= corners[0].y && mousePosWorldSpace.y <= corners[2].y;

            // Leaving either area cancels what this drag showed: the replaced object gets its old
            // label back, the preview is deleted, and the icon becomes fully visible again.
            if (!insideAreaContained || !insideTimelineArea)
            {
                if (trackObjToReplace != null)
                {
                    StartCoroutine(trackObjToReplace.UpdateLabelName(replacedTrackName));
                    trackObjToReplace.SetSelectedState(false);
                }

                ResetDragDropPreview(true);
                trackObjToReplace = null;
                replacedTrackName = "";

                GetComponent<CanvasGroup>().alpha = 1;
                return;
            }
            else
            {
                // Hidden while over the track, because the preview or the relabelled object shows
                // the drop instead.
                GetComponent<CanvasGroup>().alpha = 0;
            }

            float minVal = corners[0].x;
            float maxVal = corners[2].x;
            float range = maxVal - minVal;
            // Linear map of x across the track. For example, with corners at x 0 and 10, a pointer
            // at 2.5 and TimelineLength 60, startTime is 0.25 * 60 = 15.
            float startTime = (mousePosWorldSpace.x - minVal) / range * AquiferTimelineController.Instance.TimelineLength;
         
            if (trackObjToReplace != null)
            {
                // An existing target is kept while the pointer time stays within its
                // start-inclusive, stop-exclusive span; only when it leaves is the target released
                // and a new search run.
                if (!(trackObjToReplace.Data.startTime <= startTime && trackObjToReplace.Data.stopTime > startTime))
                {
                    StartCoroutine(trackObjToReplace.UpdateLabelName(replacedTrackName));
                    trackObjToReplace.SetSelectedState(false);
                    trackObjToReplace = null;
                    foreach (TrackObject obj in targetTimelineTrack.TrackObjects)
                    {
                        // Emote drags only consider EmoteData objects and mood drags only
                        // ExpressionData objects, because both kinds live on the same expression
                        // track.
                        if ((toolboxItemType == (int)ToolboxItemType.Emote) && (obj.GetDataObj() as EmoteData) == null)
                        {
                            continue;
                        }

                        if ((toolboxItemType == (int)ToolboxItemType.Mood) && (obj.GetDataObj() as ExpressionData) == null)
                        {
                            continue;
                        }

                        // The preview itself is recognised by equal start and stop times and never
                        // becomes a replacement target.
                        if (createdPreviewTrackObj != null && obj.Data.startTime == createdPreviewTrackObj.Data.startTime && obj.Data.stopTime == createdPreviewTrackObj.Data.stopTime)
                        {
                            continue;
                        }

                        // Half-open test: for an object spanning 4 to 8, a time of 4 hits it but a
                        // time of 8 does not.
                        if ((obj.Data.startTime <= startTime && obj.Data.stopTime > startTime))
                        {
                            trackObjToReplace = obj;          
                            break;
                        }
                    }
                }
            } else
            {
                // Same search as above, run when no target was held on the previous move.
                foreach (TrackObject obj in targetTimelineTrack.TrackObjects)
                {
                    if ((toolboxItemType == (int)ToolboxItemType.Emote) && (obj.GetDataObj() as EmoteData) == null)
                    {
                        continue;
                    }

                    if ((toolboxItemType == (int)ToolboxItemType.Mood) && (obj.GetDataObj() as ExpressionData) == null)
                    {
                        continue;
                    }

                    if (createdPreviewTrackObj != null && obj.Data.startTime == createdPreviewTrackObj.Data.startTime && obj.Data.stopTime == createdPreviewTrackObj.Data.stopTime)
                    {
                        continue;
                    }

                    if ((obj.Data.startTime <= startTime && obj.Data.stopTime > startTime))
                    {
                        trackObjToReplace = obj;
                        break;
                    }
                }
            }

            if (trackObjToReplace != null)
            {
                if (createdPreviewTrackObj != null)
                {
                    // Finding a replacement target deletes any preview, so the drop would replace
                    // that object instead of adding a new one.
                    ResetDragDropPreview(true);
                }

                targetTimelineTrack.HighlightTrack();
                trackObjToReplace.SetSelectedState(true);

                // Each case saves the target's current label in replacedTrackName and shows the
                // dragged item's name on it instead; the label change runs as a coroutine on this
                // component.
                switch (toolboxItemType)
                {
                    case (int)ToolboxItemType.Body:
                        AnimationData bodyObj = trackObjToReplace.GetDataObj() as AnimationData;
                        replacedTrackName = bodyObj.animationName;
                        StartCoroutine(trackObjToReplace.UpdateLabelName(bodyToolboxItem.animData.animationName));
                        break;
                    case (int)ToolboxItemType.Face:
                        FaceData faceObj = trackObjToReplace.GetDataObj() as FaceData;
                        replacedTrackName = faceObj.animationName;
                        StartCoroutine(trackObjToReplace.UpdateLabelName(faceToolboxItem.data.animationName));
                        break;
                    case (int)ToolboxItemType.Mood:
                        ExpressionData moodObj = trackObjToReplace.GetDataObj() as ExpressionData;
                        replacedTrackName = moodObj.moodName;
                        StartCoroutine(trackObjToReplace.UpdateLabelName(moodToolboxItem.expressionTrackData.moodName));
                        break;
                    case (int)ToolboxItemType.Emote:
                        EmoteData emoteObj = trackObjToReplace.GetDataObj() as EmoteData;
                        replacedTrackName = emoteObj.DisplayName;
                        StartCoroutine(trackObjToReplace.UpdateLabelName(emoteToolboxItem.modifierTrackData.DisplayName));
                        break;
                    case (int)ToolboxItemType.Camera:
                        CameraData cameraObj = trackObjToReplace.GetDataObj() as CameraData;
                        replacedTrackName = cameraObj.cameraName;
                        // The new label comes from the camera asset at index x and the shot at
                        // index y of cameraShotVecIndex.
                        CameraData cameraTrackObj = CameraMgr.Instance.CameraAssets[(int)cameraToolboxItem.cameraShotVecIndex.x].CamData[(int)cameraToolboxItem.cameraShotVecIndex.y];
                        StartCoroutine(trackObjToReplace.UpdateLabelName(cameraTrackObj.cameraName));
                        break;
                    case (int)ToolboxItemType.Audio:
                        AudioData audioObj = trackObjToReplace.GetDataObj() as AudioData;
                        replacedTrackName = audioObj.audioName;
                        StartCoroutine(trackObjToReplace.UpdateLabelName(audioToolboxItem.data.audioName));
                        break;
                    case (int)ToolboxItemType.Look:
                        LookTrackData lookObj = trackObjToReplace.GetDataObj() as LookTrackData;
                        replacedTrackName = lookObj.displayName;
                        StartCoroutine(trackObjToReplace.UpdateLabelName(lookToolboxItem.lookTrackData.name));
                        break;
                }
            }
            else
            {
                // Created only while no preview exists; leaving the area or finding a target
                // deletes it, so the next qualifying move creates a fresh one.
                if (createdPreviewTrackObj == null)
                {
                    switch (toolboxItemType)
                    {
                        case (int)ToolboxItemType.Body:
                            previewTrackDuration = bodyToolboxItem.animData.ClipLength;
                            createdPreviewTrackObj = targetCharacter.bodyTrack.CreateTrackObjectDesktop(bodyToolboxItem.animData, targetCharacter, startTime, startTime + bodyToolboxItem.animData.ClipLength);
                            break;
                        case (int)ToolboxItemType.Face:
                            previewTrackDuration = faceToolboxItem.duration;
                            // Face previews are created without startTime; their span is set
                            // through the slider handles below.
                            createdPreviewTrackObj = targetCharacter.faceTrack.CreateTrackObjectDesktop(faceToolboxItem.data, faceToolboxItem.duration, faceToolboxItem.targetCharacter);
                            break;
                        case (int)ToolboxItemType.Mood:
                            string moodDisplayName = moodToolboxItem.expressionTrackData.moodName;
                            // Moods use a fixed length of 5, the same value as the 5f end offset
                            // on the next line.
                            previewTrackDuration = 5;
                            createdPreviewTrackObj = targetCharacter.expressionTrack.CreateTrackObject(moodDisplayName, TrackObject.TimeToHandleConversion(startTime), TrackObject.TimeToHandleConversion(startTime + 5f));
                            break;
                        case (int)ToolboxItemType.Emote:
                            previewTrackDuration = emoteToolboxItem.modifierTrackData.defaultTrackDuration;
                            createdPreviewTrackObj = targetCharacter.expressionTrack.CreateTrackObjectEmote(null, emoteToolboxItem.modifierTrackData, TrackObject.TimeToHandleConversion(startTime), TrackObject.TimeToHandleConversion(startTime + emoteToolboxItem.modifierTrackData.defaultTrackDuration));
                            break;
                        case (int)ToolboxItemType.Camera:
                            if (_cameraTrackBase == null)
                            {
                                _cameraTrackBase = (CameraTrackBase)AquiferTimelineController.Instance.cameraTrack;
                            }
                            if(AssetLoader.Instance.LoadedKitRuntimeData != null)
                            {
                                // Camera previews are created without explicit times, so their
                                // duration is read back from the created object's data.
                                createdPreviewTrackObj = _cameraTrackBase.AddCameraTrackData(cameraToolboxItem.cameraShotVecIndex, null, null, null, AssetLoader.Instance.LoadedKitRuntimeData.shouldDefaultDofOn);
                            } else
                            {
                                createdPreviewTrackObj = _cameraTrackBase.AddCameraTrackData(cameraToolboxItem.cameraShotVecIndex, null, null, null, null);
                            }
                            previewTrackDuration = createdPreviewTrackObj.Data.stopTime - createdPreviewTrackObj.Data.startTime;

                            AquiferTimelineController.Instance.ResetCharacterBlendshapes();
                            break;
                        case (int)ToolboxItemType.Audio:
                            createdPreviewTrackObj = AquiferTimelineController.Instance.audioTrack.CreateTrackObjectDesktop(audioToolboxItem.data, false, startTime);
                            previewTrackDuration = audioToolboxItem.data.duration;
                            break;
                        case (int)ToolboxItemType.Look:
                            createdPreviewTrackObj = targetCharacter.lookTrack.CreateOrReplaceTrackObject(lookToolboxItem.lookTrackData, targetCharacter, startTime, startTime + lookToolboxItem.lookTrackData.defaultTrackLength);
                            previewTrackDuration = lookToolboxItem.lookTrackData.defaultTrackLength;
                            break;
                    }
                }
                       
                // Starts from the span startTime to startTime + previewTrackDuration and adjusts
                // it against each overlapping object of the same kind, in the order GetTrackData
                // returns them; each step uses the span as already adjusted.
                float rampToolEnd = startTime + previewTrackDuration;
                float rampToolStart = startTime;
                foreach (FlowTrackData flowData in targetTimelineTrack.GetTrackData())
                {
                    // Skips the preview's own data, matched by equal start and stop times.
                    if ((flowData.startTime == createdPreviewTrackObj.Data.startTime && flowData.stopTime == createdPreviewTrackObj.Data.stopTime))
                    {
                        continue;
                    }

                    if ((toolboxItemType == (int)ToolboxItemType.Emote) && (flowData.obj as EmoteData) == null)
                    {
                        continue;
                    }
                    if ((toolboxItemType == (int)ToolboxItemType.Mood) && (flowData.obj as ExpressionData) == null)
                    {
                        continue;
                    }
                    // True when the spans overlap or merely touch, since both ends are compared
                    // inclusively.
                    if ((rampToolStart <= flowData.stopTime && rampToolEnd >= flowData.startTime) || (flowData.startTime <= rampToolEnd && flowData.stopTime >= rampToolStart))
                    {
                        //try to set startTime to min from min of data, and max of data - previewrampduration
                        float minStart = Mathf.Max(rampToolStart, flowData.startTime);
                        // Worked case: a preview at 10 with length 4 (end 14) against an object at
                        // 12 to 20 gives minStart 12, and 12 - 10 = 2 is at least 0.5, so the
                        // preview is trimmed to 10 to 12. Against 10.3 to 20 the gap 0.3 is too
                        // small, so it moves to 20 to 24.
                        float maxEnd = Mathf.Min(rampToolEnd, flowData.stopTime);
                        float buffer = 0.5f;
                        bool changeStartTime = true;

                        // Audio, face and fixed-length emotes are never trimmed; an overlap always
                        // pushes them to start where the other object stops.
                        if (toolboxItemType == (int)ToolboxItemType.Audio || toolboxItemType == (int)ToolboxItemType.Face || (toolboxItemType == (int)ToolboxItemType.Emote && emoteToolboxItem.modifierTrackData.fixedLength))
                        {
                            changeStartTime = false;
                        }

                        if(toolboxItemType == (int)ToolboxItemType.Body)
                        {
                            // Body animations need at least 1 unit of room before the overlap to
                            // be trimmed rather than pushed.
                            buffer = 1;
                        }

                        if (changeStartTime && (minStart - rampToolStart) >= buffer)
                        {
                            rampToolEnd = minStart;
                        }
                        else
                        {
                            rampToolStart = flowData.stopTime;
                            rampToolEnd = flowData.stopTime + previewTrackDuration;
                        }

                        
                    }
                }

                // Converts the final span to handle units and writes it to the preview's slider,
                // which is what places the preview on the track.
                float handleEnd = TrackObject.TimeToHandleConversion(rampToolEnd);
                float handleStart = TrackObject.TimeToHandleConversion(rampToolStart);

                createdPreviewTrackObj.Slider.SetLowInit(handleStart);
                createdPreviewTrackObj.Slider.SetHighInit(handleEnd);

                if (toolboxItemType == (int)ToolboxItemType.Body)
                {
                    // Body tracks redraw their ramp UI after the preview's span changes.
                    targetCharacter.bodyTrack.DrawRampUI();
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.Log("Error on drag! " + e);
        }
    }

    /// <summary>
    /// Commits the drop. With a replacement target, it deletes that object and builds a new one of
    /// the dragged kind in its place. Without one, the preview from OnDrag stays as the result. The
    /// finally block always cleans up and destroys the icon.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData)
    {
        dragStarted = false;
        try
        {
            if (previousTrackObj != null)
            {
                // Re-selects the remembered track and object when previousTrackObj is set.
                TimelineTrack.SetSelectedTrackAndObject(previousTrack, previousTrackObj, true);
            }

            if (trackObjToReplace != null)
            {
                // The span is copied before Delete so it can still be used to build the new object
                // after the old one is gone.
                float startTimeCopy = trackObjToReplace.Data.startTime;
                float stopTimeCopy = trackObjToReplace.Data.stopTime;
                trackObjToReplace.Delete(false, true);
                trackObjToReplace = null;
                // Body, mood and look rebuild over the copied span, emote keeps the start but uses
                // its default duration, and camera uses the copied start and stop; face and audio
                // are created without the copied times.
                switch (toolboxItemType)
                {
                    case (int)ToolboxItemType.Body:
                        targetCharacter.bodyTrack.DeSelectAll();
                        targetCharacter.bodyTrack.CreateTrackObjectDesktop(bodyToolboxItem.animData, targetCharacter, startTimeCopy, stopTimeCopy);
                        break;
                    case (int)ToolboxItemType.Face:
                        targetCharacter.faceTrack.DeSelectAll();
                        targetCharacter.faceTrack.CreateTrackObjectDesktop(faceToolboxItem.data, faceToolboxItem.duration, faceToolboxItem.targetCharacter);
                        break;
                    case (int)ToolboxItemType.Mood:
                        targetCharacter.expressionTrack.DeSelectAll();
                        string moodDisplayName = moodToolboxItem.expressionTrackData.moodName;
                        targetCharacter.expressionTrack.CreateTrackObject(moodDisplayName, TrackObject.TimeToHandleConversion(startTimeCopy), TrackObject.TimeToHandleConversion(stopTimeCopy));
                        break;
                    case (int)ToolboxItemType.Emote:
                        targetCharacter.expressionTrack.DeSelectAll();
                        targetCharacter.expressionTrack.CreateTrackObjectEmote(null, emoteToolboxItem.modifierTrackData, TrackObject.TimeToHandleConversion(startTimeCopy), TrackObject.TimeToHandleConversion(startTimeCopy + emoteToolboxItem.modifierTrackData.defaultTrackDuration));
                        break;
                    case (int)ToolboxItemType.Look:
                        targetCharacter.lookTrack.DeSelectAll();
                        targetCharacter.lookTrack.CreateOrReplaceTrackObject(lookToolboxItem.lookTrackData, targetCharacter, startTimeCopy, stopTimeCopy);
                        break;
                    case (int)ToolboxItemType.Camera:
                        if (_cameraTrackBase == null)
                        {
                            _cameraTrackBase = (CameraTrackBase)AquiferTimelineController.Instance.cameraTrack;
                        }
                        _cameraTrackBase.DeSelectAll();
                        //not used, could be used for comparison if player has moved the camera track object since they dragged the track
                        float stopHandleConv = TrackObject.TimeToHandleConversion(stopTimeCopy);
                        float startHandleConv = TrackObject.TimeToHandleConversion(startTimeCopy);
                        if(AssetLoader.Instance.LoadedKitRuntimeData != null)
                        {
                            _cameraTrackBase.AddCameraTrackData(cameraToolboxItem.cameraShotVecIndex, startTimeCopy, stopTimeCopy, null, AssetLoader.Instance.LoadedKitRuntimeData.shouldDefaultDofOn);
                        } else
                        {
                            _cameraTrackBase.AddCameraTrackData(cameraToolboxItem.cameraShotVecIndex, startTimeCopy, stopTimeCopy, null, null);
                        }
                        
                        AquiferTimelineController.Instance.ResetCharacterBlendshapes();
                        break;
                    case (int)ToolboxItemType.Audio:
                        AquiferTimelineController.Instance.audioTrack.DeSelectAll();
                        // Audio is created with a start of -1 rather than the replaced object's
                        // start.
                        AquiferTimelineController.Instance.audioTrack.CreateTrackObjectDesktop(audioToolboxItem.data, false, -1);
                        break;
                }
            }
        }
        catch (System.Exception e)
        {
            // A failure while building the replacement is only logged; the finally block still
            // runs the full cleanup.
            Debug.Log("Error creating track from toolbox with drag drop! " + e);
        }
        finally
        {
            // The preview is not deleted here, so when no replacement happened it remains on the
            // track as the dropped object; this only deselects it and clears its slider's dragOnly
            // flag.
            ResetDragDropPreview();
            // Clears the flag that OnBeginDrag set on every editor cursor.
            CursorControllerEditor[] cursors = FindObjectsOfType<CursorControllerEditor>();
            foreach (CursorControllerEditor cursor in cursors)
            {
                cursor.draggingFromToolbox = false;
            }
            TimelineTrack.enableScroll = false;
            _draggedInstanceCanvasGroup.alpha = 1;
            _draggedInstanceCanvasGroup.blocksRaycasts = true;

            // Destroys the dragged icon; the clone made in OnBeginDrag stays in the toolbox as the
            // entry.
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Clears preview selection, track highlight and the static selection lists shared by all
    /// TimelineTrack instances. The preview object is deleted only when deletePreview is true; the
    /// default leaves it on the track.
    /// </summary>
    public void ResetDragDropPreview(bool deletePreview = false)
    {
        if (createdPreviewTrackObj != null)
        {
            // Turns off dragOnly on the slider that holds the preview.
            createdPreviewTrackObj.GetComponentInParent<TrackSlider>().dragOnly = false;
            createdPreviewTrackObj.SetSelectedState(false);

            if (deletePreview)
            {
                // After Delete, createdPreviewTrackObj still holds the reference.
                createdPreviewTrackObj.Delete();
            }

        }
        if (targetTimelineTrack != null)
        {
            // Undoes HighlightTrack from OnDrag, then deselects and ends editing on the target
            // track.
            targetTimelineTrack.UnHighlightTrack();

            targetTimelineTrack.DeSelectAll();

            targetTimelineTrack.DoneEditting();
        }

        // These lists are static, so clearing them drops the selection for every track, not just
        // the target.
        if (TimelineTrack.selectedTrackObjects != null)
        {
            TimelineTrack.selectedTrackObjects.Clear();
        }

        if (TimelineTrack.selectedTracks != null)
        {
            TimelineTrack.selectedTracks.Clear();
        }

        if (TimelineTrack.allObjsInSelectedTrack != null)
        {
            TimelineTrack.allObjsInSelectedTrack.Clear();
        }
    }

    /// <summary>
    /// Runs the reset again when the icon is destroyed, including the watchdog path in Update;
    /// because the default argument is false, the preview is never deleted from here.
    /// </summary>
    public void OnDestroy()
    {
        ResetDragDropPreview();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
    }
}
