/*
 * Drives the courtyard's outdoor look from a clock and a weather state, advancing time, rain and
 * wind each frame and pushing the results into sky material values, global shader values, render
 * settings, street lights, foliage and a camera-following rain emitter. OnEnable builds the
 * runtime sky, particle rain, wind zone and optional rain audio, then every state change funnels
 * through ApplyEnvironment, which recomputes everything from the current fields. On a mirroring
 * client, Update stops advancing its own clock and weather and only reapplies whatever
 * ApplyNetworkState last wrote. OnDisable resets the globals and tears down what OnEnable created.
 */
using ZenteTro.Multiplayer;
using UnityEngine;

namespace ZenteTro
{
    /// <summary>
    /// Exterior timekeeping, a day/night and weather cycle, wind gusts,
    /// surface wetness and puddles, and local rain that follows the camera.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CourtyardEnvironment : MonoBehaviour
    {
        /// <summary>
        /// Automatic changes go Clear to Rain or WindyRain, Rain to WindyRain or Clear, and
        /// WindyRain always back to Clear.
        /// </summary>
        public enum Weather
        {
            Clear,
            Rain,
            WindyRain
        }

        /// <summary>
        /// Both IDs are looked up on foliage materials; CacheFoliage only tracks renderers whose
        /// materials expose the wind speed ID.
        /// </summary>
        private static readonly int WindSpeed = Shader.PropertyToID("Vector1_b0ddedae341d4c7ba1d429299f3078ea");
        private static readonly int WindDirection = Shader.PropertyToID("Vector2_979cf947040448c7a86ad67abd167c19");
        /// <summary>
        /// These IDs are written on the sky material every ApplyEnvironment call.
        /// </summary>
        private static readonly int SunDirection = Shader.PropertyToID("_SunDirection");
        private static readonly int Day = Shader.PropertyToID("_Daylight");
        private static readonly int Twilight = Shader.PropertyToID("_Twilight");
        private static readonly int CloudCover = Shader.PropertyToID("_CloudCover");
        private static readonly int RainValue = Shader.PropertyToID("_Rain");
        private static readonly int CloudOffset = Shader.PropertyToID("_CloudOffset");

        /// <summary>
        /// Hours in [0, 24); SunDirectionAt turns this into the sun's position, so 6 is sunrise and
        /// 18 is sunset.
        /// </summary>
        [Header("Clock — one full day in 20 real minutes")]
        [Range(0f, 24f)] public float timeOfDay = 14f;
        /// <summary>
        /// Real minutes per full 24 hour cycle; AdvanceClock never lets it go below one minute.
        /// </summary>
        [Min(1f)] public float dayLengthMinutes = 20f;
        public bool cycleTime = true;
        public bool automaticWeather = true;
        /// <summary>
        /// Seconds for RainAmount and WindAmount to ramp fully between 0 and 1 after a weather
        /// change.
        /// </summary>
        [Min(0.1f)] public float weatherTransitionSeconds = 8f;

        [Header("Surface water and drying")]
        [Min(10f)] public float surfaceDryingSeconds = 180f;
        [Min(10f)] public float puddleDryingSeconds = 300f;

        [Header("Sunrise and sunset light rays")]
        public bool sunShafts = true;
        [Range(0f, 3f)] public float sunShaftIntensity = 1.35f;

        [Header("Daylight art direction")]
        [Range(0f, 1f)] public float clearCloudCover = 0.3f;
        [Range(0.3f, 1.5f)] public float dayAmbientStrength = 1f;
        [Range(0.5f, 3f)] public float daySunIntensity = 1.65f;
        [Range(0f, 0.01f)] public float clearFogDensity = 0.0018f;

        [Header("Street lighting")]
        [Min(0f)] public float streetLightIntensity = 60f;
        [Min(1f)] public float streetLightRange = 18f;

        [Header("Apartment windows")]
        [Range(0f, 1f)] public float litWindowFraction = 0.35f;
        [Min(0f)] public float windowLightIntensity = 0.85f;

        [Header("Weather")]
        public Weather weather;
        /// <summary>
        /// Blends the midday sun colour from neutral white toward a warmer tint.
        /// </summary>
        [Range(0f, 1f)] public float sunWarmth;

        [Header("Scene references")]
        public Light sun;
        public Camera viewCamera;
        public Material skyTemplate;
        public Light[] streetLights;

        private Material sky;
        private Material previousSky;
        private Material rainMaterial;
        private ParticleSystem rain;
        private AudioSource rainAudio;
        private CourtyardExteriorAudio rainMix;
        private AudioClip rainClip;
        private WindZone windZone;
        /// <summary>
        /// Seconds until the next automatic weather roll, reset to 120–300 by ScheduleWeather.
        /// </summary>
        private float weatherCountdown;
        /// <summary>
        /// Accumulated sky cloud scroll, advanced faster under wind and shared over the network so
        /// clouds line up.
        /// </summary>
        private Vector2 cloudOffset;
        private Renderer[] foliage;
        /// <summary>
        /// Each renderer's property block as it was before weather overrides, restored in
        /// OnDisable; an entry stays null for renderers without the wind property.
        /// </summary>
        private MaterialPropertyBlock[] foliageOriginal;
        private MaterialPropertyBlock[] foliageWeather;
        /// <summary>
        /// Rain audio is only built while the rain volume setting is above zero, and is created
        /// later by UpdateRain if the setting rises.
        /// </summary>
        public bool rainAudioEnabled => CourtyardAudioSettings.RainVolume > 0f;

        public float RainAmount { get; private set; }
        public float WindAmount { get; private set; }
        public float Daylight { get; private set; }
        public float SurfaceWetness { get; private set; }
        public float PuddleAmount { get; private set; }
        public ParticleSystem RainParticles => rain;
        public string ClockLabel
        {
            get
            {
                // The 0.001 keeps values like 13.4999999 from flooring a minute short, and % 1440
                // folds a result that rounds up to 24:00 back to 00:00. Example: 13.5 gives 810
                // minutes, shown as "13:30".
                int minutes = Mathf.FloorToInt(Mathf.Repeat(timeOfDay, 24f) * 60f + 0.001f) % 1440;
                return $"{minutes / 60:00}:{minutes % 60:00}";
            }
        }

        private void OnEnable()
        {
            // Missing references fall back to the main camera, the scene's sun and a resource
            // material; without a sky and a sun the component disables itself.
            if (viewCamera == null) viewCamera = Camera.main;
            if (sun == null) sun = RenderSettings.sun;
            if (skyTemplate == null) skyTemplate = Resources.Load<Material>("Environment/CourtyardSky");
            if (skyTemplate == null || sun == null)
            {
                Debug.LogError("Courtyard environment needs a sky material and a directional light.", this);
                enabled = false;
                return;
            }

            // The previous skybox is kept so OnDisable can put it back, and a copy of the template
            // is used so runtime changes never touch the shared asset.
            previousSky = RenderSettings.skybox;
            sky = new Material(skyTemplate) { name = "Courtyard sky (runtime)" };
            RenderSettings.skybox = sky;
            if (viewCamera != null) viewCamera.clearFlags = CameraClearFlags.Skybox;
            // Starts with the weather fully in effect rather than ramping, so rain, wetness and
            // puddles match the chosen weather on the first frame.
            RainAmount = weather == Weather.Clear ? 0f : 1f;
            SurfaceWetness = RainAmount;
            PuddleAmount = RainAmount;
            WindAmount = weather == Weather.WindyRain ? 1f : 0f;
            ScheduleWeather();
            // Order matters: rain and foliage must exist before ApplyEnvironment, which updates
            // both.
            CreateRain();
            CacheFoliage();
            ApplyEnvironment();
        }

        /// <summary>One in-game day in configurable real minutes.</summary>
        public static float AdvanceClock(float hours, float seconds, float durationMinutes)
        {
            // Converts elapsed seconds to in-game hours and wraps at 24. Example: 60 seconds with
            // a 20 minute day adds 60 × 24 / 1200 = 1.2 hours. Negative seconds are treated as
            // zero.
            return Mathf.Repeat(hours + Mathf.Max(0f, seconds) * 24f / (Mathf.Max(1f, durationMinutes) * 60f), 24f);
        }

        public static Vector3 SunDirectionAt(float hours)
        {
            // Maps the day onto a circle: 6h gives angle 0 (horizon), 12h gives straight up, 18h
            // the opposite horizon and 0h straight down. The 32° yaw only turns the sun's path and
            // leaves the height (y) unchanged.
            float angle = (hours - 6f) / 24f * Mathf.PI * 2f;
            return Quaternion.Euler(0f, -32f, 0f) * new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
        }

        public YardEnvironmentState CaptureNetworkState()
        {
            // Packs every value a guest needs to reproduce this environment, including the cloud
            // scroll.
            return new YardEnvironmentState
            {
                time = timeOfDay, rain = RainAmount, wind = WindAmount,
                wetness = SurfaceWetness, puddles = PuddleAmount, dayLength = dayLengthMinutes,
                transition = weatherTransitionSeconds, weather = (int)weather, cycle = cycleTime,
                automatic = automaticWeather, shafts = sunShafts, clouds = cloudOffset
            };
        }

        public void ApplyNetworkState(YardEnvironmentState s)
        {
            // Overwrites local state wholesale and reapplies it; nothing is smoothed here, so
            // visual smoothness depends on how often states arrive.
            timeOfDay = s.time; RainAmount = s.rain; WindAmount = s.wind;
            SurfaceWetness = s.wetness; PuddleAmount = s.puddles; dayLengthMinutes = s.dayLength;
            weatherTransitionSeconds = s.transition; weather = (Weather)s.weather; cycleTime = s.cycle;
            automaticWeather = s.automatic; sunShafts = s.shafts; cloudOffset = s.clouds;
            ApplyEnvironment();
        }

        public void SetTime(float hours)
        {
            timeOfDay = Mathf.Repeat(hours, 24f);
            ApplyEnvironment();
        }

        /// <summary>
        /// Always reschedules the automatic countdown. With instant, the amounts jump to the
        /// target; otherwise Update ramps them over weatherTransitionSeconds.
        /// </summary>
        public void SetWeather(Weather value, bool instant = false)
        {
            weather = value;
            ScheduleWeather();
            if (instant)
            {
                RainAmount = weather == Weather.Clear ? 0f : 1f;
                // Instant clear weather leaves wetness and puddles as they are so they can still
                // dry naturally.
                if (weather != Weather.Clear) { SurfaceWetness = 1f; PuddleAmount = 1f; }
                WindAmount = weather == Weather.WindyRain ? 1f : 0f;
                // Clearing the rain also drops particles already in the air, and the splash
                // component is cleared with it.
                if (rain != null && weather == Weather.Clear) rain.Clear();
                if (rain != null && weather == Weather.Clear)
                {
                    var splashes = rain.GetComponent<CourtyardRainSplashes>();
                    if (splashes != null) splashes.Clear();
                }
            }
            ApplyEnvironment();
        }

        private void ScheduleWeather() => weatherCountdown = UnityEngine.Random.Range(120f, 300f);

        private void Update()
        {
            var sync = CourtyardWorldSync.Instance;
            // Mirrors skip the clock, weather rolls and water simulation entirely.
            if (sync != null && sync.IsMirror)
            {
                // The host owns a continuous day/night and weather cycle; replicate it rather
                // than letting each guest fast-forward their own clock independently.
                ApplyEnvironment();
                return;
            }

            if (cycleTime) timeOfDay = AdvanceClock(timeOfDay, Time.deltaTime, dayLengthMinutes);
            // The countdown is only decremented while automatic weather is on, so turning it off
            // freezes the remaining time.
            if (automaticWeather && (weatherCountdown -= Time.deltaTime) <= 0f)
            {
                // From Clear: 65% Rain, 35% WindyRain. From Rain: 30% WindyRain, otherwise Clear.
                // From WindyRain: always Clear.
                var next = weather == Weather.Clear
                    ? (UnityEngine.Random.value < 0.65f ? Weather.Rain : Weather.WindyRain)
                    : (weather == Weather.Rain && UnityEngine.Random.value < 0.3f ? Weather.WindyRain : Weather.Clear);
                SetWeather(next);
            }

            // Per-frame step so a full 0 to 1 ramp takes weatherTransitionSeconds; with 8 seconds
            // and 60 fps each frame moves about 0.002.
            float amount = Time.deltaTime / Mathf.Max(0.1f, weatherTransitionSeconds);
            RainAmount = Mathf.MoveTowards(RainAmount, weather == Weather.Clear ? 0f : 1f, amount);
            WindAmount = Mathf.MoveTowards(WindAmount, weather == Weather.WindyRain ? 1f : 0f, amount);
            AdvanceSurfaceWater(Time.deltaTime);
            // Clouds always drift slowly and speed up with wind; at full wind x moves 0.029 per
            // second.
            cloudOffset += new Vector2(0.004f + WindAmount * 0.025f, 0.0015f + WindAmount * 0.012f) * Time.deltaTime;
            ApplyEnvironment();
        }

        /// <summary>Advance and restore water over elapsed real time.</summary>
        public void AdvanceSurfaceWater(float seconds)
        {
            seconds = Mathf.Max(0f, seconds);
            // Any rain above 0.01 wets surfaces. At full rain, wetness goes 0 to 1 in 12 seconds
            // and puddles in 40; lighter rain scales those times up proportionally.
            if (RainAmount > 0.01f)
            {
                SurfaceWetness = Mathf.MoveTowards(SurfaceWetness, 1f, seconds * RainAmount / 12f);
                PuddleAmount = Mathf.MoveTowards(PuddleAmount, 1f, seconds * RainAmount / 40f);
            }
            else
            {
                // Drying ignores how much it rained; with defaults full wetness dries in 180
                // seconds and puddles in 300, with 10 seconds as the floor.
                SurfaceWetness = Mathf.MoveTowards(SurfaceWetness, 0f, seconds / Mathf.Max(10f, surfaceDryingSeconds));
                PuddleAmount = Mathf.MoveTowards(PuddleAmount, 0f, seconds / Mathf.Max(10f, puddleDryingSeconds));
            }
        }

        public void ApplyEnvironment()
        {
            Shader.SetGlobalFloat("_CourtyardWetness", SurfaceWetness);
            Shader.SetGlobalFloat("_CourtyardPuddles", PuddleAmount);
            Shader.SetGlobalFloat("_CourtyardRainAmount", RainAmount);
            Vector3 sunDirection = SunDirectionAt(timeOfDay);
            float elevation = sunDirection.y;
            // Daylight ramps from 0 at elevation -0.16 to 1 at 0.32 with smoothing. Example: at
            // sunrise (elevation 0), InverseLerp gives 0.333 and SmoothStep gives about 0.26.
            Daylight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.16f, 0.32f, elevation));
            Shader.SetGlobalVector("_CourtyardWindowLighting", new Vector4(
                1f - Mathf.SmoothStep(0f, 1f, Daylight), litWindowFraction, windowLightIntensity, 0f));
            Shader.SetGlobalFloat("_CourtyardWindowTime",
                CourtyardWorldSync.Instance != null ? (float)CourtyardWorldSync.Instance.SharedTime : Time.time);
            // Bell curve peaking just above the horizon at elevation 0.025; at 0.19 away, for
            // example elevation 0.215, it has fallen to exp(-1), about 0.37.
            float twilight = Mathf.Exp(-Mathf.Pow((elevation - 0.025f) / 0.19f, 2f));

