// Stand-in for the OPC UA SDK base (NormeTra.UaBase): the operation structures of the View, Query, Attribute, Method, NodeManagement and Subscription services (Part 4).
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    /// <summary>
    /// The view to browse (Part 4, ViewDescription).
    /// </summary>
    public class ViewDescription : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(511); } }

        public NodeId ViewId { get; set; }
        public DateTime Timestamp { get; set; }
        public uint ViewVersion { get; set; }
    }

    /// <summary>
    /// A node to browse and the references to follow (Part 4, BrowseDescription).
    /// </summary>
    public class BrowseDescription : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(514); } }

        public NodeId NodeId { get; set; }
        public BrowseDirection BrowseDirection { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public bool IncludeSubtypes { get; set; }
        public uint NodeClassMask { get; set; }
        public uint ResultMask { get; set; }

        /// <summary>
        /// Clears the fields of a reference that the result mask does not ask for (Part 4, BrowseDescription resultMask).
        /// </summary>
        public void ApplyResultMask(ReferenceDescription reference)
        {
            if ((ResultMask & (uint)BrowseResultMask.ReferenceTypeId) == 0)
            {
                reference.ReferenceTypeId = null;
            }

            if ((ResultMask & (uint)BrowseResultMask.IsForward) == 0)
            {
                reference.IsForward = false;
            }

            if ((ResultMask & (uint)BrowseResultMask.NodeClass) == 0)
            {
                reference.NodeClass = NodeClass.Unspecified;
            }

            if ((ResultMask & (uint)BrowseResultMask.BrowseName) == 0)
            {
                reference.BrowseName = null;
            }

            if ((ResultMask & (uint)BrowseResultMask.DisplayName) == 0)
            {
                reference.DisplayName = null;
            }

            if ((ResultMask & (uint)BrowseResultMask.TypeDefinition) == 0)
            {
                reference.TypeDefinition = null;
            }
        }
    }

    /// <summary>
    /// A reference found by a browse (Part 4, ReferenceDescription).
    /// </summary>
    public class ReferenceDescription : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(518); } }

        public NodeId ReferenceTypeId { get; set; }
        public bool IsForward { get; set; }
        public ExpandedNodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public NodeClass NodeClass { get; set; }
        public ExpandedNodeId TypeDefinition { get; set; }
    }

    /// <summary>
    /// The result of browsing one node (Part 4, BrowseResult).
    /// </summary>
    public class BrowseResult : EncodeableObject
    {
        public BrowseResult()
        {
            References = new List<ReferenceDescription>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(522); } }

        public StatusCode StatusCode { get; set; }
        public byte[] ContinuationPoint { get; set; }
        public List<ReferenceDescription> References { get; set; }
    }

    /// <summary>
    /// One step of a relative path (Part 4, RelativePathElement).
    /// </summary>
    public class RelativePathElement : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(537); } }

        public NodeId ReferenceTypeId { get; set; }
        public bool IsInverse { get; set; }
        public bool IncludeSubtypes { get; set; }
        public QualifiedName TargetName { get; set; }
    }

    /// <summary>
    /// A path of references and browse names (Part 4, RelativePath).
    /// </summary>
    public class RelativePath : EncodeableObject
    {
        public RelativePath()
        {
            Elements = new List<RelativePathElement>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(540); } }

        public List<RelativePathElement> Elements { get; set; }
    }

    /// <summary>
    /// A starting node and a relative path from it (Part 4, BrowsePath).
    /// </summary>
    public class BrowsePath : EncodeableObject
    {
        public BrowsePath()
        {
            RelativePath = new RelativePath();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(543); } }

        public NodeId StartingNode { get; set; }
        public RelativePath RelativePath { get; set; }
    }

    /// <summary>
    /// A node a browse path leads to (Part 4, BrowsePathTarget).
    /// </summary>
    public class BrowsePathTarget : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(546); } }

        public ExpandedNodeId TargetId { get; set; }
        public uint RemainingPathIndex { get; set; }
    }

    /// <summary>
    /// The result of translating one browse path (Part 4, BrowsePathResult).
    /// </summary>
    public class BrowsePathResult : EncodeableObject
    {
        public BrowsePathResult()
        {
            Targets = new List<BrowsePathTarget>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(549); } }

        public StatusCode StatusCode { get; set; }
        public List<BrowsePathTarget> Targets { get; set; }
    }

    /// <summary>
    /// A data set returned by a query (Part 4, QueryDataSet).
    /// </summary>
    public class QueryDataSet : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(577); } }
    }

    /// <summary>
    /// The result of parsing one node type of a query (Part 4, ParsingResult).
    /// </summary>
    public class ParsingResult : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(610); } }

        public StatusCode StatusCode { get; set; }
    }

    /// <summary>
    /// An attribute to read (Part 4, ReadValueId).
    /// </summary>
    public class ReadValueId : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(626); } }

        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public string IndexRange { get; set; }
        public QualifiedName DataEncoding { get; set; }
    }

    /// <summary>
    /// An attribute to write and its value (Part 4, WriteValue).
    /// </summary>
    public class WriteValue : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(668); } }

        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public string IndexRange { get; set; }
        public DataValue Value { get; set; }
    }

    /// <summary>
    /// A method to call (Part 4, CallMethodRequest).
    /// </summary>
    public class CallMethodRequest : EncodeableObject
    {
        public CallMethodRequest()
        {
            InputArguments = new VariantCollection();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(704); } }

        public NodeId ObjectId { get; set; }
        public NodeId MethodId { get; set; }
        public VariantCollection InputArguments { get; set; }
    }

    /// <summary>
    /// The result of a method call (Part 4, CallMethodResult).
    /// </summary>
    public class CallMethodResult : EncodeableObject
    {
        public CallMethodResult()
        {
            InputArgumentResults = new StatusCodeCollection();
            InputArgumentDiagnosticInfos = new DiagnosticInfoCollection();
            OutputArguments = new VariantCollection();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(707); } }

        public StatusCode StatusCode { get; set; }
        public StatusCodeCollection InputArgumentResults { get; set; }
        public DiagnosticInfoCollection InputArgumentDiagnosticInfos { get; set; }
        public VariantCollection OutputArguments { get; set; }
    }

    /// <summary>
    /// A node to add (Part 4, AddNodesItem).
    /// </summary>
    public class AddNodesItem : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(376); } }

        public ExpandedNodeId ParentNodeId { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public ExpandedNodeId RequestedNewNodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public ExtensionObject NodeAttributes { get; set; }
        public ExpandedNodeId TypeDefinition { get; set; }
    }

    /// <summary>
    /// The result of adding a node (Part 4, AddNodesResult).
    /// </summary>
    public class AddNodesResult : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(483); } }

        public StatusCode StatusCode { get; set; }
        public NodeId AddedNodeId { get; set; }
    }

    /// <summary>
    /// A reference to add (Part 4, AddReferencesItem).
    /// </summary>
    public class AddReferencesItem : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(379); } }

        public NodeId SourceNodeId { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public bool IsForward { get; set; }
        public ExpandedNodeId TargetNodeId { get; set; }
    }

    /// <summary>
    /// A node to delete (Part 4, DeleteNodesItem).
    /// </summary>
    public class DeleteNodesItem : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(382); } }

        public NodeId NodeId { get; set; }
        public bool DeleteTargetReferences { get; set; }
    }

    /// <summary>
    /// A reference to delete (Part 4, DeleteReferencesItem).
    /// </summary>
    public class DeleteReferencesItem : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(385); } }

        public NodeId SourceNodeId { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public bool IsForward { get; set; }
        public ExpandedNodeId TargetNodeId { get; set; }
        public bool DeleteBidirectional { get; set; }
    }

    /// <summary>
    /// The result of transferring a subscription (Part 4, TransferResult).
    /// </summary>
    public class TransferResult : EncodeableObject
    {
        public TransferResult()
        {
            AvailableSequenceNumbers = new UInt32Collection();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(836); } }

        public StatusCode StatusCode { get; set; }
        public UInt32Collection AvailableSequenceNumbers { get; set; }
    }
}
