// Stand-in for the OPC UA SDK base (NormeTra.UaBase): the request and response messages of the OPC UA services (Part 4) that the server dispatches.
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A service request: it carries a request header.
    /// </summary>
    public interface IServiceRequest : IEncodeable
    {
        RequestHeader RequestHeader { get; set; }
    }

    /// <summary>
    /// A service response: it carries a response header.
    /// </summary>
    public interface IServiceResponse : IEncodeable
    {
        ResponseHeader ResponseHeader { get; set; }
    }

    /// <summary>
    /// The header of every request (Part 4, RequestHeader).
    /// </summary>
    public class RequestHeader : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(389); } }

        public NodeId AuthenticationToken { get; set; }
        public DateTime Timestamp { get; set; }
        public uint RequestHandle { get; set; }
        public uint ReturnDiagnostics { get; set; }
        public string AuditEntryId { get; set; }
        /// <summary>
        /// This stub's RequestHeader stops at TimeoutHint and has no AdditionalHeader, unlike the
        /// RequestHeader of Part 4, which ends with an additionalHeader extension object after
        /// timeoutHint.
        /// </summary>
        public uint TimeoutHint { get; set; }
    }

    /// <summary>
    /// The header of every response (Part 4, ResponseHeader).
    /// </summary>
    public class ResponseHeader : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(392); } }

        public DateTime Timestamp { get; set; }
        public uint RequestHandle { get; set; }
        public StatusCode ServiceResult { get; set; }
        public DiagnosticInfo ServiceDiagnostics { get; set; }
        /// <summary>
        /// This stub's ResponseHeader stops at StringTable and has no AdditionalHeader, unlike the
        /// ResponseHeader of Part 4, which ends with an additionalHeader extension object after
        /// stringTable.
        /// </summary>
        public StringCollection StringTable { get; set; }
    }

    /// <summary>
    /// The response to a request that failed as a whole (Part 4, ServiceFault).
    /// </summary>
    public class ServiceFault : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(395); } }

        public ResponseHeader ResponseHeader { get; set; }
    }

    public class BrowseRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(525); } }

        public RequestHeader RequestHeader { get; set; }
        public ViewDescription View { get; set; }
        public uint RequestedMaxReferencesPerNode { get; set; }
        public List<BrowseDescription> NodesToBrowse { get; set; }
    }

    public class BrowseResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(528); } }

        public ResponseHeader ResponseHeader { get; set; }
        public BrowseResultCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    public class BrowseNextRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(531); } }

        public RequestHeader RequestHeader { get; set; }
        public bool ReleaseContinuationPoints { get; set; }
        public List<byte[]> ContinuationPoints { get; set; }
    }

    public class BrowseNextResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(534); } }

        public ResponseHeader ResponseHeader { get; set; }
        public BrowseResultCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    public class TranslateBrowsePathsToNodeIdsRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(552); } }

        public RequestHeader RequestHeader { get; set; }
        public List<BrowsePath> BrowsePaths { get; set; }
    }

    public class TranslateBrowsePathsToNodeIdsResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(555); } }

        public ResponseHeader ResponseHeader { get; set; }
        public BrowsePathResultCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    public class QueryFirstRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(613); } }

        public RequestHeader RequestHeader { get; set; }
        public ViewDescription View { get; set; }
        public List<NodeTypeDescription> NodeTypes { get; set; }
        public ContentFilter Filter { get; set; }
        public uint MaxDataSetsToReturn { get; set; }
        public uint MaxReferencesToReturn { get; set; }
    }

    public class QueryFirstResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(616); } }

        public ResponseHeader ResponseHeader { get; set; }
        public QueryDataSetCollection QueryDataSets { get; set; }
        public byte[] ContinuationPoint { get; set; }
        public ParsingResultCollection ParsingResults { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
        public ContentFilterResult FilterResult { get; set; }
    }

    public class QueryNextRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(619); } }

        public RequestHeader RequestHeader { get; set; }
        public bool ReleaseContinuationPoint { get; set; }
        public byte[] ContinuationPoint { get; set; }
    }

    public class QueryNextResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(622); } }

        public ResponseHeader ResponseHeader { get; set; }
        public QueryDataSetCollection QueryDataSets { get; set; }
        public byte[] RevisedContinuationPoint { get; set; }
    }

    public class ReadRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(629); } }

        public RequestHeader RequestHeader { get; set; }
        public double MaxAge { get; set; }
        public TimestampsToReturn TimestampsToReturn { get; set; }
        public List<ReadValueId> NodesToRead { get; set; }
    }

    public class ReadResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(632); } }

        public ResponseHeader ResponseHeader { get; set; }
        public DataValueCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    public class HistoryReadRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(662); } }

        public RequestHeader RequestHeader { get; set; }
        public ExtensionObject HistoryReadDetails { get; set; }
        public TimestampsToReturn TimestampsToReturn { get; set; }
        public bool ReleaseContinuationPoints { get; set; }
        public List<HistoryReadValueId> NodesToRead { get; set; }
    }

    public class HistoryReadResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(665); } }

        public ResponseHeader ResponseHeader { get; set; }
        public HistoryReadResultCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    public class WriteRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(671); } }

        public RequestHeader RequestHeader { get; set; }
        public List<WriteValue> NodesToWrite { get; set; }
    }

    public class WriteResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(674); } }

        public ResponseHeader ResponseHeader { get; set; }
        public StatusCodeCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    public class HistoryUpdateRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(698); } }

        public RequestHeader RequestHeader { get; set; }
        public List<ExtensionObject> HistoryUpdateDetails { get; set; }
    }

    public class HistoryUpdateResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(701); } }

        public ResponseHeader ResponseHeader { get; set; }
        public HistoryUpdateResultCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    public class CallRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(710); } }

        public RequestHeader RequestHeader { get; set; }
        public List<CallMethodRequest> MethodsToCall { get; set; }
    }

    public class CallResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(713); } }

        public ResponseHeader ResponseHeader { get; set; }
        public CallMethodResultCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    public class CreateMonitoredItemsRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(749); } }

        public RequestHeader RequestHeader { get; set; }
        public uint SubscriptionId { get; set; }
        public TimestampsToReturn TimestampsToReturn { get; set; }
        public List<MonitoredItemCreateRequest> ItemsToCreate { get; set; }
    }

    public class CreateMonitoredItemsResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(752); } }

        public ResponseHeader ResponseHeader { get; set; }
        public MonitoredItemCreateResultCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    public class ModifyMonitoredItemsRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(761); } }

        public RequestHeader RequestHeader { get; set; }
        public uint SubscriptionId { get; set; }
        public TimestampsToReturn TimestampsToReturn { get; set; }
        public List<MonitoredItemModifyRequest> ItemsToModify { get; set; }
    }

    public class ModifyMonitoredItemsResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(764); } }

        public ResponseHeader ResponseHeader { get; set; }
        public MonitoredItemModifyResultCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    public class SetMonitoringModeRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(767); } }

        public RequestHeader RequestHeader { get; set; }
        public uint SubscriptionId { get; set; }
        public MonitoringMode MonitoringMode { get; set; }
        public UInt32Collection MonitoredItemIds { get; set; }
    }

    public class SetMonitoringModeResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(770); } }

        public ResponseHeader ResponseHeader { get; set; }
        public StatusCodeCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    public class DeleteMonitoredItemsRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(779); } }

        public RequestHeader RequestHeader { get; set; }
        public uint SubscriptionId { get; set; }
        public UInt32Collection MonitoredItemIds { get; set; }
    }

    public class DeleteMonitoredItemsResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(782); } }

        public ResponseHeader ResponseHeader { get; set; }
        public StatusCodeCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    public class PublishRequest : EncodeableObject, IServiceRequest
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(824); } }

        public RequestHeader RequestHeader { get; set; }
        public List<SubscriptionAcknowledgement> SubscriptionAcknowledgements { get; set; }
    }

    public class PublishResponse : EncodeableObject, IServiceResponse
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(827); } }

        public ResponseHeader ResponseHeader { get; set; }
        public uint SubscriptionId { get; set; }
        public UInt32Collection AvailableSequenceNumbers { get; set; }
        public bool MoreNotifications { get; set; }
        public NotificationMessage NotificationMessage { get; set; }
        public StatusCodeCollection Results { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    /// <summary>
    /// Acknowledges a notification message of a subscription (Part 4, SubscriptionAcknowledgement).
    /// </summary>
    public class SubscriptionAcknowledgement : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(821); } }

        public uint SubscriptionId { get; set; }
        public uint SequenceNumber { get; set; }
    }
}
