/*
 * Internal paging contract for snapping scrollers, plus an enum for Auto or Manual navigation
 * mode.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    internal interface IScrollSnap
    {
        void ChangePage(int page);
        void SetLerp(bool value);
        int CurrentPage();
        void StartScreenChange();
    }

    public enum NavigationMode { Auto, Manual }
}
