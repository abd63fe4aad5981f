// Stand-in for the SDK base (NormeTra.UaBase): the OPC UA ByteString helpers (a byte array compared by content and shown as hex).
using System;
using System.Text;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A byte array compared by content; its text form is the bytes in hex.
    /// </summary>
    public struct ByteString : IEquatable<ByteString>
    {
        private readonly byte[] m_value;

        public ByteString(byte[] value)
        {
            m_value = value;
        }

        /// <summary>
        /// True for null or an empty array.
        /// </summary>
        public static bool IsNull(byte[] value)
        {
            return value == null || value.Length == 0;
        }

        public override string ToString()
        {
            return ToHex(m_value);
        }

        public bool Equals(ByteString other) { return AreEqual(m_value, other.m_value); }
        public override bool Equals(object obj) { return (obj is ByteString) && Equals((ByteString)obj); }
        public override int GetHashCode() { return HashCodeOf(m_value); }

        public static bool operator ==(ByteString a, ByteString b) { return a.Equals(b); }
        public static bool operator !=(ByteString a, ByteString b) { return !a.Equals(b); }

        public static implicit operator ByteString(byte[] value) { return new ByteString(value); }

        /// <summary>
        /// Null and empty count as equal.
        /// </summary>
        internal static bool AreEqual(byte[] a, byte[] b)
        {
            if (IsNull(a) || IsNull(b))
            {
                return IsNull(a) && IsNull(b);
            }

            if (a.Length != b.Length)
            {
                return false;
            }

            for (int ii = 0; ii < a.Length; ii++)
            {
                if (a[ii] != b[ii]) return false;
            }

            return true;
        }

        internal static int HashCodeOf(byte[] value)
        {
            int hash = 17;

            if (value != null)
            {
                foreach (byte b in value)
                {
                    hash = hash * 31 + b;
                }
            }

            return hash;
        }

        internal static string ToHex(byte[] value)
        {
            if (value == null)
            {
                return String.Empty;
            }

            StringBuilder buffer = new StringBuilder(value.Length * 2);

            foreach (byte b in value)
            {
                buffer.Append(b.ToString("X2"));
            }

            return buffer.ToString();
        }
    }

    /// <summary>
    /// A Guid as an OPC UA value.
    /// </summary>
    public struct Uuid
    {
        private readonly Guid m_guid;

        public Uuid(Guid guid)
        {
            m_guid = guid;
        }

        public override string ToString() { return m_guid.ToString(); }
    }
}
