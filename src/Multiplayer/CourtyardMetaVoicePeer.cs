/*
 * Builds and runs the voice pipeline for one talker. Create builds an inactive GameObject with an
 * AudioSource, low-pass filter, exterior mix, MetaVc core, input and AudioSource output, connects
 * them, and only then activates it. Start waits one frame and then starts the MetaVc client with
 * this object as its net provider. After that, outgoing frames go to the service through
 * RelayFrame and incoming frames enter through Receive. Each LateUpdate places the source relative
 * to the listener camera and smooths gain and cutoff from distance, facing and a raycast occlusion
 * test. SetMuted and Shutdown reset playback, and Shutdown runs at most once, including when
 * called from OnDestroy.
 */
using System;
using System.Collections;
using MetaVoiceChat;
using MetaVoiceChat.NetProviders;
using MetaVoiceChat.Output.AudioSource;
using MetaVoiceChat.Utils;
using UnityEngine;

namespace ZenteTro.Multiplayer
{
    // One talker. Provider handoff feeds the Opus-only MetaVC core.
    [DefaultExecutionOrder(900)]
    public sealed class CourtyardMetaVoicePeer : MonoBehaviour, INetProvider
    {
        public CourtyardNetworkPlayer Player { get; private set; }
        public CourtyardMetaVoiceInput Input { get; private set; }
        public MetaVc Voice { get; private set; }
        public VcAudioSourceOutput Output { get; private set; }
        public bool Ready { get; private set; }
        public int Decoded { get; private set; }
        /// <summary>
        /// Reads the AudioSource volume, which Create sets to 0, and returns 0 if the source is
        /// missing.
        /// </summary>
        public float Gain => source == null ? 0 : source.volume;
        public float Cutoff => lowPass == null ? 0 : lowPass.cutoffFrequency;
        /// <summary>
        /// For the owner this follows the local input. For a remote talker it needs gain above
        /// 0.005 and a non-empty frame received within the last 0.2 s. It is false whenever the
        /// peer is muted or either player flag is off.
        /// </summary>
        public bool IsSpeaking => Player != null && Player.Playing.Value && !muted &&
            (Player.IsOwner ? Input.Transmitting : Gain > 0.005f && Time.unscaledTime < speakingUntil);
        public bool IsLocalPlayerDeafened => false;

        private CourtyardVoiceService service;
        private AudioSource source;
        private AudioLowPassFilter lowPass;
        private CourtyardExteriorAudio exteriorMix;
        /// <summary>
        /// Reused by every occlusion test so raycasts allocate nothing; its length caps how many
        /// hits one test can see.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        private bool muted;
        private bool shutDown;
        private bool hadSpeech;
        private float speakingUntil;
        private float nextOcclusion;
        /// <summary>
        /// Always 0 or 1, refreshed no more often than every 0.1 s, at nextOcclusion.
        /// </summary>
        private float obstruction;
        /// <summary>
        /// These start at -1 so a first frame with index 0 and a non-negative timestamp passes the
        /// ordering check in Receive.
        /// </summary>
        private int lastIndex = -1;
        private double lastTimestamp = -1;
        private int maxPayload;

