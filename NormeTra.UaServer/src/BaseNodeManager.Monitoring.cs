#region Using Directives

using System;
using System.Collections.Generic;

using NormeTra.UaBase;

#endregion

namespace NormeTra.UaServer
{
   /// <summary>
   /// A base implementation of a node manager that implements IIOManager.
   /// </summary>
   public partial class BaseNodeManager : IAdvancedNodeManager
   {
      #region Monitoring Management
      /// <summary>
      /// Starts monitoring the specified node.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="itemHandle">The item handle.</param>
      /// <param name="settings">The monitoring request.</param>
      /// <param name="callback">The callback.</param>
      /// <returns>The result, or null if the node is not handled here.</returns>
      protected virtual DataMonitoringResult StartDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemCreateRequest settings, DataChangeEventHandler callback)
      {
         // Routes by node handle type: 0 is served from in-memory monitored item lists, while 1
         // and 2 go to the shared sampling manager. Any other type returns null, which callers
         // read as not handled here, so the request falls back to the batched transaction path.
         NodeAttributeHandle nodeHandle = itemHandle.NodeHandle;

         // validate request.
         DataMonitoringResult result = Server.ValidateDataMonitoringRequest(context, nodeHandle, settings.ItemToMonitor, settings.RequestedParameters, null);

         // report an error.
         if (result.StatusCode.IsBad())
         {
            // A bad validation result is returned as is, so no monitored item is created and no
            // initial value is read for a rejected request.
            return result;
         }

         // save in memory item.
         if (nodeHandle.Type == NodeHandleType.Internal)
         {
            return StartDataMonitoringInMemoryNode(context, itemHandle, settings, callback, result);
         }

         // handle sampling items.
         if (nodeHandle.Type == NodeHandleType.InternalPolled || nodeHandle.Type == NodeHandleType.ExternalPolled)
         {
            return StartDataMonitoringSampledNode(context, itemHandle, settings, callback, result);
         }

         // revert to defaults.
         return null;
      }

      /// <summary>
      /// Completes the start of monitoring for the items left in a transaction.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="transaction">The transaction.</param>
      /// <param name="operationHandles">The operation handles.</param>
      /// <param name="monitoredItemIds">The monitored item ids.</param>
      /// <param name="settings">The monitoring requests.</param>
      /// <param name="callback">The callbacks.</param>
      protected virtual void StartDataMonitoring(
         RequestContext context,
         TransactionHandle transaction,
         IList<NodeAttributeOperationHandle> operationHandles,
         IList<uint> monitoredItemIds,
         IList<MonitoredItemCreateRequest> settings,
         IList<DataChangeEventHandler> callback)
      {
         // The hard cast throws InvalidCastException if the handle is not a DataTransactionHandle.
         // The FinishXxx methods use 'as' instead and would fail later with a null reference.
         DataTransactionHandle _transaction = (DataTransactionHandle)transaction;

         // Every node left queued in the transaction is completed with BadNodeIdUnknown.
         // Subclasses that can serve these nodes must override this method, otherwise each queued
         // item fails. monitoredItemIds is indexed in parallel with NodeHandles, so both lists
         // must hold the same number of entries.
         for (int ii = 0; ii < _transaction.NodeHandles.Count; ii++)
         {
            ((StartDataMonitoringCompleteEventHandler)transaction.Callback)(
               _transaction.NodeHandles[ii],
               _transaction.CallbackData,
               new MonitoredItemHandle(_transaction.NodeHandles[ii].NodeHandle, monitoredItemIds[ii]),
               new DataMonitoringResult() { StatusCode = StatusCodes.BadNodeIdUnknown },
               false);
         }
      }
      #endregion

      #region Protected Member Functions
      #region InMemoryNode Management
      /// <summary>
      /// Starts monitoring an in-memory node.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="itemHandle">The item handle.</param>
      /// <param name="request">The monitoring request.</param>
      /// <param name="callback">The callback.</param>
      /// <param name="result">The validated result.</param>
      /// <returns></returns>
      protected DataMonitoringResult StartDataMonitoringInMemoryNode(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemCreateRequest request, DataChangeEventHandler callback, DataMonitoringResult result)
      {
         // start monitoring item.
         DataMonitoredItem item = CreateDataMonitoredItem(context, itemHandle, request, callback);

         // report the initial value.
         DataValue value = Read(context, itemHandle.NodeHandle, request.ItemToMonitor.IndexRange, request.ItemToMonitor.DataEncoding);

         // A null read means no initial value is sent. The item stays registered and reports only
         // later changes.
         if (value != null)
         {
            // The initial value goes through the client callback synchronously. An exception is
            // logged and swallowed so that a failing callback cannot undo an item that is already
            // registered.
            try
            {
               // The item's own handle is passed here, unlike the sampled path, which passes the
               // caller's handle.
               callback(context, item.ItemHandle, value, false);
            }
            catch (Exception e)
            {
               // Catching here keeps the monitoring result Good even when the initial notification
               // fails.
               TraceBase<TraceServerInternalModuleInfo>.Error(e, "Unexpected error reporting initial value.");
            }
         }

         // return success.
         return result;
      }
      #endregion

