// Stand-in for UnityEngine.Rendering's Volume framework (engine not available here): volumes, profiles and their
// override components keep the values set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    [Serializable]
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal abstract object BoxedValue { get; }
    }

    [Serializable]
    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        internal override object BoxedValue => m_Value;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
        public override string ToString() => $"{value} ({overrideState})";
    }

    [Serializable]
    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    [Serializable]
    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }

    [Serializable]
    public class ClampedIntParameter : IntParameter
    {
        public int min;
        public int max;

        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override int value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    [Serializable]
    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    [Serializable]
    public class MinFloatParameter : FloatParameter
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }

        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    [Serializable]
    public class ClampedFloatParameter : FloatParameter
    {
        public float min;
        public float max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    [Serializable]
    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        /// <summary>
        /// The list is rebuilt by reflection on every read, so reassigning a parameter field shows
        /// up at once; Unity's VolumeComponent fills this list once in OnEnable.
        /// </summary>
        public IReadOnlyList<VolumeParameter> parameters =>
            GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType))
                .OrderBy(f => f.MetadataToken)
                .Select(f => (VolumeParameter)f.GetValue(this))
                .Where(p => p != null)
                .ToList();

        public void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter p in parameters) p.overrideState = state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool isDirty = true;

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);

        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var component = (VolumeComponent)CreateInstance(type);
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            isDirty = true;
            return component;
        }

        public void Remove<T>() where T : VolumeComponent => Remove(typeof(T));
        public void Remove(Type type)
        {
            components.RemoveAll(c => c != null && c.GetType() == type);
            isDirty = true;
        }

        public bool Has<T>() where T : VolumeComponent => Has(typeof(T));
        public bool Has(Type type) => components.Any(c => c != null && c.GetType() == type);

        public bool TryGet<T>(out T component) where T : VolumeComponent => TryGet(typeof(T), out component);

        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
        {
            component = components.FirstOrDefault(c => c != null && c.GetType() == type) as T;
            return component != null;
        }

        public void Reset() => isDirty = true;
    }

    /// <summary>
    /// No volume manager is involved here: enabling a Volume registers nothing, whereas Unity's
    /// Volume registers itself with VolumeManager when enabled so its profile can be blended.
    /// </summary>
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float blendDistance;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        VolumeProfile instance;

        // As in Unity: reading profile makes an instance of the shared profile owned by this volume.
        public VolumeProfile profile
        {
            get
            {
                if (instance == null)
                {
                    instance = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null)
                    {
                        instance.name = sharedProfile.name;
                        foreach (VolumeComponent c in sharedProfile.components)
                            if (c != null) instance.components.Add(Instantiate(c));
                    }
                }
                return instance;
            }
            set => instance = value;
        }

        public bool HasInstantiatedProfile() => instance != null;
    }
}
