using StarterAssets;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Drives a player's Animator from its movement. The movement is either supplied
/// explicitly through SetSynchronizedMotion or inferred from the transform's change in position.
/// </summary>
public sealed class NetworkCharacterAnimator : MonoBehaviour
{
    /// <summary>
    /// Parameter IDs are hashed once so the per-frame SetBool and SetFloat calls skip string
    /// lookups.
    /// </summary>
    private static readonly int Grounded = Animator.StringToHash("Grounded");
    private static readonly int MoveX = Animator.StringToHash("MoveX");
    private static readonly int MoveY = Animator.StringToHash("MoveY");

    [SerializeField] private FirstPersonController motor;
    [SerializeField] private Animator animator;
    [SerializeField] private float runSpeed = 6f;
    [SerializeField] private float walkingPlaybackSpeed = 1f;
    [SerializeField] private float sprintPlaybackSpeed = 1.75f;
    [SerializeField] private float backwardDiagonalPlaybackMultiplier = 2.1f;
    [SerializeField] private float playbackSpeedResponse = 12f;

    private Vector3 previousPosition;
    private Vector2 moveDirection;
    private float speedRatio;
    private bool usesSynchronizedMotion;

    public Vector2 MoveDirection => moveDirection;
    public float SpeedRatio => speedRatio;

    public void Configure(Animator targetAnimator)
    {
        animator = targetAnimator;
        motor = GetComponent<FirstPersonController>();
        // Movement comes from the character controller, not from authored root motion.
        animator.applyRootMotion = false;
    }

    /// <summary>
    /// Uses the supplied movement instead of inferring direction from position delta.
    /// </summary>
    public void SetSynchronizedMotion(Vector2 direction, float normalizedSpeed)
    {
        usesSynchronizedMotion = true;
        // Only vectors longer than one are normalized; shorter input keeps its length so partial
        // stick deflection still blends partway.
        moveDirection = direction.sqrMagnitude > 1f ? direction.normalized : direction;
        speedRatio = Mathf.Clamp01(normalizedSpeed);
    }

    public void UseLocalMotion()
    {
        usesSynchronizedMotion = false;
        // Resetting the sample point stops the first local frame from reading the whole gap since
        // the last local sample as one frame's movement.
        previousPosition = transform.position;
    }

    /// <summary>
    /// Without this reset the first Update after enabling would treat any teleport while disabled
    /// as velocity.
    /// </summary>
    private void OnEnable() => previousPosition = transform.position;

    private void Update()
    {
        if (animator == null) return;

        // Seated characters get a neutral pose at normal speed, and the position is still tracked
        // so standing up does not produce a velocity spike.
        if (motor != null && motor.IsSeated)
        {
            previousPosition = transform.position;
            moveDirection = Vector2.zero;
            speedRatio = 0f;
            animator.SetBool(Grounded, true);
            animator.SetFloat(MoveX, 0f);
            animator.SetFloat(MoveY, 0f);
            animator.speed = 1f;
            return;
        }

        if (!usesSynchronizedMotion)
        {
            // Compute the velocity from the transform, then present it in the
            // character-local axis expected by blend-tree animators.
            Vector3 velocity = (transform.position - previousPosition) / Mathf.Max(Time.deltaTime, 0.0001f);
            previousPosition = transform.position;
            float speed = new Vector2(velocity.x, velocity.z).magnitude;
            Vector3 local = transform.InverseTransformDirection(velocity);
            // Below 0.05 units per second the direction is zeroed so jitter does not twitch the
            // blend tree. Outside first person every motion maps to forward, since the body turns
            // to face travel.
            moveDirection = speed <= 0.05f
                ? Vector2.zero
                : motor != null && motor.IsFirstPerson ? new Vector2(local.x, local.z).normalized : Vector2.up;
            // Example: with runSpeed 6, moving at 3 units per second gives a ratio of 0.5.
            speedRatio = Mathf.Clamp01(speed / runSpeed);
        }

        if (motor != null) animator.SetBool(Grounded, motor.Grounded);
        // Smooth the sample before it reaches Animator so directional blend trees
        // do not snap between updates.
        animator.SetFloat(MoveX, moveDirection.x, 0.08f, Time.deltaTime);
        animator.SetFloat(MoveY, moveDirection.y, 0.08f, Time.deltaTime);

        // Match locomotion clip playback to the movement: walk speed at 1.0,
        // sprint at 1.75, and backward diagonals multiplied by 2.1.
        // Blending avoids an abrupt playback-rate snap between walk and sprint.
        float targetPlaybackSpeed = speedRatio < 0.01f
            ? 1f
            : Mathf.Lerp(walkingPlaybackSpeed, sprintPlaybackSpeed, speedRatio);
        // Both components must pass 0.25, so straight backward or pure strafing keeps the plain
        // rate.
        if (moveDirection.y < -0.25f && Mathf.Abs(moveDirection.x) > 0.25f)
            targetPlaybackSpeed *= backwardDiagonalPlaybackMultiplier;
        // Jump/fall plays at normal speed during airtime.
        if (motor != null && !motor.Grounded) targetPlaybackSpeed = 1f;
        // This exponential factor makes smoothing frame-rate independent. At response 12 and 60
        // fps it is about 0.18 of the remaining gap per frame.
        float responseBlend = 1f - Mathf.Exp(-playbackSpeedResponse * Time.deltaTime);
        animator.speed = Mathf.Lerp(animator.speed, targetPlaybackSpeed, responseBlend);
    }
}
