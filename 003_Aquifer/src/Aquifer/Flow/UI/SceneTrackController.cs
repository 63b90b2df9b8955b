/*
 * Collapses and expands a group holding a camera track and an audio track. Awake records the
 * panel's starting width and height, so it must run before UpdateDisplay, which restores that size
 * when given true and shrinks only the height to minimizeHeight when given false.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Aquifer.Flow.UI
{
    public class SceneTrackController : MonoBehaviour
    {
        [SerializeField] private AudioTrack audioTrack;
        [SerializeField] private CameraTrackBase camTrack;
        public bool isClosed { get; set; }
        public RectMask2D trackHolder;
        public float minimizeHeight = 30f;
        private float defaultHeight, defaultWidth;
        public Toggle toggleDropDown;

        private void Awake()
        {
            isClosed = false;
            defaultWidth = GetComponent<RectTransform>().sizeDelta.x;
            defaultHeight = GetComponent<RectTransform>().sizeDelta.y;
        }

        public void SetToggle(bool value)
        {
            toggleDropDown.isOn = value;
        }
        public void UpdateDisplay(bool state)
        {
            isClosed = !state;
            // The mask is enabled only while closed, clipping the track content to the shortened
            // panel.
            trackHolder.enabled = !state;
            camTrack.GetComponentInChildren<Text>(true).enabled = state;
            audioTrack.GetComponentInChildren<Text>(true).enabled = state;
            if (state)
            {
                GetComponent<RectTransform>().sizeDelta = new Vector2(defaultWidth, defaultHeight);
            }
            else
            {
                GetComponent<RectTransform>().sizeDelta = new Vector2(defaultWidth, minimizeHeight);
            }
            // Rebuilding the parent layout immediately lets sibling groups reflow to the new
            // height in the same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(this.transform.parent.GetComponent<RectTransform>());
        }
    }
}
