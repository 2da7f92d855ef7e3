// Stand-in for Unity Netcode's transports (NetworkTransport, UnityTransport) and Unity.Netcode.Components.NetworkTransform: nothing goes over a network.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract partial class NetworkTransport : MonoBehaviour { }
}

namespace Unity.Netcode.Transports.UTP
{
    public partial class UnityTransport : NetworkTransport
    {
        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null) { }
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>The authority's transform is the one this process moves (no replication).</summary>
    public partial class NetworkTransform : NetworkBehaviour
    {
        protected virtual bool OnIsServerAuthoritative() => true;
    }
}
