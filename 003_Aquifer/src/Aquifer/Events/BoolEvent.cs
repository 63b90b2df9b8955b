/*
 * Provides a bool version of the ScriptableObject event pattern. BoolEvent is an asset that can be
 * raised, and BoolEventListener pairs one such asset with a serialized UnityEvent response through
 * the base listener's overridable properties.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Aquifer.Events
{
    [CreateAssetMenu(fileName = "BoolEvent", menuName = "Events/BoolEvent")]
    public class BoolEvent : GenericEvent<bool> { }

    public class BoolEventListener : GenericEventListener<bool>
    {
        [SerializeField]
        private BoolEvent m_Event;
        [SerializeField]
        private SerializedBoolEvent m_Response;

        /// <summary>
        /// The as-cast stores null if a GenericEvent&lt;bool&gt; that is not a BoolEvent is
        /// assigned.
        /// </summary>
        public override GenericEvent<bool> Event { get { return m_Event; } set { m_Event = value as BoolEvent; } }
        public override UnityEvent<bool> Response { get { return m_Response; } set { m_Response = value as SerializedBoolEvent; } }
    }

    [System.Serializable]
    public class SerializedBoolEvent : UnityEvent<bool> { }
}
