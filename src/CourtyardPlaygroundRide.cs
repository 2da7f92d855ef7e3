/*
 * Drives playground rides (swing, seesaw, slide) that carry a seated player, and spawns rain
 * splash particles where rain hits upward-facing surfaces near the camera. Each ride snapshots its
 * rest pose in OnEnable, then FixedUpdate reads W/S or gamepad input and calls Advance, which
 * integrates a damped pendulum (or slide progress) and rotates the moving part. LateUpdate and
 * ApplyNetworkMotion then pin the rider to the seat through FollowSeat. The splash component must
 * be given its environment through Initialize before collisions arrive; it turns rain collision
 * callbacks into capped, cached ring and droplet emissions on two child particle systems.
 */
using ZenteTro.Multiplayer;
using StarterAssets;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZenteTro
{
    /// <summary>
    /// The negative execution order makes this component's update phases run before default-order
    /// scripts in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-200), DisallowMultipleComponent]
    public sealed class CourtyardPlaygroundRide : MonoBehaviour
    {
        public enum Kind { Swing, Seesaw, Slide }

        public Kind kind;
        public Transform movingPart;
        public Transform seat;
        public Transform boardingPoint;
        public Transform slideEnd;
        public Transform cameraOrbitRoot;
        public Vector3 localAxis = Vector3.forward;
        public float maximumAngle = 48f;
        public float pendulumLength = 1.7f;
        /// <summary>
        /// Normalised leg pose from 0 to 1, eased by Advance for the swing only and reset to 0.5 on
        /// enable.
        /// </summary>
        public float LegExtension { get; private set; } = 0.5f;
        private Quaternion rest;
        private Vector3 slideStart;
        private Vector3 restSeatPosition;
        /// <summary>
        /// Falls back to the moving part's parent, or this transform when there is no moving part,
        /// if no orbit root is assigned.
        /// </summary>
        public Transform CameraCollisionRoot => cameraOrbitRoot != null
            ? cameraOrbitRoot
            : movingPart == null ? transform : movingPart.parent;
        /// <summary>
        /// Any kind other than Swing or Seesaw falls through to the slide label.
        /// </summary>
        public string ActionName => kind switch
        {
            Kind.Swing => "сесть на качели",
            Kind.Seesaw => "сесть на балансир",
            _ => "скатиться с горки",
        };
        public float Angle { get; private set; }
        public float AngularSpeed { get; private set; }
        public float SlideProgress { get; private set; }
        /// <summary>
        /// Blends to 1 as motion grows: Angle 6 and AngularSpeed 20 give 0.5 + 0.5 = 1, while a
        /// resting swing gives 0.
        /// </summary>
        public float SwingMotionWeight => kind == Kind.Swing
            ? Mathf.Clamp01(Mathf.Abs(Angle) / 12f + Mathf.Abs(AngularSpeed) / 40f) : 0f;
        public CourtyardBenchInteraction Rider { get; private set; }
        public Vector3 CameraAnchor { get; private set; }
        public bool HasStableCamera => Rider != null && kind != Kind.Slide;
        public float CameraOrbitDistance { get; private set; } = 6.5f;
        private float riderSeatHeight = 0.55f;
        private float effortDirection = 1f;

        private void OnEnable()
        {
            // The rest rotation is the base that every later rotation composes with, so Angle is
            // always measured from the pose held at enable time.
            if (movingPart != null) rest = movingPart.localRotation;
            if (seat != null)
            {
                slideStart = seat.localPosition;
                // slideStart is local so the slide's start follows the ride if it moves;
                // restSeatPosition is a world snapshot used for the seesaw and slide camera
                // anchor.
                restSeatPosition = seat.position;
            }
            Angle = AngularSpeed = SlideProgress = 0f;
            LegExtension = 0.5f;
            if (kind == Kind.Swing && movingPart != null && seat != null)
            {
                var outward = Vector3.Cross(movingPart.TransformDirection(localAxis),
                    seat.position - movingPart.position);
                // Picks the sign that makes positive effort push the seat toward its own right
                // side, whichever way the hinge axis is authored.
                effortDirection = Vector3.Dot(outward, seat.right) < 0f ? -1f : 1f;
                var collisionRoot = CameraCollisionRoot;
                var renderers = collisionRoot == null ? new Renderer[0]
                    : collisionRoot.GetComponentsInChildren<Renderer>();
                // The bounds start as a zero-size box at the pivot so the anchor is still defined
                // when there are no renderers.
                var structure = new Bounds(movingPart.position, Vector3.zero);
                foreach (var renderer in renderers) structure.Encapsulate(renderer.bounds);
                CameraAnchor = new Vector3(structure.center.x, movingPart.position.y,
                    structure.center.z);
                // Example: extents magnitude 2 with pendulumLength 1.7 gives 5.2, so the 6.5 floor
                // wins.
                CameraOrbitDistance = Mathf.Max(6.5f,
                    structure.extents.magnitude + pendulumLength + 1.5f);
            }
        }

        private void LateUpdate()
        {
            // Repinning after animation and physics keeps the rider on the seat even on frames
            // where Advance did not move them.
            if (Rider != null) FollowSeat(Rider);
        }

        /// <summary>
        /// Resets slide progress and positions the player immediately so boarding does not show one
        /// frame off the seat.
        /// </summary>
        public void Board(CourtyardBenchInteraction player)
        {
            Rider = player;
            SlideProgress = 0f;
            var poses = player.GetComponent<CourtyardSeatedPoses>();
            // The pose component's seat height decides how far below the seat point the player
            // root is placed in FollowSeat.
            riderSeatHeight = poses != null ? poses.clipSeatHeight : 0.55f;
            if (kind != Kind.Swing) poses?.SelectPose(BenchPose.HandsOnKnees);
            var motor = player.GetComponent<FirstPersonController>();
            var eyeHeight = 1.6f;
            if (motor != null && motor.CinemachineCameraTarget != null)
                eyeHeight = player.transform.InverseTransformPoint(
                    motor.CinemachineCameraTarget.transform.position).y * player.transform.lossyScale.y;
            // For non-swing rides the anchor sits above the rest seat by eye height minus seat
            // height, e.g. 1.6 - 0.55 = 1.05; swings keep the anchor computed in OnEnable.
            if (kind != Kind.Swing) CameraAnchor = restSeatPosition + Vector3.up * (eyeHeight - riderSeatHeight);
            FollowSeat(player);
        }

        public void Dismount(CourtyardBenchInteraction player)
        {
            // Only the current rider can clear the slot, so a stale call from another player is
            // ignored.
            if (Rider == player) Rider = null;
        }

        private void FixedUpdate()
        {
            var sync = CourtyardWorldSync.Instance;
            // In a networked session the ride simulates locally only when the sync object allows
            // it; otherwise this step is skipped.
            if (sync != null && sync.Networked && !sync.SimulateRide(this)) return;
            float input = 0f;
            // Input is read only while the cursor is locked; W and S give +1 and -1, and the
            // gamepad stick adds on top before the clamp.
            if (Rider != null && Cursor.lockState == CursorLockMode.Locked)
            {
                var keyboard = Keyboard.current;
                if (keyboard != null) input = (keyboard.wKey.isPressed ? 1f : 0f)
                    - (keyboard.sKey.isPressed ? 1f : 0f);
                if (Gamepad.current != null) input += Gamepad.current.leftStick.ReadValue().y;
                var binding = Rider.GetComponent<CourtyardPlayerBinding>();
                // An open menu zeroes the effort but Advance still runs, so the ride keeps
                // swinging and damping.
                if (binding != null && binding.MenuBlocksInput) input = 0f;
            }
            Advance(Time.fixedDeltaTime, Mathf.Clamp(input, -1f, 1f));
        }

        /// <summary>
        /// Applies externally supplied motion values and the matching pose without integrating, so
        /// it mirrors what Advance would have set.
        /// </summary>
        public void ApplyNetworkMotion(float angle, float speed, float slide, float legs)
        {
            Angle = angle; AngularSpeed = speed; SlideProgress = slide; LegExtension = legs;
            if (movingPart != null && kind != Kind.Slide)
                movingPart.localRotation = rest * Quaternion.AngleAxis(Angle, localAxis);
            if (kind == Kind.Slide && seat != null && slideEnd != null)
                seat.position = Vector3.Lerp(transform.TransformPoint(slideStart), slideEnd.position,
                    slide * slide);
            if (Rider != null) FollowSeat(Rider);
        }

        public void Advance(float seconds, float effort)
        {
            if (movingPart == null || seat == null) return;
            // The step is capped at 0.05 s so a long hitch cannot make the integration jump or
            // overshoot.
            var dt = Mathf.Clamp(seconds, 0f, 0.05f);
            if (kind == Kind.Slide)
            {
                // Without a rider the slide seat snaps back to its start and progress resets.
                if (Rider == null)
                {
                    SlideProgress = 0f;
                    seat.localPosition = slideStart;
                    return;
                }
                // A full run takes 1.8 s; squaring progress makes the seat start slowly and
                // accelerate, e.g. halfway in time is a quarter of the distance.
                SlideProgress = Mathf.Clamp01(SlideProgress + dt / 1.8f);
                var eased = SlideProgress * SlideProgress;
                seat.position = Vector3.Lerp(transform.TransformPoint(slideStart), slideEnd.position, eased);
                FollowSeat(Rider);
                // Reaching the end unseats the rider, which ends the run.
                if (SlideProgress >= 1f) Rider.LeaveSeat(false);
                return;
            }

            // Swing stiffness is g over length, e.g. 9.81 / 1.7 ≈ 5.77; lengths under 0.5 are
            // treated as 0.5, and the seesaw uses a fixed 5.
            float gravity = kind == Kind.Swing ? 9.81f / Mathf.Max(0.5f, pendulumLength) : 5f;
            // Acceleration is in degrees: at Angle 30 on a 1.7 swing, -5.77 × 0.5 × 57.3 ≈ -165
            // deg/s², plus effort × 95 (swing, signed by effortDirection) or × 150 (seesaw).
            AngularSpeed += (-gravity * Mathf.Sin(Angle * Mathf.Deg2Rad) * Mathf.Rad2Deg
                + effort * (kind == Kind.Swing ? 95f * effortDirection : 150f)) * dt;
            // An empty ride damps faster (0.75) so it settles on its own; a ridden swing keeps
            // most of its energy (0.12).
            float damping = Rider != null ? (kind == Kind.Swing ? 0.12f : 0.30f) : 0.75f;
            AngularSpeed *= Mathf.Exp(-damping * dt);
            Angle += AngularSpeed * dt;
            // The swing angle wraps into -180 to 180 so it can loop over the bar; the seesaw
            // instead stops at maximumAngle and rebounds at 15% of its speed in the opposite
            // direction.
            if (kind == Kind.Swing) Angle = Mathf.Repeat(Angle + 180f, 360f) - 180f;
            else if (Mathf.Abs(Angle) > maximumAngle)
            {
                Angle = Mathf.Clamp(Angle, -maximumAngle, maximumAngle);
                AngularSpeed *= -0.15f;
            }
            movingPart.localRotation = rest * Quaternion.AngleAxis(Angle, localAxis);
            if (kind == Kind.Swing)
            {
                var outward = Vector3.Cross(movingPart.TransformDirection(localAxis),
                    seat.position - movingPart.position);
                // Speed is signed the same way as effortDirection, so positive means the seat is
                // moving toward its right side.
                float outwardSpeed = AngularSpeed * Mathf.Sign(Vector3.Dot(outward, seat.right));
                // Maps -35..35 deg/s onto 0..1 with smooth ends, so legs extend when moving one
                // way and tuck when moving the other.
                float target = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-35f, 35f, outwardSpeed));
                // Frame-rate independent easing toward the target: at dt 0.02 the pose closes
                // about 13% of the gap per step.
                LegExtension = Mathf.Lerp(LegExtension, target, 1f - Mathf.Exp(-7f * dt));
            }
        }

        public void FollowSeat(CourtyardBenchInteraction player)
        {
            // The placement uses the player's current bench and seat index, not this ride's seat
            // transform, and does nothing if the player is not seated.
            if (player == null || player.CurrentBench == null) return;
            var seatPosition = player.CurrentBench.SeatPosition(player.SeatIndex);
            var up = player.CurrentBench.transform.up;
            // The player root sits riderSeatHeight below the seat point along the bench's up axis
            // and faces the bench's forward direction.
            player.transform.SetPositionAndRotation(seatPosition - up * riderSeatHeight,
                Quaternion.LookRotation(player.CurrentBench.Forward, up));
        }

        private void OnDisable()
        {
            // Disabling ejects the rider and restores the rest pose so a re-enable starts from the
            // same state.
            if (Rider != null) Rider.LeaveSeat(true);
            if (movingPart != null) movingPart.localRotation = rest;
            if (kind == Kind.Slide && seat != null) seat.localPosition = slideStart;
        }
    }

    [RequireComponent(typeof(ParticleSystem))]
    public sealed class CourtyardRainSplashes : MonoBehaviour
    {
        /// <summary>
        /// Caps splash emissions per rendered frame across all collision callbacks to bound
        /// particle cost in heavy rain.
        /// </summary>
        private const int MaxImpactsPerFrame = 24;

        private CourtyardEnvironment environment;
        private ParticleSystem rain;
        private ParticleSystem rings;
        private ParticleSystem droplets;
        private Material ringMaterial;
        private Material dropletMaterial;
        private readonly System.Collections.Generic.List<ParticleCollisionEvent> collisions =
            new System.Collections.Generic.List<ParticleCollisionEvent>(128);
        /// <summary>
        /// Caches the soft or hard result per collider instance ID so material names are scanned
        /// once per surface.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, bool> softSurfaces =
            new System.Collections.Generic.Dictionary<int, bool>();
        private int emissionFrame = -1;
        private int frameImpacts;
        public int ImpactCount { get; private set; }
        public int HardSurfaceImpactCount { get; private set; }
        public int SoftSurfaceImpactCount { get; private set; }
        public Vector3 LastImpactPosition { get; private set; }

        public int VisibleParticles => (rings == null ? 0 : rings.particleCount)
            + (droplets == null ? 0 : droplets.particleCount);

        /// <summary>
        /// Must run before collisions are handled; if either shader is missing the component
        /// disables itself and creates no systems.
        /// </summary>
        public void Initialize(CourtyardEnvironment source)
        {
            environment = source;
            rain = GetComponent<ParticleSystem>();
            var ringShader = Resources.Load<Shader>("Shaders/CourtyardRainSplash");
            var dropletShader = Resources.Load<Shader>("Shaders/CourtyardRain");
            if (ringShader == null || dropletShader == null)
            {
                Debug.LogError("Rain splash shaders are missing.", this);
                enabled = false;
                return;
            }
            ringMaterial = new Material(ringShader) { name = "Rain impact rings (runtime)" };
            dropletMaterial = new Material(dropletShader) { name = "Rain impact droplets (runtime)" };
            rings = CreateSystem("Surface rain ripples", ringMaterial, 700);
            var ringMain = rings.main;
            ringMain.startRotation3D = true;
            var ringSize = rings.sizeOverLifetime;
            ringSize.enabled = true;
            // Rings grow from 12% to full start size over their life, giving an expanding ripple.
            ringSize.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.12f, 1f, 1f));
            // World alignment lets each ring keep the rotation set from the surface normal instead
            // of facing the camera.
            rings.GetComponent<ParticleSystemRenderer>().alignment = ParticleSystemRenderSpace.World;
            droplets = CreateSystem("Rain impact spray", dropletMaterial, 1400);
            var dropletMain = droplets.main;
            dropletMain.gravityModifier = 1.1f;
        }

        private ParticleSystem CreateSystem(string name, Material material, int capacity)
        {
            var go = new GameObject(name);
            go.transform.SetParent(environment.transform, false);
            var system = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before configuration, and emission is disabled, so
            // particles appear only through explicit Emit calls.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = capacity;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.startSpeed = 0f;
            main.startLifetime = 0.4f;
            main.startSize = 0.1f;
            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;
            var fade = system.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // Colour stays white while alpha drops from 0.8 to 0.6 over the first 20% of life,
            // then fades to 0.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0.8f, 0f),
                    new GradientAlphaKey(0.6f, 0.2f),
                    new GradientAlphaKey(0f, 1f),
                });
            fade.color = gradient;
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            system.Play();
            return system;
        }

        private void OnParticleCollision(GameObject hitObject)
        {
            // Ignored until Initialize has created the ring system, and while rain is below 0.01.
            if (environment == null || environment.RainAmount < 0.01f || rings == null) return;
            // The impact counter resets on the first callback of each new frame, since many
            // collision callbacks can arrive per frame.
            if (emissionFrame != Time.frameCount)
            {
                emissionFrame = Time.frameCount;
                frameImpacts = 0;
            }
            if (frameImpacts >= MaxImpactsPerFrame) return;
            var count = ParticlePhysicsExtensions.GetCollisionEvents(rain, hitObject, collisions);
            var camera = environment.viewCamera;
            for (int i = 0; i < count && frameImpacts < MaxImpactsPerFrame; i++)
            {
                var collision = collisions[i];
                // Only surfaces whose normal points mostly up (y at least 0.55) splash, so walls
                // and undersides are skipped.
                if (collision.normal.y < 0.55f || collision.colliderComponent == null) continue;
                if (camera != null
                    && (collision.intersection - camera.transform.position).sqrMagnitude > 18f * 18f)
                    continue;
                EmitImpact(collision.intersection, collision.normal,
                    IsSoftSurface(collision.colliderComponent));
                frameImpacts++;
            }
        }

        private bool IsSoftSurface(Component surface)
        {
            int id = surface.GetInstanceID();
            if (softSurfaces.TryGetValue(id, out var soft)) return soft;
            var renderer = surface.GetComponent<Renderer>();
            if (renderer == null) renderer = surface.GetComponentInParent<Renderer>();
            if (renderer != null)
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    // Material names are lower-cased so the keyword match ignores case.
                    if (material == null) continue; var name = material.name.ToLowerInvariant();
                    if (name.Contains("grass") || name.Contains("soil")
                        || name.Contains("ground") || name.Contains("meadow")) soft = true;
                }
            }
            // The result is stored even when false, so surfaces without a renderer are not
            // searched again.
            return softSurfaces[id] = soft;
        }

        private void EmitImpact(Vector3 point, Vector3 normal, bool soft)
        {
            ImpactCount++;
            if (soft) SoftSurfaceImpactCount++;
            else HardSurfaceImpactCount++;
            LastImpactPosition = point;
            // Only hard surfaces get a ripple ring, lifted 0.014 along the normal to keep it from
            // sinking into the surface.
            if (!soft)
            {
                var ringEmit = new ParticleSystem.EmitParams
                {
                    position = point + normal * 0.014f,
                    velocity = Vector3.zero,
                    rotation3D = Quaternion.FromToRotation(Vector3.forward, normal).eulerAngles,
                    startLifetime = Random.Range(0.30f, 0.55f),
                    startSize = Random.Range(0.16f, 0.30f),
                    startColor = new Color(0.65f, 0.78f, 0.84f, 0.52f),
                };
                rings.Emit(ringEmit, 1);
            }
            // Hard surfaces throw three larger, faster droplets; soft ones throw a single small
            // one.
            int count = soft ? 1 : 3;
            for (int i = 0; i < count; i++)
            {
                var tangent = Random.insideUnitCircle * (soft ? 0.18f : 0.42f);
                var emit = new ParticleSystem.EmitParams
                {
                    position = point + normal * 0.02f,
                    velocity = normal * Random.Range(0.55f, soft ? 0.8f : 1.25f)
                        + new Vector3(tangent.x, 0f, tangent.y),
                    startLifetime = soft ? 0.14f : 0.21f,
                    startSize = Random.Range(0.016f, 0.035f),
                    startColor = new Color(0.59f, 0.70f, 0.77f, Mathf.Lerp(0.18f, 0.46f, environment.Daylight)),
                };
                // Lifetime is capped at the droplet's flight time back to the surface under 1.1×
                // gravity, minus a small margin: vy 1.0 gives 2 / 10.79 - 0.012 ≈ 0.173 s, with
                // 0.04 s as the floor.
                emit.startLifetime = Mathf.Min(emit.startLifetime,
                    Mathf.Max(0.04f, 2f * emit.velocity.y / (Physics.gravity.magnitude * 1.1f) - 0.012f));
                droplets.Emit(emit, 1);
            }
        }

        public void Clear()
        {
            if (rings != null) rings.Clear();
            if (droplets != null) droplets.Clear();
        }

        /// <summary>
        /// The child systems and runtime materials were created here, so they are destroyed with
        /// this component.
        /// </summary>
        private void OnDestroy()
        {
            if (rings != null) Destroy(rings.gameObject);
            if (droplets != null) Destroy(droplets.gameObject);
            if (ringMaterial != null) Destroy(ringMaterial);
            if (dropletMaterial != null) Destroy(dropletMaterial);
        }
    }
}
