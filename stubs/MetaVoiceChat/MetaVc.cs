// Stand-in for Meta Voice Chat's core (MetaVoiceChat.MetaVc, VcConfig): 20 ms mono frames at 48 kHz, Opus-coded with Concentus.
using System;
using Concentus.Enums;
using MetaVoiceChat.Input;
using MetaVoiceChat.NetProviders;
using MetaVoiceChat.Output;
using MetaVoiceChat.Utils;
using UnityEngine;
using ConcentusEncoder = Concentus.Structs.OpusEncoder;
using ConcentusDecoder = Concentus.Structs.OpusDecoder;

namespace MetaVoiceChat
{
    /// <summary>Frame format and codec settings shared by input, core and output.</summary>
    [Serializable]
    public partial class VcConfig
    {
        public const int SamplesPerSecond = 48000;
        public int samplesPerSecond = SamplesPerSecond;
        /// <summary>Samples in one frame: 960 (20 ms at 48 kHz).</summary>
        public int samplesPerFrame = 960;
        /// <summary>Length of one frame in seconds: 0.02.</summary>
        public float secondsPerFrame = 0.02f;
        /// <summary>Opus encoder complexity, 0..10.</summary>
        public int complexity = 5;
        /// <summary>Opus bit rate in bits a second.</summary>
        public int bitrate = 32000;
        /// <summary>Frames the output buffers before it starts playing.</summary>
        public int outputMinBufferSize = 3;
    }

    /// <summary>One talker: the owner's input is encoded and relayed; remote frames are decoded into the output.</summary>
    public partial class MetaVc : MonoBehaviour
    {
        public VcConfig config = new VcConfig();
        public VcAudioInput audioInput;
        public VcAudioOutput audioOutput;
        public MetaSerializableReactiveProperty<bool> isDeafened = new MetaSerializableReactiveProperty<bool>();
        public MetaSerializableReactiveProperty<bool> isInputMuted = new MetaSerializableReactiveProperty<bool>();
        public MetaSerializableReactiveProperty<bool> isOutputMuted = new MetaSerializableReactiveProperty<bool>();
        public MetaSerializableReactiveProperty<bool> isSpeaking = new MetaSerializableReactiveProperty<bool>();

        public INetProvider NetProvider { get; private set; }
        public bool IsStarted { get; private set; }
        public bool IsLocalPlayer { get; private set; }
        public int MaxDataBytesPerPacket { get; private set; }
        /// <summary>Frames handed to the provider (empty ones included) and how many carried Opus data.</summary>
        public int SentFrames { get; private set; }
        public int SentVoiceFrames { get; private set; }
        public int ReceivedFrames { get; private set; }
        public int DecodedFrames { get; private set; }

        private ConcentusEncoder encoder;
        private ConcentusDecoder decoder;
        private byte[] packet;
        private float[] frame;

        public void StartClient(INetProvider provider, bool isLocalPlayer, int maxDataBytesPerPacket)
        {
            if (IsStarted) StopClient();
            if (config == null) config = new VcConfig();
            NetProvider = provider;
            IsLocalPlayer = isLocalPlayer;
            MaxDataBytesPerPacket = Math.Max(1, maxDataBytesPerPacket);
            packet = new byte[MaxDataBytesPerPacket];
            frame = new float[config.samplesPerFrame];
            if (isLocalPlayer)
            {
                encoder = new ConcentusEncoder(config.samplesPerSecond, 1, OpusApplication.OPUS_APPLICATION_VOIP);
                encoder.Complexity = Math.Clamp(config.complexity, 0, 10);
                encoder.Bitrate = config.bitrate;
                encoder.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
            }
            else decoder = new ConcentusDecoder(config.samplesPerSecond, 1);
            IsStarted = true;
            if (isLocalPlayer && audioInput != null)
            {
                if (audioInput.metaVc == null) audioInput.metaVc = this;
                audioInput.StartLocalPlayer();
            }
            if (audioOutput != null && audioOutput.metaVc == null) audioOutput.metaVc = this;
        }

        public void StopClient()
        {
            if (!IsStarted) return;
            IsStarted = false;
            if (IsLocalPlayer && audioInput != null) audioInput.StopLocalPlayer();
            if (audioOutput != null) audioOutput.ResetPlayback();
            encoder = null;
            decoder = null;
            NetProvider = null;
            isSpeaking.Value = false;
        }

        /// <summary>Encodes one frame (null or input muted: an empty frame) and relays it with its index and timestamp.</summary>
        public void SendAndFilterFrame(int index, float[] samples)
        {
            if (!IsStarted || !IsLocalPlayer || NetProvider == null) return;
            double timestamp = Time.realtimeSinceStartupAsDouble;
            int length = 0;
            if (samples != null && !isInputMuted.Value)
            {
                int n = Math.Min(samples.Length, frame.Length);
                Array.Copy(samples, frame, n);
                if (n < frame.Length) Array.Clear(frame, n, frame.Length - n);
                length = encoder.Encode(new ReadOnlySpan<float>(frame), frame.Length, packet.AsSpan(), packet.Length);
                if (length < 0) length = 0;
            }
            SentFrames++;
            if (length > 0) SentVoiceFrames++;
            isSpeaking.Value = length > 0;
            NetProvider.RelayFrame(index, timestamp, new ReadOnlySpan<byte>(packet, 0, length));
        }

        /// <summary>Decodes a relayed frame (empty: silence) into the output.</summary>
        public void ReceiveFrame(int index, double timestamp, float additionalLatency, ReadOnlySpan<byte> data)
        {
            if (!IsStarted || IsLocalPlayer) return;
            ReceivedFrames++;
            if (data.Length == 0)
            {
                isSpeaking.Value = false;
                if (audioOutput != null) audioOutput.ReceiveFrame(index, null, additionalLatency);
                return;
            }
            float[] pcm = new float[config.samplesPerFrame];
            int decoded = decoder.Decode(data, pcm.AsSpan(), pcm.Length, false);
            if (decoded != pcm.Length) throw new ArgumentException($"Opus frame decoded to {decoded} samples, expected {pcm.Length}");
            DecodedFrames++;
            bool silenced = isDeafened.Value || isOutputMuted.Value;
            isSpeaking.Value = !silenced;
            if (audioOutput != null && !silenced) audioOutput.ReceiveFrame(index, pcm, additionalLatency);
        }

        private void Awake()
        {
            isDeafened.OnValueChanged += SilenceChanged;
            isOutputMuted.OnValueChanged += SilenceChanged;
        }

        private void SilenceChanged(bool value)
        {
            if (value && audioOutput != null) audioOutput.ResetPlayback();
        }

        private void OnDestroy() { StopClient(); }
    }
}
