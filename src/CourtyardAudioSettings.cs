/*
 * Holds the game's audio levels and mute flag as static values that persist through PlayerPrefs.
 * Load reads and clamps every stored value before the first scene loads, and each setter clamps
 * its input, stores it and updates the in-memory property. Only the master level and the mute flag
 * are pushed to AudioListener.volume, through ApplyMaster. The other volumes are only stored and
 * exposed here for other code to read.
 */
using UnityEngine;

namespace ZenteTro
{
    // Audio settings, stored in PlayerPrefs so they persist across runs.
    public static class CourtyardAudioSettings
    {
        private const string MasterKey = "ZenteTro.Audio.Master";
        private const string RainKey = "ZenteTro.Audio.Rain";
        private const string MuteKey = "ZenteTro.Audio.Muted";
        private const string FootstepsKey = "ZenteTro.Audio.Footsteps";
        private const string CombatKey = "ZenteTro.Audio.Combat";
        private const string DogsKey = "ZenteTro.Audio.Dogs";

        // Default player footstep relative-volume.
        public const float DefaultFootstepsVolume = 0.7f;

        public static float MasterVolume { get; private set; } = 1f;

        // Player footstep volume multiplier.
        public static float FootstepsVolume { get; private set; } = DefaultFootstepsVolume;

        // Player-side combat audio volume.
        public static float CombatVolume { get; private set; } = 1f;

        // Monster dog audio volume.
        public static float DogsVolume { get; private set; } = 1f;

        public static float RainVolume { get; private set; } = 0f;
        public static bool Muted { get; private set; }

        /// <summary>
        /// Unity calls this automatically before the first scene loads. Clamping also corrects
        /// out-of-range stored values, so a saved 1.5 reads back as 1.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Load()
        {
            MasterVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(MasterKey, 1f));
            RainVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(RainKey, 0f));
            FootstepsVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(FootstepsKey, DefaultFootstepsVolume));
            CombatVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(CombatKey, 1f));
            DogsVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(DogsKey, 1f));
            // Any nonzero stored integer counts as muted.
            Muted = PlayerPrefs.GetInt(MuteKey, 0) != 0;
            ApplyMaster();
        }

        public static void SetMasterVolume(float value)
        {
            MasterVolume = Mathf.Clamp01(value);
            // PlayerPrefs.Save is not called here, so the new value reaches disk only when Unity
            // next writes its prefs.
            PlayerPrefs.SetFloat(MasterKey, MasterVolume);
            ApplyMaster();
        }

        public static void SetRainVolume(float value)
        {
            RainVolume = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(RainKey, RainVolume);
        }

        public static void SetMuted(bool value)
        {
            // Muting leaves MasterVolume untouched, so unmuting restores the previous level.
            Muted = value;
            PlayerPrefs.SetInt(MuteKey, value ? 1 : 0);
            ApplyMaster();
        }

        public static void SetFootstepsVolume(float value)
        {
            FootstepsVolume = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(FootstepsKey, FootstepsVolume);
        }

        public static void SetCombatVolume(float value)
        {
            CombatVolume = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(CombatKey, CombatVolume);
        }

        public static void SetDogsVolume(float value)
        {
            DogsVolume = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(DogsKey, DogsVolume);
        }

        private static void ApplyMaster()
        {
            // Mute overrides the master level. With master at 0.8 the listener gets 0 while muted
            // and 0.8 otherwise.
            AudioListener.volume = Muted ? 0f : MasterVolume;
        }
    }
}
