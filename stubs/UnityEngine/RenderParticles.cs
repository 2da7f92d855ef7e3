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
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    public partial struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public partial class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = Sorted(value, k => k.time); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = Sorted(value, k => k.time); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        static T[] Sorted<T>(T[] a, Func<T, float> time) { var c = a == null ? new T[0] : (T[])a.Clone(); Array.Sort(c, (x, y) => time(x).CompareTo(time(y))); return c; }

        /// <summary>The colour at time 0..1: keys blended linearly (or held, in Fixed mode).</summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white; float a = 1f;
            if (colors.Length > 0) c = Sample(colors, time, k => k.time, k => k.color, Color.Lerp);
            if (alphas.Length > 0) a = Sample(alphas, time, k => k.time, k => k.alpha, Mathf.Lerp);
            return new Color(c.r, c.g, c.b, a);
        }

        V Sample<K, V>(K[] keys, float t, Func<K, float> time, Func<K, V> val, Func<V, V, float, V> lerp)
        {
            if (t <= time(keys[0])) return val(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (t <= time(keys[i]))
                {
                    if (mode == GradientMode.Fixed) return val(keys[i]);
                    float span = time(keys[i]) - time(keys[i - 1]);
                    return lerp(val(keys[i - 1]), val(keys[i]), span > 0f ? (t - time(keys[i - 1])) / span : 1f);
                }
            return val(keys[keys.Length - 1]);
        }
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
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }
            public float constant { get => constantMax; set { constantMax = value; } }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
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
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Color Evaluate(float time) => Evaluate(time, 0.5f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: case ParticleSystemGradientMode.RandomColor: return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    default: return Color.Lerp(gradientMin != null ? gradientMin.Evaluate(time) : Color.white, gradientMax != null ? gradientMax.Evaluate(time) : Color.white, lerpFactor);
                }
            }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct EmitParams
        {
            internal Vector3? pos, vel, rot3D, size3D;
            internal float? life, size, rot, angVel;
            internal Color32? col;
            internal uint? seed;
            public Vector3 position { get => pos ?? Vector3.zero; set => pos = value; }
            public Vector3 velocity { get => vel ?? Vector3.zero; set => vel = value; }
            public float startLifetime { get => life ?? 0f; set => life = value; }
            public float startSize { get => size ?? 0f; set => size = value; }
            public Vector3 startSize3D { get => size3D ?? Vector3.zero; set => size3D = value; }
            public Vector3 rotation3D { get => rot3D ?? Vector3.zero; set => rot3D = value; }
            public float rotation { get => rot ?? 0f; set => rot = value; }
            public float angularVelocity { get => angVel ?? 0f; set => angVel = value; }
            public Color32 startColor { get => col ?? new Color32(255, 255, 255, 255); set => col = value; }
            public uint randomSeed { get => seed ?? 0u; set => seed = value; }
            public bool applyShapeToPosition { get; set; }
            public void ResetPosition() => pos = null;
            public void ResetVelocity() => vel = null;
            public void ResetStartLifetime() => life = null;
            public void ResetStartSize() => size = null;
            public void ResetStartColor() => col = null;
        }

        /// <summary>Every module's values, owned by one system (a copied component makes its own on first use).</summary>
        internal sealed class Data
        {
            public ParticleSystem owner;
            // main
            public float duration = 5f, simulationSpeed = 1f;
            public bool loop = true, playOnAwake = true, prewarm, startRotation3D, startSize3D;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startDelay = 0f, gravityModifier = 0f, startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemCullingMode cullingMode;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public Transform customSimulationSpace;
            // emission
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            // shape
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapeScale = Vector3.one, shapePosition, shapeRotation;
            public float shapeRadius = 1f, shapeAngle = 25f, shapeArc = 360f, shapeRandomDirection;
            // velocity over lifetime
            public bool velocityEnabled;
            public MinMaxCurve velX = 0f, velY = 0f, velZ = 0f, speedModifier = 1f;
            public ParticleSystemSimulationSpace velSpace;
            // size over lifetime
            public bool sizeEnabled;
            public MinMaxCurve sizeCurve = 1f;
            // colour over lifetime
            public bool colorEnabled;
            public MinMaxGradient colorOverLifetime = Color.white;
            // noise
            public bool noiseEnabled;
            public MinMaxCurve noiseStrength = 1f, noiseScrollSpeed = 0f;
            public float noiseFrequency = 0.5f; public int noiseOctaves = 1; public bool noiseDamping = true;
            public ParticleSystemNoiseQuality noiseQuality = ParticleSystemNoiseQuality.High;
            // collision
            public bool collisionEnabled, enableDynamicColliders = true, sendCollisionMessages;
            public ParticleSystemCollisionType collisionType;
            public ParticleSystemCollisionMode collisionMode;
            public ParticleSystemCollisionQuality collisionQuality;
            public LayerMask collidesWith = -1;
            public MinMaxCurve lifetimeLoss = 0f, bounce = 1f, dampen = 0f;
            public float radiusScale = 1f, minKillSpeed;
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
        public NoiseModule noise => new NoiseModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public partial struct MainModule
        {
            readonly ParticleSystem ps; internal MainModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public float duration { get => D.duration; set => D.duration = value; }
            public bool loop { get => D.loop; set => D.loop = value; }
            public bool prewarm { get => D.prewarm; set => D.prewarm = value; }
            public bool playOnAwake { get => D.playOnAwake; set => D.playOnAwake = value; }
            public MinMaxCurve startDelay { get => D.startDelay; set => D.startDelay = value; }
            public MinMaxCurve startLifetime { get => D.startLifetime; set => D.startLifetime = value; }
            public float startLifetimeMultiplier { get => D.startLifetime.constant; set { var c = D.startLifetime; c.constant = value; D.startLifetime = c; } }
            public MinMaxCurve startSpeed { get => D.startSpeed; set => D.startSpeed = value; }
            public float startSpeedMultiplier { get => D.startSpeed.constant; set { var c = D.startSpeed; c.constant = value; D.startSpeed = c; } }
            public MinMaxCurve startSize { get => D.startSize; set => D.startSize = value; }
            public float startSizeMultiplier { get => D.startSize.constant; set { var c = D.startSize; c.constant = value; D.startSize = c; } }
            public bool startSize3D { get => D.startSize3D; set => D.startSize3D = value; }
            public MinMaxCurve startRotation { get => D.startRotation; set => D.startRotation = value; }
            public bool startRotation3D { get => D.startRotation3D; set => D.startRotation3D = value; }
            public MinMaxGradient startColor { get => D.startColor; set => D.startColor = value; }
            public MinMaxCurve gravityModifier { get => D.gravityModifier; set => D.gravityModifier = value; }
            public float gravityModifierMultiplier { get => D.gravityModifier.constant; set { var c = D.gravityModifier; c.constant = value; D.gravityModifier = c; } }
            public ParticleSystemSimulationSpace simulationSpace { get => D.simulationSpace; set => D.simulationSpace = value; }
            public Transform customSimulationSpace { get => D.customSimulationSpace; set => D.customSimulationSpace = value; }
            public float simulationSpeed { get => D.simulationSpeed; set => D.simulationSpeed = value; }
            public ParticleSystemScalingMode scalingMode { get => D.scalingMode; set => D.scalingMode = value; }
            public int maxParticles { get => D.maxParticles; set => D.maxParticles = Math.Max(0, value); }
            public ParticleSystemCullingMode cullingMode { get => D.cullingMode; set => D.cullingMode = value; }
        }

        public partial struct EmissionModule
        {
            readonly ParticleSystem ps; internal EmissionModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public bool enabled { get => D.emissionEnabled; set => D.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => D.rateOverTime; set => D.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => D.rateOverTime.constant; set { var c = D.rateOverTime; c.constant = value; D.rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => D.rateOverDistance; set => D.rateOverDistance = value; }
        }

        public partial struct ShapeModule
        {
            readonly ParticleSystem ps; internal ShapeModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public bool enabled { get => D.shapeEnabled; set => D.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => D.shapeType; set => D.shapeType = value; }
            public Vector3 scale { get => D.shapeScale; set => D.shapeScale = value; }
            public Vector3 position { get => D.shapePosition; set => D.shapePosition = value; }
            public Vector3 rotation { get => D.shapeRotation; set => D.shapeRotation = value; }
            public float radius { get => D.shapeRadius; set => D.shapeRadius = value; }
            public float angle { get => D.shapeAngle; set => D.shapeAngle = value; }
            public float arc { get => D.shapeArc; set => D.shapeArc = value; }
            public float randomDirectionAmount { get => D.shapeRandomDirection; set => D.shapeRandomDirection = value; }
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
            public float xMultiplier { get => D.velX.constant; set { var c = D.velX; c.constant = value; D.velX = c; } }
            public float yMultiplier { get => D.velY.constant; set { var c = D.velY; c.constant = value; D.velY = c; } }
            public float zMultiplier { get => D.velZ.constant; set { var c = D.velZ; c.constant = value; D.velZ = c; } }
            public MinMaxCurve speedModifier { get => D.speedModifier; set => D.speedModifier = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps; internal SizeOverLifetimeModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public bool enabled { get => D.sizeEnabled; set => D.sizeEnabled = value; }
            public MinMaxCurve size { get => D.sizeCurve; set => D.sizeCurve = value; }
            public float sizeMultiplier { get => D.sizeCurve.curveMultiplier; set { var c = D.sizeCurve; c.curveMultiplier = value; D.sizeCurve = c; } }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps; internal ColorOverLifetimeModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public bool enabled { get => D.colorEnabled; set => D.colorEnabled = value; }
            public MinMaxGradient color { get => D.colorOverLifetime; set => D.colorOverLifetime = value; }
        }

        public partial struct NoiseModule
        {
            readonly ParticleSystem ps; internal NoiseModule(ParticleSystem p) { ps = p; }
            Data D => ps.D;
            public bool enabled { get => D.noiseEnabled; set => D.noiseEnabled = value; }
            public MinMaxCurve strength { get => D.noiseStrength; set => D.noiseStrength = value; }
            public float strengthMultiplier { get => D.noiseStrength.constant; set { var c = D.noiseStrength; c.constant = value; D.noiseStrength = c; } }
            public float frequency { get => D.noiseFrequency; set => D.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => D.noiseScrollSpeed; set => D.noiseScrollSpeed = value; }
            public int octaveCount { get => D.noiseOctaves; set => D.noiseOctaves = value; }
            public bool damping { get => D.noiseDamping; set => D.noiseDamping = value; }
            public ParticleSystemNoiseQuality quality { get => D.noiseQuality; set => D.noiseQuality = value; }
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
            public MinMaxCurve bounce { get => D.bounce; set => D.bounce = value; }
            public MinMaxCurve dampen { get => D.dampen; set => D.dampen = value; }
            public float radiusScale { get => D.radiusScale; set => D.radiusScale = value; }
            public float minKillSpeed { get => D.minKillSpeed; set => D.minKillSpeed = value; }
            public bool sendCollisionMessages { get => D.sendCollisionMessages; set => D.sendCollisionMessages = value; }
        }

        // ---- playback ----
        public bool isPlaying => D.playing && !D.paused;
        public bool isPaused => D.paused;
        public bool isStopped => !D.playing && !D.paused && D.remaining.Count == 0;
        public bool isEmitting => D.playing && !D.paused && D.emitting;
        public int particleCount => D.remaining.Count;
        public float time { get => D.time; set => D.time = value; }
        /// <summary>Host-side: how many particles were ever emitted.</summary>
        public int emittedTotal => D.emittedTotal;
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) { foreach (var p in Systems(withChildren)) if (p.D.remaining.Count > 0 || p.D.emitting && p.D.playing) return true; return false; }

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
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var p in Systems(withChildren)) if (p.D.playing || p.D.remaining.Count > 0) p.D.paused = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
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

        /// <summary>Adds count particles with the main module's lifetime (up to maxParticles).</summary>
        public void Emit(int count) => AddParticles(count, D.startLifetime.Evaluate(0f));
        /// <summary>Adds count particles with the given lifetime, or the main module's when none is set.</summary>
        public void Emit(EmitParams emitParams, int count) => AddParticles(count, emitParams.life ?? D.startLifetime.Evaluate(0f));

        void AddParticles(int count, float lifetime)
        {
            var d = D;
            for (int i = 0; i < count && d.remaining.Count < d.maxParticles; i++) { d.remaining.Add(lifetime); d.emittedTotal++; }
        }

        /// <summary>Advances the counting by t seconds: lifetimes run out, and a playing system emits at its rate.</summary>
        public void Simulate(float t) => Simulate(t, true, false);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, false);
        public void Simulate(float t, bool withChildren, bool restart)
        {
            foreach (var p in Systems(withChildren)) { if (restart) { p.D.remaining.Clear(); p.D.time = 0f; } p.Advance(t, true); }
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
        public ParticleSystemSortMode sortMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float normalDirection { get; set; } = 1f;
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
        public Vector3 pivot { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
    }

    public partial struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 velocity { get; set; }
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
        public static int GetSafeCollisionEventSize(this ParticleSystem ps) => 0;
    }
}
