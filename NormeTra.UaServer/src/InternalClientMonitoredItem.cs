using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region InternalClientFastDataMonitoredItem Class

    /// <summary>
    /// Defines the monitored item for subscribing for data changes.
    /// </summary>
    public class InternalClientFastDataMonitoredItem
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the nodeId of variable or object for attribute 'Value'.
        /// </summary>
        public NodeId NodeId { get; set; }

        /// <summary>
        /// Gets or sets the attribute identifier from uint constants.
        /// </summary>
        /// <value>
        /// The attribute identifier.
        /// </value>
        public uint AttributeId { get; set; }

        /// <summary>
        /// Gets or sets the call back for data changes.
        /// </summary>
        public DataChangeEventHandler Callback { get; set; }

        #endregion
    }

    #endregion

    #region InternalClientFullDataMonitoredItem Class

    /// <summary>
    /// Defines the monitored item for subscribing for data changes.
    /// </summary>
    public class InternalClientFullDataMonitoredItem
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the nodeId of variable or object for attribute 'Value'.
        /// </summary>
        public NodeId NodeId { get; set; }

        /// <summary>
        /// Gets or sets the attribute identifier from uint constants.
        /// </summary>
        /// <value>
        /// The attribute identifier.
        /// </value>
        public uint AttributeId { get; set; }

        /// <summary>
        /// Gets or sets the index range as string.
        /// </summary>
        public string IndexRange { get; set; }

        /// <summary>
        /// Gets or sets the sampling interval.
        /// </summary>
        /// <value>
        /// The sampling interval in milliseconds.
        /// </value>
        public double SamplingInterval { get; set; }

        /// <summary>
        /// Gets or sets the size of the queue.
        /// </summary>
        /// <value>
        /// The size of the queue.
        /// </value>
        public uint QueueSize { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [discard oldest].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [discard oldest]; otherwise, <c>false</c>.
        /// </value>
        public bool DiscardOldest { get; set; }

        /// <summary>
        /// Gets or sets the filter of change notification condition.
        /// </summary>
        /// <value>
        /// The filter.
        /// </value>
        public MonitoringFilter Filter { get; set; }

        /// <summary>
        /// Gets or sets the call back for data changes.
        /// </summary>
        public InternalClientDataChangeEventHandler Callback { get; set; }

        /// <summary>
        /// Gets or sets the user data of callback.
        /// </summary>
        public object CallbackData { get; set; }

        #endregion
    }

    #endregion

    #region InternalClientFastEventMonitoredItem Class

    /// <summary>
    /// Defines the monitored item for subscribing for events.
    /// </summary>
    public class InternalClientFastEventMonitoredItem
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the event node.
        /// </summary>
        /// <value>
        /// The event node id.
        /// </value>
        public NodeId NodeId { get; set; }

        /// <summary>
        /// Gets the select clause.
        /// </summary>
        /// <value>
        /// The select clause.
        /// </value>
        public List<SimpleAttributeOperand> SelectClause { get; set; }

        /// <summary>
        /// Gets or sets the size of the queue.
        /// </summary>
        /// <value>
        /// The size of the queue.
        /// </value>
        public uint QueueSize { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [discard oldest].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [discard oldest]; otherwise, <c>false</c>.
        /// </value>
        public bool DiscardOldest { get; set; }

        /// <summary>
        /// Gets or sets the call back for data changes.
        /// </summary>
        public EventNotificationEventHandler Callback { get; set; }

        #endregion
    }

    #endregion

    #region InternalClientFullEventMonitoredItem Class

    /// <summary>
    /// Defines the monitored item for subscribing for events.
    /// </summary>
    public class InternalClientFullEventMonitoredItem
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the event node.
        /// </summary>
        /// <value>
        /// The event node as object reference.
        /// </value>
        public NodeId NodeId { get; set; }

        /// <summary>
        /// Gets or sets the size of the queue.
        /// </summary>
        /// <value>
        /// The size of the queue.
        /// </value>
        public uint QueueSize { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [discard oldest].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [discard oldest]; otherwise, <c>false</c>.
        /// </value>
        public bool DiscardOldest { get; set; }

        /// <summary>
        /// Gets or sets the filter of change notification condition.
        /// </summary>
        /// <value>
        /// The filter.
        /// </value>
        public EventFilter Filter { get; set; }

        /// <summary>
        /// Gets or sets the call back for data changes.
        /// </summary>
        public InternalClientEventEventHandler Callback { get; set; }

        /// <summary>
        /// Gets or sets the user data of callback.
        /// </summary>
        public object CallbackData { get; set; }

        #endregion
    }

    #endregion
}
