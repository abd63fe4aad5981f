/*
 * Serves the Write and Call services by splitting each request into per-item operations. Each
 * Begin method checks the request and session, turns every item into a handle, opens one
 * transaction per IIOManager or IMethodManager, and starts the operations. Results go into a
 * collection held by a WriteAsyncRequestData or CallAsyncRequestData object. That object is also
 * the lock around the collection and the userData given to every transaction. Items are counted
 * off through OperationComplete, either inline when they fail early or in OnWriteComplete and
 * OnCallComplete. Whichever path gets true from that call runs EndWrite or EndCall, which adds
 * diagnostics, sets the response and calls OnAsyncRequestComplete.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
    public partial class ServerManager : SessionServerBase, IServerMethods, IServerConfigurationMethods, Model.ITraceObjectMethods
    {
        #region Interactive Write Functions
        /// <summary>
        /// Begins an Interactive write operation.
        /// </summary>
        private void BeginWrite(IEndpointIncomingRequest incoming)
        { 
            // Entry and exit traces are written only when interface-call tracing is on. The exit
            // trace is in the finally block, so it is written even when validation throws.
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.BeginWrite");
            }
            
            // This try has no catch. A StatusException from the checks below or from
            // ValidateRequest leaves this method, so no WriteResponse is built here for a rejected
            // request.
            try
            {
                // validate the request.
                var request = (WriteRequest)incoming.Request;
                // A missing or empty list is rejected before any session work, so the loops below
                // always see at least one item.
                if (request.NodesToWrite == null || request.NodesToWrite.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // The limit comes from m_sessionLimits. A request with exactly MaxNodesPerWrite
                // items is still accepted, and only a larger one fails.
                if (request.NodesToWrite.Count > m_sessionLimits.MaxNodesPerWrite)
                {
                    throw new StatusException(StatusCodes.BadTooManyOperations);
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    // trace request.
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                    {
                        TraceBase<TraceServerModuleInfo>.InterfaceCall("NodesToWrite.Count={0}", request.NodesToWrite.Count);
                    }
                
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                    {
                        // Distinct logs each NodeId once, even when the request writes several
                        // attributes of the same node.
                        TraceBase<TraceServerModuleInfo>.InterfaceCall("NodeIds={0}", new Variant((new List<NodeId>(request.NodesToWrite.Select(i => { return i.NodeId; })).Distinct())));
                    }
                }
            
                // validate the session.
                RequestContext context = ValidateRequest(request.RequestHeader, incoming, ServiceType.Write);

                // create the operation objects.
                StatusCodeCollection results = new StatusCodeCollection(request.NodesToWrite.Count);
                // Holds only the items whose handle and transaction were obtained. Each entry's
                // Index points back to its position in NodesToWrite and in results.
                List<NodeAttributeOperationHandle> operations = new List<NodeAttributeOperationHandle>(request.NodesToWrite.Count);
                // One transaction is kept per IIOManager, so all nodes served by the same manager
                // share one transaction.
                Dictionary<IIOManager,TransactionHandle> transactions = new Dictionary<IIOManager,TransactionHandle>();
                
                // setup async request data.
                WriteAsyncRequestData data = new WriteAsyncRequestData();
                // data is shared by the inline failure paths, by OnWriteComplete on the managers'
                // threads and by EndWrite. OperationCount starts at the full item count because
                // every item, failed or started, is later counted off through OperationComplete.
                data.Context         = context;
                data.Incoming        = incoming;
                data.Request         = request;
                data.Results         = results;
                data.OperationCount  = request.NodesToWrite.Count;
                
                // Becomes true only if one of the inline OperationComplete calls returns true. In
                // that case this thread calls EndWrite itself.
                bool operationCompleted = false;

                // setup async handlers.
                for (int ii = 0; ii < request.NodesToWrite.Count; ii++)
                {
                    // get node to write.
                    NodeAttributeHandle handle = null;

                    // Turns the NodeId and AttributeId into a handle that carries the IIOManager
                    // responsible for that node.
                    StatusCode error = RootNodeManager.GetNodeHandle(context, request.NodesToWrite[ii].NodeId, request.NodesToWrite[ii].AttributeId, out handle);

                    if (StatusCode.IsBad(error))
                    {
                        // Invalid attribute.
                        results.Add(error);

                        // OperationComplete is on the left of the || so it still runs after
                        // operationCompleted is already true. With the operands swapped, later
                        // failures would skip the count-off.
                        operationCompleted = data.OperationComplete() || operationCompleted;
                        continue;
                    }

                    // setup async operation.
                    TransactionHandle transaction = null;

                    // The transaction is opened on the first item for each manager, with
                    // OnWriteComplete as the callback and data as its user data. It is sized with
                    // the whole request's count, not the number of items for that manager.
                    if (!transactions.TryGetValue(handle.IOManager, out transaction))
                    {
                        error = handle.IOManager.BeginDataTransaction(context, (uint)request.NodesToWrite.Count, 0, TimestampsToReturn.Neither, TransactionType.Write, (WriteCompleteEventHandler)OnWriteComplete, data, out transaction);

                        // When opening fails, no entry is cached for the manager. The next item
                        // handled by the same manager calls BeginDataTransaction again.
                        if (StatusCode.IsBad(error))
                        {
                            // Invalid transaction
                            results.Add(error);
                            
                            operationCompleted = data.OperationComplete() || operationCompleted;
                            continue;
                        }

                        transactions.Add(handle.IOManager, transaction);
                    }

                    // add to list of operations.
                    operations.Add(
                        new NodeAttributeOperationHandle(handle)
                        {
                            Index = ii,
                            Transaction = transaction
                        });

                    // Each pass adds exactly one entry, so results[ii] stays matched to
                    // NodesToWrite[ii]. This placeholder stays BadUnexpectedError until a
                    // completion overwrites it. Example: with three nodes where only the second
                    // lookup fails, results is [BadUnexpectedError, that failure code,
                    // BadUnexpectedError] before any write starts.
                    results.Add(StatusCodes.BadUnexpectedError);
                }

                // execute operations.
                if (operations.Count > 0)
                {
                    // Writes start only after the loop above has added every slot, so a callback
                    // never indexes into a results collection that is still growing.
                    for (int ii = 0; ii < operations.Count; ii++)
                    {
                        NodeAttributeOperationHandle operation = operations[ii];

                        // operation.Index selects the WriteValue at the same position in the
                        // request that the handle was resolved from.
                        StatusCode error = operation.IOManager.BeginWrite(operations[ii], request.NodesToWrite[operation.Index]);

                        if (StatusCode.IsBad(error))
                        {
                            // The lock is needed because operations already started may complete
                            // on other threads and update results and the count under this same
                            // lock.
                            lock (data)
                            {
                                results[operation.Index] = error;
                                operationCompleted = data.OperationComplete() || operationCompleted;
                            }
                        }
                    }
                }
                
                // finish transactions.
                foreach (KeyValuePair<IIOManager,TransactionHandle> entry in transactions)
                {
                    // Each opened transaction is finished, including one whose writes all failed
                    // inline.
                    entry.Key.FinishDataTransaction(entry.Value);
                }
                
                // all operations completed - return without blocking existing threads.
                if (operationCompleted)
                {
                    // This inline path always passes false for doNotBlockThread. The callback path
                    // instead forwards the flag its manager supplied.
                    EndWrite(data, false);
                    // When operationCompleted stays false, the method just returns, and the
                    // OnWriteComplete call that finishes the count builds the response.
                    return;
                }
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.BeginWrite");
                }
            }
        }

        /// <summary>
        /// Called when the async write operation completes.
        /// </summary>
        private void OnWriteComplete(
            NodeAttributeOperationHandle operationHandle,
            object userData,
            StatusCode result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnWriteComplete");
            }

            try 
            {
                // userData is the data object passed to BeginDataTransaction in BeginWrite.
                WriteAsyncRequestData data = userData as WriteAsyncRequestData;
                
                bool operationCompleted = false;
                
                // The result is stored and counted off under one lock, so concurrent completions
                // and inline failures cannot interleave their updates to results and the count.
                lock (data)
                {
                    // Index is the item's position in the request, so the result overwrites the
                    // placeholder BeginWrite reserved for it.
                    data.Results[operationHandle.Index] = result;
                    
                    operationCompleted = data.OperationComplete();
                }
                
                if (operationCompleted)
                {
                    // EndWrite runs outside the lock, so building the response does not hold up
                    // other completions for the same request.
                    EndWrite(data, doNotBlockThread);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so a failure here does not reach the
                // IIOManager that invoked the callback.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnWriteComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnWriteComplete");
                }
            }
        }

        /// <summary>
        /// Ends an Interactive write operation.
        /// </summary>
        private void EndWrite(WriteAsyncRequestData data, bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.EndWrite");
            }
            
            try
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                    {
                        TraceBase<TraceServerModuleInfo>.InterfaceCall("TranslateResults={0}", new Variant(data.Results));
                    }
                }

                // For a request the client cancelled, no response is set here and the collected
                // results are dropped.
                if (data.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
                {
                    return;
                }

                // Create error info for <i>bad</i> operations only.
                bool error = false;
                // The scan stops at the first result that is not Good, because one is enough to
                // decide whether diagnostics are needed.
                for (int ii = 0; ii < data.Results.Count; ii++)
                {
                    if (data.Results[ii] != StatusCodes.Good)
                    {
                        error = true;
                        break;
                    }
                }

                // don't trust client to provide a valid operation mask.
                if (error && ((data.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0))
                {
                    // Diagnostics are built only when some result is not Good and the request's
                    // DiagnosticsMasks has an operation-level bit set. The list has one entry per
                    // result, null for Good ones. Example: results [Good, a bad code] give [null,
                    // diagnostics for that code].
                    data.DiagnosticInfos = new DiagnosticInfoCollection(data.Results.Count);

                    for (int ii = 0; ii < data.Results.Count; ii++)
                    {
                        data.DiagnosticInfos.Add(null);

                        if (data.Results[ii] != StatusCodes.Good)
                        {
                            // CreateDiagnostics builds the entry from the request context and that
                            // item's status code.
                            data.DiagnosticInfos[ii] = CreateDiagnostics(data.Context, data.Results[ii]);
                        }
                    }
                }

                // return results.
                WriteResponse response = new WriteResponse();

                response.Results = data.Results;
                response.DiagnosticInfos = data.DiagnosticInfos;

                // Response is set on the incoming request before OnAsyncRequestComplete is called
                // with it.
                data.Incoming.Response = response;

                OnAsyncRequestComplete(data.Context, data.Incoming, doNotBlockThread);
            }
            catch (Exception e)
            {
                // An exception while building the response goes to OnAsyncRequestError with the
                // same context, request and doNotBlockThread flag.
                OnAsyncRequestError(data.Context, data.Incoming, doNotBlockThread, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.EndWrite");
                }
            }
        }
        #endregion

        #region Interactive Call Functions
        /// <summary>
        /// Begins an Interactive call operation..
        /// </summary>
        private void BeginCall(IEndpointIncomingRequest incoming)
        {
            // Follows the same steps as BeginWrite, but for MethodsToCall, with IMethodManager
            // transactions and CallMethodResult entries.
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.BeginCall");
            }
            
            // As in BeginWrite, exceptions from the checks and from ValidateRequest leave this
            // method uncaught.
            try
            {
                // validate the request.
                var request = (CallRequest)incoming.Request;
                if (request.MethodsToCall == null || request.MethodsToCall.Count == 0)
                {
                    throw new StatusException(StatusCodes.BadNothingToDo);
                }

                // The limit is MaxNodesPerMethodCall. A request at exactly that count is accepted.
                if (request.MethodsToCall.Count > m_sessionLimits.MaxNodesPerMethodCall)
                {
                    throw new StatusException(StatusCodes.BadTooManyOperations);
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    // trace request.
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                    {
                        TraceBase<TraceServerModuleInfo>.InterfaceCall("MethodsToCall.Count={0}", request.MethodsToCall.Count);
                    }
                
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                    {
                        // Object ids and method ids are traced separately, each without
                        // duplicates.
                        TraceBase<TraceServerModuleInfo>.InterfaceCall("ObjectIds={0}", new Variant((new List<NodeId>(request.MethodsToCall.Select(i => { return i.ObjectId; })).Distinct())));
                    }

                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                    {
                        TraceBase<TraceServerModuleInfo>.InterfaceCall("MethodIds={0}", new Variant((new List<NodeId>(request.MethodsToCall.Select(i => { return i.MethodId; })).Distinct())));
                    }
                }
            
                // validate the session.
                RequestContext context = ValidateRequest(request.RequestHeader, incoming, ServiceType.Call);

                // create the operation objects.
                List<MethodOperationHandle> operations = new List<MethodOperationHandle>(request.MethodsToCall.Count);
                // Holds CallMethodResult objects. Slots for calls that were started stay null
                // until OnCallComplete or an inline failure fills them.
                CallMethodResultCollection results = new CallMethodResultCollection(request.MethodsToCall.Count);
                Dictionary<IMethodManager, TransactionHandle> transactions = new Dictionary<IMethodManager, TransactionHandle>();

                // setup async request data.
                CallAsyncRequestData data = new CallAsyncRequestData();
                data.Context         = context;
                data.Incoming        = incoming;
                data.Request         = request;
                data.Results         = results;
                data.OperationCount  = request.MethodsToCall.Count;
                
                bool operationCompleted = false;

                // setup async handlers.
                for (int ii = 0; ii < request.MethodsToCall.Count; ii++)
                {
                    // get method to call.
                    MethodHandle handle = null;

                    // Turns the object id and method id pair into a handle that names the
                    // IMethodManager running the method.
                    StatusCode error = this.RootNodeManager.GetMethodHandle(context, request.MethodsToCall[ii].ObjectId, request.MethodsToCall[ii].MethodId, out handle);

                    if (StatusCode.IsBad(error))
                    {
                        // Invalid method id.
                        lock(data)
                        {
                            // Unlike the write path, this failure is recorded under the lock on
                            // data, and the operand order again makes OperationComplete run every
                            // time.
                            results.Add(new CallMethodResult() { StatusCode = error });
                        
                            operationCompleted = data.OperationComplete() || operationCompleted; 
                            // The continue leaves the lock block, which releases the lock before
                            // the next item.
                            continue;
                        }
                    }

                    // setup async operation.
                    TransactionHandle transaction = null;

                    if (!transactions.TryGetValue(handle.MethodManager, out transaction))
                    {
                        // OnCallComplete is the callback and data the user data. The transaction
                        // is sized with the whole request's count, and a failed open is not
                        // cached, so it is retried for the next item of that manager.
                        error = handle.MethodManager.BeginCallTransaction(context, (uint)request.MethodsToCall.Count, OnCallComplete, data, out transaction);

                        if (StatusCode.IsBad(error))
                        {
                            // Invalid transaction
                            lock(data)
                            {
                                results.Add(new CallMethodResult() { StatusCode = error });
                            
                                operationCompleted = data.OperationComplete() || operationCompleted; 
                                continue;
                            }
                        }

                        transactions.Add(handle.MethodManager, transaction);
                    }

                    // add to list of operations.
                    operations.Add(
                        new MethodOperationHandle(handle)
                        {
                            Index = ii,
                            Transaction = transaction
                        });
                        
                    // A null placeholder keeps results[ii] matched to MethodsToCall[ii]. EndCall
                    // replaces any slot that is still null with BadUnexpectedError.
                    results.Add(null);
                }
                
                // execute operations.
                if (operations.Count > 0)
                {
                    for (int ii = 0; ii < operations.Count; ii++)
                    {
                        MethodOperationHandle operation = operations[ii];

                        // Only the InputArguments of the request item at operation.Index go to the
                        // manager.
                        StatusCode error = operation.MethodManager.BeginCall(operations[ii], request.MethodsToCall[operation.Index].InputArguments);

                        if (StatusCode.IsBad(error))
                        {
                            lock (data)
                            {
                                // A call that fails to start replaces its null placeholder with a
                                // result that carries only the status code.
                                results[operation.Index] = new CallMethodResult() { StatusCode = error };
                                operationCompleted = data.OperationComplete() || operationCompleted;
                            }
                        }
                    }
                }
                
                // finish transactions.
                foreach (KeyValuePair<IMethodManager,TransactionHandle> entry in transactions)
                {
                    // Each transaction is finished only after every call in the request has been
                    // started.
                    entry.Key.FinishCallTransaction(entry.Value);
                }
                
                // all operations completed - return without blocking existing threads.
                if (operationCompleted)
                {
                    // When no inline OperationComplete call returned true, the response is left to
                    // the OnCallComplete call that finishes the count.
                    EndCall(data, false);
                }
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.BeginCall");
                }
            }
        }

        /// <summary>
        /// Called when the async call operation completes.
        /// </summary>
        private void OnCallComplete(MethodOperationHandle handle, object userData, CallMethodResult result, bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnCallComplete");
            }

            try 
            {
                // userData is the CallAsyncRequestData handed to BeginCallTransaction.
                CallAsyncRequestData data = userData as CallAsyncRequestData;
            
                bool operationCompleted = false;

                lock (data)
                {
                    // The manager's result object is stored as given, replacing the null
                    // placeholder at the item's position.
                    data.Results[handle.Index] = result;
                
                    operationCompleted = data.OperationComplete();
                }
            
                if (operationCompleted)
                {
                    // EndCall runs outside the lock, so other completions are not held up while
                    // the response is built.
                    EndCall(data, doNotBlockThread);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown to the IMethodManager that invoked the
                // callback.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnCallComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnCallComplete");
                }
            }
        }

        /// <summary>
        /// Ends an Interactive call operation.
        /// </summary>
        private void EndCall(CallAsyncRequestData data, bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerManager.EndCall");
            }
            
            try
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                    {
                        // These traces list each result's status code and the number of its output
                        // arguments.
                        TraceBase<TraceServerModuleInfo>.InterfaceCall("CallResults={0}", new Variant((new List<StatusCode>(data.Results.Select(i => { return i.StatusCode; })))));
                    }

                    if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                    {
                        TraceBase<TraceServerModuleInfo>.InterfaceCall("OutputArguments.Count={0}", new Variant((new List<int>(data.Results.Select(i => { return i.OutputArguments.Count; })))));
                    }
                }

                // For a cancelled request, no response is set and the results are dropped.
                if (data.Context.OperationStatus == StatusCodes.BadRequestCancelledByClient)
                {
                    return;
                }

                // Create error info for <i>bad</i> operations only.
                bool error = false;
                // Unlike EndWrite, this loop does not stop at the first error, because every slot
                // must also be checked for null and filled.
                for (int ii = 0; ii < data.Results.Count; ii++)
                {
                    if (data.Results[ii] == null)
                    {
                        // A slot that is still null never received a result object, so it is
                        // reported as BadUnexpectedError and gets diagnostics like any other
                        // failure.
                        data.Results[ii] = new CallMethodResult() { StatusCode = StatusCodes.BadUnexpectedError };
                    }

                    if (data.Results[ii].StatusCode != StatusCodes.Good)
                    {
                        error = true;
                    }
                }

                // don't trust client to provide a valid operation mask.
                if (error && ((data.Context.DiagnosticsMasks & DiagnosticsMasks.OperationAll) != 0))
                {
                    // Same rule as in EndWrite: one entry per result, null for Good, and built
                    // only when an error exists and an operation-level mask bit is set.
                    data.DiagnosticInfos = new DiagnosticInfoCollection(data.Results.Count);

                    for (int ii = 0; ii < data.Results.Count; ii++)
                    {
                        data.DiagnosticInfos.Add(null);

                        if (data.Results[ii].StatusCode != StatusCodes.Good)
                        {
                            data.DiagnosticInfos[ii] = CreateDiagnostics(data.Context, data.Results[ii].StatusCode);

                            // create diagnostics for each input argument.
                            bool inputArgumentError = false;
                            // Any InputArgumentDiagnosticInfos already on the result are cleared
                            // and rebuilt with one entry per InputArgumentResults entry. Example:
                            // argument results [Good, a bad code, Good] give [null, diagnostics,
                            // null].
                            data.Results[ii].InputArgumentDiagnosticInfos.Clear();
                            for (int jj = 0; jj < data.Results[ii].InputArgumentResults.Count; jj++)
                            {
                                StatusCode result = data.Results[ii].InputArgumentResults[jj];
                                data.Results[ii].InputArgumentDiagnosticInfos.Add(null);

                                if (result != StatusCodes.Good)
                                {
                                    data.Results[ii].InputArgumentDiagnosticInfos[jj] = CreateDiagnostics(data.Context, result);

                                    // CreateDiagnostics may return null, so only a non-null entry
                                    // counts as an argument error.
                                    if (data.Results[ii].InputArgumentDiagnosticInfos[jj] != null)
                                    {
                                        inputArgumentError = true;
                                    }
                                }
                            }

                            if (!inputArgumentError)
                            {
                                // If no argument produced a diagnostic entry, the list is set to
                                // null instead of being left full of nulls.
                                data.Results[ii].InputArgumentDiagnosticInfos = null;
                            }
                        }
                    }
                }

                // return results.
                CallResponse response = new CallResponse();

                // Results are returned in request order, with every slot filled by the loop above.
                response.Results = data.Results;
                response.DiagnosticInfos = data.DiagnosticInfos;

                data.Incoming.Response = response;

                // Response is set before OnAsyncRequestComplete receives the request. Exceptions
                // go to OnAsyncRequestError with the same flag.
                OnAsyncRequestComplete(data.Context, data.Incoming, doNotBlockThread);
            }
            catch (Exception e)
            {
                OnAsyncRequestError(data.Context, data.Incoming, doNotBlockThread, e);
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerManager.EndCall");
                }
            }
        }
        #endregion
    }

}
