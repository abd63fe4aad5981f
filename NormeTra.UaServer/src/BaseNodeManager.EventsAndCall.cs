using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using NormeTra.UaBase;


namespace NormeTra.UaServer
{
    #region BaseNodeManager Class

    public partial class BaseNodeManager : INodeAccessInfoFactory, IAdvancedNodeManager, IHistoryReadDataManager, IHistoryUpdateDataManager, INodeManagerEx, INodeManager, IIOManager, IEventManagerEx, IEventManager, INotifierManagerCallback, IConditionMethods, IAcknowledgeableConditionMethods, IShelvedStateMachineMethods, IMethodManager, INodeManagementManager, IHistoryReadEventManager, IHistoryUpdateEventManager, IDisposable, IObjectMappingManager, IUserAccessManager
    {
        #region Protected Members
        /// <summary>
        /// Generates refresh events for a notifier.
        /// </summary>
        /// <param name="notifierId"></param>
        /// <param name="itemHandle"></param>
        /// <param name="callback"></param>
        private void CreateRefreshEvents(NodeId notifierId, MonitoredItemHandle itemHandle, EventNotificationEventHandler callback)
        {
            // find conditions that are sourced by the notifier.
            List<MappedNode> conditions = null;

            // find the conditions that are sourced by the notifier.
            lock (m_lock)
            {
                // The condition table is read under m_lock only long enough to copy the matching
                // entries; events are built and delivered after the lock is released, so a
                // callback that re-enters this manager does not run while m_lock is held.
                if (m_conditions != null && m_conditions.Count > 0)
                {
                    // Every entry is checked, so the cost grows with the total number of
                    // conditions, not with the number sourced by this notifier.
                    foreach (var condition in m_conditions)
                    {
                        // only condition are eligible
                        ConditionModel model = condition.Value.Mapping.Instance as ConditionModel;

                        // Mapped nodes whose instance is not a ConditionModel are skipped without
                        // affecting the result.
                        if (model == null)
                        {
                            continue;
                        }

                        // The list is created lazily, so it stays null when no condition models
                        // exist at all; the later null-or-empty check covers both that case and
                        // the case where none match.
                        if (conditions == null)
                        {
                            conditions = new List<MappedNode>();
                        }

                        // collect sources that are retained.
                        if (model.Retain && notifierId == model.SourceNode)
                        {
                            // Only retained conditions whose source node equals the notifier are
                            // replayed; a condition raised for a child source is not included when
                            // refreshing a parent notifier.
                            conditions.Add(condition.Value);
                        }
                    }
                }
            }

            // restore the condition to its current state.
            if (conditions != null && conditions.Count > 0)
            {
                // Conditions are replayed in the order they were enumerated from the table; no
                // ordering by time or severity is applied.
                foreach (MappedNode mappedNode in conditions)
                {                  
                    // The cast cannot fail here because only ConditionModel instances were added
                    // to the list above.
                    ConditionModel model = mappedNode.Mapping.Instance as ConditionModel;
                    GenericEvent e = null;

                    // The per-node lock keeps the model from changing while its snapshot event is
                    // built; m_lock is not held at this point, so the two locks are never nested
                    // here.
                    lock (mappedNode.Lock)
                    {
                        // The true argument is passed the same way as when a comment is added, so
                        // the event describes the condition's current state rather than a new
                        // occurrence.
                        e = model.CreateEvent(Server.FilterManager, true);
                    }

                    // A null event means the model produced nothing to report, and the callback is
                    // skipped for that condition.
                    if (e != null)
                    {
                        // Refresh events are delivered under the server's default request context
                        // rather than the caller's, and the final false is passed on every
                        // replayed event.
                        callback.Invoke(Server.DefaultRequestContext, itemHandle, e, false);
                    }
                }
            }
        }
        #endregion

        #region IEventManager Members
        /// <summary>
        /// Registers a notifier and the node which is notifies about.
        /// </summary>
        /// <param name="notifierId">The node id of the notifier.</param>
        /// <param name="manager">The NodeManager that will deliver the events to the Server SDK.</param>
        public void AddNotifier(NodeId notifierId, IEventManager manager)
        {
            // Registration is delegated to the notifier table; this method performs no checks of
            // its own.
            m_notifiers.AddNotifier(notifierId, manager);
        }

