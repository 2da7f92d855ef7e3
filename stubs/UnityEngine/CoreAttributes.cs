// Stand-in for Unity's script attributes (UnityEngine.SerializeField, Header, RequireComponent, DefaultExecutionOrder …).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public partial class PropertyAttribute : Attribute { }
    public sealed partial class HeaderAttribute : PropertyAttribute { public HeaderAttribute(string header) { } }
    public sealed partial class TooltipAttribute : PropertyAttribute { public TooltipAttribute(string tooltip) { } }
    public sealed partial class RangeAttribute : PropertyAttribute { public RangeAttribute(float min, float max) { } }
    public sealed partial class MinAttribute : PropertyAttribute { public MinAttribute(float min) { } }
    public sealed partial class SpaceAttribute : PropertyAttribute { public SpaceAttribute(float height) { } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute { public int order { get; private set; } public DefaultExecutionOrder(int order) { this.order = order; } }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; set; }
        /// <summary>
        /// Only the constructor that takes a load type exists in this stub, unlike Unity, which
        /// also has a parameterless one using AfterSceneLoad, so [RuntimeInitializeOnLoadMethod]
        /// without an argument will not compile here.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}

namespace UnityEngine.Serialization
{
}
