// Stand-in for Unity Netcode's transports (NetworkTransport, UnityTransport) and Unity.Netcode.Components.NetworkTransform: they hold their settings; nothing goes over a network.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract partial class NetworkTransport : MonoBehaviour { }
}

namespace Unity.Netcode.Transports.UTP
{
    public partial class UnityTransport : NetworkTransport
    {
        [System.Serializable]
        public partial struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };
        public int ConnectTimeoutMS = 1000;
        public int MaxConnectAttempts = 60;
        public int DisconnectTimeoutMS = 30000;
        public int HeartbeatTimeoutMS = 500;
        public int MaxPacketQueueSize = 128;
        public int MaxPayloadSize = 6144;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }
    }
}

namespace Unity.Netcode.Components
{
    /// <summary>Keeps its settings; the authority's transform is the one this process moves (no replication).</summary>
    public partial class NetworkTransform : NetworkBehaviour
    {
        public bool SyncPositionX = true, SyncPositionY = true, SyncPositionZ = true;
        public bool SyncRotAngleX = true, SyncRotAngleY = true, SyncRotAngleZ = true;
        public bool SyncScaleX = true, SyncScaleY = true, SyncScaleZ = true;
        public float PositionThreshold = 0.001f, RotAngleThreshold = 0.01f, ScaleThreshold = 0.01f;
        public bool InLocalSpace;
        public bool Interpolate = true;

        protected virtual bool OnIsServerAuthoritative() => true;
        public bool IsServerAuthoritative() => OnIsServerAuthoritative();
        /// <summary>Whether this process is the authority that moves the transform: the server, or the owner when owner-authoritative.</summary>
        public bool CanCommitToTransform => IsSpawned && (IsServerAuthoritative() ? IsServer : IsOwner);

        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            if (InLocalSpace) { transform.localPosition = newPosition; transform.localRotation = newRotation; }
            else transform.SetPositionAndRotation(newPosition, newRotation);
            transform.localScale = newScale;
        }
    }
}