        /// <summary>
        /// Removes a notifier.
        /// </summary>
        /// <param name="notifierId">The node id of the notifier.</param>
        /// <param name="manager">The node manager that owns the notifier.</param>
        public void RemoveNotifier(NodeId notifierId, IEventManager manager)
        {
            m_notifiers.RemoveNotifier(notifierId, manager);
        }

        /// <summary>
        /// Called when an event is generated.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="e">The event to report.</param>
        public virtual void ReportEvent(NodeId notifierId, GenericEvent e)
        {
            // Events without an identifier are rejected so that clients can refer to a specific
            // occurrence, for example when acknowledging or commenting on it.
            if (e.EventId == null || e.EventId.Length == 0)
            {
                throw new ArgumentNullException(nameof(e), "An event must have a unique identifier assigned before it can be reported.");
            }

            // DateTime.MinValue is treated as an unset time; any other value is accepted as given.
            if (e.Time == DateTime.MinValue)
            {
                throw new ArgumentNullException(nameof(e), "An event must have a time assigned before it can be reported.");
            }

            // The checks above run before delivery, so an invalid event reaches no subscriber.
            m_notifiers.ReportEvent(notifierId, e);
        }

        /// <summary>
        /// Called after an event subscription was created.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="monitoredItem">The monitored item.</param>
        public virtual void OnMonitoringStarted(NodeId notifierId, EventMonitoredItem monitoredItem)
        {
            // Base implementation does nothing; subclasses override it to react to new event
            // subscriptions.
            return;
        }

        /// <summary>
        /// Called after an event subscription was modified.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="monitoredItem">The monitored item.</param>
        public virtual void OnMonitoringModified(NodeId notifierId, EventMonitoredItem monitoredItem)
        {
            return;
        }

        /// <summary>
        /// Called after an event subscription was deleted.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="monitoredItem">The monitored item.</param>
        public virtual void OnMonitoringStopped(NodeId notifierId, EventMonitoredItem monitoredItem)
        {
            return;
        }

        /// <summary>
        /// Called to generate refresh events.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="itemHandle">The monitored item handle.</param>
        /// <param name="callback">The callback.</param>
        public virtual void OnConditionRefresh(NodeId notifierId, MonitoredItemHandle itemHandle, EventNotificationEventHandler callback)
        {
            // The base implementation produces no refresh events; the private CreateRefreshEvents
            // helper is not called from here.
            return;
        }
        #endregion

        #region IConditionMethods Members
        /// <summary>
        /// Called when a Condition.Enable method is called.
        /// </summary>
        public virtual StatusCode Enable(RequestContext context, ConditionModel model)
        {
            // Condition methods other than AddComment are refused by default; a subclass must
            // override them to allow the action.
            return StatusCodes.BadUserAccessDenied;
        }

        /// <summary>
        /// Called when a Condition.Disable method is called.
        /// </summary>
        public virtual StatusCode Disable(RequestContext context, ConditionModel model)
        {
            return StatusCodes.BadUserAccessDenied;
        }

        /// <summary>
        /// Called when a Condition.AddComment method is called.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="model">The model.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="comment">The comment.</param>
        public virtual StatusCode AddComment(RequestContext context, ConditionModel model, byte[] eventId, LocalizedText comment)
        {
            // The comment is recorded before the event is created, so the reported event carries
            // the new comment.
            model.AddComment(context, eventId, comment);

            // report event that comment was added.
            GenericEvent e = model.CreateEvent(context.Server.FilterManager, true);
            // The event is reported for the condition's source node, so it reaches the subscribers
            // of that node's notifiers.
            context.Server.ReportEvent(model.SourceNode, e);
            return StatusCodes.Good;
        }
        #endregion

        #region IAcknowledgeableConditionMethods Members
        /// <summary>
        /// Called when a AcknowledgeableCondition.Acknowledge method is called.
        /// </summary>
        /// <param name="context">The context of the request.</param>
        /// <param name="model">The model.</param>
        /// <param name="eventId">The ID of the event being acknowledged/confirmed.</param>
        /// <param name="comment">The comments to accompany the acknowledge/confirm.</param>        
        public virtual StatusCode Acknowledge(RequestContext context, AcknowledgeableConditionModel model, byte[] eventId, LocalizedText comment)
        {
            return StatusCodes.BadUserAccessDenied;
        }

