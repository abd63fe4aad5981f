/*
 * Finishes CreateMonitoredItems requests and runs the whole ModifyMonitoredItems service for one
 * subscription. BeginModifyMonitoredItems validates the request and then sorts each item by its
 * filter. Items with an EventFilter are grouped by event manager, and all others are grouped by IO
 * manager. One transaction is opened for each distinct manager, and a shared request-data object
 * is passed as the callback state. Each result is written at its request index, either directly
 * when an item fails early or later by the completion callbacks, always under a lock on that
 * shared object. Whichever path sees OperationComplete return true calls EndModifyMonitoredItems,
 * which fills empty slots, adds diagnostics and sends the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Provides the methods and properties for interacting with the UA Server.
    /// </summary>
    public partial class ServerManager : UaBase.SessionServerBase,
        IServerMethods, IServerConfigurationMethods, UaServer.Model.ITraceObjectMethods
    {
		#region Private Methods

            #region Subscription Service Set

        // ---------------------------------------
        // CreateMonitoredItems
        // ---------------------------------------

        /// <summary>
        /// Completes the CreateMonitoredItems opertaion.
        /// </summary>
        private void EndCreateMonitoredItems(CreateMonitoredItemsAsyncRequestData data, bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.EndCreateMonitoredItems"); }

            try
            {
                #region Trace

                // trace outputs.
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    // Each list of results is wrapped in a Variant so it is written as one trace
                    // entry, in request order, like the id list on the next line.
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall(String.Format("CreateMonitoredItemsResults={0}", new Variant(data.Results.Select(i => i.StatusCode).ToList()))); }
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall(String.Format("MonitoredItemIds={0}", new Variant(data.Results.Select(i => i.MonitoredItemId).ToList()))); }
                }

                #endregion

                // check if the request was cancelled by the client.
                if (data.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
                {
                    // A cancelled request returns here without setting a response and without
                    // calling OnAsyncRequestComplete or OnAsyncRequestError, so this method
                    // produces no reply for it.
                    return;
                }

                // ensure each bad result has a diagnostic structure associated with it.
                bool bad = false;

                // One pass does two jobs: it replaces null slots and records whether any result is
                // not Good, which decides below whether diagnostics are built.
                for (int ii = 0; ii < data.Results.Count; ii++)
                {
                    if (data.Results[ii] == null)
                    {
                        // A slot that is still null was never given a result, so it is reported as
                        // BadTimeout rather than left empty.
                        data.Results[ii] = new MonitoredItemCreateResult { StatusCode = StatusCodes.BadTimeout };
                    }

                    if (data.Results[ii].StatusCode != StatusCodes.Good)
                    {
                        bad = true;
                    }
                }

                // create diagnostics for bad items.
                if (bad && (data.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0)
                {
                    // Diagnostics are built only when at least one item failed and the client
                    // asked for some operation-level diagnostics; otherwise DiagnosticInfos keeps
                    // whatever value data already held, and the response copies it.
                    data.DiagnosticInfos = new UaBase.DiagnosticInfoCollection();

                    for (int ii = 0; ii < data.Results.Count; ii++)
                    {
                        // Adding null first keeps DiagnosticInfos index-aligned with Results; for
                        // example, results [Good, BadX, Good] give diagnostics [null, info, null].
                        data.DiagnosticInfos.Add(null);

                        if (data.Results[ii].StatusCode != StatusCodes.Good)
                        {
                            data.DiagnosticInfos[ii] = CreateDiagnostics(data.Context, data.Results[ii].StatusCode);
                        }
                    }
                }

                // return complete response.
                var response = new UaBase.CreateMonitoredItemsResponse
                {
                    Results = data.Results,
                    DiagnosticInfos = data.DiagnosticInfos
                };

                // The response is attached to the incoming request before OnAsyncRequestComplete
                // is called, so that call can find it.
                data.Incoming.Response = response;
                OnAsyncRequestComplete(data.Context, data.Incoming, doNotBlockThread);
            }
            catch (Exception e)
            {
                // An exception while building the response goes to OnAsyncRequestError with the
                // same context and request, rather than being thrown to the caller.
                OnAsyncRequestError(data.Context, data.Incoming, doNotBlockThread, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.EndCreateMonitoredItems"); }
            }
        }

        // ---------------------------------------
        // ModifyMonitoredItems
        // ---------------------------------------

        /// <summary>
        /// Begins the ModifyMonitoredItems service.
        /// </summary>
        private void BeginModifyMonitoredItems(UaBase.IEndpointIncomingRequest incoming)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.BeginModifyMonitoredItems"); }

            // This try has no catch, so a StatusException from validation or any other exception
            // reaches the caller of this method; only the exit trace runs.
            try
            {
                // get the request parameters.
                var request = incoming.Request as UaBase.ModifyMonitoredItemsRequest;

                #region Validate Parameters

                // check at there is at least one item.
                if (request.ItemsToModify == null || request.ItemsToModify.Count == 0)
                {
                    // A null or empty list rejects the whole request with BadNothingToDo before
                    // any subscription lookup or manager transaction starts.
                    throw new UaBase.StatusException(StatusCodes.BadNothingToDo);
                }

                // check that the timestamp is within the valid range of enums.
                if (request.TimestampsToReturn < UaBase.TimestampsToReturn.Source || request.TimestampsToReturn > UaBase.TimestampsToReturn.Neither)
                {
                    // The check relies on Source and Neither being the lowest and highest members
                    // of TimestampsToReturn, so any numeric value outside that span is rejected.
                    throw new UaBase.StatusException(StatusCodes.BadTimestampsToReturnInvalid);
                }

                // check that the operation count is within the valid range.
                if (request.ItemsToModify.Count > m_sessionLimits.MaxMonitoredItemsPerCall)
                {
                    // A request with MaxMonitoredItemsPerCall + 1 items is rejected outright, not
                    // trimmed to the limit.
                    throw new UaBase.StatusException(StatusCodes.BadTooManyMonitoredItems);
                }

                #endregion

                #region Trace

                // trace inputs.
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall(String.Format("SubscriptionId={0}", request.SubscriptionId)); }
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall(String.Format("ItemsToModify.Count={0}", request.ItemsToModify.Count)); }
                    // Distinct removes repeated ids from the trace only; the modify loop still
                    // handles each duplicate as a separate operation.
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall(String.Format("MonitoredItemIds={0}", new Variant(request.ItemsToModify.Select(i => i.MonitoredItemId).Distinct().ToList()))); }
                }

                #endregion

                // validate the request header.
                var context = ValidateRequest(request.RequestHeader, incoming, ServiceType.ModifyMonitoredItems);

                // make async results list.
                var results = new UaBase.MonitoredItemModifyResultCollection(request.ItemsToModify.Count);
                // nonTransactional collects items on the data path and transactional collects
                // items with an event filter. Each handle records its request index, so results
                // can be written back in request order.
                var nonTransactional = new List<MonitoredItemOperationHandle>(request.ItemsToModify.Count);
                var transactional = new List<MonitoredItemOperationHandle>();
                // These maps allow one transaction per distinct manager. For example, five data
                // items spread over two IO managers cause two BeginDataTransaction calls, and each
                // later item for a known manager reuses its handle.
                var ioManagers = new Dictionary<IIOManager, TransactionHandle>();
                var eventManagers = new Dictionary<IEventManager, TransactionHandle>();

                // fetch subscription.
                var subscription = SubscriptionManager.GetSubscription(context, request.SubscriptionId);

                // create an overall request object to handle the response.
                var data = new ModifyMonitoredItemsAsyncRequestData
                {
                    Context = context,
                    Incoming = incoming,
                    Request = request,
                    Subscription = subscription,
                    Results = results,
                    OperationCount = request.ItemsToModify.Count
                };

                // set when all operations have completed.
                bool complete = false;

                #region Modify Loop

                // modify each monitored item.
                for (int ii = 0; ii < request.ItemsToModify.Count; ii++)
                {
                    // check if filter is an event filter.
                    UaBase.EventFilter eventFilter = null;

                    // Only an EventFilter body selects event monitoring; a null filter or any
                    // other filter type leaves eventFilter null, and the item takes the data path.
                    if (!UaBase.ExtensionObject.IsNull(request.ItemsToModify[ii].RequestedParameters.Filter))
                    {
                        eventFilter = request.ItemsToModify[ii].RequestedParameters.Filter.Body as UaBase.EventFilter;
                    }

                    // find existing monitored item.
                    var monitoredItem = subscription.GetMonitoredItem(request.ItemsToModify[ii].MonitoredItemId);

                    // check for missing monitored item.
                    if (monitoredItem == null)
                    {
                        // Writes to results and calls to OperationComplete always happen under a
                        // lock on data, the same lock the completion callbacks take.
                        lock (data)
                        {
                            // This uses Add, not assignment by index: every loop iteration appends
                            // exactly one entry, so results[ii] always matches request item ii.
                            results.Add(new UaBase.MonitoredItemModifyResult { StatusCode = StatusCodes.BadMonitoredItemIdInvalid });
                            // The || keeps complete true once any call has reported completion, so
                            // a later false return cannot clear it.
                            complete = data.OperationComplete() || complete;
                            // Leaving the lock block through continue releases the lock; this item
                            // gets no handle and no transaction.
                            continue;
                        }
                    }

                    // handle data monitoring.
                    if (eventFilter == null)
                    {
                        // find or begin a transaction for the IO manager.
                        TransactionHandle transaction = null;

                        if (!ioManagers.TryGetValue(monitoredItem.IOManager, out transaction))
                        {
                            // The transaction is sized with the full request count, not the number
                            // of items this manager will handle. It carries
                            // OnModifyDataMonitoredItemComplete with data as its callback state.
                            var error = monitoredItem.IOManager.BeginDataTransaction(
                                context,
                                (uint)request.ItemsToModify.Count,
                                0,
                                request.TimestampsToReturn,
                                TransactionType.ModifyMonitoredItems,
                                new ModifyDataMonitoringCompleteEventHandler(OnModifyDataMonitoredItemComplete),
                                data,
                                out transaction);

                            // If opening the transaction fails, this item gets the error and
                            // counts as finished. The manager is not added to the map, so the next
                            // item for the same manager calls BeginDataTransaction again.
                            if (StatusCode.IsBad(error))
                            {
                                lock (data)
                                {
                                    results.Add(new UaBase.MonitoredItemModifyResult { StatusCode = error });
                                    complete = data.OperationComplete() || complete;
                                    continue;
                                }
                            }

                            // Storing the handle makes every later data item for this IO manager
                            // join the same transaction.
                            ioManagers.Add(monitoredItem.IOManager, transaction);
                        }

                        // save the operation handle.
                        nonTransactional.Add(new MonitoredItemOperationHandle(monitoredItem) { Index = ii, Transaction = transaction });
                    }
                    else
                    {
                        // find or begin a transaction for the event manager.
                        TransactionHandle transaction = null;

                        if (!eventManagers.TryGetValue(monitoredItem.EventManager, out transaction))
                        {
                            // Event transactions mirror the data path, using
                            // OnModifyEventMonitoredItemComplete as the callback; no
                            // TimestampsToReturn is passed here.
                            var error = monitoredItem.EventManager.BeginEventTransaction(
                                context,
                                (uint)request.ItemsToModify.Count,
                                TransactionType.ModifyMonitoredItems,
                                new ModifyEventMonitoringCompleteEventHandler(OnModifyEventMonitoredItemComplete),
                                data,
                                out transaction);

                            // As on the data path, a failed begin settles only this item and
                            // leaves the event manager unmapped.
                            if (StatusCode.IsBad(error))
                            {
                                lock (data)
                                {
                                    results.Add(new UaBase.MonitoredItemModifyResult { StatusCode = error });
                                    complete = data.OperationComplete() || complete;
                                    continue;
                                }
                            }

                            eventManagers.Add(monitoredItem.EventManager, transaction);
                        }

                        // save the operation handle.
                        transactional.Add(new MonitoredItemOperationHandle(monitoredItem) { Index = ii, Transaction = transaction });                        
                    }

                    // The null placeholder reserves this item's slot until a failure or a
                    // completion callback fills it; a slot still null when EndModifyMonitoredItems
                    // runs becomes BadTimeout.
                    results.Add(null);
                }

                #endregion

                #region Data Monitoring

                // process data monitoring.
                if (nonTransactional.Count > 0)
                {
                    // call subscription to complete operation.
                    for (int ii = 0; ii < nonTransactional.Count; ii++)
                    {
                        var operationHandle = nonTransactional[ii];

                        // This runs only after the loop, so every request index already has a
                        // results slot for the index-based writes here and in the callbacks.
                        var error = subscription.ModifyDataMonitoredItem(
                            context,
                            request.TimestampsToReturn,
                            operationHandle,
                            request.ItemsToModify[operationHandle.Index]);

                        // A bad return is stored directly and counted as finished here; a good
                        // return leaves the slot for the completion callback registered with the
                        // transaction.
                        if (StatusCode.IsBad(error))
                        {
                            lock (data)
                            {
                                results[operationHandle.Index] = new UaBase.MonitoredItemModifyResult { StatusCode = error };
                                complete = data.OperationComplete() || complete;
                            }
                        }
                    }
                }

                // finish all data transactions in progress.
                foreach (var ioManager in ioManagers)
                {
                    // Each data transaction is finished only after all of its items have been
                    // handed to the subscription.
                    ioManager.Key.FinishDataTransaction(ioManager.Value);
                }

                #endregion
                
                #region Event Monitoring

                // process event monitoring.
                if (transactional.Count > 0)
                {
                    // call subscription to complete operation.
                    for (int ii = 0; ii < transactional.Count; ii++)
                    {
                        var operationHandle = transactional[ii];

                        // Event items are handled after all data transactions are finished, with
                        // the same per-item pattern and no timestamps argument.
                        var error = subscription.ModifyEventMonitoredItem(
                            context,
                            operationHandle,
                            request.ItemsToModify[operationHandle.Index]);

                        if (StatusCode.IsBad(error))
                        {
                            lock (data)
                            {
                                results[operationHandle.Index] = new UaBase.MonitoredItemModifyResult { StatusCode = error };
                                complete = data.OperationComplete() || complete;
                            }
                        }
                    }
                }

                // finish all event transactions in progress.
                foreach (var eventManager in eventManagers)
                {
                    // Each event transaction is finished only after all of its items have been
                    // handed to the subscription.
                    eventManager.Key.FinishEventTransaction(eventManager.Value);
                }

                #endregion
                
                // complete the async response if all operations are complete.
                if (complete)
                {
                    // This path ends the request with doNotBlockThread set to false. When a
                    // callback reports the last operation instead, that callback calls
                    // EndModifyMonitoredItems with its own doNotBlockThread value.
                    EndModifyMonitoredItems(data, false);
                }
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.BeginModifyMonitoredItems"); }
            }
        }

        /// <summary>
        /// Called when a data monitored item modification has completed.
        /// </summary>
        private void OnModifyDataMonitoredItemComplete(
            MonitoredItemOperationHandle operationHandle,
            object callbackData,
            DataMonitoringResult result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow) { TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnModifyDataMonitoredItemComplete"); }

            try
            {
                // callbackData is the request-data object handed to BeginDataTransaction in
                // BeginModifyMonitoredItems, shared by every item of the request.
                var data = callbackData as ModifyMonitoredItemsAsyncRequestData;
                bool complete = false;

                // The subscription turns the manager's DataMonitoringResult into the item result,
                // using the request's TimestampsToReturn; this step runs outside the lock.
                var monitoredItemResult = data.Subscription.ModifyDataMonitoredItemComplete(
                    data.Context,
                    operationHandle,
                    data.Request.TimestampsToReturn,
                    result);

                lock (data)
                {
                    // The result goes into the slot reserved by the begin loop. The lock keeps
                    // this write and the completion count consistent with other callbacks and with
                    // BeginModifyMonitoredItems.
                    data.Results[operationHandle.Index] = monitoredItemResult;
                    complete = data.OperationComplete() || complete;
                }

                if (complete)
                {
                    // Only the callback that sees completion ends the request, and it passes on
                    // its own doNotBlockThread.
                    EndModifyMonitoredItems(data, doNotBlockThread);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so they never reach the manager that invoked
                // the callback.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnModifyDataMonitoredItemComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow) { TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnModifyDataMonitoredItemComplete"); }
            }
        }

        /// <summary>
        /// Called when a event monitored item modification has completed.
        /// </summary>
        private void OnModifyEventMonitoredItemComplete(
            MonitoredItemOperationHandle operationHandle,
            object callbackData,
            EventMonitoringResult result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow) { TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnModifyEventMonitoredItemComplete"); }

            try
            {
                // This follows the data callback's pattern, with the same shared request data but
                // an event result and no timestamps.
                var data = callbackData as ModifyMonitoredItemsAsyncRequestData;
                bool complete = false;

                var monitoredItemResult = data.Subscription.ModifyEventMonitoredItemComplete(
                    data.Context,
                    operationHandle,
                    result);

                lock (data)
                {
                    // Stores the event result at its request index under the same lock used by all
                    // other writers of Results.
                    data.Results[operationHandle.Index] = monitoredItemResult;
                    complete = data.OperationComplete() || complete;
                }

                if (complete)
                {
                    // The event callback that reports the last operation ends the request, whether
                    // the last item was an event item or a data item.
                    EndModifyMonitoredItems(data, doNotBlockThread);
                }
            }
            catch (Exception e)
            {
                // As in the data callback, exceptions are logged here and swallowed.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnModifyEventMonitoredItemComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow) { TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnModifyEventMonitoredItemComplete"); }
            }
        }

        /// <summary>
        /// Completes the ModifyMonitoredItems opertaion.
        /// </summary>
        private void EndModifyMonitoredItems(ModifyMonitoredItemsAsyncRequestData data, bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.EndModifyMonitoredItems"); }

            try
            {
                #region Trace

                // trace outputs.
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    // Wraps every status code in one Variant list so all results are written as a
                    // single trace entry, in request order.
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall(String.Format("ModifyMonitoredItemsResults={0}", new Variant(data.Results.Select(i => i.StatusCode).ToList()))); }
                }

                #endregion

                // check if the request was cancelled by the client.
                if (data.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
                {
                    // A cancelled request returns here without a response or an error report, as
                    // in EndCreateMonitoredItems.
                    return;
                }

                // ensure each bad result has a diagnostic structure associated with it.
                bool bad = false;

                // Replaces null slots and detects any non-Good result in a single pass.
                for (int ii = 0; ii < data.Results.Count; ii++)
                {
                    if (data.Results[ii] == null)
                    {
                        // A slot still null at this point never received a result and is reported
                        // as BadTimeout.
                        data.Results[ii] = new UaBase.MonitoredItemModifyResult { StatusCode = StatusCodes.BadTimeout };
                    }

                    if (data.Results[ii].StatusCode != StatusCodes.Good)
                    {
                        bad = true;
                    }
                }

                // create diagnostics for bad items.
                if (bad && (data.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0)
                {
                    // Diagnostics are built only when an item failed and the client's diagnostics
                    // mask includes some operation-level bit.
                    data.DiagnosticInfos = new UaBase.DiagnosticInfoCollection();

                    for (int ii = 0; ii < data.Results.Count; ii++)
                    {
                        // Adding null first keeps DiagnosticInfos index-aligned with Results, so
                        // only failed items carry an entry.
                        data.DiagnosticInfos.Add(null);

                        if (data.Results[ii].StatusCode != StatusCodes.Good)
                        {
                            data.DiagnosticInfos[ii] = CreateDiagnostics(data.Context, data.Results[ii].StatusCode);
                        }
                    }
                }

                // return complete response.
                var response = new UaBase.ModifyMonitoredItemsResponse
                {
                    Results = data.Results,
                    DiagnosticInfos = data.DiagnosticInfos
                };

                // The response must be on the incoming request before OnAsyncRequestComplete runs.
                data.Incoming.Response = response;
                OnAsyncRequestComplete(data.Context, data.Incoming, doNotBlockThread);
            }
            catch (Exception e)
            {
                // Failures while building the response are reported through OnAsyncRequestError
                // and are not thrown to the callback or begin method that called this one.
                OnAsyncRequestError(data.Context, data.Incoming, doNotBlockThread, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.EndModifyMonitoredItems"); }
            }
        }
        #endregion

            #endregion
    }
}
