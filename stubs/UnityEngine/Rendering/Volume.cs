// Stand-in for Unity's post-processing volumes (UnityEngine.Rendering Volume/VolumeProfile/VolumeComponent/parameters, UnityEngine.Rendering.Universal ColorAdjustments): they hold their values; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public abstract partial class VolumeParameter
    {
        public bool overrideState { get; set; }
        internal abstract object BoxedValue { get; set; }
        public virtual void SetValue(VolumeParameter parameter) { BoxedValue = parameter.BoxedValue; }
    }

    public partial class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;
        public VolumeParameter() { }
        protected VolumeParameter(T value, bool overrideState) { m_Value = value; this.overrideState = overrideState; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        internal override object BoxedValue { get => m_Value; set => this.value = (T)value; }
        /// <summary>Turns the override on and sets the value.</summary>
        public void Override(T x) { overrideState = true; value = x; }
        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
        public override string ToString() => $"{value} ({overrideState})";
    }

    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class MinFloatParameter : FloatParameter
    {
        public float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    public partial class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public partial class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr, showAlpha = true, showEyeDropper = true;
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState)
        { this.hdr = hdr; this.showAlpha = showAlpha; this.showEyeDropper = showEyeDropper; }
    }

    public partial class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        public string displayName { get; protected set; } = "";

        /// <summary>The component's VolumeParameter fields, in declaration order.</summary>
        public ReadOnlyCollection<VolumeParameter> parameters
        {
            get
            {
                var list = new List<VolumeParameter>();
                foreach (var f in ParameterFields(GetType())) if (f.GetValue(this) is VolumeParameter p) list.Add(p);
                return list.AsReadOnly();
            }
        }

        internal static IEnumerable<FieldInfo> ParameterFields(Type t)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType)) yield return f;
        }

        public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }

        /// <summary>A fresh component of the same type with the same values and override states.</summary>
        internal VolumeComponent Copy()
        {
            var copy = (VolumeComponent)CreateInstance(GetType());
            copy.name = name;
            copy.active = active;
            foreach (var f in ParameterFields(GetType()))
            {
                var src = f.GetValue(this) as VolumeParameter;
                var dst = f.GetValue(copy) as VolumeParameter;
                if (src == null || dst == null) continue;
                dst.SetValue(src);
                dst.overrideState = src.overrideState;
            }
            return copy;
        }
    }

    public partial class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool isDirty = true;

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            c.name = type.Name;
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            isDirty = true;
            return c;
        }
        public void Remove<T>() where T : VolumeComponent => Remove(typeof(T));
        public void Remove(Type type) { components.RemoveAll(c => c != null && c.GetType() == type); isDirty = true; }
        public bool Has<T>() where T : VolumeComponent => Has(typeof(T));
        public bool Has(Type type) { foreach (var c in components) if (c != null && c.GetType() == type) return true; return false; }
        public bool HasSubclassOf(Type type) { foreach (var c in components) if (c != null && type.IsAssignableFrom(c.GetType())) return true; return false; }
        public bool TryGet<T>(out T component) where T : VolumeComponent => TryGet(typeof(T), out component);
        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c != null && c.GetType() == type) { component = (T)c; return true; }
            component = null;
            return false;
        }
        public bool TryGetSubclassOf<T>(Type type, out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c != null && type.IsAssignableFrom(c.GetType())) { component = (T)c; return true; }
            component = null;
            return false;
        }
        public void Reset() { components.Clear(); isDirty = true; }

        internal VolumeProfile Copy()
        {
            var copy = CreateInstance<VolumeProfile>();
            copy.name = name + " (Instance)";
            foreach (var c in components) if (c != null) copy.components.Add(c.Copy());
            return copy;
        }
    }

    public partial class Volume : MonoBehaviour
    {
        VolumeProfile instance;
        Volume instanceOwner;
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public float blendDistance;
        public VolumeProfile sharedProfile;

        /// <summary>As in Unity: the first access gives this volume its own copy of the shared profile (or a new empty one).</summary>
        public VolumeProfile profile
        {
            get
            {
                if (instance == null || instanceOwner != this)
                {
                    instance = sharedProfile != null ? sharedProfile.Copy() : CreateInstance();
                    instanceOwner = this;
                }
                return instance;
            }
            set { instance = value; instanceOwner = this; }
        }

        static VolumeProfile CreateInstance() { var p = ScriptableObject.CreateInstance<VolumeProfile>(); p.name = "New Volume Profile"; return p; }
        public bool HasInstantiatedProfile() => instance != null && instanceOwner == this;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public partial class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
        public bool IsActive() => postExposure.value != 0f || contrast.value != 0f || colorFilter.value != Color.white || hueShift.value != 0f || saturation.value != 0f;
        public ColorAdjustments() { displayName = "Color Adjustments"; }
    }
}
