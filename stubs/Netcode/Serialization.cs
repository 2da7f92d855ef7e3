// Stand-in for Unity Netcode's serialization (FastBufferWriter, FastBufferReader, BufferSerializer, INetworkSerializable): real little-endian bytes in a growable array.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public partial interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public partial interface IReaderWriter
    {
        bool IsReader { get; }
        FastBufferReader GetFastBufferReader();
        FastBufferWriter GetFastBufferWriter();
    }

    public partial struct BufferSerializerReader : IReaderWriter
    {
        private readonly FastBufferReader reader;
        public BufferSerializerReader(FastBufferReader reader) { this.reader = reader; }
        public bool IsReader => true;
        public FastBufferReader GetFastBufferReader() => reader;
        public FastBufferWriter GetFastBufferWriter() => throw new InvalidOperationException("Cannot retrieve a FastBufferWriter from a serializer where IsWriter = false");
    }

    public partial struct BufferSerializerWriter : IReaderWriter
    {
        private readonly FastBufferWriter writer;
        public BufferSerializerWriter(FastBufferWriter writer) { this.writer = writer; }
        public bool IsReader => false;
        public FastBufferReader GetFastBufferReader() => throw new InvalidOperationException("Cannot retrieve a FastBufferReader from a serializer where IsReader = false");
        public FastBufferWriter GetFastBufferWriter() => writer;
    }

    /// <summary>One NetworkSerialize body both writes and reads: each SerializeValue reads into or writes from its ref.</summary>
    public partial struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private TReaderWriter impl;
        public BufferSerializer(TReaderWriter implementation) { impl = implementation; }
        public bool IsReader => impl.IsReader;

        public void SerializeValue<T>(ref T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out value); else impl.GetFastBufferWriter().WriteValueSafe(value); }
        public void SerializeValue(ref Vector2 v) { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out v); else impl.GetFastBufferWriter().WriteValueSafe(v); }
        public void SerializeValue(ref Vector3 v) { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out v); else impl.GetFastBufferWriter().WriteValueSafe(v); }
        public void SerializeValue(ref Quaternion v) { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out v); else impl.GetFastBufferWriter().WriteValueSafe(v); }
        public void SerializeValue(ref Vector3[] v) { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out v); else impl.GetFastBufferWriter().WriteValueSafe(v); }
        public void SerializeValue(ref Quaternion[] v) { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out v); else impl.GetFastBufferWriter().WriteValueSafe(v); }
    }

    /// <summary>
    /// Writes values as little-endian bytes. Copies of the struct share one buffer, as Netcode's do.
    /// The buffer starts at the given size and grows up to maxSize (default: the initial size);
    /// writing past that throws OverflowException.
    /// </summary>
    public partial struct FastBufferWriter : IDisposable
    {
        public struct ForPrimitives { }
        public struct ForNetworkSerializable { }

        internal sealed class Buffer { public byte[] Data; public int Position, Length, MaxCapacity; }
        private readonly Buffer buf;

        /// <summary>
        /// The allocator is ignored and the bytes live in a managed array, so Dispose only drops
        /// that array. Netcode's writer takes native memory from the allocator, which only Dispose
        /// frees.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            buf = new Buffer { Data = new byte[size], MaxCapacity = maxSize < size ? size : maxSize };
        }

        public int Length => Math.Max(buf.Length, buf.Position);
        public void Dispose() { if (buf != null) { buf.Data = null; buf.Position = buf.Length = 0; } }
        public byte[] ToArray() { var a = new byte[Length]; Array.Copy(buf.Data, a, a.Length); return a; }

        /// <summary>Makes room for the bytes (growing up to MaxCapacity); false if they do not fit.</summary>
        public bool TryBeginWrite(int bytes)
        {
            if (buf?.Data == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            int need = buf.Position + bytes;
            if (need <= buf.Data.Length) return true;
            if (need > buf.MaxCapacity) return false;
            int grown = Math.Min(buf.MaxCapacity, Math.Max(need, buf.Data.Length * 2));
            Array.Resize(ref buf.Data, grown);
            return true;
        }

        private Span<byte> Reserve(int bytes)
        {
            if (!TryBeginWrite(bytes)) throw new OverflowException("Writing past the end of the buffer");
            var span = buf.Data.AsSpan(buf.Position, bytes);
            buf.Position += bytes;
            if (buf.Position > buf.Length) buf.Length = buf.Position;
            return span;
        }
        private void Raw<T>(T value) where T : unmanaged
        {
            var span = Reserve(Unsafe.SizeOf<T>());
            MemoryMarshal.Write(span, in value);
            if (!BitConverter.IsLittleEndian) span.Reverse();
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) => WriteBytesSafe(value.AsSpan(offset, size < 0 ? value.Length - offset : size));
        public void WriteBytesSafe(ReadOnlySpan<byte> value) => value.CopyTo(Reserve(value.Length));

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => Raw(value);
        public void WriteValueSafe<T>(in T value, ForNetworkSerializable unused = default) where T : INetworkSerializable
        { T copy = value; copy.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this))); }

        public void WriteValueSafe(in Vector2 v) { Raw(v.x); Raw(v.y); }
        public void WriteValueSafe(in Vector3 v) { Raw(v.x); Raw(v.y); Raw(v.z); }
        public void WriteValueSafe(in Quaternion v) { Raw(v.x); Raw(v.y); Raw(v.z); Raw(v.w); }
        public void WriteValueSafe(Vector3[] value) { Raw(value?.Length ?? -1); if (value != null) foreach (var v in value) WriteValueSafe(v); }
        public void WriteValueSafe(Quaternion[] value) { Raw(value?.Length ?? -1); if (value != null) foreach (var v in value) WriteValueSafe(v); }
    }

    /// <summary>Reads what FastBufferWriter wrote; reading past Length throws OverflowException.</summary>
    public partial struct FastBufferReader : IDisposable
    {
        internal sealed class Buffer { public byte[] Data; public int Position, Length; }
        private readonly Buffer buf;

        /// <summary>
        /// copyAllocator is ignored in this stub and the bytes are always copied into a new managed
        /// array, while Netcode copies them into memory taken from that allocator.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            int n = length < 0 ? buffer.Length - offset : length;
            buf = new Buffer { Data = new byte[n], Length = n };
            Array.Copy(buffer, offset, buf.Data, 0, n);
        }

        public int Length => buf.Length;
        public int Position => buf.Position;
        public void Dispose() { if (buf != null) { buf.Data = null; buf.Position = buf.Length = 0; } }

        public bool TryBeginRead(int bytes)
        {
            if (buf?.Data == null) throw new ObjectDisposedException(nameof(FastBufferReader));
            return bytes >= 0 && buf.Position + bytes <= buf.Length;
        }

        private ReadOnlySpan<byte> Take(int bytes)
        {
            if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
            var span = buf.Data.AsSpan(buf.Position, bytes);
            buf.Position += bytes;
            return span;
        }
        private T Raw<T>() where T : unmanaged
        {
            var span = Take(Unsafe.SizeOf<T>());
            if (BitConverter.IsLittleEndian) return MemoryMarshal.Read<T>(span);
            var copy = span.ToArray(); Array.Reverse(copy); return MemoryMarshal.Read<T>(copy);
        }
        private int Count(int elementSize)
        {
            int n = Raw<int>();
            if (n > 0 && (long)n * elementSize > buf.Length - buf.Position) throw new OverflowException("Reading past the end of the buffer");
            return n;
        }

        /// <summary>Reads size bytes into value at offset; a null or too small array is replaced by a larger copy.</summary>
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            var src = Take(size);
            if (value == null || value.Length < offset + size) { var grown = new byte[offset + size]; if (value != null) Array.Copy(value, grown, value.Length); value = grown; }
            src.CopyTo(value.AsSpan(offset));
        }

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => value = Raw<T>();
        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        { T v = new T(); v.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this))); value = v; }

        public void ReadValueSafe(out Vector2 v) { float x = Raw<float>(), y = Raw<float>(); v = new Vector2(x, y); }
        public void ReadValueSafe(out Vector3 v) { float x = Raw<float>(), y = Raw<float>(), z = Raw<float>(); v = new Vector3(x, y, z); }
        public void ReadValueSafe(out Quaternion v) { float x = Raw<float>(), y = Raw<float>(), z = Raw<float>(), w = Raw<float>(); v = new Quaternion(x, y, z, w); }
        public void ReadValueSafe(out Vector3[] value) { int n = Count(12); value = n < 0 ? null : new Vector3[n]; for (int i = 0; i < n; i++) ReadValueSafe(out value[i]); }
        public void ReadValueSafe(out Quaternion[] value) { int n = Count(16); value = n < 0 ? null : new Quaternion[n]; for (int i = 0; i < n; i++) ReadValueSafe(out value[i]); }
    }
}
