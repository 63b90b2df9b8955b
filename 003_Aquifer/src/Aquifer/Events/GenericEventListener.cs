using UnityEngine;
using UnityEngine.Events;

namespace Aquifer.Events
{
    //Generic Listener Class. Registers with its event while enabled and passes each raised value to its response.
    public abstract class GenericEventListener<T> : MonoBehaviour
    {
        public abstract GenericEvent<T> Event { get; set; }
        public abstract UnityEvent<T> Response { get; set; }

        protected virtual void OnEnable()
        {
            if (Event != null)
                Event.RegisterListener(this);
        }

        protected virtual void OnDisable()
        {
            if (Event != null)
                Event.UnregisterListener(this);
        }

        public virtual void OnEventRaised(T value)
        {
            Response?.Invoke(value);
        }
    }
}
