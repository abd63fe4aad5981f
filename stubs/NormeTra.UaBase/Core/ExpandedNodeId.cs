// Stand-in for the SDK base (NormeTra.UaBase): the OPC UA ExpandedNodeId (a NodeId that may name its namespace by URI).
using System;
using System.Globalization;
using System.Text;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A node id whose namespace is given either by index or by URI ("nsu=uri;s=Name"). An id
    /// with a URI is absolute and becomes a NodeId only through a namespace table.
    /// </summary>
    public class ExpandedNodeId : IEquatable<ExpandedNodeId>
    {
        private readonly IdType m_idType;
        private readonly object m_identifier;
        private readonly ushort m_namespaceIndex;
        private readonly string m_namespaceUri;

        public ExpandedNodeId(uint value, string namespaceUri)
            : this(IdType.Numeric, value, 0, namespaceUri)
        {
        }

        public ExpandedNodeId(string value, string namespaceUri)
            : this(IdType.String, value, 0, namespaceUri)
        {
        }

        public ExpandedNodeId(IdType idType, object identifier, string namespaceUri)
            : this(idType, identifier, 0, namespaceUri)
        {
        }

        public ExpandedNodeId(NodeId nodeId)
            : this(nodeId.IdType, nodeId.Identifier, nodeId.NamespaceIndex, null)
        {
        }

        private ExpandedNodeId(IdType idType, object identifier, ushort namespaceIndex, string namespaceUri)
        {
            m_idType = idType;
            m_identifier = NodeId.CheckIdentifier(idType, identifier);
            m_namespaceIndex = namespaceIndex;
            m_namespaceUri = String.IsNullOrEmpty(namespaceUri) ? null : namespaceUri;
        }

        public static readonly ExpandedNodeId Null = new ExpandedNodeId(NodeId.Null);

        public IdType IdType { get { return m_idType; } }
        public object Identifier { get { return m_identifier; } }

        /// <summary>
        /// The namespace index; 0 when the namespace is given by URI.
        /// </summary>
        public ushort NamespaceIndex { get { return m_namespaceIndex; } }
        public string NamespaceUri { get { return m_namespaceUri; } }

        /// <summary>
        /// True when the namespace is given by URI.
        /// </summary>
        public bool IsAbsolute { get { return m_namespaceUri != null; } }

        public bool IsNull()
        {
            return m_namespaceUri == null && m_namespaceIndex == 0 && NodeId.IsNullIdentifier(m_idType, m_identifier);
        }

        public static bool IsNull(ExpandedNodeId nodeId)
        {
            return nodeId == null || nodeId.IsNull();
        }

        /// <summary>
        /// The NodeId in the given table's numbering, or null when the URI is not in the table.
        /// </summary>
        public NodeId ToNodeId(StringTable namespaceTable)
        {
            if (m_namespaceUri == null)
            {
                return new NodeId(m_idType, m_identifier, m_namespaceIndex);
            }

            int index = (namespaceTable != null) ? namespaceTable.IndexOf(m_namespaceUri) : -1;

            if (index < 0)
            {
                return null;
            }

            return new NodeId(m_idType, m_identifier, (ushort)index);
        }

        public static NodeId ToNodeId(ExpandedNodeId nodeId, StringTable namespaceTable)
        {
            return (nodeId == null) ? null : nodeId.ToNodeId(namespaceTable);
        }

        /// <summary>
        /// Parses "nsu=uri;…" (a ';' in the URI written as %3B) or the NodeId text form; malformed text throws a StatusException
        /// with BadNodeIdInvalid.
        /// </summary>
        public static ExpandedNodeId Parse(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return Null;
            }

            if (!text.StartsWith("nsu=", StringComparison.Ordinal))
            {
                return new ExpandedNodeId(NodeId.Parse(text));
            }

            int semicolon = text.IndexOf(';');
            IdType idType;
            object identifier;

            if (semicolon < 0 || !NodeId.TryParseIdentifier(text.Substring(semicolon + 1), out idType, out identifier))
            {
                throw new StatusException(StatusCodes.BadNodeIdInvalid, "Invalid ExpandedNodeId: " + text);
            }

            return new ExpandedNodeId(idType, identifier, 0, Uri.UnescapeDataString(text.Substring(4, semicolon - 4)));
        }

        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();

            if (m_namespaceUri != null)
            {
                buffer.Append("nsu=").Append(m_namespaceUri.Replace("%", "%25").Replace(";", "%3B")).Append(';');
            }
            else if (m_namespaceIndex != 0)
            {
                buffer.Append("ns=").Append(m_namespaceIndex.ToString(CultureInfo.InvariantCulture)).Append(';');
            }

            buffer.Append(NodeId.FormatIdentifier(m_idType, m_identifier));
            return buffer.ToString();
        }

        public bool Equals(ExpandedNodeId other)
        {
            if (ReferenceEquals(other, null)) return false;

            return m_namespaceIndex == other.m_namespaceIndex
                && m_namespaceUri == other.m_namespaceUri
                && NodeId.IdentifierEquals(m_idType, m_identifier, other.m_idType, other.m_identifier);
        }

        /// <summary>
        /// Also equal to a NodeId when not absolute and naming the same node.
        /// </summary>
        public override bool Equals(object obj)
        {
            ExpandedNodeId expandedNodeId = obj as ExpandedNodeId;

            if (expandedNodeId != null)
            {
                return Equals(expandedNodeId);
            }

            NodeId nodeId = obj as NodeId;

            if (nodeId != null)
            {
                return nodeId.Equals(this);
            }

            return false;
        }

        public override int GetHashCode()
        {
            int hash = NodeId.IdentifierHashCode(m_idType, m_identifier);
            return (m_namespaceUri != null) ? hash ^ m_namespaceUri.GetHashCode() : (m_namespaceIndex * 397) ^ hash;
        }

        public static bool operator ==(ExpandedNodeId a, ExpandedNodeId b)
        {
            if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
            return a.Equals(b);
        }

        public static bool operator !=(ExpandedNodeId a, ExpandedNodeId b)
        {
            return !(a == b);
        }

        public static implicit operator ExpandedNodeId(NodeId nodeId)
        {
            return (nodeId == null) ? null : new ExpandedNodeId(nodeId);
        }

        /// <summary>
        /// Only for ids given by namespace index; an absolute id needs a namespace table
        /// (ToNodeId) and throws here.
        /// </summary>
        public static explicit operator NodeId(ExpandedNodeId nodeId)
        {
            if (nodeId == null)
            {
                return null;
            }

            if (nodeId.IsAbsolute)
            {
                throw new InvalidCastException("An absolute ExpandedNodeId needs a namespace table to become a NodeId.");
            }

            return new NodeId(nodeId.m_idType, nodeId.m_identifier, nodeId.m_namespaceIndex);
        }
    }
}
