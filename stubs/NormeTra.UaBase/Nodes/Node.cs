// Stand-in for the SDK base (NormeTra.UaBase): the in-memory node with the attributes and references every node class has (OPC UA Part 3).
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A node held in memory: its common attributes and its references. The references to the type
    /// definition, the modelling rule and the super type are kept in properties of the derived
    /// classes, not in the reference list.
    /// </summary>
    public class Node
    {
        #region Private Fields
        private List<ReferenceNode> m_references = new List<ReferenceNode>();
        #endregion

        #region Public Properties
        public NodeId NodeId { get; set; }
        public NodeClass NodeClass { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public LocalizedText Description { get; set; }
        public uint WriteMask { get; set; }
        public uint UserWriteMask { get; set; }

        /// <summary>
        /// The access rights to the node; null grants access to everybody.
        /// </summary>
        public INodeAccessInfo Permissions { get; set; }

        /// <summary>
        /// Data the application attaches to the node.
        /// </summary>
        public object UserData { get; set; }
        #endregion

        #region References
        /// <summary>
        /// Adds a reference; an identical reference is added again only if duplicates are allowed.
        /// </summary>
        public void AddReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId, bool allowDuplicates)
        {
            if (!allowDuplicates)
            {
                foreach (ReferenceNode reference in m_references)
                {
                    if (reference.IsInverse == isInverse && reference.ReferenceTypeId == referenceTypeId && reference.TargetId == targetId)
                    {
                        return;
                    }
                }
            }

            m_references.Add(new ReferenceNode() { ReferenceTypeId = referenceTypeId, IsInverse = isInverse, TargetId = targetId });
        }

        /// <summary>
        /// Removes the matching references. Returns false if there was none.
        /// </summary>
        public bool RemoveReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            return m_references.RemoveAll(reference => reference.IsInverse == isInverse && reference.ReferenceTypeId == referenceTypeId && reference.TargetId == targetId) > 0;
        }

        /// <summary>
        /// Returns the references in one direction of the type (any type if null), optionally with its subtypes.
        /// </summary>
        public List<ReferenceNode> FindReferences(NodeId referenceTypeId, bool isInverse, bool includeSubtypes, ITypeTable typeTable)
        {
            List<ReferenceNode> references = new List<ReferenceNode>();

            foreach (ReferenceNode reference in m_references)
            {
                if (reference.IsInverse != isInverse)
                {
                    continue;
                }

                if (IsMatch(reference.ReferenceTypeId, referenceTypeId, includeSubtypes, typeTable))
                {
                    references.Add(reference);
                }
            }

            return references;
        }

        /// <summary>
        /// Returns the index-th reference in one direction of exactly the type, or null.
        /// </summary>
        public ReferenceNode FindSingleReference(NodeId referenceTypeId, bool isInverse, int index)
        {
            foreach (ReferenceNode reference in FindReferences(referenceTypeId, isInverse, false, null))
            {
                if (index-- == 0)
                {
                    return reference;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a copy of the reference list.
        /// </summary>
        public List<ReferenceNode> FindAllReferences()
        {
            return new List<ReferenceNode>(m_references);
        }

        private static bool IsMatch(NodeId actualTypeId, NodeId wantedTypeId, bool includeSubtypes, ITypeTable typeTable)
        {
            if (wantedTypeId == null || NodeId.IsNull(wantedTypeId) || actualTypeId == wantedTypeId)
            {
                return true;
            }

            return includeSubtypes && typeTable != null && actualTypeId != null && typeTable.IsTypeOf(actualTypeId, wantedTypeId);
        }
        #endregion

        #region Attributes
        /// <summary>
        /// Reads an attribute. Returns BadAttributeIdInvalid if the node class has no such attribute.
        /// </summary>
        public virtual StatusCode Read(IList<string> preferredLocales, uint attributeId, out Variant value)
        {
            value = Variant.Null;

            switch (attributeId)
            {
                case Attributes.NodeId: value = Wrap(NodeId); break;
                case Attributes.NodeClass: value = new Variant((int)NodeClass); break;
                case Attributes.BrowseName: value = Wrap(BrowseName); break;
                case Attributes.DisplayName: value = Wrap(DisplayName); break;
                case Attributes.Description: value = Wrap(Description); break;
                case Attributes.WriteMask: value = new Variant(WriteMask); break;
                case Attributes.UserWriteMask: value = new Variant(UserWriteMask); break;
                default: return StatusCodes.BadAttributeIdInvalid;
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// Writes an attribute. The value must have the attribute's type.
        /// </summary>
        public virtual StatusCode Write(uint attributeId, object value)
        {
            value = Unwrap(value);

            switch (attributeId)
            {
                case Attributes.NodeId:
                    {
                        NodeId nodeId = value as NodeId;
                        if (nodeId == null) return StatusCodes.BadTypeMismatch;
                        NodeId = nodeId;
                        break;
                    }

                case Attributes.NodeClass:
                    {
                        if (value is NodeClass) { NodeClass = (NodeClass)value; break; }
                        if (!(value is int)) return StatusCodes.BadTypeMismatch;
                        NodeClass = (NodeClass)(int)value;
                        break;
                    }

                case Attributes.BrowseName:
                    {
                        QualifiedName browseName = value as QualifiedName;
                        if (browseName == null) return StatusCodes.BadTypeMismatch;
                        BrowseName = browseName;
                        break;
                    }

                case Attributes.DisplayName:
                    {
                        if (!IsOfType<LocalizedText>(value)) return StatusCodes.BadTypeMismatch;
                        DisplayName = (LocalizedText)value;
                        break;
                    }

                case Attributes.Description:
                    {
                        if (!IsOfType<LocalizedText>(value)) return StatusCodes.BadTypeMismatch;
                        Description = (LocalizedText)value;
                        break;
                    }

                case Attributes.WriteMask:
                    {
                        if (!(value is uint)) return StatusCodes.BadTypeMismatch;
                        WriteMask = (uint)value;
                        break;
                    }

                case Attributes.UserWriteMask:
                    {
                        if (!(value is uint)) return StatusCodes.BadTypeMismatch;
                        UserWriteMask = (uint)value;
                        break;
                    }

                default:
                    return StatusCodes.BadAttributeIdInvalid;
            }

            return StatusCodes.Good;
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Wraps an attribute value; null gives a null variant.
        /// </summary>
        protected static Variant Wrap(object value)
        {
            return (value == null) ? Variant.Null : new Variant(value);
        }

        /// <summary>
        /// Takes the value out of a variant.
        /// </summary>
        protected static object Unwrap(object value)
        {
            if (value is Variant)
            {
                return ((Variant)value).Value;
            }

            return value;
        }

        /// <summary>
        /// True if the value is null or of the type.
        /// </summary>
        protected static bool IsOfType<T>(object value) where T : class
        {
            return value == null || value is T;
        }
        #endregion
    }

    /// <summary>
    /// A node that is an instance: an Object, Variable, Method or View.
    /// </summary>
    public class InstanceNode : Node
    {
        /// <summary>
        /// The target of the HasTypeDefinition reference.
        /// </summary>
        public NodeId TypeDefinitionId { get; set; }

        /// <summary>
        /// The target of the HasModellingRule reference.
        /// </summary>
        public NodeId ModellingRuleId { get; set; }

        /// <summary>
        /// The node this instance belongs to; it is deleted with it.
        /// </summary>
        public NodeId ParentNodeId { get; set; }
    }

    /// <summary>
    /// A node that is a type: an ObjectType, VariableType, DataType or ReferenceType.
    /// </summary>
    public class TypeNode : Node
    {
        /// <summary>
        /// The source of the inverse HasSubtype reference.
        /// </summary>
        public NodeId SuperTypeId { get; set; }

        public bool IsAbstract { get; set; }

        /// <see cref="Node.Read"/>
        public override StatusCode Read(IList<string> preferredLocales, uint attributeId, out Variant value)
        {
            if (attributeId == Attributes.IsAbstract)
            {
                value = new Variant(IsAbstract);
                return StatusCodes.Good;
            }

            return base.Read(preferredLocales, attributeId, out value);
        }

        /// <see cref="Node.Write"/>
        public override StatusCode Write(uint attributeId, object value)
        {
            if (attributeId == Attributes.IsAbstract)
            {
                value = Unwrap(value);
                if (!(value is bool)) return StatusCodes.BadTypeMismatch;
                IsAbstract = (bool)value;
                return StatusCodes.Good;
            }

            return base.Write(attributeId, value);
        }
    }
}
