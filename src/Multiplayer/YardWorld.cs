/*
 * Defines the snapshots that carry items, rides, weather and the dog across the network. Each
 * struct implements INetworkSerializable with a single NetworkSerialize that both writes and
 * reads, because BufferSerializer passes each field by ref. The call order is therefore the wire
 * layout, and adding or reordering a field changes it for every peer at once.
 */
using Unity.Netcode;
using UnityEngine;

namespace ZenteTro.Multiplayer
{
    public struct YardItemState : INetworkSerializable
    {
        public int id; public uint revision; public ulong holder;
        public Vector3 position; public Quaternion rotation;
        /// <summary>
        /// Writes or reads id, revision and holder, then position and rotation.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        { s.SerializeValue(ref id); s.SerializeValue(ref revision); s.SerializeValue(ref holder); s.SerializeValue(ref position); s.SerializeValue(ref rotation); }
    }
    public struct YardRideState : INetworkSerializable
    {
        public int id; public float angle, speed, slide, legs;
        /// <summary>
        /// Writes or reads the id, then the four floats in the order they are declared.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        { s.SerializeValue(ref id); s.SerializeValue(ref angle); s.SerializeValue(ref speed); s.SerializeValue(ref slide); s.SerializeValue(ref legs); }
    }
    public struct YardEnvironmentState : INetworkSerializable
    {
        public float time, rain, wind, wetness, puddles, dayLength, transition;
        public int weather; public bool cycle, automatic, shafts; public Vector2 clouds;
        /// <summary>
        /// Fields go out in declaration order: seven floats, the weather int, three bools, then the
        /// cloud Vector2.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref time); s.SerializeValue(ref rain); s.SerializeValue(ref wind); s.SerializeValue(ref wetness);
            s.SerializeValue(ref puddles); s.SerializeValue(ref dayLength); s.SerializeValue(ref transition); s.SerializeValue(ref weather);
            s.SerializeValue(ref cycle); s.SerializeValue(ref automatic); s.SerializeValue(ref shafts); s.SerializeValue(ref clouds);
        }
    }
    /// <summary>
    /// The dog's snapshot; its fields go out in the fixed order below, the same on both ends.
    /// </summary>
    public struct YardDogState : INetworkSerializable
    {
        public uint id, revision; public Vector3 position; public Quaternion rotation; public Vector3 velocity;
        public byte mood; public ulong target; public uint bark; public double barkTime, biteTime; public bool fallen;
        public Vector3[] ragPositions; public Quaternion[] ragRotations;
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref id); s.SerializeValue(ref revision); s.SerializeValue(ref position); s.SerializeValue(ref rotation);
            s.SerializeValue(ref velocity); s.SerializeValue(ref mood); s.SerializeValue(ref target); s.SerializeValue(ref bark);
            s.SerializeValue(ref barkTime); s.SerializeValue(ref biteTime); s.SerializeValue(ref fallen);
            // The arrays come last, and the serializer writes each one with its own length, so the
            // ragdoll arrays can change size between snapshots.
            s.SerializeValue(ref ragPositions); s.SerializeValue(ref ragRotations);
        }
    }
}