        /// <summary>
        /// Called when a AcknowledgeableCondition.Confirm method is called.
        /// </summary>
        /// <param name="context">The context of the request.</param>
        /// <param name="model">The model.</param>
        /// <param name="eventId">The ID of the event being acknowledged/confirmed.</param>
        /// <param name="comment">The comments to accompany the acknowledge/confirm.</param>  
        public virtual StatusCode Confirm(RequestContext context, AcknowledgeableConditionModel model, byte[] eventId, LocalizedText comment)
        {
            return StatusCodes.BadUserAccessDenied;
        }
        #endregion

        #region IShelvedStateMachineMethods Members
        /// <summary>
        /// Called when a ShelvedStateMachineType.OneShotShelve method is called.
        /// </summary>
        /// <param name="context">The context of the request.</param>
        /// <param name="model">The model.</param>        
        public StatusCode OneShotShelve(RequestContext context, ShelvedStateMachineModel model)
        {
            return StatusCodes.BadUserAccessDenied;
        }

        /// <summary>
        /// Called when a ShelvedStateMachineType.TimedShelve method is called.
        /// </summary>
        /// <param name="context">The context of the request.</param>
        /// <param name="model">The model.</param>        
        /// <param name="shelvingTime">The time that shelving should last once used.</param>
        public StatusCode TimedShelve(RequestContext context, ShelvedStateMachineModel model, double shelvingTime)
        {
            return StatusCodes.BadUserAccessDenied;
        }

        /// <summary>
        /// Called when a ShelvedStateMachineType.Unshelve method is called.
        /// </summary>
        /// <param name="context">The context of the request.</param>
        /// <param name="model">The model.</param>        
        public StatusCode Unshelve(RequestContext context, ShelvedStateMachineModel model)
        {
            return StatusCodes.BadUserAccessDenied;
        }
        #endregion

        #region IHistoryEventManager Members
        /// <summary>
        /// Called to complete a StartEventMonitoring transaction.
        /// </summary>
        /// <param name="transaction">The transaction handle.</param>
        /// <returns>The results.</returns>
        protected virtual void FinishStartEventMonitoringTransaction(TransactionHandle transaction)
        {
            // The cast assumes the transaction was created as an EventTransactionHandle; any other
            // type throws InvalidCastException.
            EventTransactionHandle handle = (EventTransactionHandle)transaction;

            // The per-item lists are taken from the transaction handle in the order the items were
            // added, so index ii refers to the same item in every list.
            StartEventMonitoring(
                transaction.Context,
                transaction,
                handle.NotifierHandles,
                handle.GetList<uint>(),
                handle.GetList<MonitoredItemCreateRequest>(),
                handle.GetList<EventNotificationEventHandler>());
        }

        /// <summary>
        /// Called to start a monitored item that monitors a notifier for events.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifierHandle">The notifier handle.</param>
        /// <param name="monitoredItemId">The monitored item id.</param>
        /// <param name="settings">The monitoring parameters.</param>        
        /// <returns>The results.</returns>
        protected virtual EventMonitoringResult StartEventMonitoring(
            RequestContext context,
            NotifierHandle notifierHandle,
            uint monitoredItemId,
            MonitoredItemCreateRequest settings,
            EventNotificationEventHandler callback)
        {
            // Validation runs before anything is registered, so a rejected request leaves no
            // monitored item behind.
            EventMonitoringResult result = ValidateEventMonitoringRequest(context, notifierHandle, settings.ItemToMonitor, settings.RequestedParameters);

            // check for an error.
            if (StatusCode.IsBad(result.StatusCode))
            {
                return result;
            }

            // The item handle pairs the notifier with the client's monitored item id; the same
            // pair is needed later to modify or remove the item.
            m_notifiers.AddMonitoredItem(
                context,
                notifierHandle.NodeId,
                new MonitoredItemHandle(notifierHandle, monitoredItemId),
                settings.MonitoringMode,
                settings.RequestedParameters,
                callback);

            return result;
        }

