/*
 * Covers on-foot play: walking, jumping and mouse look, the follow and first-person cameras, the
 * pause and cheat menus, and settings that survive a restart. It also covers the day clock and
 * weather ramps, rain audio, daylight-driven exposure and the separate third-person scene. Most
 * tests go offline through PlayAlone so the FirstPersonController is the local player, then drive
 * it with Run commands: hold and release keys, mouse deltas, scroll, slide by slider index, and
 * click by label. They assert on transforms, component fields and the Screen text dump. The
 * expected distances, angles and timings are the tuned values of a run at a steady 60 frames per
 * second.
 */
using System.Linq;
using StarterAssets;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using ZenteTro;
using ZenteTro.Multiplayer;

namespace Courtyard.Tests
{
    /// <summary>Walking, camera, pause and cheat menus, day and weather, the third-person scene.</summary>
    public class OnFootTests : GameFixture
    {
        /// <summary>
        /// Looked up on each access, so it reflects the scene of the latest Boot.
        /// </summary>
        protected FirstPersonController Player => Find<FirstPersonController>();
        protected CourtyardEnvironment Environment => Find<CourtyardEnvironment>();

        /// <summary>
        /// Boots and starts offline play; the first wait lets the lobby appear before its button is
        /// clicked.
        /// </summary>
        protected void PlayAlone() { Boot(); Run("wait 0.5", "click Играть одному", "wait 0.5"); }

        /// <summary>
        /// Ctrl+Shift+Q opens the cheat menu; the modifiers are held across the Q press and then
        /// released.
        /// </summary>
        protected void CheatShortcut() => Run("hold leftCtrl leftShift", "press q", "release leftCtrl leftShift");

        /// <summary>
        /// DeltaAngle from zero maps eulerAngles.y into -180 to 180, so yaw differences stay
        /// correct across the 0/360 wrap.
        /// </summary>
        protected static float Yaw(Transform t) => Mathf.DeltaAngle(0f, t.eulerAngles.y);

        [Fact]
        public void KeysWalkSprintJumpAndMouseTurnsThePlayer()
        {
            PlayAlone();
            CheatShortcut();
            // Escape closes the cheat menu but keeps the coordinates HUD turned on.
            Run("click Координаты игрока", "press escape", "wait 0.2");
            var player = Player.transform;
            Vector3 start = player.position;
            // The HUD prints each axis with two decimals, matched here against the actual start
            // position.
            Assert.Contains($"label  X  {start.x:0.00}    Y  {start.y:0.00}    Z  {start.z:0.00}", Screen);

            Run("hold w", "wait 1", "release w", "wait 0.3");
            float walked = Vector3.Distance(start, player.position);
            // One second of walking plus a 0.3 s settle covers 3 to 4.5 units.
            Assert.InRange(walked, 3f, 4.5f);
            Assert.Contains($"Z  {player.position.z:0.00}", Screen);

            Vector3 before = player.position;
            Run("hold leftShift w", "wait 1", "release leftShift w", "wait 0.3");
            // Sprinting for the same time must go at least 1.3 times the walked distance, but
            // under 7 units.
            Assert.InRange(Vector3.Distance(before, player.position), walked * 1.3f, 7f);

            Run("press space", "wait 0.2");
            // 0.2 s after the jump the body is above 0.4 and airborne; within a further second it
            // lands again near ground height 0.
            Assert.True(player.position.y > 0.4f);
            Assert.False(Player.Grounded);
            Run("wait 1");
            Assert.True(Player.Grounded);
            Assert.InRange(player.position.y, -0.01f, 0.05f);

            float yaw = Yaw(player);
            Run("mouse 100 0");
            // At the default look speed, 100 units of horizontal mouse movement turn the player 40
            // degrees, which is 0.4 degrees per unit.
            Assert.Equal(40f, Mathf.DeltaAngle(yaw, Yaw(player)), 1);
            NoExceptions();
        }

        [Theory]
        [InlineData("pause")]
        [InlineData("cheat")]
        [InlineData("free cursor")]
        public void KeysAndMouseMoveNothingWhileAMenuIsOpenOrTheCursorIsFree(string state)
        {
            PlayAlone();
            // Three ways to lose control: the pause menu, the cheat menu, or releasing the cursor
            // directly with Capture(false).
            if (state == "pause") Run("press escape");
            else if (state == "cheat") CheatShortcut();
            else Find<CourtyardPlayerBinding>().Capture(false);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            var player = Player.transform;
            Vector3 start = player.position;
            float yaw = Yaw(player);
            // Moving, turning and jumping are all attempted while the cursor is free, and neither
            // position nor yaw may change.
            Run("hold w", "wait 0.5", "mouse 100 0", "press space", "wait 0.3", "release w");
            Assert.Equal(start, player.position);
            Assert.Equal(yaw, Yaw(player), 3);
            if (state == "free cursor")
            {
                // A click takes the cursor back and the keys move again.
                Run("press leftButton", "hold w", "wait 0.5", "release w");
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.True(Vector3.Distance(start, player.position) > 1f);
            }
            NoExceptions();
        }

