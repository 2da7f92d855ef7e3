// Stand-in for Unity's scriptable render pipeline hooks and rendering enums (UnityEngine.Rendering): RenderPipelineManager raises its events each frame for each enabled camera; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }

    /// <summary>The render context handed to the camera events; it records nothing.</summary>
    public partial struct ScriptableRenderContext
    {
    }

    public static partial class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>How many frames have raised the rendering events.</summary>
        public static int FramesRendered { get; private set; }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void HookRendering()
        {
            EngineLoop.Render += RenderFrame;
            EngineLoop.Resetting += () => { FramesRendered = 0; };
        }

        /// <summary>One frame: context begin, then begin/end for each enabled camera on an active object (by depth), then context end.</summary>
        internal static void RenderFrame()
        {
            var context = new ScriptableRenderContext();
            var cameras = Camera.Rendering();
            FramesRendered++;
            Raise(beginContextRendering, context, cameras);
            foreach (var camera in cameras)
            {
                // A handler may disable or destroy a camera that comes later in the list.
                if (camera == null || !camera.isActiveAndEnabled) continue;
                Raise(beginCameraRendering, context, camera);
                Raise(endCameraRendering, context, camera);
            }
            Raise(endContextRendering, context, cameras);
        }

        static void Raise<T>(Action<ScriptableRenderContext, T> handlers, ScriptableRenderContext context, T arg)
        {
            if (handlers == null) return;
            foreach (Action<ScriptableRenderContext, T> h in handlers.GetInvocationList())
            {
                try { h(context, arg); }
                catch (Exception e) { EngineLoop.Report(e); }
            }
        }
    }
}
