/*
 * Keeps in-memory type tables, all read and written under one lock. They map subtypes to
 * supertypes and encodings to data types, hold reference type names in both directions, and store
 * fully instantiated type descriptions. Only the supertype table exists from construction; the
 * others are created on first registration, and lookups on a table not yet created return null.
 * Type checks walk the supertype table upward one link at a time. The overloads taking
 * ExpandedNodeId treat absolute ids as unknown, except the encoding lookup, which first converts
 * them through the server's namespace table.
 */
using System.Collections.Generic;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    public class TypeManager : ITypeTable
    {
        #region Private Fields

        private ServerManager m_server;
        /// <summary>
        /// Maps each registered type to its supertype. A null supertype is allowed and ends the
        /// chain for IsTypeOf.
        /// </summary>
        private Dictionary<NodeId, NodeId> m_types;
        private Dictionary<NodeId, NodeId> m_encodings;
        private Dictionary<QualifiedName, NodeId> m_referenceTypes;
        /// <summary>
        /// Reverse of m_referenceTypes. The two are filled together, so removal can go from id to
        /// name and then remove the name entry.
        /// </summary>
        private Dictionary<NodeId, QualifiedName> m_referenceTypeNames;
        private Dictionary<NodeId, FullyInstantiatedType> m_fullyInstantiatedTypes;
        private object m_lock = new object();

        #endregion

        #region Constructors

        public TypeManager(ServerManager server)
        {
            m_server = server;
            m_types = new Dictionary<NodeId, NodeId>();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// A type counts as known only when it has been registered, even if its registered
        /// supertype is null.
        /// </summary>
        public bool IsKnown(ExpandedNodeId typeId)
        {
            if (typeId.IsAbsolute)
            {
                return false;
            }

            lock (m_lock)
            {
                NodeId superTypeId = null;

                if (!m_types.TryGetValue((NodeId)typeId, out superTypeId))
                {
                    return false;
                }

                return true;
            }
        }

        public bool IsKnown(NodeId typeId)
        {
            lock (m_lock)
            {
                NodeId superTypeId = null;

                if (!m_types.TryGetValue(typeId, out superTypeId))
                {
                    return false;
                }

                return true;
            }
        }

        public NodeId FindSuperType(ExpandedNodeId typeId)
        {
            if (typeId.IsAbsolute)
            {
                return null;
            }

            lock (m_lock)
            {
                NodeId superTypeId = null;

                if (!m_types.TryGetValue((NodeId)typeId, out superTypeId))
                {
                    return null;
                }

                return superTypeId;
            }
        }

        public NodeId FindSuperType(NodeId typeId)
        {
            lock (m_lock)
            {
                NodeId superTypeId = null;

                if (!m_types.TryGetValue(typeId, out superTypeId))
                {
                    return null;
                }

                return superTypeId;
            }
        }

        /// <summary>
        /// Walks upward from subTypeId along the supertype links until it meets superTypeId.
        /// Example with A→B and B→C registered: it visits A, then B, then C, which matches and
        /// returns true. With superTypeId D, the walk reaches C, finds no entry and returns false.
        /// A null supertype link also ends the loop with false.
        /// </summary>
        public bool IsTypeOf(ExpandedNodeId subTypeId, ExpandedNodeId superTypeId)
        {
            if (subTypeId.IsAbsolute)
            {
                return false;
            }

            lock (m_lock)
            {
                while (subTypeId != null)
                {
                    if (subTypeId == superTypeId)
                    {
                        return true;
                    }

                    NodeId typeId = null;

                    if (!m_types.TryGetValue((NodeId)subTypeId, out typeId))
                    {
                        return false;
                    }

                    subTypeId = typeId;
                }
            }

            return false;
        }

        public bool IsTypeOf(NodeId subTypeId, NodeId superTypeId)
        {
            lock (m_lock)
            {
                while (subTypeId != null)
                {
                    if (subTypeId == superTypeId)
                    {
                        return true;
                    }

                    NodeId typeId = null;

                    if (!m_types.TryGetValue(subTypeId, out typeId))
                    {
                        return false;
                    }

                    subTypeId = typeId;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null both when the id is unregistered and when no reference type was ever
        /// registered, because browseName stays null in either case.
        /// </summary>
        public QualifiedName FindReferenceTypeName(NodeId referenceTypeId)
        {
            lock (m_lock)
            {
                QualifiedName browseName = null;

                if (m_referenceTypeNames != null && !m_referenceTypeNames.TryGetValue(referenceTypeId, out browseName))
                {
                    return null;
                }

                return browseName;
            }
        }

        public NodeId FindReferenceType(QualifiedName browseName)
        {
            lock (m_lock)
            {
                NodeId referenceTypeId = null;

                if (m_referenceTypes != null && !m_referenceTypes.TryGetValue(browseName, out referenceTypeId))
                {
                    return null;
                }

                return referenceTypeId;
            }
        }

        /// <summary>
        /// Absolute ids are converted through the server's namespace table before the lookup,
        /// unlike the other ExpandedNodeId overloads.
        /// </summary>
        public NodeId FindDataTypeId(ExpandedNodeId encodingId)
        {
            if (encodingId.IsAbsolute)
            {
                encodingId = (ExpandedNodeId)encodingId.ToNodeId(m_server.NamespaceUris);
            }

            lock (m_lock)
            {
                NodeId dataTypeId = null;

                if (m_encodings != null && !m_encodings.TryGetValue((NodeId)encodingId, out dataTypeId))
                {
                    return null;
                }

                return dataTypeId;
            }
        }

        public NodeId FindDataTypeId(NodeId encodingId)
        {
            lock (m_lock)
            {
                NodeId dataTypeId = null;

                if (m_encodings != null && !m_encodings.TryGetValue(encodingId, out dataTypeId))
                {
                    return null;
                }

                return dataTypeId;
            }
        }

        /// <summary>
        /// Overwrites any earlier supertype for the same id. superTypeId is not checked and may be
        /// null for a root type.
        /// </summary>
        public void RegisterType(NodeId subtypeId, NodeId superTypeId)
        {
            if (NodeId.IsNull(subtypeId))
            {
                throw new System.ArgumentNullException("subtypeId");
            }

            lock (m_lock)
            {
                m_types[subtypeId] = superTypeId;
            }
        }

        public void UnregisterType(NodeId typeId)
        {
            if (NodeId.IsNull(typeId))
            {
                throw new System.ArgumentNullException("typeId");
            }

            lock (m_lock)
            {
                m_types.Remove(typeId);
            }
        }

        /// <summary>
        /// Creates both name tables together on first use and writes both directions, keeping the
        /// pairing that UnregisterReferenceType relies on.
        /// </summary>
        public void RegisterReferenceType(NodeId referenceTypeId, QualifiedName referenceTypeName)
        {
            if (NodeId.IsNull(referenceTypeId))
            {
                throw new System.ArgumentNullException("referenceTypeId");
            }

            if (QualifiedName.IsNull(referenceTypeName))
            {
                throw new System.ArgumentNullException("referenceTypeName");
            }

            lock (m_lock)
            {
                if (m_referenceTypes == null)
                {
                    m_referenceTypes = new Dictionary<QualifiedName, NodeId>();
                }

                m_referenceTypes[referenceTypeName] = referenceTypeId;

                if (m_referenceTypeNames == null)
                {
                    m_referenceTypeNames = new Dictionary<NodeId, QualifiedName>();
                }

                m_referenceTypeNames[referenceTypeId] = referenceTypeName;
            }
        }

        /// <summary>
        /// Looks up the name first, then removes both entries. An unknown id, or tables not yet
        /// created, leave everything unchanged.
        /// </summary>
        public void UnregisterReferenceType(NodeId referenceTypeId)
        {
            if (NodeId.IsNull(referenceTypeId))
            {
                throw new System.ArgumentNullException("referenceTypeId");
            }

            lock (m_lock)
            {
                QualifiedName browseName = null;

                if (m_referenceTypeNames != null && m_referenceTypeNames.TryGetValue(referenceTypeId, out browseName))
                {
                    m_referenceTypes.Remove(browseName);
                    m_referenceTypeNames.Remove(referenceTypeId);
                }
            }
        }

        /// <summary>
        /// Both ids must be non-null; registering the same encoding again replaces its data type.
        /// </summary>
        public void RegisterEncoding(NodeId encodingId, NodeId dataTypeId)
        {
            if (NodeId.IsNull(encodingId))
            {
                throw new System.ArgumentNullException("encodingId");
            }

            if (NodeId.IsNull(dataTypeId))
            {
                throw new System.ArgumentNullException("dataTypeId");
            }

            lock (m_lock)
            {
                if (m_encodings == null)
                {
                    m_encodings = new Dictionary<NodeId, NodeId>();
                }

                m_encodings[encodingId] = dataTypeId;
            }
        }

        public void UnregisterEncoding(NodeId encodingId)
        {
            if (NodeId.IsNull(encodingId))
            {
                throw new System.ArgumentNullException("encodingId");
            }

            lock (m_lock)
            {
                if (m_encodings != null)
                {
                    m_encodings.Remove(encodingId);
                }
            }
        }

        /// <summary>
        /// Replaces any description already stored for the same type id.
        /// </summary>
        public void RegisterFullyInstantiatedType(NodeId typeId, FullyInstantiatedType type)
        {
            if (NodeId.IsNull(typeId))
            {
                throw new System.ArgumentNullException("typeId");
            }

            if (type == null)
            {
                throw new System.ArgumentNullException("type");
            }

            lock (m_lock)
            {
                if (m_fullyInstantiatedTypes == null)
                {
                    m_fullyInstantiatedTypes = new Dictionary<NodeId, FullyInstantiatedType>();
                }

                m_fullyInstantiatedTypes[typeId] = type;
            }
        }
        
        public void UnregisterFullyInstantiatedType(NodeId typeId)
        {
            if (NodeId.IsNull(typeId))
            {
                throw new System.ArgumentNullException("typeId");
            }

            lock (m_lock)
            {
                if (m_fullyInstantiatedTypes != null)
                {
                    m_fullyInstantiatedTypes.Remove(typeId);
                }
            }
       }

        /// <summary>
        /// Unlike the other lookups, a null id throws here instead of returning null.
        /// </summary>
        public FullyInstantiatedType FindFullyInstantiatedType(NodeId typeId)
        {
            if (NodeId.IsNull(typeId))
            {
                throw new System.ArgumentNullException("typeId");
            }

            lock (m_lock)
            {
                if (m_fullyInstantiatedTypes != null)
                {
                    FullyInstantiatedType type = null;

                    if (m_fullyInstantiatedTypes.TryGetValue(typeId, out type))
                    {
                        return type;
                    }
                }

                return null;
            }
         }
        #endregion
    }
}
