/*
 * GenericEvent keeps an in-memory list of listeners and, when raised, passes the value to the
 * OnEventRaised method of each one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aquifer.Events
{
    //Generic Event Class. This is what is used to raise events.
    public abstract class GenericEvent<T> : ScriptableObject
    {
        List<GenericEventListener<T>> listeners = new List<GenericEventListener<T>>();

        public virtual void Raise(T value)
        {
            // Walking from the end lets a listener unregister itself during Raise without another
            // listener being skipped.
            for (int i = listeners.Count - 1; i >= 0; --i)
                listeners[i].OnEventRaised(value);
        }

        public virtual void RegisterListener(GenericEventListener<T> listener) { listeners.Add(listener); }

        public virtual void UnregisterListener(GenericEventListener<T> listener) { listeners.Remove(listener); }
    }
}
