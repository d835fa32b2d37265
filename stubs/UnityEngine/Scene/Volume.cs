// Stand-in for Unity's engine (UnityEngine.Rendering, UnityEngine.Rendering.Universal): post-processing volumes, profiles and effects. Written from the game's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    /// <summary>Grades nothing: keeps its profile, weight and priority.</summary>
    public class Volume : MonoBehaviour
    {
        [NonSerialized] VolumeProfile m_InstanceProfile;

        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }

        /// <summary>This volume's own profile: set, or made on first read as a copy of sharedProfile (an empty one without).</summary>
        public VolumeProfile profile
        {
            get
            {
                if (m_InstanceProfile == null)
                {
                    m_InstanceProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null)
                    {
                        m_InstanceProfile.name = sharedProfile.name;
                        foreach (var c in sharedProfile.components)
                        {
                            if (c == null) continue;
                            var copy = Instantiate(c);
                            copy.name = c.name;
                            m_InstanceProfile.components.Add(copy);
                        }
                    }
                }
                return m_InstanceProfile;
            }
            set => m_InstanceProfile = value;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Adds a new component of type T (one per type); <paramref name="overrides"/> turns on all its parameters' override states.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c != null && c.GetType() == typeof(T)) throw new InvalidOperationException("Component already exists in the volume");
            var component = CreateInstance<T>();
            component.name = typeof(T).Name;
            if (overrides) component.SetAllOverridesTo(true);
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c != null && c.GetType() == typeof(T)) { component = (T)c; return true; }
            component = null;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;

        internal void SetAllOverridesTo(bool state)
        {
            for (var t = GetType(); t != null && t != typeof(VolumeComponent); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
        }
    }

    [Serializable]
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    [Serializable]
    public class VolumeParameter<T> : VolumeParameter
    {
        T m_Value;
        protected VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
    }

    [Serializable]
    public class ClampedFloatParameter : VolumeParameter<float>
    {
        ClampedFloatParameter() { }
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public float min { get; }
        public float max { get; }
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }

    [Serializable]
    public class ColorParameter : VolumeParameter<Color>
    {
        ColorParameter() { }
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// In this stub Bloom has no parameters, unlike URP's Bloom, which carries threshold,
    /// intensity, scatter, tint and other settings.
    /// </summary>
    public sealed class Bloom : VolumeComponent { }

    /// <summary>
    /// Only colorFilter and saturation exist in this stub. URP's ColorAdjustments also has
    /// postExposure, contrast and hueShift parameters.
    /// </summary>
    public sealed class ColorAdjustments : VolumeComponent
    {
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }
}