        [Fact]
        public void FollowCameraSitsBehindAndCSwitchesToFirstPersonWithItsFov()
        {
            PlayAlone();
            var player = Player.transform;
            var camera = Camera.main;
            float thirdFov = camera.fieldOfView;
            Vector3 offset = camera.transform.position - player.position;
            // The follow camera sits more than 2 units behind along the player's forward and more
            // than 0.5 above it.
            Assert.True(Vector3.Dot(offset, player.forward) < -2f, "behind: " + offset);
            Assert.True(offset.y > 0.5f);

            Run("press c", "wait 0.1");
            Assert.True(Player.IsFirstPerson);
            // In first person the camera sits 0.16 above cameraTarget, within 0.15 units, and uses
            // an 85 degree FOV.
            Vector3 eye = Find<CourtyardPlayerBinding>().cameraTarget.position + Vector3.up * 0.16f;
            Assert.True(Vector3.Distance(camera.transform.position, eye) < 0.15f);
            Assert.Equal(85f, camera.fieldOfView);

            Run("press escape", "click Настройки", "wait 0.1");
            Assert.Contains("button  От первого лица", Screen);
            Assert.Contains("label  FOV первого лица: 85°", Screen);
            // Slider 2 is the first-person FOV, and it applies to the camera at once.
            Run("slide 2 100", "wait 0.1");
            Assert.Equal(100f, camera.fieldOfView);
            Assert.Contains("label  FOV первого лица: 100°", Screen);
            Run("click Сбросить FOV — 85°", "wait 0.1");
            Assert.Equal(85f, camera.fieldOfView);

            Run("click Вернуться в игру", "press escape", "click Вернуться в игру", "press c", "wait 0.1");
            Assert.False(Player.IsFirstPerson);
            // Returning to third person restores the FOV recorded before the switch, so the
            // first-person value does not carry over.
            Assert.Equal(thirdFov, camera.fieldOfView);
            NoExceptions();
        }

        [Fact]
        public void PauseMenuOpensResumesAndShowsItsSettingsTabs()
        {
            PlayAlone();
            Run("press escape");
            Assert.Contains("box  МЕНЮ", Screen);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Run("click Вернуться в игру", "wait 0.1");
            Assert.DoesNotContain("МЕНЮ", Screen);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

            Run("press escape", "click Настройки", "wait 0.1");
            // Settings open on the controls tab of three, with look speed shown as 100 in a range
            // of 50 to 150.
            Assert.Contains("toolbar  [Управление] | Звук | Голос", Screen);
            Assert.Contains("label  100  (50 — 150)", Screen);
            Run("slide 1 50", "wait 0.1");
            Assert.Contains("label  50  (50 — 150)", Screen);
            // Backs out of settings and the pause menu so the new look speed can be measured in
            // play.
            Run("click Вернуться", "click Назад", "click Вернуться в игру");
            var player = Player.transform;
            float yaw = Yaw(player);
            Run("mouse 100 0");
            // 50 on the slider is a quarter of the default look speed.
            Assert.Equal(10f, Mathf.DeltaAngle(yaw, Yaw(player)), 1);

            // The default button puts look speed back to 100.
            Run("press escape", "click Настройки", "click По умолчанию — 100", "wait 0.1");
            Assert.Contains("label  100  (50 — 150)", Screen);
            Run("click Звук", "wait 0.1");
            string sound = Screen;
            // Sound tab defaults: rain starts at 0% and footsteps at 70%, and there are six
            // sliders plus an unchecked mute toggle.
            foreach (string text in new[] { "Общая громкость: 100%", "Голосовой чат: 100%", "Шаги: 70%", "Дождь и капли: 0%",
                "Удары и реакции персонажа: 100%", "Собаки: 100%", "slider 6", "toggle [ ]  Выключить весь звук" })
                Assert.Contains(text, sound);
            Run("click Выключить весь звук", "wait 0.1");
            // Muting everything sets the global AudioListener volume to zero.
            Assert.Equal(0f, AudioListener.volume);
            Run("click Голос", "wait 0.1");
            Assert.Contains("label  Громкость голосов: 100%", Screen);
            Assert.Contains("toggle [ ]  Выключить мой микрофон", Screen);
            Run("click Микрофон: системный", "wait 0.1");
            // The microphone selector lists the devices from Microphone.devices.
            Assert.Contains("button  " + Microphone.devices[0], Screen);
            Run("click " + Microphone.devices[0], "wait 0.1");
            Assert.Contains("button  Микрофон: системный", Screen);
            Run("click Назад", "wait 0.1");
            Assert.Contains("box  МЕНЮ", Screen);
            NoExceptions();
        }

