// Stand-in for the SDK base (NormeTra.UaBase): the in-memory ObjectType, VariableType, DataType and ReferenceType nodes with their attributes (OPC UA Part 3).
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    /// <summary>
    /// An ObjectType node.
    /// </summary>
    public class ObjectTypeNode : TypeNode
    {
        public ObjectTypeNode()
        {
            NodeClass = NodeClass.ObjectType;
        }
    }

    /// <summary>
    /// A VariableType node.
    /// </summary>
    public class VariableTypeNode : TypeNode, IValueAttributes
    {
        public VariableTypeNode()
        {
            NodeClass = NodeClass.VariableType;
            Value = Variant.Null;
            DataType = DataTypeIds.BaseDataType;
            ValueRank = ValueRanks.Scalar;
        }

        public Variant Value { get; set; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public UInt32Collection ArrayDimensions { get; set; }

        /// <see cref="Node.Read"/>
        public override StatusCode Read(IList<string> preferredLocales, uint attributeId, out Variant value)
        {
            return VariableNode.ReadValueAttribute(this, attributeId, out value) ? StatusCodes.Good : base.Read(preferredLocales, attributeId, out value);
        }

        /// <see cref="Node.Write"/>
        public override StatusCode Write(uint attributeId, object value)
        {
            return VariableNode.WriteValueAttribute(this, attributeId, value) ?? base.Write(attributeId, value);
        }
    }

    /// <summary>
    /// A DataType node.
    /// </summary>
    public class DataTypeNode : TypeNode
    {
        public DataTypeNode()
        {
            NodeClass = NodeClass.DataType;
        }
    }

    /// <summary>
    /// A ReferenceType node.
    /// </summary>
    public class ReferenceTypeNode : TypeNode
    {
        public ReferenceTypeNode()
        {
            NodeClass = NodeClass.ReferenceType;
        }

        public bool Symmetric { get; set; }
        public LocalizedText InverseName { get; set; }

        /// <see cref="Node.Read"/>
        public override StatusCode Read(IList<string> preferredLocales, uint attributeId, out Variant value)
        {
            switch (attributeId)
            {
                case Attributes.Symmetric: value = new Variant(Symmetric); break;
                case Attributes.InverseName: value = Wrap(InverseName); break;
                default: return base.Read(preferredLocales, attributeId, out value);
            }

            return StatusCodes.Good;
        }

        /// <see cref="Node.Write"/>
        public override StatusCode Write(uint attributeId, object value)
        {
            object raw = Unwrap(value);

            switch (attributeId)
            {
                case Attributes.Symmetric:
                    {
                        if (!(raw is bool)) return StatusCodes.BadTypeMismatch;
                        Symmetric = (bool)raw;
                        break;
                    }

                case Attributes.InverseName:
                    {
                        if (!IsOfType<LocalizedText>(raw)) return StatusCodes.BadTypeMismatch;
                        InverseName = (LocalizedText)raw;
                        break;
                    }

                default:
                    return base.Write(attributeId, value);
            }

            return StatusCodes.Good;
        }
    }
}
