/*
 * Runs the in-game pause menu and its settings screens for the local player, drawn with
 * immediate-mode GUI in OnGUI. Escape toggles the menu through HandleEscape, unless the
 * seated-poses panel is open or the cheat menu is active. SetOpen keeps the menu and the cheat
 * menu from being open together and hands cursor capture to CourtyardPlayerBinding. The settings
 * view has three tabs: mouse sensitivity and camera, volume sliders from CourtyardAudioSettings,
 * and voice options from CourtyardVoiceSettings. Sensitivity is stored in PlayerPrefs as a 50–150
 * percentage and converted to the look multiplier only when it is applied.
 */
using ZenteTro.Multiplayer;
using StarterAssets;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZenteTro
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-200)]
    public sealed class CourtyardPauseMenu : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the player-visible percentage, not for the converted multiplier.
        /// </summary>
        private const string SensitivityKey = "ZenteTro.MouseSensitivity.Display";
        public const float DefaultDisplaySensitivity = 100f;

        private bool showingSettings;
        /// <summary>
        /// Selected toolbar tab: 0 is controls, 1 is audio, and any other value is voice.
        /// </summary>
        private int settingsTab;
        private CourtyardPlayerBinding binding;
        private StarterAssetsInputs inputs;
        private CourtyardCheatMenu cheatMenu;

        public bool IsOpen { get; private set; }
        public float DisplaySensitivity { get; private set; }

        /// <summary>
        /// Quadratic curve from percentage to look multiplier: 50 gives 8·0.25 = 2, 100 gives 8,
        /// and 150 gives 8·2.25 = 18.
        /// </summary>
        public float MouseSensitivity => 8f * Mathf.Pow(DisplaySensitivity / DefaultDisplaySensitivity, 2f);

        private void Awake()
        {
            binding = GetComponent<CourtyardPlayerBinding>();
            cheatMenu = GetComponent<CourtyardCheatMenu>();
            inputs = GetComponent<StarterAssetsInputs>();
            // Clamping here keeps an out-of-range stored value inside the slider's 50–150 range
            // before it is applied.
            DisplaySensitivity = Mathf.Clamp(PlayerPrefs.GetFloat(SensitivityKey, DefaultDisplaySensitivity), 50f, 150f);
            inputs.SetLookSensitivity(MouseSensitivity);
        }

        private void Update()
        {
            // Escape is ignored while the cheat menu is open, and also in the frame the cheat menu
            // toggled, so one key press is not handled by both menus.
            if (cheatMenu != null && (cheatMenu.IsOpen || cheatMenu.LastToggleFrame == Time.frameCount)) return;
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                HandleEscape();
        }

        /// <summary>
        /// Escape first closes the seated-poses panel if it is open, and only otherwise toggles
        /// this menu.
        /// </summary>
        public void HandleEscape()
        {
            var seatedPoses = GetComponent<CourtyardSeatedPoses>();
            if (seatedPoses != null && seatedPoses.IsOpen)
            {
                seatedPoses.SetOpen(false);
                return;
            }
            SetOpen(!IsOpen);
        }

        /// <summary>
        /// IsOpen must be set before Capture, because Capture refuses to lock the cursor while this
        /// menu reports open. Closing also returns to the main view and saves prefs.
        /// </summary>
        public void SetOpen(bool open)
        {
            IsOpen = open;
            // Opening this menu closes the cheat menu, so at most one of them stays open.
            if (open && cheatMenu != null && cheatMenu.IsOpen) cheatMenu.SetOpen(false);
            if (!open) showingSettings = false;
            binding.Capture(!open);
            if (!open) PlayerPrefs.Save();
        }

        /// <summary>
        /// Values are clamped to 50–150 and applied to the look input at once, so the slider takes
        /// effect while the menu is still open.
        /// </summary>
        public void SetDisplaySensitivity(float value)
        {
            DisplaySensitivity = Mathf.Clamp(value, 50f, 150f);
            inputs.SetLookSensitivity(MouseSensitivity);
            // Persist the player-visible percentage and convert only at use.
            PlayerPrefs.SetFloat(SensitivityKey, DisplaySensitivity);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Draws nothing while closed; when open it dims the whole screen, then draws a centered
        /// panel whose height depends on the current view.
        /// </summary>
        private void OnGUI()
        {
            if (!IsOpen) return;
            Color oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.58f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            // GUI.color is restored after each tinted fill so the labels and buttons drawn
            // afterwards keep the normal color.
            GUI.color = oldColor;

            // The panel keeps a 12-pixel margin on narrow screens: a 300-pixel-wide screen gives a
            // 276-pixel panel.
            float width = Mathf.Min(360f, Screen.width - 24f);
            float height = showingSettings ? 480f : 298f;
            Rect panel = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            GUI.color = new Color(0.10f, 0.12f, 0.14f, 0.96f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = oldColor;
            GUI.Box(panel, showingSettings ? "НАСТРОЙКИ" : "МЕНЮ");

            if (showingSettings)
            {
                DrawSettings(panel);
                return;
            }

            DrawMainMenu(panel);
        }

        private void DrawMainMenu(Rect panel)
        {
            GUI.Label(new Rect(panel.x + 28f, panel.y + 42f, panel.width - 56f, 22f), "Двор · управление и настройки");
            if (GUI.Button(new Rect(panel.x + 28f, panel.y + 78f, panel.width - 56f, 38f), "Вернуться в игру")) SetOpen(false);
            if (GUI.Button(new Rect(panel.x + 28f, panel.y + 126f, panel.width - 56f, 38f), "Настройки")) showingSettings = true;
            // Leaving for the main menu needs an active session; with no CourtyardSession instance
            // the button does nothing.
            if (GUI.Button(new Rect(panel.x + 28f, panel.y + 174f, panel.width - 56f, 38f), "В главное меню") && CourtyardSession.Instance != null)
                CourtyardSession.Instance.Leave();
            if (GUI.Button(new Rect(panel.x + 28f, panel.y + 222f, panel.width - 56f, 38f), "Выйти из игры"))
            {
                // Prefs are saved before quitting so a changed setting is not lost.
                PlayerPrefs.Save();
                Application.Quit();
            }
        }

        private void DrawSettings(Rect panel)
        {
            settingsTab = GUI.Toolbar(new Rect(panel.x + 28f, panel.y + 38f, panel.width - 56f, 30f),
                settingsTab, new[] { "Управление", "Звук", "Голос" });
            if (settingsTab == 0) DrawControlSettings(panel);
            else if (settingsTab == 1) DrawAudioSettings(panel);
            else DrawVoiceSettings(panel);

            if (GUI.Button(new Rect(panel.x + 28f, panel.y + 418f, panel.width - 56f, 38f), "Назад"))
            {
                PlayerPrefs.Save();
                showingSettings = false;
            }
        }

        private void DrawControlSettings(Rect panel)
        {
            GUI.Label(new Rect(panel.x + 28f, panel.y + 90f, panel.width - 56f, 22f), "Чувствительность мыши");
            // The slider is drawn from the current value each pass, and SetDisplaySensitivity,
            // which writes and saves prefs, is called only when the value actually moved.
            float value = GUI.HorizontalSlider(new Rect(panel.x + 28f, panel.y + 126f, panel.width - 56f, 20f),
                DisplaySensitivity, 50f, 150f);
            if (!Mathf.Approximately(value, DisplaySensitivity)) SetDisplaySensitivity(value);
            GUI.Label(new Rect(panel.x + 28f, panel.y + 152f, panel.width - 56f, 22f), $"{Mathf.RoundToInt(DisplaySensitivity)}  (50 — 150)");

            if (GUI.Button(new Rect(panel.x + 28f, panel.y + 194f, panel.width - 56f, 32f), "По умолчанию — 100"))
                SetDisplaySensitivity(DefaultDisplaySensitivity);

            // Camera options appear only when the bound follow camera carries a
            // ThirdPersonCameraFollow.
            ThirdPersonCameraFollow cameraFollow = binding.followCamera != null
                ? binding.followCamera.GetComponent<ThirdPersonCameraFollow>() : null;
            if (cameraFollow != null)
            {
                string modeText = cameraFollow.IsFirstPerson ? "От первого лица" : "От третьего лица";
                if (GUI.Button(new Rect(panel.x + 28f, panel.y + 250f, panel.width - 56f, 32f), modeText))
                    cameraFollow.SetFirstPerson(!cameraFollow.IsFirstPerson);
                GUI.Label(new Rect(panel.x + 28f, panel.y + 290f, panel.width - 56f, 22f), "C / нажатие правого стика — сменить вид");
                GUI.Label(new Rect(panel.x + 28f, panel.y + 324f, panel.width - 56f, 22f), $"FOV первого лица: {Mathf.RoundToInt(cameraFollow.FirstPersonFov)}°");
                // First-person FOV is edited in the 60–110 degree range, and the reset button sets
                // the camera's default constant.
                float fov = GUI.HorizontalSlider(new Rect(panel.x + 28f, panel.y + 351f, panel.width - 56f, 20f),
                    cameraFollow.FirstPersonFov, 60f, 110f);
                if (!Mathf.Approximately(fov, cameraFollow.FirstPersonFov)) cameraFollow.SetFirstPersonFov(fov);
                if (GUI.Button(new Rect(panel.x + 28f, panel.y + 377f, panel.width - 56f, 28f), "Сбросить FOV — 85°"))
                    cameraFollow.SetFirstPersonFov(ThirdPersonCameraFollow.DefaultFirstPersonFov);
            }
        }

        private void DrawAudioSettings(Rect panel)
        {
            float x = panel.x + 28f, width = panel.width - 56f;
            DrawVolumeSlider(x, panel.y + 82f, width, "Общая громкость", CourtyardAudioSettings.MasterVolume,
                CourtyardAudioSettings.SetMasterVolume);
            // This slider and the one on the voice tab both edit CourtyardVoiceSettings.Volume, so
            // they always show the same value.
            DrawVolumeSlider(x, panel.y + 128f, width, "Голосовой чат", CourtyardVoiceSettings.Volume, CourtyardVoiceSettings.SetVolume);
            DrawVolumeSlider(x, panel.y + 174f, width, "Шаги", CourtyardAudioSettings.FootstepsVolume,
                CourtyardAudioSettings.SetFootstepsVolume);
            DrawVolumeSlider(x, panel.y + 220f, width, "Дождь и капли", CourtyardAudioSettings.RainVolume,
                CourtyardAudioSettings.SetRainVolume);
            DrawVolumeSlider(x, panel.y + 266f, width, "Удары и реакции персонажа", CourtyardAudioSettings.CombatVolume,
                CourtyardAudioSettings.SetCombatVolume);
            DrawVolumeSlider(x, panel.y + 312f, width, "Собаки", CourtyardAudioSettings.DogsVolume,
                CourtyardAudioSettings.SetDogsVolume);
            // Mute is written only when the toggle differs from the stored flag, so prefs are not
            // written on every GUI pass.
            bool muted = GUI.Toggle(new Rect(x, panel.y + 365f, width, 24f), CourtyardAudioSettings.Muted,
                "Выключить весь звук");
            if (muted != CourtyardAudioSettings.Muted) CourtyardAudioSettings.SetMuted(muted);
            GUI.Label(new Rect(x, panel.y + 390f, width, 22f), "0% — выбранный звук выключен");
        }

        /// <summary>
        /// Shows a 0–1 volume as a rounded percentage (0.374 shows 37%) and calls the setter only
        /// when the slider moved.
        /// </summary>
        private static void DrawVolumeSlider(float x, float y, float width, string label,
            float current, System.Action<float> set)
        {
            GUI.Label(new Rect(x, y, width, 22f), $"{label}: {Mathf.RoundToInt(current * 100f)}%");
            float value = GUI.HorizontalSlider(new Rect(x, y + 25f, width, 18f), current, 0f, 1f);
            if (!Mathf.Approximately(value, current)) set(value);
        }

        private void DrawVoiceSettings(Rect panel)
        {
            float x = panel.x + 28f, width = panel.width - 56f;
            GUI.Label(new Rect(x, panel.y + 82f, width, 22f), $"Громкость голосов: {Mathf.RoundToInt(CourtyardVoiceSettings.Volume * 100f)}%");
            float volume = GUI.HorizontalSlider(new Rect(x, panel.y + 112f, width, 20f), CourtyardVoiceSettings.Volume, 0f, 1f);
            if (!Mathf.Approximately(volume, CourtyardVoiceSettings.Volume)) CourtyardVoiceSettings.SetVolume(volume);

            bool muted = GUI.Toggle(new Rect(x, panel.y + 139f, width, 24f), CourtyardVoiceSettings.MicrophoneMuted, "Выключить мой микрофон");
            if (muted != CourtyardVoiceSettings.MicrophoneMuted) CourtyardVoiceSettings.SetMuted(muted);

            // An empty device name means the system default microphone.
            string device = CourtyardVoiceSettings.Device;
            if (GUI.Button(new Rect(x, panel.y + 175f, width, 30f), string.IsNullOrEmpty(device) ? "Микрофон: системный" : device))
            {
                // Each press moves to the next device. IndexOf returns -1 for the default or an
                // unknown name, so the first device is chosen next; after the last device it wraps
                // back to the default. With no devices the result is always the default.
                var devices = Microphone.devices;
                int next = System.Array.IndexOf(devices, device) + 1;
                CourtyardVoiceSettings.SetDevice(next >= devices.Length ? "" : devices[next]);
            }
            GUI.Label(new Rect(x, panel.y + 216f, width, 42f), "Удерживайте V в игре, чтобы говорить.\nВ меню и вне окна микрофон выключен.");

            var voice = CourtyardVoiceService.Instance;
            int row = 0;
            // One mute toggle per remote player, stacked 34 pixels apart. The local player and
            // null entries are skipped, and no toggles appear when there is no voice service.
            foreach (var remote in CourtyardNetworkPlayer.Players)
            {
                if (remote == null || remote.IsOwner || voice == null) continue;
                bool muteRemote = voice.IsMuted(remote.OwnerClientId);
                bool newValue = GUI.Toggle(new Rect(x, panel.y + 273f + row++ * 34, width, 26f),
                    muteRemote, "Не слышать: " + remote.DisplayName.Value);
                if (newValue != muteRemote) voice.SetMuted(remote.OwnerClientId, newValue);
            }
            GUI.Label(new Rect(x, panel.y + 378f, width, 24f), "Рядом — ясно · вдали — тише");
        }

        /// <summary>
        /// Disabling saves prefs and resets the menu flags directly, without going through SetOpen,
        /// so cursor capture is not touched here.
        /// </summary>
        private void OnDisable()
        {
            PlayerPrefs.Save();
            IsOpen = false;
            showingSettings = false;
        }
    }
}
