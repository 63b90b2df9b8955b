// Stand-in for Unity UI Extensions' HorizontalScrollSnap (package not available here): pages are the content's children, one page width apart.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI.Extensions
{
    [RequireComponent(typeof(ScrollRect))]
    public class HorizontalScrollSnap : MonoBehaviour
    {
        [Serializable] public class SelectionChangeStartEvent : UnityEvent { }
        [Serializable] public class SelectionPageChangedEvent : UnityEvent<int> { }
        [Serializable] public class SelectionChangeEndEvent : UnityEvent<int> { }

        public ScrollRect _scroll_rect;
        public RectTransform _screensContainer;
        public int StartingScreen;

        [SerializeField] SelectionChangeStartEvent m_OnSelectionChangeStartEvent = new SelectionChangeStartEvent();
        [SerializeField] SelectionPageChangedEvent m_OnSelectionPageChangedEvent = new SelectionPageChangedEvent();
        [SerializeField] SelectionChangeEndEvent m_OnSelectionChangeEndEvent = new SelectionChangeEndEvent();

        public SelectionChangeStartEvent OnSelectionChangeStartEvent { get => m_OnSelectionChangeStartEvent; set => m_OnSelectionChangeStartEvent = value; }
        public SelectionPageChangedEvent OnSelectionPageChangedEvent { get => m_OnSelectionPageChangedEvent; set => m_OnSelectionPageChangedEvent = value; }
        public SelectionChangeEndEvent OnSelectionChangeEndEvent { get => m_OnSelectionChangeEndEvent; set => m_OnSelectionChangeEndEvent = value; }

        int _currentPage;

        public int CurrentPage => _currentPage;
        public int ChildObjectCount => _screensContainer != null ? _screensContainer.childCount : 0;

        void Awake()
        {
            if (_scroll_rect == null) _scroll_rect = GetComponent<ScrollRect>();
            if (_screensContainer == null && _scroll_rect != null) _screensContainer = _scroll_rect.content;
            _currentPage = StartingScreen;
        }

        void Start() => Place();

        float PageWidth
        {
            get
            {
                RectTransform view = _scroll_rect != null && _scroll_rect.viewport != null ? _scroll_rect.viewport : transform as RectTransform;
                return view != null ? view.rect.width : 0f;
            }
        }

        void Place()
        {
            if (_screensContainer == null) return;
            Vector2 p = _screensContainer.anchoredPosition;
            p.x = -_currentPage * PageWidth;
            _screensContainer.anchoredPosition = p;
        }

        public void GoToScreen(int screenIndex)
        {
            if (screenIndex < 0 || screenIndex >= ChildObjectCount || screenIndex == _currentPage) return;
            m_OnSelectionChangeStartEvent.Invoke();
            _currentPage = screenIndex;
            // The page is placed at once and all three events fire within this one call; the real
            // control slides to the page over several frames.
            Place();
            m_OnSelectionPageChangedEvent.Invoke(_currentPage);
            m_OnSelectionChangeEndEvent.Invoke(_currentPage);
        }

        public void ChangePage(int page) => GoToScreen(page);
        public void NextScreen() => GoToScreen(_currentPage + 1);
        public void PreviousScreen() => GoToScreen(_currentPage - 1);
    }
}
