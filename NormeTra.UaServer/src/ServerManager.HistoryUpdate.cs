/*
 * Runs the HistoryUpdate service for data and event history, and forwards the CreateSubscription,
 * SetPublishingMode and ModifySubscription service calls to SubscriptionManager. A history request
 * is split by node: each detail is resolved to a handle through RootNodeManager, one transaction
 * is opened per update manager, and each operation is handed to its manager with its index in the
 * request. Operations that fail early, and operations a manager accepts and later reports through
 * OnHistoryUpdateDataComplete or OnHistoryUpdateEventComplete, all record their result in the
 * shared HistoryUpdateAsyncRequestData under a lock and call OperationComplete. Whichever caller
 * sees OperationComplete return true runs EndHistoryUpdate, which fills gaps, adds diagnostics and
 * sends the asynchronous response. The subscription methods validate the request, delegate the
 * work and turn any exception into the response header through OnRequestError.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using NormeTra.UaBase;
using NormeTra.UaServer;
using NormeTra.UaServer.Model;

#endregion

namespace NormeTra.UaServer
{
    public partial class ServerManager : SessionServerBase, IServerMethods, IServerConfigurationMethods, ITraceObjectMethods
    {
        #region Session History Service Handling
        #region Service HistoryUpdate Handling
        /// <summary>
        /// Starts an asynchronous HistoryUpdate for data history; transactionType must match the
        /// concrete detail types in the request, because the casts in the dispatch switch throw
        /// InvalidCastException otherwise. The response is sent from here only if every operation
        /// has already finished; otherwise the last manager callback sends it.
        /// </summary>
        private void BeginHistoryUpdateData(RequestContext context, IEndpointIncomingRequest incoming, HistoryUpdateRequest request, TransactionType transactionType)
        {
            // The limit check sits before any allocation or manager call, so an oversized request
            // throws straight to the caller and no result slots or transactions exist yet.
            if (request.HistoryUpdateDetails.Count > m_sessionLimits.MaxNodesPerHistoryDataUpdate)
            {
                throw new StatusException(StatusCodes.BadTooManyOperations);
            }

            // allocate results array.
            var results = new HistoryUpdateResultCollection(request.HistoryUpdateDetails.Count);

            // Holds only the operations that reached a manager; each remembers its position in the
            // request through Index so results can be written back out of order.
            var operationHandles = new List<HistoryDataOperationHandle>(request.HistoryUpdateDetails.Count);
            // Keyed by update manager so all nodes served by the same manager share one
            // transaction, which is finished once after every operation has been handed over.
            var transactions = new Dictionary<IHistoryUpdateDataManager, HistoryDataTransactionHandle>();

            // Shared by this method and the manager callbacks; it is the lock object for writing
            // into results and for calling OperationComplete.
            var requestData = new HistoryUpdateAsyncRequestData {
                Context = context,
                Incoming = incoming,
                Request = request,
                Results = results,
                OperationCount = request.HistoryUpdateDetails.Count
            };

            // call the managers.
            var finished = false;

            // Every branch of this loop appends exactly one entry to results, so results[ii]
            // always belongs to request detail ii. For example, with three details where the first
            // node is unknown and the other two use manager M, results becomes [bad, null, null]
            // and one transaction for M is opened.
            for (var ii = 0; ii < request.HistoryUpdateDetails.Count; ii++)
            {
                // Read as the base HistoryUpdateDetails here only to get the NodeId; the derived
                // type is cast in the dispatch switch.
                var operationDetails = request.HistoryUpdateDetails[ii].GetObject<HistoryUpdateDetails>();
                HistoryDataHandle operationHandle = null;
                //get the handle at session context
                StatusCode operationStatus = RootNodeManager.GetHistoryDataHandle(context, operationDetails.NodeId, out operationHandle);

                // A node that cannot be resolved gets its status as its final result and counts as
                // finished right away.
                if (StatusCode.IsBad(operationStatus))
                {
                    results.Add(new HistoryUpdateResult{
                        StatusCode = operationStatus
                    });
                    // OperationComplete is called before the || so it runs on every failure; with
                    // the operands swapped, once finished were true the later operations would
                    // never be counted.
                    finished = requestData.OperationComplete() || finished;
                    continue;
                }

                // A node with history but no update manager cannot be written, so it is answered
                // with BadNotSupported.
                if (operationHandle.UpdateManager == null)
                {
                    results.Add(new HistoryUpdateResult{ StatusCode = StatusCodes.BadNotSupported });
                    finished = requestData.OperationComplete() || finished;
                    continue;
                }

                HistoryDataTransactionHandle transactionHandle = null;

                // Only the first operation for a given manager opens a transaction; later ones
                // reuse the stored handle.
                if (!transactions.TryGetValue(operationHandle.UpdateManager, out transactionHandle))
                {
                    // The total request size is passed, not the number of nodes for this manager,
                    // and requestData travels as the callback data that
                    // OnHistoryUpdateDataComplete later casts back.
                    operationStatus = operationHandle.UpdateManager.BeginHistoryUpdateDataTransaction(
                            context,
                            (uint)request.HistoryUpdateDetails.Count,
                            transactionType,
                            (HistoryUpdateDataCompleteEventHandler)OnHistoryUpdateDataComplete,
                            requestData,
                            out transactionHandle);

                    if (StatusCode.IsBad(operationStatus))
                    {
                        results.Add(new HistoryUpdateResult{
                            StatusCode = operationStatus
                        });
                        finished = requestData.OperationComplete() || finished;
                        continue;
                    }

                    // Stored only after a Good begin, so a failed begin is retried by the next
                    // operation that uses the same manager.
                    transactions.Add(operationHandle.UpdateManager, transactionHandle);
                }

                // The operation handle carries both the request index and the transaction so the
                // manager and the callback can route the result to the right slot.
                operationHandles.Add(new HistoryDataOperationHandle(operationHandle){
                    Index = ii,
                    Transaction = transactionHandle
                });

                // Placeholder keeps the index alignment; the slot is filled by the callback, by a
                // failed dispatch below, or with BadTimeout in EndHistoryUpdate if still empty.
                results.Add(null);
            }

            // call each manager to do the update.
            if (operationHandles.Count > 0)
            {
                for (var ii = 0; ii < operationHandles.Count; ii++)
                {
                    var operationHandle = operationHandles[ii];
                    // The detail is read again by the stored Index because operationHandles skips
                    // the entries that failed in the first loop.
                    var operationDetails = request.HistoryUpdateDetails[operationHandle.Index].GetObject<HistoryUpdateDetails>();

                    // Stays BadNotSupported when transactionType is not one of the four data
                    // cases, so that operation fails instead of being ignored.
                    var result = StatusCodes.BadNotSupported;

                    switch (transactionType)
                    {
                        case TransactionType.HistoryUpdateData:
                            result = operationHandle.UpdateManager.BeginHistoryUpdateData(
                                operationHandles[ii],
                                (UpdateDataDetails)operationDetails);
                            break;
                        case TransactionType.HistoryUpdateStructured:
                            result = operationHandle.UpdateManager.BeginHistoryUpdateStructureData(
                                operationHandles[ii],
                                (UpdateStructureDataDetails)operationDetails);
                            break;
                        case TransactionType.HistoryDeleteRaw:
                            result = operationHandle.UpdateManager.BeginHistoryDeleteRaw(
                                operationHandles[ii],
                                (DeleteRawModifiedDetails)operationDetails);
                            break;
                        case TransactionType.HistoryDeleteAtTime:
                            result = operationHandle.UpdateManager.BeginHistoryDeleteAtTime(
                                operationHandles[ii],
                                (DeleteAtTimeDetails)operationDetails);
                            break;
                    }

                    // A Good result means the manager took the operation and will report later
                    // through the completion callback; only a Bad result is final here.
                    if (StatusCode.IsBad(result))
                    {
                        // Locked because callbacks for earlier operations in the same transaction
                        // may already be writing results and counting completions on other
                        // threads.
                        lock (requestData)
                        {
                            results[operationHandle.Index] = new HistoryUpdateResult{
                                StatusCode = result
                            };
                            finished = requestData.OperationComplete() || finished;
                        }
                    }
                }
            }

            // finsh transaction for managers.
            foreach (var transaction in transactions)
            {
                // Each manager is told its transaction has received all its operations; this
                // happens after dispatch so no operation is added to a finished transaction.
                transaction.Key.FinishHistoryUpdateDataTransaction(transaction.Value);
            }

            // send the response.
            if (finished)
            {
                // false is passed for doNotBlockThread because this runs on the request thread,
                // not inside a manager callback.
                EndHistoryUpdate(requestData, false);
            }
        }

        /// <summary>
        /// Event-history counterpart of BeginHistoryUpdateData with the same flow: resolve, group
        /// by manager, dispatch, finish transactions, and respond if everything already finished.
        /// </summary>
        private void BeginHistoryUpdateEvent(
            RequestContext context,
            IEndpointIncomingRequest incoming,
            HistoryUpdateRequest request,
            TransactionType transactionType)
        {
            // Uses the separate event limit MaxNodesPerHistoryEventUpdate and, as in the data
            // path, throws before anything is allocated.
            if (request.HistoryUpdateDetails.Count > m_sessionLimits.MaxNodesPerHistoryEventUpdate)
            {
                throw new StatusException(StatusCodes.BadTooManyOperations);
            }

            // allocate results array.
            var results = new HistoryUpdateResultCollection(request.HistoryUpdateDetails.Count);

            var operationHandles = new List<HistoryEventOperationHandle>(request.HistoryUpdateDetails.Count);
            // One event transaction per update manager, opened lazily in the loop below and
            // finished after dispatch.
            var transactions = new Dictionary<IHistoryUpdateEventManager, HistoryEventTransactionHandle>();

            var requestData = new HistoryUpdateAsyncRequestData {
                Context = context,
                Incoming = incoming,
                Request = request,
                Results = results,
                OperationCount = request.HistoryUpdateDetails.Count
            };

            // call the managers.
            var finished = false;

            for (var ii = 0; ii < request.HistoryUpdateDetails.Count; ii++)
            {
                var operationDetails = request.HistoryUpdateDetails[ii].GetObject<HistoryUpdateDetails>();
                HistoryEventHandle operationHandle = null;
                // Resolves the event-history handle; a Bad status becomes that operation's final
                // result.
                StatusCode operationStatus = RootNodeManager.GetHistoryEventHandle(context, operationDetails.NodeId, out operationHandle);
                if (StatusCode.IsBad(operationStatus))
                {
                    results.Add(new HistoryUpdateResult{
                        StatusCode = operationStatus
                    });
                    finished = requestData.OperationComplete() || finished;
                    continue;
                }

                if (operationHandle.UpdateManager == null)
                {
                    results.Add(new HistoryUpdateResult{
                        StatusCode = StatusCodes.BadNotSupported
                    });
                    finished = requestData.OperationComplete() || finished;
                    continue;
                }

                HistoryEventTransactionHandle transactionHandle = null;

                // Every branch still appends one entry to results, keeping results[ii] aligned
                // with request detail ii.
                if (!transactions.TryGetValue(operationHandle.UpdateManager, out transactionHandle))
                {
                    operationStatus = operationHandle.UpdateManager.BeginHistoryUpdateEventTransaction(
                            context,
                            (uint)request.HistoryUpdateDetails.Count,
                            transactionType,
                            (HistoryUpdateEventCompleteEventHandler)OnHistoryUpdateEventComplete,
                            requestData,
                            out transactionHandle);

                    if (StatusCode.IsBad(operationStatus))
                    {
                        results.Add(new HistoryUpdateResult{
                            StatusCode = operationStatus
                        });
                        finished = requestData.OperationComplete() || finished;
                        continue;
                    }

                    transactions.Add(operationHandle.UpdateManager, transactionHandle);
                }

                operationHandles.Add(new HistoryEventOperationHandle(operationHandle){
                    Index = ii,
                    Transaction = transactionHandle
                });

                results.Add(null);
            }

            // call each manager to do the update.
            if (operationHandles.Count > 0)
            {
                for (var ii = 0; ii < operationHandles.Count; ii++)
                {
                    var operationHandle = operationHandles[ii];
                    var operationDetails = request.HistoryUpdateDetails[operationHandle.Index].GetObject<HistoryUpdateDetails>();

                    // Any transactionType other than the two event cases leaves this at
                    // BadNotSupported for the operation.
                    var result = StatusCodes.BadNotSupported;

                    switch (transactionType)
                    {
                        // Casts the detail to the subtype for the chosen transaction; a mismatched
                        // detail throws InvalidCastException.
                        case TransactionType.HistoryUpdateEvents:
                            result = operationHandle.UpdateManager.BeginHistoryUpdateEvent(
                                operationHandles[ii],
                                (UpdateEventDetails)operationDetails);
                            break;
                        case TransactionType.HistoryDeleteEvents:
                            result = operationHandle.UpdateManager.BeginHistoryDeleteEvent(
                                operationHandles[ii],
                                (DeleteEventDetails)operationDetails);
                            break;
                    }

                    if (StatusCode.IsBad(result))
                    {
                        // Same lock as the event callback, so the slot write and completion count
                        // cannot interleave with it.
                        lock (requestData)
                        {
                            results[operationHandle.Index] = new HistoryUpdateResult{
                                StatusCode = result
                            };

                            finished = requestData.OperationComplete() || finished;
                        }
                    }
                }
            }

            // finish transaction for managers.
            foreach (var transaction in transactions)
            {
                // Closes each manager's transaction after all its operations were dispatched.
                transaction.Key.FinishHistoryUpdateEventTransaction(transaction.Value);
            }

            // send the response.
            if (finished)
            {
                EndHistoryUpdate(requestData, false);
            }
        }

        /// <summary>
        /// Called by a data update manager when one accepted operation finishes. callbackData is
        /// the HistoryUpdateAsyncRequestData passed when the transaction was opened, and the result
        /// is stored at the operation's request index.
        /// </summary>
        private void OnHistoryUpdateDataComplete(HistoryDataOperationHandle operationHandle, object callbackData, HistoryUpdateResult result, bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnHistoryUpdateComplete");
            }

            try
            {
                // The cast yields null if another object was passed as callback data; the
                // resulting exception is caught and traced below.
                var requestData = callbackData as HistoryUpdateAsyncRequestData;

                var finished = false;

                // Writing the slot and counting the completion under one lock ensures only one
                // caller ever sees the final completion.
                lock (requestData)
                {
                    requestData.Results[operationHandle.Index] = result;
                    finished = requestData.OperationComplete() || finished;
                }

                // EndHistoryUpdate runs outside the lock so building and sending the response does
                // not block other callbacks.
                if (finished)
                {
                    EndHistoryUpdate(requestData, doNotBlockThread);
                }
            }
            catch (Exception e)
            {
                // Exceptions are traced and swallowed so they do not propagate into the update
                // manager that raised the callback.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnHistoryUpdateComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnHistoryUpdateComplete");
                }
            }
        }

        /// <summary>
        /// Event counterpart of OnHistoryUpdateDataComplete; stores the result at its request index
        /// and sends the response when this was the last pending operation.
        /// </summary>
        private void OnHistoryUpdateEventComplete(HistoryEventOperationHandle operationHandle, object callbackData, HistoryUpdateResult result, bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnHistoryUpdateEventComplete");
            }

            try
            {
                var requestData = callbackData as HistoryUpdateAsyncRequestData;

                var finished = false;

                lock (requestData)
                {
                    requestData.Results[operationHandle.Index] = result;
                    finished = requestData.OperationComplete() || finished;
                }

                if (finished)
                {
                    EndHistoryUpdate(requestData, doNotBlockThread);
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnHistoryUpdateEventComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnHistoryUpdateEventComplete");
                }
            }
        }

        /// <summary>
        /// Builds and sends the HistoryUpdate response once all operations are counted.
        /// doNotBlockThread is passed unchanged to OnAsyncRequestComplete or OnAsyncRequestError.
        /// </summary>
        private void EndHistoryUpdate(HistoryUpdateAsyncRequestData data, bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.EndHistoryUpdate");
            }

            try
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("HistoryUpdateResults={0}", new Variant(new List<StatusCode>(data.Results.Select(i => i.StatusCode)))); }
                }

                // A request the client cancelled gets no response from here; the method just
                // returns.
                if (data.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
                {
                    return;
                }

                var anyError = false;

                for (var ii = 0; ii < data.Results.Count; ii++)
                {
                    // A slot still null means no result was recorded for that operation, and it is
                    // reported as BadTimeout so the response never contains null results.
                    if (data.Results[ii] == null)
                    {
                        data.Results[ii] = new HistoryUpdateResult{
                            StatusCode = StatusCodes.BadTimeout
                        };
                    }

                    // Any status other than Good, including uncertain ones, marks the request as
                    // having an error for the diagnostics step.
                    if (data.Results[ii].StatusCode != StatusCodes.Good)
                    {
                        anyError = true;
                    }
                }

                // Diagnostics are built only when some result is not Good and the client asked for
                // operation-level diagnostics.
                if (anyError && (data.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0)
                {
                    data.DiagnosticInfos = new DiagnosticInfoCollection();

                    // The diagnostics list has one entry per result, null for Good results, so
                    // entry ii describes results[ii].
                    for (var ii = 0; ii < data.Results.Count; ii++)
                    {
                        data.DiagnosticInfos.Add(null);

                        if (data.Results[ii].StatusCode != StatusCodes.Good)
                        {
                            data.DiagnosticInfos[ii] = CreateDiagnostics(data.Context, data.Results[ii].StatusCode);
                        }
                    }
                }

                // The same Results collection filled in by the managers is sent, with
                // DiagnosticInfos left null when no diagnostics were built.
                var response = new HistoryUpdateResponse {
                    Results = data.Results,
                    DiagnosticInfos = data.DiagnosticInfos
                };

                // The response is attached to the incoming request before OnAsyncRequestComplete
                // is called to send it.
                data.Incoming.Response = response;
                OnAsyncRequestComplete(data.Context, data.Incoming, doNotBlockThread);
            }
            catch (Exception e)
            {
                // Any failure while building or sending is reported through OnAsyncRequestError
                // instead of propagating to a manager callback.
                OnAsyncRequestError(data.Context, data.Incoming, doNotBlockThread, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.EndHistoryUpdate");
                }
            }
        }

        #endregion
        #endregion

        #region Service Subscription Handling
        /// <summary>
        /// Creates a subscription through SubscriptionManager and returns the ids and revised
        /// values it assigns.
        /// </summary>
        public override ResponseHeader CreateSubscription(RequestHeader requestHeader, double requestedPublishingInterval, uint requestedLifetimeCount, uint requestedMaxKeepAliveCount, uint maxNotificationsPerPublish, bool publishingEnabled, byte priority, out uint subscriptionId, out double revisedPublishingInterval, out uint revisedLifetimeCount, out uint revisedMaxKeepAliveCount)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.CreateSubscription");
            }

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("RequestedPublishingInterval={0}", requestedPublishingInterval); }
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("RequestedLifetimeCount={0}", requestedLifetimeCount); }
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("RequestedMaxKeepAliveCount={0}", requestedMaxKeepAliveCount); }
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("PublishingEnabled={0}", publishingEnabled); }
            }

            // The out values are zeroed first because the catch block returns without the
            // SubscriptionManager call having set them.
            subscriptionId = 0;
            revisedPublishingInterval = 0;
            revisedLifetimeCount = 0;
            revisedMaxKeepAliveCount = 0;
            // ValidateRequest runs outside the try, so a failure in it propagates to the caller
            // rather than going through OnRequestError.
            RequestContext context = ValidateRequest(requestHeader, null, ServiceType.CreateSubscription);

            try
            {
                SubscriptionManager.CreateSubscription(
                    context,
                    requestedPublishingInterval,
                    requestedLifetimeCount,
                    requestedMaxKeepAliveCount,
                    maxNotificationsPerPublish,
                    publishingEnabled,
                    priority,
                    out subscriptionId,
                    out revisedPublishingInterval,
                    out revisedLifetimeCount,
                    out revisedMaxKeepAliveCount);

                // On success the out values hold what SubscriptionManager assigned; on failure
                // they stay zero and OnRequestError builds the header.
                return OnRequestComplete(context);
            }
            catch (Exception e)
            {
                return OnRequestError(context, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.CreateSubscription");
                }
            }
        }

        #region Private Methods
        /// <summary>
        /// Keeps subscription counters current. created true increments the server's current and
        /// cumulated counts and the session's current count, false decrements the current counts,
        /// and null changes no counters; publishingIntervalCount is always written to the server
        /// summary.
        /// </summary>
        internal void UpdateSubscriptionDiagnostics(
            RequestContext context,
            bool? created,
            uint publishingIntervalCount)
        {
            // Server counters are guarded by m_diagnostics and session counters by the session's
            // own DiagnosticsLock; the two locks are taken one after the other, never nested.
            lock (m_diagnostics)
            {
                if (created != null)
                {
                    if ((bool)created)
                    {
                        m_diagnostics.ServerDiagnosticsSummary.CurrentSubscriptionCount++;
                        m_diagnostics.ServerDiagnosticsSummary.CumulatedSubscriptionCount++;
                    }
                    else
                    {
                        m_diagnostics.ServerDiagnosticsSummary.CurrentSubscriptionCount--;
                    }
                }

                m_diagnostics.ServerDiagnosticsSummary.PublishingIntervalCount = publishingIntervalCount;
            }

            // Session counters change only on create or delete, and only when the request has a
            // session.
            if (created != null)
            {
                Session session = context.Session;

                if (session != null)
                {
                    lock (session.DiagnosticsLock)
                    {
                        if ((bool)created)
                        {
                            session.SessionDiagnostics.SessionDiagnostics.CurrentSubscriptionsCount++;
                        }
                        else
                        {
                            session.SessionDiagnostics.SessionDiagnostics.CurrentSubscriptionsCount--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enables or disables publishing for a list of subscriptions and returns one status per
        /// id, with diagnostics built from those statuses.
        /// </summary>
        public override ResponseHeader SetPublishingMode(RequestHeader requestHeader, bool publishingEnabled, UInt32Collection subscriptionIds, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.SetPublishingMode");
            }

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("PublishingEnabled={0}", publishingEnabled); }
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("SubscriptionIds={0}", new Variant(subscriptionIds)); }
            }

            // Both outputs start null so they are assigned when the catch returns after a failure.
            results = null;
            diagnosticInfos = null;

            // A validation failure is thrown to the caller; the empty-list check below is inside
            // the try and is returned as a Bad header instead.
            RequestContext context = ValidateRequest(requestHeader, null, ServiceType.SetPublishingMode);

            try
            {
                // check the subscription list.
                if (subscriptionIds == null || subscriptionIds.Count == 0)
                {
                    // A null or empty id list is rejected with BadNothingToDo before
                    // SubscriptionManager is called.
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // do the modification.
                SubscriptionManager.SetPublishingMode(
                    context,
                    publishingEnabled,
                    subscriptionIds,
                    out results);

                // process diagnostics.
                diagnosticInfos = UpdateDiagnostics(context, results);


                return OnRequestComplete(context);
            }
            catch (Exception e)
            {
                return OnRequestError(context, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.SetPublishingMode");
                }
            }
        }

        /// <summary>
        /// Changes the timing and limits of one existing subscription and returns the values
        /// SubscriptionManager actually applied.
        /// </summary>
        public override ResponseHeader ModifySubscription(RequestHeader requestHeader, uint subscriptionId, double requestedPublishingInterval, uint requestedLifetimeCount, uint requestedMaxKeepAliveCount, uint maxNotificationsPerPublish, byte priority, out double revisedPublishingInterval, out uint revisedLifetimeCount, out uint revisedMaxKeepAliveCount)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.ModifySubscription");
            }

            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("SubscriptionId={0}", subscriptionId); }
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("RequestedPublishingInterval={0}", requestedPublishingInterval); }
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("RequestedLifetimeCount={0}", requestedLifetimeCount); }
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall) { TraceBase<TraceServerModuleInfo>.InterfaceCall("RequestedMaxKeepAliveCount={0}", requestedMaxKeepAliveCount); }
            }

            // Zeroed so the catch path can return with every out value assigned.
            revisedPublishingInterval = 0;
            revisedLifetimeCount = 0;
            revisedMaxKeepAliveCount = 0;

            // Validated outside the try, so a validation failure propagates to the caller instead
            // of going through OnRequestError.
            RequestContext context = ValidateRequest(requestHeader, null, ServiceType.ModifySubscription);

            try
            {
                SubscriptionManager.ModifySubscription(
                    context,
                    subscriptionId,
                    requestedPublishingInterval,
                    requestedLifetimeCount,
                    requestedMaxKeepAliveCount,
                    maxNotificationsPerPublish,
                    priority,
                    out revisedPublishingInterval,
                    out revisedLifetimeCount,
                    out revisedMaxKeepAliveCount);

                return OnRequestComplete(context);
            }
            catch (Exception e)
            {
                return OnRequestError(context, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.ModifySubscription");
                }
            }
        }
        #endregion
        #endregion
    }
}
