// Stand-in for Unity UI Extensions' ComboBox (package not available here): an input field with a list of options shown as buttons in an overlay.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI.Extensions
{
    [RequireComponent(typeof(RectTransform))]
    public class ComboBox : MonoBehaviour
    {
        [Serializable]
        public class SelectionChangedEvent : UnityEvent<string> { }

        public List<string> AvailableOptions = new List<string>();
        public SelectionChangedEvent OnSelectionChanged = new SelectionChangedEvent();

        [SerializeField] protected InputField _mainInput;
        [SerializeField] protected RectTransform _overlayRT;
        [SerializeField] protected RectTransform _itemsContainer;
        protected bool _isPanelActive;
        protected List<GameObject> itemObjs = new List<GameObject>();

        public string Text => _mainInput != null ? _mainInput.text : "";

        void Awake() => Initialize();

        public bool Initialize()
        {
            if (_mainInput == null) _mainInput = GetComponentInChildren<InputField>(true);
            RebuildPanel();
            if (_overlayRT != null) _overlayRT.gameObject.SetActive(_isPanelActive);
            return _mainInput != null;
        }

        public void AddItem(string item)
        {
            AvailableOptions.Add(item);
            RebuildPanel();
        }

        public void RemoveItem(string item)
        {
            AvailableOptions.Remove(item);
            RebuildPanel();
        }

        public void SetAvailableOptions(List<string> newOptions)
        {
            AvailableOptions.Clear();
            AvailableOptions.AddRange(newOptions);
            RebuildPanel();
        }

        public void ResetItems()
        {
            AvailableOptions.Clear();
            RebuildPanel();
        }

        void RebuildPanel()
        {
            foreach (GameObject go in itemObjs) if (go != null) Destroy(go);
            itemObjs = new List<GameObject>();
            Transform parent = _itemsContainer != null ? _itemsContainer : _overlayRT;
            if (parent == null) return;
            foreach (string option in AvailableOptions)
            {
                string text = option;
                var item = new GameObject(text, typeof(RectTransform));
                item.transform.SetParent(parent, false);
                item.AddComponent<Image>();
                item.AddComponent<Button>().onClick.AddListener(() => OnItemClicked(text));
                itemObjs.Add(item);
            }
        }

        public void OnItemClicked(string item)
        {
            if (_mainInput != null) _mainInput.text = item;
            ToggleDropdownPanel(true);
            OnSelectionChanged.Invoke(item);
        }

        public void OnValueChanged(string currText)
        {
            ToggleDropdownPanel(false);
        }

        public void ToggleDropdownPanel(bool directClick)
        {
            _isPanelActive = !_isPanelActive;
            if (_overlayRT != null) _overlayRT.gameObject.SetActive(_isPanelActive);
            if (_isPanelActive) transform.SetAsLastSibling();
        }
    }
}
