/*
 * Networks one courtyard player: it keeps the lobby profile and ready flags, switches local
 * control and visuals when Playing changes, and mirrors the owner's skeleton pose to everyone
 * else. While playing, the owner samples its bones about 15 times a second and sends them in
 * chunks to the server. The server validates and rate-limits each chunk, then relays it to all
 * clients. Each non-owner blends its bones toward the last received pose every frame. Root
 * movement is synced separately by the owner-authoritative transform class at the end.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ZenteTro.Multiplayer
{
    /// <summary>
    /// Order 500 runs after scripts with lower order, so the owner's LateUpdate samples bones after
    /// those scripts have moved them that frame.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public sealed class CourtyardNetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// Holds every spawned instance. Entries are added in OnNetworkSpawn and removed in
        /// OnNetworkDespawn.
        /// </summary>
        public static readonly List<CourtyardNetworkPlayer> Players = new();
        public readonly NetworkVariable<FixedString64Bytes> DisplayName = new();
        public readonly NetworkVariable<bool> Ready = new();
        public readonly NetworkVariable<bool> Playing = new();
        public readonly NetworkVariable<int> Slot = new();
        public readonly NetworkVariable<int> Character = new();

        public Animator visual;
        public Behaviour[] localBehaviours;
        /// <summary>
        /// The owner sets this from its stumble state, the server from each accepted pose packet,
        /// and remote clients from the relayed packet.
        /// </summary>
        public bool ReplicatedFallen { get; private set; }
        private Transform[] bones;
        private Quaternion[] receivedRotations;
        private Vector3[] receivedPositions;
        private Vector3 receivedVisualPosition;
        private Quaternion receivedVisualRotation;
        private bool hasPose;
        private float nextPose;
        /// <summary>
        /// Server-side time of the last accepted packet for each chunk, indexed by offset / 28.
        /// </summary>
        private readonly float[] lastPoseTimes = new float[2];
        private Renderer[] renderers;
        private CharacterController capsule;
        private CourtyardPlayerBinding binding;
        private GUIStyle nameStyle;

        /// <summary>
        /// SubsystemRegistration runs before scene load, so entries left from a previous play
        /// session are cleared even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Players.Clear();
        }

        private void Awake()
        {
            binding = GetComponent<CourtyardPlayerBinding>();
            capsule = GetComponent<CharacterController>();
            renderers = visual.GetComponentsInChildren<Renderer>(true);
            // One slot per HumanBodyBones value, so a bone's enum index is also its array index on
            // every peer.
            bones = new Transform[(int)HumanBodyBones.LastBone];
            receivedRotations = new Quaternion[bones.Length];
            receivedPositions = new Vector3[bones.Length];
            for (int i = 0; i < bones.Length; i++) bones[i] = visual.GetBoneTransform((HumanBodyBones)i);
        }

        public override void OnNetworkSpawn()
        {
            Players.Add(this);
            Playing.OnValueChanged += OnPlayingChanged;
            // OnValueChanged fires only on later changes, so the spawned-in value is applied once
            // here.
            ApplyPlaying(Playing.Value);
            if (IsOwner) SetProfileServerRpc(CourtyardSession.Instance.PlayerName, 0);
        }

        [ServerRpc]
        public void SetProfileServerRpc(FixedString64Bytes playerName, int character)
        {
            // Profile edits are refused during play, and only character 0 is accepted.
            if (Playing.Value || character != 0) return;
            DisplayName.Value = new FixedString64Bytes(CourtyardSession.CleanName(playerName.ToString()));
            Character.Value = character;
            // Any profile change clears readiness, so the player must confirm again.
            Ready.Value = false;
        }

        [ServerRpc]
        public void SetReadyServerRpc(bool ready)
        {
            // Readiness can only change before play and once a non-empty name is set.
            if (!Playing.Value && DisplayName.Value.Length > 0) Ready.Value = ready;
        }

        private void OnPlayingChanged(bool before, bool after) => ApplyPlaying(after);

        private void ApplyPlaying(bool playing)
        {
            if (!playing && IsOwner && binding != null) binding.Capture(false);
            foreach (Behaviour c in localBehaviours) if (c != null) c.enabled = playing && IsOwner;
            capsule.enabled = playing;
            // The animator drives only the owner's copy. Remote copies are posed from network data
            // in LateUpdate.
            visual.enabled = playing && IsOwner;
            GetComponent<CourtyardFootsteps>().enabled = playing;
            foreach (Renderer r in renderers) r.enabled = playing;
            if (playing && IsOwner)
            {
                // The CharacterController is turned off around the teleport because an enabled
                // controller would keep its own position and ignore the transform change.
                capsule.enabled = false; transform.SetPositionAndRotation(CourtyardSession.Instance.SpawnPosition(Slot.Value), CourtyardSession.Instance.spawnRotation); capsule.enabled = true;
                binding.Capture(true);
            }

            if (IsOwner)
            {
                CourtyardSession.Instance.SetGameVisible(playing);
            }
        }

        private void LateUpdate()
        {
            if (!IsSpawned || !Playing.Value) return;
            if (IsOwner)
            {
                // At 0.0667 s per send the owner posts about 15 pose updates per second, whatever
                // the frame rate.
                if (Time.unscaledTime < nextPose) return;
                nextPose = Time.unscaledTime + 0.066666667f;
                ReplicatedFallen = GetComponent<CourtyardStumble>().IsFallen;
                for (int offset = 0; offset < bones.Length; offset += 28)
                {
                    // The last chunk holds the remainder. For example, 40 bones would give offset
                    // 0 with count 28, then offset 28 with count 12.
                    int count = Mathf.Min(28, bones.Length - offset);
                    Quaternion[] rotations = new Quaternion[count];
                    Vector3[] positions = new Vector3[count];
                    for (int j = 0; j < count; j++) {
                        var bone = bones[offset + j];
                        // Missing rig bones are sent as identity and zero. Receivers skip null
                        // bones when applying.
                        rotations[j] = bone != null ? bone.localRotation : Quaternion.identity;
                        positions[j] = bone != null ? bone.localPosition : Vector3.zero;
                    }
                    PoseServerRpc(offset, positions, rotations, visual.transform.localPosition, visual.transform.localRotation, ReplicatedFallen);
                }
                return;
            }
            if (!hasPose) return;
            // This is frame-rate independent exponential smoothing. At 60 fps, t = 1 - e^-0.4 ≈
            // 0.33, so each frame closes about a third of the gap.
            float t = 1f - Mathf.Exp(-24f * Time.unscaledDeltaTime);
            for (int i = 0; i < bones.Length; i++) if (bones[i] != null) { bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, receivedRotations[i], t); bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, receivedPositions[i], t); }
            visual.transform.localPosition = Vector3.Lerp(visual.transform.localPosition, receivedVisualPosition, t);
            visual.transform.localRotation = Quaternion.Slerp(visual.transform.localRotation, receivedVisualRotation, t);
        }
        public Vector3 VoicePosition => bones != null && bones[(int)HumanBodyBones.Head] != null ? bones[(int)HumanBodyBones.Head].position : transform.position + Vector3.up * 1.65f;
        [ServerRpc(Delivery = RpcDelivery.Unreliable)]
        private void PoseServerRpc(int offset, Vector3[] positions, Quaternion[] rotations, Vector3 visualPosition, Quaternion visualRotation, bool fallen)
        {
            // Drops the packet unless the chunk offset is 0 or 28, both arrays match that chunk's
            // expected length, every value is finite, and at least 0.035 s have passed since the
            // last accepted packet for the same chunk. With 28-bone chunks, offset / 28 is 0 or 1
            // and indexes lastPoseTimes.
            if (!Playing.Value || (offset != 0 && offset != 28) || rotations == null || positions == null || rotations.Length != Mathf.Min(28, bones.Length - offset) || positions.Length != rotations.Length || Time.unscaledTime - lastPoseTimes[offset / 28] < 0.035f || !CourtyardWorldSync.Finite(visualPosition)) return;
            // One non-finite bone value rejects the whole chunk before anything is stored.
            for (int i = 0; i < rotations.Length; i++) if (!CourtyardWorldSync.Finite(rotations[i]) || !CourtyardWorldSync.Finite(positions[i])) return;
            if (!CourtyardWorldSync.Finite(visualRotation)) return;
            // The chunk is timestamped only after every check passes, so rejected packets do not
            // consume the rate-limit window.
            lastPoseTimes[offset / 28] = Time.unscaledTime;
            ReplicatedFallen = fallen;
            // The server relays the chunk to every client, including the owner, which discards it.
            PoseClientRpc(offset, positions, rotations, visualPosition, visualRotation, fallen);
        }

        [ClientRpc(Delivery = RpcDelivery.Unreliable)]
        private void PoseClientRpc(int offset, Vector3[] positions, Quaternion[] rotations, Vector3 visualPosition, Quaternion visualRotation, bool fallen)
        {
            // The owner already has its real pose and must not blend toward its own echoed data.
            if (IsOwner) return;
            // On the first packet, the targets are seeded with the current local pose. Otherwise
            // bones outside this chunk would blend toward zeroed default values.
            if (!hasPose) for (int i = 0; i < bones.Length; i++) { receivedRotations[i] = bones[i] != null ? bones[i].localRotation : Quaternion.identity; receivedPositions[i] = bones[i] != null ? bones[i].localPosition : Vector3.zero; }
            for (int i = 0; i < rotations.Length; i++) { receivedRotations[offset + i] = rotations[i]; receivedPositions[offset + i] = positions[i]; }
            receivedVisualPosition = visualPosition;
            receivedVisualRotation = visualRotation;
            hasPose = true;
            ReplicatedFallen = fallen;
            GetComponent<CourtyardStumble>().ApplyRemoteRagdoll(fallen);
            var bench = GetComponent<CourtyardBenchInteraction>();
            // The remote capsule stays on only if the player has not fallen and is not seated on a
            // bench that has a ride or vehicle seat.
            capsule.enabled = !fallen && (!bench.IsSeated || bench.CurrentBench == null || (bench.CurrentBench.ride == null && bench.CurrentBench.vehicleSeat == null));
        }

        private void OnGUI()
        {
            if (!IsSpawned || !Playing.Value || IsOwner || Camera.main == null) return;
            Vector3 p = Camera.main.WorldToScreenPoint(transform.position + Vector3.up * 2.05f);
            // Labels are skipped when the point is behind the camera (negative z) or more than 25
            // units away.
            if (p.z < 0f || p.z > 25f) return;
            if (nameStyle == null) nameStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 14, richText = false };
            // GUI coordinates start at the top left, so the screen y is flipped. A suffix is added
            // while the voice service reports this owner speaking.
            GUI.Label(new Rect(p.x - 100f, Screen.height - p.y - 24f, 200f, 25f), DisplayName.Value.ToString() + (CourtyardVoiceService.Instance != null && CourtyardVoiceService.Instance.IsSpeaking(OwnerClientId) ? " · говорит" : ""), nameStyle);
        }

        public override void OnNetworkDespawn()
        {
            // The handler is unsubscribed so a despawned object no longer reacts to Playing
            // changes.
            Playing.OnValueChanged -= OnPlayingChanged;
            if (IsOwner && binding != null)
            {
                binding.Capture(false);
                if (binding.followCamera != null)
                {
                    // Unbinding on despawn stops the follow camera from tracking this player's
                    // target.
                    binding.followCamera.GetComponent<ThirdPersonCameraFollow>()?.Unbind(binding.cameraTarget);
                }
            }
            Players.Remove(this);
        }
    }

    public sealed class CourtyardOwnerTransform : Unity.Netcode.Components.NetworkTransform
    {
        /// <summary>
        /// Returning false makes the owning client, not the server, authoritative for this object's
        /// transform.
        /// </summary>
        protected override bool OnIsServerAuthoritative() => false;
    }
}
