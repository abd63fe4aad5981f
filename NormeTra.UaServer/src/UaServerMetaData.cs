namespace NormeTra.UaServer
{
	using System;
	using System.Collections.Generic;
	using NormeTra.UaBase;
	
	/// <summary>
	/// Defines the interface that an object must support to be considered a node manager.
	/// </summary>
	public interface INodeManager
	{
		/// <summary>
		/// Initializes the node manager. If the nodemanager has children NodeState's will be added now.
		/// </summary>
		void Startup();
		/// <summary>
		/// Performs any clean up done before the node manager is destroyed.
		/// </summary>
		void Shutdown();
		/// <summary>
		/// Notification that a new session has been opened.
		/// </summary>
		void SessionOpened(Session session);
		/// <summary>
		/// Notification that a session has been activated.
		/// </summary>
		void SessionActivated(Session session);
		/// <summary>
		/// Notification that a session has been closed.
		/// </summary>
		void SessionClosed(Session session);
		/// <summary>
		/// Returns a browse handle that identifies a node in the server's namespace.
		/// </summary>
		/// <remarks>
		/// This method is called whenever the SDK needs to read the attributes of a node
		/// that may be involved in a browse operation. This method may be called after the node has been deleted.
		/// </remarks>
		StatusCode GetBrowseHandle(RequestContext context, ViewHandle view, NodeId nodeId, out BrowseHandle handle);
		/// <summary>
		/// Returns a view handle that identifies a view in the server's namespace.
		/// </summary>
		/// <remarks>
		/// This method is called whenever the SDK needs to read the attributes of a 
		/// view that may be involved in a browse operation.
		/// </remarks>
		StatusCode GetViewHandle(RequestContext context, ViewDescription view, out ViewHandle handle);
		/// <summary>
		/// Returns a node handle that identifies a node attribute in the server's namespace.
		/// </summary>
		/// <remarks>
		/// This method is called whenever the SDK needs to read or write an value 
		/// that may be involved in a Read, Write, SubscribeToDataChanges or HistoryRead operation. 
		/// This method may be called after the node has been deleted.
		/// </remarks>
		StatusCode GetNodeHandle(RequestContext context, NodeId nodeId, uint attributeId, out NodeAttributeHandle handle);
		/// <summary>
		/// Returns a notifier handle that identifies a node in the server's namespace.
		/// </summary>
		/// <remarks>
		/// This method is called whenever the SDK needs to read the events of a Notifier nodes 
		/// that may be involved in an event subscription. This method may be called after the node has been deleted.
		/// </remarks>
		StatusCode GetNotifierHandle(RequestContext context, NodeId nodeId, out NotifierHandle handle);
		/// <summary>
		/// Returns a method handle that identifies a method in the server's namespace.
		/// </summary>
		/// <remarks>
		/// This method is called whenever the SDK needs to update the executable attributes
		/// for a user. This method may be called after the method has been deleted.
		/// </remarks>
		StatusCode GetMethodHandle(RequestContext context, NodeId objectId, NodeId methodId, out MethodHandle handle);
		/// <summary>
		/// Returns a history data handle that identifies a variable node in the server' namespace.
		/// </summary>
		/// <remarks>
		/// This method is called whenever the SDK needs to read or update historical values. This method may be called after the node has been deleted.
		/// </remarks>
		StatusCode GetHistoryDataHandle(RequestContext context, NodeId variableId, out HistoryDataHandle handle);
		/// <summary>
		/// Returns a history event handle that identifies a notifier node in the server' namespace.
		/// </summary>
		/// <remarks>
		/// This method is called whenever the SDK needs to read or update historical events. This method may be called after the node has been deleted.
		/// </remarks>
		StatusCode GetHistoryEventHandle(RequestContext context, NodeId notifierId, out HistoryEventHandle handle);
		/// <summary>
		/// Browses the specified node and appends the results to an existing list of references.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="nodeToBrowse">The browse handle.</param>
		/// <param name="continuationPoint">The continuation point to restore.</param>
		/// <param name="releaseContinuationPoint">If true the continuation point should be released.</param>
		/// <param name="callback">The delegate to use to report that results are ready.</param>
		/// <param name="callbackData">The client data to include with the callback.</param>
		/// <returns>A code indicating the status of the operation.</returns>
		/// <remarks>
		/// If the operation completes synchronously the callback is not called and the validation steps is skipped when this method returns.
		/// </remarks>
		StatusCode BeginBrowse(RequestContext context, BrowseOperationHandle nodeToBrowse, ContinuationPoint continuationPoint, bool releaseContinuationPoint, Delegate callback, object callbackData);
		/// <summary>
		/// Translates a browse path (similar to a XPath) into a NodeId.
        /// </summary>
		/// <param name="context">The context.</param>
		/// <param name="nodeToBrowse">The browse handle.</param>
		/// <param name="relativePath">The relative path identifying the target node.</param>
		/// <param name="index">The index of the element being translated.</param>
		/// <param name="callback">The delegate to use to report that results are ready.</param>
		/// <param name="callbackData">The client data to include with the callback.</param>
		/// <returns>A code indicating the status of the operation.</returns>
		/// <remarks>
		/// If the operation completes synchronously the callback is not called and the validation steps is skipped when this method returns.
		/// </remarks>
		StatusCode BeginTranslate(RequestContext context, BrowseOperationHandle nodeToBrowse, RelativePath relativePath, uint index, Delegate callback, object callbackData);
	}

	/// <summary>
	/// A node manager interface which can be implemented by NodeManager to support AddCrossReference.
	/// </summary>
	public interface INodeManagerEx : INodeManager
	{
		/// <summary>
		/// Notifies the manager that another manager references the specified node.
		/// </summary>
		/// <param name="sourceNodeId">The node id.</param>
		/// <param name="manager">The manager.</param>
		void AddCrossReference(NodeId sourceNodeId, INodeManager manager);

		/// <summary>
		/// Notifies the manager that another manager no longer references the specified node.
		/// </summary>
		/// <param name="sourceNodeId">The node id.</param>
		/// <param name="manager">The manager.</param>
		void RemoveCrossReference(NodeId sourceNodeId, INodeManager manager);
	}

	/// <summary>
	/// Defines the interface that a node manager must support to add and delete nodes and references.
	/// </summary>
	public interface INodeManagementManager
	{
		/// <summary>
		/// Adds a node to the server's address space.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="settings">Addition settings to use when creating the node.</param>
		/// <param name="assignedNodeId">The assigned node id.</param>
		/// <returns>A code indicating the status of the operation.</returns>
		StatusCode AddNode(RequestContext context, AddNodeSettings settings, out NodeId assignedNodeId);

		/// <summary>
		/// Removes a node from the server's address space.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="nodeId">The unique identifier of the node.</param>
		/// <param name="deleteTargetReferences">Whether other nodes that have a backwards reference should be updated.</param>
		/// <returns>A code indicating the status of the operation.</returns>
		StatusCode DeleteNode(RequestContext context, NodeId nodeId, bool deleteTargetReferences);

		/// <summary>
		/// Adds a reference between two nodes.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="sourceNodeId">The source node id.</param>
		/// <param name="referenceTypeId">The type of the reference node id.</param>
		/// <param name="isInverse">If set to <c>true</c> the direction of the add reference call should be reversed.</param>
		/// <param name="targetNodeId">The target node id.</param>
		/// <param name="addBiDirectional">Whether the backwards reference should be added to the target node.</param>
		/// <returns>A code indicating the status of the operation.</returns>
		StatusCode AddReference(RequestContext context, NodeId sourceNodeId, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetNodeId, bool addBiDirectional);

		/// <summary>
		/// Deletes a reference from a node in the server's address space.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="sourceNodeId">The source node id.</param>
		/// <param name="referenceTypeId">The type of the reference node id.</param>
		/// <param name="isInverse">If set to <c>true</c> the direction of the delete reference call should be reversed.</param>
		/// <param name="targetNodeId">The target node id.</param>
		/// <param name="deleteBiDirectional">Whether the backwards reference should be deleted from the target node.</param>
		/// <returns>A code indicating the status of the operation.</returns>
		StatusCode DeleteReference(RequestContext context, NodeId sourceNodeId, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetNodeId, bool deleteBiDirectional);
	}

	/// <summary>
	/// Defines the interface that an object must support to handle notifier (e.g. event, alarm and condition) monitoring.
	/// </summary>
	public interface INotifierManagerCallback
	{
		/// <summary>
		/// Notification that monitoring has started for the specified monitored item.
		/// </summary>
		/// <param name="notifierId">The notifier id.</param>
		/// <param name="monitoredItem">The monitored item.</param>
		void OnMonitoringStarted(NodeId notifierId, EventMonitoredItem monitoredItem);
		
		/// <summary>
		/// Notification that the monitoring parameters for a monitored item have changed.
		/// </summary>
		/// <param name="notifierId">The notifier id.</param>
		/// <param name="monitoredItem">The monitored item.</param>
		void OnMonitoringModified(NodeId notifierId, EventMonitoredItem monitoredItem);
		
		/// <summary>
		/// Requests a condition refresh for the specified monitored item.
		/// </summary>
		/// <param name="notifierId">The notifier id.</param>
		/// <param name="itemHandle">The monitored item handle.</param>
		/// <param name="callback">The callback used to report the events.</param>
		void OnConditionRefresh(NodeId notifierId, MonitoredItemHandle itemHandle, EventNotificationEventHandler callback);
		
		/// <summary>
		/// Notification that monitoring has stopped for the specified monitored item.
		/// </summary>
		/// <param name="notifierId">The notifier id.</param>
		/// <param name="monitoredItem">The monitored item.</param>
		void OnMonitoringStopped(NodeId notifierId, EventMonitoredItem monitoredItem);
	}

	/// <summary>
	/// Defines the interface used to link an object model to nodes in the server's address space.
	/// </summary>
	public interface IObjectMappingManager
	{
		/// <summary>
		/// Links an object model to a node in the server's address space.
		/// </summary>
		/// <param name="rootId">The NodeId of the root of the model.</param>
		/// <param name="instance">The object that maintains the model state.</param>
		/// <param name="syncLock">Any object that should be locked to prevent concurrent access to the model instance.</param>
		/// <param name="mapper">The ModelMapper that will be used to updated the model.</param>
		/// <param name="minimumSamplingInterval">The sampling interval to assign to the model.</param>
		/// <returns>A handle to the object model that identified the instance in the SDK.</returns>
		ModelHandle LinkModelToNode(NodeId rootId, object instance, object syncLock, IModelMapper mapper, double minimumSamplingInterval);
		
		/// <summary>
		/// Unlinks the object model from the node.
		/// </summary>
		/// <param name="rootId">The root id.</param>
		/// <param name="handle">The model.</param>
		void UnlinkModelFromNode(NodeId rootId, ModelHandle handle);

	}

	/// <summary>
	/// Defines the interface that an object must support to be considered a session manager.
	/// </summary>
	public interface ISessionManager
	{
		/// <summary>
		/// Occurs when a new session has been created.
		/// </summary>
		event SessionEventHandler SessionCreated;
		/// <summary>
		/// Occurs when a session is activated.
		/// </summary>
		event SessionEventHandler SessionActivated;
		/// <summary>
		/// Occurs when a session is closed.
		/// </summary>
		event SessionEventHandler SessionClosing;
		
		/// <summary>
		/// Occurs when a session user changes.
		/// </summary>
		event ImpersonateEventHandler ImpersonateUser;

		/// <summary>
		/// Returns a list of sessions that the specified context has access to.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns>A collection of sessions.</returns>
		List<Session> GetSessions(RequestContext context);
	}

	/// <summary>
	/// Defines the interface that a class must implement to provide notifications of subscription events.
	/// </summary>
	public interface ISubscriptionManager
	{
		/// <summary>
		/// Occurs when a new subscription is created.
		/// </summary>
		event SubscriptionEventHandler SubscriptionCreated;
		/// <summary>
		/// Occurs when a subscription is deleted.
		/// </summary>
		event SubscriptionEventHandler SubscriptionDeleted;
	}

	/// <summary>
	/// Defines the callbacks for the methods of a program state machine.
	/// </summary>
	public interface IProgramStateMachineMethods
	{
		/// <summary>
		/// Halts the program.
		/// </summary>
		StatusCode Halt(RequestContext context, ProgramStateMachineModel model);
		/// <summary>
		/// Resets the program.
		/// </summary>
		StatusCode Reset(RequestContext context, ProgramStateMachineModel model);
		/// <summary>
		/// Resumes the program.
		/// </summary>
		StatusCode Resume(RequestContext context, ProgramStateMachineModel model);
		/// <summary>
		/// Starts the program.
		/// </summary>
		StatusCode Start(RequestContext context, ProgramStateMachineModel model);
		/// <summary>
		/// Suspends the program.
		/// </summary>
		StatusCode Suspend(RequestContext context, ProgramStateMachineModel model);
	}

	/// <summary>
	/// Defines the interface that an object must support to handle queries.
	/// </summary>
	public interface IQueryManager
	{
		/// <summary>
		/// Begins a query operation.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="continuationPoint">The continuation point.</param>
		/// <param name="releaseContinuationPoint">If true the continuation point should be released.</param>
		/// <param name="callback">The delegate to use to report that results are ready.</param>
		/// <param name="callbackData">The client data to include with the callback.</param>
		/// <returns>A code indicating the status of the operation.</returns>
		StatusCode BeginQuery(RequestContext context, QueryContinuationPoint continuationPoint, bool releaseContinuationPoint, QueryCompletedEventHandler callback, object callbackData);
	}

	/// <summary>
	/// Defines the callbacks for the methods of the server configuration object.
	/// </summary>
	public interface IServerConfigurationMethods
	{
		/// <summary>
		/// Applies pending configuration changes.
		/// </summary>
		StatusCode ApplyChanges(RequestContext context, ServerConfigurationModel model);
		/// <summary>
		/// Creates a certificate signing request.
		/// </summary>
		StatusCode CreateSigningRequest(RequestContext context, ServerConfigurationModel model, NodeId CertificateGroupId, NodeId CertificateTypeId, string SubjectName, bool RegeneratePrivateKey, byte[] Nonce, out byte[] CertificateRequest);
		/// <summary>
		/// Returns the list of rejected certificates.
		/// </summary>
		StatusCode GetRejectedList(RequestContext context, ServerConfigurationModel model, out byte[][] Certificates);
		/// <summary>
		/// Updates a certificate of the server.
		/// </summary>
		StatusCode UpdateCertificate(RequestContext context, ServerConfigurationModel model, NodeId CertificateGroupId, NodeId CertificateTypeId, byte[] Certificate, byte[][] IssuerCertificates, string PrivateKeyFormat, byte[] PrivateKey, out bool ApplyChangesRequired);
	}

	/// <summary>
	/// Defines the callbacks for the methods of the server object.
	/// </summary>
	public interface IServerMethods
	{
		/// <summary>
		/// Returns the server and client handles of the monitored items in a subscription.
		/// </summary>
		StatusCode GetMonitoredItems(RequestContext context, ServerModel model, uint SubscriptionId, out uint[] ServerHandles, out uint[] ClientHandles);
		/// <summary>
		/// Requests a change of the server state.
		/// </summary>
		StatusCode RequestServerStateChange(RequestContext context, ServerModel model, ServerState State, DateTime EstimatedReturnTime, uint SecondsTillShutdown, LocalizedText Reason, bool Restart);
		/// <summary>
		/// Resends the current data of a subscription.
		/// </summary>
		StatusCode ResendData(RequestContext context, ServerModel model, uint SubscriptionId);
		/// <summary>
		/// Makes a subscription durable.
		/// </summary>
		StatusCode SetSubscriptionDurable(RequestContext context, ServerModel model, uint SubscriptionId, uint LifetimeInHours, out uint RevisedLifetimeInHours);
	}

	/// <summary>
	/// Defines the callbacks for the methods of a shelved state machine.
	/// </summary>
	public interface IShelvedStateMachineMethods
	{
		/// <summary>
		/// Shelves the alarm once.
		/// </summary>
		StatusCode OneShotShelve(RequestContext context, ShelvedStateMachineModel model);
		/// <summary>
		/// Shelves the alarm for the specified time.
		/// </summary>
		StatusCode TimedShelve(RequestContext context, ShelvedStateMachineModel model, double ShelvingTime);
		/// <summary>
		/// Unshelves the alarm.
		/// </summary>
		StatusCode Unshelve(RequestContext context, ShelvedStateMachineModel model);
	}

	/// <summary>
	/// Defines the callbacks for the methods of a trust list.
	/// </summary>
	public interface ITrustListMethods : IFileMethods
	{
		/// <summary>
		/// Adds a certificate to the trust list.
		/// </summary>
		StatusCode AddCertificate(RequestContext context, TrustListModel model, byte[] Certificate, bool IsTrustedCertificate);
		/// <summary>
		/// Closes the trust list file and applies the update.
		/// </summary>
		StatusCode CloseAndUpdate(RequestContext context, TrustListModel model, uint FileHandle, out bool ApplyChangesRequired);
		/// <summary>
		/// Opens the trust list file with the specified masks.
		/// </summary>
		StatusCode OpenWithMasks(RequestContext context, TrustListModel model, uint Masks, out uint FileHandle);
		/// <summary>
		/// Removes a certificate from the trust list.
		/// </summary>
		StatusCode RemoveCertificate(RequestContext context, TrustListModel model, string Thumbprint, bool IsTrustedCertificate);
	}

	/// <summary>
	/// Defines the interface that an object must support to check user access.
	/// </summary>
	public interface IUserAccessManager
	{
		/// <summary>
		/// Checks whether the user may browse the node.
		/// </summary>
		bool HasAccess(RequestContext context, BrowseHandle nodeHandle);
		/// <summary>
		/// Checks whether the user has the requested access to the node attribute.
		/// </summary>
		bool HasAccess(RequestContext context, NodeAttributeHandle nodeHandle, UserAccessMask accessMasks);
		/// <summary>
		/// Checks whether the user may call the method.
		/// </summary>
		bool HasAccess(RequestContext context, MethodHandle nodeHandle);
		/// <summary>
		/// Checks whether the user has the requested access to the data history.
		/// </summary>
		bool HasAccess(RequestContext context, HistoryDataHandle nodeHandle, UserAccessMask accessMasks);
		/// <summary>
		/// Checks whether the user has the requested access to the event history.
		/// </summary>
		bool HasAccess(RequestContext context, HistoryEventHandle nodeHandle, UserAccessMask accessMasks);
	}

	/// <summary>
	/// Defines the interface that an object must support to handle views.
	/// </summary>
	public interface IViewManager
	{
		/// <summary>
		/// Checks whether a reference is part of the view.
		/// </summary>
		bool IsReferenceInView(RequestContext context, ViewHandle view, BrowseHandle sourceHandle, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId);
	}

	/// <summary>
	/// The handle types assigned to nodes.
	/// </summary>
	public static class NodeHandleType
	{
		/// <summary>
		/// The internal node manager that owns the node.
		/// </summary>
		public const uint Internal = 0;
	
		/// <summary>
		/// A node value is polled by an internal node manager (e.g. to fetch events for Condition Refresh).
		/// </summary>
		public const uint InternalPolled = 1;
	
		/// <summary>
		/// A node value is polled by an external node manager.
		/// </summary>
		public const uint ExternalPolled = 2;
	
		/// <summary>
		/// An external data source pushes updates via onDataChange blocks.
		/// </summary>
		public const uint ExternalPush = 3;
	
		/// <summary>
		/// A vendor defined node manager.
		/// </summary>
		public const uint VendorDefined = 4;
	}
	
	/// <summary>
	/// The types of parameters to include in metadata blocks.
	/// </summary>
	[Flags]
	public enum NodeMetadataMask
	{
		/// <summary>
		/// The node class.
		/// </summary>
		NodeClass = 0x04,

		/// <summary>
		/// The browse name.
		/// </summary>
		BrowseName = 0x08,

		/// <summary>
		/// The display name.
		/// </summary>
		DisplayName = 0x10,

		/// <summary>
		/// The typedefinition.
		/// </summary>
		TypeDefinition = 0x20,

		/// <summary>
		/// The datatype.
		/// </summary>
		DataType = 0x80,
	}

	/// <summary>
	/// The types of operation in the UA transaction list.
	/// </summary>
	public enum TransactionType
	{
		/// <summary>
		/// Used for errors.
		/// </summary>
		Unknown,

		/// <summary>
		/// An attribute read transaction.
		/// </summary>
		Read,

		/// <summary>
		/// A raw history read transaction.
		/// </summary>
		HistoryReadRaw,

		/// <summary>
		/// A processed history read transaction.
		/// </summary>
		HistoryReadProcessed,

		/// <summary>
		/// A atime history read transaction.
		/// </summary>
		HistoryReadAtTime,

		/// <summary>
		/// A event history read transaction.
		/// </summary>
		HistoryReadEvents,

		/// <summary>
		/// A attribute write transaction.
		/// </summary>
		Write,

		/// <summary>
		/// A data history write transaction.
		/// </summary>
		HistoryUpdateData,

		/// <summary>
		/// A structured history write transaction.
		/// </summary>
		HistoryUpdateStructured,

		/// <summary>
		/// A raw history delete transaction.
		/// </summary>
		HistoryDeleteRaw,
		
		/// <summary>
		/// At atime history delete transaction.
		/// </summary>
		HistoryDeleteAtTime,

		/// <summary>
		/// An event history write transaction.
		/// </summary>
		HistoryUpdateEvents,
		
		/// <summary>
		/// A event history delete transaction.
		/// </summary>
		HistoryDeleteEvents,
		
		/// <summary>
		/// A method call transaction.
		/// </summary>
		Call,
		
		/// <summary>
		/// A create monitored items transaction.
		/// </summary>
		CreateMonitoredItems,
		
		/// <summary>
		/// A modify monitored items transaction.
		/// </summary>
		ModifyMonitoredItems,
		
		/// <summary>
		/// A Set monitoring mode transaction.
		/// </summary>
		SetMonitoringMode,
		
		/// <summary>
		/// A delete monitored items transaction.
		/// </summary>
		DeleteMonitoredItems,
		
		/// <summary>
		/// A browse transaction.
		/// </summary>
		Browse,
		
		/// <summary>
		/// A browse next transaction.
		/// </summary>
		BrowseNext,
		
		/// <summary>
		/// A translate transaction.
		/// </summary>
		Translate
	}
	
	/// <summary>
	/// Specifies the types of rights required for various operations.
	/// </summary>
	[Flags]
	public enum UserAccessMask
	{	
		/// <summary>
		/// Access required to read live values of attributes.
		/// </summary>
		Read  = 0x00000002,

		/// <summary>
		/// Access required to read historical values of attributes.
		/// </summary>
		ReadDataHistory  = 0x00000010,

		/// <summary>
		/// Access required to write live values of attributes.
		/// </summary>
		Write  = 0x00000004,

		/// <summary>
		/// Access required to update historical values of attributes.
		/// </summary>
		UpdateDataHistory  = 0x00000040,

		/// <summary>
		/// Access required to insert historical values of attributes.
		/// </summary>
		InsertDataHistory  = 0x00000020,

		/// <summary>
		/// Access required to delete historical values of attributes.
		/// </summary>
		DeleteDataHistory  = 0x00000080,

		/// <summary>
		/// Access required to read historical events.
		/// </summary>
		ReadEventHistory = 0x00000010,

		/// <summary>
		/// Access required to update historical events.
		/// </summary>
		UpdateEventHistory = 0x00000040,

		/// <summary>
		/// Access required to insert historical events.
		/// </summary>
		InsertEventHistory = 0x00000020,

		/// <summary>
		/// Access required to delete historical events.
		/// </summary>
		DeleteEventHistory = 0x00000080,
		
		/// <summary>
		/// Access required to browse a node.
		/// </summary>
		Browse  = 0x00000008,
		
		/// <summary>
		/// Access required to translate a node's path.
		/// </summary>
		Translate  = 0x00000008,
		
		/// <summary>
		/// Access required to read an attribute value.
		/// </summary>
		ReadAttribute  = 0x00000001,
		
		/// <summary>
		/// Access required to write an attribute value.
		/// </summary>
		WriteAttribute  = 0x00000200
	}

	/// <summary>
	/// The state of a subscription.
	/// </summary>
	public enum PublishingState
	{	
		/// <summary>
		/// Waiting for the send notificationstimer to fire.
		/// </summary>
		Idle,

		/// <summary>
		/// Notifications available.
		/// </summary>
		NotificationsAvailable,

		/// <summary>
		/// Waiting for publish requests.
		/// </summary>
		WaitingForPublish,

		/// <summary>
		/// The subscription has expired.
		/// </summary>
		Expired
	}

	/// <summary>
	/// The types of monitored items.
	/// </summary>
	public enum MonitoredItemType
	{
		/// <summary>
		/// Monitors data variables.
		/// </summary>
		Data,

		/// <summary>
		/// Monitors an event or condition.
		/// </summary>
		Event
	}

	/// <summary>
	/// The reason for a session event.
	/// </summary>
	public enum SessionEventReason
	{
		/// <summary>
		/// A session has been created.
		/// </summary>
		Created,
		
		/// <summary>
		/// The session user has changed.
		/// </summary>
		Impersonating,
		
		/// <summary>
		/// The session has been activated.
		/// </summary>
		Activated,
		
		/// <summary>
		/// The session is closing.
		/// </summary>
		Closing
	}
	
	/// <summary>
	/// The user to use when the session is impersonated.
	/// </summary>
	/// <param name="session">The session.</param>
	/// <param name="args">The event arguments.</param>
	public delegate void ImpersonateEventHandler(Session session, ImpersonateEventArgs args);
	
	/// <summary>
	/// The call back to use when a session event occurs.
	/// </summary>
	public delegate void SessionEventHandler(Session session, SessionEventReason reason);

	/// <summary>
	/// The call back to use when a subscription changes.
	/// </summary>
	public delegate void SubscriptionEventHandler(Subscription subscription, bool deleted);

	/// <summary>
	/// The callback to use when a read is complete.
	/// </summary>
	public delegate void ReadCompleteEventHandler(NodeAttributeOperationHandle operationHandle, object callbackData, DataValue dataValue, bool doNotBlockThread);
	
	/// <summary>
	/// The callback to use when a write is complete.
	/// </summary>
	public delegate void WriteCompleteEventHandler(NodeAttributeOperationHandle operationHandle, object callbackData, StatusCode result, bool doNotBlockThread);

	/// <summary>
	/// The call back to use when StartDataMonitoring is complete.
	/// </summary>
	public delegate void StartDataMonitoringCompleteEventHandler(
		NodeAttributeOperationHandle operationHandle, 
		object callbackData, 
		MonitoredItemHandle itemHandle, 
		DataMonitoringResult result,
		bool doNotBlockThread);

	/// <summary>
	/// The call back to use when StartEventMonitoring is complete.
	/// </summary>
	public delegate void StartEventMonitoringCompleteEventHandler(
		NotifierOperationHandle operationHandle, 
		object callbackData, 
		MonitoredItemHandle itemHandle, 
		EventMonitoringResult result,
		bool doNotBlockThread);

	/// <summary>
	/// The call back to use when ModifyDataMonitoring is complete.
	/// </summary>
	public delegate void ModifyDataMonitoringCompleteEventHandler(MonitoredItemOperationHandle operationHandle, object callbackData, DataMonitoringResult result, bool doNotBlockThread);

	/// <summary>
	/// The call back to use when ModifyEventMonitoring is complete.
	/// </summary>
	public delegate void ModifyEventMonitoringCompleteEventHandler(MonitoredItemOperationHandle operationHandle, object callbackData, EventMonitoringResult result, bool doNotBlockThread);

	/// <summary>
	/// The call back to use when SetMonitoringMode is complete.
	/// </summary>
	public delegate void SetMonitoringModeCompleteEventHandler(MonitoredItemOperationHandle operationHandle, object callbackData, StatusCode result, bool doNotBlockThread);

	/// <summary>
	/// The call back to use when StopMonitoring is complete.
	/// </summary>
	public delegate void StopMonitoringCompleteEventHandler(MonitoredItemOperationHandle operationHandle, object callbackData, StatusCode result, bool doNotBlockThread);

	/// <summary>
	/// The callback for BeginTranslate.
	/// </summary>
	public delegate void TranslateCompletedEventHandler(BrowseOperationHandle operationHandle, object callbackData, BrowsePathResult browseResult, bool doNotBlockThread);

	/// <summary>
	/// The callback used to handle completion of a call to BeginQuery.
	/// </summary>
	public delegate void QueryCompletedEventHandler(
		QueryHandle queryHandle, 
		object callbackData, 
		QueryDataSetCollection queryDataSets, 
		QueryContinuationPoint continuationPoint,
		ParsingResultCollection parsingResults, 
		ContentFilterResult filterResult,
		bool doNotBlockThread);

	/// <summary>
	/// The method is called when a change occurs that requires notification.
	/// </summary>
	public delegate void InternalClientDataChangeEventHandler(
		RequestContext context, 
		MonitoredItemHandle itemHandle, 
		MonitoredItemNotification dataChange,
		object callbackData
		);

	/// <summary>
	/// The method is called when a change occurs that requires notification.
	/// </summary>
	public delegate void InternalClientEventEventHandler(
		RequestContext context, 
		MonitoredItemHandle itemHandle, 
		EventFieldList e,
		object callbackData
		);
}
