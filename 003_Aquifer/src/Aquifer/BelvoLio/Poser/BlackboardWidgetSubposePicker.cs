using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Aquifer.Flow;
using Aquifer.Flow.UI;
using TMPro;

// wrapper around a dropdown that allows the user to select an option from the BlackboardOptions object set on a given blackboard key
// the dropdown is populated with the options in the object set upon initialization
namespace Aquifer.BelvoLio.Poser
{
    public class BlackboardWidgetSubposePicker : BlackboardWidget
    {
        [SerializeField] private TMP_Text label;
        [SerializeField] private TMP_Dropdown dropdown;

        private List<Subpose> subposeOptions;
        private int selectedIndex;

        private bool scrollerWasOpenLastFrame;

        public override void Initialize(Character character, TrackObject trackObject, PoserBlackboard bb, BlackboardKey key)
        {
            base.Initialize(character, trackObject, bb, key);
            
            BlackboardOptions objectSet = bb.GetObjectOptions(key);
            if (objectSet == null)
            {
                Debug.LogError($"BlackboardWidgetSubposePicker: No object set found for key {key.Name}");
                return;
            }

            // A character-specific override replaces the whole set, keeping the base order minus
            // excluded options.
            BlackboardObjectSetOverride objectSetOverride = character.GetBlackBoardOverride(objectSet);
            if (objectSetOverride)
            {
                objectSet = objectSetOverride;
            }
            
            // fill in the poses
            dropdown.ClearOptions();
            subposeOptions = new List<Subpose>();
            foreach (var obj in objectSet)
            {
                // Subpose filtration happens here, could add filtration other than type here if desired
                Subpose subpose = obj as Subpose;
                // A non-Subpose object casts to a true null, which ReferenceEquals catches.
                if (ReferenceEquals(subpose, null))
                {
                    Debug.LogError($"BlackboardWidgetSubposePicker: Object set {objectSet} contains non-subpose object {obj}");
                    continue;
                }

                // Unity's == also catches a destroyed or missing asset that still has a managed
                // reference.
                if (subpose == null)
                {
                    Debug.LogError($"BlackboardWidgetSubposePicker: Object set {objectSet} contains null subpose");
                    continue;
                }

                string displayName = subpose.DisplayName;
                // Falls back to the asset name when no display name is set.
                if (string.IsNullOrEmpty(displayName))
                {
                    displayName = subpose.name;
                }
                dropdown.options.Add(new TMP_Dropdown.OptionData(displayName));
                subposeOptions.Add(subpose);
            }
            label.text = key.Name;
            // The dropdown index equals the subposeOptions index because both lists are filled
            // together.
            selectedIndex = subposeOptions.IndexOf(parentBlackboard.GetObject<Subpose>(key));
            if (selectedIndex < 0)
            {
                // An unset or filtered-out stored value shows option 0, but the blackboard keeps
                // its old value until the user picks.
                selectedIndex = 0;
            }
            
            dropdown.SetValueWithoutNotify(selectedIndex);
            
            // listen to changes from the dropdown
            dropdown.onValueChanged.AddListener(OnDropdownValueChanged);
        }
        
        /// <summary>
        /// A ScrollRect exists under the dropdown only while its list is open, so finding one means
        /// the list is open.
        /// </summary>
        private void Update()
        {
            // Scroll rect auto-scroll workaround
            // The ScrollRect behavior otherwise automatically scrolls such that the last option's bottom edge will update the scrolling accordingly
            // This is a workaround to fix that by moving the scroll rect wherever we actually want it to be
            // Defined as follows:
            //  We snap against scroller when the scroller is open and its the first frame it is open
            //  After the snap, the scroller won't be 'opening' anymore, and the 'scrollerWasOpenLastFrame' flag will stop subsequent snaps
            var scrollRect = dropdown.GetComponentInChildren<ScrollRect>();
            if (scrollRect != null)
            {
                // Runs only on the first open frame, so the user can scroll freely afterwards.
                if(!scrollerWasOpenLastFrame && scrollRect.content != null)
                {
                    // Assumes rows of equal height; e.g. index 3 with 20-unit rows puts the
                    // content y at 60. Throws if content has no children.
                    scrollRect.content.localPosition = new Vector3(
                        scrollRect.content.localPosition.x, 
                        selectedIndex * scrollRect.content.GetChild(0).GetComponent<RectTransform>().sizeDelta.y, 
                        scrollRect.content.localPosition.z
                    );
                }
                scrollerWasOpenLastFrame = true;
            }
            else
            {
                scrollerWasOpenLastFrame = false;
            }
        }

        /// <summary>
        /// value indexes subposeOptions directly, which holds because the dropdown was filled in
        /// the same order.
        /// </summary>
        private void OnDropdownValueChanged(int value)
        {
            parentBlackboard.SetObject(key, subposeOptions[value]);
            selectedIndex = value;
            RebuildGraphAndFocus();
        }
    }
}
