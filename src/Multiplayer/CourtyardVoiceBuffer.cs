/*
 * Jitter buffer and decoder for one mono Opus voice stream in 20 ms, 48 kHz frames. Push validates
 * each packet, filters it by talk id and sequence, and stores it in one of 16 slots keyed by
 * sequence. Pump is called with the current time and decodes one frame per 20 ms deadline from the
 * exact packet, from forward error correction in the next packet, or by loss concealment. Decoded
 * samples go into a locked float ring that ReadAudio drains with a per-sample slew limit.
 * ResetPlayback drops packets, decoder state and queued audio whenever a stream restarts, falls
 * too far behind, or loses too many frames.
 */
using System;
using Concentus;
using Concentus.Structs;

namespace ZenteTro.Multiplayer
{
    // Main thread owns playout. Sequences are scalar; stale and replayed entries are rejected.
    public sealed class CourtyardVoiceBuffer
    {
        /// <summary>
        /// 960 samples at 48 kHz is exactly 20 ms, the step Pump advances by.
        /// </summary>
        public const int SampleRate = 48000, FrameSamples = 960, MaxPacketBytes = 256;
        private const int Slots = 16;
        private readonly byte[][] packets = new byte[Slots][];
        private readonly int[] sizes = new int[Slots];
        private readonly ushort[] sequences = new ushort[Slots];
        private readonly OpusDecoder decoder = new OpusDecoder(SampleRate, 1);
        private readonly short[] decoded = new short[FrameSamples];
        /// <summary>
        /// Holds six decoded frames of playout audio: 5760 samples, or 120 ms.
        /// </summary>
        private readonly float[] audio = new float[FrameSamples * 6];
        private readonly object audioLock = new object();
        /// <summary>
        /// read, write and count are shared with ReadAudio and are only changed under audioLock.
        /// missing counts consecutive frames that had no packet of their own.
        /// </summary>
        private int read, write, count, missing;
        private float lastOutput;
        /// <summary>
        /// expected is the next sequence to play; stream is meaningful only while hasStream is set.
        /// </summary>
        private ushort expected;
        private uint stream;
        private bool hasStream, active;
        /// <summary>
        /// This is the deadline, in the units of now, when the expected frame is due.
        /// </summary>
        private double nextFrame;
        public int Received { get; private set; }
        public int Decoded { get; private set; }
        public int Concealed { get; private set; }
        public int Rejected { get; private set; }
        public int QueuedSamples { get { lock (audioLock) return count; } }

        public CourtyardVoiceBuffer()
        {
            // Each slot gets its own fixed 256-byte array once, and Push copies into it, so caller
            // arrays are never kept.
            for (int i = 0; i < Slots; i++) packets[i] = new byte[MaxPacketBytes];
        }

        public static bool ValidPacket(byte[] packet, int size)
        {
            // Empty, oversized or mismatched input is refused before parsing. Only packets
            // decoding to exactly 960 mono samples pass, and parser exceptions count as invalid.
            if (packet == null || size < 1 || size > MaxPacketBytes || size > packet.Length) return false;
            try
            {
                return OpusPacketInfo.GetNumSamples(packet.AsSpan(0, size), SampleRate) == FrameSamples &&
                       OpusPacketInfo.GetNumEncodedChannels(packet.AsSpan(0, size)) == 1;
            }
            catch (Exception) { return false; }
        }

        public bool Push(uint talk, ushort sequence, byte[] packet, int size, double now)
        {
            if (!ValidPacket(packet, size)) { Rejected++; return false; }
            // A different talk id is accepted only if Newer says it follows the current one, so
            // late packets of an older stream are refused.
            if (hasStream && talk != stream && !CourtyardVoiceAcoustics.Newer(talk, stream)) { Rejected++; return false; }
            // After a reset, packets behind expected in the same stream are refused rather than
            // restarting playback from old audio.
            if (hasStream && talk == stream && !active && CourtyardVoiceAcoustics.SequenceDelta(sequence, expected) < 0)
            { Rejected++; return false; }
            // A new stream, or the first packet after a reset, schedules playback 60 ms after
            // arrival, giving three frames of buffering.
            bool newStream = !hasStream || talk != stream || !active;
            if (newStream)
            {
                ResetPlayback();
                stream = talk;
                hasStream = true;
                active = true;
                expected = sequence;
                nextFrame = now + 0.06;
            }
            int distance = CourtyardVoiceAcoustics.SequenceDelta(sequence, expected);
            if (distance < 0) { Rejected++; return false; }  // Replay after its playback deadline.
            // Example: with expected at 10, sequence 30 gives a distance of 20, beyond the 16
            // slots, so playback restarts at 30.
            if (distance >= Slots)
            {
                // The oldest stream entry was overwritten. Do not fill a long gap with stale 20 ms PLCs.
                ResetPlayback();
                active = true;
                expected = sequence;
                nextFrame = now + 0.06;
            }
            // Because 65536 is a multiple of 16, slots stay continuous across ushort wraparound:
            // 65535 maps to slot 15 and 0 to slot 0.
            int slot = sequence % Slots;
            // A slot that still holds this same sequence means a duplicate; a slot holding another
            // sequence is simply overwritten.
            if (sizes[slot] > 0 && sequences[slot] == sequence) { Rejected++; return false; }
            Array.Copy(packet, packets[slot], size);
            sizes[slot] = size;
            sequences[slot] = sequence;
            Received++;
            return true;
        }