      #region SampledNode Management
      /// <summary>
      /// Starts monitoring the specified node.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="itemHandle">The item handle.</param>
      /// <param name="request">The monitoring request.</param>
      /// <param name="callback">The callback.</param>
      /// <param name="result">The validated result.</param>
      /// <returns></returns>
      protected DataMonitoringResult StartDataMonitoringSampledNode(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemCreateRequest request, DataChangeEventHandler callback, DataMonitoringResult result)
      {
         // create sampling server if necessary.
         if (m_samplingManager == null)
         {
            // The sampling manager is created lazily on first use. This check is not under m_lock,
            // so concurrent first calls could each create one, with the last assignment winning.
            m_samplingManager = new DataSamplingManager(m_server);
         }

         // read the initial value.
         DataValue value = Read(context, itemHandle.NodeHandle, request.ItemToMonitor.IndexRange, request.ItemToMonitor.DataEncoding);

         // handle the item.
         result.RevisedSamplingInterval = m_samplingManager.StartMonitoring(context, itemHandle, request, callback);

         // report the initial value.
         if (value != null)
         {
            try
            {
               // The initial value is read before StartMonitoring but delivered after it, so the
               // first sample from the sampling manager may reach the client before this initial
               // value.
               callback(context, itemHandle, value, false);
            }
            catch (Exception e)
            {
               // Exceptions are swallowed for the same reason as on the in-memory path: the item
               // is already registered with the sampling manager.
               TraceBase<TraceServerInternalModuleInfo>.Error(e, "Unexpected error reporting initial value.");
            }
         }

         // return success.
         return result;
      }
      #endregion

      #region ModifyMonitoring Management
      /// <summary>
      /// Completes a transaction that modifies data monitoring.
      /// </summary>
      /// <param name="transaction">The transaction to complete.</param>
      protected virtual void FinishModifyDataMonitoringTransaction(TransactionHandle transaction)
      {
         // With 'as', a transaction of another handle type gives null, and the access to
         // ItemHandles then throws NullReferenceException.
         DataTransactionHandle _transaction = transaction as DataTransactionHandle;

         // The queued modify requests are read back by type. Their order must match ItemHandles,
         // which holds because each Begin call adds the handle and its request together.
         ModifyDataMonitoring(
            transaction.Context,
            transaction,
            _transaction.ItemHandles,
            _transaction.GetList<MonitoredItemModifyRequest>());
      }

