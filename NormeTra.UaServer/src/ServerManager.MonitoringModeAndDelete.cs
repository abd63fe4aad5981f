/*
 * Handles three monitored-item services on a subscription. SetMonitoringMode and
 * DeleteMonitoredItems each run in three steps: Begin checks the id list, finds each item in the
 * subscription, groups items into one transaction per IO manager or event manager, passes each
 * item to the subscription, and then finishes the transactions. A per-request async data object
 * holds the context, request, results and outstanding count, and is passed as callback data. Every
 * outcome writes its result slot and calls OperationComplete under a lock on that object, and
 * whichever path sees completion calls the End method to build the response. SetTriggering runs
 * synchronously through the subscription manager.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using NormeTra.UaBase;
using NormeTra.UaServer.Subscriptions;
using NormeTra.UaServer.Model;

#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// Manages the state of the address space.
    /// </summary>
    public partial class ServerManager : SessionServerBase, IServerMethods, IServerConfigurationMethods, ITraceObjectMethods
    {
        #region SetMonitoringMode
        /// <summary>
        /// Handle the SetMonitoringMode request.
        /// </summary>
        private void BeginSetMonitoringMode(IEndpointIncomingRequest incoming)
        {
            // Entry and exit traces are written only when interface-call tracing is on; the exit
            // trace sits in the finally block, so it is also written when validation throws.
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.BeginSetMonitoringMode");
            }

            // There is no catch here, so a StatusException from validation or from ValidateRequest
            // reaches the caller directly, and no End method runs for it.
            try
            {
                // The cast assumes the dispatcher routes only SetMonitoringMode requests here; any
                // other request type throws InvalidCastException.
                var request = (SetMonitoringModeRequest)incoming.Request;

                #region Validate Client Supplied Parameters
                // Null and empty lists are both rejected with BadNothingToDo before a context is
                // built or the subscription is looked up.
                if (request.MonitoredItemIds == null || request.MonitoredItemIds.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // The per-call limit comes from the session limits. For example, with a limit of
                // 1000, a request with 1001 ids is rejected as a whole, with no per-item results.
                if (request.MonitoredItemIds.Count > m_sessionLimits.MaxMonitoredItemsPerCall)
                {
                    throw new StatusException(StatusCodes.BadTooManyMonitoredItems);
                }
                #endregion

                #region Trace Incoming Request
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    // add trace points for all pertinent request parameters.
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("SubscriptionId={0}", request.SubscriptionId); }
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("SubscriptionId={0}", request.MonitoringMode); }
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("MonitoredItemIds={0}", new Variant(request.MonitoredItemIds)); }

                }
                #endregion

                #region Extract Request Context
                // ValidateRequest runs after the parameter checks, so a request that fails those
                // checks never gets a request context.
                RequestContext context = ValidateRequest(request.RequestHeader, incoming, ServiceType.SetMonitoringMode);
                #endregion

                #region Begin Request Processing
                // allocate results array.
                StatusCodeCollection results = new StatusCodeCollection(request.MonitoredItemIds.Count);

                // create collection to store the operation handles.
                List<MonitoredItemOperationHandle> operations = new List<MonitoredItemOperationHandle>(request.MonitoredItemIds.Count);

                // create helper objects.
                Dictionary<IIOManager, TransactionHandle> transactionsForIOManager = new Dictionary<IIOManager, TransactionHandle>();
                // Items that share an IO manager or event manager also share one transaction,
                // which is created when that manager is first seen. Both dictionaries are walked
                // at the end to finish every transaction that was opened.
                Dictionary<IEventManager, TransactionHandle> transactionsForEventManager = new Dictionary<IEventManager, TransactionHandle>();

                // find the subscription.
                Subscription subscription = this.SubscriptionManager.GetSubscription(context, request.SubscriptionId);

                // create an object to hold the data associated with the asynchronous operation.
                SetMonitoringModeAsyncRequestData data = new SetMonitoringModeAsyncRequestData();

                // The callbacks get only this object, so everything they need (context,
                // subscription, the results to fill and the original incoming request) is stored
                // here before any transaction can call back.
                data.Context = context;
                data.Incoming = incoming;
                data.Request = request;
                data.Subscription = subscription;
                data.Results = results;
                // The count is set to the full number of ids. Every id is therefore expected to
                // report exactly one completion, either a synchronous error below or a later
                // callback.
                data.OperationCount = request.MonitoredItemIds.Count;

                // Set to true when any OperationComplete call made on this thread reports
                // completion. In that case Begin calls End itself at the bottom, not a callback.
                bool requestCompleted = false;

                // Each pass adds exactly one entry to results, either an error or a BadTimeout
                // placeholder, so results[ii] always matches MonitoredItemIds[ii].
                for (int ii = 0; ii < request.MonitoredItemIds.Count; ii++)
                {
                    #region Find Monitored Item
                    MonitoredItemHandle monitoredItem = subscription.GetMonitoredItem(request.MonitoredItemIds[ii]);

                    // Unknown ids fail right away. For ids [5, 7, 9] where 7 is unknown, results
                    // starts as [BadTimeout, BadMonitoredItemIdInvalid, BadTimeout].
                    if (monitoredItem == null)
                    {
                        lock (data)
                        {
                            results.Add(StatusCodes.BadMonitoredItemIdInvalid);
                            // OperationComplete is placed first in the OR so that it is always
                            // called. If the order were reversed, short-circuiting would skip the
                            // call once the flag was true, and the count would never reach
                            // completion.
                            requestCompleted = data.OperationComplete() || requestCompleted;
                        }

                        continue;
                    }
                    #endregion

                    // monitored item belongs to a data access node.
                    if (monitoredItem.ItemType == MonitoredItemTypes.DataItem)
                    {
                        #region Add MonitoredItem to the IO Manager Transaction
                        // find/create a transaction that can be used for validating the item.
                        TransactionHandle transaction = null;

                        // Only the first data item for a given IO manager opens a transaction.
                        // Later items reuse the stored handle.
                        if (!transactionsForIOManager.TryGetValue(monitoredItem.IOManager, out transaction))
                        {
                            // The transaction is sized for the whole request, not only for this
                            // manager's items. It registers OnSetMonitoringModeComplete with the
                            // shared data object, so the manager's completions come back through
                            // that callback.
                            StatusCode error = monitoredItem.IOManager.BeginDataTransaction(
                                context,
                                (uint)request.MonitoredItemIds.Count,
                                0,
                                TimestampsToReturn.Neither,
                                TransactionType.SetMonitoringMode,
                                (SetMonitoringModeCompleteEventHandler)OnSetMonitoringModeComplete,
                                data,
                                out transaction);

                            // If the transaction cannot be opened, only this item fails, and the
                            // error goes into its slot. No handle is stored, so the next item with
                            // the same manager tries to open a transaction again.
                            if (StatusCode.IsBad(error))
                            {
                                lock (data)
                                {
                                    results.Add(error);
                                    requestCompleted = data.OperationComplete() || requestCompleted;
                                }

                                continue;
                            }

                            // The handle is stored only after a successful begin, so the finish
                            // loop below sees only transactions that really exist.
                            transactionsForIOManager.Add(monitoredItem.IOManager, transaction);
                        }
                        #endregion

                        // save the operation handle.
                        operations.Add(new MonitoredItemOperationHandle(monitoredItem) { Index = ii, Transaction = transaction });
                    }

                    // monitored item belongs to an event.
                    else
                    {
                        #region Add MonitoredItem to the Event Manager Transaction
                        // find/create a transaction that can be used for validating the item.
                        TransactionHandle transaction = null;

                        // Any item that is not of type DataItem is handled as an event item and
                        // goes through its event manager.
                        if (!transactionsForEventManager.TryGetValue(monitoredItem.EventManager, out transaction))
                        {
                            // The event transaction uses the same callback and data object as the
                            // data path, so both kinds of item report to one shared count.
                            StatusCode error = monitoredItem.EventManager.BeginEventTransaction(
                                context,
                                (uint)request.MonitoredItemIds.Count,
                                TransactionType.SetMonitoringMode,
                                (SetMonitoringModeCompleteEventHandler)OnSetMonitoringModeComplete,
                                data,
                                out transaction);

                            if (StatusCode.IsBad(error))
                            {
                                lock (data)
                                {
                                    results.Add(error);
                                    requestCompleted = data.OperationComplete() || requestCompleted;
                                }

                                continue;
                            }

                            transactionsForEventManager.Add(monitoredItem.EventManager, transaction);
                        }
                        #endregion

                        // save the operation handle.
                        operations.Add(new MonitoredItemOperationHandle(monitoredItem) { Index = ii, Transaction = transaction });
                    }

                    // reserve a result until the operation completes.
                    results.Add(StatusCodes.BadTimeout);
                }

                #region Perform Source Specific Validation
                // Dispatch starts only after every id has been placed, so each BadTimeout
                // placeholder exists before a result can be written over it by index.
                if (operations.Count > 0)
                {
                    for (int ii = 0; ii < operations.Count; ii++)
                    {
                        MonitoredItemOperationHandle operation = operations[ii];

                        // change the monitoring mode of the monitored item.
                        StatusCode error = subscription.SetMonitoringMode(
                            context,
                            operation,
                            request.MonitoringMode);

                        // check if the service could proceed.
                        if (StatusCode.IsBad(error))
                        {
                            lock (data)
                            {
                                // A synchronous failure overwrites the placeholder at the item's
                                // original request position, which is taken from operation.Index
                                // and not from the loop counter.
                                results[operation.Index] = error;
                                requestCompleted = data.OperationComplete() || requestCompleted;
                            }
                        }
                    }
                }
                #endregion
                #endregion

                #region Finish Transactions
                // all operations complete - call finish to release allocated resources.
                foreach (KeyValuePair<IIOManager, TransactionHandle> ii in transactionsForIOManager)
                {
                    // The transactions are finished only after all items have been handed to the
                    // subscription, so each manager has received every operation for this request
                    // before finish is called.
                    ii.Key.FinishDataTransaction(ii.Value);
                }

                foreach (KeyValuePair<IEventManager, TransactionHandle> ii in transactionsForEventManager)
                {
                    ii.Key.FinishEventTransaction(ii.Value);
                }
                #endregion

                #region Complete Requests With Error
                // Completion here means every outstanding operation was accounted for on this
                // thread, for example when all ids were invalid. If that is not the case, the
                // final callback calls End with its own doNotBlockThread value.
                if (requestCompleted)
                {
                    EndSetMonitoringMode(data, false);
                }
                #endregion
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.BeginSetMonitoringMode");
                }
            }
        }

        /// <summary>
        /// Called when one or more monitored items have been processed.
        /// </summary>
        private void OnSetMonitoringModeComplete(
            MonitoredItemOperationHandle operationHandle,
            object callbackData,
            StatusCode result,
            bool doNotBlockThread)
        {
            // Runs once for each operation reported by an IO manager or event manager, possibly on
            // a thread other than the one that ran Begin.
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnSetMonitoringModeComplete");
            }

            try
            {
                // If callbackData is not a SetMonitoringModeAsyncRequestData, data is null, and
                // the exception this causes is caught and traced below.
                SetMonitoringModeAsyncRequestData data = callbackData as SetMonitoringModeAsyncRequestData;

                #region Update Data Structures
                // save the result.
                bool requestCompleted = false;

                // The subscription turns the manager's raw result into the result for this item
                // before it is stored.
                StatusCode transactionResult = data.Subscription.SetMonitoringModeComplete(
                    data.Context,
                    operationHandle,
                    result);

                // The lock keeps the write to the result slot and the completion count in step
                // with other callbacks and with Begin, because they all update the same data
                // object.
                lock (data)
                {
                    // The slot comes from the operation's Index, so results stay in request order
                    // whatever order the completions arrive in.
                    data.Results[operationHandle.Index] = transactionResult;
                    requestCompleted = data.OperationComplete() || requestCompleted;
                }
                #endregion
                #region Complete Requests With Errors
                // Only the call that reports completion sends the response, so End runs once for
                // each request on this path.
                if (requestCompleted)
                {
                    EndSetMonitoringMode(data, doNotBlockThread);
                }
                #endregion
            }
            catch (Exception e)
            {
                // Exceptions are traced and not rethrown, so a failing callback does not break the
                // manager that called it. If the failure happens before End, no response is sent
                // from this path.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnSetMonitoringModeComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnSetMonitoringModeComplete");
                }
            }
        }

        /// <summary>
        /// Completes the SetMonitoringMode request and sends the response.
        /// </summary>
        private void EndSetMonitoringMode(
            SetMonitoringModeAsyncRequestData data,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.EndSetMonitoringMode");
            }

            try
            {
                #region Trace Response Parameters
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("SetMonitoringModeResults={0}", new Variant(data.Results)); }
                #endregion

                #region Check that the request has not been cancelled or timed out.
                // A request cancelled by the client gets no response object and is not passed to
                // OnAsyncRequestComplete.
                if (data.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
                {
                    // do nothing if request was cancelled by the client.
                    return;
                }
                #endregion

                #region Check for errors.
                // Any status other than Good counts as an error, including BadTimeout placeholders
                // that were never overwritten.
                bool errorFound = false;

                for (int ii = 0; ii < data.Results.Count; ii++)
                {
                    StatusCode result = data.Results[ii];
                    if (result != StatusCodes.Good) errorFound = true;
                }
                #endregion

                #region Create Diagnostics.
                // create the diagnostic information.
                if (errorFound && (data.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0)
                {
                    // Diagnostics are built only when some result is not Good and the client asked
                    // for operation-level diagnostics. Otherwise DiagnosticInfos keeps the value
                    // it already had on the data object.
                    data.DiagnosticInfos = new DiagnosticInfoCollection();

                    for (int ii = 0; ii < data.Results.Count; ii++)
                    {
                        // A null is added for every slot so that the diagnostics list has the same
                        // length and order as Results. For results [Good,
                        // BadMonitoredItemIdInvalid], the list is [null, diagnostics for the
                        // error].
                        data.DiagnosticInfos.Add(null);

                        if (data.Results[ii] != StatusCodes.Good)
                        {
                            data.DiagnosticInfos[ii] = CreateDiagnostics(data.Context, data.Results[ii]);
                        }
                    }
                }
                #endregion

                #region Create the Response.
                // create response.
                SetMonitoringModeResponse response = new SetMonitoringModeResponse() { Results = data.Results, DiagnosticInfos = data.DiagnosticInfos };
                #endregion

                #region Complete Request.
                // The response is attached to the incoming request before completion is signalled,
                // so OnAsyncRequestComplete has it available.
                data.Incoming.Response = response;

                // doNotBlockThread is false when Begin completes the request, and is passed
                // through from the manager when a callback completes it.
                OnAsyncRequestComplete(data.Context, data.Incoming, doNotBlockThread);
                #endregion
            }
            catch (Exception e)
            {
                // Any exception while building or sending the response is passed to the error path
                // for the same incoming request, not thrown back to the caller.
                OnAsyncRequestError(data.Context, data.Incoming, doNotBlockThread, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.EndSetMonitoringMode");
                }
            }
        }
        #endregion

        #region DeleteMonitoredItems
        /// <summary>
        /// Handle the DeleteMonitoredItems request.
        /// </summary>
        private void BeginDeleteMonitoredItems(IEndpointIncomingRequest incoming)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.BeginDeleteMonitoredItems");
            }

            try
            {
                // DeleteMonitoredItems follows the same steps as SetMonitoringMode above, but with
                // delete transactions, the StopMonitoring callback type and the subscription's
                // delete calls.
                var request = (DeleteMonitoredItemsRequest)incoming.Request;

                #region Validate Client Supplied Parameters
                // A missing or empty id list and a list over the per-call limit each reject the
                // whole request before any item is touched.
                if (request.MonitoredItemIds == null || request.MonitoredItemIds.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                if (request.MonitoredItemIds.Count > m_sessionLimits.MaxMonitoredItemsPerCall)
                {
                    throw new StatusException(StatusCodes.BadTooManyMonitoredItems);
                }
                #endregion

                #region Trace Incoming Request
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    // add trace points for all pertinent request parameters.
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("SubscriptionId={0}", request.SubscriptionId); }
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("MonitoredItemIds={0}", new Variant(request.MonitoredItemIds)); }

                }
                #endregion

                #region Extract Request Context
                // The context is validated for the DeleteMonitoredItems service type after the
                // parameter checks have passed.
                RequestContext context = ValidateRequest(request.RequestHeader, incoming, ServiceType.DeleteMonitoredItems);
                #endregion

                #region Begin Request Processing
                // allocate results array.
                StatusCodeCollection results = new StatusCodeCollection(request.MonitoredItemIds.Count );

                // create collection to store the operation handles.
                List<MonitoredItemOperationHandle> operations = new List<MonitoredItemOperationHandle>(request.MonitoredItemIds.Count);
                
                // create helper objects.
                Dictionary<IIOManager, TransactionHandle> transactionsForIOManager = new Dictionary<IIOManager, TransactionHandle>();
                Dictionary<IEventManager, TransactionHandle> transactionsForEventManager = new Dictionary<IEventManager, TransactionHandle>();

                // find the subscription.
                Subscription subscription = this.SubscriptionManager.GetSubscription(context, request.SubscriptionId);

                // create an object to hold the data associated with the asynchronous operation.
                DeleteMonitoredItemsAsyncRequestData data = new DeleteMonitoredItemsAsyncRequestData();

                data.Context = context;
                data.Incoming = incoming;
                data.Request = request;
                data.Subscription = subscription;
                data.Results = results;
                // One completion is expected for each requested id, whether the item exists or
                // not.
                data.OperationCount = request.MonitoredItemIds.Count;

                bool requestCompleted = false;

                // As in SetMonitoringMode, each pass adds exactly one result, so result positions
                // match the request's id positions.
                for (int ii = 0; ii < request.MonitoredItemIds.Count; ii++)
                {
                    #region Find Monitored Item
                    MonitoredItemHandle monitoredItem = subscription.GetMonitoredItem(request.MonitoredItemIds[ii]);

                    if (monitoredItem == null)
                    {
                        lock(data)
                        {
                            results.Add(StatusCodes.BadMonitoredItemIdInvalid);
                            // OperationComplete is always evaluated because it comes before the
                            // OR. This keeps the count correct even after the flag is already
                            // true.
                            requestCompleted = data.OperationComplete() || requestCompleted;
                        }

                        continue;
                    }
                    #endregion

                    // monitored item belongs to a data access node.
                    if (monitoredItem.ItemType == MonitoredItemTypes.DataItem)
                    {
                        #region Add MonitoredItem to the IO Manager Transaction
                        // find/create a transaction that can be used for validating the item.
                        TransactionHandle transaction = null;

                        if (!transactionsForIOManager.TryGetValue(monitoredItem.IOManager, out transaction))
                        {
                            // The data transaction is opened with
                            // TransactionType.DeleteMonitoredItems, and completions come back
                            // through OnDeleteMonitoredItemsComplete cast to
                            // StopMonitoringCompleteEventHandler.
                            StatusCode error = monitoredItem.IOManager.BeginDataTransaction(
                                context,
                                (uint)request.MonitoredItemIds.Count,
                                0,
                                TimestampsToReturn.Neither,
                                TransactionType.DeleteMonitoredItems,
                                (StopMonitoringCompleteEventHandler)OnDeleteMonitoredItemsComplete,
                                data,
                                out transaction);

                            // A failed begin is recorded as this item's result, and this item then
                            // counts as done. A later item for the same manager tries the begin
                            // again.
                            if (StatusCode.IsBad(error))
                            {
                                lock (data)
                                {
                                    results.Add(error);
                                    requestCompleted = data.OperationComplete() || requestCompleted;
                                }

                                continue;
                            }

                            transactionsForIOManager.Add(monitoredItem.IOManager, transaction);
                        }
                        #endregion

                        // save the operation handle.
                        operations.Add(new MonitoredItemOperationHandle(monitoredItem) { Index = ii, Transaction = transaction });
                    }

                    // monitored item belongs to an event.
                    else
                    {
                        #region Add MonitoredItem to the Event Manager Transaction
                        // find/create a transaction that can be used for validating the item.
                        TransactionHandle transaction = null;

                        if (!transactionsForEventManager.TryGetValue(monitoredItem.EventManager, out transaction))
                        {
                            // Event items use the same delete callback and data object, so data
                            // items and event items are counted together toward one response.
                            StatusCode error = monitoredItem.EventManager.BeginEventTransaction(
                                context,
                                (uint)request.MonitoredItemIds.Count,
                                TransactionType.DeleteMonitoredItems,
                                (StopMonitoringCompleteEventHandler)OnDeleteMonitoredItemsComplete,
                                data,
                                out transaction);

                            if (StatusCode.IsBad(error))
                            {
                                lock (data)
                                {
                                    results.Add(error);
                                    requestCompleted = data.OperationComplete() || requestCompleted;
                                }

                                continue;
                            }

                            transactionsForEventManager.Add(monitoredItem.EventManager, transaction);
                        }
                        #endregion

                        // save the operation handle.
                        operations.Add(new MonitoredItemOperationHandle(monitoredItem) { Index = ii, Transaction = transaction });
                    }

                    // reserve a result until the operation completes.
                    results.Add(StatusCodes.BadTimeout);
                }

                #region Perform Source Specific Validation
                if (operations.Count > 0)
                {
                    for (int ii = 0; ii < operations.Count; ii++)
                    {
                        MonitoredItemOperationHandle operation = operations[ii];

                        // delete the monitored item.
                        StatusCode error = subscription.DeleteMonitoredItem(
                            context,
                            operation);

                        // check if the service could proceed.
                        if (StatusCode.IsBad(error))
                        {
                            lock (data)
                            {
                                // If the subscription rejects the delete synchronously, the item's
                                // placeholder is replaced and its completion is counted right
                                // away. No callback is then expected for it.
                                results[operation.Index] = error;
                                requestCompleted = data.OperationComplete() || requestCompleted;
                            }
                        }
                    }
                }
                #endregion
                #endregion

                #region Finish Transactions
                // all operations complete - call finish to release allocated resources.
                foreach (KeyValuePair<IIOManager, TransactionHandle> ii in transactionsForIOManager)
                {
                    // As above, the transactions are finished once all delete operations have been
                    // dispatched.
                    ii.Key.FinishDataTransaction(ii.Value);
                }

                foreach (KeyValuePair<IEventManager, TransactionHandle> ii in transactionsForEventManager)
                {
                    ii.Key.FinishEventTransaction(ii.Value);
                }
                #endregion

                #region Complete Requests With Error
                // Begin sends the response only if everything completed on this thread. Otherwise
                // the last delete callback sends it.
                if (requestCompleted)
                {
                    EndDeleteMonitoredItems(data, false);
                }
                #endregion
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.BeginDeleteMonitoredItems");
                }
            }
        }

        /// <summary>
        /// Called when one or more monitored items have been processed.
        /// </summary>
        private void OnDeleteMonitoredItemsComplete(
            MonitoredItemOperationHandle operationHandle,
            object callbackData,
            StatusCode result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnDeleteMonitoredItemsComplete");
            }

            try
            {
                // A callbackData of the wrong type leaves data null, and the resulting exception
                // is caught and traced below.
                DeleteMonitoredItemsAsyncRequestData data = callbackData as DeleteMonitoredItemsAsyncRequestData;

                #region Update Data Structures
                // save the result.
                bool requestCompleted = false;

                // The subscription's completion step sets the final status stored for this item.
                StatusCode transactionResult = data.Subscription.DeleteMonitoredItemComplete(
                    data.Context,
                    operationHandle,
                    result);

                // Completions from different managers may run at the same time, so the slot write
                // and the count update share this lock with Begin.
                lock (data)
                {
                    data.Results[operationHandle.Index] = transactionResult;
                    requestCompleted = data.OperationComplete() || requestCompleted;
                }
                #endregion

                #region Complete Requests With Errors
                if (requestCompleted)
                {
                    // The doNotBlockThread flag from the reporting manager is passed on to End
                    // unchanged.
                    EndDeleteMonitoredItems(data, doNotBlockThread);
                }
                #endregion
            }
            catch (Exception e)
            {
                // Callback errors are only traced. If one happens before End runs, the response is
                // not sent from this path.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnDeleteMonitoredItemsComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnDeleteMonitoredItemsComplete");
                }
            }
        }

        /// <summary>
        /// Completes the DeleteMonitoredItems request and sends the response.
        /// </summary>
        private void EndDeleteMonitoredItems(
            DeleteMonitoredItemsAsyncRequestData data,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.EndDeleteMonitoredItems");
            }

            try
            {
                #region Trace Response Parameters
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("DeleteMonitoredItemsResults={0}", new Variant(data.Results)); }
                #endregion

                #region Check that the request has not been cancelled or timed out.
                // When the client has cancelled the request, End returns without attaching a
                // response or signalling completion.
                if (data.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
                {
                    // do nothing if request was cancelled by the client.
                    return;
                }
                #endregion

                #region Check for errors.
                // A single result that is not Good, such as an invalid id or an unreplaced
                // BadTimeout, is enough to turn on diagnostics.
                bool errorFound = false;

                for (int ii = 0; ii < data.Results.Count; ii++)
                {
                    StatusCode result = data.Results[ii];
                    if (result != StatusCodes.Good) errorFound = true;
                }
                #endregion

                #region Create Diagnostics.
                // create the diagnostic information.
                if (errorFound && (data.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0)
                {
                    // A new diagnostics list is made only when both an error and operation
                    // diagnostics were requested. It is filled in parallel with Results.
                    data.DiagnosticInfos = new DiagnosticInfoCollection();

                    for (int ii = 0; ii < data.Results.Count; ii++)
                    {
                        data.DiagnosticInfos.Add(null);

                        if (data.Results[ii] != StatusCodes.Good)
                        {
                            // Only the failed slots get diagnostics. The Good slots stay null so
                            // that the positions still line up.
                            data.DiagnosticInfos[ii] = CreateDiagnostics(data.Context, data.Results[ii]);
                        }
                    }
                }
                #endregion

                #region Create the Response.
                // create response.
                DeleteMonitoredItemsResponse response = new DeleteMonitoredItemsResponse() { Results = data.Results, DiagnosticInfos = data.DiagnosticInfos };
                #endregion

                #region Complete Request.
                // The response goes on the incoming request, and the async completion below sends
                // it on.
                data.Incoming.Response = response;

                OnAsyncRequestComplete(data.Context, data.Incoming, doNotBlockThread);
                #endregion
            }
            catch (Exception e)
            {
                // Failures while building or sending the response go to the async error handler
                // for the same incoming request.
                OnAsyncRequestError(data.Context, data.Incoming, doNotBlockThread, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.EndDeleteMonitoredItems");
                }
            }
        }
        #endregion

        #region ValidateRequest Handling

        /// <summary>
        /// Handle the SetTriggering request.
        /// </summary>
        public override ResponseHeader SetTriggering(
            RequestHeader requestHeader,
            UInt32 subscriptionId,
            UInt32 triggeringItemId,
            UInt32Collection linksToAdd,
            UInt32Collection linksToRemove,
            out StatusCodeCollection addResults,
            out DiagnosticInfoCollection addDiagnosticInfos,
            out StatusCodeCollection removeResults,
            out DiagnosticInfoCollection removeDiagnosticInfos)
        {
            #region Initialize Output parameters
            // The out parameters are set to null first, so they are defined on every return path,
            // including the error path.
            addResults = null;
            addDiagnosticInfos = null;
            removeResults = null;
            removeDiagnosticInfos = null;
            #endregion

            #region Trace Incoming Request
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.SetTriggering");
            }

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                // add trace points for all pertinent request parameters.
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("LinksToAdd={0}", new Variant(linksToAdd)); }
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("LinksToRemove={0}", new Variant(linksToRemove)); }
            }
            #endregion

            #region Extract Request Context.
            // ValidateRequest runs outside the try block, so a failure here propagates directly,
            // not through OnRequestError. There is no incoming request on this synchronous path,
            // so null is passed.
            RequestContext context = ValidateRequest(requestHeader, null, ServiceType.AddNodes);
            #endregion

            // Unlike the two async services, this one finishes before it returns and gives back
            // its response header directly.
            try
            {
                #region Add Code to Implement the Method
                // check for outstanding operations.
                if (linksToAdd ==  null || linksToAdd.Count == 0)
                {
                    // The request is rejected with BadNothingToDo only when both link lists are
                    // null or empty. One non-empty list is enough to continue.
                    if (linksToRemove == null || linksToRemove.Count == 0)
                    {
                        throw new StatusException(StatusCodes.BadNothingToDo);
                    }
                }

                // The subscription manager fills both result collections. Null or empty lists are
                // passed on unchanged.
                SubscriptionManager.SetTriggering(context, subscriptionId, triggeringItemId, linksToAdd, linksToRemove, out addResults, out removeResults);

                // create diagnostics.
                addDiagnosticInfos = UpdateDiagnostics(context, addResults);
                // Diagnostics are built separately for the add results and the remove results, so
                // each list matches its own results.
                removeDiagnosticInfos = UpdateDiagnostics(context, removeResults);
                #endregion

                // On success the response header comes from the validated context.
                return OnRequestComplete(context);
            }
            catch (Exception e)
            {
                // Any exception, including BadNothingToDo and errors from the subscription
                // manager, is turned into an error response header. Out values that were already
                // set are returned with it.
                return OnRequestError(context, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.SetTriggering");
                }
            }
        }
        #endregion
    }
}
