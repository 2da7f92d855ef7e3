// Stand-in for Unity's particle systems (ParticleSystem and its modules, ParticleSystemRenderer, MinMaxCurve/MinMaxGradient, Gradient): modules hold their values and particles are only counted — emitted (by Emit or the emission rate while playing) and removed when their lifetime runs out; no motion or collisions are simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    public partial struct GradientColorKey
    {
        public float time;
        /// <summary>
        /// The colour argument is discarded and only the time is stored. Unity's GradientColorKey
        /// keeps the colour as well, so keys read back from a Gradient here carry no colour.
        /// </summary>
        public GradientColorKey(Color col, float time) { this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float time;
        /// <summary>
        /// The alpha argument is discarded and only the time is stored. Unity's GradientAlphaKey
        /// keeps the alpha as well.
        /// </summary>
        public GradientAlphaKey(float alpha, float time) { this.time = time; }
    }

    public partial class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = Sorted(value, k => k.time); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = Sorted(value, k => k.time); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        static T[] Sorted<T>(T[] a, Func<T, float> time) { var c = a == null ? new T[0] : (T[])a.Clone(); Array.Sort(c, (x, y) => time(x).CompareTo(time(y))); return c; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public float constant { get => constantMax; set { constantMax = value; } }
            public float Evaluate(float time) => Evaluate(time, 0.5f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax != null ? curveMax.Evaluate(time) : 0f) * curveMultiplier;
                    default: return Mathf.Lerp(curveMin != null ? curveMin.Evaluate(time) : 0f, curveMax != null ? curveMax.Evaluate(time) : 0f, lerpFactor) * curveMultiplier;
                }
            }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            /// <summary>
            /// The colour is not stored, so this value holds nothing. Unity keeps the colour and
            /// sets the gradient mode to Color.
            /// </summary>
            public MinMaxGradient(Color color) : this() { }
            /// <summary>
            /// The gradient is dropped as well. Unity keeps it and sets the mode to Gradient, so
            /// evaluating or reading it back here gives nothing.
            /// </summary>
            public MinMaxGradient(Gradient gradient) : this() { }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct EmitParams
        {
            internal Vector3? pos, vel, rot3D;
            internal float? life, size;
            internal Color32? col;
            public Vector3 position { get => pos ?? Vector3.zero; set => pos = value; }
            public Vector3 velocity { get => vel ?? Vector3.zero; set => vel = value; }
            public float startLifetime { get => life ?? 0f; set => life = value; }
            public float startSize { get => size ?? 0f; set => size = value; }
            public Vector3 rotation3D { get => rot3D ?? Vector3.zero; set => rot3D = value; }
            public Color32 startColor { get => col ?? new Color32(255, 255, 255, 255); set => col = value; }
        }

        /// <summary>Every module's values, owned by one system (a copied component makes its own on first use).</summary>
        internal sealed class Data
        {
            public ParticleSystem owner;
            // main
            public float duration = 5f, simulationSpeed = 1f;
            public bool loop = true, playOnAwake = true, startRotation3D;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemCullingMode cullingMode;
            // emission
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            // shape
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapeScale = Vector3.one;
            // velocity over lifetime
            public bool velocityEnabled;
            public MinMaxCurve velX = 0f, velY = 0f, velZ = 0f;
            public ParticleSystemSimulationSpace velSpace;
            // size over lifetime
            public bool sizeEnabled;
            public MinMaxCurve sizeCurve = 1f;
            // colour over lifetime
            public bool colorEnabled;
            public MinMaxGradient colorOverLifetime = Color.white;
            // collision
            public bool collisionEnabled, enableDynamicColliders = true, sendCollisionMessages;
            public ParticleSystemCollisionType collisionType;
            public ParticleSystemCollisionMode collisionMode;
            public ParticleSystemCollisionQuality collisionQuality;
            public LayerMask collidesWith = -1;
            public MinMaxCurve lifetimeLoss = 0f;
            public float radiusScale = 1f;
            // state
            public bool playing, paused, emitting;
            public float time, emitAccumulator;
            public List<float> remaining = new List<float>();
            public int emittedTotal;

            public Data Copy(ParticleSystem newOwner)
            {
                var d = (Data)MemberwiseClone();
                d.owner = newOwner;
                d.remaining = new List<float>(remaining);
                return d;
            }
        }

        Data data;
        internal Data D
        {
            get
            {
                if (data == null) data = new Data { owner = this };
                else if (data.owner != this) data = data.Copy(this);
                return data;
            }
        }

        // ---- modules: views onto this system's values, as in Unity ----
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public partial struct MainModule
        {
            readonly ParticleSystem ps; internal MainModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public bool loop { get => D.loop; set => D.loop = value; }
            public bool playOnAwake { get => D.playOnAwake; set => D.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => D.startLifetime; set => D.startLifetime = value; }
            public MinMaxCurve startSpeed { get => D.startSpeed; set => D.startSpeed = value; }
            public MinMaxCurve startSize { get => D.startSize; set => D.startSize = value; }
            public bool startRotation3D { get => D.startRotation3D; set => D.startRotation3D = value; }
            public MinMaxGradient startColor { get => D.startColor; set => D.startColor = value; }
            public MinMaxCurve gravityModifier { get => D.gravityModifier; set => D.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => D.simulationSpace; set => D.simulationSpace = value; }
            public int maxParticles { get => D.maxParticles; set => D.maxParticles = Math.Max(0, value); }
            public ParticleSystemCullingMode cullingMode { get => D.cullingMode; set => D.cullingMode = value; }
        }

        public partial struct EmissionModule
        {
            readonly ParticleSystem ps; internal EmissionModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public bool enabled { get => D.emissionEnabled; set => D.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => D.rateOverTime; set => D.rateOverTime = value; }
        }

        public partial struct ShapeModule
        {
            readonly ParticleSystem ps; internal ShapeModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public bool enabled { get => D.shapeEnabled; set => D.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => D.shapeType; set => D.shapeType = value; }
            public Vector3 scale { get => D.shapeScale; set => D.shapeScale = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps; internal VelocityOverLifetimeModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public bool enabled { get => D.velocityEnabled; set => D.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => D.velSpace; set => D.velSpace = value; }
            public MinMaxCurve x { get => D.velX; set => D.velX = value; }
            public MinMaxCurve y { get => D.velY; set => D.velY = value; }
            public MinMaxCurve z { get => D.velZ; set => D.velZ = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps; internal SizeOverLifetimeModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public bool enabled { get => D.sizeEnabled; set => D.sizeEnabled = value; }
            public MinMaxCurve size { get => D.sizeCurve; set => D.sizeCurve = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps; internal ColorOverLifetimeModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public bool enabled { get => D.colorEnabled; set => D.colorEnabled = value; }
            public MinMaxGradient color { get => D.colorOverLifetime; set => D.colorOverLifetime = value; }
        }

        public partial struct CollisionModule
        {
            readonly ParticleSystem ps; internal CollisionModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public bool enabled { get => D.collisionEnabled; set => D.collisionEnabled = value; }
            public ParticleSystemCollisionType type { get => D.collisionType; set => D.collisionType = value; }
            public ParticleSystemCollisionMode mode { get => D.collisionMode; set => D.collisionMode = value; }
            public ParticleSystemCollisionQuality quality { get => D.collisionQuality; set => D.collisionQuality = value; }
            public LayerMask collidesWith { get => D.collidesWith; set => D.collidesWith = value; }
            public bool enableDynamicColliders { get => D.enableDynamicColliders; set => D.enableDynamicColliders = value; }
            public MinMaxCurve lifetimeLoss { get => D.lifetimeLoss; set => D.lifetimeLoss = value; }
            public float radiusScale { get => D.radiusScale; set => D.radiusScale = value; }
            public bool sendCollisionMessages { get => D.sendCollisionMessages; set => D.sendCollisionMessages = value; }
        }

        // ---- playback ----
        public int particleCount => D.remaining.Count;

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) { yield return this; yield break; }
            foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) yield return p;
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var p in Systems(withChildren))
            {
                var d = p.D;
                if (!d.playing && !d.paused) { d.time = 0f; d.emitAccumulator = 0f; }
                d.playing = true; d.paused = false; d.emitting = true;
            }
        }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Systems(withChildren))
            {
                var d = p.D;
                d.playing = false; d.paused = false; d.emitting = false; d.time = 0f; d.emitAccumulator = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) d.remaining.Clear();
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Systems(withChildren)) p.D.remaining.Clear(); }

        /// <summary>Adds count particles with the given lifetime, or the main module's when none is set.</summary>
        public void Emit(EmitParams emitParams, int count) => AddParticles(count, emitParams.life ?? D.startLifetime.Evaluate(0f));

        /// <summary>
        /// Position, velocity, size, rotation and colour from EmitParams never reach this method.
        /// Only a lifetime per particle is recorded, while Unity applies those values to the
        /// emitted particles.
        /// </summary>
        void AddParticles(int count, float lifetime)
        {
            var d = D;
            for (int i = 0; i < count && d.remaining.Count < d.maxParticles; i++) { d.remaining.Add(lifetime); d.emittedTotal++; }
        }

        internal void Advance(float dt, bool force)
        {
            var d = D;
            if (d.paused && !force) return;
            dt *= d.simulationSpeed;
            if (dt <= 0f) return;
            int w = 0;
            for (int i = 0; i < d.remaining.Count; i++) { float r = d.remaining[i] - dt; if (r > 0f) d.remaining[w++] = r; }
            d.remaining.RemoveRange(w, d.remaining.Count - w);
            if (!d.playing || !d.emitting) return;
            float before = d.time;
            d.time += dt;
            if (!d.loop && d.time >= d.duration) { d.emitting = false; d.playing = d.remaining.Count > 0; d.time = d.duration; }
            if (d.emissionEnabled)
            {
                float active = Math.Min(d.time, d.loop ? float.MaxValue : d.duration) - before;
                d.emitAccumulator += Math.Max(0f, d.rateOverTime.Evaluate(d.duration > 0f ? (d.time % d.duration) / d.duration : 0f)) * Math.Max(0f, active);
                int n = (int)(d.emitAccumulator + 1e-4f);
                if (n > 0) { d.emitAccumulator -= n; AddParticles(n, d.startLifetime.Evaluate(0f)); }
            }
        }

        void OnEnable() { if (D.playOnAwake && !D.playing) Play(false); }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void HookParticles()
        {
            EngineLoop.AfterUpdate += dt =>
            {
                foreach (ParticleSystem p in EngineLoop.All<ParticleSystem>())
                    if (p != null && p.gameObject.activeInHierarchy) p.Advance(dt, false);
            };
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    public partial struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; set; }
        public Vector3 normal { get; set; }
        public Component colliderComponent { get; set; }
    }

    public static partial class ParticlePhysicsExtensions
    {
        /// <summary>Particles don't move, so there are never collision events.</summary>
        public static int GetCollisionEvents(this ParticleSystem ps, GameObject go, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents?.Clear();
            return 0;
        }
    }
}
