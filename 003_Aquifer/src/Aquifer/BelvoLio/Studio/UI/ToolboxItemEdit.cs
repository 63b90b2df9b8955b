/*
 * Renames a face-capture toolbox item from a name-edit popup and carries the new name onto the
 * matching face track objects of that item's character. SaveName checks the typed text, finds the
 * character's face track, relabels matching objects, then always closes the popup and clears the
 * shared edit state.
 */
using Aquifer.Flow;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Aquifer.BelvoLio.Studio.UI
{
    public class ToolboxItemEdit : Singleton<ToolboxItemEdit>
    {
        public ToolboxSelectionItem curItem { get; set; }
        public GameObject editName;
        public TMP_InputField nameInput;

        public void SaveName()
        {
            List<string> TrackNames = new List<string>();

            foreach (var t in Singleton<ToolboxSelectionPanel>.Instance.faceToolboxItems)
            {
                TrackNames.Add(t.data.animationName);
            }

            // The rename only goes ahead for non-empty text that no face toolbox item already
            // uses, so typing an existing name keeps both names as they were.
            if ((!nameInput.text.Equals("")) && (!TrackNames.Contains(nameInput.text)))
            {
                ToolboxSelectionItemFaceCapture d = curItem as ToolboxSelectionItemFaceCapture;
                string prev = d.data.animationName;
                FaceTrack ft = null;
                foreach (Character c in AquiferTimelineController.Instance.Characters)
                {
                    if (d.targetCharacter.Equals(c.name))
                    {
                        ft = c.faceTrack;
                        break;
                    }
                }

                // Objects are matched by the previous name, so every track object with that name
                // is relabelled, not only the first.
                foreach (var t in ft.TrackObjects)
                {
                    var n = (FaceData)t.GetDataObj();
                    if (n.animationName.Equals(prev))
                    {
                        n.animationName = nameInput.text;
                        StartCoroutine(t.UpdateLabelName(nameInput.text));
                    }
                }

                d.data.animationName = nameInput.text;
                curItem.SetText(nameInput.text);
            }

            // This runs whether or not a rename happened, so curItem, the input text and the
            // controller's popUpOpen flag are reset on every save.
            editName.SetActive(false);
            curItem = null;
            nameInput.text = "";
            AquiferTimelineController.Instance.popUpOpen = false;
        }
    }
}