        [Fact]
        public void SettingsAreThereAgainInTheNextRun()
        {
            PlayAlone();
            // Changes one value in every tab: look speed 130, FOV 100, master volume 0.5, slider 4
            // (the rain volume) 0.3, mute on, voices 0.4, own microphone off, and a microphone
            // choice.
            Run("press escape", "click Настройки", "slide 1 130", "slide 2 100", "click Звук", "slide 1 0.5", "slide 4 0.3",
                "click Выключить весь звук", "click Голос", "slide 1 0.4", "click Выключить мой микрофон", "click Микрофон:", "wait 0.1");

            // The engine is reset and PlayerPrefs is pointed at the same folder, so the second run
            // reads what the first one saved.
            EngineLoop.Reset();
            PlayerPrefs.StorageFolder = PrefsFolder;
            PlayAlone();
            Run("press escape", "click Настройки", "wait 0.1");
            Assert.Contains("label  130  (50 — 150)", Screen);
            Assert.Contains("label  FOV первого лица: 100°", Screen);
            Run("click Звук", "wait 0.1");
            Assert.Contains("Общая громкость: 50%", Screen);
            Assert.Contains("Дождь и капли: 30%", Screen);
            Assert.Contains("toggle [x]  Выключить весь звук", Screen);
            Assert.Equal(0f, AudioListener.volume);
            Run("click Голос", "wait 0.1");
            Assert.Contains("label  Громкость голосов: 40%", Screen);
            Assert.Contains("toggle [x]  Выключить мой микрофон", Screen);
            Assert.Contains("button  " + Microphone.devices[0], Screen);
            NoExceptions();
        }

        [Fact]
        public void CheatMenuShowsHudSetsClockAndWeatherAndClosesWithEscape()
        {
            PlayAlone();
            Run("press escape");
            CheatShortcut();
            Assert.Contains("label  Управление миром", Screen);
            // The cheat menu replaces the pause menu; its own title contains "МЕНЮ" and is removed
            // before checking.
            Assert.DoesNotContain("МЕНЮ", Screen.Replace("ЧИТ-МЕНЮ", ""));
            Run("click Координаты игрока", "click FPS и время кадра", "wait 0.3");
            Assert.Contains("label  X  ", Screen);
            // A steady 60 frames per second gives 1000 / 60 ≈ 16.7 ms per frame.
            Assert.Contains("label  FPS  60   ·   16.7 ms", Screen);

            // Each preset button sets a fixed clock time, and the label also names the 20-minute
            // full cycle.
            foreach (var (button, clock) in new[] { ("Рассвет", "06:15"), ("День", "12:00"), ("Закат", "17:42"), ("Ночь", "00:00") })
            {
                Run("click " + button, "wait 0.1");
                Assert.Contains($"label  {clock}    ·    полный цикл — 20 мин", Screen);
            }
            Run("slide 1 9.5", "wait 0.1");
            // Slider 1 sets the hour directly: 9.5 becomes 09:30.
            Assert.Contains("label  09:30", Screen);

            var environment = Environment;
            Assert.True(environment.automaticWeather);
            Run("click Дождь с ветром", "wait 0.1");
            Assert.Equal(CourtyardEnvironment.Weather.WindyRain, environment.weather);
            // Picking a weather by hand switches automatic weather off.
            Assert.False(environment.automaticWeather);
            Assert.Contains("toggle [ ]    Автоматическая смена погоды", Screen);
            Run("click Ясно", "wait 0.1");
            Assert.Equal(CourtyardEnvironment.Weather.Clear, environment.weather);

            Run("click Автоматическая смена дня и ночи", "click Лучи солнца", "click Автоматическая смена погоды", "wait 1");
            Assert.False(environment.cycleTime);
            Assert.False(environment.sunShafts);
            Assert.True(environment.automaticWeather);
            // With the day cycle switched off, the clock still reads 09:30 after a second.
            Assert.Contains("label  09:30", Screen);

            Run("press escape", "wait 0.1");
            Assert.DoesNotContain("Управление миром", Screen);
            // Closing the menu keeps the FPS HUD on and locks the cursor again.
            Assert.Contains("label  FPS  60", Screen);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            NoExceptions();
        }

