// Stand-in for the OPC UA SDK base (NormeTra.UaBase): the attributes of nodes to add (Part 4, NodeAttributes and its subtypes).
using System;

namespace NormeTra.UaBase
{
    /// <summary>
    /// The attributes common to all node classes. SpecifiedAttributes holds the NodeAttributesMask bits of the
    /// attributes that are set.
    /// </summary>
    public class NodeAttributes : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(349); } }

        public uint SpecifiedAttributes { get; set; }
        public LocalizedText DisplayName { get; set; }
        public LocalizedText Description { get; set; }
        public uint WriteMask { get; set; }
        public uint UserWriteMask { get; set; }
    }

    public class ObjectAttributes : NodeAttributes
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(352); } }

        public byte EventNotifier { get; set; }
    }

    public class VariableAttributes : NodeAttributes
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(355); } }

        public Variant Value { get; set; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public UInt32Collection ArrayDimensions { get; set; }
        public byte AccessLevel { get; set; }
        public byte UserAccessLevel { get; set; }
        public double MinimumSamplingInterval { get; set; }
        public bool Historizing { get; set; }
    }

    public class MethodAttributes : NodeAttributes
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(358); } }

        public bool Executable { get; set; }
        public bool UserExecutable { get; set; }
    }

    public class ObjectTypeAttributes : NodeAttributes
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(361); } }

        public bool IsAbstract { get; set; }
    }

    public class VariableTypeAttributes : NodeAttributes
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(364); } }

        public Variant Value { get; set; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public UInt32Collection ArrayDimensions { get; set; }
        public bool IsAbstract { get; set; }
    }

    public class ReferenceTypeAttributes : NodeAttributes
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(367); } }

        public bool IsAbstract { get; set; }
        public bool Symmetric { get; set; }
        public LocalizedText InverseName { get; set; }
    }

    public class DataTypeAttributes : NodeAttributes
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(370); } }

        public bool IsAbstract { get; set; }
    }

    public class ViewAttributes : NodeAttributes
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(373); } }

        public bool ContainsNoLoops { get; set; }
    }
}
