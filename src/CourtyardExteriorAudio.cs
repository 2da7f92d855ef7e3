/*
 * Mixes an AudioSource for a listener inside a vehicle. Attach sets up the mix, and each
 * LateUpdate then recomputes the output. The vehicle's ExteriorBlend for the emitter scales the
 * stored base volume toward the vehicle's exteriorVolume and lowers a low-pass cutoff toward its
 * exteriorCutoff. The Volume and Cutoff setters change the base values and re-apply the mix at
 * once. OnDisable writes the base values back.
 */
using UnityEngine;

namespace ZenteTro
{
    [DisallowMultipleComponent] [DefaultExecutionOrder(1000)]
    public sealed class CourtyardExteriorAudio : MonoBehaviour
    {
        AudioSource source; AudioLowPassFilter lowPass;
        Transform emitter;
        float volume;
        float cutoff = 22000f;
        bool ownsFilter;

        public float Volume { get => volume; set { volume = value; ApplyMix(); } }
        public float Cutoff { get => cutoff; set { cutoff = value; ApplyMix(); } }

        /// <summary>
        /// Reuses an existing mix on the source. A low-pass filter found on the object is kept, and
        /// its current cutoff becomes the base; otherwise a filter is added and owned by the mix.
        /// </summary>
        public static CourtyardExteriorAudio Attach(AudioSource source, Transform worldEmitter = null)
        {
            var mix = source.GetComponent<CourtyardExteriorAudio>();
            if (mix == null) mix = source.gameObject.AddComponent<CourtyardExteriorAudio>();
            mix.source = source; mix.emitter = worldEmitter; mix.volume = source.volume;
            if (mix.lowPass == null)
            {
                mix.lowPass = source.GetComponent<AudioLowPassFilter>();
                mix.ownsFilter = mix.lowPass == null;
                if (mix.ownsFilter) mix.lowPass = source.gameObject.AddComponent<AudioLowPassFilter>();
                mix.cutoff = mix.ownsFilter ? 22000f : mix.lowPass.cutoffFrequency;
            }
            mix.ApplyMix();
            return mix;
        }

        void LateUpdate() => ApplyMix();

        public void ApplyMix()
        {
            if (source == null || lowPass == null) return;
            var vehicle = CourtyardVehicleAudio.Active;
            float amount = vehicle != null ? vehicle.ExteriorBlend(emitter) : 0f;
            source.volume = volume * Mathf.Lerp(1f, vehicle != null ? vehicle.exteriorVolume : 1f, amount);
            // The cutoff is interpolated in log space, so the pitch drop is even. For example,
            // amount 0.5 with exteriorCutoff 220 gives exp of the mean of ln 22000 and ln 220,
            // which is 2200 Hz.
            float exteriorCutoff = vehicle != null
                ? Mathf.Exp(Mathf.Lerp(Mathf.Log(22000f), Mathf.Log(Mathf.Clamp(vehicle.exteriorCutoff, 100f, 22000f)), amount))
                : 22000f;
            // Min keeps the stricter of the base cutoff and the vehicle cutoff.
            lowPass.cutoffFrequency = Mathf.Min(cutoff, exteriorCutoff);
            // An owned filter is switched off when there is no blend. A filter that was already on
            // the object stays as it was.
            if (ownsFilter) lowPass.enabled = amount > 0.001f;
        }

        void OnDisable()
        {
            if (source != null) source.volume = volume;
            if (lowPass != null) { lowPass.cutoffFrequency = cutoff; if (ownsFilter) lowPass.enabled = false; }
        }
    }
}
