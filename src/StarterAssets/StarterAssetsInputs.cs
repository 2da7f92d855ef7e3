using UnityEngine;
using UnityEngine.InputSystem;

namespace StarterAssets
{
    /// <summary>
    /// The character's input values, set by PlayerInput's messages and by the game's own code.
    /// </summary>
    public class StarterAssetsInputs : MonoBehaviour
    {
        [Header("Character Input Values")]
        public Vector2 move;
        public Vector2 look;
        public bool jump;
        public bool sprint;

        [Header("Mouse Cursor Settings")]
        public bool cursorLocked = true;
        public bool cursorInputForLook = true;

        /// <summary>
        /// Look input is scaled by the pause menu's multiplier, 8 at the default 100 %, so one
        /// pixel of mouse motion turns the view by 0.4 degrees.
        /// </summary>
        private float lookSensitivity = 8f;
        private const float DegreesPerPixel = 0.05f;

        public void SetLookSensitivity(float value) => lookSensitivity = value;

        public void OnMove(InputValue value) => MoveInput(value.Get<Vector2>());

        public void OnLook(InputValue value)
        {
            if (cursorInputForLook) LookInput(value.Get<Vector2>() * lookSensitivity * DegreesPerPixel);
        }

        public void OnJump(InputValue value) => JumpInput(value.isPressed);

        public void OnSprint(InputValue value) => SprintInput(value.isPressed);

        public void MoveInput(Vector2 newMoveDirection) => move = newMoveDirection;

        public void LookInput(Vector2 newLookDirection) => look = newLookDirection;

        public void JumpInput(bool newJumpState) => jump = newJumpState;

        public void SprintInput(bool newSprintState) => sprint = newSprintState;
    }
}
