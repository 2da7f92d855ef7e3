// Stand-in for Unity's lighting and environment (Light, RenderSettings, ReflectionProbe, WindZone): they hold their values; nothing is lit.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum WindZoneMode { Directional = 0, Spherical = 1 }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
    }

    public static partial class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; }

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
            fog = false; fogMode = FogMode.ExponentialSquared; fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f;
            skybox = null; sun = null;
            reflectionIntensity = 1f;
        }
    }

    public partial class ReflectionProbe : Behaviour
    {
        int nextRender;
        public float intensity { get; set; } = 1f;

        /// <summary>Nothing is drawn, so a render finishes at once; the id counts renders.</summary>
        public int RenderProbe() => RenderProbe(null);
        /// <summary>
        /// The target texture is ignored and nothing is rendered, whereas Unity renders the probe
        /// into the given texture.
        /// </summary>
        public int RenderProbe(RenderTexture targetTexture) => ++nextRender;
        public bool IsFinishedRendering(int renderId) => renderId <= nextRender;
    }

    public partial class WindZone : Component
    {
        public WindZoneMode mode { get; set; } = WindZoneMode.Directional;
        public float windMain { get; set; } = 1f;
        public float windTurbulence { get; set; } = 1f;
    }
}
