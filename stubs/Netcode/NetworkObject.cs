// Stand-in for Unity Netcode's NetworkObject, NetworkBehaviour, NetworkVariable and RPC attributes: spawning sets ownership and calls OnNetworkSpawn; an RPC call simply runs (the host runs both sides).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed partial class NetworkObject : MonoBehaviour
    {
        private static ulong nextId;
        // Runtime state is [NonSerialized] so that Instantiate never copies a spawned state.
        [NonSerialized] internal NetworkManager manager;
        [NonSerialized] internal bool sceneObject;

        [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: NonSerialized] public ulong OwnerClientId { get; internal set; }
        [field: NonSerialized] public bool IsSpawned { get; internal set; }
        [field: NonSerialized] public bool IsPlayerObject { get; internal set; }
        public bool DontDestroyWithOwner;

        public NetworkManager NetworkManager => manager != null ? manager : NetworkManager.Singleton;
        public bool IsOwner => IsSpawned && NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        private void Awake() => ClaimVariables();
        private void OnDestroy() { if (IsSpawned) DespawnInternal(false); }

        /// <summary>
        /// destroyWithScene is ignored in this stub, while Netcode uses it to decide whether the
        /// object goes when its scene is unloaded.
        /// </summary>
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => ServerSpawn(clientId, true);

        private void ServerSpawn(ulong owner, bool player)
        {
            var m = NetworkManager.Singleton;
            if (m == null || !m.IsListening) throw new NotListeningException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!m.IsServer) throw new NotServerException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            SpawnInternal(m, owner, player, false);
        }

        internal List<NetworkBehaviour> Behaviours() => new List<NetworkBehaviour>(GetComponentsInChildren<NetworkBehaviour>(true));

        internal void SpawnInternal(NetworkManager m, ulong owner, bool player, bool inScene)
        {
            ClaimVariables();
            manager = m; sceneObject = inScene;
            NetworkObjectId = ++nextId;
            OwnerClientId = owner; IsPlayerObject = player; IsSpawned = true;
            m.spawned.Add(this);
            if (player && m.clients.TryGetValue(owner, out var client)) client.PlayerObject = this;
            foreach (var b in Behaviours())
            {
                b.netObject = this;
                try { b.OnNetworkSpawn(); } catch (Exception e) { EngineLoop.Report(e); }
            }
        }

        /// <summary>OnNetworkDespawn runs while IsSpawned and IsOwner still hold; then the object leaves the spawned set (and is destroyed if asked).</summary>
        internal void DespawnInternal(bool destroy)
        {
            if (!IsSpawned) return;
            foreach (var b in Behaviours())
            {
                try { b.OnNetworkDespawn(); } catch (Exception e) { EngineLoop.Report(e); }
            }
            IsSpawned = false;
            if (manager != null)
            {
                manager.spawned.Remove(this);
                if (IsPlayerObject && manager.clients.TryGetValue(OwnerClientId, out var client) && client.PlayerObject == this) client.PlayerObject = null;
            }
            if (destroy && this != null && !gameObject.dying) Destroy(gameObject);
        }

        internal void ChangeOwnerInternal(ulong newOwner)
        {
            ulong previous = OwnerClientId;
            if (previous == newOwner) return;
            bool was = IsOwner;
            OwnerClientId = newOwner;
            bool now = IsOwner;
            foreach (var b in Behaviours())
            {
                try
                {
                    if (was && !now) b.OnLostOwnership();
                    if (!was && now) b.OnGainedOwnership();
                    b.OnOwnershipChanged(previous, newOwner);
                }
                catch (Exception e) { EngineLoop.Report(e); }
            }
        }

        /// <summary>
        /// Gives every NetworkBehaviour of this object its own NetworkVariables: a copy made by
        /// Instantiate may share the variable objects of its original, so each copy takes fresh ones
        /// (with their constructor values), as Unity's instantiation would.
        /// </summary>
        internal void ClaimVariables() { foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.ClaimVariables(); }

        internal static void ResetStatics() { nextId = 0; }
    }

    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] internal NetworkObject netObject;
        private static readonly Dictionary<Type, FieldInfo[]> variableFields = new Dictionary<Type, FieldInfo[]>();

        public NetworkObject NetworkObject
        {
            get
            {
                if (netObject != null && netObject.IsSpawned) return netObject;
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var n = t.GetComponent<NetworkObject>();
                    if (n != null) return n;
                }
                return null;
            }
        }
        public NetworkManager NetworkManager { get { var n = NetworkObject; return n != null ? n.NetworkManager : NetworkManager.Singleton; } }
        public bool IsOwner { get { var n = NetworkObject; return n != null && n.IsOwner; } }
        public bool IsSpawned { get { var n = NetworkObject; return n != null && n.IsSpawned; } }
        public ulong OwnerClientId { get { var n = NetworkObject; return n != null ? n.OwnerClientId : 0; } }
        public bool IsServer { get { var m = NetworkManager; return m != null && m.IsServer; } }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }
        protected internal virtual void OnOwnershipChanged(ulong previous, ulong current) { }

        internal void ClaimVariables()
        {
            foreach (var f in VariableFields(GetType()))
            {
                var v = (NetworkVariableBase)f.GetValue(this);
                if (v == null) continue;
                if (v.behaviour != null && !ReferenceEquals(v.behaviour, this)) { v = v.Fresh(); f.SetValue(this, v); }
                v.behaviour = this;
            }
        }

        private static FieldInfo[] VariableFields(Type type)
        {
            lock (variableFields)
            {
                if (variableFields.TryGetValue(type, out var known)) return known;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)) list.Add(f);
                return variableFields[type] = list.ToArray();
            }
        }
    }

    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract partial class NetworkVariableBase : IDisposable
    {
        internal NetworkBehaviour behaviour;
        public NetworkVariableReadPermission ReadPerm;
        public NetworkVariableWritePermission WritePerm;
        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm) { ReadPerm = readPerm; WritePerm = writePerm; }
        internal abstract NetworkVariableBase Fresh();
        public virtual void Dispose() { }
    }

    /// <summary>
    /// Holds a value and raises OnValueChanged(previous, current) when it changes. Writes are not
    /// refused by permission: in this one process an RPC body runs where it is called.
    /// </summary>
    public partial class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        private T value;
        private readonly T initial;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm)
        { this.value = initial = value; }

        public virtual T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
        internal override NetworkVariableBase Fresh() => new NetworkVariable<T>(initial, ReadPerm, WritePerm);
        public override string ToString() => value?.ToString() ?? "";
    }

    public enum RpcDelivery { Reliable = 0, Unreliable = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public abstract partial class RpcAttribute : Attribute { public RpcDelivery Delivery = RpcDelivery.Reliable; }
    [AttributeUsage(AttributeTargets.Method)]
    public partial class ServerRpcAttribute : RpcAttribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public partial class ClientRpcAttribute : RpcAttribute { }
}
