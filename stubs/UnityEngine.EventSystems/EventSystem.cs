// Stand-in for UnityEngine.EventSystems.EventSystem (engine not available here): selection and UI raycasts, no input module.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();

        static EventSystem()
        {
            StandInEngine.Resetting += () => systems.Clear();
        }

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            set
            {
                if (value == null) return;
                systems.Remove(value);
                systems.Insert(0, value);
            }
        }

        [SerializeField] GameObject m_FirstSelected;
        GameObject m_CurrentSelected;
        bool m_SelectionGuard;

        public bool sendNavigationEvents { get; set; } = true;
        public int pixelDragThreshold { get; set; } = 10;
        public GameObject firstSelectedGameObject { get => m_FirstSelected; set => m_FirstSelected = value; }
        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool alreadySelecting => m_SelectionGuard;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!systems.Contains(this)) systems.Add(this);
        }

        protected override void OnDisable()
        {
            systems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A nested selection during OnSelect or OnDeselect is dropped silently in this stub,
            // unlike Unity, which also logs an error.
            if (m_SelectionGuard) return;
            if (selected == m_CurrentSelected) return;
            m_SelectionGuard = true;
            try
            {
                GameObject previous = m_CurrentSelected;
                if (previous != null)
                    foreach (var h in previous.GetComponents<IDeselectHandler>()) h.OnDeselect(pointer);
                m_CurrentSelected = selected;
                if (selected != null)
                    foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(pointer);
            }
            finally { m_SelectionGuard = false; }
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster r in BaseRaycaster.all.ToArray())
                if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
            // Only sortingOrder, depth and distance set the order in this stub, unlike Unity,
            // whose comparer also weighs the raycasters' priorities, camera depth, the sorting
            // layer and the index.
            raycastResults.Sort((a, b) =>
            {
                if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
                if (a.depth != b.depth) return b.depth.CompareTo(a.depth);
                return a.distance.CompareTo(b.distance);
            });
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        public bool IsPointerOverGameObject(int pointerId)
        {
            // This stub raycasts afresh at the mouse or touch position, unlike Unity, which asks
            // the current input module about the object the pointer last entered.
            Vector2 pos = Input.mousePosition;
            if (pointerId >= 0)
                for (int i = 0; i < Input.touchCount; i++)
                {
                    Touch t = Input.GetTouch(i);
                    if (t.fingerId == pointerId) pos = t.position;
                }
            var data = new PointerEventData(this) { position = pos, pointerId = pointerId };
            var results = new List<RaycastResult>();
            RaycastAll(data, results);
            return results.Count > 0;
        }
    }
}
