/*
 * Moves push-to-talk voice frames between players over Netcode named messages, or hands all work
 * to a CourtyardVoiceChat component when the Legacy backend is chosen. Update keeps one
 * CourtyardMetaVoicePeer per spawned player and registers the handlers on the current messaging
 * manager. A client's frame travels Send, Up channel, OnUpstream, is checked by Read, and Relay
 * sends it on Down to nearby playing clients, where OnDownstream and Deliver feed the matching
 * peer; a host delivers to its own player without the network.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ZenteTro.Multiplayer
{
    public enum CourtyardVoiceBackend
    {
        MetaVoiceChat,
        Legacy
    }

    public sealed partial class CourtyardVoiceService : MonoBehaviour
    {
        private const string Up = "Yard.MetaVoice.Up.1";
        private const string Down = "Yard.MetaVoice.Down.1";
        /// <summary>
        /// Bytes Read consumes: int index 4 + double timestamp 8 + ushort delay milliseconds 2 +
        /// ushort length 2 = 16; relayed frames prepend an 8-byte sender id.
        /// </summary>
        private const int Header = 16;
        private const int MaxPayload = 1000;
        private NetworkManager manager;
        private CustomMessagingManager messaging;
        private CourtyardVoiceChat legacy;
        private int sent;
        private int received;
        private int relayed;
        private int rejected;
        private readonly Dictionary<ulong, CourtyardMetaVoicePeer> peers = new Dictionary<ulong, CourtyardMetaVoicePeer>();
        /// <summary>
        /// Mute choices by client id, kept apart from peers so a peer created later picks them up.
        /// </summary>
        private readonly HashSet<ulong> muted = new HashSet<ulong>();
        /// <summary>
        /// Stale ids are collected here and removed after enumerating peers, since changing the
        /// dictionary mid-enumeration throws.
        /// </summary>
        private readonly List<ulong> remove = new List<ulong>();
        /// <summary>
        /// Holds the payload of the most recent successful Read in its first size bytes.
        /// </summary>
        private byte[] receive = new byte[MaxPayload];

        public static CourtyardVoiceService Instance { get; private set; }
        public CourtyardVoiceBackend Backend { get; private set; }
        public int SentPackets => legacy ? legacy.SentPackets : sent;
        public int ReceivedPackets => legacy ? legacy.ReceivedPackets : received;
        public int RelayedPackets => legacy ? legacy.RelayedPackets : relayed;
        public int RejectedPackets => legacy ? legacy.RejectedPackets : rejected;
        private CourtyardMetaVoicePeer Local => manager && peers.TryGetValue(manager.LocalClientId, out var peer) ? peer : null;
        public string Status => legacy ? legacy.Status : Local ? Local.Input.Status : "Удерживайте V, чтобы говорить";
        public bool Transmitting => legacy ? legacy.Transmitting : Local != null && Local.Input.Transmitting;

        /// <summary>
        /// With Legacy, the added CourtyardVoiceChat owns all voice work, and Update and OnGUI
        /// return early.
        /// </summary>
        public void Initialize(NetworkManager network, CourtyardVoiceBackend backend)
        {
            Instance = this;
            manager = network;
            Backend = backend;
            if (backend == CourtyardVoiceBackend.Legacy) legacy = gameObject.AddComponent<CourtyardVoiceChat>();
            if (legacy) legacy.Initialize(manager);
            Debug.Log($"[Yard Voice] Backend: {backend}");
        }

        /// <summary>
        /// Only spawned players match, so a despawning player yields null.
        /// </summary>
        internal static CourtyardNetworkPlayer FindPlayer(ulong id)
        {
            foreach (CourtyardNetworkPlayer player in CourtyardNetworkPlayer.Players)
                if (player != null && player.IsSpawned && player.OwnerClientId == id) return player;
            return null;
        }

        private void Update()
        {
            if (legacy || manager == null) return;
            // When networking stops, handlers are dropped and all peers and mute entries cleared.
            if (!manager.IsListening) { Unregister(); ClearPeers(); return; }
            // Reference comparison re-registers both handlers whenever Netcode exposes a new
            // messaging manager.
            if (messaging != manager.CustomMessagingManager)
            {
                Unregister();
                messaging = manager.CustomMessagingManager;
                messaging.RegisterNamedMessageHandler(Up, OnUpstream);
                messaging.RegisterNamedMessageHandler(Down, OnDownstream);
            }

            // A peer is stale when destroyed or when its id now maps to a different player or
            // none.
            remove.Clear();
            foreach (KeyValuePair<ulong, CourtyardMetaVoicePeer> pair in peers)
                if (pair.Value == null || pair.Value.Player != FindPlayer(pair.Key)) remove.Add(pair.Key);
            foreach (ulong id in remove)
            {
                if (peers[id] != null) { peers[id].Shutdown(); Destroy(peers[id].gameObject); }
                peers.Remove(id); muted.Remove(id);
            }
            foreach (CourtyardNetworkPlayer player in CourtyardNetworkPlayer.Players)
            {
                if (player == null || !player.IsSpawned || peers.ContainsKey(player.OwnerClientId)) continue;
                CourtyardMetaVoicePeer peer = CourtyardMetaVoicePeer.Create(this, player, MaxPayload);
                peers.Add(player.OwnerClientId, peer);
                // Reapplies a mute stored before this peer existed.
                peer.SetMuted(muted.Contains(player.OwnerClientId));
            }
        }

        /// <summary>
        /// Only the owning, playing player sends; the delay is this frame's duration capped at 0.2
        /// s, and a host relays directly instead of sending to itself.
        /// </summary>
        internal void Send(CourtyardMetaVoicePeer peer, int index, double timestamp, System.ReadOnlySpan<byte> data)
        {
            if (messaging == null || !peer.Player.IsOwner || !peer.Player.Playing.Value) return;
            sent++;
            float delay = Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.2f);
            if (manager.IsServer) { Relay(peer.Player.OwnerClientId, index, timestamp, delay, data); return; }
            using (FastBufferWriter writer = new FastBufferWriter(Header + data.Length, Allocator.Temp))
            { Write(writer, index, timestamp, delay, data); messaging.SendNamedMessage(Up, NetworkManager.ServerClientId, writer, NetworkDelivery.Unreliable); }
        }

        private bool Read(FastBufferReader reader, out int index, out double timestamp, out float delay, out int size)
        {
            index = 0; timestamp = 0; delay = 0; size = 0;
            // Rejects negative indexes, non-finite or negative timestamps, delays over 400 ms,
            // payloads over MaxPayload and lengths that differ from the bytes left.
            if (reader.Length - reader.Position < Header) return false;
            reader.ReadValueSafe(out index); reader.ReadValueSafe(out timestamp);
            reader.ReadValueSafe(out ushort milliseconds); reader.ReadValueSafe(out ushort payloadLength);
            size = payloadLength; delay = milliseconds / 1000f;
            if (index < 0 || double.IsNaN(timestamp) || double.IsInfinity(timestamp) || timestamp < 0 ||
                milliseconds > 400 || size > MaxPayload || reader.Length - reader.Position != size) return false;
            reader.ReadBytesSafe(ref receive, size);
            // Empty payloads skip the codec check.
            if (size == 0) return true;
            try
            {
                // A payload must parse as one 20 ms mono Opus frame, 960 samples at 48000 Hz;
                // parser exceptions count as invalid.
                return Concentus.Structs.OpusPacketInfo.GetNumSamples(receive.AsSpan(0, size), 48000) == 960 && Concentus.Structs.OpusPacketInfo.GetNumEncodedChannels(receive.AsSpan(0, size)) == 1;
            }
            catch (System.Exception) { return false; }
        }

        private void OnUpstream(ulong sender, FastBufferReader reader)
        {
            if (!manager.IsServer || !Read(reader, out int index, out double timestamp, out float delay, out int size)) { rejected++; return; }
            // Adds the server's frame time to the client's delay, capped at 0.4 s so receivers
            // still pass Read's 400 ms limit.
            Relay(sender, index, timestamp, Mathf.Min(0.4f, delay + Time.unscaledDeltaTime), receive.AsSpan(0, size));
        }

        private void Relay(ulong sender, int index, double timestamp, float delay, System.ReadOnlySpan<byte> data)
        {
            CourtyardNetworkPlayer origin = FindPlayer(sender);
            if (origin == null || !origin.Playing.Value) { rejected++; return; }
            // The sender id goes first so receivers can pick the peer; size is Header + 8 +
            // payload.
            using (FastBufferWriter writer = new FastBufferWriter(Header + 8 + data.Length, Allocator.Temp))
            {
                writer.WriteValueSafe(sender); Write(writer, index, timestamp, delay, data);
                foreach (CourtyardNetworkPlayer target in CourtyardNetworkPlayer.Players)
                {
                    // Skips despawned, non-playing and sending players and anyone beyond 32 m
                    // (sqrMagnitude 1024); the host's own player is fed directly with its frame
                    // time removed from the delay, floored at 0.
                    if (target == null || !target.IsSpawned || !target.Playing.Value || target.OwnerClientId == sender ||
                        (target.VoicePosition - origin.VoicePosition).sqrMagnitude > 1024f) continue;
                    if (target.OwnerClientId == manager.LocalClientId)
                        Deliver(sender, index, timestamp, Mathf.Max(0f, delay - Time.unscaledDeltaTime), data);
                    else messaging.SendNamedMessage(Down, target.OwnerClientId, writer, NetworkDelivery.Unreliable);
                    relayed++;
                }
            }
        }

        private void OnDownstream(ulong sender, FastBufferReader reader)
        {
            // Only the server may send on Down, and the message must hold at least the sender id
            // and a header.
            if (sender != NetworkManager.ServerClientId || reader.Length < Header + 8) { rejected++; return; }
            reader.ReadValueSafe(out ulong origin);
            if (!Read(reader, out int index, out double timestamp, out float delay, out int size)) { rejected++; return; }
            Deliver(origin, index, timestamp, delay, receive.AsSpan(0, size));
        }

        private void Deliver(ulong sender, int index, double timestamp, float delay, System.ReadOnlySpan<byte> data)
        {
            // Ignores unknown or unready peers, the local player's own voice and non-playing
            // players; a decoding exception counts as rejected instead of escaping the handler.
            if (!peers.TryGetValue(sender, out CourtyardMetaVoicePeer peer) || peer == null || !peer.Ready ||
                peer.Player.IsOwner || !peer.Player.Playing.Value) return;
            try { peer.Receive(index, timestamp, delay, data); received++; }
            catch (System.Exception exception) { rejected++; Debug.LogWarning($"[Yard MetaVoice] Rejected frame: {exception.Message}"); }
        }

        public bool IsSpeaking(ulong id) => legacy ? legacy.IsSpeaking(id) : peers.TryGetValue(id, out var peer) && peer != null && peer.IsSpeaking;
        public bool IsMuted(ulong id) => legacy ? legacy.IsMuted(id) : muted.Contains(id);
        public void SetMuted(ulong id, bool value)
        {
            if (legacy) { legacy.SetMuted(id, value); return; }
            // The set changes even without a peer, so Update applies it once one is created.
            if (value) muted.Add(id); else muted.Remove(id);
            if (peers.TryGetValue(id, out var peer) && peer != null) peer.SetMuted(value);
        }

        private void ClearPeers()
        {
            foreach (CourtyardMetaVoicePeer peer in peers.Values)
                if (peer != null) { peer.Shutdown(); Destroy(peer.gameObject); }
            peers.Clear(); muted.Clear();
        }

        private void Unregister()
        {
            if (messaging == null) return;
            messaging.UnregisterNamedMessageHandler(Up); messaging.UnregisterNamedMessageHandler(Down); messaging = null;
        }

        private void OnDestroy() { Unregister(); ClearPeers(); if (Instance == this) Instance = null; }

        private void OnGUI()
        {
            // The status box sits near the bottom-left, tinted green while transmitting, and hides
            // offline, outside a game or while the pause menu is open.
            if (legacy || CourtyardSession.Instance == null || !CourtyardSession.Instance.InGame ||
                CourtyardSession.Instance.Offline) return;
            CourtyardNetworkPlayer player = CourtyardSession.Instance.LocalPlayer;
            if (player == null || player.GetComponent<CourtyardPauseMenu>().IsOpen) return;
            Color color = GUI.color; GUI.color = Transmitting ? new Color(.6f, 1f, .65f) : Color.white;
            GUI.Box(new Rect(16, Screen.height - 48, 380, 30), Status); GUI.color = color;
        }
    }
}
