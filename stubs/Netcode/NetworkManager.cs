// Stand-in for Unity Netcode's NetworkManager, NetworkConfig, NetworkClient and NetworkTime: one process with no transport; remote clients only exist through NetworkHost.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public partial class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public bool EnableSceneManagement = true;
        public bool ConnectionApproval;
        public byte[] ConnectionData = Array.Empty<byte>();
        public uint TickRate = 30;
        public ushort ProtocolVersion;
        public int ClientConnectionBufferTimeout = 10;
        public List<GameObject> Prefabs = new List<GameObject>();
    }

    public partial class NetworkClient
    {
        public NetworkObject PlayerObject;
    }

    public partial struct NetworkTime
    {
        public double Time;
        /// <summary>
        /// The tick rate is ignored in this stub and only Time is kept, while Netcode's NetworkTime
        /// also works out its tick and fixed time from the tick rate.
        /// </summary>
        public NetworkTime(uint tickRate, double time) { Time = time; }
    }

    public partial class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        internal static readonly List<NetworkManager> live = new List<NetworkManager>();

        public partial struct ConnectionApprovalRequest
        {
            public byte[] Payload;
        }
        public partial class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public Vector3? Position;
            public Quaternion? Rotation;
            public bool Pending;
            public string Reason;
        }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnTransportFailure;
        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<bool> OnServerStopped;
        public event Action<bool> OnClientStopped;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        /// <summary>True from Shutdown until the start of the next frame.</summary>
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; internal set; }
        public string DisconnectReason { get; internal set; } = "";
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        internal readonly Dictionary<ulong, NetworkClient> clients = new Dictionary<ulong, NetworkClient>();
        internal readonly List<ulong> clientIds = new List<ulong>();
        internal readonly List<NetworkObject> spawned = new List<NetworkObject>();
        private double startedAt;

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;

        /// <summary>Seconds since this process started the session (host, server or client).</summary>
        public NetworkTime ServerTime => new NetworkTime(NetworkConfig.TickRate, IsListening ? Time.unscaledTimeAsDouble - startedAt : 0);

        private void Awake() { Singleton = this; if (!live.Contains(this)) live.Add(this); }
        private void OnEnable() { Singleton = this; if (!live.Contains(this)) live.Add(this); }
        private void OnDestroy()
        {
            Shutdown();
            live.Remove(this);
            if (Singleton == this) Singleton = null;
        }

        public void AddNetworkPrefab(GameObject prefab) { if (prefab != null && !NetworkConfig.Prefabs.Contains(prefab)) NetworkConfig.Prefabs.Add(prefab); }

        private bool Begin(bool server, bool client)
        {
            if (IsListening || ShutdownInProgress)
            { Debug.LogWarning("[Netcode] Cannot start " + (server && client ? "host" : server ? "server" : "client") + " while an instance is already running"); return false; }
            Singleton = this;
            IsServer = server; IsClient = client; IsListening = true; IsConnectedClient = false;
            DisconnectReason = "";
            LocalClientId = ServerClientId;
            clients.Clear(); clientIds.Clear(); spawned.Clear();
            CustomMessagingManager = new CustomMessagingManager(this);
            startedAt = Time.unscaledTimeAsDouble;
            return true;
        }

        /// <summary>This process becomes the server and client 0: approval runs for it, then OnClientConnectedCallback(0).</summary>
        public bool StartHost()
        {
            if (!Begin(true, true)) return false;
            Raise(OnServerStarted);
            if (!Approve(ServerClientId, NetworkConfig.ConnectionData, out var response))
            {
                DisconnectReason = response.Reason ?? "";
                Debug.LogWarning("[Netcode] The host's own connection was not approved: " + DisconnectReason);
                Shutdown();
                return false;
            }
            IsConnectedClient = true;
            Raise(OnClientStarted);
            AddClient(ServerClientId, response);
            return true;
        }

        /// <summary>Starts a connection that nothing answers: IsClient, not IsConnectedClient, no callbacks (see NetworkHost.JoinAsClient).</summary>
        public bool StartClient()
        {
            if (!Begin(false, true)) return false;
            Raise(OnClientStarted);
            return true;
        }

        /// <summary>Despawns (OnNetworkDespawn) and destroys spawned objects and stops at once; ShutdownInProgress stays true until the next frame.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsServer && !IsClient) return;
            bool wasServer = IsServer, wasClient = IsClient;
            ShutdownInProgress = true;
            foreach (var o in spawned.ToArray()) o.DespawnInternal(!o.sceneObject);
            spawned.Clear(); clients.Clear(); clientIds.Clear();
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            CustomMessagingManager = null;
            if (wasServer) Raise(OnServerStopped, wasClient);
            if (wasClient) Raise(OnClientStopped, wasServer);
        }

        // ---- shared by StartHost and NetworkHost ----
        internal bool Approve(ulong clientId, byte[] payload, out ConnectionApprovalResponse response)
        {
            response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = NetworkConfig.PlayerPrefab != null };
            if (!NetworkConfig.ConnectionApproval) return true;
            // With approval on and no callback, this stub refuses the connection at once. Netcode
            // logs the same warning and leaves the pending connection to time out.
            if (ConnectionApprovalCallback == null)
            { Debug.LogWarning("[Netcode] No ConnectionApproval callback defined. Connection approval will timeout"); response.Approved = false; return false; }
            response = new ConnectionApprovalResponse();
            try { ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = payload ?? Array.Empty<byte>() }, response); }
            catch (Exception e) { EngineLoop.Report(e); response.Approved = false; }
            // Pending is never read in this stub, so approval is settled as soon as the callback
            // returns. In Netcode, a response left Pending holds the connection until Pending is
            // cleared.
            return response.Approved;
        }

        internal void AddClient(ulong clientId, ConnectionApprovalResponse response)
        {
            clients[clientId] = new NetworkClient();
            if (!clientIds.Contains(clientId)) clientIds.Add(clientId);
            if (response != null && response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
            {
                var copy = Instantiate(NetworkConfig.PlayerPrefab, response.Position ?? Vector3.zero, response.Rotation ?? Quaternion.identity);
                var netObj = copy.GetComponent<NetworkObject>();
                if (netObj != null) netObj.SpawnInternal(this, clientId, true, false);
            }
            Raise(OnClientConnectedCallback, clientId);
        }

        /// <summary>A remote client leaves: OnClientDisconnectCallback, then its player object and owned objects are despawned and destroyed.</summary>
        internal bool RemoveClient(ulong clientId)
        {
            if (!clients.ContainsKey(clientId)) return false;
            Raise(OnClientDisconnectCallback, clientId);
            foreach (var o in spawned.ToArray())
            {
                if (o.OwnerClientId != clientId) continue;
                if (o.IsPlayerObject || !o.DontDestroyWithOwner) o.DespawnInternal(true);
                else o.ChangeOwnerInternal(ServerClientId);
            }
            clients.Remove(clientId); clientIds.Remove(clientId);
            return true;
        }

        /// <summary>This process becomes client N of a host (see NetworkHost.JoinAsClient).</summary>
        internal void BecomeClient(ulong localClientId)
        {
            if (!IsClient || IsServer) { if (IsServer) Shutdown(); ShutdownInProgress = false; Begin(false, true); Raise(OnClientStarted); }
            LocalClientId = localClientId;
            IsConnectedClient = true;
            AddKnownClient(ServerClientId); AddKnownClient(localClientId);
        }

        internal void RaiseClientConnected(ulong clientId) => Raise(OnClientConnectedCallback, clientId);
        internal void AddKnownClient(ulong clientId)
        {
            if (clients.ContainsKey(clientId)) return;
            clients[clientId] = new NetworkClient(); clientIds.Add(clientId);
        }

        internal static void Raise(Action callback)
        {
            if (callback == null) return;
            foreach (Action d in callback.GetInvocationList()) { try { d(); } catch (Exception e) { EngineLoop.Report(e); } }
        }
        internal static void Raise<T>(Action<T> callback, T arg)
        {
            if (callback == null) return;
            foreach (Action<T> d in callback.GetInvocationList()) { try { d(arg); } catch (Exception e) { EngineLoop.Report(e); } }
        }

        internal void FrameStarted() { ShutdownInProgress = false; }
        internal static void ResetAll() { live.Clear(); Singleton = null; }
    }

    public partial class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
    public partial class NotListeningException : Exception { public NotListeningException(string message) : base(message) { } }
    public partial class SpawnStateException : Exception { public SpawnStateException(string message) : base(message) { } }
}
