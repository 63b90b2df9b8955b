/*
 * Turns presses of mouse button 0, or a single finger, into Unity events for touch start, swipe,
 * click, long press and touch end, with UI variants that also carry the UI object that was
 * pressed. Start picks mouse or touch mode once, and each Update sends the frame to the matching
 * handler. Both handlers share the press position, press time, IsTouching, IsOverUI and
 * UIGameObject. These are set when the press begins and cleared when it ends. A tap means a
 * release within maxTapDuration seconds and maxTapDistance pixels of where the press began.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Aquifer.Flow
{
    public class AquiferTouchEvent : UnityEvent<Vector2>
    {

    }
    public class AquiferTouchObjectEvent : UnityEvent<Vector2, GameObject>
    {

    }
    /// <summary>
    /// Awake replaces every event field with a new instance, so listeners must be added after Awake
    /// has run or they are lost.
    /// </summary>
    public class InputMgr : Singleton<InputMgr>
    {
        //UIEvents
        public AquiferTouchEvent OnBeginTouch;
        public AquiferTouchEvent OnSwipe;
        public AquiferTouchEvent OnClick;
        public AquiferTouchEvent OnEndTouch;

        public AquiferTouchObjectEvent OnClickUI;
        public AquiferTouchObjectEvent OnClickGameObject;
        public AquiferTouchObjectEvent OnLongPressUI;
        public AquiferTouchObjectEvent OnSwipeUI;

        public enum InputMode { Mouse,Touch}
        public InputMode CurInputMode { get; set; }

        private Vector2 touchBeginPosition;
        private Vector2 touchEndPosition;
        private float touchBeginTime;
        /// <summary>
        /// Tap limit in seconds. It also marks when a still press over UI counts as a long press.
        /// </summary>
        private float maxTapDuration = 0.4f;
        /// <summary>
        /// Largest distance in screen pixels between press and release that still counts as a tap.
        /// </summary>
        private float maxTapDistance = 40;

        private bool IsTouching { get; set; }
        private bool IsOverUI { get; set; }
        private GameObject UIGameObject { get; set; }

        void Awake()
        {
            OnBeginTouch = new AquiferTouchEvent();
            OnSwipe = new AquiferTouchEvent();
            OnClick = new AquiferTouchEvent();
            OnEndTouch = new AquiferTouchEvent();
            OnClickUI = new AquiferTouchObjectEvent();
            OnClickGameObject = new AquiferTouchObjectEvent();
            OnLongPressUI = new AquiferTouchObjectEvent();
            OnSwipeUI = new AquiferTouchObjectEvent();
            IsTouching = false;
            IsOverUI = false;
        }
        /// <summary>
        /// Mouse mode needs a non-Android, non-iPhone player with a mouse present. Every other
        /// case, including a mobile device with a mouse, uses touch mode.
        /// </summary>
        void Start()
        {
            if(Application.platform != RuntimePlatform.Android 
                && Application.platform != RuntimePlatform.IPhonePlayer
                && Input.mousePresent)
            {
                CurInputMode = InputMode.Mouse;
                return;
            }
            CurInputMode = InputMode.Touch;
        }
        void Update()
        {
           if(CurInputMode == InputMode.Mouse)
            {
                HandleMouseInput();
                return;
            }
            HandleTouchInput();
        }


        public void HandleMouseInput()
        {
            if (Input.GetMouseButtonDown(0))
            {
                // The end position is seeded with the press point, so the first held frame sees no
                // movement and no swipe.
                touchBeginPosition = touchEndPosition= Input.mousePosition;
                touchBeginTime = Time.time;
                IsTouching = true;
                if (EventSystem.current.IsPointerOverGameObject())
                {
                    IsOverUI = true;
                    // The UI target is the topmost UI object raycast under the pointer.
                    UIGameObject = PressedUIObject(Input.mousePosition);
                }

                if(OnBeginTouch != null)
                    OnBeginTouch.Invoke(touchBeginPosition);
            }

            // This also runs on the press frame itself, because GetMouseButton is true then too.
            // The positions are still equal at that point, so nothing fires.
            if(Input.GetMouseButton(0) && IsTouching)
            {
                touchEndPosition = Input.mousePosition;

                //Check if moving
                if (touchEndPosition != touchBeginPosition)
                {
                    Vector2 delta = touchEndPosition - touchBeginPosition;
                    // A swipe is reported once the horizontal offset from the press point is more
                    // than 5 pixels either way. The delta is measured from the press point, not
                    // from the previous frame.
                    if ((delta.x > 5 || delta.x < -5) && (delta.y >= -1 || delta.y <= 1))
                    {
                        if (IsOverUI)
                        {
                            if (OnSwipeUI != null)
                                OnSwipeUI.Invoke(delta, UIGameObject);
                        }
                        else
                        {
                            if (OnSwipe != null)
                                OnSwipe.Invoke(delta);
                        }
                    }
                   
                }
                else if (IsOverUI)
                {
                    // This fires on every held frame past the limit, not once. For a press at
                    // t=1.0 it fires each frame after t=1.4 while the pointer stays on the press
                    // point.
                    if (Time.time - touchBeginTime> maxTapDuration)
                    {
                        if(OnLongPressUI != null)
                            OnLongPressUI.Invoke(touchEndPosition, UIGameObject);
                    }
                }
            }

            if(Input.GetMouseButtonUp(0) && IsTouching)
            {
                // Example: a release 0.3 s after the press and 30 px away counts as a click, while
                // 50 px away does not. OnEndTouch is invoked either way.
                if (Time.time - touchBeginTime <= maxTapDuration && Vector2.Distance(Input.mousePosition,touchBeginPosition) <= maxTapDistance)
                {

                    if (IsOverUI)
                    {
                        if (OnClickUI != null)
                            OnClickUI.Invoke(Input.mousePosition, UIGameObject);
                    }

                    OnClick.Invoke(Input.mousePosition);

                }

                OnEndTouch.Invoke(Input.mousePosition);

                // Clearing the state here means a later button-held frame does nothing until a new
                // press sets IsTouching again.
                IsTouching = false;
                IsOverUI = false;
                UIGameObject = null;
            }
            
        }

        void HandleTouchInput()
        {
            // Any other touch count, zero or several, goes to the else branch. A second finger
            // therefore ends the current gesture.
            if (Input.touches.Length == 1)
            {
                Touch targetTouch = Input.touches[0];
                switch (targetTouch.phase)
                {
                    case TouchPhase.Began:

                        touchBeginPosition = touchEndPosition= targetTouch.position;
                        touchBeginTime = Time.time;
                        IsTouching = true;
                        if (EventSystem.current.IsPointerOverGameObject(Input.GetTouch(0).fingerId))
                        {
                            IsOverUI = true;
                            UIGameObject = PressedUIObject(targetTouch.position);
                        }
                   
                        if(OnBeginTouch != null)
                            OnBeginTouch.Invoke(touchBeginPosition);
                        break;
                    case TouchPhase.Moved:
                    case TouchPhase.Stationary:
                        //move logic
                        touchEndPosition = targetTouch.position;
                        if (IsTouching)
                        {
                            //Check if moving
                            if (targetTouch.deltaPosition != Vector2.zero)
                            {
                                if (IsOverUI)
                                {
                                    if (OnSwipeUI != null)
                                        OnSwipeUI.Invoke(targetTouch.deltaPosition, UIGameObject);
                                }
                                else
                                {
                                    if (OnSwipe != null)
                                        OnSwipe.Invoke(targetTouch.deltaPosition);
                                }
                               
                            }
                            else if (IsOverUI)
                            {
                                // Reached on Stationary frames or Moved frames with zero delta.
                                if (Time.time - touchBeginTime> maxTapDuration)
                                {
                                    if(OnLongPressUI != null)
                                        OnLongPressUI.Invoke(touchEndPosition, UIGameObject);
                                }
                            }
                        }
                        break;
                    case TouchPhase.Ended:
                        // The tap test uses the same time and distance limits as mouse mode.
                        // OnClick also needs IsTouching, so a touch that began during multi-touch
                        // never clicks.
                        if (Time.time - touchBeginTime <= maxTapDuration && Vector2.Distance(targetTouch.position, touchBeginPosition) <= maxTapDistance)
                        {

                            if (IsTouching)
                            {
                                if (IsOverUI)
                                {
                                    if (OnClickUI != null)
                                        OnClickUI.Invoke(Input.mousePosition, UIGameObject);
                                }

                                if(OnClick != null)
                                    OnClick.Invoke(targetTouch.position);

                            }

                        }

                        if(OnEndTouch != null)
                            OnEndTouch.Invoke(targetTouch.position);

                        IsTouching = false;
                        IsOverUI = false;
                        UIGameObject = null;
                        break;
                }
            }
            else
            {
                // This ends a gesture whose Ended phase was not handled, such as a canceled touch
                // or a second finger landing. It reports the last recorded position.
                if (IsTouching)
                {
                    // IsOverUI and UIGameObject are cleared here along with the touch state.
                    if(OnEndTouch != null) 
                        OnEndTouch.Invoke(touchEndPosition);
                    IsTouching = false;
                    IsOverUI = false;
                    UIGameObject = null;
                   
                }
            }
        }
        
        /// <summary>
        /// Raycasts every raycaster at the screen point and returns the first hit, or null when
        /// nothing is hit. A new result list is allocated on each call.
        /// </summary>
        private GameObject PressedUIObject(Vector2 position)
        {
            PointerEventData data = new PointerEventData(EventSystem.current);
            data.position = position;
            List<RaycastResult> results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, results);
            return results.Count > 0 ? results[0].gameObject : null;
        }

    }
}
