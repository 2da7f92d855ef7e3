// Stand-in for Unity's audio playback (UnityEngine.AudioSource, AudioListener, AudioSettings, audio filters): no sound; playback position follows simulated time and starting a clip prints "[sound] NAME".
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;   // field so the copy made by Instantiate keeps it
        public float volume = 1f;
        float pitchValue = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float dopplerLevel = 1f;
        public float spread;
        public int priority = 128;
        public float reverbZoneMix = 1f;
        public bool spatialize;
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        // Playback: position in clip seconds, advanced lazily from AudioSettings.dspTime.
        bool playing, paused;
        double position, lastDsp, startDsp, oneShotsUntil;
        long pulled;   // sample frames requested from a streaming clip's reader so far

        static readonly HashSet<AudioSource> streaming = new HashSet<AudioSource>();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void HookAudio()
        {
            EngineLoop.FrameEnd += PumpStreams;
            EngineLoop.Resetting += () => { streaming.Clear(); AudioListener.volume = 1f; };
        }

        public float pitch { get => pitchValue; set { Advance(); pitchValue = value; } }

        void Advance()
        {
            double now = AudioSettings.dspTime;
            if (playing && !paused)
            {
                double from = Math.Max(lastDsp, startDsp);
                if (now > from) position += (now - from) * Math.Abs(pitchValue);
                if (!loop && (clip == null || position >= clip.length)) { playing = false; position = 0; }
            }
            lastDsp = now;
        }

        public bool isPlaying
        {
            get
            {
                Advance();
                return (playing && !paused) || (!paused && AudioSettings.dspTime < oneShotsUntil);
            }
        }

        public float time
        {
            get { Advance(); if (clip == null) return 0f; double t = position; if (clip.length > 0) t %= clip.length; return (float)t; }
            set { Advance(); position = Math.Max(0, value); }
        }

        static void Announce(AudioClip c) { Console.WriteLine("[sound] " + c.name); }

        public void Play() => PlayAt(AudioSettings.dspTime);
        void PlayAt(double start)
        {
            if (clip == null) return;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            Advance();
            playing = true; paused = false; position = 0; startDsp = start; lastDsp = AudioSettings.dspTime;
            pulled = 0;
            clip.setPosition?.Invoke(0);
            if (clip.reader != null && clip.loadType == AudioClipLoadType.Streaming) streaming.Add(this);
            Announce(clip);
        }
        public void Stop() { Advance(); playing = false; paused = false; position = 0; oneShotsUntil = 0; streaming.Remove(this); }

        /// <summary>
        /// The stub ignores volumeScale; only the clip's length and the pitch matter, and they set
        /// how long isPlaying reports the one-shot.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            double now = AudioSettings.dspTime;
            float p = Math.Abs(pitchValue);
            double end = p > 0f ? now + clip.length / p : double.PositiveInfinity;
            oneShotsUntil = Math.Max(oneShotsUntil, end);
            Announce(clip);
        }

        /// <summary>
        /// The stub stores the curve, but no code reads it, whereas Unity uses these curves for
        /// rolloff, spatial blend, reverb mix and spread.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { curves[type] = curve; }

        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() { Stop(); }
        void OnDestroy() { streaming.Remove(this); }

        /// <summary>Streaming clips with a reader callback are read as far as the source has played.</summary>
        static void PumpStreams()
        {
            if (streaming.Count == 0) return;
            foreach (var s in new List<AudioSource>(streaming))
            {
                if (s == null || s.clip == null || s.clip.reader == null) { streaming.Remove(s); continue; }
                s.Advance();
                if (!s.playing) { streaming.Remove(s); continue; }
                if (s.paused) continue;
                long target = (long)(s.position * s.clip.frequency + 1e-6);
                if (target > s.pulled) { s.clip.Pull(s.pulled, target - s.pulled); s.pulled = target; }
            }
        }
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public static partial class AudioSettings
    {
        /// <summary>Follows simulated time (Time.realtimeSinceStartupAsDouble).</summary>
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
        /// <summary>No spatializer plugin is installed.</summary>
        public static string GetSpatializerPluginName() => "";
    }

    public partial class AudioLowPassFilter : Behaviour
    {
        /// <summary>
        /// The stub only stores the values and does not filter any samples.
        /// </summary>
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
}
