using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Aquifer.Flow.UI
{
    /// <summary>
    /// One character's track group in the timeline panel; Initialize must run after Awake so the
    /// default size is already recorded.
    /// </summary>
    public class CharacterTracksController : MonoBehaviour
    {
        [SerializeField] private Text characterTrackText;
        [SerializeField] private TextMeshProUGUI characterTrackTextPro;
        [SerializeField] private FaceTrack faceAnimTrack;
        [SerializeField] private ExpressionTrack expressionTrack;
        [SerializeField] private GameObject lookTrackLabel;
        [SerializeField] private GameObject bodyTrackLabel;
        [SerializeField] private LookTrack lookTrack;
        [SerializeField] private BodyTrack bodyAnimTrack;

        public bool isClosed { get; set; }
        public RectMask2D trackHolder;
        public float minimizeHeight = 30f;
        private int CharacterIndex;
        /// <summary>
        /// Resolved on every access, so it follows whatever sits at CharacterIndex in the
        /// controller's list at the time of the call.
        /// </summary>
        public Character TrackCharacter => AquiferTimelineController.Instance.Characters[CharacterIndex];
        private float defaultHeight, defaultWidth;
        /// <summary>
        /// Null until a character without a look track has been set up; the look-track branch
        /// restores positions only once these hold a value.
        /// </summary>
        private Vector3? ogBodyTrackPos, ogBodyTrackLabelPos;
        private void Awake()
        {
            isClosed = false;
            defaultWidth = GetComponent<RectTransform>().sizeDelta.x;
            defaultHeight = GetComponent<RectTransform>().sizeDelta.y;
        }
        public void Initialize(int charIndex)
        {
            CharacterIndex = charIndex;
            //Name label.  Not set to a variable because we don't need to record it
            if (characterTrackText != null)
                characterTrackText.text = "Character " + (CharacterIndex + 1) + ": " + TrackCharacter.CharacterName;
            // Both label kinds get the same text, so a prefab may carry either one; the displayed
            // number is one-based, index 0 shows as "Character 1".
            if (characterTrackTextPro != null)
                characterTrackTextPro.text = "Character " + (CharacterIndex + 1) + ": " + TrackCharacter.CharacterName;

            TrackCharacter.faceTrack = faceAnimTrack;

            RectTransform rectTransform = GetComponent<RectTransform>();
            
            if (TrackCharacter.useLookTrack)
            {
                lookTrackLabel.SetActive(true);
                lookTrack.gameObject.SetActive(true);
                TrackCharacter.lookTrack = lookTrack;

                // Restores the body track moved up by an earlier Initialize on this same panel,
                // then puts the height back to 230.
                if (ogBodyTrackPos != null)
                {
                    bodyAnimTrack.transform.position = (Vector3)ogBodyTrackPos;
                    bodyTrackLabel.transform.position = (Vector3)ogBodyTrackLabelPos;

                    //Reset the panel height and anchor
                    var changeInHeight = 230f - rectTransform.rect.height;
                    rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, 230f);
                    // Shifts the panel by half the height change. Growing from 180 to 230 gives
                    // -50, so it moves up 25.
                    rectTransform.anchoredPosition -= new Vector2(0f, (changeInHeight/2));
                }
                
            }
            //If the character doesnt have a look track set the character's body track to the same place as the Look track
            else
            {
                // Record the original position for later instantiations
                ogBodyTrackPos = ogBodyTrackPos ?? bodyAnimTrack.transform.position;
                // The body track takes the look track's slot and its original position is saved
                // first, so a later Initialize with a look track can move it back.
                bodyAnimTrack.transform.position = lookTrack.transform.position;
                ogBodyTrackLabelPos = ogBodyTrackLabelPos ?? bodyTrackLabel.transform.position;
                bodyTrackLabel.transform.position = lookTrackLabel.transform.position;


                // As in the look-track branch, the panel shifts by half the signed change.
                // From 230 it moves up 25.
                var changeInHeight = 180f - rectTransform.rect.height;
                rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, 180f);
                rectTransform.anchoredPosition -= new Vector2(0f, (changeInHeight/2));

                // Deactivated only after its position has been copied to the body track.
                lookTrack.gameObject.SetActive(false);
                lookTrackLabel.SetActive(false);
            }
            TrackCharacter.expressionTrack = expressionTrack;
            TrackCharacter.bodyTrack = bodyAnimTrack;
        }

        public int GetCharacterIndex() => CharacterIndex;
        /// <summary>
        /// state true opens the group at the size recorded in Awake, or at 180 while the look
        /// track is hidden; false collapses it to
        /// minimizeHeight. The mask is enabled only while closed.
        /// </summary>
        public void UpdateDisplay(bool state)
        {
            isClosed = !state;
            trackHolder.enabled = !state;
            //body track label
            bodyAnimTrack.GetComponentInChildren<Text>(true).enabled = state;
            //face track label
            faceAnimTrack.GetComponentInChildren<Text>(true).enabled = state;
            //look track label
            lookTrack.GetComponentInChildren<Text>(true).enabled = state;
            //expression track label
            expressionTrack.GetComponentInChildren<Text>(true).enabled = state;

            if (state)
            {
                GetComponent<RectTransform>().sizeDelta = new Vector2(defaultWidth, lookTrack.gameObject.activeSelf ? defaultHeight : 180f);
            }
            else
            {
                GetComponent<RectTransform>().sizeDelta = new Vector2(defaultWidth, minimizeHeight);
            }
            // Rebuilds the parent at once so sibling groups move up or down in the same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(this.transform.parent.GetComponent<RectTransform>());
        }
    }
}
