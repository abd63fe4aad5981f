// Stand-in for the OPC UA SDK base (NormeTra.UaBase): monitored item parameters and results, and the notifications of subscriptions (Part 4).
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    /// <summary>
    /// The parameters of a monitored item (Part 4, MonitoringParameters).
    /// </summary>
    public class MonitoringParameters : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(740); } }

        public uint ClientHandle { get; set; }
        public double SamplingInterval { get; set; }
        public ExtensionObject Filter { get; set; }
        public uint QueueSize { get; set; }
        public bool DiscardOldest { get; set; }
    }

    /// <summary>
    /// A monitored item to create (Part 4, MonitoredItemCreateRequest). UserData holds what the caller attaches to it.
    /// </summary>
    public class MonitoredItemCreateRequest : EncodeableObject
    {
        public MonitoredItemCreateRequest()
        {
            ItemToMonitor = new ReadValueId();
            RequestedParameters = new MonitoringParameters();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(743); } }

        public ReadValueId ItemToMonitor { get; set; }
        public MonitoringMode MonitoringMode { get; set; }
        public MonitoringParameters RequestedParameters { get; set; }
        public object UserData { get; set; }
    }

    /// <summary>
    /// The result of creating a monitored item (Part 4, MonitoredItemCreateResult).
    /// </summary>
    public class MonitoredItemCreateResult : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(746); } }

        public StatusCode StatusCode { get; set; }
        public uint MonitoredItemId { get; set; }
        public double RevisedSamplingInterval { get; set; }
        public uint RevisedQueueSize { get; set; }
        public ExtensionObject FilterResult { get; set; }
    }

    /// <summary>
    /// A monitored item to modify (Part 4, MonitoredItemModifyRequest).
    /// </summary>
    public class MonitoredItemModifyRequest : EncodeableObject
    {
        public MonitoredItemModifyRequest()
        {
            RequestedParameters = new MonitoringParameters();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(755); } }

        public uint MonitoredItemId { get; set; }
        public MonitoringParameters RequestedParameters { get; set; }
    }

    /// <summary>
    /// The result of modifying a monitored item (Part 4, MonitoredItemModifyResult).
    /// </summary>
    public class MonitoredItemModifyResult : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(758); } }

        public StatusCode StatusCode { get; set; }
        public double RevisedSamplingInterval { get; set; }
        public uint RevisedQueueSize { get; set; }
        public ExtensionObject FilterResult { get; set; }
    }

    /// <summary>
    /// A value of a data monitored item (Part 4, MonitoredItemNotification).
    /// </summary>
    public class MonitoredItemNotification : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(806); } }

        public uint ClientHandle { get; set; }
        public DataValue Value { get; set; }
    }

    /// <summary>
    /// The data changes of a notification message (Part 4, DataChangeNotification).
    /// </summary>
    public class DataChangeNotification : EncodeableObject
    {
        public DataChangeNotification()
        {
            MonitoredItems = new MonitoredItemNotificationCollection();
            DiagnosticInfos = new DiagnosticInfoCollection();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(809); } }

        public MonitoredItemNotificationCollection MonitoredItems { get; set; }
        public DiagnosticInfoCollection DiagnosticInfos { get; set; }
    }

    /// <summary>
    /// The fields of an event reported to an event monitored item (Part 4, EventFieldList). EventId and NodeAccessInfo
    /// stay with the server: the event's id and who may receive it.
    /// </summary>
    public class EventFieldList : EncodeableObject
    {
        public EventFieldList()
        {
            EventFields = new VariantCollection();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(917); } }

        public uint ClientHandle { get; set; }
        public VariantCollection EventFields { get; set; }
        public byte[] EventId { get; set; }
        public INodeAccessInfo NodeAccessInfo { get; set; }
    }

    /// <summary>
    /// The events of a notification message (Part 4, EventNotificationList).
    /// </summary>
    public class EventNotificationList : EncodeableObject
    {
        public EventNotificationList()
        {
            Events = new List<EventFieldList>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(914); } }

        public List<EventFieldList> Events { get; set; }
    }

    /// <summary>
    /// A change of the status of a subscription (Part 4, StatusChangeNotification).
    /// </summary>
    public class StatusChangeNotification : EncodeableObject
    {
        public override ExpandedNodeId TypeId { get { return DataTypeId(818); } }

        public StatusCode Status { get; set; }
    }

    /// <summary>
    /// A message of a subscription (Part 4, NotificationMessage).
    /// </summary>
    public class NotificationMessage : EncodeableObject
    {
        public NotificationMessage()
        {
            NotificationData = new List<ExtensionObject>();
        }

        public override ExpandedNodeId TypeId { get { return DataTypeId(803); } }

        public uint SequenceNumber { get; set; }
        public DateTime PublishTime { get; set; }
        public List<ExtensionObject> NotificationData { get; set; }
    }
}
