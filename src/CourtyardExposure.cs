using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ZenteTro
{
    [RequireComponent(typeof(Volume))]
    public sealed class CourtyardExposure : MonoBehaviour
    {
        public CourtyardEnvironment environment;
        [Range(-1f, 2f)] public float dayExposure = 0.55f;
        private ColorAdjustments colorAdjustments;

        private void OnEnable()
        {
            // Leaves colorAdjustments null if the profile has no Color Adjustments, which turns LateUpdate
            // into a no-op.
            GetComponent<Volume>().profile.TryGet(out colorAdjustments);
        }

        private void LateUpdate()
        {
            if (colorAdjustments == null || environment == null) return;
            // Raise exposure smoothly as daylight fades and rain thickens.
            var target = dayExposure + (1f - environment.Daylight) * 1.5f + environment.RainAmount * 0.35f;
            // Exponential approach at rate 2/s on unscaled time, so pausing does not freeze it.
            colorAdjustments.postExposure.value = Mathf.Lerp(colorAdjustments.postExposure.value, target,
                1f - Mathf.Exp(-Time.unscaledDeltaTime * 2f));
        }
    }
}
