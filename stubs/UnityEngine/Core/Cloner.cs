// Stand-in for the Unity engine's object cloning behind Object.Instantiate (engine not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so) return so.CloneAsset();
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);

            SceneData scene = parent != null ? parent.gameObject.sceneData : SceneManager.CreationScene;
            bool asset = parent != null && parent.gameObject.isAsset;
            Transform rt = root.transform;
            if (parent != null)
            {
                parent.AttachChild(rt);
                if (worldPositionStays)
                {
                    rt.position = source.transform.position;
                    rt.rotation = source.transform.rotation;
                }
            }
            else if (source.transform.parent != null)
            {
                rt.position = source.transform.position;
                rt.rotation = source.transform.rotation;
            }
            if (position.HasValue) rt.position = position.Value;
            if (rotation.HasValue) rt.rotation = rotation.Value;

            var snapshot = Lifecycle.Snapshot(root);
            root.SetSceneRecursive(scene, asset);
            Lifecycle.ApplyChanges(snapshot);
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var dst = new GameObject(src.name, true);
            dst.isAsset = true;
            dst.SetActiveSilently(src.activeSelf);
            dst.tag = src.tag;
            dst.layer = src.layer;
            dst.hideFlags = src.hideFlags;
            map[src] = dst;
            if (src.transform is RectTransform) dst.SwapToRectTransform();
            dst.transform.CopyLocalFrom(src.transform);
            map[src.transform] = dst.transform;
            foreach (Component c in src.ComponentList)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledSilently(b.enabled);
                dst.AttachComponent(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.Children.ToArray())
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                dst.transform.AttachChild(childCopy.transform);
            }
            return dst;
        }

        static bool IsCoreType(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) ||
            t == typeof(ScriptableObject) || t == typeof(Transform) || t == typeof(RectTransform) || t == typeof(object);

        // Project fields follow Unity's serialization rules; fields of the stand-ins are all copied (their "native" data).
        public static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && !IsCoreType(t); t = t.BaseType)
            {
                bool stub = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!stub && !SerializationRules.IsSerializedField(f)) continue;
                    f.SetValue(dst, DeepCopy(f.GetValue(src), map));
                }
            }
        }

        // A listener copied with its object calls the copy's objects (its target, or those its closure holds), as Unity's
        // persistent calls do; one on objects outside the copy stays as it was.
        static Delegate Rebind(Delegate d, Dictionary<object, object> map)
        {
            object target = Mapped(d.Target, map);
            return ReferenceEquals(target, d.Target) ? d : Delegate.CreateDelegate(d.GetType(), target, d.Method);
        }

        static object Mapped(object value, Dictionary<object, object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            if (value == null || !value.GetType().IsDefined(typeof(CompilerGeneratedAttribute), false)) return value;
            if (map.TryGetValue(value, out object done)) return done;
            FieldInfo[] fields = value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            object[] values = Array.ConvertAll(fields, f => Mapped(f.GetValue(value), map));
            int same = 0;
            while (same < fields.Length && ReferenceEquals(values[same], fields[same].GetValue(value))) same++;
            if (same == fields.Length) return value;
            object copy = RuntimeHelpers.GetUninitializedObject(value.GetType());
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(copy, values[i]);
            return map[value] = copy;
        }

        static object DeepCopy(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            if (value is Delegate d) return Rebind(d, map);
            Type t = value.GetType();
            if (t.IsValueType || value is string || value is Type) return value;
            // A reference object already copied is reused. Two fields that share one plain
            // [Serializable] object therefore still share one copy, and cycles close up. Unity's
            // serializer instead writes such objects inline, so shared references come out as
            // separate copies.
            if (map.TryGetValue(value, out object done)) return done;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(t.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(DeepCopy(array.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                map[value] = copy;
                foreach (object item in (IList)value) copy.Add(DeepCopy(item, map));
                return copy;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !t.IsAbstract)
            {
                object copy = RuntimeHelpers.GetUninitializedObject(t);
                map[value] = copy;
                for (Type b = t; b != null && b != typeof(object); b = b.BaseType)
                    foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, DeepCopy(f.GetValue(value), map));
                return copy;
            }
            // Any other reference object that reaches here is returned as is, so the original and
            // the clone hold the same instance. This covers collections other than List<T> and
            // classes without [Serializable]. Unity's serializer does not carry such values into a
            // clone at all.
            return value;
        }
    }
}