        /// <summary>
        /// Called to start a monitored items that monitor notifiers for events.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifierHandles">The notifier handles.</param>
        /// <param name="monitoredItemIds">The monitored item ids.</param>
        /// <param name="settings">The monitoring parameters.</param>    
        protected virtual void StartEventMonitoring(
            RequestContext context,
            TransactionHandle transaction,
            IList<NotifierOperationHandle> notifierHandles,
            IList<uint> monitoredItemIds,
            IList<MonitoredItemCreateRequest> settings,
            IList<EventNotificationEventHandler> callbacks)
        {
            EventTransactionHandle handle = (EventTransactionHandle)transaction;

            // The base batch implementation answers every item with BadNodeIdUnknown and reports
            // each one through the transaction callback; subclasses override it to accept items.
            for (int ii = 0; ii < notifierHandles.Count; ii++)
            {
                // report the failure of the individual items.
                EventMonitoringResult result = new EventMonitoringResult();
                result.StatusCode = StatusCodes.BadNodeIdUnknown;

                ((StartEventMonitoringCompleteEventHandler)transaction.Callback)(
                    handle.NotifierHandles[ii],
                    transaction.CallbackData,
                    new MonitoredItemHandle(handle.NotifierHandles[ii].NotifierHandle, monitoredItemIds[ii]),
                    result,
                    false);
            }
        }

        /// <summary>
        /// Validates an event monitoring request.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifierHandle">The notifier handle.</param>
        /// <param name="itemToMonitor">The item to monitor.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns>The results.</returns>
        protected EventMonitoringResult ValidateEventMonitoringRequest(
            RequestContext context,
            NotifierHandle notifierHandle,
            ReadValueId itemToMonitor,
            MonitoringParameters parameters)
        {
            // create the result.
            EventMonitoringResult result = new EventMonitoringResult();
            // Queue size and discard policy are echoed back unchanged, and the sampling interval
            // is revised to 0 because event items are not sampled.
            result.ClientHandle = parameters.ClientHandle;
            result.RevisedQueueSize = parameters.QueueSize;
            result.DiscardOldest = parameters.DiscardOldest;
            result.RevisedSamplingInterval = 0;

            // get the event filter.
            EventFilter filter = ExtensionObject.GetObject<EventFilter>(parameters.Filter);

            // check for missing filter.
            if (filter == null)
            {
                // An event subscription must carry an EventFilter; a missing filter or a different
                // filter type ends up here.
                result.StatusCode = StatusCodes.BadEventFilterInvalid;
                return result;
            }

            // validate the filter.
            EventFilterResult filterResult = null;
            // The filter result is returned even on failure, so the client can see which clause
            // was rejected.
            StatusCode error = this.Server.FilterManager.ValidateFilter(context, filter, out filterResult);

            // check for a validation error.
            if (StatusCode.IsBad(error))
            {
                result.StatusCode = error;
                result.FilterResult = filterResult;
                return result;
            }

            // set filter.
            result.Filter = filter;
            // This tells the SDK to apply the filter to each event itself, so this manager does
            // not need to evaluate where clauses.
            result.SdkMustApplyFilter = true;
            result.FilterResult = filterResult;
            
            // done.
            return result;
        }

        /// <summary>
        /// Called to complete a ModifyEventMonitoring transaction.
        /// </summary>
        /// <param name="transaction">The transaction handle.</param>
        /// <returns>The results.</returns>
        protected virtual void FinishModifyEventMonitoringTransaction(TransactionHandle transaction)
        {
            EventTransactionHandle handle = (EventTransactionHandle)transaction;

            ModifyEventMonitoring(
                transaction.Context,
                transaction,
                handle.ItemHandles,
                handle.GetList<MonitoredItemModifyRequest>());
        }

        /// <summary>
        /// Called to modify a monitored items that monitors a node for events.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="itemHandle">The handle.</param>        
        /// <param name="settings">The settings.</param>
        /// <returns>The results.</returns>
        protected virtual EventMonitoringResult ModifyEventMonitoring(
            RequestContext context,
            MonitoredItemOperationHandle itemHandle,
            MonitoredItemModifyRequest settings)
        {
            // Modify requests carry no item to monitor, so null is passed; the validator does not
            // read that argument.
            EventMonitoringResult result = ValidateEventMonitoringRequest(context, itemHandle.NotifierHandle, null, settings.RequestedParameters);

            // check for an error.
            if (StatusCode.IsBad(result.StatusCode))
            {
                return result;
            }

            // Parameters are only changed after the new filter has passed validation, so a bad
            // modify leaves the existing item as it was.
            m_notifiers.ModifyMonitoredItem(context, itemHandle.NodeId, itemHandle.ItemHandle, settings.RequestedParameters);
            
            // done.
            return result;
        }

