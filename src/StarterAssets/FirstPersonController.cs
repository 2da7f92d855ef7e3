using UnityEngine;

namespace StarterAssets
{
    /// <summary>
    /// Walks, sprints and jumps the CharacterController from StarterAssetsInputs; look turns the
    /// body and pitches the camera target.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class FirstPersonController : MonoBehaviour
    {
        [Header("Player")]
        public float MoveSpeed = 4.0f;
        public float SprintSpeed = 6.0f;
        public float RotationSpeed = 1.0f;
        public float SpeedChangeRate = 10.0f;

        [Space(10)]
        public float JumpHeight = 1.2f;
        public float Gravity = -15.0f;

        [Space(10)]
        public float JumpTimeout = 0.1f;

        [Header("Player Grounded")]
        public bool Grounded = true;

        [Header("Cinemachine")]
        public GameObject CinemachineCameraTarget;
        public float TopClamp = 90.0f;
        public float BottomClamp = -90.0f;

        private float cameraTargetPitch;
        private float speed;
        private float verticalVelocity;
        private const float TerminalVelocity = 53.0f;
        private float jumpTimeoutDelta;

        private CharacterController controller;
        private StarterAssetsInputs input;
        private ZenteTro.CourtyardStumble stumble;
        private ThirdPersonCameraFollow cameraFollow;

        /// <summary>The follow camera's mode.</summary>
        public bool IsFirstPerson
        {
            get
            {
                if (cameraFollow == null && Camera.main != null) cameraFollow = Camera.main.GetComponent<ThirdPersonCameraFollow>();
                return cameraFollow != null && cameraFollow.IsFirstPerson;
            }
        }

        public bool IsRagdoll => stumble != null && stumble.IsFallen;

        public bool IsSeated { get; private set; }

        /// <summary>A seated player neither moves nor falls; standing up starts from rest.</summary>
        public void SetSeated(bool value)
        {
            IsSeated = value;
            speed = 0f;
            verticalVelocity = 0f;
            // The press that stands the player up is used up and does not also jump.
            if (!value && input != null) input.jump = false;
        }

        private void Awake()
        {
            controller = GetComponent<CharacterController>();
            input = GetComponent<StarterAssetsInputs>();
            stumble = GetComponent<ZenteTro.CourtyardStumble>();
        }

        private void Start()
        {
            jumpTimeoutDelta = JumpTimeout;
        }

        private void Update()
        {
            if (IsSeated || !controller.enabled) return;
            JumpAndGravity();
            Move();
            Grounded = controller.isGrounded;
        }

        private void LateUpdate()
        {
            // A seated player still looks around (to aim at a car's controls); only movement stops.
            if (!IsRagdoll) CameraRotation();
        }

        private void CameraRotation()
        {
            if (input.look.sqrMagnitude < 0.0001f) return;
            // Mouse motion is already a per-frame amount, so it is not scaled by delta time.
            // Moving the mouse up looks up.
            cameraTargetPitch = Mathf.Clamp(cameraTargetPitch - input.look.y * RotationSpeed, BottomClamp, TopClamp);
            if (CinemachineCameraTarget != null)
                CinemachineCameraTarget.transform.localRotation = Quaternion.Euler(cameraTargetPitch, 0f, 0f);
            transform.Rotate(Vector3.up * input.look.x * RotationSpeed);
        }

        private void Move()
        {
            // A fallen player cannot steer; gravity still acts.
            Vector2 move = IsRagdoll ? Vector2.zero : input.move;
            float targetSpeed = move == Vector2.zero ? 0f : input.sprint ? SprintSpeed : MoveSpeed;
            float inputMagnitude = Mathf.Min(1f, move.magnitude);
            speed = Mathf.MoveTowards(speed, targetSpeed * inputMagnitude, SpeedChangeRate * Mathf.Max(MoveSpeed, 1f) * Time.deltaTime);
            Vector3 direction = move == Vector2.zero ? Vector3.zero
                : (transform.right * move.x + transform.forward * move.y).normalized;
            controller.Move(direction * (speed * Time.deltaTime) + new Vector3(0f, verticalVelocity, 0f) * Time.deltaTime);
        }

        private void JumpAndGravity()
        {
            if (Grounded)
            {
                // A small downward speed keeps the controller pressed onto the ground.
                if (verticalVelocity < 0f) verticalVelocity = -2f;
                if (input.jump && jumpTimeoutDelta <= 0f && !IsRagdoll)
                    verticalVelocity = Mathf.Sqrt(JumpHeight * -2f * Gravity);
                if (jumpTimeoutDelta >= 0f) jumpTimeoutDelta -= Time.deltaTime;
            }
            else
            {
                jumpTimeoutDelta = JumpTimeout;
                // Jump only counts while grounded.
                input.jump = false;
            }
            if (verticalVelocity < TerminalVelocity) verticalVelocity += Gravity * Time.deltaTime;
        }
    }
}
