/*
 * Sets the cursor on a home canvas. Each frame it raycasts the pointer through this object's
 * GraphicRaycaster and shows the clickable texture when the first hit is tagged Clickable;
 * otherwise it shows the default cursor. While this component is enabled it turns off the editor
 * cursor controller's switch, so the editor controller stops updating the cursor until this one is
 * disabled.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class CursorControllerHome : MonoBehaviour
{
    public CursorControllerEditor cursorControllerEditor;

    public Texture2D clickableTexture;
    public Vector2 clickableOffset;

    public bool switchEnabled = true;

    private GraphicRaycaster m_Raycaster;
    private PointerEventData m_PointerEventData;

    void Start()
    {
        m_Raycaster = gameObject.GetComponent<GraphicRaycaster>();
    }

    private void OnEnable()
    {
        cursorControllerEditor.switchEnabled = false;
    }

    private void OnDisable()
    {
        // Disabling always sets the editor's switch back to true, whatever its value was before
        // this component was enabled.
        cursorControllerEditor.switchEnabled = true;
    }

    void Update()
    {
        if (switchEnabled)
        {
            m_PointerEventData = new PointerEventData(EventSystem.current);

            //Set the Pointer Event Position to that of the mouse position
            m_PointerEventData.position = Input.mousePosition;

            List<RaycastResult> results = new List<RaycastResult>();

            m_Raycaster.Raycast(m_PointerEventData, results);
            // Both an empty hit list and a first hit not tagged Clickable fall back to the system
            // default cursor.
            if (results.Count != 0)
            {
                if (results[0].gameObject.tag.Equals("Clickable"))
                {
                    Cursor.SetCursor(clickableTexture, clickableOffset, CursorMode.Auto);
                }
                else
                {
                    Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                }
            }
            else
            {
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            }
        }
    }
}
