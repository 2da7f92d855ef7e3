// Stand-in for Unity's lighting and environment (Light, RenderSettings, ReflectionProbe, WindZone): they hold their values; nothing is lit.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum WindZoneMode { Directional = 0, Spherical = 1 }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public uint renderingLayerMask { get; set; } = 1;
        public LightRenderMode renderMode { get; set; }
        public LightmapBakeType lightmapBakeType { get; set; } = LightmapBakeType.Realtime;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Flare flare { get; set; }
    }

    public partial class Flare : Object { }

    public static partial class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static float ambientIntensity { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; }
        public static int reflectionBounces { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static int defaultReflectionResolution { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static Color subtractiveShadowColor { get; set; }
        public static float haloStrength { get; set; }
        public static float flareStrength { get; set; }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void HookRenderSettings()
        {
            Defaults();
            EngineLoop.Resetting += Defaults;
        }

        /// <summary>Unity's defaults for a new scene.</summary>
        static void Defaults()
        {
            ambientMode = AmbientMode.Skybox;
            ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f);
            ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
            ambientIntensity = 1f;
            fog = false; fogMode = FogMode.ExponentialSquared; fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f; fogStartDistance = 0f; fogEndDistance = 300f;
            skybox = null; sun = null;
            reflectionIntensity = 1f; reflectionBounces = 1;
            defaultReflectionMode = DefaultReflectionMode.Skybox; defaultReflectionResolution = 128; customReflectionTexture = null;
            subtractiveShadowColor = new Color(0.42f, 0.478f, 0.627f, 1f);
            haloStrength = 0.5f; flareStrength = 1f;
        }
    }

    public partial class ReflectionProbe : Behaviour
    {
        int nextRender;
        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; } = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
        public float intensity { get; set; } = 1f;
        public int importance { get; set; } = 1;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; }
        public int resolution { get; set; } = 128;
        public bool boxProjection { get; set; }
        public bool hdr { get; set; } = true;
        public float blendDistance { get; set; } = 1f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float shadowDistance { get; set; } = 100f;
        public int cullingMask { get; set; } = -1;
        public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public Texture customBakedTexture { get; set; }
        public Texture texture => customBakedTexture;
        public Bounds bounds => new Bounds(transform.position + center, size);
        /// <summary>How many times RenderProbe was called.</summary>
        public int renderCount => nextRender;

        /// <summary>Nothing is drawn, so a render finishes at once; the id counts renders.</summary>
        public int RenderProbe() => RenderProbe(null);
        public int RenderProbe(RenderTexture targetTexture) => ++nextRender;
        public bool IsFinishedRendering(int renderId) => renderId <= nextRender;
    }

    public partial class WindZone : Component
    {
        public WindZoneMode mode { get; set; } = WindZoneMode.Directional;
        public float radius { get; set; } = 20f;
        public float windMain { get; set; } = 1f;
        public float windTurbulence { get; set; } = 1f;
        public float windPulseMagnitude { get; set; } = 0.5f;
        public float windPulseFrequency { get; set; } = 0.01f;
    }
}
