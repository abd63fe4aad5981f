using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region BaseNodeManager Class
    /// <summary>
    /// Provides a base class for object managers in a server.
    /// </summary>
    public partial class BaseNodeManager : INodeAccessInfoFactory, IAdvancedNodeManager, IHistoryReadDataManager, IHistoryUpdateDataManager, INodeManagerEx, INodeManager, IIOManager, IEventManagerEx, IEventManager, INotifierManagerCallback, IConditionMethods, IAcknowledgeableConditionMethods, IShelvedStateMachineMethods, IMethodManager, INodeManagementManager, IHistoryReadEventManager, IHistoryUpdateEventManager, IDisposable, IObjectMappingManager, IUserAccessManager
    {
        #region Protected Classes
        private partial class BrowseAsyncData
        {
            #region Public Properties
            public ContinuationPoint ContinuationPoint { get; set; }

            public Delegate Callback { get; set; }

            public object UserData { get; set; }
            #endregion
        }

        private class TranslateAsyncData
        {
            #region Public Properties
            public RequestContext Context { get; set; }

            public BrowseOperationHandle NodeToBrowse { get; set; }

            public RelativePath RelativePath { get; set; }

            public uint Index { get; set; }

            public Delegate Callback { get; set; }

            public object UserData { get; set; }
            #endregion
        }

        /// <summary>
        /// The external continuation point is kept alongside the list of node managers this
        /// continuation point refers to, so a resumed browse can be handed back to the manager that
        /// produced it.
        /// </summary>
        private class InternalContinuationPoint : ContinuationPoint
        {
            #region Public Properties
            /// <summary>
            /// Node managers the continuation point refers to; this holds a reference to each
            /// listed manager for as long as the continuation point is alive.
            /// </summary>
            public List<INodeManager> ReferencedNodeManagers { get; set; }

            public ContinuationPoint ExternalContinuationPoint { get; set; }
            #endregion
        }

        private class DataMonitoredItem
        {
            #region Constructors
            /// <summary>
            /// Index range, encoding and callback are captured once at creation and cannot change
            /// afterwards; only the sampling interval and monitoring mode are settable, so a modify
            /// request can update just those two.
            /// </summary>
            public DataMonitoredItem(MonitoredItemHandle itemHandle, MonitoredItemCreateRequest settings, DataChangeEventHandler callback)
            {
                ItemHandle = itemHandle;
                // The settings, its ItemToMonitor and its RequestedParameters are dereferenced
                // without a null check, so a request lacking any of them throws here.
                IndexRange = settings.ItemToMonitor.IndexRange;
                DataEncoding = settings.ItemToMonitor.DataEncoding;
                Callback = callback;
                SamplingInterval = settings.RequestedParameters.SamplingInterval;
                MonitoringMode = settings.MonitoringMode;
            }
            #endregion

            #region Public Properties
            public MonitoredItemHandle ItemHandle { get; private set; }

            public string IndexRange { get; private set; }

            public QualifiedName DataEncoding { get; private set; }

            public DataChangeEventHandler Callback { get; private set; }

            /// <summary>
            /// Starts as the requested interval, not a revised one; callers that revise it must
            /// write the new value back here.
            /// </summary>
            public double SamplingInterval { get; set; }

            public MonitoringMode MonitoringMode { get; set; }
            #endregion
        }

        /// <summary>
        /// Forwards each notifier callback to the owning node manager; the condition refresh
        /// callback maps to ProcessConditionRefresh rather than to a method of the same name.
        /// </summary>
        private class NotifierCallback : INotifierManagerCallback
        {
            #region Public Methods
            /// <summary>
            /// The node manager is stored without a null check, so passing null fails only when the
            /// first callback arrives.
            /// </summary>
            public NotifierCallback(BaseNodeManager nodeManager) { m_nodeManager = nodeManager; }
            public void OnMonitoringStarted(NodeId notifierId, EventMonitoredItem monitoredItem) { m_nodeManager.OnMonitoringStarted(notifierId, monitoredItem); }
            public void OnMonitoringModified(NodeId notifierId, EventMonitoredItem monitoredItem) { m_nodeManager.OnMonitoringModified(notifierId, monitoredItem); }
            public void OnMonitoringStopped(NodeId notifierId, EventMonitoredItem monitoredItem) { m_nodeManager.OnMonitoringStopped(notifierId, monitoredItem); }
            public void OnConditionRefresh(NodeId notifierId, MonitoredItemHandle itemHandle, EventNotificationEventHandler callback) { m_nodeManager.ProcessConditionRefresh(notifierId, itemHandle, callback); }
            #endregion

            #region Private Fields
            private BaseNodeManager m_nodeManager;
            #endregion
        }

        protected class MappedNode
        {
            #region Public Properties
            /// <summary>
            /// Object to lock on while the mapping for this node is used; the mapper and mapping
            /// are plain settable properties with no synchronization of their own.
            /// </summary>
            public object Lock { get; set; }

            public IModelMapper Mapper { get; set; }

            public ModelMapping Mapping { get; set; }
            #endregion
        }
        #endregion

        #region Protected Declarations
        /// <summary>
        /// Browse stage identifiers; internal references come first at 0, then external at 1, and
        /// values from 2 upward are left to vendor-defined stages.
        /// </summary>
        protected static class BuiltInBrowseStage
        {
            public const int Internal = 0;
            public const int External = 1;
            public const int VendorDefined = 2;
        }
        #endregion
    }
    #endregion

    #region QueryHandle Class
    /// <summary>
    /// Stores state information for a view.
    /// </summary>
    public class QueryHandle : HandleBase
    {
        #region Constructors
        /// <summary>
        /// Initializes the query.
        /// </summary>
        /// <param name="queryManager"></param>
        /// <param name="nodeManager"></param>
        /// <param name="userAccessManager"></param>
        public QueryHandle(
            IQueryManager queryManager,
            INodeManager nodeManager,
            IUserAccessManager userAccessManager)
        :
            base(null, nodeManager, userAccessManager)
        {
            // Queries have no node of their own, so the base handle is created with a null node
            // id; ViewHandle is never set by this constructor and stays null.
            QueryManager = queryManager;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The query manager assigned the view handle.
        /// </summary>
        public IQueryManager QueryManager { get; private set; }

        /// <summary>
        /// The view handle for the query operation.
        /// </summary>
        public ViewHandle ViewHandle { get; private set; }
        #endregion
    }
    #endregion

    #region CallTransactionHandle Class
    /// <summary>
    /// Stores state information for a method call transaction.
    /// </summary>
    public class CallTransactionHandle : TransactionHandle
    {
        #region Constructors
        /// <summary>
        /// Initialize the object.
        /// </summary>
        public CallTransactionHandle(RequestContext context, Delegate callback, object callbackData)
        :
            base(context, TransactionType.Call, callback, callbackData)
        {
            // Only an initial capacity hint for the lazily created lists below; it does not limit
            // how many items can be added.
            ExpectedItemCount = 10;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Returns true if the call transaction has valid items.
        /// </summary>
        public bool HasItems
        {
            // Checks the field directly so that asking whether items exist does not create the
            // list as a side effect.
            get { return m_methodHandles != null && m_methodHandles.Count > 0; }
        }

        /// <summary>
        /// The handles to the method call operations.
        /// </summary>
        public List<MethodOperationHandle> MethodHandles
        {
            get
            {
                if (m_methodHandles == null)
                {
                    // Created on first access so that transactions with no method calls allocate
                    // nothing; the cast truncates ExpectedItemCount to int, and a value above
                    // int.MaxValue would wrap negative and make the List constructor throw.
                    m_methodHandles = new List<MethodOperationHandle>((int)ExpectedItemCount);
                }

                return m_methodHandles;
            }
        }

        /// <summary>
        /// Creates the list used to store the input arguments.
        /// </summary>
        public List<IList<Variant>> InputArguments
        {
            get
            {
                if (m_inputArguments == null)
                {
                    // Kept separate from MethodHandles; callers are expected to add entries in the
                    // same order so that the index of an input argument list matches its method
                    // handle.
                    m_inputArguments = new List<IList<Variant>>((int)ExpectedItemCount);
                }

                return m_inputArguments;
            }
        }
        #endregion

        #region Private Fields
        private List<MethodOperationHandle> m_methodHandles;
        private List<IList<Variant>> m_inputArguments;
        #endregion
    }
    #endregion

    #region HistoryEventTransactionHandle Class
    /// <summary>
    /// Stores state information for a read/update events transaction.
    /// </summary>
    public class HistoryEventTransactionHandle : TransactionHandle
    {
        #region Constructors
        /// <summary>
        /// Initialize the object.
        /// </summary>
        public HistoryEventTransactionHandle(RequestContext context, TransactionType transactionType, Delegate callback, object callbackData)
        :
            base(context, transactionType, callback, callbackData)
        {
            // Capacity hint only, applied when the event handle list is first created.
            ExpectedItemCount = 10;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The handles to the history event operations.
        /// </summary>
        public List<HistoryEventOperationHandle> HistoryEventHandles
        {
            get
            {
                if (m_historyEventHandles == null)
                {
                    // Lazily created so that an empty transaction allocates no list; reading the
                    // property always returns a list, never null.
                    m_historyEventHandles = new List<HistoryEventOperationHandle>((int)ExpectedItemCount);
                }

                return m_historyEventHandles;
            }
        }

        /// <summary>
        /// The query for the history transaction.
        /// </summary>
        public ReadEventDetails Details { get; set; }
        #endregion

        #region Private Fields
        private List<HistoryEventOperationHandle> m_historyEventHandles;
        #endregion
    }
    #endregion

    #region HistoryDataTransactionHandle Class
    /// <summary>
    /// Stores state information for a read/update data transaction.
    /// </summary>
    public class HistoryDataTransactionHandle : TransactionHandle
    {
        #region Constructors
        /// <summary>
        /// Initialize the object.
        /// </summary>
        public HistoryDataTransactionHandle(RequestContext context, TransactionType transactionType, Delegate callback, object callbackData)
        :
            base(context, transactionType, callback, callbackData)
        {
            // Capacity hint only, applied when the data handle list is first created.
            ExpectedItemCount = 10;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Whether to return timestamps.
        /// </summary>
        public TimestampsToReturn TimestampsToReturn { get; set; }

        /// <summary>
        /// The query for the history transaction.
        /// </summary>
        public HistoryReadDetails Details { get; set; }

        /// <summary>
        /// The items to read.
        /// </summary>
        public List<HistoryDataOperationHandle> HistoryDataHandles
        {
            get
            {
                if (m_historyDataHandles == null)
                {
                    // Lazily created on first access; reading the property always returns a list,
                    // never null.
                    m_historyDataHandles = new List<HistoryDataOperationHandle>((int)ExpectedItemCount);
                }

                return m_historyDataHandles;
            }
        }
        #endregion

        #region Private Fields
        private List<HistoryDataOperationHandle> m_historyDataHandles;
        #endregion
    }
    #endregion

    #region HistoryEventHandle Class
    /// <summary>
    /// Stores state information for an event source.
    /// </summary>
    public class HistoryEventHandle : HandleBase
    {
        #region Constructors
        /// <summary>
        /// Initializes the handle.
        /// </summary>
        /// <param name="readManager">The history read event manager.</param>
        /// <param name="updateManager">The history update event manager.</param>
        /// <param name="nodeManager">The node manager that created the handle.</param>
        /// <param name="userAccessManager">The user access manager.</param>
        /// <param name="nodeId">The node id.</param>
        public HistoryEventHandle(IHistoryReadEventManager readManager, IHistoryUpdateEventManager updateManager, INodeManager nodeManager, IUserAccessManager userAccessManager, NodeId nodeId)
        :
            base(nodeId, nodeManager, userAccessManager)
        {
            ReadManager = readManager;
            UpdateManager = updateManager;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The manager that read the data.
        /// </summary>
        public IHistoryReadEventManager ReadManager { get; private set; }

        /// <summary>
        /// The manager that updated the data.
        /// </summary>
        public IHistoryUpdateEventManager UpdateManager { get; private set; }
        #endregion
    }
    #endregion

    #region HistoryEventOperationHandle Class
    /// <summary>
    /// Stores state information for a operation on a monitored item.
    /// </summary>
    public class HistoryEventOperationHandle : OperationHandle
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public HistoryEventOperationHandle(HistoryEventHandle nodeHandle)
        {
            NodeHandle = nodeHandle;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The handle for the node that is the event source.
        /// </summary>
        public HistoryEventHandle NodeHandle { get; private set; }

        /// <summary>
        /// The manager that read the event.
        /// </summary>
        public IHistoryReadEventManager ReadManager
        {
            get
            {
                // A null node handle yields a null manager instead of throwing, so callers must
                // check the result.
                if (NodeHandle == null)
                {
                    return null;
                }

                return NodeHandle.ReadManager;
            }
        }

        /// <summary>
        /// The manager that updated the data.
        /// </summary>
        public IHistoryUpdateEventManager UpdateManager
        {
            get
            {
                // A null node handle yields a null manager, as with ReadManager.
                if (NodeHandle == null)
                {
                    return null;
                }

                return NodeHandle.UpdateManager;
            }
        }

        /// <summary>
        /// The id of the event source.
        /// </summary>
        public NodeId NodeId
        {
            get
            {
                // A null node handle yields a null node id, as with the manager properties.
                if (NodeHandle == null)
                {
                    return null;
                }

                return NodeHandle.NodeId;
            }
        }
        #endregion
    }
    #endregion

    #region DataTransactionHandle Class
    /// <summary>
    /// Stores state information for a data transaction.
    /// </summary>
    public class DataTransactionHandle : TransactionHandle
    {
        #region Constructors
        /// <summary>
        /// Initialize the object.
        /// </summary>
        public DataTransactionHandle(RequestContext context, TransactionType transactionType, Delegate callback, object callbackData)
        :
            base(context, transactionType, callback, callbackData)
        {
            // Capacity hint for both the node list and the monitored item list when each is first
            // created.
            ExpectedItemCount = 10;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The max acceptable age for cached values.
        /// </summary>
        public double MaxAge { get; set; }

        /// <summary>
        /// The timestamps to returns for cached values.
        /// </summary>
        public TimestampsToReturn TimestampsToReturn { get; set; }

        /// <summary>
        /// Returns true if the transaction has valid nodes or monitored items.
        /// </summary>
        public bool HasItems
        {
            // True when either list holds an entry; the fields are read directly so that the check
            // creates neither list.
            get { return (m_nodeHandles != null && m_nodeHandles.Count > 0) || (m_itemHandles != null && m_itemHandles.Count > 0); }
        }

        /// <summary>
        /// The handles to the read/write operations for nodes.
        /// </summary>
        public List<NodeAttributeOperationHandle> NodeHandles
        {
            get
            {
                if (m_nodeHandles == null)
                {
                    // Lazily created so a transaction that only touches monitored items does not
                    // allocate a node list.
                    m_nodeHandles = new List<NodeAttributeOperationHandle>((int)ExpectedItemCount);
                }

                return m_nodeHandles;
            }
        }

        /// <summary>
        /// The handles to the read/write operations for monitored items.
        /// </summary>
        public List<MonitoredItemOperationHandle> ItemHandles
        {
            get
            {
                if (m_itemHandles == null)
                {
                    m_itemHandles = new List<MonitoredItemOperationHandle>((int)ExpectedItemCount);
                }

                return m_itemHandles;
            }
        }
        #endregion

        #region Private Fields
        private List<NodeAttributeOperationHandle> m_nodeHandles;
        private List<MonitoredItemOperationHandle> m_itemHandles;
        #endregion
    }
    #endregion

    #region EventTransactionHandle Class
    /// <summary>
    /// Stores state information for an event transaction.
    /// </summary>
    public class EventTransactionHandle : TransactionHandle
    {
        #region Constructors
        /// <summary>
        /// Initialize the object.
        /// </summary>
        public EventTransactionHandle(RequestContext context, TransactionType transactionType, Delegate callback, object callbackData)
        :
            base(context, transactionType, callback, callbackData)
        {
            // Capacity hint for both the notifier list and the monitored item list when each is
            // first created.
            ExpectedItemCount = 10;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Returns true if the transaction has valid notifiers or monitored items.
        /// </summary>
        public bool HasItems
        {
            // True when either list holds an entry; reading the fields directly avoids creating
            // either list.
            get { return (m_notifierHandles != null && m_notifierHandles.Count > 0) || (m_itemHandles != null && m_itemHandles.Count > 0); }
        }

        /// <summary>
        /// The handles to the read/write operations for notifiers.
        /// </summary>
        public List<NotifierOperationHandle> NotifierHandles
        {
            get
            {
                if (m_notifierHandles == null)
                {
                    // Lazily created so a transaction without notifiers allocates no list.
                    m_notifierHandles = new List<NotifierOperationHandle>((int)ExpectedItemCount);
                }

                return m_notifierHandles;
            }
        }

        /// <summary>
        /// The handles to the read/write operations for monitored items.
        /// </summary>
        public List<MonitoredItemOperationHandle> ItemHandles
        {
            get
            {
                if (m_itemHandles == null)
                {
                    m_itemHandles = new List<MonitoredItemOperationHandle>((int)ExpectedItemCount);
                }

                return m_itemHandles;
            }
        }
        #endregion

        #region Private Fields
        private List<NotifierOperationHandle> m_notifierHandles;
        private List<MonitoredItemOperationHandle> m_itemHandles;
        #endregion
    }
    #endregion
    
    #region HandleBase Class
    /// <summary>
    /// Stores state information for an operation.
    /// </summary>
    public class HandleBase : IFormattable
    {
        #region Constructors
        /// <summary>
        /// Initializes the handle.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <param name="nodeManager">The node manager that created the handle.</param>
        /// <param name="userAccessManager">The user access manager.</param>
        public HandleBase(NodeId nodeId, INodeManager nodeManager, IUserAccessManager userAccessManager)
        {
            // None of the arguments are checked; a null node id is allowed, and QueryHandle relies
            // on that.
            NodeId = nodeId;
            NodeManager = nodeManager;
            UserAccessManager = userAccessManager;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The node id for the operation.
        /// </summary>
        public NodeId NodeId { get; private set; }

        /// <summary>
        /// The node manager that created the node.
        /// </summary>
        public INodeManager NodeManager { get; private set; }

        /// <summary>
        /// The user access manager.
        /// </summary>
        public IUserAccessManager UserAccessManager { get; private set; }

        /// <summary>
        /// The type of information associated with the handle.
        /// </summary>
        public uint Type { get; set; }

        /// <summary>
        /// Opaque data stored with the handle object.
        /// </summary>
        public object NodeData { get; set; }

        /// <summary>
        /// Opaque data stored by the client.
        /// </summary>
        public object UserData { get; set; }
        #endregion

        #region IFormattable Members
        /// <summary>
        /// Returns a string representation of the handle.
        /// </summary>
        public override string ToString()
        {
            return ToString(null, null);
        }

        /// <summary>
        /// Returns a fromatted string representation of the handle.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            // Output looks like "[TypeName] nodeId", or "[TypeName] " with a trailing space when
            // the node id is null; the format and provider arguments are ignored.
            StringBuilder buffer = new StringBuilder();

            buffer.Append("[");
            buffer.Append(GetType().Name);
            buffer.Append("] ");

            if (!NodeId.IsNull(NodeId))
            {
                buffer.Append(NodeId);
            }

            return buffer.ToString();
        }
        #endregion
    }
    #endregion

    #region HistoryContinuationPoint Class
    /// <summary>
    /// Stores state information for a continuation point.
    /// </summary>
    public class HistoryContinuationPoint : IDisposable
    {
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public HistoryContinuationPoint()
        {
            // A new random Guid identifies each continuation point, and the timestamp starts at
            // creation in UTC; callers touching it later must reset Timestamp themselves.
            Id = Guid.NewGuid();
            Timestamp = DateTime.UtcNow;
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Frees any resources held by the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An overrideable version of the Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the user data is disposed; the user data is not cleared, so disposing twice
                // disposes the user data twice.
                IDisposable disposableObject = UserData as IDisposable;

                if (disposableObject != null)
                {
                    disposableObject.Dispose();
                }
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The unique identifier for the continuation point.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The server side time when the continuation point was last accessed.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Returns the user data.
        /// </summary>
        public object UserData { get; set; }
        #endregion
    }
    #endregion
}
