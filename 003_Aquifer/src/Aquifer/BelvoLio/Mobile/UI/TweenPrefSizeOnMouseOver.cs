/*
 * Grows a layout element's preferred size while the pointer is over it and shrinks it back on
 * exit, each change tweened over 0.2 s with DOTween.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Aquifer.BelvoLio.Mobile.UI
{
    [RequireComponent(typeof(LayoutElement))]
    public class TweenPrefSizeOnMouseOver : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private Vector2 scalePercentage = new Vector2(1, 1);
        private Vector2 _originalPreferredSize;
        private Vector2 _scaledPreferredSize;

        private LayoutElement _layoutElement;
    
        /// <summary>
        /// Sizes are captured on every enable, from the preferred size at that moment;
        /// scalePercentage (1.2, 1) on 100 by 40 gives 120 by 40.
        /// </summary>
        private void OnEnable()
        {
            _layoutElement = GetComponent<LayoutElement>();
            _originalPreferredSize = new Vector2(_layoutElement.preferredWidth, _layoutElement.preferredHeight);
            _scaledPreferredSize = new Vector2(_originalPreferredSize.x * scalePercentage.x, _originalPreferredSize.y * scalePercentage.y);
        }

        /// <summary>
        /// Killing tweens and restoring the original size stops a half-finished tween from becoming
        /// the size the next OnEnable captures.
        /// </summary>
        private void OnDisable()
        {
            _layoutElement.DOKill();
            _layoutElement.preferredWidth = _originalPreferredSize.x;
            _layoutElement.preferredHeight = _originalPreferredSize.y;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _layoutElement.DOPreferredSize(_scaledPreferredSize, 0.2f);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _layoutElement.DOPreferredSize(_originalPreferredSize, 0.2f);
        }
    }
}
