/*
 * Positions and aims the camera around a bound avatar in LateUpdate. In first person the camera
 * sits at an eye point; in third person it sits behind and beside the avatar, and a sphere cast
 * pulls it in front of walls. Bind gathers the avatar's binding, controller, head bone and seating
 * components, swaps its renderers' materials for per-instance dither copies, and snaps the rig
 * into place. Unbind and OnDisable put the original materials back and destroy the copies. Each
 * positioning pass ends by fading every copy to one opacity based on the camera's distance from
 * the avatar.
 */
using ZenteTro;
using StarterAssets;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Keeps the camera in a stable third-person rig behind the local character,
/// with a first-person mode toggled by the player.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(200)]
public sealed class ThirdPersonCameraFollow : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key that SetFirstPersonFov writes and Awake reads back.
    /// </summary>
    private const string FirstPersonFovKey = "ZenteTro.Camera.FirstPersonFov";
    public const float DefaultFirstPersonFov = 85f;
    /// <summary>
    /// Third-person offsets from the follow point: back by distance, right by shoulderOffset and up
    /// by height.
    /// </summary>
    [SerializeField] private float distance = 3.2f;
    [SerializeField] private float height = 0.6f;
    [SerializeField] private float shoulderOffset = 0.35f;
    /// <summary>
    /// Lifts both the aim point and the collision-cast anchor above the follow point.
    /// </summary>
    [SerializeField] private float lookHeight = 0.4f;
    /// <summary>
    /// Rate of the exponential follow; at 20 and a 1/60 s frame the camera closes about 28% of the
    /// remaining gap.
    /// </summary>
    [SerializeField] private float followSharpness = 20f;
    [Header("First person")]
    [SerializeField] private float firstPersonEyeHeightOffset = 0.16f;
    [SerializeField, Min(0f)] private float firstPersonForwardOffset = 0.10f;
    [Header("Wall collision")]
    [SerializeField, Min(0.05f)] private float collisionRadius = 0.18f;
    [SerializeField, Min(0f)] private float collisionPadding = 0.08f;
    [Header("Owner visual clipping")]
    [Tooltip("Distance from PlayerCameraRoot at which the local avatar is fully opaque.")]
    [SerializeField, Min(0.1f)] private float ownerVisualFadeStartDistance = 2.5f;
    [Tooltip("Distance from PlayerCameraRoot at which the local avatar is fully transparent.")]
    [SerializeField, Min(0f)] private float ownerVisualFullyTransparentDistance = 0.75f;

    private Camera viewCamera;
    /// <summary>
    /// Clamped to 60–110 wherever it is set, and applied only while IsFirstPerson is true.
    /// </summary>
    public float FirstPersonFov { get; private set; } = DefaultFirstPersonFov;
    /// <summary>
    /// Captured in Awake (60 when there is no camera) and again on entering first person; restored
    /// on leaving first person or on disable.
    /// </summary>
    private float thirdPersonFov;
    /// <summary>
    /// Loaded on every material configuration; if it is missing or unsupported, each copy keeps its
    /// source shader.
    /// </summary>
    private const string DitherFadeShaderResourcePath = "Shaders/LocalAvatarDitherFade";
    /// <summary>
    /// A non-empty list marks fading as armed, so PrepareOwnerVisualFading does nothing until
    /// ReleaseOwnerVisualFading clears it.
    /// </summary>
    private readonly System.Collections.Generic.List<OwnerVisualFadeState> ownerVisualFadeStates = new();
    private readonly System.Collections.Generic.List<OwnerMaterialFadeState> ownerMaterialFadeStates = new();

    /// <summary>
    /// Per renderer, holds what Release needs to restore and the copies it must destroy.
    /// </summary>
    private sealed class OwnerVisualFadeState
    {
        public Renderer Renderer;
        public Material[] OriginalMaterials;
        public Material[] FadeMaterials;
        public UnityEngine.Rendering.ShadowCastingMode OriginalShadowCastingMode;
    }

    /// <summary>
    /// Keeps each copy's colours as they were when the copy was created, so every opacity scales
    /// from the same alpha and repeated frames don't compound.
    /// </summary>
    private sealed class OwnerMaterialFadeState
    {
        public Material Material;
        public bool HasBaseColor;
        public Color BaseColor;
        public bool HasColor;
        public Color Color;

        /// <summary>
        /// Example: a stored alpha of 1 and an opacity of 0.5 writes an alpha of 0.5; only colour
        /// properties the material has are written.
        /// </summary>
        public void SetOpacity(float opacity)
        {
            if (HasBaseColor)
            {
                Color color = BaseColor;
                color.a *= opacity;
                Material.SetColor("_BaseColor", color);
            }
            if (HasColor)
            {
                Color color = Color;
                color.a *= opacity;
                Material.SetColor("_Color", color);
            }
        }
    }
    private Transform target;
    /// <summary>
    /// Stays null unless the avatar's Animator is humanoid.
    /// </summary>
    private Transform ownerHead;
    private CourtyardPlayerBinding binding;
    private FirstPersonController motor;
    private CourtyardBenchInteraction seating;
    private CourtyardVehicleAudio vehicleAudio;
    private Renderer[] ownerVisuals;
    public bool IsFirstPerson { get; private set; }
    /// <summary>
    /// Reused by every sphere cast so no array is allocated per frame; SphereCastNonAlloc fills at
    /// most these 16 slots.
    /// </summary>
    private readonly RaycastHit[] cameraHits = new RaycastHit[16];

    /// <summary>
    /// Non-null only while seated on a bench that has a ride.
    /// </summary>
    private CourtyardPlaygroundRide CurrentRide =>
        seating != null && seating.IsSeated ? seating.CurrentBench?.ride : null;

    /// <summary>
    /// Vehicle seat eye first, then a stable ride camera anchor, then the target's own position.
    /// </summary>
    private Vector3 FollowPosition
    {
        get
        {
            if (seating != null && seating.IsSeated)
            {
                if (seating.CurrentBench?.vehicleSeat != null)
                    return seating.CurrentBench.vehicleSeat.EyePosition;
            }

            CourtyardPlaygroundRide ride = CurrentRide;
            return ride != null && ride.HasStableCamera ? ride.CameraAnchor : target.position;
        }
    }

    // Store the camera component once while awake.
    private void Awake()
    {
        viewCamera = GetComponent<Camera>();
        vehicleAudio = GetComponent<CourtyardVehicleAudio>();
        // Ensures Bind and Unbind always have an audio component to call.
        if (vehicleAudio == null) vehicleAudio = gameObject.AddComponent<CourtyardVehicleAudio>();
        thirdPersonFov = viewCamera != null ? viewCamera.fieldOfView : 60f;
        // Example: a saved 130 loads as 110; with no saved value the default of 85 is used.
        FirstPersonFov = Mathf.Clamp(PlayerPrefs.GetFloat(FirstPersonFovKey, DefaultFirstPersonFov), 60f, 110f);
    }

    public void SetFirstPersonFov(float value)
    {
        // The value is saved even in third person, and then takes effect the next time first
        // person is entered or the component is enabled.
        FirstPersonFov = Mathf.Clamp(value, 60f, 110f);
        PlayerPrefs.SetFloat(FirstPersonFovKey, FirstPersonFov);
        if (IsFirstPerson && isActiveAndEnabled && viewCamera != null)
            viewCamera.fieldOfView = FirstPersonFov;
    }

    public void Bind(Transform newTarget, Renderer[] newOwnerVisuals)
    {
        // Restore the previously controlled avatar's materials before discarding
        // its visual references.
        if (ownerVisuals != newOwnerVisuals) ReleaseOwnerVisualFading();
        // All components are found with GetComponentInParent, so the target may be any child of
        // the player hierarchy.
        target = newTarget;
        binding = target != null ? target.GetComponentInParent<CourtyardPlayerBinding>() : null;
        motor = target != null ? target.GetComponentInParent<FirstPersonController>() : null;
        Animator avatarAnimator = binding != null ? binding.characterAnimator : null;
        ownerHead = avatarAnimator != null && avatarAnimator.isHuman
            ? avatarAnimator.GetBoneTransform(HumanBodyBones.Head)
            : null;
        seating = target != null ? target.GetComponentInParent<CourtyardBenchInteraction>() : null;
        // Repeats Awake's lookup, so the audio component exists even if Bind runs first.
        if (vehicleAudio == null) vehicleAudio = GetComponent<CourtyardVehicleAudio>();
        if (vehicleAudio == null) vehicleAudio = gameObject.AddComponent<CourtyardVehicleAudio>();
        vehicleAudio.Bind(seating);
        // When the same renderer array is bound again, the earlier release is skipped, and the
        // existing copies stay armed and are reused.
        ownerVisuals = newOwnerVisuals;
        // Arm dithered occlusion once for the controlled avatar's material set;
        // the per-frame update below supplies the clipping opacity.
        PrepareOwnerVisualFading();
        // Move the rig to the newly bound avatar immediately.
        SnapToTarget();
    }

    /// <summary>
    /// Unbind clears state only if expectedTarget is the current target; a call for any other
    /// transform leaves the current binding in place.
    /// </summary>
    public void Unbind(Transform expectedTarget)
    {
        if (target == expectedTarget)
        {
            ReleaseOwnerVisualFading();
            target = null;
            ownerHead = null;
            binding = null;
            motor = null;
            seating = null;
            vehicleAudio.Bind(null);
            ownerVisuals = null;
        }
    }

    /// <summary>Forces an immediate owner opacity pass.</summary>
    public void RefreshOwnerVisualFade()
    {
        UpdateOwnerVisualOpacity();
    }

    /// <summary>
    /// Target and IsFirstPerson are kept, so OnEnable can rebuild the copies from the held
    /// ownerVisuals and snap back.
    /// </summary>
    private void OnDisable()
    {
        if (viewCamera != null) viewCamera.fieldOfView = thirdPersonFov;
        ReleaseOwnerVisualFading();
    }

    private void OnEnable()
    {
        if (viewCamera != null)
            viewCamera.fieldOfView = IsFirstPerson ? FirstPersonFov : thirdPersonFov;
        PrepareOwnerVisualFading();
        SnapToTarget();
    }

    private void Update()
    {
        // C and the right-stick click toggle the viewpoint whenever mouselook is owned.
        if (target == null || binding == null || !binding.isActiveAndEnabled || !binding.IsCaptured
            || binding.MenuBlocksInput || Cursor.lockState != CursorLockMode.Locked)
        {
            // The viewpoint toggle is ignored unless the binding is active, has captured the mouse
            // and isn't blocked by a menu.
            return;
        }

        if ((Keyboard.current != null && Keyboard.current.cKey.wasPressedThisFrame)
            || (Gamepad.current != null && Gamepad.current.rightStickButton.wasPressedThisFrame))
        {
            SetFirstPerson(!IsFirstPerson);
        }
    }

    public void SetFirstPerson(bool value)
    {
        // Preserve the third-person FOV across camera toggles.
        // First-person FOV is separately persisted as a player preference.
        if (value && !IsFirstPerson && viewCamera != null) thirdPersonFov = viewCamera.fieldOfView;
        // Setting the same value again leaves thirdPersonFov untouched, because it is captured
        // only on a real switch into first person.
        IsFirstPerson = value;
        if (isActiveAndEnabled && viewCamera != null)
            viewCamera.fieldOfView = value ? FirstPersonFov : thirdPersonFov;
        // Snapping skips the follow lerp, so the camera doesn't glide between the two viewpoints.
        if (isActiveAndEnabled) SnapToTarget();
    }

    /// <summary>
    /// With execution order 200, this runs after scripts at the default order, so it reads the
    /// avatar's final position for the frame.
    /// </summary>
    private void LateUpdate()
    {
        if (target == null) return;

        Vector3 desired = GetDesiredPosition();
        // Uses unscaled time, so following continues when Time.timeScale is 0.
        float t = 1f - Mathf.Exp(-followSharpness * Time.unscaledDeltaTime);
        // First person is placed exactly; only third person is smoothed.
        transform.position = IsFirstPerson ? desired : Vector3.Lerp(transform.position, desired, t);
        // Aims from the smoothed position, not the desired one, so the view always points at the
        // aim point.
        transform.rotation = GetDesiredRotation(transform.position);

        UpdateOwnerVisualOpacity();
    }

    private void SnapToTarget()
    {
        if (target == null) return;

        transform.position = GetDesiredPosition();
        transform.rotation = GetDesiredRotation(transform.position);
        UpdateOwnerVisualOpacity();
    }

    private Vector3 GetDesiredPosition()
    {
        if (IsFirstPerson)
        {
            // Vehicle seats use a prefab-authored eye anchor, which remains attached
            // to the vehicle through the normal transform tree.
            if (seating != null && seating.IsSeated)
            {
                if (seating.CurrentBench?.vehicleSeat != null)
                    return seating.CurrentBench.vehicleSeat.EyePosition;
            }

            // Use the controlled player's own transform.
            Vector3 eyeForward = Quaternion.Euler(0f, target.eulerAngles.y, 0f) * Vector3.forward;
            // A standing avatar uses the target transform plus the fixed eye offset; the head bone
            // is used only when seated or ragdolled.
            if (ownerHead != null)
            {
                // Seated or ragdolled bodies place the eye at the head bone.
                if (seating != null && seating.IsSeated || motor != null && motor.IsRagdoll)
                    return ownerHead.position + Vector3.up * 0.08f + eyeForward * firstPersonForwardOffset;
            }
            return target.position + Vector3.up * firstPersonEyeHeightOffset + eyeForward * firstPersonForwardOffset;
        }

        CourtyardPlaygroundRide ride = CurrentRide;
        // The orbiting ride camera is used only for a swing whose camera is stable; other rides
        // use the normal follow offset.
        bool usesRideCamera = ride != null && ride.HasStableCamera
            && ride.kind == CourtyardPlaygroundRide.Kind.Swing;
        Vector3 anchor = usesRideCamera
            ? ride.CameraAnchor
            : FollowPosition + Vector3.up * lookHeight;
        Vector3 preferred;
        if (usesRideCamera)
        {
            // Orbit around the swing anchor at the ride's camera distance.
            Vector3 seatForward = target.forward;
            // Yaw comes from the seat's forward on the ground plane; pitch is the negated
            // elevation clamped to 5–65 degrees. Example: a forward tilted 30° down has y = -0.5,
            // so pitch is 30; a level forward gives 0, which clamps to 5.
            float yaw = Mathf.Atan2(seatForward.x, seatForward.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(seatForward.y, -1f, 1f)) * Mathf.Rad2Deg, 5f, 65f);
            Quaternion orbit = Quaternion.Euler(pitch, yaw, 0f);
            // A positive pitch tips the orbit forward downward, so subtracting it places the
            // camera above and behind the anchor.
            preferred = anchor - orbit * Vector3.forward * ride.CameraOrbitDistance;
        }
        else
        {
            preferred = FollowPosition - target.forward * distance
                         + target.right * shoulderOffset + Vector3.up * height;
        }

        Vector3 direction = preferred - anchor;
        float length = direction.magnitude;
        // A near-zero offset has no cast direction, so the preferred point is returned as is.
        if (length <= 0.001f) return preferred;

        direction /= length;
        // Casts on all layers from the anchor toward the preferred point and ignores triggers.
        int hitCount = Physics.SphereCastNonAlloc(
            anchor, collisionRadius, direction, cameraHits, length, ~0,
            QueryTriggerInteraction.Ignore);
        // Starts at the full offset and shrinks to the nearest hit that counts as a wall.
        float allowed = length;

        // The character's own capsule is not a wall. Ignore every collider parented
        // beneath this exact player root so jump/gesture colliders cannot pin the rig.
        Transform owner = target.root;
        // Hits on the player's own hierarchy, the occupied car, the ride's collision root or
        // moving part, and pickups never count as walls.
        for (int i = 0; i < hitCount; i++)
        {
            Collider hit = cameraHits[i].collider;
            if (hit == null || hit.transform.IsChildOf(owner)) continue;
            if (seating != null && seating.IsSeated
                && seating.CurrentBench?.vehicleSeat != null
                && hit.transform.IsChildOf(seating.CurrentBench.vehicleSeat.carRoot))
                continue;
            if (usesRideCamera && ride.CameraCollisionRoot != null
                && hit.transform.IsChildOf(ride.CameraCollisionRoot)) continue;
            if (ride != null && ride.movingPart != null
                && hit.transform.IsChildOf(ride.movingPart)) continue;
            // Pickup props must not clip the camera.
            if (hit.GetComponentInParent<CourtyardPickupItem>() != null) continue;
            // Keeps the closest remaining hit.
            allowed = Mathf.Min(allowed, cameraHits[i].distance);
        }
        // Example: an offset of 3.3 with a hit at 1.0 and padding of 0.08 places the camera 0.92
        // from the anchor; the 0.05 floor keeps it off the anchor.
        return anchor + direction * Mathf.Max(0.05f, allowed - collisionPadding);
    }

    /// <summary>
    /// Third person looks from the camera to the same aim point that GetDesiredPosition used as its
    /// cast anchor.
    /// </summary>
    private Quaternion GetDesiredRotation(Vector3 cameraPosition)
    {
        if (IsFirstPerson) return target.rotation;

        CourtyardPlaygroundRide ride = CurrentRide;
        Vector3 lookTarget = ride != null && ride.HasStableCamera
            && ride.kind == CourtyardPlaygroundRide.Kind.Swing
            ? ride.CameraAnchor
            : FollowPosition + Vector3.up * lookHeight;
        return Quaternion.LookRotation(lookTarget - cameraPosition, Vector3.up);
    }

    /// <summary>
    /// Swaps every accessory/body renderer material for a per-instance dither
    /// wrapper. The original, potentially shared material is never mutated.
    /// The effect is deliberately limited to this local controlled-character graph.
    /// </summary>
    private void PrepareOwnerVisualFading()
    {
        // Does nothing when there are no visuals or when fading is already armed.
        if (ownerVisuals == null || ownerVisuals.Length == 0 || ownerVisualFadeStates.Count > 0) return;

        foreach (Renderer renderer in ownerVisuals)
        {
            if (renderer == null) continue;
            Material[] originals = renderer.sharedMaterials;
            // Slots whose source material is null stay null in the array of copies.
            Material[] wrappers = new Material[originals.Length];
            for (int slot = 0; slot < originals.Length; slot++)
            {
                Material source = originals[slot];
                if (source == null) continue;
                // A fresh material copy gives every character its own private shader
                // parameters while preserving its existing texture/color setup.
                Material wrapper = new(source);
                ConfigureDitherFadeMaterial(wrapper);
                wrappers[slot] = wrapper;
                // Colours are read once here; SetOpacity always scales from these stored values.
                ownerMaterialFadeStates.Add(new OwnerMaterialFadeState
                {
                    Material = wrapper,
                    HasBaseColor = wrapper.HasProperty("_BaseColor"),
                    BaseColor = wrapper.HasProperty("_BaseColor") ? wrapper.GetColor("_BaseColor") : Color.white,
                    HasColor = wrapper.HasProperty("_Color"),
                    Color = wrapper.HasProperty("_Color") ? wrapper.GetColor("_Color") : Color.white
                });
            }
            // The renderer is also forced visible, even if it was hidden before.
            renderer.sharedMaterials = wrappers;
            renderer.forceRenderingOff = false;
            renderer.enabled = true;

            // Keeps the original material array and shadow mode for ReleaseOwnerVisualFading to
            // restore.
            ownerVisualFadeStates.Add(new OwnerVisualFadeState {
                Renderer = renderer,
                OriginalMaterials = originals,
                FadeMaterials = wrappers,
                OriginalShadowCastingMode = renderer.shadowCastingMode
            });
        }
    }

    private void UpdateOwnerVisualOpacity()
    {
        // Does nothing until a target and visuals are bound.
        if (target == null || ownerVisuals == null || ownerVisuals.Length == 0) return;

        // One opacity is evaluated from the target root, so every owned
        // dither wrapper fades together.
        float distanceToOwner = Vector3.Distance(transform.position, target.position);
        // Example: with start 2.5 and transparent 0.75, the range is 1.75, so a distance of 1.625
        // gives an opacity of 0.5; anything under 0.75 gives 0.
        float range = Mathf.Max(0.001f, ownerVisualFadeStartDistance - ownerVisualFullyTransparentDistance);
        float opacity = Mathf.Clamp01((distanceToOwner - ownerVisualFullyTransparentDistance) / range);

        // In first person the avatar renders only its shadow; otherwise it fades
        // with the camera distance.
        float displayOpacity = IsFirstPerson ? 1f : opacity;
        foreach (OwnerVisualFadeState state in ownerVisualFadeStates)
        {
            if (state.Renderer == null) continue;
            // In first person each renderer casts only its shadow; otherwise its shadow mode
            // returns to the original.
            state.Renderer.shadowCastingMode = IsFirstPerson
                ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly
                : state.OriginalShadowCastingMode;
        }
        foreach (OwnerMaterialFadeState state in ownerMaterialFadeStates) state.SetOpacity(displayOpacity);
    }

    /// <summary>
    /// Restores each renderer, then destroys the copies made with new Material, and clears both
    /// lists so PrepareOwnerVisualFading can arm again.
    /// </summary>
    private void ReleaseOwnerVisualFading()
    {
        foreach (OwnerVisualFadeState state in ownerVisualFadeStates)
        {
            if (state.Renderer != null)
            {
                state.Renderer.sharedMaterials = state.OriginalMaterials;
                state.Renderer.shadowCastingMode = state.OriginalShadowCastingMode;
                state.Renderer.forceRenderingOff = false;
                state.Renderer.enabled = true;
            }
            foreach (Material material in state.FadeMaterials)
            {
                if (material != null) Destroy(material);
            }
        }
        ownerVisualFadeStates.Clear();
        ownerMaterialFadeStates.Clear();
    }

    private static void ConfigureDitherFadeMaterial(Material material)
    {
        Shader ditherShader = Resources.Load<Shader>(DitherFadeShaderResourcePath);
        if (ditherShader != null && ditherShader.isSupported) material.shader = ditherShader;

        // This local material remains in the opaque queue; the shader's dither
        // provides the visual fade.
        material.SetFloat("_Surface", 0f);
        // One/Zero blending with depth writes gives opaque output, and the keywords are turned off
        // so a source set up as transparent renders as opaque.
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        material.SetInt("_SrcBlendAlpha", (int)UnityEngine.Rendering.BlendMode.One);
        material.SetInt("_DstBlendAlpha", (int)UnityEngine.Rendering.BlendMode.Zero);
        material.SetInt("_ZWrite", 1);
        material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.DisableKeyword("_ALPHAMODULATE_ON");
        material.SetOverrideTag("RenderType", "Opaque");
        // Forces the Geometry queue whatever queue the source material used.
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
    }
}