        /// <summary>
        /// Called to modify monitored items that monitors nodes for events.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="itemHandles">The handles.</param>
        /// <param name="settings">The settings.</param>
        protected virtual void ModifyEventMonitoring(
            RequestContext context,
            TransactionHandle transaction,
            IList<MonitoredItemOperationHandle> itemHandles,
            IList<MonitoredItemModifyRequest> settings)
        {
            EventTransactionHandle handle = (EventTransactionHandle)transaction;

            // The base batch modify rejects every item with BadMonitoredItemIdInvalid.
            for (int ii = 0; ii < itemHandles.Count; ii++)
            {
                EventMonitoringResult result = new EventMonitoringResult();
                result.StatusCode = StatusCodes.BadMonitoredItemIdInvalid;

                ((ModifyEventMonitoringCompleteEventHandler)transaction.Callback)(itemHandles[ii], transaction.CallbackData, result, false);
            }
        }

        /// <summary>
        /// Called to complete a StopEventMonitoring transaction.
        /// </summary>
        /// <param name="transaction">The transaction handle.</param>
        /// <returns>The results.</returns>
        protected virtual void FinishStopEventMonitoringTransaction(TransactionHandle transaction)
        {
            EventTransactionHandle handle = (EventTransactionHandle)transaction;

            StopEventMonitoring(
                transaction.Context,
                transaction,
                handle.ItemHandles,
                handle.GetList<MonitoredItemModifyRequest>());
        }

        /// <summary>
        /// Removes a monitor for changes to a event.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="itemHandle">The handle.</param>
        protected virtual StatusCode? StopEventMonitoring(
            RequestContext context,
            MonitoredItemOperationHandle itemHandle)
        {
            // The item is always reported as removed with Good; the notifier table's outcome is
            // not examined.
            m_notifiers.RemoveMonitoredItem(context, itemHandle.ItemHandle.NodeId, itemHandle.ItemHandle);
            return StatusCodes.Good;
        }

        /// <summary>
        /// Called to stop a monitored items that monitors notifiers for events.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="itemHandles">The item handles.</param>
        /// <param name="settings">The settings.</param>
        protected virtual void StopEventMonitoring(
            RequestContext context,
            TransactionHandle transaction,
            IList<MonitoredItemOperationHandle> itemHandles,
            IList<MonitoredItemModifyRequest> settings)
        {
            EventTransactionHandle handle = (EventTransactionHandle)transaction;

            // The base batch stop rejects every item with BadMonitoredItemIdInvalid, which keeps
            // it consistent with the batch start that never creates items.
            for (int ii = 0; ii < itemHandles.Count; ii++)
            {
                StatusCode error = StatusCodes.BadMonitoredItemIdInvalid;
                ((StopMonitoringCompleteEventHandler)transaction.Callback)(itemHandles[ii], transaction.CallbackData, error, false);
            }
        }

        /// <summary>
        /// Called to complete a SetEventMonitoringMode transaction.
        /// </summary>
        /// <param name="transaction">The transaction handle.</param>
        /// <returns>The results.</returns>
        protected virtual void FinishSetEventMonitoringModeTransaction(TransactionHandle transaction)
        {
            EventTransactionHandle handle = (EventTransactionHandle)transaction;

            SetEventMonitoringMode(
                transaction.Context,
                transaction,
                handle.ItemHandles,
                handle.GetList<MonitoringMode>());
        }

        /// <summary>
        /// Changes the monitoring mode for an event monitored item.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="itemHandle">The handle.</param>
        /// <param name="monitoringMode">The monitoring mode.</param>
        protected virtual StatusCode? SetEventMonitoringMode(
            RequestContext context,
            MonitoredItemOperationHandle itemHandle,
            MonitoringMode monitoringMode)
        {
            // The mode change is always reported as Good, whatever the notifier table does with
            // it.
            m_notifiers.SetMonitoringMode(context, itemHandle.ItemHandle.NotifierHandle.NodeId, itemHandle.ItemHandle, monitoringMode);
            return StatusCodes.Good;
        }

        /// <summary>
        /// Called to modify monitored items that monitors nodes for events.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="itemHandles">The item handles.</param>
        /// <param name="monitoringModes">The monitoring modes.</param>
        protected virtual void SetEventMonitoringMode(
            RequestContext context,
            TransactionHandle transaction,
            IList<MonitoredItemOperationHandle> itemHandles,
            IList<MonitoringMode> monitoringModes)
        {
            EventTransactionHandle handle = (EventTransactionHandle)transaction;

            // The base batch mode change rejects every item with BadMonitoredItemIdInvalid.
            for (int ii = 0; ii < itemHandles.Count; ii++)
            {
                StatusCode error = StatusCodes.BadMonitoredItemIdInvalid;
                ((SetMonitoringModeCompleteEventHandler)transaction.Callback)(itemHandles[ii], transaction.CallbackData, error, false);
            }
        }
        #endregion

