// Stand-in for Unity's audio clips and microphone (UnityEngine.AudioClip, Microphone): samples kept in memory, no device; the microphone records a quiet tone in simulated time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public sealed partial class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] data = new float[0];
        int sampleCount, channelCount = 1, rate = 44100;
        bool isStream;
        internal PCMReaderCallback reader;
        internal PCMSetPositionCallback setPosition;
        internal string micDevice;   // set on the clip the Microphone records into

        public int samples => sampleCount;
        public int channels => channelCount;
        public int frequency => rate;
        public float length => rate > 0 ? sampleCount / (float)rate : 0f;
        /// <summary>
        /// The stub only ever reports Streaming or DecompressOnLoad, set by the stream argument,
        /// and never CompressedInMemory, which Unity reports for clips imported that way.
        /// </summary>
        public AudioClipLoadType loadType => isStream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
            => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var c = new AudioClip
            {
                name = name, sampleCount = lengthSamples, channelCount = channels, rate = frequency, isStream = stream,
                reader = pcmreadercallback, setPosition = pcmsetpositioncallback, data = new float[(long)lengthSamples * channels]
            };
            if (!stream && pcmreadercallback != null)
            {
                // A non-streamed clip with a reader is filled from it at once, in chunks.
                pcmsetpositioncallback?.Invoke(0);
                c.Pull(0, lengthSamples);
            }
            return c;
        }

        /// <summary>Asks the reader for `frames` sample frames starting at frame `from` (wrapping) and stores them.</summary>
        internal void Pull(long from, long frames)
        {
            if (reader == null || frames <= 0) return;
            while (frames > 0)
            {
                int n = (int)Math.Min(frames, 4096);
                var buf = new float[n * channelCount];
                reader(buf);
                Write(buf, (int)(from % sampleCount));
                from += n; frames -= n;
            }
        }

        void Write(float[] src, int offsetSamples)
        {
            int total = data.Length, start = Wrap(offsetSamples) * channelCount;
            int n = Math.Min(src.Length, total);
            for (int i = 0; i < n; i++) data[(start + i) % total] = src[i];
        }
        int Wrap(int offsetSamples) { int o = offsetSamples % sampleCount; return o < 0 ? o + sampleCount : o; }

        /// <summary>Writes samples (interleaved) at offsetSamples, wrapping at the clip's end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || sampleCount == 0) return false;
            Write(data, offsetSamples);
            return true;
        }
        /// <summary>Reads samples (interleaved) from offsetSamples, wrapping at the clip's end.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || sampleCount == 0) return false;
            if (micDevice != null) Microphone.Record(this);
            int total = this.data.Length, start = Wrap(offsetSamples) * channelCount;
            for (int i = 0; i < data.Length; i++) data[i] = i < total ? this.data[(start + i) % total] : 0f;
            return true;
        }
    }

    /// <summary>One stand-in device; Start gives a clip that fills with a steady quiet 220 Hz tone as simulated time passes.</summary>
    public static partial class Microphone
    {
        public const string DeviceName = "Stand-in microphone";
        public const float ToneAmplitude = 0.05f, ToneFrequency = 220f;

        sealed class Recording { public AudioClip clip; public bool loop; public double start; public long written; public bool ended; }
        static Recording rec;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void HookMicrophone() { EngineLoop.Resetting += () => rec = null; }

        /// <summary>
        /// The stub always lists this one fixed name, whereas Unity lists the capture devices
        /// actually present on the machine.
        /// </summary>
        public static string[] devices => new[] { DeviceName };
        static bool Known(string device) => string.IsNullOrEmpty(device) || device == DeviceName;
        static double Now => Time.realtimeSinceStartupAsDouble;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!Known(deviceName)) { Debug.LogError("Microphone: no device named " + deviceName); return null; }
            if (lengthSec <= 0 || frequency <= 0) { Debug.LogError("Microphone: length and frequency must be positive"); return null; }
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            clip.micDevice = DeviceName;
            rec = new Recording { clip = clip, loop = loop, start = Now };
            return clip;
        }
        public static void End(string deviceName) { if (Known(deviceName) && rec != null) { Record(rec.clip); rec = null; } }

        static long Total(Recording r)
        {
            long t = (long)Math.Floor((Now - r.start) * r.clip.frequency + 1e-6);
            if (!r.loop && t >= r.clip.samples) { t = r.clip.samples; r.ended = true; }
            return Math.Max(0, t);
        }
        public static bool IsRecording(string deviceName)
        {
            if (!Known(deviceName) || rec == null) return false;
            Total(rec);
            return !rec.ended;
        }
        public static int GetPosition(string deviceName)
        {
            if (!Known(deviceName) || rec == null) return 0;
            long t = Total(rec);
            if (rec.ended) return 0;
            return (int)(t % rec.clip.samples);
        }

        /// <summary>Writes the tone for every sample recorded since the last call into the clip.</summary>
        internal static void Record(AudioClip clip)
        {
            if (rec == null || rec.clip != clip) return;
            long t = Total(rec), from = Math.Max(rec.written, t - clip.samples);
            if (t <= from) return;
            // The samples are a generated sine tone rather than captured input.
            var buf = new float[t - from];
            double w = 2.0 * Math.PI * ToneFrequency / clip.frequency;
            for (long i = from; i < t; i++) buf[i - from] = ToneAmplitude * (float)Math.Sin(w * i);
            rec.written = t;
            // Written in one piece; SetData wraps at the clip's end.
            clip.SetData(buf, (int)(from % clip.samples));
        }
    }
}