        [Fact]
        public void GuestSeesTheCheatMenuEnvironmentControlsDisabled()
        {
            Boot();
            Run("wait 0.5");
            // A client is joined without hosting, and its players are marked as playing so the
            // in-game menus are available.
            var players = NetworkHost.JoinAsClient(1, CourtyardSession.Instance.playerPrefab, 0, 1);
            foreach (var p in players) p.GetComponent<CourtyardNetworkPlayer>().Playing.Value = true;
            Run("wait 0.5");
            CheatShortcut();
            string screen = Screen;
            Assert.Contains("label  Время и погоду меняет хозяин комнаты.", screen);
            Assert.Contains("button  День (disabled)", screen);
            Assert.Contains("button  Дождь (disabled)", screen);
            Assert.Contains("(disabled)", screen.Split('\n').First(l => l.StartsWith("slider 1")));
            // Only the world controls are disabled; the coordinates toggle line ends without
            // "(disabled)".
            Assert.Contains("toggle [ ]    Координаты игрока\n", screen);
            float time = Environment.timeOfDay;
            Run("click День", "wait 0.1");
            // Clicking the disabled day button leaves timeOfDay unchanged.
            Assert.Equal(time, Environment.timeOfDay);
            NoExceptions();
        }

        [Fact]
        public void ClockRunsATwentyMinuteDayAndWeatherWetsAndDriesTheGround()
        {
            PlayAlone();
            CheatShortcut();
            Run("click День", "press escape", "wait 10");
            var environment = Environment;
            // Ten seconds of a 20-minute day are 12 game minutes.
            Assert.Equal(12.2f, environment.timeOfDay, 2);
            Assert.Equal("12:12", environment.ClockLabel);

            CheatShortcut();
            Run("click Дождь с ветром", "press escape", "wait 4");
            // Rain and wind ramp up together: about half after 4 seconds and full by 8.1 seconds.
            Assert.Equal(0.5f, environment.RainAmount, 1);
            Assert.Equal(0.5f, environment.WindAmount, 1);
            Run("wait 4.1");
            Assert.Equal(1f, environment.RainAmount);
            Assert.True(environment.RainParticles.emission.rateOverTime.constant > 3000f);
            float wet = environment.SurfaceWetness;
            // Wetness lags behind rain, reaching only 0.2 to 0.5, and the same value is published
            // as the global shader float _CourtyardWetness.
            Assert.InRange(wet, 0.2f, 0.5f);
            Assert.Equal(wet, Shader.GetGlobalFloat("_CourtyardWetness"), 3);

            CheatShortcut();
            Run("click Ясно", "press escape", "wait 8.2");
            Assert.Equal(0f, environment.RainAmount);
            float stopped = environment.SurfaceWetness;
            Run("wait 3");
            // Rain stops within 8.2 seconds of choosing clear, but the ground keeps drying
            // afterwards, losing over 0.01 in 3 seconds.
            Assert.True(environment.SurfaceWetness < stopped - 0.01f);
            NoExceptions();
        }

        [Fact]
        public void RainAudioPlaysWithARainVolumeAndTheCanopyFollowsDistance()
        {
            PlayAlone();
            var canopy = Find<CourtyardCanopyRainAudio>();
            CheatShortcut();
            Run("click Дождь", "press escape");
            string silent = Run("wait 3");
            // The rain volume default of 0% keeps both the rain ambience and the canopy silent.
            Assert.DoesNotContain("[sound] Courtyard rain ambience", silent);
            Assert.False(canopy.Source.isPlaying);

            // Raising slider 4 (rain) to full starts the rain ambience within half a second.
            string heard = Run("press escape", "click Настройки", "click Звук", "slide 4 1", "click Назад", "click Вернуться в игру", "wait 0.5");
            Assert.Contains("[sound] Courtyard rain ambience", heard);
            var bed = Environment.RainParticles.GetComponent<AudioSource>();
            Assert.True(bed.isPlaying && bed.volume > 0.1f);
            // The canopy is 11 m to the player's left, just within hearing at the spawn.
            Assert.Contains("[sound] MetalRain_Loop", heard);
            // At 0.4 degrees per unit, 225 units turn the player 90 degrees, and walking 1.5
            // seconds that way takes the canopy out of range, so its source stops at volume 0.
            Run("mouse 225 0", "hold w", "wait 1.5", "release w", "wait 1");
            Assert.False(canopy.Source.isPlaying);
            Assert.Equal(0f, canopy.Source.volume);
            // 450 units turn the player 180 degrees; three seconds of walking back bring the
            // canopy above volume 0.3.
            Run("mouse 450 0", "hold w", "wait 3", "release w", "wait 1");
            Assert.True(canopy.Source.isPlaying);
            Assert.True(canopy.Source.volume > 0.3f, "volume " + canopy.Source.volume);
            NoExceptions();
        }

