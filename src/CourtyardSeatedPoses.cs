/*
 * Poses a seated humanoid player by sampling editable animation clips onto a hidden copy of its
 * skeleton and copying the result back each LateUpdate. While seated, it also shows a six-sector
 * selection wheel for choosing or randomising the bench pose. Update handles the seat state, input
 * and the wheel; TickPose advances PoseTime; ApplyPose reads PoseTime and ActivePose to pick a
 * clip, blend bones, bend legs on swings and fire seed-shell events. BeginSitting and EndSitting
 * are driven by changes in the bench interaction's IsSeated flag and reset the shared timing and
 * blending state. OnGUI draws the wheel only while IsOpen, using textures built on first use.
 */
using System.Collections.Generic;
using StarterAssets;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZenteTro
{
    /// <summary>
    /// Bench seating poses sampled from editable clips, with a B-toggled selection wheel.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-175)]
    public sealed class CourtyardSeatedPoses : MonoBehaviour
    {
        /// <summary>
        /// One clip per concrete bench pose. GetClip maps each pose to its field, and a null clip
        /// leaves the live Animator pose untouched for that pose.
        /// </summary>
        [Header("Editable bench animation clips")]
        public AnimationClip relaxedClip;

        public AnimationClip crossedLegsClip;
        public AnimationClip handsBehindHeadClip;
        public AnimationClip handsOnKneesClip;
        public AnimationClip sunflowerSeedsClip;

        [Header("Editable swing animation")]
        public AnimationClip swingClip;

        /// <summary>
        /// The hips are shifted so this clip height lines up with the real seat. For example, a
        /// seat at y 10.48, a player origin at y 10.0 and 0.55 here move the hips by -0.07.
        /// </summary>
        [Tooltip("Seat height above the player origin in the editing rig (metres).")]
        public float clipSeatHeight = 0.55f;

        /// <summary>
        /// Cached result of the Resources fallback in GetSwingClip, so the load only runs until it
        /// succeeds.
        /// </summary>
        AnimationClip defaultSwingClip;
        /// <summary>
        /// The clip last sampled. A change resets event timing and caches that clip's events.
        /// </summary>
        AnimationClip sampledClip;
        AnimationEvent[] clipEvents;
        /// <summary>
        /// Starts just below zero so an event placed at time 0 counts as crossed on the first
        /// sampled frame.
        /// </summary>
        float previousAnimationTime = -0.001f;
        /// <summary>
        /// Hidden copy of the character hierarchy, posed by SampleAnimation. sampledTransforms and
        /// targetTransforms are parallel arrays filled in the same depth-first order, so index i
        /// pairs a copy with its live bone.
        /// </summary>
        GameObject samplingRig;
        Transform[] sampledTransforms;
        Transform[] targetTransforms;
        CourtyardBenchInteraction seating;
        CourtyardPlayerBinding binding;
        StarterAssetsInputs inputs;
        Animator animator;
        /// <summary>
        /// Indexed by HumanBodyBones. Bones the avatar lacks stay null and are skipped when
        /// blending.
        /// </summary>
        Transform[] bones;
        /// <summary>
        /// Each bone's local rotation after the previous frame's blend, used as the Slerp start
        /// point.
        /// </summary>
        Quaternion[] previousRotations;

        /// <summary>
        /// Smoothed hips position from the previous frame. Only read on plain benches.
        /// </summary>
        Vector3 previousHips;
        /// <summary>
        /// False until the first pose is applied after sitting down, so that frame snaps with a
        /// blend of 1 instead of easing from a stale pose.
        /// </summary>
        bool hasPose;
        /// <summary>
        /// Lets Update notice the change in seating and call BeginSitting or EndSitting exactly
        /// once per change.
        /// </summary>
        bool wasSeated;

        /// <summary>
        /// PoseTime value at which Auto mode picks the next random pose.
        /// </summary>
        float nextChange;
        Texture2D wheel;
        GUIStyle titleStyle;
        GUIStyle labelStyle;
        GUIStyle smallStyle;
        ParticleSystem shells;
        Material shellMaterial;

        /// <summary>
        /// Returns the inspector clip if one is set. Otherwise it loads the bundled swing clip from
        /// Resources and caches it, which may yield null if the asset is absent.
        /// </summary>
        public AnimationClip GetSwingClip()
        {
            if (swingClip != null)
                return swingClip;
            if (defaultSwingClip == null)
                defaultSwingClip = Resources.Load<AnimationClip>("Animations/Swing_Seated");
            return defaultSwingClip;
        }

        /// <summary>
        /// True only while seated on a bench whose ride is a swing. The wheel is kept closed and
        /// pose selection is refused in this state.
        /// </summary>
        bool IsOnSwing =>
            seating != null
            && seating.IsSeated
            && seating.CurrentBench != null
            && seating.CurrentBench.ride != null
            && seating.CurrentBench.ride.kind == CourtyardPlaygroundRide.Kind.Swing;

        /// <summary>
        /// True while the current bench has a vehicle seat. That seat's own pose clip replaces
        /// every bench pose.
        /// </summary>
        bool IsInVehicle =>
            seating != null
            && seating.IsSeated
            && seating.CurrentBench != null
            && seating.CurrentBench.vehicleSeat != null;

        /// <summary>
        /// Auto and any other value map to null, and ApplyPose returns early when it gets no clip.
        /// </summary>
        public AnimationClip GetClip(BenchPose pose)
        {
            switch (pose)
            {
                case BenchPose.Relaxed: return relaxedClip;
                case BenchPose.CrossedLegs: return crossedLegsClip;
                case BenchPose.HandsBehindHead: return handsBehindHeadClip;
                case BenchPose.HandsOnKnees: return handsOnKneesClip;
                case BenchPose.SunflowerSeeds: return sunflowerSeedsClip;
                default: return null;
            }
        }

        /// <summary>
        /// Selection is what the player chose, including Auto. ActivePose is the concrete pose
        /// being played.
        /// </summary>
        public BenchPose Selection { get; private set; } = BenchPose.Auto;
        public BenchPose ActivePose { get; private set; } = BenchPose.Relaxed;
        public bool IsOpen { get; private set; }
        public float PoseTime { get; private set; }
        public int ShellBursts { get; private set; }

        /// <summary>
        /// Frame of the last wheel open, close or selection, exposed for callers to compare with
        /// Time.frameCount.
        /// </summary>
        public int LastInputFrame { get; private set; } = -1;

        /// <summary>
        /// On a swing this reports a fixed label; otherwise it indexes Names by the active pose's
        /// enum value.
        /// </summary>
        public string PoseName => IsOnSwing ? "Посадка на качелях" : Names[(int)ActivePose];

        /// <summary>
        /// Setup only happens for a humanoid Animator. Otherwise bones stays null and LateUpdate
        /// never applies a pose.
        /// </summary>
        void Awake()
        {
            seating = GetComponent<CourtyardBenchInteraction>();
            binding = GetComponent<CourtyardPlayerBinding>();
            inputs = GetComponent<StarterAssetsInputs>();
            animator = GetComponentInChildren<Animator>();
            if (animator != null && animator.isHuman)
            {
                bones = new Transform[(int)HumanBodyBones.LastBone];
                previousRotations = new Quaternion[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                    bones[i] = animator.GetBoneTransform((HumanBodyBones)i);
                // The rig lives under the player but is hidden and not saved. It mirrors the
                // Animator's child hierarchy so clip paths resolve the same way on both.
                samplingRig = new GameObject("Bench clip sampling rig")
                {
                    hideFlags = HideFlags.HideAndDontSave,
                };
                samplingRig.transform.SetParent(transform, false);
                var targets = new List<Transform>();
                var samples = new List<Transform>();
                CopySkeleton(animator.transform, samplingRig.transform, targets, samples);
                var source = samplingRig.AddComponent<Animator>();
                source.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                source.applyRootMotion = false;
                targetTransforms = targets.ToArray();
                sampledTransforms = samples.ToArray();
            }
        }

        /// <summary>
        /// Recursive depth-first copy that records each source child and its copy at the same list
        /// index. The copies start from the source's current local transform.
        /// </summary>
        static void CopySkeleton(Transform source, Transform destination,
            List<Transform> targets, List<Transform> samples)
        {
            foreach (Transform child in source)
            {
                // With the Animator on the player's root the rig is one of its children; it is
                // not copied into itself.
                if (child == destination)
                    continue;
                var copy = new GameObject(child.name).transform;
                copy.SetParent(destination, false);
                copy.localPosition = child.localPosition;
                copy.localRotation = child.localRotation;
                copy.localScale = child.localScale;
                targets.Add(child);
                samples.Add(copy);
                CopySkeleton(child, copy, targets, samples);
            }
        }

        /// <summary>
        /// Resets selection, timing and blending for a new sit. Vehicle seats force HandsOnKnees as
        /// both selection and active pose. The first Auto change comes after 5 to 9 seconds; later
        /// ones use the longer range in PickRandomPose.
        /// </summary>
        public void BeginSitting()
        {
            if (seating == null)
                seating = GetComponent<CourtyardBenchInteraction>();
            Selection = BenchPose.Auto;
            ActivePose = BenchPose.Relaxed;
            if (IsInVehicle)
            {
                Selection = BenchPose.HandsOnKnees;
                ActivePose = BenchPose.HandsOnKnees;
            }
            PoseTime = 0f;
            previousAnimationTime = -0.001f;
            nextChange = Random.Range(5f, 9f);
            hasPose = false;
            wasSeated = true;
        }

        /// <summary>
        /// Closes the wheel, which also restores input capture through SetOpen, and clears any
        /// shell particles still in flight.
        /// </summary>
        public void EndSitting()
        {
            SetOpen(false);
            wasSeated = false;
            hasPose = false;
            PoseTime = 0f;
            if (shells != null)
                shells.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Rejected on swings and in vehicles, when not seated, or when the value falls outside the
        /// range of Names. Auto immediately switches to a new random pose. A concrete pose restarts
        /// its clip from time 0. Every accepted choice closes the wheel.
        /// </summary>
        public bool SelectPose(BenchPose pose)
        {
            if (IsInVehicle || IsOnSwing || seating == null || !seating.IsSeated
                || pose < BenchPose.Auto || (int)pose >= Names.Length)
                return false;

            Selection = pose;
            if (pose == BenchPose.Auto)
                PickRandomPose();
            else
            {
                ActivePose = pose;
                PoseTime = 0f;
                previousAnimationTime = -0.001f;
            }
            LastInputFrame = Time.frameCount;
            SetOpen(false);
            return true;
        }

        /// <summary>
        /// Adding 1 to 4 to a zero-based index, modulo 5, never lands on the same index. For
        /// example, active value 3 with a roll of 2 gives (2 + 2) % 5 + 1 = 5.
        /// </summary>
        void PickRandomPose()
        {
            // Always moves to a different one of the five concrete poses.
            ActivePose = (BenchPose)(((int)ActivePose - 1 + Random.Range(1, 5)) % 5 + 1);
            PoseTime = 0f;
            previousAnimationTime = -0.001f;
            nextChange = Random.Range(9f, 17f);
        }

        /// <summary>
        /// Negative deltas are ignored, so PoseTime only grows. Random changes happen only in Auto
        /// mode on a plain bench.
        /// </summary>
        public void TickPose(float deltaTime)
        {
            if (seating == null || !seating.IsSeated)
                return;
            PoseTime += Mathf.Max(0f, deltaTime);
            if (!IsInVehicle && !IsOnSwing && Selection == BenchPose.Auto && PoseTime >= nextChange)
                PickRandomPose();
        }

        /// <summary>
        /// Index 0 is the Auto entry and indices 1 to 5 are the concrete poses. Its length bounds
        /// SelectPose, the digit keys and the wheel labels.
        /// </summary>
        static readonly string[] Names =
            { "Авто", "Откинуться", "Нога на ногу", "Руки за головой", "Руки на коленях", "Семечки" };

        /// <summary>
        /// Opening is refused in the same states as selection, and also while the binding reports a
        /// blocking menu. Closing always goes through. The binding's capture is released while the
        /// wheel is open and restored when it closes.
        /// </summary>
        public void SetOpen(bool open)
        {
            if (open)
            {
                if (IsInVehicle || IsOnSwing || seating == null || !seating.IsSeated
                    || (binding != null && binding.MenuBlocksInput))
                    return;
            }
            if (IsOpen == open)
                return;
            IsOpen = open;
            LastInputFrame = Time.frameCount;
            hovered = -1;
            if (binding != null) binding.Capture(!open);
        }

        /// <summary>
        /// One highlight texture per wheel sector, built by CreateWheel and indexed like Names.
        /// </summary>
        readonly Texture2D[] sectors = new Texture2D[6];
        int hovered = -1;

        /// <summary>
        /// The order matters. First the seat state changes, then the pause and cheat menus force
        /// the wheel shut, then swings skip all wheel input. After that the toggle is read, and
        /// only an open wheel consumes movement, digit, pointer and stick input. Every path that
        /// does not open the wheel still advances PoseTime.
        /// </summary>
        void Update()
        {
            if (seating == null || !seating.IsSeated)
            {
                if (wasSeated)
                    EndSitting();
                return;
            }
            if (!wasSeated)
                BeginSitting();

            // Both menu components are looked up every frame; either one being open closes the
            // wheel and pauses pose time for that frame.
            var pause = GetComponent<CourtyardPauseMenu>();
            var cheats = GetComponent<CourtyardCheatMenu>();
            if ((pause != null && pause.IsOpen) || (cheats != null && cheats.IsOpen))
            {
                SetOpen(false);
                return;
            }

            if (IsOnSwing)
            {
                SetOpen(false);
                TickPose(Time.deltaTime);
                return;
            }

            var keyboard = Keyboard.current;
            var gamepad = Gamepad.current;
            bool togglePressed = keyboard != null && keyboard.bKey.wasPressedThisFrame
                || gamepad != null && gamepad.dpad.up.wasPressedThisFrame;

            // With the wheel closed, the toggle does nothing while the binding reports it is not
            // captured.
            if (togglePressed)
            {
                if (!IsOpen && binding != null && !binding.IsCaptured)
                {
                    TickPose(Time.deltaTime);
                    return;
                }
                SetOpen(!IsOpen);
            }

            if (!IsOpen)
            {
                TickPose(Time.deltaTime);
                return;
            }

            // The wheel owns movement, look and jump.
            if (inputs != null)
            {
                inputs.MoveInput(Vector2.zero);
                inputs.LookInput(Vector2.zero);
                inputs.JumpInput(false);
            }

            if ((keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                || (gamepad != null && gamepad.buttonEast.wasPressedThisFrame))
            {
                SetOpen(false);
                return;
            }

            // Digit1 to Digit6 select entries 0 to 5, relying on the Input System's digit keys
            // being consecutive.
            for (int i = 0; i < Names.Length; i++)
                if (keyboard != null && keyboard[(Key)((int)Key.Digit1 + i)].wasPressedThisFrame)
                { SelectPose((BenchPose)i); return; }

            var center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            float outer = WheelSize * 0.5f;
            if (Mouse.current != null)
            {
                // The Input System measures the pointer from the bottom-left corner. Flipping y
                // gives the top-down GUI space that SectorAt and OnGUI use.
                Vector2 cursor = Mouse.current.position.ReadValue();
                cursor.y = Screen.height - cursor.y;
                Vector2 offset = cursor - center;
                // Only the ring between 34% of the outer radius and the edge hovers a sector,
                // matching the drawn ring, so the centre label and the outside select nothing.
                hovered = offset.magnitude > outer * 0.34f && offset.magnitude < outer
                    ? SectorAt(offset) : -1;
            }
            // A stick tilted past about 0.45 overrides the mouse hover. Its y is negated because
            // stick up is positive while GUI y points down.
            if (gamepad != null && gamepad.rightStick.ReadValue().sqrMagnitude > 0.2f)
            {
                Vector2 stick = gamepad.rightStick.ReadValue();
                hovered = SectorAt(new Vector2(stick.x, -stick.y));
            }
            bool left = Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
            bool a = gamepad != null && gamepad.buttonSouth.wasPressedThisFrame;
            if ((left || a) && hovered >= 0)
                SelectPose((BenchPose)hovered);
        }

        /// <summary>
        /// Atan2(x, -y) measures the angle from straight up, increasing clockwise in y-down space,
        /// and the 30° offset centres sector 0 on the top. For example, offset (100, 0) gives 90 +
        /// 30 = 120, and 120 / 60 = sector 2.
        /// </summary>
        static int SectorAt(Vector2 offset)
        {
            // Sector 0 is centred at the top; six 60° sectors run clockwise.
            return Mathf.FloorToInt(
                Mathf.Repeat(Mathf.Atan2(offset.x, -offset.y) * Mathf.Rad2Deg + 30f, 360f) / 60f);
        }

        /// <summary>
        /// The wheel is at most 500 pixels wide, and shrinks to fit 70% of the screen height or 85%
        /// of its width.
        /// </summary>
        float WheelSize => Mathf.Min(500f, Screen.height * 0.7f, Screen.width * 0.85f);

        Transform Bone(HumanBodyBones id) => bones != null ? bones[(int)id] : null;

        /// <summary>
        /// Runs after Update, so it overwrites the bones posed earlier in the frame with the
        /// sampled clip.
        /// </summary>
        void LateUpdate()
        {
            if (seating == null || !seating.IsSeated || seating.CurrentBench == null || bones == null)
                return;
            ApplyPose();
        }

        /// <summary>
        /// Clip priority is vehicle seat, then swing, then the active bench pose. Vehicle clips are
        /// held at time 0; the others loop on PoseTime.
        /// </summary>
        void ApplyPose()
        {
            var vehicleSeat = IsInVehicle ? seating.CurrentBench.vehicleSeat : null;
            var clip = vehicleSeat != null
                ? vehicleSeat.poseClip
                : IsOnSwing ? GetSwingClip() : GetClip(ActivePose);
            if (clip == null || clip.length <= 0f)
                return;
            if (sampledClip != clip)
            {
                sampledClip = clip;
                clipEvents = clip.events;
                previousAnimationTime = -0.001f;
            }
            // PoseTime going backwards means the pose restarted, so event crossing starts over
            // from just before zero.
            if (PoseTime < previousAnimationTime)
                previousAnimationTime = -0.001f;

            // Start the sampling rig from the live skeleton so unanimated bones keep their pose.
            for (int i = 0; i < sampledTransforms.Length; i++)
            {
                sampledTransforms[i].localPosition = targetTransforms[i].localPosition;
                sampledTransforms[i].localRotation = targetTransforms[i].localRotation;
                sampledTransforms[i].localScale = targetTransforms[i].localScale;
            }
            // SampleAnimation only writes the curves the clip contains, so the copy taken just
            // before keeps every other bone where the Animator left it.
            clip.SampleAnimation(samplingRig, vehicleSeat != null ? 0f : Mathf.Repeat(PoseTime, clip.length));
            for (int i = 0; i < targetTransforms.Length; i++)
            {
                targetTransforms[i].localPosition = sampledTransforms[i].localPosition;
                targetTransforms[i].localRotation = sampledTransforms[i].localRotation;
                targetTransforms[i].localScale = sampledTransforms[i].localScale;
            }

            // The hips are moved in world space. A vehicle seat moves them by the offset between
            // its PoseOrigin and the Animator root; a plain bench corrects them for the seat
            // height. Swings and other rides leave them as sampled.
            Transform hips = Bone(HumanBodyBones.Hips);
            if (vehicleSeat != null)
                hips.position += vehicleSeat.PoseOrigin - animator.transform.position;
            else if (seating.CurrentBench.ride == null)
                hips.position += Vector3.up * (seating.CurrentBench.SeatPosition(seating.SeatIndex).y
                    - transform.position.y - clipSeatHeight);

            // Exponential smoothing that does not depend on frame rate. At 60 fps the blend is 1 -
            // e^-0.15, about 0.14 of the way to the new pose each frame.
            float blend = hasPose ? 1f - Mathf.Exp(-9f * Time.deltaTime) : 1f;
            // Hips are only smoothed on plain benches. On rides and vehicle seats, the hips follow
            // the moving seat directly, and a lag would detach them.
            if (seating.CurrentBench.ride == null && vehicleSeat == null && hasPose)
                hips.position = Vector3.Lerp(previousHips, hips.position, blend);
            previousHips = hips.position;

            // The swing legs are bent after the hips move and before rotation smoothing, so the
            // leg change is eased like the rest of the pose.
            ApplySwingLegs();

            // Each bone's local rotation is eased from last frame's result toward the freshly
            // sampled one, and that result is stored for the next frame.
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null)
                    continue;
                if (hasPose)
                    bones[i].localRotation = Quaternion.Slerp(previousRotations[i], bones[i].localRotation, blend);
                previousRotations[i] = bones[i].localRotation;
            }
            hasPose = true;

            // An event fires when the number of whole loops past its time goes up between the
            // previous and current PoseTime. For example, with a 4 s clip and an event at 1 s,
            // moving from 4.9 to 5.1 takes the count from 0 to 1 and emits one shell. Nothing is
            // emitted while the wheel is open.
            if (!IsOpen && clipEvents != null)
            {
                foreach (var clipEvent in clipEvents)
                {
                    if (clipEvent.functionName != "EmitSeedShell")
                        continue;
                    int previousLoop = Mathf.FloorToInt((previousAnimationTime - clipEvent.time) / clip.length);
                    if (Mathf.FloorToInt((PoseTime - clipEvent.time) / clip.length) > previousLoop)
                    {
                        Transform head = Bone(HumanBodyBones.Head);
                        // The shell spawns slightly in front of and below the head bone, using the
                        // player's forward direction.
                        EmitShell(head.position + transform.forward * 0.105f - Vector3.up * 0.06f);
                    }
                }
            }
            previousAnimationTime = PoseTime;
        }

        /// <summary>
        /// Only applies to swing rides whose motion weight is above zero, and bends each leg
        /// separately.
        /// </summary>
        void ApplySwingLegs()
        {
            var ride = seating.CurrentBench.ride;
            if (ride == null || ride.kind != CourtyardPlaygroundRide.Kind.Swing || ride.SwingMotionWeight <= 0f)
                return;
            PoseSwingLeg(HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, ride);
            PoseSwingLeg(HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, ride);
        }

        /// <summary>
        /// The foot target is a blend between a tucked and an extended offset from the hip, chosen
        /// by the ride's LegExtension and scaled by the leg's current length. It is then blended
        /// from the sampled foot position by SwingMotionWeight.
        /// </summary>
        void PoseSwingLeg(HumanBodyBones thighId, HumanBodyBones shinId, HumanBodyBones footId,
            CourtyardPlaygroundRide ride)
        {
            Transform thigh = Bone(thighId);
            Transform shin = Bone(shinId);
            Transform foot = Bone(footId);
            if (thigh == null || shin == null || foot == null)
                return;

            float upperLength = Vector3.Distance(thigh.position, shin.position);
            float lowerLength = Vector3.Distance(shin.position, foot.position);
            float reach = upperLength + lowerLength;
            if (reach < 0.01f)
                return;

            Vector3 forward = seating.CurrentBench.Forward;
            Vector3 up = seating.CurrentBench.transform.up;
            Vector3 tucked = forward * 0.04f - up * 0.6f;
            Vector3 extended = forward * 0.86f - up * 0.29f;
            Vector3 footTarget = thigh.position + Vector3.Lerp(tucked, extended, ride.LegExtension) * reach;
            footTarget = Vector3.Lerp(foot.position, footTarget, ride.SwingMotionWeight);

            // Two-bone solve: place the knee so both segments keep their length.
            Vector3 toFoot = footTarget - thigh.position;
            // The distance is clamped so a triangle with the two segment lengths always exists,
            // and is kept just short of full reach so the knee never locks straight.
            float distance = Mathf.Clamp(toFoot.magnitude, Mathf.Abs(upperLength - lowerLength) + 0.001f, reach * 0.98f);
            Vector3 direction = toFoot.normalized;
            // The knee bends toward the seat's forward direction. If forward lies almost along the
            // hip-to-foot line, the seat's up axis is used instead.
            Vector3 bendAxis = Vector3.ProjectOnPlane(forward, direction).normalized;
            if (bendAxis.sqrMagnitude < 0.01f)
                bendAxis = Vector3.ProjectOnPlane(up, direction).normalized;
            // This comes from the law of cosines, giving the knee's distance along the hip-to-foot
            // line and its offset to the side. For example, segments of 0.45 and 0.45 with a
            // distance of 0.6 give along = 0.3 and an offset of about 0.335.
            float along = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
            float kneeOffset = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
            Vector3 knee = thigh.position + direction * along + bendAxis * kneeOffset;

            // Turning the thigh and shin also turns the foot, so its world rotation is saved and
            // restored afterwards. The shin is aimed after the thigh, using the shin and foot
            // positions after the thigh has moved.
            Quaternion footRotation = foot.rotation;
            thigh.rotation = Quaternion.FromToRotation(shin.position - thigh.position, knee - thigh.position) * thigh.rotation;
            shin.rotation = Quaternion.FromToRotation(foot.position - shin.position, footTarget - shin.position) * shin.rotation;
            foot.rotation = footRotation;
        }

        /// <summary>
        /// Routes a shell at the given position through the same emission path as local clip
        /// events.
        /// </summary>
        public void EmitNetworkShell(Vector3 mouth)
        {
            EmitShell(mouth);
        }

        /// <summary>
        /// The particle system is created on first use with emission turned off; every burst is
        /// placed by Emit, two particles at a time. Each burst also increments ShellBursts and is
        /// passed to the network actions component if one is attached.
        /// </summary>
        void EmitShell(Vector3 mouth)
        {
            if (shells == null)
            {
                var shellObject = new GameObject("Sunflower seed shells");
                shellObject.transform.SetParent(transform, false);
                shells = shellObject.AddComponent<ParticleSystem>();
                shells.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = shells.main;
                main.playOnAwake = false;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 20;
                main.gravityModifier = 1f;
                main.startLifetime = 0.45f;
                var emission = shells.emission;
                emission.enabled = false;
                var shape = shells.shape;
                shape.enabled = false;
                shellMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                shellMaterial.SetColor("_BaseColor", new Color(0.23f, 0.18f, 0.12f));
                shells.GetComponent<ParticleSystemRenderer>().sharedMaterial = shellMaterial;
            }
            shells.Play();
            shells.Emit(new ParticleSystem.EmitParams
            {
                position = mouth,
                velocity = transform.forward * 0.35f + Vector3.down * 1.2f,
                startSize = 0.013f,
                startLifetime = 0.3f,
                startColor = new Color(0.23f, 0.18f, 0.12f),
            }, 2);
            ShellBursts++;
            GetComponent<ZenteTro.Multiplayer.CourtyardNetworkActions>()?.SendSeed(mouth);
        }

        /// <summary>
        /// Builds the 384-pixel base ring and six single-sector highlight textures. Pixels outside
        /// 34% to 98% of the radius, and within 1° of a sector edge, are left transparent. Rows
        /// count upward here, so the flipped y keeps sector 0 at the top when drawn.
        /// </summary>
        void CreateWheel()
        {
            wheel = new Texture2D(384, 384, TextureFormat.RGBA32, false);
            var pixels = new Color[384 * 384];
            var accents = new Color[6][];
            for (int s = 0; s < 6; s++) accents[s] = new Color[384 * 384];
            for (int y = 0; y < 384; y++)
                for (int x = 0; x < 384; x++)
                {
                    Vector2 p = new Vector2(x - 192f, 192f - y);
                    float radius = p.magnitude / 192f;
                    if (radius > 0.98f || radius < 0.34f) continue;
                    float angle = Mathf.Repeat(Mathf.Atan2(p.x, -p.y) * Mathf.Rad2Deg + 30f, 60f);
                    if (angle < 1f || angle > 59f) continue;
                    pixels[y * 384 + x] = new Color(0.06f, 0.085f, 0.12f, 0.94f);
                    accents[SectorAt(p)][y * 384 + x] = new Color(0.20f, 0.65f, 0.59f, 0.98f);
                }
            wheel.SetPixels(pixels);
            wheel.Apply();
            for (int s = 0; s < 6; s++)
            {
                sectors[s] = new Texture2D(384, 384, TextureFormat.RGBA32, false);
                sectors[s].SetPixels(accents[s]);
                sectors[s].Apply();
            }
        }

        /// <summary>
        /// Everything is drawn in immediate-mode GUI each frame while open, with the textures and
        /// styles created on the first open. The hovered sector is highlighted, or the current
        /// selection when nothing is hovered.
        /// </summary>
        void OnGUI()
        {
            if (!IsOpen) return;
            if (wheel == null) CreateWheel();
            if (titleStyle == null)
            {
                titleStyle = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontSize = 24, fontStyle = FontStyle.Bold };
                labelStyle = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontSize = 16, wordWrap = true };
                smallStyle = new GUIStyle(labelStyle) { fontSize = 13 };
            }
            // A translucent black overlay dims the whole screen behind the wheel, and the previous
            // GUI colour is restored at the end.
            var oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            float size = WheelSize;
            var center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            var rect = new Rect(center.x - size * 0.5f, center.y - size * 0.5f, size, size);
            GUI.DrawTexture(rect, wheel);
            int shown = hovered >= 0 ? hovered : (int)Selection;
            GUI.DrawTexture(rect, sectors[shown]);
            GUI.Label(new Rect(center.x - 230f, rect.y - 48f, 460f, 38f), "НА СКАМЕЙКЕ", titleStyle);
            for (int i = 0; i < Names.Length; i++)
            {
                // Labels sit at 33.5% of the wheel size from the centre, about the middle of the
                // ring. Using sin and negative cos puts entry 0 at the top and runs clockwise,
                // matching SectorAt.
                float angle = i * 60f * Mathf.Deg2Rad;
                Vector2 position = center + new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle)) * (size * 0.335f);
                GUI.Label(new Rect(position.x - size * 0.14f, position.y - 29f, size * 0.28f, 58f),
                    (i + 1) + "\n" + Names[i], labelStyle);
            }
            GUI.Label(new Rect(center.x - size * 0.16f, center.y - 40f, size * 0.32f, 80f),
                Selection == BenchPose.Auto ? "АВТО\n" + PoseName : "ВЫБРАНО\n" + PoseName, smallStyle);
            GUI.Label(new Rect(center.x - 290f, rect.yMax + 12f, 580f, 48f),
                Gamepad.current == null
                ? "Мышь + клик или 1–6 — выбрать · B / Esc — закрыть\nАвто — случайная смена поз каждые 9–17 секунд"
                : "Правый стик + A — выбрать · B — закрыть\nАвто — случайная смена поз каждые 9–17 секунд",
                smallStyle);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Disabling the component ends sitting, which closes the wheel and restores input capture.
        /// </summary>
        void OnDisable() => EndSitting();

        /// <summary>
        /// Frees the runtime textures, the shell material and the hidden sampling rig created by
        /// this component.
        /// </summary>
        void OnDestroy()
        {
            if (wheel != null) Destroy(wheel);
            foreach (var sector in sectors)
                if (sector != null) Destroy(sector);
            if (shellMaterial != null) Destroy(shellMaterial);
            if (samplingRig != null) Destroy(samplingRig);
        }
    }
}
