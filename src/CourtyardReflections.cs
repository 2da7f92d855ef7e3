/*
 * Re-renders the reflection probe at most once every 20 s of unscaled time, and only after the
 * previously queued render has finished. Each render sets intensity from Daylight, between 0.25
 * and 0.9, or 1 without an environment.
 */
using UnityEngine;

namespace ZenteTro
{
    [RequireComponent(typeof(ReflectionProbe))]
    public sealed class CourtyardReflections : MonoBehaviour
    {
        public CourtyardEnvironment environment;
        private ReflectionProbe probe;
        private float nextRefresh;
        /// <summary>
        /// -1 means no render has been queued yet.
        /// </summary>
        private int renderId = -1;

        private void OnEnable()
        {
            probe = GetComponent<ReflectionProbe>();
            nextRefresh = 0f;
        }

        private void LateUpdate()
        {
            if (probe == null || Time.unscaledTime < nextRefresh) return;

            // Wait until the render that was actually queued has finished.
            if (renderId >= 0 && !probe.IsFinishedRendering(renderId)) return;
            probe.intensity = environment == null ? 1f : Mathf.Lerp(0.25f, 0.9f, environment.Daylight);
            renderId = probe.RenderProbe();
            nextRefresh = Time.unscaledTime + 20f;
        }
    }
}