            // Falls back to the template if the runtime copy was never created.
            var skyMaterial = sky != null ? sky : skyTemplate;
            if (skyMaterial != null)
            {
                skyMaterial.SetVector(SunDirection, sunDirection);
                skyMaterial.SetFloat(Day, Daylight);
                skyMaterial.SetFloat(Twilight, twilight);
                skyMaterial.SetFloat(CloudCover, Mathf.Lerp(clearCloudCover, 0.96f, RainAmount));
                skyMaterial.SetFloat(RainValue, RainAmount);
                skyMaterial.SetVector(CloudOffset, new Vector4(cloudOffset.x, cloudOffset.y, 0f, 0f));
            }

            if (sun != null)
            {
                bool isDay = elevation >= 0f;
                // By day the light shines from the sun toward the ground; at night it is flipped
                // so a dim bluish light comes from the opposite side of the sky.
                sun.transform.rotation = Quaternion.LookRotation(isDay ? -sunDirection : sunDirection, Vector3.forward);
                sun.color = isDay
                    ? Color.Lerp(new Color(1.0f, 0.42f, 0.19f), Color.Lerp(
                        new Color(1.0f, 0.96f, 0.87f), new Color(1.0f, 0.78f, 0.52f), sunWarmth), Mathf.SmoothStep(0f, 1f, elevation * 3f))
                    : new Color(0.46f, 0.6f, 1f);
                // Night light peaks at 0.16 once elevation is -0.25 or lower, and full rain cuts
                // either value to 34%.
                sun.intensity = (isDay ? daySunIntensity * Mathf.SmoothStep(0f, 1f, elevation * 3f)
                                       : 0.16f * Mathf.SmoothStep(0f, 1f, -elevation * 4f)) * Mathf.Lerp(1f, 0.34f, RainAmount);
                sun.shadows = LightShadows.Soft;
                RenderSettings.sun = sun;
            }

            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            // Rain dims ambient light to 58% and dayAmbientStrength only applies in daylight.
            // Example: full rain at noon with strength 1 gives a 0.58 scale.
            float ambientScale = Mathf.Lerp(1f, 0.58f, RainAmount) * Mathf.Lerp(1f, dayAmbientStrength, Daylight);
            RenderSettings.ambientSkyColor = Color.Lerp(new Color(0.12f, 0.16f, 0.24f), new Color(0.55f, 0.66f, 0.8f), Daylight) * ambientScale;
            RenderSettings.ambientEquatorColor = Color.Lerp(new Color(0.085f, 0.11f, 0.17f), new Color(0.43f, 0.47f, 0.51f), Daylight) * ambientScale
                                                 + new Color(0.12f, 0.036f, 0.015f) * twilight * (1f - RainAmount);
            RenderSettings.ambientGroundColor = Color.Lerp(new Color(0.045f, 0.055f, 0.08f), new Color(0.25f, 0.27f, 0.24f), Daylight) * ambientScale;
            RenderSettings.reflectionIntensity = Mathf.Lerp(0.12f, 0.4f, Daylight) * ambientScale;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            // Fog thickens from clearFogDensity to 0.012 as rain reaches full.
            RenderSettings.fogDensity = Mathf.Lerp(clearFogDensity, 0.012f, RainAmount);
            Color daytimeFog = Color.Lerp(Color.Lerp(new Color(0.025f, 0.035f, 0.063f), new Color(0.62f, 0.74f, 0.84f), Daylight),
                new Color(0.72f, 0.4f, 0.3f), twilight * 0.55f * (1f - RainAmount));
            // At full rain the twilight-tinted fog is replaced by a flat grey-blue that only
            // follows Daylight.
            RenderSettings.fogColor = Color.Lerp(daytimeFog,
                Color.Lerp(new Color(0.023f, 0.03f, 0.05f), new Color(0.32f, 0.39f, 0.46f), Daylight), RainAmount);

