// Stand-in for Unity Netcode's named messages (CustomMessagingManager) and delivery modes: a message for the local client reaches its handler at once, others wait in NetworkHost.Outbox.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public partial class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!manager.IsListening) return;
            byte[] data = messageStream.ToArray();
            if (clientId == manager.LocalClientId) Deliver(manager.LocalClientId, messageName, data);
            else NetworkHost.Post(messageName, clientId, data);
        }

        /// <summary>Runs the handler registered for the name with a reader over the bytes; false if none is registered.</summary>
        internal bool Deliver(ulong sender, string name, byte[] data)
        {
            if (!handlers.TryGetValue(name, out var handler) || handler == null) return false;
            using (var reader = new FastBufferReader(data ?? Array.Empty<byte>(), Allocator.Temp))
            {
                try { handler(sender, reader); }
                catch (Exception e) { EngineLoop.Report(e); }
            }
            return true;
        }
    }
}
