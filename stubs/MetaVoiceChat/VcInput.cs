// Stand-in for Meta Voice Chat's input side (MetaVoiceChat.Input.VcAudioInput, MetaVoiceChat.Input.Mic.VcMic): the microphone read in 20 ms frames.
using System;
using System.Collections;
using UnityEngine;

namespace MetaVoiceChat.Input
{
    /// <summary>Base of the inputs: started on the owner by MetaVc.StartClient; hands frames to MetaVc.</summary>
    public abstract partial class VcAudioInput : MonoBehaviour
    {
        public MetaVc metaVc;

        /// <summary>Called by MetaVc.StartClient on the owning player.</summary>
        public abstract void StartLocalPlayer();

        /// <summary>Called by MetaVc.StopClient on the owning player.</summary>
        public virtual void StopLocalPlayer() { }

        /// <summary>Encodes and relays one frame through MetaVc (null: an empty frame).</summary>
        protected void SendAndFilterFrame(int index, float[] samples)
        {
            if (metaVc != null) metaVc.SendAndFilterFrame(index, samples);
        }
    }
}

namespace MetaVoiceChat.Input.Mic
{
    /// <summary>
    /// Reads the Microphone (a looping 1 s clip at 48 kHz) once a frame through a coroutine on its owner and raises
    /// OnFrameReady for every complete frame of samplesPerFrame samples.
    /// </summary>
    public partial class VcMic : IDisposable
    {
        public const int Frequency = 48000;

        /// <summary>Raised with the frame's index (counting from 0 since StartRecording) and its samples (a reused buffer).</summary>
        public event Action<int, float[]> OnFrameReady;

        public string SelectedDevice { get; private set; }
        public bool IsRecording { get; private set; }
        public int SamplesPerFrame { get; }
        public AudioClip AudioClip { get; private set; }
        public int FramesRead { get; private set; }

        private readonly MonoBehaviour owner;
        private readonly float[] frame;
        private float[] chunk = new float[Frequency];
        private int filled;
        private int readPosition;
        private Coroutine reading;
        private bool disposed;

        public VcMic(MonoBehaviour owner, int samplesPerFrame)
        {
            this.owner = owner;
            SamplesPerFrame = samplesPerFrame;
            frame = new float[samplesPerFrame];
        }

        public void SetSelectedDevice(string device)
        {
            if (device == SelectedDevice) return;
            bool was = IsRecording;
            StopRecording();
            SelectedDevice = device;
            if (was) StartRecording();
        }

        /// <summary>Starts the microphone; false when there is no device, it is missing, or it does not start.</summary>
        public bool StartRecording()
        {
            if (disposed) return false;
            if (IsRecording) return true;
            string[] devices = Microphone.devices;
            if (devices == null || devices.Length == 0) return false;
            if (SelectedDevice != null && Array.IndexOf(devices, SelectedDevice) < 0) return false;
            AudioClip = Microphone.Start(SelectedDevice, true, 1, Frequency);
            if (AudioClip == null) return false;
            IsRecording = true;
            filled = 0;
            readPosition = Microphone.GetPosition(SelectedDevice);
            FramesRead = 0;
            if (owner != null) reading = owner.StartCoroutine(Read());
            return true;
        }

        public void StopRecording()
        {
            if (!IsRecording) return;
            IsRecording = false;
            if (reading != null && owner != null) owner.StopCoroutine(reading);
            reading = null;
            Microphone.End(SelectedDevice);
            AudioClip = null;
            filled = 0;
        }

        private IEnumerator Read()
        {
            while (IsRecording)
            {
                yield return null;
                if (!IsRecording) yield break;
                if (!Microphone.IsRecording(SelectedDevice)) { reading = null; StopRecording(); yield break; }
                Poll();
            }
        }

        /// <summary>Takes the samples written since the last read and emits every complete frame.</summary>
        private void Poll()
        {
            AudioClip clip = AudioClip;
            int length = clip.samples;
            int position = Microphone.GetPosition(SelectedDevice);
            int count = position - readPosition;
            if (count < 0) count += length;
            if (count == 0) return;
            if (chunk.Length < count) chunk = new float[count];
            // Reads up to the end of the clip, then the wrapped part from its start.
            int first = Math.Min(count, length - readPosition);
            ReadClip(clip, readPosition, first, 0);
            if (count > first) ReadClip(clip, 0, count - first, first);
            readPosition = position;
            int offset = 0;
            while (offset < count)
            {
                int take = Math.Min(SamplesPerFrame - filled, count - offset);
                Array.Copy(chunk, offset, frame, filled, take);
                filled += take;
                offset += take;
                if (filled == SamplesPerFrame)
                {
                    filled = 0;
                    OnFrameReady?.Invoke(FramesRead++, frame);
                    if (!IsRecording) return;
                }
            }
        }

        private void ReadClip(AudioClip clip, int start, int count, int into)
        {
            float[] part = new float[count];
            clip.GetData(part, start);
            Array.Copy(part, 0, chunk, into, count);
        }

        public void Dispose()
        {
            StopRecording();
            OnFrameReady = null;
            disposed = true;
        }
    }
}