        #region Protected Members
        /// <summary>
        /// Registers a notifier and its parents.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="parents">The parents.</param>
        protected void AddNotifier(NodeId notifierId, params NodeId[] parents)
        {            
            // add notifier.
            m_notifiers.AddNotifier(notifierId, parents);

            // nothing more to do if there are no parent notifiers.
            if (parents == null) return;

            // add a reverse reference from the root node manager to the node managers.
            foreach (NodeId parent in parents)
            {
                // ignore parents that are also handled by this node manager.
                if (NamespaceIndexes.Contains(parent.NamespaceIndex))
                {
                    // Parents in one of this manager's own namespaces are linked locally by the
                    // notifier table, so no root registration is needed for them.
                    continue;
                }

                // External parents are registered with the root node manager so that events raised
                // here also reach subscribers of those parents, for example the Server object.
                Server.RootNodeManager.AddNotifier(parent, this);
            }
        }

        /// <summary>
        /// Returns true if the node is notified about by the notifier.
        /// </summary>
        /// <param name="notifierHandle">The notifier handle.</param>
        /// <param name="sourceId">The node id to lookup.</param>
        /// <returns>True if the node is notified about by the notifier.</returns>
        protected bool IsNotifierForSource(NotifierHandle notifierHandle, NodeId sourceId)
        {
            return m_notifiers.IsNotifierForSource(notifierHandle, sourceId);
        }
        #endregion

        #region IMethodManager Members
        /// <summary>
        /// Initializes a new batch of Call operations.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="totalItemCountHint">The total item count hint.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="callbackData">The callback data.</param>
        /// <param name="handle">The  handle to the batch transaction.</param>            
        public virtual StatusCode BeginCallTransaction(RequestContext context, uint totalItemCountHint, CallCompleteEventHandler callback, object callbackData, out TransactionHandle handle)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginCallTransaction()");
            }

