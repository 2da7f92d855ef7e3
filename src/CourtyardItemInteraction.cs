/*
 * Lets the local player find, pick up, carry, inspect, drop and throw pickup props, and shoves
 * props the player walks into. Update reads keyboard, mouse and gamepad input each frame. When
 * empty-handed it routes that input to candidate search and pickup; when holding, it routes it to
 * drop, inspection and the throw state machine in ProcessThrowInput. LateUpdate then places the
 * held item at a collision-checked pose, positions the inspection copy and refreshes the hover
 * outline, while render-pipeline callbacks show the throw preview and outline only for viewCamera.
 * When a networked world sync is active, pickups and pushes go through CourtyardNetworkActions,
 * and AcceptNetworkPickup and ClearNetworkHeldItem let that side set or clear the held item. OnGUI
 * draws the reticle, the item panel and the input hints.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using StarterAssets;
using ZenteTro.Multiplayer;

namespace ZenteTro
{
    /// <summary>
    /// Order -100 runs this Update before scripts at the default order of 0, so input values it
    /// overwrites during inspection are already changed when those scripts run in the same frame.
    /// </summary>
    [DisallowMultipleComponent, DefaultExecutionOrder(-100)]
    public sealed class CourtyardItemInteraction : MonoBehaviour
    {
        /// <summary>
        /// Used for aiming, screen tests and as the parent of the inspection copy; Awake falls back
        /// to Camera.main when unset.
        /// </summary>
        public Camera viewCamera;
        /// <summary>
        /// Radius of the candidate overlap sphere and the largest chest-to-item distance CanReach
        /// accepts.
        /// </summary>
        [Min(0.5f)] public float reach = 2.3f;
        /// <summary>
        /// Launch speed for a quick throw; GetThrowVelocity uses at least 0.1.
        /// </summary>
        public float throwSpeed = 10f;

        [Header("Precision throw")]
        [Min(0.1f)] public float prepareThrowDelay = 0.22f;
        /// <summary>
        /// lobSpeed is changed by scroll or d-pad only while preparing and is always clamped
        /// between the minimum and the maximum.
        /// </summary>
        public float minimumLobSpeed = 4f, maximumLobSpeed = 16f, lobSpeed = 9f;
        /// <summary>
        /// Degrees added to the aim pitch for a lob, so aiming level launches at 45 degrees; the
        /// result is clamped to the range -65 to 80.
        /// </summary>
        public float lobElevationOffset = 45f;
        /// <summary>
        /// Only used in third person; first person always aims at the viewport centre.
        /// </summary>
        [Range(0.5f, 0.75f), Tooltip("Reticle height measured from the bottom of the camera viewport.")]
        public float reticleHeight = 0.62f;
        /// <summary>
        /// Scaled by pixelHeight / 1080, so at 720 pixels tall the 40-pixel default becomes about
        /// 26.7 pixels.
        /// </summary>
        [Tooltip("Aim assistance radius in pixels at 1080p, for small ground props.")]
        public float aimAssistPixels = 40f;
        /// <summary>
        /// True from a throw press until release or cancel; IsPreparingThrow becomes true once the
        /// hold passes prepareThrowDelay.
        /// </summary>
        public bool IsThrowPending { get; private set; }
        public bool IsPreparingThrow { get; private set; }
        public CourtyardThrowPreview ThrowPreview { get; private set; }
        /// <summary>
        /// Shared aim point for the aim ray, candidate scoring and the crosshair.
        /// </summary>
        public Vector2 AimViewport => new(0.5f, motor && motor.IsFirstPerson ? 0.5f : reticleHeight);
        public CourtyardPickupItem HeldItem { get; private set; }
        public CourtyardPickupItem FocusedItem { get; private set; }
        public bool IsInspecting { get; private set; }
        /// <summary>
        /// Accumulates only while the throw button is held, using the delta passed to
        /// ProcessThrowInput.
        /// </summary>
        float throwHoldTime;
        /// <summary>
        /// Set when an inspect press cancels a pending throw; it keeps inspection off until the
        /// inspect button is released.
        /// </summary>
        bool suppressInspection;
        StarterAssetsInputs inputs;
        FirstPersonController motor;
        CourtyardPlayerBinding binding;
        CourtyardPauseMenu pause;
        CourtyardBenchInteraction seating;
        /// <summary>
        /// Root of the camera-parented inspection copy; it exists only while inspecting.
        /// </summary>
        Transform preview;
        Quaternion inspectRotation;
        /// <summary>
        /// lastSafePosition is the last held pose that passed IsFree and is where the item is shown
        /// and released; previousPlayerPosition is the player position at the previous LateUpdate,
        /// used for pushes.
        /// </summary>
        Vector3 lastSafePosition, previousPlayerPosition;
        GUIStyle titleStyle, hintStyle;
        Texture2D dotTexture;
        /// <summary>
        /// The outline objects are created on demand in UpdateOutline; outlinedItem is the item the
        /// outline follows this frame.
        /// </summary>
        GameObject outlineObject;
        MeshRenderer outlineRenderer;
        MeshFilter outlineFilter;
        Material outlineMaterial;
        CourtyardPickupItem outlinedItem;
        /// <summary>
        /// Cleared on every blocked frame; the first unblocked frame only sets it and returns, so a
        /// press on the frame control comes back is not also treated as interaction.
        /// </summary>
        bool wasControlling;

        /// <summary>
        /// Fetches sibling components on the same GameObject; motor, binding, pause and seating are
        /// tested before use, so they may be absent.
        /// </summary>
        void Awake()
        {
            inputs = GetComponent<StarterAssetsInputs>();
            motor = GetComponent<FirstPersonController>();
            binding = GetComponent<CourtyardPlayerBinding>();
            pause = GetComponent<CourtyardPauseMenu>();
            seating = GetComponent<CourtyardBenchInteraction>();
            if (viewCamera == null) viewCamera = Camera.main;
            previousPlayerPosition = transform.position;
            ThrowPreview = new CourtyardThrowPreview();
        }

        void OnEnable()
        {
            // Paired with the removals in OnDisable so the callbacks never outlive the component's
            // enabled state.
            RenderPipelineManager.beginCameraRendering += BeginCameraRendering;
            RenderPipelineManager.endCameraRendering += EndCameraRendering;
        }

        /// <summary>
        /// Runs once per rendering camera, so the arc and outline appear only in viewCamera's
        /// render and only under the same control conditions Update requires; the arc is rebuilt
        /// here so it follows the latest aim right before drawing.
        /// </summary>
        void BeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            bool showPreview = camera == viewCamera && IsPreparingThrow && HeldItem != null &&
                           (pause == null || !pause.IsOpen) && Cursor.lockState == CursorLockMode.Locked;
            if (showPreview) RefreshThrowPreview();
            ThrowPreview?.SetVisible(showPreview);
            if (outlineRenderer != null)
                outlineRenderer.enabled = camera == viewCamera && outlinedItem != null && HeldItem == null &&
                                          (pause == null || !pause.IsOpen) && Cursor.lockState == CursorLockMode.Locked;
        }

        /// <summary>
        /// Hiding after every camera keeps both visuals out of any other camera that renders later
        /// in the frame.
        /// </summary>
        void EndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            ThrowPreview?.SetVisible(false);
            if (outlineRenderer != null) outlineRenderer.enabled = false;
        }

        void Update()
        {
            // Any blocking state resets throw, inspection and focus, so nothing stays half-active
            // behind a menu, with an unlocked cursor or during ragdoll.
            if (!viewCamera || binding && binding.MenuBlocksInput || pause && pause.IsOpen || Cursor.lockState != CursorLockMode.Locked ||
                (motor && motor.IsRagdoll))
            {
                CancelThrow();
                SetInspecting(false);
                FocusedItem = null;
                wasControlling = false;
                return;
            }
            if (!wasControlling) { wasControlling = true; return; }
            // Skips the frame while seated or when the bench already used this frame's use press,
            // so one E press cannot both sit and pick up.
            if (seating && (seating.IsSeated || seating.ConsumedUseFrame == Time.frameCount)) { FocusedItem = null; return; }
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            Gamepad pad = Gamepad.current;
            // Interact is E or the gamepad west button; drop exists only as keyboard Q.
            bool interact = keyboard?.eKey.wasPressedThisFrame == true || pad?.buttonWest.wasPressedThisFrame == true;
            bool drop = keyboard?.qKey.wasPressedThisFrame == true;
            if (HeldItem == null)
            {
                CancelThrow();
                SetInspecting(false);
                FocusedItem = FindCandidate();
                if (interact && FocusedItem) TryPickup(FocusedItem);
                return;
            }

            FocusedItem = null;
            bool inspect = mouse?.rightButton.isPressed == true || pad?.leftTrigger.isPressed == true;
            if (!inspect) suppressInspection = false;
            // Interact or drop places the item with ReleaseHeld(false); if the spot is blocked,
            // ReleaseHeld returns false and the item stays held.
            if (interact || drop)
            {
                CancelThrow();
                ReleaseHeld(false);
                return;
            }
            // An inspect press during a pending throw cancels the throw instead of starting
            // inspection.
            if (IsThrowPending && inspect)
            {
                CancelThrow();
                suppressInspection = true;
                return;
            }
            SetInspecting(inspect && !suppressInspection && !IsThrowPending);
            if (IsInspecting)
            {
                // Mouse delta turns 0.32 degrees per unit of delta, and a fully deflected right
                // stick turns 140 degrees per second.
                Vector2 rotation = mouse != null ? mouse.delta.ReadValue() * 0.32f : Vector2.zero;
                if (pad != null) rotation += pad.rightStick.ReadValue() * (140f * Time.deltaTime);
                RotateInspection(rotation);
                // A scroll y of 120 moves the copy 0.084 closer, within the range 0.35 to 0.85.
                if (mouse != null) inspectDistance = Mathf.Clamp(inspectDistance - mouse.scroll.ReadValue().y * 0.0007f, 0.35f, 0.85f);
                // Zeroes movement, look, jump and sprint so the character stays still while the
                // item is examined.
                inputs.MoveInput(Vector2.zero);
                inputs.LookInput(Vector2.zero);
                inputs.JumpInput(false);
                inputs.SprintInput(false);
            }
            // The press is masked while inspecting so a left click cannot start a throw;
            // inspection and a pending throw never coexist because SetInspecting excludes
            // IsThrowPending.
            bool pressed = mouse?.leftButton.wasPressedThisFrame == true || pad?.rightTrigger.wasPressedThisFrame == true;
            bool holdingThrow = mouse?.leftButton.isPressed == true || pad?.rightTrigger.isPressed == true;
            bool released = mouse?.leftButton.wasReleasedThisFrame == true || pad?.rightTrigger.wasReleasedThisFrame == true;
            // A scroll y of 120 gives 0.75, the same step as one d-pad press.
            float strengthInput = mouse != null ? mouse.scroll.ReadValue().y * 0.00625f : 0f;
            if (pad != null) strengthInput += (pad.dpad.up.wasPressedThisFrame ? 0.75f : 0f) - (pad.dpad.down.wasPressedThisFrame ? 0.75f : 0f);
            // Unscaled time keeps the hold threshold independent of Time.timeScale.
            ProcessThrowInput(pressed && !IsInspecting, holdingThrow, released, false, strengthInput, Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Throw state machine: a press starts a pending throw, a hold beyond prepareThrowDelay
        /// turns it into a lob, and a release throws. For example, with a 0.22 second delay and 0.1
        /// second frames, the third held frame reaches 0.3 and starts preparing. A release before
        /// that uses GetThrowVelocity, and a later release uses GetLobVelocity. The throw state is
        /// reset on release even when ReleaseHeld refuses a blocked spot.
        /// </summary>
        public void ProcessThrowInput(bool pressed, bool held, bool released, bool cancel, float strengthDelta, float deltaTime)
        {
            if (cancel || HeldItem == null) { CancelThrow(); return; }
            if (pressed && !IsThrowPending)
            {
                IsThrowPending = true;
                throwHoldTime = 0f;
                SetInspecting(false);
            }
            if (!IsThrowPending) return;
            if (held)
            {
                throwHoldTime += Mathf.Max(0f, deltaTime);
                if (throwHoldTime >= prepareThrowDelay) IsPreparingThrow = true;
            }
            // Strength changes only count once preparing, so scrolling during a quick click has no
            // effect.
            if (IsPreparingThrow) lobSpeed = Mathf.Clamp(lobSpeed + strengthDelta, minimumLobSpeed, maximumLobSpeed);
            if (released)
            {
                ReleaseHeld(true);
                CancelThrow();
            }
        }

        /// <summary>
        /// Resets only the throw state and the arc; the held item is untouched.
        /// </summary>
        public void CancelThrow() { IsThrowPending = IsPreparingThrow = false; throwHoldTime = 0f; ThrowPreview?.SetVisible(false); }

        /// <summary>
        /// Derives the lob from the aim pitch plus lobElevationOffset along the horizontal aim
        /// heading. Aiming level with lobSpeed 9 gives a pitch of 45 degrees and about 6.36 m/s
        /// both forward and up. Looking straight down gives a heading near zero, which falls back
        /// to the player's forward, and a pitch of -45 degrees.
        /// </summary>
        public Vector3 GetLobVelocity()
        {
            Vector3 direction = GetAimRay().direction;
            Vector3 horizontal = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            if (horizontal.sqrMagnitude < 0.01f) horizontal = transform.forward;
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg + lobElevationOffset, -65f, 80f) * Mathf.Deg2Rad;
            return (horizontal * Mathf.Cos(pitch) + Vector3.up * Mathf.Sin(pitch)) * Mathf.Clamp(lobSpeed, minimumLobSpeed, maximumLobSpeed);
        }

        /// <summary>
        /// Updates the held pose first so the prediction starts from the current lastSafePosition.
        /// </summary>
        public void RefreshThrowPreview()
        {
            if (!IsPreparingThrow || HeldItem == null) return;
            UpdateHeldPose();
            ThrowPreview.Predict(HeldItem, transform, lastSafePosition, GetLobVelocity());
            ThrowPreview.Draw(HeldItem.radius);
        }

        /// <summary>
        /// Picks the reachable item closest to the reticle. Each collider in a chest-height sphere
        /// maps to its parent item, and items behind the camera, near the viewport edges or outside
        /// the aim-assist circle are skipped. The score is the pixel offset divided by the circle
        /// radius plus 0.025 per metre of distance: 20 pixels off in a 40-pixel circle at 2 m
        /// scores 0.55. Colliders beyond the 96-slot buffer are not considered.
        /// </summary>
        public CourtyardPickupItem FindCandidate()
        {
            if (!viewCamera) return null;
            int count = Physics.OverlapSphereNonAlloc(transform.position + Vector3.up * 0.65f, reach, nearby, ~0, QueryTriggerInteraction.Ignore);
            CourtyardPickupItem best = null;
            float bestScore = float.MaxValue;
            for (int index = 0; index < count; index++)
            {
                CourtyardPickupItem item = nearby[index].GetComponentInParent<CourtyardPickupItem>();
                if (!item || item.IsHeld || !CanReach(item)) continue;
                Vector3 screen = viewCamera.WorldToViewportPoint(item.transform.position);
                // A z value of 0 or less means the item is behind the camera, and the x and y
                // bounds leave a margin at each viewport edge.
                if (screen.z <= 0f || screen.x is < 0.08f or > 0.92f || screen.y is < 0.06f or > 0.94f) continue;
                Vector2 delta = new((screen.x - AimViewport.x) * viewCamera.pixelWidth, (screen.y - AimViewport.y) * viewCamera.pixelHeight);
                float cursorRadius = aimAssistPixels * viewCamera.pixelHeight / 1080f;
                if (delta.sqrMagnitude > cursorRadius * cursorRadius) continue;
                float score = delta.magnitude / Mathf.Max(1f, cursorRadius) + Vector3.Distance(transform.position, item.transform.position) * 0.025f;
                if (score < bestScore) { best = item; bestScore = score; }
            }
            return best;
        }

        /// <summary>
        /// Requires the item to be within reach of the chest and visible along both the chest line
        /// and the camera line, ignoring the player's and the item's own colliders.
        /// </summary>
        bool CanReach(CourtyardPickupItem item)
        {
            Vector3 chest = transform.position + Vector3.up * 0.65f;
            if (Vector3.Distance(chest, item.transform.position) > reach) return false;
            return ClearLine(chest, item.transform.position, item) && ClearLine(viewCamera.transform.position, item.transform.position, item);
        }

        /// <summary>
        /// Any hit outside the player and the item blocks the line; a full 48-hit buffer also
        /// counts as blocked because hits may be missing.
        /// </summary>
        bool ClearLine(Vector3 from, Vector3 to, CourtyardPickupItem item)
        {
            Vector3 delta = to - from;
            int count = Physics.RaycastNonAlloc(from, delta.normalized, hits, delta.magnitude, ~0, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < count; index++)
                if (!hits[index].transform.IsChildOf(transform) && !hits[index].transform.IsChildOf(item.transform)) return false;
            return count < hits.Length;
        }

        /// <summary>
        /// When networked and not applying a network change, this returns the result of the take
        /// request and leaves HeldItem unchanged; otherwise item.Take must succeed before the item
        /// is held locally.
        /// </summary>
        public bool TryPickup(CourtyardPickupItem item)
        {
            if (motor && motor.IsRagdoll || item == null || HeldItem != null || viewCamera == null || !CanReach(item)) return false;
            var network = CourtyardWorldSync.Instance;
            if (network != null && network.Networked && !network.Applying)
                return GetComponent<CourtyardNetworkActions>().RequestTake(item);
            if (!item.Take()) return false;
            HeldItem = item;
            lastSafePosition = item.transform.position;
            FocusedItem = null;
            return true;
        }

        /// <summary>
        /// Drops only the local reference and the throw and inspection state; it does not call
        /// Release on the item.
        /// </summary>
        public void ClearNetworkHeldItem() { SetInspecting(false); HeldItem = null; CancelThrow(); }

        /// <summary>
        /// Unlike TryPickup, this does not check reach or call Take, but it does refuse while
        /// seated.
        /// </summary>
        public bool AcceptNetworkPickup(CourtyardPickupItem item)
        {
            if (!isActiveAndEnabled || HeldItem != null || (motor && motor.IsRagdoll) || (seating && seating.IsSeated)) return false;
            HeldItem = item;
            lastSafePosition = item.transform.position;
            FocusedItem = null;
            return true;
        }

        /// <summary>
        /// Entering inspection builds a camera-parented copy of each MeshFilter-and-renderer pair
        /// on layer 2, keeps each part's pose relative to the item root and hides the real item.
        /// Leaving it shows the item again, destroys the copy and re-reads the Move action so a
        /// move key that is still held resumes at once.
        /// </summary>
        public void SetInspecting(bool value)
        {
            // Inspection is forced off when nothing is held.
            value &= HeldItem != null;
            if (IsInspecting == value) return;
            IsInspecting = value;
            if (inputs)
            {
                // Mouse look is turned off while inspecting so the mouse rotates the item; it
                // comes back only if the binding is captured.
                inputs.cursorInputForLook = !value && (binding == null || binding.IsCaptured);
                inputs.LookInput(Vector2.zero);
            }
            if (value)
            {
                // Each inspection starts from the same distance and angle.
                inspectDistance = 0.55f;
                inspectRotation = Quaternion.Euler(12f, -25f, -8f);
                preview = new GameObject("Item inspection preview").transform;
                preview.SetParent(viewCamera.transform, false);
                foreach (MeshFilter filter in HeldItem.GetComponentsInChildren<MeshFilter>())
                {
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    if (!renderer) continue;
                    GameObject copy = new(filter.name) { layer = 2 };
                    copy.transform.SetParent(preview, false);
                    copy.transform.localPosition = HeldItem.transform.InverseTransformPoint(filter.transform.position);
                    copy.transform.localRotation = Quaternion.Inverse(HeldItem.transform.rotation) * filter.transform.rotation;
                    copy.transform.localScale = filter.transform.lossyScale;
                    copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                }
                HeldItem.Show(false);
            }
            else
            {
                if (HeldItem) HeldItem.Show(true);
                if (preview) Object.Destroy(preview.gameObject);
                preview = null;
                if (inputs && (binding == null || binding.IsCaptured))
                {
                    var playerInput = GetComponent<UnityEngine.InputSystem.PlayerInput>();
                    var move = playerInput ? playerInput.actions.FindAction("Move") : null;
                    if (move != null) inputs.MoveInput(move.ReadValue<Vector2>());
                }
            }
        }

        /// <summary>
        /// The rotations are pre-multiplied, so they turn about the camera's axes because the
        /// copy's rotation is local to the camera.
        /// </summary>
        public void RotateInspection(Vector2 delta) =>
            inspectRotation = Quaternion.AngleAxis(-delta.x, Vector3.up) * Quaternion.AngleAxis(delta.y, Vector3.right) * inspectRotation;

        void LateUpdate()
        {
            // Pushes are skipped during ragdoll, but the position is still recorded so ragdoll
            // travel is not later read as one step.
            if (!motor || !motor.IsRagdoll) PushNearbyProps(previousPlayerPosition, Time.deltaTime);
            previousPlayerPosition = transform.position;
            UpdateOutline();
            if (HeldItem == null) return;
            UpdateHeldPose();
            if (preview != null)
            {
                preview.localPosition = new Vector3(0f, 0f, inspectDistance);
                preview.localRotation = inspectRotation;
            }
        }

        /// <summary>
        /// Copies the first MeshFilter of the focused item into the outline object each frame. The
        /// renderer is disabled here and enabled only in BeginCameraRendering. If the shader is
        /// missing, creation is tried again on the next call.
        /// </summary>
        void UpdateOutline()
        {
            outlinedItem = HeldItem == null ? FocusedItem : null;
            if (outlineRenderer) outlineRenderer.enabled = false;
            if (outlinedItem == null) return;
            var filter = outlinedItem.GetComponentInChildren<MeshFilter>();
            if (filter == null) { outlinedItem = null; return; }
            if (outlineObject == null)
            {
                var shader = Resources.Load<Shader>("Shaders/PickupOutline");
                if (shader == null) return;
                outlineMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                outlineObject = new GameObject("Local pickup outline") { layer = 2, hideFlags = HideFlags.HideAndDontSave };
                outlineFilter = outlineObject.AddComponent<MeshFilter>();
                outlineRenderer = outlineObject.AddComponent<MeshRenderer>();
                outlineRenderer.sharedMaterial = outlineMaterial;
                outlineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                outlineRenderer.receiveShadows = false;
                outlineRenderer.enabled = false;
            }
            outlineFilter.sharedMesh = filter.sharedMesh;
            outlineObject.transform.SetPositionAndRotation(filter.transform.position, filter.transform.rotation);
            outlineObject.transform.localScale = filter.transform.lossyScale;
        }

        /// <summary>
        /// In third person the target is 0.65 ahead of a point 1.05 up and 0.36 to the right, since
        /// Cross(up, forward) points right. In first person it is a camera-local offset. A sphere
        /// cast shortens the reach to 2 cm before the first non-player hit, and the pose is
        /// committed only if IsFree passes, otherwise the item stays at lastSafePosition.
        /// </summary>
        public void UpdateHeldPose()
        {
            if (HeldItem == null || !viewCamera) return;
            Vector3 forward = Vector3.ProjectOnPlane(viewCamera.transform.forward, Vector3.up).normalized;
            // When the camera looks almost straight up or down, the flattened forward is near
            // zero, so the player's forward is used.
            if (forward.sqrMagnitude < 0.1f) forward = transform.forward;
            Vector3 origin = transform.position + Vector3.up * 1.05f;
            Vector3 target = origin + forward * 0.65f + Vector3.Cross(Vector3.up, forward) * 0.36f;
            if (motor && motor.IsFirstPerson) target = viewCamera.transform.TransformPoint(new Vector3(0.18f, -0.12f, 0.32f));
            Vector3 direction = target - origin;
            float distance = direction.magnitude;
            int count = Physics.SphereCastNonAlloc(origin, HeldItem.radius, direction.normalized, hits, distance, ~0, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < count; index++)
                if (!hits[index].transform.IsChildOf(transform)) distance = Mathf.Min(distance, Mathf.Max(0f, hits[index].distance - 0.02f));
            target = origin + direction.normalized * distance;
            if (IsFree(target, HeldItem.radius)) lastSafePosition = target;
            HeldItem.transform.SetPositionAndRotation(lastSafePosition, Quaternion.LookRotation(forward));
        }

        bool IsFree(Vector3 position, float radius)
        {
            // Any collider in the sphere counts as occupied, except the player's own, and a full
            // buffer is also treated as occupied.
            int count = Physics.OverlapSphereNonAlloc(position, radius, nearby, ~0, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < count; index++)
                if (nearby[index] != null && !nearby[index].transform.IsChildOf(transform)) return false;
            return count < nearby.Length;
        }

        /// <summary>
        /// Returns false and keeps holding when the release point is occupied. A drop snaps the
        /// item down onto ground found within 1.5 m, leaving a 1.5 cm gap. Throws pass the camera's
        /// right vector scaled by 12 as Release's third argument, and drops pass zero.
        /// </summary>
        public bool ReleaseHeld(bool throwItem)
        {
            if (HeldItem == null) return false;
            SetInspecting(false);
            UpdateHeldPose();
            Vector3 spawn = lastSafePosition;
            if (!IsFree(spawn, HeldItem.radius)) return false;
            if (!throwItem && Physics.SphereCast(spawn, HeldItem.radius, Vector3.down, out RaycastHit ground, 1.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                spawn += Vector3.down * Mathf.Max(0f, ground.distance - 0.015f);
            Vector3 throwVelocity = throwItem ? (IsPreparingThrow ? GetLobVelocity() : GetThrowVelocity(spawn)) : Vector3.zero;
            // MarkThrownBy is called only when no network session is active.
            if (ZenteTro.Multiplayer.CourtyardSession.Instance == null || !ZenteTro.Multiplayer.CourtyardSession.Instance.IsNetworkActive)
                HeldItem.MarkThrownBy(transform, throwVelocity);
            HeldItem.Release(spawn, throwVelocity, throwItem ? viewCamera.transform.right * 12f : Vector3.zero);
            HeldItem = null;
            CancelThrow();
            return true;
        }

        public Ray GetAimRay() => viewCamera.ViewportPointToRay(AimViewport);

        /// <summary>
        /// Aims at the nearest hit along the aim ray that is not the player or the held item, or 80
        /// m out if there is none. The target is never nearer than the release point's projection
        /// on the ray plus 0.1: released 1.5 m along the ray with a wall at 0.8 m, it aims at 1.6
        /// m.
        /// </summary>
        public Vector3 GetAimPoint(Vector3 releasePosition)
        {
            Ray ray = GetAimRay();
            float aimDistance = 80f;
            int count = Physics.RaycastNonAlloc(ray, hits, 80f, ~0, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < count; index++)
                if (!hits[index].transform.IsChildOf(transform) && (HeldItem == null || !hits[index].transform.IsChildOf(HeldItem.transform)))
                    aimDistance = Mathf.Min(aimDistance, hits[index].distance);
            float pointAlongRay = Mathf.Max(0f, Vector3.Dot(releasePosition - ray.origin, ray.direction)) + 0.1f;
            return ray.GetPoint(Mathf.Max(pointAlongRay, aimDistance));
        }

        /// <summary>
        /// Finds a launch at a fixed speed that reaches the aim point under gravity. It takes the
        /// smaller root of the quartic in time, which is the flatter path. With a level delta of 10
        /// m, speed 10 and gravity 9.81: a = 100, the discriminant is about 376, the time is about
        /// 1.29 s, and the velocity is about 7.7 forward and 6.4 up.
        /// </summary>
        public Vector3 GetThrowVelocity(Vector3 releasePosition)
        {
            Vector3 delta = GetAimPoint(releasePosition) - releasePosition;
            float speed = Mathf.Max(0.1f, throwSpeed);
            Vector3 gravity = Physics.gravity;
            float a = speed * speed + Vector3.Dot(delta, gravity);
            float discriminant = a * a - gravity.sqrMagnitude * delta.sqrMagnitude;
            if (a > 0f && discriminant >= 0f && delta.sqrMagnitude > 0.0001f)
            {
                float time = Mathf.Sqrt(2f * delta.sqrMagnitude / (a + Mathf.Sqrt(discriminant)));
                return delta / time - gravity * (0.5f * time);
            }
            // When the point is out of range at this speed, or the delta is near zero, the item is
            // thrown straight along the delta or the aim ray.
            return delta.sqrMagnitude > 0.0001f ? delta.normalized * speed : GetAimRay().direction * speed;
        }

        /// <summary>
        /// Disabling drops any held item in place with zero velocity after ending inspection.
        /// </summary>
        void OnDisable()
        {
            CancelThrow();
            RenderPipelineManager.beginCameraRendering -= BeginCameraRendering;
            RenderPipelineManager.endCameraRendering -= EndCameraRendering;
            if (outlineRenderer) outlineRenderer.enabled = false;
            SetInspecting(false);
            if (HeldItem != null)
            {
                HeldItem.Release(lastSafePosition, Vector3.zero, Vector3.zero);
                HeldItem = null;
            }
        }

        float inspectDistance = 0.55f;
        readonly Dictionary<int, float> lastPushTimes = new();
        /// <summary>
        /// nearby and hits are reused by every query, so a method iterating one must not call
        /// another that refills the same array.
        /// </summary>
        readonly Collider[] nearby = new Collider[96];
        readonly RaycastHit[] hits = new RaycastHit[48];

        /// <summary>
        /// Sweeps a capsule 0.22 m up along this frame's horizontal movement and shoves each loose
        /// prop it touches. Steps under 1 mm or over 1 m are ignored, and each item is pushed at
        /// most once per 0.12 s. The impulse is mass times min(3, 0.8 × speed), so at 4 m/s the
        /// velocity change is capped at 3 m/s. It points along the movement, bent 0.35 outward.
        /// </summary>
        public void PushNearbyProps(Vector3 previousPosition, float deltaTime)
        {
            Vector3 movement = Vector3.ProjectOnPlane(transform.position - previousPosition, Vector3.up);
            if (movement.sqrMagnitude < 0.000001f || movement.sqrMagnitude > 1f || deltaTime <= 0f) return;
            var controller = GetComponent<CharacterController>();
            float playerRadius = controller != null ? controller.radius + 0.03f : 0.53f;
            Vector3 playerBottom = previousPosition + Vector3.up * 0.22f;
            Vector3 playerTop = transform.position + Vector3.up * 0.22f;
            int count = Physics.OverlapCapsuleNonAlloc(playerBottom, playerTop, playerRadius, nearby, ~0, QueryTriggerInteraction.Ignore);
            float travelSpeed = Mathf.Min(6f, movement.magnitude / deltaTime);
            for (int index = 0; index < count; index++)
            {
                var item = nearby[index].GetComponentInParent<CourtyardPickupItem>();
                // Kinematic bodies are skipped locally but still sent when networked.
                if (item == null || item.IsHeld ||
                    (item.Body.isKinematic && !(CourtyardWorldSync.Instance != null && CourtyardWorldSync.Instance.Networked))) continue;
                float height = item.transform.position.y - transform.position.y;
                // Only props from 0.30 m below to 0.55 m above the feet, with a clear line from
                // the capsule top, are pushed.
                if (height is < -0.30f or > 0.55f || !ClearLine(playerTop, item.transform.position, item)) continue;
                int key = item.GetInstanceID();
                if (lastPushTimes.TryGetValue(key, out float previous) && Time.time - previous < 0.12f) continue;
                lastPushTimes[key] = Time.time;
                Vector3 outward = Vector3.ProjectOnPlane(item.transform.position - transform.position, Vector3.up).normalized;
                Vector3 impulse = (movement.normalized + outward * 0.35f).normalized * (item.Body.mass * Mathf.Min(3f, travelSpeed * 0.8f));
                var network = CourtyardWorldSync.Instance;
                if (network != null && network.Networked)
                    GetComponent<CourtyardNetworkActions>().PushServerRpc(network.ItemId(item), impulse);
                else
                    item.Body.AddForceAtPosition(impulse, item.transform.position + Vector3.up * item.radius * 0.55f, ForceMode.Impulse);
            }
        }

        /// <summary>
        /// GUI rectangles count y from the top, hence Screen.height minus the screen y.
        /// </summary>
        void OnGUI()
        {
            if (viewCamera == null || pause != null && pause.IsOpen || Cursor.lockState != CursorLockMode.Locked) return;
            if (!IsInspecting) DrawCrosshair();
            if (titleStyle == null)
            {
                titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold };
                hintStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14, wordWrap = true };
            }
            CourtyardPickupItem display = HeldItem != null ? HeldItem : FocusedItem;
            if (display != null)
            {
                if (HeldItem == null)
                {
                        Vector3 screen = viewCamera.WorldToScreenPoint(display.transform.position);
                        GUI.Label(new Rect(screen.x - 14f, Screen.height - screen.y - 32f, 28f, 28f), "◇", titleStyle);
                    }
                // The panel grows to 138 pixels while preparing to make room for the strength
                // meter.
                float width = Mathf.Min(680, Screen.width - 28), height = IsPreparingThrow ? 138 : 104;
                var panel = new Rect((Screen.width - width) / 2f, Screen.height - height, width, height - 20f);
                var old = GUI.color;
                GUI.color = new Color(0.06f, 0.08f, 0.09f, 0.88f);
                GUI.DrawTexture(panel, Texture2D.whiteTexture);
                GUI.color = old;
                GUI.Label(new Rect(panel.x, panel.y + 6f, width, 27f), display.displayName, titleStyle);
                string hints = HeldItem == null ? "E — поднять" :
                    IsInspecting ? "Мышь — вращать · Колесо — приблизить · Отпусти ПКМ — закончить осмотр" :
                    IsPreparingThrow ? "Мышь — направление · Колесо — сила · Отпусти ЛКМ — бросить · ПКМ — отменить" :
                    "E / Q — опустить · ПКМ — осмотреть · Клик ЛКМ — бросить · Удержание — дуга";
                // A connected gamepad replaces the keyboard hints; there is no separate inspection
                // line for it.
                if (Gamepad.current != null)
                    hints = HeldItem == null ? "X / □ — поднять" :
                        IsPreparingThrow ? "Правый стик — направление · ↑ / ↓ — сила · Отпусти RT / R2 — бросить · LT / L2 — отменить" :
                        "X / □ — опустить · LT / L2 — осмотр · RT / R2 — бросить / удерживать для дуги";
                GUI.Label(new Rect(panel.x + 12f, panel.y + 36f, width - 24f, 40f), hints, hintStyle);
                if (IsPreparingThrow)
                {
                    // lobSpeed 9 between 4 and 16 fills 5/12 of the meter, shown as 42%.
                    float amount = Mathf.InverseLerp(minimumLobSpeed, maximumLobSpeed, lobSpeed);
                    var meter = new Rect(panel.x + 22f, panel.y + 89f, width - 44f, 5f);
                    GUI.color = new Color(1f, 1f, 1f, 0.2f);
                    GUI.DrawTexture(meter, Texture2D.whiteTexture);
                    GUI.color = new Color(0.7f, 0.9f, 1f, 1f);
                    meter.width *= amount;
                    GUI.DrawTexture(meter, Texture2D.whiteTexture);
                    GUI.color = old;
                    GUI.Label(new Rect(panel.x + 12f, panel.y + 96f, width - 24f, 20f), $"Сила {Mathf.RoundToInt(amount * 100f)}% · Кольцо — первое касание", hintStyle);
                }
            }
            else if (seating == null || !seating.HasSeatPrompt)
                GUI.Label(new Rect(0f, Screen.height - 38, Screen.width, 24f), "Наведи на предмет или свободное место скамейки · E — взаимодействовать", hintStyle);
        }

        /// <summary>
        /// Builds a 32-pixel soft disc once whose alpha falls off over about 1.2 pixels at the rim.
        /// It is drawn at Screen.height / 216 pixels, clamped to 4 to 6 (5 at 1080), as a black
        /// ring one pixel wider under a white dot.
        /// </summary>
        void DrawCrosshair()
        {
            if (dotTexture == null)
            {
                const int size = 32;
                dotTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                { name = "Interaction dot", hideFlags = HideFlags.HideAndDontSave };
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        float distance = Vector2.Distance(new Vector2(x, y), new Vector2(size * 0.5f - 0.5f, size * 0.5f - 0.5f));
                        dotTexture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01((size * 0.5f - 1f - distance) / 1.2f)));
                    }
                dotTexture.Apply();
            }
            float diameter = Mathf.Clamp(Screen.height / 216f, 4f, 6f);
            Vector3 screenPoint = viewCamera.ViewportToScreenPoint(AimViewport);
            Vector2 center = new(screenPoint.x, Screen.height - screenPoint.y);
            Color previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(new Rect(center.x - diameter * 0.5f - 1f, center.y - diameter * 0.5f - 1f, diameter + 2f, diameter + 2f), dotTexture);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(center.x - diameter * 0.5f, center.y - diameter * 0.5f, diameter, diameter), dotTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Frees the preview, texture, outline object and material this component created.
        /// </summary>
        void OnDestroy()
        {
            ThrowPreview?.Dispose();
            if (dotTexture) Destroy(dotTexture);
            if (outlineObject) Destroy(outlineObject);
            if (outlineMaterial) Destroy(outlineMaterial);
        }
    }
}
