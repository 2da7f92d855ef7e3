/*
 * Holds voice volume, microphone mute and device choice in static properties, loaded from
 * PlayerPrefs before the first scene and written back on each setter call, plus pure helpers for
 * distance and facing gain and wraparound sequence comparison.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZenteTro.Multiplayer
{
    public static class CourtyardVoiceSettings
    {
        private const string Prefix = "ZenteTro.Voice.";
        public static float Volume { get; private set; } = 1f;
        public static bool MicrophoneMuted { get; private set; }
        public static string Device { get; private set; } = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Load()
        {
            Volume = Mathf.Clamp01(PlayerPrefs.GetFloat(Prefix + nameof(Volume), 1f));
            MicrophoneMuted = PlayerPrefs.GetInt(Prefix + "Muted", 0) != 0;
            Device = PlayerPrefs.GetString(Prefix + nameof(Device), "");
        }

        public static void SetVolume(float value) { Volume = Mathf.Clamp01(value); PlayerPrefs.SetFloat(Prefix + nameof(Volume), Volume); }
        public static void SetMuted(bool value) { MicrophoneMuted = value; PlayerPrefs.SetInt(Prefix + "Muted", value ? 1 : 0); }
        public static void SetDevice(string value) { Device = value ?? ""; PlayerPrefs.SetString(Prefix + nameof(Device), Device); }
    }

    /// <summary>Physically reasonable spatial presentation for 2 m conversational speech.</summary>
    public static class CourtyardVoiceAcoustics
    {
        public const float NearDistance = 2f, FarDistance = 30f;

        /// <summary>
        /// Inverse-distance 2/d between 2 and 30 m, faded by a smoothstep over the last 10 m: at 25
        /// m, 0.08 × (1 − 0.5) = 0.04.
        /// </summary>
        public static float DistanceGain(float distance)
        {
            if (distance <= NearDistance) return 1f;
            if (distance >= FarDistance) return 0f;
            float fade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FarDistance - 10f, FarDistance, distance));
            return (NearDistance / distance) * (1f - fade);
        }

        /// <summary>
        /// Dot 1 gives 1, 0 gives 0.825, −1 gives 0.65.
        /// </summary>
        public static float FacingGain(float speakerDot) => Mathf.Lerp(.65f, 1f, (Mathf.Clamp(speakerDot, -1f, 1f) + 1f) * .5f);
        /// <summary>
        /// Wraparound-safe ordering: value 1 is newer than previous 4294967295 because the
        /// difference is 2.
        /// </summary>
        public static bool Newer(uint value, uint previous) => unchecked((int)(value - previous) > 0);
        /// <summary>
        /// Signed gap across wraparound: 2 after 65534 gives 4, the reverse gives −4.
        /// </summary>
        public static int SequenceDelta(ushort value, ushort previous) => unchecked((short)(value - previous));
    }
}
