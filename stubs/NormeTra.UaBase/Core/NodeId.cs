// Stand-in for the SDK base (NormeTra.UaBase): the OPC UA NodeId (namespace index plus a numeric, string, Guid or opaque identifier).
using System;
using System.Globalization;
using System.Text;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Identifies a node within a server: a namespace index and an identifier of one of four
    /// kinds. The text form is "ns=2;s=Name" ("i=", "s=", "g=", "b=" for the kinds; the "ns=" part
    /// is left out for namespace 0). Immutable; compared by value.
    /// </summary>
    public class NodeId : IEquatable<NodeId>, IComparable
    {
        private readonly IdType m_idType;
        private readonly object m_identifier;
        private readonly ushort m_namespaceIndex;

        public NodeId(uint value, ushort namespaceIndex)
        {
            m_idType = IdType.Numeric;
            m_identifier = value;
            m_namespaceIndex = namespaceIndex;
        }

        public NodeId(string value, ushort namespaceIndex)
        {
            m_idType = IdType.String;
            m_identifier = value;
            m_namespaceIndex = namespaceIndex;
        }

        public NodeId(Guid value, ushort namespaceIndex)
        {
            m_idType = IdType.Guid;
            m_identifier = value;
            m_namespaceIndex = namespaceIndex;
        }

        public NodeId(byte[] value, ushort namespaceIndex)
        {
            m_idType = IdType.Opaque;
            m_identifier = value;
            m_namespaceIndex = namespaceIndex;
        }

        /// <summary>
        /// The identifier must be of the kind's type: uint, string, Guid or byte[].
        /// </summary>
        public NodeId(IdType idType, object identifier, ushort namespaceIndex)
        {
            m_idType = idType;
            m_identifier = CheckIdentifier(idType, identifier);
            m_namespaceIndex = namespaceIndex;
        }

        /// <summary>
        /// The null NodeId: numeric 0 in namespace 0.
        /// </summary>
        public static readonly NodeId Null = new NodeId(0u, 0);

        public IdType IdType { get { return m_idType; } }
        public object Identifier { get { return m_identifier; } }
        public ushort NamespaceIndex { get { return m_namespaceIndex; } }

        /// <summary>
        /// True for the null id of any kind: numeric 0, an empty string, Guid.Empty or an empty
        /// byte string, in namespace 0.
        /// </summary>
        public bool IsNull()
        {
            return m_namespaceIndex == 0 && IsNullIdentifier(m_idType, m_identifier);
        }

        public static bool IsNull(NodeId nodeId)
        {
            return nodeId == null || nodeId.IsNull();
        }

        public static bool IsNull(ExpandedNodeId nodeId)
        {
            return nodeId == null || nodeId.IsNull();
        }

        public NodeId Clone()
        {
            return this;
        }

        /// <summary>
        /// Parses the text form. Null or empty text gives NodeId.Null; malformed text throws a
        /// StatusException with BadNodeIdInvalid.
        /// </summary>
        public static NodeId Parse(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return Null;
            }

            ushort namespaceIndex = 0;
            string rest = text;

            if (rest.StartsWith("ns=", StringComparison.Ordinal))
            {
                int semicolon = rest.IndexOf(';');

                if (semicolon < 0 || !UInt16.TryParse(rest.Substring(3, semicolon - 3), NumberStyles.None, CultureInfo.InvariantCulture, out namespaceIndex))
                {
                    throw new StatusException(StatusCodes.BadNodeIdInvalid, "Invalid NodeId: " + text);
                }

                rest = rest.Substring(semicolon + 1);
            }

            IdType idType;
            object identifier;

            if (!TryParseIdentifier(rest, out idType, out identifier))
            {
                throw new StatusException(StatusCodes.BadNodeIdInvalid, "Invalid NodeId: " + text);
            }

            return new NodeId(idType, identifier, namespaceIndex);
        }

        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();

            if (m_namespaceIndex != 0)
            {
                buffer.Append("ns=").Append(m_namespaceIndex.ToString(CultureInfo.InvariantCulture)).Append(';');
            }

            buffer.Append(FormatIdentifier(m_idType, m_identifier));
            return buffer.ToString();
        }

        public bool Equals(NodeId other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            return m_namespaceIndex == other.m_namespaceIndex && IdentifierEquals(m_idType, m_identifier, other.m_idType, other.m_identifier);
        }

        /// <summary>
        /// Also equal to an ExpandedNodeId that names the same node by namespace index.
        /// </summary>
        public override bool Equals(object obj)
        {
            NodeId nodeId = obj as NodeId;

            if (nodeId != null)
            {
                return Equals(nodeId);
            }

            ExpandedNodeId expandedNodeId = obj as ExpandedNodeId;

            if (expandedNodeId != null && !expandedNodeId.IsAbsolute)
            {
                return m_namespaceIndex == expandedNodeId.NamespaceIndex && IdentifierEquals(m_idType, m_identifier, expandedNodeId.IdType, expandedNodeId.Identifier);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return (m_namespaceIndex * 397) ^ IdentifierHashCode(m_idType, m_identifier);
        }

        public static bool operator ==(NodeId a, NodeId b)
        {
            if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
            return a.Equals(b);
        }

        public static bool operator !=(NodeId a, NodeId b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Orders by namespace index, then kind, then identifier.
        /// </summary>
        public int CompareTo(object obj)
        {
            NodeId other = obj as NodeId;

            if (ReferenceEquals(other, null)) return 1;
            if (m_namespaceIndex != other.m_namespaceIndex) return m_namespaceIndex.CompareTo(other.m_namespaceIndex);
            if (m_idType != other.m_idType) return m_idType.CompareTo(other.m_idType);
            return CompareIdentifiers(m_idType, m_identifier, other.m_identifier);
        }

        #region Identifier helpers (shared with ExpandedNodeId)
        internal static object CheckIdentifier(IdType idType, object identifier)
        {
            switch (idType)
            {
                case IdType.Numeric: return Convert.ToUInt32(identifier ?? 0u, CultureInfo.InvariantCulture);
                case IdType.String: if (identifier == null || identifier is string) return identifier; break;
                case IdType.Guid: if (identifier is Guid) return identifier; if (identifier == null) return Guid.Empty; break;
                case IdType.Opaque: if (identifier == null || identifier is byte[]) return identifier; break;
            }

            throw new ArgumentException("The identifier does not match the IdType " + idType + ".", "identifier");
        }

        internal static bool IsNullIdentifier(IdType idType, object identifier)
        {
            switch (idType)
            {
                case IdType.Numeric: return (uint)identifier == 0;
                case IdType.String: return String.IsNullOrEmpty((string)identifier);
                case IdType.Guid: return (Guid)identifier == Guid.Empty;
                case IdType.Opaque: return identifier == null || ((byte[])identifier).Length == 0;
            }

            return false;
        }

        internal static bool IdentifierEquals(IdType idType1, object id1, IdType idType2, object id2)
        {
            if (idType1 != idType2)
            {
                return false;
            }

            switch (idType1)
            {
                case IdType.Numeric: return (uint)id1 == (uint)id2;
                case IdType.String: return String.Equals((string)id1 ?? String.Empty, (string)id2 ?? String.Empty, StringComparison.Ordinal);
                case IdType.Guid: return (Guid)id1 == (Guid)id2;
                case IdType.Opaque: return ByteString.AreEqual((byte[])id1, (byte[])id2);
            }

            return false;
        }

        internal static int IdentifierHashCode(IdType idType, object identifier)
        {
            switch (idType)
            {
                case IdType.Numeric: return ((uint)identifier).GetHashCode();
                case IdType.String: return ((string)identifier ?? String.Empty).GetHashCode();
                case IdType.Guid: return ((Guid)identifier).GetHashCode();
                case IdType.Opaque: return ByteString.HashCodeOf((byte[])identifier);
            }

            return 0;
        }

        internal static int CompareIdentifiers(IdType idType, object id1, object id2)
        {
            switch (idType)
            {
                case IdType.Numeric: return ((uint)id1).CompareTo((uint)id2);
                case IdType.String: return String.CompareOrdinal((string)id1, (string)id2);
                case IdType.Guid: return ((Guid)id1).CompareTo((Guid)id2);
                case IdType.Opaque: return String.CompareOrdinal(ByteString.ToHex((byte[])id1), ByteString.ToHex((byte[])id2));
            }

            return 0;
        }

        internal static string FormatIdentifier(IdType idType, object identifier)
        {
            switch (idType)
            {
                case IdType.Numeric: return "i=" + ((uint)identifier).ToString(CultureInfo.InvariantCulture);
                case IdType.String: return "s=" + (string)identifier;
                case IdType.Guid: return "g=" + ((Guid)identifier).ToString("D");
                case IdType.Opaque: return "b=" + Convert.ToBase64String((byte[])identifier ?? new byte[0]);
            }

            return String.Empty;
        }

        internal static bool TryParseIdentifier(string text, out IdType idType, out object identifier)
        {
            idType = IdType.Numeric;
            identifier = null;

            if (text == null || text.Length < 2 || text[1] != '=')
            {
                return false;
            }

            string value = text.Substring(2);

            switch (text[0])
            {
                case 'i':
                {
                    uint numeric;
                    if (!UInt32.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out numeric)) return false;
                    identifier = numeric;
                    return true;
                }

                case 's':
                    idType = IdType.String;
                    identifier = value;
                    return true;

                case 'g':
                {
                    Guid guid;
                    if (!Guid.TryParse(value, out guid)) return false;
                    idType = IdType.Guid;
                    identifier = guid;
                    return true;
                }

                case 'b':
                    try
                    {
                        identifier = Convert.FromBase64String(value);
                    }
                    catch (FormatException)
                    {
                        return false;
                    }

                    idType = IdType.Opaque;
                    return true;
            }

            return false;
        }
        #endregion
    }
}