        [Theory]
        [InlineData(0f, 2.05f, 0.25f)]
        [InlineData(12f, 0.55f, 0.9f)]
        public void ExposureAndReflectionProbeFollowDaylight(float hours, float exposure, float probe)
        {
            Boot();
            // The time is fixed by disabling the cycle, and the 4-second wait gives exposure and
            // the probe time to follow it.
            Environment.SetTime(hours);
            Environment.cycleTime = false;
            Run("wait 4");
            Find<Volume>().profile.TryGet(out ColorAdjustments color);
            // Midnight gives post-exposure 2.05 and probe intensity 0.25; noon gives 0.55 and 0.9.
            Assert.Equal(exposure, color.postExposure.value, 0.02f);
            Assert.Equal(probe, Find<ReflectionProbe>().intensity, 2);
            NoExceptions();
        }

        [Fact]
        public void ThirdPersonSceneWalksSprintsJumpsOrbitsZoomsAndFreesTheCursor()
        {
            Boot(thirdPerson: true);
            Run("wait 0.5");
            var mover = Find<CourtyardThirdPerson>();
            var body = mover.transform;
            var camera = Camera.main.transform;
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Vector3 start = body.position;
            Run("hold w", "wait 1", "release w", "wait 0.2");
            float walked = Vector3.Distance(start, body.position);
            // The third-person mover covers 2.5 to 3.5 units in a second of walking, and more than
            // 1.5 times that when sprinting.
            Assert.InRange(walked, 2.5f, 3.5f);
            Vector3 before = body.position;
            Run("hold leftShift w", "wait 1", "release leftShift w", "wait 0.2");
            Assert.True(Vector3.Distance(before, body.position) > walked * 1.5f);

            Run("press space", "wait 0.2");
            Assert.True(body.position.y > 0.5f);
            Run("wait 1");
            Assert.True(mover.IsGrounded);

            float distance = Vector3.Distance(camera.position, body.position + Vector3.up * mover.cameraHeight);
            Run("scroll 240", "wait 1");
            // Scrolling 240 brings the camera 0.72 units closer to the head point at cameraHeight,
            // which is 0.003 per scroll unit.
            Assert.Equal(distance - 0.72f, Vector3.Distance(camera.position, body.position + Vector3.up * mover.cameraHeight), 1);
            float yaw = Yaw(camera);
            Run("mouse 250 0");
            // The orbit turns 30 degrees for 250 mouse units, which is 0.12 degrees per unit.
            Assert.Equal(30f, Mathf.DeltaAngle(yaw, Yaw(camera)), 1);

            Run("press escape");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // Escape frees the cursor and shows a click-to-control hint; movement is then ignored
            // until a click relocks the cursor.
            Assert.Contains("box  Click to control character", Screen);
            before = body.position;
            Run("hold w", "wait 0.5", "release w");
            Assert.Equal(before, body.position);
            Run("press leftButton");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.Contains("box  WASD move  |  Mouse orbit", Screen);
            NoExceptions();
        }

        [Fact]
        public void ThirdPersonCharacterFallingOffTheGroundRespawns()
        {
            Boot(thirdPerson: true);
            var body = Find<CourtyardThirdPerson>().transform;
            Run("hold leftShift w");
            // Sprint forward in 0.1-second steps, for at most 100 steps, until the body drops
            // below -1.
            for (int i = 0; i < 100 && body.position.y > -1f; i++) Run("wait 0.1");
            Run("release leftShift w");
            // The fall happens past z = 39, off the far edge of the ground.
            Assert.True(body.position.z > 39f, "ran off the edge: " + body.position);
            Run("wait 1");
            // global:: names the top-level Yard type, so it cannot resolve to the Yard member used
            // elsewhere in these tests; within a second the body is back at its Spawn.
            Assert.True(Vector3.Distance(global::Yard.ThirdPersonScene.Spawn, body.position) < 0.2f, "back at the spawn: " + body.position);
            NoExceptions();
        }
    }
}