            try
            {
                // Calls are queued on this handle by BeginCall and run only when
                // FinishCallTransaction is called.
                handle = new CallTransactionHandle(context, callback, callbackData);
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginCallTransaction()");
                }
            }
        }

        /// <summary>
        /// Called to process an Call operation asynchronously.
        /// </summary>
        /// <param name="methodHandle">The method operation handle.</param>
        /// <param name="inputArguments">The input arguments.</param>
        public virtual StatusCode BeginCall(MethodOperationHandle methodHandle, IList<Variant> inputArguments)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginCall()");
            }

            try
            {
                // validate parameters.
                if (methodHandle == null)
                {
                    throw new ArgumentNullException("methodHandle");
                }

                // A handle routed to another manager would be queued in the wrong transaction, so
                // it is rejected here.
                if (methodHandle.MethodManager != this)
                {
                    throw new ArgumentException("MethodOperationHandle passed to wrong IMethodManager", "methodHandle");
                }

                CallTransactionHandle transaction = methodHandle.Transaction as CallTransactionHandle;

                // Once a transaction is done, no further calls may be added to it.
                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for MethodOperationHandle is not valid.", "methodHandle");
                }

                // The handle and its arguments are added as a pair, so both lists stay
                // index-aligned for FinishCallTransaction.
                transaction.MethodHandles.Add(methodHandle);
                transaction.InputArguments.Add(inputArguments);

                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginCall()");
                }
            }
        }

        /// <summary>
        /// Called when the server is ready to process the batch of calls.
        /// </summary>
        /// <param name="transaction">The batch transaction.</param>
        /// <remarks>
        /// This method should be overridden if asynchronous behavior is required. Implementations
        /// should save the pending operations and call CallComplete for each operation in the same
        /// order.
        /// </remarks>
        public virtual void FinishCallTransaction(TransactionHandle transaction)
        {
            // The cast uses as, so a transaction of another type leaves handle null and fails at
            // the next line.
            CallTransactionHandle handle = transaction as CallTransactionHandle;

            for (int ii = 0; ii < handle.MethodHandles.Count; ii++)
            {
                // Each call runs as its own thread-pool item, so completions may come back in any
                // order rather than in request order.
                Server.RunInThreadPool(CallMethodInThreadPool, new object[] { transaction, handle.MethodHandles[ii], handle.InputArguments[ii] });
            }
        }

        /// <summary>
        /// Calls a method in a threadpool.
        /// </summary>    
        private void CallMethodInThreadPool(object data, StatusCode error)
        {
            // The array layout (transaction, method handle, arguments) must match the order used
            // in FinishCallTransaction.
            object[] args = (object[])data;
            
            CallTransactionHandle transaction = (CallTransactionHandle)args[0];
            MethodOperationHandle handle = (MethodOperationHandle)args[1];
            IList<Variant> inputArguments = (IList<Variant>)args[2];

            try
            {
                CallMethodResult result = CallMethod(transaction.Context, handle.MethodHandle, inputArguments);
                ((CallCompleteEventHandler)transaction.Callback)(handle, transaction.CallbackData, result, false);
            }
            catch (Exception e)
            {
                // Any exception is turned into a BadUnexpectedError result, so the callback is
                // still invoked once for every call.
                CallMethodResult error2 = new CallMethodResult();
                error2.StatusCode = new StatusCode(e, StatusCodes.BadUnexpectedError, e.Message);
                ((CallCompleteEventHandler)transaction.Callback)(handle, transaction.CallbackData, error2, false);
            }
        }

        /// <summary>
        /// Gets the dispatcher.
        /// </summary>            
        /// <param name="context">The context.</param>
        /// <param name="methodHandle">Handle of the method.</param>
        /// <returns></returns>
        protected virtual CallMethodEventHandler GetMethodDispatcher(RequestContext context, MethodHandle methodHandle)
        {
            return null;
        }

        /// <summary>
        /// Calls a method on an object.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="methodHandle">The method handle.</param>
        /// <param name="inputArguments">The input arguments.</param>
        /// <returns>The call result.</returns>
        protected CallMethodResult CallMethod(RequestContext context, MethodHandle methodHandle, IList<Variant> inputArguments)
        {
            // The access check is skipped when no user access manager is attached to the method
            // handle.
            if (methodHandle.UserAccessManager != null)
            {
                if (!methodHandle.UserAccessManager.HasAccess(context, methodHandle))
                {
                    return new CallMethodResult() { StatusCode = StatusCodes.BadUserAccessDenied };
                }
            }
            
            // invoke the method.
            List<StatusCode> inputResults = null;
            List<Variant> outputArguments = null;
            StatusCode error = this.CallMethod(context, methodHandle, inputArguments, out inputResults, out outputArguments);

            // create result.
            CallMethodResult result = new CallMethodResult();
            result.StatusCode = error;

            // Per-argument results are returned only when the overall code is BadInvalidArgument,
            // so clients see them only for argument errors.
            if (error == StatusCodes.BadInvalidArgument && inputResults != null)
            {
                result.InputArgumentResults = new StatusCodeCollection(inputResults);
            }

            // Output arguments are returned only on success; on failure any partially filled
            // outputs are dropped.
            if (error.IsGood() && outputArguments != null)
            {
                result.OutputArguments = new VariantCollection(outputArguments);
            }

            // done.
            return result;
        }

        /// <summary>
        /// Invokes a method.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="methodHandle">The handle for the parent object and method.</param>
        /// <param name="inputArguments">The arguments.</param>
        /// <param name="inputArgumentResults">Any error(s) that occured while processed the input arguments.</param>
        /// <param name="outputArguments">The output argument.</param>
        /// <returns>The call result.</returns>
        protected virtual StatusCode CallMethod(
            RequestContext context,
            MethodHandle methodHandle,
            IList<Variant> inputArguments,
            out List<StatusCode> inputArgumentResults,
            out List<Variant> outputArguments)
        {
            // Both outputs are cleared first so that every early return leaves them null.
            inputArgumentResults = null;
            outputArguments = null;

            // read the input arguments.
            Argument[] inputMetadata = Server.InternalClient.ReadValue<Argument[]>(context, methodHandle.MethodId, (QualifiedName)"InputArguments");

            // get the number of defined arguments.
            if (inputMetadata != null)
            {
                // check for missing arguments.
                if (inputMetadata.Length > inputArguments.Count)
                {
                    // Count checks run before type checks; for example 3 declared arguments with 2
                    // supplied returns BadArgumentsMissing without checking any types.
                    return new StatusCode(StatusCodes.BadArgumentsMissing, "BadArgumentsMissing. Expected {0} arguments; got {1}.", inputMetadata.Length, inputArguments.Count);
                }

                // check for extra arguments.
                if (inputMetadata.Length < inputArguments.Count)
                {
                    return new StatusCode(StatusCodes.BadTooManyArguments, "BadTooManyArguments. Expected {0} arguments; got {1}.", inputMetadata.Length, inputArguments.Count);
                }
            }

            // verify arguments.
            bool argumentError = false;
            // One result is added per supplied argument, in order, so index ii in this list
            // matches input ii.
            inputArgumentResults = new List<StatusCode>();

            StringBuilder builder = new StringBuilder();

            for (int ii = 0; ii < inputArguments.Count; ii++)
            {
                // inputs are not expected if there is no argument metadata.
                if (inputMetadata == null || ii >= inputMetadata.Length)
                {
                    // With no InputArguments metadata, every supplied argument is rejected as
                    // invalid.
                    inputArgumentResults.Add(StatusCodes.BadInvalidArgument);
                    argumentError = true;
                    continue;
                }

                // verify datatype of input argument.
                TypeInfo actualTypeInfo = TypeUtils.IsInstanceOfDataType(inputArguments[ii].Value, inputMetadata[ii].DataType, inputMetadata[ii].ValueRank, this.Server.NamespaceUris, this.Server.TypeManager);

                if (actualTypeInfo == null)
                {
                    inputArgumentResults.Add(StatusCodes.BadTypeMismatch);
                    argumentError = true;

                    string dataTypeName = null;
                    // The BrowseName of the data type is used in the message when it can be read;
                    // otherwise the name of the built-in type is used.
                    NodeMetadata metadata = this.Server.InternalClient.GetNodeMetadata(context, inputMetadata[ii].DataType, NodeMetadataMask.BrowseName, NodeClass.DataType);
                    if (metadata != null)
                    {
                        dataTypeName = metadata.BrowseName.Name;
                    }
                    else
                    {
                        dataTypeName = TypeUtils.GetBuiltInType(inputMetadata[ii].DataType, this.Server.TypeManager).ToString();
                    }

                    // For example, a scalar Double argument sent as a string array reads "expects
                    // a Double got a String[]".
                    builder.AppendFormat(
                        "BadInvalidArgument: '{0}' expects a {1}{2} got a {3}{4}. ",
                        inputMetadata[ii].Name,
                        dataTypeName,
                        (inputMetadata[ii].ValueRank == ValueRanks.Scalar) ? "" : "[]",
                        inputArguments[ii].DataType,
                        (inputArguments[ii].ArrayLength == -1) ? "" : "[]");

                    // Checking continues after a mismatch so that every bad argument gets its own
                    // result and message.
                    continue;
                }

                inputArgumentResults.Add(StatusCodes.Good);
            }

            // return error.
            if (argumentError)
            {
                // All collected messages are joined into one status text.
                return new StatusCode(StatusCodes.BadInvalidArgument, builder.ToString());
            }

            // read the output arguments.
            outputArguments = null;
            Argument[] outputMetadata = Server.InternalClient.ReadValue<Argument[]>(context, methodHandle.MethodId, (QualifiedName)"OutputArguments");

            // get the number of defined arguments.
            if (outputMetadata != null)
            {
                // Outputs are filled with type defaults first, so the dispatcher only needs to set
                // the values it produces.
                outputArguments = new List<Variant>(outputMetadata.Length);

                for (int ii = 0; ii < outputMetadata.Length; ii++)
                {
                    // check if a value for the argument was supplied.
                    object defaultValue = TypeUtils.GetDefaultValue(outputMetadata[ii].DataType, outputMetadata[ii].ValueRank, this.Server.TypeManager);
                    outputArguments.Add(new Variant(defaultValue, null));
                }
            }

            // dispatch to handler.
            if (methodHandle.Dispatcher == null)
            {
                // Arguments are fully validated before this check, so a method with no dispatcher
                // still reports argument errors first.
                return StatusCodes.BadNotImplemented;
            }

            return methodHandle.Dispatcher(context, methodHandle, inputArguments, inputArgumentResults, outputArguments);
        }
        #endregion
    }
    #endregion
}
