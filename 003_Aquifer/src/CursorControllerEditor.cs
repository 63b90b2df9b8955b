/*
 * Drives the mouse cursor over an editor canvas each frame and shows delayed hover hints for tool
 * buttons. Update raycasts the pointer through this object's GraphicRaycaster and picks a cursor
 * from the tag of the first hit. Tool tags go through ToolLongHover, which starts one ToolHint
 * coroutine at a time and remembers the hovered object in previousObj. When the first hit differs
 * from previousObj, Update stops the pending coroutine and destroys any hint already shown.
 * CursorControllerHome clears switchEnabled while it is enabled, which pauses this component.
 */
using Aquifer.Flow.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Playables;
using UnityEngine.UI;
using static UnityEngine.UI.GridLayoutGroup;

public class CursorControllerEditor : MonoBehaviour
{
    /// <summary>
    /// While true, every hit is handled like no hit: the default cursor is restored, and no tool
    /// hint starts or is cancelled.
    /// </summary>
    public bool draggingFromToolbox = false;
    public Texture2D handleTextureL;
    public Texture2D handleTextureR;
    public Vector2 handleOffset;

    public Texture2D clickableTexture;
    public Vector2 clickableOffset;

    public bool switchEnabled = true;

    private GraphicRaycaster m_Raycaster;
    private PointerEventData m_PointerEventData;
    /// <summary>
    /// Holds the running ToolHint iterator so that Update can stop that exact instance when the
    /// pointer moves to another object.
    /// </summary>
    IEnumerator longHoverTools;
    /// <summary>
    /// Set when a hint countdown starts and cleared only when the pointer's first hit changes. It
    /// stays true after the hint appears, which keeps ToolLongHover from spawning a second hint
    /// over the same tool.
    /// </summary>
    bool longHoverStart = false;
    /// <summary>
    /// Seconds to wait before the hint appears.
    /// </summary>
    int countDown = 1;
    public GameObject toolHintPrefab;

    public string toolQuickCreateTitle;
    public string toolSceneWizardTitle;
    public string toolFaceTitle;
    public string toolEmotionTitle;
    public string toolAnimTitle;
    public string toolCamTitle;
    public string toolAudioTitle;
    public string toolLookTitle;

    public string toolQuickCreateDesc;
    public string toolSceneWizardDesc;
    public string toolFaceDesc;
    public string toolEmotionDesc;
    public string toolAnimDesc;
    public string toolCamDesc;
    public string toolAudioDesc;
    public string toolLookDesc;

    /// <summary>
    /// currentHint is the spawned hint instance; previousObj is the tool whose countdown was
    /// started last.
    /// </summary>
    GameObject currentHint = null, previousObj = null;
    string toolTitle, toolDesc;

    void Start()
    {
        m_Raycaster = gameObject.GetComponent<GraphicRaycaster>();
    }

    void Update()
    {
        // When false, nothing runs and the cursor keeps whatever texture was set last.
        if (switchEnabled)
        {
            m_PointerEventData = new PointerEventData(EventSystem.current);

            //Set the Pointer Event Position to that of the mouse position
            m_PointerEventData.position = Input.mousePosition;

            List<RaycastResult> results = new List<RaycastResult>();

            m_Raycaster.Raycast(m_PointerEventData, results);
            // Only the first raycast result is examined. Tags are compared exactly, and the first
            // matching branch wins.
            if (results.Count != 0 && !draggingFromToolbox)
            {
                if (results[0].gameObject.tag.Equals("TrackObjHandleL"))
                {
                    Cursor.SetCursor(handleTextureL, handleOffset, CursorMode.Auto);
                }
                else if (results[0].gameObject.tag.Equals("TrackObjHandleR"))
                {
                    Cursor.SetCursor(handleTextureR, handleOffset, CursorMode.Auto);
                }
                else if (results[0].gameObject.tag.Equals("ToolSceneWizard"))
                {
                    ToolLongHover(toolSceneWizardTitle, toolSceneWizardDesc, results[0].gameObject);
                }
                else if (results[0].gameObject.tag.Equals("ToolQuickCreate"))
                {
                    ToolLongHover(toolQuickCreateTitle, toolQuickCreateDesc, results[0].gameObject);
                }
                else if (results[0].gameObject.tag.Equals("ToolFace"))
                {
                    ToolLongHover(toolFaceTitle, toolFaceDesc, results[0].gameObject);
                }
                else if (results[0].gameObject.tag.Equals("ToolEmotion"))
                {
                    ToolLongHover(toolEmotionTitle, toolEmotionDesc, results[0].gameObject);
                }
                else if (results[0].gameObject.tag.Equals("ToolAnim"))
                {
                    ToolLongHover(toolAnimTitle, toolAnimDesc, results[0].gameObject);
                }
                else if (results[0].gameObject.tag.Equals("ToolCam"))
                {
                    ToolLongHover(toolCamTitle, toolCamDesc, results[0].gameObject);
                }
                else if (results[0].gameObject.tag.Equals("ToolAudio"))
                {
                    ToolLongHover(toolAudioTitle, toolAudioDesc, results[0].gameObject);
                }
                else if (results[0].gameObject.tag.Equals("Clickable"))
                {
                    Cursor.SetCursor(clickableTexture, clickableOffset, CursorMode.Auto);
                }
                else if (results[0].gameObject.tag.Equals("ToolLook"))
                {
                    ToolLongHover(toolLookTitle, toolLookDesc, results[0].gameObject);
                }
                else
                {
                    // Untagged or unlisted hits get the system default cursor, because a null
                    // texture restores it.
                    Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                }

                // This check runs after the tag branch, so moving straight from tool A to tool B
                // takes two frames. In the first frame, ToolLongHover(B) does nothing because
                // longHoverStart is still true, and then this check cancels A. In the next frame,
                // B's countdown starts.
                if (previousObj != results[0].gameObject && longHoverStart)
                {
                    longHoverStart = false;
                    StopCoroutine(longHoverTools);
                    if (currentHint != null)
                    {
                        Destroy(currentHint);
                    }
                }
            }
            else
            {
                // A frame with no hit resets the cursor but leaves any countdown or hint in place,
                // because the cancel check above runs only when something is hit.
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            }
        }
    }

    void ToolLongHover(string title, string desc, GameObject activeTool)
    {
        // Tool buttons get the clickable cursor on every frame, even while a countdown is already
        // running.
        Cursor.SetCursor(clickableTexture, clickableOffset, CursorMode.Auto);
        // Only the first frame over a tool starts a countdown; later frames over the same tool
        // pass through.
        if (!longHoverStart)
        {
            longHoverTools = ToolHint();
            previousObj = activeTool;
            longHoverStart = true;
            toolTitle = title;
            toolDesc = desc;
            StartCoroutine(longHoverTools);
        }
    }

    /// <summary>
    /// Waits countDown seconds of scaled time, then creates the hint prefab as a child of the
    /// hovered tool. The prefab needs at least two TextMeshProUGUI components: in hierarchy order,
    /// the first gets the title and the second gets the description.
    /// </summary>
    IEnumerator ToolHint()
    {
        yield return new WaitForSeconds(countDown);
        currentHint = Instantiate(toolHintPrefab, previousObj.transform);
        currentHint.GetComponentsInChildren<TextMeshProUGUI>()[0].text = toolTitle;
        currentHint.GetComponentsInChildren<TextMeshProUGUI>()[1].text = toolDesc;
        // Placed at a fixed offset in the tool's local space, 235 units right and 40 units down.
        currentHint.transform.localPosition = new Vector3(235f, -40f);
    }
}
