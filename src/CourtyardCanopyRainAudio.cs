/*
 * Plays a looping, position-based rain-on-metal clip whose loudness follows the environment's rain
 * and wind, the camera's distance, and whether anything blocks the line between source and camera.
 * Awake configures the AudioSource with a custom rolloff and passes it to
 * CourtyardExteriorAudio.Attach; the returned mix object then carries the volume and filter
 * cutoff. UpdateMix runs every frame from Update and is public so it can be driven with another
 * time step.
 */
using UnityEngine;

namespace ZenteTro
{
	[DisallowMultipleComponent]
	[RequireComponent(typeof(AudioSource))]
	public sealed class CourtyardCanopyRainAudio : MonoBehaviour
	{
		public CourtyardEnvironment environment;
		public AudioClip metalRain;
		[Range(0f, 1f)] public float volume = 0.72f;
		[Min(2f)] public float audibleDistance = 12f;
		public AudioSource Source { get; private set; }
		private AudioLowPassFilter lowPass;
		private CourtyardExteriorAudio exteriorMix;
		private float obstructionTimer;
		private float lineOfSight = 1f;
		/// <summary>
		/// A 0–1 value derived from the world position, so nearby sources start at different points
		/// in the clip and differ slightly in gust timing and pitch.
		/// </summary>
		private float phase;

		private void Awake()
		{
			Source = GetComponent<AudioSource>();
			lowPass = GetComponent<AudioLowPassFilter>();
			if (lowPass == null) lowPass = gameObject.AddComponent<AudioLowPassFilter>();
			if (environment == null) environment = FindFirstObjectByType<CourtyardEnvironment>();
			Source.playOnAwake = false; Source.loop = true; Source.clip = metalRain;
			Source.spatialBlend = 1f; Source.dopplerLevel = 0f; Source.spread = 65f;
			Source.minDistance = 1.5f; Source.maxDistance = audibleDistance;
			Source.rolloffMode = AudioRolloffMode.Custom;
			Source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.18f, 0.9f), new Keyframe(0.4f, 0.42f), new Keyframe(0.7f, 0.1f), new Keyframe(1f, 0f)));
			Source.volume = 0f; Source.priority = 100;
			exteriorMix = CourtyardExteriorAudio.Attach(Source, null);
			phase = Mathf.Repeat(transform.position.x * 0.31f + transform.position.z * 0.17f, 1f);
		}

		private void Update() => UpdateMix(Time.deltaTime);

		public void UpdateMix(float deltaTime)
		{
			if (Source == null || environment == null || metalRain == null) return;
			// Disabling rain audio stops playback at once, without the usual fade.
			if (!environment.rainAudioEnabled) { Source.Stop(); exteriorMix.Volume = 0f; return; }
			Camera camera = environment.viewCamera;
			if (camera == null) return;
			float distance = Vector3.Distance(camera.transform.position, transform.position);
			bool audible = environment.RainAmount > 0.001f && distance < audibleDistance;
			if (audible)
			{
				// The obstruction linecast runs at most every 0.2 seconds and only while audible;
				// otherwise the last result is kept.
				if ((obstructionTimer -= deltaTime) <= 0f)
				{
					obstructionTimer = 0.2f;
					bool obstructed = Physics.Linecast(transform.position, camera.transform.position, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
					// A blocked line gives a 0.2 gain and pulls the cutoff toward 1400 Hz instead
					// of 14000 Hz.
					lineOfSight = obstructed ? 0.2f : 1f;
				}
			}
			// At full wind the gust varies the volume by up to ±7 %.
			float gust = 1f + Mathf.Sin(Time.time * 1.7f + phase * 6f) * environment.WindAmount * 0.07f;
			float target = audible
				? CourtyardAudioSettings.RainVolume * volume * environment.RainAmount * Mathf.Lerp(0.7f, 1f, environment.WindAmount) * lineOfSight * gust
				: 0f;
			// Volume changes by at most 2 per second: fading from 0 to 0.6 takes 0.3 seconds.
			exteriorMix.Volume = Mathf.MoveTowards(exteriorMix.Volume, target, Mathf.Max(0f, deltaTime) * 2f);
			Source.pitch = Mathf.Lerp(0.97f, 1.13f, environment.WindAmount) + phase * 0.035f;
			// Exponential smoothing: at 60 frames per second each frame covers about 12.5 % of the
			// remaining distance to the target cutoff.
			exteriorMix.Cutoff = Mathf.Lerp(exteriorMix.Cutoff, lineOfSight < 0.5f ? 1400f : 14000f, 1f - Mathf.Exp(-Mathf.Max(0f, deltaTime) * 8f));
			// Playback restarts at the phase fraction of the clip, and stops only after the volume
			// has faded out.
			if (audible && !Source.isPlaying) { Source.time = metalRain.length * phase; Source.Play(); }
			else if (!audible && exteriorMix.Volume <= 0.001f && Source.isPlaying) Source.Stop();
		}

		private void OnDisable()
		{
			if (Source != null) { Source.Stop(); exteriorMix.Volume = 0f; }
		}
	}
}
