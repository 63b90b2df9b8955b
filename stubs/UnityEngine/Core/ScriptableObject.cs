// Stand-in for UnityEngine.ScriptableObject (engine not available here): data assets with Awake/OnEnable/OnDisable/OnDestroy.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> All = new List<ScriptableObject>();

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.Activate();
            return so;
        }

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                foreach (Type t in SafeTypes(assembly))
                    if ((t.Name == className || t.FullName == className) && typeof(ScriptableObject).IsAssignableFrom(t))
                        return CreateInstance(t);
            return null;
        }

        static Type[] SafeTypes(System.Reflection.Assembly a)
        {
            try { return a.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { return Array.FindAll(e.Types, t => t != null); }
        }

        internal static ScriptableObject CreateSilently(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            All.Add(so);
            return so;
        }

        internal void Activate()
        {
            if (!All.Contains(this)) All.Add(this);
            Lifecycle.Send(this, "Awake");
            Lifecycle.Send(this, "OnEnable");
        }

        internal ScriptableObject CloneAsset()
        {
            var copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            Cloner.CopyFields(this, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            copy.name = name + "(Clone)";
            copy.hideFlags = hideFlags;
            copy.Activate();
            return copy;
        }

        internal void DestroyAsset()
        {
            Lifecycle.Send(this, "OnDisable");
            Lifecycle.Send(this, "OnDestroy");
            All.Remove(this);
        }
    }
}
