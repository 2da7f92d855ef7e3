/*
 * Third-person character control: each frame it reads keyboard, mouse and gamepad, moves a
 * CharacterController relative to the camera yaw, and places an orbit camera in LateUpdate once
 * movement is done. yaw and pitch are written by input and read by both movement and camera.
 * Pressing Escape, losing focus or disabling the component frees the cursor and blocks input, and
 * a left click locks it again. Falling below y -5 sends the character back to spawnPoint.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZenteTro {
[RequireComponent(typeof(CharacterController))]
public sealed class CourtyardThirdPerson : MonoBehaviour
{
    public float moveSpeed = 3.1f;
    public float sprintSpeed = 5.5f;
    public float jumpHeight = 1.05f;
    public float gravity = -22f;
    public float mouseSensitivity = 0.12f;
    public float cameraDistance = 4.3f;
    public float cameraHeight = 1.45f;
    public Camera followCamera;
    public Animator animator;
    public Vector3 spawnPoint;

    CharacterController controller;
    float verticalSpeed;
    float currentSpeed;
    float yaw;
    float pitch = 14f;
    float actualDistance;
    bool inputReleased;
    readonly RaycastHit[] cameraHits=new RaycastHit[24];

    public bool IsGrounded => controller != null && controller.isGrounded;

    void Awake()
    {
        controller = GetComponent<CharacterController>();
        if (followCamera == null) followCamera = Camera.main;
        // A zero vector counts as unset, so a spawn point set exactly at the origin is replaced by
        // the starting position.
        if (spawnPoint == Vector3.zero) spawnPoint = transform.position;
        yaw = transform.eulerAngles.y;
        actualDistance = cameraDistance;
    }

    void Start()
    {
        SetInputReleased(false);
        // A deltaTime of zero makes the camera snap straight to its target distance instead of
        // easing toward it.
        UpdateCamera(0);
    }

    void Update()
    {
        var keyboard = Keyboard.current;
        var mouse = Mouse.current;
        var gamepad = Gamepad.current;
        if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            SetInputReleased(true);
        if (inputReleased && mouse != null && mouse.leftButton.wasPressedThisFrame)
            SetInputReleased(false);

        var rawInput = Vector2.zero;
        bool sprint = false, jump = false;
        if (!inputReleased)
        {
            if (keyboard != null) {
                rawInput=new Vector2((keyboard.dKey.isPressed?1:0)-(keyboard.aKey.isPressed?1:0),(keyboard.wKey.isPressed?1:0)-(keyboard.sKey.isPressed?1:0));
                sprint = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;jump = keyboard.spaceKey.wasPressedThisFrame;
            }
            if (gamepad != null) {
                // The stick replaces keyboard input only when it is pushed further; the two inputs
                // are never added together, so diagonals can't stack.
                if (gamepad.leftStick.ReadValue().sqrMagnitude > rawInput.sqrMagnitude) rawInput = gamepad.leftStick.ReadValue();
                sprint |= gamepad.leftStickButton.isPressed;jump |= gamepad.buttonSouth.wasPressedThisFrame;
                // Stick look is scaled by frame time, up to 130 degrees per second at full tilt,
                // while mouse delta below is already a per-frame movement.
                var look = gamepad.rightStick.ReadValue() * (130f * Time.deltaTime); yaw += look.x; pitch -= look.y;
            }
            if (mouse != null) {
                var delta = mouse.delta.ReadValue() * mouseSensitivity;
                yaw += delta.x; pitch -= delta.y;
                cameraDistance = Mathf.Clamp(cameraDistance - mouse.scroll.ReadValue().y * 0.003f, 2.2f, 7f);
            }
            pitch = Mathf.Clamp(pitch, -25f, 65f);
        }
        // Runs even while input is released, with zero input, so gravity and slowing down still
        // apply.
        MoveCharacter(rawInput, sprint, jump, Time.deltaTime);
        if (transform.position.y < -5f) Respawn();
    }

    static readonly int Speed = Animator.StringToHash("Speed"), Grounded = Animator.StringToHash("Grounded");

    public void MoveCharacter(Vector2 input, bool sprint, bool jump, float deltaTime)
    {
        if (controller == null) controller = GetComponent<CharacterController>();
        // A keyboard diagonal (1,1) has length 1.414, and clamping it to 1 stops diagonal movement
        // from being faster.
        input = Vector2.ClampMagnitude(input, 1f);
        var camRotation = Quaternion.Euler(0, yaw, 0);
        var moveDir = camRotation * new Vector3(input.x, 0, input.y);
        float targetSpeed = input.magnitude * (sprint ? sprintSpeed : moveSpeed);
        // Speed changes by at most 18 units per second each second, so reaching a sprint of 5.5
        // from a standstill takes about 0.31 s.
        currentSpeed = Mathf.MoveTowards(currentSpeed, targetSpeed, 18f * deltaTime);
        if (moveDir.sqrMagnitude > 0.001f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(moveDir), 1f - Mathf.Exp(-14f * deltaTime));

        // A small downward speed keeps the controller pressed to the ground so isGrounded stays
        // true on slopes and steps.
        if (controller.isGrounded && verticalSpeed < 0) verticalSpeed = -2f;
        // v = sqrt(2·g·h): with a height of 1.05 and gravity -22 this gives about 6.8 upward.
        if (jump && controller.isGrounded) verticalSpeed = Mathf.Sqrt(jumpHeight * -2f * gravity);
        verticalSpeed += gravity * deltaTime;

        var before = transform.position;
        var velocity = moveDir.normalized * currentSpeed + Vector3.up * verticalSpeed;
        controller.Move(velocity * deltaTime);

        if (animator != null && animator.runtimeAnimatorController != null)
        {
            // Speed is taken from the distance actually moved, so walking into a wall reports
            // little speed to the animator.
            var motion = transform.position - before; motion.y = 0;
            animator.SetFloat(Speed, motion.magnitude / Mathf.Max(deltaTime, 0.0001f), 0.12f, deltaTime);
            animator.SetBool(Grounded, controller.isGrounded);
        }
    }

    void LateUpdate() { UpdateCamera(Time.deltaTime); }

    public void UpdateCamera(float deltaTime)
    {
        if (followCamera == null) return;
        var pivot = transform.position + Vector3.up * cameraHeight;
        var rotation = Quaternion.Euler(pitch, yaw, 0);
        var direction = -(rotation * Vector3.forward);
        float target = cameraDistance;
        int hitCount = Physics.SphereCastNonAlloc(pivot, 0.23f, direction, cameraHits, cameraDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        // Skips hits on the character's own hierarchy; otherwise it pulls the camera 0.08 in front
        // of the hit, but never closer than 0.15.
        for (int i=0;i<hitCount;i++) if(!cameraHits[i].transform.IsChildOf(transform)) target=Mathf.Min(target,Mathf.Max(0.15f,cameraHits[i].distance-0.08f));
        // The camera jumps in at once when blocked but eases back out, so it never clips through
        // geometry while moving out.
        actualDistance=target<actualDistance || deltaTime==0?target:Mathf.Lerp(actualDistance,target,1f-Mathf.Exp(-8f*deltaTime));
        followCamera.transform.SetPositionAndRotation(pivot + direction * actualDistance, rotation);
    }

    public void Respawn()
    {
        // An enabled CharacterController would override a direct position change, so it is turned
        // off around the teleport.
        controller.enabled = false;
        transform.position = spawnPoint;
        controller.enabled = true;
        currentSpeed = verticalSpeed = 0;
    }

    void SetInputReleased(bool value)
    {
        inputReleased = value;
        Cursor.lockState = value ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = value;
    }

    /// <summary>
    /// Losing focus frees the cursor, so the player gets it back after switching to another window.
    /// </summary>
    void OnApplicationFocus(bool focused) { if (!focused) SetInputReleased(true); }
    void OnDisable() { SetInputReleased(true); }

    void OnGUI()
    {
        GUI.Box(new Rect(14, Screen.height - 42, 660, 28),
            inputReleased ? "Click to control character  |  WASD move  |  Shift sprint  |  Space jump"
                : "WASD move  |  Mouse orbit  |  Shift sprint  |  Space jump  |  Wheel zoom  |  Esc cursor");
    }
}
}
