/*
 * Locks the cursor for the local player and routes player input through the menus, sitting between
 * StarterAssetsInputs and the pause, cheat and seated-pose menus. MenuBlocksInput combines their
 * open states; while it is true, or the cursor is not captured, movement, look, jump and sprint
 * are zeroed every frame. Capture locks or frees the cursor, but it never locks while the pause or
 * cheat menu is open. Losing window focus opens the pause menu.
 */
using ZenteTro.Multiplayer;
using StarterAssets;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZenteTro
{
    [DefaultExecutionOrder(-150)]
    [RequireComponent(typeof(CourtyardStumble))]
    public sealed class CourtyardPlayerBinding : MonoBehaviour
    {
        public Animator characterAnimator;
        public Transform cameraTarget;
        public Camera followCamera;

        private StarterAssetsInputs inputs;
        private CourtyardPauseMenu pauseMenu;
        private CourtyardCheatMenu cheatMenu;
        private CourtyardSeatedPoses seatedPoses;
        private bool captured;

        /// <summary>
        /// Also true in the frame a menu consumed input or toggled, so that same press does not
        /// reach the character.
        /// </summary>
        public bool MenuBlocksInput => (seatedPoses != null && (seatedPoses.IsOpen || seatedPoses.LastInputFrame == Time.frameCount))
            || (pauseMenu != null && pauseMenu.IsOpen)
            || (cheatMenu != null && (cheatMenu.IsOpen || cheatMenu.LastToggleFrame == Time.frameCount));

        public bool IsCaptured => captured;

        private void Awake()
        {
            inputs = GetComponent<StarterAssetsInputs>();
            pauseMenu = GetComponent<CourtyardPauseMenu>();
            cheatMenu = GetComponent<CourtyardCheatMenu>();
            seatedPoses = GetComponent<CourtyardSeatedPoses>();
            // Hands the character animator to NetworkCharacterAnimator during Awake.
            GetComponent<NetworkCharacterAnimator>().Configure(characterAnimator);
        }

        private void OnEnable()
        {
            if (followCamera == null) followCamera = Camera.main;
            // Falls back to the main camera when none is assigned, and points the follow camera at
            // the target and the character's renderers.
            if (followCamera != null)
                followCamera.GetComponent<ThirdPersonCameraFollow>().Bind(cameraTarget, characterAnimator.GetComponentsInChildren<Renderer>());
            Capture(true);
        }

        private void Update()
        {
            // A left click recaptures the cursor when no menu blocks input.
            if (!captured && !MenuBlocksInput && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                Capture(true);

            if (!captured || MenuBlocksInput)
            {
                inputs.MoveInput(Vector2.zero);
                inputs.LookInput(Vector2.zero);
                inputs.JumpInput(false);
                inputs.SprintInput(false);
            }
        }

        public void Capture(bool value)
        {
            // Locking is refused while the pause or cheat menu is open: Capture(true) with the
            // pause menu open leaves the cursor free.
            value &= (pauseMenu == null || !pauseMenu.IsOpen) && (cheatMenu == null || !cheatMenu.IsOpen);
            captured = value;
            inputs.cursorLocked = value;
            inputs.cursorInputForLook = value;
            Cursor.lockState = value ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !value;
            // Inputs are cleared on every change so no move or look value carries over from before
            // the switch.
            inputs.MoveInput(Vector2.zero);
            inputs.LookInput(Vector2.zero);
            inputs.JumpInput(false);
            inputs.SprintInput(false);
        }

        private void OnApplicationFocus(bool focused)
        {
            if (!isActiveAndEnabled) return;
            if (!focused && inputs != null)
            {
                // Losing focus opens the pause menu, whose SetOpen releases the cursor; without a
                // pause menu the cursor is freed directly.
                if (pauseMenu != null) pauseMenu.SetOpen(true);
                else Capture(false);
            }
        }

        private void OnDisable()
        {
            // Releases the cursor only if it was captured and inputs were resolved in Awake.
            if (inputs != null && captured) Capture(false);
        }
    }
}
