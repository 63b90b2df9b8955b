// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (engine not available here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        public override string name
        {
            get => go != null ? go.name : base.name;
            set { if (go != null) go.name = value; else base.name = value; }
        }

        public string tag
        {
            get => go?.tag;
            set => go.tag = value;
        }

        public bool CompareTag(string tag) => go != null && go.CompareTag(tag);

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => go.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => go.GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => go.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => go.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => go.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>() => go.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => go.GetComponentsInParent<T>(includeInactive);

        internal virtual void DestroyComponent()
        {
            if (go == null) { destroyed = true; return; }
            if (this is Behaviour b)
            {
                if (b.enabledState) Lifecycle.CallDisable(b);
                Lifecycle.CallDestroy(b);
            }
            if (this is MonoBehaviour mb) Coroutines.StopAll(mb);
            go.ComponentList.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awakeCalled;
        internal bool enabledState;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (destroyed || go == null || !awakeCalled || !Lifecycle.Live(go)) return;
                if (value && !enabledState) Lifecycle.CallEnable(this);
                else if (!value && enabledState) Lifecycle.CallDisable(this);
            }
        }

        internal void SetEnabledSilently(bool value) => isEnabled = value;

        public bool isActiveAndEnabled => !destroyed && isEnabled && go != null && Lifecycle.Live(go);
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal bool startPending;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || go == null || !Lifecycle.Live(go))
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + (go != null ? go.name : "") + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Lifecycle.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            object r = m.Invoke(this, value == null ? null : new[] { value });
            if (!(r is IEnumerator e)) return null;
            // Unlike the IEnumerator overload, this overload returns null with nothing logged when
            // the object is inactive or destroyed, and it checks only after it has already invoked
            // the method. Unity logs the inactive-object error for the string overload as well.
            if (destroyed || go == null || !Lifecycle.Live(go)) return null;
            return Coroutines.Start(this, e, methodName);
        }

        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, routine);
        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, routine);
        public void StopCoroutine(string methodName) => Coroutines.Stop(this, methodName);
        public void StopAllCoroutines() => Coroutines.StopAll(this);

        public void Invoke(string methodName, float time) => Coroutines.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Coroutines.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Coroutines.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => Coroutines.CancelInvoke(this, methodName);
        public bool IsInvoking() => Coroutines.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => Coroutines.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }
}
