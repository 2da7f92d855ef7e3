// Stand-in for Unity's Camera: real perspective/orthographic projection on a 1920×1080 screen (or its target texture); nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        float? aspectOverride;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        float TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        float TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect
        {
            get { Rect r = rect; return new Rect(r.x * TargetWidth, r.y * TargetHeight, r.width * TargetWidth, r.height * TargetHeight); }
            set => rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight);
        }
        public int pixelWidth => Mathf.RoundToInt(rect.width * TargetWidth);
        public int pixelHeight => Mathf.RoundToInt(rect.height * TargetHeight);
        public float aspect
        {
            get => aspectOverride ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => aspectOverride = value;
        }

        // Camera space: the transform's position and rotation without scale; +z looks forward (Unity's view matrix flips z).
        Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 FromCamera(Vector3 local) => transform.position + transform.rotation * local;
        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Viewport x and y (0..1 over the camera rect) and z the distance along the view direction.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 c = ToCamera(position);
            if (orthographic)
                return new Vector3(0.5f + c.x / (2f * orthographicSize * aspect), 0.5f + c.y / (2f * orthographicSize), c.z);
            float z = c.z, t = TanHalf;
            // A point exactly in the camera plane has no projection; Unity returns a huge value there too.
            float d = Mathf.Abs(z) < 1e-7f ? 1e-7f : z;
            return new Vector3(0.5f + c.x / (d * t * aspect) * 0.5f, 0.5f + c.y / (d * t) * 0.5f, z);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect p = pixelRect;
            return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        /// <summary>A ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            float x = position.x * 2f - 1f, y = position.y * 2f - 1f;
            if (orthographic)
            {
                Vector3 o = FromCamera(new Vector3(x * orthographicSize * aspect, y * orthographicSize, nearClipPlane));
                return new Ray(o, transform.rotation * Vector3.forward);
            }
            float t = TanHalf;
            Vector3 local = new Vector3(x * t * aspect, y * t, 1f);
            Vector3 origin = FromCamera(local * nearClipPlane);
            return new Ray(origin, (transform.rotation * local).normalized);
        }

        /// <summary>Enabled cameras on active objects, by depth then creation.</summary>
        internal static List<Camera> Rendering()
        {
            var list = new List<Camera>();
            foreach (Camera c in EngineLoop.All<Camera>())
                if (c != null && c.isActiveAndEnabled) list.Add(c);
            list.Sort((a, b) => a.depth.CompareTo(b.depth));
            return list;
        }

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in EngineLoop.All<Camera>())
                    if (c != null && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
    }
}
