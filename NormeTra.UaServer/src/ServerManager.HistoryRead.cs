/*
 * Handles HistoryRead and HistoryUpdate service requests for the server. For a read,
 * BeginHistoryRead checks the request, maps the details type to a TransactionType, validates the
 * header, and passes the work to the data or event path. Each path groups nodes by their node
 * manager into one transaction per manager and starts one operation per node. Results are gathered
 * in a HistoryReadAsyncRequestData object that the synchronous loop and the completion callbacks
 * share under a lock. Once data.OperationComplete reports completion, EndHistoryRead fills any
 * gaps, adds diagnostics and sends the response. BeginHistoryUpdate checks the update details and
 * chooses a data or event update path.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NormeTra.UaBase;
using NormeTra.UaServer;

#endregion
namespace NormeTra.UaServer
{   
	/// <summary>
    /// The UA server object.
	/// </summary>
    public partial class ServerManager : SessionServerBase, IServerMethods, IServerConfigurationMethods, Model.ITraceObjectMethods
	{        
        #region HistoryRead
        /// <summary>
        /// Called when a HistoryRead Request is received.
        /// </summary>
        /// <remarks>
        /// Start the reading of the values. Set incoming.AsyncResult to non-null to process sync
        /// and new AsyncResult object to process async. The response shall be set
        /// in incoming.Complete(response) when the processing of the request has finished.
        /// </remarks>
        private void BeginHistoryRead(IEndpointIncomingRequest incoming)
        {
            // Entry and exit tracing is written only when interface-call tracing is on, so the
            // try/finally below always logs the exit when the entry was logged.
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.BeginHistoryRead");
            }

            // Any StatusException thrown in this block is not caught here, so it fails the whole
            // request; the finally block only writes the exit trace.
            try
            {
                // get the request.
                var request = (HistoryReadRequest)incoming.Request;

                // check for required parameters.
                if (request.NodesToRead == null || request.NodesToRead.Count == 0)
                {
                    // A null or empty NodesToRead list rejects the whole request before any node
                    // manager is called.
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }
                
                // The distinct NodeIds are traced, so reading one node three times logs its id
                // once while the count still shows 3.
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                    {
                        TraceBase<TraceServerModuleInfo>.InterfaceCall("NodesToRead.Count={0}", request.NodesToRead.Count);
                    }

                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                    {
                        TraceBase<TraceServerModuleInfo>.InterfaceCall("NodeIds={0}", new Variant(new List<NodeId>(request.NodesToRead.Select<HistoryReadValueId, NodeId>(i => { return i.NodeId; }).Distinct())));
                    }
                }

                // extract the history details and select the operation.
                HistoryReadDetails details = ExtensionObject.GetObject<HistoryReadDetails>(request.HistoryReadDetails);

                // ExtensionObject.GetObject yields null when HistoryReadDetails is missing or
                // holds no HistoryReadDetails body; such a request is rejected as an invalid
                // operation.
                if (details == null)
                {
                    throw new StatusException(StatusCodes.BadHistoryOperationInvalid);
                }

                // determine the type of transaction to start.
                TransactionType transactionType = TransactionType.Unknown;
                // The details type is identified by the numeric identifier of its TypeId, so each
                // kind of read accepts its DataType node id and both encoding ids.
                uint? typeId = details.TypeId.Identifier as uint?;

                // Every kind of read maps its three ids to one TransactionType; any other numeric
                // id leaves the type at Unknown.
                switch (typeId.Value)
                {
                    case Objects.ReadRawModifiedDetails:
                    case Objects.ReadRawModifiedDetails_Encoding_DefaultXml:
                    case Objects.ReadRawModifiedDetails_Encoding_DefaultBinary:
                    {
                        transactionType = TransactionType.HistoryReadRaw;
                        break;
                    }

                    case Objects.ReadProcessedDetails:
                    case Objects.ReadProcessedDetails_Encoding_DefaultXml:
                    case Objects.ReadProcessedDetails_Encoding_DefaultBinary:
                    {
                        transactionType = TransactionType.HistoryReadProcessed;
                        break;
                    }

                    case Objects.ReadAtTimeDetails:
                    case Objects.ReadAtTimeDetails_Encoding_DefaultXml:
                    case Objects.ReadAtTimeDetails_Encoding_DefaultBinary:
                    {
                        transactionType = TransactionType.HistoryReadAtTime;
                        break;
                    }

                    case Objects.ReadEventDetails:
                    case Objects.ReadEventDetails_Encoding_DefaultXml:
                    case Objects.ReadEventDetails_Encoding_DefaultBinary:
                    {
                        transactionType = TransactionType.HistoryReadEvents;
                        break;
                    }
                }

                // A well-formed details object of a kind not listed above, such as an update
                // details type, ends the request with BadHistoryOperationUnsupported.
                if (transactionType == TransactionType.Unknown)
                {
                    throw new StatusException(StatusCodes.BadHistoryOperationUnsupported);
                }

                // validate request header.
                RequestContext context = ValidateRequest(request.RequestHeader, incoming, ServiceType.HistoryRead);

                // start the transaction.
                if (transactionType != TransactionType.HistoryReadEvents)
                {
                    // Raw, Processed and AtTime reads all follow the data path; only event reads
                    // use the event path, which needs ReadEventDetails.
                    BeginHistoryReadData(context, incoming, request, details, transactionType);
                }
                else
                {
                    BeginHistoryReadEvent(context, incoming, request, details, transactionType);
                }
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.BeginHistoryRead");
                }
            }
        }
        
        /// <summary>
        /// Starts a history read data transaction.
        /// </summary>
        private void BeginHistoryReadData(RequestContext context, IEndpointIncomingRequest incoming, HistoryReadRequest request, HistoryReadDetails details, TransactionType transactionType)
        {
            // validate the request parameters.

            if (request.TimestampsToReturn < TimestampsToReturn.Source || request.TimestampsToReturn > TimestampsToReturn.Neither)
            {
                // The check accepts only enum values from Source to Neither, so any out-of-range
                // integer sent by the client is rejected for the whole request.
                throw new StatusException(StatusCodes.BadTimestampsToReturnInvalid);
            }

            // The data path uses the session's data-read limit, and the event path uses a separate
            // event-read limit.
            if (request.NodesToRead.Count > m_sessionLimits.MaxNodesPerHistoryDataRead)
            {
                throw new StatusException(StatusCodes.BadTooManyOperations);
            }

            // validate the processing details.
            if (transactionType == TransactionType.HistoryReadProcessed && details is ReadProcessedDetails)
            {
                ReadProcessedDetails processedDetails = details as ReadProcessedDetails;

                // For processed reads each node needs its own aggregate, matched by position; 3
                // nodes with 2 aggregates fails with BadAggregateListMismatch.
                if (request.NodesToRead.Count != processedDetails.AggregateType.Count)
                {
                    throw new StatusException(StatusCodes.BadAggregateListMismatch);
                }
            }

            // initalize the collections used to track the outstanding operations.
            HistoryReadResultCollection results = new HistoryReadResultCollection(request.NodesToRead.Count);
            // The results list is filled by Add in node order, so results[ii] always belongs to
            // NodesToRead[ii]; each operation keeps that index so later callbacks can write to the
            // right slot.
            List<HistoryDataOperationHandle> operations = new List<HistoryDataOperationHandle>(request.NodesToRead.Count);
            // There is one transaction per node manager, so nodes served by the same manager share
            // one BeginHistoryReadDataTransaction call.
            Dictionary<IHistoryReadDataManager, HistoryDataTransactionHandle> transactions = new Dictionary<IHistoryReadDataManager, HistoryDataTransactionHandle>();

            // create the object used to coordinate the asynchronous results.
            HistoryReadAsyncRequestData data = new HistoryReadAsyncRequestData()
            {
                Context = context,
                Incoming = incoming,
                Request = request,
                Results = results,
                OperationCount = request.NodesToRead.Count
            };

            // start transactions for each operation.
            bool requestComplete = false;

            #region Validation
            // In this loop each node either gets a final result at once, with
            // data.OperationComplete called, or gets a null placeholder and a pending operation.
            // For example, with 3 nodes where only the second is unknown, results become [null,
            // Bad, null], and the operations carry indexes 0 and 2.
            for (int ii = 0; ii < request.NodesToRead.Count; ii++)
            {
                // check for a release request.
                if (request.ReleaseContinuationPoints)
                {
                    // release the continuation point
                    HistoryContinuationPoint continuationPoint = context.Session.RestoreHistoryContinuationPoint(request.NodesToRead[ii].ContinuationPoint);

                    // When ReleaseContinuationPoints is set no data is read; each node's
                    // continuation point is only restored and disposed, giving Good, or
                    // BadContinuationPointInvalid when the session does not know it.
                    if (continuationPoint == null)
                    {
                        results.Add(new HistoryReadResult() { StatusCode = StatusCodes.BadContinuationPointInvalid });
                    }
                    else
                    {
                        continuationPoint.Dispose();
                        results.Add(new HistoryReadResult() { StatusCode = StatusCodes.Good });
                    }

                    // requestComplete is OR-ed with each result of data.OperationComplete, so a
                    // single true is enough to end the request after the loops.
                    requestComplete |= data.OperationComplete();
                    continue;
                }

                // find the namespace for the node.
                HistoryDataHandle handle = null;
                // The root node manager finds which history manager serves the node; a bad status,
                // such as an unknown node, becomes that node's result and no transaction is opened
                // for it.
                StatusCode statusCode = this.RootNodeManager.GetHistoryDataHandle(context, request.NodesToRead[ii].NodeId, out handle);

                if (StatusCode.IsBad(statusCode))
                {
                    results.Add(new HistoryReadResult() { StatusCode = statusCode });
                    requestComplete |= data.OperationComplete();
                    continue;
                }

                // find/create a transaction for the node manager.
                HistoryDataTransactionHandle transaction = null;

                // A transaction is opened only the first time a manager is seen; later nodes of
                // the same manager reuse it from the dictionary.
                if (!transactions.TryGetValue(handle.ReadManager, out transaction))
                {
                    // The callback and the shared data object are handed to the manager here, so
                    // completions can come from another thread as soon as operations start.
                    statusCode = handle.ReadManager.BeginHistoryReadDataTransaction(
                        context,
                        (uint)request.NodesToRead.Count,
                        request.TimestampsToReturn,
                        transactionType,
                        details,
                        new HistoryReadDataCompleteEventHandler(OnHistoryReadDataComplete),
                        data,
                        out transaction);

                    if (StatusCode.IsBad(statusCode))
                    {
                        results.Add(new HistoryReadResult() { StatusCode = statusCode });
                        requestComplete |= data.OperationComplete();
                        continue;
                    }

                    // The manager is stored only when its transaction opened without error, so a
                    // later node of that manager tries to open a new transaction.
                    transactions.Add(handle.ReadManager, transaction);
                }

                // add operation to the list that must be completed.
                operations.Add(new HistoryDataOperationHandle(handle) { Index = ii, Transaction = transaction });
                // The null placeholder marks a pending result; if it is still null when the
                // response is built, EndHistoryRead turns it into BadTimeout.
                results.Add(null);
            }
            #endregion

            //
            // Start the complete verify operation.
            //
            if (operations.Count > 0)
            {
                // The operations are started only after every transaction is open, each with its
                // node's own HistoryReadValueId taken by the stored index.
                for (int jj = 0; jj < operations.Count; jj++)
                {
                    HistoryDataOperationHandle operation = operations[jj];
                    // BadNotSupported stays the status for any transaction type not handled in the
                    // switch.
                    StatusCode statusCode = StatusCodes.BadNotSupported;

                    switch (transactionType)
                    {
                        case TransactionType.HistoryReadRaw:
                        {
                            statusCode = operation.ReadManager.BeginHistoryReadRaw(operations[jj], request.NodesToRead[operation.Index]);
                            break;
                        }

                        case TransactionType.HistoryReadProcessed:
                        {
                            statusCode = operation.ReadManager.BeginHistoryReadProcessed(operations[jj], request.NodesToRead[operation.Index]);
                            break;
                        }

                        case TransactionType.HistoryReadAtTime:
                        {
                            statusCode = operation.ReadManager.BeginHistoryReadAtTime(operations[jj], request.NodesToRead[operation.Index]);
                            break;
                        }
                    }

                    // check if an error occurred.
                    if (StatusCode.IsBad(statusCode))
                    {
                        // The lock is needed because callbacks for operations already started may
                        // write results and call OperationComplete on the same data object at this
                        // time.
                        lock (data)
                        {
                            results[operation.Index] = new HistoryReadResult() { StatusCode = statusCode };
                            requestComplete |= data.OperationComplete();
                        }
                    }
                }
            }

            // tell node managers that all operations have been sent.
            foreach (KeyValuePair<IHistoryReadDataManager, HistoryDataTransactionHandle> transaction in transactions)
            {
                // Every opened transaction is finished after all its operations were started,
                // including transactions whose operations failed to start.
                transaction.Key.FinishHistoryReadDataTransaction(transaction.Value);
            }

            // check if all operations are complete.
            if (requestComplete)
            {
                // This call is made only when the count was completed during this method;
                // otherwise a later completion callback calls EndHistoryRead. With
                // ReleaseContinuationPoints set, no operation is pending, so a response can only
                // come from here.
                EndHistoryRead(data, false);
            }
        }

        /// <summary>
        /// Starts a history read events transaction.
        /// </summary>
        private void BeginHistoryReadEvent(RequestContext context, IEndpointIncomingRequest incoming, HistoryReadRequest request, HistoryReadDetails details, TransactionType transactionType)
        {
            // validate the request parameters.

            if (request.TimestampsToReturn < TimestampsToReturn.Source || request.TimestampsToReturn > TimestampsToReturn.Neither)
            {
                // This repeats the data path's timestamp check so the event path can be called on
                // its own.
                throw new StatusException(StatusCodes.BadTimestampsToReturnInvalid);
            }

            // Event reads use MaxNodesPerHistoryEventRead rather than the data-read limit.
            if (request.NodesToRead.Count > m_sessionLimits.MaxNodesPerHistoryEventRead)
            {
                throw new StatusException(StatusCodes.BadTooManyOperations);
            }

            // initalize the collections used to track the outstanding operations.
            HistoryReadResultCollection results = new HistoryReadResultCollection(request.NodesToRead.Count);
            List<HistoryEventOperationHandle> operations = new List<HistoryEventOperationHandle>(request.NodesToRead.Count);
            Dictionary<IHistoryReadEventManager, HistoryEventTransactionHandle> transactions = new Dictionary<IHistoryReadEventManager, HistoryEventTransactionHandle>();

            // create the object used to coordinate the asynchronous results.
            HistoryReadAsyncRequestData data = new HistoryReadAsyncRequestData()
            {
                Context = context,
                Incoming = incoming,
                Request = request,
                Results = results,
                OperationCount = request.NodesToRead.Count
            };

            // start transactions for each operation.
            bool requestComplete = false;

            #region Validation
            // This loop follows the same per-node rules as the data path: release continuation
            // points, resolve the handle, open one transaction per manager, and keep results[ii]
            // in step with NodesToRead[ii].
            for (int ii = 0; ii < request.NodesToRead.Count; ii++)
            {
                // check for a release request.
                if (request.ReleaseContinuationPoints)
                {
                    // release the continuation point
                    HistoryContinuationPoint continuationPoint = context.Session.RestoreHistoryContinuationPoint(request.NodesToRead[ii].ContinuationPoint);

                    if (continuationPoint == null)
                    {
                        results.Add(new HistoryReadResult() { StatusCode = StatusCodes.BadContinuationPointInvalid });
                    }
                    else
                    {
                        continuationPoint.Dispose();
                        results.Add(new HistoryReadResult() { StatusCode = StatusCodes.Good });
                    }

                    requestComplete |= data.OperationComplete();
                    continue;
                }

                // find the namespace for the node.
                HistoryEventHandle handle = null;
                StatusCode statusCode = this.RootNodeManager.GetHistoryEventHandle(context, request.NodesToRead[ii].NodeId, out handle);

                if (StatusCode.IsBad(statusCode))
                {
                    results.Add(new HistoryReadResult() { StatusCode = statusCode });
                    requestComplete |= data.OperationComplete();
                    continue;
                }

                // find/create a transaction for the node manager.
                HistoryEventTransactionHandle transaction = null;

                if (!transactions.TryGetValue(handle.ReadManager, out transaction))
                {
                    // The cast to ReadEventDetails requires event details here; unlike the data
                    // path, the transaction gets no TimestampsToReturn.
                    statusCode = handle.ReadManager.BeginHistoryReadEventTransaction(
                        context,
                        (uint)request.NodesToRead.Count,
						transactionType,
                        (ReadEventDetails)details,
                        new HistoryReadEventCompleteEventHandler(OnHistoryReadEventComplete),
                        data,
                        out transaction);

                    if (StatusCode.IsBad(statusCode))
                    {
                        results.Add(new HistoryReadResult() { StatusCode = statusCode });
                        requestComplete |= data.OperationComplete();
                        continue;
                    }

                    transactions.Add(handle.ReadManager, transaction);
                }

                // add operation to the list that must be completed.
                operations.Add(new HistoryEventOperationHandle(handle) { Index = ii, Transaction = transaction });
                results.Add(null);
            }
            #endregion

            //
            // Start the complete verify operation.
            //
            if (operations.Count > 0)
            {
                for (int jj = 0; jj < operations.Count; jj++)
                {
                    HistoryEventOperationHandle operation = operations[jj];
                    // Each event operation is started on its manager with its own node entry,
                    // found by the stored index.
                    StatusCode statusCode = operation.ReadManager.BeginHistoryReadEvent(operations[jj], request.NodesToRead[operation.Index]);

                    // check if an error occurred.
                    if (StatusCode.IsBad(statusCode))
                    {
                        // A start failure is stored under the lock, for the same reason as on the
                        // data path.
                        lock (data)
                        {
                            results[operation.Index] = new HistoryReadResult() { StatusCode = statusCode };
                            requestComplete |= data.OperationComplete();
                        }
                    }
                }
            }

            // tell node managers that all operations have been sent.
            foreach (KeyValuePair<IHistoryReadEventManager, HistoryEventTransactionHandle> transaction in transactions)
            {
                // Each event transaction is finished only after all of its operations were
                // started.
                transaction.Key.FinishHistoryReadEventTransaction(transaction.Value);
            }

            // check if all operations are complete.
            if (requestComplete)
            {
                // The response is sent here only when the count was completed during this method;
                // otherwise the last callback sends it.
                EndHistoryRead(data, false);
            }
        }

        /// <summary>
        /// Called when a data value operation completes.
        /// </summary>
        private void OnHistoryReadDataComplete(
            HistoryDataOperationHandle operationHandle, 
            object callbackData, 
            HistoryReadResult result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnHistoryReadComplete");
            }

            try
            {
                // The callback data is the HistoryReadAsyncRequestData given when the transaction
                // was opened; a result is stored at the operation's index.
                HistoryReadAsyncRequestData asyncData = callbackData as HistoryReadAsyncRequestData;
                bool requestComplete = false;

                // The store and the completion count share one lock with the start loop, so two
                // threads cannot both miss or both see the final completion.
                lock (asyncData)
                {
                    asyncData.Results[operationHandle.Index] = result;
                    requestComplete |= asyncData.OperationComplete();
                }

                // complete the operation if required.
                if (requestComplete)
                {
                    // EndHistoryRead is called outside the lock, and doNotBlockThread is passed on
                    // from the caller of this callback.
                    EndHistoryRead(asyncData, doNotBlockThread);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not thrown back, so a failure here never reaches the
                // node manager that raised the callback.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnHistoryReadComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnHistoryReadComplete");
                }
            }
        }

        /// <summary>
        /// Called when a history event operation completes.
        /// </summary>
        private void OnHistoryReadEventComplete(
            HistoryEventOperationHandle operationHandle, 
            object callbackData, 
            HistoryReadResult result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnHistoryReadEventComplete");
            }

            try
            {
                // This callback works like the data callback but is wired to event transactions.
                HistoryReadAsyncRequestData asyncData = callbackData as HistoryReadAsyncRequestData;
                bool requestComplete = false;

                lock (asyncData)
                {
                    // The write to Results and the completion count happen under the same lock as
                    // in the start loop.
                    asyncData.Results[operationHandle.Index] = result;
                    requestComplete |= asyncData.OperationComplete();
                }

                // complete the operation if required.
                if (requestComplete)
                {
                    EndHistoryRead(asyncData, doNotBlockThread);
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnHistoryReadEventComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnHistoryReadEventComplete");
                }
            }
        }
        
        /// <summary>
        /// Called when a history read operation completes.
        /// </summary>
        private void EndHistoryRead(HistoryReadAsyncRequestData data, bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.EndHistoryRead");
            }
            
            try
            {                
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    // Null entries are traced as BadTimeout, the same value they are given below.
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("HistoryReadResults={0}", new Variant(new List<StatusCode>(data.Results.Select<HistoryReadResult, StatusCode>(i => { return (i != null) ? i.StatusCode : (StatusCode)StatusCodes.BadTimeout; }))));
                }
                
                #region Trace
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("HistoryReadResults={0}", new Variant(new List<StatusCode>(data.Results.Select<HistoryReadResult, StatusCode>(i => { return (i != null) ? i.StatusCode : (StatusCode)StatusCodes.BadTimeout; }))));
                }
                #endregion

                // check if request has been cancelled/abandoned/
                if (data.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
                {
                    // A request the client cancelled gets no response here, and the pending nulls
                    // are left as they are.
                    return;
                }
                    
                // set any empty operations to default values.
                bool hasError = false;

                // Every result still null is an operation that never reported back; it gets
                // BadTimeout so the response has no null entries.
                for (int ii = 0; ii < data.Results.Count; ii++)
                {
                    if (data.Results[ii] == null)
                    {
                        data.Results[ii] = new HistoryReadResult() { StatusCode = StatusCodes.BadTimeout };
                    }

                    // Any status other than Good, including Uncertain statuses, counts as an error
                    // when deciding on diagnostics.
                    if (data.Results[ii].StatusCode != StatusCodes.Good)
                    {
                        hasError = true;
                    }
                }

                // prepare the diagnostics which were requested.
                if (hasError && (data.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0)
                {
                    // setup a default set of diagnostic infos.
                    data.DiagnosticInfos = new DiagnosticInfoCollection();

                    // add the diagnostics in the same order as the operations.
                    for (int ii = 0; ii < data.Results.Count; ii++)
                    {
                        // DiagnosticInfos is built only when there is an error and an
                        // operation-level diagnostics bit is set. It then has one entry per
                        // result, null for Good results, so indexes match the results.
                        data.DiagnosticInfos.Add(null);

                        if (data.Results[ii].StatusCode != StatusCodes.Good)
                        {
                            data.DiagnosticInfos[ii] = CreateDiagnostics(data.Context, data.Results[ii].StatusCode);
                        }
                    }
                }

                // send the response.
                HistoryReadResponse response = new HistoryReadResponse()
                {
                    Results = data.Results,
                    DiagnosticInfos = data.DiagnosticInfos
                };

                // complete the operation.
                data.Incoming.Response = response;
                // The response is set on the incoming request before OnAsyncRequestComplete is
                // called with it.
                OnAsyncRequestComplete(data.Context, data.Incoming, doNotBlockThread);
            }
            catch (Exception e)
            {
                // An exception while building the response is passed to OnAsyncRequestError
                // together with the context and doNotBlockThread.
                OnAsyncRequestError(data.Context, data.Incoming, doNotBlockThread, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.EndHistoryRead");
                }
            }
        }
        #endregion

        #region HistoryUpdate
        /// <summary>
        /// Called when a HistoryUpdate Request is received.
        /// </summary>
        /// <remarks>
        /// Start the update of the values. Set incoming.AsyncResult to non-null to process sync
        /// and new AsyncResult object to process async. The response shall be set
        /// in incoming.Complete(response) when the processing of the request has finished.
        /// </remarks>
        private void BeginHistoryUpdate(IEndpointIncomingRequest incoming)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.BeginHistoryUpdate");
            }

            try
            {
                // get the request.
                var request = (HistoryUpdateRequest)incoming.Request;

                // check for required parameters.
                if (request.HistoryUpdateDetails == null || request.HistoryUpdateDetails.Count == 0)
                {
                    // An empty or missing HistoryUpdateDetails list rejects the whole update
                    // request.
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // check for too many ops.
                if (request.HistoryUpdateDetails.Count > m_sessionLimits.MaxNodesPerHistoryDataUpdate)
                {
                    // The data-update limit is applied to every update, including event updates
                    // and deletes.
                    throw new StatusException(StatusCodes.BadTooManyOperations);
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                    {
                        TraceBase<TraceServerModuleInfo>.InterfaceCall("HistoryUpdateDetails.Count={0}", request.HistoryUpdateDetails.Count);
                    }
                }

                // check that only one type of update is specified in the request.
                ExpandedNodeId expectedType = null;

                // All details must share one TypeId; for example, an UpdateDataDetails next to a
                // DeleteRawModifiedDetails fails with BadHistoryOperationInvalid.
                for (int ii = 0; ii < request.HistoryUpdateDetails.Count; ii++)
                {
                    if (expectedType == null)
                    {
                        expectedType = request.HistoryUpdateDetails[ii].TypeId;
                    }
                    // all parameters have to be the same type.
                    else if (expectedType != request.HistoryUpdateDetails[ii].TypeId)
                    {
                        throw new StatusException(StatusCodes.BadHistoryOperationInvalid);
                    }
                }

                // determine the type of transaction to start.
                uint? id = expectedType.Identifier as uint?;

                // The type must be a local, non-absolute node id in namespace 0 with a numeric
                // identifier; any other form is rejected before the switch.
                if (expectedType.NamespaceIndex != 0 || expectedType.IsAbsolute || id == null)
                {
                    throw new StatusException(StatusCodes.BadHistoryOperationInvalid);
                }

                // determine the type of transaction to start.
                TransactionType transactionType = TransactionType.Unknown;

                // Each update or delete kind accepts its DataType id and both encoding ids, as in
                // the read switch.
                switch (id.Value)
                {
                    case Objects.UpdateDataDetails:
                    case Objects.UpdateDataDetails_Encoding_DefaultXml:
                    case Objects.UpdateDataDetails_Encoding_DefaultBinary:
                    {
                        transactionType = TransactionType.HistoryUpdateData;
                        break;
                    }

                    case Objects.UpdateStructureDataDetails:
                    case Objects.UpdateStructureDataDetails_Encoding_DefaultXml:
                    case Objects.UpdateStructureDataDetails_Encoding_DefaultBinary:
                    {
                        transactionType = TransactionType.HistoryUpdateStructured;
                        break;
                    }

                    case Objects.UpdateEventDetails:
                    case Objects.UpdateEventDetails_Encoding_DefaultXml:
                    case Objects.UpdateEventDetails_Encoding_DefaultBinary:
                    {
                        transactionType = TransactionType.HistoryUpdateEvents;
                        break;
                    }

                    case Objects.DeleteRawModifiedDetails:
                    case Objects.DeleteRawModifiedDetails_Encoding_DefaultXml:
                    case Objects.DeleteRawModifiedDetails_Encoding_DefaultBinary:
                    {
                        transactionType = TransactionType.HistoryDeleteRaw;
                        break;
                    }

                    case Objects.DeleteAtTimeDetails:
                    case Objects.DeleteAtTimeDetails_Encoding_DefaultXml:
                    case Objects.DeleteAtTimeDetails_Encoding_DefaultBinary:
                    {
                        transactionType = TransactionType.HistoryDeleteAtTime;
                        break;
                    }

                    case Objects.DeleteEventDetails:
                    case Objects.DeleteEventDetails_Encoding_DefaultXml:
                    case Objects.DeleteEventDetails_Encoding_DefaultBinary:
                    {
                        transactionType = TransactionType.HistoryDeleteEvents;
                        break;
                    }
                }

                // A numeric id in namespace 0 that names no update or delete type ends the request
                // as unsupported.
                if (transactionType == TransactionType.Unknown)
                {
                    throw new StatusException(StatusCodes.BadHistoryOperationUnsupported);
                }

                // validate request header.
                RequestContext context = ValidateRequest(request.RequestHeader, incoming, ServiceType.HistoryUpdate);

                // start the transaction.
                if (transactionType != TransactionType.HistoryUpdateEvents && transactionType != TransactionType.HistoryDeleteEvents)
                {
                    // Event updates and event deletes go to the event update path; every other
                    // update kind goes to the data update path.
                    BeginHistoryUpdateData(context, incoming, request, transactionType);
                }
                else
                {
                    BeginHistoryUpdateEvent(context, incoming, request, transactionType);
                }
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.BeginHistoryUpdate");
                }
            }
        }
        #endregion
	}
}
