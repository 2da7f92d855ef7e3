using Unity.Netcode;
using UnityEngine;

namespace ZenteTro.Multiplayer
{
    public sealed partial class CourtyardVoiceService
    {
        /// <summary>
        /// Writes the 16-byte header that Read parses (int index, double timestamp, ushort delay in
        /// milliseconds, ushort payload length), then the payload.
        /// </summary>
        private static void Write(FastBufferWriter writer, int index, double timestamp, float delay, System.ReadOnlySpan<byte> data)
        {
            writer.WriteValueSafe(index);
            writer.WriteValueSafe(timestamp);
            writer.WriteValueSafe((ushort)Mathf.Clamp(Mathf.RoundToInt(delay * 1000f), 0, ushort.MaxValue));
            writer.WriteValueSafe((ushort)data.Length);
            writer.WriteBytesSafe(data.ToArray(), data.Length);
        }
    }
}
