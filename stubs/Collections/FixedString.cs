// Stand-in for Unity.Collections (FixedString64Bytes, Allocator): a UTF-8 string of at most 61 bytes, and the allocator labels.
using System;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5 }

    /// <summary>A string kept as at most 61 UTF-8 bytes; a longer source is cut at a character boundary.</summary>
    public partial struct FixedString64Bytes : IEquatable<FixedString64Bytes>, IComparable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        private byte[] bytes;

        public FixedString64Bytes(string source) { bytes = Encode(source); }

        internal static byte[] Encode(string source)
        {
            if (string.IsNullOrEmpty(source)) return null;
            byte[] all = Encoding.UTF8.GetBytes(source);
            if (all.Length <= UTF8MaxLengthInBytes) return all;
            int n = UTF8MaxLengthInBytes;
            while (n > 0 && (all[n] & 0xC0) == 0x80) n--; // do not split a multi-byte character
            byte[] cut = new byte[n]; Array.Copy(all, cut, n); return cut;
        }
        internal byte[] Bytes => bytes ?? Array.Empty<byte>();

        /// <summary>Length in UTF-8 bytes.</summary>
        public int Length => bytes?.Length ?? 0;
        public override string ToString() => bytes == null ? "" : Encoding.UTF8.GetString(bytes);
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);

        public bool Equals(FixedString64Bytes other) => Bytes.AsSpan().SequenceEqual(other.Bytes);
        public override bool Equals(object obj) => obj is FixedString64Bytes o && Equals(o);
        public override int GetHashCode() { int h = 17; foreach (byte b in Bytes) h = h * 31 + b; return h; }
        public int CompareTo(FixedString64Bytes other) => Bytes.AsSpan().SequenceCompareTo(other.Bytes);
    }
}
