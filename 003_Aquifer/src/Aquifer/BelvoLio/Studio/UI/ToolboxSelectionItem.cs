/*
 * Abstract base for toolbox entries that are dragged onto the timeline. Awake hooks ItemWasDropped
 * to the required DragDrop component's drop event, and subclasses react to a drop by overriding
 * that hook. Initialize stores the target track, and the shared border, background and thumbnail
 * images let subclasses restyle the entry.
 */
using System.Collections.Generic;
using Aquifer.Flow.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using Aquifer;
using Aquifer.Flow;

namespace Aquifer.BelvoLio.Studio.UI
{
    // The DragDrop script is placed on any UI object to make it draggable onto the timeline
    [RequireComponent(typeof(DragDrop))]
    public abstract class ToolboxSelectionItem : MonoBehaviour, IToolboxSelectionItem
    {
        public Transform previewContainer { get; set; }
        public GameObject previewPrefab { get; set; }

        public enum ToolboxItemType
        {
            BodyAnim, CameraShot
        }

        public Color previewBoxColor;

        [SerializeField] public TMPro.TextMeshProUGUI itemText;
        [SerializeField] protected UnityEngine.GameObject _betaIcon;
        [SerializeField] protected UnityEngine.UI.Image borderImage;
        [SerializeField] protected UnityEngine.UI.Image backgroundImage;
        [SerializeField] protected UnityEngine.UI.Image thumbnailPlaceholderImage;
        protected Aquifer.Flow.UI.TimelineTrack _timelineTrack;
        protected DragDrop _dragDrop;
        

        void Awake()
        {
            // RequireComponent means a DragDrop is always on this object, so GetComponent returns
            // it here.
            _dragDrop = GetComponent<DragDrop>();
            _dragDrop.OnItemDropped += ItemWasDropped;
        }

        protected virtual void ItemWasDropped()
        {

        }

        /// <summary>
        /// Subclasses hide this with new instead of overriding it, so a call through a base-typed
        /// reference runs this version and only stores the track.
        /// </summary>
        public virtual void Initialize(TimelineTrack track)
        {
            _timelineTrack = track;
        }

        public void SetText(string s)
        {
            itemText.text = s;
        }

        public void SetBetaIcon(bool active){
            _betaIcon.SetActive(active);
        }
        
        /// <summary>
        /// Returns null unless a subclass supplies tags, so callers must handle a null list.
        /// </summary>
        public virtual List<string> GetSearchTags()
        {
            return null;
        }
    }
}
