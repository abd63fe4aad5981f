using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{   
    /// <summary>
    /// Provides methods used by the Server Model Manager to support event notifications.
    /// </summary>
    public interface IEventManager
    {
        /// <summary>
        /// Begins a transaction that creates monitored items that subscribe to events.
        /// </summary>     
        /// <param name="context">The context.</param>
        /// <param name="totalItemCountHint">The total number of items in the transaction.</param>
		/// <param name="transactionType">The transaction type.</param>
        /// <param name="callback">The callback to use when asynchronous operations complete.</param>
        /// <param name="callbackData">The callback data to return to the callback.</param>
        /// <param name="handle">The handle for the transaction.</param>
        StatusCode BeginEventTransaction(
            RequestContext context,
            uint totalItemCountHint,
			TransactionType transactionType,
            Delegate callback,
            object callbackData,
            out TransactionHandle handle);

        /// <summary>
        /// Called when transaction ends.
        /// </summary>
        /// <param name="transaction">The transaction to finish.</param>
        void FinishEventTransaction(TransactionHandle transaction);

        /// <summary>
        /// Called when event monitoring transaction is starting.
        /// </summary>     
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="monitoredItemId">The monitored item id.</param>
        /// <param name="callback">The callback to report notifications.</param>
        StatusCode BeginStartEventMonitoring(
            NotifierOperationHandle operationHandle,
            MonitoredItemCreateRequest settings,
            uint monitoredItemId,
            EventNotificationEventHandler callback);

        /// <summary>
        /// Called when monitoring transaction is ending.
        /// </summary>     
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="settings">The settings.</param>
        StatusCode BeginModifyEventMonitoring(
            MonitoredItemOperationHandle operationHandle,
            MonitoredItemModifyRequest settings);

        /// <summary>
        /// Called when monitoring stops.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        StatusCode BeginStopEventMonitoring(MonitoredItemOperationHandle operationHandle);

        /// <summary>
        /// Called when monitoring starts or stops.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="monitoringMode">The monitoring mode.</param>
        /// <param name="parameters">The monitoring parameters.</param>
        StatusCode BeginSetEventMonitoringMode(
            MonitoredItemOperationHandle operationHandle,
            MonitoringMode monitoringMode,
            MonitoringParameters parameters);

        /// <summary>
        /// Called when data monitoring has started for the item.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="itemHandle">The item handle.</param>
        /// <param name="parameters">The monitoring parameters.</param>
        /// <param name="callback">The callback to report notifications.</param>
        void EventMonitoringStarted(
            RequestContext context,
            NodeId notifierId, 
            MonitoredItemHandle itemHandle,
            MonitoringParameters parameters,
            EventNotificationEventHandler callback);

        /// <summary>
        /// Called when the data monitoring of an item has changed.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="itemHandle">The item handle.</param>
        /// <param name="parameters">The monitoring parameters.</param>
        void EventMonitoringModified(
            RequestContext context,
            NodeId notifierId, 
            MonitoredItemHandle itemHandle,
            MonitoringParameters parameters);

        /// <summary>
        /// Called when an item is deleted.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="itemHandle">The item handle.</param>
        void EventMonitoringStopped(
            RequestContext context,
            NodeId notifierId, 
            MonitoredItemHandle itemHandle);

        /// <summary>
        /// A monitored item created by a client has requested a condition refresh.
        /// </summary>
        /// <param name="context">The context for the copy operation.</param>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="itemHandle">The handle for the monitored item.</param>
        /// <param name="callback">The callback that will trigger the event.</param>
        void ConditionRefresh(RequestContext context, NodeId notifierId, MonitoredItemHandle itemHandle, EventNotificationEventHandler callback);
    }

    /// <summary>
    /// Provides methods used by the Server Model Manager to support event notifications that can be attached to other event managers.
    /// </summary>
    public interface IEventManagerEx : IEventManager
    {
        /// <summary>
        /// Registers an EventManager for a notifier that was not declared in the model.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="manager">The manager.</param>
        void AddNotifier(NodeId notifierId, IEventManager manager);

        /// <summary>
        /// Unregisters an EventManager for a notifier that was not declared in the model.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="manager">The manager.</param>
        void RemoveNotifier(NodeId notifierId, IEventManager manager);

        /// <summary>
        /// Reports an event generated by the node.
        /// </summary>
        /// <param name="notifierId">The notifier id.</param>
        /// <param name="e">The event.</param>
        void ReportEvent(NodeId notifierId, GenericEvent e);
    }
}