        public static CourtyardMetaVoicePeer Create(CourtyardVoiceService service, CourtyardNetworkPlayer player, int maxPayload)
        {
            var root = new GameObject("MetaVoice - " + player.OwnerClientId);
            // Components added to an inactive object get their Awake and OnEnable only at
            // SetActive(true), after every reference below is assigned.
            root.SetActive(false);
            root.transform.SetParent(service.transform, false);
            var peer = root.AddComponent<CourtyardMetaVoicePeer>();
            peer.service = service;
            peer.Player = player;
            peer.maxPayload = maxPayload;
            peer.source = root.AddComponent<AudioSource>();
            peer.source.playOnAwake = false;
            peer.source.loop = true;
            peer.source.spatialBlend = 1;
            // Doppler is off, so moving the source every LateUpdate adds no pitch shift.
            peer.source.dopplerLevel = 0;
            peer.source.priority = 0;
            peer.source.reverbZoneMix = 0;
            peer.source.minDistance = 1;
            peer.source.maxDistance = 100;
            peer.source.volume = 0;
            peer.source.rolloffMode = AudioRolloffMode.Custom;
            // A flat curve at 1 removes Unity's own distance falloff; loudness by distance comes
            // from the gain LateUpdate computes.
            peer.source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Linear(0, 1, 1, 1));
            // The spatializer plugin is used only when one is configured in the project's audio
            // settings.
            peer.source.spatialize = !string.IsNullOrEmpty(AudioSettings.GetSpatializerPluginName());
            peer.lowPass = root.AddComponent<AudioLowPassFilter>();
            // 11500 Hz is the same value LateUpdate computes for a near, unobstructed talker.
            peer.lowPass.cutoffFrequency = 11500;
            peer.exteriorMix = CourtyardExteriorAudio.Attach(peer.source, player.transform);
            peer.Voice = root.AddComponent<MetaVc>();
            peer.Input = root.AddComponent<CourtyardMetaVoiceInput>();
            peer.Input.Player = player;
            peer.Input.metaVc = peer.Voice;
            peer.Output = root.AddComponent<VcAudioSourceOutput>();
            peer.Output.audioSource = peer.source;
            peer.Output.metaVc = peer.Voice;
            peer.Output.pitchMaxCorrection = 0.02f;
            peer.Voice.config = new VcConfig
            {
                complexity = 3,
                outputMinBufferSize = 4
            };
            peer.Voice.audioInput = peer.Input;
            peer.Voice.audioOutput = peer.Output;
            // Fresh reactive properties are required here because SetMuted writes
            // isOutputMuted.Value directly.
            peer.Voice.isDeafened = new MetaSerializableReactiveProperty<bool>();
            peer.Voice.isInputMuted = new MetaSerializableReactiveProperty<bool>();
            peer.Voice.isOutputMuted = new MetaSerializableReactiveProperty<bool>();
            peer.Voice.isSpeaking = new MetaSerializableReactiveProperty<bool>();
            root.SetActive(true);
            return peer;
        }

        private IEnumerator Start()
        {
            // Waits one frame before checking spawn state. If Shutdown ran or the player is not
            // spawned by then, the client never starts and Ready stays false, so Shutdown skips
            // StopClient.
            yield return null;
            if (shutDown || Player == null || !Player.IsSpawned) yield break;
            // Starts the core with this peer as its net provider, the ownership flag, and the
            // payload cap given to Create.
            Voice.StartClient(this, Player.IsOwner, maxPayload);
            Ready = true;
        }

        public void RelayFrame(int index, double timestamp, ReadOnlySpan<byte> data)
        {
            // Passes the encoded frame to the service unchanged, tagged with this peer.
            service.Send(this, index, timestamp, data);
        }

        public void Receive(int index, double timestamp, float delay, ReadOnlySpan<byte> data)
        {
            // Out-of-order frames are dropped. Stale core state is worse than silence.
            if (index <= lastIndex || timestamp < lastTimestamp) return;
            // Example: after index 7 at timestamp 1.40, a repeated 7 or a late 6 returns above
            // without changing state, while index 9 is accepted and 8 is skipped for good.
            lastIndex = index;
            lastTimestamp = timestamp;
            // A frame counts as speech only when it is non-empty and the peer is unmuted. On the
            // first such frame after silence, a mute change or startup, output playback is reset
            // before the frame is handed on.
            bool speech = data.Length > 0 && !muted;
            if (speech && !hadSpeech) Output.ResetPlayback();
            hadSpeech = speech;
            // Empty and muted frames still reach the core; muting acts through isOutputMuted, not
            // by dropping frames.
            Voice.ReceiveFrame(index, timestamp, delay, data);
            if (data.Length > 0)
            {
                Decoded++;
                // Each non-empty frame keeps the remote speaking state alive for 0.2 s, and an
                // empty frame clears it at once.
                speakingUntil = Time.unscaledTime + 0.2f;
            }
            else speakingUntil = 0;
        }

        public void SetMuted(bool value)
        {
            muted = value;
            // Clearing hadSpeech makes the next speech frame after either mute change reset
            // playback.
            hadSpeech = false;
            Voice.isOutputMuted.Value = value;
            if (value)
            {
                Output.ResetPlayback();
                exteriorMix.Volume = 0;
                speakingUntil = 0;
            }
        }

