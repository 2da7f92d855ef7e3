/*
 * Plays one remote player's voice through a looping streamed AudioClip whose reader callback pulls
 * samples from a CourtyardVoiceBuffer. Receive pushes packets into that buffer, while LateUpdate,
 * running late in the frame through execution order 900, pumps it, places the source and turns
 * distance, facing and occlusion into a smoothed volume and low-pass cutoff on the
 * CourtyardExteriorAudio mix. The component destroys itself once its player despawns.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZenteTro.Multiplayer
{
    /// <summary>Positional voice playback for one remote player.</summary>
    [DefaultExecutionOrder(900)]
    public sealed class CourtyardVoiceSpeaker : MonoBehaviour
    {
        public readonly CourtyardVoiceBuffer Buffer = new CourtyardVoiceBuffer();
        private AudioSource source;
        private AudioLowPassFilter lowPass;
        private CourtyardExteriorAudio exteriorMix;
        private AudioClip clip;
        private readonly RaycastHit[] hits = new RaycastHit[32];
        private float nextOcclusion;
        private float obstruction;
        private float speakingUntil;
        public CourtyardNetworkPlayer Player { get; private set; }
        public bool Muted { get; set; }
        public float Gain => source ? source.volume : 0f;
        public float Cutoff => lowPass ? lowPass.cutoffFrequency : 0f;
        public bool IsSpeaking => !Muted && source != null && source.volume > .005f && Time.unscaledTime < speakingUntil;

        public void Initialize(CourtyardNetworkPlayer player)
        {
            Player = player;
            source = gameObject.AddComponent<AudioSource>(); source.playOnAwake = false; source.loop = true;
            source.spatialBlend = 1; source.dopplerLevel = 0; source.priority = 0; source.reverbZoneMix = 0;
            source.minDistance = 1f; source.maxDistance = 100f;
            source.rolloffMode = AudioRolloffMode.Custom;
            // A flat custom rolloff cancels Unity's distance attenuation, since LateUpdate
            // computes the distance gain itself.
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Linear(0, 1, 1, 1));
            source.spatialize = !string.IsNullOrEmpty(AudioSettings.GetSpatializerPluginName());
            source.volume = 0;
            lowPass = gameObject.AddComponent<AudioLowPassFilter>();
            lowPass.cutoffFrequency = 11500f; lowPass.lowpassResonanceQ = 1f;
            exteriorMix = CourtyardExteriorAudio.Attach(source, player.transform);
            // One-second mono streaming clip at the buffer's sample rate; looping keeps Unity
            // calling Buffer.ReadAudio for more samples.
            clip = AudioClip.Create("Live Opus voice", CourtyardVoiceBuffer.SampleRate, 1, CourtyardVoiceBuffer.SampleRate, true, Buffer.ReadAudio);
            source.clip = clip;
            source.Play();
        }

        public void Receive(uint stream, ushort sequence, byte[] bytes, int size)
        {
            if (Muted) return;
            // A packet the buffer accepts keeps IsSpeaking true for 180 ms after it arrives.
            if (Buffer.Push(stream, sequence, bytes, size, Time.realtimeSinceStartupAsDouble)) speakingUntil = Time.unscaledTime + 0.18f;
        }

        private void LateUpdate()
        {
            CourtyardSession session = CourtyardSession.Instance;
            CourtyardNetworkPlayer local = session ? session.LocalPlayer : null;
            Camera camera = Camera.main;
            if (Player == null || !Player.IsSpawned) { Destroy(gameObject); return; }
            // When the voice should not be heard, the mix is silenced and queued audio dropped so
            // stale speech never plays later.
            if (Muted || local == null || !local.Playing.Value || !Player.Playing.Value || camera == null)
            { exteriorMix.Volume = 0f; Buffer.Clear(); return; }

            Vector3 mouth = Player.VoicePosition;
            Vector3 ear = local.VoicePosition;
            Vector3 offset = mouth - ear;
            float distance = offset.magnitude;
            // Placing the source at the camera plus the mouth-minus-ear offset makes its direction
            // and distance match those from the local player's voice position.
            transform.position = camera.transform.position + offset;
            transform.rotation = Player.transform.rotation;
            if (distance >= CourtyardVoiceAcoustics.FarDistance) { exteriorMix.Volume = 0; Buffer.Clear(); return; }

            Buffer.Pump(Time.realtimeSinceStartupAsDouble);
            // Raycasts run at most ten times a second; obstruction is 0 or 1.
            if (Time.unscaledTime >= nextOcclusion)
            { nextOcclusion = Time.unscaledTime + .1f; obstruction = Occluded(ear, mouth, local.transform, Player.transform) ? 1 : 0; }
            Vector3 direction = distance > .001f ? offset / distance : camera.transform.forward;
            float facing = Vector3.Dot(Player.transform.forward, -direction);
            float screen = Mathf.Clamp01(-Vector3.Dot(camera.transform.forward, direction));
            // Example: 4 m away, facing the listener, clear line, volume 1 gives 2/4 × 1 × 1 × 1 =
            // 0.5; facing away scales by 0.65 and obstruction by 0.3.
            float gain = CourtyardVoiceAcoustics.DistanceGain(distance) *
                         CourtyardVoiceAcoustics.FacingGain(facing) *
                         Mathf.Lerp(1f, .3f, obstruction) * CourtyardVoiceSettings.Volume;
            float cutoff = Mathf.Lerp(11500f, 4500f, Mathf.InverseLerp(CourtyardVoiceAcoustics.NearDistance,
                CourtyardVoiceAcoustics.FarDistance, distance));
            // Cutoff falls from 11500 Hz at 2 m to 4500 Hz at 30 m, drops up to 30% for speakers
            // behind the camera and 20% when they face away, and moves to 1300 Hz when obstructed.
            cutoff *= Mathf.Lerp(1f, .7f, screen) * Mathf.Lerp(.8f, 1f, (facing + 1) * .5f);
            cutoff = Mathf.Lerp(cutoff, 1300f, obstruction);
            // Frame-rate independent smoothing: at 60 fps each frame closes about 21% of the gap.
            float blend = 1 - Mathf.Exp(-14 * Time.unscaledDeltaTime);
            exteriorMix.Volume = Mathf.Lerp(exteriorMix.Volume, gain, blend);
            exteriorMix.Cutoff = Mathf.Lerp(exteriorMix.Cutoff, cutoff, blend);
            // Spread widens to 45 degrees as the speaker nears 0 m and is 0 from 3 m on.
            source.spread = Mathf.Lerp(45f, 0, Mathf.InverseLerp(0f, 3f, distance));
        }

        public bool Occluded(Vector3 ears, Vector3 mouth, Transform listener, Transform speaker)
        {
            if (CourtyardVehicleAudio.InSameVehicle(listener, speaker)) return false;
            Vector3 delta = mouth - ears;
            if (delta.magnitude < .1f) return false;
            int count = Physics.RaycastNonAlloc(ears, delta.normalized, hits, delta.magnitude,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < count; index++)
            {
                Transform hit = hits[index].transform;
                // Hits on either player's hierarchy or on any network player do not block; the
                // first other hit does.
                if (hit.IsChildOf(listener) || hit.IsChildOf(speaker) ||
                    hit.GetComponentInParent<CourtyardNetworkPlayer>()) continue;
                return true;
            }
            // If every buffer slot was filled by ignored hits, further hits may be missing, so the
            // path counts as blocked.
            return count == hits.Length;
        }

        private void OnDestroy()
        {
            if (source != null) { source.Stop(); source.clip = null; }
            if (clip != null) Destroy(clip);
            Buffer.Clear();
        }
    }
}
