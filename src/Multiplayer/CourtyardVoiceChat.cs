/*
 * Captures push-to-talk microphone audio, encodes it with Opus and routes it through the host to
 * nearby players, where each remote speaker gets its own playback component. Update runs
 * everything each frame: it registers the two named-message handlers, decides whether capture may
 * run, and removes speakers whose players are gone. Capture filters and encodes whole frames and
 * passes them to SendPacket. On the host, SendPacket goes straight to Relay; on a client it goes
 * upstream to OnUpstream on the host, which calls Relay. Relay rate-limits each sender and
 * forwards packets to listeners in range, which receive them through OnDownstream and Deliver.
 * Every incoming payload lands in the one shared receive array, so each packet is handled
 * completely before the next one is read.
 */
using System.Collections;
using System.Collections.Generic;
using Concentus.Enums;
using Concentus.Structs;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZenteTro.Multiplayer
{
    // Co-op push-to-talk voice. Audio is 48 kHz mono Opus. Clients send packets to the host
    // as named messages; the host rate-limits each speaker and relays packets to nearby
    // listeners. A speaker is removed once its player is no longer spawned.
    public sealed class CourtyardVoiceChat : MonoBehaviour
    {
        /// <summary>
        /// Upstream carries client-to-host packets and Downstream carries host-to-client packets;
        /// both peers must use the same names for the handlers to receive them.
        /// </summary>
        const string Upstream = "Yard.Voice.Up.1";
        const string Downstream = "Yard.Voice.Down.1";
        /// <summary>
        /// The header is a 4-byte stream id, a 2-byte sequence and a 2-byte payload length, 8 bytes
        /// in all; relayed messages put an 8-byte sender id in front of it.
        /// </summary>
        const int HeaderBytes = 8;
        public static CourtyardVoiceChat Instance { get; private set; }
        public string Status { get; private set; } = "Удерживайте V, чтобы говорить";
        public bool Transmitting { get; private set; }
        public int SentPackets { get; private set; }
        public int RelayedPackets { get; private set; }
        public int ReceivedPackets { get; private set; }
        public int RejectedPackets { get; private set; }
        /// <summary>
        /// One playback component per remote client id. Deliver creates it on demand, and
        /// Disconnected or ClearSpeakers destroys it.
        /// </summary>
        readonly Dictionary<ulong, CourtyardVoiceSpeaker> speakers = new Dictionary<ulong, CourtyardVoiceSpeaker>();
        /// <summary>
        /// Token buckets per sender, used only on the host in Relay.
        /// </summary>
        readonly Dictionary<ulong, RateLimit> rates = new Dictionary<ulong, RateLimit>();
        /// <summary>
        /// Scratch list so that speakers can be removed after enumeration, because Disconnected
        /// changes the dictionary.
        /// </summary>
        readonly List<ulong> remove = new List<ulong>();
        /// <summary>
        /// Every incoming payload is copied here, since receiveBuffer points at this array after
        /// Awake.
        /// </summary>
        readonly byte[] receive = new byte[CourtyardVoiceBuffer.MaxPacketBytes];
        readonly byte[] encoded = new byte[CourtyardVoiceBuffer.MaxPacketBytes];
        readonly float[] frame = new float[CourtyardVoiceBuffer.FrameSamples];
        NetworkManager manager;
        CustomMessagingManager messaging;
        float[] microphoneFrame;
        OpusEncoder encoder;
        AudioClip microphone;
        string device;
        string selectedDevice;
        /// <summary>
        /// StopMicrophone bumps permissionGeneration to cancel a StartMicrophone coroutine that is
        /// still running; requesting stops a second one from starting.
        /// </summary>
        int microphoneRead, permissionGeneration;
        bool requesting, hadTalk;
        /// <summary>
        /// talk numbers each continuous talk burst, and sequence starts again at 0 within each
        /// burst.
        /// </summary>
        uint talk;
        ushort sequence;
        /// <summary>
        /// dcInput and dcOutput hold the previous input and output of the DC filter in Capture;
        /// lastTalk is the last time V was seen held.
        /// </summary>
        float startedAt, lastCaptureUpdate, dcInput, dcOutput, lastTalk;
        bool focused = true;
        byte[] receiveBuffer;
        readonly HashSet<ulong> mutedPlayers = new HashSet<ulong>();
        /// <summary>
        /// Must be called first, because Update does nothing while manager is null. The disconnect
        /// subscription lets speaker, rate and mute state be dropped per client.
        /// </summary>
        public void Initialize(NetworkManager network)
        {
            Instance = this;
            manager = network;
            manager.OnClientDisconnectCallback += Disconnected;
        }
        static CourtyardNetworkPlayer FindPlayer(ulong id)
        {
            // Linear search that returns the first spawned player owned by the id, or null.
            foreach (CourtyardNetworkPlayer player in CourtyardNetworkPlayer.Players)
                if (player != null && player.IsSpawned && player.OwnerClientId == id) return player;
            return null;
        }
        void Update()
        {
            if (manager == null) return;
            // Handlers are registered again whenever the NetworkManager exposes a different
            // messaging manager; the old registration is removed first.
            if (manager.IsListening && manager.CustomMessagingManager != null && messaging != manager.CustomMessagingManager)
            {
                Unregister();
                messaging = manager.CustomMessagingManager;
                messaging.RegisterNamedMessageHandler(Upstream, OnUpstream);
                messaging.RegisterNamedMessageHandler(Downstream, OnDownstream);
            }
            // Outside a session, capture, handlers, speakers and rate state are all torn down, and
            // this repeats every frame.
            if (!manager.IsListening) { StopMicrophone(); Unregister(); ClearSpeakers(); rates.Clear(); return; }
            CourtyardNetworkPlayer local = CourtyardSession.Instance != null ? CourtyardSession.Instance.LocalPlayer : null;
            bool ready = local != null && local.Playing.Value && CourtyardSession.Instance.InGame;
            bool menu = local != null && local.GetComponent<CourtyardPauseMenu>().IsOpen;
            bool talkHeld = Keyboard.current != null && Keyboard.current.vKey.isPressed;
            // Capture stops while not playing, while the pause menu is open, while unfocused or
            // muted, or when the chosen device differs from the one the running microphone was
            // opened with. A later V press reopens it with the new device.
            if (!ready || menu || !focused || CourtyardVoiceSettings.MicrophoneMuted || (microphone != null && selectedDevice != CourtyardVoiceSettings.Device))
            {
                StopMicrophone();
                Status = CourtyardVoiceSettings.MicrophoneMuted ? "Микрофон выключен" : "Удерживайте V, чтобы говорить";
                return;
            }
            if (talkHeld) lastTalk = Time.unscaledTime;
            // The microphone opens only on the frame V goes down, so holding V after a failure
            // does not retry over and over.
            if (microphone == null && !requesting && talkHeld && Keyboard.current.vKey.wasPressedThisFrame)
                StartCoroutine(StartMicrophone());
            if (microphone != null)
            {
                Capture(talkHeld);
                // The microphone is stopped 2 s after the key is released.
                if (!talkHeld && (Time.unscaledTime - lastTalk > 2f)) StopMicrophone();
            }
            // Speakers whose component was destroyed, or whose player is no longer spawned, go
            // through the same cleanup path as a network disconnect.
            remove.Clear();
            foreach (KeyValuePair<ulong, CourtyardVoiceSpeaker> pair in speakers)
                if (pair.Value == null || FindPlayer(pair.Key) == null) remove.Add(pair.Key);
            foreach (ulong id in remove) Disconnected(id);
        }
        IEnumerator StartMicrophone()
        {
            // Asks for OS permission, then opens the configured device, or the first device when
            // none is configured, as a looping 1-second clip at the voice sample rate.
            requesting = true; int generation = ++permissionGeneration; Status = "Разрешите доступ к микрофону…";
            if (!Application.HasUserAuthorization(UserAuthorization.Microphone)) yield return Application.RequestUserAuthorization(UserAuthorization.Microphone);
            bool authorized = Application.HasUserAuthorization(UserAuthorization.Microphone);
            // If StopMicrophone ran during the permission prompt, the generation no longer
            // matches, so the coroutine exits without changing any state.
            if (generation != permissionGeneration) yield break;
            requesting = false;
            if (!authorized) { Status = "Нет доступа к микрофону. Разрешите его в настройках ОС."; yield break; }
            if (Microphone.devices.Length == 0) { Status = "Микрофон не найден"; yield break; }
            selectedDevice = CourtyardVoiceSettings.Device;
            device = string.IsNullOrEmpty(selectedDevice) ? Microphone.devices[0] : selectedDevice;
            if (System.Array.IndexOf(Microphone.devices, device) < 0) { Status = "Выбранный микрофон отключён. Выберите другой."; yield break; }
            try
            {
                // Because the clip loops and lasts one second, its sample count is one second of
                // audio and the write position wraps at that count.
                microphone = Microphone.Start(device, true, 1, CourtyardVoiceBuffer.SampleRate);
                if (microphone == null || microphone.frequency != CourtyardVoiceBuffer.SampleRate) throw new System.InvalidOperationException("Microphone could not provide 48 kHz audio.");
                // microphoneFrame holds one frame of interleaved samples across all device
                // channels; Capture mixes them down to mono.
                microphoneFrame = new float[CourtyardVoiceBuffer.FrameSamples * microphone.channels];
                encoder = new OpusEncoder(CourtyardVoiceBuffer.SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP)
                    { Bitrate = 24000, Complexity = 5, UseVBR = true, UseConstrainedVBR = true, UseInbandFEC = true, PacketLossPercent = 10 };
                // Resetting the timestamps starts the failure timers in Capture from this moment.
                microphoneRead = 0; startedAt = lastCaptureUpdate = Time.unscaledTime; dcInput = dcOutput = 0f;
                Status = "Удерживайте V, чтобы говорить";
            }
            catch (System.Exception exception) { StopMicrophone(); Status = "Не удалось включить микрофон. Нажмите V для повтора."; Debug.LogWarning("[Yard Voice] " + exception.Message); }
        }
        void Capture(bool talkHeld)
        {
            int position = Microphone.GetPosition(device);
            // A negative position, recording that stops after 1 s, or a position stuck at zero
            // for 2 s each mean the device has failed.
            if (position < 0 || (!Microphone.IsRecording(device) && Time.unscaledTime - startedAt > 1f)
                || (position == 0 && Time.unscaledTime - lastCaptureUpdate > 2f))
            {
                StopMicrophone();
                Status = "Микрофон недоступен. Выберите устройство и нажмите V.";
                return;
            }
            // While the position is 0, nothing is read; the check above counts this as a failure
            // only after 2 s.
            if (position == 0) return;
            // Counts the samples written since the last read, allowing for wrap-around. With a
            // 48000-sample clip, position 100 and read 47900, the result is (100 - 47900 + 48000)
            // % 48000 = 200.
            int available = (position - microphoneRead + microphone.samples) % microphone.samples;
            // A stalled or oversized backlog is skipped; otherwise at most six frames are encoded per update.
            if (!talkHeld || Time.unscaledTime - lastCaptureUpdate > 0.12f || available > frame.Length * 6)
            { microphoneRead = position; hadTalk = false; Transmitting = false; lastCaptureUpdate = Time.unscaledTime; Status = "Удерживайте V, чтобы говорить"; return; }
            lastCaptureUpdate = Time.unscaledTime;
            // Each new burst resets the encoder so that no state carries over from earlier speech.
            if (!hadTalk) { encoder.ResetState(); talk++; sequence = 0; hadTalk = true; }
            // Only whole frames are encoded; any remainder stays in the clip for the next update.
            for (int sent = 0; available >= frame.Length && sent < 6; sent++, available -= frame.Length)
            {
                // If GetData fails, the read cursor stays where it was and this update sends
                // nothing more.
                if (!microphone.GetData(microphoneFrame, microphoneRead)) return;
                microphoneRead = (microphoneRead + frame.Length) % microphone.samples;
                for (int i = 0; i < frame.Length; i++)
                {
                    float sum = 0f;
                    for (int channel = 0; channel < microphone.channels; channel++) sum += microphoneFrame[i * microphone.channels + channel];
                    sum /= microphone.channels;
                    // One-pole DC-blocking high-pass, y = x - x_prev + 0.9793 * y_prev, which
                    // removes any constant offset; the clamp keeps samples just inside ±1.
                    float output = sum - dcInput + 0.9793f * dcOutput; dcInput = sum; dcOutput = output;
                    frame[i] = Mathf.Clamp(output, -0.98f, 0.98f);
                }
                // length is the size in bytes of the Opus packet written into encoded.
                int length = encoder.Encode(frame, 0, frame.Length, encoded, 0, encoded.Length);
                SendPacket(talk, sequence++, encoded, length); Transmitting = true; Status = "Говорите · вас слышат рядом";
            }
        }
        void SendPacket(uint stream, ushort seq, byte[] bytes, int size)
        {
            // Invalid packets are dropped before they are counted.
            if (messaging == null || !CourtyardVoiceBuffer.ValidPacket(bytes, size)) return;
            SentPackets++;
            // On the host, the packet never crosses the network; it goes straight to Relay under
            // the host's own id.
            if (manager.IsServer) { Relay(manager.LocalClientId, stream, seq, bytes, size); return; }
            // Sent unreliably, so lost packets are not resent.
            using (FastBufferWriter writer = new FastBufferWriter(HeaderBytes + size, Allocator.Temp))
            { Write(writer, stream, seq, bytes, size); messaging.SendNamedMessage(Upstream, NetworkManager.ServerClientId, writer, NetworkDelivery.Unreliable); }
        }
        static void Write(FastBufferWriter writer, uint stream, ushort seq, byte[] bytes, int size)
        {
            writer.WriteValueSafe(stream);
            writer.WriteValueSafe(seq);
            writer.WriteValueSafe((ushort)size);
            writer.WriteBytesSafe(bytes, size);
        }
        /// <summary>
        /// Reads the 8-byte header, then requires the remaining bytes to match the declared size
        /// exactly. Short, padded or oversized messages are rejected before the payload is copied
        /// into receive.
        /// </summary>
        bool Read(FastBufferReader reader, out uint stream, out ushort seq, out int size)
        {
            stream = 0u; seq = 0; size = 0;
            if (reader.Length - reader.Position < HeaderBytes) return false;
            reader.ReadValueSafe(out stream); reader.ReadValueSafe(out seq); reader.ReadValueSafe(out ushort rawSize); size = rawSize;
            if (size < 1 || size > receive.Length || reader.Length - reader.Position != size) return false;
            reader.ReadBytesSafe(ref receiveBuffer, size);
            return CourtyardVoiceBuffer.ValidPacket(receive, size);
        }
        /// <summary>
        /// receiveBuffer must point at receive so that ReadBytesSafe fills the array Read validates
        /// and the callers pass on.
        /// </summary>
        void Awake() => receiveBuffer = receive;
        // Runs on the server.
        void OnUpstream(ulong sender, FastBufferReader reader)
        {
            // Upstream traffic is rejected on any peer that is not the server.
            if (!manager.IsServer || !Read(reader, out uint stream, out ushort seq, out int size)) { RejectedPackets++; return; }
            Relay(sender, stream, seq, receive, size);
        }
        void Relay(ulong sender, uint stream, ushort seq, byte[] bytes, int size)
        {
            // Only senders whose player is spawned and playing are relayed, and this also applies
            // to the host's own packets.
            CourtyardNetworkPlayer source = FindPlayer(sender); if (source == null || !source.Playing.Value) { RejectedPackets++; return; }
            double now = Time.realtimeSinceStartupAsDouble;
            // Each sender has a bucket of up to 8 tokens, refilled at 55 per second, and each
            // packet spends one. Starting from 0 tokens, 0.1 s later gives 5.5 tokens, enough for
            // five packets.
            if (!rates.TryGetValue(sender, out RateLimit limit)) rates[sender] = limit = new RateLimit { Time = now };
            limit.Tokens = Mathf.Min(8f, limit.Tokens + (float)(now - limit.Time) * 55f); limit.Time = now;
            if (limit.Tokens < 1f) { RejectedPackets++; return; }
            limit.Tokens--;
            // The outgoing message is built once, with the sender id in front, and sent to every
            // listener that qualifies.
            using (FastBufferWriter outgoing = new FastBufferWriter(HeaderBytes + 8 + size, Allocator.Temp))
            {
                outgoing.WriteValueSafe(sender); Write(outgoing, stream, seq, bytes, size);
                foreach (CourtyardNetworkPlayer listener in CourtyardNetworkPlayer.Players)
                {
                    // A listener must be spawned, playing, not the sender, and within 32 units,
                    // which is a squared distance of 1024.
                    if (listener == null || !listener.IsSpawned || !listener.Playing.Value || listener.OwnerClientId == sender
                        || (listener.VoicePosition - source.VoicePosition).sqrMagnitude > 1024f) continue;
                    // The host's own listener gets the packet directly rather than over the
                    // network.
                    if (listener.OwnerClientId == manager.LocalClientId) Deliver(sender, stream, seq, bytes, size);
                    else messaging.SendNamedMessage(Downstream, listener.OwnerClientId, outgoing, NetworkDelivery.Unreliable);
                    RelayedPackets++;
                }
            }
        }
        void OnDownstream(ulong sender, FastBufferReader reader)
        {
            // Only the server may send downstream. The length check makes sure there is room for
            // the sender id and the header before anything is read.
            if (sender != NetworkManager.ServerClientId || reader.Length < HeaderBytes + 8) { RejectedPackets++; return; }
            reader.ReadValueSafe(out ulong id); if (!Read(reader, out uint stream, out ushort seq, out int size)) { RejectedPackets++; return; }
            Deliver(id, stream, seq, receive, size);
        }
        void Deliver(ulong sender, uint stream, ushort seq, byte[] bytes, int size)
        {
            // Packets from the local player, or from a player who is not playing, are ignored.
            CourtyardNetworkPlayer source = FindPlayer(sender); if (source == null || source.IsOwner || !source.Playing.Value) return;
            // The first packet from a sender creates a child GameObject holding its speaker and
            // applies any mute already set for that id.
            if (!speakers.TryGetValue(sender, out CourtyardVoiceSpeaker speaker) || speaker == null)
            {
                GameObject holder = new GameObject("Voice - " + sender);
                holder.transform.SetParent(transform);
                speaker = holder.AddComponent<CourtyardVoiceSpeaker>();
                speaker.Initialize(source);
                speaker.Muted = mutedPlayers.Contains(sender);
                speakers[sender] = speaker;
            }
            speaker.Receive(stream, seq, bytes, size);
            ReceivedPackets++;
        }
        /// <summary>
        /// Returns false for unknown ids and for destroyed speakers.
        /// </summary>
        public bool IsSpeaking(ulong id) { return speakers.TryGetValue(id, out CourtyardVoiceSpeaker speaker) && speaker != null && speaker.IsSpeaking; }
        public bool IsMuted(ulong id) { return mutedPlayers.Contains(id); }
        /// <summary>
        /// Mute state is kept by id even before a speaker exists; muting also clears that speaker's
        /// buffered audio.
        /// </summary>
        public void SetMuted(ulong id, bool muted)
        {
            if (muted) mutedPlayers.Add(id); else mutedPlayers.Remove(id);
            if (speakers.TryGetValue(id, out CourtyardVoiceSpeaker speaker) && speaker != null) { speaker.Muted = muted; speaker.Buffer.Clear(); }
        }
        /// <summary>
        /// Runs on NetworkManager disconnects and from Update for stale speakers. When the local
        /// client is the one leaving, all capture and playback stop.
        /// </summary>
        void Disconnected(ulong id)
        {
            if (speakers.TryGetValue(id, out CourtyardVoiceSpeaker speaker) && speaker != null) Destroy(speaker.gameObject);
            speakers.Remove(id); rates.Remove(id); mutedPlayers.Remove(id);
            if (manager != null && id == manager.LocalClientId) { StopMicrophone(); ClearSpeakers(); }
        }
        void StopMicrophone()
        {
            // Bumping the generation makes a pending StartMicrophone exit after its permission
            // wait.
            if (requesting) { permissionGeneration++; requesting = false; }
            if (microphone != null) { Microphone.End(device); Destroy(microphone); microphone = null; }
            // Clearing the encoder and hadTalk means the next capture starts with a fresh encoder
            // and a new burst.
            encoder = null; hadTalk = Transmitting = false;
        }
        /// <summary>
        /// Losing focus stops capture, and Update will not restart it until focus returns.
        /// </summary>
        void OnApplicationFocus(bool value) { focused = value; if (!value) StopMicrophone(); }
        void OnApplicationPause(bool value) { if (value) StopMicrophone(); }
        void Unregister()
        {
            if (messaging == null) return;
            messaging.UnregisterNamedMessageHandler(Upstream);
            messaging.UnregisterNamedMessageHandler(Downstream);
            messaging = null;
        }
        /// <summary>
        /// Also clears all mutes, so they do not survive a session teardown.
        /// </summary>
        void ClearSpeakers()
        {
            foreach (CourtyardVoiceSpeaker speaker in speakers.Values) if (speaker != null) Destroy(speaker.gameObject);
            speakers.Clear(); mutedPlayers.Clear();
        }
        /// <summary>
        /// Releases the device, the handlers and the disconnect subscription so that no callback
        /// reaches a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            StopMicrophone(); Unregister(); ClearSpeakers();
            if (manager != null) manager.OnClientDisconnectCallback -= Disconnected;
            if (Instance == this) Instance = null;
        }
        /// <summary>
        /// Shows the status text at the bottom left, tinted green while transmitting, but only in
        /// an online game with the pause menu closed.
        /// </summary>
        void OnGUI()
        {
            if (CourtyardSession.Instance == null || !CourtyardSession.Instance.InGame || CourtyardSession.Instance.Offline) return;
            CourtyardNetworkPlayer local = CourtyardSession.Instance.LocalPlayer;
            if (local == null || local.GetComponent<CourtyardPauseMenu>().IsOpen) return;
            Color previous = GUI.color; GUI.color = Transmitting ? new Color(0.6f, 1f, 0.65f) : Color.white;
            GUI.Box(new Rect(16f, Screen.height - 48f, 380f, 30f), Status); GUI.color = previous;
        }
        /// <summary>
        /// Tokens starts full, so a new sender can send a burst of 8 packets at once.
        /// </summary>
        sealed class RateLimit { public double Time; public float Tokens = 8f; }
    }
}