        private void LateUpdate()
        {
            var session = CourtyardSession.Instance;
            var local = session == null ? null : session.LocalPlayer;
            var listenerCamera = Camera.main;
            // No sound is rendered for the owner's own voice, a muted talker, either side not
            // playing, or a missing main camera; the mix volume is zeroed instead.
            if (Player == null || !Player.IsSpawned || Player.IsOwner || muted ||
                local == null || !local.Playing.Value || !Player.Playing.Value || listenerCamera == null)
            {
                exteriorMix.Volume = 0;
                return;
            }
            Vector3 mouth = Player.VoicePosition;
            Vector3 ears = local.VoicePosition;
            // This vector points from the listener's voice point to the speaker's.
            Vector3 relative = mouth - ears;
            float distance = relative.magnitude;
            // Keep the source fixed relative to the listener camera. The actual avatar
            // transforms still define the physical path; clock disagreement cannot pull ears off mouth.
            transform.position = listenerCamera.transform.position + relative;
            transform.rotation = Player.transform.rotation;
            // At or beyond FarDistance the talker is silent, and playback is reset on every frame
            // it stays out of range.
            if (distance >= CourtyardVoiceAcoustics.FarDistance)
            {
                exteriorMix.Volume = 0;
                Output.ResetPlayback();
                return;
            }
            // Occlusion raycasts run at most every 0.1 s, and between runs the last 0 or 1 result
            // is reused.
            if (Time.unscaledTime >= nextOcclusion)
            {
                nextOcclusion = Time.unscaledTime + 0.1f;
                obstruction = Occluded(ears, mouth, local.transform, Player.transform) ? 1f : 0f;
            }
            // When the two points nearly coincide, camera forward is used to avoid dividing by
            // almost zero.
            Vector3 direction = distance > 0.001f ? relative / distance : listenerCamera.transform.forward;
            // facing is 1 when the speaker faces the listener and -1 when facing away. aim is 1
            // when the speaker is directly behind the listener camera and 0 anywhere in front.
            float facing = Vector3.Dot(Player.transform.forward, -direction);
            float aim = Mathf.Clamp01(-Vector3.Dot(listenerCamera.transform.forward, direction));
            // The gain is the product of the distance curve, the facing curve, 0.3 when
            // obstructed, and the user's voice volume.
            float target = CourtyardVoiceAcoustics.DistanceGain(distance) * CourtyardVoiceAcoustics.FacingGain(facing) *
                           Mathf.Lerp(1f, 0.3f, obstruction) * CourtyardVoiceSettings.Volume;
            // Cutoff falls from 11500 Hz at NearDistance to 4500 Hz at FarDistance, so halfway it
            // is 8000 Hz. It then drops to 70% for a talker directly behind, by up to 20% when the
            // talker faces away, and to 1300 Hz when obstructed.
            float cutoff = Mathf.Lerp(11500, 4500, Mathf.InverseLerp(CourtyardVoiceAcoustics.NearDistance, CourtyardVoiceAcoustics.FarDistance, distance));
            cutoff *= Mathf.Lerp(1f, 0.7f, aim) * Mathf.Lerp(0.8f, 1f, (facing + 1f) * 0.5f);
            cutoff = Mathf.Lerp(cutoff, 1300f, obstruction);
            // This smoothing does not depend on frame rate. At 60 fps the factor is about 0.21, so
            // each frame closes about 21% of the gap to the target.
            float smoothing = 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime);
            exteriorMix.Volume = Mathf.Lerp(exteriorMix.Volume, target, smoothing);
            exteriorMix.Cutoff = Mathf.Lerp(exteriorMix.Cutoff, cutoff, smoothing);
            // Spread is 45 degrees with the talker at the listener and narrows linearly to 0 at a
            // distance of 3 or more.
            source.spread = Mathf.Lerp(45, 0, Mathf.InverseLerp(0f, 3f, distance));
        }

        // Any missed statically allocated hit is treated conservatively as blocked.
        private bool Occluded(Vector3 ears, Vector3 mouth, Transform listener, Transform speaker)
        {
            // Occupants of the same vehicle hear each other directly.
            if (CourtyardVehicleAudio.InSameVehicle(listener, speaker)) return false;
            Vector3 path = mouth - ears;
            // Points less than 0.1 apart are never occluded.
            if (path.magnitude < 0.1f) return false;
            // Triggers are ignored, and because hits come back unsorted, every returned hit is
            // checked.
            int count = Physics.RaycastNonAlloc(ears, path.normalized, hits, path.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Transform hit = hits[i].transform;
                // Hits on the listener, the speaker or any networked player are skipped; any other
                // hit blocks.
                if (!(hit.IsChildOf(listener) || hit.IsChildOf(speaker) || hit.GetComponentInParent<CourtyardNetworkPlayer>() != null)) return true;
            }
            return count == hits.Length;
        }

        public void Shutdown()
        {
            // An OnDestroy after an explicit Shutdown does nothing. Setting shutDown before the
            // delayed Start runs also keeps the client from starting.
            if (shutDown) return;
            shutDown = true;
            Input.Shutdown();
            // StopClient is called only if Start actually started the client.
            if (Ready) Voice.StopClient();
            Ready = false;
            source.Stop();
            if (exteriorMix != null) exteriorMix.Volume = 0;
        }

        private void OnDestroy()
        {
            Shutdown();
        }
    }
}
