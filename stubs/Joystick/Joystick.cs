// Stand-in for the Joystick Pack asset's Joystick and FixedJoystick (asset not available here): pointer input turned into Horizontal/Vertical.
using UnityEngine;
using UnityEngine.EventSystems;

public class Joystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    public float HandleRange { get => handleRange; set => handleRange = Mathf.Abs(value); }
    public float DeadZone { get => deadZone; set => deadZone = Mathf.Abs(value); }

    [SerializeField] float handleRange = 1f;
    [SerializeField] float deadZone = 0f;
    [SerializeField] protected RectTransform background = null;
    [SerializeField] RectTransform handle = null;

    Vector2 input = Vector2.zero;

    public float Horizontal => input.x;
    public float Vertical => input.y;
    public Vector2 Direction => new Vector2(Horizontal, Vertical);

    public virtual void OnPointerDown(PointerEventData eventData) => OnDrag(eventData);

    public void OnDrag(PointerEventData eventData)
    {
        RectTransform bg = background != null ? background : transform as RectTransform;
        if (bg == null) return;
        // The camera is the press event's camera here, whereas the package takes the canvas's
        // world camera in Screen Space - Camera mode and no camera otherwise.
        Camera cam = eventData.pressEventCamera;
        Vector2 center = RectTransformUtility.WorldToScreenPoint(cam, bg.position);
        Canvas canvas = GetComponentInParent<Canvas>();
        float scale = canvas != null ? canvas.scaleFactor : 1f;
        Vector2 radius = bg.rect.size / 2f;
        if (radius.x <= 0f || radius.y <= 0f) return;
        input = (eventData.position - center) / (radius * scale);
        if (input.magnitude > deadZone) { if (input.magnitude > 1f) input = input.normalized; }
        else input = Vector2.zero;
        if (handle != null) handle.anchoredPosition = input * radius * handleRange;
    }

    public virtual void OnPointerUp(PointerEventData eventData)
    {
        input = Vector2.zero;
        if (handle != null) handle.anchoredPosition = Vector2.zero;
    }
}

public class FixedJoystick : Joystick
{
}