      /// <summary>
      /// Modifies monitoring of the specified node.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="itemHandle">The item handle.</param>
      /// <param name="settings">The monitoring settings.</param>
      /// <returns>The result, or null if the node is not handled here.</returns>
      protected virtual DataMonitoringResult ModifyDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemModifyRequest settings)
      {
         // validate request.
         DataMonitoringResult result = Server.ValidateDataMonitoringRequest(context, itemHandle.NodeHandle, null, settings.RequestedParameters, null);

         // report an error.
         if (result.StatusCode.IsBad())
         {
            // A bad status stops the request before the stored item is touched, so the old
            // sampling interval and queue size stay in effect.
            return result;
         }

         // modify in memory item.
         if (itemHandle.NodeHandle.Type == NodeHandleType.Internal)
         {
            // Only Type 0 is handled in memory; 1 and 2 use the sampling manager. Keep these
            // dispatch branches in step with StartDataMonitoring and StopDataMonitoring.
            return ModifyDataMonitoringInMemoryNode(context, itemHandle, settings, result);
         }

         // handle sampling items.
         if (itemHandle.NodeHandle.Type == NodeHandleType.InternalPolled || itemHandle.NodeHandle.Type == NodeHandleType.ExternalPolled)
         {
            // The sampled branch creates the sampling manager if it does not exist yet, so a
            // modify that arrives before any start still works.
            return ModifyDataMonitoringSampledNode(context, itemHandle, settings, result);
         }

         // revert to defaults.
         return null;
      }

      /// <summary>
      /// Completes the modification of monitoring for the items left in a transaction.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="transaction">The transaction.</param>
      /// <param name="operationHandles">The operation handles.</param>
      /// <param name="settings">The monitoring settings.</param>
      protected virtual void ModifyDataMonitoring(
         RequestContext context,
         TransactionHandle transaction,
         IList<MonitoredItemOperationHandle> operationHandles,
         IList<MonitoredItemModifyRequest> settings)
      {
         // The hard cast throws if the transaction is of another type. Unlike the start overload,
         // this loop iterates operationHandles rather than the transaction's own list.
         DataTransactionHandle _transaction = (DataTransactionHandle)transaction;

         // Every remaining item is failed with BadNodeIdUnknown. Subclasses that own these nodes
         // must override this method.
         for (int ii = 0; ii < operationHandles.Count; ii++)
         {
            ((ModifyDataMonitoringCompleteEventHandler)transaction.Callback)(
               operationHandles[ii],
               _transaction.CallbackData,
               new DataMonitoringResult() { StatusCode = StatusCodes.BadNodeIdUnknown },
               false);
         }
      }

      /// <summary>
      /// Modifies monitoring the specified node.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="itemHandle">The item handle.</param>
      /// <param name="settings">The monitoring request.</param>
      /// <returns></returns>
      private DataMonitoringResult ModifyDataMonitoringInMemoryNode(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemModifyRequest settings, DataMonitoringResult result)
      {
         // A null monitoring mode leaves the mode unchanged. This call returns null if the item id
         // is not found in the map, so the next line would throw.
         DataMonitoredItem item = ModifyDataMonitoredItem(context, itemHandle, null, settings.RequestedParameters.SamplingInterval);

         // The revised interval is the stored item's value after the update. A negative requested
         // interval leaves the old value in place and reports it back.
         result.RevisedSamplingInterval = item.SamplingInterval;
         // The queue size is echoed back unrevised, so no limit is enforced here.
         result.RevisedQueueSize = settings.RequestedParameters.QueueSize;

         return result;
      }

      /// <summary>
      /// Modifies monitoring the specified node.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="itemHandle">The item handle.</param>
      /// <param name="settings">The monitoring request.</param>
      /// <returns></returns>
      private DataMonitoringResult ModifyDataMonitoringSampledNode(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemModifyRequest settings, DataMonitoringResult result)
      {
         // create sampling server if necessary.
         if (m_samplingManager == null)
         {
            // The sampling manager is created lazily, with the same unsynchronized check as the
            // other sampled-node paths.
            m_samplingManager = new DataSamplingManager(m_server);
         }

         // The revised sampling interval is whatever the sampling manager decides for this item.
         result.RevisedSamplingInterval = m_samplingManager.ModifyMonitoring(context, itemHandle, settings);
         // As on the in-memory path, the requested queue size is returned unchanged.
         result.RevisedQueueSize = settings.RequestedParameters.QueueSize;

         return result;
      }
      #endregion

      #region StopMonitoring Management

      /// <summary>
      /// Completes a transaction that stops data monitoring.
      /// </summary>
      /// <param name="transaction">The transaction to complete.</param>
      protected virtual void FinishStopDataMonitoringTransaction(TransactionHandle transaction)
      {
         // 'as' gives null for a transaction of another type, and the access to ItemHandles then
         // throws.
         DataTransactionHandle _transaction = transaction as DataTransactionHandle;

         // Stop requests carry no extra payload, so only the item handles are passed on.
         StopDataMonitoring(
            transaction.Context,
            transaction,
            _transaction.ItemHandles);
      }

      /// <summary>
      /// Stops monitoring the specified node.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="itemHandle">The item handle.</param>
      /// <returns>The result, or null if the node is not handled here.</returns>
      protected virtual StatusCode? StopDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle)
      {
         // save in memory item.
         if (itemHandle.NodeHandle.Type == NodeHandleType.Internal)
         {
            // For an in-memory item this always reports Good, even when the item id was not
            // registered.
            return StopDataMonitoringInMemoryNode(context, itemHandle);
         }

         // handle sampling items.
         if (itemHandle.NodeHandle.Type == NodeHandleType.InternalPolled || itemHandle.NodeHandle.Type == NodeHandleType.ExternalPolled)
         {
            // The sampled path also reports Good unconditionally once StopMonitoring returns.
            return StopDataMonitoringSampledNode(context, itemHandle);
         }

         // revert to defaults.
         return null;
      }

      /// <summary>
      /// Completes stopping the monitoring for the items left in a transaction.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="transaction">The transaction.</param>
      /// <param name="operationHandles">The operation handles.</param>
      protected virtual void StopDataMonitoring(
         RequestContext context,
         TransactionHandle transaction,
         IList<MonitoredItemOperationHandle> operationHandles)
      {
         // The hard cast throws for a transaction of another type.
         DataTransactionHandle _transaction = (DataTransactionHandle)transaction;

         // Remaining items are completed with BadMonitoredItemIdInvalid, not BadNodeIdUnknown as
         // in the start and modify paths.
         for (int ii = 0; ii < operationHandles.Count; ii++)
         {
            ((StopMonitoringCompleteEventHandler)transaction.Callback)(
               operationHandles[ii],
               _transaction.CallbackData,
               StatusCodes.BadMonitoredItemIdInvalid,
               false);
         }
      }

      /// <summary>
      /// Stops monitoring an in-memory node.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="itemHandle">The item handle.</param>
      /// <returns></returns>
      private StatusCode StopDataMonitoringInMemoryNode(RequestContext context, MonitoredItemHandle itemHandle)
      {
         // stop monitoring item.
         RemoveDataMonitoredItem(context, itemHandle);

         // return success.
         return StatusCodes.Good;
      }

      /// <summary>
      /// Stops monitoring a sampled node.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="itemHandle">The item handle.</param>
      /// <returns></returns>
      private StatusCode StopDataMonitoringSampledNode(RequestContext context, MonitoredItemHandle itemHandle)
      {
         // create sampling server if necessary.
         if (m_samplingManager == null)
         {
            m_samplingManager = new DataSamplingManager(m_server);
         }

         // handle the item.
         m_samplingManager.StopMonitoring(context, itemHandle);

         // return success.
         return StatusCodes.Good;
      }
      #endregion

      #region SetMonitoringMode Management

      /// <summary>
      /// Completes a transaction that sets the data monitoring mode.
      /// </summary>
      /// <param name="transaction">The transaction to complete.</param>
      protected virtual void FinishSetDataMonitoringModeTransaction(TransactionHandle transaction)
      {
         // With 'as', a transaction of another type gives null, and the access to ItemHandles then
         // throws NullReferenceException.
         DataTransactionHandle _transaction = transaction as DataTransactionHandle;

         // The modes and parameters lists are read back by type in the order they were added. They
         // must align index for index with ItemHandles.
         SetDataMonitoringMode(
            transaction.Context,
            transaction,
            _transaction.ItemHandles,
            _transaction.GetList<MonitoringMode>(),
            _transaction.GetList<MonitoringParameters>());
      }

      /// <summary>
      /// Sets the monitoring mode for the specified node.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="itemHandle">The item handle.</param>
      /// <param name="monitoringMode">The monitoring mode.</param>
      /// <param name="parameters">The monitoring parameters.</param>
      /// <returns>The result, or null if the node is not handled here.</returns>
      protected virtual StatusCode? SetDataMonitoringMode(RequestContext context, MonitoredItemHandle itemHandle, MonitoringMode monitoringMode, MonitoringParameters parameters)
      {
         // save in memory item.
         if (itemHandle.NodeHandle.Type == NodeHandleType.Internal)
         {
            // The parameters argument is passed along but not used by the in-memory handler.
            return SetDataMonitoringModeInMemoryNode(context, itemHandle, monitoringMode, parameters);
         }

         // handle sampling items.
         if (itemHandle.NodeHandle.Type == NodeHandleType.InternalPolled || itemHandle.NodeHandle.Type == NodeHandleType.ExternalPolled)
         {
            // The sampled path changes only the monitoring mode; the parameters are ignored here
            // too.
            return SetDataMonitoringModeSampledNode(context, itemHandle, monitoringMode, parameters);
         }

         // revert to defaults.
         return null;
      }

      /// <summary>
      /// Completes setting the monitoring mode for the items left in a transaction.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="transaction">The transaction.</param>
      /// <param name="operationHandles">The operation handles.</param>
      /// <param name="monitoringModes">The monitoring modes.</param>
      /// <param name="parameters">The monitoring parameters.</param>
      protected virtual void SetDataMonitoringMode(
         RequestContext context,
         TransactionHandle transaction,
         IList<MonitoredItemOperationHandle> operationHandles,
         IList<MonitoringMode> monitoringModes,
         IList<MonitoringParameters> parameters)
      {
         // The hard cast throws if the transaction is of another type.
         DataTransactionHandle _transaction = (DataTransactionHandle)transaction;

         // Each queued item fails with BadMonitoredItemIdInvalid unless a subclass overrides this
         // method.
         for (int ii = 0; ii < operationHandles.Count; ii++)
         {
            ((SetMonitoringModeCompleteEventHandler)transaction.Callback)(
               operationHandles[ii],
               _transaction.CallbackData,
               StatusCodes.BadMonitoredItemIdInvalid,
               false);
         }
      }

      /// <summary>
      /// Sets the monitoring mode for an item.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="itemHandle">The item handle.</param>
      /// <param name="monitoringMode">The monitoring mode.</param>
      /// <returns></returns>
      private StatusCode SetDataMonitoringModeInMemoryNode(RequestContext context, MonitoredItemHandle itemHandle, MonitoringMode monitoringMode, MonitoringParameters parameters)
      {
         // modify monitoring mode.
         ModifyDataMonitoredItem(context, itemHandle, monitoringMode, -1);

         // return success.
         return StatusCodes.Good;
      }

      /// <summary>
      /// Sets the monitoring mode for an item.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="itemHandle">The item handle.</param>
      /// <param name="monitoringMode">The monitoring mode</param>
      /// <returns></returns>
      private StatusCode SetDataMonitoringModeSampledNode(RequestContext context, MonitoredItemHandle itemHandle, MonitoringMode monitoringMode, MonitoringParameters parameters)
      {
         // create sampling server if necessary.
         if (m_samplingManager == null)
         {
            // The sampling manager is created lazily, with the same unsynchronized null check as
            // elsewhere.
            m_samplingManager = new DataSamplingManager(m_server);
         }

         // start monitoring.
         m_samplingManager.SetMonitoringMode(context, itemHandle, monitoringMode);

         // return success.
         return StatusCodes.Good;
      }
      #endregion

      #region In-Memory Node Monitoring
      /// <summary>
      /// Called when a read of an in-memory node starts.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="nodeHandle">The node handle.</param>
      /// <param name="node">The node being read.</param>
      protected virtual void InMemoryNodeReadStarted(RequestContext context, NodeAttributeHandle nodeHandle, Node node)
      {
      }

      /// <summary>
      /// Called when a write to an in-memory node has completed.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="nodeHandle">The node handle.</param>
      /// <param name="node">The node written.</param>
      protected virtual void InMemoryNodeWriteCompleted(RequestContext context, NodeAttributeHandle nodeHandle, Node node)
      {
      }

      /// <summary>
      /// Called when monitoring of an in-memory node has started.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="nodeHandle">The in-memory node being monitored.</param>
      /// <param name="samplingInterval">The fastest requested sampling interval.</param>
      protected virtual void InMemoryNodeMonitoringStarted(RequestContext context, NodeAttributeHandle nodeHandle, double samplingInterval)
      {
      }

      /// <summary>
      /// Called when monitoring of an in-memory node has changed.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="nodeHandle">The in-memory node being monitored.</param>
      /// <param name="samplingInterval">The fastest requested sampling interval.</param>
      protected virtual void InMemoryNodeMonitoringModified(RequestContext context, NodeAttributeHandle nodeHandle, double samplingInterval)
      {
      }

      /// <summary>
      /// Called when monitoring of an in-memory node has stopped.
      /// </summary>
      /// <param name="context">The client context.</param>
      /// <param name="nodeHandle">The in-memory node no longer monitored.</param>
      protected virtual void InMemoryNodeMonitoringStopped(RequestContext context, NodeAttributeHandle nodeHandle)
      {
      }
      #endregion

      #region Data Change Subscription Support
      /// <summary>
      /// Creates a data monitored item.
      /// </summary>
      /// <param name="request">The request.</param>
      /// <param name="callback">The callback.</param>
      /// <returns>The new item.</returns>
      private DataMonitoredItem CreateDataMonitoredItem(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemCreateRequest request, DataChangeEventHandler callback)
      {
         // create the item.
         DataMonitoredItem item = new DataMonitoredItem(itemHandle, request, callback);

         // save the monitored item.
         NodeAttributeId id = new NodeAttributeId(itemHandle.NodeId, itemHandle.AttributeId);

         // test if any items are currently monitored.
         bool wasMonitored = false;
         // determine the new sampling interval.
         double requestedSamplingInterval = Double.MaxValue;

         // m_lock guards m_dataMonitoredItems and the per-node lists. The notification hooks are
         // called only after the lock is released.
         lock (m_lock)
         {
            List<DataMonitoredItem> items = null;

            // The first item for a node and attribute pair creates its list. The list is removed
            // again when its last item is deleted.
            if (!m_dataMonitoredItems.TryGetValue(id, out items))
            {
               m_dataMonitoredItems[id] = items = new List<DataMonitoredItem>();
            }

            // Items for one node and attribute pair share one list, and the node's effective
            // interval is the minimum across all of them.
            items.Add(item);

            // update the requested sampling intervals.
            for (int ii = 0; ii < items.Count; ii++)
            {
               // Example: items with intervals 1000 and 250 give 250. Disabled items still count
               // toward the minimum.
               requestedSamplingInterval = Math.Min(requestedSamplingInterval, items[ii].SamplingInterval);

               if (items[ii].MonitoringMode != MonitoringMode.Disabled)
               {
                  // The flag is true when any item in the list, not only the new one, is not
                  // Disabled.
                  wasMonitored = true;
               }
            }
         }

         // start monitoring.
         if (wasMonitored)
         {
            // The started hook fires on every add while any item is active. It can therefore
            // repeat for a node that is already monitored, and implementations should tolerate
            // repeated calls.
            InMemoryNodeMonitoringStarted(context, itemHandle.NodeHandle, requestedSamplingInterval);
         }

         // return the new item.
         return item;
      }

      /// <summary>
      /// Modifies a data monitored item.
      /// </summary>
      private DataMonitoredItem ModifyDataMonitoredItem(RequestContext context, MonitoredItemHandle itemHandle, MonitoringMode? monitoringMode, double requestedSamplingInterval)
      {
         // The key uses NodeHandle.AttributeId, while CreateDataMonitoredItem uses
         // itemHandle.AttributeId. Both must resolve to the same value, or the item is never
         // found.
         NodeAttributeId id = new NodeAttributeId(itemHandle.NodeId, itemHandle.NodeHandle.AttributeId);

         // update the monitoring mode.
         DataMonitoredItem monitoredItem = null;
         // This flag is true when any item in the list is not Disabled after the update, not just
         // the item being changed.
         bool wasMonitored = false;
         // The minimum starts at Double.MaxValue. If the id is absent it stays there, but no hook
         // is called because the flag stays false.
         double monitoredItemSamplingInterval = Double.MaxValue;

         // The items are changed and the minimum is computed under one lock, so the reported
         // interval matches the stored state.
         lock (m_lock)
         {
            List<DataMonitoredItem> items = null;

            // An unknown node and attribute pair leaves monitoredItem null, and that null is
            // returned to the caller.
            if (m_dataMonitoredItems.TryGetValue(id, out items))
            {
               // The loop finds the target item and also recomputes the minimum over all items, so
               // it never stops early.
               for (int ii = 0; ii < items.Count; ii++)
               {
                  // Items are matched by MonitoredItemId within the list. Ids are assumed unique
                  // per node and attribute pair, and a duplicate would update every match.
                  if (items[ii].ItemHandle.MonitoredItemId == itemHandle.MonitoredItemId)
                  {
                     monitoredItem = items[ii];

                     // A null mode means the sampling interval alone is changing.
                     if (monitoringMode != null)
                     {
                        monitoredItem.MonitoringMode = (MonitoringMode)monitoringMode;
                     }

                     // A negative value is the "keep interval" sentinel; the monitoring-mode path
                     // passes -1.
                     if (requestedSamplingInterval >= 0)
                     {
                        monitoredItem.SamplingInterval = requestedSamplingInterval;
                     }
                  }

                  // The minimum is taken after any update, so a lowered interval is reflected
                  // right away.
                  monitoredItemSamplingInterval = Math.Min(monitoredItemSamplingInterval, items[ii].SamplingInterval);

                  // An item switched to Disabled stops counting as active here.
                  if (items[ii].MonitoringMode != MonitoringMode.Disabled)
                  {
                     wasMonitored = true;
                  }
               }
            }
         }

         // report change.
         if (wasMonitored)
         {
            // Data changes are pushed before the modified hook is called, so items re-enabled by a
            // mode change see the current value.
            ReportDataChanges(context, itemHandle.NodeHandle);
            // If every item is Disabled, neither hook fires and the source keeps its last reported
            // interval.
            InMemoryNodeMonitoringModified(context, itemHandle.NodeHandle, monitoredItemSamplingInterval);
         }

         // return monitored item.
         return monitoredItem;
      }

      /// <summary>
      /// Removes a data monitored item.
      /// </summary>
      /// <param name="context">the request context.</param>
      /// <param name="itemHandle">the item handle.</param>
      private DataMonitoredItem RemoveDataMonitoredItem(RequestContext context, MonitoredItemHandle itemHandle)
      {
         // The key must match the one used at creation, the same NodeHandle.AttributeId caveat as
         // in ModifyDataMonitoredItem.
         NodeAttributeId id = new NodeAttributeId(itemHandle.NodeId, itemHandle.NodeHandle.AttributeId);

         // This tracks whether any remaining item is still active after the removal.
         bool isMonitored = false;

         // monitor item and update requested sampling interval.
         DataMonitoredItem monitoredItem = null;
         // If nothing remains, the minimum stays at Double.MaxValue but is not reported, because
         // the stopped hook is called instead.
         double requestedSamplingInterval = Double.MaxValue;

         // Removal and the recomputed interval happen under one lock so they stay consistent with
         // concurrent adds.
         lock (m_lock)
         {
            List<DataMonitoredItem> items = null;

            // An unknown id falls through with isMonitored false, so the stopped hook still fires.
            if (m_dataMonitoredItems.TryGetValue(id, out items))
            {
               // The loop runs on after the match so the minimum covers all remaining items.
               for (int ii = 0; ii < items.Count; ii++)
               {
                  if (itemHandle.MonitoredItemId == items[ii].ItemHandle.MonitoredItemId)
                  {
                     monitoredItem = items[ii];

                     // The index is stepped back after RemoveAt so the element that shifts into
                     // this slot is not skipped.
                     items.RemoveAt(ii);
                     ii--;

                     // An empty list is removed so a later add for this node starts fresh.
                     if (items.Count == 0)
                     {
                        m_dataMonitoredItems.Remove(id);
                     }
                  }
                  else
                  {
                     // Only items that remain contribute to the new minimum interval.
                     requestedSamplingInterval = Math.Min(requestedSamplingInterval, items[ii].SamplingInterval);

                     if (items[ii].MonitoringMode != MonitoringMode.Disabled)
                     {
                        // The node stays active if any remaining item is not Disabled.
                        isMonitored = true;
                     }
                  }
               }
            }
         }

         // report the updated sampling inteval to the source.
         if (isMonitored)
         {
            // The remaining items still need the node, so its interval is updated instead of
            // stopping it.
            InMemoryNodeMonitoringModified(context, itemHandle.NodeHandle, requestedSamplingInterval);
         }
         else
         {
            // This fires when no remaining item is active, including when only Disabled items are
            // left or the id was unknown.
            InMemoryNodeMonitoringStopped(context, itemHandle.NodeHandle);
         }

         // return monitored item.
         return monitoredItem;
      }
      #endregion
      #endregion

      #region Private Functions
      /// <summary>
      /// Processes a condition refresh
      /// </summary>
      private void ProcessConditionRefresh(NodeId notifierId, MonitoredItemHandle itemHandle, EventNotificationEventHandler callback)
      {
         // send the events and reset.
         CreateRefreshEvents(notifierId, itemHandle, callback);

         // give subtypes a chance to handle the refresh.
         OnConditionRefresh(notifierId, itemHandle, callback);
      }
      #endregion

      #region IEventManager Members

      /// <see cref="IEventManager.BeginTransaction(RequestContext,uint,TransactionType,Delegate,Object,out TransactionHandle)"/>
      public virtual StatusCode BeginEventTransaction(
         RequestContext context,
         uint totalItemCountHint,
         TransactionType transactionType,
         System.Delegate callback,
         object callbackData,
         out TransactionHandle handle)
      {
          // Program-flow tracing is checked before formatting so the common path skips string
          // building.
          if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
          {
              TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginEventTransaction()");
          }

          // try/finally makes sure the exit trace is written even if the handle constructor
          // throws.
          try
          {
              // The event transaction starts empty. Begin calls fill it and FinishEventTransaction
              // drains it.
              handle = new EventTransactionHandle(context, transactionType, callback, callbackData);
              return StatusCodes.Good;
          }
          finally
          {
              if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
              {
                  TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginEventTransaction()");
              }
          }
      }

      /// <summary>
      /// Completes a transaction and invokes the appropriate callback.
      /// </summary>
      /// <param name="transaction">The transaction to complete.</param>
      public virtual void FinishEventTransaction(TransactionHandle transaction)
      {
          // The entry trace is guarded in the same way as the other public entry points.
          if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
          {
              TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.FinishEventTransaction()");
          }

          try
          {
              // Transaction types other than these four are silently ignored.
              switch (transaction.TransactionType)
              {
                  case TransactionType.CreateMonitoredItems:
                      {
                          FinishStartEventMonitoringTransaction(transaction);
                          break;
                      }
                  case TransactionType.ModifyMonitoredItems:
                      {
                          FinishModifyEventMonitoringTransaction(transaction);
                          break;
                      }
                  case TransactionType.DeleteMonitoredItems:
                      {
                          FinishStopEventMonitoringTransaction(transaction);
                          break;
                      }
                  case TransactionType.SetMonitoringMode:
                      {
                          FinishSetEventMonitoringModeTransaction(transaction);
                          break;
                      }
              }
          }
          finally
          {
              if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
              {
                  TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.FinishEventTransaction()");
              }
          }
      }

      /// <summary>
      /// Starts monitoring the specified events by an event source owned by this manager.
      /// </summary>
      /// <param name="operationHandle">The source being monitored.</param>
      /// <param name="settings">The monitoring settings.</param>
      /// <param name="monitoredItemId">The unique identifier for the item.</param>
      /// <param name="callback">The callback object.</param>
      /// <returns>Good if the item will be created.</returns>
      public NormeTra.UaBase.StatusCode BeginStartEventMonitoring(
         NotifierOperationHandle operationHandle,
         NormeTra.UaBase.MonitoredItemCreateRequest settings,
         uint monitoredItemId,
         EventNotificationEventHandler callback)
      {
          // The trace reads operationHandle.NodeId before the null check below, so a null handle
          // throws NullReferenceException when tracing is on.
          if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
          {
              TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginStartEventMonitoring(NodeId={0})", operationHandle.NodeId);
          }

          try
          {
              // validate parameters.
              if (operationHandle == null) throw new ArgumentNullException("nodeHandle");
              if (settings == null) throw new ArgumentNullException("settings");

              // The handle must belong to this manager. Otherwise the queued item would be
              // finished by the wrong manager.
              if (!Object.ReferenceEquals(operationHandle.EventManager, this))
              {
                  throw new ArgumentException("NotifierOperationHandle passed to wrong IEventManager", "operationHandle");
              }

              EventTransactionHandle transaction = operationHandle.Transaction as EventTransactionHandle;

              // A finished transaction must not take new items.
              if (transaction == null || transaction.Done)
              {
                  throw new ArgumentException("Transaction for NotifierOperationHandle is not valid.", "operationHandle");
              }

              // check if attribute supports monitoring.
              if (settings.ItemToMonitor.AttributeId != Attributes.EventNotifier)
              {
                  // Event monitoring is allowed only on the EventNotifier attribute.
                  return StatusCodes.BadFilterNotAllowed;
              }

              // do not support index range.
              if (!String.IsNullOrEmpty(settings.ItemToMonitor.IndexRange))
              {
                  // Index ranges have no meaning for events, so any non-empty range is rejected.
                  return StatusCodes.BadIndexRangeInvalid;
              }

              // check if supported.
              if (!QualifiedName.IsNull(settings.ItemToMonitor.DataEncoding))
              {
                  // A data encoding is not accepted for event items.
                  return StatusCodes.BadDataEncodingInvalid;
              }

              // start monitoring event.
              EventMonitoringResult errorResult = StartEventMonitoring(transaction.Context, operationHandle.NotifierHandle, monitoredItemId, settings, callback);

              // A non-null result means the item was completed right away, so the callback fires
              // here and the item is not queued. Good is still returned because the outcome is in
              // that result.
              if (errorResult != null)
              {
                  ((StartEventMonitoringCompleteEventHandler)transaction.Callback)(
                     operationHandle,
                     transaction.CallbackData,
                     new MonitoredItemHandle(operationHandle.NotifierHandle, monitoredItemId),
                     errorResult,
                     false);

                  return StatusCodes.Good;
              }

              // The handle and its id, settings and callback are queued in step. The Finish
              // handlers read them back by index, so this order must stay the same.
              transaction.NotifierHandles.Add(operationHandle);

              transaction.Add(monitoredItemId);
              transaction.Add(settings);
              transaction.Add(callback);

              return StatusCodes.Good;
          }
          finally
          {
              if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
              {
                  TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginStartEventMonitoring()");
              }
          }
      }

      /// <summary>
      /// Modifies the monitoring for the specified event for an event source owned by this manager.
      /// </summary>
      /// <param name="operationHandle">The current handle of the monitored item.</param>
      /// <param name="settings">The new monitoring settings.</param>
      /// <returns>Good if the item was modified.</returns>
      public NormeTra.UaBase.StatusCode BeginModifyEventMonitoring(
         MonitoredItemOperationHandle operationHandle,
         NormeTra.UaBase.MonitoredItemModifyRequest settings)
      {
          if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
          {
              // As in the start path, tracing dereferences operationHandle before it is checked
              // for null.
              TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginModifyEventMonitoring(NodeId={0})", operationHandle.NodeId);
          }

          try
          {
              // validate parameters.
              if (operationHandle == null) throw new ArgumentNullException("itemHandle");
              if (settings == null) throw new ArgumentNullException("settings");

              // Ownership is checked through EventManager here; the set-mode path checks IOManager
              // instead.
              if (!Object.ReferenceEquals(operationHandle.EventManager, this))
              {
                  throw new ArgumentException("MonitoredItemOperationHandle passed to wrong EventManager", "itemHandle");
              }

              EventTransactionHandle transaction = operationHandle.Transaction as EventTransactionHandle;

              if (transaction == null || transaction.Done)
              {
                  throw new ArgumentException("Transaction for NotifierOperationHandle is not valid.", "itemHandle");
              }

              // modify monitoring.
              EventMonitoringResult errorResult = ModifyEventMonitoring(transaction.Context, operationHandle, settings);

              // An immediate result completes the item through the callback now, and the item is
              // not queued.
              if (errorResult != null)
              {
                  ((ModifyEventMonitoringCompleteEventHandler)transaction.Callback)(
                     operationHandle,
                     transaction.CallbackData,
                     errorResult,
                     false);

                  return StatusCodes.Good;
              }

              // The handle and its settings are queued together so their indexes stay aligned.
              transaction.ItemHandles.Add(operationHandle);

              transaction.Add(settings);

              return StatusCodes.Good;
          }
          finally
          {
              if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
              {
                  TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginModifyEventMonitoring()");
              }
          }
      }

      /// <summary>
      /// Stop monitoring the specified node owned by this manager.
      /// </summary>
      /// <param name="operationHandle">The current handle of the monitored item.</param>
      /// <returns>Good if the item was stopped.</returns>
      public NormeTra.UaBase.StatusCode BeginStopEventMonitoring(
         MonitoredItemOperationHandle operationHandle)
      {
          if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
          {
              // Tracing dereferences the handle before the null check.
              TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginStopEventMonitoring(NodeId={0})", operationHandle.NodeId);
          }

          try
          {
              // validate parameters.
              if (operationHandle == null) throw new ArgumentNullException("itemHandle");

              if (!Object.ReferenceEquals(operationHandle.EventManager, this))
              {
                  throw new ArgumentException("NodeAttributeOperationHandle passed to wrong IOManager", "itemHandle");
              }

              EventTransactionHandle transaction = operationHandle.Transaction as EventTransactionHandle;

              if (transaction == null || transaction.Done)
              {
                  throw new ArgumentException("Transaction for MonitoredItemOperationHandle is not valid.", "itemHandle");
              }

              // stop monitoring .
              StatusCode? result = StopEventMonitoring(transaction.Context, operationHandle);

              // A non-null status means the stop was handled now, so it is reported and not
              // queued.
              if (result != null)
              {
                  ((StopMonitoringCompleteEventHandler)transaction.Callback)(
                     operationHandle,
                     transaction.CallbackData,
                     result.Value,
                     false);

                  return StatusCodes.Good;
              }

              // A stop queues only the handle, with no extra payload.
              transaction.ItemHandles.Add(operationHandle);

              return StatusCodes.Good;
          }
          finally
          {
              if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
              {
                  TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginStopEventMonitoring()");
              }
          }
      }

      /// <summary>
      /// Change the monitoring mode for the specified item owned by this manager.
      /// </summary>
      /// <param name="operationHandle">The item being monitored.</param>
      /// <param name="monitoringMode">The new monitoring mode.</param>
      /// <param name="parameters">The parameters.</param>
      /// <returns>Good if the monitoring mode changed.</returns>
      public NormeTra.UaBase.StatusCode BeginSetEventMonitoringMode(
         MonitoredItemOperationHandle operationHandle,
         NormeTra.UaBase.MonitoringMode monitoringMode,
         NormeTra.UaBase.MonitoringParameters parameters)
      {
          if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
          {
              // Tracing dereferences the handle before the null check.
              TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginSetEventMonitoringMode(NodeId={0})", operationHandle.NodeId);
          }

          try
          {
              // validate parameters.
              if (operationHandle == null) throw new ArgumentNullException("itemHandle");
              // Modes outside 0 to 2 are rejected, but ArgumentNullException is what gets thrown.
              if ((int)monitoringMode < 0 || (int)monitoringMode > 2) throw new ArgumentNullException("monitoringMode");

              // This checks IOManager, not EventManager as the other event paths do.
              if (!Object.ReferenceEquals(operationHandle.IOManager, this))
              {
                  throw new ArgumentException("MonitoredItemOperationHandle passed to wrong IEventManager", "itemHandle");
              }

              EventTransactionHandle transaction = operationHandle.Transaction as EventTransactionHandle;

              if (transaction == null || transaction.Done)
              {
                  throw new ArgumentException("Transaction for MonitoredItemOperationHandle is not valid.", "itemHandle");
              }

              // write to io manager.
              StatusCode? result = SetEventMonitoringMode(transaction.Context, operationHandle, monitoringMode);

              // An immediate status completes the item now, and the item is not queued.
              if (result != null)
              {
                  ((SetMonitoringModeCompleteEventHandler)transaction.Callback)(
                     operationHandle,
                     transaction.CallbackData,
                     result.Value,
                     false);

                  return StatusCodes.Good;
              }

              transaction.ItemHandles.Add(operationHandle);

              // The mode and parameters are queued in step with the handle, for reading back by
              // index.
              transaction.Add(monitoringMode);
              transaction.Add(parameters);
              
              return StatusCodes.Good;
          }
          finally
          {
              if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
              {
                  TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginSetEventMonitoringMode()");
              }
          }
      }
      #endregion

      #region IEventManagerEx Members

      /// <summary>
      /// Called when monitoring of a source or events from a source has started.
      /// </summary>
      public virtual void EventMonitoringStarted(
         RequestContext context,
         NodeId notifierId,
         MonitoredItemHandle itemHandle,
         MonitoringParameters parameters,
         EventNotificationEventHandler callback)
      {
         // New event items are always registered as Reporting, whatever mode the client asked for.
         m_notifiers.AddMonitoredItem(context, notifierId, itemHandle, MonitoringMode.Reporting, parameters, callback);
      }

      /// <summary>
      /// Called when the monitoring parameters for a monitored item have changed.
      /// </summary>
      public virtual void EventMonitoringModified(
         RequestContext context,
         NodeId notifierId,
         MonitoredItemHandle itemHandle,
         MonitoringParameters parameters)
      {
         // Only the parameters change; the mode is kept as it was.
         m_notifiers.ModifyMonitoredItem(context, notifierId, itemHandle, parameters);
      }

      /// <summary>
      /// Called when monitoring of a source or events from a source has stopped.
      /// </summary>
      public virtual void EventMonitoringStopped(
         RequestContext context,
         NodeId notifierId,
         MonitoredItemHandle itemHandle)
      {
         // The item is removed from the notifier registry for this source.
         m_notifiers.RemoveMonitoredItem(context, notifierId, itemHandle);
      }

      /// <summary>
      /// Produces an event for the current values for any monitored conditions.
      /// </summary>
      public virtual void ConditionRefresh(
         RequestContext context,
         NodeId notifierId,
         MonitoredItemHandle itemHandle,
         EventNotificationEventHandler callback)
      {
          // The notifier registry refreshes first, and then this manager adds its own refresh
          // events through the same callback.
          m_notifiers.ConditionRefresh(context, notifierId, itemHandle, callback);
          CreateRefreshEvents(notifierId, itemHandle, callback);
      }
      #endregion
   }
}
