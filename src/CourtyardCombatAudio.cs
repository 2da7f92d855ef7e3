/*
 * Plays one-shot 3D combat sounds from clips under Resources/Audio/Combat, split into hurt and
 * body-impact sets by name prefix. Both sets load together on first use and are sorted by name so
 * variant indices stay stable; each sound gets a temporary GameObject with its own AudioSource,
 * destroyed once the clip ends.
 */
using System.Linq;
using UnityEngine;

namespace ZenteTro
{
    public static class CourtyardCombatAudio
    {
        private static AudioClip[] hurts;
        private static AudioClip[] impacts;

        private static void Load()
        {
            // hurts acts as the loaded flag; with no clips both arrays are empty rather than null,
            // so loading happens once.
            if (hurts != null) return;
            AudioClip[] clips = Resources.LoadAll<AudioClip>("Audio/Combat");
            hurts = clips.Where(c => c.name.StartsWith("Hurt_")).OrderBy(c => c.name).ToArray();
            impacts = clips.Where(c => c.name.StartsWith("BodyImpact_")).OrderBy(c => c.name).ToArray();
        }

        public static int HurtVariants { get { Load(); return hurts.Length; } }
        public static int ImpactVariants { get { Load(); return impacts.Length; } }

        public static void Play(Vector3 position, int impact, int hurt = -1, float pitch = 1f)
        {
            Load();
            if (impacts.Length > 0)
                PlayClip(impacts[Mathf.Abs(impact) % impacts.Length], position, .8f, .95f);
            if (hurt >= 0 && hurts.Length > 0)
                PlayClip(hurts[hurt % hurts.Length], position + Vector3.up * .5f, .75f, pitch);
        }

        private static void PlayClip(AudioClip clip, Vector3 position, float volume, float pitch)
        {
            GameObject source = new GameObject("Combat sound") { transform = { position = position } };
            AudioSource audio = source.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 1;
            audio.minDistance = 1.5f;
            audio.maxDistance = 19;
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.dopplerLevel = 0;
            audio.volume = volume * CourtyardAudioSettings.CombatVolume;
            audio.pitch = pitch;
            audio.clip = clip;
            CourtyardExteriorAudio.Attach(audio, null);
            audio.Play();
            // Higher pitch plays faster, so lifetime divides by it: a 2 s clip at pitch 1.25 is
            // destroyed after 1.7 s.
            Object.Destroy(source, clip.length / pitch + .1f);
        }
    }
}
