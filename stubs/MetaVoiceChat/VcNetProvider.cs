// Stand-in for Meta Voice Chat's network provider contract (MetaVoiceChat.NetProviders.INetProvider).
using System;

namespace MetaVoiceChat.NetProviders
{
    /// <summary>Carries encoded frames to the other players; they come back through MetaVc.ReceiveFrame.</summary>
    public partial interface INetProvider
    {
        /// <summary>Sends one frame: its index, the sender's timestamp in seconds and the Opus data (empty for silence).</summary>
        void RelayFrame(int index, double timestamp, ReadOnlySpan<byte> data);
    }
}
