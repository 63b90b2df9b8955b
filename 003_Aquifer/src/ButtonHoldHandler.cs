/*
 * Invokes OnHold every frame from pointer down until pointer up, turning a press into a continuous
 * per-frame action.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class ButtonHoldHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public Action OnHold;
    private bool isHolding;
    // Update is called once per frame
    void Update()
    {
        // Does nothing while no listener is assigned.
        if (isHolding && OnHold != null)
        {
            OnHold.Invoke();
        }
    }
    
    public void OnPointerDown(PointerEventData eventData)
    {
        isHolding = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        isHolding = false;
    }
}