        public void Pump(double now)
        {
            if (!active || now < nextFrame) return;
            // When more than 120 ms behind the deadline, playback restarts instead of racing to
            // catch up.
            if (now - nextFrame > 0.12) { ResetPlayback(); return; }
            // At most six frames, or 120 ms of audio, are decoded per call.
            const int MaxFramesPerCall = 6;
            int framesDecoded = 0;
            // Advance by scalar deadlines. PLC passes null with size zero;
            // FEC decodes from the next packet.
            while (active && now >= nextFrame && framesDecoded < MaxFramesPerCall)
            {
                int slot = expected % Slots;
                bool exact = sizes[slot] > 0 && sequences[slot] == expected;
                int nextSlot = (expected + 1) % Slots;
                // FEC is used when the missing frame's successor is already stored. That
                // successor's slot stays filled, so it still decodes normally on the next step.
                bool fec = !exact && sizes[nextSlot] > 0 && sequences[nextSlot] == (ushort)(expected + 1);
                // FEC and concealed frames both count as missing: three in a row still play, and
                // the fourth resets.
                if (!exact && ++missing > 3) { ResetPlayback(); return; } // The queue dropped; do not speak stale history.
                try
                {
                    byte[] packet = exact ? packets[slot] : fec ? packets[nextSlot] : null;
                    int size = exact ? sizes[slot] : fec ? sizes[nextSlot] : 0;
                    int samples = decoder.Decode(packet, 0, size, decoded, 0, FrameSamples, fec);
                    // Only an exact frame empties its slot and clears the miss count.
                    if (exact) { sizes[slot] = 0; missing = 0; }
                    else Concealed++;
                    // Audio is queued only for full 960-sample results.
                    if (samples == FrameSamples) { WriteAudio(decoded); Decoded++; }
                }
                catch (Exception) { Rejected++; ResetPlayback(); break; }
                expected++;
                framesDecoded++;
                // Each deadline steps 20 ms from the previous deadline, not from now, so timing
                // error does not build up.
                nextFrame += 0.02;
            }
        }

        private void WriteAudio(short[] samples)
        {
            lock (audioLock)
            {
                // If a frame would not fit, all queued audio is discarded and reading restarts at
                // write, instead of overwriting part of the backlog.
                if (count + FrameSamples > audio.Length)
                {
                    count = 0;
                    read = write;
                }
                for (int i = 0; i < FrameSamples; i++)
                {
                    // Dividing 16-bit samples by 32768 maps them into the range -1 to just under
                    // 1.
                    audio[write] = samples[i] / 32768f;
                    write = (write + 1) % audio.Length;
                }
                count += FrameSamples;
            }
        }

        public void ReadAudio(float[] output)
        {
            lock (audioLock)
            {
                for (int i = 0; i < output.Length; i++)
                {
                    float sample = 0;
                    // On underrun the target sample is 0.
                    if (count > 0)
                    {
                        sample = audio[read];
                        read = (read + 1) % audio.Length;
                        count--;
                    }
                    // Remote real-time voice has a strict latency budget. Any late edge is softness;
                    // a hard jump is a click, so every sample is slew-limited, also while underrunning.
                    float step = sample - lastOutput;
                    // Each output sample moves at most 0.08 from the last one, so a fall from 1.0
                    // to silence takes 13 samples.
                    lastOutput += Math.Max(-0.08f, Math.Min(0.08f, step));
                    output[i] = lastOutput;
                }
            }
        }

        public void Clear()
        {
            ResetPlayback();
            hasStream = false;  // Local voice restarts its talk counter; do not reject its stream.
        }

        private void ResetPlayback()
        {
            // Every slot is marked empty; packet bytes remain but are never read without a
            // matching size.
            Array.Clear(sizes, 0, sizes.Length);
            decoder.ResetState();
            active = false;
            missing = 0;
            lock (audioLock) { count = read = write = 0; }
            // lastOutput is kept so the next speech edge glides instead of clicking.
        }
    }
}
