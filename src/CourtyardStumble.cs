using StarterAssets;
using UnityEngine;

namespace ZenteTro
{
    /// <summary>
    /// The player's knockdown: the body tips over along the push, slides a little, lies still and
    /// then gets up where it lies. Modelled on the dog's ragdoll, with the same down and recovery
    /// phases.
    /// </summary>
    [DefaultExecutionOrder(350)]
    public sealed class CourtyardStumble : MonoBehaviour
    {
        public float downSeconds = 2.6f;
        public float recoverySeconds = 0.7f;
        public float fallSeconds = 0.35f;

        private CourtyardPlayerBinding binding;
        private CharacterController controller;
        private FirstPersonController motor;
        private CourtyardBenchInteraction seating;
        private Transform visual;
        private Quaternion standingRotation;
        private Quaternion fallenRotation;
        private Vector3 slide;
        private float elapsed;
        private bool remote;

        public bool IsFallen { get; private set; }
        public bool Recovering { get; private set; }
        public int FallCount { get; private set; }

        private void Awake()
        {
            binding = GetComponent<CourtyardPlayerBinding>();
            controller = GetComponent<CharacterController>();
            motor = GetComponent<FirstPersonController>();
            seating = GetComponent<CourtyardBenchInteraction>();
        }

        private Transform Visual
        {
            get
            {
                if (visual == null && binding != null && binding.characterAnimator != null)
                    visual = binding.characterAnimator.transform;
                return visual;
            }
        }

        /// <summary>
        /// Knocks the player down along the impulse. Refused while already down (or getting up)
        /// and while seated.
        /// </summary>
        public bool TryKnockDown(Vector3 impulse)
        {
            if (IsFallen || (motor != null && motor.IsSeated) || (seating != null && seating.IsSeated)) return false;
            Vector3 flat = Vector3.ProjectOnPlane(impulse, Vector3.up);
            // A push with no horizontal part tips the body backwards.
            Vector3 direction = flat.sqrMagnitude > 0.0001f ? flat.normalized : -transform.forward;
            Fall(direction, Vector3.ClampMagnitude(flat, 5f));
            return true;
        }

        /// <summary>
        /// The replicated state on a remote avatar: its pose arrives over the network, so only the
        /// animator and the flag follow it.
        /// </summary>
        public void ApplyRemoteRagdoll(bool fallen)
        {
            remote = true;
            if (fallen == IsFallen) return;
            IsFallen = fallen;
            Recovering = false;
            if (fallen) FallCount++;
            if (binding != null && binding.characterAnimator != null) binding.characterAnimator.enabled = !fallen;
        }

        private void Fall(Vector3 direction, Vector3 push)
        {
            IsFallen = true;
            Recovering = false;
            elapsed = 0f;
            FallCount++;
            slide = push;
            if (Visual != null)
            {
                standingRotation = Visual.localRotation;
                // The body rotates about the axis across the push, so it lies along it.
                Vector3 axis = transform.InverseTransformDirection(Vector3.Cross(Vector3.up, direction));
                fallenRotation = Quaternion.AngleAxis(85f, axis) * standingRotation;
            }
            if (binding != null && binding.characterAnimator != null) binding.characterAnimator.enabled = false;
        }

        private void Update()
        {
            if (!IsFallen || remote) return;
            elapsed += Time.deltaTime;
            if (!Recovering)
            {
                // The push decays as the body slides along the ground.
                slide = Vector3.MoveTowards(slide, Vector3.zero, 6f * Time.deltaTime);
                if (controller != null && controller.enabled && slide.sqrMagnitude > 0f) controller.Move(slide * Time.deltaTime);
                if (elapsed >= downSeconds) { Recovering = true; elapsed = 0f; }
            }
            else if (elapsed >= recoverySeconds)
            {
                // Standing up happens where the body lies: the root has slid with it.
                IsFallen = Recovering = false;
                if (Visual != null) Visual.localRotation = standingRotation;
                if (binding != null && binding.characterAnimator != null) binding.characterAnimator.enabled = true;
            }
        }

        private void LateUpdate()
        {
            if (!IsFallen || remote || Visual == null) return;
            // SmoothStep eases the tip over and the blend back up.
            Quaternion pose = Recovering
                ? Quaternion.Slerp(fallenRotation, standingRotation, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / recoverySeconds)))
                : Quaternion.Slerp(standingRotation, fallenRotation, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / fallSeconds)));
            Visual.localRotation = pose;
        }
    }
}
