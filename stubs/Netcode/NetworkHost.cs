// Host-side hooks for tests (no Unity counterpart): what a transport would deliver to this one-process Netcode stand-in — remote clients connecting and leaving, named messages, and joining a host as client N.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public static partial class NetworkHost
    {
        /// <summary>Named messages sent to clients other than this process's own: (name, target client, payload bytes).</summary>
        public static readonly List<(string Name, ulong TargetClientId, byte[] Data)> Outbox = new List<(string, ulong, byte[])>();
        /// <summary>The reason given by the approval callback on the last RemoteConnect ("" when approved).</summary>
        public static string LastReason { get; private set; } = "";

        static NetworkManager Manager => NetworkManager.Singleton;

        public static void ClearOutbox() => Outbox.Clear();
        /// <summary>The outbox keeps at most this many messages; the oldest are dropped first.</summary>
        public static int OutboxLimit = 4096;
        internal static void Post(string name, ulong target, byte[] data)
        {
            if (Outbox.Count >= OutboxLimit && Outbox.Count > 0) Outbox.RemoveRange(0, Outbox.Count - OutboxLimit + 1);
            Outbox.Add((name, target, data));
        }

        /// <summary>
        /// A remote client asks the running server/host to connect with a payload. The approval
        /// callback runs (if NetworkConfig.ConnectionApproval); on approval the client is added,
        /// its player object spawned if the response asks for one, and OnClientConnectedCallback(id)
        /// fires. Returns the approval; LastReason holds the response's Reason.
        /// </summary>
        public static bool RemoteConnect(ulong clientId, byte[] payload)
        {
            var m = Manager;
            LastReason = "";
            if (m == null || !m.IsServer) { LastReason = "not a listening server"; return false; }
            if (m.ConnectedClients.ContainsKey(clientId)) { LastReason = "client id already connected"; return false; }
            bool approved = m.Approve(clientId, payload, out var response);
            LastReason = response.Reason ?? "";
            if (approved) m.AddClient(clientId, response);
            return approved;
        }

        /// <summary>A remote client leaves: OnClientDisconnectCallback(id), then its player object and owned objects are despawned and destroyed. False if it was not connected.</summary>
        public static bool RemoteDisconnect(ulong clientId)
        {
            var m = Manager;
            if (m == null || !m.IsServer || clientId == m.LocalClientId) return false;
            return m.RemoveClient(clientId);
        }

        /// <summary>A named message arrives from a remote client (or, on a client, from the host): its handler runs now. False if nothing listens or no handler is registered.</summary>
        public static bool DeliverNamedMessage(ulong senderClientId, string name, byte[] data)
        {
            var m = Manager;
            if (m == null || !m.IsListening || m.CustomMessagingManager == null) return false;
            return m.CustomMessagingManager.Deliver(senderClientId, name, data);
        }

        /// <summary>
        /// This process becomes client N of a host: IsClient, not IsServer, IsConnectedClient,
        /// LocalClientId = N (a running host or server is shut down first; a pending StartClient
        /// connection is completed). For each id in playerOwners a copy of playerPrefab (at the prefab's
        /// own position and rotation) is spawned as that client's player object, in order; then
        /// OnClientConnectedCallback(N) fires. Returns the spawned player objects.
        /// </summary>
        public static List<NetworkObject> JoinAsClient(ulong localClientId, GameObject playerPrefab = null, params ulong[] playerOwners)
        {
            var m = Manager;
            var result = new List<NetworkObject>();
            if (m == null) throw new InvalidOperationException("No NetworkManager exists");
            m.BecomeClient(localClientId);
            if (playerPrefab != null && playerOwners != null)
                foreach (ulong owner in playerOwners) result.Add(HandObject(playerPrefab, owner, true, playerPrefab.transform.position, playerPrefab.transform.rotation));
            m.RaiseClientConnected(localClientId);
            return result;
        }

        /// <summary>The host hands this client a new object: a copy of prefab, spawned with the given owner (as that client's player object if isPlayerObject).</summary>
        public static NetworkObject HandObject(GameObject prefab, ulong ownerClientId, bool isPlayerObject, Vector3 position, Quaternion rotation)
        {
            var m = Manager;
            var copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var netObj = copy.GetComponent<NetworkObject>();
            if (netObj == null) throw new InvalidOperationException(prefab.name + " has no NetworkObject");
            if (!m.ConnectedClients.ContainsKey(ownerClientId)) m.AddKnownClient(ownerClientId);
            netObj.SpawnInternal(m, ownerClientId, isPlayerObject, false);
            return netObj;
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            EngineLoop.FrameStart += () => { foreach (var m in NetworkManager.live.ToArray()) if (m != null) m.FrameStarted(); };
            EngineLoop.Resetting += () =>
            {
                Outbox.Clear(); LastReason = "";
                NetworkManager.ResetAll(); NetworkObject.ResetStatics();
            };
        }
    }
}
