// Stand-in for the SDK base (NormeTra.UaBase): the in-memory Object, Variable, Method and View nodes with their attributes (OPC UA Part 3).
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    /// <summary>
    /// An Object node.
    /// </summary>
    public class ObjectNode : InstanceNode
    {
        public ObjectNode()
        {
            NodeClass = NodeClass.Object;
        }

        public byte EventNotifier { get; set; }

        /// <see cref="Node.Read"/>
        public override StatusCode Read(IList<string> preferredLocales, uint attributeId, out Variant value)
        {
            if (attributeId == Attributes.EventNotifier)
            {
                value = new Variant(EventNotifier);
                return StatusCodes.Good;
            }

            return base.Read(preferredLocales, attributeId, out value);
        }

        /// <see cref="Node.Write"/>
        public override StatusCode Write(uint attributeId, object value)
        {
            if (attributeId == Attributes.EventNotifier)
            {
                value = Unwrap(value);
                if (!(value is byte)) return StatusCodes.BadTypeMismatch;
                EventNotifier = (byte)value;
                return StatusCodes.Good;
            }

            return base.Write(attributeId, value);
        }
    }

    /// <summary>
    /// The value attributes a Variable shares with a VariableType.
    /// </summary>
    internal interface IValueAttributes
    {
        Variant Value { get; set; }
        NodeId DataType { get; set; }
        int ValueRank { get; set; }
        UInt32Collection ArrayDimensions { get; set; }
    }

    /// <summary>
    /// A Variable node. Besides its attributes it holds the status and source time of its value.
    /// </summary>
    public class VariableNode : InstanceNode, IValueAttributes
    {
        public VariableNode()
        {
            NodeClass = NodeClass.Variable;
            Value = Variant.Null;
            DataType = DataTypeIds.BaseDataType;
            ValueRank = ValueRanks.Scalar;
            AccessLevel = AccessLevels.CurrentRead;
            UserAccessLevel = AccessLevels.CurrentRead;
            StatusCode = StatusCodes.Good;
            Timestamp = DateTime.MinValue;
        }

        public Variant Value { get; set; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public UInt32Collection ArrayDimensions { get; set; }
        public byte AccessLevel { get; set; }
        public byte UserAccessLevel { get; set; }
        public double MinimumSamplingInterval { get; set; }
        public bool Historizing { get; set; }

        /// <summary>
        /// The status of the value.
        /// </summary>
        public StatusCode StatusCode { get; set; }

        /// <summary>
        /// The source time of the value; DateTime.MinValue if it was never written.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <see cref="Node.Read"/>
        public override StatusCode Read(IList<string> preferredLocales, uint attributeId, out Variant value)
        {
            if (ReadValueAttribute(this, attributeId, out value))
            {
                return StatusCodes.Good;
            }

            switch (attributeId)
            {
                case Attributes.AccessLevel: value = new Variant(AccessLevel); break;
                case Attributes.UserAccessLevel: value = new Variant(UserAccessLevel); break;
                case Attributes.MinimumSamplingInterval: value = new Variant(MinimumSamplingInterval); break;
                case Attributes.Historizing: value = new Variant(Historizing); break;
                default: return base.Read(preferredLocales, attributeId, out value);
            }

            return StatusCodes.Good;
        }

        /// <see cref="Node.Write"/>
        public override StatusCode Write(uint attributeId, object value)
        {
            StatusCode? result = WriteValueAttribute(this, attributeId, value);

            if (result.HasValue)
            {
                return result.Value;
            }

            object raw = Unwrap(value);

            switch (attributeId)
            {
                case Attributes.AccessLevel:
                    {
                        if (!(raw is byte)) return StatusCodes.BadTypeMismatch;
                        AccessLevel = (byte)raw;
                        break;
                    }

                case Attributes.UserAccessLevel:
                    {
                        if (!(raw is byte)) return StatusCodes.BadTypeMismatch;
                        UserAccessLevel = (byte)raw;
                        break;
                    }

                case Attributes.MinimumSamplingInterval:
                    {
                        if (!(raw is double)) return StatusCodes.BadTypeMismatch;
                        MinimumSamplingInterval = (double)raw;
                        break;
                    }

                case Attributes.Historizing:
                    {
                        if (!(raw is bool)) return StatusCodes.BadTypeMismatch;
                        Historizing = (bool)raw;
                        break;
                    }

                default:
                    return base.Write(attributeId, value);
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// Reads one of the value attributes a Variable shares with a VariableType; false for any other attribute.
        /// </summary>
        internal static bool ReadValueAttribute(IValueAttributes node, uint attributeId, out Variant value)
        {
            switch (attributeId)
            {
                case Attributes.Value: value = node.Value; return true;
                case Attributes.DataType: value = Wrap(node.DataType); return true;
                case Attributes.ValueRank: value = new Variant(node.ValueRank); return true;
                case Attributes.ArrayDimensions: value = (node.ArrayDimensions != null) ? new Variant(node.ArrayDimensions.ToArray()) : Variant.Null; return true;
                default: value = Variant.Null; return false;
            }
        }

        /// <summary>
        /// Writes one of the value attributes a Variable shares with a VariableType; null for any other attribute.
        /// </summary>
        internal static StatusCode? WriteValueAttribute(IValueAttributes node, uint attributeId, object value)
        {
            object raw = Unwrap(value);

            switch (attributeId)
            {
                case Attributes.Value:
                    {
                        node.Value = (value is Variant) ? (Variant)value : new Variant(raw);
                        break;
                    }

                case Attributes.DataType:
                    {
                        if (!(raw is NodeId)) return StatusCodes.BadTypeMismatch;
                        node.DataType = (NodeId)raw;
                        break;
                    }

                case Attributes.ValueRank:
                    {
                        if (!(raw is int)) return StatusCodes.BadTypeMismatch;
                        node.ValueRank = (int)raw;
                        break;
                    }

                case Attributes.ArrayDimensions:
                    {
                        UInt32Collection dimensions;
                        if (!TryGetDimensions(raw, out dimensions)) return StatusCodes.BadTypeMismatch;
                        node.ArrayDimensions = dimensions;
                        break;
                    }

                default:
                    return null;
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// Accepts array dimensions as null, an array or a list of UInt32.
        /// </summary>
        internal static bool TryGetDimensions(object value, out UInt32Collection dimensions)
        {
            dimensions = null;

            if (value == null)
            {
                return true;
            }

            IEnumerable<uint> list = value as IEnumerable<uint>;

            if (list == null)
            {
                return false;
            }

            dimensions = new UInt32Collection();
            dimensions.AddRange(list);
            return true;
        }
    }

    /// <summary>
    /// A Method node.
    /// </summary>
    public class MethodNode : InstanceNode
    {
        public MethodNode()
        {
            NodeClass = NodeClass.Method;
            Executable = true;
            UserExecutable = true;
        }

        public bool Executable { get; set; }
        public bool UserExecutable { get; set; }

        /// <summary>
        /// The method of the type that this method is an instance of, held as the method's type definition.
        /// </summary>
        public NodeId MethodDeclarationId { get { return TypeDefinitionId; } set { TypeDefinitionId = value; } }

        /// <see cref="Node.Read"/>
        public override StatusCode Read(IList<string> preferredLocales, uint attributeId, out Variant value)
        {
            switch (attributeId)
            {
                case Attributes.Executable: value = new Variant(Executable); break;
                case Attributes.UserExecutable: value = new Variant(UserExecutable); break;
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
                case Attributes.Executable:
                    {
                        if (!(raw is bool)) return StatusCodes.BadTypeMismatch;
                        Executable = (bool)raw;
                        break;
                    }

                case Attributes.UserExecutable:
                    {
                        if (!(raw is bool)) return StatusCodes.BadTypeMismatch;
                        UserExecutable = (bool)raw;
                        break;
                    }

                default:
                    return base.Write(attributeId, value);
            }

            return StatusCodes.Good;
        }
    }

    /// <summary>
    /// A View node.
    /// </summary>
    public class ViewNode : InstanceNode
    {
        public ViewNode()
        {
            NodeClass = NodeClass.View;
        }

        public bool ContainsNoLoops { get; set; }
        public byte EventNotifier { get; set; }

        /// <see cref="Node.Read"/>
        public override StatusCode Read(IList<string> preferredLocales, uint attributeId, out Variant value)
        {
            switch (attributeId)
            {
                case Attributes.ContainsNoLoops: value = new Variant(ContainsNoLoops); break;
                case Attributes.EventNotifier: value = new Variant(EventNotifier); break;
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
                case Attributes.ContainsNoLoops:
                    {
                        if (!(raw is bool)) return StatusCodes.BadTypeMismatch;
                        ContainsNoLoops = (bool)raw;
                        break;
                    }

                case Attributes.EventNotifier:
                    {
                        if (!(raw is byte)) return StatusCodes.BadTypeMismatch;
                        EventNotifier = (byte)raw;
                        break;
                    }

                default:
                    return base.Write(attributeId, value);
            }

            return StatusCodes.Good;
        }
    }
}
