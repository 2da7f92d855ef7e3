/*
 * A Ctrl+Shift+Q overlay, drawn with IMGUI, that shows optional coordinate and FPS readouts and,
 * while open, a panel for editing the environment's time of day and weather. Update polls the
 * keyboard and rebuilds the cached HUD strings every 0.2 s of unscaled time, so OnGUI only draws
 * text it does not have to format on each GUI event. SetOpen works with the sibling pause menu and
 * player binding: opening closes the pause menu, and input capture is handed back only when
 * neither menu stays open. The two display toggles persist through PlayerPrefs; they are read in
 * Awake and written on close and on disable.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZenteTro
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-250)]
    public sealed class CourtyardCheatMenu : MonoBehaviour
    {
        /// <summary>
        /// Indexed by the integer value of CourtyardEnvironment.Weather in DrawEnvironment, so a
        /// weather value outside 0–2 would throw IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] WeatherNames = { "Ясно", "Дождь", "Дождь с ветром" };
        /// <summary>
        /// Set in the inspector or, if left empty, found in the scene during Awake; it may still be
        /// null, and then the panel shows a notice instead of the controls.
        /// </summary>
        public CourtyardEnvironment environment;
        private CourtyardPlayerBinding binding;
        private CourtyardPauseMenu pause;
        /// <summary>
        /// Counts down in unscaled seconds; when it reaches zero the HUD strings are rebuilt and it
        /// resets to 0.2.
        /// </summary>
        private float hudTimer;
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Time.frameCount of the most recent real open or close; stays -1 until the first change.
        /// </summary>
        public int LastToggleFrame { get; private set; } = -1;
        public bool ShowCoordinates { get; set; }
        public bool ShowFps { get; set; }
        /// <summary>
        /// Smoothed frame duration, seeded with 1/60 so the first readout is near 60 FPS rather
        /// than a division by zero.
        /// </summary>
        private float frameSeconds = 1.0f / 60.0f;
        private string fpsText = "FPS —";
        private string coordinatesText = "";
        private Vector2 scroll;
        /// <summary>
        /// Built lazily on the first OnGUI, because GUI.skin may only be read inside OnGUI.
        /// </summary>
        private GUIStyle heading, section, label, button, toggle, hud;

        private void Awake()
        {
            // Both are looked up on this same GameObject and may be missing; every use checks for
            // null.
            binding = GetComponent<CourtyardPlayerBinding>();
            pause = GetComponent<CourtyardPauseMenu>();
            if (environment == null) environment = FindFirstObjectByType<CourtyardEnvironment>();
            // A stored 1 means on; any other value reads as off.
            ShowCoordinates = PlayerPrefs.GetInt("ZenteTro.Cheats.Coordinates", 0) == 1;
            ShowFps = PlayerPrefs.GetInt("ZenteTro.Cheats.Fps", 0) == 1;
        }

        /// <summary>
        /// True only on the frame Q goes down while either Ctrl and either Shift are held, so
        /// holding Q does not retoggle; a null keyboard yields false.
        /// </summary>
        public static bool ShortcutPressed(Keyboard keyboard)
        {
            return keyboard != null && keyboard.qKey.wasPressedThisFrame &&
                (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed) &&
                (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // The shortcut wins over Escape, and Escape only closes an already open menu.
            if (ShortcutPressed(keyboard))
                SetOpen(!IsOpen);
            else if (IsOpen && keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                SetOpen(false);

            // Frame-rate independent exponential smoothing: the weight 1 - e^(-4·dt) is about
            // 0.064 at dt = 1/60 s and about 0.33 at dt = 0.1 s. Unscaled time keeps the readout
            // valid while timeScale is changed or zero.
            frameSeconds = Mathf.Lerp(frameSeconds, Time.unscaledDeltaTime, 1.0f - Mathf.Exp(-Time.unscaledDeltaTime * 4.0f));
            hudTimer -= Time.unscaledDeltaTime;
            if (hudTimer <= 0.0f)
            {
                hudTimer = 0.2f;
                // For example, frameSeconds 0.02 gives "FPS  50 · 20.0 ms"; the Max guards the
                // division.
                fpsText = $"FPS  {1.0f / Mathf.Max(0.0001f, frameSeconds):0}   ·   {frameSeconds * 1000.0f:0.0} ms";
                Vector3 position = transform.position;
                coordinatesText = $"X  {position.x:0.00}    Y  {position.y:0.00}    Z  {position.z:0.00}";
            }
        }

        public void SetOpen(bool open)
        {
            // Repeated requests for the current state return early, so LastToggleFrame, capture
            // and saving change only on a real toggle.
            if (IsOpen == open) return;
            IsOpen = open;
            LastToggleFrame = Time.frameCount;
            // Opening here closes the pause menu so both overlays are not left open together.
            if (open && pause != null && pause.IsOpen)
                pause.SetOpen(false);
            if (binding != null)
                binding.Capture(!open && (pause == null || !pause.IsOpen));
            // Saving on close stores whatever the toggles were changed to while the menu was open.
            if (!open) SavePreferences();
        }

        private void SavePreferences()
        {
            PlayerPrefs.SetInt("ZenteTro.Cheats.Coordinates", ShowCoordinates ? 1 : 0);
            PlayerPrefs.SetInt("ZenteTro.Cheats.Fps", ShowFps ? 1 : 0);
            PlayerPrefs.Save();
        }

        private void Styles()
        {
            if (heading != null) return;
            heading = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold };
            heading.normal.textColor = Color.white;
            section = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold };
            section.normal.textColor = new Color(.48f, .78f, .83f);
            label = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            label.normal.textColor = new Color(.83f, .87f, .91f);
            button = new GUIStyle(GUI.skin.button) { fontSize = 13, fixedHeight = 32 };
            toggle = new GUIStyle(GUI.skin.toggle) { fontSize = 14, fixedHeight = 27 };
            toggle.normal.textColor = toggle.onNormal.textColor = Color.white;
            hud = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, padding = new RectOffset(12, 12, 5, 5) };
            hud.normal.textColor = new Color(.87f, .95f, 1);
        }

        /// <summary>
        /// Draws a solid rectangle by tinting the built-in white texture, then restores GUI.color
        /// so later controls are not tinted.
        /// </summary>
        private static void Fill(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        private void OnGUI()
        {
            Styles();
            Matrix4x4 previousMatrix = GUI.matrix;
            // Sized for a 900-pixel-tall screen: 1080 px gives 1.2, 600 px would give 0.667 but
            // clamps to 0.75, and anything above 1350 px stays at 1.5.
            float scale = Mathf.Clamp(Screen.height / 900.0f, .75f, 1.5f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            // Dividing by the scale gives logical units that still span the whole screen once the
            // matrix is applied.
            float width = Screen.width / scale, height = Screen.height / scale;
            float y = 18;
            // The FPS box moves down 34 units when the coordinates box sits above it.
            if (ShowCoordinates) { DrawHud(coordinatesText, y, width); y += 34; }
            if (ShowFps) DrawHud(fpsText, y, width);

            if (IsOpen)
            {
                Fill(new Rect(0, 0, width, height), new Color(.015f, .025f, .045f, .65f));
                // Capped at 480×635 but keeps a 12-unit margin on each side on small screens.
                float panelWidth = Mathf.Min(480, width - 24), panelHeight = Mathf.Min(635, height - 24);
                Rect panel = new Rect((width - panelWidth) / 2, (height - panelHeight) / 2, panelWidth, panelHeight);
                Fill(panel, new Color(.045f, .063f, .086f, .98f));
                Fill(new Rect(panel.x, panel.y, 3, panel.height), new Color(.34f, .74f, .77f));
                GUILayout.BeginArea(new Rect(panel.x + 24, panel.y + 18, panelWidth - 48, panelHeight - 36));
                GUILayout.BeginHorizontal();
                GUILayout.Label("Управление миром", heading);
                if (GUILayout.Button("×", button, GUILayout.Width(32))) SetOpen(false);
                GUILayout.EndHorizontal();
                GUILayout.Label("ЧИТ-МЕНЮ  ·  CTRL + SHIFT + Q", section);
                GUILayout.Space(15);
                scroll = GUILayout.BeginScrollView(scroll);
                GUILayout.Label("ОТОБРАЖЕНИЕ", section);
                ShowCoordinates = GUILayout.Toggle(ShowCoordinates, "  Координаты игрока", toggle);
                ShowFps = GUILayout.Toggle(ShowFps, "  FPS и время кадра", toggle);
                GUILayout.Space(15);
                // Edits are allowed with no sync object, in a non-networked session, or on the
                // authority; other networked clients get disabled controls.
                bool canEdit = ZenteTro.Multiplayer.CourtyardWorldSync.Instance == null ||
                    !ZenteTro.Multiplayer.CourtyardWorldSync.Instance.Networked ||
                    ZenteTro.Multiplayer.CourtyardWorldSync.Instance.IsAuthority;
                if (!canEdit) GUILayout.Label("Время и погоду меняет хозяин комнаты.", label);
                // Disables every control drawn until the reset below, leaving the display toggles
                // above usable.
                GUI.enabled = canEdit;
                if (environment != null) DrawEnvironment(); else GUILayout.Label("Окружение не настроено для этой сцены.", label);
                GUI.enabled = true;
                GUILayout.EndScrollView();
                GUILayout.Space(10);
                if (GUILayout.Button("Вернуться в игру   ·   Esc", button)) SetOpen(false);
                GUILayout.EndArea();
            }
            // Restored so later GUI code is not drawn with this scale.
            GUI.matrix = previousMatrix;
        }

        private void DrawEnvironment()
        {
            GUILayout.Label("ВРЕМЯ СУТОК", section);
            GUILayout.Label($"{environment.ClockLabel}    ·    полный цикл — {environment.dayLengthMinutes:0} мин", label);
            // SetTime runs only when the slider actually moved, so repeated GUI events do not
            // write the running clock back onto itself.
            float time = GUILayout.HorizontalSlider(environment.timeOfDay, 0, 23.999f, GUILayout.Height(20));
            if (!Mathf.Approximately(time, environment.timeOfDay)) environment.SetTime(time);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Рассвет", button)) environment.SetTime(6.25f);
            if (GUILayout.Button("День", button)) environment.SetTime(12);
            if (GUILayout.Button("Закат", button)) environment.SetTime(17.7f);
            if (GUILayout.Button("Ночь", button)) environment.SetTime(0);
            GUILayout.EndHorizontal();
            environment.cycleTime = GUILayout.Toggle(environment.cycleTime, "  Автоматическая смена дня и ночи", toggle);
            environment.sunShafts = GUILayout.Toggle(environment.sunShafts, "  Лучи солнца на восходе и закате", toggle);
            GUILayout.Space(15);
            GUILayout.Label("ПОГОДА", section);
            // Shows the current weather's name using the same index cast as the buttons.
            GUILayout.Label(WeatherNames[(int)environment.weather], label);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < WeatherNames.Length; i++)
            {
                Color prior = GUI.backgroundColor;
                // Highlights the current weather's button; the prior colour is restored after each
                // button.
                if ((int)environment.weather == i) GUI.backgroundColor = new Color(.35f, .78f, .8f);
                if (GUILayout.Button(WeatherNames[i], button))
                {
                    // Choosing a weather by hand switches automatic weather off before applying
                    // it.
                    environment.automaticWeather = false;
                    environment.SetWeather((CourtyardEnvironment.Weather)i, false);
                }
                GUI.backgroundColor = prior;
            }
            GUILayout.EndHorizontal();
            environment.automaticWeather = GUILayout.Toggle(environment.automaticWeather, "  Автоматическая смена погоды", toggle);
            GUILayout.Label($"Плавный переход — {environment.weatherTransitionSeconds:0} сек", label);
        }

        private void DrawHud(string text, float y, float screenWidth)
        {
            // Each box is 30 units tall, inset 18 from the left and at most 390 wide.
            Rect rect = new Rect(18, y, Mathf.Min(390, screenWidth - 36), 30);
            Fill(rect, new Color(.025f, .04f, .065f, .8f));
            GUI.Label(rect, text, hud);
        }

        private void OnDisable()
        {
            // Closes without SetOpen: capture is returned only if the menu was open, the binding
            // is active and no pause menu is open; preferences are saved either way.
            bool wasOpen = IsOpen;
            IsOpen = false;
            if (wasOpen && binding != null && binding.isActiveAndEnabled)
                binding.Capture(pause == null || !pause.IsOpen);
            SavePreferences();
        }
    }
}