            if (streetLights != null)
                foreach (Light light in streetLights)
                    if (light != null)
                    {
                        // Lamps fade out as Daylight rises and are disabled once they are
                        // essentially off; at Daylight 1 the intensity is 0.
                        light.intensity = streetLightIntensity * (1f - Mathf.SmoothStep(0f, 1f, Daylight));
                        light.range = streetLightRange;
                        light.enabled = light.intensity > 0.02f;
                        // Spend dynamic shadow cost only on lamps near the camera.
                        light.shadows = viewCamera != null && (light.transform.position - viewCamera.transform.position).sqrMagnitude < 1024f
                            ? LightShadows.Soft : LightShadows.None;
                    }
            UpdateRain();
            UpdateFoliage();
        }

        private void CreateRain()
        {
            // Without the shader no rain, wind zone or audio is created, and later rain updates do
            // nothing.
            var shader = Resources.Load<Shader>("Shaders/CourtyardRain");
            if (shader == null)
            {
                Debug.LogError("Courtyard rain shader is missing.", this);
                return;
            }

            rainMaterial = new Material(shader) { name = "Courtyard rain (runtime)" };
            var particleObject = new GameObject("Local rain");
            particleObject.transform.SetParent(transform, false);
            // Turns the box emitter so its local forward points down, making drops fall at
            // startSpeed.
            particleObject.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            rain = particleObject.AddComponent<ParticleSystem>();
            // Stopped and cleared first so the system can be configured before it plays.
            rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = rain.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            // A 1.65 second life at 28 m/s covers about 46 m, enough to fall from the emitter 28 m
            // above the camera.
            main.startLifetime = 1.65f;
            main.startSpeed = 28f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.055f);
            // The highest emission rate of 3100 per second over a 1.65 second life keeps about
            // 5100 drops alive, under this cap.
            main.maxParticles = 6500;

            var shape = rain.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(42f, 42f, 1f);
            var emission = rain.emission;
            // Starts at zero; UpdateRain sets the real rate from RainAmount and WindAmount.
            emission.rateOverTime = 0f;

            var collision = rain.collision;
            collision.enabled = true;
            collision.type = ParticleSystemCollisionType.World;
            collision.mode = ParticleSystemCollisionMode.Collision3D;
            collision.quality = ParticleSystemCollisionQuality.High;
            collision.collidesWith = Physics.DefaultRaycastLayers;
            collision.enableDynamicColliders = false;
            // A drop dies on its first collision, and collision messages are sent to the splash
            // component attached below.
            collision.lifetimeLoss = 1f;
            collision.radiusScale = 0.1f;
            collision.sendCollisionMessages = true;
            particleObject.AddComponent<CourtyardRainSplashes>().Initialize(this);

            var velocity = rain.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            var particleRenderer = particleObject.GetComponent<ParticleSystemRenderer>();
            particleRenderer.sharedMaterial = rainMaterial;
            particleRenderer.renderMode = ParticleSystemRenderMode.Stretch;
            particleRenderer.lengthScale = 3f;
            particleRenderer.velocityScale = 0.018f;
            particleRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            particleRenderer.receiveShadows = false;

            var wind = new GameObject("Weather wind");
            windZone = wind.AddComponent<WindZone>();
            windZone.transform.SetParent(transform, false);
            windZone.transform.rotation = Quaternion.LookRotation(new Vector3(1f, 0f, 0.5f));
            windZone.mode = WindZoneMode.Directional;
            CreateRainAudio();
            // Positions the emitter over the camera before it starts so the first drops spawn in
            // the right place.
            LateUpdate();
            rain.Play();
        }

        private void CreateRainAudio()
        {
            // Builds the audio at most once, and only when rain exists and its volume setting is
            // above zero.
            if (!rainAudioEnabled || rain == null || rainAudio != null) return;
            // A four-second seamless atmospheric bed of filtered white noise.
            var samples = new float[88200];
            // A fixed seed produces the same noise every run.
            var random = new System.Random(7921);
            float filtered = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float white = (float)random.NextDouble() * 2f - 1f;
                // A one-pole low-pass of the noise gives the soft body; a little raw noise is
                // mixed back in for hiss.
                filtered = Mathf.Lerp(filtered, white, 0.08f);
                samples[i] = white * 0.16f + filtered * 0.9f;
            }
            // Crossfades the last 256 samples into the first 256. Because the clip then starts at
            // sample 256, its end blends into the sample just before its start, so the loop has no
            // click.
            for (int i = 0; i < 256; i++)
                samples[samples.Length - 256 + i] = Mathf.Lerp(samples[samples.Length - 256 + i], samples[i],
                    i / 255f);
            rainClip = AudioClip.Create("Courtyard rain ambience", samples.Length - 256, 1, 22050, false);
            var loopSamples = new float[samples.Length - 256];
            System.Array.Copy(samples, 256, loopSamples, 0, loopSamples.Length);
            rainClip.SetData(loopSamples, 0);
            rainAudio = rain.gameObject.AddComponent<AudioSource>();
            rainAudio.clip = rainClip;
            rainAudio.loop = true;
            rainAudio.spatialBlend = 0f;
            // Starts silent; the exterior audio mix sets the actual volume each update.
            rainAudio.volume = 0f;
            rainMix = CourtyardExteriorAudio.Attach(rainAudio);
            rainAudio.Play();
        }

        private void LateUpdate()
        {
            if (viewCamera == null) viewCamera = Camera.main;
            if (rain != null && viewCamera != null)
                rain.transform.position = viewCamera.transform.position + Vector3.up * 28f - new Vector3(6f, 0f, 3f) * WindAmount;
        }

        private void UpdateRain()
        {
            if (rain == null) return;
            if (rainAudioEnabled && rainAudio == null) CreateRainAudio();
            // Two slow sine waves give a gust multiplier between 0.72 and 1.28.
            float gust = 1f + Mathf.Sin(Time.time * 0.63f) * 0.18f + Mathf.Sin(Time.time * 1.7f) * 0.1f;
            var emission = rain.emission;
            // Full rain emits 1900 drops per second calm and 3100 in full wind.
            emission.rateOverTime = RainAmount * Mathf.Lerp(1900f, 3100f, WindAmount);
            var main = rain.main;
            // Drops are fainter at night, with alpha from 0.13 up to 0.35 in daylight.
            main.startColor = new Color(0.63f, 0.74f, 0.84f, Mathf.Lerp(0.13f, 0.35f, Daylight));

            var velocity = rain.velocityOverLifetime;
            velocity.x = WindAmount * 11f * gust;
            velocity.y = 0f;
            velocity.z = WindAmount * 5f * gust;
            if (windZone != null)
            {
                windZone.windMain = 0.2f + WindAmount * 1.6f * gust;
                windZone.windTurbulence = 0.1f + WindAmount * 0.7f;
            }

            // Anything within 40 m overhead counts as shelter.
            bool covered = viewCamera != null && Physics.Raycast(viewCamera.transform.position, Vector3.up, 40f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (rainMix != null)
                rainMix.Volume = CourtyardAudioSettings.RainVolume * RainAmount
                    * Mathf.Lerp(0.4f, 0.65f, WindAmount) * (covered ? 0.22f : 1f);
        }

        private void CacheFoliage()
        {
            // Foliage is found by object name; if that object is absent, foliage updates and
            // restores are skipped.
            var root = GameObject.Find("04 Trees and lawns");
            if (root == null) return;
            foliage = root.GetComponentsInChildren<Renderer>();
            foliageOriginal = new MaterialPropertyBlock[foliage.Length];
            foliageWeather = new MaterialPropertyBlock[foliage.Length];
            for (int i = 0; i < foliage.Length; i++)
            {
                // Only renderers whose materials expose the wind property are tracked.
                bool hasWindProperty = System.Array.Exists(foliage[i].sharedMaterials,
                    m => m != null && m.HasProperty(WindSpeed));
                if (!hasWindProperty) continue;
                // Both blocks start from the renderer's current block so any overrides already set
                // survive the weather values.
                foliageOriginal[i] = new MaterialPropertyBlock();
                foliage[i].GetPropertyBlock(foliageOriginal[i]);
                foliageWeather[i] = new MaterialPropertyBlock();
                foliage[i].GetPropertyBlock(foliageWeather[i]);
            }
        }

        private void UpdateFoliage()
        {
            if (foliage == null) return;
            for (int i = 0; i < foliage.Length; i++)
            {
                if (foliageWeather[i] == null || foliage[i] == null) continue;
                // Wind speed goes from 0.75 calm to 2.8 at full wind.
                foliageWeather[i].SetFloat(WindSpeed, Mathf.Lerp(0.75f, 2.8f, WindAmount));
                foliageWeather[i].SetVector(WindDirection, new Vector4(
                    Mathf.Lerp(0.75f, 1.9f, WindAmount), WindAmount * 0.7f, 0f, 0f));
                foliage[i].SetPropertyBlock(foliageWeather[i]);
            }
        }

        private void OnDisable()
        {
            // Clears the global shader values so materials do not keep wet or lit-window looks
            // after this component stops.
            Shader.SetGlobalVector("_CourtyardWindowLighting", Vector4.zero);
            Shader.SetGlobalFloat("_CourtyardWetness", 0f);
            Shader.SetGlobalFloat("_CourtyardPuddles", 0f);
            Shader.SetGlobalFloat("_CourtyardRainAmount", 0f);
            if (foliage != null)
                for (int i = 0; i < foliage.Length; i++)
                    if (foliageOriginal[i] != null && foliage[i] != null) foliage[i].SetPropertyBlock(foliageOriginal[i]);
            if (sky != null)
            {
                // The old skybox is restored only if nothing else has replaced the runtime sky
                // since.
                if (RenderSettings.skybox == sky) RenderSettings.skybox = previousSky;
                Destroy(sky);
            }
            // Destroys every runtime object OnEnable created, so enabling again rebuilds them from
            // scratch.
            if (rain != null) Destroy(rain.gameObject);
            if (windZone != null) Destroy(windZone.gameObject);
            if (rainMaterial != null) Destroy(rainMaterial);
            if (rainClip != null) Destroy(rainClip);
        }
    }
}
