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
        public override string ToString() => $"{value} ({overrideState})";
    }

    public partial class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public partial class VolumeComponent : ScriptableObject
    {
        public bool active = true;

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

        public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
        public VolumeComponent Add(Type type, bool overrides = false)
        {
            if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
            var c = (VolumeComponent)CreateInstance(type);
            c.name = type.Name;
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
        public bool Has(Type type) { foreach (var c in components) if (c != null && c.GetType() == type) return true; return false; }
        public bool TryGet<T>(out T component) where T : VolumeComponent => TryGet(typeof(T), out component);
        public bool TryGet<T>(Type type, out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c != null && c.GetType() == type) { component = (T)c; return true; }
            component = null;
            return false;
        }
        public void Reset() { components.Clear(); }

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
    }
}

namespace UnityEngine.Rendering.Universal
{
    public partial class ColorAdjustments : VolumeComponent
    {
        /// <summary>
        /// This is the only parameter declared here, though Unity's ColorAdjustments also has
        /// contrast, colour filter, hue shift and saturation. So parameters, SetAllOverridesTo and
        /// profile copies see only postExposure.
        /// </summary>
        public FloatParameter postExposure = new FloatParameter(0f);
        public ColorAdjustments() { }
    }
}
