// Stand-in for Meta Voice Chat's output side (MetaVoiceChat.Output.VcAudioOutput, MetaVoiceChat.Output.AudioSource.VcAudioSourceOutput).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MetaVoiceChat.Output
{
    /// <summary>Base of the outputs: takes decoded frames from MetaVc.</summary>
    public abstract partial class VcAudioOutput : MonoBehaviour
    {
        public MetaVc metaVc;

        /// <summary>One decoded frame (null: a silent/empty frame), with the latency the network added in seconds.</summary>
        public abstract void ReceiveFrame(int index, float[] samples, float additionalLatency);

        /// <summary>Drops everything queued so the next frames start from an empty buffer.</summary>
        public abstract void ResetPlayback();
    }
}

namespace MetaVoiceChat.Output.AudioSource
{
    /// <summary>
    /// Plays decoded frames through its AudioSource: samples wait in a queue; the source plays a looping 1 s streaming
    /// clip whose reader callback takes samples from the queue as the source plays them (silence while buffering).
    /// Playback starts once config.outputMinBufferSize frames are queued and, after the queue runs dry, waits for that
    /// many again. The source pitch is nudged by up to pitchMaxCorrection to keep the queue near that size.
    /// </summary>
    public partial class VcAudioSourceOutput : MetaVoiceChat.Output.VcAudioOutput
    {
        public global::UnityEngine.AudioSource audioSource;
        /// <summary>Largest relative pitch change used to drain or fill the buffer (0.02 = ±2%).</summary>
        public float pitchMaxCorrection = 0.05f;

        /// <summary>Decoded samples accepted since the start, and decoded samples the source has read so far.</summary>
        public long ReceivedSamples { get; private set; }
        public long PlayedSamples { get; private set; }
        public int ReceivedFrames { get; private set; }
        public AudioClip Clip { get; private set; }

        private readonly Queue<float> queue = new Queue<float>();
        private bool buffering = true;

        private int SamplesPerFrame => metaVc != null && metaVc.config != null ? metaVc.config.samplesPerFrame : 960;
        private int Frequency => metaVc != null && metaVc.config != null ? metaVc.config.samplesPerSecond : 48000;
        private int MinBuffer => Math.Max(1, metaVc != null && metaVc.config != null ? metaVc.config.outputMinBufferSize : 3) * SamplesPerFrame;

        public override void ReceiveFrame(int index, float[] samples, float additionalLatency)
        {
            if (samples == null) return;
            ReceivedFrames++;
            ReceivedSamples += samples.Length;
            foreach (float s in samples) queue.Enqueue(s);
            // About a second of backlog is the most kept; older samples are dropped.
            while (queue.Count > Frequency) queue.Dequeue();
        }

        public override void ResetPlayback()
        {
            queue.Clear();
            buffering = true;
            if (audioSource != null) audioSource.pitch = 1;
        }

        private void Update()
        {
            if (audioSource == null) return;
            if (Clip == null || audioSource.clip != Clip)
            {
                Clip = AudioClip.Create("MetaVc output", Frequency, 1, Frequency, true, Read);
                audioSource.clip = Clip;
                audioSource.loop = true;
            }
            if (buffering && queue.Count >= MinBuffer)
            {
                buffering = false;
                if (!audioSource.isPlaying) audioSource.Play();
            }
            // Pitch correction: above the target the source runs faster, below it slower.
            float error = Mathf.Clamp((queue.Count - MinBuffer) / (float)MinBuffer, -1f, 1f);
            audioSource.pitch = buffering ? 1f : 1f + error * pitchMaxCorrection;
        }

        /// <summary>The clip's reader: the source asks for the samples it has just played.</summary>
        private void Read(float[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (!buffering && queue.Count > 0) { data[i] = queue.Dequeue(); PlayedSamples++; }
                else
                {
                    data[i] = 0f;
                    // Buffer ran dry: wait for the minimum again before playing on.
                    buffering = true;
                }
            }
        }
    }
}
